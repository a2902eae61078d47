using System;
using System.Collections.Generic;
using System.Linq;

namespace MVIR.Examples.Visibility
{
    /// <summary>
    /// Loads a PLY mesh and Bundler cameras, tells how many vertices each camera sees,
    /// and saves the mesh with its normals.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("Usage: Visibility <mesh.ply> <camera_v2.txt> <out.ply>");
                return 1;
            }

            Mesh mesh = Mesh.LoadFromPly(args[0]);
            List<Camera> cameras = Camera.LoadFromCameraV2(args[1]);
            Console.WriteLine("Vertices: {0}, faces: {1}, cameras: {2}", mesh.Vertices.Count, mesh.Faces.Count, cameras.Count);

            // Computes the normals too when the mesh has none.
            List<List<int>> visibility = mesh.CalculateVerticesVisibility(cameras, 0);

            for (int cami = 0; cami < cameras.Count; cami++)
            {
                int seen = visibility.Count(list => list.Contains(cami));
                Console.WriteLine("{0}: {1} vertices visible", cameras[cami].FileName, seen);
            }

            mesh.SaveToPly(args[2]);
            return 0;
        }
    }
}

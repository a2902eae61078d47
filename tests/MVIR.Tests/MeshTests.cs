/*
 * Exercises Mesh through xUnit facts: PLY and OFF file round trips, adjacency and normal
 * calculation, per-vertex camera visibility, area-driven subdivision and removal of vertices with
 * bad normals. Small builders assemble meshes from vertex arrays and index triples. A shared
 * octahedron serves as a closed surface whose adjacency and normals can be worked out by hand.
 * Area and AssertAdjacencyConsistent are the geometric checks that several facts reuse. Adjacency
 * must be built with FindAdjacentFaces before Subdivide or the adjacency checks can run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace MVIR.Tests
{
    [DecimalComma]
    public class MeshTests
    {
        private static Mesh CreateMesh(Vector3[] vertices, params (int, int, int)[] faces)
        {
            Mesh mesh = new Mesh();
            mesh.Vertices.AddRange(vertices);
            // Each index triple becomes one Face in the given order, so the winding is exactly as
            // written; with no triples the mesh holds vertices only.
            mesh.Faces.AddRange(faces.Select(f => new Face(f.Item1, f.Item2, f.Item3)));
            return mesh;
        }

        // Closed, wound so that (v1 - v0) x (v2 - v0) points outward.
        private static Mesh CreateOctahedron()
        {
            // Unit vertices on the axes (0,1 on x, 2,3 on y, 4,5 on z); faces 0-3 fan around
            // vertex 4 and faces 4-7 around vertex 5, so every edge is shared by exactly two
            // faces.
            return CreateMesh(
                new[] { new Vector3(1, 0, 0), new Vector3(-1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, -1, 0), new Vector3(0, 0, 1), new Vector3(0, 0, -1) },
                (0, 2, 4), (2, 1, 4), (1, 3, 4), (3, 0, 4), (2, 0, 5), (1, 2, 5), (3, 1, 5), (0, 3, 5));
        }

        /// <summary>
        /// Half the length of (v1 - v0) x (v2 - v0); for octahedron face 0, with corners (1,0,0),
        /// (0,1,0) and (0,0,1), the cross product is (1,1,1), giving sqrt(3)/2 ≈ 0.866.
        /// </summary>
        private static double Area(Mesh mesh, int faceIndex)
        {
            Face face = mesh.Faces[faceIndex];
            Vector3 u = mesh.Vertices[face.V1] - mesh.Vertices[face.V0];
            Vector3 v = mesh.Vertices[face.V2] - mesh.Vertices[face.V0];
            Vector3 cross;
            Vector3.Cross(ref u, ref v, out cross);
            return cross.Length * 0.5;
        }

        /// <summary>
        /// Edge k runs from corner k to corner (k + 1) % 3; its neighbor must exist, because -1
        /// fails the check and so the mesh must be closed, and that neighbor must contain both
        /// endpoints.
        /// </summary>
        private static void AssertAdjacencyConsistent(Mesh mesh)
        {
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                Face face = mesh.Faces[i];
                for (int k = 0; k < 3; k++)
                {
                    int neighbor = face.GetAdjacent(k);
                    Assert.NotEqual(-1, neighbor);
                    Assert.True(mesh.Faces[neighbor].ContainsVertexIndex(face.GetVertex(k)), $"face {i} edge {k}");
                    Assert.True(mesh.Faces[neighbor].ContainsVertexIndex(face.GetVertex((k + 1) % 3)), $"face {i} edge {k}");
                }
            }
        }

        [Fact]
        public void PlyRoundTripAndFlip()
        {
            Mesh mesh = CreateMesh(
                new[] { new Vector3(0, 0, 0), new Vector3(1.5, 0, 0), new Vector3(0, 2, -0.25) },
                (0, 1, 2));
            mesh.Normals.AddRange(new[] { new Vector3(0, 0, 1), new Vector3(0, 1, 0), new Vector3(1, 0, 0) });
            mesh.Colors.AddRange(new[] { new Vector3(255, 0, 0), new Vector3(0, 128, 0), new Vector3(1, 2, 3) });
            string path = Path.GetTempFileName();
            mesh.SaveToPly(path);
            // Each vertex line holds position, normal, then color; this one is vertex 1: position
            // 1.5 0 0, normal 0 1 0, color 0 128 0, with whole values written without a decimal
            // point.
            Assert.Contains("1.5 0 0 0 1 0 0 128 0", File.ReadAllLines(path));

            Mesh loaded = Mesh.LoadFromPly(path);
            // With flip the face winding is reversed, so (0,1,2) loads as (0,2,1).
            Mesh flipped = Mesh.LoadFromPly(path, flip: true);

            Assert.Equal(mesh.Vertices, loaded.Vertices);
            Assert.Equal(mesh.Normals, loaded.Normals);
            Assert.Equal(mesh.Colors, loaded.Colors);
            Assert.Equal((0, 1, 2), (loaded.Faces[0].V0, loaded.Faces[0].V1, loaded.Faces[0].V2));
            Assert.Equal((0, 2, 1), (flipped.Faces[0].V0, flipped.Faces[0].V1, flipped.Faces[0].V2));
        }

        [Fact]
        public void SaveToPlyNormalMapWritesNormalColorsAndNeedsNormals()
        {
            Mesh mesh = CreateMesh(new[] { new Vector3(1, 2, 3) });
            mesh.Normals.Add(new Vector3(0, 0, -1));
            string path = Path.GetTempFileName();
            mesh.SaveToPlyNormalMap(path);

            string[] lines = File.ReadAllLines(path);
            Assert.Contains("property uchar red", lines);
            // The mesh has no faces, so the last line is its only vertex: position 1 2 3, normal 0
            // 0 -1, then the color bytes 127 127 255 the writer derives from that normal.
            Assert.Equal("1 2 3 0 0 -1 127 127 255", lines[lines.Length - 1]);

            // With Normals empty the writer must refuse rather than emit colors.
            mesh.Normals.Clear();
            Exception error = Assert.Throws<Exception>(() => mesh.SaveToPlyNormalMap(path));
            Assert.Equal("PLY mesh must have normals.", error.Message);
        }

        [Fact]
        public void LoadFromOffReadsVerticesAndFaces()
        {
            string path = Path.GetTempFileName();
            // Header, a comment line the reader must skip, counts of 4 vertices, 2 faces and 0
            // edges, then vertex rows, then face rows whose leading 3 is the corner count.
            File.WriteAllLines(path, new[] { "OFF", "# tetrahedron", "4 2 0", "0 0 0", "1 0 0", "0 1 0", "0 0 1.5", "3 0 2 1", "3 0 1 3" });

            Mesh mesh = Mesh.LoadFromOff(path);

            Assert.Equal(new Vector3(0, 0, 1.5), mesh.Vertices[3]);
            Assert.Equal(4, mesh.Vertices.Count);
            Assert.Equal((0, 1, 3), (mesh.Faces[1].V0, mesh.Faces[1].V1, mesh.Faces[1].V2));
            Assert.Equal(2, mesh.Faces.Count);

            // A wrong magic word on the first line must raise FileFormatException.
            File.WriteAllLines(path, new[] { "ply", "4 2 0" });
            Assert.Throws<FileFormatException>(() => Mesh.LoadFromOff(path));
        }

        [Fact]
        public void AdjacentFacesAndOutwardNormals()
        {
            Mesh mesh = CreateOctahedron();

            // GetVertexSharingFaces supplies the vertex-to-face lists that FindAdjacentFaces
            // consumes.
            mesh.FindAdjacentFaces(mesh.GetVertexSharingFaces());
            mesh.ReCalculateNormal();

            Assert.True(mesh.IsAdjacentCalculated);
            AssertAdjacencyConsistent(mesh);
            // Face 0 (0,2,4) shares edge 0-2 with face 4, edge 2-4 with face 1 and edge 4-0 with
            // face 3; sorting ignores which slot holds which neighbor.
            Assert.Equal(new[] { 1, 3, 4 }, new[] { mesh.Faces[0].A0, mesh.Faces[0].A1, mesh.Faces[0].A2 }.OrderBy(a => a));
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                // On this unit octahedron centered at the origin, each outward vertex normal
                // equals the vertex position, so the difference must vanish to nine decimal
                // places.
                Assert.Equal(0, (mesh.Normals[i] - mesh.Vertices[i]).Length, 9);
            }
        }

        [Fact]
        public void CalculateVerticesVisibility()
        {
            // A plate at z = 0 facing -z, and a small square at z = 2 behind it, also facing -z.
            Mesh mesh = CreateMesh(
                new[]
                {
                    new Vector3(-1, -1, 0), new Vector3(1, -1, 0), new Vector3(1, 1, 0), new Vector3(-1, 1, 0),
                    new Vector3(-0.25, -0.25, 2), new Vector3(0.25, -0.25, 2), new Vector3(0.25, 0.25, 2), new Vector3(-0.25, 0.25, 2),
                },
                (0, 2, 1), (0, 3, 2), (4, 6, 5), (4, 7, 6));
            // A factory, so each camera variant starts from its own copy of the front settings:
            // focal length 100, center (50,50), five units in front of the plate, identity
            // rotation.
            Func<Camera> front = () => new Camera { FX = 100, FY = 100, CX = 50, CY = 50, Width = 100, Height = 100, Position = new Vector3(0, 0, -5), Rotation = new Quaternion(0, 0, 0, 1) };
            double angle = -Math.PI / 8;
            Camera side = front();
            side.Position = new Vector3(6, 0, -5);
            // The quaternion half-angle is -π/8, so this turns the camera, offset to x = 6, by π/4
            // about y.
            side.Rotation = new Quaternion(0, Math.Sin(angle), 0, Math.Cos(angle));
            Camera behind = front();
            behind.Position = new Vector3(0, 0, 10);
            // A half-turn about y, placed at z = 10, so it faces both -z-facing surfaces from
            // behind; it appears in no list.
            behind.Rotation = new Quaternion(0, 1, 0, 0);
            Camera narrow = front();
            // Shrinking the image to 60 while keeping center 50 keeps only projections below 60:
            // vertex 0 lands at 100·(-1)/5 + 50 = 30 on both axes, while vertices 1-3 reach 70 on
            // at least one axis.
            narrow.Width = narrow.Height = 60;

            // Each result list holds, in camera order, the indices of the cameras that see that
            // vertex.
            List<List<int>> visibility = mesh.CalculateVerticesVisibility(new List<Camera> { front(), side, behind, narrow }, 0);

            Assert.Equal(new[] { 0, 1, 3 }, visibility[0]);
            Assert.Equal(new[] { 0, 1 }, visibility[1]);
            Assert.Equal(new[] { 0, 1 }, visibility[2]);
            Assert.Equal(new[] { 0, 1 }, visibility[3]);
            // The small square lies behind the plate as seen from cameras 0 and 3, and camera 2
            // faces it from behind, so only camera 1 sees it.
            for (int i = 4; i < 8; i++)
            {
                Assert.Equal(new[] { 1 }, visibility[i]);
            }
        }

        [Fact]
        public void SubdivideUntilConditionFails()
        {
            Mesh mesh = CreateOctahedron();
            Func<Mesh, int, bool> isLarge = (m, f) => Area(m, f) > 0.1;
            // Without adjacency, Subdivide throws before changing anything.
            Exception error = Assert.Throws<Exception>(() => mesh.Subdivide(isLarge, null));
            Assert.Equal("You must call FindAdjacentFaces() before Subdivide().", error.Message);

            mesh.FindAdjacentFaces(mesh.GetVertexSharingFaces());
            var added = new List<int>();
            // The callback receives each new vertex index; afterwards no face may have an area
            // above 0.1.
            mesh.Subdivide(isLarge, (m, v0, v1, v2, vertex) => added.Add(vertex));

            Assert.True(mesh.Faces.Count > 8);
            Assert.All(Enumerable.Range(0, mesh.Faces.Count), f => Assert.False(isLarge(mesh, f)));
            // New vertices are appended after the six originals and reported exactly once each, in
            // creation order.
            Assert.Equal(Enumerable.Range(6, mesh.Vertices.Count - 6), added);
            AssertAdjacencyConsistent(mesh);
        }

        [Fact]
        public void RemoveInvalidVerticesRenumbers()
        {
            Mesh mesh = CreateMesh(
                new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(2, 0, 0), new Vector3(3, 0, 0), new Vector3(4, 0, 0) },
                (0, 1, 2), (0, 2, 4), (2, 3, 4));
            // Vertex 1 gets a NaN normal and vertex 3 a normal of length 0.3; both are dropped,
            // while vertex 4, with length 0.6, is kept.
            mesh.Normals.AddRange(new[] { new Vector3(0, 0, 1), new Vector3(double.NaN, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0.3, 0), new Vector3(0.6, 0, 0) });

            Assert.Equal(2, mesh.RemoveInvalidVertices());

            Assert.Equal(new[] { new Vector3(0, 0, 0), new Vector3(2, 0, 0), new Vector3(4, 0, 0) }, mesh.Vertices);
            Assert.Equal(3, mesh.Normals.Count);
            // Faces (0,1,2) and (2,3,4) touch removed vertices and vanish; (0,2,4) survives as
            // (0,1,2), because old vertices 2 and 4 shift down to 1 and 2.
            Assert.Equal((0, 1, 2), (mesh.Faces.Single().V0, mesh.Faces.Single().V1, mesh.Faces.Single().V2));

            // Normals now number two against three vertices, so the call must fail with this
            // message.
            mesh.Normals.RemoveAt(0);
            Exception error = Assert.Throws<Exception>(() => mesh.RemoveInvalidVertices());
            Assert.Equal("Need normals for removing invalid vertices.", error.Message);
        }
    }
}

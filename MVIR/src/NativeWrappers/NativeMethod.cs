/*
 * Declares the single entry point into the MVIR-Native library, using the cdecl convention. It
 * takes mesh, camera, image, visibility and adjacency data together with a parameter block, and
 * returns a summary of the run.
 */
using System.Runtime.InteropServices;

namespace MVIR.NativeWrappers
{
    public static class NativeMethod
    {
        /// <summary>
        /// Arrays marked only In are copied into the native call. positionDiffs, reflectances and
        /// illuminations are marked In, Out, so their contents are copied back and the caller reads
        /// the updated values after the call returns.
        /// </summary>
        [DllImport("MVIR-Native", CallingConvention = CallingConvention.Cdecl)]
        public static extern NativeResult Optimize(
            string OutputFolderPath,
            NativeParameter parameter,

            // Static Data
            int vertexCount, [In]Vector3[] vertices, [In]Vector3[] normals,
            int faceCount, [In]Face[] faces,
            int cameraCount, [In]CameraStructForNative[] cameras,
            nint[] images,
            int dominantCamera,
            [In]int[] visibilityStarts, [In]int[] visibilityCounts, [In]int[] visibilities,
            [In]int[] adjacentStarts, [In]int[] adjacentCounts, [In]int[] adjacents,
            [In]double[] positionDiffBaoundaries,
            [In]double[] averageEdgeLengths,

            // Dynamic Data
            [In, Out]double[] positionDiffs,
            [In, Out]Vector3[] reflectances,
            [In, Out]double[] illuminations);
    }
}

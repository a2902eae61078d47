/*
 * Calls NativeMethod.Optimize on a one-triangle scene seen by one camera, then checks both the
 * returned NativeResult and the arrays that were passed in. The result must report no convergence,
 * zero iterations and equal initial and final cost. The position, reflectance and illumination
 * arrays must still hold their starting values.
 */
using MVIR.NativeWrappers;
using Xunit;

namespace MVIR.Tests
{
    public class NativeMethodTests
    {
        [Fact]
        public void OptimizeStandInKeepsDataAndReportsCost()
        {
            Vector3[] vertices = { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0) };
            Vector3[] normals = { new Vector3(0, 0, -1), new Vector3(0, 0, -1), new Vector3(0, 0, -1) };
            Face[] faces = { new Face(0, 1, 2) };
            Camera camera = new Camera { FX = 100, FY = 100, CX = 50, CY = 50, Width = 100, Height = 100, Position = new Vector3(0, 0, -5), Rotation = new Quaternion(0, 0, 0, 1) };
            NativeParameter parameter = new NativeParameter { Thread = 1, StepCount = 3, OutputFolderPath = "out" };
            double[] positionDiffs = { 1, 2, -2 };
            Vector3[] reflectances = { new Vector3(0.5), new Vector3(0.25), new Vector3(1) };
            double[] illuminations = { 0.1, 0.2, 0.3, 0.4 };
            int[] counts = { 1, 1, 1 };
            int[] starts = { 0, 1, 2 };

            // The camera crosses into native code through ToNative; the counts 3, 1 and 1 match
            // the lengths of the vertex, face and camera arrays.
            NativeResult result = NativeMethod.Optimize(
                "out", parameter,
                3, vertices, normals,
                1, faces,
                1, new[] { camera.ToNative() },
                new nint[] { 0 },
                0,
                starts, counts, new[] { 0, 0, 0 },
                starts, counts, new[] { 0, 0, 0 },
                new double[] { 1, 1, 1 },
                new double[] { 1, 1, 1 },
                positionDiffs, reflectances, illuminations);

            Assert.False(result.IsConverged);
            Assert.Equal(0, result.IterationCount);
            // With zero iterations the cost does not change, so initial and final cost are both
            // 9.0.
            Assert.Equal(9.0, result.InitialCost);
            Assert.Equal(9.0, result.FinalCost);
            // Each array is compared against its starting values to show the call left it
            // unchanged.
            Assert.Equal(new double[] { 1, 2, -2 }, positionDiffs);
            Assert.Equal(new[] { new Vector3(0.5), new Vector3(0.25), new Vector3(1) }, reflectances);
            Assert.Equal(new[] { 0.1, 0.2, 0.3, 0.4 }, illuminations);
        }
    }
}

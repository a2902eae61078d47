/*
 * xUnit tests of Camera's file formats and projection. [DecimalComma] runs them under a culture
 * with a comma as decimal separator, so reading and writing must not depend on the current
 * culture. A reference camera with known intrinsics, centre and rotation is written, read back or
 * projected. Rotations are compared through their matrices, because q and -q are the same
 * rotation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace MVIR.Tests
{
    [DecimalComma]
    public class CameraTests
    {
        /// <summary>
        /// (Half, 0, 0, Half) is the unit quaternion (sin 45°, cos 45°) of a 90-degree turn about
        /// X.
        /// </summary>
        private static readonly double Half = Math.Sqrt(0.5);

        // Camera-to-world rotation of 90 degrees about X: R = [1 0 0; 0 0 -1; 0 1 0].
        private static Camera CreateCamera()
        {
            return new Camera
            {
                FX = 100, FY = 100, CX = 50, CY = 40, Width = 100, Height = 80,
                Position = new Vector3(1, 2, 3),
                Rotation = new Quaternion(Half, 0, 0, Half),
                FileName = "00000.png",
                OriginalFileName = "a.jpg",
            };
        }

        private static void AssertNear(double expected, double actual)
        {
            // Both values are rounded to 4 decimal places before they are compared.
            Assert.Equal(expected, actual, 4);
        }

        private static void AssertNear(Vector3 expected, Vector3 actual)
        {
            AssertNear(expected.X, actual.X);
            AssertNear(expected.Y, actual.Y);
            AssertNear(expected.Z, actual.Z);
        }

        /// <summary>
        /// Comparing matrix entries ignores the overall sign of the quaternion, which a loader may
        /// flip.
        /// </summary>
        private static double[] RowByRow(Quaternion rotation)
        {
            Matrix4 m = Matrix4.FromQuaternion(rotation);
            return new[] { m.M00, m.M01, m.M02, m.M10, m.M11, m.M12, m.M20, m.M21, m.M22 };
        }

        private static void AssertRotation(double[] rowByRow, Quaternion rotation)
        {
            double[] actual = RowByRow(rotation);
            for (int i = 0; i < 9; i++)
            {
                AssertNear(rowByRow[i], actual[i]);
            }
        }

        private static double[] Numbers(string line)
        {
            // Parsed with the invariant culture so the check itself does not follow the comma
            // culture the attribute sets.
            return line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(value => double.Parse(value, CultureInfo.InvariantCulture)).ToArray();
        }

        [Fact]
        public void CameraV2RoundTrip()
        {
            // The second camera differs in name, focal lengths, centre and rotation, so a mix-up
            // between the two cameras would show; (0.5, 0.5, 0.5, 0.5) is a 120-degree turn about
            // (1,1,1).
            Camera second = CreateCamera();
            second.FileName = "00001.png";
            second.FX = 120;
            second.FY = 130;
            second.Position = new Vector3(-4, 5, 0.5);
            second.Rotation = new Quaternion(0.5, 0.5, 0.5, 0.5);
            var cameras = new List<Camera> { CreateCamera(), second };

            string path = Path.GetTempFileName();
            Camera.SaveToCameraV2(cameras, path);
            List<Camera> loaded = Camera.LoadFromCameraV2(path);

            // Bundler's T is -R * C with the world-to-camera R that the file's matrix holds.
            string[] lines = File.ReadAllLines(path).Where(line => line.Length > 0 && !line.StartsWith("#")).ToArray();
            // World-to-camera R is the transpose [1 0 0; 0 0 1; 0 -1 0]; R * (1,2,3) = (1, 3, -2),
            // and negating it gives (-1, -3, 2).
            Assert.Equal(new double[] { -1, -3, 2 }, Numbers(lines[5]));

            Assert.Equal(2, loaded.Count);
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(cameras[i].FileName, loaded[i].FileName);
                Assert.Equal(cameras[i].OriginalFileName, loaded[i].OriginalFileName);
                // Intrinsics and sizes are compared exactly, so these values must survive the text
                // write and read unchanged.
                Assert.Equal((cameras[i].FX, cameras[i].FY, cameras[i].CX, cameras[i].CY), (loaded[i].FX, loaded[i].FY, loaded[i].CX, loaded[i].CY));
                Assert.Equal((cameras[i].Width, cameras[i].Height), (loaded[i].Width, loaded[i].Height));
                AssertNear(cameras[i].Position, loaded[i].Position);
                AssertRotation(RowByRow(cameras[i].Rotation), loaded[i].Rotation);
            }
        }

        [Fact]
        public void LoadFromSterhaReadsStrechaCamera()
        {
            string path = Path.GetTempFileName();
            // Going by the assertions: three rows of K, a zero row, three rows taken as the
            // camera-to-world rotation, the centre, then width and height.
            File.WriteAllLines(path, new[]
            {
                "2759.48 0 1520.69", "0 2764.16 1006.81", "0 0 1", "0 0 0",
                "1 0 0", "0 0 -1", "0 1 0", "-7.5 2.5 0.25", "3072 2048",
            });

            Camera camera = Camera.LoadFromSterha(path);

            Assert.Equal((2759.48, 2764.16, 1520.69, 1006.81), (camera.FX, camera.FY, camera.CX, camera.CY));
            Assert.Equal((3072, 2048), (camera.Width, camera.Height));
            AssertNear(new Vector3(-7.5, 2.5, 0.25), camera.Position);
            AssertRotation(new double[] { 1, 0, 0, 0, 0, -1, 0, 1, 0 }, camera.Rotation);
        }

        [Fact]
        public void LoadFromWuReadsTwoCameras()
        {
            string path = Path.GetTempFileName();
            // Going by the assertions: each camera has an index, K with skew in K[0][1], k1 and
            // k2, then a world-to-camera [R | t], with an empty line between cameras. The centre
            // is -Rᵀt: (0,0,5) gives (0,0,-5), and (-1,-3,2) with the second R gives (1,2,3).
            File.WriteAllLines(path, new[]
            {
                "0", "800 0.5 320", "0 810 240", "0 0 1", "0.1 -0.2",
                "1 0 0 0", "0 1 0 0", "0 0 1 5",
                "",
                "1", "900 0 330", "0 900 250", "0 0 1", "0 0",
                "1 0 0 -1", "0 0 1 -3", "0 -1 0 2",
            });

            List<Camera> cameras = Camera.LoadFromWu(path);

            Assert.Equal(2, cameras.Count);
            Assert.Equal("0.bmp", cameras[0].OriginalFileName);
            Assert.Equal((800, 810, 320, 240, 0.5), (cameras[0].FX, cameras[0].FY, cameras[0].CX, cameras[0].CY, cameras[0].Skew));
            Assert.Equal((0.1, -0.2), (cameras[0].K1, cameras[0].K2));
            AssertNear(new Vector3(0, 0, -5), cameras[0].Position);
            Assert.Equal("1.bmp", cameras[1].OriginalFileName);
            AssertNear(new Vector3(1, 2, 3), cameras[1].Position);
            AssertRotation(new double[] { 1, 0, 0, 0, 0, -1, 0, 1, 0 }, cameras[1].Rotation);
        }

        [Fact]
        public void SaveToCMPMVSWritesProjectionMatrix()
        {
            string path = Path.GetTempFileName();
            Camera.SaveToCMPMVS(CreateCamera(), path);

            string[] lines = File.ReadAllLines(path);
            // P = K [R | -R C] with world-to-camera R = [1 0 0; 0 0 1; 0 -1 0] and -R C = (-1, -3,
            // 2). For example, row 0 = 100 * (1,0,0,-1) + 50 * (0,-1,0,2) = (100, -50, 0, 0).
            double[][] expected =
            {
                new double[] { 100, -50, 0, 0 },
                new double[] { 0, -40, 100, -220 },
                new double[] { 0, -1, 0, 2 },
            };
            Assert.Equal(3, lines.Length);
            for (int row = 0; row < 3; row++)
            {
                double[] values = Numbers(lines[row]);
                Assert.Equal(4, values.Length);
                for (int col = 0; col < 4; col++)
                {
                    AssertNear(expected[row][col], values[col]);
                }
            }
        }

        [Fact]
        public void SaveToNVMWritesHeaderAndCameras()
        {
            Camera second = CreateCamera();
            second.FileName = "00001.png";
            string path = Path.GetTempFileName();
            Camera.SaveToNVM(new List<Camera> { CreateCamera(), second }, path);

            string[] lines = File.ReadAllLines(path);
            // Going by the indices: the header, then the camera count on the third line, then one
            // tab-separated line per camera starting with the file name and focal length 100.
            Assert.Equal("NVM_V3", lines[0]);
            Assert.Equal("2", lines[2]);
            Assert.StartsWith("00000.png\t100 ", lines[3]);
            Assert.StartsWith("00001.png\t100 ", lines[4]);
            double[] values = Numbers(lines[3].Split('\t')[1]);
            Assert.Equal(10, values.Length);

            // World-to-camera rotation, W X Y Z.
            AssertNear(Half, Math.Abs(values[1]));
            // World-to-camera is the inverse of (Half, 0, 0, Half), so in W X Y Z order x = -w;
            // the sign factor accepts either sign of the whole quaternion.
            AssertNear(-Half * Math.Sign(values[1]), values[2]);

            // Camera centre.
            Assert.Equal(new double[] { 1, 2, 3 }, values.Skip(5).Take(3));
            // After the two camera lines the file ends with an empty line and "0".
            Assert.Equal(new[] { "", "0" }, lines.Skip(5));
        }

        [Fact]
        public void ProjectLandsOnPixelOfKRt()
        {
            Camera camera = CreateCamera();

            // R * (1, 2, 10) + C: one unit right, two down and ten ahead of the camera.
            Vector2 pixel = camera.Project(new Vector3(1 + 1, 2 - 10, 3 + 2));

            // Pixel = c + f * x / z: 50 + 100 * 1/10 = 60, and 40 + 100 * 2/10 = 60 for y.
            AssertNear(50 + 100 * 0.1, pixel.X);
            AssertNear(40 + 100 * 0.2, pixel.Y);
            // R maps the camera's +z axis to R's third column, (0, -1, 0).
            AssertNear(new Vector3(0, -1, 0), camera.LookDirection);
        }
    }
}

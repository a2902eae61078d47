/*
 * End-to-end test of ImportMVEApplication under a comma-decimal culture. It writes a small MVE
 * scene of view folders into a temporary directory, runs the console entry point with -i and -o,
 * and checks the copied images and the camera_v2.txt it writes. A second test checks that a
 * missing -o makes Start fail.
 */
using MVIR.Tools.ImportMVE;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace MVIR.Tests
{
    [DecimalComma]
    public class ImportMVETests
    {
        // 4x3 and 2x5 RGB PNG images.
        private const string Png4x3 = "iVBORw0KGgoAAAANSUhEUgAAAAQAAAADCAIAAAA7ljmRAAAAKElEQVR4nA3HQQEAMBDCsMpBBCJOREUgf8svgMHDIdTUq+vPzLy5+QCn9wpRoIZnsQAAAABJRU5ErkJggg==";
        private const string Png2x5 = "iVBORw0KGgoAAAANSUhEUgAAAAIAAAAFCAIAAADg0arLAAAAJ0lEQVR4nGNgYEjRYEhhYLBJ0bABUhUpGhVAakuKxhYg9SFF40MKAH8XCWEbMMHGAAAAAElFTkSuQmCC";

        /// <summary>
        /// A null png leaves the view folder empty, with no image and no meta.ini; the other views
        /// get a meta.ini with the given [camera] lines, a fixed pixel_aspect and a [view] section.
        /// </summary>
        private static void WriteView(string scene, string name, string png, string camera)
        {
            string folder = Path.Combine(scene, "views", name);
            Directory.CreateDirectory(folder);
            if (png != null)
            {
                File.WriteAllBytes(Path.Combine(folder, "undistorted.png"), Convert.FromBase64String(png));
                File.WriteAllText(Path.Combine(folder, "meta.ini"), "# MVE view meta data\n\n[camera]\n" + camera + "pixel_aspect = 1\n\n[view]\nid = 0\nname = x\n");
            }
        }

        [Fact]
        public void ImportsScene()
        {
            string scene = Directory.CreateTempSubdirectory().FullName;
            string output = Path.Combine(scene, "out");
            WriteView(scene, "view_0000.mve", Png4x3, "focal_length = 0.75\nprincipal_point = 0.5 0.5\nrotation = 1 0 0 0 1 0 0 0 1\ntranslation = 1 2 3\n");
            // The view without data yields no output, and the remaining images are still numbered
            // 00000 and 00001, leaving no gap.
            WriteView(scene, "view_0001.mve", null, null);
            WriteView(scene, "view_0002.mve", Png2x5, "focal_length = 1.2\nprincipal_point = 0.25 0.75\nrotation = 1 0 0 0 0 1 0 -1 0\ntranslation = 1 2 3\n");

            int result;
            using (ImportMVEApplication application = new ImportMVEApplication())
            {
                // The using block runs Dispose, which releases the log writers registered during
                // the run.
                result = application.Start(new[] { "-i", scene, "-o", output });
            }

            Assert.Equal(0, result);
            Assert.Equal(new[] { "00000.png", "00001.png" }, Directory.GetFiles(Path.Combine(output, "images")).Select(Path.GetFileName).Order());
            // The output bytes equal the input PNG exactly.
            Assert.Equal(Convert.FromBase64String(Png2x5), File.ReadAllBytes(Path.Combine(output, "images", "00001.png")));
            List<Camera> cameras = Camera.LoadFromCameraV2(Path.Combine(output, "camera_v2.txt"));
            Assert.Equal(2, cameras.Count);
            // The expected values scale MVE's normalized numbers: FX = 0.75 * max(4, 3) = 3, CX =
            // 0.5 * 4 = 2, CY = 0.5 * 3 = 1.5. The second view gives 1.2 * 5 = 6, 0.25 * 2 = 0.5
            // and 0.75 * 5 = 3.75.
            Assert.Equal(("00000.png", 4, 3, 3.0, 2.0, 1.5), (cameras[0].FileName, cameras[0].Width, cameras[0].Height, cameras[0].FX, cameras[0].CX, cameras[0].CY));
            Assert.Equal(("00001.png", 2, 5, 6.0, 0.5, 3.75), (cameras[1].FileName, cameras[1].Width, cameras[1].Height, cameras[1].FX, cameras[1].CX, cameras[1].CY));
            // Centre = -Rᵀt: with the identity rotation, t = (1,2,3) gives (-1,-2,-3). With the
            // second rotation, Rᵀt = (1, -3, 2), which gives (-1, 3, -2).
            Assert.Equal(0, (cameras[0].Position - new Vector3(-1, -2, -3)).Length, 5);
            Assert.Equal(0, (cameras[1].Position - new Vector3(-1, 3, -2)).Length, 5);

            // The loaded rotation is camera to world: the transpose of meta.ini's rotation.
            Matrix4 rotation = Matrix4.FromQuaternion(cameras[1].Rotation);
            // The transpose [1 0 0; 0 0 -1; 0 1 0] has M01 = 0, M12 = -1 and M21 = 1.
            Assert.Equal(0, (new Vector3(rotation.M01, rotation.M12, rotation.M21) - new Vector3(0, -1, 1)).Length, 5);
        }

        [Fact]
        public void StartWithoutOutputFails()
        {
            using (ImportMVEApplication application = new ImportMVEApplication())
            {
                // Without the required -o the arguments fail to parse, so Start prints the help
                // text and returns 1.
                Assert.NotEqual(0, application.Start(new[] { "-i", "scene" }));
            }
        }
    }
}

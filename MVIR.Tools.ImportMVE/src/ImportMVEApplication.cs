/*
 * Converts an MVE scene folder into this tool's output layout. For each subfolder of the input's
 * views folder, it parses meta.ini into a Camera and copies undistorted.png into output/images
 * under a sequential five-digit name. Run checks the input and creates the output folders, then
 * Import walks the view folders in sorted order and calls ImportCamera for each one. Only views
 * that yield a camera advance the image counter, so the image names stay contiguous. All collected
 * cameras are finally written to camera_v2.txt in the output folder.
 */
using MVIR.IO;
using OpenCvSharp.CPlusPlus;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IOPath = System.IO.Path;
using IODirectory = System.IO.Directory;
using IOFile = System.IO.File;

namespace MVIR.Tools.ImportMVE
{
    class ImportMVEApplication : ConsoleApplication<ImportMVEApplicationOption>
    {
        public ImportMVEApplication()
        {
            Title = "MVIR Import MVE";
            Author = "Alex Example";

            // Log output goes to the console for the whole run.
            Log.RegisterWriter(new ConsoleLogWriter());
        }

        protected override int Run(ImportMVEApplicationOption option)
        {
            // A missing input folder aborts with an exception before any output is created.
            if (!IODirectory.Exists(option.InputPath))
            {
                throw new System.IO.DirectoryNotFoundException(option.InputPath);
            }

            if (!IODirectory.Exists(option.OutputPath))
            {
                IODirectory.CreateDirectory(option.OutputPath);
            }

            // The images folder must exist before Import, because ImportCamera copies files into
            // it without creating it.
            string outputImagesPath = GetOutputImagesPath(option);
            if (!IODirectory.Exists(outputImagesPath))
            {
                IODirectory.CreateDirectory(outputImagesPath);
            }

            Import(option);

            return 0;
        }

        private string GetOutputImagesPath(ImportMVEApplicationOption option)
        {
            return IOPath.Combine(option.OutputPath, "images");
        }

        private void Import(ImportMVEApplicationOption option)
        {
            // Folders are ordered by their path strings, so the numbering follows folder-name
            // order. A missing views folder makes GetDirectories throw.
            List<string> viewFolders = IODirectory.GetDirectories(IOPath.Combine(option.InputPath, "views"))
                .OrderBy(path => path).ToList();

            List<Camera> cameras = new List<Camera>();
            int index = 0;
            foreach (string viewFolder in viewFolders)
            {
                Log.WriteLine(viewFolder);

                Camera camera;
                // The name comes from the count of views imported so far, so the third successful
                // view becomes 00002.png. A rejected view leaves the name free for the next view.
                if (ImportCamera(GetOutputImagesPath(option), viewFolder, $"{index:D5}.png", out camera))
                {
                    cameras.Add(camera);
                    index++;
                }
            }

            // Cameras are written in import order, which matches their image names.
            Camera.SaveToCameraV2(cameras, IOPath.Combine(option.OutputPath, "camera_v2.txt"));
            Log.WriteLine("Camera V2 was saved.");
        }

        private bool ImportCamera(string imagesFolder, string viewFolder, string outputImageFilename, out Camera camera)
        {
            camera = new Camera();

            string meta = IOPath.Combine(viewFolder, "meta.ini");
            if (!IOFile.Exists(meta))
            {
                Log.WriteLine("{0} : meta.ini is not found.", viewFolder);
                return false;
            }

            string[] lines = IOFile.ReadAllLines(meta);

            bool camFound = false;
            // Starts as identity, so a meta.ini lacking rotation or translation keeps an identity
            // rotation or a zero translation.
            Matrix4 worldToCamera = Matrix4.Identity;

            string inputImageFilename = IOPath.Combine(viewFolder, "undistorted.png");

            foreach (string line in lines)
            {
                // Whitespace-only lines pass this test, but their key trims to empty and matches
                // no case below.
                if (string.IsNullOrEmpty(line) || line.Trim().StartsWith("#"))
                {
                    continue;
                }
                else if (line.StartsWith("[camera]"))
                {
                    camFound = true;

                    // Image size is read from the pixel file when the [camera] header is reached.
                    // The scaling of focal_length and principal_point below uses the real size
                    // only for keys that come after this header.
                    using (Mat image = new Mat(inputImageFilename, LoadMode.Color))
                    {
                        camera.Width = image.Width;
                        camera.Height = image.Height;
                    }
                }
                else
                {
                    string[] parts = line.Split('=');
                    string key = parts[0].Trim();
                    switch (key)
                    {
                        case "focal_length":
                            {
                                // The focal length is stored normalised by the larger image side.
                                // A value of 0.9 on a 1600x1200 image gives 1600 * 0.9 = 1440
                                // pixels for both FX and FY.
                                int max = -1;
                                if (camera.Width > max)
                                {
                                    max = camera.Width;
                                }

                                if (camera.Height > max)
                                {
                                    max = camera.Height;
                                }

                                double focalLength = double.Parse(parts[1].Trim(), CultureInfo.InvariantCulture) * max;

                                camera.FX = focalLength;
                                camera.FY = focalLength;
                                break;
                            }
                        case "principal_point":
                            {
                                string[] values = parts[1].Trim().Split(' ');
                                // The principal point is stored as fractions of width and height,
                                // so 0.5 0.5 on a 1600x1200 image gives CX 800 and CY 600.
                                camera.CX = camera.Width * double.Parse(values[0], CultureInfo.InvariantCulture);
                                camera.CY = camera.Height * double.Parse(values[1], CultureInfo.InvariantCulture);
                                break;
                            }
                        case "rotation":
                            {
                                string[] values = parts[1].Trim().Split(' ');
                                // The nine values fill the 3x3 rotation block row by row.
                                worldToCamera.M00 = double.Parse(values[0], CultureInfo.InvariantCulture);
                                worldToCamera.M01 = double.Parse(values[1], CultureInfo.InvariantCulture);
                                worldToCamera.M02 = double.Parse(values[2], CultureInfo.InvariantCulture);
                                worldToCamera.M10 = double.Parse(values[3], CultureInfo.InvariantCulture);
                                worldToCamera.M11 = double.Parse(values[4], CultureInfo.InvariantCulture);
                                worldToCamera.M12 = double.Parse(values[5], CultureInfo.InvariantCulture);
                                worldToCamera.M20 = double.Parse(values[6], CultureInfo.InvariantCulture);
                                worldToCamera.M21 = double.Parse(values[7], CultureInfo.InvariantCulture);
                                worldToCamera.M22 = double.Parse(values[8], CultureInfo.InvariantCulture);
                                break;
                            }
                        case "translation":
                            {
                                string[] values = parts[1].Trim().Split(' ');
                                // The three values fill the fourth column, completing the
                                // world-to-camera transform.
                                worldToCamera.M03 = double.Parse(values[0], CultureInfo.InvariantCulture);
                                worldToCamera.M13 = double.Parse(values[1], CultureInfo.InvariantCulture);
                                worldToCamera.M23 = double.Parse(values[2], CultureInfo.InvariantCulture);
                                break;
                            }                            
                    }
                }
            }

            if (camFound)
            {
                // Inverting gives camera-to-world. Its rotation block becomes the camera
                // orientation, and its fourth column is the camera centre in world coordinates.
                Matrix4 cameraToWorld = Matrix4.Invert(worldToCamera);

                camera.Rotation = Matrix4.ToQuaternion(cameraToWorld);
                camera.Position = new Vector3(cameraToWorld.M03, cameraToWorld.M13, cameraToWorld.M23);
                camera.FileName = outputImageFilename;
                camera.OriginalFileName = outputImageFilename;

                // An existing file with the same name is overwritten.
                IOFile.Copy(inputImageFilename, IOPath.Combine(imagesFolder, outputImageFilename), true);
                return true;
            }

            // Without a [camera] header the view is rejected and no image is copied.
            return false;
        }
    }
}

/*
 * Models a pinhole camera with focal lengths, principal point, image size, distortion values and a
 * pose given as a position and a rotation quaternion, and reads or writes cameras in several text
 * layouts. UpdateMatrices turns the pose and intrinsics into a world matrix and a projection
 * matrix. Both are cached behind one dirty flag that the intrinsic and pose setters raise and the
 * World and Projection getters clear. Project, ToNative and SaveToCMPMVS read Projection, so any
 * change is picked up on their next call. The loaders fill cameras through the same setters, and
 * SaveToCameraV2 writes the line order that LoadFromCameraV2 walks.
 */
namespace MVIR
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;

    public class Camera
    {
        /// <summary>
        /// Parser states for LoadFromCameraV2, one per non-comment line or line group; the
        /// declaration order is not the parse order, since UndistortedFileName is read before
        /// FileName.
        /// </summary>
        private enum LoadingState
        {
            CameraNumber, FileName, UndistortedFileName, FocalLength, ImageCenter, Translation,
            Position, AxisAngle, Quaternion, Matrix, RadialDistortion, LatLangAlt, Complete
        }

        // Internal variables
        private double fx;

        private double fy;

        private double cx;

        private double cy;

        private Quaternion rotation;

        private Vector3 position;

        /// <summary>
        /// Cached camera-to-scene transform; it is only valid while isDirty is false.
        /// </summary>
        private Matrix4 world = Matrix4.Identity;

        private Matrix4 projection = Matrix4.Identity;

        /// <summary>
        /// Starts true so the first read of World or Projection builds both matrices; only FX, FY,
        /// CX, CY, Position and Rotation set it again.
        /// </summary>
        private bool isDirty = true;

        /// <summary>
        /// First radial distortion coefficient.
        /// </summary>
        public double K1;

        /// <summary>
        /// Second radial distortion coefficient.
        /// </summary>
        public double K2;

        /// <summary>
        /// Skew of the camera matrix.
        /// </summary>
        public double Skew;

        /// <summary>
        /// Focus length; a/w
        /// </summary>
        public double FX
        {
            get
            {
                return this.fx;
            }
            set
            {
                // Assigning an equal value leaves the flag alone, so repeated identical writes
                // keep the cached matrices.
                if (this.fx != value)
                {
                    this.fx = value;
                    this.isDirty = true;
                }
            }
        }

        public double FY
        {
            get
            {
                return this.fy;
            }
            set
            {
                if (this.fy != value)
                {
                    this.fy = value;
                    this.isDirty = true;
                }
            }
        }

        /// <summary>
        /// Center of the camera view.
        /// </summary>
        public double CX
        {
            get
            {
                return this.cx;
            }
            set
            {
                if (this.cx != value)
                {
                    this.cx = value;
                    this.isDirty = true;
                }
            }
        }

        /// <summary>
        /// Center of the camera view.
        /// </summary>
        public double CY
        {
            get
            {
                return this.cy;
            }
            set
            {
                if (this.cy != value)
                {
                    this.cy = value;
                    this.isDirty = true;
                }
            }
        }

        /// <summary>
        /// Camera position.
        /// </summary>
        public Vector3 Position
        {
            get
            {
                return this.position;
            }
            set
            {
                if (this.position != value)
                {
                    this.position = value;
                    this.isDirty = true;
                }
            }
        }

        /// <summary>
        /// Camera rotation.
        /// </summary>
        public Quaternion Rotation
        {
            get
            {
                return this.rotation;
            }
            set
            {
                if (this.rotation != value)
                {
                    this.rotation = value;
                    this.isDirty = true;
                }
            }
        }

        /// <summary>
        /// Image width.
        /// </summary>
        public int Width
        {
            // Width and Height are not used in UpdateMatrices, so changing them does not mark the
            // matrices dirty.
            get;
            set;
        }

        /// <summary>
        /// Image height.
        /// </summary>
        public int Height
        {
            get;
            set;
        }

        /// <summary>
        /// Undistorted image file name. File name of undistorted image in visualize folder.
        /// </summary>
        public string FileName
        {
            get;
            set;
        }

        /// <summary>
        /// Original image file name.
        /// </summary>
        public string OriginalFileName
        {
            get;
            set;
        }

        // Compute matrix if dirty flag set
        public Matrix4 World
        {
            get
            {
                // Both getters share one flag, so whichever is read first rebuilds world and
                // projection together and the other then returns its cached value.
                if (this.isDirty)
                {
                    this.UpdateMatrices();
                    this.isDirty = false;
                }

                return this.world;
            }
        }

        // Compute matrix if dirty flag set
        public Matrix4 Projection 
        {
            get
            {
                if (this.isDirty)
                {
                    this.UpdateMatrices();
                    this.isDirty = false;
                }

                return this.projection;
            }
        }

        public Vector3 LookDirection
        {
            get
            {
                // Rotates the camera's local +Z axis by the current rotation and normalizes it,
                // giving the viewing axis in scene coordinates.
                return Vector3.Transform(Matrix4.FromQuaternion(this.Rotation), new Vector3(0, 0, 1)).Normalized;
            }
        }

        /// <summary>
        /// Recompute matrices 
        /// </summary>
        private void UpdateMatrices()
        {
            // The world matrix combines the rotation with a translation by Position, placing the
            // camera in the scene; its inverse maps scene points into camera space.
            Matrix4 rmatrix = Matrix4.FromQuaternion(this.Rotation);
            Matrix4 tmatrix = Matrix4.Translate(this.Position);

            this.world = tmatrix * rmatrix;

            Matrix4 inverse = Matrix4.Invert(this.world);

            // Intrinsic matrix with no skew term, so Skew never affects Projection; the zero last
            // row drops the fourth component, and the third row copies camera-space depth.
            Matrix4 K = new Matrix4(
                this.FX, 0, this.CX, 0,
                0, this.FY, this.CY, 0,
                0, 0, 1, 0,
                0, 0, 0, 0);

            // Example: with fx = fy = 100, cx = 320, cy = 240 and a camera-space point (2, 1, 4),
            // K gives (100*2 + 320*4, 100*1 + 240*4, 4) = (1480, 1060, 4).
            this.projection = K * inverse;
        }

        public Vector2 Project(Vector3 vertex)
        {
            // Reading Projection here may rebuild the matrices. Dividing by the third component
            // finishes the pinhole projection; the earlier example point lands at (1480/4, 1060/4)
            // = (370, 265).
            Vector3 local3 = Vector3.Transform(this.Projection, vertex);

            if (local3.Z != 0)
            {
                var ZInverse = 1 / local3.Z;
                return new Vector2(local3.X * ZInverse, local3.Y * ZInverse);
            }

            // A third component of exactly zero (a point on the camera's own depth-zero plane) has
            // no pixel position, so the call throws instead of returning infinities.
            throw new DivideByZeroException();
        }

        /// <summary>
        /// Loads the Bundler V2.0 specification
        /// </summary>
        public static List<Camera> LoadFromCameraV2(string path)
        {
            // Initialize local variables
            string[] lines = File.ReadAllLines(path);

            // Parsing walks a one-way state machine over the file. The first data line is the
            // camera count, and each camera then takes a fixed run of lines in the order
            // SaveToCameraV2 writes. Only names, focal length, center, size, position and
            // quaternion are kept; the translation, axis-angle, matrix, radial and lat/long lines
            // are consumed and dropped.
            List<Camera> cameras = new List<Camera>();

            // Local variable declarations
            int nCameras = -1;

            int i = 0;

            int counter = 0;

            LoadingState state = LoadingState.CameraNumber;

            Camera currentCamera = null;

            // Looping through lines
            foreach (string line in lines)
            {
                // Blank and '#' lines never advance the state, so header comments and separator
                // lines may appear anywhere.
                if (string.IsNullOrEmpty(line) || line.StartsWith("#"))
                {
                    continue;
                }

                switch (state)
                {
                    // After the declared number of cameras has been read, every remaining line is
                    // ignored.
                    case LoadingState.Complete: // Complete
                        continue;

                    case LoadingState.CameraNumber: // Camera Number
                        // A count line that is not an integer makes int.Parse throw, and the load
                        // stops.
                        nCameras = int.Parse(line);
                        state = LoadingState.UndistortedFileName;
                        break;

                    case LoadingState.UndistortedFileName: // Undist File Name
                        currentCamera = new Camera();
                        currentCamera.FileName = line;
                        state = LoadingState.FileName;
                        break;

                    case LoadingState.FileName: // File Name
                        currentCamera.OriginalFileName = line;
                        state = LoadingState.FocalLength;
                        break;

                    case LoadingState.FocalLength: // Focal Length
                        // Tokens must be separated by exactly one space. Example: "500 480" sets
                        // FX = 500 and FY = 480, "500" sets both to 500, and any other token
                        // count, including one produced by a double space, throws FormatException.
                        string[] focalValue = line.Split(' ');
                        if (focalValue.Length == 1)
                        {
                            // Parsed as float, so the focal length keeps only single precision
                            // before it is widened into the double property.
                            currentCamera.FX = float.Parse(line, CultureInfo.InvariantCulture);
                            currentCamera.FY = currentCamera.FX;
                        }
                        else if (focalValue.Length == 2)
                        {
                            currentCamera.FX = float.Parse(focalValue[0], CultureInfo.InvariantCulture);
                            currentCamera.FY = float.Parse(focalValue[1], CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            throw new FormatException();
                        }

                        state = LoadingState.ImageCenter;
                        break;

                    case LoadingState.ImageCenter: // Image Center
                        string[] centerValues = line.Split(' ');
                        if (centerValues.Length == 2)
                        {
                            currentCamera.CX = double.Parse(centerValues[0], CultureInfo.InvariantCulture);
                            currentCamera.CY = double.Parse(centerValues[1], CultureInfo.InvariantCulture);
                            // With only a center given, the size is taken as twice the center and
                            // truncated. Example: center "320.5 240" gives Width 641 and Height
                            // 480.
                            currentCamera.Width = (int)(currentCamera.CX * 2);
                            currentCamera.Height = (int)(currentCamera.CY * 2);
                        }
                        else if (centerValues.Length == 4)
                        {
                            currentCamera.CX = double.Parse(centerValues[0], CultureInfo.InvariantCulture);
                            currentCamera.CY = double.Parse(centerValues[1], CultureInfo.InvariantCulture);
                            currentCamera.Width = int.Parse(centerValues[2]);
                            currentCamera.Height = int.Parse(centerValues[3]);
                        }
                        else
                        {
                            throw new FormatException();
                        }

                        state = LoadingState.Translation;
                        break;

                    // The stored translation is not read; SaveToCameraV2 recomputes it from
                    // Position and Rotation.
                    case LoadingState.Translation: // Translation
                        state = LoadingState.Position;
                        break;

                    case LoadingState.Position: // Position
                        string[] pos = line.Split(' ');
                        // The line needs at least three space-separated tokens; extra tokens are
                        // ignored.
                        currentCamera.Position = new Vector3(float.Parse(pos[0], CultureInfo.InvariantCulture), float.Parse(pos[1], CultureInfo.InvariantCulture), float.Parse(pos[2], CultureInfo.InvariantCulture));
                        state = LoadingState.AxisAngle;
                        break;

                    case LoadingState.AxisAngle: // Axis Angle
                        state = LoadingState.Quaternion;
                        break;

                    case LoadingState.Quaternion: // Quaternion
                        string[] view = line.Split(' ');
                        // The file's first token is passed as the constructor's last argument, and
                        // the result is inverted. SaveToCameraV2 writes the inverse of Rotation
                        // with W first, so a save followed by a load returns the original
                        // rotation.
                        currentCamera.Rotation = Quaternion.Invert(new Quaternion(
                            float.Parse(view[1], CultureInfo.InvariantCulture), 
                            float.Parse(view[2], CultureInfo.InvariantCulture), 
                            float.Parse(view[3], CultureInfo.InvariantCulture), 
                            float.Parse(view[0], CultureInfo.InvariantCulture)));
                        state = LoadingState.Matrix;

                        // Reinitalize loop
                        i = 0;
                        break;

                    case LoadingState.Matrix: // Matrix
                        // i runs 0, 1, 2 across the three rows; on the third row (i = 2) the state
                        // moves on, so exactly three lines are consumed.
                        if (i >= 2)
                        {
                            state = LoadingState.RadialDistortion;
                        }

                        i++;
                        break;

                    // The radial distortion value is skipped, so K1 and K2 stay at zero for loaded
                    // cameras.
                    case LoadingState.RadialDistortion: // Radial Distortion
                        state = LoadingState.LatLangAlt;
                        break;

                    case LoadingState.LatLangAlt: // Lat Lang Alt
                        // The camera is committed only when its last line is read, so a truncated
                        // final block yields no camera for it.
                        cameras.Add(currentCamera);
                        counter++;
                        // If the file holds fewer blocks than the count says, the loop simply ends
                        // and the shorter list is returned.
                        if (nCameras == counter)
                        {
                            state = LoadingState.Complete;
                        }
                        else
                        {
                            state = LoadingState.UndistortedFileName;
                        }
                        break;
                }
            }

            return cameras;
        }

        /// <summary>
        /// Reads one camera from a file of space-separated rows addressed by fixed row and column:
        /// row 0 holds FX and CX, row 1 holds FY and CY, rows 4 to 6 a 3x3 rotation, row 7 the
        /// position and row 8 the width and height. Rows 2 and 3 and the remaining entries of rows
        /// 0 and 1 are not read, and a short row or missing line throws.
        /// </summary>
        public static Camera LoadFromSterha(string path)
        {
            string[] lines = File.ReadAllLines(path);
            var initCameraParamList = new List<List<string>>();
            foreach (var eachLine in lines)
            {
                var eachParam = eachLine.Split(' ');
                var eachCameraParamList = new List<string>();
                foreach (var param in eachParam)
                {
                    eachCameraParamList.Add(param.Trim());
                }
                initCameraParamList.Add(eachCameraParamList);
            }

            // Each token is trimmed individually, but a double space still leaves an empty token
            // that shifts the column indexes.
            var camera = new Camera()
            {
                FX = double.Parse(initCameraParamList[0][0], CultureInfo.InvariantCulture),
                FY = double.Parse(initCameraParamList[1][1], CultureInfo.InvariantCulture),
                CX = double.Parse(initCameraParamList[0][2], CultureInfo.InvariantCulture),
                CY = double.Parse(initCameraParamList[1][2], CultureInfo.InvariantCulture)
            };

            var matrix = Matrix4.Identity;
            matrix.M00 = double.Parse(initCameraParamList[4][0], CultureInfo.InvariantCulture);
            matrix.M01 = double.Parse(initCameraParamList[4][1], CultureInfo.InvariantCulture);
            matrix.M02 = double.Parse(initCameraParamList[4][2], CultureInfo.InvariantCulture);

            matrix.M10 = double.Parse(initCameraParamList[5][0], CultureInfo.InvariantCulture);
            matrix.M11 = double.Parse(initCameraParamList[5][1], CultureInfo.InvariantCulture);
            matrix.M12 = double.Parse(initCameraParamList[5][2], CultureInfo.InvariantCulture);

            matrix.M20 = double.Parse(initCameraParamList[6][0], CultureInfo.InvariantCulture);
            matrix.M21 = double.Parse(initCameraParamList[6][1], CultureInfo.InvariantCulture);
            matrix.M22 = double.Parse(initCameraParamList[6][2], CultureInfo.InvariantCulture);

            var position = new Vector3(double.Parse(initCameraParamList[7][0], CultureInfo.InvariantCulture), double.Parse(initCameraParamList[7][1], CultureInfo.InvariantCulture),
                double.Parse(initCameraParamList[7][2], CultureInfo.InvariantCulture));

            // The 3x3 rows go into the upper-left of an identity matrix, so the fourth row and
            // column stay neutral before conversion; the rotation is used as is, without
            // inversion.
            camera.Rotation = Matrix4.ToQuaternion(matrix);
            camera.Position = position;
            camera.Width = int.Parse(initCameraParamList[8][0]);
            camera.Height = int.Parse(initCameraParamList[8][1]);
            return camera;
        }

        /// <summary>
        /// Reads consecutive eight-line camera blocks, with counter as the line index inside the
        /// current block: an index line, two intrinsic rows, a skipped row, a distortion row, then
        /// three rows of a 3x4 matrix. Blank lines do not advance counter. Only complete blocks are
        /// added to the list.
        /// </summary>
        public static List<Camera> LoadFromWu(string path)
        {
          var lines = File.ReadAllLines(path);
          int counter = 0;
          var cameraList = new List<Camera>();
          Camera camera = null;
          int cameraIndex = -1;
          Matrix4 matrix = new Matrix4();
          foreach (var eachLine in lines)
          {
            if (string.IsNullOrEmpty(eachLine))
            {
              continue;
            }
            switch (counter)
            {
              case 0:
                cameraIndex = int.Parse(eachLine.Trim());
                camera = new Camera();
                // Only the original name is derived from the index. Example: index 12 gives
                // "12.bmp"; FileName stays unset.
                camera.OriginalFileName = string.Format("{0}.bmp", cameraIndex);
                ++counter;
                break;
              case 1:
                string[] element0 = eachLine.Trim().Split(' ');
                double fx = double.Parse(element0[0], CultureInfo.InvariantCulture);
                double skew = double.Parse(element0[1], CultureInfo.InvariantCulture);
                double cx = double.Parse(element0[2], CultureInfo.InvariantCulture);
                camera.FX = fx;
                camera.Skew = skew;
                camera.CX = cx;
                ++counter;
                break;
              case 2:
                string[] element1 = eachLine.Trim().Split(' ');
                // The first token of this row is read past; only the second and third columns are
                // used, as FY and CY.
                double fyT = double.Parse(element1[1], CultureInfo.InvariantCulture);
                double cyT = double.Parse(element1[2], CultureInfo.InvariantCulture);
                camera.FY = fyT;
                camera.CY = cyT;
                ++counter;
                break;
              // The third intrinsic row carries nothing that is stored.
              case 3:
                ++counter;
                break;
              case 4:
                string[] element2 = eachLine.Trim().Split(' ');
                double k1 = double.Parse(element2[0], CultureInfo.InvariantCulture);
                double k2 = double.Parse(element2[1], CultureInfo.InvariantCulture);
                camera.K1 = k1;
                camera.K2 = k2;
                ++counter;
                break;
              case 5:
                // Resetting to identity before filling the top three rows keeps the bottom row as
                // 0 0 0 1, so the 3x4 matrix can be inverted as a 4x4.
                matrix = Matrix4.Identity;
                string[] element3 = eachLine.Trim().Split(' ');
                double m00 = double.Parse(element3[0], CultureInfo.InvariantCulture);
                double m01 = double.Parse(element3[1], CultureInfo.InvariantCulture);
                double m02 = double.Parse(element3[2], CultureInfo.InvariantCulture);
                double m03 = double.Parse(element3[3], CultureInfo.InvariantCulture);
                matrix.M00 = m00;
                matrix.M01 = m01;
                matrix.M02 = m02;
                matrix.M03 = m03;
                ++counter;
                break;
              case 6:
                string[] element4 = eachLine.Trim().Split(' ');
                double m10 = double.Parse(element4[0], CultureInfo.InvariantCulture);
                double m11 = double.Parse(element4[1], CultureInfo.InvariantCulture);
                double m12 = double.Parse(element4[2], CultureInfo.InvariantCulture);
                double m13 = double.Parse(element4[3], CultureInfo.InvariantCulture);
                matrix.M10 = m10;
                matrix.M11 = m11;
                matrix.M12 = m12;
                matrix.M13 = m13;
                ++counter;
                break;
              case 7:
                string[] element5 = eachLine.Trim().Split(' ');
                double m20 = double.Parse(element5[0], CultureInfo.InvariantCulture);
                double m21 = double.Parse(element5[1], CultureInfo.InvariantCulture);
                double m22 = double.Parse(element5[2], CultureInfo.InvariantCulture);
                double m23 = double.Parse(element5[3], CultureInfo.InvariantCulture);
                matrix.M20 = m20;
                matrix.M21 = m21;
                matrix.M22 = m22;
                matrix.M23 = m23;
                // The rows map scene points into the camera, so the inverse maps the camera into
                // the scene: its last column is the camera position and its rotation part becomes
                // Rotation.
                var inv = Matrix4.Invert(matrix);
                Vector3 transform = new Vector3(inv.M03, inv.M13, inv.M23);
                camera.Position = transform;
                Quaternion rotation = Matrix4.ToQuaternion(inv);
                camera.Rotation = rotation;
                cameraList.Add(camera);
                // Clearing camera and counter makes the next non-blank line start a new block at
                // the index line.
                camera = null;
                counter = 0;
                break;
            }
          }

          return cameraList;
        }

        /// <summary>
        /// Save in Bundler V2.0 specification
        /// </summary>
        public static void SaveToCameraV2(IList<Camera> cameras, string path)
        {
            // Create file stream
            using (FileStream stream = new FileStream(path, FileMode.Create))
            {
                // Create stream writer
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    // Add two comment line and an empty line
                    writer.WriteLine("# Camera parameter file. ");
                    // The header lines start with '#' and the separators are blank, so
                    // LoadFromCameraV2 skips all of them.
                    writer.WriteLine();

                    writer.WriteLine("# The format of each camera is as follows:");
                    writer.WriteLine("# Filename (of the undistorted image in visualize folder)");
                    writer.WriteLine("# Original filename");
                    writer.WriteLine("# 2-vec Focal Length (of the undistorted image, fx fy)");
                    writer.WriteLine("# 2-vec Principal Point (image center) (+ 2-vec image size, width height)");
                    writer.WriteLine("# 3-vec Translation T (as in P = K[R T])");
                    writer.WriteLine("# 3-vec Camera Position C (as in P = K[R -RC])");
                    writer.WriteLine("# 3-vec Axis Angle format of R");
                    writer.WriteLine("# 4-vec Quaternion format of R");
                    writer.WriteLine("# 3x3 Matrix format of R");
                    writer.WriteLine("# [Normalized radial distortion] = [radial distortion] * [focal length]^2");
                    writer.WriteLine("# 3-vec Lat/Lng/Alt from EXIF");
                    writer.WriteLine();

                    // Save the number of cameras
                    writer.WriteLine("# The nubmer of cameras in this reconstruction");
                    // The count is the first non-comment line and is what the loader compares
                    // against to stop.
                    writer.WriteLine(cameras.Count);
                    writer.WriteLine();

                    // Go thru each camera
                    foreach (Camera camera in cameras)
                    {
                        // Save undistorted image filename
                        writer.WriteLine(camera.FileName);

                        // Save original image filename. If this doesn't exist, just save a new line.
                        writer.WriteLine(camera.OriginalFileName == null ? "" : camera.OriginalFileName);

                        // Save focal length
                        writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1}", camera.FX, camera.FY));

                        // Save image center
                        writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}", camera.CX, camera.CY, camera.Width, camera.Height));

                        // Save translation
                        // T = CRt
                        // http://sourceforge.net/p/bundler/mailman/message/21127391/
                        Quaternion conjugate = Quaternion.Invert(camera.Rotation);
                        // The inverse of Rotation is written in its quaternion and matrix forms,
                        // and the loader inverts it again when reading.
                        Matrix4 conjugateToMatrix = Matrix4.FromQuaternion(conjugate);
                        // T is computed as T = -R C, with R the inverted rotation and C the
                        // position. Example: with an identity rotation and position (1, 2, 3), T
                        // is (-1, -2, -3).
                        Vector3 T = Vector3.Transform(conjugateToMatrix, camera.Position) * -1;
                        writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", T.X, T.Y, T.Z));

                        // Save position
                        writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", camera.Position.X, camera.Position.Y, camera.Position.Z));

                        // Save axis angle
                        writer.WriteLine("0 0 0");

                        // Save quaternion
                        writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}", conjugate.W, conjugate.X, conjugate.Y, conjugate.Z));

                        // Save matrix
                        writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", conjugateToMatrix.M00, conjugateToMatrix.M01, conjugateToMatrix.M02));
                        // The three rows of the inverted rotation take the three lines the loader
                        // skips in its Matrix state.
                        writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", conjugateToMatrix.M10, conjugateToMatrix.M11, conjugateToMatrix.M12));
                        writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", conjugateToMatrix.M20, conjugateToMatrix.M21, conjugateToMatrix.M22));

                        // Save radial distortion
                        writer.WriteLine("0");

                        // Save Lat/Lng/Alt. Hard to include this thus I just add 0 0 0
                        writer.WriteLine("0 0 0");
                        // The blank separator is skipped on load, so it does not disturb the
                        // per-camera line count.
                        writer.WriteLine();
                    }
                }
            }
        }

        /// <summary>
        /// Writes only the top three rows of the projection matrix as a 3x4 matrix, one row per
        /// line; reading Projection rebuilds the matrices first if the camera changed.
        /// </summary>
        public static void SaveToCMPMVS(Camera camera, string path)
        {
            var projMatrix = camera.Projection;
            using (FileStream stream = new FileStream(path, FileMode.Create))
            {
                // Create stream writer
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    // Save projection matrix
                    writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}", projMatrix.M00, projMatrix.M01, projMatrix.M02, projMatrix.M03));
                    writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}", projMatrix.M10, projMatrix.M11, projMatrix.M12, projMatrix.M13));
                    writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}", projMatrix.M20, projMatrix.M21, projMatrix.M22, projMatrix.M23));
                }
            }
        }

        /// <summary>
        /// Writes a text model that starts with "NVM_V3", then the camera count and one
        /// tab-and-space separated line per camera. Only FX is written as the focal length, and the
        /// orientation is written as a quaternion with W first.
        /// </summary>
        public static void SaveToNVM(IList<Camera> cameras, string path)
        {
            // Create file stream
            using (FileStream stream = new FileStream(path, FileMode.Create))
            {
                // Create stream writer
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    writer.WriteLine("NVM_V3");
                    writer.WriteLine();

                    // Save the number of cameras
                    writer.WriteLine(cameras.Count);

                    // Go thru each camera
                    foreach (Camera camera in cameras)
                    {
                        Quaternion rotation;
                        Vector3 position;

                        // Inverting World gives the scene-to-camera transform, whose quaternion is
                        // the one written for each camera.
                        var world = Matrix4.Invert(camera.World);
                        rotation = Matrix4.ToQuaternion(world);
                        // The position is written from the property directly, not from the
                        // inverted matrix.
                        position = camera.Position;

                        string content = "";
                        content += camera.FileName + "\t";
                        content += camera.FX.ToString(CultureInfo.InvariantCulture) + " ";
                        content += rotation.W.ToString(CultureInfo.InvariantCulture) + " ";
                        content += rotation.X.ToString(CultureInfo.InvariantCulture) + " ";
                        content += rotation.Y.ToString(CultureInfo.InvariantCulture) + " ";
                        content += rotation.Z.ToString(CultureInfo.InvariantCulture) + " ";
                        content += position.X.ToString(CultureInfo.InvariantCulture) + " ";
                        content += position.Y.ToString(CultureInfo.InvariantCulture) + " ";
                        content += position.Z.ToString(CultureInfo.InvariantCulture) + " ";
                        content += camera.K1.ToString(CultureInfo.InvariantCulture) + " ";
                        // The trailing literal 0 fills the field after K1 on every camera line.
                        content += 0;


                        writer.WriteLine(content);
                    }

                    // A blank line and a literal 0 follow the camera lines.
                    writer.WriteLine();
                    writer.WriteLine(0);
                }
            }
        }

        /// <summary>
        /// Builds the native struct from the image size and the current projection, so a pending
        /// pose or intrinsic change is applied before the copy.
        /// </summary>
        public CameraStructForNative ToNative()
        {
            return new CameraStructForNative()
            {
                Width = this.Width,
                Height = this.Height,
                Projection = this.Projection
            };
        }

        /// <summary>
        /// Copies the intrinsics, image size and pose through the property setters. The new camera
        /// starts dirty, so its matrices are built on first access rather than copied.
        /// </summary>
        public Camera Clone()
        {
            return new Camera()
            {
                FX = this.FX,
                FY = this.FY,
                CX = this.CX,
                CY = this.CY,
                Width = this.Width,
                Height = this.Height,
                Position = this.position,
                Rotation = this.Rotation
            };
        }
    }
}

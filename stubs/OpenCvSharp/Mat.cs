// Stand-in for OpenCvSharp 2.x (namespace OpenCvSharp.CPlusPlus), which no package registry serves.
// Only what MVIR.Tools.ImportMVE calls: Mat(fileName, LoadMode.Color), Width, Height and Dispose.
// The image is really decoded, by the fully managed StbImageSharp package.
using StbImageSharp;
using System;
using System.IO;

namespace OpenCvSharp.CPlusPlus
{
    public enum LoadMode
    {
        Color,
    }

    public class Mat : IDisposable
    {
        private ImageResult image;

        public Mat(string fileName, LoadMode mode)
        {
            using (FileStream stream = File.OpenRead(fileName))
            {
                image = ImageResult.FromStream(stream, ColorComponents.RedGreenBlue);
            }
        }

        public int Width
        {
            get { return image.Width; }
        }

        public int Height
        {
            get { return image.Height; }
        }

        public void Dispose()
        {
            image = null;
        }
    }
}

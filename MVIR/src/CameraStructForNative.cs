/*
 * Bundles one camera's image width, height and projection matrix into a plain struct for the
 * native call.
 */
namespace MVIR
{
    public struct CameraStructForNative
    {
        public int Width;

        public int Height;

        public Matrix4 Projection;
    }
}

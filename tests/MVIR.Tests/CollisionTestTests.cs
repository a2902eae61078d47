/*
 * xUnit checks of the three CollisionTest overloads, mostly on the unit right triangle in the z =
 * 0 plane, whose normal (v1 - v0) × (v2 - v0) is +z.
 */
using Xunit;

namespace MVIR.Tests
{
    public class CollisionTestTests
    {
        private Vector3 v0 = new Vector3(0, 0, 0);
        private Vector3 v1 = new Vector3(1, 0, 0);
        private Vector3 v2 = new Vector3(0, 1, 0);

        [Fact]
        public void RayTriangleIsOneSided()
        {
            // The triangle faces +z.
            Vector3 above = new Vector3(0.25, 0.25, 2);
            Vector3 down = new Vector3(0, 0, -1);
            Vector3 up = new Vector3(0, 0, 1);
            Vector3 aside = new Vector3(2, 2, 2);
            double distance;

            Assert.True(CollisionTest.Test(ref above, ref down, ref v0, ref v1, ref v2, out distance));
            // The ray starts 2 above the plane and moves 1 per unit parameter.
            Assert.Equal(2, distance, 9);
            // This ray meets the plane at (2, 2), outside the triangle.
            Assert.False(CollisionTest.Test(ref aside, ref down, ref v0, ref v1, ref v2, out distance));

            // Moving along the normal gives det < 0, so this is rejected even though the line
            // crosses the triangle behind the origin.
            Assert.False(CollisionTest.Test(ref above, ref up, ref v0, ref v1, ref v2, out distance));
            // Swapping v1 and v2 flips the normal to -z, so the upward ray now hits; the hit is
            // behind the origin, hence distance -2.
            Assert.True(CollisionTest.Test(ref above, ref up, ref v0, ref v2, ref v1, out distance));
            Assert.Equal(-2, distance, 9);
        }

        [Fact]
        public void TriangleBoxOverlap()
        {
            BoundingBox around = new BoundingBox(new Vector3(-1), new Vector3(2));
            // This box meets the triangle only at the vertex (1, 0, 0); touching counts as
            // overlap.
            BoundingBox touching = new BoundingBox(new Vector3(1, -1, -1), new Vector3(2, 1, 1));
            // A 0.1 gap along x separates the box from the triangle.
            BoundingBox apart = new BoundingBox(new Vector3(1.1, 0, 0), new Vector3(2, 1, 1));
            Assert.True(CollisionTest.Test(ref around, ref v0, ref v1, ref v2));
            Assert.True(CollisionTest.Test(ref touching, ref v0, ref v1, ref v2));
            Assert.False(CollisionTest.Test(ref apart, ref v0, ref v1, ref v2));

            // Bounding boxes overlap, but the triangle's plane x + y + z = 2 passes by the box corner.
            BoundingBox corner = new BoundingBox(new Vector3(0), new Vector3(0.5));
            // The box's farthest corner (0.5, 0.5, 0.5) sums to 1.5 < 2, so only the face-normal
            // axis separates here.
            Vector3 a = new Vector3(2, 0, 0);
            Vector3 b = new Vector3(0, 2, 0);
            Vector3 c = new Vector3(0, 0, 2);
            Assert.False(CollisionTest.Test(ref corner, ref a, ref b, ref c));
        }

        [Fact]
        public void RayBoxSlabs()
        {
            BoundingBox box = new BoundingBox(new Vector3(1), new Vector3(2));
            Vector3 direction = new Vector3(1, 1, 1);

            // Each slab gives t in [1, 2], so the ray enters at t = 1.
            Assert.True(CollisionTest.Test(box, new Vector3(0), direction));
            // Reversed, every slab lies at negative t, which near = 0 clips away.
            Assert.False(CollisionTest.Test(box, new Vector3(0), direction * -1));
            // The y slab spans t in [-2, -1], which is empty after the x slab has set near to 1.
            Assert.False(CollisionTest.Test(box, new Vector3(0, 3, 0), direction));
            // Each slab gives t in [-0.5, 0.5]; near stays 0, so an origin inside the box hits.
            Assert.True(CollisionTest.Test(box, new Vector3(1.5), direction * -1));
        }
    }
}

/*
 * Three intersection tests on doubles: triangle against axis-aligned box, one-sided ray against
 * triangle, and ray against box. The triangle/box test moves the triangle so the box centre is the
 * origin, then tries thirteen candidate axes through Separates: the face normal, the three box
 * axes and the nine edge-by-axis cross products. Any axis that separates the two shapes means they
 * do not overlap. The ray/box test narrows one shared [near, far] interval through Slab, once per
 * axis.
 */
using System;

namespace MVIR
{
    public static class CollisionTest
    {
        /// <summary>
        /// Triangle / box overlap by the separating-axis test; touching counts.
        /// </summary>
        public static bool Test(ref BoundingBox box, ref Vector3 v0, ref Vector3 v1, ref Vector3 v2)
        {
            // Centring the box makes it symmetric, so its projection on any axis is just [-radius,
            // radius].
            Vector3 center = (box.Min + box.Max) * 0.5;
            Vector3 half = (box.Max - box.Min) * 0.5;
            Vector3 a = v0 - center;
            Vector3 b = v1 - center;
            Vector3 c = v2 - center;

            // Edges run a to b, b to c and c to a; they are crossed with the box axes further
            // down.
            Vector3[] edges = { b - a, c - b, a - c };
            Vector3[] boxAxes = { new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1) };

            Vector3 axis;
            // This is the triangle normal; for a degenerate triangle it is the zero vector, and a
            // zero axis never separates, because every projection and the radius are then 0.
            Vector3.Cross(ref edges[0], ref edges[1], out axis);
            if (Separates(axis, a, b, c, half))
            {
                return false;
            }

            for (int i = 0; i < 3; i++)
            {
                if (Separates(boxAxes[i], a, b, c, half))
                {
                    return false;
                }

                for (int e = 0; e < 3; e++)
                {
                    // An edge parallel to this box axis gives a zero cross product, which cannot
                    // separate, so no special case is needed.
                    Vector3.Cross(ref edges[e], ref boxAxes[i], out axis);
                    if (Separates(axis, a, b, c, half))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// One-sided ray / triangle test (Moller-Trumbore): hits only the side that (v1 - v0) x (v2 - v0) faces.
        /// distance is the signed ray parameter of the hit.
        /// </summary>
        public static bool Test(ref Vector3 origin, ref Vector3 direction, ref Vector3 v0, ref Vector3 v1, ref Vector3 v2, out double distance)
        {
            distance = 0;
            Vector3 edge1 = v1 - v0;
            Vector3 edge2 = v2 - v0;

            Vector3 p;
            Vector3.Cross(ref direction, ref edge2, out p);
            double det = Vector3.Dot(edge1, p);
            // det equals -(direction · normal), so det <= 0 rejects rays parallel to the plane and
            // rays that travel along the normal, that is, rays coming from behind.
            if (det <= 0)
            {
                return false;
            }

            double inverseDet = 1.0 / det;
            Vector3 t = origin - v0;
            // u is the barycentric weight of v1; both ends of [0, 1] are accepted, so hits on an
            // edge count.
            double u = Vector3.Dot(t, p) * inverseDet;
            if (u < 0 || u > 1)
            {
                return false;
            }

            Vector3 q;
            Vector3.Cross(ref t, ref edge1, out q);
            // v is the weight of v2, and u + v <= 1 keeps the hit inside the third edge.
            double v = Vector3.Dot(direction, q) * inverseDet;
            if (v < 0 || u + v > 1)
            {
                return false;
            }

            // No check for distance >= 0, so a triangle behind the origin still returns true, with
            // a negative distance. Example: origin (0.25, 0.25, 2), direction (0, 0, -1) and the
            // triangle (0,0,0), (1,0,0), (0,1,0) give det 1, u 0.25, v 0.25 and distance 2.
            distance = Vector3.Dot(edge2, q) * inverseDet;
            return true;
        }

        /// <summary>
        /// Ray (t >= 0) / box test by slabs; an origin inside the box counts.
        /// </summary>
        public static bool Test(BoundingBox box, Vector3 origin, Vector3 direction)
        {
            // Starting near at 0 clips away every part of the ray behind the origin.
            double near = 0;
            double far = double.MaxValue;

            // Each Slab call narrows near and far in turn; && stops at the first empty interval.
            return Slab(origin.X, direction.X, box.Min.X, box.Max.X, ref near, ref far)
                && Slab(origin.Y, direction.Y, box.Min.Y, box.Max.Y, ref near, ref far)
                && Slab(origin.Z, direction.Z, box.Min.Z, box.Max.Z, ref near, ref far);
        }

        private static bool Separates(Vector3 axis, Vector3 a, Vector3 b, Vector3 c, Vector3 half)
        {
            double p0 = Vector3.Dot(a, axis);
            double p1 = Vector3.Dot(b, axis);
            double p2 = Vector3.Dot(c, axis);
            // Projected half-width of the box on the axis; absolute values are needed because the
            // box extends ±half along each of its axes.
            double radius = half.X * Math.Abs(axis.X) + half.Y * Math.Abs(axis.Y) + half.Z * Math.Abs(axis.Z);

            // The comparisons are strict, so a triangle that only touches the box does not
            // separate it.
            return Math.Min(p0, Math.Min(p1, p2)) > radius || Math.Max(p0, Math.Max(p1, p2)) < -radius;
        }

        private static bool Slab(double origin, double direction, double min, double max, ref double near, ref double far)
        {
            if (direction == 0)
            {
                // The ray is parallel to this slab: it hits only if the origin lies inside the
                // slab, and near and far stay unchanged.
                return origin >= min && origin <= max;
            }

            double t0 = (min - origin) / direction;
            double t1 = (max - origin) / direction;
            // For a negative direction t0 > t1, which is why the smaller value is taken as the
            // entry.
            near = Math.Max(near, Math.Min(t0, t1));
            far = Math.Min(far, Math.Max(t0, t1));
            // near == far (a touching ray) still counts. Example: box [1,2] with origin 0 and
            // direction -1 gives t0 = -1 and t1 = -2, so near = 0, far = -1, and the test fails.
            return near <= far;
        }
    }
}

/*
 * Holds an axis-aligned box as two corner points, and Create builds one from any vertex sequence
 * by keeping the smallest and largest coordinate seen on each axis in a single pass.
 */
namespace MVIR
{
    using System;
    using System.Collections.Generic;

    public struct BoundingBox
    {
        public Vector3 Max;

        public Vector3 Min;

        public BoundingBox(Vector3 min, Vector3 max)
        {
            this.Min = min;
            this.Max = max;
        }

        public static BoundingBox Create(IEnumerable<Vector3> vertices)
        {
            // The seeds start inverted, so the first vertex sets both corners; with no vertices
            // the result keeps these seeds, which leaves Min above Max.
            Vector3 min = new Vector3(double.MaxValue);
            Vector3 max = new Vector3(double.MinValue);
            foreach (Vector3 vertex in vertices)
            {
                min.X = Math.Min(min.X, vertex.X);
                min.Y = Math.Min(min.Y, vertex.Y);
                min.Z = Math.Min(min.Z, vertex.Z);

                max.X = Math.Max(max.X, vertex.X);
                max.Y = Math.Max(max.Y, vertex.Y);
                max.Z = Math.Max(max.Z, vertex.Z);
            }

            return new BoundingBox(min, max);
        }
    }
}

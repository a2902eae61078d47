/*
 * Three-double mutable vector with dot and cross products, length, normalization, an affine
 * transform by Matrix4 and exact component equality.
 */
using System;

namespace MVIR
{
    public struct Vector3
    {
        public double X;

        public double Y;

        public double Z;

        public Vector3(double value)
        {
            X = Y = Z = value;
        }

        public Vector3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 Zero
        {
            get
            {
                return new Vector3(0.0);
            }
        }

        public double Length
        {
            get
            {
                return Math.Sqrt(Dot(this, this));
            }
        }

        /// <summary>
        /// Unit copy of this vector. Not guarded: a zero vector gives NaN.
        /// </summary>
        public Vector3 Normalized
        {
            get
            {
                return this * (1.0 / Length);
            }
        }

        public void Normalize()
        {
            // Assigning to this replaces the struct in place; called on a copy, such as a
            // property's returned value, the change is lost.
            this = Normalized;
        }

        public static double Dot(Vector3 a, Vector3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        public static void Cross(ref Vector3 a, ref Vector3 b, out Vector3 result)
        {
            // All three components are computed before result is assigned, so result may be the
            // same variable as a or b. Right-handed: (1,0,0) × (0,1,0) = (0,0,1).
            result = new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        /// <summary>
        /// First three rows of m * (v, 1), without division by the fourth.
        /// </summary>
        public static Vector3 Transform(Matrix4 m, Vector3 v)
        {
            // w is taken as 1 and the bottom row is ignored. Example: Translate((1,2,3)) maps the
            // origin to (1,2,3).
            return new Vector3(
                m.M00 * v.X + m.M01 * v.Y + m.M02 * v.Z + m.M03,
                m.M10 * v.X + m.M11 * v.Y + m.M12 * v.Z + m.M13,
                m.M20 * v.X + m.M21 * v.Y + m.M22 * v.Z + m.M23);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static Vector3 operator *(Vector3 v, double scale)
        {
            return new Vector3(v.X * scale, v.Y * scale, v.Z * scale);
        }

        public static bool operator ==(Vector3 a, Vector3 b)
        {
            // Exact comparison with no tolerance; a NaN component, such as from Normalized on a
            // zero vector, makes a vector unequal even to itself.
            return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        }

        public static bool operator !=(Vector3 a, Vector3 b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Vector3 && this == (Vector3)obj;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(X, Y, Z);
        }
    }
}

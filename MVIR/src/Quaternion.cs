/*
 * Four-double quaternion in x, y, z, w order, with w as the scalar part as Matrix4 reads it. It
 * offers an inverse and exact component equality.
 */
using System;

namespace MVIR
{
    public struct Quaternion
    {
        public double X;

        public double Y;

        public double Z;

        public double W;

        public Quaternion(double x, double y, double z, double w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        /// <summary>
        /// Conjugate divided by the squared norm.
        /// </summary>
        public static Quaternion Invert(Quaternion q)
        {
            // A zero quaternion gives infinities or NaN. For a unit quaternion the result is the
            // conjugate, which is the opposite rotation.
            double inverseNorm = 1.0 / (q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
            return new Quaternion(-q.X * inverseNorm, -q.Y * inverseNorm, -q.Z * inverseNorm, q.W * inverseNorm);
        }

        public static bool operator ==(Quaternion a, Quaternion b)
        {
            // Exact comparison with no tolerance; q and -q are the same rotation but compare
            // unequal.
            return a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W;
        }

        public static bool operator !=(Quaternion a, Quaternion b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Quaternion && this == (Quaternion)obj;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(X, Y, Z, W);
        }
    }
}

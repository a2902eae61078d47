/*
 * Row-major 4x4 double matrix for rigid transforms. It builds the identity, translations and
 * rotations from quaternions, turns a rotation back into a quaternion, inverts and multiplies.
 * Invert and * work on a flat 16-element copy in which element (row, col) sits at row * 4 + col,
 * and FromArray packs the result back into fields.
 */
using System;

namespace MVIR
{
    /// <summary>
    /// 4x4 matrix, row by row. A point p maps to M * (p, 1); the translation is in M03, M13, M23.
    /// </summary>
    public struct Matrix4
    {
        public double M00, M01, M02, M03;

        public double M10, M11, M12, M13;

        public double M20, M21, M22, M23;

        public double M30, M31, M32, M33;

        public Matrix4(
            double m00, double m01, double m02, double m03,
            double m10, double m11, double m12, double m13,
            double m20, double m21, double m22, double m23,
            double m30, double m31, double m32, double m33)
        {
            M00 = m00; M01 = m01; M02 = m02; M03 = m03;
            M10 = m10; M11 = m11; M12 = m12; M13 = m13;
            M20 = m20; M21 = m21; M22 = m22; M23 = m23;
            M30 = m30; M31 = m31; M32 = m32; M33 = m33;
        }

        public static Matrix4 Identity
        {
            get
            {
                return new Matrix4(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);
            }
        }

        public static Matrix4 Translate(Vector3 v)
        {
            return new Matrix4(1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1);
        }

        public static Matrix4 FromQuaternion(Quaternion q)
        {
            // Dividing by the squared norm makes a non-unit quaternion still give a pure rotation;
            // a zero quaternion divides by zero. Example: (0, 0, 0, 1) gives s = 2 and every
            // product 0, which is the identity.
            double s = 2.0 / (q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
            double xx = q.X * q.X * s, yy = q.Y * q.Y * s, zz = q.Z * q.Z * s;
            double xy = q.X * q.Y * s, xz = q.X * q.Z * s, yz = q.Y * q.Z * s;
            double xw = q.X * q.W * s, yw = q.Y * q.W * s, zw = q.Z * q.W * s;

            return new Matrix4(
                1 - yy - zz, xy - zw, xz + yw, 0,
                xy + zw, 1 - xx - zz, yz - xw, 0,
                xz - yw, yz + xw, 1 - xx - yy, 0,
                0, 0, 0, 1);
        }

        /// <summary>
        /// Quaternion of the upper-left 3x3 rotation.
        /// </summary>
        public static Quaternion ToQuaternion(Matrix4 m)
        {
            // Each branch divides by the largest of the four terms, which keeps s away from zero.
            // Example: a 90-degree rotation about X, [1 0 0; 0 0 -1; 0 1 0], has trace 1 and s =
            // 2√2, so x = (1 + 1) / s ≈ 0.7071 and w ≈ 0.7071.
            double trace = m.M00 + m.M11 + m.M22;
            if (trace > 0)
            {
                double s = Math.Sqrt(trace + 1.0) * 2;
                return new Quaternion((m.M21 - m.M12) / s, (m.M02 - m.M20) / s, (m.M10 - m.M01) / s, 0.25 * s);
            }
            else if (m.M00 > m.M11 && m.M00 > m.M22)
            {
                double s = Math.Sqrt(1.0 + m.M00 - m.M11 - m.M22) * 2;
                return new Quaternion(0.25 * s, (m.M01 + m.M10) / s, (m.M02 + m.M20) / s, (m.M21 - m.M12) / s);
            }
            else if (m.M11 > m.M22)
            {
                double s = Math.Sqrt(1.0 + m.M11 - m.M00 - m.M22) * 2;
                return new Quaternion((m.M01 + m.M10) / s, 0.25 * s, (m.M12 + m.M21) / s, (m.M02 - m.M20) / s);
            }
            else
            {
                double s = Math.Sqrt(1.0 + m.M22 - m.M00 - m.M11) * 2;
                return new Quaternion((m.M02 + m.M20) / s, (m.M12 + m.M21) / s, 0.25 * s, (m.M10 - m.M01) / s);
            }
        }

        /// <summary>
        /// Full 4x4 inverse, by Gauss-Jordan elimination with partial pivoting.
        /// </summary>
        public static Matrix4 Invert(Matrix4 m)
        {
            double[] a = m.ToArray();
            double[] inverse = Identity.ToArray();

            for (int col = 0; col < 4; col++)
            {
                // Partial pivoting picks the row with the largest magnitude in this column, which
                // avoids a zero pivot whenever another row can supply a non-zero one.
                int pivot = col;
                for (int row = col + 1; row < 4; row++)
                {
                    if (Math.Abs(a[row * 4 + col]) > Math.Abs(a[pivot * 4 + col]))
                    {
                        pivot = row;
                    }
                }

                // The same row swaps and operations are applied to inverse, which starts as the
                // identity, so it accumulates m⁻¹ step by step.
                for (int k = 0; k < 4; k++)
                {
                    (a[col * 4 + k], a[pivot * 4 + k]) = (a[pivot * 4 + k], a[col * 4 + k]);
                    (inverse[col * 4 + k], inverse[pivot * 4 + k]) = (inverse[pivot * 4 + k], inverse[col * 4 + k]);
                }

                // A singular matrix leaves a zero pivot here; scale then becomes infinite and the
                // result holds infinities or NaN instead of throwing.
                double scale = 1.0 / a[col * 4 + col];
                for (int k = 0; k < 4; k++)
                {
                    a[col * 4 + k] *= scale;
                    inverse[col * 4 + k] *= scale;
                }

                for (int row = 0; row < 4; row++)
                {
                    double factor = a[row * 4 + col];
                    // Skips the pivot row itself and rows that already have 0 in this column.
                    if (row == col || factor == 0)
                    {
                        continue;
                    }

                    for (int k = 0; k < 4; k++)
                    {
                        // Clears this column from every other row; after all four columns, a is
                        // the identity and inverse holds m⁻¹.
                        a[row * 4 + k] -= factor * a[col * 4 + k];
                        inverse[row * 4 + k] -= factor * inverse[col * 4 + k];
                    }
                }
            }

            return FromArray(inverse);
        }

        public static Matrix4 operator *(Matrix4 left, Matrix4 right)
        {
            double[] a = left.ToArray();
            double[] b = right.ToArray();
            double[] result = new double[16];

            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    for (int k = 0; k < 4; k++)
                    {
                        // Standard row-by-column product, so (left * right) applied to a point
                        // applies right first.
                        result[row * 4 + col] += a[row * 4 + k] * b[k * 4 + col];
                    }
                }
            }

            return FromArray(result);
        }

        private double[] ToArray()
        {
            // Row-by-row order, matching the row * 4 + col indexing and FromArray.
            return new[] { M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33 };
        }

        private static Matrix4 FromArray(double[] a)
        {
            return new Matrix4(a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7], a[8], a[9], a[10], a[11], a[12], a[13], a[14], a[15]);
        }
    }
}

/*
 * A 4x4 float matrix with element-wise sums, scalar and matrix products, scaling, translation and
 * axis-rotation builders, transpose and inverse. Most arithmetic goes through the indexer, so the
 * product's row * 4 + col addressing depends on the sixteen fields keeping their declaration
 * order. RotationAxis is built from Quaternion.RotationAxis and Vector3.Transform, so matrix and
 * quaternion rotations agree.
 */
using System;

namespace Lorsara.Frontend4.VecMath
{
    /// <summary>
    /// Row-major and acting on row vectors, as in Direct3D: v' = v * M, and A * B applies A first.
    /// The indexer runs M11, M12, ... M44.
    /// </summary>
    public struct Matrix4
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;

        /// <summary>
        /// The fields are read through a pointer to M11, so index 5 is M22 and index 12 is M41. Any
        /// index outside 0 to 15 throws before the pointer is used.
        /// </summary>
        public unsafe float this[int index]
        {
            get
            {
                if (index < 0 || index > 15) throw new ArgumentOutOfRangeException("index");
                fixed (float* m = &M11) return m[index];
            }
            set
            {
                if (index < 0 || index > 15) throw new ArgumentOutOfRangeException("index");
                fixed (float* m = &M11) m[index] = value;
            }
        }

        /// <summary>
        /// Combines the two matrices entry by entry through f, for all sixteen indices.
        /// </summary>
        static Matrix4 Map(Matrix4 a, Matrix4 b, Func<float, float, float> f)
        {
            var r = new Matrix4();
            for (int i = 0; i < 16; i++) r[i] = f(a[i], b[i]);
            return r;
        }

        public static Matrix4 operator +(Matrix4 a, Matrix4 b) { return Map(a, b, (x, y) => x + y); }
        public static Matrix4 operator -(Matrix4 a, Matrix4 b) { return Map(a, b, (x, y) => x - y); }
        /// <summary>
        /// Map needs two matrices, so a is passed twice and the second argument is ignored.
        /// </summary>
        public static Matrix4 operator *(Matrix4 a, float f) { return Map(a, a, (x, y) => x * f); }

        /// <summary>
        /// Each entry of the result is a row of a dotted with a column of b. For example, r[1]
        /// (M12) is a.M11 * b.M12 + a.M12 * b.M22 + a.M13 * b.M32 + a.M14 * b.M42.
        /// </summary>
        public static Matrix4 operator *(Matrix4 a, Matrix4 b)
        {
            var r = new Matrix4();
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 4; col++)
                {
                    float sum = 0;
                    for (int k = 0; k < 4; k++) sum += a[row * 4 + k] * b[k * 4 + col];
                    r[row * 4 + col] = sum;
                }
            return r;
        }

        public static Matrix4 Scaling(Vector3 s)
        {
            return new Matrix4 { M11 = s.X, M22 = s.Y, M33 = s.Z, M44 = 1 };
        }

        public static Matrix4 Translation(Vector3 t)
        {
            return new Matrix4 { M11 = 1, M22 = 1, M33 = 1, M41 = t.X, M42 = t.Y, M43 = t.Z, M44 = 1 };
        }

        /// <summary>
        /// Rotates by angle radians about the axis, the same rotation as Quaternion.RotationAxis.
        /// </summary>
        public static Matrix4 RotationAxis(Vector3 axis, float angle)
        {
            var q = Quaternion.RotationAxis(axis, angle);
            var m = new Matrix4 { M44 = 1 };
            // Each row is the image of one unit axis under the quaternion. With row vectors this
            // makes v * m rotate v the same way Vector3.Transform does.
            var rows = new[] { new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1) };
            for (int i = 0; i < 3; i++)
            {
                var r = Vector3.Transform(rows[i], q);
                m[i * 4 + 0] = r.X;
                m[i * 4 + 1] = r.Y;
                m[i * 4 + 2] = r.Z;
            }
            return m;
        }

        /// <summary>
        /// The scale along each axis: the lengths of the first three rows.
        /// </summary>
        public Vector3 ScaleVector
        {
            get
            {
                return new Vector3(new Vector3(M11, M12, M13).Length(), new Vector3(M21, M22, M23).Length(), new Vector3(M31, M32, M33).Length());
            }
        }

        public void Transpose()
        {
            // The copy keeps the original entries, because writing in place would overwrite M21
            // before it is read into M12.
            var t = this;
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 4; col++)
                    this[row * 4 + col] = t[col * 4 + row];
        }

        public void Invert()
        {
            // Passing this as both ref and out works because the static method copies every entry
            // of m into its work array before it first writes to result.
            Invert(ref this, out this);
        }

        /// <summary>
        /// Gauss-Jordan elimination with partial pivoting; a singular matrix throws.
        /// </summary>
        public static void Invert(ref Matrix4 m, out Matrix4 result)
        {
            // Builds the augmented matrix [M | I] with 4 rows and 8 columns. Once the left half
            // has been reduced to the identity, the right half is the inverse.
            var a = new float[4, 8];
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++) a[r, c] = m[r * 4 + c];
                a[r, 4 + r] = 1;
            }
            for (int c = 0; c < 4; c++)
            {
                // Picks the row with the largest absolute value in this column, to limit rounding
                // error. Only a pivot that is exactly zero throws.
                int pivot = c;
                for (int r = c + 1; r < 4; r++)
                    if (Math.Abs(a[r, c]) > Math.Abs(a[pivot, c])) pivot = r;
                if (a[pivot, c] == 0) throw new ArithmeticException("Matrix is not invertible");
                for (int k = 0; k < 8; k++)
                {
                    float t = a[c, k]; a[c, k] = a[pivot, k]; a[pivot, k] = t;
                }
                // Scales the pivot row so that its pivot becomes 1.
                float d = a[c, c];
                for (int k = 0; k < 8; k++) a[c, k] /= d;
                // Subtracts the pivot row from every other row, clearing column c everywhere
                // except on the diagonal.
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    float f = a[r, c];
                    for (int k = 0; k < 8; k++) a[r, k] -= f * a[c, k];
                }
            }
            result = new Matrix4();
            // Copies out the right half of the work array, which now holds the inverse.
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++) result[r * 4 + c] = a[r, 4 + c];
        }
    }
}

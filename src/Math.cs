using UnityEngine;

namespace Belledex.Internal
{
    /// <summary>
    /// Conversions between the native SDK's 16-float matrices and Unity's types. The native
    /// arrays are laid out column by column, as Matrix.CopyMatrix writes them.
    /// </summary>
    internal static class Math
    {
        /// <summary>
        /// A matrix is usable when it has 16 elements, none of them NaN or infinite.
        /// </summary>
        internal static bool CheckMatrix(float[] matrix)
        {
            if (matrix == null || matrix.Length != 16)
            {
                return false;
            }
            foreach (var element in matrix)
            {
                if (float.IsNaN(element) || float.IsInfinity(element))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the array as rows and returns the transpose, which is the Unity matrix that the
        /// column-major array holds.
        /// </summary>
        internal static Matrix4x4 CreateTransposeMatrix(float[] matrix)
        {
            var result = new Matrix4x4();
            for (int row = 0; row < 4; row++)
            {
                for (int column = 0; column < 4; column++)
                {
                    result[column, row] = matrix[row * 4 + column];
                }
            }
            return result;
        }

        internal static Vector3 ExtractTranslationFromMatrix(ref Matrix4x4 matrix)
        {
            return new Vector3(matrix.m03, matrix.m13, matrix.m23);
        }

        /// <summary>
        /// The rotation of the upper 3x3 part once each axis is divided by its scale. A matrix
        /// whose axes collapse onto one another gives the nearest rotation the trace allows.
        /// </summary>
        internal static Quaternion ExtractRotationFromMatrix(ref Matrix4x4 matrix)
        {
            var x = new Vector3(matrix.m00, matrix.m10, matrix.m20).normalized;
            var y = new Vector3(matrix.m01, matrix.m11, matrix.m21).normalized;
            var z = new Vector3(matrix.m02, matrix.m12, matrix.m22).normalized;

            float trace = x.x + y.y + z.z;
            Quaternion q;
            if (trace > 0)
            {
                float s = Mathf.Sqrt(trace + 1) * 2;
                q = new Quaternion((y.z - z.y) / s, (z.x - x.z) / s, (x.y - y.x) / s, s / 4);
            }
            else if (x.x > y.y && x.x > z.z)
            {
                float s = Mathf.Sqrt(1 + x.x - y.y - z.z) * 2;
                q = new Quaternion(s / 4, (y.x + x.y) / s, (z.x + x.z) / s, (y.z - z.y) / s);
            }
            else if (y.y > z.z)
            {
                float s = Mathf.Sqrt(1 + y.y - x.x - z.z) * 2;
                q = new Quaternion((y.x + x.y) / s, s / 4, (z.y + y.z) / s, (z.x - x.z) / s);
            }
            else
            {
                float s = Mathf.Sqrt(1 + z.z - x.x - y.y) * 2;
                q = new Quaternion((z.x + x.z) / s, (z.y + y.z) / s, s / 4, (x.y - y.x) / s);
            }

            float length = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return length > 0 ? new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length) : Quaternion.identity;
        }

        internal static void DecomposeMatrix(ref Matrix4x4 matrix, out Vector3 position, out Quaternion rotation)
        {
            position = ExtractTranslationFromMatrix(ref matrix);
            rotation = ExtractRotationFromMatrix(ref matrix);
        }

        internal static Matrix4x4 MakeRotation(float x, float y, float z)
        {
            return Matrix4x4.Rotate(Quaternion.Euler(x, y, z));
        }

        internal static Matrix4x4 MakeRotation(Quaternion rotation)
        {
            return Matrix4x4.Rotate(rotation);
        }
    }
}

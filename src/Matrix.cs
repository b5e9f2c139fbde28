using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Belledex
{
    /// <summary>
    /// A 4x4 matrix as the native SDK lays it out: mCR is the element in column C, row R, so the
    /// translation is m30, m31, m32.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Matrix
    {
        public float m00, m01, m02, m03;
        public float m10, m11, m12, m13;
        public float m20, m21, m22, m23;
        public float m30, m31, m32, m33;

        /// <summary>
        /// Writes the 16 elements into the array in declaration order, m00 first.
        /// </summary>
        internal static void CopyMatrix(Matrix source, float[] destination)
        {
            for (int i = 0; i < 16; i++)
            {
                destination[i] = Unsafe.Add(ref source.m00, i);
            }
        }
    }
}

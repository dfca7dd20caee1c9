/*
 * Hashes strings with 32-bit FNV-1a over UTF-16 code units, returning 0 for null.
 */
using Autodesk.AutoCAD.Geometry;

namespace Analysis
{
    internal sealed class TextHash
    {
        /// <summary>
        /// 计算字符串的确定性 FNV-1a 哈希值；null 返回 0。
        /// </summary>
        internal static uint Compute(string n)
        {
            unchecked
            {
                const uint o = 2166136261;
                const uint p = 16777619;

                uint q = 0;
                if (n != null)
                {
                    q = o;
                    // Whole chars are XORed in rather than bytes, so non-ASCII results differ from
                    // byte-wise FNV-1a. The unchecked multiply wraps modulo 2^32.
                    for (int r = 0; r < n.Length; r++) q = (n[r] ^ q) * p;
                }

                return q;
            }
        }
    }
}

/*
 * Finds an expected frame, written as uppercase hex text, in an accumulating hex buffer of
 * received bytes, and trims that buffer as it goes. On a match the frame and everything before it
 * are dropped; without one, only a tail that could begin the frame is kept.
 */
using System;

namespace dornevel
{
    internal static class EchoFrameMatcher
    {
        private static readonly char[] HexTable = "0123456789ABCDEF".ToCharArray();

        public static string ToHex(byte[] data, int len)
        {
            // Null data or a non-positive length yields an empty string, a length beyond the array
            // is clamped, and each byte becomes two characters, high nibble first: {0x4F, 0x0A}
            // gives "4F0A".
            if (data == null || len <= 0)
            {
                return "";
            }
            if (len > data.Length)
            {
                len = data.Length;
            }
            char[] chars = new char[len * 2];
            for (int i = 0; i < len; i++)
            {
                chars[i * 2] = HexTable[data[i] >> 4];
                chars[i * 2 + 1] = HexTable[data[i] & 0xF];
            }
            return new string(chars);
        }

        public static bool Match(ref string buffer, byte[] expectedFrame, int expectedLen)
        {
            if (expectedFrame == null || expectedLen <= 0)
            {
                return false;
            }
            return Match(ref buffer, ToHex(expectedFrame, expectedLen));
        }

        public static bool Match(ref string buffer, string expectedHex)
        {
            if (string.IsNullOrEmpty(expectedHex))
            {
                return false;
            }
            if (string.IsNullOrEmpty(buffer))
            {
                return false;
            }

            int idx = ByteAlignedIndexOf(buffer, expectedHex);
            if (idx >= 0)
            {
                // Only text after the frame survives, ready for the next frame.
                buffer = buffer.Substring(idx + expectedHex.Length);
                return true;
            }

            // 没有完整帧时只保留可能是「下一包头」的尾部。
            int keep = SuffixPrefixOverlap(buffer, expectedHex);
            if (keep < buffer.Length)
            {
                // With no useful tail the buffer becomes null, which the next call treats as
                // empty.
                buffer = keep <= 0 ? null : buffer.Substring(buffer.Length - keep);
            }
            return false;
        }

        // 十六进制文本里找 hex，只认字节边界（偶数位置）上的；奇数位置跨了字节，不算
        public static int ByteAlignedIndexOf(string buffer, string hex)
        {
            int idx = buffer.IndexOf(hex, StringComparison.Ordinal);
            // Both 0 and −1 end the loop; e.g. "0AB1" searched for "AB" first hits 1 (odd,
            // straddling two bytes), then restarts at 2 and returns −1.
            while (idx > 0 && (idx & 1) == 1)
            {
                idx = buffer.IndexOf(hex, idx + 1, StringComparison.Ordinal);
            }
            return idx;
        }

        // 返回 buffer 末尾与 expectedHex 开头的最长公共长度（必须偶数）。
        // 例：buffer=".........FF" expected="FFFFFFFF4553" -> 2（只留那 1 字节，等它凑齐）
        private static int SuffixPrefixOverlap(string buffer, string expectedHex)
        {
            // Length − 2 stops a tail equal to the whole frame from being kept, and steps of 2
            // keep whole bytes; e.g. buffer "12FF" gives max 4, "12FF" vs "FFFF" fails, then k = 2
            // matches.
            int max = Math.Min(buffer.Length, expectedHex.Length - 2);
            if (max <= 0)
            {
                return 0;
            }
            if ((max & 1) == 1)
            {
                max--; // 不能切半字节
            }
            for (int k = max; k >= 2; k -= 2)
            {
                if (string.CompareOrdinal(buffer, buffer.Length - k, expectedHex, 0, k) == 0)
                {
                    return k;
                }
            }
            return 0;
        }
    }
}

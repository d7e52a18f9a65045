/*
 * Formats a byte buffer as a hex dump with an ASCII column, and adds an array Fill extension that
 * calls Array.Fill.
 */
using System;
using System.Text;

namespace HSUtils
{
    public static class Utilities
    {
        //A line per 16 bytes: offset, the bytes in hex, the bytes as ASCII ('.' where not printable).
        public static string DumpHexWithAscii(byte[] buf, int len)
        {
            var dump = new StringBuilder();
            // Only the first len bytes are dumped, so len must not exceed buf.Length; a len of 0
            // or less gives an empty string.
            for (int offset = 0; offset < len; offset += 16)
            {
                // The last line may be short: for len 20 the second line starts at 0010 with count
                // 4, and the hex column is padded with three blanks per missing byte so its ASCII
                // column lines up with the full lines.
                int count = Math.Min(16, len - offset);
                dump.AppendFormat("{0:X4}  ", offset);
                for (int i = 0; i < 16; i++)
                {
                    dump.Append(i < count ? buf[offset + i].ToString("X2") + " " : "   ");
                }
                dump.Append(' ');
                for (int i = 0; i < count; i++)
                {
                    byte b = buf[offset + i];
                    dump.Append(b >= 0x20 && b < 0x7F ? (char)b : '.');
                }
                dump.Append('\n');
            }
            return dump.ToString();
        }
    }

    public static class ArrayExtensions
    {
        public static void Fill<T>(this T[] array, T value)
        {
            Array.Fill(array, value);
        }
    }
}

/*
 * Holds mutable fields for one exchange: five single-byte fields, a 16-bit length, a data buffer
 * of ISO7816.APDUBUFF_MAX_SZ bytes with its size, and two further bytes. The reset method restores
 * every field to its initial value.
 */
using System;

namespace OBLATIX
{
    public class TALTABEX
    {
        public byte mask = 0;
        public byte cls = 0;
        public byte ins = 0;
        public byte p1 = 0;
        public byte p2 = 0;
        public UInt16 len = 0;
        public byte[] buf = new byte[ISO7816.APDUBUFF_MAX_SZ];
        public UInt16 bufSz = ISO7816.APDUBUFF_MAX_SZ;
        public byte sw1 = 0;
        public byte sw2 = 0;

        public void reset()
        {
            mask = 0;
            cls = 0;
            ins = 0;
            p1 = 0;
            p2 = 0;
            len = 0;
            // A new array is allocated, so code still holding the previous buf reference keeps its
            // old contents.
            buf = new byte[ISO7816.APDUBUFF_MAX_SZ];
            HSUtils.ArrayExtensions.Fill(buf, (byte)0);
            bufSz = ISO7816.APDUBUFF_MAX_SZ;
            sw1 = 0;
            sw2 = 0;
        }
    }
}

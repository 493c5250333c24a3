using System;
using System.Collections.Generic;

namespace DuckEmulator.Utilities
{
    /// <summary>
    /// The client's VL64 integers: the first byte holds the sign, the byte count and the lowest
    /// 2 bits; each following byte the next 6 bits.
    /// </summary>
    class WireEncoding
    {
        internal static byte[] EncodeInt32(int Value)
        {
            List<byte> Bytes = new List<byte>();
            long Magnitude = Math.Abs((long)Value);
            byte First = (byte)(64 + (Magnitude & 3) + (Value < 0 ? 4 : 0));
            Magnitude >>= 2;
            while (Magnitude != 0)
            {
                Bytes.Add((byte)(64 + (Magnitude & 63)));
                Magnitude >>= 6;
            }
            Bytes.Insert(0, (byte)(First + 8 * (Bytes.Count + 1)));
            return Bytes.ToArray();
        }

        /// <summary>
        /// Decodes the integer at the start of Bytes and gives the number of bytes it took.
        /// </summary>
        internal static int DecodeInt32(byte[] Bytes, out int TotalBytes)
        {
            TotalBytes = (Bytes[0] >> 3) & 7;
            long Value = Bytes[0] & 3;
            int Shift = 2;
            for (int i = 1; i < TotalBytes; i++)
            {
                Value |= (long)(Bytes[i] & 63) << Shift;
                Shift += 6;
            }
            return (int)((Bytes[0] & 4) == 4 ? -Value : Value);
        }
    }
}

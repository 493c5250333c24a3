namespace DuckEmulator.Utilities
{
    /// <summary>
    /// The client's Base64 numbers: each byte carries 6 bits plus 64, most significant first.
    /// </summary>
    class Base64Encoding
    {
        internal static byte[] Encode(int Value, int Length)
        {
            byte[] Bytes = new byte[Length];
            for (int i = 0; i < Length; i++)
            {
                // Example: 300 with length 2 gives bytes 68 and 108, since 300 = 4×64 + 44.
                Bytes[i] = (byte)(64 + ((Value >> (6 * (Length - 1 - i))) & 63));
            }
            return Bytes;
        }

        internal static int DecodeInt32(byte[] Bytes)
        {
            int Value = 0;
            foreach (byte Byte in Bytes)
            {
                // Bytes below 64 add negative amounts; no range check is made.
                Value = (Value << 6) + (Byte - 64);
            }
            return Value;
        }

        internal static uint DecodeUInt32(byte[] Bytes)
        {
            return (uint)DecodeInt32(Bytes);
        }
    }
}

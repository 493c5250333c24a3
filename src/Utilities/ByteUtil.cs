/*
 * Copies part of a byte array into a new array of its own, so received bytes can leave a reused
 * buffer.
 */
namespace DuckEmulator.Utilities
{
    class ByteUtil
    {
        /// <summary>
        /// Clamps the count to the bytes left after Offset and to zero, so asking for 10 bytes from
        /// offset 2 of a 5-byte array returns the 3 bytes at 2 to 4.
        /// </summary>
        internal static byte[] ChompBytes(byte[] bzBytes, int Offset, int numBytes)
        {
            if (numBytes > bzBytes.Length - Offset)
                numBytes = bzBytes.Length - Offset;

            if (numBytes < 0)
                numBytes = 0;

            byte[] Buffer = new byte[numBytes];

            for (int i = 0; i < numBytes; i++)
            {
                Buffer[i] = bzBytes[Offset++];
            }

            return Buffer;
        }
    }
}

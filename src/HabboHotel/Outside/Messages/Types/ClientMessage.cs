/*
 * Wraps one received message's id and body bytes and reads values from the body in order, each
 * read moving the shared Pointer forward. Callers have to pop fields in the order they were
 * written. Fixed strings carry a two-byte Base64 length; wired ints are decoded by WireEncoding.
 */
using System;
using System.Text;
using DuckEmulator.Utilities;

namespace DuckEmulator.HabboHotel.Outside.Messages.Types
{
    /// <summary>
    /// A message from the client: its id and body, read from a pointer that moves on.
    /// </summary>
    class ClientMessage
    {
        private readonly uint Id;
        private readonly byte[] Body;
        private int Pointer;

        internal ClientMessage(uint Id, byte[] Body)
        {
            this.Id = Id;
            // A null body becomes empty, so reads find zero bytes left.
            this.Body = Body ?? new byte[0];
        }

        internal int RemainingLength => Body.Length - Pointer;

        internal string GetBody()
        {
            return Encoding.Default.GetString(Body);
        }

        internal void AdvancePointer(int Count)
        {
            Pointer += Count;
        }

        internal byte[] PlainReadBytes(int Count)
        {
            // The count is clamped to the bytes left, so a short body yields fewer bytes; this
            // peek does not move Pointer.
            Count = Math.Max(0, Math.Min(Count, RemainingLength));
            byte[] Bytes = new byte[Count];
            Array.Copy(Body, Pointer, Bytes, 0, Count);
            return Bytes;
        }

        internal byte[] ReadBytes(int Count)
        {
            byte[] Bytes = PlainReadBytes(Count);
            // Pointer moves by the count actually read, not the count asked for.
            Pointer += Bytes.Length;
            return Bytes;
        }

        internal string PopFixedString()
        {
            int Length = Base64Encoding.DecodeInt32(ReadBytes(2));
            return Encoding.Default.GetString(ReadBytes(Length));
        }

        internal int PopWiredInt32()
        {
            // With the body used up this returns 0 without moving. Otherwise up to 6 bytes are
            // peeked, and Pointer moves by the length the decoder reports.
            if (RemainingLength < 1)
                return 0;

            int TotalBytes;
            int Value = WireEncoding.DecodeInt32(PlainReadBytes(6), out TotalBytes);
            Pointer += TotalBytes;
            return Value;
        }

        internal uint PopWiredUInt()
        {
            return (uint)PopWiredInt32();
        }

        public override string ToString()
        {
            return Encoding.Default.GetString(Base64Encoding.Encode((int)Id, 2)) + GetBody();
        }
    }
}

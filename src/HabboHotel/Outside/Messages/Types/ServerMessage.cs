/*
 * Collects an outgoing body from wire-encoded ints and break-terminated strings; GetBytes then
 * frames it with the two-byte Base64 id in front and byte 1 after. Init resets the body, so a
 * message built without an id can get one, or a message can be reused under a new id.
 */
using System.Collections.Generic;
using System.Text;
using DuckEmulator.Utilities;

namespace DuckEmulator.HabboHotel.Outside.Messages.Types
{
    /// <summary>
    /// A message to the client: the Base64 id, the body, and byte 1 at the end.
    /// </summary>
    class ServerMessage
    {
        private uint Id;
        private List<byte> Body = new List<byte>();

        internal ServerMessage()
        {
        }

        internal ServerMessage(uint Id)
        {
            Init(Id);
        }

        internal void Init(uint Id)
        {
            this.Id = Id;
            Body = new List<byte>();
        }

        internal void AppendInt32(int Value)
        {
            Body.AddRange(WireEncoding.EncodeInt32(Value));
        }

        internal void AppendUInt(uint Value)
        {
            // The uint is reinterpreted as int and wire-encoded like any Int32.
            AppendInt32((int)Value);
        }

        internal void AppendRawUInt(uint Value)
        {
            // Writes decimal text with no break: 42 becomes the characters "42".
            AppendString(Value.ToString());
        }

        internal void AppendBoolean(bool Value)
        {
            AppendInt32(Value ? 1 : 0);
        }

        internal void AppendString(string Text)
        {
            // A null text appends nothing.
            Body.AddRange(Encoding.Default.GetBytes(Text ?? ""));
        }

        internal void AppendStringWithBreak(string Text)
        {
            AppendStringWithBreak(Text, 2);
        }

        internal void AppendStringWithBreak(string Text, byte Break)
        {
            AppendString(Text);
            Body.Add(Break);
        }

        internal byte[] GetBytes()
        {
            // Builds a new array on each call and leaves Body untouched, so it can be read more
            // than once.
            List<byte> Bytes = new List<byte>(Base64Encoding.Encode((int)Id, 2));
            Bytes.AddRange(Body);
            Bytes.Add(1);
            return Bytes.ToArray();
        }

        public override string ToString()
        {
            return Encoding.Default.GetString(GetBytes());
        }
    }
}

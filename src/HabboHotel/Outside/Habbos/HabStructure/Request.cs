using DuckEmulator.HabboHotel.Outside.Messages.Types;

namespace DuckEmulator.HabboHotel.Outside.Habbos.HabStructure
{
    /// <summary>
    /// A pending friend request, keyed by the requester's id; one entry of 314, or the body of 132.
    /// </summary>
    class Request
    {
        internal readonly uint Id;
        internal readonly string Username, Look;

        internal Request(uint Id, string Username, string Look)
        {
            this.Id = Id;
            this.Username = Username;
            this.Look = Look;
        }

        internal void Serialize(ServerMessage Message)
        {
            Message.AppendUInt(Id);
            Message.AppendStringWithBreak(Username);
            Message.AppendStringWithBreak(Look);
        }
    }
}

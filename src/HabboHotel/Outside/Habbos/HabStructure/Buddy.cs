using DuckEmulator.HabboHotel.Outside.Clients;
using DuckEmulator.HabboHotel.Outside.Messages.Types;

namespace DuckEmulator.HabboHotel.Outside.Habbos.HabStructure
{
    /// <summary>
    /// A friend (or a search hit); online state and room are read from the live session each time.
    /// </summary>
    class Buddy
    {
        internal readonly uint Id;
        internal readonly string Username, LastLogin;
        internal string Motto;

        internal bool Online
        {
            get { return GetClient() != null; }
        }

        internal bool InRoom
        {
            get { return Online && GetClient().GetHabbo().InRoom; }
        }

        internal Buddy(uint Id, string Username, string LastLogin, string Motto)
        {
            this.Id = Id;
            this.Username = Username;
            this.LastLogin = LastLogin;
            this.Motto = Motto;
        }

        /// <summary>
        /// Null when the member is not signed in.
        /// </summary>
        internal Client GetClient()
        {
            Client Client = DuckEnvironment.ClientManager.GetClientByHabboId(Id);
            return (Client == null || Client.GetHabbo() == null) ? null : Client;
        }

        internal void SendResponse(ServerMessage Message)
        {
            if (Online)
                GetClient().GetHabbo().SendResponse(Message);
        }

        private string Look
        {
            get { return Online ? GetClient().GetHabbo().Look : ""; }
        }

        /// <summary>
        /// One entry of the friend list (12).
        /// </summary>
        internal void SerializeFriend(ServerMessage Message)
        {
            Message.AppendUInt(Id);
            Message.AppendStringWithBreak(Username);
            Message.AppendBoolean(true);
            Message.AppendBoolean(Online);
            Message.AppendBoolean(InRoom);
            Message.AppendStringWithBreak(Look);
            Message.AppendInt32(0);
            Message.AppendStringWithBreak(Motto);
            Message.AppendStringWithBreak(LastLogin);
        }

        /// <summary>
        /// Body of 13: no categories, one update of kind 0 (DeletBuddy writes kind -1), then the entry.
        /// </summary>
        internal void SerializeUpdates(ServerMessage Message)
        {
            Message.AppendBoolean(false);
            Message.AppendBoolean(true);
            Message.AppendInt32(0);
            SerializeFriend(Message);
        }

        /// <summary>
        /// One entry of the search result (435).
        /// </summary>
        internal void SerializeSearch(ServerMessage Message)
        {
            Message.AppendUInt(Id);
            Message.AppendStringWithBreak(Username);
            Message.AppendStringWithBreak(Motto);
            Message.AppendBoolean(Online);
            Message.AppendBoolean(InRoom);
            Message.AppendStringWithBreak("");
            Message.AppendInt32(0);
            Message.AppendStringWithBreak(Look);
            Message.AppendStringWithBreak(LastLogin);
            Message.AppendStringWithBreak("");
        }

        internal void SendChatMessage(string Text, uint FromId)
        {
            ServerMessage Message = new ServerMessage(134);
            Message.AppendUInt(FromId);
            Message.AppendStringWithBreak(Text);
            SendResponse(Message);
        }

        /// <summary>
        /// An invitation to follow FromId into their room.
        /// </summary>
        internal void SendFollowMessage(string Text, uint FromId)
        {
            ServerMessage Message = new ServerMessage(135);
            Message.AppendUInt(FromId);
            Message.AppendStringWithBreak(Text);
            SendResponse(Message);
        }
    }
}

/*
 * Represents one connected socket session and turns its raw bytes into dispatched messages.
 * InvokeBytes does one of three things: it answers a Flash policy request, closes on a single 0x01
 * byte, or splits the buffer into framed messages and passes each to the MessageHandler created in
 * the constructor. GenerateBars runs once HabboData has been assigned: it registers the client
 * with ClientManager and sends the login-time messages. Dispose tears down the user data and the
 * handler. It also disposes the connection, unless the connection itself is closing.
 */
using DuckEmulator.HabboHotel.Inside.NET;
using DuckEmulator.HabboHotel.Outside.Habbos;
using DuckEmulator.HabboHotel.Outside.Habbos.HabStructure;
using DuckEmulator.HabboHotel.Outside.Messages;
using DuckEmulator.HabboHotel.Outside.Messages.Types;
using System.Linq;
using System.Text;

namespace DuckEmulator.HabboHotel.Outside.Clients
{
    class Client
    {
        private readonly uint Id;
        private SocketConnection Connection;
        private MessageHandler MessageHandler;
        internal HabboData HabboData;

        #region Constructor
        internal Client(uint Id, SocketConnection Connection)
        {
            this.Id = Id;
            this.Connection = Connection;
            MessageHandler = new MessageHandler(this);
        }
        #endregion

        #region Messages
        internal void InvokeBytes(byte[] Bytes)
        {
            string FlashPolicy = Encoding.ASCII.GetString(Bytes);
            // The request must match the whole buffer exactly, including the trailing NUL
            // character; a policy request sharing a buffer with other data falls through to frame
            // parsing.
            if (FlashPolicy == "<policy-file-request/>" + System.Convert.ToChar(0))
                Connection.SendString(DuckEnvironment.GetCrossDomainPolicy());
            else
            {
                if (FlashPolicy == System.Convert.ToChar(1).ToString())
                    Dispose(false);
                else
                {
                    // Several messages may arrive in one buffer, so Place walks through it frame
                    // by frame until the end.
                    int Place = 0;
                    while (Place < Bytes.Length)
                    {
                        try
                        {
                            // Each frame starts with a 5-byte header: three Base64 bytes of length
                            // and two of message id. If fewer than 5 bytes are left, the client is
                            // closed.
                            if (Bytes.Length - Place < 5)
                            {
                                Dispose(false);
                                break;
                            }

                            int Length = Utilities.Base64Encoding.DecodeInt32(new byte[] { Bytes[Place++], Bytes[Place++], Bytes[Place++] });
                            uint MessageId = Utilities.Base64Encoding.DecodeUInt32(new byte[] { Bytes[Place++], Bytes[Place++] });

                            // Length counts the two id bytes plus the body, so a Length of 7 means
                            // a 5-byte body. A Length under 2, or a body running past the buffer,
                            // closes the client.
                            if (Length < 2 || Length - 2 > Bytes.Length - Place)
                            {
                                Dispose(false);
                                break;
                            }

                            byte[] BodyBytes = new byte[Length - 2];

                            for (int i = 0; i < BodyBytes.Length; i++)
                                BodyBytes[i] = Bytes[Place++];

                            ClientMessage Packet = new ClientMessage(MessageId, BodyBytes);
                            MessageHandler.Invoke(MessageId, Packet);
                            if (DuckEnvironment.SHOW_PACKETS)
                                DuckEnvironment.WriteLine(MessageId + " ► " + Packet.ToString());
                        }
                        catch
                        {
                            // Any exception from decoding or from the handler disposes the client
                            // and drops the rest of the buffer.
                            Dispose(false);
                            break;
                        }
                    }
                }
            }
        }
        #endregion

        #region Notification
        internal void SendNotif(string Message, bool FromHotelManager)
        {
            ServerMessage Response = new ServerMessage();
            // Id 139 is used for hotel-manager notices and 161 for all others; both carry only the
            // text.
            if (FromHotelManager)
                Response.Init(139);
            else
                Response.Init(161);

            Response.AppendStringWithBreak(Message);
            GetConnection().SendResponse(Response);
        }

        internal void SendHA(string text)
        {
            ServerMessage Message = new ServerMessage(810);
            Message.AppendBoolean(true);
            Message.AppendStringWithBreak(text);
            GetConnection().SendResponse(Message);
        }
        #endregion

        #region Packets
        /// <summary>
        /// Returns at once when no HabboData is attached. Otherwise the user is added to
        /// ClientManager and its structure is loaded before any login message is built from it.
        /// </summary>
        internal void GenerateBars()
        {
            if (HabboData == null)
                return;

            DuckEnvironment.ClientManager.AddClient(this);
            HabboData.LoadStructure();

            Connection.SendResponse(new ServerMessage(3));
            Connection.SendResponse(HabboData.GetEffectsTable().Serialize());

            // These messages go through the handler's shared response object: each Init starts a
            // new message and SendResponse sends it, so each Init-Append-Send group must finish
            // before the next begins.
            MessageHandler.GetResponse().Init(2);
            MessageHandler.GetResponse().AppendInt32(2);
            MessageHandler.GetResponse().AppendBoolean(false);
            MessageHandler.SendResponse();

            MessageHandler.GetResponse().Init(455);
            MessageHandler.GetResponse().AppendUInt(HabboData.HomeRoom);
            MessageHandler.SendResponse();

            if (HabboData.HomeRoom != 0)
            {
                MessageHandler.GetResponse().Init(455);
                MessageHandler.GetResponse().AppendUInt(HabboData.HomeRoom);
                MessageHandler.SendResponse();
            }

            MessageHandler.GetResponse().Init(458);
            MessageHandler.GetResponse().AppendInt32(30);
            MessageHandler.GetResponse().AppendInt32(HabboData.Favorites.Count);
            // Each favourite id is appended as a uint, in the collection's enumeration order,
            // after the count written above.
            HabboData.Favorites.ToList().ForEach(MessageHandler.GetResponse().AppendUInt);
            MessageHandler.SendResponse();

            // Rank 3 and above gets HS1, and rank 2 and above gets EXH. With Created false,
            // GiveBadge sends the updated inventory but no new-badge message, and a badge the user
            // already holds is skipped.
            if (HabboData.Rank >= 3 && HabboData.GetBadgeTable().GetBadge("HS1") == null)
            {
                HabboData.GetBadgeTable().GiveBadge("HS1", false);
            }

            if (HabboData.Rank >= 2 && HabboData.GetBadgeTable().GetBadge("EXH") == null)
            {
                HabboData.GetBadgeTable().GiveBadge("EXH", false);
            }

            StringBuilder Sb = new StringBuilder();
            Sb.AppendLine("DuckHotel - Test DuckEmulator ©");
            Sb.AppendLine("DuckEmulator is the fastest, advanced emulator ever! Its a multi-threaded and cached emulator that's created by Alriro himself.");
            Sb.AppendLine("Due the alive-running its updates and handles everything!");
            Sb.AppendLine("DuckEmulator has a new database manager, thats better then ever.");
            Sb.AppendLine("RECENT UPDATES:");
            Sb.AppendLine("- Char filter (Anti-Exploit)");
            Sb.AppendLine("- Room settings + Icon");
            Sb.AppendLine("- Improved Pathfinder.");
            Sb.AppendLine("- Added Rollers (User/Furni).");
            SendHA(Sb.ToString());

            // The quest sidebar is sent only while a quest is in progress, that is, while
            // ProgressQuest is nonzero.
            if (HabboData.ProgressQuest != 0)
                this.GetConnection().SendResponse(DuckEnvironment.QuestManager.SerializeSideBar(HabboData.ProgressQuest, HabboData));
        }

        /// <summary>
        /// FromConnection is true when the connection is already closing and disposes itself, and
        /// only then is Connection left alone. Each part is nulled after release, so a second call
        /// does nothing further.
        /// </summary>
        internal void Dispose(bool FromConnection)
        {
            if (HabboData != null)
            {
                // The client is unregistered from ClientManager before OnDisconnect runs on its
                // user data.
                DuckEnvironment.ClientManager.RemoveClient(this.GetId());
                HabboData.OnDisconnect();
                HabboData = null;
            }

            if (MessageHandler != null)
            {
                MessageHandler.Dispose();
                MessageHandler = null;
            }

            if (Connection != null && !FromConnection)
            {
                Connection.Dispose();
                Connection = null;
            }
        }
        #endregion

        #region Get
        internal uint GetId() { return Id; }
        internal SocketConnection GetConnection() { return Connection; }
        internal HabboData GetHabbo() { return HabboData; }
        internal MessageHandler GetMessageHandler() { return MessageHandler; }
        #endregion
    }
}

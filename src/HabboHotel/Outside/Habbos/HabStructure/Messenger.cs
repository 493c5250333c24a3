/*
 * Keeps one player's friend list and incoming friend requests, loads both from the database when
 * built, and sends the player's own details to friends who are online. Friendships are stored as
 * two rows in user_friends, one for each direction. Requests are stored in user_friendrequests as
 * from_id and to_id. The constructor loads friends before requests and notifies friends last,
 * because the notify step walks the loaded friend list. Online friends are reached through
 * GetClient().GetHabbo().GetMessenger(), and their Buddies and Requests are read or changed
 * directly.
 */
using DuckEmulator.HabboHotel.Outside.Messages.Types;
using DuckEmulator.HabboHotel.Outside.Messages;
using DuckEmulator.HabboHotel.Outside.Rooms;
using DuckEmulator.Security;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Interfaces;
using MySql.Data.MySqlClient;

namespace DuckEmulator.HabboHotel.Outside.Habbos.HabStructure
{
    class Messenger
    {
        private HabboData Habbo;
        /// <summary>
        /// Friends of this player, keyed by the friend's user id. LoadBuddies replaces the whole
        /// dictionary.
        /// </summary>
        internal SecurityDictionary<uint, Buddy> Buddies;
        /// <summary>
        /// Requests received by this player, keyed by the sender's id (from_id). Outgoing requests
        /// exist only in the database.
        /// </summary>
        internal Dictionary<uint, Request> Requests;
        /// <summary>
        /// This player's own entry as friends see it, built with an empty last-login text.
        /// UpdateStatus refreshes its motto before it is serialized.
        /// </summary>
        private Buddy OwnBuddyDetails;

        internal Messenger(HabboData Data)
        {
            this.Habbo = Data;
            this.OwnBuddyDetails = new Buddy(Habbo.Id, Habbo.Username, "", Habbo.Motto);
            LoadBuddies();
            LoadRequests();
            // OnLogin does not read its argument.
            OnLogin(true);
        }

        internal void LoadBuddies()
        {
            Buddies = new SecurityDictionary<uint, Buddy>();
            DataTable FriendsTable = null;
            using (IQueryAdapter adapter = DuckEnvironment.GetAdapter())
            {
                adapter.setQuery("SELECT friend_id FROM user_friends WHERE user_id = '" + Habbo.Id + "'");
                FriendsTable = adapter.getTable();
            }
            // On a null table Buddies stays an empty dictionary, not null, so HasBuddy and the
            // loops still work.
            if (FriendsTable == null)
            {
                return;
            }

            // Runs one users query per friend row. A friend id with no users row is skipped, so
            // that friend is left out of Buddies.
            foreach (DataRow Row in FriendsTable.Rows)
            {
                DataRow Data = null;

                using (IQueryAdapter adapter = DuckEnvironment.GetAdapter())
                {
                    adapter.setQuery("SELECT id,username,last_login,motto FROM users WHERE id = '" + Row["friend_id"] + "' LIMIT 1");
                    Data = adapter.getRow();
                }

                if (Data == null)
                    continue;

                Buddies.Add((uint)Data["id"], new Buddy((uint)Data["id"], Data["username"].ToString(), Data["last_login"].ToString(), Data["motto"].ToString()));
            }
        }

        internal void LoadRequests()
        {
            Requests = new Dictionary<uint, Request>();
            DataTable RequestsTable = null;
            using (IQueryAdapter adapter = DuckEnvironment.GetAdapter())
            {
                adapter.setQuery("SELECT from_id FROM user_friendrequests WHERE to_id = '" + Habbo.Id + "'");
                RequestsTable = adapter.getTable();
            }

            if (RequestsTable == null)
            {
                return;
            }

            foreach (DataRow Row in RequestsTable.Rows)
            {
                DataRow Data = null;

                using (IQueryAdapter adapter = DuckEnvironment.GetAdapter())
                {
                    adapter.setQuery("SELECT username,look FROM users WHERE id = '" + Row["from_id"] + "' LIMIT 1");
                    Data = adapter.getRow();
                }

                if (Data == null)
                    continue;

                // The key comes from the request row, not from users. Two request rows from the
                // same sender make Dictionary.Add throw ArgumentException and stop the load
                // partway.
                Requests.Add((uint)Row["from_id"], new Request((uint)Row["from_id"], Data["username"].ToString(), Data["look"].ToString()));
            }
        }

        /// <summary>
        /// Writes four fixed integers and a false flag, then the friend count, one SerializeFriend
        /// entry per friend, and a trailing integer.
        /// </summary>
        internal ServerMessage SerializeBuddies()
        {
            ServerMessage Message = new ServerMessage(12);
            Message.AppendInt32(300);
            Message.AppendInt32(300);
            Message.AppendInt32(800);
            Message.AppendInt32(1100);
            Message.AppendBoolean(false);
            Message.AppendInt32(Buddies.Count);
            // Loops over a copy, because other players' messengers remove entries from this
            // dictionary.
            foreach (var Buddy in Buddies.Values.ToList())
            {
                Buddy.SerializeFriend(Message);
            }

            Message.AppendInt32(100);

            return Message;
        }

        internal ServerMessage SerializeRequests()
        {
            ServerMessage Message = new ServerMessage(314);
            Message.AppendBoolean(true);
            Message.AppendInt32(Requests.Count);

            foreach (Request Request in Requests.Values.ToList())
            {
                Request.Serialize(Message);
            }

            return Message;
        }

        /// <summary>
        /// Each online friend gets a fresh message 13 that holds this player's details.
        /// </summary>
        internal void OnLogin(bool Login)
        {
            ServerMessage UpdateBuddy;
            foreach (Buddy Buddy in Buddies.Values.ToList())
            {
                if (Buddy.Online)
                {
                    UpdateBuddy = new ServerMessage(13);
                    OwnBuddyDetails.SerializeUpdates(UpdateBuddy);
                    Buddy.SendResponse(UpdateBuddy);
                }
            }
        }

        /// <summary>
        /// Sends each online friend this player's id as text, the flag and the given text in a
        /// message 833.
        /// </summary>
        internal void BroadcastAchievement(string Text, bool Achievement)
        {
            ServerMessage Message;
            foreach (Buddy Buddy in Buddies.Values.ToList())
            {
                if (Buddy.Online)
                {
                    Message = new ServerMessage(833);
                    Message.AppendStringWithBreak(this.Habbo.Id.ToString());
                    Message.AppendBoolean(Achievement);
                    Message.AppendStringWithBreak(Text);
                    Buddy.SendResponse(Message);
                }
            }
        }


        internal void UpdateStatus()
        {
            ServerMessage UpdateBuddy;
            // Copies the current motto first. Without this step friends would keep getting the
            // motto from login time. Only the motto is refreshed.
            OwnBuddyDetails.Motto = Habbo.Motto;
            foreach (Buddy Buddy in Buddies.Values.ToList())
            {
                if (Buddy.Online)
                {
                    UpdateBuddy = new ServerMessage(13);
                    OwnBuddyDetails.SerializeUpdates(UpdateBuddy);
                    Buddy.SendResponse(UpdateBuddy);
                }
            }
        }

        /// <summary>
        /// Matches usernames that contain the lowercased text. Matches that are already friends
        /// reuse the stored Buddy object and are written first. Other matches are built fresh from
        /// the row and follow in a second counted section. For example, "ab" matching user 5 (a
        /// friend) and user 9 gives 1 entry then 1 entry.
        /// </summary>
        internal ServerMessage Search(string Name)
        {
            DataTable Results = null;
            ServerMessage Response = new ServerMessage(435);
            List<Buddy> HabbosFound = new List<Buddy>();
            List<Buddy> BuddiesFound = new List<Buddy>();

            using (IQueryAdapter adapter = DuckEnvironment.GetAdapter())
            {
                adapter.setQuery("SELECT id,username,last_login,look,motto FROM users WHERE username LIKE '%" + MySqlHelper.EscapeString(Name.ToLower()) + "%' ");
                Results = adapter.getTable();
            }

            foreach(DataRow Row in Results.Rows)
            {
                if(Buddies.ContainsKey((uint)Row["id"]))
                {
                    BuddiesFound.Add(GetBuddy((uint)Row["id"]));
                    continue;
                }

                Buddy Found = new Buddy((uint)Row["id"], Row["username"].ToString(), Row["last_login"].ToString(), Row["motto"].ToString());
                Found.Motto = Row["motto"].ToString();
                HabbosFound.Add(Found);
            }

            Response.AppendInt32(BuddiesFound.Count);
            foreach (Buddy Buddy in BuddiesFound.ToList())
            {
                Buddy.SerializeSearch(Response);
            }
            Response.AppendInt32(HabbosFound.Count);
            foreach (Buddy Buddy in HabbosFound.ToList())
            {
                Buddy.SerializeSearch(Response);
            }

            return Response;
        }

        /// <summary>
        /// Returns null when ID is not a friend. Otherwise it returns a message 13 (false, true,
        /// -1, ID) for the caller to send to this player.
        /// </summary>
        internal ServerMessage DeletBuddy(uint ID)
        {
            if (!HasBuddy(ID))
                return null;

            // The online friend is notified before the Buddies.Remove below, because GetBuddy(ID)
            // returns null once the entry is gone.
            if(GetBuddy(ID).Online)
            {
                GetBuddy(ID).GetClient().GetHabbo().GetMessenger().Buddies.Remove(Habbo.Id);
                ServerMessage UpdateBuddy = new ServerMessage(13);
                UpdateBuddy.AppendBoolean(false);
                UpdateBuddy.AppendBoolean(true);
                UpdateBuddy.AppendInt32(-1);
                UpdateBuddy.AppendUInt(Habbo.Id);
                GetBuddy(ID).SendResponse(UpdateBuddy);
            }

            Buddies.Remove(ID);

            using (IQueryAdapter adapter = DuckEnvironment.GetAdapter())
            {
                // Both directed rows are deleted, matching the two rows AcceptUser inserts.
                adapter.runFastQuery("DELETE FROM user_friends WHERE user_id = '" + Habbo.Id + "' AND friend_id = '" + ID + "' LIMIT 1");
                adapter.runFastQuery("DELETE FROM user_friends WHERE user_id = '" + ID + "' AND friend_id = '" + Habbo.Id + "' LIMIT 1");
            }
            ServerMessage BuddyUpdate = new ServerMessage(13);
            BuddyUpdate.AppendBoolean(false);
            BuddyUpdate.AppendBoolean(true);
            BuddyUpdate.AppendInt32(-1);
            BuddyUpdate.AppendUInt(ID);
            return BuddyUpdate;
        }

        internal void RequestUser(string Username)
        {
            // A result of 0 means no id was found for the name, and nothing is done.
            uint UID = DuckEnvironment.ClientManager.GetIdByUsername(Username);
            if (UID == 0)
            {
                return;
            }

            // Neither a request made to this player by that user nor one this player already sent
            // to that user is stored a second time, and a friend is not asked again.
            if (HasRequest(UID) || HasBuddy(UID))
                return;

            using (IQueryAdapter adapter = DuckEnvironment.GetAdapter())
            {
                // Checks for a stored outgoing request from this player to UID. If one exists,
                // nothing is inserted and nothing is sent.
                adapter.setQuery("SELECT from_id FROM user_friendrequests WHERE from_id = @from AND to_id = @to LIMIT 1");
                adapter.addParameter("from", Habbo.Id);
                adapter.addParameter("to", UID);
                if (adapter.getRow() != null)
                    return;
                adapter.runFastQuery("INSERT INTO user_friendrequests (from_id,to_id) VALUES ('" + Habbo.Id + "','" + UID + "')");
            }

            // The recipient's requests are reloaded from the database first, because
            // InstantRequest returns early unless the new sender is already in Requests.
            if (DuckEnvironment.ClientManager.GetClientByHabboId(UID) != null)
            {
                DuckEnvironment.ClientManager.GetClientByHabboId(UID).GetHabbo().GetMessenger().LoadRequests();
                DuckEnvironment.ClientManager.GetClientByHabboId(UID).GetHabbo().GetMessenger().InstantRequest(Habbo.Id);
            }
        }

        /// <summary>
        /// Acts only on a pending request. It deletes the request row, inserts both friendship
        /// rows, then reloads Buddies so the new friend carries user data. Any exception is written
        /// to the console, and the database steps already run stay done.
        /// </summary>
        internal void AcceptUser(uint ID)
        {
            try
            {
                if (!HasRequest(ID))
                    return;

                Requests.Remove(ID);

                using (IQueryAdapter adapter = DuckEnvironment.GetAdapter())
                {
                    adapter.runFastQuery("DELETE FROM user_friendrequests WHERE from_id = '" + ID + "' AND to_id = '" + Habbo.Id + "' LIMIT 1");
                    adapter.runFastQuery("INSERT INTO user_friends (user_id,friend_id) VALUES ('" + Habbo.Id + "','" + ID + "')");
                    adapter.runFastQuery("INSERT INTO user_friends (user_id,friend_id) VALUES ('" + ID + "','" + Habbo.Id + "')");
                }

                LoadBuddies();

                // The new friend can still be missing if their users row does not exist, since
                // LoadBuddies skips such ids.
                if (!HasBuddy(ID))
                    return;

                ServerMessage AddBuddy = new ServerMessage(13);
                GetBuddy(ID).SerializeUpdates(AddBuddy);
                Habbo.SendResponse(AddBuddy);
                if (GetBuddy(ID).Online)
                {
                    GetBuddy(ID).GetClient().GetHabbo().GetMessenger().LoadBuddies();
                    ServerMessage AddBuddy2 = new ServerMessage(13);
                    // GetBuddy(Habbo.Id) on the friend's messenger finds this player only because
                    // of the reload just before it.
                    GetBuddy(ID).GetClient().GetHabbo().GetMessenger().GetBuddy(Habbo.Id).SerializeUpdates(AddBuddy2);
                    GetBuddy(ID).SendResponse(AddBuddy2);
                }
            }
            catch (System.Exception e)
            {
                DuckEnvironment.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Does nothing unless the id is a friend who is in a room, that room is loaded, and this
        /// player is not already in it. It then sends message 286 with the room id and prepares the
        /// room with an empty string.
        /// </summary>
        internal void FollowBuddy(uint Id)
        {
            if (!this.HasBuddy(Id))
                return;

            if (!GetBuddy(Id).InRoom)
                return;

            Room Room = DuckEnvironment.RoomManager.GetRoom(GetBuddy(Id).GetClient().GetHabbo().CurrentRoomId);

            if (Room == null)
                return;

            if (Habbo.CurrentRoomId == Room.Id)
                return;

            ServerMessage RoomMessage = new ServerMessage(286);
            RoomMessage.AppendBoolean(false);
            RoomMessage.AppendUInt(Room.Id);
            Habbo.GetConnection().SendResponse(RoomMessage);
            Habbo.GetConnection().GetClient().GetMessageHandler().PrepareRoom(Room, "");
        }

        /// <summary>
        /// Pushes a message 132 for one sender who is already in Requests.
        /// </summary>
        internal void InstantRequest(uint Id)
        {
            if (!HasRequest(Id))
            {
                return;
            }

            Request Request = GetRequest(Id);

            if (Request == null)
                return;

            ServerMessage Message = new ServerMessage(132);
            Request.Serialize(Message);

            Habbo.SendResponse(Message);
        }

        /// <summary>
        /// Removes the request from memory and from the database. The sender gets no message.
        /// </summary>
        internal void DenyUser(uint Id)
        {
            if (!HasRequest(Id))
                return;

            Requests.Remove(Id);

            using (IQueryAdapter adapter = DuckEnvironment.GetAdapter())
            {
                adapter.runFastQuery("DELETE FROM user_friendrequests WHERE from_id = '" + Id + "' AND to_id = '" + Habbo.Id + "' LIMIT 1");
            }
        }

        internal void ChatTo(uint BuddyId, string Message)
        {
            if (!HasBuddy(BuddyId) || Message == "")
            {
                return;
            }

            GetBuddy(BuddyId).SendChatMessage(Message, Habbo.Id);
        }

        internal void SendFollow(uint BuddyId, string Message)
        {
            if (!HasBuddy(BuddyId) || Message == "")
            {
                return;
            }

            GetBuddy(BuddyId).SendFollowMessage(Message, Habbo.Id);
        }

        /// <summary>
        /// Catches the lookup exception and returns null for an unknown id.
        /// </summary>
        internal Buddy GetBuddy(uint ID)
        {
            try
            {
                return Buddies[ID];
            }
            catch
            {
                return null;
            }
        }

        internal Request GetRequest(uint ID)
        {
            try
            {
                return Requests[ID];
            }
            catch
            {
                return null;
            }
        }

        internal bool HasBuddy(uint ID)
        {
            return Buddies.ContainsKey(ID);
        }

        internal bool HasRequest(uint ID)
        {
            return Requests.ContainsKey(ID);
        }
    }
}

/*
 * Turns each incoming client message into an action for one connection. Invoke looks up a
 * parameterless handler by numeric message id, passes the message through Filter, and stores it in
 * Request so the handler can pop its fields in wire order. Handlers build replies in the shared
 * Response builder and send them with SendResponse, which resets Response afterwards, or they hand
 * prebuilt messages to SendResponse(ServerMessage). Room entry spans several messages: PrepareRoom
 * records the target in LoadingRoom, and LoadRoom, reached at once or later through
 * ReqLoadRoomForUser after AnswerDoorbell, moves it into CurrentRoomId. Most handlers read the
 * user through GetClient().GetHabbo() and pass the work on to global managers on DuckEnvironment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Interfaces;
using DuckEmulator.HabboHotel.Outside.Achievements;
using DuckEmulator.HabboHotel.Outside.Catalogue;
using DuckEmulator.HabboHotel.Outside.Clients;
using DuckEmulator.HabboHotel.Outside.Furniture;
using DuckEmulator.HabboHotel.Outside.Habbos;
using DuckEmulator.HabboHotel.Outside.Habbos.HabStructure;
using DuckEmulator.HabboHotel.Outside.Messages.Types;
using DuckEmulator.HabboHotel.Outside.Misc;
using DuckEmulator.HabboHotel.Outside.Navigator;
using DuckEmulator.HabboHotel.Outside.Rooms;
using DuckEmulator.HabboHotel.Outside.Rooms.Trade;
using DuckEmulator.Security;

namespace DuckEmulator.HabboHotel.Outside.Messages
{
    /// <summary>
    /// Built for one Client. The constructor copies the client's id and fills the handler table, so
    /// Invoke can be called as soon as construction ends.
    /// </summary>
    internal class MessageHandler
    {
        /// <summary>
        /// Handlers take no parameters and return nothing. Input comes from the Request field and
        /// output goes through Response, so a handler only works while called from Invoke.
        /// </summary>
        private delegate void RequestHandler();

        /// <summary>
        /// Maps a message id to its handler. Register fills it once in the constructor. Dispose
        /// sets it to null, after which Invoke would fail on the lookup.
        /// </summary>
        private Dictionary<uint, RequestHandler> RequestHandlers;

        /// <summary>
        /// Client id taken at construction. GetClient uses it to look the client up again in
        /// ClientManager on every call.
        /// </summary>
        protected readonly uint fId;
        protected readonly Client fClient;

        /// <summary>
        /// Message being handled now, replaced on each Invoke. Its Pop methods move a read pointer,
        /// so a handler must read fields in the exact order the client wrote them.
        /// </summary>
        private ClientMessage Request;
        /// <summary>
        /// Reply builder shared by all handlers. Invoke and both SendResponse overloads replace it
        /// with a new empty message, so a reply cannot carry over into the next one.
        /// </summary>
        private ServerMessage Response = new ServerMessage();

        internal MessageHandler(Client InternalClient)
        {
            this.fId = InternalClient.GetId();
            this.fClient = InternalClient;

            RequestHandlers = new Dictionary<uint, RequestHandler>();
            // The dictionary must exist before Register writes into it, so this call stays after
            // the assignment above.
            Register();
        }

        /// <summary>
        /// Dispatches one message. An unknown id or a message rejected by Filter is dropped with no
        /// reply. Otherwise Request is set, Response is reset, and the handler runs on the calling
        /// thread.
        /// </summary>
        internal void Invoke(uint Id, ClientMessage Message)
        {
            // Checked before filtering, so unregistered ids cost no body scan.
            if (!RequestHandlers.ContainsKey(Id))
                return;

            Request = Filter(Message);

            if (Request == null)
                return;

            // A fresh builder here means a handler that calls Init without sending does not leave
            // bytes for the next message.
            Response = new ServerMessage();
            RequestHandlers[Id].Invoke();
        }

        /// <summary>
        /// Rejects a message whose body holds any listed word by returning null, and returns the
        /// same message object otherwise. It is virtual, so a subclass can replace the rule.
        /// </summary>
        protected virtual ClientMessage Filter(ClientMessage _Req)
        {
            var blockedSQLwords = new[] {
                "load_file",
                "into_outfile",
                "union",
                "select",
                "update",
                "echo",
                "phpinfo();",
                "phpinfo",
                "php",
                "delete"
            };

            // Matching is a case-insensitive substring test on the whole body. For example, a body
            // containing "Selection" lowers to "selection", contains "select", and is dropped.
            foreach (var str in blockedSQLwords.ToList())
                if (_Req.GetBody().ToLower().Contains(str))
                    return null;

            return _Req;
        }

        /// <summary>
        /// Sends the accumulated Response if it is not null, then starts a new builder. Handlers
        /// call Init on GetResponse(), append fields, then call this.
        /// </summary>
        internal void SendResponse()
        {
            if (GetResponse() != null)
                GetClient().GetConnection().SendResponse(GetResponse());

            // Reset even when nothing was sent, so the next Init starts from an empty message.
            Response = new ServerMessage();
        }

        /// <summary>
        /// Sends a message built elsewhere, for example by a manager's Serialize method. Response
        /// is reset here too, so any half-built Response is discarded.
        /// </summary>
        internal void SendResponse(ServerMessage Message)
        {
            if (Message != null)
                GetClient().GetConnection().SendResponse(Message);

            Response = new ServerMessage();
        }

        /// <summary>
        /// Prefers the client currently registered under fId in ClientManager and falls back to the
        /// client given at construction when the lookup returns null.
        /// </summary>
        internal Client GetClient()
        {
            if (DuckEnvironment.ClientManager.GetClient(fId) != null)
                return DuckEnvironment.ClientManager.GetClient(fId);

            return fClient;
        }

        internal ServerMessage GetResponse()
        {
            return Response;
        }

        /// <summary>
        /// Drops the handler table and both message references. Invoke, SendResponse and
        /// GetResponse must not be used afterwards.
        /// </summary>
        internal void Dispose()
        {
            this.RequestHandlers = null;

            this.Request = null;
            this.Response = null;
        }

        /// <summary>
        /// Later writes to the same id replace earlier ones. Several ids share a handler, for
        /// example 72 and 405 both go to UpdateTrade, and 392 and 393 both go to TriggerItem.
        /// </summary>
        internal void Register()
        {
            RequestHandlers[206] = GetSessionParams;
            RequestHandlers[415] = HandleSSO;
            RequestHandlers[71] = SendTrade;    //SupplyTradeScreen
            RequestHandlers[72] = UpdateTrade;    //TradeAccept
            RequestHandlers[405] = UpdateTrade;    //WalletPledge
            RequestHandlers[70] = CancelTrade;    //TradeCancel
            RequestHandlers[69] = AcceptTrade;    //TradeConfirm
            RequestHandlers[402] = AcceptTrade;    //WalletConfirm
            RequestHandlers[392] = TriggerItem;    //ApplyECardTarget
            RequestHandlers[393] = TriggerItem;    //ApplyECardTarget
            RequestHandlers[56] = Whisper;
            RequestHandlers[348] = SaveEvent;
            RequestHandlers[347] = StopEvent; // Stop event
            RequestHandlers[401] = SaveRoomEditData;
            RequestHandlers[345] = CreateEvent;
            RequestHandlers[346] = SaveEvent;
            RequestHandlers[66] = UpdateRoomEffect;
            RequestHandlers[90] = PlaceItem;
            RequestHandlers[67] = RemoveItem;
            RequestHandlers[73] = UpdateFloorItem;
            RequestHandlers[91] = UpdateWallItem;
            RequestHandlers[400] = GetRoomEditData;
            RequestHandlers[317] = StartTyping;
            RequestHandlers[318] = StopTyping;
            RequestHandlers[159] = GetUserBadges;
            RequestHandlers[263] = GetUserTags;
            RequestHandlers[29] = CreateRoom;
            RequestHandlers[384] = UpdateHomeRoom;
            RequestHandlers[52] = Talk;
            RequestHandlers[55] = Shout;
            RequestHandlers[371] = RespectUser;
            RequestHandlers[75] = Move;
            RequestHandlers[95] = Kick;
            RequestHandlers[93] = Dance;
            RequestHandlers[94] = Wave;
            RequestHandlers[319] = IgnoreUser;
            RequestHandlers[322] = UnIgnoreUser;
            RequestHandlers[320] = BanUser;
            RequestHandlers[261] = RateRoom;
            RequestHandlers[215] = StartRoom;
            RequestHandlers[390] = SerializeMaps;
            RequestHandlers[126] = SerializeRoom;
            RequestHandlers[386] = SaveRoomIcon;
            RequestHandlers[23] = DeleteRoom;
            RequestHandlers[98] = AnswerDoorbell;
            RequestHandlers[59] = ReqLoadRoomForUser;
            RequestHandlers[3007] = GetPetRace;
            RequestHandlers[3030] = CanSendItem;
            RequestHandlers[100] = PurchaseItem;
            RequestHandlers[101] = SerializeIndexs;
            RequestHandlers[102] = SerializePage;

            RequestHandlers[439] = GetEventRooms;
            RequestHandlers[437] = SearchRooms;
            RequestHandlers[382] = GetPopulairTags;
            RequestHandlers[435] = GetFavoriteRooms;
            RequestHandlers[436] = GetLastVisited;
            RequestHandlers[433] = GetWhereFriendAre;
            RequestHandlers[151] = GetPrivateCategorys;
            RequestHandlers[19] = AddFavorite;
            RequestHandlers[20] = RemoveFavorite;
            RequestHandlers[430] = GetPrivates;
            RequestHandlers[387] = CanCreateRoom;
            RequestHandlers[380] = GetFeatured;
            RequestHandlers[53] = GoHotelView;
            RequestHandlers[391] = EnterFlat;
            RequestHandlers[434] = GetOwnRooms;

            RequestHandlers[370] = GetAchievements;

            RequestHandlers[12] = InitMessenger;
            RequestHandlers[41] = SearchMessenger;
            RequestHandlers[33] = Chat;
            RequestHandlers[34] = InviteForFollow;
            RequestHandlers[40] = DeleteFriend;
            RequestHandlers[39] = ReqFriendFromConsole;
            RequestHandlers[37] = AcceptUsers;
            RequestHandlers[38] = DenyUsers;
            RequestHandlers[262] = FollowBuddy;

            RequestHandlers[373] = EnableEffect;
            RequestHandlers[372] = ApplyEffect;

            RequestHandlers[158] = UpdateBadges;
            RequestHandlers[404] = SerializeFurniInventory;
            RequestHandlers[3000] = SerializePetInventory;
            RequestHandlers[157] = SerializeBadgesInventory;

            RequestHandlers[44] = EditLook;
            RequestHandlers[484] = EditMotto;

            RequestHandlers[3032] = GetAchievementScore;
            RequestHandlers[7] = GetUserDetails;
            RequestHandlers[8] = GetBalance;

            RequestHandlers[3101] = GetQuests;
            RequestHandlers[3102] = AcceptQuest;
            RequestHandlers[3106] = CancelQuest;
            RequestHandlers[3107] = AcceptNextQuest;
        }
        /// <summary>
        /// Replies with a fixed list of integer and string values. Nothing is read from the request
        /// or from the user.
        /// </summary>
        internal void GetSessionParams()
        {
            GetResponse().Init(257);

            GetResponse().AppendInt32(9);
            GetResponse().AppendInt32(0);
            GetResponse().AppendInt32(0);
            GetResponse().AppendInt32(1);
            GetResponse().AppendInt32(1);
            GetResponse().AppendInt32(3);
            GetResponse().AppendInt32(0);
            GetResponse().AppendInt32(4);
            GetResponse().AppendInt32(1);
            GetResponse().AppendInt32(5);
            GetResponse().AppendStringWithBreak("dd-MM-yyyy");
            GetResponse().AppendInt32(7);
            GetResponse().AppendInt32(0);
            GetResponse().AppendInt32(8);
            GetResponse().AppendStringWithBreak("http://gamehost.example/gamedata/");
            GetResponse().AppendInt32(9);
            GetResponse().AppendInt32(0);
            SendResponse();
        }

        /// <summary>
        /// Logs a client in from a ticket string. A ticket that yields no data, or data whose user
        /// id already has a connected client, disposes this client instead, so one user id holds at
        /// most one session through this path.
        /// </summary>
        internal void HandleSSO()
        {
            string sso = Request.PopFixedString();
            HabboData habboData = HabboManager.GenerateFromTicket(sso);

            if (habboData == null || DuckEnvironment.ClientManager.GetClientByHabboId(habboData.Id) != null)
            {
                GetClient().Dispose(false);
                return;
            }

            // HabboData is assigned before GetHabbo() is used on the next lines. GenerateBars runs
            // last, once the connection is linked.
            GetClient().HabboData = habboData;
            GetClient().GetHabbo().iConn = GetClient().GetConnection();
            GetClient().GenerateBars();
        }

        /// <summary>
        /// QuestManager builds the whole reply for this user, so the handler only forwards it.
        /// </summary>
        internal void GetQuests()
        {
            SendResponse(DuckEnvironment.QuestManager.Serialize(GetClient().GetHabbo()));
        }

        internal void AcceptQuest()
        {
            // The quest id is the only field read. QuestManager decides whether it can be
            // accepted.
            uint QuestId = Request.PopWiredUInt();
            DuckEnvironment.QuestManager.AcceptQuest(QuestId, GetClient().GetHabbo());
        }

        internal void CancelQuest()
        {
            DuckEnvironment.QuestManager.CancelQuest(GetClient().GetHabbo());
        }

        internal void AcceptNextQuest()
        {
            DuckEnvironment.QuestManager.AcceptNextQuest(GetClient().GetHabbo());
        }

        #region Rooms
        /// <summary>
        /// Picks a room through RoomManager, tells the client whether that id is missing from its
        /// LastVisited list, and then enters with an empty password through PrepareRoom.
        /// </summary>
        internal void EnterRandom()
        {
            uint roomId = DuckEnvironment.RoomManager.GetRandomRoomIdWithUser(GetClient());

            GetResponse().Init(831);

            GetResponse().AppendBoolean(!GetClient().GetHabbo().LastVisited.Contains(roomId));

            SendResponse();

            // LoadRoom's result goes to PrepareRoom unchecked. PrepareRoom returns early on null
            // or a room that is not alive.
            PrepareRoom(DuckEnvironment.RoomManager.LoadRoom(roomId, true), "");
        }

        /// <summary>
        /// Reads the room id first and the password second, in wire order. A room that cannot be
        /// loaded ends the request with no reply.
        /// </summary>
        internal void EnterFlat()
        {
            uint roomId = Request.PopWiredUInt();
            string pw = Request.PopFixedString();

            var room = DuckEnvironment.RoomManager.LoadRoom(roomId, true);

            if (room == null)
                return;

            PrepareRoom(room, pw);
        }

        /// <summary>
        /// Runs the entry checks in order: a dead room, removal from any current room, bans, the
        /// user limit, then the room State for users without rights and with Rank 1 or below. It
        /// finishes by calling LoadRoom, or stops with a reply.
        /// </summary>
        internal void PrepareRoom(Room Room, string Password)
        {
            // LOAD ROOM AUTH (?)
            if (Room == null || !Room.IsAlive)
                return;

            // LOAD ROOM AUTH - USER LOCATED
            if (GetClient().GetHabbo().InRoom)
                GetClient().GetHabbo().GetCurrentRoom().RemoveUserFromRoom(GetClient().GetHabbo().GetRoomUser().VirtualId, false);

            // LOAD ROOM AUTH - BANS
            if (Room.RoomEngine.UserHasBanned(GetClient().GetHabbo().Id))
            {
                // A banned user gets a two-message refusal. The same closing message 18 follows
                // the user-limit and wrong-password refusals below.
                GetResponse().Init(224);
                GetResponse().AppendInt32(4);
                SendResponse();
                GetResponse().Init(18);
                SendResponse();
                return;
            }

            // LOAD ROOM AUTH - MAX USER LIMIT CHECK
            if (Room.UserCount >= Room.MaxUsers && !Room.RoomEngine.HasRights(GetClient().GetHabbo(), true) && GetClient().GetHabbo().Rank <= 1)
            {
                // A full room stops only users who have no rights and whose Rank is 1 or below.
                // For example, with MaxUsers 25 and UserCount 25, a Rank 2 user still passes.
                GetResponse().Init(224);
                GetResponse().AppendBoolean(true);
                SendResponse();
                GetResponse().Init(18);
                SendResponse();
                return;
            }
            
            // ROOM LOAD STEP 1
            GetClient().GetHabbo().LoadingRoom = 0;

            // LoadingRoom is zero while this message goes out and is set to the room just after,
            // so the target is stored before any later branch can clear it.
            SendResponse(new ServerMessage(19));
            GetClient().GetHabbo().LoadingRoom = Room.Id;

            // Owners, rights holders and users above Rank 1 skip the doorbell and password checks
            // and go straight to LoadRoom.
            if (!Room.RoomEngine.HasRights(GetClient().GetHabbo(), true) && GetClient().GetHabbo().Rank <= 1)
            {
                switch (Room.State)
                {
                    case 1: // DOORBELL
                        // With nobody inside, nobody can answer the doorbell, so the visitor gets
                        // this reply at once.
                        if (Room.UserCount <= 0) // - NO USERS IN ROOM
                        {
                            GetResponse().Init(131);
                            SendResponse();
                        }
                        else // - WAIT FOR ACCEPT
                        {
                            // Two messages with the same id: one with an empty name goes to the
                            // visitor, and one with the visitor's name goes only to room users for
                            // whom HasRights with false is true.
                            GetResponse().Init(91);
                            GetResponse().AppendStringWithBreak("");
                            SendResponse();
                            ServerMessage message = new ServerMessage(91);
                            message.AppendStringWithBreak(GetClient().GetHabbo().Username);
                            // Iterates over a copy of the user list, so users joining or leaving
                            // during the loop do not break the enumeration.
                            foreach (RoomUser user in Room.RoomEngine.Users.Values.ToList())
                                if (Room.RoomEngine.HasRights(user.GetClient().GetHabbo(), false))
                                    user.GetClient().GetConnection().SendResponse(message);
                        }

                        // Only an answer at the doorbell (AnswerDoorbell) lets this member load the room.
                        GetClient().GetHabbo().LoadingRoom = 0;
                        return;

                    case 2: // PASSWORD PROTECT
                        // The comparison ignores case, so "Secret" matches "sECRET". A match
                        // breaks out of the switch and continues to LoadRoom.
                        if (Password.ToLower() != Room.Password.ToLower())
                        {
                            GetResponse().Init(33);
                            GetResponse().AppendInt32(-100002);
                            SendResponse();
                            GetResponse().Init(18);
                            SendResponse();
                            GetClient().GetHabbo().LoadingRoom = 0;
                            return;
                        }
                        break;
                }
            }

            // Reached for states other than 1 and 2, for a correct password, and by every user who
            // skipped the checks above.
            LoadRoom(Room);
        }

        /// <summary>
        /// Completes entry. It depends on LoadingRoom having been set by PrepareRoom or
        /// AnswerDoorbell, because CurrentRoomId is copied from it rather than from the Room
        /// argument.
        /// </summary>
        internal void LoadRoom(Room Room)
        {
            if (Room == null || !Room.IsAlive)
                return;

            // Copy first, then clear, so a repeated ReqLoadRoomForUser finds zero and does
            // nothing.
            GetClient().GetHabbo().CurrentRoomId = GetClient().GetHabbo().LoadingRoom;
            GetClient().GetHabbo().LoadingRoom = 0;

            // The room writes its opening messages through this handler, which gives it access to
            // GetResponse and SendResponse.
            Room.SerializeBefore(this);
        }

        /// <summary>
        /// A user with no pending LoadingRoom is ignored. This is the step a visitor takes after
        /// AnswerDoorbell sets LoadingRoom for them.
        /// </summary>
        internal void ReqLoadRoomForUser()
        {
            if (GetClient().GetHabbo().LoadingRoom == 0)
                return;

            LoadRoom(DuckEnvironment.RoomManager.GetRoom(GetClient().GetHabbo().LoadingRoom));
        }

        /// <summary>
        /// A fixed reply with a single false value.
        /// </summary>
        internal void StartRoom()
        {
            GetResponse().Init(297);
            GetResponse().AppendBoolean(false);
            SendResponse();
        }

        /// <summary>
        /// Both map messages are sent in this order. This assumes the user is already in a room,
        /// because GetCurrentRoom() is used with no InRoom check.
        /// </summary>
        internal void SerializeMaps()
        {
            SendResponse(GetClient().GetHabbo().GetCurrentRoom().SerializeReliativeMap());
            SendResponse(GetClient().GetHabbo().GetCurrentRoom().SerializeAlternativeMap());
        }

        /// <summary>
        /// Hands this handler to the room, which writes and sends its own messages through it.
        /// </summary>
        internal void SerializeRoom()
        {
            GetClient().GetHabbo().GetCurrentRoom().SerializeInLine(this);
        }

        /// <summary>
        /// Normal chat. The text goes through CleanInjections and then to the room user's Chat with
        /// false, while Shout below passes true.
        /// </summary>
        internal void Talk()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            string message = DuckEnvironment.CleanInjections(Request.PopFixedString());
            GetClient().GetHabbo().GetRoomUser().Chat(message, false);
        }

        internal void Shout()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            string message = DuckEnvironment.CleanInjections(Request.PopFixedString());
            GetClient().GetHabbo().GetRoomUser().Chat(message, true);
        }

        /// <summary>
        /// The first space-separated word names the target and the rest is the message. For
        /// example, "bob hi there" whispers "hi there" to bob.
        /// </summary>
        internal void Whisper()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            string toSay = Request.PopFixedString();
            // The lookup is by name within the current room only, so users elsewhere give the
            // not-in-room notice.
            RoomUser User = GetClient().GetHabbo().GetCurrentRoom().RoomEngine.GetUserByHabboName(toSay.Split(' ')[0]);

            if (User == null)
            {
                GetClient().SendNotif("User not in room.", false);
                return;
            }

            // If the text has no space, IndexOf returns -1 and Substring(0) keeps the whole text,
            // name included.
            GetClient().GetHabbo().GetRoomUser().Whisper(User, DuckEnvironment.CleanInjections(toSay.Substring(toSay.IndexOf(' ') + 1)));
        }

        /// <summary>
        /// Gives one respect point to a user in the same room. It requires at least one
        /// DailyRespect left, and spends it from the giver.
        /// </summary>
        internal void RespectUser()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            if (GetClient().GetHabbo().DailyRespect <= 0)
                return;

            RoomUser User = GetClient().GetHabbo().GetCurrentRoom().RoomEngine.GetUserByHabboId(Request.PopWiredUInt());

            if (User == null)
                return;

            // Memory is updated first, the broadcast then carries the new total, and the three
            // UpdateVariable calls below store the same values.
            User.GetClient().GetHabbo().Respect++;
            GetClient().GetHabbo().DailyRespect--;
            GetClient().GetHabbo().RespectGiven++;

            ServerMessage respectMessage = new ServerMessage(440);
            respectMessage.AppendUInt(User.Habbo.Id);
            respectMessage.AppendInt32(User.GetClient().GetHabbo().Respect);

            GetClient().GetHabbo().GetCurrentRoom().BroadcastResponse(respectMessage);
            // The receiver and the giver each get their own achievement id checked against the
            // counters just raised.
            DuckEnvironment.AchievementManager.UpdateAchievement(User.GetClient().GetHabbo(), 109);
            DuckEnvironment.AchievementManager.UpdateAchievement(GetClient().GetHabbo(), 108);

            User.GetClient().GetHabbo().UpdateVariable("respect", User.GetClient().GetHabbo().Respect);
            GetClient().GetHabbo().UpdateVariable("daily_respect", GetClient().GetHabbo().DailyRespect);
            GetClient().GetHabbo().UpdateVariable("respect_given", GetClient().GetHabbo().RespectGiven);

            // The quest moves on only when the user's active quest id matches the one tied to this
            // action. Wave, Dance and the furniture handlers follow the same rule with their own
            // ids.
            if (GetClient().GetHabbo().ProgressQuest == 13U)
                DuckEnvironment.QuestManager.UpdateQuest(GetClient().GetHabbo());
        }

        /// <summary>
        /// Reads the target x and y in that order. RoomUser.MoveTo decides whether the user can
        /// walk there.
        /// </summary>
        internal void Move()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            int goalX = Request.PopWiredInt32();
            int goalY = Request.PopWiredInt32();

            GetClient().GetHabbo().GetRoomUser().MoveTo(goalX, goalY);
        }
        /// <summary>
        /// Needs HasRights with false on the caller. The target is refused when its Rank is above 1
        /// or it holds HasRights with true in its room, and the notice then goes to the caller.
        /// </summary>
        internal void Kick()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            if (!GetClient().GetHabbo().GetCurrentRoom().RoomEngine.HasRights(GetClient().GetHabbo(), false))
                return;

            uint habboId = Request.PopWiredUInt();
            RoomUser User = GetClient().GetHabbo().GetCurrentRoom().RoomEngine.GetUserByHabboId(habboId);

            if (User == null)
                return;

            if (User.GetClient().GetHabbo().Rank > 1 || User.GetRoom().RoomEngine.HasRights(User.GetClient().GetHabbo(), true))
            {
                GetClient().SendNotif("You can't ban this user.", false);
                return;
            }

            // The kick uses the user id from the request, not the room-local virtual id.
            GetClient().GetHabbo().GetCurrentRoom().KickUser(habboId, true);
        }

        /// <summary>
        /// Same checks as Kick. The ban is stored before the kick, so the removed user is already
        /// listed when it tries to come back through PrepareRoom.
        /// </summary>
        internal void BanUser()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            if (!GetClient().GetHabbo().GetCurrentRoom().RoomEngine.HasRights(GetClient().GetHabbo(), false))
                return;

            uint habboId = Request.PopWiredUInt();
            RoomUser User = GetClient().GetHabbo().GetCurrentRoom().RoomEngine.GetUserByHabboId(habboId);

            if (User == null)
                return;

            if (User.GetClient().GetHabbo().Rank > 1 || User.GetRoom().RoomEngine.HasRights(User.GetClient().GetHabbo(), true))
            {
                GetClient().SendNotif("You can't ban this user.", false);
                return;
            }

            GetClient().GetHabbo().GetCurrentRoom().RoomEngine.AddBan(User.Habbo.Id);
            GetClient().GetHabbo().GetCurrentRoom().KickUser(habboId, false);
        }

        /// <summary>
        /// Broadcasts the wave to the whole room using the user's room-local VirtualId. No state
        /// changes on the user.
        /// </summary>
        internal void Wave()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            GetResponse().Init(481);
            GetResponse().AppendUInt(GetClient().GetHabbo().GetRoomUser().VirtualId);
            GetClient().GetHabbo().GetCurrentRoom().BroadcastResponse(GetResponse());

            if (GetClient().GetHabbo().ProgressQuest == 15U)
                DuckEnvironment.QuestManager.UpdateQuest(GetClient().GetHabbo());
        }

        /// <summary>
        /// Stores the dance id on the room user before broadcasting, so users who load the room
        /// later can be sent the same id.
        /// </summary>
        internal void Dance()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            int Id = Request.PopWiredInt32();

            GetClient().GetHabbo().GetRoomUser().DanceId = Id;

            GetResponse().Init(480);
            GetResponse().AppendUInt(GetClient().GetHabbo().GetRoomUser().VirtualId);
            GetResponse().AppendInt32(Id);
            GetClient().GetHabbo().GetCurrentRoom().BroadcastResponse(GetResponse());

            if (GetClient().GetHabbo().ProgressQuest == 14U)
                DuckEnvironment.QuestManager.UpdateQuest(GetClient().GetHabbo());
        }

        /// <summary>
        /// Adds a user in the same room to the caller's Ignores list. Self, missing users, users
        /// with Rank above 1 and users already ignored end the request silently or with a notice.
        /// </summary>
        internal void IgnoreUser()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            string userName = Request.PopFixedString();

            // The name comparison ignores case, so ignoring oneself under a different
            // capitalisation is also refused.
            if (userName.ToLower() == GetClient().GetHabbo().Username.ToLower())
                return;

            RoomUser User = GetClient().GetHabbo().GetCurrentRoom().RoomEngine.GetUserByHabboName(userName);

            if (User == null)
                return;

            if (User.GetClient().GetHabbo().Rank > 1)
            {
                GetClient().SendNotif("You can't ignore this user.", false);
                return;
            }

            // The check prevents duplicate ids in Ignores, which keeps the single Remove in
            // UnIgnoreUser enough to undo it.
            if (GetClient().GetHabbo().GetRoomUser().Ignores.Contains(User.Habbo.Id))
                return;

            GetClient().GetHabbo().GetRoomUser().Ignores.Add(User.Habbo.Id);

            GetResponse().Init(419);
            GetResponse().AppendBoolean(true);
            SendResponse();
        }
        /// <summary>
        /// The reverse of IgnoreUser. It replies only when the id was actually in Ignores, and it
        /// skips the rank check because removing an ignore needs no protection.
        /// </summary>
        internal void UnIgnoreUser()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            string userName = Request.PopFixedString();

            if (userName.ToLower() == GetClient().GetHabbo().Username.ToLower())
                return;

            RoomUser User = GetClient().GetHabbo().GetCurrentRoom().RoomEngine.GetUserByHabboName(userName);

            if (User == null)
                return;

            if (!GetClient().GetHabbo().GetRoomUser().Ignores.Contains(User.Habbo.Id))
                return;

            GetClient().GetHabbo().GetRoomUser().Ignores.Remove(User.Habbo.Id);

            GetResponse().Init(419);
            GetResponse().AppendInt32(3);
            SendResponse();
        }

        /// <summary>
        /// Adds one point to the current room's score, once per room per user. Holders of HasRights
        /// with true cannot rate their own room.
        /// </summary>
        internal void RateRoom()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            if (GetClient().GetHabbo().GetCurrentRoom().RoomEngine.HasRights(GetClient().GetHabbo(), true))
                return;

            // The rated set is keyed by CurrentRoomId, which is the value LoadRoom copied in.
            uint roomId = GetClient().GetHabbo().CurrentRoomId;

            if (GetClient().GetHabbo().RatedRooms.Contains(roomId))
                return;

            // The room id is recorded before the score changes. The new score is then stored and
            // sent back to the rater only.
            GetClient().GetHabbo().RatedRooms.Add(roomId);
            GetClient().GetHabbo().GetCurrentRoom().RoomScore++;
            GetClient().GetHabbo().GetCurrentRoom().RoomEngine.UpdateVar("room_score", GetClient().GetHabbo().GetCurrentRoom().RoomScore);

            GetResponse().Init(345);
            GetResponse().AppendInt32(GetClient().GetHabbo().GetCurrentRoom().RoomScore);
            SendResponse();
        }

        /// <summary>
        /// Typing start and stop share one message id and differ only in the final boolean, true
        /// here and false in StopTyping.
        /// </summary>
        internal void StartTyping()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            GetResponse().Init(361);
            GetResponse().AppendUInt(GetClient().GetHabbo().GetRoomUser().VirtualId);
            GetResponse().AppendBoolean(true);
            GetClient().GetHabbo().GetCurrentRoom().BroadcastResponse(GetResponse());
        }

        internal void StopTyping()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            GetResponse().Init(361);
            GetResponse().AppendUInt(GetClient().GetHabbo().GetRoomUser().VirtualId);
            GetResponse().AppendBoolean(false);
            GetClient().GetHabbo().GetCurrentRoom().BroadcastResponse(GetResponse());
        }

        /// <summary>
        /// Sends the room's settings for the edit screen, readable only with HasRights with true.
        /// Fields follow the fixed order the client expects, including the rights list of user id
        /// and name pairs.
        /// </summary>
        internal void GetRoomEditData()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            if (!GetClient().GetHabbo().GetCurrentRoom().RoomEngine.HasRights(GetClient().GetHabbo(), true))
                return;

            Room _room = GetClient().GetHabbo().GetCurrentRoom();

            if (_room == null)
                return;

            GetResponse().Init(465);
            GetResponse().AppendUInt(_room.Id);
            GetResponse().AppendStringWithBreak(_room.Name);
            GetResponse().AppendStringWithBreak(_room.Description);
            GetResponse().AppendInt32(_room.State);
            GetResponse().AppendInt32(_room.Category);
            GetResponse().AppendInt32(_room.MaxUsers);
            GetResponse().AppendInt32(25);
            GetResponse().AppendInt32(_room.Tags.Count);
            foreach (string str in _room.Tags)
                GetResponse().AppendStringWithBreak(str);
            // The rights count is written before the list and written once more after it. Both
            // writes use the same Count.
            GetResponse().AppendInt32(_room.RoomEngine.UsersWithRights.Count);
            foreach (uint i in _room.RoomEngine.UsersWithRights)
            {
                GetResponse().AppendUInt(i);
                GetResponse().AppendStringWithBreak(DuckEnvironment.ClientManager.GetUsernameById(i));
            }
            GetResponse().AppendInt32(_room.RoomEngine.UsersWithRights.Count);

            GetResponse().AppendBoolean(_room.AllowPets);
            GetResponse().AppendBoolean(_room.AllowPetsEat);
            GetResponse().AppendBoolean(_room.AllowWalkthough);
            GetResponse().AppendBoolean(_room.HideWalls);
            GetResponse().AppendInt32(_room.WallType);
            GetResponse().AppendInt32(_room.FloorType);

            SendResponse();
        }

        /// <summary>
        /// Applies the edit screen to the room named in the request, not necessarily the current
        /// room. The fields are read in wire order, all values are set in memory, three replies go
        /// out, and each column is then stored through UpdateVar.
        /// </summary>
        internal void SaveRoomEditData()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            uint roomId = Request.PopWiredUInt();
            Room _room = DuckEnvironment.RoomManager.GetRoom(roomId);

            if (_room == null || !_room.RoomEngine.HasRights(GetClient().GetHabbo(), true))
                return;

            string name = DuckEnvironment.CleanInjections(Request.PopFixedString());
            string description = DuckEnvironment.CleanInjections(Request.PopFixedString());
            int state = Request.PopWiredInt32();
            string password = DuckEnvironment.CleanInjections(Request.PopFixedString());
            int userCount = Request.PopWiredInt32();
            int category = Request.PopWiredInt32();

            // An unknown category, or one whose MinRank is above the user's Rank, falls back to
            // category 0.
            if (!DuckEnvironment.NavigatorManager.PrivateCats.ContainsKey(category) || GetClient().GetHabbo().Rank < DuckEnvironment.NavigatorManager.PrivateCats[category].MinRank)
                category = 0;

            int tagCount = Request.PopWiredInt32();

            List<string> tags = new List<string>();
            for (int i = 0; i < tagCount; i++)
                tags.Add(DuckEnvironment.CleanInjections(Request.PopFixedString()));

            // Each flag byte is read without moving the pointer and then skipped. Only a byte
            // equal to 65 counts as true, so any other value gives false.
            bool allowPets = Request.PlainReadBytes(1)[0].ToString() == "65";
            Request.AdvancePointer(1);

            bool allowPetsEat = Request.PlainReadBytes(1)[0].ToString() == "65";
            Request.AdvancePointer(1);

            bool allowWalkThrough = Request.PlainReadBytes(1)[0].ToString() == "65";
            Request.AdvancePointer(1);

            bool hideWalls = Request.PlainReadBytes(1)[0].ToString() == "65";
            Request.AdvancePointer(1);

            int wallType = Request.PopWiredInt32();
            int floorType = Request.PopWiredInt32();

            _room.Name = name;
            _room.Description = description;
            _room.State = state;
            _room.Password = password;
            _room.MaxUsers = userCount;
            _room.Category = category;
            _room.Tags = tags;
            _room.AllowPets = allowPets;
            _room.AllowPetsEat = allowPetsEat;
            _room.AllowWalkthough = allowWalkThrough;
            _room.HideWalls = hideWalls;
            _room.WallType = wallType;
            _room.FloorType = floorType;

            ServerMessage RoomMessage = new ServerMessage(454);
            _room.SerializeRoomData(RoomMessage);
            _room.BroadcastResponse(RoomMessage);

            GetResponse().Init(467);
            GetResponse().AppendUInt(_room.Id);
            SendResponse();

            GetResponse().Init(456);
            GetResponse().AppendUInt(_room.Id);
            SendResponse();

            ServerMessage wallSettings = new ServerMessage(472);
            wallSettings.AppendBoolean(hideWalls);
            wallSettings.AppendInt32(wallType);
            wallSettings.AppendInt32(floorType);

            _room.BroadcastResponse(wallSettings);

            // Storage happens after the broadcasts, so other users see the new settings before the
            // stored columns are updated.
            _room.RoomEngine.UpdateVar("name", name, true);
            _room.RoomEngine.UpdateVar("description", description, true);
            _room.RoomEngine.UpdateVar("state", state);
            _room.RoomEngine.UpdateVar("password", password, true);
            _room.RoomEngine.UpdateVar("max_users", userCount);
            _room.RoomEngine.UpdateVar("category", category);
            // Tags are joined with commas and no trailing comma. For example, the tags "a", "b"
            // and "c" give "a,b,c", and no tags give an empty string.
            string _tags = "";
            for (int i = 0; i < tags.Count; i++)
            {
                _tags += tags[i];
                if (i < tagCount - 1)
                    _tags += ",";
            }

            _room.RoomEngine.UpdateVar("tags", _tags);
            _room.RoomEngine.UpdateVar("allow_hidewall", hideWalls ? 1 : 0);
            _room.RoomEngine.UpdateVar("walls_type", wallType);
            _room.RoomEngine.UpdateVar("floor_type", floorType);
            _room.RoomEngine.UpdateVar("allow_pets", allowPets ? 1 : 0);
            _room.RoomEngine.UpdateVar("allow_pets_eat", allowPetsEat ? 1 : 0);
            _room.RoomEngine.UpdateVar("allow_walkthough", allowWalkThrough ? 1 : 0);
        }

        /// <summary>
        /// Needs HasRights with true on the room. The room is unloaded from memory first, and its
        /// rows are then cleared in the database.
        /// </summary>
        internal void DeleteRoom()
        {
            uint roomId = Request.PopWiredUInt();
            Room _room = DuckEnvironment.RoomManager.GetRoom(roomId);

            if (_room == null || !_room.RoomEngine.HasRights(GetClient().GetHabbo(), true))
                return;

            DuckEnvironment.RoomManager.UnloadRoom(roomId);

            using (IQueryAdapter adapter = DuckEnvironment.GetAdapter())
            {
                // Items in the room are moved to room id 0 rather than deleted, and users whose
                // home room was this one get home room 0.
                adapter.runFastQuery("UPDATE items SET room_id = '0' WHERE room_id = '" + roomId + "'");
                adapter.runFastQuery("DELETE FROM private_rooms WHERE id = '" + roomId + "' LIMIT 1");
                adapter.runFastQuery("DELETE FROM private_room_rights WHERE room_id = '" + roomId + "'");
                adapter.runFastQuery("DELETE FROM user_favorites WHERE room_id = '" + roomId + "'");
                adapter.runFastQuery("UPDATE users SET home_room = '0' WHERE home_room = '" + roomId + "'");
            }
        }

        /// <summary>
        /// Validates and saves a room icon made of a background, a foreground and up to eleven slot
        /// and item pairs. Any value out of range, or a repeated slot, ends the request with no
        /// reply and no change.
        /// </summary>
        internal void SaveRoomIcon()
        {
            Room room = GetClient().GetHabbo().GetCurrentRoom();

            if (room == null || !room.RoomEngine.HasRights(GetClient().GetHabbo(), true))
                return;

            int type = Request.PopWiredInt32();

            SecurityDictionary<int, int> items = new SecurityDictionary<int, int>();

            int bgcol = Request.PopWiredInt32();
            int fgcol = Request.PopWiredInt32();

            int amount = Request.PopWiredInt32();
            for (int i = 0; i < amount; i++)
            {
                int slot = Request.PopWiredInt32();
                int item = Request.PopWiredInt32();

                // Accepted ranges are slot 0 to 10 and item 1 to 27. Below, the background must be
                // 1 to 24 and the foreground 0 to 11.
                if (slot < 0 || slot > 10)
                    return;

                if (item < 1 || item > 27)
                    return;

                // Stopping at the first repeated slot keeps one item per slot.
                if (items.ContainsKey(slot))
                    return;

                items.Add(slot, item);
            }

            if (bgcol < 1 || bgcol > 24)
                return;

            if (fgcol < 0 || fgcol > 11)
                return;

            // The icon text is slot,item pairs joined by "|". For example, slot 0 with item 5 and
            // slot 3 with item 12 give "0,5|3,12". Pair order follows the dictionary's
            // enumeration.
            StringBuilder iconItems = new StringBuilder();
            int itemCount = 0;
            foreach (KeyValuePair<int, int> kvPair in items)
            {
                if (itemCount > 0)
                    iconItems.Append("|");

                iconItems.Append(kvPair.Key + "," + kvPair.Value);

                itemCount++;
            }

            // The in-memory icon is replaced before the replies, so the navigator data broadcast
            // below already uses it.
            room.Icon = new RoomIcon(room.Id, fgcol, bgcol, iconItems.ToString());

            GetResponse().Init(457);
            GetResponse().AppendUInt(room.Id);
            GetResponse().AppendBoolean(true);
            SendResponse();

            GetResponse().Init(456);
            GetResponse().AppendUInt(room.Id);
            SendResponse();

            ServerMessage navigatorMessage = new ServerMessage(454);
            navigatorMessage.AppendBoolean(false);
            room.SerializeNavigator(navigatorMessage, false);
            room.BroadcastResponse(navigatorMessage);

            // The three icon columns are stored last, after the room has been told.
            room.RoomEngine.UpdateVar("icon_background", bgcol);
            room.RoomEngine.UpdateVar("icon_foreground", fgcol);
            room.RoomEngine.UpdateVar("icon_items", iconItems.ToString());

            return;
        }

        /// <summary>
        /// Allowed only for HasRights with true in the current room. It replies with two fixed
        /// booleans and changes nothing.
        /// </summary>
        internal void CreateEvent()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            if (!GetClient().GetHabbo().GetCurrentRoom().RoomEngine.HasRights(GetClient().GetHabbo(), true))
                return;

            GetResponse().Init(367);
            GetResponse().AppendBoolean(true);
            GetResponse().AppendBoolean(false);
            SendResponse();
        }
        /// <summary>
        /// Handles both event save ids, 346 and 348. It reads category, name, description and tags
        /// in that order, broadcasts the event to the room, and then replaces the room's Event.
        /// </summary>
        internal void SaveEvent()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            if (!GetClient().GetHabbo().GetCurrentRoom().RoomEngine.HasRights(GetClient().GetHabbo(), true))
                return;

            int Cat = Request.PopWiredInt32();
            string Name = DuckEnvironment.CleanInjections(Request.PopFixedString());
            string Desc = DuckEnvironment.CleanInjections(Request.PopFixedString());

            int NumTags = Request.PopWiredInt32();
            List<string> Tags = new List<string>();
            for (int i = 0; i < NumTags; i++)
                Tags.Add(DuckEnvironment.CleanInjections(Request.PopFixedString()));

            // The event is built before the reply because the reply includes Event.GetTime().
            RoomEvent Event = new RoomEvent(GetClient().GetHabbo().CurrentRoomId, Name, Desc, Cat, Tags.ToList());

            GetResponse().Init(370);
            GetResponse().AppendStringWithBreak(GetClient().GetHabbo().Id + "");
            GetResponse().AppendStringWithBreak(GetClient().GetHabbo().CurrentRoomId + "");
            GetResponse().AppendStringWithBreak(GetClient().GetHabbo().Username);
            GetResponse().AppendInt32(Cat);
            GetResponse().AppendStringWithBreak(Name);
            GetResponse().AppendStringWithBreak(Desc);
            GetResponse().AppendStringWithBreak(Event.GetTime());
            GetResponse().AppendInt32(NumTags);
            foreach (string t in Tags.ToList())
                GetResponse().AppendStringWithBreak(t);
            GetClient().GetHabbo().GetCurrentRoom().BroadcastResponse(GetResponse());

            // The messenger broadcast happens only when the room had no event before, so saving
            // over a running event does not announce it again.
            if (GetClient().GetHabbo().GetCurrentRoom().Event == null)
                GetClient().GetHabbo().GetMessenger().BroadcastAchievement(Name, false);

            GetClient().GetHabbo().GetCurrentRoom().Event = Event;
        }

        /// <summary>
        /// Rights are checked the same way as for creating. Ending the event is left to
        /// Room.DropEvent.
        /// </summary>
        internal void StopEvent()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            if (!GetClient().GetHabbo().GetCurrentRoom().RoomEngine.HasRights(GetClient().GetHabbo(), true))
                return;

            GetClient().GetHabbo().GetCurrentRoom().DropEvent();
        }

        /// <summary>
        /// Lists the equipped badges of a user in the same room. Badges whose slot is outside 1 to
        /// 5, or whose code is empty, are not written.
        /// </summary>
        internal void GetUserBadges()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            uint userId = Request.PopWiredUInt();

            RoomUser _user = GetClient().GetHabbo().GetCurrentRoom().RoomEngine.GetUserByHabboId(userId);
            if (_user == null)
                return;

            GetResponse().Init(228);
            GetResponse().AppendUInt(userId);
            GetResponse().AppendInt32(_user.GetClient().GetHabbo().GetBadgeTable().GetEquiped().Count);
            foreach (Badge t in _user.GetClient().GetHabbo().GetBadgeTable().GetEquiped())
            {
                if (t.SlotId <= 0 || t.SlotId > 5 || t.BadgeCode == "")
                    continue;

                GetResponse().AppendInt32(t.SlotId);
                GetResponse().AppendStringWithBreak(t.BadgeCode);
            }
            SendResponse();
        }

        /// <summary>
        /// Sends another user's tags, preceded by their count, in the order the Tags collection
        /// yields them.
        /// </summary>
        internal void GetUserTags()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            uint userId = Request.PopWiredUInt();

            RoomUser _user = GetClient().GetHabbo().GetCurrentRoom().RoomEngine.GetUserByHabboId(userId);
            if (_user == null)
                return;

            GetResponse().Init(350);
            GetResponse().AppendUInt(userId);
            GetResponse().AppendInt32(_user.GetClient().GetHabbo().Tags.Count);
            _user.GetClient().GetHabbo().Tags.ToList().ForEach(GetResponse().AppendStringWithBreak);
            SendResponse();
        }

        /// <summary>
        /// Rebuilds the caller's badge slots from the request. Every slot is cleared, code and slot
        /// pairs are read until the body is used up, and the result is then broadcast.
        /// </summary>
        internal void UpdateBadges()
        {
            foreach (Badge b in GetClient().GetHabbo().GetBadgeTable().Badges)
                b.SlotId = 0;

            // The pair count is not sent, so the loop relies on RemainingLength. An empty body
            // leaves every badge at slot 0.
            while (Request.RemainingLength > 0)
            {
                int slot = Request.PopWiredInt32();
                string code = Request.PopFixedString();

                GetClient().GetHabbo().GetBadgeTable().UpdateBadge(code, slot);
            }

            // Badges left at slot 0 are passed to UpdateBadge with slot 0, so the badge table sees
            // the cleared slot for them too.
            foreach (Badge b in GetClient().GetHabbo().GetBadgeTable().Badges)
                if (b.SlotId == 0)
                    GetClient().GetHabbo().GetBadgeTable().UpdateBadge(b.BadgeCode, b.SlotId);

            GetResponse().Init(228);
            GetResponse().AppendUInt(GetClient().GetHabbo().Id);
            GetResponse().AppendInt32(GetClient().GetHabbo().GetBadgeTable().GetEquiped().Count);
            foreach (Badge b in GetClient().GetHabbo().GetBadgeTable().GetEquiped())
            {
                if (b.SlotId <= 0 || b.SlotId > 5)
                    continue;

                GetResponse().AppendInt32(b.SlotId);
                GetResponse().AppendStringWithBreak(b.BadgeCode);
            }
            // In a room the new badges go to everyone present, and outside a room only to the
            // caller.
            if (GetClient().GetHabbo().InRoom)
                GetClient().GetHabbo().GetCurrentRoom().BroadcastResponse(GetResponse());
            else
                SendResponse(GetResponse());
        }
        /// <summary>
        /// Moves an item from the caller's inventory into the current room and then updates
        /// counters, achievements and quests. The furni string is "id x y rotation" for floor
        /// items, or an id followed by a position starting with ":" for wall items.
        /// </summary>
        internal void PlaceItem()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            if (!GetClient().GetHabbo().GetCurrentRoom().RoomEngine.HasRights(GetClient().GetHabbo(), true))
                return;

            string furniData = Request.PopFixedString();

            // The second space-separated token decides the type. For example, "120 3 5 2" is a
            // floor item with id 120 at x 3, y 5 and rotation 2.
            bool isWallItem = furniData.Split(' ')[1].StartsWith(":");
            uint itemID = Convert.ToUInt32(furniData.Split(' ')[0]);

            Furni _furni = GetClient().GetHabbo().GetInventory().GetFurni(itemID);

            if (_furni == null)
                return;

            // CHECK PLACED ITEMS

            int placedItems = 0;
            // Copies of the same base item are counted before placing, so zero here means this is
            // the first of its kind in the room.
            foreach (Furni item in GetClient().GetHabbo().GetCurrentRoom().RoomEngine.Items.Values.ToList())
                if (item.GetBaseItem().Id == _furni.GetBaseItem().Id)
                    placedItems++;

            if (isWallItem)
            {
                // Only the text after the first ":" is kept, and the ":" is put back in front. A
                // null result gets error message 516 and ends the request.
                string Pos = GetClient().GetHabbo().GetCurrentRoom().WallPositionCheck(":" + furniData.Split(':')[1]);

                if (Pos == null)
                {
                    GetResponse().Init(516);
                    GetResponse().AppendInt32(11);
                    SendResponse();
                    return;
                }

                // The item leaves the inventory only when the room accepts it, and a refusal
                // returns before any counter changes.
                if (GetClient().GetHabbo().GetCurrentRoom().SetWallItem(_furni, Pos))
                    GetClient().GetHabbo().GetInventory().RemoveFurni(itemID);
                else
                    return;
            }
            else
            {
                int x = Convert.ToInt32(furniData.Split(' ')[1]);
                int y = Convert.ToInt32(furniData.Split(' ')[2]);
                int rotation = Convert.ToInt32(furniData.Split(' ')[3]);

                if (GetClient().GetHabbo().GetCurrentRoom().SetFloorItem(_furni, x, y, rotation, true))
                    GetClient().GetHabbo().GetInventory().RemoveFurni(itemID);
                else
                    return;
            }

            // Counted only once the item stands in the room, so a refused placement counts nothing.
            // ICETAG CUBE DEFINE
            if (_furni.GetBaseItem().SpriteName.ToLower() == "es_skating_ice")
            {
                GetClient().GetHabbo().IceTagPerks += 1;
                GetClient().GetHabbo().UpdateVariable("icetag_perks", GetClient().GetHabbo().IceTagPerks);
                DuckEnvironment.AchievementManager.UpdateAchievement(GetClient().GetHabbo(), 122);
            }

            // The counter of unique items grows only for the first copy of a base item in this
            // room.
            if (!(placedItems > 0))
            {
                GetClient().GetHabbo().FurniCountUnsigned++;
                GetClient().GetHabbo().UpdateVariable("furni_count_unsigned", GetClient().GetHabbo().FurniCountUnsigned);
                DuckEnvironment.AchievementManager.UpdateAchievement(GetClient().GetHabbo(), 126); // Only unique item
            }

            GetClient().GetHabbo().FurniCount++;

            GetClient().GetHabbo().UpdateVariable("furni_count", GetClient().GetHabbo().FurniCount);
            DuckEnvironment.AchievementManager.UpdateAchievement(GetClient().GetHabbo(), 125); // Furnis Placed

            // Quest 4 moves on for any placement. Quest 7 moves on only when the placed item ends
            // up with Z at 0.5 or higher.
            if (GetClient().GetHabbo().ProgressQuest == 4U)
                DuckEnvironment.QuestManager.UpdateQuest(GetClient().GetHabbo());
            else if (GetClient().GetHabbo().ProgressQuest == 7U && _furni.Z >= 0.5)
                DuckEnvironment.QuestManager.UpdateQuest(GetClient().GetHabbo());
        }

        /// <summary>
        /// Needs HasRights with false. The item goes back to the caller's inventory only if the
        /// room deletes it, but the quest check runs either way.
        /// </summary>
        internal void RemoveItem()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            if (!GetClient().GetHabbo().GetCurrentRoom().RoomEngine.HasRights(GetClient().GetHabbo(), false))
                return;

            // This first integer is read only to move the pointer to the item id.
            int UnknownHoldsZero = Request.PopWiredInt32();
            uint itemID = Request.PopWiredUInt();

            Furni _furni = GetClient().GetHabbo().GetCurrentRoom().RoomEngine.GetFurni(itemID);

            if (_furni == null)
                return;

            if (GetClient().GetHabbo().GetCurrentRoom().DeleteItem(itemID))
                GetClient().GetHabbo().GetInventory().AddnewFurni(_furni, false);

            if (GetClient().GetHabbo().ProgressQuest == 5U)
                DuckEnvironment.QuestManager.UpdateQuest(GetClient().GetHabbo());
        }

        /// <summary>
        /// Moves or rotates a floor item already in the room. Quest checks compare the request
        /// against the item's old X, Y and Rotation, so they must run before SetFloorItem changes
        /// them.
        /// </summary>
        internal void UpdateFloorItem()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            if (!GetClient().GetHabbo().GetCurrentRoom().RoomEngine.HasRights(GetClient().GetHabbo(), false))
                return;

            uint itemid = Request.PopWiredUInt();

            Furni _furni = GetClient().GetHabbo().GetCurrentRoom().RoomEngine.GetFurni(itemid);

            if (_furni == null)
                return;

            int x = Request.PopWiredInt32();
            int y = Request.PopWiredInt32();
            int rotation = Request.PopWiredInt32();

            // This is an else-if chain, so at most one quest update happens per move.
            if (GetClient().GetHabbo().ProgressQuest == 2U && (_furni.X != x || _furni.Y != y))
                DuckEnvironment.QuestManager.UpdateQuest(GetClient().GetHabbo());
            else if (GetClient().GetHabbo().ProgressQuest == 3U && _furni.Rotation != rotation)
                DuckEnvironment.QuestManager.UpdateQuest(GetClient().GetHabbo());
            else if (GetClient().GetHabbo().ProgressQuest == 7U && _furni.Z >= 0.5)
                DuckEnvironment.QuestManager.UpdateQuest(GetClient().GetHabbo());

            GetClient().GetHabbo().GetCurrentRoom().SetFloorItem(_furni, x, y, rotation, true);
        }

        /// <summary>
        /// Triggers an item for any user in the room, with no rights check. The next integer from
        /// the request is passed to the item's Interactor with the caller's room user.
        /// </summary>
        internal void TriggerItem()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            uint itemid = Request.PopWiredUInt();
            Furni _furni = GetClient().GetHabbo().GetCurrentRoom().RoomEngine.GetFurni(itemid);

            if (_furni == null)
                return;

            _furni.Interactor.FurniTriggered(Request.PopWiredInt32(), _furni, GetClient().GetHabbo().GetRoomUser());
            if (GetClient().GetHabbo().ProgressQuest == 6U)
                DuckEnvironment.QuestManager.UpdateQuest(GetClient().GetHabbo());
        }

        /// <summary>
        /// Reads the id before the position string, as sent. The room validates the position, and a
        /// rejected one gets the same 516 reply as in PlaceItem.
        /// </summary>
        internal void UpdateWallItem()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            if (!GetClient().GetHabbo().GetCurrentRoom().RoomEngine.HasRights(GetClient().GetHabbo(), false))
                return;

            uint itemid = Request.PopWiredUInt();
            string posData = Request.PopFixedString();

            Furni _furni = GetClient().GetHabbo().GetCurrentRoom().RoomEngine.GetFurni(itemid);

            if (_furni == null)
                return;

            string pos = GetClient().GetHabbo().GetCurrentRoom().WallPositionCheck(posData);

            if (pos == null)
            {
                GetResponse().Init(516);
                GetResponse().AppendInt32(11);
                SendResponse();
                return;
            }

            GetClient().GetHabbo().GetCurrentRoom().SetWallItem(_furni, pos);
        }

        /// <summary>
        /// Applies floor, wallpaper or landscape from an inventory item. The item is used up: it is
        /// removed from the inventory and its database row is deleted.
        /// </summary>
        internal void UpdateRoomEffect()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            uint itemid = Request.PopWiredUInt();

            if (!GetClient().GetHabbo().GetCurrentRoom().RoomEngine.HasRights(GetClient().GetHabbo(), false))
                return;

            Furni _furni = GetClient().GetHabbo().GetInventory().GetFurni(itemid);

            if (_furni == null)
                return;

            string type = "floor";
            // The kind comes from the sprite name. A name containing "wallpaper" wins over
            // "landscape", and any other name counts as floor.
            if (_furni.GetBaseItem().SpriteName.ToLower().Contains("wallpaper"))
                type = "wallpaper";
            else if (_furni.GetBaseItem().SpriteName.ToLower().Contains("landscape"))
                type = "landscape";

            switch (type)
            {
                case "floor":
                    GetClient().GetHabbo().GetCurrentRoom().Floor = _furni.ExtraData;
                    break;
                case "wallpaper":
                    GetClient().GetHabbo().GetCurrentRoom().Wallpaper = _furni.ExtraData;
                    break;
                case "landscape":
                    GetClient().GetHabbo().GetCurrentRoom().Landscape = _furni.ExtraData;
                    break;
            }

            // Quest 8 needs a floor and quest 9 needs a wallpaper. Landscapes never move a quest
            // here.
            if (GetClient().GetHabbo().ProgressQuest == 8U && type == "floor")
                DuckEnvironment.QuestManager.UpdateQuest(GetClient().GetHabbo());
            else if (GetClient().GetHabbo().ProgressQuest == 9U && type == "wallpaper")
                DuckEnvironment.QuestManager.UpdateQuest(GetClient().GetHabbo());

            ServerMessage message = new ServerMessage(46);
            message.AppendStringWithBreak(type);
            message.AppendStringWithBreak(_furni.ExtraData);

            GetClient().GetHabbo().GetCurrentRoom().BroadcastResponse(message);

            // The same type string names the column for UpdateVar, so the floor, wallpaper and
            // landscape columns each get the item's ExtraData.
            GetClient().GetHabbo().GetInventory().RemoveFurni(_furni.Id);
            GetClient().GetHabbo().GetCurrentRoom().RoomEngine.UpdateVar(type, _furni.ExtraData);

            using (IQueryAdapter adapter = DuckEnvironment.GetAdapter())
                adapter.runFastQuery("DELETE FROM items WHERE id = '" + _furni.Id + "' LIMIT 1");
        }

        /// <summary>
        /// Opens a trade with a room user chosen by room-local virtual id. Neither side may already
        /// be trading.
        /// </summary>
        internal void SendTrade()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            if (GetClient().GetHabbo().GetRoomUser().IsTrading)
                return;

            uint virtualId = Request.PopWiredUInt();
            RoomUser partner = GetClient().GetHabbo().GetCurrentRoom().RoomEngine.GetUser(virtualId);

            if (partner == null || partner.IsTrading)
                return;

            // TradeManager is given user ids, not virtual ids, and StartTrade follows at once.
            Trade Trade = DuckEnvironment.TradeManager.CreateTrade(GetClient().GetHabbo().Id, partner.GetClient().GetHabbo().Id);
            Trade.StartTrade();
        }

        /// <summary>
        /// Offers one inventory item in the caller's running trade. It serves both ids 72 and 405.
        /// </summary>
        internal void UpdateTrade()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            if (!GetClient().GetHabbo().GetRoomUser().IsTrading)
                return;

            uint itemId = Request.PopWiredUInt();
            Furni _furni = GetClient().GetHabbo().GetInventory().GetFurni(itemId);

            if (_furni == null)
                return;

            Trade _trade = DuckEnvironment.TradeManager.GetTradeByHabbo(GetClient().GetHabbo().Id);

            if (_trade == null)
                return;

            _trade.UpdateFurni(GetClient().GetHabbo().Id, _furni);
        }

        /// <summary>
        /// No room check is made, so a trade can be stopped even after leaving the room. A missing
        /// trade is ignored.
        /// </summary>
        internal void CancelTrade()
        {
            Trade _trade = DuckEnvironment.TradeManager.GetTradeByHabbo(GetClient().GetHabbo().Id);
            if (_trade == null)
                return;

            _trade.StopTrade(GetClient().GetHabbo().Id);
        }

        /// <summary>
        /// Ids 69 and 402 both land here, and both pass true to AcceptTrade.
        /// </summary>
        internal void AcceptTrade()
        {
            Trade _trade = DuckEnvironment.TradeManager.GetTradeByHabbo(GetClient().GetHabbo().Id);
            if (_trade == null)
                return;

            _trade.AcceptTrade(GetClient().GetHabbo().Id, true);
        }

        /// <summary>
        /// Lets a rights holder in the current room answer the doorbell for a named visitor. The
        /// reply is built and sent through the visitor's own handler, not this one.
        /// </summary>
        internal void AnswerDoorbell()
        {
            Room room = GetClient().GetHabbo().GetCurrentRoom();

            if (room == null || !room.RoomEngine.HasRights(GetClient().GetHabbo(), false))
                return;

            string username = Request.PopFixedString();
            byte[] accept = Request.ReadBytes(1);

            // The name is turned into a user id and then into a connected client. An offline
            // visitor ends the request.
            Client userClient = DuckEnvironment.ClientManager.GetClientByHabboId(DuckEnvironment.ClientManager.GetIdByUsername(username));

            if (userClient == null)
                return;

            // Only a byte equal to 65 accepts, and any other value refuses.
            bool accepted = accept[0] == 65;

            if (accepted)
            {
                // Setting LoadingRoom is what lets the visitor's later ReqLoadRoomForUser pass its
                // non-zero check and call LoadRoom.
                userClient.GetHabbo().LoadingRoom = room.Id;
                userClient.GetMessageHandler().GetResponse().Init(41);
                userClient.GetMessageHandler().SendResponse();
            }
            else
            {
                userClient.GetMessageHandler().GetResponse().Init(131);
                userClient.GetMessageHandler().SendResponse();
            }
        }
        #endregion

        #region MultiUser
        /// <summary>
        /// Sends the caller's own profile fields in the fixed order the client expects. The user id
        /// is written raw rather than in the wired form used elsewhere.
        /// </summary>
        internal void GetUserDetails()
        {
            GetResponse().Init(5);
            GetResponse().AppendRawUInt(GetClient().GetHabbo().Id);
            GetResponse().AppendStringWithBreak("");
            GetResponse().AppendStringWithBreak(GetClient().GetHabbo().Username);
            GetResponse().AppendStringWithBreak(GetClient().GetHabbo().Look);
            GetResponse().AppendStringWithBreak(GetClient().GetHabbo().Gender.ToUpper());
            GetResponse().AppendStringWithBreak(GetClient().GetHabbo().Motto);
            // Only the part before the first "@" is sent. For example, "name@host" gives "name",
            // and an address with no "@" is sent whole.
            GetResponse().AppendStringWithBreak(GetClient().GetHabbo().Email.Split('@')[0]);
            GetResponse().AppendBoolean(false);
            GetResponse().AppendStringWithBreak("");
            GetResponse().AppendBoolean(false);
            GetResponse().AppendBoolean(true);
            GetResponse().AppendInt32(GetClient().GetHabbo().Respect);
            GetResponse().AppendInt32(GetClient().GetHabbo().DailyRespect);
            GetResponse().AppendInt32(GetClient().GetHabbo().DailyRespectPet);
            SendResponse();
        }
        internal void GetAchievementScore()
        {
            GetResponse().Init(443);
            GetResponse().AppendInt32(GetClient().GetHabbo().Score);
            SendResponse();
        }

        /// <summary>
        /// Two replies: credits written as a string, then pixels as an integer after two fixed
        /// booleans.
        /// </summary>
        internal void GetBalance()
        {
            GetResponse().Init(6);
            GetResponse().AppendStringWithBreak(GetClient().GetHabbo().Credits + "");
            SendResponse();

            GetResponse().Init(628);
            GetResponse().AppendBoolean(true);
            GetResponse().AppendBoolean(false);
            GetResponse().AppendInt32(GetClient().GetHabbo().Pixels);
            SendResponse();
        }
        #endregion

        #region Messenger
        /// <summary>
        /// Sends directly on the connection, so Response is not reset here.
        /// </summary>
        internal void GetAchievements()
        {
            GetClient().GetConnection().SendResponse(DuckEnvironment.AchievementManager.Serialize(GetClient().GetHabbo()));
        }

        /// <summary>
        /// An unchanged motto ends the request. Otherwise it refreshes the user's details, tells
        /// the messenger and stores the value.
        /// </summary>
        internal void EditMotto()
        {
            string Motto = DuckEnvironment.CleanInjections(Request.PopFixedString());

            if (Motto == GetClient().GetHabbo().Motto)
                return;

            GetClient().GetHabbo().Motto = Motto;

            GetClient().GetHabbo().RefreshUserDetails();
            GetClient().GetHabbo().GetMessenger().UpdateStatus();
            GetClient().GetHabbo().UpdateVariable("motto", Motto, true);
        }

        /// <summary>
        /// Reads gender before look, as sent. Gender is stored in memory as given, sent back in
        /// lower case and stored in upper case.
        /// </summary>
        internal void EditLook()
        {
            string gender = DuckEnvironment.CleanInjections(Request.PopFixedString());
            string look = DuckEnvironment.CleanInjections(Request.PopFixedString());

            if (GetClient().GetHabbo() == null)
                return;

            GetClient().GetHabbo().Look = look;
            GetClient().GetHabbo().Gender = gender;

            GetResponse().Init(266);
            GetResponse().AppendInt32(-1);
            GetResponse().AppendStringWithBreak(GetClient().GetHabbo().Look);
            GetResponse().AppendStringWithBreak(GetClient().GetHabbo().Gender.ToLower());
            GetResponse().AppendStringWithBreak(GetClient().GetHabbo().Motto);
            GetResponse().AppendInt32(GetClient().GetHabbo().Score);
            SendResponse();

            GetClient().GetHabbo().RefreshUserDetails();
            GetClient().GetHabbo().GetMessenger().UpdateStatus();
            GetClient().GetHabbo().UpdateVariable("look", look);
            GetClient().GetHabbo().UpdateVariable("gender", gender.ToUpper());
        }

        /// <summary>
        /// The three inventory handlers stop when no user is logged in on this client and otherwise
        /// forward the serializer's message.
        /// </summary>
        internal void SerializeBadgesInventory()
        {
            if (GetClient().GetHabbo() == null)
                return;

            SendResponse(GetClient().GetHabbo().GetBadgeTable().SerializeInventory());
        }

        internal void SerializeFurniInventory()
        {
            if (GetClient().GetHabbo() == null)
                return;

            // Floor items and wall items go out as two separate messages in this order.
            SendResponse(GetClient().GetHabbo().GetInventory().SerializeFloorItems());
            SendResponse(GetClient().GetHabbo().GetInventory().SerializeWallItems());
        }

        internal void SerializePetInventory()
        {
            if (GetClient().GetHabbo() == null)
                return;

            SendResponse(GetClient().GetHabbo().GetInventory().SerializePets());
        }

        /// <summary>
        /// Passes the effect id on to the user's effects table without any check here.
        /// </summary>
        internal void EnableEffect()
        {
            uint effectId = Request.PopWiredUInt();

            GetClient().GetHabbo().GetEffectsTable().EnableEffect(effectId);
        }
        internal void ApplyEffect()
        {
            int effectId = Request.PopWiredInt32();

            // -1 becomes 0 before the uint cast, because casting -1 directly would give
            // 4294967295.
            if (effectId == -1)
                effectId = 0;

            GetClient().GetHabbo().GetEffectsTable().ApplyEffect((uint)effectId);
        }

        internal void GetOwnRooms()
        {
            SendResponse(DuckEnvironment.NavigatorManager.SerializeOwnRooms(GetClient().GetHabbo()));
        }
        internal void GetFeatured()
        {
            SendResponse(DuckEnvironment.NavigatorManager.SerializePublicRooms());
        }
        internal void GetPrivateCategorys()
        {
            SendResponse(DuckEnvironment.NavigatorManager.SerializePrivateCats());
        }
        /// <summary>
        /// The category comes as text. A value that is not numeric falls back to 0, and
        /// GetEventRooms below uses -1 instead.
        /// </summary>
        internal void GetPrivates()
        {
            int category;
            if (!int.TryParse(Request.PopFixedString(), out category))
                category = 0;

            SendResponse(DuckEnvironment.NavigatorManager.SerializePrivRooms(category));
        }

        internal void GetEventRooms()
        {
            int popType;
            if (!int.TryParse(Request.PopFixedString(), out popType))
                popType = -1;

            SendResponse(DuckEnvironment.NavigatorManager.SerializeEvents(popType));
        }

        /// <summary>
        /// Any exception while reading or searching is caught and logged, and no reply is sent in
        /// that case.
        /// </summary>
        internal void SearchRooms()
        {
            try
            {
                string words = DuckEnvironment.CleanInjections(Request.PopFixedString());

                SendResponse(DuckEnvironment.NavigatorManager.SearchRooms(words));
            }
            catch
            {
                DuckEnvironment.WriteLine("Searching will be nulled.", ConsoleColor.Red);
            }
        }
        internal void GetPopulairTags()
        {
            SendResponse(DuckEnvironment.NavigatorManager.SerializePopulairTags());
        }
        internal void GetFavoriteRooms()
        {
            SendResponse(DuckEnvironment.NavigatorManager.SerializeFavoriteRooms(GetClient().GetHabbo()));
        }
        internal void GetLastVisited()
        {
            SendResponse(DuckEnvironment.NavigatorManager.SerializeLastVisited(GetClient().GetHabbo()));
        }
        internal void GetWhereFriendAre()
        {
            SendResponse(DuckEnvironment.NavigatorManager.SerializeWhereFriendsAre(GetClient().GetHabbo()));
        }
        /// <summary>
        /// Only walks the user to the door. Leaving the room is left to the room user.
        /// </summary>
        internal void GoHotelView()
        {
            if (GetClient().GetHabbo().InRoom)
                GetClient().GetHabbo().GetRoomUser().WalkToDoor();
        }
        /// <summary>
        /// A fixed reply of 0 and 50 is sent for every request.
        /// </summary>
        internal void CanCreateRoom()
        {
            GetResponse().Init(512);
            GetResponse().AppendInt32(0);
            GetResponse().AppendInt32(50);
            SendResponse();
        }

        /// <summary>
        /// The in-memory check keeps a room from being added twice, so the database insert runs at
        /// most once per room while this list is loaded.
        /// </summary>
        internal void AddFavorite()
        {
            uint roomId = Request.PopWiredUInt();

            if (GetClient().GetHabbo().Favorites.Contains(roomId))
                return;

            GetClient().GetHabbo().Favorites.Add(roomId);

            GetResponse().Init(459);
            GetResponse().AppendUInt(roomId);
            GetResponse().AppendBoolean(true);
            SendResponse();

            using (IQueryAdapter queryReactor = DuckEnvironment.GetAdapter())
                queryReactor.runFastQuery("INSERT INTO user_favorites (user_id,room_id) VALUES ('" + GetClient().GetHabbo().Id + "','" + roomId + "')");
        }

        /// <summary>
        /// Mirrors AddFavorite. Nothing happens unless the room is listed, and the reply's boolean
        /// is false.
        /// </summary>
        internal void RemoveFavorite()
        {
            uint roomId = Request.PopWiredUInt();

            if (!GetClient().GetHabbo().Favorites.Contains(roomId))
                return;

            GetClient().GetHabbo().Favorites.Remove(roomId);

            GetResponse().Init(459);
            GetResponse().AppendUInt(roomId);
            GetResponse().AppendBoolean(false);
            SendResponse();

            using (IQueryAdapter queryReactor = DuckEnvironment.GetAdapter())
                queryReactor.runFastQuery("DELETE FROM user_favorites WHERE room_id = '" + roomId + "' AND user_id = '" + GetClient().GetHabbo().Id + "' LIMIT 1");
        }


        /// <summary>
        /// RoomManager creates the room under the caller's username. A null result, meaning
        /// creation failed, sends no reply.
        /// </summary>
        internal void CreateRoom()
        {
            string roomName = DuckEnvironment.CleanInjections(Request.PopFixedString());
            string layout = Request.PopFixedString();

            Room room = DuckEnvironment.RoomManager.CreateRoom(roomName, layout, GetClient().GetHabbo().Username);

            if (room == null)
                return;

            GetResponse().Init(59);
            GetResponse().AppendUInt(room.Id);
            GetResponse().AppendStringWithBreak(roomName);
            SendResponse();
        }

        /// <summary>
        /// The same id as the current home room sends nothing. Otherwise it replies, then updates
        /// memory and storage.
        /// </summary>
        internal void UpdateHomeRoom()
        {
            uint newHomeRoom = Request.PopWiredUInt();

            if (GetClient().GetHabbo().HomeRoom == newHomeRoom)
                return;

            GetResponse().Init(455);
            GetResponse().AppendUInt(newHomeRoom);
            SendResponse();

            GetClient().GetHabbo().HomeRoom = newHomeRoom;

            GetClient().GetHabbo().UpdateVariable("home_room", newHomeRoom);
        }

        internal void SerializeIndexs()
        {
            SendResponse(DuckEnvironment.CatalogueManager.SerializeIndex(GetClient().GetHabbo()));
        }

        /// <summary>
        /// Only the page id is read, and the page is serialized without the user.
        /// </summary>
        internal void SerializePage()
        {
            int PageId = Request.PopWiredInt32();

            SendResponse(DuckEnvironment.CatalogueManager.SerializePage(PageId));
        }

        /// <summary>
        /// Reads page, item and extra text in that order. An unknown catalogue item is ignored, and
        /// everything else is left to CatalogueManager.PurchaseItem.
        /// </summary>
        internal void PurchaseItem()
        {
            uint pageId = Request.PopWiredUInt();
            uint itemId = Request.PopWiredUInt();
            string extra = Request.PopFixedString();

            CatalogueItem catItem = DuckEnvironment.CatalogueManager.GetCataItem(itemId);

            if (catItem == null)
                return;

            DuckEnvironment.CatalogueManager.PurchaseItem(GetClient().GetHabbo(), catItem, pageId, extra);
        }

        /// <summary>
        /// For any known catalogue item the reply carries false.
        /// </summary>
        internal void CanSendItem()
        {
            uint itemId = Request.PopWiredUInt();

            CatalogueItem catItem = DuckEnvironment.CatalogueManager.GetCataItem(itemId);

            if (catItem == null)
                return;

            GetResponse().Init(622);
            GetResponse().AppendUInt(itemId);
            GetResponse().AppendBoolean(false);
            SendResponse();

            return;
        }

        /// <summary>
        /// The text after the first six characters is read as the pet type, matching the "a0 pet"
        /// prefix echoed in the reply. For example, "a0 pet4" gives type 4 and 4 races.
        /// </summary>
        internal void GetPetRace()
        {
            string type = Request.PopFixedString();
            int petId = Convert.ToInt32(type.Substring(6));

            if (petId < 0)
                return;

            // Types outside 0 to 12 keep 0, so they get a header with an empty race list.
            int raceCount = 0;
            GetResponse().Init(827);
            if (petId == 0)//Horse
                raceCount = 25;
            else if (petId == 1)//Cat
                raceCount = 25;
            else if (petId == 2)//Terrier
                raceCount = 12;
            else if (petId == 3)//Bear
                raceCount = 7;
            else if (petId == 4)//Pig
                raceCount = 4;
            else if (petId == 5)//Lion
                raceCount = 7;
            else if (petId == 6)//Rhino
                raceCount = 13;
            else if (petId == 7)//Spider
                raceCount = 8;
            else if (petId == 8)//Turtle
                raceCount = 13;
            else if (petId == 9)//ChicK
                raceCount = 9;
            else if (petId == 10)//Frog
                raceCount = 0;
            else if (petId == 11)//Drag
                raceCount = 13;
            else if (petId == 12)//Monkey
                raceCount = 6;

            GetResponse().AppendStringWithBreak("a0 pet" + petId);
            GetResponse().AppendInt32(raceCount);
            // Each race entry carries the type, the race index counting from 0, and two fixed
            // booleans.
            for (int i = 0; i < raceCount; i++)
            {
                GetResponse().AppendInt32(petId);
                GetResponse().AppendInt32(i);
                GetResponse().AppendBoolean(true);
                GetResponse().AppendBoolean(false);
            }
            SendResponse();
        }

        /// <summary>
        /// Friends and pending requests go out as two messages, in that order.
        /// </summary>
        internal void InitMessenger()
        {
            SendResponse(GetClient().GetHabbo().GetMessenger().SerializeBuddies());
            SendResponse(GetClient().GetHabbo().GetMessenger().SerializeRequests());
        }

        internal void SearchMessenger()
        {
            string keywords = Request.PopFixedString();

            SendResponse(GetClient().GetHabbo().GetMessenger().Search(keywords));
        }

        /// <summary>
        /// Reads the friend id, then the text, and passes the text through CleanInjections before
        /// ChatTo.
        /// </summary>
        internal void Chat()
        {
            uint buddyId = Request.PopWiredUInt();
            string message = DuckEnvironment.CleanInjections(Request.PopFixedString());

            GetClient().GetHabbo().GetMessenger().ChatTo(buddyId, message);
        }

        /// <summary>
        /// A count comes first, then that many friend id and text pairs. A count of 0 or less sends
        /// nothing.
        /// </summary>
        internal void InviteForFollow()
        {
            int Total = Request.PopWiredInt32();
            for (int i = 0; i < Total; i++)
            {
                uint buddyId = Request.PopWiredUInt();
                string msg = DuckEnvironment.CleanInjections(Request.PopFixedString());

                GetClient().GetHabbo().GetMessenger().SendFollow(buddyId, msg);
            }
        }

        /// <summary>
        /// Sends one reply per friend id removed, in request order.
        /// </summary>
        internal void DeleteFriend()
        {
            int Total = Request.PopWiredInt32();
            for (int i = 0; i < Total; i++)
                SendResponse(GetClient().GetHabbo().GetMessenger().DeletBuddy(Request.PopWiredUInt()));
        }

        /// <summary>
        /// The request goes out before the quest check, and quest 12 moves on whatever RequestUser
        /// does with the name.
        /// </summary>
        internal void ReqFriendFromConsole()
        {
            string username = Request.PopFixedString();

            GetClient().GetHabbo().GetMessenger().RequestUser(username);

            if (GetClient().GetHabbo().ProgressQuest == 12U)
                DuckEnvironment.QuestManager.UpdateQuest(GetClient().GetHabbo());
        }

        /// <summary>
        /// Accept and deny both read a count followed by that many user ids and handle each id in
        /// turn.
        /// </summary>
        internal void AcceptUsers()
        {
            int Total = Request.PopWiredInt32();
            for (int i = 0; i < Total; i++)
                GetClient().GetHabbo().GetMessenger().AcceptUser(Request.PopWiredUInt());
        }

        internal void DenyUsers()
        {
            int Total = Request.PopWiredInt32();
            for (int i = 0; i < Total; i++)
                GetClient().GetHabbo().GetMessenger().DenyUser(Request.PopWiredUInt());
        }

        /// <summary>
        /// Following a friend is only allowed while the caller is in a room.
        /// </summary>
        internal void FollowBuddy()
        {
            if (!GetClient().GetHabbo().InRoom)
                return;

            uint userId = Request.PopWiredUInt();

            GetClient().GetHabbo().GetMessenger().FollowBuddy(userId);
        }
        #endregion
    }
}

/*
 * Holds one online user's profile values, copied from their users row, together with session
 * state: the socket connection and the current room id. The caller must set iConn before
 * LoadStructure, because LoadStructure ends in UpdateLastlogin, which reads the socket's remote
 * address. LoadStructure fills favorites, tags, achievements and quests from their tables, builds
 * the messenger, badge, inventory and effect objects, then updates the login streak and the daily
 * respect allowance. Changes go back to the database one users column at a time through
 * UpdateVariable. Room state is never cached: InRoom, GetCurrentRoom and GetRoomUser all resolve
 * CurrentRoomId through the room manager on each call.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using DuckEmulator.Security;
using System.Collections.Generic;
using DuckEmulator.Utilities;
using DuckEmulator.HabboHotel.Inside.NET;
using DuckEmulator.HabboHotel.Outside.Rooms;
using DuckEmulator.HabboHotel.Outside.Messages;
using DuckEmulator.HabboHotel.Outside.Messages.Types;
using DuckEmulator.HabboHotel.Outside.Habbos.HabStructure;
using DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Interfaces;

namespace DuckEmulator.HabboHotel.Outside.Habbos
{
    class HabboData
    {
        internal readonly uint Id;
        internal readonly string Username;
        internal string Email, Motto, Look;

        /// <summary>
        /// FollowingLogins counts consecutive login days and is kept by UpdateLastlogin.
        /// </summary>
        internal int Rank = 1, FollowingLogins = 0;
        internal string Gender = "M";

        internal int Credits = 0, Pixels = 0, Score = 0, Respect = 0, DailyRespect = 3, DailyRespectPet = 3, RespectGiven = 0, TimeOnline = 0, TimeInRoom = 0;
        internal uint ProgressQuest = 0;
        internal int ProgressForQuest = 0;
        internal uint LastQuestCat = 0;
        internal DateTime LoginTimestamp = DateTime.Now;
        /// <summary>
        /// Kept as text and read back with DateTime.TryParse in UpdateDailyRespect, so an empty or
        /// unparseable value forces a respect reset.
        /// </summary>
        internal string LastRespectUpdate = "";
        internal uint HomeRoom = 0;
        /// <summary>
        /// LoginDay is the day of year (1 to 366) of the last counted login, with 0 meaning none
        /// recorded yet.
        /// </summary>
        internal int RoomVisits = 0, LoginDay = 0, FurniCount = 0, FurniCountUnsigned = 0, IceTagTime = 0, IceTagPerks = 0;

        /// <summary>
        /// CurrentRoomId is set back to 0 by OnLeaveRoom.
        /// </summary>
        internal uint CurrentRoomId = 0;
        internal uint LoadingRoom = 0;

        /// <summary>
        /// Set only through iConn; UpdateCredits, UpdatePixels and UpdateLastlogin use it without a
        /// null check, so it must be assigned before any of them runs.
        /// </summary>
        private SocketConnection Connection;
        private Messenger UserMessenger;
        private BadgeTable BadgeTable;
        private Inventory Inventory;
        private UserEffects EffectTable;

        /// <summary>
        /// Turns false as soon as the room manager no longer returns a room for CurrentRoomId, for
        /// example after OnLeaveRoom clears it.
        /// </summary>
        internal bool InRoom
        {
            get { return GetCurrentRoom() != null; }
        }

        /// <summary>
        /// RatedRooms and LastVisited start empty in the constructor; LastVisited gains one entry
        /// per OnLeaveRoom, repeats included. Quests, Favorites, Tags and Achievements stay null
        /// until LoadStructure.
        /// </summary>
        internal List<uint> RatedRooms, LastVisited, Quests;
        internal List<uint> Favorites;
        internal List<string> Tags;
        /// <summary>
        /// Maps achievement id to level.
        /// </summary>
        internal Dictionary<uint, int> Achievements;

        /// <summary>
        /// Only stores the row values and creates two empty lists; LoadStructure has to be called
        /// afterwards to load everything else.
        /// </summary>
        internal HabboData(uint Id, string Username, string Email, int Rank, string Motto, string Look, string Gender, int Credits, int Pixels, int Score, int Respect, int DailyRespect, int DailyRespectPet, uint HomeRoom, int TimeOnline, int RoomVisits, string LastRespectUpdate, int RespectGiven, int FollowingLogins, int LoginDay, int TimeInRoom, int FurniCount, int FurniCountUnsigned, int IceTagTime, int IceTagPerks, uint ProgressQuest, int ProgressForQuest)
        {
            this.Id = Id;
            this.Username = Username;
            this.Email = Email;
            this.Rank = Rank;
            this.Motto = Motto;
            this.Look = Look;
            this.Gender = Gender;
            this.Credits = Credits;
            this.Pixels = Pixels;
            this.Score = Score;
            this.Respect = Respect;
            this.DailyRespect = DailyRespect;
            this.DailyRespectPet = DailyRespectPet;
            this.HomeRoom = HomeRoom;
            this.TimeOnline = TimeOnline;
            this.RoomVisits = RoomVisits;
            this.LastRespectUpdate = LastRespectUpdate;
            this.RespectGiven = RespectGiven;
            this.FollowingLogins = FollowingLogins;
            this.LoginDay = LoginDay;
            this.TimeInRoom = TimeInRoom;
            this.FurniCount = FurniCount;
            this.FurniCountUnsigned = FurniCountUnsigned;
            this.IceTagTime = IceTagTime;
            this.IceTagPerks = IceTagPerks;
            this.ProgressQuest = ProgressQuest;
            this.ProgressForQuest = ProgressForQuest;

            this.RatedRooms = new List<uint>();
            this.LastVisited = new List<uint>();

            DuckEnvironment.WriteLine("User " + Username + " came online.", ConsoleColor.Green);
        }

        /// <summary>
        /// The four Load calls run first and each replaces its collection, so calling this again
        /// reloads them from the database.
        /// </summary>
        internal void LoadStructure()
        {
            LoadAchievements();
            LoadFavs();
            LoadTags();
            LoadQuests();
            this.UserMessenger = new Messenger(this);
            this.BadgeTable = new BadgeTable(this);
            this.Inventory = new Inventory(this);
            this.EffectTable = new UserEffects(this);
            UpdateLastlogin();
            UpdateDailyRespect();
        }

        internal void UpdateLastlogin()
        {
            // On a first recorded login the streak starts and today is stamped, so Days below
            // comes out 0 and neither branch runs: FollowingLogins 0 becomes 1 and LoginDay
            // becomes today.
            if (LoginDay == 0)
            {
                FollowingLogins++;
                LoginDay = DateTime.Now.DayOfYear;
                DuckEnvironment.AchievementManager.UpdateAchievement(this, 3);
            }
            // Only the day of year is kept, so a login day later in the year than today was last
            // year: 31 December to 1 January gives 1.
            int Days = DateTime.Now.DayOfYear - LoginDay;
            // Adds the length of the previous year, 365 or 366, read as the day of year of its 31
            // December.
            if (Days < 0)
                Days += new DateTime(DateTime.Now.Year - 1, 12, 31).DayOfYear;
            // One day apart extends the streak (LoginDay 100, today 101: FollowingLogins goes up
            // by one), more than one restarts it at 1, and 0 (same day) leaves it unchanged;
            // achievement 3 is updated only when the streak changes.
            if (Days == 1)
            {
                FollowingLogins++;
                DuckEnvironment.AchievementManager.UpdateAchievement(this, 3);
                LoginDay = DateTime.Now.DayOfYear;
            }
            else if (Days > 1)
            {
                FollowingLogins = 1;
                DuckEnvironment.AchievementManager.UpdateAchievement(this, 3);
                LoginDay = DateTime.Now.DayOfYear;
            }
            UpdateVariable("ip_reg", this.Connection.GetSocket().RemoteEndPoint.ToString().Split(Convert.ToChar(":"))[0]);
            UpdateVariable("last_login", DateTime.Now);
            UpdateVariable("sso_ticket", "");
            UpdateVariable("login_day", this.LoginDay);
            UpdateVariable("following_logins", this.FollowingLogins);
        }

        /// <summary>
        /// Room ids are loaded newest first, because the query orders by id descending.
        /// </summary>
        internal void LoadFavs()
        {
            this.Favorites = new List<uint>();
            DataTable dTable = null;
            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("SELECT room_id FROM user_favorites WHERE user_id = '" + Id + "' ORDER BY id DESC");
                dTable = dbClient.getTable();
            }

            // If the adapter returns no table, the list stays empty rather than null.
            if (dTable == null) return;

            foreach (DataRow Row in dTable.Rows)
            {
                // The unboxing cast needs the column to come back as UInt32; any other type throws
                // InvalidCastException.
                this.Favorites.Add((uint)Row["room_id"]);
            }
        }

        internal void LoadTags()
        {
            this.Tags = new List<string>();
            DataTable dTable = null;
            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("SELECT tag FROM user_tags WHERE user_id = '" + Id + "'");
                dTable = dbClient.getTable();
            }

            if (dTable == null) return;

            foreach (DataRow Row in dTable.Rows)
            {
                this.Tags.Add((string)Row["tag"]);
            }
        }

        internal void LoadAchievements()
        {
            this.Achievements = new Dictionary<uint, int>();
            DataTable dTable = null;
            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("SELECT achievement_id,level FROM user_achievements WHERE user_id = '" + Id + "' ORDER BY id DESC");
                dTable = dbClient.getTable();
            }

            if (dTable == null) return;

            foreach (DataRow Row in dTable.Rows)
            {
                // A repeated achievement_id among the rows makes Dictionary.Add throw
                // ArgumentException.
                this.Achievements.Add((uint)Row["achievement_id"], (int)Row["level"]);
            }
        }

        internal void LoadQuests()
        {
            this.Quests = new List<uint>();
            DataTable dTable = null;
            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("SELECT quest_id FROM user_quests WHERE user_id = '" + Id + "' ORDER BY id DESC");
                dTable = dbClient.getTable();
            }

            if (dTable == null) return;

            foreach (DataRow Row in dTable.Rows)
            {
                this.Quests.Add((uint)Row["quest_id"]);
            }
        }

        /// <summary>
        /// Needs CurrentRoomId set first, because GetCurrentRoom is used without a null check.
        /// </summary>
        internal void OnEnterRoom()
        {
            GetMessenger().UpdateStatus();
            // Only visits to rooms where the user lacks rights raise the visit count, and quest
            // progress is pushed only while ProgressQuest is 10.
            if (!GetCurrentRoom().RoomEngine.HasRights(this, true))
            {
                RoomVisits++;
                DuckEnvironment.AchievementManager.UpdateAchievement(this, 104);
                UpdateVariable("room_visits", RoomVisits);
                if (ProgressQuest == 10) DuckEnvironment.QuestManager.UpdateQuest(this);
            }
        }

        /// <summary>
        /// The trade, roller and room-user lookups all depend on CurrentRoomId, so the room is
        /// recorded in LastVisited and the id cleared only after them.
        /// </summary>
        internal void OnLeaveRoom()
        {
            if (DuckEnvironment.TradeManager.GetTradeByHabbo(this.Id) != null)
            {
                DuckEnvironment.TradeManager.GetTradeByHabbo(Id).StopTrade(Id);
            }

            if (this.GetCurrentRoom().HasRoller(this.GetRoomUser().VirtualId))
            {
                this.GetCurrentRoom().RemoveRoller(this.GetRoomUser().VirtualId);
            }

            this.LastVisited.Add(CurrentRoomId);
            this.CurrentRoomId = 0;
            GetMessenger().UpdateStatus();
        }

        /// <summary>
        /// The messenger null check covers a session whose LoadStructure never ran.
        /// </summary>
        internal void OnDisconnect()
        {
            if (this.InRoom && this.GetRoomUser() != null)
            {
                this.GetCurrentRoom().RemoveUserFromRoom(this.GetRoomUser().VirtualId, true);
            }

            if (UserMessenger != null)
            {
                this.UserMessenger.OnLogin(false);
            }

            DuckEnvironment.WriteLine("User " + Username + " gone offline.", ConsoleColor.Green);
        }

        /// <summary>
        /// Only adds: a negative amount becomes 0 and a negative balance is reset to 0 first.
        /// Credits -5 with Amout 10 gives 10, and Amout -20 leaves the balance unchanged. The
        /// client gets the new total as text.
        /// </summary>
        internal void UpdateCredits(int Amout, bool InDb)
        {
            if (Amout < 0) Amout = 0;
            if (Credits < 0) Credits = 0;
            Credits += Amout;

            ServerMessage Message = new ServerMessage(6);
            Message.AppendStringWithBreak(Credits.ToString());
            this.Connection.SendResponse(Message);
            if (InDb) UpdateVariable("credits", Credits);
        }

        /// <summary>
        /// Same clamping as UpdateCredits; message 438 carries the new total followed by the amount
        /// added after clamping.
        /// </summary>
        internal void UpdatePixels(int Amout, bool InDb)
        {
            if (Amout < 0) Amout = 0;
            if (Pixels < 0) Pixels = 0;
            Pixels += Amout;

            ServerMessage Message = new ServerMessage(438);
            Message.AppendInt32(Pixels);
            Message.AppendInt32(Amout);
            this.Connection.SendResponse(Message);
            if (InDb) UpdateVariable("pixels", Pixels);
        }

        /// <summary>
        /// Resets both allowances to 3 when the stored timestamp is missing or unparseable, or at
        /// least 24 hours old. Elapsed time counts, not the calendar day: last reset yesterday
        /// 10:00 and now 09:00 gives 0.96 days, so no reset.
        /// </summary>
        internal void UpdateDailyRespect()
        {
            DateTime LastUpdate;
            if (!DateTime.TryParse(LastRespectUpdate, out LastUpdate))
            {
                DailyRespect = 3;
                DailyRespectPet = 3;
                LastRespectUpdate = DateTime.Now.ToString();
                UpdateVariable("respect_update", LastRespectUpdate);
            }
            else
            {
                if ((DateTime.Now - LastUpdate).TotalDays >= 1)
                {
                    DailyRespect = 3;
                    DailyRespectPet = 3;
                    LastRespectUpdate = DateTime.Now.ToString();
                    UpdateVariable("respect_update", LastRespectUpdate);
                }
            }
            // Both allowances are written on every call, whether or not they were reset.
            UpdateVariable("daily_respect", DailyRespect);
            UpdateVariable("daily_respect_pet", DailyRespectPet);
        }

        /// <summary>
        /// Var is lowercased and put into the SQL text as the column name, so it must name a users
        /// column; only Value is passed as a query parameter.
        /// </summary>
        internal void UpdateVariable(string Var, object Value)
        {
            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("UPDATE users SET " + Var.ToLower() + " = @value WHERE id = '" + this.Id + "' LIMIT 1");
                dbClient.addParameter("value", Value);
                dbClient.runQuery();
            }
        }

        internal void UpdateVariable(string Var, object Value, bool Param)
        {
            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("UPDATE users SET " + Var.ToLower() + " = @param WHERE id = '" + this.Id + "' LIMIT 1");
                dbClient.addParameter("param", Value);
                dbClient.runQuery();
            }
        }

        /// <summary>
        /// Each call adds one to TimeOnline; achievement 6 is updated only when Serialize is true,
        /// and the column is written only when InDb is true.
        /// </summary>
        internal void UpdateTimeOnline(bool InDb, bool Serialize)
        {
            TimeOnline++;
            if (Serialize)
            {
                DuckEnvironment.AchievementManager.UpdateAchievement(this, 6);
            }
            if (InDb)
            {
                UpdateVariable("timeonline", TimeOnline);
            }
        }

        /// <summary>
        /// Broadcasts look, lowercased gender, motto and score under the room user's virtual id;
        /// does nothing when the user is not in a room.
        /// </summary>
        internal void RefreshUserDetails()
        {
            if (InRoom)
            {
                ServerMessage Msg = new ServerMessage(266);
                Msg.AppendUInt(GetRoomUser().VirtualId);
                Msg.AppendStringWithBreak(Look);
                Msg.AppendStringWithBreak(Gender.ToLower());
                Msg.AppendStringWithBreak(Motto);
                Msg.AppendInt32(Score);
                this.GetCurrentRoom().BroadcastResponse(Msg);
            }
        }

        /// <summary>
        /// Adds one with persistence and the achievement update, then sets a negative count back to
        /// 0 in memory.
        /// </summary>
        internal void CheckTimeAchievements()
        {
            UpdateTimeOnline(true, true);
            if (TimeOnline < 0) TimeOnline = 0;
        }

        /// <summary>
        /// Unlike UpdateCredits and UpdatePixels, this drops the message when no connection is set.
        /// </summary>
        internal void SendResponse(ServerMessage Message)
        {
            if (GetConnection() == null) return;
            GetConnection().SendResponse(Message);
        }

        internal Room GetCurrentRoom()
        {
            return DuckEnvironment.RoomManager.GetRoom(CurrentRoomId);
        }

        /// <summary>
        /// Returns null outside a room; inside one, the room engine's lookup by habbo id can still
        /// return null, which OnDisconnect checks for.
        /// </summary>
        internal RoomUser GetRoomUser()
        {
            return (!InRoom ? null : GetCurrentRoom().RoomEngine.GetUserByHabboId(this.Id));
        }

        internal SocketConnection GetConnection()
        {
            return Connection;
        }

        #region props
        /// <summary>
        /// The only way to assign the connection; reading it gives the same value as GetConnection.
        /// </summary>
        internal SocketConnection iConn
        {
            get
            {
                return GetConnection();
            }
            set
            {
                Connection = value;
            }
        }
        #endregion

        internal Messenger GetMessenger()
        {
            return this.UserMessenger;
        }

        internal BadgeTable GetBadgeTable()
        {
            return this.BadgeTable;
        }

        internal Inventory GetInventory()
        {
            return Inventory;
        }

        internal UserEffects GetEffectsTable()
        {
            return this.EffectTable;
        }
    }
}

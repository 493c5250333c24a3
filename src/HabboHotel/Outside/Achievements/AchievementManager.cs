/*
 * Loads achievement definitions and per-level thresholds from the database into memory, then uses
 * them to report a user's progress and to award levels. The constructor fills both tables, and
 * every later definition or threshold lookup reads only these in-memory copies, so database edits
 * take effect only after LoadAchievements or LoadAchievementData runs again. Serialize and
 * UpdateAchievement both derive the next level from the user's Achievements map and pair a counter
 * from GetHave with a threshold from GetNeed. UpdateAchievement calls UnlockAchievement once the
 * counter reaches the threshold, which updates badge, score, pixels and the stored row before
 * sending the unlock message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Interfaces;
using DuckEmulator.HabboHotel.Outside.Habbos;
using DuckEmulator.HabboHotel.Outside.Messages.Types;

namespace DuckEmulator.HabboHotel.Outside.Achievements
{
    class AchievementManager
    {
        /// <summary>
        /// Definitions keyed by achievement id; GetAchievement and Serialize read from it.
        /// </summary>
        internal Dictionary<uint, Achievement> Achievements;

        /// <summary>
        /// Flat list of achievement id, level and need rows that GetNeed scans linearly.
        /// </summary>
        internal List<AchievementData> AchievementData;

        /// <summary>
        /// Achievements load before their thresholds; the two loads are separate queries, so either
        /// table can end up empty if its query returns no table.
        /// </summary>
        internal AchievementManager()
        {
            LoadAchievements();
            LoadAchievementData();
        }

        internal void LoadAchievements()
        {
            // A new dictionary replaces the old one, so a reload starts empty; if the query
            // returns no table the manager keeps no achievements and nothing is logged.
            this.Achievements = new Dictionary<uint, Achievement>();

            System.Data.DataTable GetData = null;
            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("SELECT * FROM achievements ORDER BY order_num ASC");
                GetData = dbClient.getTable();
            }
            if (GetData == null)
                return;

            foreach (System.Data.DataRow Row in GetData.Rows)
            {
                // The casts unbox directly, so id must come back as an unsigned int, type, levels
                // and pixelreward as int and doubler as double, or an InvalidCastException is
                // thrown; a repeated id makes Add throw. Multiplay is true only when its text is
                // exactly "1".
                this.Achievements.Add((uint)Row["id"], new Achievement((uint)Row["id"], GetType((int)Row["type"]), (int)Row["levels"], Row["badgecode"].ToString(),
                    (Row["multiplay"].ToString() == "1"), (int)Row["pixelreward"], (double)Row["doubler"]));
            }

            DuckEnvironment.WriteLine("Loaded " + this.Achievements.Count + " achievements.", ConsoleColor.Yellow);
        }

        internal void LoadAchievementData()
        {
            // Same reload pattern as LoadAchievements; rows are not checked against the loaded
            // achievement ids.
            this.AchievementData = new List<AchievementData>();

            System.Data.DataTable GetData = null;
            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("SELECT * FROM achievements_data");
                GetData = dbClient.getTable();
            }
            if (GetData == null)
                return;

            foreach (System.Data.DataRow Row in GetData.Rows)
            {
                this.AchievementData.Add(new AchievementData((uint)Row["achievement_id"], (int)Row["level"], (int)Row["need"]));
            }

            DuckEnvironment.WriteLine("Loaded " + this.AchievementData.Count + " achievementdata.", ConsoleColor.Yellow);
        }

        internal ServerMessage Serialize(HabboData Habbo)
        {
            if (Habbo == null)
                return null;

            Dictionary<uint, int> Achievements = Habbo.Achievements;

            // Message 436 lists every loaded achievement for this user, preceded by their count.
            ServerMessage Message = new ServerMessage(436);
            Message.AppendInt32(this.Achievements.Count);

            foreach (Achievement Achievement in this.Achievements.Values.ToList())
            {
                // A missing entry means level 0. The target is the next level capped at the
                // maximum: with Levels 5, current 2 gives target 3, while current 5 stays at 5 and
                // the completed flag written below becomes true.
                int CurrentLevel = Achievements.ContainsKey(Achievement.Id) ? Achievements[Achievement.Id] : 0;

                int TargetLevel = CurrentLevel + 1;
                if (TargetLevel > Achievement.Levels)
                {
                    TargetLevel = Achievement.Levels;
                }

                int Have = GetHave(Achievement.Id, Habbo);
                int Need = GetNeed(Achievement.Id, TargetLevel);

                Message.AppendUInt(Achievement.Id);
                Message.AppendInt32(TargetLevel);
                Message.AppendStringWithBreak(Achievement.MultiPlay ? Achievement.BadgeCode + TargetLevel : Achievement.BadgeCode);
                Message.AppendInt32(Need);
                // Reward shown for the target level, truncated to int: PixelReward 10, target 3
                // and Doubler 1.5 give 45.
                Message.AppendInt32((int)((Achievement.PixelReward) * TargetLevel * Achievement.Doubler));
                Message.AppendBoolean(false);
                Message.AppendInt32(Have);
                Message.AppendBoolean(CurrentLevel >= Achievement.Levels);
                Message.AppendStringWithBreak(Achievement.AchievementType.ToString().ToLower());
                Message.AppendInt32(Achievement.Levels);
            }

            Message.AppendStringWithBreak("");

            return Message;
        }

        /// <summary>
        /// Sends progress message 913 for one achievement and unlocks the target level when the
        /// counter reaches the need. Nothing happens for a null user, an unknown id or an
        /// achievement already at its maximum level.
        /// </summary>
        internal void UpdateAchievement(HabboData Habbo, uint AchievementId)
        {
            if (Habbo == null)
                return;

            Dictionary<uint, int> Achievements = Habbo.Achievements;

            Achievement Achievement = GetAchievement(AchievementId);
            if (Achievement == null)
                return;

            ServerMessage Message = new ServerMessage(913);
            int CurrentLevel = Achievements.ContainsKey(Achievement.Id) ? Achievements[Achievement.Id] : 0;
            int TargetLevel = CurrentLevel + 1;

            if (TargetLevel > Achievement.Levels)
            {
                TargetLevel = Achievement.Levels;
            }

            // An achievement at its final level gets no progress message at all.
            if (CurrentLevel == Achievement.Levels)
            {
                return;
            }

            int Have = GetHave(AchievementId, Habbo);
            int Need = GetNeed(AchievementId, TargetLevel);

            // Fields describe the state before any unlock, in the same order as one entry of
            // Serialize.
            Message.AppendUInt(Achievement.Id);
            Message.AppendInt32(TargetLevel);
            Message.AppendStringWithBreak(Achievement.MultiPlay ? Achievement.BadgeCode + TargetLevel : Achievement.BadgeCode);
            Message.AppendInt32(Need);
            Message.AppendInt32((int)((Achievement.PixelReward) * TargetLevel * Achievement.Doubler));
            Message.AppendBoolean(false);
            Message.AppendInt32(Have);
            Message.AppendBoolean(CurrentLevel >= Achievement.Levels);
            Message.AppendStringWithBreak(Achievement.AchievementType.ToString().ToLower());
            Message.AppendInt32(Achievement.Levels);

            // Example: need 10 and have 12 unlocks the target level. When an unlock goes through,
            // its 437 message is sent before this 913 message.
            if (Have >= Need)
                UnlockAchievement(Habbo, AchievementId, TargetLevel);

            Habbo.SendResponse(Message);
        }

        /// <summary>
        /// Awards one level: adds or raises the user's entry, gives or swaps the badge, raises
        /// Score and writes the user_achievements row, then pays pixels and sends the unlock
        /// message. It returns with no reward when the stored level is already at least Level, or
        /// at or above the maximum.
        /// </summary>
        internal void UnlockAchievement(HabboData Habbo, uint AchievementId, int Level)
        {
            if (Habbo == null)
                return;

            Achievement Achievement = GetAchievement(AchievementId);
            if (Achievement == null)
                return;

            if (!Habbo.Achievements.ContainsKey(AchievementId))
            {
                // A first unlock adds the entry with value 1 and gives the badge for Level; Score
                // rises by 100 * Level / 2, e.g. 50 for level 1 and 150 for level 3.
                Habbo.Achievements.Add(AchievementId, 1);
                Habbo.GetBadgeTable().GiveBadge(GenerateBadgeCode(Achievement, Level), true);
                Habbo.Score += 100 * Level / 2;

                using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
                {
                    dbClient.setQuery("SELECT id FROM user_achievements " +
                        " WHERE user_id = '" + Habbo.Id + "' AND achievement_id = '" + AchievementId + "' LIMIT 1");
                    if (dbClient.getString() == "")
                        dbClient.runFastQuery("INSERT INTO user_achievements (user_id,achievement_id,level) VALUES ('" + Habbo.Id + "','" + AchievementId + "','" + Level + "')");
                }
            }

            else if (Habbo.Achievements[AchievementId] < Level)
            {
                // The edit swaps the badge code for Level - 1 with the one for Level, e.g. the
                // code ending in 2 for the one ending in 3 when Level is 3.
                if (Habbo.Achievements[AchievementId] < Achievement.Levels)
                {
                    Habbo.Achievements[AchievementId] = Level;
                    Habbo.GetBadgeTable().EditBadge(GenerateBadgeCode(Achievement, Level - 1), GenerateBadgeCode(Achievement, Level));
                    Habbo.Score += 100 * Level / 2;

                    using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
                        dbClient.runFastQuery("UPDATE user_achievements SET level = '" + Level + "' WHERE user_id = '" + Habbo.Id + "' AND achievement_id = '" + AchievementId + "' LIMIT 1");
                }

                else
                {
                    return;
                }
            }

            else
            {
                // Stored level already at or above Level, so nothing is awarded twice.
                return;
            }

            // Previous level for the 437 message, floored at 1: Level 4 gives 3, Level 1 gives 1.
            int BackTo = Level - 1;
            if (BackTo == 0)
            {
                BackTo = 1;
            }

            // The reward that the progress message (913) showed for this level.
            int PixelReward = (int)(Achievement.PixelReward * Level * Achievement.Doubler);

            // Score was only changed in memory above; it is passed to UpdateVariable under "score"
            // before the pixels are paid.
            Habbo.UpdateVariable("score", Habbo.Score);
            Habbo.UpdatePixels(PixelReward, true);
            Habbo.GetConnection().GetClient().GetMessageHandler().GetAchievementScore();

            // Unlock message 437; the badge here is always BadgeCode plus Level, with BadgeCode
            // plus BackTo sent as the previous badge.
            ServerMessage Message = new ServerMessage(437);
            Message.AppendUInt(Achievement.Id);
            Message.AppendInt32(Level);
            Message.AppendInt32(2052);
            Message.AppendStringWithBreak(Achievement.BadgeCode + Level); // BadgeCode
            Message.AppendInt32(10);
            Message.AppendInt32(PixelReward); // teh pixel reward
            Message.AppendBoolean(false);
            Message.AppendInt32(10);
            Message.AppendInt32(368);
            Message.AppendStringWithBreak(Achievement.BadgeCode + BackTo);
            Message.AppendStringWithBreak(Achievement.AchievementType.ToString().ToLower()); // Category
            Habbo.SendResponse(Message);

            Habbo.GetMessenger().BroadcastAchievement(Achievement.BadgeCode + Level.ToString(), true);

            Habbo.RefreshUserDetails();
        }

        /// <summary>
        /// Returns the need of the first row matching both id and level. With no matching row it
        /// returns 1, so any counter of at least 1 unlocks that level.
        /// </summary>
        internal int GetNeed(uint AchievementId, int Level)
        {
            foreach (AchievementData Data in AchievementData)
            {
                if (Data.AchievementId == AchievementId)
                {
                    if (Data.Level == Level)
                    {
                        return Data.Amout;
                    }
                }
            }

            return 1;
        }

        /// <summary>
        /// Maps each achievement id to a counter on the user. Ids that break out of the switch, and
        /// unlisted ids, return 0, so UpdateAchievement unlocks them only when their need is 0 or
        /// less.
        /// </summary>
        internal int GetHave(uint AchievementId, HabboData Habbo)
        {
            switch (AchievementId)
            {
                case 2: return Habbo.Tags.Count;
                case 3: return Habbo.FollowingLogins;
                case 6: return Habbo.TimeOnline;
                case 104: return Habbo.RoomVisits;
                case 105: return Habbo.IceTagTime;
                case 106: break;
                case 107: break;
                case 108: return Habbo.RespectGiven;
                case 109: return Habbo.Respect;
                case 122: return Habbo.IceTagPerks;
                case 123: break;
                case 124: break;
                case 125: return Habbo.FurniCount;
                case 126: return Habbo.FurniCountUnsigned;
                case 127: return Habbo.TimeInRoom;
                case 4: break;
                case 5: break;
            }

            return 0;
        }

        /// <summary>
        /// Level is appended as text: BadgeCode "ABC" with level 2 gives "ABC2".
        /// </summary>
        internal string GenerateBadgeCode(Achievement Achievement, int Level)
        {
            return Achievement.BadgeCode + Level;
        }

        /// <summary>
        /// Any exception from the lookup, such as a missing key, becomes null, which the callers
        /// here check before use.
        /// </summary>
        internal Achievement GetAchievement(uint Id)
        {
            try
            {
                return this.Achievements[Id];
            }

            catch
            {
                return null;
            }
        }

        /// <summary>
        /// An int overload beside object.GetType; numbers 0 to 8 map to categories and anything
        /// else falls back to Social, the same as 0.
        /// </summary>
        internal AchievementType GetType(int TypeNumber)
        {
            switch (TypeNumber)
            {
                case 0:
                    {
                        return AchievementType.Social;
                    }

                case 1:
                    {
                        return AchievementType.Identity;
                    }

                case 2:
                    {
                        return AchievementType.Games;
                    }

                case 3:
                    {
                        return AchievementType.Room_Builder;
                    }

                case 4:
                    {
                        return AchievementType.Explore;
                    }

                case 5:
                    {
                        return AchievementType.Pets;
                    }

                case 6:
                    {
                        return AchievementType.Music;
                    }

                case 7:
                    {
                        return AchievementType.BattleBall;
                    }

                case 8:
                    {
                        return AchievementType.Freeze;
                    }
            }

            return AchievementType.Social;
        }
    }
}

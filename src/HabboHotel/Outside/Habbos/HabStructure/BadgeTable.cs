/*
 * Holds a user's badges in memory and mirrors every change to the user_badges table. The
 * constructor loads the list from the database. Lookups go through GetBadge, which compares codes
 * case-insensitively. GiveBadge, EditBadge and UpdateBadge first change the list, then, where
 * applicable, send inventory messages through the owning HabboData, and last write the database. A
 * badge with SlotId above zero counts as equipped.
 */
using DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Interfaces;
using DuckEmulator.HabboHotel.Outside.Messages.Types;
using MySql.Data.MySqlClient;
using System.Collections.Generic;
using System.Data;
using System.Linq;
namespace DuckEmulator.HabboHotel.Outside.Habbos.HabStructure
{
    class BadgeTable
    {
        internal List<Badge> Badges;
        internal Habbos.HabboData Habbo;

        internal BadgeTable(Habbos.HabboData Habbo)
        {
            this.Habbo = Habbo;
            LoadBadges();
        }

        internal List<Badge> GetEquiped()
        {
            // A badge counts as equipped when its slot is greater than zero. The order follows the
            // list, which LoadBadges fills by ascending slot.
            List<Badge> Equipped = new List<Badge>();
            foreach (Badge bd in this.Badges)
            {
                if (bd.SlotId > 0)
                {
                    Equipped.Add(bd);
                }
            }
            return Equipped.ToList();
        }

        internal void UpdateBadge(string BadgeCode, int SlotId)
        {
            Badge Badge = GetBadge(BadgeCode);
            if (Badge == null)
                return;

            // Slots outside 0 to 5 become 0, which unequips the badge; for example, 7 becomes 0
            // while 3 stays 3.
            if (SlotId < 0 || SlotId > 5)
                SlotId = 0;

            Badge.SlotId = SlotId;
            // Only the slot is written here, and no message is sent to the client.
            using (IQueryAdapter Adapter = DuckEnvironment.GetAdapter())
                Adapter.runFastQuery("UPDATE user_badges SET slot = '" + Badge.SlotId + "' WHERE user_id = '" + Habbo.Id + "' AND badgecode = '" + EscapeValue(Badge.BadgeCode) + "' LIMIT 1");
        }

        internal void EditBadge(string BadgeCode, string NewBadgeCode)
        {
            if (GetBadge(BadgeCode) == null)
                return;

            // The in-memory rename happens before the messages are built, so both show the new
            // code; the database update still matches on the old code.
            GetBadge(BadgeCode).BadgeCode = NewBadgeCode;
            Habbo.SendResponse(SerializeInventory());
            Habbo.SendResponse(this.SerializeNewAdded(GetBadge(NewBadgeCode)));

            using (IQueryAdapter Adapter = DuckEnvironment.GetAdapter())
                Adapter.runFastQuery("UPDATE user_badges SET badgecode = '" + EscapeValue(NewBadgeCode) + "' WHERE user_id = '" + Habbo.Id + "' AND badgecode = '" + EscapeValue(BadgeCode) + "' LIMIT 1");
        }

        internal void GiveBadge(string BadgeCode, bool Created)
        {
            // A code the user already holds, in any letter case, is ignored, so repeated calls
            // insert nothing.
            if (this.GetBadge(BadgeCode) != null)
                return;
            // A new badge starts at slot 0, unequipped.
            this.Badges.Add(new Badge(BadgeCode, 0));

            Habbo.SendResponse(this.SerializeInventory());
            if (Created)
            {
                Habbo.SendResponse(this.SerializeNewAdded(this.GetBadge(BadgeCode)));
            }
            using (IQueryAdapter Adapter = DuckEnvironment.GetAdapter())
                Adapter.runFastQuery("INSERT INTO user_badges (user_id,badgecode) VALUES ('" + Habbo.Id + "','" + EscapeValue(BadgeCode) + "')");
        }

        private static string EscapeValue(string Value)
        {
            // MySqlHelper escapes quotes and backslashes so values fit inside the single-quoted
            // SQL literals; null passes through unchanged.
            return Value == null ? null : MySqlHelper.EscapeString(Value);
        }

        internal ServerMessage SerializeNewAdded(Badge Badge)
        {
            // Only fixed values are written after the message id.
            ServerMessage message = new ServerMessage(832);
            message.AppendBoolean(true);
            message.AppendInt32(4);
            message.AppendBoolean(true);
            message.AppendInt32(0);
            return message;
        }

        internal void LoadBadges()
        {
            this.Badges = new List<Badge>();

            DataTable Table = null;
            using (IQueryAdapter Adapter = DuckEnvironment.GetAdapter())
            {
                Adapter.setQuery("SELECT * FROM user_badges WHERE user_id = '" + Habbo.Id + "' ORDER BY slot ASC");
                Table = Adapter.getTable();
            }

            // With no table, the list stays empty rather than null.
            if (Table == null)
                return;

            foreach (DataRow dRow in Table.Rows)
            {
                // For duplicate codes, the first row read is kept, which with the slot ordering is
                // the one with the lowest slot.
                if (this.GetBadge(dRow["badgecode"].ToString()) != null)
                    continue;

                this.Badges.Add(new Badge(dRow["badgecode"].ToString(), int.Parse(dRow["slot"].ToString())));
            }
        }

        internal Badge GetBadge(string BadgeCode)
        {
            foreach (Badge Badge in Badges)
            {
                // Both sides are lowercased on each comparison, so this is a linear,
                // case-insensitive scan; BadgeCode must not be null.
                if (Badge.BadgeCode.ToLower() == BadgeCode.ToLower())
                    return Badge;
            }
            return null;
        }

        internal ServerMessage SerializeInventory()
        {
            ServerMessage message = new ServerMessage(229);
            // The message gives the badge count, then -1 and the code for every badge, then the
            // equipped count, then the slot and code for each equipped badge.
            message.AppendInt32(Badges.Count);
            foreach (Badge badge in Badges)
            {
                message.AppendInt32(-1);
                message.AppendStringWithBreak(badge.BadgeCode);
            }
            message.AppendInt32(GetEquiped().Count);
            foreach (Badge badge in GetEquiped())
            {
                message.AppendInt32(badge.SlotId);
                message.AppendStringWithBreak(badge.BadgeCode);
            }
            return message;
        }
    }

    class Badge
    {
        internal string BadgeCode;
        internal int SlotId = 0;

        internal Badge(string BadgeCode, int SlotId)
        {
            this.BadgeCode = BadgeCode;
            this.SlotId = SlotId;
        }
    }
}

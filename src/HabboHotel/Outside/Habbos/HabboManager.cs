using System.Data;
using DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Interfaces;

namespace DuckEmulator.HabboHotel.Outside.Habbos
{
    /// <summary>
    /// Builds a member's HabboData from the users row that holds the sign-in ticket.
    /// </summary>
    class HabboManager
    {
        /// <summary>
        /// Null for an empty ticket (signed-in members have theirs cleared to "") or one no row holds.
        /// </summary>
        internal static HabboData GenerateFromTicket(string Ticket)
        {
            if (string.IsNullOrEmpty(Ticket))
                return null;

            DataRow Row;
            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("SELECT * FROM users WHERE sso_ticket = @ticket LIMIT 1");
                dbClient.addParameter("ticket", Ticket);
                Row = dbClient.getRow();
            }

            if (Row == null)
                return null;

            return new HabboData((uint)Row["id"], Row["username"].ToString(), Row["email"].ToString(), (int)Row["rank"], Row["motto"].ToString(), Row["look"].ToString(), Row["gender"].ToString(),
                (int)Row["credits"], (int)Row["pixels"], (int)Row["score"], (int)Row["respect"], (int)Row["daily_respect"], (int)Row["daily_respect_pet"], (uint)Row["home_room"],
                (int)Row["timeonline"], (int)Row["room_visits"], Row["respect_update"].ToString(), (int)Row["respect_given"], (int)Row["following_logins"], (int)Row["login_day"],
                (int)Row["time_in_room"], (int)Row["furni_count"], (int)Row["furni_count_unsigned"], (int)Row["icetag_time"], (int)Row["icetag_perks"],
                (uint)Row["current_quest_id"], (int)Row["current_quest_progress"]);
        }
    }
}

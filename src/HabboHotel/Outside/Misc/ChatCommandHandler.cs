using DuckEmulator.HabboHotel.Outside.Rooms;

namespace DuckEmulator.HabboHotel.Outside.Misc
{
    /// <summary>
    /// Chat commands: the text comes without its ':' and is a command only when it is known.
    /// </summary>
    class ChatCommandHandler
    {
        internal static bool ChatCommand(string Command, RoomUser User)
        {
            if (Command == "about")
            {
                User.GetClient().SendNotif(DuckEnvironment.GetDetailsString(), false);
                return true;
            }

            return false;
        }
    }
}

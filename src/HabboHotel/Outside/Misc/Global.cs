/*
 * Every CYCLE_MILLISECONDS (one minute) the timer runs Cycle. Cycle has each live room check its
 * users, then has each signed-in member check time achievements, and finally has the socket
 * listener run CleanDDossers.
 */
using System.Linq;
using DuckEmulator.HabboHotel.Outside.Clients;
using DuckEmulator.HabboHotel.Outside.Rooms;
using DuckEmulator.Security;

namespace DuckEmulator.HabboHotel.Outside.Misc
{
    /// <summary>
    /// Runs the hotel's minute cycle: idle rooms and sleepers, time online, and the flood window.
    /// </summary>
    class Global
    {
        internal const int CYCLE_MILLISECONDS = 60000;

        private SecurityTimer Timer;

        internal Global()
        {
            Timer = new SecurityTimer(CYCLE_MILLISECONDS, Cycle);
            Timer.Release();
        }

        internal void Cycle()
        {
            // ToList snapshots rooms and clients, so the lists can change while the cycle walks
            // them; sessions without a signed-in member are skipped.
            foreach (Room Room in DuckEnvironment.RoomManager.AliveRooms.Values.ToList())
            {
                Room.CheckUsers();
            }

            foreach (Client Client in DuckEnvironment.ClientManager.Clients.Values.ToList())
            {
                if (Client.GetHabbo() != null)
                    Client.GetHabbo().CheckTimeAchievements();
            }

            DuckEnvironment.SocketListener.CleanDDossers();
        }
    }
}

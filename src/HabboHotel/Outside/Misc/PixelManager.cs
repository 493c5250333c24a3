/*
 * A timer runs Refill every REFILL_MINUTES * 60000 = 300000 ms, giving each signed-in member
 * REFILL_PIXELS (10) pixels through UpdatePixels; Dispose disposes the timer.
 */
using System;
using System.Linq;
using DuckEmulator.HabboHotel.Outside.Clients;
using DuckEmulator.Security;

namespace DuckEmulator.HabboHotel.Outside.Misc
{
    /// <summary>
    /// Gives every signed-in member pixels once every 5 minutes.
    /// </summary>
    class PixelManager
    {
        internal const int REFILL_MINUTES = 5;
        internal const int REFILL_PIXELS = 10;

        /// <summary>
        /// Set at construction and reset after each pass, so it marks the last refill or, before
        /// the first one, the manager's start.
        /// </summary>
        internal DateTime LastUpdated = DateTime.Now;

        private SecurityTimer Timer;

        internal PixelManager()
        {
            Timer = new SecurityTimer(REFILL_MINUTES * 60000, Refill);
            Timer.Release();
        }

        internal void Refill()
        {
            foreach (Client Client in DuckEnvironment.ClientManager.Clients.Values.ToList())
            {
                if (Client.GetHabbo() != null)
                    Client.GetHabbo().UpdatePixels(REFILL_PIXELS, true);
            }

            LastUpdated = DateTime.Now;
        }

        internal void Dispose()
        {
            Timer.Dispose();
        }
    }
}

/*
 * Keeps open trades keyed by id, with ids taken from a counter that is incremented under a lock
 * and starts at 1. CreateTrade registers a new trade, GetTradeByHabbo finds the one a user takes
 * part in, and GetTradeById looks one up by id.
 */
using System.Collections.Generic;
using System.Linq;
using DuckEmulator.Security;

namespace DuckEmulator.HabboHotel.Outside.Rooms.Trade
{
    class TradeManager
    {
        private uint TradeId = 0;
        private readonly object _lock = new object();

        internal SecurityDictionary<uint, Trade> ActiveTrades;

        internal uint GetTradeId()
        {
            lock (_lock)
            {
                TradeId++;
                return TradeId;
            }
        }

        internal TradeManager()
        {
            ActiveTrades = new SecurityDictionary<uint, Trade>();
        }

        internal Trade CreateTrade(uint Sender, uint Receiver)
        {
            Trade Trade = new Trade(GetTradeId(), Sender, Receiver);
            // The dictionary locks each call, so trades started on several threads at once
            // each get their own id and entry.
            ActiveTrades.Add(Trade.Id, Trade);
            return Trade;
        }

        internal Trade GetTradeByHabbo(uint HabboId)
        {
            // Scans a snapshot of the trades and returns the first one where the user is either
            // sender or receiver, or null if there is none.
            foreach (Trade Trade in ActiveTrades.Values.ToList())
            {
                if (Trade.Receiver.HabboId == HabboId || Trade.Sender.HabboId == HabboId)
                {
                    return Trade;
                }
            } return null;
        }

        internal Trade GetTradeById(uint TradeId)
        {
            try
            {
                // Any exception from the lookup, such as an unknown id, is turned into a null
                // return.
                return ActiveTrades[TradeId];
            }
            catch { return null; }
        }
    }
}

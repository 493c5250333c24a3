using System.Collections.Generic;
using System.Linq;

namespace DuckEmulator.HabboHotel.Outside.Rooms.Trade
{
    /// <summary>
    /// Keeps the trades that are open in memory, keyed by a per-process id that starts at 1.
    /// </summary>
    class TradeManager
    {
        private uint TradeId = 0;
        private readonly object _lock = new object();

        internal Dictionary<uint, Trade> ActiveTrades;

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
            ActiveTrades = new Dictionary<uint, Trade>();
        }

        internal Trade CreateTrade(uint Sender, uint Receiver)
        {
            Trade Trade = new Trade(GetTradeId(), Sender, Receiver);
            // Dictionary.Add is not locked, so calls from several threads can collide, although
            // the id itself is unique.
            ActiveTrades.Add(Trade.Id, Trade);
            return Trade;
        }

        internal Trade GetTradeByHabbo(uint HabboId)
        {
            // Iterates a copy of the values; returns the first trade in which the member is either
            // side, or null.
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
            // A missing id throws KeyNotFoundException, which is turned into null here.
            try
            {
                return ActiveTrades[TradeId];
            }
            catch { return null; }
        }
    }
}

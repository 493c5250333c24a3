/*
 * Tracks one participant's side of a trade: the Habbo id, the trade id, an acceptance flag and the
 * offered furni. The client and the trade are looked up by id on each call instead of being
 * stored. SendResponse drops the message when no client is found.
 */
using DuckEmulator.HabboHotel.Outside.Furniture;
using DuckEmulator.HabboHotel.Outside.Messages.Types;
using DuckEmulator.Security;

namespace DuckEmulator.HabboHotel.Outside.Rooms.Trade
{
    class TradeUser
    {
        internal readonly uint HabboId;
        internal readonly uint TradeId;
        internal UserType TradeType;
        internal bool HasAccepted;
        internal SecurityList<Furni> TradedItems;

        internal TradeUser(uint HabboId, uint TradeId, UserType TradeType)
        {
            this.HabboId = HabboId;
            this.TradeId = TradeId;
            this.TradeType = TradeType;
            TradedItems = new SecurityList<Furni>();
        }

        internal void SendResponse(ServerMessage Message)
        {
            // Silently drops the message when no client is found for the Habbo or the message is
            // null.
            if (this.GetClient() == null || Message == null) return;

            this.GetClient().GetConnection().SendResponse(Message);
        }

        /// <summary>
        /// Looked up through the client manager by HabboId on each call.
        /// </summary>
        internal Clients.Client GetClient()
        {
            return DuckEnvironment.ClientManager.GetClientByHabboId(this.HabboId);
        }

        internal Trade GetTrade()
        {
            return DuckEnvironment.TradeManager.GetTradeById(this.TradeId);
        }
    }
}

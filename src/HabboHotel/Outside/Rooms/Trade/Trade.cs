/*
 * Runs one trade between two users, each side a TradeUser with its own list of offered furniture.
 * StartTrade opens the trade on both clients and gives both room users a "trd" status; UpdateFurni
 * toggles an item in one offer, rebroadcasts both offers and clears all acceptances. AcceptTrade
 * needs two rounds of mutual acceptance: the first sets HasVerifed and resets both flags, and the
 * second calls DeliverItems, which hands each offered item to the other side. StopTrade and
 * DeliverItems both end in Dispose, which drops the two parties and removes the trade from the
 * trade manager's ActiveTrades.
 */
using System;

using System.Collections.Generic;

namespace DuckEmulator.HabboHotel.Outside.Rooms.Trade
{
    class Trade
    {

        /// <summary>
        /// This is the key under which the trade manager's ActiveTrades holds this trade, and
        /// Dispose removes it by this value.
        /// </summary>
        internal readonly UInt32 Id;
        internal TradeUser Sender;
        internal TradeUser Receiver;
        /// <summary>
        /// Set after the first round in which both sides accepted; only a later mutual accept with
        /// this set delivers the items.
        /// </summary>
        internal bool HasVerifed = false;

        /// <summary>
        /// Sender is matched first; an id that belongs to neither party gets null.
        /// </summary>
        internal DuckEmulator.Security.SecurityList<DuckEmulator.HabboHotel.Outside.Furniture.Furni> GetFurni(UInt32 HabboId)
        {
            if (Sender.HabboId == HabboId)
                return Sender.TradedItems;
            else if (Receiver.HabboId == HabboId)
                return Receiver.TradedItems;
            return null;
        }

        /// <summary>
        /// Counts the different base item ids in the user's offer: three items of base 5 plus one
        /// of base 7 give 2.
        /// </summary>
        internal int GetDistinctBaseItemCount(UInt32 HabboId)
        {
            DuckEmulator.Security.SecurityList<DuckEmulator.HabboHotel.Outside.Furniture.Furni> Offered = GetFurni(HabboId);
            DuckEmulator.Security.SecurityList<UInt32> BaseIds = new DuckEmulator.Security.SecurityList<UInt32>();

            foreach(DuckEmulator.HabboHotel.Outside.Furniture.Furni F in Offered)
            {
                if (!BaseIds.Contains(F.GetBaseItem().Id))
                    BaseIds.Add(F.GetBaseItem().Id);
            }
            return BaseIds.Count;
        }

        /// <summary>
        /// Both parties get a TradeUser bound to this trade's Id.
        /// </summary>
        internal Trade(uint Id, uint Sender, uint Receiver)
        {
            this.Id = Id;
            this.Sender = new TradeUser(Sender, Id, UserType.Sender);
            this.Receiver = new TradeUser(Receiver, Id, UserType.Receiver);
        }

        internal DuckEmulator.HabboHotel.Outside.Messages.Types.ServerMessage SerializeStart()
        {
            DuckEmulator.HabboHotel.Outside.Messages.Types.ServerMessage Message = new DuckEmulator.HabboHotel.Outside.Messages.Types.ServerMessage(104);
            Message.AppendUInt(this.Sender.HabboId);
            Message.AppendBoolean(true);
            Message.AppendUInt(this.Receiver.HabboId);
            Message.AppendBoolean(true);
            return Message;
        }

        internal DuckEmulator.HabboHotel.Outside.Messages.Types.ServerMessage SerializeStop(uint StopId)
        {
            DuckEmulator.HabboHotel.Outside.Messages.Types.ServerMessage Message = new DuckEmulator.HabboHotel.Outside.Messages.Types.ServerMessage(110);
            Message.AppendUInt(StopId);
            return Message;
        }

        /// <summary>
        /// Message 108 lists the sender's offer and then the receiver's, each as user id, item
        /// count and per-item fields; the item id is written twice, and items whose base type is
        /// "s" carry an extra -1.
        /// </summary>
        internal DuckEmulator.HabboHotel.Outside.Messages.Types.ServerMessage SerializeItems()
        {
            DuckEmulator.HabboHotel.Outside.Messages.Types.ServerMessage Message = new DuckEmulator.HabboHotel.Outside.Messages.Types.ServerMessage(108);

            Message.AppendUInt(this.Sender.HabboId);
            Message.AppendInt32(this.Sender.TradedItems.Count);

            foreach (Furniture.Furni Item in this.Sender.TradedItems)
            {
                Message.AppendUInt(Item.Id);
                Message.AppendStringWithBreak(Item.GetBaseItem().Type.ToLower());
                Message.AppendUInt(Item.Id);
                Message.AppendUInt(Item.GetBaseItem().SpriteId);
                Message.AppendBoolean(true);
                Message.AppendBoolean(true);
                Message.AppendStringWithBreak("");
                Message.AppendBoolean(false);
                Message.AppendBoolean(false);
                Message.AppendBoolean(false);
                if (Item.GetBaseItem().Type.ToLower() == "s")
                    Message.AppendInt32(-1);
            }

            Message.AppendUInt(this.Receiver.HabboId);
            Message.AppendInt32(this.Receiver.TradedItems.Count);

            foreach (Furniture.Furni Item in this.Receiver.TradedItems)
            {
                Message.AppendUInt(Item.Id);
                Message.AppendStringWithBreak(Item.GetBaseItem().Type.ToLower());
                Message.AppendUInt(Item.Id);
                Message.AppendUInt(Item.GetBaseItem().SpriteId);
                Message.AppendBoolean(true);
                Message.AppendBoolean(true);
                Message.AppendStringWithBreak("");
                Message.AppendBoolean(false);
                Message.AppendBoolean(false);
                Message.AppendBoolean(false);
                if (Item.GetBaseItem().Type.ToLower() == "s")
                    Message.AppendInt32(-1);
            }
            return Message;
        }

        internal void StartTrade()
        {
            this.Sender.SendResponse(SerializeStart());
            this.Receiver.SendResponse(SerializeStart());

            this.Sender.GetClient().GetHabbo().GetRoomUser().Statusses.Add("trd", "");
            this.Sender.GetClient().GetHabbo().GetRoomUser().UpdateStatus();

            this.Receiver.GetClient().GetHabbo().GetRoomUser().Statusses.Add("trd", "");
            this.Receiver.GetClient().GetHabbo().GetRoomUser().UpdateStatus();
        }

        /// <summary>
        /// The null checks let this run after Dispose, when both parties are null, in which case it
        /// only removes Id again; the "trd" status is cleared only for users still in a room.
        /// </summary>
        internal void StopTrade(uint StopId)
        {
            if (this.Sender != null)
                this.Sender.SendResponse(SerializeStop(StopId));

            if (this.Receiver != null)
                this.Receiver.SendResponse(SerializeStop(StopId));

            if (Sender != null)
                if (Sender.GetClient() != null)
                    if (Sender.GetClient().GetHabbo().InRoom)
                    {
                        Sender.GetClient().GetHabbo().GetRoomUser().Statusses.Remove("trd");
                        Sender.GetClient().GetHabbo().GetRoomUser().UpdateStatus();
                    }

            if (Receiver != null)
                if (Receiver.GetClient() != null)
                    if (Receiver.GetClient().GetHabbo().InRoom)
                    {
                        Receiver.GetClient().GetHabbo().GetRoomUser().Statusses.Remove("trd");
                        Receiver.GetClient().GetHabbo().GetRoomUser().UpdateStatus();
                    }

            this.Dispose();
        }

        /// <summary>
        /// The cap check comes first, so once a user offers 9 or more distinct base items every
        /// toggle, removals included, is refused; otherwise an item already offered is withdrawn
        /// and any other item is added.
        /// </summary>
        internal void UpdateFurni(uint HabboId, DuckEmulator.HabboHotel.Outside.Furniture.Furni Furni)
        {
            if (GetDistinctBaseItemCount(HabboId) >= 9 || Furni == null || GetFurni(HabboId) == null)
                return;

            if (!GetFurni(HabboId).Contains(Furni))
                GetFurni(HabboId).Add(Furni);

            else
                GetFurni(HabboId).Remove(Furni);

            // Both clients receive the full 108 snapshot of both offers, not only the changed
            // item.
            this.Sender.SendResponse(SerializeItems());
            this.Receiver.SendResponse(SerializeItems());

            // Any change to the offers clears both acceptances and the verification, so neither
            // side confirms an offer that has changed.
            this.Sender.HasAccepted = false;
            this.Receiver.HasAccepted = false;
            this.HasVerifed = false;
        }

        /// <summary>
        /// An id matching neither party changes no flag but is still broadcast in message 109 with
        /// its State.
        /// </summary>
        internal void AcceptTrade(uint HabboId, bool State)
        {
            if (this.Sender.HabboId == HabboId)
                this.Sender.HasAccepted = State;
            
            else if (this.Receiver.HabboId == HabboId)
                this.Receiver.HasAccepted = State;

            DuckEmulator.HabboHotel.Outside.Messages.Types.ServerMessage Message = new DuckEmulator.HabboHotel.Outside.Messages.Types.ServerMessage(109);

            Message.AppendUInt(HabboId);
            Message.AppendBoolean(State);

            this.Sender.SendResponse(Message);
            this.Receiver.SendResponse(Message);

            // Trace: both accept while HasVerifed is false, so 111 goes out, HasVerifed turns true
            // and both flags reset; when both accept again the else branch delivers. An item
            // change in between clears HasVerifed and starts the rounds over.
            if (this.Sender.HasAccepted && this.Receiver.HasAccepted && !HasVerifed)
            {
                this.Sender.SendResponse(new DuckEmulator.HabboHotel.Outside.Messages.Types.ServerMessage(111));
                this.Receiver.SendResponse(new DuckEmulator.HabboHotel.Outside.Messages.Types.ServerMessage(111));

                HasVerifed = true;

                this.Sender.HasAccepted = false;
                this.Receiver.HasAccepted = false;
            }
            else if (this.Sender.HasAccepted && this.Receiver.HasAccepted && HasVerifed)
                this.DeliverItems(HabboId);
        }

        /// <summary>
        /// Sends 112, then moves the sender's items to the receiver and the receiver's to the
        /// sender; for each item the owner is updated, the item is added to the taker's inventory
        /// and then removed from the giver's by id.
        /// </summary>
        internal void DeliverItems(uint HabboId)
        {
            this.Sender.SendResponse(new DuckEmulator.HabboHotel.Outside.Messages.Types.ServerMessage(112));
            this.Receiver.SendResponse(new DuckEmulator.HabboHotel.Outside.Messages.Types.ServerMessage(112));

            foreach (DuckEmulator.HabboHotel.Outside.Furniture.Furni Furni in this.Sender.TradedItems)
            {
                Furni.UpdateOwner(this.Receiver.GetClient().GetHabbo().Id);
                this.Receiver.GetClient().GetHabbo().GetInventory().AddnewFurni(Furni, true);
                this.Sender.GetClient().GetHabbo().GetInventory().RemoveFurni(Furni.Id);
            }

            foreach (DuckEmulator.HabboHotel.Outside.Furniture.Furni Furni in this.Receiver.TradedItems)
            {
                Furni.UpdateOwner(this.Sender.GetClient().GetHabbo().Id);
                this.Sender.GetClient().GetHabbo().GetInventory().AddnewFurni(Furni, true);
                this.Receiver.GetClient().GetHabbo().GetInventory().RemoveFurni(Furni.Id);
            }

            // Both users lose the "trd" status that StartTrade set, as StopTrade does.
            foreach (TradeUser User in new[] { this.Sender, this.Receiver })
            {
                User.GetClient().GetHabbo().GetRoomUser().Statusses.Remove("trd");
                User.GetClient().GetHabbo().GetRoomUser().UpdateStatus();
            }

            this.Dispose();
        }

        /// <summary>
        /// Nulls both parties before removing Id from ActiveTrades; a caller can still hold this
        /// Trade object, but its parties are gone.
        /// </summary>
        internal void Dispose()
        {
            this.Receiver = null;
            this.Sender = null;
            DuckEnvironment.TradeManager.ActiveTrades.Remove(this.Id);
        }
    }
}

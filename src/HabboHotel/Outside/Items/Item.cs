/*
 * Holds one item definition: size, height, stack, sit and walk flags, trade-related flags,
 * interaction type and vending ids. The constructor copies each value as given, except the vending
 * ids. Those arrive as text and are parsed into integers.
 */
using System;
using System.Collections.Generic;

namespace DuckEmulator.HabboHotel.Outside.Items
{
    class Item
    {
        internal uint Id;
        internal string SpriteName;
        internal string Type;
        internal int Width;
        internal int Length;
        internal double Height;
        internal bool CanStack, CanSit, CanWalk;
        internal uint SpriteId;
        internal bool CanRecycle, CanTrade, CanSell, CanSend, CanStackInventory;
        internal String InteractionType;
        internal int InteractionModesCount;
        /// <summary>
        /// Only entries that parsed as integers are kept. For example, "1", "x", "3" gives 1 and 3.
        /// </summary>
        internal List<int> VendingIds;

        internal Item(uint Id, string SpriteName, string Type, int Width, int Length, double Height, bool CanStack, bool CanSit, bool CanWalk, uint SpriteId, bool CanRecycle, bool CanTrade, bool CanSell, bool CanSend, bool CanStackInventory, string InteractionType, int InteractionModesCount, List<string> VendingIds)
        {
            this.Id = Id;
            this.SpriteName = SpriteName;
            this.Type = Type;
            this.Width = Width;
            this.Length = Length;
            this.Height = Height;
            this.CanStack = CanStack;
            this.CanSit = CanSit;
            this.CanWalk = CanWalk;
            this.SpriteId = SpriteId;
            this.CanRecycle = CanRecycle;
            this.CanTrade = CanTrade;
            this.CanSell = CanSell;
            this.CanSend = CanSend;
            this.CanStackInventory = CanStackInventory;
            this.InteractionType = InteractionType;
            this.InteractionModesCount = InteractionModesCount;
            this.VendingIds = new List<int>();
            int ParsedId;
            foreach (string IdText in VendingIds)
            {
                // Entries that fail to parse, such as empty strings, are dropped without an error.
                if (int.TryParse(IdText, out ParsedId))
                {
                    this.VendingIds.Add(ParsedId);
                }
            }
        }
    }
}

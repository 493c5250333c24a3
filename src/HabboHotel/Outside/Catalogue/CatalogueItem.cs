/*
 * Holds one catalog offer and writes it into a page message, taking sprite name, type and sprite
 * id from the base item that ItemManager resolves for BaseId.
 */
using System;
using System.Linq;
using DuckEmulator.HabboHotel.Outside.Items;
using DuckEmulator.HabboHotel.Outside.Messages.Types;

namespace DuckEmulator.HabboHotel.Outside.Catalogue
{
    class CatalogueItem
    {
        internal uint Id;
        internal uint BaseId;
        internal int PageId;
        internal int CreditsCost = 0;
        internal int PixelsCost = 0;
        internal int Amount = 1;

        internal CatalogueItem(uint Id, int PageId, uint BaseId, int CreditsCost, int PixelsCost, int Amount)
        {
            this.Id = Id;
            this.PageId = PageId;
            this.BaseId = BaseId;
            this.CreditsCost = CreditsCost;
            this.PixelsCost = PixelsCost;
            this.Amount = Amount;
        }

        internal Item GetBaseItem()
        {
            return DuckEnvironment.ItemManager.GetItem(BaseId);
        }

        /// <summary>
        /// GetBaseItem is looked up again for each field and used without a null check, so BaseId
        /// must resolve to an item.
        /// </summary>
        internal void Serialize(ServerMessage Message)
        {
            Message.AppendUInt(Id);
            Message.AppendStringWithBreak(GetBaseItem().SpriteName);
            Message.AppendInt32(CreditsCost);
            Message.AppendInt32(PixelsCost);
            Message.AppendInt32(0);
            Message.AppendBoolean(true);
            Message.AppendStringWithBreak(GetBaseItem().Type);
            Message.AppendUInt(GetBaseItem().SpriteId);
            // Wallpaper sprites send their third underscore-separated part, e.g.
            // "wallpaper_single_5" sends "5", and a wallpaper name with fewer than three parts
            // throws; other sprites send an empty string.
            Message.AppendStringWithBreak(GetBaseItem().SpriteName.Contains("wallpaper") ? GetBaseItem().SpriteName.Split('_')[2] : "");
            Message.AppendInt32(Amount);
            Message.AppendInt32(-1);
            Message.AppendBoolean(false);
        }
    }
}

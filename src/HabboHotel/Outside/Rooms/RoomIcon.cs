/*
 * Describes a room's icon: background, foreground and a list of placed pictures parsed from text
 * shaped like "place,pic|place,pic". Serialize writes the background before the foreground, then
 * the item count, then each item as place followed by picture, and a closing false.
 */
using System;
using System.Linq;
using DuckEmulator.Utilities;
using DuckEmulator.Security;
using DuckEmulator.HabboHotel.Outside.Messages.Types;

namespace DuckEmulator.HabboHotel.Outside.Rooms
{
    class RoomIcon
    {
        internal uint RoomId;
        internal SecurityList<IconItem> Items;

        internal int ForeGround;
        internal int BackGround;

        internal RoomIcon(uint RoomId, int ForeGround, int BackGround, string Items)
        {
            this.RoomId = RoomId;
            this.ForeGround = ForeGround;
            this.BackGround = BackGround;

            this.Items = new SecurityList<IconItem>();

            // An empty string leaves the icon with no items.
            if (Items.Length > 0)
            {
                foreach (string Part in Items.Split('|').ToList())
                {
                    if (Part.Length > 0)
                    {
                        string[] Fields = Part.Split(',');
                        if (Fields.Length == 2)
                        {
                            // Text order is place then picture, while the constructor takes the
                            // picture first, so the fields are swapped: "3,12" gives PlaceId 3 and
                            // PicId 12. Empty parts and parts without exactly two fields are
                            // skipped, but a non-numeric field makes int.Parse throw.
                            this.Items.Add(new IconItem(int.Parse(Fields[1]), int.Parse(Fields[0])));
                        }
                    }
                }
            }
        }

        internal void Serialize(ServerMessage Message)
        {
            Message.AppendInt32(BackGround);
            Message.AppendInt32(ForeGround);
            Message.AppendInt32(Items.Count);
            if (Items.Count > 0)
            {
                foreach (IconItem Item in Items)
                {
                    Message.AppendInt32(Item.PlaceId);
                    Message.AppendInt32(Item.PicId);
                }
            }
            Message.AppendBoolean(false);
        }
    }

    class IconItem
    {
        internal int PicId, PlaceId;

        internal IconItem(int PicId, int PlaceId)
        {
            this.PicId = PicId;
            this.PlaceId = PlaceId;
        }
    }
}

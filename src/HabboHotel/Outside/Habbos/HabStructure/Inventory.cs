using System.Collections.Generic;
using System.Data;
using System.Linq;
using DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Interfaces;
using DuckEmulator.HabboHotel.Outside.Furniture;
using DuckEmulator.HabboHotel.Outside.Messages.Types;

namespace DuckEmulator.HabboHotel.Outside.Habbos.HabStructure
{
    /// <summary>
    /// A member's items that stand in no room: the items rows they own with room_id 0, read once at
    /// construction and kept in step by the callers (placing, picking up, buying, trading).
    /// </summary>
    class Inventory
    {
        private HabboData Habbo;
        private Dictionary<uint, Furni> Items;

        internal Inventory(HabboData Habbo)
        {
            this.Habbo = Habbo;
            LoadItems();
        }

        internal void LoadItems()
        {
            this.Items = new Dictionary<uint, Furni>();
            DataTable Table;
            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("SELECT * FROM items WHERE user_id = @userid AND room_id = 0");
                dbClient.addParameter("userid", Habbo.Id);
                Table = dbClient.getTable();
            }

            foreach (DataRow Row in Table.Rows)
            {
                this.Items[(uint)Row["id"]] = new Furni((uint)Row["id"], (uint)Row["user_id"], (uint)Row["room_id"], (uint)Row["base_id"], (int)Row["x"], (int)Row["y"], (int)Row["rot"], (double)Row["z"], Row["wall_pos"].ToString(), Row["extra_data"].ToString());
            }
        }

        /// <summary>
        /// Null when the member holds no such item.
        /// </summary>
        internal Furni GetFurni(uint Id)
        {
            Furni Furni;
            return this.Items.TryGetValue(Id, out Furni) ? Furni : null;
        }

        internal void RemoveFurni(uint Id)
        {
            this.Items.Remove(Id);
        }

        /// <summary>
        /// As BadgeTable.GiveBadge does: the list of the item's kind goes out, and a new item (bought
        /// or traded, not picked up) is also flagged with 832 (kind 1 floor, 2 wall, then its id).
        /// </summary>
        internal void AddnewFurni(Furni Furni, bool New)
        {
            this.Items[Furni.Id] = Furni;

            Habbo.SendResponse(Furni.IsFloorItem ? SerializeFloorItems() : SerializeWallItems());

            if (New)
            {
                ServerMessage Message = new ServerMessage(832);
                Message.AppendInt32(1);
                Message.AppendInt32(Furni.IsFloorItem ? 1 : 2);
                Message.AppendInt32(1);
                Message.AppendUInt(Furni.Id);
                Habbo.SendResponse(Message);
            }
        }

        internal ServerMessage SerializeFloorItems()
        {
            return Serialize("S", this.Items.Values.Where(Furni => Furni.IsFloorItem).ToList());
        }

        internal ServerMessage SerializeWallItems()
        {
            return Serialize("I", this.Items.Values.Where(Furni => Furni.IsWallItem).ToList());
        }

        /// <summary>
        /// 140: the strip kind ("S" floor, "I" wall), 1, 1, the count, then each item.
        /// </summary>
        private ServerMessage Serialize(string Kind, List<Furni> List)
        {
            ServerMessage Message = new ServerMessage(140);
            Message.AppendStringWithBreak(Kind);
            Message.AppendInt32(1);
            Message.AppendInt32(1);
            Message.AppendInt32(List.Count);
            foreach (Furni Furni in List)
            {
                Furni.SerializeInventory(Message);
            }
            return Message;
        }

        /// <summary>
        /// Nothing makes pets, so the list is always empty.
        /// </summary>
        internal ServerMessage SerializePets()
        {
            ServerMessage Message = new ServerMessage(600);
            Message.AppendInt32(0);
            return Message;
        }
    }
}

/*
 * Loads every furniture row into a dictionary of Item keyed by id when it is constructed, and
 * answers id lookups from that dictionary. LoadItems builds a new dictionary each time it runs, so
 * calling it again replaces the whole set rather than merging into it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Interfaces;

namespace DuckEmulator.HabboHotel.Outside.Items
{
    /// <summary>
    /// The base items, read once from the furniture table and keyed by id.
    /// </summary>
    class ItemManager
    {
        internal Dictionary<uint, Item> Items;

        internal ItemManager()
        {
            LoadItems();
        }

        internal void LoadItems()
        {
            this.Items = new Dictionary<uint, Item>();
            DataTable Table;
            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("SELECT * FROM furniture");
                Table = dbClient.getTable();
            }

            foreach (DataRow Row in Table.Rows)
            {
                // Dictionary.Add throws on a repeated id. Each flag is true only when its column
                // text is exactly "1". vending_ids is split on commas, so "1,2" gives ["1", "2"]
                // and an empty value gives a list holding one empty string.
                this.Items.Add((uint)Row["id"], new Item((uint)Row["id"], Row["item_name"].ToString(), Row["type"].ToString(), (int)Row["width"], (int)Row["length"], (double)Row["stack_height"],
                    Row["can_stack"].ToString() == "1", Row["can_sit"].ToString() == "1", Row["is_walkable"].ToString() == "1", (uint)Row["sprite_id"],
                    Row["allow_recycle"].ToString() == "1", Row["allow_trade"].ToString() == "1", Row["allow_marketplace_sell"].ToString() == "1", Row["allow_gift"].ToString() == "1",
                    Row["allow_inventory_stack"].ToString() == "1", Row["interaction_type"].ToString(), (int)Row["interaction_modes_count"], Row["vending_ids"].ToString().Split(',').ToList()));
            }
            DuckEnvironment.WriteLine("Loaded " + this.Items.Count + " items.", ConsoleColor.Yellow);
        }

        /// <summary>
        /// Null for an id the table does not hold.
        /// </summary>
        internal Item GetItem(uint Id)
        {
            Item Item;
            return this.Items.TryGetValue(Id, out Item) ? Item : null;
        }
    }
}

/*
 * Hands out item ids from a counter seeded with the largest id in the items table; each GetItemId
 * call adds one under a lock, so the first id after loading is that maximum plus one. If the query
 * or the cast to uint fails, the counter restarts at 0, so the next id handed out is 1.
 */
using DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Interfaces;

namespace DuckEmulator.HabboHotel.Outside.Catalogue
{
    class ItemGenerator
    {
        private uint ItemId = 0;
        private readonly object _Lock = new object();

        internal uint GetItemId()
        {
            lock (_Lock)
            {
                ItemId++;
                return ItemId;
            }
        }

        internal ItemGenerator()
        {
            LoadItemId();
        }

        internal void LoadItemId()
        {
            try
            {
                using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
                {
                    dbClient.setQuery("SELECT MAX(id) FROM items LIMIT 1");
                    ItemId = (uint)dbClient.getRow()[0];
                }
            }
            catch { ItemId = 0; }
        }
    }
}

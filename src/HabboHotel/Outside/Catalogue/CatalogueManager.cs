/*
 * Loads catalogue pages from the catalog_pages table into memory and answers client catalogue
 * requests from that cache. The constructor runs LoadPages once, filling Pages keyed by page id.
 * The index, page and item lookups all read from Pages. SerializeIndex builds the page tree
 * filtered by the Habbo's rank, and SerializePage writes one enabled page. PurchaseItem checks a
 * purchase against the page, the rank and the Habbo's balances before it charges and delivers the
 * items.
 */
using System;
using DuckEmulator.HabboHotel.Outside.Messages.Types;
using DuckEmulator.HabboHotel.Outside.Habbos;
using System.Data;
using DuckEmulator.HabboHotel.Outside.Furniture;
using System.Collections.Generic;
using DuckEmulator.HabboHotel.Outside.Items;
using System.Linq;
using DuckEmulator.HabboHotel.Outside.Rooms;
using DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Interfaces;

namespace DuckEmulator.HabboHotel.Outside.Catalogue
{
    class CatalogueManager
    {
        /// <summary>
        /// Keyed by page id and replaced as a whole on each LoadPages call.
        /// </summary>
        internal Dictionary<int, CataloguePage> Pages;
        internal ItemGenerator ItemGenerator = new ItemGenerator();
        internal CatalogueManager()
        {
            this.LoadPages();
        }
        internal void LoadPages()
        {
            // A fresh dictionary is built so that a reload keeps no pages from an earlier load.
            this.Pages = new Dictionary<int, CataloguePage>();
            DataTable PageData = null;
            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("SELECT * FROM catalog_pages ORDER BY order_num ASC");
                PageData = dbClient.getTable();
            }

            // A null table leaves Pages empty instead of failing.
            if (PageData == null) return;
            foreach (DataRow Row in PageData.Rows)
            {
                // Dictionary.Add throws on a repeated id. The flag columns count as true only when
                // they hold exactly 1, and any other number means false.
                this.Pages.Add(Convert.ToInt32(Row["id"]), new CataloguePage(Convert.ToInt32(Row["id"]), Convert.ToInt32(Row["parent_id"]), Convert.ToString(Row["caption"]), (Convert.ToInt32(Row["visible"]) == 1 ? true : false), (Convert.ToInt32(Row["enabled"]) == 1 ? true : false), Convert.ToUInt32(Row["min_rank"]), (Convert.ToInt32(Row["club_only"]) == 1 ? true : false), Convert.ToInt32(Row["icon_color"]), Convert.ToInt32(Row["icon_image"]), Convert.ToString(Row["page_layout"]), Convert.ToString(Row["page_headline"]), Convert.ToString(Row["page_teaser"]), Convert.ToString(Row["page_special"]), Convert.ToString(Row["page_text1"]), Convert.ToString(Row["page_text2"]), Convert.ToString(Row["page_text_details"]), Convert.ToString(Row["page_text_teaser"]), (Convert.ToInt32(Row["vip_only"]) == 1 ? true : false)));
            }
            DuckEnvironment.WriteLine("Loaded " + this.Pages.Count + " catalogue pages.", ConsoleColor.Yellow);
        }
        /// <summary>
        /// Counts the direct children of page Id that the Habbo's rank may see, and an Id of -1
        /// counts the top-level pages. Pages whose MinRank is above the rank are left out of the
        /// count.
        /// </summary>
        internal int GetTreeCount(int Id, HabboData Habbo)
        {
            int Count = 0;
            foreach (CataloguePage Page in this.Pages.Values.ToList())
            {
                if (Habbo.Rank >= Page.MinRank)
                    if (Page.ParentId == Id) Count++;
            }
            return Count;
        }

        /// <summary>
        /// Does a linear search over every page's items and returns the first item with this id, or
        /// null when no page holds it.
        /// </summary>
        internal CatalogueItem GetCataItem(uint Id)
        {
            foreach (CataloguePage Page in this.Pages.Values.ToList())
            {
                foreach (CatalogueItem Item in Page.Items)
                {
                    if (Item.Id == Id) return Item;
                }
            }
            return null;
        }
        /// <summary>
        /// Returns null for an unknown or disabled page, so callers must check the result before
        /// sending it.
        /// </summary>
        internal ServerMessage SerializePage(int Id)
        {
            if (GetPage(Id) == null)
                return null;
            else if (!GetPage(Id).Enabled)
                return null;

            ServerMessage Message = new ServerMessage(127);
            GetPage(Id).Serialize(Message);

            return Message;
        }

        /// <summary>
        /// A missing key throws KeyNotFoundException, which is caught here and turned into null.
        /// </summary>
        internal CataloguePage GetPage(int Id)
        {
            try
            {
                return this.Pages[Id];
            }
            catch
            {
                return null;
            }
        }

        internal ServerMessage SerializeIndex(HabboData Habbo)
        {
            ServerMessage Message = new ServerMessage(126);
            Message.AppendBoolean(true);
            Message.AppendBoolean(false);
            Message.AppendBoolean(false);
            // The root node is written first with id -1, the same ParentId value that top-level
            // pages carry.
            Message.AppendInt32(-1);
            Message.AppendStringWithBreak("catalog.page.root");
            Message.AppendInt32(GetTreeCount(-1, Habbo));
            // Walks the pages in dictionary order. Each top-level page the rank allows is written.
            // After every page, each page whose ParentId equals that page's PageId and whose
            // MinRank the rank meets is written too.
            foreach (CataloguePage Page in this.Pages.Values.ToList())
            {
                if (Page.ParentId == -1 && Habbo.Rank >= Page.MinRank) Page.SerializeIndex(Message, Habbo);
                foreach (CataloguePage Child in this.Pages.Values.ToList())
                {
                    if (Child.ParentId == Page.PageId && Habbo.Rank >= Child.MinRank) Child.SerializeIndex(Message, Habbo);
                }
            }

            return Message;
        }

        internal void PurchaseItem(HabboData Habbo, CatalogueItem Item, uint PageId, string ExtraData)
        {
            // Only base item types s, i and e can be bought, compared in lower case.
            if (Habbo == null || Item == null || (Item.GetBaseItem().Type.ToLower() != "s" && Item.GetBaseItem().Type.ToLower() != "i" && Item.GetBaseItem().Type.ToLower() != "e")) return;

            CataloguePage Page = GetPage((int)PageId);
            // Rejects the purchase unless the page exists, is enabled, allows the Habbo's rank and
            // lists this exact item.
            if (Page == null || !Page.Enabled || Habbo.Rank < Page.MinRank || !Page.Items.Contains(Item)) return;

            bool CreditsError = false;
            bool PixelsError = false;
            // For example, 5 credits against a cost of 10 sets CreditsError. A balance already
            // below zero is flagged even when the cost is 0.
            if (Habbo.Credits < Item.CreditsCost || Habbo.Credits < 0)
            {
                CreditsError = true;
            }

            if (Habbo.Pixels < Item.PixelsCost || Habbo.Pixels < 0)
            {
                PixelsError = true;
            }

            // Both flags go back to the client in message 68, and nothing is charged.
            if (CreditsError || PixelsError)
            {
                ServerMessage Error = new ServerMessage(68);
                Error.AppendBoolean(CreditsError);
                Error.AppendBoolean(PixelsError);
                Habbo.SendResponse(Error);
                return;
            }

            // Each balance is reduced only when its cost is positive, and then UpdateCredits or
            // UpdatePixels is called with 0.
            if (Item.CreditsCost > 0)
            {
                Habbo.Credits -= Item.CreditsCost;
                Habbo.UpdateCredits(0, true);
            }

            if (Item.PixelsCost > 0)
            {
                Habbo.Pixels -= Item.PixelsCost;
                Habbo.UpdatePixels(0, true);
            }

            // Message 67 confirms the purchase with the base item's id, sprite name, costs and
            // type. It is sent before any item is created.
            ServerMessage Message = new ServerMessage(67);
            Message.AppendUInt(Item.GetBaseItem().Id);
            Message.AppendStringWithBreak(Item.GetBaseItem().SpriteName);
            Message.AppendInt32(Item.CreditsCost);
            Message.AppendInt32(Item.PixelsCost);
            Message.AppendInt32(0);
            Message.AppendBoolean(true);
            Message.AppendStringWithBreak(Item.GetBaseItem().Type.ToLower());
            Message.AppendUInt(Item.GetBaseItem().SpriteId);
            Message.AppendStringWithBreak("");
            Message.AppendInt32(1);
            Message.AppendInt32(-1);
            Message.AppendStringWithBreak("");
            Habbo.SendResponse(Message);

            // Delivers Amount copies, so an Amount of 3 gives three effects or three new furni
            // rows.
            for (int i = 0; i < Item.Amount; i++)
            {
                switch (Item.GetBaseItem().Type.ToLower())
                {
                    case "e":
                        // An effect goes to the Habbo's effects table, and no items row is written
                        // for it.
                        Habbo.GetEffectsTable().AddEffect(Item.GetBaseItem().SpriteId, 3600);
                        break;
                    default:
                        // Each copy gets its own id from the shared ItemGenerator.
                        uint ItemId = ItemGenerator.GetItemId();

                        using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
                        {
                            dbClient.setQuery("INSERT INTO items (id,user_id,base_id,extra_data) VALUES ('" + ItemId + "','" + Habbo.Id + "','" + Item.BaseId + "',@extradata)");
                            // ExtraData is bound as a parameter, while the numeric ids are
                            // concatenated into the SQL text.
                            dbClient.addParameter("extradata", ExtraData);
                            dbClient.runQuery();
                        }

                        // The furni kept in memory matches the inserted row in id, owner, base id
                        // and extra data. Its remaining fields are zeros and an empty string.
                        Furni Furni = new Furni(ItemId, Habbo.Id, 0, Item.BaseId, 0, 0, 0, 0.0, "", ExtraData);
                        Habbo.GetInventory().AddnewFurni(Furni, true);
                        break;
                }
            }
        }
    }
}

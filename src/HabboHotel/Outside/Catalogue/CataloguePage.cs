/*
 * Represents one catalog page: its layout texts and icon come from the constructor, and its offers
 * are loaded from catalog_items as soon as it is built. SerializeIndex writes the short entry for
 * the page tree, with a child count from CatalogueManager for the given user. Serialize writes the
 * full page: a layout-specific block of headers and texts followed by every loaded item, in the
 * order the query returns them, sorted by item_ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Interfaces;
using DuckEmulator.HabboHotel.Outside.Habbos;
using DuckEmulator.HabboHotel.Outside.Messages.Types;

namespace DuckEmulator.HabboHotel.Outside.Catalogue
{
    class CataloguePage
    {
        /// <summary>
        /// Private and exposed read-only through PageId; it also filters the item query.
        /// </summary>
        private int Id;
        internal int ParentId;
        internal string Caption;
        internal bool Visible;
        internal bool Enabled;
        internal uint MinRank;
        internal bool ClubOnly;
        internal bool VipOnly;
        internal int IconColor;
        internal int IconImage;
        internal string Layout;
        internal string LayoutHeadline;
        internal string LayoutTeaser;
        internal string LayoutSpecial;
        internal string Text1;
        internal string Text2;
        internal string TextDetails;
        internal string TextTeaser;
        /// <summary>
        /// Offers on this page, replaced by each LoadItems call.
        /// </summary>
        internal List<CatalogueItem> Items;

        internal int PageId
        {
            get
            {
                return Id;
            }
        }

        /// <summary>
        /// Calls LoadItems at the end, so building a page runs a database query; the parameters are
        /// otherwise stored as given.
        /// </summary>
        internal CataloguePage(int mId, int mParentId, string mCaption, bool mVisible, bool mEnabled, uint mMinRank, bool mClubOnly, int mIconColor, int mIconImage, string mLayout, string mLayoutHeadline, string mLayoutTeaser, string mLayoutSpecial, string mText1, string mText2, string mTextDetails, string mTextTeaser, bool mVipOnly)
        {
            Id = mId;
            ParentId = mParentId;
            Caption = mCaption;
            Visible = mVisible;
            Enabled = mEnabled;
            MinRank = mMinRank;
            ClubOnly = mClubOnly;
            IconColor = mIconColor;
            IconImage = mIconImage;
            Layout = mLayout;
            LayoutHeadline = mLayoutHeadline;
            LayoutTeaser = mLayoutTeaser;
            LayoutSpecial = mLayoutSpecial;
            Text1 = mText1;
            Text2 = mText2;
            TextDetails = mTextDetails;
            TextTeaser = mTextTeaser;
            VipOnly = mVipOnly;

            LoadItems();
        }

        internal void LoadItems()
        {
            // A fresh list is made before querying, so if the query returns no table the page has
            // no items rather than stale ones.
            this.Items = new List<CatalogueItem>();

            System.Data.DataTable GetData = null;
            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("SELECT id,item_ids,catalog_name,cost_credits,cost_pixels,amount FROM catalog_items WHERE page_id = '" + Id + "' ORDER BY item_ids ASC");
                GetData = dbClient.getTable();
            }
            if (GetData == null)
                return;

            foreach (System.Data.DataRow Row in GetData.Rows)
            {
                // Each column is parsed from its text, so any numeric column type works, but a
                // null or non-numeric value throws a FormatException while the page is being
                // built.
                CatalogueItem Item = new CatalogueItem(uint.Parse(Row["id"].ToString()), Id, uint.Parse(Row["item_ids"].ToString()),
                    int.Parse(Row["cost_credits"].ToString()), int.Parse(Row["cost_pixels"].ToString()), int.Parse(Row["amount"].ToString()));
                this.Items.Add(Item);
            }
        }

        /// <summary>
        /// Tree entry: visibility, icon colour and image, id, caption, then the child count that
        /// GetTreeCount computes from this id and the user.
        /// </summary>
        public void SerializeIndex(ServerMessage Message, HabboData Habbo)
        {
            Message.AppendBoolean(Visible);
            Message.AppendInt32(IconColor);
            Message.AppendInt32(IconImage);
            Message.AppendInt32(Id);
            Message.AppendStringWithBreak(Caption);
            Message.AppendInt32(DuckEnvironment.CatalogueManager.GetTreeCount(Id, Habbo));
        }

        /// <summary>
        /// Writes the page id, one layout block chosen by Layout, then the item count and each
        /// item. A null or unlisted Layout takes the default block.
        /// </summary>
        internal void Serialize(ServerMessage Message)
        {
            Message.AppendInt32(Id);

            // The layout name sent can differ from the stored one: frontpage is sent as frontpage3
            // and spaces as spaces_new.
            switch (Layout)
            {
                case "soundmachine":
                    Message.AppendStringWithBreak("soundmachine");
                    Message.AppendInt32(2);
                    Message.AppendStringWithBreak(LayoutHeadline);
                    Message.AppendStringWithBreak(LayoutTeaser);
                    Message.AppendInt32(2);
                    Message.AppendStringWithBreak(Text1);
                    Message.AppendStringWithBreak(TextDetails);
                    break;

                case "frontpage":
                    // Besides the stored texts, this block sends fixed empty strings, two colour
                    // values and a fixed caption and key for the credits link, none of which come
                    // from the page row.
                    Message.AppendStringWithBreak("frontpage3");
                    Message.AppendInt32(3);
                    Message.AppendStringWithBreak(LayoutHeadline);
                    Message.AppendStringWithBreak(LayoutTeaser);
                    Message.AppendStringWithBreak("");
                    Message.AppendInt32(11);
                    Message.AppendStringWithBreak(Text1);
                    Message.AppendStringWithBreak("");
                    Message.AppendStringWithBreak(Text2);
                    Message.AppendStringWithBreak(TextDetails);
                    Message.AppendStringWithBreak("");
                    Message.AppendStringWithBreak("#FAF8CC");
                    Message.AppendStringWithBreak("#FAF8CC");
                    Message.AppendStringWithBreak("Other ways to get more credits >");
                    Message.AppendStringWithBreak("magic.credits");
                    break;

                case "recycler_info":
                    Message.AppendStringWithBreak(Layout);
                    Message.AppendInt32(2);
                    Message.AppendStringWithBreak(LayoutHeadline);
                    Message.AppendStringWithBreak(LayoutTeaser);
                    Message.AppendInt32(3);
                    Message.AppendStringWithBreak(Text1);
                    Message.AppendStringWithBreak(Text2);
                    Message.AppendStringWithBreak(TextDetails);
                    break;

                case "recycler_prizes":
                    Message.AppendStringWithBreak("recycler_prizes");
                    Message.AppendInt32(1);
                    // The headline here is a fixed key, not LayoutHeadline.
                    Message.AppendStringWithBreak("catalog_recycler_headline3");
                    Message.AppendInt32(1);
                    Message.AppendStringWithBreak(Text1);
                    break;

                case "club_buy":
                    Message.AppendStringWithBreak("club_buy");
                    Message.AppendInt32(1);
                    Message.AppendStringWithBreak(LayoutHeadline);
                    break;

                case "club_gifts":
                    Message.AppendStringWithBreak("club_gifts");
                    Message.AppendInt32(1);
                    Message.AppendStringWithBreak(LayoutHeadline);
                    Message.AppendInt32(1);
                    Message.AppendStringWithBreak(Text1);
                    break;

                case "spaces":
                    Message.AppendStringWithBreak("spaces_new");
                    Message.AppendInt32(1);
                    Message.AppendStringWithBreak(LayoutHeadline);
                    Message.AppendInt32(1);
                    Message.AppendStringWithBreak(Text1);
                    break;

                case "recycler":
                    Message.AppendStringWithBreak(Layout);
                    Message.AppendInt32(2);
                    Message.AppendStringWithBreak(LayoutHeadline);
                    Message.AppendStringWithBreak(LayoutTeaser);
                    Message.AppendInt32(1);
                    // Unlike the other blocks, Text1 here goes through the AppendStringWithBreak
                    // overload that takes a byte.
                    Message.AppendStringWithBreak(Text1, (byte)10);
                    Message.AppendStringWithBreak(Text2);
                    Message.AppendStringWithBreak(TextDetails);
                    break;

                case "trophies":
                    Message.AppendStringWithBreak("trophies");
                    Message.AppendInt32(1);
                    Message.AppendStringWithBreak(LayoutHeadline);
                    Message.AppendInt32(2);
                    Message.AppendStringWithBreak(Text1);
                    Message.AppendStringWithBreak(TextDetails);
                    break;

                // Besides Text1, the pets block sends three fixed English prompts for naming the
                // pet and picking colour and race.
                case "pets":
                    Message.AppendStringWithBreak("pets");
                    Message.AppendInt32(2);
                    Message.AppendStringWithBreak(LayoutHeadline);
                    Message.AppendStringWithBreak(LayoutTeaser);
                    Message.AppendInt32(4);
                    Message.AppendStringWithBreak(Text1);
                    Message.AppendStringWithBreak("Give a name:");
                    Message.AppendStringWithBreak("Pick a color:");
                    Message.AppendStringWithBreak("Pick a race:");
                    break;

                // Three header strings (headline, teaser, special) and three text strings (Text1,
                // details, teaser), each group preceded by its count of 3.
                default:
                    Message.AppendStringWithBreak(Layout);
                    Message.AppendInt32(3);
                    Message.AppendStringWithBreak(LayoutHeadline);
                    Message.AppendStringWithBreak(LayoutTeaser);
                    Message.AppendStringWithBreak(LayoutSpecial);
                    Message.AppendInt32(3);
                    Message.AppendStringWithBreak(Text1);
                    Message.AppendStringWithBreak(TextDetails);
                    Message.AppendStringWithBreak(TextTeaser);
                    break;
            }

            // The item count precedes the item records, each written by CatalogueItem.Serialize.
            Message.AppendInt32(this.Items.Count);

            foreach (CatalogueItem Item in this.Items)
            {
                Item.Serialize(Message);
            }
        }
    }
}

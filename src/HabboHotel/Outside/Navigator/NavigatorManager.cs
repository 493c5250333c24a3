/*
 * Loads public categories, private categories and public rooms into dictionaries when built, then
 * serializes them into navigator messages. Per-player lists (own, favourite, last visited,
 * friends' rooms, searches, events, private category listings) are fetched from RoomManager on
 * each call. These list messages are all message 451, with a different first value each: 4, 5, 6,
 * 7, 8 or 12, or a true flag for private category listings.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;

using DuckEmulator.HabboHotel.Outside.Habbos;
using DuckEmulator.HabboHotel.Outside.Messages;
using DuckEmulator.HabboHotel.Outside.Messages.Types;
using DuckEmulator.HabboHotel.Outside.Rooms;
using DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Interfaces;

namespace DuckEmulator.HabboHotel.Outside.Navigator
{
    internal class NavigatorManager
    {
        /// <summary>
        /// Holds only categories whose enabled column is '1'. Keyed by id.
        /// </summary>
        internal Dictionary<uint, PublicCat> PublicCats;
        /// <summary>
        /// Public rooms keyed by id, each holding the public category it belongs to.
        /// </summary>
        internal Dictionary<uint, PublicRoom> PublicRooms;

        /// <summary>
        /// Keyed by the int id from private_categorys.
        /// </summary>
        internal Dictionary<int, PrivateCat> PrivateCats;

        internal NavigatorManager()
        {
            LoadPrivCats();
            LoadPubCats();
            LoadPubRooms();
        }

        internal void LoadPubCats()
        {
            PublicCats = new Dictionary<uint, PublicCat>();

            DataTable Table = null;

            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("SELECT * FROM public_categorys WHERE enabled = '1'");
                Table = dbClient.getTable();
            }

            // On a null table the dictionary stays empty, not null, and no count is logged.
            if (Table == null)
                return;

            foreach (DataRow Row in Table.Rows)
            {
                PublicCats.Add((uint)Row["id"], new PublicCat((uint)Row["id"], Row["name"].ToString(), Row["image"].ToString()));
            }
            DuckEnvironment.WriteLine("Loaded " + PublicCats.Count + " public categorys.", System.ConsoleColor.Yellow);
        }

        internal void LoadPrivCats()
        {
            PrivateCats = new Dictionary<int, PrivateCat>();

            DataTable Table = null;

            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("SELECT * FROM private_categorys");
                Table = dbClient.getTable();
            }

            if (Table == null)
                return;

            foreach (DataRow Row in Table.Rows)
            {
                PrivateCats.Add((int)Row["id"], new PrivateCat((int)Row["id"], (int)Row["min_rank"], Row["name"].ToString()));
            }
            DuckEnvironment.WriteLine("Loaded " + PrivateCats.Count + " private categorys.", System.ConsoleColor.Yellow);
        }

        internal void LoadPubRooms()
        {
            PublicRooms = new Dictionary<uint, PublicRoom>();

            DataTable Table = null;

            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("SELECT * FROM public_rooms");
                Table = dbClient.getTable();
            }

            if (Table == null)
                return;

            foreach (DataRow Row in Table.Rows)
            {
                // image_type is parsed from its text form, so a non-numeric value throws
                // FormatException. Unlike the categories, no count is logged here.
                PublicRooms.Add((uint)Row["id"], new PublicRoom((uint)Row["id"], (uint)Row["private_room_id"], (string)Row["image"], int.Parse(Row["image_type"].ToString()), (int)Row["public_category"]));
            }

        }

        /// <summary>
        /// Each loaded category is written followed by its own rooms. Rooms with category 0 come
        /// after all categories. Rooms pointing at any other category are neither written nor
        /// counted. For example, 2 categories holding 2 rooms, 1 room in category 0 and 1 room in a
        /// disabled category give a count of 2 + 3 = 5.
        /// </summary>
        internal ServerMessage SerializePublicRooms()
        {
            ServerMessage Response = new ServerMessage(450);
            // The count covers every category plus every public room that is written: those of a
            // loaded category and those of category 0.
            Response.AppendInt32(PublicCats.Count + PublicRooms.Values.Count(Room => Room.Category == 0 || PublicCats.ContainsKey(Room.Category)));

            foreach (PublicCat Cat in PublicCats.Values.ToList())
            {
                Cat.Serialize(Response);

                // Scans every public room once per category.
                foreach (PublicRoom Room in PublicRooms.Values.ToList())
                {
                    if (Room.Category == Cat.Id)
                        Room.Serialize(Response);
                }
            }

            foreach (PublicRoom Room in PublicRooms.Values.ToList())
            {
                if (Room.Category == 0)
                    Room.Serialize(Response);
            }

            return Response;
        }

        /// <summary>
        /// Finds rooms by the player's username and serializes them with the flag set to true. The
        /// other lists here pass false, except events and the second entry of an event room in
        /// searches.
        /// </summary>
        internal ServerMessage SerializeOwnRooms(HabboData Habbo)
        {
            List<Room> OwnRooms = DuckEnvironment.RoomManager.GetOwnRooms(Habbo.Username);

            ServerMessage Response = new ServerMessage(451);
            Response.AppendInt32(5);
            Response.AppendStringWithBreak("");
            Response.AppendInt32(OwnRooms.Count);
            foreach (Room Room in OwnRooms)
            {
                Room.SerializeNavigator(Response, true);
            }
            return Response;

        }

        internal ServerMessage SerializeFavoriteRooms(HabboData Habbo)
        {
            List<Room> FavoriteRooms = DuckEnvironment.RoomManager.GetFavoriteRooms(Habbo);

            ServerMessage Response = new ServerMessage(451);
            Response.AppendInt32(6);
            Response.AppendStringWithBreak("");
            Response.AppendInt32(FavoriteRooms.Count);
            foreach (Room Room in FavoriteRooms)
            {
                Room.SerializeNavigator(Response, false);
            }
            return Response;

        }
        internal ServerMessage SerializeLastVisited(HabboData Habbo)
        {
            List<Room> LastVisitedRooms = DuckEnvironment.RoomManager.GetLastVisted(Habbo);

            ServerMessage Response = new ServerMessage(451);
            Response.AppendInt32(7);
            Response.AppendStringWithBreak("");
            Response.AppendInt32(LastVisitedRooms.Count);
            foreach (Room Room in LastVisitedRooms)
            {
                Room.SerializeNavigator(Response, false);
            }
            return Response;

        }

        /// <summary>
        /// Writes the count, then each category's id and name. A true flag comes before every entry
        /// except the first, and an empty string closes the message. For example, 3 categories give
        /// id,name,true,id,name,true,id,name.
        /// </summary>
        internal ServerMessage SerializePrivateCats()
        {
            ServerMessage Response = new ServerMessage(221);

            Response.AppendInt32(PrivateCats.Count);

            int i = 0;
            foreach (PrivateCat Cat in PrivateCats.Values.ToList())
            {
                if (i > 0)
                {
                    Response.AppendBoolean(true);
                }
                // The Category field is what is written as the category's id.
                Response.AppendInt32(Cat.Category);
                Response.AppendStringWithBreak(Cat.Name);

                i++;
            }

            Response.AppendStringWithBreak("");

            return Response;
        }
        internal ServerMessage SerializeWhereFriendsAre(HabboData Habbo)
        {
            List<Room> WhereFriends = DuckEnvironment.RoomManager.GetWhereFriendsAre(Habbo);
            ServerMessage Response = new ServerMessage(451);
            Response.AppendInt32(4);
            Response.AppendStringWithBreak("");
            Response.AppendInt32(WhereFriends.Count);
            foreach (Room Room in WhereFriends)
            {
                Room.SerializeNavigator(Response, false);
            }
            return Response;
        }

        /// <summary>
        /// Queries of 3 characters or fewer are not searched. They still produce a reply that
        /// echoes the query with a count of 0.
        /// </summary>
        internal ServerMessage SearchRooms(string Q)
        {
            List<Room> SearchList = new List<Room>();
            if (Q.Length > 3)
            {
                SearchList = DuckEnvironment.RoomManager.SeachRooms(Q);
            }

            ServerMessage Response = new ServerMessage(451);
            Response.AppendInt32(8);
            Response.AppendStringWithBreak(Q);

            // A room with an event is written a second time with the event flag, so it appears
            // twice and counts twice. For example, 2 rooms where one has an event give 3 entries.
            Response.AppendInt32(SearchList.Count + SearchList.Count(Room => Room.HasEvent));
            foreach (Room Room in SearchList)
            {
                Room.SerializeNavigator(Response, false);
                if (Room.HasEvent)
                {
                    Room.SerializeNavigator(Response, true);
                }
            }

            return Response;
        }

        internal ServerMessage SerializeEvents(int Category)
        {
            // The requested category is echoed back as text after the value 12.
            List<Room> EventRooms = DuckEnvironment.RoomManager.GetEvents(Category);
            ServerMessage Response = new ServerMessage(451);
            Response.AppendInt32(12);
            Response.AppendStringWithBreak(Category.ToString());
            Response.AppendInt32(EventRooms.Count);
            foreach (Room Room in EventRooms)
            {
                Room.SerializeNavigator(Response, true);
            }
            return Response;
        }

        /// <summary>
        /// Writes the tag count, then each tag as a string, in the order RoomManager returns them.
        /// </summary>
        internal ServerMessage SerializePopulairTags()
        {
            List<string> PopulairTags = DuckEnvironment.RoomManager.GetPopulairTags();

            ServerMessage Response = new ServerMessage(452);
            Response.AppendInt32(PopulairTags.Count);
            foreach (string Tag in PopulairTags)
            {
                Response.AppendStringWithBreak(Tag);
            }
            return Response;
        }

        /// <summary>
        /// A category of -1 selects every room RoomManager returns. Any other value selects rooms
        /// whose Category matches exactly.
        /// </summary>
        internal ServerMessage SerializePrivRooms(int Category)
        {
            List<Room> SelectedRooms = new List<Room>();
            foreach (Room room in DuckEnvironment.RoomManager.GetRooms())
            {
                if (room.Category == Category || Category == -1)
                {
                    SelectedRooms.Add(room);
                }
            }
            ServerMessage Response = new ServerMessage(451);
            // This list writes a true flag where the other 451 lists write an integer.
            Response.AppendBoolean(true);
            Response.AppendStringWithBreak(Category.ToString());
            Response.AppendInt32(SelectedRooms.Count);
            foreach (Room Room in SelectedRooms)
            {
                Room.SerializeNavigator(Response, false);
            }
            return Response;
        }

        internal ServerMessage SerializeHighestScore()
        {
            return null;
        }
    }
}

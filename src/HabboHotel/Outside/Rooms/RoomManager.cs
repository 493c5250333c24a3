/*
 * Caches the room models and the rooms that are alive, and builds Room objects from private_rooms
 * rows. LoadRoom returns the cached room when the id is alive; otherwise it builds a new Room and
 * starts and caches it only when Alive is true. The navigator lists (search, own, favorites, last
 * visited, friends) therefore get uncached objects for rooms that are not alive. GetRooms,
 * GetEvents and the random pick read only the alive cache. Reloading models regenerates the matrix
 * of every alive room, and Dispose disposes every alive room before dropping both maps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Interfaces;
using DuckEmulator.HabboHotel.Outside.Clients;
using MySql.Data.MySqlClient;

namespace DuckEmulator.HabboHotel.Outside.Rooms
{
    class RoomManager
    {
        /// <summary>
        /// Room Models from database
        /// </summary>
        internal Dictionary<string, RoomModel> RoomModels;

        /// <summary>
        /// Rooms already loaded and cached
        /// </summary>
        internal Dictionary<uint, Room> AliveRooms;

        internal RoomManager()
        {
            AliveRooms = new Dictionary<uint, Room>();
            LoadRoomModels();
        }

        /// <summary>
        /// Replaces the model map before querying, so a null table leaves it empty and skips the
        /// matrix refresh below. Each column cast needs the exact stored type, and a repeated id
        /// makes Dictionary.Add throw.
        /// </summary>
        internal void LoadRoomModels()
        {
            RoomModels = new Dictionary<string, RoomModel>();

            DataTable Table = null;
            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("SELECT * FROM room_models");
                Table = dbClient.getTable();
            }

            if (Table == null)
                return;

            foreach (DataRow Row in Table.Rows)
            {
                RoomModels.Add((string)Row["id"], new RoomModel((string)Row["id"],
                                                                (string)Row["map"],
                                                                (int)Row["door_x"],
                                                                (int)Row["door_y"],
                                                                (int)Row["door_z"],
                                                                (int)Row["door_rot"]));
            }

            // Every alive room regenerates its matrix once the new model map is assigned.
            foreach (Room Room in AliveRooms.Values.ToList())
            {
                Room.GenerateMatrix();
            }
        }

        internal Room LoadRoom(uint Id, bool Alive)
        {
            // An alive room is returned as it is, whatever Alive says; null comes back only when
            // no row exists.
            if (IsLoaded(Id))       return GetRoom(Id);
            
            DataRow Row;
            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("SELECT * FROM private_rooms WHERE id = '" + Id + "' LIMIT 1");
                Row = dbClient.getRow();
            }

            if (Row == null)        return null;

            // Flag columns are compared with the text "1", so any other value reads as false. The
            // int.Parse columns accept any numeric type, but the direct (int) and (uint) casts
            // need exactly that stored type.
            Room Room = new Room(
                    (uint)       Row["id"],          
                    Row["name"].ToString(),        
                    Row["owner"].ToString(),      
                    Row["room_model"].ToString(),  
                    Row["allow_hidewall"].ToString() == "1" ? true : false,
                    int.Parse(Row["walls_type"].ToString()),
                    int.Parse(Row["floor_type"].ToString()),
                    int.Parse(Row["room_score"].ToString()),
                    Row["description"].ToString(),
                    Row["landscape"].ToString(),
                    Row["wallpaper"].ToString(),
                    Row["floor"].ToString(),
                    (int)        Row["state"],       
                    Row["password"].ToString(),
                    (int)        Row["max_users"],   
                    (int)        Row["category"],    
                    Row["tags"].ToString(),
                    (int)        Row["icon_foreground"],           //Icon Foreground 
                    (int)        Row["icon_background"],           //Icon Background  
                    Row["icon_items"].ToString(),    //Icon Items   
                    (Row["allow_pets"].ToString() == "1" ? true : false),
                    (Row["allow_pets_eat"].ToString() == "1" ? true : false),
                    (Row["allow_walkthough"].ToString() == "1" ? true : false)
                );

            // Only alive loads start the room and enter the cache; the IsLoaded check at the top
            // keeps Add from meeting an id that is already cached.
            if (Alive)
            {
                Room.ThrowAlive();

                AliveRooms.Add(Room.Id, Room);

                DuckEnvironment.WriteLine("Room throwed alive: " + Id, ConsoleColor.Blue);
            }

            return Room;
        }

        /// <summary>
        /// Unknown ids are ignored; the room is disposed before it leaves the cache.
        /// </summary>
        internal void UnloadRoom(uint Id)
        {
            if (IsLoaded(Id) == false) 
                return;

            Room Room = GetRoom(Id);

            Room.Dispose();

            DuckEnvironment.WriteLine("Room disposed: " + Id, ConsoleColor.Blue);
            AliveRooms.Remove(Id);
        }

        /// <summary>
        /// Matches the query as a substring of the owner or the name in two queries; an empty or
        /// null query becomes %% and matches every row where that column is not null. An id found
        /// by both queries is loaded once.
        /// </summary>
        internal List<Room> SeachRooms(string Query)
        {
            DataTable ByOwner = null;
            DataTable ByName = null;
            
            Dictionary<uint, Room> Houses = new Dictionary<uint, Room>();

            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("SELECT id FROM private_rooms WHERE owner LIKE '%" + MySqlHelper.EscapeString(Query ?? "") + "%'");
                ByOwner = dbClient.getTable();

                dbClient.setQuery("SELECT id FROM private_rooms WHERE name LIKE '%" + MySqlHelper.EscapeString(Query ?? "") + "%'");
                ByName = dbClient.getTable();
            }

            if (ByOwner != null)
            {
                foreach (DataRow Row in ByOwner.Rows)
                {
                    if (!Houses.ContainsKey((uint)Row["id"]))
                    {
                        // Rooms that are not already alive are built with Alive false, so
                        // searching never starts or caches a room.
                        Houses.Add((uint)Row["id"], LoadRoom((uint)Row["id"], false));
                    }
                }
            }

            if (ByName != null)
            {
                foreach (DataRow Row in ByName.Rows)
                {
                    if (!Houses.ContainsKey((uint)Row["id"]))
                    {
                        Houses.Add((uint)Row["id"], LoadRoom((uint)Row["id"], false));
                    }
                }
            }

            return Houses.Values.ToList();
        }

        /// <summary>
        /// Candidates are alive rooms with at least one user, an empty password and an id other
        /// than the client's current room. Returns 0 when there is no candidate or the client has
        /// no habbo. Next(0, Count) excludes Count, so with 3 candidates the index is 0, 1 or 2.
        /// </summary>
        public uint GetRandomRoomIdWithUser(Client Client)
        {
            if (Client.GetHabbo() == null)
                return 0;

            List<uint> RoomIds = new List<uint>();
            uint RandomRoom = 0;
            for (int i = 0; i < GetRooms().Count; i++)
            {
                Room Room = GetRooms()[i];

                if (Room == null)
                    continue;

                if (Room == null || !Room.IsAlive)
                    continue;

                if (Room.Id == Client.GetHabbo().CurrentRoomId)
                    continue;

                if (Room.UserCount > 0 && Room.Password == "")
                {
                    RoomIds.Add(Room.Id);
                }
            }

            if (RoomIds.Count > 0)
            {
                Random MyRandomRoom = new Random();

                int Index = MyRandomRoom.Next(0, RoomIds.Count);
                RandomRoom = RoomIds[Index];
            }

            RoomIds = null;
            return RandomRoom;
        }

        /// <summary>
        /// Matches the owner exactly. The id is parsed from its text, so any numeric column type
        /// works, and ids for which LoadRoom returns null are skipped.
        /// </summary>
        internal List<Room> GetOwnRooms(string Owner)
        {
            List<Room> Rooms = new List<Room>();
            
            DataTable Table = null;

            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("SELECT id FROM private_rooms WHERE owner = '" + MySqlHelper.EscapeString(Owner ?? "") + "'");
                Table = dbClient.getTable();
            }

            if (Table != null)
            {
                foreach (DataRow Row in Table.Rows)
                {
                    Room Room = LoadRoom(uint.Parse(Row[0].ToString()), false);
                    if (Room != null) Rooms.Add(Room);
                }
            }

            return Rooms.ToList();
        }

        /// <summary>
        /// Keeps the order and any repeats of Favorites, and adds LoadRoom's result unchecked, null
        /// included.
        /// </summary>
        internal List<Room> GetFavoriteRooms(Habbos.HabboData Habbo)
        {
            List<Room> Rooms = new List<Room>();
            
            foreach (uint Id in Habbo.Favorites)
            {
                Rooms.Add(LoadRoom(Id, false));
            }

            return Rooms.ToList();
        }

        /// <summary>
        /// A repeated id is loaded only once.
        /// </summary>
        internal List<Room> GetLastVisted(Habbos.HabboData Habbo)
        {
            Dictionary<uint, Room> Rooms = new Dictionary<uint,Room>();
            
            foreach (uint Id in Habbo.LastVisited)
            {
                if (!Rooms.ContainsKey(Id))
                {
                    Rooms.Add(Id, LoadRoom(Id, false));
                }
            }

            return Rooms.Values.ToList();
        }

        /// <summary>
        /// Only buddies flagged InRoom count, keyed by their current room id, so two friends in one
        /// room give one entry.
        /// </summary>
        internal List<Room> GetWhereFriendsAre(Habbos.HabboData Habbo)
        {
            Dictionary<uint, Room> Rooms = new Dictionary<uint, Room>();

            foreach (Habbos.HabStructure.Buddy Friend in Habbo.GetMessenger().Buddies.Values.ToList())
            {
                if (Friend.InRoom)
                {
                    if (!Rooms.ContainsKey(Friend.GetClient().GetHabbo().CurrentRoomId))
                    {
                        Rooms.Add(Friend.GetClient().GetHabbo().CurrentRoomId, LoadRoom(Friend.GetClient().GetHabbo().CurrentRoomId, false));
                    }
                }
            }

            return Rooms.Values.ToList();
        }

        /// <summary>
        /// Scans only alive rooms that have an event; a Category of -1 takes every category.
        /// </summary>
        internal List<Room> GetEvents(int Category)
        {
            Dictionary<uint, Room> Rooms = new Dictionary<uint, Room>();

            foreach (Room Room in AliveRooms.Values.ToList())
            {
                if (!Room.HasEvent)
                    continue;

                if (Rooms.ContainsKey(Room.Id))
                    continue;

                if (Room.Event.Category == Category || Category == -1)
                {
                    Rooms.Add(Room.Id, Room);
                }
            }

            return Rooms.Values.ToList();
        }

        /// <summary>
        /// Rejects an empty name or a model name without the model_ prefix. After the insert, the
        /// owner's row with the highest id is read as the new room and loaded alive; any failure at
        /// that step yields null.
        /// </summary>
        internal Room CreateRoom(string Name, string ModelName, string Username)
        {
            if (Name == "")                         return null;

            if (ModelName.StartsWith("model_") == false)       return null;

            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.runFastQuery("INSERT INTO private_rooms (name,owner,room_model) VALUES ('" + MySqlHelper.EscapeString(Name ?? "") + "','" + MySqlHelper.EscapeString(Username ?? "") + "','" + MySqlHelper.EscapeString(ModelName) + "')");
                dbClient.setQuery("SELECT id FROM private_rooms WHERE owner = '" + MySqlHelper.EscapeString(Username ?? "") + "' ORDER BY id DESC");
                try
                {
                    return LoadRoom((uint)dbClient.getRow()[0], true);
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Returns a new list of the alive rooms that have at least one user.
        /// </summary>
        internal List<Room> GetRooms()
        {
            List<Room> Rooms = new List<Room>();
            foreach (Room Room in AliveRooms.Values.ToList())
            {
                if (Room.UserCount > 0)
                {
                    Rooms.Add(Room);
                }
            }
            return Rooms.ToList();
        }

        /// <summary>
        /// Gathers the tags of each category 0 event, at most its first two, without duplicates. The
        /// limit is checked per room, so at 49 tags one room can add two, giving 51.
        /// </summary>
        internal List<string> GetPopulairTags()
        {
            List<string> Tags = new List<string>();
            // GetEvents(0) reads only alive rooms.
            foreach (Room Room in GetEvents(0).ToList())
            {
                if (Tags.Count >= 50)
                    continue;
                
                foreach (string Tag in Room.Event.Tags.Take(2))
                {
                    if (!Tags.Contains(Tag))
                    {
                        Tags.Add(Tag);
                    }
                }
            }

            return Tags.ToList();
        }

        /// <summary>
        /// Any lookup failure, whether an unknown name or a null key, yields null.
        /// </summary>
        internal RoomModel RoomModel(string Model)
        {
            try
            {
                return RoomModels[Model];
            }
            catch { return null; }
        }

        /// <summary>
        /// Null when the id is not alive; after Dispose the null map also ends in the catch and
        /// yields null.
        /// </summary>
        internal Room GetRoom(uint Id)
        {
            try
            {
                return AliveRooms[Id];
            }
            catch { return null; }
        }

        internal bool IsLoaded(uint Id)
        {
            return GetRoom(Id) != null;
        }

        /// <summary>
        /// Disposes each alive room, then drops both maps; GetRoom and RoomModel then return null
        /// through their catches.
        /// </summary>
        internal void Dispose()
        {
            foreach (Room AliveRoom in AliveRooms.Values.ToList())
            {
                AliveRoom.Dispose();
            }

            AliveRooms = null;
            RoomModels = null;
        }
    }
}

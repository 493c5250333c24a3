using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DuckEmulator.Security;
using DuckEmulator.HabboHotel.Outside.Habbos;
using DuckEmulator.HabboHotel.Outside.Furniture;
using DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Interfaces;

namespace DuckEmulator.HabboHotel.Outside.Rooms
{
    /// <summary>
    /// The live part of one room: its users by VirtualId, its items by id (the items rows of the
    /// room, read on construction) and the members holding rights in it.
    /// </summary>
    class RoomEngine
    {
        internal readonly uint RoomId;
        internal SecurityDictionary<uint, RoomUser> Users;
        internal SecurityDictionary<uint, Furni> Items;
        internal List<uint> UsersWithRights;
        internal uint UserPointer = 0;

        /// <summary>
        /// Both queries share one connection. A room with no rows ends up with empty collections.
        /// </summary>
        internal RoomEngine(uint RoomId)
        {
            this.RoomId = RoomId;
            Users = new SecurityDictionary<uint, RoomUser>();
            Items = new SecurityDictionary<uint, Furni>();
            UsersWithRights = new List<uint>();

            DataTable ItemsTable = null;
            DataTable RightsTable = null;
            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("SELECT id,user_id,room_id,base_id,x,y,z,rot,wall_pos,extra_data FROM items WHERE room_id = @roomid");
                dbClient.addParameter("roomid", RoomId);
                ItemsTable = dbClient.getTable();

                dbClient.setQuery("SELECT user_id FROM private_room_rights WHERE room_id = @roomid");
                dbClient.addParameter("roomid", RoomId);
                RightsTable = dbClient.getTable();
            }

            if (ItemsTable != null)
            {
                foreach (DataRow Row in ItemsTable.Rows)
                {
                    // Convert accepts any numeric column type, unlike the direct unboxing casts in
                    // ItemManager.
                    Furni Furni = new Furni(Convert.ToUInt32(Row["id"]), Convert.ToUInt32(Row["user_id"]), Convert.ToUInt32(Row["room_id"]),
                        Convert.ToUInt32(Row["base_id"]), Convert.ToInt32(Row["x"]), Convert.ToInt32(Row["y"]), Convert.ToInt32(Row["rot"]),
                        Convert.ToDouble(Row["z"]), Row["wall_pos"].ToString(), Row["extra_data"].ToString());
                    // Add throws if two rows share an id.
                    Items.Add(Furni.Id, Furni);
                }
            }

            if (RightsTable != null)
            {
                foreach (DataRow Row in RightsTable.Rows)
                {
                    UsersWithRights.Add(Convert.ToUInt32(Row["user_id"]));
                }
            }
        }

        /// <summary>
        /// The owner (by username) has every right; with OwnerOnly false, the members listed in
        /// private_room_rights have them too.
        /// </summary>
        internal bool HasRights(HabboData Habbo, bool OwnerOnly)
        {
            if (Habbo == null)
                return false;

            Room Room = DuckEnvironment.RoomManager.GetRoom(RoomId);
            // The owner is matched by username, ignoring case. If GetRoom finds no room, only the
            // rights list can grant.
            if (Room != null && Room.Owner.ToLower() == Habbo.Username.ToLower())
                return true;

            if (OwnerOnly)
                return false;

            // Reads the in-memory list, not private_room_rights.
            return UsersWithRights.Contains(Habbo.Id);
        }

        internal bool UserHasBanned(uint HabboId)
        {
            // Asks the database on each call, so a ban added with AddBan counts at once.
            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("SELECT user_id FROM room_bans WHERE room_id = @roomid AND user_id = @userid LIMIT 1");
                dbClient.addParameter("roomid", RoomId);
                dbClient.addParameter("userid", HabboId);
                return dbClient.getRow() != null;
            }
        }

        internal void AddBan(uint HabboId)
        {
            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("INSERT INTO room_bans (room_id,user_id) VALUES (@roomid,@userid)");
                dbClient.addParameter("roomid", RoomId);
                dbClient.addParameter("userid", HabboId);
                dbClient.runQuery();
            }
        }

        internal void UpdateVar(string Var, object Value)
        {
            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                // The column name is joined into the SQL text; the values are sent as parameters.
                dbClient.setQuery("UPDATE private_rooms SET " + Var.ToLower() + " = @value WHERE id = @roomid LIMIT 1");
                dbClient.addParameter("value", Value);
                dbClient.addParameter("roomid", RoomId);
                dbClient.runQuery();
            }
        }

        /// <summary>
        /// Same as the two-argument form; the flag is not read.
        /// </summary>
        internal void UpdateVar(string Var, object Value, bool Param)
        {
            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("UPDATE private_rooms SET " + Var.ToLower() + " = @param WHERE id = @roomid LIMIT 1");
                dbClient.addParameter("param", Value);
                dbClient.addParameter("roomid", RoomId);
                dbClient.runQuery();
            }
        }

        internal RoomUser GetUser(uint VirtualId)
        {
            RoomUser User;
            return Users.TryGetValue(VirtualId, out User) ? User : null;
        }

        internal bool HasUser(uint VirtualId)
        {
            return Users.ContainsKey(VirtualId);
        }

        internal RoomUser GetUserByHabboId(uint HabboId)
        {
            // First match in dictionary order, found by scanning every user.
            return Users.Values.FirstOrDefault(User => User.Habbo.Id == HabboId);
        }

        internal RoomUser GetUserByHabboName(string Username)
        {
            // Both sides are lowercased; a null Username throws NullReferenceException.
            return Users.Values.FirstOrDefault(User => User.Habbo.Username.ToLower() == Username.ToLower());
        }

        /// <summary>
        /// Stands the user on the model's door, turned the door's way, then tells the member's
        /// profile that it entered.
        /// </summary>
        internal void AddUser(RoomUser User)
        {
            // If GetRoom gives null, this throws NullReferenceException.
            RoomModel Model = DuckEnvironment.RoomManager.GetRoom(RoomId).RoomModel;
            User.Set(Model.DoorX, Model.DoorY, Model.DoorZ);
            User.RotHead = Model.DoorRot;
            User.RotBody = Model.DoorRot;

            // Add throws on a VirtualId already present. OnEnterRoom runs only after the Add
            // succeeds.
            Users.Add(User.VirtualId, User);
            User.Habbo.OnEnterRoom();
        }

        internal void RemoveUser(uint VirtualId)
        {
            Users.Remove(VirtualId);
        }

        internal Furni GetFurni(uint Id)
        {
            Furni Furni;
            return Items.TryGetValue(Id, out Furni) ? Furni : null;
        }

        internal List<Furni> GetFloorItems()
        {
            return Items.Values.Where(Furni => Furni.IsFloorItem).ToList();
        }

        internal List<Furni> GetWallItems()
        {
            return Items.Values.Where(Furni => Furni.IsWallItem).ToList();
        }

        /// <summary>
        /// The tiles a floor item covers, anchor included, for items larger than one tile; a
        /// one-tile item gives none. Width runs along X and length along Y, swapped at rotations 2
        /// and 6.
        /// </summary>
        internal Dictionary<int, AffectedTile> GetAffectedTiles(int Length, int Width, int X, int Y, int Rot)
        {
            Dictionary<int, AffectedTile> Tiles = new Dictionary<int, AffectedTile>();
            if (Length <= 1 && Width <= 1)
                return Tiles;

            // Example: width 2 and length 1 at (3,4) covers (3,4),(4,4) at rotation 0, and
            // (3,4),(3,5) at rotation 2.
            int SizeX = (Rot == 2 || Rot == 6) ? Length : Width;
            int SizeY = (Rot == 2 || Rot == 6) ? Width : Length;
            for (int i = 0; i < SizeX; i++)
            {
                for (int j = 0; j < SizeY; j++)
                {
                    // Keys run 0, 1, 2… in X-major order.
                    Tiles.Add(Tiles.Count, new AffectedTile(X + i, Y + j));
                }
            }
            return Tiles;
        }

        internal void Dispose()
        {
            // Iterates over a copy so that Users may change while users are disposed.
            foreach (RoomUser User in Users.Values.ToList())
            {
                User.Dispose();
            }
            Users.Clear();
            Items.Clear();
            UsersWithRights.Clear();
        }
    }
}

/*
 * Represents one furniture item. Its position, rotation, height, wall position and extra data are
 * held in fields. The static definition is looked up by BaseId through ItemManager, and the room
 * by RoomId through RoomManager. Set, SetRoom, UpdateOwner, UpdateStatus and SetWall (when asked)
 * update fields and write them to the items table at once. SerializeRoom and SerializeInventory
 * append the item to a ServerMessage in the room or inventory layout. SerializeUpdates wraps the
 * room state in a message that UpdateStatus broadcasts.
 */
using System;
using DuckEmulator.HabboHotel.Outside.Items;
using DuckEmulator.HabboHotel.Outside.Items.Triggers;
using DuckEmulator.HabboHotel.Outside.Messages.Types;
using DuckEmulator.HabboHotel.Outside.Rooms;
using DuckEmulator.HabboHotel.Outside.Rooms.Movement;

namespace DuckEmulator.HabboHotel.Outside.Furniture
{
    class Furni
    {
        internal readonly uint Id;
        internal uint UserId;
        internal uint RoomId;
        internal uint BaseId;

        internal int X;
        internal int Y;
        internal int Rotation;
        internal string ExtraData = "0";
        internal double Z = 0;
        internal string WallPos = "";

        /// <summary>
        /// Type "s" marks floor items and "i" wall items; each access looks the base item up again,
        /// and an item of any other type is neither.
        /// </summary>
        internal bool IsFloorItem => GetBaseItem().Type == "s";

        internal bool IsWallItem => GetBaseItem().Type == "i";

        /// <summary>
        /// Returns false for room id 0 without asking RoomManager; otherwise it is true only if
        /// RoomManager currently returns the room.
        /// </summary>
        internal bool InRoom
        {
            get
            {
                if (RoomId == 0) return false;
                return GetRoom() != null;
            }
        }

        /// <summary>
        /// Builds a new trigger object on each access from the lower-cased interaction type: "gate"
        /// gives GateTrigger and anything else gives DefaultTrigger.
        /// </summary>
        internal TriggerStruct Interactor
        {
            get
            {
                switch (GetBaseItem().InteractionType.ToLower())
                {
                    case "gate":
                        return new GateTrigger();

                    default:
                        return new DefaultTrigger();
                }
            }
        }

        /// <summary>
        /// Returns the tile one step in the facing direction: rotation 0 gives Y-1, 2 gives X+1, 4
        /// gives Y+1 and 6 gives X-1. An item at (3,5) with rotation 2 gives (4,5). Any other
        /// rotation returns the item's own tile.
        /// </summary>
        internal Coord SquareInFront
        {
            get
            {
                Coord Point = new Coord(X, Y);

                if (Rotation == 0)
                {
                    Point.Y -= 1;
                }
                else if (Rotation == 2)
                {
                    Point.X += 1;
                }
                else if (Rotation == 4)
                {
                    Point.Y += 1;
                }
                else if (Rotation == 6)
                {
                    Point.X -= 1;
                }

                return Point;
            }
        }

        internal Furni(uint Id, uint UserId, uint RoomId, uint BaseId, int X, int Y, int Rotation, double Z, string WallPos, string ExtraData)
        {
            this.Id = Id;
            this.UserId = UserId;
            this.RoomId = RoomId;
            this.BaseId = BaseId;

            this.Rotation = Rotation;
            this.X = X;
            this.Y = Y;

            this.Z = Z;
            this.WallPos = WallPos;
            this.ExtraData = ExtraData;
        }

        /// <summary>
        /// Updates the fields first, then writes x, y, z, rotation and the current RoomId to the
        /// row in one statement.
        /// </summary>
        internal void Set(int X, int Y, double Z, int Rot)
        {
            this.X = X;
            this.Y = Y;

            this.Z = Z;
            this.Rotation = Rot;

            // Z is formatted with the current culture and any comma is replaced by a dot, so 1,5
            // under a comma-decimal culture is stored as 1.5.
            string Height = Z.ToString().Replace(',', '.');

            using (var dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.runFastQuery("UPDATE items SET x='" + X + "',y='" + Y + "',z='" + Height + "', rot='" + Rot + "',room_id = '" + RoomId + "' WHERE id = '" + Id + "' LIMIT 1");
            }
        }

        internal void SetRoom(uint ID)
        {
            this.RoomId = ID;

            using (var dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.runFastQuery("UPDATE items SET room_id = '" + RoomId + "' WHERE id = '" + Id + "' LIMIT 1");
            }
        }

        internal void SetWall(string Pos, bool InDb)
        {
            WallPos = Pos;

            if (InDb)
            {
                using (var dbClient = DuckEnvironment.GetAdapter())
                {
                    // Quotes and backslashes in the wall position pass through Escape before going
                    // into the quoted SQL value.
                    dbClient.runFastQuery("UPDATE items SET wall_pos = '" + Escape(WallPos) + "' WHERE id = '" + Id + "' LIMIT 1");
                }
            }
        }

        internal void UpdateOwner(uint NewOwner)
        {
            UserId = NewOwner;

            using (var dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.runFastQuery("UPDATE items SET user_id = '" + UserId + "' WHERE id = '" + Id + "' LIMIT 1");
            }
        }

        /// <summary>
        /// Floor items write the id, sprite, X, Y, rotation, Z with a dot, a false flag, the extra
        /// data and -1. Wall items write the id as a string, the sprite, the wall position and the
        /// extra data. Both end with a false flag, and an item of neither type writes only that
        /// flag.
        /// </summary>
        internal void SerializeRoom(ServerMessage Message)
        {
            if (IsFloorItem)
            {
                Message.AppendUInt(Id);
                Message.AppendUInt(GetBaseItem().SpriteId);
                Message.AppendInt32(X);
                Message.AppendInt32(Y);
                Message.AppendInt32(Rotation);

                Message.AppendStringWithBreak(Z.ToString().Replace(',', '.'));
                Message.AppendBoolean(false);
                Message.AppendStringWithBreak(ExtraData);
                Message.AppendInt32(-1);
            }
            else if (IsWallItem)
            {
                Message.AppendStringWithBreak(Convert.ToString(Id));
                Message.AppendUInt(GetBaseItem().SpriteId);
                Message.AppendStringWithBreak(WallPos);
                // For post-it items only the text before the first space of ExtraData is sent, so
                // "abc def" sends "abc".
                Message.AppendStringWithBreak(GetBaseItem().InteractionType.ToLower() == "postit" ? ExtraData.Split(' ')[0] : ExtraData);
            }

            Message.AppendBoolean(false);
        }

        /// <summary>
        /// Writes the id, the upper-cased type letter, the id again and the sprite, then a number
        /// chosen from the sprite name. Checked in order, it is 3 if the name contains "a2", 2 for
        /// "wallpaper", 4 for "landscape" and 0 otherwise. Floor items ("s") get an extra empty
        /// string and -1 at the end.
        /// </summary>
        internal void SerializeInventory(ServerMessage Message)
        {
            Message.AppendUInt(Id);
            Message.AppendStringWithBreak(GetBaseItem().Type.ToUpper());
            Message.AppendUInt(Id);
            Message.AppendUInt(GetBaseItem().SpriteId);
            if (GetBaseItem().SpriteName.Contains("a2"))
            {
                Message.AppendInt32(3);
            }
            else if (GetBaseItem().SpriteName.Contains("wallpaper"))
            {
                Message.AppendInt32(2);
            }
            else if (GetBaseItem().SpriteName.Contains("landscape"))
            {
                Message.AppendInt32(4);
            }
            else
            {
                Message.AppendInt32(0);
            }
            Message.AppendStringWithBreak("");
            Message.AppendBoolean(false);
            Message.AppendBoolean(true);
            Message.AppendBoolean(true);
            Message.AppendBoolean(false);
            Message.AppendInt32(-1);
            if (GetBaseItem().Type.ToLower() == "s")
            {
                Message.AppendStringWithBreak("");
                Message.AppendInt32(-1);
            }
        }

        /// <summary>
        /// Floor items get a message initialised with 88 that carries only the id and extra data;
        /// every other item, wall items included, gets 85 with the full room serialization.
        /// </summary>
        internal ServerMessage SerializeUpdates()
        {
            var Message = new ServerMessage();

            if (IsFloorItem)
            {
                Message.Init(88);
                Message.AppendStringWithBreak(Convert.ToString(Id));
                Message.AppendStringWithBreak(ExtraData);
            }
            else
            {
                Message.Init(85);
                SerializeRoom(Message);
            }

            return Message;
        }

        /// <summary>
        /// Does nothing unless the item is in a loaded room. Otherwise it saves the escaped
        /// ExtraData and broadcasts SerializeUpdates, so callers set ExtraData before calling it.
        /// </summary>
        internal void UpdateStatus()
        {
            if (!InRoom) return;

            using (var dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.runFastQuery("UPDATE items SET extra_data = '" + Escape(ExtraData) + "' WHERE id = '" + Id + "' LIMIT 1");
            }

            GetRoom().BroadcastResponse(SerializeUpdates());
        }

        internal Item GetBaseItem()
        {
            return DuckEnvironment.ItemManager.GetItem(BaseId);
        }
        internal Room GetRoom()
        {
            return DuckEnvironment.RoomManager.GetRoom(RoomId);
        }

        /// <summary>
        /// Doubles backslashes before escaping quotes, so the backslash added for a quote is not
        /// doubled again: it's becomes it\'s. Null becomes an empty string.
        /// </summary>
        private static string Escape(string Value)
        {
            if (Value == null) return "";
            return Value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}

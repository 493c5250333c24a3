/*
 * Keeps one room's state and turns it into client messages. The walkable grid and height map come
 * from the room model's text lines, with furniture, users and the door laid over them. Floor and
 * wall placement, removal, height lookups and roller moves all read and write the RoomEngine's
 * item and user collections. GenerateMatrix reruns after each change to floor furniture.
 * ThrowAlive must run before any method that touches RoomEngine, since that field is null until
 * then and Dispose sets it back to null. SerializeBefore and then SerializeInLine send a joining
 * client everything it needs, in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DuckEmulator.Security;
using DuckEmulator.HabboHotel.Outside.Furniture;
using DuckEmulator.HabboHotel.Outside.Messages;
using DuckEmulator.HabboHotel.Outside.Messages.Types;
 
namespace DuckEmulator.HabboHotel.Outside.Rooms
{
    /// <summary>
    /// Methods that need RoomEngine either check IsAlive first or assume ThrowAlive has already
    /// run; GenerateMatrix, the height lookups and GetFurnisOnTile make no such check.
    /// </summary>
    class Room
    {
        internal readonly uint Id;
        internal string Name, Description, Owner, Model;
        internal string Password = "";
        internal bool HideWalls = false, AllowPets = false, AllowPetsEat = false, AllowWalkthough = false;
        internal int WallType = 0, FloorType = 0,
                     RoomScore = 0,
                     State = 0, Category = 0, MaxUsers = 25,
                     IdleTime = 0;
        /// <summary>
        /// Indexed [X, Y]; true means a user may stand there. It is rebuilt by GenerateMatrix and
        /// copied by GetMatrix.
        /// </summary>
        internal bool[,] Matrix;
        /// <summary>
        /// Indexed [X, Y]; holds the ground height from the model's digits, with the door tile set
        /// to the model's DoorZ.
        /// </summary>
        internal double[,] HeightMap;
        /// <summary>
        /// Filled by splitting the comma-separated tag string, so an empty string gives a list with
        /// one empty tag, and it is sent to the navigator in that order.
        /// </summary>
        internal List<string> Tags;
        /// <summary>
        /// "0.0" is the value SerializeBefore treats as unset for wallpaper and floor; the
        /// landscape is sent whatever its value.
        /// </summary>
        internal string Landscape = "0.0", Wallpaper = "0.0", Floor = "0.0";
        internal SecurityTimer RollerTimer = null;
        /// <summary>
        /// Each roller tick broadcasts these entries; DoRollers does not clear this list.
        /// </summary>
        internal SecurityList<UserRoller> UserRollers;
        /// <summary>
        /// Filled by CheckRollers on each tick, broadcast, then replaced with an empty list at the
        /// end of DoRollers.
        /// </summary>
        internal SecurityList<FurniRoller> FurniRollers;
        /// <summary>
        /// Each key/value pair goes out as a 485 message, key first and then value, to every client
        /// that joins.
        /// </summary>
        internal SecurityDictionary<uint, uint> Effects;
        internal const ushort ROLLER_SPEED = 2;
        internal RoomEvent Event = null;
        internal RoomIcon Icon = null;

        internal RoomEngine RoomEngine = null;

        /// <summary>
        /// Trading is reported as allowed only for category 0.
        /// </summary>
        internal bool Cantrade { get { return Category == 0; } }
        /// <summary>
        /// Reports 0 for a room whose RoomEngine has not been created or has been disposed.
        /// </summary>
        internal int UserCount { get { if (RoomEngine != null) return RoomEngine.Users.Count; else return 0; } }
        /// <summary>
        /// Looks the model up by its lower-cased name on every access, so Model must not be null.
        /// </summary>
        internal RoomModel RoomModel { get { return DuckEnvironment.RoomManager.RoomModel(Model.ToLower()); } }
        internal bool IsAlive { get { return RoomEngine != null; } }
        internal bool HasEvent { get { return Event != null; } }
        internal Room(uint Id, string Name,
                            string Owner,
                            string Model, bool HideWalls, int WallType,
                            int FloorType, int RoomScore, string Description, string Landscape,
                            string Wallpaper, string Floor, int State, string Password, int MaxUsers,
                            int Category, string Tags, int ForeGround, int BackGround, string IconItems, 
                            bool AllowPets, bool AllowPetsEat, bool AllowWalkthough
                            )
        {
            this.Id = Id;
            this.Name = Name;
            this.Owner = Owner;
            this.Model = Model;
            this.HideWalls = HideWalls;
            this.WallType = WallType;
            this.FloorType = FloorType;
            this.RoomScore = RoomScore;
            this.Description = Description;
            this.Landscape = Landscape;
            this.Wallpaper = Wallpaper;
            this.Floor = Floor;
            this.State = State;
            this.Password = Password;
            this.MaxUsers = MaxUsers;
            this.Category = Category;

            // "a,b" becomes ["a", "b"]; no trimming or removal of empty entries is done.
            this.Tags = Tags.Split(',').ToList();

            this.AllowPets = AllowPets;
            this.AllowPetsEat = AllowPetsEat;
            this.AllowWalkthough = AllowWalkthough;
            // The icon is built from the same room id, so it serializes after the navigator
            // fields.
            this.Icon = new RoomIcon(Id, ForeGround, BackGround, IconItems);
        }

        /// <summary>
        /// Rebuilds Matrix and HeightMap in three layers: model tiles, then floor furniture, then
        /// users, with the door forced open at the end. Reads RoomEngine, so it must not run before
        /// ThrowAlive.
        /// </summary>
        internal void GenerateMatrix()
        {
            Matrix = new bool[RoomModel.MaxX, RoomModel.MaxY];
            HeightMap = new double[RoomModel.MaxX, RoomModel.MaxY];
            // Each model line holds one character per X column, so line Y must be at least MaxX
            // characters long.
            for (int Y = 0; Y < RoomModel.MaxY; Y++)
            {
                for (int X = 0; X < RoomModel.MaxX; X++)
                {
                    // Only a single character is parsed, so heights run from 0 to 9. Any other
                    // character is a blocked tile with height 0. For example, the line "01x" gives
                    // heights 0 and 1 for X=0 and X=1, and blocks X=2.
                    string Item = RoomModel.Lines[Y].Substring(X, 1);
                    int Height;
                    if (Int32.TryParse(Item, out Height))
                    {
                        HeightMap[X, Y] = Height + 0d;
                        Matrix[X, Y] = true;
                    }else {
                        Matrix[X, Y] = false;
                        HeightMap[X, Y] = 0d;
                    }
                }
            }
            // Items are applied in RoomEngine order, so where two items share a tile the later
            // one's rule decides that tile.
            foreach (DuckEmulator.HabboHotel.Outside.Furniture.Furni Furni in RoomEngine.GetFloorItems())
            {
                Dictionary<int, AffectedTile> Block = RoomEngine.GetAffectedTiles(Furni.GetBaseItem().Length, Furni.GetBaseItem().Width, Furni.X, Furni.Y, Furni.Rotation);
                foreach (AffectedTile Tile in Block.Values.ToList())
                {
                    // Walkable items open their tiles even over a blocked model character. Gates
                    // follow their state, and all other furniture blocks.
                    if (Furni.GetBaseItem().CanWalk)
                    {
                        Matrix[Tile.X, Tile.Y] = true;
                    }else if (Furni.GetBaseItem().InteractionType.ToLower() == "gate")
                    {
                        int Status;
                        // A gate whose ExtraData is not a number counts as state 0, which is closed.
                        if(!Int32.TryParse(Furni.ExtraData, out Status))
                        {
                            Status = 0;
                        }
                        // Only an ExtraData of exactly 1 opens the gate; 0, 2 or text all keep it
                        // closed.
                        if (Status == 1)
                        {
                            Matrix[Tile.X, Tile.Y] = true;
                        }else
                        {
                            Matrix[Tile.X, Tile.Y] = false;
                        }
                    }else
                    {
                        Matrix[Tile.X, Tile.Y] = false;
                    }
                }
                // The origin tile gets the same rule again, so it is set even when the
                // affected-tile list leaves it out.
                if (Furni.GetBaseItem().CanWalk)
                {
                    Matrix[Furni.X, Furni.Y] = true;
                }
                else if (Furni.GetBaseItem().InteractionType.ToLower() == "gate")
                {
                    int Status;
                    if (!Int32.TryParse(Furni.ExtraData, out Status))
                    {
                        Status = 0;
                    }
                    if (Status == 1)
                    {
                        Matrix[Furni.X, Furni.Y] = true;
                    }
                    else
                    {
                        Matrix[Furni.X, Furni.Y] = false;
                    }
                }
                else
                {
                    Matrix[Furni.X, Furni.Y] = false;
                }
            }

            // Users block their own tiles unless walkthrough is allowed, which lets paths route
            // around standing users.
            if (!AllowWalkthough)
            {
                foreach(RoomUser User in RoomEngine.Users.Values.ToList())
                {
                    Matrix[User.X, User.Y] = false;
                }
            }

            // Set last so that no furniture or user can close the door tile, and its height always
            // comes from the model.
            Matrix[RoomModel.DoorX, RoomModel.DoorY] = true;
            HeightMap[RoomModel.DoorX, RoomModel.DoorY] = RoomModel.DoorZ;
        }

        /// <summary>
        /// Seats can only be a final step, never walked through. The first seat found on the tile
        /// decides at once, even when a blocking item shares the tile. A gate's tile is left to the
        /// matrix, which is open while the gate's state is 1.
        /// </summary>
        internal bool CanWalk(int X, int Y, bool LastStep)
        {
            // Out-of-grid coordinates are refused before any array access.
            if (X < 0 || Y < 0 || X >= RoomModel.MaxX || Y >= RoomModel.MaxY)
            {
                return false;
            }
            List<DuckEmulator.HabboHotel.Outside.Furniture.Furni> Furnis = GetFurnisOnTile(X, Y);
            foreach (DuckEmulator.HabboHotel.Outside.Furniture.Furni Furni in Furnis)
            {
                if (Furni.GetBaseItem().CanSit && LastStep)
                {
                    return true;
                }else if (Furni.GetBaseItem().CanSit && !LastStep)
                {
                    return false;
                }
                // Any non-walkable, non-gate item returns false at once, whatever the matrix says.
                // Walkable items and gates fall through to the matrix check.
                if (!Furni.GetBaseItem().CanWalk && Furni.GetBaseItem().InteractionType.ToLower() != "gate")
                {
                    return false;
                }
            }
            // Reached only when no item on the tile settled the answer. This covers both an empty
            // tile and one with only walkable items or gates.
            return Matrix[X, Y];
            
        }

        /// <summary>
        /// Sums the ground height with the heights of every non-seat floor item covering the tile.
        /// An item's height is added once for each of its affected tiles that equals (X, Y), and
        /// once more when its origin is (X, Y).
        /// </summary>
        internal double GetAffectedHeight(int X, int Y)
        {
            double Height = 0d;
            // An out-of-range tile throws, which is caught so that the base height stays 0.
            try { Height = HeightMap[X, Y]; }
            catch { }
            foreach (DuckEmulator.HabboHotel.Outside.Furniture.Furni Furni in RoomEngine.GetFloorItems())
            {
                if (Furni.GetBaseItem().CanSit)
                {
                    continue;
                }
                Dictionary<int, AffectedTile> Block = RoomEngine.GetAffectedTiles(Furni.GetBaseItem().Length, Furni.GetBaseItem().Width, Furni.X, Furni.Y, Furni.Rotation);
                foreach(AffectedTile Tile in Block.Values.ToList()){
                    if (Tile.X == X && Tile.Y == Y)
                    {
                        Height += Furni.GetBaseItem().Height;
                    }
                }
                if (Furni.X == X && Furni.Y == Y)
                {
                    Height += Furni.GetBaseItem().Height;
                }
            }
            return Height;
        }

        /// <summary>
        /// Computes the height at which an item lands on (X, Y). The item being moved, given by
        /// FurniId, is left out so it does not count itself. Seats are also skipped, and only items
        /// whose origin is exactly (X, Y) count.
        /// </summary>
        internal double GetAffectedHeight(int X, int Y, uint FurniId)
        {
            double Height = 0d;
            try { Height = HeightMap[X, Y]; }
            catch { }
            foreach (DuckEmulator.HabboHotel.Outside.Furniture.Furni Furni in GetFurnisOnTile(X, Y))
            {
                if (Furni.GetBaseItem().CanSit || Furni.Id == FurniId)
                {
                    continue;
                }
                // Example: ground 1 and one stackable item of height 0.5 with its origin here
                // gives 1.5; an item covering the tile only through its length or width adds
                // nothing.
                if(Furni.X == X && Furni.Y == Y)
                {
                    Height += Furni.GetBaseItem().Height;
                }
            }
            return Height;
        }

        /// <summary>
        /// Returns the standing height on a tile from the last item GetFurnisOnTile lists there.
        /// For a seat this is the seat's own Z. For anything else it is the ground plus that item's
        /// height, not its Z.
        /// </summary>
        internal double GetAffectedAbsuluteHeight(int X, int Y)
        {
            double Height = 0d;
            try { Height = HeightMap[X, Y]; }
            catch { }
            List<DuckEmulator.HabboHotel.Outside.Furniture.Furni> Furnis = GetFurnisOnTile(X, Y);
            if (Furnis.Count > 0)
            {
                // The last entry depends on RoomEngine.Items enumeration order, not on which item
                // is stacked highest.
                if (Furnis[Furnis.Count - 1].GetBaseItem().CanSit)
                {
                    return Furnis[Furnis.Count - 1].Z;
                }
                else
                {
                    return Height + Furnis[Furnis.Count - 1].GetBaseItem().Height;
                }
            }
            return Height;
        }
        /// <summary>
        /// Builds a per-path copy so the shared Matrix is not changed. In the copy, the tiles of
        /// every seat on the goal tile are opened, so a path may end on a chair that GenerateMatrix
        /// blocked.
        /// </summary>
        internal bool[,] GetMatrix(int GoalX, int GoalY)
        {
            bool[,] Matrix = new bool[RoomModel.MaxX, RoomModel.MaxY];
            for (int Y = 0; Y < RoomModel.MaxY; Y++)
            {
                for (int X = 0; X < RoomModel.MaxX; X++)
                {
                     Matrix[X, Y] = this.Matrix[X, Y];
                }
            }
            List<DuckEmulator.HabboHotel.Outside.Furniture.Furni> Furnis = GetFurnisOnTile(GoalX, GoalY);
            foreach (DuckEmulator.HabboHotel.Outside.Furniture.Furni Furni in Furnis)
            {
                if (Furni.GetBaseItem().CanSit)
                {
                    // The seat's origin and all its affected tiles are opened, not only the goal
                    // tile, so a multi-tile seat can be reached from any of its tiles.
                    Matrix[Furni.X, Furni.Y] = true;
                    Dictionary<int, AffectedTile> Block = RoomEngine.GetAffectedTiles(Furni.GetBaseItem().Length, Furni.GetBaseItem().Width, Furni.X, Furni.Y, Furni.Rotation);
                    foreach (AffectedTile Tile in Block.Values.ToList())
                    {
                        Matrix[Tile.X, Tile.Y] = true;
                    }
                }
            }
            return Matrix;
        }
        /// <summary>
        /// Writes one navigator entry. With Events true and an event running, the event's name,
        /// description, category, time and tags replace the room's own; otherwise the room's data
        /// is used. Both branches write the same field order, and the icon and a trailing true are
        /// appended after either one.
        /// </summary>
        internal void SerializeNavigator(ServerMessage Message, bool Events)
        {
            Message.AppendUInt(Id);
            if (!Events || !HasEvent)
            {
               // The leading boolean tells the client which layout follows: false for room data,
               // true for event data.
               Message.AppendBoolean(false);
            Message.AppendStringWithBreak(this.Name);
            Message.AppendStringWithBreak(this.Owner);
            Message.AppendInt32(this.State);
            Message.AppendInt32(this.UserCount);
            Message.AppendInt32(this.MaxUsers);
            Message.AppendStringWithBreak(this.Description);
            Message.AppendBoolean(Cantrade);
            Message.AppendBoolean(true);

            Message.AppendInt32(RoomScore);
            Message.AppendInt32(Category);
            // An empty string takes the slot where the event branch writes the event time.
            Message.AppendStringWithBreak("");
            Message.AppendInt32(Tags.Count);
            foreach (string Tag in Tags)
            {
                Message.AppendStringWithBreak(Tag);
            }


            }
            else if (Events && this.HasEvent)
            {
                Message.AppendBoolean(true);
                Message.AppendStringWithBreak(Event.Name);
                Message.AppendStringWithBreak(Owner);
                Message.AppendInt32(State);
                Message.AppendInt32(UserCount);
                Message.AppendInt32(MaxUsers);
                Message.AppendStringWithBreak(Event.Description);
                Message.AppendBoolean(Cantrade);
                Message.AppendBoolean(true);
                Message.AppendInt32(RoomScore);
                Message.AppendInt32(Event.Category);
                Message.AppendStringWithBreak(Event.GetTime());
                Message.AppendInt32(Event.Tags.Count);
                foreach (string Tag in Event.Tags)
                {
                    Message.AppendStringWithBreak(Tag);
                }
            }
            Icon.Serialize(Message);
            
            Message.AppendBoolean(true);
        }

        /// <summary>
        /// Prefixes an int of 1 and always passes Events false, so room-data messages carry the
        /// room's own name and tags even during an event.
        /// </summary>
        internal void SerializeRoomData(ServerMessage Message)
        { 
            Message.AppendInt32(1);
            
            SerializeNavigator(Message, false);
        }
        
        /// <summary>
        /// Message 31 carries the model through SerializeRelative, and message 470 through
        /// Serialize; both read the model at call time.
        /// </summary>
        internal ServerMessage SerializeReliativeMap()
        {
            ServerMessage Message = new ServerMessage(31);
            RoomModel.SerializeRelative(Message);
            return Message;
        }
        internal ServerMessage SerializeAlternativeMap()
        {
            ServerMessage Message = new ServerMessage(470);
            RoomModel.Serialize(Message);
            return Message;
        }
        /// <summary>
        /// Writes the user count and then each user, using a snapshot so changes during the loop do
        /// not break enumeration.
        /// </summary>
        internal ServerMessage SerializeUsers()
        {
            ServerMessage Message = new ServerMessage(28);
            Message.AppendInt32(RoomEngine.Users.Count);
            foreach (RoomUser User in RoomEngine.Users.Values.ToList())
            {
                User.Serialize(Message);
            }
            return Message;
        }

        /// <summary>
        /// Uses the same message id and layout as SerializeUsers with a count of 1, so a single
        /// joining user can be broadcast in the same format.
        /// </summary>
        internal ServerMessage SerializeUser(RoomUser User)
        {
            ServerMessage Message = new ServerMessage(28);
            Message.AppendInt32(1);
            User.Serialize(Message);
            return Message;
        }

        /// <summary>
        /// GetWallItems is called twice, so the count and the loop assume the set does not change
        /// between the calls.
        /// </summary>
        internal ServerMessage SerializeWallItems()
        {
            ServerMessage Message = new ServerMessage(45);
            Message.AppendInt32(RoomEngine.GetWallItems().Count);
            foreach (DuckEmulator.HabboHotel.Outside.Furniture.Furni Furni in RoomEngine.GetWallItems())
            {
                Furni.SerializeRoom(Message);
            }
            return Message;
        }

        internal ServerMessage SerializeFloorItems()
        {
            ServerMessage Message = new ServerMessage(32);
            Message.AppendInt32(RoomEngine.GetFloorItems().Count);
            foreach (DuckEmulator.HabboHotel.Outside.Furniture.Furni Furni in RoomEngine.GetFloorItems())
            {
                Furni.SerializeRoom(Message);
            }
            return Message;
        }
        /// <summary>
        /// Sends the first part of the room entry to one client: a path string built from the room
        /// id, then wallpaper and floor only when set, then the landscape, the model name with the
        /// id, the score and the event. SerializeInLine sends the rest.
        /// </summary>
        internal void SerializeBefore(MessageHandler MessageHandler)
        {
            ServerMessage GetGroupListRoomId = new ServerMessage(166);
            GetGroupListRoomId.AppendStringWithBreak("/client/private/" + Id + "/id");
            MessageHandler.SendResponse(GetGroupListRoomId);


            if (Wallpaper != "0.0")
            {
                ServerMessage RoomEffect = new ServerMessage(46);
                RoomEffect.AppendStringWithBreak("wallpaper");
                RoomEffect.AppendStringWithBreak(Wallpaper);
                MessageHandler.SendResponse(RoomEffect);
            }
            if (Floor != "0.0")
            {
                ServerMessage RoomEffect = new ServerMessage(46);
                RoomEffect.AppendStringWithBreak("floor");
                RoomEffect.AppendStringWithBreak(Floor);
                MessageHandler.SendResponse(RoomEffect);
            }

            ServerMessage LandscapeEffect = new ServerMessage(46);
            LandscapeEffect.AppendStringWithBreak("landscape");
            LandscapeEffect.AppendStringWithBreak(Landscape);
            MessageHandler.SendResponse(LandscapeEffect);

            ServerMessage RoomReady = new ServerMessage(69);
            RoomReady.AppendStringWithBreak(Model);
            RoomReady.AppendUInt(Id);
            MessageHandler.SendResponse(RoomReady);

            ServerMessage RoomScore = new ServerMessage(345);
            // The real score is shown only to users who have rated the room or who pass
            // HasRights(habbo, true); everyone else gets -1.
            RoomScore.AppendInt32(MessageHandler.GetClient().GetHabbo().RatedRooms.Contains(Id) || this.RoomEngine.HasRights(MessageHandler.GetClient().GetHabbo(), true) == true ? this.RoomScore : -1);
            MessageHandler.SendResponse(RoomScore);
            
            ServerMessage RoomEvent = new ServerMessage(370);
            if (HasEvent)
            {
                Event.Serialize(RoomEvent);
            }else {
                // "-1" in message 370 stands for no event; DropEvent sends the same value.
                RoomEvent.AppendStringWithBreak("-1");
            }
            MessageHandler.SendResponse(RoomEvent);
        }

        /// <summary>
        /// Does nothing when there is no event. Otherwise it clears the event and tells everyone in
        /// the room with the same no-event message used in SerializeBefore.
        /// </summary>
        internal void DropEvent()
        {
            if (!HasEvent)
            {
                return;
            }
            Event = null;
            ServerMessage Message = new ServerMessage(370);
            Message.AppendStringWithBreak("-1");
            BroadcastResponse(Message);
        }

        /// <summary>
        /// Sends the joining client the users already present and their dance, sleep and effect
        /// states, then the room-level effects, floor and wall items, and only then adds the
        /// client's own user. After that come the wall settings, rights, room data and all
        /// statuses.
        /// </summary>
        internal void SerializeInLine(MessageHandler MessageHandler)
        {
            if (MessageHandler.GetClient().GetHabbo() == null)
                return;

            MessageHandler.SendResponse(SerializeUsers());
            foreach (RoomUser User in RoomEngine.Users.Values.ToList())
            {
                // A null entry in the users snapshot is skipped rather than serialized.
                if (User == null)
                {
                    continue;
                }
                if (User.IsDancing)
                {
                    ServerMessage Dance = new ServerMessage(480);
                    Dance.AppendUInt(User.VirtualId);
                    Dance.AppendInt32(User.DanceId);
                    MessageHandler.SendResponse(Dance);
                }
                if (User.Asleep)
                {
                    ServerMessage Sleeping = new ServerMessage(486);
                    Sleeping.AppendUInt(User.VirtualId);
                    Sleeping.AppendBoolean(true);
                    MessageHandler.SendResponse(Sleeping);
                }
                // Effect messages need the user's client, Habbo and effects table to all exist; a
                // current effect id of 0 sends nothing.
                if (User.GetClient() != null && User.GetClient().GetHabbo() != null)
                {
                    if (User.GetClient().GetHabbo().GetEffectsTable() != null)
                    {
                        if (User.GetClient().GetHabbo().GetEffectsTable().CurrentEffectId != 0)
                        {
                            ServerMessage EffectMessage = new ServerMessage(485);
                            EffectMessage.AppendUInt(User.VirtualId);
                            EffectMessage.AppendUInt(User.GetClient().GetHabbo().GetEffectsTable().CurrentEffectId);
                            MessageHandler.SendResponse(EffectMessage);
                        }
                    }
                }
               
            }
            foreach (KeyValuePair<uint, uint> Effect in Effects)
            {
                ServerMessage Response = new ServerMessage(485);
                Response.AppendUInt(Effect.Key);
                Response.AppendUInt(Effect.Value);
                MessageHandler.SendResponse(Response);
            }
            ServerMessage Message = new ServerMessage(30);
            Message.AppendBoolean(false);
            MessageHandler.SendResponse(Message);

            MessageHandler.SendResponse(SerializeFloorItems());
            MessageHandler.SendResponse(SerializeWallItems());

            // The new user is added after the existing users are sent. AddUserToRoom broadcasts
            // that user to the whole room, including the joining client, so it is not in the
            // earlier list twice.
            RoomUser NewUser = AddUserToRoom(MessageHandler.GetClient().GetHabbo());
            if (NewUser != null)
            {
                if (NewUser.GetClient() != null && NewUser.GetClient().GetHabbo() != null)
                {
                    if (NewUser.GetClient().GetHabbo().GetEffectsTable() != null)
                    {
                        if (NewUser.GetClient().GetHabbo().GetEffectsTable().CurrentEffectId != 0)
                        {
                            ServerMessage EffectMessage = new ServerMessage(485);
                            EffectMessage.AppendUInt(NewUser.VirtualId);
                            EffectMessage.AppendUInt(NewUser.GetClient().GetHabbo().GetEffectsTable().CurrentEffectId);
                            MessageHandler.SendResponse(EffectMessage);
                        }
                    }
                }
            }

            ServerMessage WallSettings = new ServerMessage(472);
            WallSettings.AppendBoolean(this.HideWalls);
            WallSettings.AppendInt32(this.WallType);
            WallSettings.AppendInt32(this.FloorType);
            MessageHandler.SendResponse(WallSettings);


            ServerMessage RoomRights = new ServerMessage(471);
            RoomRights.AppendBoolean(true);
            RoomRights.AppendUInt(MessageHandler.GetClient().GetHabbo().Id);
            // The boolean is the same HasRights(habbo, true) check that AddUserToRoom uses for the
            // useradmin status.
            RoomRights.AppendBoolean(this.RoomEngine.HasRights(MessageHandler.GetClient().GetHabbo(), true));
            MessageHandler.SendResponse(RoomRights);

            ServerMessage RoomData = new ServerMessage(454);
            SerializeRoomData(RoomData);
            MessageHandler.SendResponse(RoomData);

            // Sent last, after the new user has been added, so the status list includes the
            // joining user.
            MessageHandler.SendResponse(SerializeStatusses());
        }

        internal ServerMessage SerializeStatusses()
        {
            ServerMessage Message = new ServerMessage(34);
            Message.AppendInt32(RoomEngine.Users.Count);
            foreach (RoomUser User in RoomEngine.Users.Values.ToList())
            {
                User.SerializeStatus(Message);
            }
            return Message;
        }


        /// <summary>
        /// Same id and layout as SerializeStatusses with a count of 1, for sending a single user's
        /// status change.
        /// </summary>
        internal ServerMessage SerializeStatus(RoomUser User)
        {
            ServerMessage Message = new ServerMessage(34);
            Message.AppendInt32(1);
            User.SerializeStatus(Message);
            return Message;
        }
        /// <summary>
        /// Returns null, adding nothing, when the room is not alive, Habbo is null, or that Habbo
        /// already has a user here, so a Habbo is never added twice. Otherwise it takes the next
        /// virtual id, sets rights status and messages, registers the user, and broadcasts it.
        /// </summary>
        internal RoomUser AddUserToRoom(DuckEmulator.HabboHotel.Outside.Habbos.HabboData Habbo)
        {
            if (!this.IsAlive || Habbo == null || RoomEngine.GetUserByHabboId(Habbo.Id) != null)
            {
                return null;
            }
            // UserPointer is post-incremented, so each new user in this engine gets a new virtual
            // id starting from its current value.
            RoomUser User = new RoomUser(RoomEngine.UserPointer++, Habbo, this.Id);
            // HasRights(habbo, true) gives the useradmin status and messages 42 and 47. Passing
            // only HasRights(habbo, false) gives message 42 and an empty flatctrl value. Users
            // with neither get no flatctrl status.
            if (RoomEngine.HasRights(Habbo, true))
            {
                User.Statusses.Add("flatctrl", "useradmin");
                Habbo.SendResponse(new ServerMessage(42));
                Habbo.SendResponse(new ServerMessage(47));
            }
            else if (RoomEngine.HasRights(Habbo, false))
            {
                Habbo.SendResponse(new ServerMessage(42));
                User.Statusses.Add("flatctrl", "");
            }
            RoomEngine.AddUser(User);
            BroadcastResponse(SerializeUser(User));
            return User;
        }

        /// <summary>
        /// Id here is the user's virtual id, as KickUser passes VirtualId. When HotelView is true,
        /// the client is also sent out of the room and notified, plus a kick notice if HasKicked
        /// was set.
        /// </summary>
        internal void RemoveUserFromRoom(uint Id, bool HotelView)
        {
            if (!this.IsAlive)
            {
                return;
            }
            if (!RoomEngine.HasUser(Id))
                return;
            RoomUser User = RoomEngine.GetUser(Id);
            if (User == null)
            {
                return;
            }

            if (HotelView)
            {
                if (User.HasKicked)
                {
                    ServerMessage Message = new ServerMessage(33);
                    // This is sent only when the user was marked as kicked with a notice, through
                    // KickUser's Notif.
                    Message.AppendInt32(4008);
                    User.GetClient().GetMessageHandler().SendResponse(Message);
                }
                User.GetClient().GetConnection().SendResponse(new ServerMessage(18));
                User.GetClient().GetHabbo().OnLeaveRoom();
            }

            // Broadcast before RemoveUser, so the leaving user's own client still receives the
            // removal.
            ServerMessage Remove = new ServerMessage(29);
            Remove.AppendStringWithBreak(Id.ToString());
            BroadcastResponse(Remove);

            RoomEngine.RemoveUser(Id);
        }

        /// <summary>
        /// Sends the user toward the door and stops further walking. Only a user already standing
        /// on the door tile is removed here. HasKicked records Notif for RemoveUserFromRoom to read
        /// when the user is removed.
        /// </summary>
        internal void KickUser(uint HabboId, bool Notif)
        {
            if (!this.IsAlive)
            {
                return;
            }

            RoomUser User = RoomEngine.GetUserByHabboId(HabboId);
            if (User == null)
            {
                return;
            }
            User.WalkToDoor();
            User.CanWalk = false;
            if (User.X == RoomModel.DoorX && User.Y == RoomModel.DoorY)
            {
                RemoveUserFromRoom(User.VirtualId, true);
            }
            User.HasKicked = Notif;
        }
        /// <summary>
        /// Lets each user standing on the given tile react to what is now there. Placement and
        /// deletion call it for every tile an item covers.
        /// </summary>
        internal void UpdateUserInteraction(int X, int Y)
        {
            foreach (RoomUser User in RoomEngine.Users.Values.ToList())
            {
                if (User.X == X && User.Y == Y)
                {
                    User.UpdateOnTile();
                }
            }
        }
        internal bool UsersOnTile(int X, int Y)
        {
            foreach (RoomUser User in RoomEngine.Users.Values.ToList())
            {
                if (User.X == X && User.Y == Y)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns false, changing nothing, for a null item or dead room, an unchanged position and
        /// rotation, the door tile, out-of-grid coordinates, or any covered tile that is out of the
        /// grid or holds a non-stackable item other than this one. On success it sets Z, registers
        /// and broadcasts the item, rebuilds the matrix and updates users on every covered tile.
        /// </summary>
        internal bool SetFloorItem(DuckEmulator.HabboHotel.Outside.Furniture.Furni Furni, int X, int Y, int Rot, bool SendMessage)
        {
            if (Furni == null || !this.IsAlive)
            {
                return false;
            }
            // An unchanged position and rotation count as a failed move, so the caller sees false
            // and nothing is broadcast.
            if (Furni.X == X && Furni.Y == Y && Furni.Rotation == Rot)
            {
                return false;
            }
            if (X == RoomModel.DoorX && Y == RoomModel.DoorY)
            {
                return false;
            }
            if (X < 0 || Y < 0 || X >= RoomModel.MaxX || Y >= RoomModel.MaxY)
            {
                return false;
            }

            Dictionary<int, AffectedTile> Block = RoomEngine.GetAffectedTiles(Furni.GetBaseItem().Length, Furni.GetBaseItem().Width, X, Y, Rot);
            if (Block != null)
            {
                foreach (AffectedTile Tile in Block.Values.ToList())
                {
                    if (Tile.X < 0 || Tile.Y < 0 || Tile.X >= RoomModel.MaxX || Tile.Y >= RoomModel.MaxY)
                        return false;
                    List<Furni> tileFurnis = GetFurnisOnTile(Tile.X, Tile.Y);
                    if (tileFurnis.Count > 0)
                        foreach (Furni tileFurni in tileFurnis)
                        {
                            // The item's own entry is skipped, so moving or rotating an item over
                            // its old tiles is not blocked by itself.
                            if (tileFurni.Id != Furni.Id)
                            {
                                if (!tileFurni.GetBaseItem().CanStack)
                                    return false;
                            }
                        }
                }
            }
            
            List<Furni> Furnis = GetFurnisOnTile(X, Y);
            if (Furnis.Count > 0)
                foreach (Furni Existing in Furnis)
                {
                    if (Existing.Id != Furni.Id)
                    {
                        if (!Existing.GetBaseItem().CanStack)
                            return false;
                    }
                }
            
            // Z is taken before Set, excluding this item, so the item does not stack on top of its
            // own old height.
            double Z = GetAffectedHeight(X, Y, Furni.Id);
            // FurniPlaced runs only when the item comes from another room or from no room, not on
            // a move within this room.
            if (Furni.RoomId != Id)
            {
                Furni.SetRoom(Id);
                Furni.Interactor.FurniPlaced(Furni);
            }
            Furni.Set(X, Y, Z, Rot);
            if (SendMessage)
            {
                // The message id depends on whether the item is already in Items: 95 when it is,
                // 93 when it is new. It must be chosen before the item is added below.
                int Code = RoomEngine.Items.ContainsKey(Furni.Id) ? 95 : 93;
                ServerMessage Message = new ServerMessage((uint)Code);
                Furni.SerializeRoom(Message);
                BroadcastResponse(Message);
            }
            if (!RoomEngine.Items.ContainsKey(Furni.Id))
            {
                RoomEngine.Items.Add(Furni.Id, Furni);
            }
            // Rebuilding the matrix after the item is in Items makes the new position block or
            // open tiles straight away.
            GenerateMatrix();
            UpdateUserInteraction(X, Y);
            if (Block != null)
            {
                foreach (AffectedTile Tile in Block.Values.ToList())
                {
                    UpdateUserInteraction(Tile.X, Tile.Y);
                }
            }
            return true;
        }
        /// <summary>
        /// Returns false for a dead room or an unknown id. Otherwise it broadcasts a removal
        /// message (84 for wall items, 94 for floor items), drops the item from Items and, for
        /// floor items, rebuilds the matrix and updates users. It then clears the item's position
        /// and room.
        /// </summary>
        internal bool DeleteItem(uint FurniId)
        {
            if (!IsAlive)
            {
                return false;
            }
            DuckEmulator.HabboHotel.Outside.Furniture.Furni Furni = RoomEngine.GetFurni(FurniId);
            if (Furni == null)
            {
                return false;
            }
            if (Furni.IsWallItem)
            {
                ServerMessage Response = new ServerMessage(84);
                Response.AppendRawUInt(Furni.Id);
                Response.AppendStringWithBreak("");
                Response.AppendBoolean(false);
                BroadcastResponse(Response);
            }
            else if (Furni.IsFloorItem)
            {
                ServerMessage Response = new ServerMessage(94);
                Response.AppendRawUInt(Furni.Id);
                Response.AppendStringWithBreak("");
                Response.AppendBoolean(false);
                BroadcastResponse(Response);
            }
            // Removed before GenerateMatrix so that the rebuilt matrix no longer counts this
            // item's tiles.
            RoomEngine.Items.Remove(FurniId);
            if (Furni.IsFloorItem)
            {
                GenerateMatrix();
                // The covered tiles are computed from the old position before Set(0, 0, 0.0, 0)
                // below clears it, so users on those tiles are still updated.
                Dictionary<int, AffectedTile> Block = RoomEngine.GetAffectedTiles(Furni.GetBaseItem().Length, Furni.GetBaseItem().Width, Furni.X, Furni.Y, Furni.Rotation);
                UpdateUserInteraction(Furni.X, Furni.Y);
                foreach (AffectedTile Tile in Block.Values.ToList())
                {
                    UpdateUserInteraction(Tile.X, Tile.Y);
                }
                Furni.Set(0, 0, 0.0, 0);
            }else
            {
                Furni.SetWall("", true);
            }
            if (Furni.RoomId == Id)
            {
                Furni.SetRoom(0);
                Furni.Interactor.FurniTaken(Furni);
            }
            return true;
        }
        
        /// <summary>
        /// SetWall is called with false before the item is serialized and with true after. The
        /// broadcast id is 85 for an item already in Items and 83 for a new one. The WallPos string
        /// is used as given, and FurniPlaced runs only when the item comes from another room.
        /// </summary>
        internal bool SetWallItem(DuckEmulator.HabboHotel.Outside.Furniture.Furni Furni, string WallPos)
        {
            if (Furni == null || !IsAlive)
            {
                return false;
            }
            Furni.SetWall(WallPos, false);
            int Code = RoomEngine.Items.ContainsKey(Furni.Id) ? 85 : 83;
            ServerMessage Message = new ServerMessage((uint)Code);
            Furni.SerializeRoom(Message);
            BroadcastResponse(Message);
            Furni.SetWall(WallPos, true);
            if (Furni.RoomId != Id)
            {
                Furni.SetRoom(Id);
                Furni.Interactor.FurniPlaced(Furni);
            }
            if (!RoomEngine.Items.ContainsKey(Furni.Id))
            {
                RoomEngine.Items.Add(Furni.Id, Furni);
            }
            return true;
        }

        /// <summary>
        /// Accepts only the form ":w=X,Y l=X,Y side", with side "l" or "r" and all four numbers
        /// from 0 to 200. It returns a rebuilt string, or null on any mismatch or parse error.
        /// </summary>
        internal string WallPositionCheck(string wallPosition)
        {
            try
            {
                // Strings containing a carriage return or a tab are rejected before parsing.
                if (wallPosition.Contains(Convert.ToChar(13))) { return null; }
                if (wallPosition.Contains(Convert.ToChar(9))) { return null; }
                string[] Bits = wallPosition.Split(' ');
                if (Bits[2] != "l" && Bits[2] != "r") return null;
                // Substring(3) and Substring(2) skip the three characters before the wall
                // coordinates and the two before the local ones. For example, ":w=3,5 l=10,20 r"
                // gives WX=3, WY=5, LX=10, LY=20 and returns the same text.
                string[] W = Bits[0].Substring(3).Split(',');
                int WX = Convert.ToInt32(W[0]);
                int WY = Convert.ToInt32(W[1]);
                if (WX < 0 || WY < 0 || WX > 200 || WY > 200) return null;
                string[] L = Bits[1].Substring(2).Split(',');
                int LX = Convert.ToInt32(L[0]);
                int LY = Convert.ToInt32(L[1]);
                if (LX < 0 || LY < 0 || LX > 200 || LY > 200) return null;
                // The result is rebuilt from parsed numbers, so any text after the third
                // space-separated part is dropped.
                return ":w=" + WX + "," + WY + " l=" + LX + "," + LY + " " + Bits[2];
            }catch { return null; }
        }


        /// <summary>
        /// Returns a new list of every item in RoomEngine.Items whose affected tiles or origin
        /// include (X, Y). An item is added once per matching affected tile, and its origin adds it
        /// only if it is not already listed.
        /// </summary>
        internal List<DuckEmulator.HabboHotel.Outside.Furniture.Furni> GetFurnisOnTile(int X, int Y)
        {
            List<DuckEmulator.HabboHotel.Outside.Furniture.Furni> Furnis = new List<DuckEmulator.HabboHotel.Outside.Furniture.Furni>();
            foreach (DuckEmulator.HabboHotel.Outside.Furniture.Furni Furni in RoomEngine.Items.Values.ToList())
            {
                Dictionary<int, AffectedTile> Block = RoomEngine.GetAffectedTiles(Furni.GetBaseItem().Length, Furni.GetBaseItem().Width, Furni.X, Furni.Y, Furni.Rotation);
                foreach (AffectedTile Tile in Block.Values.ToList())
                {
                    if (Tile.X == X && Tile.Y == Y)
                    {
                        Furnis.Add(Furni);
                    }
                }
                if (Furni.X == X && Furni.Y == Y)
                {
                    if (!Furnis.Contains(Furni))
                    {
                        Furnis.Add(Furni);
                    }
                }
            }
            return Furnis.ToList();
        }
        /// <summary>
        /// Sends the message to each user with both a client and a connection, skipping the rest. A
        /// room that is not alive sends nothing.
        /// </summary>
        internal void BroadcastResponse(ServerMessage Message)
        {
            if (!this.IsAlive)
            {
                return;
            }

            foreach (RoomUser User in RoomEngine.Users.Values.ToList())
            {
                if (User.GetClient() == null)
                    continue;

                if(User.GetClient().GetConnection() == null)
                    continue;

                User.GetClient().GetConnection().SendResponse(Message);
            }
        }

        /// <summary>
        /// DropEvent runs while RoomEngine still exists so that the no-event broadcast reaches
        /// users. Then the roller timer and the engine are released, leaving IsAlive false. Calling
        /// it on a room that is not alive does nothing.
        /// </summary>
        internal void Dispose()
        {
            if (this.IsAlive)
            {
                DropEvent();
                if (RollerTimer != null)
                {
                    RollerTimer.Dispose();
                    RollerTimer = null;
                }
                RoomEngine.Dispose();
                RoomEngine = null;
            }
        }

        /// <summary>
        /// Order matters: the engine must exist before GenerateMatrix reads its items and users.
        /// The timer is created with 2000 and DoRollers as its arguments and then released, and the
        /// roller lists and effects start empty.
        /// </summary>
        internal void ThrowAlive()
        {
            RoomEngine = new RoomEngine(Id);
            this.GenerateMatrix();
            RollerTimer = new SecurityTimer(2000, DoRollers);
            RollerTimer.Release();
            UserRollers = new SecurityList<UserRoller>();
            FurniRollers = new SecurityList<FurniRoller>();
            Effects = new SecurityDictionary<uint,uint>();
        }
        /// <summary>
        /// A room with no awake users gains one idle tick per call and unloads at 6 ticks in a row,
        /// or at once when empty; an awake user starts the count over.
        /// </summary>
        internal void CheckUsers()
        {
            int Count = 0;
            foreach (RoomUser User in RoomEngine.Users.Values.ToList())
            {
                User.CheckAsleep();
                if (!User.Asleep)
                {
                    Count++;
                }
                if (User.IsSkating)
                {
                    User.GetClient().GetHabbo().IceTagTime++;
                    User.GetClient().GetHabbo().UpdateVariable("icetag_time", User.GetClient().GetHabbo().IceTagTime);
                    DuckEnvironment.AchievementManager.UpdateAchievement(User.GetClient().GetHabbo(), 105);
                }   
            }
            if (Count == 0)
            {
                IdleTime++;
                // UserCount 0 unloads the room on the first idle pass, without waiting for six
                // passes.
                if (IdleTime >= 6 || UserCount <= 0)
                {
                    DuckEnvironment.RoomManager.UnloadRoom(this.Id);
                }   
            }
            else
            {
                IdleTime = 0;
            }
        }
        /// <summary>
        /// On each tick, user rollers are broadcast, then CheckRollers collects furniture resting
        /// on rollers, and those moves are broadcast. FurniRollers is then replaced so the next
        /// tick starts from an empty set.
        /// </summary>
        internal void DoRollers()
        {
            if (!this.IsAlive)
            {
                return;
            }

            foreach (UserRoller Roller in this.UserRollers)
            {
                Roller.Broadcast();
            }
            CheckRollers();
            foreach (FurniRoller Roller in this.FurniRollers)
            {
                Roller.Broadcast();
            }
            FurniRollers = new SecurityList<FurniRoller>();
        }
        /// <summary>
        /// For each roller on the floor, every other item on the roller's tile with a Z above the
        /// roller's is queued as a FurniRoller, unless it is already queued. Example: a roller at Z
        /// 0 with an item at Z 0.5 on it queues that item; an item at Z 0 is left alone.
        /// </summary>
        private void CheckRollers()
        {
            List<Furni> Furnis;
            foreach (Furni Item in RoomEngine.GetFloorItems())
            {
                if (Item.GetBaseItem().InteractionType.ToLower() == "roller")
                {
                    Furnis = GetFurnisOnTile(Item.X, Item.Y);
                    foreach (Furni Furni in Furnis.ToList())
                    {
                        if (Furni.Id != Item.Id && Furni.Z > Item.Z)
                        {
                            
                            if (!HasRoller(Furni))
                            {
                                FurniRollers.Add(new FurniRoller(Furni, Item));
                            }
                            
                        }
                    }

                    
                }
            }
        }
        /// <summary>
        /// Matches user rollers by the user's virtual id; the snapshot lets the list be changed
        /// while it is checked.
        /// </summary>
        internal Boolean HasRoller(uint VirtualId)
        {
            foreach (UserRoller Roller in UserRollers.ToList())
            {
                if (Roller.User.VirtualId == VirtualId)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Removes only the first roller found for that virtual id and returns the list's Remove
        /// result, or false if none matched.
        /// </summary>
        internal Boolean RemoveRoller(uint VirtualId)
        {
            foreach (UserRoller Roller in UserRollers.ToList())
            {
                if (Roller.User.VirtualId == VirtualId)
                {
                    return UserRollers.Remove(Roller);
                }
            }
            return false;
        }
        /// <summary>
        /// Matches by item id, which keeps CheckRollers from queuing the same item twice in one
        /// tick.
        /// </summary>
        internal Boolean HasRoller(Furni Furni)
        {
            foreach (FurniRoller Roller in FurniRollers.ToList())
            {
                if (Roller.Furni.Id == Furni.Id)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Removes only the first queued roller for that item id, returning false if none is
        /// queued.
        /// </summary>
        internal Boolean RemoveRoller(Furni Furni)
        {
            foreach (FurniRoller Roller in FurniRollers.ToList())
            {
                if (Roller.Furni.Id == Furni.Id)
                {
                    return FurniRollers.Remove(Roller);
                }
            }
            return false;
        }
    }
}

using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using DuckEmulator.HabboHotel.Outside.Habbos;
using DuckEmulator.HabboHotel.Outside.Messages.Types;
using DuckEmulator.HabboHotel.Outside.Messages;
using DuckEmulator.HabboHotel.Outside.Clients;
using DuckEmulator.HabboHotel.Outside.Misc;
using DuckEmulator.HabboHotel.Outside.Furniture;
using DuckEmulator.HabboHotel.Outside.Catalogue;
using DuckEmulator.HabboHotel.Outside.Rooms.Movement;
using System.Drawing;

namespace DuckEmulator.HabboHotel.Outside.Rooms
{
    /// <summary>
    /// Class RoomUser.
    /// </summary>
    internal class RoomUser
    {

        /// <summary>
        /// if set to <c>true</c> [has kicked].
        /// </summary>
        internal bool HasKicked = false;

        /// <summary>
        /// The x
        /// </summary>
        internal int X = 0;
        /// <summary>
        /// The y
        /// </summary>
        internal int Y = 0;
        /// <summary>
        /// The z
        /// </summary>
        internal double Z = 0;

        /// <summary>
        /// The x of the next tile
        /// </summary>
        internal int SetX;
        /// <summary>
        /// The y of the next tile
        /// </summary>
        internal int SetY;
        /// <summary>
        /// The z of the next tile
        /// </summary>
        internal double SetZ;

        /// <summary>
        /// The rot head
        /// </summary>
        internal int RotHead = 0;
        /// <summary>
        /// The rot body
        /// </summary>
        internal int RotBody = 0;

        /// <summary>
        /// if set to <c>true</c> [can walk].
        /// </summary>
        internal bool CanWalk = true;

        /// <summary>
        /// The goal x
        /// </summary>
        internal int GoalX = 0;
        /// <summary>
        /// The goal y
        /// </summary>
        internal int GoalY = 0;

        /// <summary>
        /// The dance identifier
        /// </summary>
        internal int DanceId = 0;

        /// <summary>
        /// if set to <c>true</c> [asleep].
        /// </summary>
        internal bool Asleep = false;

        /// <summary>
        /// The last updated
        /// </summary>
        internal DateTime LastUpdated = DateTime.Now;

        /// <summary>
        /// The virtual identifier
        /// </summary>
        internal readonly uint VirtualId;
        /// <summary>
        /// The habbo
        /// </summary>
        internal HabboData Habbo;
        /// <summary>
        /// The room identifier
        /// </summary>
        internal uint RoomId;

        /// <summary>
        /// The statusses
        /// </summary>
        internal Dictionary<string, string> Statusses;
        /// <summary>
        /// The path
        /// </summary>
        internal List<PathFinderNode> Path;
        /// <summary>
        /// The ignores
        /// </summary>
        internal List<uint> Ignores;

        /// <summary>
        /// if set to <c>true</c> [is walking].
        /// </summary>
        internal bool IsWalking = false;
        /// <summary>
        /// if set to <c>true</c> [doing last step].
        /// </summary>
        internal bool DoingLastStep = false;
        /// <summary>
        /// The walking task
        /// </summary>
        internal Task WalkingTask = null;

        /// <summary>
        /// Gets a value indicating whether this instance is trading.
        /// </summary>
        /// <value><c>true</c> if this instance is trading; otherwise, <c>false</c>.</value>
        internal bool IsTrading
        {
            get
            {
                // Trading is tracked only through the "trd" status key, so clearing Statusses also
                // ends this flag.
                return Statusses.ContainsKey("trd");
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is dancing.
        /// </summary>
        /// <value><c>true</c> if this instance is dancing; otherwise, <c>false</c>.</value>
        internal bool IsDancing
        {
            get
            {
                return DanceId != 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is skating.
        /// </summary>
        /// <value><c>true</c> if this instance is skating; otherwise, <c>false</c>.</value>
        internal bool IsSkating
        {
            get
            {
                // Effects 38 and 39 are the two values UpdateOnTile assigns on skating ice.
                // GetRoom() returns null once RoomId is 0, so this throws after Dispose.
                return GetRoom().Effects.ContainsKey(VirtualId) && (GetRoom().Effects[VirtualId] == 38 || GetRoom().Effects[VirtualId] == 39);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RoomUser"/> class.
        /// </summary>
        /// <param name="VirtualId">The virtual identifier.</param>
        /// <param name="Habbo">The habbo.</param>
        /// <param name="RoomId">The room identifier.</param>
        internal RoomUser(uint VirtualId, HabboData Habbo, uint RoomId)
        {
            this.VirtualId = VirtualId;
            this.Habbo = Habbo;
            this.RoomId = RoomId;

            Statusses = new Dictionary<string, string>();
            Path = new List<PathFinderNode>();
            Ignores = new List<uint>();
        }

        /// <summary>
        /// Chats within specified room...
        /// </summary>
        /// <param name="Text">The text.</param>
        /// <param name="Shout">if set to <c>true</c> [shout].</param>
        internal void Chat(string Text, bool Shout)
        {
            // A ":" message that the command handler accepts is never broadcast. Every ':' is
            // stripped before the handler sees the text, not only the leading one.
            if (Text.StartsWith(":") && ChatCommandHandler.ChatCommand(Text.Replace(":", ""), this))
            {
                return;
            }

            // Shout and normal chat differ only in packet id, 26 versus 24. The body is the same.
            int ChatPacketId = Shout ? 26 : 24;

            ServerMessage Message = new ServerMessage((uint)ChatPacketId);
            Message.AppendUInt(VirtualId);
            Message.AppendStringWithBreak(Text);
            Message.AppendInt32(GetEmoticon(Text));

            // A snapshot of the user list is taken so that users joining or leaving during the
            // loop do not break the enumeration.
            foreach (RoomUser User in GetRoom().RoomEngine.Users.Values.ToList())
            {
                if (User.GetClient() == null)
                    continue;

                if (User.GetClient().GetConnection() == null)
                    continue;

                // Users who ignore the speaker get no message, but the quest check below still
                // runs for them.
                if (!User.Ignores.Contains(Habbo.Id))
                    User.GetClient().GetConnection().SendResponse(Message);

                if (User.GetClient().GetHabbo().ProgressQuest == 11)
                {
                    DuckEnvironment.QuestManager.UpdateQuest(User.GetClient().GetHabbo());
                }
            }

            UpdateActivity();   
        }

        /// <summary>
        /// Whispers to the specified user...
        /// </summary>
        /// <param name="To">To.</param>
        /// <param name="Message">The message.</param>
        internal void Whisper(RoomUser To, string Message)
        {
            ServerMessage Whisperized = new ServerMessage(25);
            Whisperized.AppendUInt(VirtualId);
            Whisperized.AppendStringWithBreak(Message); 
            Whisperized.AppendBoolean(false);

            // The message goes to the receiver first, then back to the sender. Either one throws
            // if that user has no client or no connection.
            To.GetClient().GetConnection().SendResponse(Whisperized);
            GetClient().GetConnection().SendResponse(Whisperized);
        }

        /// <summary>
        /// Gets the emoticon.
        /// </summary>
        /// <param name="Message">The message.</param>
        /// <returns>System.Int32.</returns>
        internal int GetEmoticon(string Message)
        {
            Message = Message.ToLower();

            // The checks run in order, so the first matching group wins. ">:(" contains ":(" but
            // returns 2 because the angry group is checked first.
            if (Message.Contains(":)") || Message.Contains(":d") || Message.Contains("=]") || Message.Contains("=d") || Message.Contains(":>") || Message.Contains(":]") || Message.Contains("(;") || Message.Contains("(:"))
            {
                return 1;
            }
            else if (Message.Contains(">:(") || Message.Contains(":@") || Message.Contains(">:["))
            {
                return 2;
            }
            else if (Message.Contains(":o") || Message.Contains(";o"))
            {
                return 3;
            }
            else if (Message.Contains(":(") || Message.Contains("=[") || Message.Contains(":'(") || Message.Contains("='["))
            {
                return 4;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Sets the specified set x.
        /// </summary>
        /// <param name="setX">The set x.</param>
        /// <param name="setY">The set y.</param>
        /// <param name="setZ">The set z.</param>
        internal void Set(int setX, int setY, double setZ)
        {
            X = setX;
            Y = setY;
            Z = setZ;
        }

        /// <summary>
        /// Sets the specified rot head/body x.
        /// </summary>
        /// <param name="X">The x.</param>
        /// <param name="Y">The y.</param>
        /// <param name="Update">if set to <c>true</c> [update].</param>
        internal void SetRot(int X, int Y, bool Update)
        {
            // Rotating toward one's own tile would give no direction, so it is skipped.
            if (X == this.X && Y == this.Y)
                return;

            int RotationChanges = 0;

            int Rot = Rotation.Calculate(this.X, this.Y, X, Y);

            if (RotHead != Rot)
            {
                RotHead = Rot;
                RotationChanges++;
            }

            if (RotBody != Rot)
            {
                RotBody = Rot;
                RotationChanges++;
            }

            // Only a real change sends a broadcast. Callers on the walking path pass false and
            // send their own status update.
            if (Update && RotationChanges > 0)
            {
                GetRoom().BroadcastResponse(GetRoom().SerializeStatus(this));
            }
        }

        /// <summary>
        /// Walks to door...
        /// </summary>
        internal void WalkToDoor()
        {
            if (GetRoom() == null)
                return;

            // Standing on the door leaves the room at once. Anywhere else starts a walk there, and
            // SetTile removes the user on arrival.
            if (X == GetRoom().RoomModel.DoorX && Y == GetRoom().RoomModel.DoorY)
            {
                GetRoom().RemoveUserFromRoom(VirtualId, true);
            }
            else
            {
                MoveTo(GetRoom().RoomModel.DoorX, GetRoom().RoomModel.DoorY);
            }   
        }

        /// <summary>
        /// Moves to the specified x.
        /// </summary>
        /// <param name="X">The x.</param>
        /// <param name="Y">The y.</param>
        internal void MoveTo(int X, int Y)
        {
            if (!CanWalk)
                return;

            // A repeated click on the same goal, or a click on the tile already occupied, is
            // ignored.
            if (GoalX == X && GoalY == Y)
            {
                return;
            }

            if (this.X == X && this.Y == Y)
            {
                return;
            }

            if (!GetRoom().CanWalk(X, Y, true))
                return;

            Point From = new Point(this.X, this.Y);
            Point To = new Point(X, Y);

            // A walk is already running. The next step is taken now, the rest of the path is
            // cleared so the loop ends, and then the method blocks until the old task finishes.
            // Without this, two walking tasks would move the same user. The step is taken under
            // the lock that the walking task steps under, and the task is read once, because the
            // task clears the field when it ends.
            Task Walking = WalkingTask;
            if (Walking != null && Path.Count > 1)
            {
                lock (this)
                {
                    IntervalWalking(Path[0]);
                    Path = new List<PathFinderNode>();
                }
                Walking.Wait();
            }

            if (Walking != null && Path.Count <= 1)
            {
                Walking.Wait();
            }

            GoalX = X;
            GoalY = Y;
            // The width is MaxX+1 but the height is MaxY, so the grid bounds passed here are not
            // symmetric.
            PathFinder PathFinder = new PathFinder(GetRoom().GetMatrix(X, Y), GetRoom().HeightMap, (GetRoom().RoomModel.MaxX + 1), GetRoom().RoomModel.MaxY);
            List<PathFinderNode> NewPath = PathFinder.FindPath(From, To);

            if (NewPath != null)
            {
                // The first node is the start tile, so it is dropped. The path then holds only the
                // steps still to take.
                NewPath.Remove(NewPath[0]);
                Path = NewPath;

                if (WalkingTask != null)
                {
                    WalkingTask = null;
                }

                WalkingTask = new Task(ProgressWalking);
                WalkingTask.Start();
            }
            else
            {
                // With no route, the goal is reset to -1 so a later click on the same tile is not
                // ignored as a repeat.
                Path = new List<PathFinderNode>();
                GoalX = -1;
                GoalY = -1;
            }
                 
            UpdateActivity();
        }

        /// <summary>
        /// Tiles the distance.
        /// </summary>
        /// <param name="X1">The X1.</param>
        /// <param name="Y1">The y1.</param>
        /// <param name="X2">The X2.</param>
        /// <param name="Y2">The y2.</param>
        /// <returns>System.Int32.</returns>
        internal int TileDistance(int X1, int Y1, int X2, int Y2)
        {
            return (Math.Abs(X1 - X2) + Math.Abs(Y1 - Y2));
        }

        /// <summary>
        /// Progresses the walking...
        /// </summary>
        internal void ProgressWalking()
        {
            // One loop pass per tile. IntervalWalking takes the node off the path, which is what
            // ends the loop, as does leaving the room. The 500 ms wait sets the walking speed.
            while (Path.Count > 0 && GetRoom() != null)
            {
                lock (this)
                {
                    if (Path.Count == 0)
                        break;
                    IntervalWalking(Path[0]);
                    IsWalking = true;
                    UpdateStatus();
                    SetTile();
                }
                WalkingTask.Wait(500);

                // At the goal the "mv" status is removed so clients stop animating the walk.
                if (X == GoalX && Y == GoalY)
                {

                    if (Statusses.ContainsKey("mv"))
                    {
                        Statusses.Remove("mv");
                        UpdateStatus();
                    }
                }

                IsWalking = false;

                // Seat, bed, roller and effect checks run on every tile passed, not only on the
                // last one.
                UpdateOnTile();
            }

            GoalX = -1;
            GoalY = -1;
            IsWalking = false;

            if (WalkingTask != null)
            {
                WalkingTask = null;
            }
        }

        /// <summary>
        /// Intervals the walking.
        /// </summary>
        /// <param name="Node">The node.</param>
        internal void IntervalWalking(PathFinderNode Node)
        {
            // Returns without removing the node when the room is gone; ProgressWalking then stops.
            if (Path == null || Path.Count <= 0 || GetRoom() == null)
                return;

            if (Path.Count > 0)
            {
                if (Statusses.ContainsKey("sit") || Statusses.ContainsKey("lay"))
                {
                    Statusses.Remove("sit");
                    Statusses.Remove("lay");
                }

                if (Statusses.ContainsKey("mv"))
                {
                    Statusses.Remove("mv");
                }


                // A blocked tile is neither removed from the path nor moved to, so the loop
                // retries it on the next pass.
                if (GetRoom().CanWalk(Node.X, Node.Y, Path.Count == 1))
                {
                    uint Furniture = 0;
                    List<Furni> Furnis = GetRoom().GetFurnisOnTile(Node.X, Node.Y);
                    
					if (Furnis != null)
				    {
						foreach (Furni Furni in Furnis)
                        {
                            if (Furni.GetBaseItem().CanSit)
                            {
                                Furniture = Furni.Id;
                            }
                        }
                    }
					double Height = GetRoom().GetAffectedAbsuluteHeight(Node.X, Node.Y);

                    if (Statusses.ContainsKey("mv"))
                    {
                        Statusses.Remove("mv");
                    }

                    // Height is written with '.' as the separator whatever the culture, so the
                    // status value parses the same on every client.
                    Statusses.Add("mv", Node.X + "," + Node.Y + "," + Height.ToString().Replace(',', '.'));

                    Path.Remove(Node);
                    SetRot(Node.X, Node.Y, false);
                    SetX = Node.X;
                    SetY = Node.Y;
                    SetZ = Height;
                }
            }
        }

        /// <summary>
        /// Sets the tile.
        /// </summary>
        internal void SetTile()
        {
            X = SetX;
            Y = SetY;
            Z = SetZ;

            if (GetRoom() != null)
            {
                // Reaching the door tile locks walking and removes the user from the room.
                if (SetX == GetRoom().RoomModel.DoorX && SetY == GetRoom().RoomModel.DoorY)
                {
                    CanWalk = false;
                    UpdateStatus();
                    GetRoom().RemoveUserFromRoom(VirtualId, true);
                }
            }
        }

        /// <summary>
        /// Serializes this user into the specified message.
        /// </summary>
        /// <param name="Message">The message.</param>
        internal void Serialize(ServerMessage Message)
        {
            Message.AppendUInt(Habbo.Id); 
            Message.AppendStringWithBreak(Habbo.Username); 
            Message.AppendStringWithBreak(Habbo.Motto);
            Message.AppendStringWithBreak(Habbo.Look);
            Message.AppendUInt(VirtualId);
            Message.AppendInt32(X);
            Message.AppendInt32(Y);
            // The dot replacement keeps the height culture-independent, the same as in the "mv"
            // status.
            Message.AppendStringWithBreak(Z.ToString().Replace(',', '.'));
            Message.AppendInt32(2);
            Message.AppendInt32(1);
            Message.AppendStringWithBreak(Habbo.Gender.ToLower());
            Message.AppendInt32(-1);
            Message.AppendInt32(-1);
            Message.AppendInt32(-1);
            Message.AppendStringWithBreak("");
            Message.AppendInt32(Habbo.Score);
        }

        /// <summary>
        /// Serializes the status.
        /// </summary>
        /// <param name="Message">The message.</param>
        internal void SerializeStatus(ServerMessage Message)
        {
            Message.AppendUInt(VirtualId);
            Message.AppendInt32(X);
            Message.AppendInt32(Y);
            Message.AppendStringWithBreak(Z.ToString().Replace(",", "."));
            Message.AppendInt32(RotHead);
            Message.AppendInt32(RotBody);
            // Statuses are framed as "/key value/". The trailing "/" closes the list even when
            // Statusses is empty.
            Message.AppendString("/");

            foreach (KeyValuePair<string, string> Status in Statusses)
            {
                Message.AppendString(Status.Key + " " + Status.Value);
                Message.AppendString("/");
            }

            Message.AppendStringWithBreak("/");
        }

        /// <summary>
        /// Updates on tile.
        /// </summary>
        internal void UpdateOnTile()
        {
            bool Update = false;

            if (GetRoom() == null)
                return;

            // The tile's current height is reapplied, so furniture that was moved or stacked
            // changes the user's Z.
            if (GetRoom().GetAffectedHeight(X, Y) != Z)
            {
                Z = GetRoom().GetAffectedHeight(X, Y);
                Update = true;
            }

            // Sit and lay are removed first and then re-added from the furniture below, so leaving
            // a chair always clears them.
            if (Statusses.ContainsKey("sit") || Statusses.ContainsKey("lay"))
            {
                Statusses.Remove("sit");
                Statusses.Remove("lay");
                Update = true;
            }

            // The old roller entry is removed, and the loop below may register a new one for this
            // tile.
            if (GetRoom().HasRoller(VirtualId))
            {
                GetRoom().RemoveRoller(VirtualId);
            }

            List<Furni> Furnis = GetRoom().GetFurnisOnTile(X,Y);

            if (Furnis != null)
            {

                ServerMessage Effect;

                // An empty tile clears any effect. A null list skips all of this and leaves the
                // effect in place.
                if (Furnis.Count == 0)
                {
                    if (GetRoom().Effects.ContainsKey(VirtualId))
                    {
                        GetRoom().Effects.Remove(VirtualId);
                        Effect = new ServerMessage(485);
                        Effect.AppendUInt(VirtualId);
                        Effect.AppendInt32(-1);
                        GetRoom().BroadcastResponse(Effect);
                    }
                }

                // With several items on one tile, the last one decides the effect, and ice or
                // non-ice can switch the effect more than once in one pass.
                foreach (Furni Furni in Furnis)
                {
                    if (Furni.GetBaseItem().SpriteName.ToLower() == "es_skating_ice")
                    {
                        if (!GetRoom().Effects.ContainsKey(VirtualId))
                        {
                            // Effect 38 for gender "m" and 39 for any other value. IsSkating
                            // checks for these same two values.
                            int EffectId = GetClient().GetHabbo().Gender.ToLower() == "m" ? 38 : 39;
                            GetRoom().Effects.Add(VirtualId, (uint)EffectId);
                            Effect = new ServerMessage(485);
                            Effect.AppendUInt(VirtualId);
                            Effect.AppendInt32(EffectId);
                            GetRoom().BroadcastResponse(Effect);
                        }

                    }
                    else
                    {
                        if (GetRoom().Effects.ContainsKey(VirtualId))
                        {
                            GetRoom().Effects.Remove(VirtualId);
                            Effect = new ServerMessage(485);
                            Effect.AppendUInt(VirtualId);
                            Effect.AppendInt32(-1);
                            GetRoom().BroadcastResponse(Effect);
                        }
                    }

                    if (Furni.GetBaseItem().CanSit)
                    {
                        if (!Statusses.ContainsKey("sit"))
                        {
                            RotBody = Furni.Rotation;
                            RotHead = Furni.Rotation;
                            Statusses.Add("sit", "1.2");
                            Update = true;
                            double Height = GetRoom().GetAffectedHeight(X, Y);
                            Z = Height;
                        }
                    }


                    if (Furni.GetBaseItem().InteractionType.ToLower() == "bed")
                    {
                        if (!Statusses.ContainsKey("lay"))
                        {
                            RotBody = Furni.Rotation;
                            RotHead = Furni.Rotation;
                            Statusses.Add("lay", "1.2");
                            Update = true;
                            double Height = GetRoom().GetAffectedHeight(X, Y);
                            Z = Height;
                        }
                    }

                    if (Furni.GetBaseItem().InteractionType.ToLower() == "roller")
                    {
                        // Rollers are registered only when the user is not mid-step and has no
                        // roller yet, so a walker passing over is not pushed.
                        if (!GetRoom().HasRoller(VirtualId) && !IsWalking && GetRoom() != null)
                        {
                            GetRoom().UserRollers.Add(new UserRoller(this, Furni));
                        }
                    }
                }
            }

            if (Update)
            {
                UpdateStatus();
            }
        }

        /// <summary>
        /// Updates the status.
        /// </summary>
        internal void UpdateStatus()
        {
            if (GetRoom() != null)
            {
                GetRoom().BroadcastResponse(GetRoom().SerializeStatus(this));
            }
        }

        /// <summary>
        /// Checks the state of the asleep.
        /// </summary>
        internal void CheckAsleep()
        {
            // After 5 idle minutes a sleeping state is broadcast. This runs again on every call
            // until activity resets LastUpdated.
            if ((DateTime.Now - LastUpdated).TotalMinutes >= 5)
            {
                ServerMessage Sleeping = new ServerMessage(486);
                Sleeping.AppendUInt(VirtualId);
                Sleeping.AppendBoolean(true);
                GetRoom().BroadcastResponse(Sleeping);
                Asleep = true;
            }
        }

        /// <summary>
        /// Updates the activity.
        /// </summary>
        internal void UpdateActivity()
        {
            // Waking is broadcast only when the user is asleep, so normal activity sends nothing
            // extra.
            if (Asleep)
            {
                ServerMessage Sleeping = new ServerMessage(486);
                Sleeping.AppendUInt(VirtualId);
                Sleeping.AppendBoolean(false);
                GetRoom().BroadcastResponse(Sleeping);
                Asleep = false;
            }

            LastUpdated = DateTime.Now;
        }

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        internal void Dispose()
        {
            // With RoomId set to 0, GetRoom returns whatever RoomManager gives for id 0, and most
            // methods here check that result for null.
            RoomId = 0;
        }

        /// <summary>
        /// Gets the client.
        /// </summary>
        /// <returns>Client.</returns>
        internal Client GetClient()
        {
            return Habbo.GetConnection().GetClient();
        }

        /// <summary>
        /// Gets the room.
        /// </summary>
        /// <returns>Room.</returns>
        internal Room GetRoom()
        {
            return DuckEnvironment.RoomManager.GetRoom(RoomId);
        }
    }
}

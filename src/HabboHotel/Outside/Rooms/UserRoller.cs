using DuckEmulator.HabboHotel.Outside.Furniture;
using DuckEmulator.HabboHotel.Outside.Rooms.Movement;

namespace DuckEmulator.HabboHotel.Outside.Rooms
{
    /// <summary>
    /// A user standing on a roller. Each roller tick carries the user to the roller's square in
    /// front, told to the room as a walking step is: a status with "mv" to the new tile, then the
    /// status on it. The code names no message of its own for rolling.
    /// </summary>
    class UserRoller
    {
        internal readonly RoomUser User;
        internal readonly Furni Roller;

        internal UserRoller(RoomUser User, Furni Roller)
        {
            this.User = User;
            this.Roller = Roller;
        }

        internal void Broadcast()
        {
            Room Room = Roller.GetRoom();
            if (Room == null || !Room.IsAlive)
                return;

            // A user who left the room or the roller's tile is let go.
            if (Room.RoomEngine.GetUser(User.VirtualId) != User || User.X != Roller.X || User.Y != Roller.Y)
            {
                Room.UserRollers.Remove(this);
                return;
            }

            // A user on the way somewhere is not carried.
            if (User.IsWalking || User.Path.Count > 0)
                return;

            Coord To = Roller.SquareInFront;
            if (!Room.CanWalk(To.X, To.Y, true) || Room.UsersOnTile(To.X, To.Y))
                return;

            double Z = Room.GetAffectedAbsuluteHeight(To.X, To.Y);
            User.Statusses.Remove("mv");
            User.Statusses.Add("mv", To.X + "," + To.Y + "," + Z.ToString().Replace(',', '.'));
            User.UpdateStatus();
            User.Statusses.Remove("mv");

            User.Set(To.X, To.Y, Z);
            // Lets go of this roller, and takes the next one if the new tile has one.
            User.UpdateOnTile();
            User.UpdateStatus();
        }
    }
}

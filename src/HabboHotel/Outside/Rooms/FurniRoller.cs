using DuckEmulator.HabboHotel.Outside.Furniture;
using DuckEmulator.HabboHotel.Outside.Rooms.Movement;

namespace DuckEmulator.HabboHotel.Outside.Rooms
{
    /// <summary>
    /// An item lying on a roller. The roller tick moves it to the roller's square in front
    /// through Room.SetFloorItem, which tells the room with the moved-item message 95; the code
    /// names no message of its own for rolling.
    /// </summary>
    class FurniRoller
    {
        internal readonly Furni Furni;
        internal readonly Furni Roller;

        internal FurniRoller(Furni Furni, Furni Roller)
        {
            this.Furni = Furni;
            this.Roller = Roller;
        }

        internal void Broadcast()
        {
            Room Room = Roller.GetRoom();
            if (Room == null || !Room.IsAlive || Room.RoomEngine.GetFurni(Furni.Id) == null)
                return;

            Coord To = Roller.SquareInFront;
            if (Room.UsersOnTile(To.X, To.Y))
                return;

            // A blocked tile holding no item is off the map (or void): nothing rolls there.
            if (!Room.CanWalk(To.X, To.Y, true) && Room.GetFurnisOnTile(To.X, To.Y).Count == 0)
                return;

            Room.SetFloorItem(Furni, To.X, To.Y, Furni.Rotation, true);
        }
    }
}

/*
 * Steps a gate furni through its item's interaction modes when a user with room rights uses it,
 * and keeps the room matrix at the gate's tile in step with the open state. Placing and taking
 * reset the state to "0", and placing also pushes the update out.
 */
using System.Linq;
using DuckEmulator.HabboHotel.Outside.Furniture;
using DuckEmulator.HabboHotel.Outside.Rooms;

namespace DuckEmulator.HabboHotel.Outside.Items.Triggers
{
    class GateTrigger : TriggerStruct
    {
        internal override void FurniPlaced(Furni Furni)
        {
            Furni.ExtraData = "0";
            Furni.SerializeUpdates();
        }

        internal override void FurniTaken(Furni Furni)
        {
            Furni.ExtraData = "0";
        }

        internal override void FurniTriggered(int Request, Furni Furni, RoomUser User)
        {
            if (User == null || Furni == null)
                return;

            Room Room = User.GetRoom();
            if (Room == null || !Room.IsAlive)
                return;

            if (!Room.RoomEngine.HasRights(User.GetClient().GetHabbo(), false))
                return;

            // ExtraData holds the state as text, and anything unparsable counts as 0. With two
            // interaction modes, 0 becomes 1, and 1 becomes 2, which wraps back to 0.
            int State;
            if (!int.TryParse(Furni.ExtraData, out State))
            {
                State = 0;
            }

            State++;
            if (State >= Furni.GetBaseItem().InteractionModesCount)
                State = 0;

            // Only the move back to state 0 checks occupancy; it is refused, leaving the state
            // unchanged, while a user stands on the origin tile or on any tile the item covers.
            if (State == 0)
            {
                if (Room.UsersOnTile(Furni.X, Furni.Y))
                {
                    return;
                }

                var AffectedTiles = Room.RoomEngine.GetAffectedTiles(Furni.GetBaseItem().Length, Furni.GetBaseItem().Width, Furni.X, Furni.Y, Furni.Rotation);
                foreach (AffectedTile CoordTile in AffectedTiles.Values.ToList())
                {
                    if (Room.UsersOnTile(CoordTile.X, CoordTile.Y))
                    {
                        return;
                    }
                }
            }

            Furni.ExtraData = "" + State;
            Furni.UpdateStatus();

            // Only the origin tile is written: true for state 1, false for every other state.
            Room.Matrix[Furni.X, Furni.Y] = State == 1 ? true : false;
        }
    }
}

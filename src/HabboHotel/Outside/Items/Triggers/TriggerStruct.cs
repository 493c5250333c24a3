/*
 * Contract for furni interaction handlers, called when a furni is placed, when it is taken, and
 * when a room user triggers it.
 */
using DuckEmulator.HabboHotel.Outside.Furniture;
using DuckEmulator.HabboHotel.Outside.Rooms;

namespace DuckEmulator.HabboHotel.Outside.Items.Triggers
{
    abstract class TriggerStruct
    {
        internal abstract void FurniPlaced(Furni Furni);

        internal abstract void FurniTaken(Furni Furni);

        internal abstract void FurniTriggered(int Request, Furni Furni, RoomUser User);
    }
}

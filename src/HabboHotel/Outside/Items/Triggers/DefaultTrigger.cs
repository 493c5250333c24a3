/*
 * Default furni interaction. It resets the state to 0 when the furni is placed or picked up. For
 * users with room rights, it steps the state through the base item's interaction modes.
 */
using DuckEmulator.HabboHotel.Outside.Rooms;
using DuckEmulator.HabboHotel.Outside.Furniture;

namespace DuckEmulator.HabboHotel.Outside.Items.Triggers
{
    class DefaultTrigger : TriggerStruct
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
            // A user without rights leaves the state unchanged.
            if (!User.GetRoom().RoomEngine.HasRights(User.GetClient().GetHabbo(), true)) return;

            int State;
            if (!int.TryParse(Furni.ExtraData, out State))
            {
                State = 0;
            }

            State++;

            // The state wraps at InteractionModesCount. With 3 modes, "2" becomes 3 and wraps to
            // 0, and unparsable extra data starts at 0 and becomes 1.
            if (State >= Furni.GetBaseItem().InteractionModesCount) State = 0;

            Furni.ExtraData = "" + State;
            Furni.UpdateStatus();
        }
    }
}

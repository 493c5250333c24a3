namespace DuckEmulator.HabboHotel.Outside.Rooms.Trade
{
    enum UserType
    {
        /// <summary>
        /// Declared order: Sender is 0, Receiver is 1.
        /// </summary>
        Sender,
        Receiver
    }
}

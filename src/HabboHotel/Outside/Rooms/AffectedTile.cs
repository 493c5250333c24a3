namespace DuckEmulator.HabboHotel.Outside.Rooms
{
    /// <summary>
    /// One tile that a floor item covers.
    /// </summary>
    class AffectedTile
    {
        internal int X;
        internal int Y;

        internal AffectedTile(int X, int Y)
        {
            this.X = X;
            this.Y = Y;
        }
    }
}

namespace DuckEmulator.HabboHotel.Outside.Rooms.Movement
{
    /// <summary>
    /// One tile of a path.
    /// </summary>
    class PathFinderNode
    {
        internal int X;
        internal int Y;

        internal PathFinderNode(int X, int Y)
        {
            this.X = X;
            this.Y = Y;
        }
    }
}

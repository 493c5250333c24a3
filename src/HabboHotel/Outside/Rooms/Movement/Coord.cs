/*
 * Holds a mutable grid position, X and Y, for room movement code.
 */
namespace DuckEmulator.HabboHotel.Outside.Rooms.Movement
{
    class Coord
    {
        protected int mX;
        protected int mY;

        internal int X
        {
            get
            {
                return mX;
            }
            set
            {
                mX = value;
            }
        }

        internal int Y
        {
            get
            {
                return mY;
            }
            set
            {
                mY = value;
            }
        }

        internal Coord(int X, int Y)
        {
            mX = X;
            mY = Y;
        }

        /// <summary>
        /// Formats as X:Y with no padding, so Coord(3, 5) gives "3:5" and a negative keeps its
        /// sign, as in "-1:4".
        /// </summary>
        public override string ToString()
        {
            return mX + ":" + mY;
        }
    }
}

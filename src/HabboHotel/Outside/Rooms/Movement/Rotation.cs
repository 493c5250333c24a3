/*
 * Turns the step from one tile toward another into one of eight rotation values, 0 to 7.
 */
namespace DuckEmulator.HabboHotel.Outside.Rooms.Movement
{
    class Rotation
    {
        /// <summary>
        /// Diagonals are checked before straight moves: from (2,2), the point (3,3) gives 3 and
        /// (3,2) gives 2, while identical points fall through to 0.
        /// </summary>
        internal static int Calculate(int X1, int Y1, int X2, int Y2)
        {
            int target = 0;

            if (X1 > X2 && Y1 > Y2)
                target = 7;

            else if (X1 < X2 && Y1 < Y2)
                target = 3;

            else if (X1 > X2 && Y1 < Y2)
                target = 5;

            else if (X1 < X2 && Y1 > Y2)
                target = 1;

            else if (X1 > X2)
                target = 6;

            else if (X1 < X2)
                target = 2;

            else if (Y1 < Y2)
                target = 4;

            else if (Y1 > Y2)
                target = 0;

            return target;
        }
    }
}

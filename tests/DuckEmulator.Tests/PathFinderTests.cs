/*
 * Checks the room path finder on small hand-drawn grids. Grid turns rows of characters into the
 * walkable matrix and zero heights the finder needs, FindPath is asked for a route, and Trace
 * flattens the result into "x,y" pairs. The tests cover shortest routes, unreachable goals and the
 * height limit on a single step.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using DuckEmulator.HabboHotel.Outside.Rooms.Movement;
using Xunit;

namespace DuckEmulator.Tests
{
    public class PathFinderTests
    {
        /// <summary>
        /// A grid from rows of '0' (walkable) and 'x' (blocked); all heights 0.
        /// </summary>
        private static PathFinder Grid(int ExtraX, params string[] Rows)
        {
            // The matrix is indexed [X, Y], so each row string is one Y and each of its characters
            // one X.
            bool[,] Matrix = new bool[Rows[0].Length, Rows.Length];
            for (int Y = 0; Y < Rows.Length; Y++)
                for (int X = 0; X < Rows[0].Length; X++)
                    Matrix[X, Y] = Rows[Y][X] == '0';
            // ExtraX widens the bounds given to the finder beyond the matrix, so a goal can lie
            // inside the bounds yet off the tiles.
            return new PathFinder(Matrix, new double[Rows[0].Length, Rows.Length], Rows[0].Length + ExtraX, Rows.Length);
        }

        private static string Trace(List<PathFinderNode> Path)
        {
            return string.Join(" ", Path.Select(Node => Node.X + "," + Node.Y));
        }

        [Fact]
        public void PathRunsFromStartToGoalInFewestStepsAroundWalls()
        {
            // Bounds one wider than the grid, as RoomUser passes them.
            Assert.Equal("0,0 1,1 2,2", Trace(Grid(1, "000", "000", "000").FindPath(new Point(0, 0), new Point(2, 2))));

            // Column 1 is blocked in the top two rows, so the route goes down, crosses diagonally
            // below the wall at 1,2 and comes back up: five nodes counting start and goal.
            List<PathFinderNode> Around = Grid(0, "0x0", "0x0", "000").FindPath(new Point(0, 0), new Point(2, 0));
            Assert.Equal("0,0 0,1 1,2 2,1 2,0", Trace(Around));
        }

        [Fact]
        public void NoPathToAnEnclosedBlockedOrOutsideTile()
        {
            // Tile 2,2 is walkable but walled in by 1,1, 2,1 and 1,2; 1,1 is itself blocked; 3,0
            // lies inside the width of 4 but has no tile.
            PathFinder Finder = Grid(1, "000", "0xx", "0x0");
            Assert.Null(Finder.FindPath(new Point(0, 0), new Point(2, 2)));
            Assert.Null(Finder.FindPath(new Point(0, 0), new Point(1, 1)));
            Assert.Null(Finder.FindPath(new Point(0, 0), new Point(3, 0)));
        }

        [Fact]
        public void StepsChangingHeightByMoreThanOneAndAHalfAreRefused()
        {
            // Three tiles in one row, indexed [X, Y] with X from 0 to 2.
            bool[,] Matrix = { { true }, { true }, { true } };
            double[,] Heights = { { 0 }, { 1 }, { 2 } };
            // Each step rises by 1, which is allowed, so the path has three nodes.
            Assert.Equal(3, new PathFinder(Matrix, Heights, 3, 1).FindPath(new Point(0, 0), new Point(2, 0)).Count);
            // Raising the middle tile to 2 makes the first step a rise of 2, over the 1.5 limit,
            // and a single row offers no way round.
            Heights[1, 0] = 2;
            Assert.Null(new PathFinder(Matrix, Heights, 3, 1).FindPath(new Point(0, 0), new Point(2, 0)));
        }
    }
}

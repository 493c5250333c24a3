using System;
using System.Collections.Generic;
using System.Drawing;

namespace DuckEmulator.HabboHotel.Outside.Rooms.Movement
{
    /// <summary>
    /// Breadth-first search over the room's walk grid in eight directions, so a path has the
    /// fewest steps. A tile is walkable where the matrix holds true, and a step may not change
    /// height by more than 1.5. Bounds are the smaller of maxX/maxY and the matrix's own size.
    /// </summary>
    class PathFinder
    {
        private static readonly int[] StepX = { 0, 1, 0, -1, 1, 1, -1, -1 };
        private static readonly int[] StepY = { -1, 0, 1, 0, -1, 1, 1, -1 };

        private readonly bool[,] Matrix;
        private readonly double[,] Heights;
        private readonly int MaxX;
        private readonly int MaxY;

        internal PathFinder(bool[,] Matrix, double[,] Heights, int MaxX, int MaxY)
        {
            this.Matrix = Matrix;
            this.Heights = Heights;
            this.MaxX = Math.Min(MaxX, Matrix.GetLength(0));
            this.MaxY = Math.Min(MaxY, Matrix.GetLength(1));
        }

        /// <summary>
        /// The path from start to goal, both included, or null when the goal is off the grid,
        /// not walkable or cut off.
        /// </summary>
        internal List<PathFinderNode> FindPath(Point From, Point To)
        {
            if (!InGrid(From.X, From.Y) || !InGrid(To.X, To.Y) || !Matrix[To.X, To.Y])
                return null;

            Point?[,] Came = new Point?[MaxX, MaxY];
            Queue<Point> Open = new Queue<Point>();
            Came[From.X, From.Y] = From;
            Open.Enqueue(From);

            while (Open.Count > 0)
            {
                Point Tile = Open.Dequeue();
                if (Tile == To)
                {
                    List<PathFinderNode> Path = new List<PathFinderNode>();
                    for (Point Step = To; Step != From; Step = Came[Step.X, Step.Y].Value)
                        Path.Insert(0, new PathFinderNode(Step.X, Step.Y));
                    Path.Insert(0, new PathFinderNode(From.X, From.Y));
                    return Path;
                }

                for (int i = 0; i < 8; i++)
                {
                    int X = Tile.X + StepX[i];
                    int Y = Tile.Y + StepY[i];
                    if (!InGrid(X, Y) || !Matrix[X, Y] || Came[X, Y] != null)
                        continue;
                    if (Math.Abs(Heights[X, Y] - Heights[Tile.X, Tile.Y]) > 1.5)
                        continue;
                    Came[X, Y] = Tile;
                    Open.Enqueue(new Point(X, Y));
                }
            }
            return null;
        }

        private bool InGrid(int X, int Y)
        {
            return X >= 0 && Y >= 0 && X < MaxX && Y < MaxY;
        }
    }
}

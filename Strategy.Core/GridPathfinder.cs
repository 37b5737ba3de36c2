using System;
using System.Collections.Generic;

namespace Strategy.Core
{
    /// <summary>
    /// A* over the cell grid with eight neighbours. Costs are integers (10 straight, 14 diagonal)
    /// and the open list orders by cost, then cell index, so every replica finds the same path.
    /// </summary>
    public sealed class GridPathfinder
    {
        private readonly MapState map;
        private readonly int[] cost, parent, visited;
        private readonly PriorityQueue<int, long> open = new PriorityQueue<int, long>();
        private int generation;

        public GridPathfinder(MapState map)
        {
            this.map = map;
            cost = new int[map.Width * map.Height];
            parent = new int[cost.Length];
            visited = new int[cost.Length];
        }

        /// <summary>Cell indices from the step after the start up to the goal; empty when unreachable or already there.</summary>
        public List<int> Find(int startX, int startY, int goalX, int goalY, bool[] blocked)
        {
            List<int> route = new List<int>();
            if (!map.Contains(startX, startY) || !map.Contains(goalX, goalY)) return route;
            int start = map.Index(startX, startY), goal = map.Index(goalX, goalY);
            if (start == goal || blocked[goal]) return route;
            generation++;
            open.Clear();
            cost[start] = 0; parent[start] = -1; visited[start] = generation;
            open.Enqueue(start, Key(0, start, goalX, goalY));
            while (open.TryDequeue(out int current, out long key))
            {
                // A stale entry carries a larger cost than the cell's best one.
                if (key >> 20 != cost[current] + Heuristic(current, goalX, goalY)) continue;
                if (current == goal) break;
                int x = current % map.Width, y = current / map.Width;
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        if ((dx == 0 && dy == 0) || !map.Contains(x + dx, y + dy)) continue;
                        int next = map.Index(x + dx, y + dy);
                        if (!CanCross(current, next, blocked)) continue;
                        int nextCost = cost[current] + (dx != 0 && dy != 0 ? 14 : 10);
                        if (visited[next] == generation && cost[next] <= nextCost) continue;
                        visited[next] = generation; cost[next] = nextCost; parent[next] = current;
                        open.Enqueue(next, Key(nextCost, next, goalX, goalY));
                    }
            }
            if (visited[goal] != generation) return route;
            for (int cell = goal; cell != start; cell = parent[cell]) route.Add(cell);
            route.Reverse();
            return route;
        }

        private int Heuristic(int cell, int goalX, int goalY)
        {
            int dx = Math.Abs(cell % map.Width - goalX), dy = Math.Abs(cell / map.Width - goalY);
            return 10 * Math.Max(dx, dy) + 4 * Math.Min(dx, dy);
        }

        private long Key(int pathCost, int cell, int goalX, int goalY) => ((long)(pathCost + Heuristic(cell, goalX, goalY)) << 20) | (uint)cell;

        /// <summary>
        /// A step into a free cell on the same level, or one level up or down where either cell is
        /// a ramp; a diagonal step also needs both cells beside it open.
        /// </summary>
        public bool CanCross(int from, int to, bool[] blocked)
        {
            if (from == to) return true;
            if (blocked[to] || !Level(from, to)) return false;
            int fromX = from % map.Width, fromY = from / map.Width, toX = to % map.Width, toY = to / map.Width;
            if (fromX == toX || fromY == toY) return true;
            int sideA = map.Index(toX, fromY), sideB = map.Index(fromX, toY);
            return !blocked[sideA] && !blocked[sideB] && Level(from, sideA) && Level(from, sideB);
        }

        /// <summary>A unit centred in one cell may reach with its body into a neighbour it could step into.</summary>
        public bool CanOccupy(int center, int corner, bool[] blocked) => CanCross(center, corner, blocked);

        private bool Level(int from, int to)
        {
            int difference = Math.Abs(map.Elevation[from] - map.Elevation[to]);
            return difference == 0 || difference == 1 && (map.Ramps[from] || map.Ramps[to]);
        }
    }
}

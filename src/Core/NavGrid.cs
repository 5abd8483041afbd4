using System;
using System.Collections.Generic;
using DorraVel.Common;

namespace DorraVel.Core
{
    /// <summary>
    /// One waypoint of a bot path. Jump marks the waypoint where the path goes over or onto a low
    /// obstacle.
    /// </summary>
    public struct NavStep
    {
        public V3 P;
        public bool Jump;
    }

    /// <summary>
    /// A* on 0.5 m cells, one grid per layer and side (2 layers x cat/rat), each built on first use
    /// and rebuilt when a blocker breaks. Blockers are widened by the agent radius. A blocker whose
    /// top is at most JumpTop over the floor leaves its cells passable as jump cells, which cost
    /// more than plain ones. On the upper layer a cell without floor under the whole agent (the
    /// shaft hole) is blocked like a wall. Everything runs in fixed array order, so the same query
    /// always gives the same path.
    /// </summary>
    public sealed class NavGrid
    {
        private sealed class Grid
        {
            public byte[] Kind;
            public int[] Region;
            public bool[] Broken;
        }

        private const float Cell = 0.5f;
        // The jump apex is about 1.41, so the 1.1 chassis is still jumped and the 1.8 rock is not.
        private const float JumpTop = 1.2f;
        private const float JumpCost = 3f;
        // A weighted estimate searches far fewer cells; string pulling straightens the result.
        private const float Greed = 1.5f;
        private const int SnapRings = 16;
        // Cell kinds: 0 is plain floor.
        private const byte Low = 1;
        private const byte Solid = 2;

        private static readonly int[] Dx = { 1, -1, 0, 0, 1, 1, -1, -1 };
        private static readonly int[] Dz = { 0, 0, 1, -1, 1, -1, 1, -1 };

        private readonly int _w;
        private readonly int _h;
        private readonly float _x0;
        private readonly float _z0;
        private readonly Grid[] _grids = new Grid[4];

        private readonly float[] _g;
        private readonly int[] _from;
        private readonly int[] _seen;
        private readonly int[] _done;
        private int _stamp;
        private int[] _heapCell = new int[1024];
        private float[] _heapF = new float[1024];
        private float[] _heapG = new float[1024];
        private int _heapCount;
        private readonly List<int> _cells = new List<int>();

        public NavGrid(MatchMap map)
        {
            Map = map;
            _x0 = -map.ArenaHalfX;
            _z0 = -map.ArenaHalfZ;
            _w = (int)Math.Ceiling(2f * map.ArenaHalfX / Cell);
            _h = (int)Math.Ceiling(2f * map.ArenaHalfZ / Cell);
            _g = new float[_w * _h];
            _from = new int[_w * _h];
            _seen = new int[_w * _h];
            _done = new int[_w * _h];
        }

        public MatchMap Map { get; }

        /// <summary>
        /// Fills into with waypoints from start to goal on the given layer; the last one is the goal
        /// itself, or the nearest reachable cell when the goal lies inside a blocker. A blocked start
        /// is moved to the nearest free cell. False when the goal cannot be reached.
        /// </summary>
        public bool FindPath(V3 from, V3 to, bool isCat, List<NavStep> into, int layer)
        {
            into.Clear();
            int gi = layer * 2 + (isCat ? 1 : 0);
            Grid g = _grids[gi];
            if (g == null || Stale(g))
            {
                g = Build(layer, isCat);
                _grids[gi] = g;
            }

            int s = Snap(g, from, -1);
            if (s < 0) return false;
            int t = Snap(g, to, g.Region[s]);
            if (t < 0) return false;

            Search(g, s, t);
            _cells.Clear();
            for (int c = t; c != s; c = _from[c]) _cells.Add(c);
            _cells.Add(s);
            _cells.Reverse();

            float y = MapMetrics.LayerBase(layer);
            V3 goal = t == CellAt(to.x, to.z) ? new V3(to.x, y, to.z) : CenterOf(t, y);
            if (_cells.Count == 1)
            {
                into.Add(new NavStep { P = goal });
                return true;
            }

            // String pulling: from each anchor the path runs straight to the farthest cell in sight.
            // A jump is entered at its first cell and left at the first plain cell after it.
            int n = _cells.Count;
            int a = 0;
            while (a < n - 1)
            {
                int k = a + 1;
                bool low = g.Kind[_cells[a]] == Low;
                bool jump = !low && g.Kind[_cells[k]] == Low;
                if (!jump)
                {
                    while (k + 1 < n && (!low || g.Kind[_cells[k]] == Low) && InSight(g, _cells[a], _cells[k + 1], low))
                        k++;
                }
                into.Add(new NavStep { P = k == n - 1 ? goal : CenterOf(_cells[k], y), Jump = jump });
                a = k;
            }
            return true;
        }

        private bool Stale(Grid g)
        {
            if (g.Broken.Length != Map.Blockers.Count) return true;
            for (int i = 0; i < g.Broken.Length; i++)
            {
                if (g.Broken[i] != Map.Blockers[i].Broken) return true;
            }
            return false;
        }

        private Grid Build(int layer, bool isCat)
        {
            float r = isCat ? 0.55f : 0.4f;
            float floorY = MapMetrics.LayerBase(layer);
            Grid g = new Grid { Kind = new byte[_w * _h], Region = new int[_w * _h], Broken = new bool[Map.Blockers.Count] };

            for (int i = 0; i < Map.Blockers.Count; i++)
            {
                Aabb b = Map.Blockers[i];
                g.Broken[i] = b.Broken;
                if (b.Broken) continue;
                // Rats pass under tables.
                if (!isCat && b.Kind == AabbKind.Table) continue;
                if (!SimMath.BlocksAt(b, floorY)) continue;
                byte k = b.BaseY + MapMetrics.TopOf(b, 12.4f, 4.2f) - floorY <= JumpTop ? Low : Solid;
                int x0 = CellX(b.minX - r);
                int x1 = CellX(b.maxX + r);
                int z0 = CellZ(b.minZ - r);
                int z1 = CellZ(b.maxZ + r);
                for (int z = z0; z <= z1; z++)
                {
                    for (int x = x0; x <= x1; x++)
                    {
                        int c = z * _w + x;
                        if (g.Kind[c] < k && b.Contains(CenterOf(c, 0f), r)) g.Kind[c] = k;
                    }
                }
            }

            // The grid is flat: above the ground floor a cell counts only where floor lies under
            // the whole agent, so the shaft hole is never taken for a way down.
            if (layer > 0)
            {
                List<Aabb> floors = new List<Aabb>();
                for (int i = 0; i < Map.Blockers.Count; i++)
                {
                    Aabb b = Map.Blockers[i];
                    float top = b.BaseY + MapMetrics.TopOf(b, 12.4f, 4.2f);
                    if (!b.Broken && top >= floorY - 0.05f && top <= floorY + 0.25f) floors.Add(b);
                }
                for (int c = 0; c < g.Kind.Length; c++)
                {
                    if (g.Kind[c] == Solid) continue;
                    V3 p = CenterOf(c, 0f);
                    if (!HasFloor(floors, p.x, p.z) || !HasFloor(floors, p.x - r, p.z) || !HasFloor(floors, p.x + r, p.z) ||
                        !HasFloor(floors, p.x, p.z - r) || !HasFloor(floors, p.x, p.z + r))
                        g.Kind[c] = Solid;
                }
            }

            // Connected regions let an unreachable goal fail without a search.
            List<int> stack = new List<int>();
            int region = 0;
            for (int c0 = 0; c0 < g.Kind.Length; c0++)
            {
                if (g.Kind[c0] == Solid || g.Region[c0] != 0) continue;
                region++;
                g.Region[c0] = region;
                stack.Add(c0);
                while (stack.Count > 0)
                {
                    int c = stack[stack.Count - 1];
                    stack.RemoveAt(stack.Count - 1);
                    for (int d = 0; d < 8; d++)
                    {
                        int m = Neighbour(g, c % _w, c / _w, d);
                        if (m < 0 || g.Region[m] != 0) continue;
                        g.Region[m] = region;
                        stack.Add(m);
                    }
                }
            }
            return g;
        }

        private static bool HasFloor(List<Aabb> floors, float x, float z)
        {
            V3 p = new V3(x, 0f, z);
            for (int i = 0; i < floors.Count; i++)
            {
                if (floors[i].Contains(p, 0f)) return true;
            }
            return false;
        }

        /// <summary>
        /// The cell of p, or the nearest passable cell when p's cell is blocked. With region >= 0
        /// only cells of that region count, and a passable cell of another region fails (-1).
        /// </summary>
        private int Snap(Grid g, V3 p, int region)
        {
            int cx = CellX(p.x);
            int cz = CellZ(p.z);
            int c0 = cz * _w + cx;
            if (g.Kind[c0] != Solid) return region < 0 || g.Region[c0] == region ? c0 : -1;

            int best = -1;
            float bestD = float.MaxValue;
            for (int ring = 1; ring <= SnapRings; ring++)
            {
                for (int dz = -ring; dz <= ring; dz++)
                {
                    for (int dx = -ring; dx <= ring; dx++)
                    {
                        if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring) continue;
                        int x = cx + dx;
                        int z = cz + dz;
                        if (x < 0 || z < 0 || x >= _w || z >= _h) continue;
                        int c = z * _w + x;
                        if (g.Kind[c] == Solid || (region >= 0 && g.Region[c] != region)) continue;
                        V3 q = CenterOf(c, 0f);
                        float d = (q.x - p.x) * (q.x - p.x) + (q.z - p.z) * (q.z - p.z);
                        if (d < bestD)
                        {
                            bestD = d;
                            best = c;
                        }
                    }
                }
                // Every cell of a later ring is at least (ring + 0.5) cells away.
                float next = (ring + 0.5f) * Cell;
                if (best >= 0 && bestD <= next * next) break;
            }
            return best;
        }

        /// <summary>
        /// s and t are in the same region, so the search always reaches t; _from then leads back
        /// to s.
        /// </summary>
        private void Search(Grid g, int s, int t)
        {
            _stamp++;
            _heapCount = 0;
            _g[s] = 0f;
            _seen[s] = _stamp;
            _from[s] = s;
            Push(s, Estimate(s, t) * Greed, 0f);
            while (_heapCount > 0)
            {
                int c = Pop();
                if (_done[c] == _stamp) continue;
                _done[c] = _stamp;
                if (c == t) return;
                int x = c % _w;
                int z = c / _w;
                for (int d = 0; d < 8; d++)
                {
                    int m = Neighbour(g, x, z, d);
                    if (m < 0 || _done[m] == _stamp) continue;
                    float step = (d < 4 ? 1f : 1.41421356f) * (g.Kind[m] == Low ? JumpCost : 1f);
                    float ng = _g[c] + step;
                    if (_seen[m] == _stamp && ng >= _g[m]) continue;
                    _seen[m] = _stamp;
                    _g[m] = ng;
                    _from[m] = c;
                    Push(m, ng + Estimate(m, t) * Greed, ng);
                }
            }
        }

        /// <summary>
        /// Octile distance in cells.
        /// </summary>
        private float Estimate(int a, int b)
        {
            int dx = Math.Abs(a % _w - b % _w);
            int dz = Math.Abs(a / _w - b / _w);
            return Math.Max(dx, dz) + 0.41421356f * Math.Min(dx, dz);
        }

        /// <summary>
        /// The neighbour of cell (x, z) in direction d, or -1 when it is off the grid or blocked.
        /// A diagonal step also needs both cells beside it passable, so paths never cut a corner.
        /// </summary>
        private int Neighbour(Grid g, int x, int z, int d)
        {
            int nx = x + Dx[d];
            int nz = z + Dz[d];
            if (nx < 0 || nz < 0 || nx >= _w || nz >= _h) return -1;
            int m = nz * _w + nx;
            if (g.Kind[m] == Solid) return -1;
            if (d >= 4 && (g.Kind[z * _w + nx] == Solid || g.Kind[nz * _w + x] == Solid)) return -1;
            return m;
        }

        /// <summary>
        /// Whether the straight line between the centres of a and b crosses only plain cells, or
        /// with low also jump cells.
        /// </summary>
        private bool InSight(Grid g, int a, int b, bool low)
        {
            V3 pa = CenterOf(a, 0f);
            V3 pb = CenterOf(b, 0f);
            int n = (int)(V3.PlanarDistance(pa, pb) / (Cell * 0.5f)) + 1;
            for (int i = 0; i <= n; i++)
            {
                float t = (float)i / n;
                byte k = g.Kind[CellAt(pa.x + (pb.x - pa.x) * t, pa.z + (pb.z - pa.z) * t)];
                if (k == Solid || (k == Low && !low)) return false;
            }
            return true;
        }

        // Min-heap on f; among equal f the larger g (the cell nearer the goal) comes first.
        private void Push(int c, float f, float g)
        {
            if (_heapCount == _heapCell.Length)
            {
                Array.Resize(ref _heapCell, _heapCount * 2);
                Array.Resize(ref _heapF, _heapCount * 2);
                Array.Resize(ref _heapG, _heapCount * 2);
            }
            int i = _heapCount++;
            while (i > 0)
            {
                int p = (i - 1) / 2;
                if (!Before(f, g, _heapF[p], _heapG[p])) break;
                _heapCell[i] = _heapCell[p];
                _heapF[i] = _heapF[p];
                _heapG[i] = _heapG[p];
                i = p;
            }
            _heapCell[i] = c;
            _heapF[i] = f;
            _heapG[i] = g;
        }

        private int Pop()
        {
            int top = _heapCell[0];
            _heapCount--;
            int c = _heapCell[_heapCount];
            float f = _heapF[_heapCount];
            float g = _heapG[_heapCount];
            int i = 0;
            while (true)
            {
                int l = i * 2 + 1;
                if (l >= _heapCount) break;
                int r = l + 1;
                int m = r < _heapCount && Before(_heapF[r], _heapG[r], _heapF[l], _heapG[l]) ? r : l;
                if (!Before(_heapF[m], _heapG[m], f, g)) break;
                _heapCell[i] = _heapCell[m];
                _heapF[i] = _heapF[m];
                _heapG[i] = _heapG[m];
                i = m;
            }
            _heapCell[i] = c;
            _heapF[i] = f;
            _heapG[i] = g;
            return top;
        }

        private static bool Before(float fa, float ga, float fb, float gb)
        {
            return fa < fb || (fa == fb && ga > gb);
        }

        private int CellX(float x)
        {
            int i = (int)Math.Floor((x - _x0) / Cell);
            return i < 0 ? 0 : (i >= _w ? _w - 1 : i);
        }

        private int CellZ(float z)
        {
            int i = (int)Math.Floor((z - _z0) / Cell);
            return i < 0 ? 0 : (i >= _h ? _h - 1 : i);
        }

        private int CellAt(float x, float z)
        {
            return CellZ(z) * _w + CellX(x);
        }

        private V3 CenterOf(int c, float y)
        {
            return new V3(_x0 + (c % _w + 0.5f) * Cell, y, _z0 + (c / _w + 0.5f) * Cell);
        }
    }
}

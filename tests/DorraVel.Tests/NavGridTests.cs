using System;
using System.Collections.Generic;
using DorraVel.Common;
using DorraVel.Core;
using Xunit;

namespace DorraVel.Tests
{
    public class NavGridTests
    {
        const float ElevX = MatchMap.ElevatorX;
        const float ElevZ = MatchMap.ElevatorZ;

        readonly MatchMap _map = MatchMap.CreateBlockout();
        readonly List<NavStep> _path = new List<NavStep>();

        List<NavStep> Find(float x0, float z0, float x1, float z1, bool isCat, int layer = 0)
        {
            float y = MapMetrics.LayerBase(layer);
            Assert.True(new NavGrid(_map).FindPath(new V3(x0, y, z0), new V3(x1, y, z1), isCat, _path, layer));
            return _path;
        }

        /// <summary>
        /// Walks the path from its start in 0.1 steps: it never enters a blocker the agent can
        /// neither pass under nor jump (top over the 1.41 apex), nor on layer 1 a spot without
        /// floor. Returns whether it crossed the box of a jumpable blocker.
        /// </summary>
        bool Walk(V3 from, List<NavStep> path, bool isCat, int layer)
        {
            float floorY = MapMetrics.LayerBase(layer);
            bool low = false;
            V3 a = from;
            foreach (NavStep s in path)
            {
                Assert.Equal(floorY, s.P.y);
                int n = (int)(V3.PlanarDistance(a, s.P) / 0.1f) + 1;
                for (int i = 0; i <= n; i++)
                {
                    V3 p = a + (s.P - a) * ((float)i / n);
                    bool floor = layer == 0;
                    foreach (Aabb b in _map.Blockers)
                    {
                        float top = b.BaseY + MapMetrics.TopOf(b, 12.4f, 4.2f);
                        if (b.Kind == AabbKind.Floor && b.Contains(p, 0f)) floor = true;
                        if (b.Broken || (!isCat && b.Kind == AabbKind.Table) || !SimMath.BlocksAt(b, floorY) || !b.Contains(p, 0f)) continue;
                        Assert.True(top - floorY < 1.41f, $"{p.x},{p.z} inside {b.Kind}");
                        low = true;
                    }
                    Assert.True(floor, $"{p.x},{p.z} over the shaft");
                }
                a = s.P;
            }
            return low;
        }

        [Fact]
        public void PathsGoAroundWallsRacksAndTheShaftHoleToTheGoal()
        {
            // The cross wall at x = 0 is passed through the door gap at z = 14.
            V3 from = new V3(-5f, 0f, 10f);
            List<NavStep> p = Find(-5f, 10f, 5f, 10f, true);
            Assert.False(Walk(from, p, true, 0));
            Assert.Equal(new V3(5f, 0f, 10f), p[p.Count - 1].P);
            Assert.Contains(p, s => s.P.z > 12.8f && s.P.z < 15.2f && Math.Abs(s.P.x) < 2f);

            // The 4.2 rack is walked around, never jumped.
            from = new V3(10f, 0f, 5f);
            p = Find(10f, 5f, 10f, 11f, true);
            Assert.False(Walk(from, p, true, 0));
            Assert.DoesNotContain(p, s => s.Jump);

            // On the upper floor the straight line crosses the shaft hole; the path keeps to the
            // slab. On the ground floor it goes around the shaft walls instead.
            from = new V3(-38f, 6.2f, 26f);
            p = Find(-38f, 26f, -26f, 26f, false, 1);
            Walk(from, p, false, 1);
            p = Find(-38f, 26f, -26f, 26f, false);
            Walk(new V3(-38f, 0f, 26f), p, false, 0);

            // The shaft centre on layer 1 (the elevator goal) lies in the hole: the goal moves
            // to the nearest cell with floor, and a start in the hole moves out the same way.
            p = Find(-20f, 18f, ElevX, ElevZ, true, 1);
            Walk(new V3(-20f, 6.2f, 18f), p, true, 1);
            Assert.InRange(V3.PlanarDistance(p[p.Count - 1].P, new V3(ElevX, 0f, ElevZ)), 2.85f, 4f);
            p = Find(ElevX, ElevZ, -20f, 18f, true, 1);
            Walk(p[0].P, p, true, 1);
            Assert.Equal(new V3(-20f, 6.2f, 18f), p[p.Count - 1].P);
        }

        [Fact]
        public void RatsRunUnderTablesTheCatGoesAroundAndCablesAreJumped()
        {
            // The table at (-12, 9) lies across the straight line.
            List<NavStep> p = Find(-12f, 6f, -12f, 12f, false);
            Assert.Single(p);
            Assert.False(p[0].Jump);
            p = Find(-12f, 6f, -12f, 12f, true);
            Assert.True(p.Count > 1);
            Assert.Equal(Walk(new V3(-12f, 0f, 6f), p, true, 0), p.Exists(s => s.Jump));

            // A broken table no longer blocks the cat; the grid notices the change.
            NavGrid nav = new NavGrid(_map);
            V3 a = new V3(-12f, 0f, 6f), b = new V3(-12f, 0f, 12f);
            Assert.True(nav.FindPath(a, b, true, _path, 0));
            Assert.True(_path.Count > 1);
            int ti = _map.Tables[0].BlockerIndex;
            Aabb t = _map.Blockers[ti];
            t.Broken = true;
            _map.Blockers[ti] = t;
            Assert.True(nav.FindPath(a, b, true, _path, 0));
            Assert.Single(_path);

            // The 0.28 cable at z = -21 runs 14 long: the cat jumps it instead of walking round,
            // and following the path the way the bots do carries it over in the sim.
            MatchSim sim = new MatchSim(null, 0.01f, MatchRules.MatchTimeoutTotal);
            Agent cat = sim.Cat;
            cat.Pos = new V3(12f, 0f, -19f);
            p = Find(12f, -19f, 12f, -23f, true);
            Assert.True(Walk(cat.Pos, p, true, 0));
            NavStep jump = p.Find(s => s.Jump);
            Assert.InRange(jump.P.z, -21.16f - 0.55f, -20.84f + 0.55f);
            Assert.True(p.TrueForAll(s => s.P.x > 5f && s.P.x < 19f));
            int idx = 0;
            bool jumped = false;
            for (int i = 0; i < 60 && idx < p.Count; i++)
            {
                NavStep node = p[idx];
                float gap = V3.PlanarDistance(cat.Pos, node.P);
                AgentCommand cmd = new AgentCommand { Move = (node.P - cat.Pos).PlanarNormalized };
                cmd.JumpPressed = node.Jump && gap <= 1.35f && cat.Grounded;
                jumped |= cmd.JumpPressed;
                if (gap <= 0.7f) idx++;
                sim.ClearCommands();
                sim.SetCommand(0, cmd);
                sim.Step();
            }
            Assert.True(jumped);
            Assert.True(cat.Pos.z < -22f);
        }

        [Fact]
        public void AnEnclosedGoalHasNoPath()
        {
            // The nest is walled in on layer 0 (rats leave it through its holes).
            _path.Add(new NavStep());
            NavGrid nav = new NavGrid(_map);
            Assert.False(nav.FindPath(new V3(-20f, 0f, 18f), _map.NestCenter, true, _path, 0));
            Assert.Empty(_path);
            Assert.False(nav.FindPath(_map.NestCenter, new V3(-20f, 0f, 18f), false, _path, 0));
            Assert.True(nav.FindPath(_map.RatSpawns[0], _map.NestHoles[0].Stand, false, _path, 0));
        }
    }
}

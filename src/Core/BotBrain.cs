/*
 * Computes one tick of input for a computer-controlled agent in a MatchSim. Fill picks the cat or
 * rat decision routine, which chooses a goal and steers toward it. It then layers struggle, door,
 * heal and item-use presses on top, adjusts movement for getting stuck and for armed traps, and
 * hands the finished AgentCommand to the sim. Goal routines mostly steer through MoveTowards,
 * which walks straight, follows a NavGrid path, or routes through the elevator when the goal is on
 * another layer. Per-agent timers and path state live in arrays indexed by agent id and count down
 * by MatchSim.TickDelta on each call, so they assume one Fill call per agent per tick.
 */
using System.Collections.Generic;

namespace DorraVel.Core
{
    /// <summary>
    /// Between calls it keeps no reference to the sim apart from the cached NavGrid; everything
    /// else is per-agent numeric state.
    /// </summary>
    public sealed class BotBrain
    {
        /// <summary>
        /// Stuck detection samples position once every StuckWindow seconds. If the agent moved less
        /// than StuckWindowDist in that window, _stuck gains one window's worth, and a side step of
        /// SideStepTime starts once _stuck reaches StuckWindow. So a single 0.6 s window with under
        /// 0.3 units of travel is enough to trigger it.
        /// </summary>
        private const float StuckWindow = 0.6f;
        private const float StuckWindowDist = 0.3f;
        private const float SideStepTime = 0.5f;
        /// <summary>
        /// A patrol goal counts as reached within PatrolReach and is re-picked at the latest after
        /// PatrolHold seconds, even if it was not reached.
        /// </summary>
        private const float PatrolReach = 1.5f;
        private const float PatrolHold = 6f;
        /// <summary>
        /// Trap avoidance reacts only to armed traps within TrapAvoidRadius of both the cat and a
        /// probe point TrapAvoidLookAhead ahead along its move direction.
        /// </summary>
        private const float TrapAvoidLookAhead = 1.6f;
        private const float TrapAvoidRadius = 1.35f;
        /// <summary>
        /// Minimum seconds between door interact presses, and between struggle presses while
        /// carried; at a 0.12 s gap a carried agent presses at most about eight times a second.
        /// </summary>
        private const float DoorRetryGap = 1.2f;
        private const float GrabPressGap = 0.12f;

        /// <summary>
        /// _stuck accumulates seconds of little progress; _sideStep is the time left in an active
        /// side step.
        /// </summary>
        private readonly float[] _stuck;
        private readonly float[] _sideStep;
        private readonly float[] _doorCd;
        private readonly float[] _grabPressCd;
        private readonly float[] _useItemCd;
        /// <summary>
        /// _winPos and _winLeft hold the start position and remaining time of the current
        /// stuck-sampling window.
        /// </summary>
        private readonly V3[] _winPos;
        private readonly float[] _winLeft;
        /// <summary>
        /// _sideSign picks the rotation direction of a side step and is flipped before each new
        /// side step.
        /// </summary>
        private readonly float[] _sideSign;
        /// <summary>
        /// _patrolGoal holds a cat's current patrol target, with the zero vector meaning no goal
        /// yet; _patrolCd is the time before that goal is re-picked.
        /// </summary>
        private readonly V3[] _patrolGoal;
        private readonly float[] _patrolCd;

        public BotBrain(int maxAgents)
        {
            // A non-positive count is raised to 1 so the arrays are never empty; ids at or beyond
            // the count are skipped by the bounds checks in Fill and the helpers instead of
            // indexing out of range.
            if (maxAgents < 1) maxAgents = 1;
            _stuck = new float[maxAgents];
            _sideStep = new float[maxAgents];
            _doorCd = new float[maxAgents];
            _grabPressCd = new float[maxAgents];
            _useItemCd = new float[maxAgents];
            _winPos = new V3[maxAgents];
            _winLeft = new float[maxAgents];
            _sideSign = new float[maxAgents];
            _patrolGoal = new V3[maxAgents];
            _patrolCd = new float[maxAgents];
            // Even-indexed agents start with +1 and odd ones with -1. Since the sign is flipped
            // before use, agent 0's first side step turns with -1 and agent 1's with +1, so
            // neighbouring bots tend to dodge in opposite directions.
            for (int a = 0; a < maxAgents; a++) _sideSign[a] = (a & 1) == 0 ? 1f : -1f;

            _path = new List<NavStep>[maxAgents];
            _pathIdx = new int[maxAgents];
            _pathGoal = new V3[maxAgents];
            _repathCd = new float[maxAgents];
            _pathValid = new bool[maxAgents];
            _pathLayer = new int[maxAgents];
            for (int b = 0; b < maxAgents; b++)
            {
                _path[b] = new List<NavStep>();
                // _pathLayer starts at -1 so the first PathStep for an agent sees a layer change
                // and discards any path state.
                _pathLayer[b] = -1;
            }
        }

        /// <summary>
        /// Rats heal once below half health; for example, with MaxHp 100 a rat at 49 presses heal
        /// and a rat at 50 does not.
        /// </summary>
        private const float HealHpThreshold = 0.5f;
        private const float GuardStandoff = 3f;
        private const float RatItemScanRadius = 4.5f;
        private const float CatItemScanRadius = 7f;
        /// <summary>
        /// Thrown items are used only on targets between ThrowMinRange and ThrowMaxRange away;
        /// firecrackers need at least FirecrackerMinRange instead.
        /// </summary>
        private const float ThrowMinRange = 2.5f;
        private const float ThrowMaxRange = 11f;
        private const float FirecrackerMinRange = 4.5f;
        private const float UseItemCooldown = 0.45f;

        /// <summary>
        /// Order matters: the role routine sets the base Move and presses, and each later step may
        /// overwrite them. The trap struggle zeroes Move, which makes the door, side-step and
        /// trap-avoid steps skip. A struggle press while carried sets InteractPressed, which stops
        /// TryOpenDoor. AvoidTraps runs last, so its steering replaces any side step. A null sim or
        /// an invalid id returns without sending a command.
        /// </summary>
        public void Fill(MatchSim sim, int agentId)
        {
            if (sim == null) return;
            if (agentId < 0 || agentId >= sim.Agents.Count) return;
            Agent self = sim.Agents[agentId];
            // Starts from a default command, so any field that no step sets stays at its default
            // value.
            AgentCommand cmd = default(AgentCommand);

            if (self.IsCat) CatAi(sim, agentId, self, ref cmd);
            else RatAi(sim, agentId, self, ref cmd);

            TryStruggleGrab(agentId, self, ref cmd);
            TryStruggleTrap(self, ref cmd);
            TryOpenDoor(sim, agentId, self, ref cmd);
            TryHeal(self, ref cmd);
            TryUseItem(sim, agentId, self, ref cmd);
            // Stuck and trap steering need the per-agent arrays, so ids beyond the constructor's
            // count keep their unadjusted movement.
            if (agentId < _stuck.Length)
            {
                ApplySideStep(agentId, self, ref cmd);
                AvoidTraps(sim, agentId, self, ref cmd);
            }
            sim.SetCommand(agentId, cmd);
        }

        /// <summary>
        /// Presses heal only for a rat that can act, whose heal cooldown has run out and whose Hp
        /// is below HealHpThreshold of MaxHp. It leaves movement untouched, so the rat keeps its
        /// current course.
        /// </summary>
        private void TryHeal(Agent a, ref AgentCommand cmd)
        {
            if (!a.IsRat) return;
            if (a.HealCdLeft > 0f) return;
            if (!a.CanAct) return;
            if (a.Hp >= a.MaxHp * HealHpThreshold) return;
            cmd.HealPressed = true;
        }

        /// <summary>
        /// While the agent is carried, presses interact on the first tick and then once per
        /// GrabPressGap. Leaving the carried state resets the timer to zero, so the next carry
        /// presses immediately; with a tick of 0.05, presses land on ticks 1, 4, 7 and so on.
        /// </summary>
        private void TryStruggleGrab(int id, Agent a, ref AgentCommand cmd)
        {
            if (id >= _grabPressCd.Length) return;
            if (a.State != AgentState.Carried)
            {
                _grabPressCd[id] = 0f;
                return;
            }
            _grabPressCd[id] -= MatchSim.TickDelta;
            if (_grabPressCd[id] > 0f) return;
            _grabPressCd[id] = GrabPressGap;
            cmd.InteractPressed = true;
        }

        /// <summary>
        /// A trapped agent holds struggle and stands still; the zero Move also makes the later
        /// door, side-step and trap-avoid steps skip this tick.
        /// </summary>
        private void TryStruggleTrap(Agent a, ref AgentCommand cmd)
        {
            if (!a.Trapped) return;
            cmd.StruggleHeld = true;
            cmd.Move = V3.Zero;
        }

        /// <summary>
        /// Presses interact for the nearest closed, unbroken door within DoorInteractRadius, but
        /// only while the bot is trying to move, can act and is not already pressing interact. It
        /// then waits DoorRetryGap before trying again. Once the map has doors, the cooldown counts
        /// down on every call, including ticks where nothing is pressed.
        /// </summary>
        private void TryOpenDoor(MatchSim sim, int id, Agent a, ref AgentCommand cmd)
        {
            if (sim.Doors.Count == 0) return;
            if (id >= _doorCd.Length) return;
            _doorCd[id] -= MatchSim.TickDelta;
            if (_doorCd[id] > 0f) return;
            if (cmd.InteractPressed) return;
            if (cmd.Move.SqrMagnitude < 0.0001f) return;
            if (!a.CanAct) return;
            Door nd = null;
            // Seeding nbest with the radius makes the loop both filter by range and keep the
            // nearest door; a door exactly at the radius still qualifies.
            float nbest = MatchRules.DoorInteractRadius;
            for (int i = 0; i < sim.Doors.Count; i++)
            {
                Door d = sim.Doors[i];
                if (d.Open || d.Broken) continue;
                float dist = V3.PlanarDistance(a.Pos, d.Pos);
                if (dist > nbest) continue;
                nbest = dist;
                nd = d;
            }
            if (nd == null) return;
            cmd.InteractPressed = true;
            _doorCd[id] = DoorRetryGap;
        }

        /// <summary>
        /// Uses the carried item against the nearest enemy when that enemy is in the item's range,
        /// with a shared UseItemCooldown between uses; nothing happens while cheese is held. Mouse
        /// traps are placed 2.2 to 8 away, hammers swing within HammerRange less 0.2, and other
        /// items are thrown between their minimum range and ThrowMaxRange. Every use also sets Aim
        /// toward the target, replacing any aim the role routine chose.
        /// </summary>
        private void TryUseItem(MatchSim sim, int id, Agent a, ref AgentCommand cmd)
        {
            if (id >= _useItemCd.Length) return;
            // The cooldown is decremented even when no item is held, so a freshly picked item can
            // be used as soon as the remaining time runs out.
            _useItemCd[id] -= MatchSim.TickDelta;
            if (_useItemCd[id] > 0f) return;
            if (!a.CanAct) return;
            if (a.CarriedItem == (int)ItemKind.None) return;
            if (a.CarriedCheeseId >= 0) return;

            Agent target = NearestEnemy(sim, a);
            ItemKind item = (ItemKind)a.CarriedItem;
            if (item == ItemKind.MouseTrap)
            {
                if (target == null) return;
                float dT = V3.PlanarDistance(a.Pos, target.Pos);
                if (dT < 2.2f || dT > 8f) return;
                cmd.Move = V3.Zero;
                cmd.Aim = (target.Pos - a.Pos).PlanarNormalized;
                cmd.UseItemPressed = true;
                _useItemCd[id] = UseItemCooldown;
                return;
            }
            if (item == ItemKind.Hammer)
            {
                if (target == null) return;
                if (V3.PlanarDistance(a.Pos, target.Pos) > MatchRules.HammerRange - 0.2f) return;
                cmd.Aim = (target.Pos - a.Pos).PlanarNormalized;
                cmd.UseItemPressed = true;
                cmd.Move = V3.Zero;
                _useItemCd[id] = UseItemCooldown;
                return;
            }
            // Anything other than a mouse trap or hammer falls through to the throw branch. For
            // example, a firecracker with the target 3 away is held back because 3 is under
            // FirecrackerMinRange, while any other thrown item at 3 is used.
            if (target == null) return;
            float d = V3.PlanarDistance(a.Pos, target.Pos);
            float minR = item == ItemKind.Firecracker ? FirecrackerMinRange : ThrowMinRange;
            if (d < minR || d > ThrowMaxRange) return;
            cmd.Aim = (target.Pos - a.Pos).PlanarNormalized;
            cmd.UseItemPressed = true;
            // An unlit firecracker is used without stopping, so the bot keeps moving; a lit
            // firecracker or any other thrown item stops the bot for the throw.
            if (item != ItemKind.Firecracker || a.ItemLit)
                cmd.Move = V3.Zero;
            _useItemCd[id] = UseItemCooldown;
        }

        /// <summary>
        /// Presses drink when the held drink is invisibility or milk and the agent is below 60% of
        /// MaxHp or an eligible enemy is within 9; other drink kinds are never drunk here. There is
        /// no cooldown, so the press repeats every tick the conditions hold.
        /// </summary>
        private void TryDrink(MatchSim sim, Agent a, ref AgentCommand cmd)
        {
            if (a.DrinkItem == (int)ItemKind.None) return;
            if (!a.CanAct) return;

            Agent enemy = NearestEnemy(sim, a);
            // With no enemy the distance is float.MaxValue, so only low health can trigger a
            // drink.
            float enemyDist = enemy == null ? float.MaxValue : V3.PlanarDistance(a.Pos, enemy.Pos);
            bool hurt = a.Hp < a.MaxHp * 0.6f;
            bool threatened = enemyDist <= 9f;
            ItemKind drink = (ItemKind)a.DrinkItem;
            bool wantInvis = drink == ItemKind.InvisibilityDrink && (threatened || hurt);
            bool wantMilk = drink == ItemKind.Milk && (hurt || threatened);
            if (!wantInvis && !wantMilk) return;
            cmd.DrinkPressed = true;
        }

        /// <summary>
        /// Walks to the nearest untaken ground item within scan and presses interact once inside
        /// ItemPickupRadius. Returns true whenever a target was chosen, even one still far away, so
        /// callers treat the pickup as this tick's goal and stop. An agent already holding an item
        /// or busy with cheese gets false.
        /// </summary>
        private bool TryPickItem(MatchSim sim, int id, Agent a, ref AgentCommand cmd, float scan)
        {
            if (a.CarriedItem != (int)ItemKind.None) return false;
            if (a.CarriedCheeseId >= 0) return false;
            if (a.PickupCheeseId >= 0 || a.PushingCheeseId >= 0) return false;
            GroundItem best = null;
            float bestD = float.MaxValue;
            for (int i = 0; i < sim.GroundItems.Count; i++)
            {
                GroundItem gi = sim.GroundItems[i];
                if (gi.Taken) continue;
                // Rats skip mouse traps and cats skip hammers; food items are skipped while a
                // drink is already held.
                if (!a.IsCat && gi.Kind == ItemKind.MouseTrap) continue;
                if (a.IsCat && gi.Kind == ItemKind.Hammer) continue;
                if (MatchSim.IsFoodItem(gi.Kind) && a.DrinkItem != (int)ItemKind.None) continue;
                float d = V3.PlanarDistance(a.Pos, gi.Pos);
                if (d > scan) continue;
                if (d >= bestD) continue;
                bestD = d;
                best = gi;
            }
            if (best == null) return false;
            // The distance returned by MoveTowards decides the press; it is 1000000 while the bot
            // is routed through the elevator, so no press happens then.
            float stopD = MoveTowards(sim, id, a, best.Pos, ref cmd);
            if (stopD <= MatchRules.ItemPickupRadius)
                cmd.InteractPressed = true;
            return true;
        }

        /// <summary>
        /// Steers to the nearest plate that still has fruit, with no distance limit, and stands
        /// still pressing interact once within RiftPlateUseRadius. Returns false only when no plate
        /// has fruit, which lets the caller fall back to walking to the rift.
        /// </summary>
        private bool TryUseRiftPlate(MatchSim sim, int id, Agent a, ref AgentCommand cmd)
        {
            if (sim.RiftPlates.Count == 0) return false;
            FruitPlate best = null;
            float bestD = float.MaxValue;
            for (int i = 0; i < sim.RiftPlates.Count; i++)
            {
                FruitPlate plate = sim.RiftPlates[i];
                if (!plate.HasFruit) continue;
                float d = V3.PlanarDistance(a.Pos, plate.Pos);
                if (d >= bestD) continue;
                bestD = d;
                best = plate;
            }
            if (best == null) return false;
            if (bestD <= MatchRules.RiftPlateUseRadius)
            {
                cmd.Move = V3.Zero;
                cmd.InteractPressed = true;
                return true;
            }
            MoveTowards(sim, id, a, best.Pos, ref cmd);
            return true;
        }

        /// <summary>
        /// Returns the closest agent on the other side that is active or downed. Rats ignore downed
        /// cats, while cats also consider downed rats. Ties keep the earlier agent in the list, and
        /// null means no eligible enemy.
        /// </summary>
        private Agent NearestEnemy(MatchSim sim, Agent self)
        {
            Agent best = null;
            float bestD = float.MaxValue;
            for (int i = 0; i < sim.Agents.Count; i++)
            {
                Agent o = sim.Agents[i];
                if (o.Id == self.Id) continue;
                if (o.IsCat == self.IsCat) continue;
                if (o.State != AgentState.Active && o.State != AgentState.Downed) continue;
                if (o.State == AgentState.Downed && !self.IsCat) continue;
                float d = V3.PlanarDistance(self.Pos, o.Pos);
                if (d >= bestD) continue;
                bestD = d;
                best = o;
            }
            return best;
        }

        /// <summary>
        /// Turns the requested move 90 degrees for SideStepTime seconds when the bot has been
        /// stuck. The sampling window resets whenever the bot cannot move, does not want to move or
        /// is pushing cheese, so only time spent trying to walk counts. Losing the ability to move
        /// also cancels a side step in progress.
        /// </summary>
        private void ApplySideStep(int id, Agent a, ref AgentCommand cmd)
        {
            float dt = MatchSim.TickDelta;
            if (!a.CanMove)
            {
                ResetStuckWindow(id, a);
                _sideStep[id] = 0f;
                return;
            }
            bool wantsMove = cmd.Move.SqrMagnitude > 0.0001f;
            if (!wantsMove)
            {
                ResetStuckWindow(id, a);
                return;
            }
            bool pushing = a.PushingCheeseId >= 0;
            if (pushing)
            {
                ResetStuckWindow(id, a);
                return;
            }
            _winLeft[id] -= dt;
            if (_winLeft[id] <= 0f)
            {
                float moved = V3.PlanarDistance(a.Pos, _winPos[id]);
                _winPos[id] = a.Pos;
                _winLeft[id] = StuckWindow;
                // Each window that ends with less than StuckWindowDist of travel adds StuckWindow
                // to _stuck; one window with enough travel clears it.
                _stuck[id] = moved < StuckWindowDist ? _stuck[id] + StuckWindow : 0f;
            }
            if (_stuck[id] >= StuckWindow && _sideStep[id] <= 0f)
            {
                _sideStep[id] = SideStepTime;
                _stuck[id] = 0f;
                _sideSign[id] = -_sideSign[id];
                // Starting a side step also forces a repath and a new patrol goal on the next
                // PathStep or Patrol call.
                if (id < _pathValid.Length) _repathCd[id] = 0f;
                if (id < _patrolCd.Length) _patrolCd[id] = 0f;
            }
            if (_sideStep[id] > 0f)
            {
                _sideStep[id] -= dt;
                float sign = _sideSign[id];
                V3 originalMove = cmd.Move;
                // Rotates (x, z) to (-z*sign, x*sign); for example, a move of (1, 0) becomes (0,
                // 1) with sign +1 and (0, -1) with sign -1. The rotation is reapplied to whatever
                // the role routine asks for on each tick of the side step.
                cmd.Move = new V3(-originalMove.z * sign, 0f, originalMove.x * sign);
            }
        }

        /// <summary>
        /// Restarts the sampling window at the current position and clears accumulated stuck time
        /// without touching an active side step.
        /// </summary>
        private void ResetStuckWindow(int id, Agent a)
        {
            _stuck[id] = 0f;
            _winLeft[id] = StuckWindow;
            _winPos[id] = a.Pos;
        }

        /// <summary>
        /// For cats only: if an armed trap lies near both the cat and the probe point ahead, the
        /// move is replaced by a mostly sideways direction away from the nearest such trap, keeping
        /// a quarter of the forward direction.
        /// </summary>
        private void AvoidTraps(MatchSim sim, int id, Agent a, ref AgentCommand cmd)
        {
            if (!a.IsCat) return;
            if (sim.Traps.Count == 0) return;
            if (cmd.Move.SqrMagnitude < 0.0001f) return;
            if (a.Trapped || !a.CanMove) return;

            V3 dir = cmd.Move.PlanarNormalized;
            V3 probe = a.Pos + dir * TrapAvoidLookAhead;

            Trap best = null;
            float bestD = float.MaxValue;
            for (int i = 0; i < sim.Traps.Count; i++)
            {
                Trap t = sim.Traps[i];
                if (!t.Armed) continue;
                // Both the cat's own position and the probe must be within TrapAvoidRadius of the
                // trap, so a trap that only one of them is near is ignored.
                float dist = V3.PlanarDistance(a.Pos, t.Pos);
                if (dist > TrapAvoidRadius) continue;
                float probeDist = V3.PlanarDistance(probe, t.Pos);
                if (probeDist > TrapAvoidRadius) continue;
                if (probeDist < bestD)
                {
                    bestD = probeDist;
                    best = t;
                }
            }
            if (best == null) return;

            V3 perp = new V3(-dir.z, 0f, dir.x);
            V3 leftProbe = probe + perp * 0.9f;
            V3 rightProbe = probe - perp * 0.9f;
            float leftDist = V3.PlanarDistance(leftProbe, best.Pos);
            float rightDist = V3.PlanarDistance(rightProbe, best.Pos);
            // Steers toward whichever side probe is farther from the trap, taking +perp on a tie.
            // For example, with dir (1, 0), perp is (0, 1); a trap at probe plus (0, -0.5) is 1.4
            // from the +perp probe and 0.4 from the other, so the move becomes (0.25, 1)
            // normalized.
            float steerSign = leftDist >= rightDist ? 1f : -1f;
            V3 avoided = perp * steerSign + dir * 0.25f;
            cmd.Move = avoided.PlanarNormalized;
        }

        /// <summary>
        /// Decides an active rat's goal in a fixed priority: leave the nest, rescue a bound
        /// teammate's rocket, idle through scout, work the rift, hide under a table, deliver
        /// carried cheese, help push cheese already in a hole, grab a nearby item, then fetch the
        /// nearest grounded cheese. Each branch returns, so at most one goal is pursued per tick.
        /// </summary>
        private void RatAi(MatchSim sim, int id, Agent a, ref AgentCommand cmd)
        {
            if (a.State != AgentState.Active) return;

            // Inside the nest the rat only walks to the nearest nest hole and presses interact
            // within NestEnterRadius, and it does nothing at all while the nest is closed.
            if (sim.Map.IsInNest(a.Pos))
            {
                if (!sim.NestOpen) return;
                Hole nest = null;
                float nd = float.MaxValue;
                for (int i = 0; i < sim.Holes.Count; i++)
                {
                    Hole h = sim.Holes[i];
                    if (h.Kind != HoleKind.Nest) continue;
                    float d = V3.PlanarDistance(a.Pos, h.Pos);
                    if (d >= nd) continue;
                    nd = d;
                    nest = h;
                }
                if (nest == null) return;
                float stop = MoveTowards(sim, id, a, nest.Pos, ref cmd);
                if (stop <= MatchRules.NestEnterRadius) cmd.InteractPressed = true;
                return;
            }

            // Takes the first busy, present rocket in list order that is not bound to this rat,
            // not the nearest one. The press is skipped while the rat is already rescuing that
            // rocket, so the interact is not repeated.
            for (int i = 0; i < sim.Rockets.Count; i++)
            {
                Rocket r = sim.Rockets[i];
                if (!r.Busy || r.Gone || r.BoundAgentId == a.Id) continue;
                float stop = MoveTowards(sim, id, a, r.Pos, ref cmd);
                if (stop <= MatchRules.RescueRadius && a.RescuingRocketId != r.Id)
                    cmd.InteractPressed = true;
                return;
            }

            // During scout the rat issues no movement, only a possible drink.
            if (sim.Phase == MatchPhase.Scout)
            {
                TryDrink(sim, a, ref cmd);
                return;
            }

            // Only the first rift in the list is considered.
            if (sim.Phase == MatchPhase.Rift && sim.Rifts.Count > 0)
            {
                Rift rift = sim.Rifts[0];
                if (rift.Broken)
                {
                    MoveTowards(sim, id, a, rift.Pos, ref cmd);
                    return;
                }
                // A mouse carrying an item stops, faces the rift and uses the item when within
                // throw range of it.
                if (a.CarriedItem != (int)ItemKind.None)
                {
                    float rd = V3.PlanarDistance(a.Pos, rift.Pos);
                    // This press ignores _useItemCd, so it repeats every tick while in range;
                    // TryUseItem later in Fill can still re-aim at an enemy if one is in its range
                    // and its cooldown has lapsed.
                    if (rd >= ThrowMinRange && rd <= ThrowMaxRange)
                    {
                        cmd.Move = V3.Zero;
                        cmd.Aim = (rift.Pos - a.Pos).PlanarNormalized;
                        cmd.UseItemPressed = true;
                        return;
                    }
                }
                // Without a throw at the rift, fruit plates take precedence over walking to the
                // rift itself.
                if (TryUseRiftPlate(sim, id, a, ref cmd)) return;
                MoveTowards(sim, id, a, rift.Pos, ref cmd);
                return;
            }

            if (TryHideUnderTable(sim, id, a, ref cmd)) return;

            // A rat holding cheese walks to the nearest field hole that is empty and not yet
            // delivered, pressing interact within CheeseHoleInsertRadius; with no such hole it
            // does nothing this tick.
            if (a.CarriedCheeseId >= 0)
            {
                Hole hole = null;
                float hd = float.MaxValue;
                for (int i = 0; i < sim.Holes.Count; i++)
                {
                    Hole h = sim.Holes[i];
                    if (h.Kind != HoleKind.Field) continue;
                    if (h.CheeseId >= 0 || h.Delivered) continue;
                    float d = V3.PlanarDistance(a.Pos, h.Pos);
                    if (d >= hd) continue;
                    hd = d;
                    hole = h;
                }
                if (hole == null) return;
                float stop = MoveTowards(sim, id, a, hole.Pos, ref cmd);
                if (stop <= MatchRules.CheeseHoleInsertRadius)
                    cmd.InteractPressed = true;
                TryDrink(sim, a, ref cmd);
                return;
            }

            // Without cheese, the rat joins the nearest field hole that already holds cheese but
            // is not delivered, pressing interact within CheesePushRadius.
            Hole pushingHole = null;
            float phd = float.MaxValue;
            for (int i = 0; i < sim.Holes.Count; i++)
            {
                Hole h = sim.Holes[i];
                if (h.Kind != HoleKind.Field) continue;
                if (h.CheeseId < 0 || h.Delivered) continue;
                float d = V3.PlanarDistance(a.Pos, h.Pos);
                if (d >= phd) continue;
                phd = d;
                pushingHole = h;
            }
            if (pushingHole != null)
            {
                float stop = MoveTowards(sim, id, a, pushingHole.Pos, ref cmd);
                if (stop <= MatchRules.CheesePushRadius)
                    cmd.InteractPressed = true;
                TryDrink(sim, a, ref cmd);
                return;
            }

            if (TryPickItem(sim, id, a, ref cmd, RatItemScanRadius))
            {
                TryDrink(sim, a, ref cmd);
                return;
            }

            // As a last resort the rat heads for the nearest cheese in the Grounded state; with
            // none, it stands still.
            Cheese cheese = null;
            float cd2 = float.MaxValue;
            for (int i = 0; i < sim.Cheeses.Count; i++)
            {
                Cheese c = sim.Cheeses[i];
                if (c.State != CheeseState.Grounded) continue;
                float d = V3.PlanarDistance(a.Pos, c.Pos);
                if (d >= cd2) continue;
                cd2 = d;
                cheese = c;
            }
            if (cheese == null) return;
            float stopC = MoveTowards(sim, id, a, cheese.Pos, ref cmd);
            if (stopC <= MatchRules.CheesePickupRadius)
                cmd.InteractPressed = true;
            TryDrink(sim, a, ref cmd);
        }

        /// <summary>
        /// Applies only when the rat is at or below 60% of MaxHp and an active cat is within 7. The
        /// rat runs to the nearest table within 18 that is not broken and has at least two hits
        /// left before breaking, then holds still facing the cat. Any failed condition returns
        /// false so lower priorities run.
        /// </summary>
        private bool TryHideUnderTable(MatchSim sim, int id, Agent a, ref AgentCommand cmd)
        {
            if (sim.Map.Tables.Count == 0) return false;
            if (a.Hp > a.MaxHp * 0.6f) return false;

            Agent nearestCat = null;
            float ndist = float.MaxValue;
            for (int i = 0; i < sim.Agents.Count; i++)
            {
                Agent c = sim.Agents[i];
                if (!c.IsCat) continue;
                if (c.State != AgentState.Active) continue;
                float d = V3.PlanarDistance(a.Pos, c.Pos);
                if (d >= ndist) continue;
                ndist = d;
                nearestCat = c;
            }
            if (nearestCat == null || ndist > 7f) return false;

            TableBlock table = null;
            float tdist = float.MaxValue;
            for (int i = 0; i < sim.Map.Tables.Count; i++)
            {
                TableBlock tb = sim.Map.Tables[i];
                if (tb.Broken) continue;
                if (tb.Hits >= MatchRules.TableBreakHits - 1) continue;
                float d = V3.PlanarDistance(a.Pos, tb.Pos);
                if (d > 18f) continue;
                if (d >= tdist) continue;
                tdist = d;
                table = tb;
            }
            if (table == null) return false;

            // The under-table check tests the rat's position against the sim's tables rather than
            // only the chosen one, so sheltering under any table stops the rat.
            if (sim.IsUnderTable(a.Pos))
            {
                cmd.Move = V3.Zero;
                cmd.Aim = (nearestCat.Pos - a.Pos).PlanarNormalized;
                return true;
            }

            MoveTowards(sim, id, a, table.Pos, ref cmd);
            return true;
        }

        /// <summary>
        /// Positions a cat with no better target. In the rift phase it holds within GuardStandoff
        /// of the first rift, facing it; otherwise it guards the nearest busy rocket. With neither,
        /// it walks to the cheese spawn farthest from where it stood when the goal was chosen.
        /// </summary>
        private void Patrol(MatchSim sim, int id, Agent cat, ref AgentCommand cmd)
        {
            if (sim.Phase == MatchPhase.Rift && sim.Rifts.Count > 0)
            {
                Rift rift = sim.Rifts[0];
                float d = V3.PlanarDistance(cat.Pos, rift.Pos);
                if (d <= GuardStandoff)
                {
                    cmd.Move = V3.Zero;
                    cmd.Aim = (rift.Pos - cat.Pos).PlanarNormalized;
                }
                else
                {
                    MoveTowards(sim, id, cat, rift.Pos, ref cmd);
                }
                return;
            }

            Rocket target = null;
            float d2 = float.MaxValue;
            for (int i = 0; i < sim.Rockets.Count; i++)
            {
                Rocket r = sim.Rockets[i];
                if (!r.Busy) continue;
                float d = V3.PlanarDistance(cat.Pos, r.Pos);
                if (d >= d2) continue;
                d2 = d;
                target = r;
            }
            if (target != null)
            {
                if (d2 > GuardStandoff) MoveTowards(sim, id, cat, target.Pos, ref cmd);
                else cmd.Move = V3.Zero;
                return;
            }
            if (id < 0 || id >= _patrolGoal.Length) return;
            _patrolCd[id] -= MatchSim.TickDelta;
            // A new goal is chosen when the hold time runs out, when no goal is set (the zero
            // vector, so a goal exactly at the origin also counts as unset), or when the current
            // goal is reached.
            if (_patrolCd[id] <= 0f ||
                _patrolGoal[id].SqrMagnitude < 0.0001f ||
                V3.PlanarDistance(cat.Pos, _patrolGoal[id]) <= PatrolReach)
            {
                _patrolGoal[id] = FarthestCheeseSpawn(sim, cat.Pos);
                _patrolCd[id] = PatrolHold;
            }
            if (V3.PlanarDistance(cat.Pos, _patrolGoal[id]) > PatrolReach)
                MoveTowards(sim, id, cat, _patrolGoal[id], ref cmd);
            else
                cmd.Move = V3.Zero;
        }

        /// <summary>
        /// Returns the cheese spawn farthest from the given point, with ties keeping the earlier
        /// one. Starting bestD at -1 means any spawn beats the fallback; with no spawns, the map's
        /// CatSpawn is returned.
        /// </summary>
        private V3 FarthestCheeseSpawn(MatchSim sim, V3 from)
        {
            V3 best = sim.Map.CatSpawn;
            float bestD = -1f;
            for (int i = 0; i < sim.Map.CheeseSpawns.Count; i++)
            {
                float d = V3.PlanarDistance(from, sim.Map.CheeseSpawns[i]);
                if (d <= bestD) continue;
                bestD = d;
                best = sim.Map.CheeseSpawns[i];
            }
            return best;
        }

        /// <summary>
        /// Decides an active cat's goal in priority order: carry a held rat to a rocket, grab the
        /// nearest downed rat, in scout chase a live mech mouse or patrol, then hunt the nearest
        /// active rat, attacking its table if it hides under one.
        /// </summary>
        private void CatAi(MatchSim sim, int id, Agent cat, ref AgentCommand cmd)
        {
            if (cat.State != AgentState.Active) return;

            // Prefers the nearest usable rocket and falls back to the nearest rocket that is not
            // gone; interact is pressed within BindRadius.
            if (cat.CarriedAgentId >= 0)
            {
                Rocket usable = null;
                float sd = float.MaxValue;
                Rocket any = null;
                float ad = float.MaxValue;
                for (int i = 0; i < sim.Rockets.Count; i++)
                {
                    Rocket r = sim.Rockets[i];
                    float d = V3.PlanarDistance(cat.Pos, r.Pos);
                    if (r.Usable && d < sd) { sd = d; usable = r; }
                    if (!r.Gone && d < ad) { ad = d; any = r; }
                }
                Rocket bind = usable != null ? usable : any;
                if (bind == null) { Patrol(sim, id, cat, ref cmd); return; }
                float stopD = MoveTowards(sim, id, cat, bind.Pos, ref cmd);
                if (stopD <= MatchRules.BindRadius)
                    cmd.InteractPressed = true;
                return;
            }

            Agent wounded = null;
            float wd = float.MaxValue;
            for (int i = 0; i < sim.Agents.Count; i++)
            {
                Agent r = sim.Agents[i];
                if (!r.IsRat || r.State != AgentState.Downed) continue;
                float d = V3.PlanarDistance(cat.Pos, r.Pos);
                if (d >= wd) continue;
                wd = d;
                wounded = r;
            }
            if (wounded != null)
            {
                float stopW = MoveTowards(sim, id, cat, wounded.Pos, ref cmd);
                if (stopW <= MatchRules.GrabRadius)
                    cmd.InteractPressed = true;
                return;
            }

            if (sim.Phase == MatchPhase.Scout)
            {
                // Chases the first live mech mouse in agent order, not the nearest one, and claws
                // once within ClawRange.
                for (int i = 0; i < sim.Agents.Count; i++)
                {
                    Agent m = sim.Agents[i];
                    if (!m.MechMouseAlive) continue;
                    float mStop = MoveTowards(sim, id, cat, m.MechMousePos, ref cmd);
                    if (mStop <= MatchRules.ClawRange)
                        cmd.AttackPressed = true;
                    return;
                }
                TryDrink(sim, cat, ref cmd);
                Patrol(sim, id, cat, ref cmd);
                return;
            }

            Agent prey = null;
            float bestD = float.MaxValue;
            for (int i = 0; i < sim.Agents.Count; i++)
            {
                Agent r = sim.Agents[i];
                if (!r.IsRat || r.State != AgentState.Active) continue;
                float d = V3.PlanarDistance(cat.Pos, r.Pos);
                if (d >= bestD) continue;
                bestD = d;
                prey = r;
            }
            if (prey == null) { Patrol(sim, id, cat, ref cmd); return; }

            // If the prey is under a table, the cat still paths toward the table so its path state
            // stays current. It then replaces that move with a standing claw at the table once the
            // table's nearest edge is within ClawRange less 0.3.
            if (sim.IsUnderTable(prey.Pos))
            {
                TableBlock tb = sim.TableOver(prey.Pos);
                if (tb != null)
                {
                    MoveTowards(sim, id, cat, tb.Pos, ref cmd);
                    float tableEdge = TableEdgeDistance(sim, tb, cat.Pos);
                    if (tableEdge <= MatchRules.ClawRange - 0.3f)
                    {
                        cmd.Move = V3.Zero;
                        cmd.Aim = (tb.Pos - cat.Pos).PlanarNormalized;
                        cmd.AttackPressed = true;
                    }
                    return;
                }
            }

            // Aim is set at the prey before the item check, so a cat detouring for an item still
            // faces its prey.
            V3 dir = prey.Pos - cat.Pos;
            float d2 = dir.PlanarMagnitude;
            cmd.Aim = dir.PlanarNormalized;

            if (cat.CarriedItem == (int)ItemKind.None &&
                TryPickItem(sim, id, cat, ref cmd, CatItemScanRadius))
                return;

            // Within 1.5 the cat steers straight at the prey and skips the path step; farther away
            // it uses MoveTowards.
            if (d2 > 1.5f)
                MoveTowards(sim, id, cat, prey.Pos, ref cmd);
            else
                cmd.Move = dir.PlanarNormalized;

            // The claw is pressed within ClawRange less 0.2 while the cat keeps moving, whereas
            // the table attack uses a 0.3 margin and stops.
            if (d2 <= MatchRules.ClawRange - 0.2f)
                cmd.AttackPressed = true;

            TryDrink(sim, cat, ref cmd);
        }

        /// <summary>
        /// Gives the planar distance from p to the nearest point of the table's blocker box by
        /// clamping p into the box. For example, a box spanning x 0 to 2 and z 0 to 2 with p at (3,
        /// 1) clamps to (2, 1) and returns 1. Points inside the box, and tables with an
        /// out-of-range blocker index, give 0.
        /// </summary>
        private float TableEdgeDistance(MatchSim sim, TableBlock tb, V3 p)
        {
            if (tb.BlockerIndex < 0 || tb.BlockerIndex >= sim.Map.Blockers.Count) return 0f;
            Aabb box = sim.Map.Blockers[tb.BlockerIndex];
            float nx = System.Math.Max(box.minX, System.Math.Min(box.maxX, p.x));
            float nz = System.Math.Max(box.minZ, System.Math.Min(box.maxZ, p.z));
            return V3.PlanarDistance(p, new V3(nx, 0f, nz));
        }

        /// <summary>
        /// Per-agent path state: the current NavStep list, the index of the next waypoint, the goal
        /// the path was built for, the time until a forced repath, whether the last search
        /// succeeded, and the layer the path was built on.
        /// </summary>
        private readonly List<NavStep>[] _path;
        private readonly int[] _pathIdx;
        private readonly V3[] _pathGoal;
        private readonly float[] _repathCd;
        private readonly bool[] _pathValid;
        private readonly int[] _pathLayer;
        /// <summary>
        /// One NavGrid is shared by all agents and rebuilt when the sim's map object changes.
        /// </summary>
        private NavGrid _nav;

        /// <summary>
        /// Paths are rebuilt at most every RepathInterval unless invalidated, and a goal that
        /// drifts by more than GoalMoveTolerance forces an immediate rebuild. Waypoints count as
        /// reached within WaypointReach, and jumps are pressed from JumpLeadDistance before a jump
        /// node.
        /// </summary>
        private const float RepathInterval = 0.35f;
        private const float GoalMoveTolerance = 1.5f;
        private const float WaypointReach = 0.7f;
        private const float JumpLeadDistance = 1.35f;

        /// <summary>
        /// Sets cmd.Move toward target and returns the planar distance to it, which callers compare
        /// against interaction radii. Riding a moving elevator or needing a different layer hands
        /// control to RideElevator, which returns 1000000 so no caller's radius check fires during
        /// the trip. Ids outside the path arrays skip the elevator branches.
        /// </summary>
        private float MoveTowards(MatchSim sim, int id, Agent a, V3 target, ref AgentCommand cmd)
        {
            bool ridingElevator = sim.Elevator != null && sim.Elevator.Moving &&
                                sim.Elevator.CoversXZ(a.Pos, 0.05f) &&
                                id >= 0 && id < _path.Length;
            if (ridingElevator)
                return RideElevator(sim, id, a, ref cmd);

            // The layer comparison uses the Y of both points, so the target's layer decides
            // whether the elevator is needed even when the target is close in XZ.
            int layer = MapMetrics.LayerOf(a.Pos.y);
            bool needsLift = MapMetrics.LayerOf(target.y) != layer &&
                          sim.Elevator != null &&
                          id >= 0 && id < _path.Length;
            if (needsLift)
                return RideElevator(sim, id, a, ref cmd);

            return PathStep(sim, id, a, target, layer, ref cmd);
        }

        /// <summary>
        /// Within 2 of the target, or for ids without path state, steers straight. Otherwise it
        /// follows a NavGrid path on the given layer, rebuilding it when needed, and falls back to
        /// straight steering when the search fails or the path runs out. The return value is always
        /// the straight-line planar distance, not the remaining path length.
        /// </summary>
        private float PathStep(MatchSim sim, int id, Agent a, V3 target, int layer, ref AgentCommand cmd)
        {
            float d = V3.PlanarDistance(a.Pos, target);
            V3 raw = target - a.Pos;
            V3 dir = raw.PlanarNormalized;
            if (d <= 2f || id < 0 || id >= _path.Length)
            {
                cmd.Move = dir;
                return d;
            }

            if (_nav == null || !ReferenceEquals(_nav.Map, sim.Map)) _nav = new NavGrid(sim.Map);
            if (_pathLayer[id] != layer)
            {
                _pathValid[id] = false;
                _pathLayer[id] = layer;
            }
            // Rebuilds when the last search failed, the repath timer expired, every waypoint is
            // consumed or the goal has moved more than GoalMoveTolerance; otherwise it only counts
            // the timer down.
            if (!_pathValid[id] ||
               _repathCd[id] <= 0f ||
               _pathIdx[id] >= _path[id].Count ||
               V3.PlanarDistance(_pathGoal[id], target) > GoalMoveTolerance)
            {
                _pathValid[id] = _nav.FindPath(a.Pos, target, a.IsCat, _path[id], layer);
                _pathIdx[id] = 0;
                _pathGoal[id] = target;
                _repathCd[id] = RepathInterval;
            }
            else _repathCd[id] -= MatchSim.TickDelta;

            if (!_pathValid[id] || _path[id].Count == 0)
            {
                cmd.Move = dir;
                return d;
            }

            // Skips every waypoint already within WaypointReach in one tick and steers at the
            // first one farther away. The jump check comes before the reach check, so a jump node
            // still triggers a jump even when it is reached and skipped this tick.
            while (_pathIdx[id] < _path[id].Count)
            {
                NavStep node = _path[id][_pathIdx[id]];
                float gap = V3.PlanarDistance(a.Pos, node.P);
                if (node.Jump && gap <= JumpLeadDistance && a.Grounded)
                    cmd.JumpPressed = true;
                if (gap <= WaypointReach) _pathIdx[id]++;
                else
                {
                    cmd.Move = (node.P - a.Pos).PlanarNormalized;
                    return d;
                }
            }
            // Once all waypoints are consumed, the bot steers straight at the target until the
            // next rebuild.
            cmd.Move = dir;
            return d;
        }

        /// <summary>
        /// Handles a trip between layers. On the platform the bot stands still; off it, the bot
        /// paths to the shaft centre on its own layer. It always returns 1000000, so callers never
        /// treat the bot as arrived.
        /// </summary>
        private float RideElevator(MatchSim sim, int id, Agent a, ref AgentCommand cmd)
        {
            Elevator e = sim.Elevator;
            int layerA = MapMetrics.LayerOf(a.Pos.y);
            float yA = MapMetrics.LayerBase(layerA);
            // layerA and yA are the bot's current layer and that layer's base height, used to
            // judge whether the car is level with the bot.
            V3 shaftCenter = new V3(e.Center.x, 0f, e.Center.z);

            // This branch also covers standing on a moving platform, where Move stays zero and no
            // press is made.
            if (e.CoversXZ(a.Pos, 0.05f))
            {
                cmd.Move = V3.Zero;
                // The elevator counts as level with this layer when its Y is within 0.35 of the
                // layer base.
                if (!e.Moving && System.Math.Abs(e.Y - yA) <= 0.35f)
                    cmd.InteractPressed = true;
                return 1000000f;
            }

            bool carOnLayer = System.Math.Abs(e.Y - yA) <= 0.35f;
            PathStep(sim, id, a, shaftCenter, layerA, ref cmd);
            // When the elevator is idle on another layer and the bot is within 3.2 of the shaft
            // centre, it presses interact to call the elevator.
            if (!carOnLayer && !e.Moving &&
               V3.PlanarDistance(a.Pos, shaftCenter) <= 3.2f)
                cmd.InteractPressed = true;
            return 1000000f;
        }
    }
}

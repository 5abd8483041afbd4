/*
 * Runs MatchSim headless, with hand-placed agents and one command per tick, to check the match
 * rules end to end. The tests cover claw hits and downs, cheese pick-up, insertion and pushed
 * delivery, the rift phase and its win, rockets, rescue and the cat's win, items on two floors,
 * and movement against the map's fixed blockers and the elevator. A further test checks the rule
 * audit's tally. Each tick goes through Tick (clear, set, step, drain), so every drained event
 * lands in _log and Count tallies them over the whole test. Seat 0 is driven as sim.Cat and seats
 * 1 to 4 as rats.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DorraVel.Common;
using DorraVel.Core;
using Xunit;

namespace DorraVel.Tests
{
    public class CoreRulesTests
    {
        /// <summary>
        /// Aim along +z; the setups place each target rat at a larger z than the cat, so this aim
        /// faces it.
        /// </summary>
        static readonly V3 North = new V3(0f, 0f, 1f);

        /// <summary>
        /// Collects every event drained over one test; xUnit builds a fresh instance per test, so
        /// it starts empty each time and Count sees only this test's events.
        /// </summary>
        readonly List<MatchEvent> _log = new List<MatchEvent>();

        /// <summary>One tick the way the drivers run it: clear, set, step, drain.</summary>
        void Tick(MatchSim sim, int id = -1, AgentCommand cmd = default(AgentCommand))
        {
            // With the default id of -1 nothing is set after the clear, which is how Wait advances
            // time with every agent idle.
            sim.ClearCommands();
            if (id >= 0) sim.SetCommand(id, cmd);
            sim.Step();
            sim.DrainEvents(_log);
        }

        void Wait(MatchSim sim, float seconds)
        {
            // Rounds up so that at least the asked time passes: with a TickDelta of 0.05, 0.12 s
            // gives Ceiling(2.4) = 3 ticks, or 0.15 s. Tests bracket timed events (duration - 0.2,
            // then + 0.3) to absorb this rounding.
            int n = (int)Math.Ceiling(seconds / MatchSim.TickDelta);
            for (int i = 0; i < n; i++) Tick(sim);
        }

        int Count(string code)
        {
            int n = 0;
            // Scans the whole log, so a count that stays at 1 after another action means that
            // action emitted no new event with that code.
            foreach (MatchEvent e in _log) if (e.Code == code) n++;
            return n;
        }

        static MatchSim Transport()
        {
            // With 0.01 as the second argument, one Step already reaches Transport, as asserted;
            // the claw test passes 60 and sends its commands without this step.
            MatchSim sim = new MatchSim(null, 0.01f, MatchRules.MatchTimeoutTotal);
            sim.Step();
            Assert.Equal(MatchPhase.Transport, sim.Phase);
            return sim;
        }

        /// <summary>Claws the rat standing north of the cat until it is downed.</summary>
        void ClawUntilDowned(MatchSim sim, Agent rat)
        {
            // Capped at 2000 ticks so a claw that never connects fails on the assert instead of
            // hanging; presses made during the cooldown add no hit, as the claw test shows.
            for (int i = 0; i < 2000 && rat.State != AgentState.Downed; i++)
                Tick(sim, 0, new AgentCommand { AttackPressed = true, Aim = North });
            Assert.Equal(AgentState.Downed, rat.State);
        }

        /// <summary>Downs the rat beside the rocket, picks it up and binds it there.</summary>
        void DownGrabBind(MatchSim sim, int ratId, int rocketId)
        {
            Agent cat = sim.Cat, rat = sim.Agents[ratId];
            Rocket rocket = sim.Rockets[rocketId];
            // The cat stands 1.2 north of the rocket and the rat 1.2 north of the cat, so the
            // North aim reaches the rat and the cat stays next to the rocket for the bind.
            cat.Pos = rocket.Pos + new V3(0f, 0f, 1.2f);
            rat.Pos = rocket.Pos + new V3(0f, 0f, 2.4f);
            ClawUntilDowned(sim, rat);
            // The first interact picks up the downed rat and the second starts binding it to the
            // nearby rocket; the rat is Bound only after RocketBindDuration more.
            Tick(sim, 0, new AgentCommand { InteractPressed = true });
            Assert.Equal(AgentState.Carried, rat.State);
            Tick(sim, 0, new AgentCommand { InteractPressed = true });
            Assert.Equal(rocketId, cat.BindingRocketId);
            Wait(sim, MatchRules.RocketBindDuration);
            Assert.Equal(AgentState.Bound, rat.State);
            Assert.Equal(ratId, rocket.BoundAgentId);
            Assert.True(rocket.Busy);
        }

        [Fact]
        public void ClawDamageRollsDownsAndSkipsRatsUnderTables()
        {
            MatchSim sim = new MatchSim(null, 60f, MatchRules.MatchTimeoutTotal);
            Agent cat = sim.Cat, rat = sim.Agents[1];
            cat.Pos = new V3(-20f, 0f, 10f);
            // The rat stands 1.5 north of the cat, within reach of a North claw.
            rat.Pos = new V3(-20f, 0f, 11.5f);

            Tick(sim, 0, new AgentCommand { AttackPressed = true, Aim = North });
            // Rats start at full health, so the health lost is the damage of this one claw, which
            // must fall between the min and max ratios of MaxHp.
            float dmg = rat.MaxHp - rat.Hp;
            Assert.InRange(dmg, rat.MaxHp * MatchRules.ClawDamageMinRatio, rat.MaxHp * MatchRules.ClawDamageMaxRatio);
            Assert.Equal(MatchRules.ClawCooldownHit, cat.ClawCdLeft, 3);
            Assert.Equal(1, Count("CLAW_HIT"));
            // Pressed again on the next tick while ClawCdLeft is still running: no second
            // CLAW_HIT.
            Tick(sim, 0, new AgentCommand { AttackPressed = true, Aim = North });
            Assert.Equal(1, Count("CLAW_HIT"));

            ClawUntilDowned(sim, rat);
            Assert.True(rat.Hp <= 0f);
            // Checked on the tick the rat went down, so DownedLeft still equals the full
            // RatDownedDuration.
            Assert.Equal(MatchRules.RatDownedDuration, rat.DownedLeft, 3);
            Assert.Equal(1, Count("RAT_DOWNED"));

            // Invulnerability blocks the hit and costs the miss cooldown.
            Agent guarded = sim.Agents[2];
            guarded.Pos = new V3(-30f, 0f, 11.5f);
            cat.Pos = new V3(-30f, 0f, 10f);
            // Waits out the hit cooldown before setting InvulnLeft, so the one second of
            // invulnerability cannot run out during the wait.
            Wait(sim, MatchRules.ClawCooldownHit);
            guarded.InvulnLeft = 1f;
            Tick(sim, 0, new AgentCommand { AttackPressed = true, Aim = North });
            Assert.Equal(1, Count("CLAW_BLOCKED"));
            Assert.Equal(guarded.MaxHp, guarded.Hp);

            // A rat under the table at (-12, 9) is out of reach: the claw lands on the table.
            Agent hidden = sim.Agents[3];
            hidden.Pos = new V3(-12f, 0f, 9f);
            // The cat stands 1.6 south of the hidden rat, so the North claw points at it across
            // the table.
            cat.Pos = new V3(-12f, 0f, 7.4f);
            Assert.True(sim.IsUnderTable(hidden.Pos));
            // The blocked claw above left the miss cooldown, so that cooldown has to pass before
            // this swing.
            Wait(sim, MatchRules.ClawCooldownMiss);
            Tick(sim, 0, new AgentCommand { AttackPressed = true, Aim = North });
            Assert.Equal(hidden.MaxHp, hidden.Hp);
            Assert.Equal(1, Count("TABLE_HIT"));
        }

        [Fact]
        public void DeliveriesOpenTheRiftAndTwoEscapesWinForTheRats()
        {
            MatchSim sim = Transport();
            Agent carrier = sim.Agents[1];

            // Pick-up takes CheesePickupDuration after one press within reach.
            Cheese first = sim.Cheeses[0];
            // One unit east of the cheese, inside pick-up reach.
            carrier.Pos = first.Pos + new V3(1f, 0f, 0f);
            Tick(sim, 1, new AgentCommand { InteractPressed = true });
            // Brackets the pick-up time: the cheese is still Grounded 0.2 s before
            // CheesePickupDuration and Carried 0.1 s after it.
            Wait(sim, MatchRules.CheesePickupDuration - 0.2f);
            Assert.Equal(CheeseState.Grounded, first.State);
            Wait(sim, 0.3f);
            Assert.Equal(CheeseState.Carried, first.State);
            // 0 is the id of the cheese at index 0.
            Assert.Equal(0, carrier.CarriedCheeseId);

            // A nest hole does not take cheese; a field hole does.
            carrier.Pos = sim.Holes[sim.FieldHoleCount].Pos;
            Tick(sim, 1, new AgentCommand { InteractPressed = true });
            Assert.Equal(0, carrier.CarriedCheeseId);
            // Standing right on the hole's point leaves the cheese there, not at NaN.
            Hole hole = sim.Holes[0];
            carrier.Pos = hole.Pos;
            Tick(sim, 1, new AgentCommand { InteractPressed = true });
            Assert.Equal(CheeseState.Inserted, first.State);
            // Equality with the hole's x fails if the placement produced NaN, since NaN equals
            // nothing.
            Assert.Equal(hole.Pos.x, first.Pos.x);
            Assert.Equal(first.Id, hole.CheeseId);
            // Inserting makes the carrier the pusher without another press.
            Assert.Equal(first.Id, carrier.PushingCheeseId);

            // One pusher at the slow rate needs 100 / (PushRateBase * 0.8) seconds.
            float alone = 100f / (MatchRules.PushRateBase * MatchRules.PushGlobalSlowMul);
            // Checks delivery inside a 1.1 s window around the one-pusher time: not done 0.5 s
            // before it, done 0.1 s after it.
            Wait(sim, alone - 0.5f);
            Assert.False(hole.Delivered);
            Wait(sim, 0.6f);
            Assert.True(hole.Delivered);
            Assert.Equal(CheeseState.Delivered, first.State);
            Assert.Equal(1, sim.DeliveredCheese);
            Assert.Equal(2, sim.Cheeses.Count);

            // The other four go in with all four rats pushing.
            for (int h = 1; h < MatchRules.CheeseCount; h++)
            {
                Cheese c = sim.Cheeses[h];
                carrier.Pos = c.Pos + new V3(1f, 0f, 0f);
                Tick(sim, 1, new AgentCommand { InteractPressed = true });
                Wait(sim, MatchRules.CheesePickupDuration + 0.1f);
                Hole target = sim.Holes[h];
                // Rats 1 to 4 line up on the hole's Facing side at 0.7, 1.0, 1.3 and 1.6 from its
                // point, and each then presses interact once to join the push.
                for (int r = 1; r <= 4; r++) sim.Agents[r].Pos = target.Pos + target.Facing * (0.4f + 0.3f * r);
                for (int r = 1; r <= 4; r++) Tick(sim, r, new AgentCommand { InteractPressed = true });
                // The 600-tick cap makes a stalled push fail on the assert below instead of
                // looping forever.
                for (int i = 0; i < 600 && !target.Delivered; i++) Tick(sim);
                Assert.True(target.Delivered);
            }
            Assert.Equal(MatchPhase.Rift, sim.Phase);
            Assert.Single(sim.Rifts);
            Assert.Equal(MatchRules.RiftPlateCount, sim.RiftPlates.Count);
            // After the last delivery the cat must be within RiftCatWarpRadius of the rift, with
            // 0.5 of slack.
            Assert.True(V3.PlanarDistance(sim.Cat.Pos, sim.Rifts[0].Pos) < MatchRules.RiftCatWarpRadius + 0.5f);

            // A bot mouse with ice in throw range of the rift, and no cat near, throws at it.
            Rift rift = sim.Rifts[0];
            BotBrain bots = new BotBrain(sim.Agents.Count);
            // The cat is moved far off and rat 2 is placed 5 units from the rift, so no cat is
            // near and the rift is in throw range.
            sim.Cat.Pos = new V3(-30f, 0f, 30f);
            sim.Agents[2].Pos = rift.Pos + new V3(0f, 0f, 5f);
            sim.GiveItem(2, ItemKind.Ice);
            for (int i = 0; i < 30; i++)
            {
                sim.ClearCommands();
                // BotBrain fills the commands between ClearCommands and Step, in place of
                // SetCommand, for 30 ticks.
                bots.Fill(sim, 2);
                sim.Step();
                sim.DrainEvents(_log);
            }
            Assert.Contains(_log, e => e.Code == "RIFT_HIT" && e.Value == MatchRules.RiftDamage_Ice);

            // Fruit from the plates breaks the rift; escaping before that is impossible.
            sim.Agents[4].Pos = rift.Pos;
            Tick(sim);
            Assert.Equal(AgentState.Active, sim.Agents[4].State);
            // Moved away so it is not on the rift when it breaks; the escape checks below place it
            // back deliberately.
            sim.Agents[4].Pos = new V3(30f, 0f, -10f);
            for (int i = 0; i < 6000 && !rift.Broken; i++)
            {
                sim.ClearCommands();
                // Rats 1 to 3 stand on the first three plates and press interact every tick; 6000
                // ticks cap the wait.
                for (int r = 1; r <= 3; r++)
                {
                    sim.Agents[r].Pos = sim.RiftPlates[r - 1].Pos;
                    sim.SetCommand(r, new AgentCommand { InteractPressed = true });
                }
                sim.Step();
                sim.DrainEvents(_log);
            }
            Assert.True(rift.Broken);
            // Breaking the rift alone does not decide the match.
            Assert.Equal(MatchOutcome.None, sim.Outcome);

            sim.Agents[4].Pos = rift.Pos;
            Tick(sim);
            Assert.Equal(AgentState.Escaped, sim.Agents[4].State);
            // One escape keeps the Rift phase; the second, by rat 1, ends the match with RatWin.
            Assert.Equal(MatchPhase.Rift, sim.Phase);
            sim.Agents[1].Pos = rift.Pos;
            Tick(sim);
            Assert.Equal(MatchOutcome.RatWin, sim.Outcome);
            Assert.Equal(MatchPhase.Ended, sim.Phase);
            Assert.Equal("MATCH_END", _log[_log.Count - 1].Code);
            // An ended match no longer advances: one more Tick leaves sim.Tick unchanged.
            int tick = sim.Tick;
            Tick(sim);
            Assert.Equal(tick, sim.Tick);
        }

        [Fact]
        public void TheUsePressThatDropsCheeseKeepsTheHandItem()
        {
            MatchSim sim = Transport();
            Agent rat = sim.Agents[1];
            rat.Pos = sim.Cheeses[0].Pos + new V3(1f, 0f, 0f);
            Tick(sim, 1, new AgentCommand { InteractPressed = true });
            Wait(sim, MatchRules.CheesePickupDuration + 0.1f);
            Assert.Equal(0, rat.CarriedCheeseId);
            sim.GiveItem(1, ItemKind.Ice);
            // With cheese in hand, the use press only drops the cheese: no projectile appears and
            // the ice stays in CarriedItem, which holds the kind as an int.
            Tick(sim, 1, new AgentCommand { UseItemPressed = true, Aim = North });
            Assert.Equal(-1, rat.CarriedCheeseId);
            Assert.Empty(sim.Projectiles);
            Assert.Equal((int)ItemKind.Ice, rat.CarriedItem);
        }

        [Fact]
        public void ItemsActOnTheFloorTheyAreUsedOn()
        {
            MatchSim sim = Transport();
            V3 east = new V3(1f, 0f, 0f);

            // A trap set on the upper floor catches the rat there, not the one below it.
            sim.Cat.Pos = new V3(-10f, 6.2f, 3f);
            sim.GiveItem(0, ItemKind.MouseTrap);
            Tick(sim, 0, new AgentCommand { UseItemPressed = true, Aim = east });
            sim.Agents[1].Pos = new V3(-8.8f, 0f, 3f);
            sim.Agents[2].Pos = new V3(-8.8f, 6.2f, 3f);
            Tick(sim);
            Assert.False(sim.Agents[1].Trapped);
            Assert.True(sim.Agents[2].Trapped);
            // Round-trips a snapshot so the trap's height is checked on the client side too; the
            // first byte is read off by hand before ReadSnapshotInto takes the reader.
            var w = new LiteNetLib.Utils.NetDataWriter();
            DorraVel.Net.NetSerialize.WriteSnapshot(w, sim);
            var client = new MatchState();
            var r = new LiteNetLib.Utils.NetDataReader(w);
            r.GetByte();
            Assert.True(DorraVel.Net.NetSerialize.ReadSnapshotInto(r, client, sim.Map));
            Assert.Equal(6.2f, client.Traps[0].Pos.y);

            // Ice that lands on the upper floor leaves a patch there that a rat slides on.
            sim.Agents[3].Pos = new V3(-10f, 6.2f, 12f);
            sim.GiveItem(3, ItemKind.Ice);
            Tick(sim, 3, new AgentCommand { UseItemPressed = true, Aim = east });
            // Allows up to 30 ticks for the thrown ice to land and leave its patch.
            for (int i = 0; i < 30 && sim.IcePatches.Count == 0; i++) Tick(sim);
            IcePatch ice = sim.IcePatches[0];
            // Rat 4 stands on the patch's x and z, on the upper floor.
            sim.Agents[4].Pos = new V3(ice.Pos.x, 6.2f, ice.Pos.z);
            Tick(sim);
            Assert.True(sim.Agents[4].Sliding);

            // Thrown ice breaks on the west perimeter wall, which has no height of its own, and
            // flies under the upper rack at (8, 18) on to the lower one at (10, 17).
            sim.Agents[1].Pos = new V3(-38f, 0f, 20f);
            sim.GiveItem(1, ItemKind.Ice);
            Tick(sim, 1, new AgentCommand { UseItemPressed = true, Aim = new V3(-1f, 0f, 0f) });
            Wait(sim, 1f);
            // Thrown west from x -38, the patch must lie east of x -40.
            Assert.True(sim.IcePatches[1].Pos.x > -40f);
            sim.Agents[1].Pos = new V3(3f, 0f, 18f);
            sim.GiveItem(1, ItemKind.Ice);
            Tick(sim, 1, new AgentCommand { UseItemPressed = true, Aim = east });
            Wait(sim, 1f);
            Assert.True(sim.IcePatches[2].Pos.x > 7f);
        }

        [Fact]
        public void RocketsBindAndReleaseOnRescueAndThreeLaunchesWinForTheCat()
        {
            MatchSim sim = Transport();
            DownGrabBind(sim, 1, 0);
            Rocket rocket = sim.Rockets[0];
            // Binding leaves the timer within 0.1 s below RocketInitialTimer - RocketBindPenalty.
            Assert.InRange(rocket.Timer, MatchRules.RocketInitialTimer - MatchRules.RocketBindPenalty - 0.1f, MatchRules.RocketInitialTimer - MatchRules.RocketBindPenalty);

            // A second, wounded rat cannot go onto the busy rocket.
            Agent cat = sim.Cat, second = sim.Agents[3];
            second.Pos = rocket.Pos + new V3(0f, 0f, 2.4f);
            // With Hp 1 the first claw downs this rat; it stands where rat 1 was downed, 1.2 north
            // of the cat.
            second.Hp = 1f;
            ClawUntilDowned(sim, second);
            // Pick-up, then a bind press that the busy rocket refuses: the rat stays Carried and
            // no binding starts, so BindingRocketId is -1.
            Tick(sim, 0, new AgentCommand { InteractPressed = true });
            Tick(sim, 0, new AgentCommand { InteractPressed = true });
            Assert.Equal(AgentState.Carried, second.State);
            Assert.Equal(-1, cat.BindingRocketId);

            // A teammate in range presses once and frees the rat after RescueDuration.
            Agent rescuer = sim.Agents[2];
            // 1.5 east of the rocket; one press, then no further input.
            rescuer.Pos = rocket.Pos + new V3(1.5f, 0f, 0f);
            Tick(sim, 2, new AgentCommand { InteractPressed = true });
            // Same bracket as the pick-up: still Bound 0.2 s early, free 0.1 s after
            // RescueDuration.
            Wait(sim, MatchRules.RescueDuration - 0.2f);
            Assert.Equal(AgentState.Bound, sim.Agents[1].State);
            Wait(sim, 0.3f);
            Assert.Equal(AgentState.Active, sim.Agents[1].State);
            Assert.True(sim.Agents[1].Invulnerable);
            Assert.Equal(1, Count("RAT_RESCUED"));

            // The freed rocket takes the carried rat; two more go up elsewhere, and the third
            // launch ends the match.
            Tick(sim, 0, new AgentCommand { InteractPressed = true });
            Wait(sim, MatchRules.RocketBindDuration);
            Assert.Equal(AgentState.Bound, second.State);
            // Rats 2 and 4 go onto rockets 1 and 2 through the same down, grab and bind routine.
            DownGrabBind(sim, 2, 1);
            DownGrabBind(sim, 4, 2);
            Assert.Equal(MatchOutcome.None, sim.Outcome);
            // Ticks until the rockets launch and the match ends, capped at 3000.
            for (int i = 0; i < 3000 && sim.Phase != MatchPhase.Ended; i++) Tick(sim);
            Assert.Equal(MatchOutcome.CatWin, sim.Outcome);
            Assert.Equal(3, sim.EliminatedCount);
            Assert.Equal(3, Count("RAT_ELIMINATED"));
            Assert.True(sim.Rockets[0].Gone && sim.Rockets[1].Gone && sim.Rockets[2].Gone);
            Assert.Equal("MATCH_END", _log[_log.Count - 1].Code);
        }

        [Fact]
        public void MovementFollowsBlockerHeightsLayersAndTheElevator()
        {
            MatchSim sim = Transport();
            Agent cat = sim.Cat, rat = sim.Agents[1];
            V3 east = new V3(1f, 0f, 0f);

            // The table at (-12, 9) spans x -13.5..-10.5: it stops the cat, the rat runs under it.
            cat.Pos = new V3(-15.5f, 0f, 9.5f);
            rat.Pos = new V3(-15.5f, 0f, 8.4f);
            for (int i = 0; i < 30; i++)
            {
                sim.ClearCommands();
                sim.SetCommand(0, new AgentCommand { Move = east });
                sim.SetCommand(1, new AgentCommand { Move = east });
                sim.Step();
            }
            Assert.InRange(cat.Pos.x, -14.06f, -14.04f);
            Assert.True(rat.Pos.x > -10f);
            Assert.Equal(0f, rat.Pos.y);

            // The west perimeter wall has no height of its own and still stops a rat.
            rat.Pos = new V3(-38f, 0f, 5f);
            for (int i = 0; i < 30; i++) Tick(sim, 1, new AgentCommand { Move = new V3(-1f, 0f, 0f) });
            Assert.InRange(rat.Pos.x, -39.61f, -39.59f);

            // A jump clears the 1.1 chassis at (-31, 13), and the rat lands on its top.
            rat.Pos = new V3(-33.2f, 0f, 13f);
            Tick(sim, 1, new AgentCommand { Move = east, JumpPressed = true });
            for (int i = 0; i < 7; i++) Tick(sim, 1, new AgentCommand { Move = east });
            Wait(sim, 1f);
            Assert.Equal(1.1f, rat.Pos.y, 3);
            Assert.True(rat.Grounded);

            // The car lifts its rider to the upper floor; there the lower racks no longer block.
            Elevator car = sim.Elevator;
            // On the car's centre, one interact starts the car; the wait is the travel time (TopY
            // - BottomY) / Speed plus 0.2 s.
            rat.Pos = car.Center;
            Tick(sim, 1, new AgentCommand { InteractPressed = true });
            Assert.True(car.Moving);
            Wait(sim, (car.TopY - car.BottomY) / car.Speed + 0.2f);
            Assert.Equal(car.TopY, rat.Pos.y, 3);
            Assert.Equal(1, MapMetrics.LayerOf(rat.Pos.y));
            // Both stand at (7, 8), one per floor, and walk east: upstairs the rat passes x 12 and
            // keeps y 6.2, while downstairs the cat is held below x 8.0.
            rat.Pos = new V3(7f, 6.2f, 8f);
            cat.Pos = new V3(7f, 0f, 8f);
            for (int i = 0; i < 30; i++)
            {
                sim.ClearCommands();
                sim.SetCommand(0, new AgentCommand { Move = east });
                sim.SetCommand(1, new AgentCommand { Move = east });
                sim.Step();
            }
            Assert.True(rat.Pos.x > 12f);
            Assert.Equal(6.2f, rat.Pos.y, 3);
            Assert.True(cat.Pos.x < 8.5f - 0.5f);
        }

        [Fact]
        public void RuleAuditDumpCountsMatchTheTaggedLines()
        {
            string dump = RuleAudit.Dump();
            // The header line gives four counts in the order of tags.
            Match head = Regex.Match(dump, @"WIKI=(\d+)\s+USER=(\d+)\s+待确认=(\d+)\s+冲突=(\d+)");
            Assert.True(head.Success);
            string[] tags = { "WIKI", "USER", "待确认", "冲突" };
            int total = 0;
            for (int i = 0; i < tags.Length; i++)
            {
                // Each count must equal the number of lines starting with that tag in brackets,
                // and the RuleSource value at the same index must count the same, so the enum
                // order has to follow the tags array.
                int lines = Regex.Matches(dump, @"^\[" + tags[i] + @"\] ", RegexOptions.Multiline).Count;
                Assert.Equal(int.Parse(head.Groups[i + 1].Value), lines);
                Assert.Equal(RuleAudit.CountOf((RuleSource)i), lines);
                total += lines;
            }
            // The tagged lines of all four tags together add up to the number of entries in
            // RuleAudit.All.
            Assert.Equal(RuleAudit.All.Count, total);
        }
    }
}

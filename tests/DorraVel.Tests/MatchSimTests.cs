/*
 * Runs MatchSim without the engine to check match flow. PlayOut fills every seat with bot commands
 * each tick the way solo autopilot does, and the timeout tests step the sim with no commands.
 * Checks cover the phase events a full match raises, that an equal construction replays the same
 * event stream, and that each timeout notice is raised once. DrainEvents hands back events in the
 * order they were raised, and that order is what the replay comparison relies on.
 */
using System.Collections.Generic;
using DorraVel.Core;
using Xunit;

namespace DorraVel.Tests
{
    public class MatchSimTests
    {
        /// <summary>
        /// Runs a match the way solo mode does with every seat on autopilot: bots fill each
        /// seat, one step, events drained, the view state refreshed from the sim.
        /// </summary>
        static List<MatchEvent> PlayOut(MatchSim sim, MatchState state, int maxTicks)
        {
            // A single BotBrain, sized to the seat count, serves all seats.
            BotBrain bots = new BotBrain(sim.Agents.Count);
            List<MatchEvent> log = new List<MatchEvent>();
            state.BindSim(sim);
            // Stops at maxTicks even if the match has not ended, so callers check Phase
            // themselves.
            for (int i = 0; i < maxTicks && sim.Phase != MatchPhase.Ended; i++)
            {
                // The order each tick is clear, then bot fill, then step, then drain.
                sim.ClearCommands();
                for (int a = 0; a < sim.Agents.Count; a++) bots.Fill(sim, a);
                sim.Step();
                log.AddRange(sim.DrainEvents());
                // Refreshed after the step so the view state matches the sim at that tick.
                state.RefreshFromSim(sim);
            }
            return log;
        }

        static bool Has(List<MatchEvent> log, string code)
        {
            // True when any logged event has this code.
            return log.Exists(e => e.Code == code);
        }

        [Fact]
        public void BotsPlayAWholeMatchToItsEndAndTheSeedReplaysIt()
        {
            MatchSim sim = new MatchSim(null, 45f, MatchRules.MatchTimeoutTotal);
            MatchState state = new MatchState();
            // 40000 ticks is only a cap; the loop ends at MatchPhase.Ended.
            List<MatchEvent> log = PlayOut(sim, state, 40000);

            Assert.Equal(MatchPhase.Ended, sim.Phase);
            Assert.True(sim.Outcome == MatchOutcome.CatWin || sim.Outcome == MatchOutcome.RatWin, sim.Outcome.ToString());
            foreach (string code in new[] { "PHASE_SCOUT", "NEST_EXIT", "PHASE_TRANSPORT", "CHEESE_PICKUP", "CHEESE_DELIVERED", "CLAW_HIT", "RAT_DOWNED", "RAT_BOUND", "PHASE_RIFT" })
                Assert.True(Has(log, code), code);
            // MATCH_END must be the very last event raised.
            Assert.Equal("MATCH_END", log[log.Count - 1].Code);

            Assert.Equal(MatchPhase.Ended, state.Phase);
            Assert.Equal(sim.Outcome, state.Outcome);
            Assert.Equal(sim.Agents.Count, state.Agents.Count);
            // The view state must share the map's table list itself, not a copy.
            Assert.Same(sim.Map.Tables, state.Tables);

            // The same seed replays the same match; the first 3000 ticks are compared.
            MatchSim again = new MatchSim(null, 45f, MatchRules.MatchTimeoutTotal);
            List<MatchEvent> replay = PlayOut(again, new MatchState(), 3000);
            // A count below the full log's shows the match ran past 3000 ticks; above 100 makes
            // the prefix comparison meaningful.
            Assert.True(replay.Count > 100 && replay.Count < log.Count);
            for (int i = 0; i < replay.Count; i++)
            {
                Assert.Equal(log[i].Code, replay[i].Code);
                Assert.Equal(log[i].Value, replay[i].Value);
            }
        }

        [Fact]
        public void TheTimeoutEndsAnUndecidedMatchOnce()
        {
            // With a 2 s timeout at 30 ticks per second the match must end at tick 60 or 61; the
            // 200 steps run well past that.
            MatchSim sim = new MatchSim(null, 1f, 2f);
            List<MatchEvent> log = new List<MatchEvent>();
            for (int i = 0; i < 200; i++)
            {
                sim.Step();
                sim.DrainEvents(log);
            }
            Assert.Equal(MatchPhase.Ended, sim.Phase);
            Assert.Equal(MatchOutcome.Undecided, sim.Outcome);
            // Stepping after Ended must not advance Tick beyond this.
            Assert.InRange(sim.Tick, 60, 61);
            // Steps after the end must not raise the notice a second time.
            Assert.Single(log, e => e.Code == "TIMEOUT_PENDING_RULE");
            Assert.Equal("TIMEOUT_PENDING_RULE", log[log.Count - 1].Code);
        }

        [Fact]
        public void TheRiftTimeoutNoticeComesOnce()
        {
            // Bots play up to the rift phase, then every seat idles past RiftDuration.
            MatchSim sim = new MatchSim(null, 45f, MatchRules.MatchTimeoutTotal);
            BotBrain bots = new BotBrain(sim.Agents.Count);
            List<MatchEvent> log = new List<MatchEvent>();
            // The Ended guard keeps the loop finite if a match is decided before the rift.
            while (sim.Phase != MatchPhase.Rift && sim.Phase != MatchPhase.Ended)
            {
                sim.ClearCommands();
                for (int a = 0; a < sim.Agents.Count; a++) bots.Fill(sim, a);
                sim.Step();
            }
            Assert.Equal(MatchPhase.Rift, sim.Phase);
            // Commands are cleared once and never refilled, so every seat idles from here on.
            sim.ClearCommands();
            // Seconds convert to ticks at 30 per step, running 20 s past RiftDuration.
            for (int i = 0; i < (MatchRules.RiftDuration + 20f) * 30f && sim.Phase == MatchPhase.Rift; i++)
            {
                sim.Step();
                sim.DrainEvents(log);
            }
            // The rift timeout only raises a notice; the phase stays Rift.
            Assert.Equal(MatchPhase.Rift, sim.Phase);
            Assert.Single(log, e => e.Code == "PHASE_TIMEOUT_PENDING");
        }
    }
}

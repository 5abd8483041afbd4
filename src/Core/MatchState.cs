/*
 * Holds what a view reads for one moment of a match: scalar counters and per-kind entity lists.
 * BindSim attaches the sim's map and then calls RefreshFromSim. That call copies the scalars and
 * refills each list with the sim's own entity objects. The scalars go stale until the next
 * RefreshFromSim, while the list entries are the sim's objects and change along with it.
 */
using System.Collections.Generic;
using DorraVel.Common;

namespace DorraVel.Core
{
    /// <summary>
    /// What a snapshot carries: the client fills it from the wire, a local match from the sim.
    /// Views only read it. The lists are never replaced.
    /// </summary>
    public sealed class MatchState
    {
        /// <summary>
        /// Tables returns this empty list when no map is bound, so callers can loop without a null
        /// check. Every instance shares it.
        /// </summary>
        static readonly List<TableBlock> NoTables = new List<TableBlock>();

        public MatchMap Map;

        public int Tick;
        public MatchPhase Phase;
        public MatchOutcome Outcome;
        public float Elapsed;
        public int DeliveredCheese;
        public int EscapedCount;
        public int EliminatedCount;
        public int FieldHoleCount;
        public int OccupiedHoleCount;
        public bool NestOpen;
        public float NestUnlockLeft;
        public float ElevatorY;

        public readonly List<Agent> Agents = new List<Agent>();
        public readonly List<Hole> Holes = new List<Hole>();
        public readonly List<Cheese> Cheeses = new List<Cheese>();
        public readonly List<Rocket> Rockets = new List<Rocket>();
        public readonly List<Rift> Rifts = new List<Rift>();
        public readonly List<FruitPlate> RiftPlates = new List<FruitPlate>();
        public readonly List<ExpCake> ExpCakes = new List<ExpCake>();
        public readonly List<Projectile> Projectiles = new List<Projectile>();
        public readonly List<GroundItem> GroundItems = new List<GroundItem>();
        public readonly List<IcePatch> IcePatches = new List<IcePatch>();
        public readonly List<Trap> Traps = new List<Trap>();
        public readonly List<Door> Doors = new List<Door>();

        /// <summary>The map's own tables, so broken flags match Map.TableOver.</summary>
        public List<TableBlock> Tables { get { return Map != null ? Map.Tables : NoTables; } }

        public void BindSim(MatchSim sim)
        {
            // Map is set only here; RefreshFromSim alone leaves it null, and then Tables is empty
            // and IsUnderTable is false.
            Map = sim.Map;
            RefreshFromSim(sim);
        }

        /// <summary>The local stand-in for a snapshot round trip; entities are shared with the sim.</summary>
        public void RefreshFromSim(MatchSim sim)
        {
            Tick = sim.Tick;
            Phase = sim.Phase;
            Outcome = sim.Outcome;
            Elapsed = sim.Elapsed;
            DeliveredCheese = sim.DeliveredCheese;
            EscapedCount = sim.EscapedCount;
            EliminatedCount = sim.EliminatedCount;
            FieldHoleCount = sim.FieldHoleCount;
            OccupiedHoleCount = sim.OccupiedHoleCount;
            NestOpen = sim.NestOpen;
            NestUnlockLeft = sim.NestUnlockLeft;
            // With no elevator, ElevatorY reads 0.
            ElevatorY = sim.Elevator != null ? sim.Elevator.Y : 0f;
            Mirror(Agents, sim.Agents);
            Mirror(Holes, sim.Holes);
            Mirror(Cheeses, sim.Cheeses);
            Mirror(Rockets, sim.Rockets);
            Mirror(Rifts, sim.Rifts);
            Mirror(RiftPlates, sim.RiftPlates);
            Mirror(ExpCakes, sim.ExpCakes);
            Mirror(Projectiles, sim.Projectiles);
            Mirror(GroundItems, sim.GroundItems);
            Mirror(IcePatches, sim.IcePatches);
            Mirror(Traps, sim.Traps);
            Mirror(Doors, sim.Doors);
        }

        static void Mirror<T>(List<T> into, List<T> from)
        {
            // Clear and then AddRange keep the same readonly list object, so a view holding that
            // list sees the new contents. The entries are the sim's instances, not copies.
            into.Clear();
            into.AddRange(from);
        }

        public bool IsUnderTable(V3 p)
        {
            // Returns false without a map. Otherwise it is true when Map.TableOver finds a table
            // over p.
            return Map != null && Map.TableOver(p) != null;
        }
    }
}

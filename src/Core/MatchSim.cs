/*
 * Runs a cat-versus-four-rats match as a fixed-step rule simulation with no game-engine types. The
 * caller writes one AgentCommand per agent through SetCommand, calls Step, then reads agent and
 * entity state and drains the queued MatchEvents. Each Step advances the clocks and runs the
 * per-system ticks in a fixed order, so every system sees what earlier systems changed in the same
 * tick, and only then settles the outcome and the phase. Phases run Scout (mechanical mice gather
 * experience cakes), Transport (rats carry and push cheese into field holes) and Rift (rats break
 * a wall rift to escape). The match ends when the cat eliminates three rats, two rats escape, or
 * the overall timeout ends it undecided. All state lives in public entity lists that refer to each
 * other by Id, and every system reads and writes those shared lists directly.
 */
using System;
using System.Collections.Generic;

namespace DorraVel.Core
{
    /// <summary>
    /// 《赛博奶酪》纯仿真内核：只推进对局规则状态机，不依赖引擎。
    ///
    /// 与 Unity 的接口非常薄：Cat/Rats 角色是外部 Transform 代理。本类只推进规则状态机，
    /// 把 Input / AICommand 写入 SetCommand()、调用 Step()、再读回 Pos/Yaw/Level/Exp/Hp/
    /// Invulnerable（及奶酪/道具/机械鼠）写回代理。
    /// </summary>
    public sealed class MatchSim
    {
        /// <summary>
        /// Fixed tick length of 1/30 s (about 0.0333 s) used by the parameterless Step. Every
        /// timer, speed and rate below is scaled by the dt actually passed in, so Step(dt) with
        /// another value changes the step size but not the per-second rules.
        /// </summary>
        public const float TickDelta = 1.0f / 30.0f;

        // ---------- 地图 ----------
        public readonly MatchMap Map;

        // ---------- 实体 ----------
        public readonly List<Agent> Agents = new List<Agent>();
        /// <summary>
        /// Entities created by this class get an Id equal to their list index at creation. Holes,
        /// Cheeses, Rockets, ExpCakes and Traps are later read by indexing the list with a stored
        /// Id, so their entries must not be removed or reordered.
        /// </summary>
        public readonly List<Hole> Holes = new List<Hole>();
        public readonly List<Cheese> Cheeses = new List<Cheese>();
        public readonly List<Rocket> Rockets = new List<Rocket>();
        public readonly List<Rift> Rifts = new List<Rift>();
        public readonly List<FruitPlate> RiftPlates = new List<FruitPlate>();
        public readonly List<ExpCake> ExpCakes = new List<ExpCake>();
        /// <summary>
        /// Projectiles is the one list that shrinks: spent projectiles are removed in
        /// TickProjectiles, so its indexes are not stable across ticks and nothing looks a
        /// projectile up by Id.
        /// </summary>
        public readonly List<Projectile> Projectiles = new List<Projectile>();
        public readonly List<GroundItem> GroundItems = new List<GroundItem>();
        public readonly List<IcePatch> IcePatches = new List<IcePatch>();
        public readonly List<Trap> Traps = new List<Trap>();
        public readonly List<Door> Doors = new List<Door>();
        /// <summary>
        /// Events queue here in the order the systems run within Step. They stay until DrainEvents
        /// is called, and nothing else removes them.
        /// </summary>
        readonly List<MatchEvent> _events = new List<MatchEvent>();

        /// <summary>
        /// One command per agent, sized to Agents.Count (five) after BuildActors. Loops index it by
        /// list position (_cmds[i]) and other code indexes it by agent Id (_cmds[cat.Id],
        /// _cmds[bound.Id]). The two agree because each agent's Id equals its index in Agents.
        /// </summary>
        readonly AgentCommand[] _cmds;
        /// <summary>
        /// Scout phase length and whole-match time limit. The constructor replaces zero or negative
        /// arguments with the MatchRules defaults.
        /// </summary>
        readonly float _scoutDuration;
        readonly float _matchTimeout;
        /// <summary>
        /// Three separate random streams: _rng for claw damage rolls, _nestRng for the nest exit
        /// choice, _rocketRng for rocket struggle bonuses. Keeping them apart means draws in one
        /// system do not shift the sequence another system sees.
        /// </summary>
        readonly SimRandom _rng;
        readonly SimRandom _nestRng;
        readonly SimRandom _rocketRng;

        /// <summary>电梯；地图无电梯时为 null。</summary>
        public Elevator Elevator { get; private set; }

        public MatchPhase Phase { get; private set; }
        public MatchOutcome Outcome { get; private set; }
        /// <summary>
        /// Number of Steps taken. It stops increasing once Phase is Ended, because Step returns
        /// before touching any clock.
        /// </summary>
        public int Tick { get; private set; }
        /// <summary>
        /// Total simulated seconds since construction. It drives nest unlocking and the match
        /// timeout, and neither of these resets between phases.
        /// </summary>
        public float Elapsed { get; private set; }
        /// <summary>
        /// Seconds since the current phase began. BeginTransport and BeginRift reset it, and Scout
        /// starts at zero. Push speed, the transport experience rate, the Scout end and the rift
        /// timeout notice all read it.
        /// </summary>
        public float PhaseElapsed { get; private set; }
        public int DeliveredCheese { get; private set; }
        /// <summary>
        /// Experience earned by the rat side as a whole. TickExp overwrites each non-eliminated
        /// rat's Exp with this pool divided by AliveRatCount every tick. That is why delivery and
        /// rescue payouts are multiplied by that count before being added: each rat then receives
        /// the full amount.
        /// </summary>
        public float RatExpPool { get; private set; }

        /// <summary>
        /// Counts rats that are not Eliminated, so Escaped, Downed, Carried and Bound rats all
        /// count as alive. With one rat eliminated and one escaped this returns 3.
        /// </summary>
        public int AliveRatCount
        {
            get
            {
                int n = 0;
                for (int i = 0; i < Agents.Count; i++)
                    if (Agents[i].IsRat && Agents[i].State != AgentState.Eliminated) n++;
                return n;
            }
        }
        /// <summary>
        /// Counts every agent in the Escaped state. Only rats are ever set to Escaped, in the rift
        /// escape check.
        /// </summary>
        public int EscapedCount
        {
            get { int n = 0; for (int i = 0; i < Agents.Count; i++) if (Agents[i].State == AgentState.Escaped) n++; return n; }
        }
        public int EliminatedCount
        {
            get { int n = 0; for (int i = 0; i < Agents.Count; i++) if (Agents[i].State == AgentState.Eliminated && Agents[i].IsRat) n++; return n; }
        }
        /// <summary>
        /// The cat is always the first agent, because BuildActors adds it before the rats.
        /// </summary>
        public Agent Cat { get { return Agents[0]; } }
        public int FieldHoleCount
        {
            get { int n = 0; for (int i = 0; i < Holes.Count; i++) if (Holes[i].Kind == HoleKind.Field) n++; return n; }
        }
        /// <summary>
        /// Counts field holes whose cheese has been fully pushed in (Delivered), not holes that
        /// merely hold an inserted cheese waiting to be pushed.
        /// </summary>
        public int OccupiedHoleCount
        {
            get { int n = 0; for (int i = 0; i < Holes.Count; i++) if (Holes[i].Kind == HoleKind.Field && Holes[i].Delivered) n++; return n; }
        }
        /// <summary>
        /// Opens on total Elapsed time rather than phase time, so the nest can unlock during Scout
        /// if NestHoldDuration is shorter than the scout phase.
        /// </summary>
        public bool NestOpen { get { return Elapsed >= MatchRules.NestHoldDuration; } }
        /// <summary>
        /// Remaining lock time, never negative. For example, with a hold of 60 s and 45 s elapsed
        /// it reports 15.
        /// </summary>
        public float NestUnlockLeft { get { return Math.Max(0f, MatchRules.NestHoldDuration - Elapsed); } }
        /// <summary>
        /// Incremented for each rat that uses the nest to reach a field hole.
        /// </summary>
        public int NestExitCount { get; private set; }

        /// <summary>
        /// Convenience overload that supplies a fixed default seed.
        /// </summary>
        public MatchSim(MatchMap map, float scoutDuration, float matchTimeout)
            : this(map, scoutDuration, matchTimeout, 20261024)
        {
        }

        public MatchSim(MatchMap map, float scoutDuration, float matchTimeout, int seed)
        {
            // A null map falls back to the built-in blockout map.
            Map = map ?? MatchMap.CreateBlockout();
            _scoutDuration = scoutDuration > 0f ? scoutDuration : MatchRules.ScoutDuration;
            _matchTimeout = matchTimeout > 0f ? matchTimeout : MatchRules.MatchTimeoutTotal;
            _rng = new SimRandom(seed);
            // Each derived stream XORs the seed with its own constant, so the three generators
            // start from different states even though only one seed is given.
            _nestRng = new SimRandom(seed ^ 0x4E455354);
            _rocketRng = new SimRandom(seed ^ 0x524B5453);
            // Order matters here. Actors must exist before _cmds is sized from Agents.Count, and
            // BuildMapEntities resets table state on the shared map before any tick reads it.
            BuildActors();
            BuildMapEntities();
            _cmds = new AgentCommand[Agents.Count];
            Phase = MatchPhase.Scout;
            // The Scout phase event is queued during construction, so the first DrainEvents after
            // creation already holds it, with the scout duration as its value.
            Emit("PHASE_SCOUT", "侦查阶段开始", -1, -1, _scoutDuration);
        }

        // 兼容旧调用
        public MatchSim() : this(null, MatchRules.ScoutDuration, MatchRules.MatchTimeoutTotal) { }

        // ============================ 构建 ============================

        void BuildActors()
        {
            // Agent 0 is the cat, placed at the map's cat spawn with full cat health. The loop
            // below adds the four rats as Ids 1 to 4.
            Agents.Add(new Agent
            {
                Id = 0,
                Faction = Faction.Cat,
                Pos = Map.CatSpawn,
                Hp = MatchRules.CatMaxHp,
                MaxHp = MatchRules.CatMaxHp,
                Level = MatchRules.StartLevel,
            });
            for (int i = 0; i < 4; i++)
            {
                // Rats beyond the number of listed rat spawns reuse the last spawn; with two
                // spawns, rats 3 and 4 both start at the second one. The map needs at least one
                // rat spawn for this indexing to work.
                V3 sp = i < Map.RatSpawns.Count ? Map.RatSpawns[i] : Map.RatSpawns[Map.RatSpawns.Count - 1];
                Agents.Add(new Agent
                {
                    Id = i + 1,
                    Faction = Faction.Rat,
                    Pos = sp,
                    Hp = MatchRules.RatMaxHp,
                    MaxHp = MatchRules.RatMaxHp,
                    Level = MatchRules.StartLevel,
                });
            }
        }

        /// <summary>
        /// Builds the per-match entities from the map. It first resets every table's hit count and
        /// broken flag, along with the collider each table owns, so a MatchMap reused from an
        /// earlier match starts with intact tables.
        /// </summary>
        void BuildMapEntities()
        {
            for (int i = 0; i < Map.Tables.Count; i++)
            {
                TableBlock t = Map.Tables[i];
                t.Hits = 0;
                t.Broken = false;
                // The blocker is copied out, changed and stored back into Map.Blockers, which is
                // what makes the change stick if Aabb is a value type. DamageTable uses the same
                // read-modify-write pattern.
                Aabb b = Map.Blockers[t.BlockerIndex];
                b.Broken = false;
                Map.Blockers[t.BlockerIndex] = b;
            }
            // Field holes are added before nest holes. MakeHole gives each hole the current list
            // count as its Id, so Hole.Id always equals its index in Holes.
            for (int i = 0; i < Map.RatHoles.Count; i++) Holes.Add(MakeHole(Map.RatHoles[i]));
            for (int i = 0; i < Map.NestHoles.Count; i++) Holes.Add(MakeHole(Map.NestHoles[i]));
            for (int i = 0; i < Map.Rockets.Count; i++) Rockets.Add(new Rocket { Id = i, Pos = Map.Rockets[i] });
            for (int i = 0; i < Map.ExpCakeSpawns.Count; i++) ExpCakes.Add(new ExpCake { Id = i, Pos = Map.ExpCakeSpawns[i] });
            for (int i = 0; i < Map.ItemSpots.Count; i++)
            {
                ItemSpot it = Map.ItemSpots[i];
                GroundItems.Add(new GroundItem { Id = GroundItems.Count, Kind = it.Kind, Pos = it.Pos });
            }
            // 房门
            for (int i = 0; i < Map.Doors.Count; i++)
                Doors.Add(new Door { Id = i, Spot = Map.Doors[i], Open = true, Broken = false, UseCount = 0 });
            // 电梯
            if (Map.Elevator != null)
            {
                // The elevator starts idle at its bottom stop, with both Y and TargetY at BottomY.
                Elevator = new Elevator
                {
                    Center = Map.Elevator.Center,
                    SizeX = Map.Elevator.SizeX, SizeZ = Map.Elevator.SizeZ,
                    BottomY = Map.Elevator.BottomY, TopY = Map.Elevator.TopY,
                    Speed = Map.Elevator.Speed,
                    Y = Map.Elevator.BottomY, TargetY = Map.Elevator.BottomY,
                    Moving = false,
                };
            }
            else Elevator = null;
        }

        Hole MakeHole(HoleSpot spot)
        {
            return new Hole { Id = Holes.Count, Kind = spot.Kind, Pos = spot.Stand, Wall = spot.Wall, Facing = spot.Facing };
        }

        // ============================ 输入 ============================

        public void SetCommand(int agentId, AgentCommand cmd)
        {
            // Ids outside the command array are ignored without error. The stored command is read
            // again on every following Step until it is replaced or cleared.
            if (agentId >= 0 && agentId < _cmds.Length) _cmds[agentId] = cmd;
        }

        /// <summary>
        /// Step clears nothing in the command array but a use-item press that drops cheese. Any
        /// other pressed flag set once stays pressed on every later tick until the caller
        /// overwrites it with SetCommand or calls this.
        /// </summary>
        public void ClearCommands()
        {
            Array.Clear(_cmds, 0, _cmds.Length);
        }

        /// <summary>
        /// Returns a new list holding the queued events in emission order, then empties the queue.
        /// </summary>
        public List<MatchEvent> DrainEvents()
        {
            var copy = new List<MatchEvent>(_events);
            _events.Clear();
            return copy;
        }

        /// <summary>
        /// 把事件追加进你给的缓冲并清空内部队列。调用方可以每帧复用一个 List，
        /// 避免每帧堆新对象。
        /// </summary>
        public void DrainEvents(List<MatchEvent> into)
        {
            // Passing null discards all queued events.
            if (into == null) { _events.Clear(); return; }
            for (int i = 0; i < _events.Count; i++) into.Add(_events[i]);
            _events.Clear();
        }

        /// <summary>直接把道具交给角色：饮料进饮料槽，其余进手上。</summary>
        public void GiveItem(int agentId, ItemKind kind)
        {
            // Unknown agent Ids are ignored. The item overwrites whatever was already in the
            // target slot; nothing is dropped to the ground.
            Agent a = Find(agentId);
            if (a == null) return;
            // 饮料类（牛奶/隐身药水）走饮料槽；其余道具走手上槽。
            if (IsFoodItem(kind)) { a.DrinkItem = (int)kind; return; }
            TakeToHand(a, kind);
        }

        /// <summary>
        /// Only milk and the invisibility drink count as drinks; every other kind goes to the hand
        /// slot.
        /// </summary>
        public static bool IsFoodItem(ItemKind kind)
        {
            return kind == ItemKind.Milk || kind == ItemKind.InvisibilityDrink;
        }

        void TakeToHand(Agent a, ItemKind kind)
        {
            a.CarriedItem = (int)kind;
            a.ItemLit = false;
            // Only ice starts a hold countdown when picked up. Other items get zero, which
            // TickStatus treats as no countdown. A firecracker's fuse starts later, when it is lit
            // in TickProjectiles.
            a.ItemHoldLeft = kind == ItemKind.Ice ? MatchRules.IceHoldTimeout : 0f;
        }

        // ============================ 推进 ============================

        public void Step() { Step(TickDelta); }

        public void Step(float dt)
        {
            // Once the match has ended, Step does nothing: the tick count, the clocks and all
            // entity state stay frozen.
            if (Phase == MatchPhase.Ended) return;
            Tick++;
            Elapsed += dt;
            PhaseElapsed += dt;

            // The tick order is part of the rules. Timers run first, so cooldowns that reach zero
            // can be used this tick. Movement runs before every proximity check. TickScout reads
            // the cat's attack before TickInteraction does, so destroying a mechanical mouse
            // spends the claw cooldown and blocks a second swing. TickCheeseCarry runs before
            // TickProjectiles, so the cheese-drop press is taken before an item could use it.
            TickTimers(dt);
            TickElevator(dt);
            TickMovement(dt);
            TickDoors(dt);
            TickRiftPlates(dt);
            TickStatus(dt);
            TickScout(dt);
            TickItems(dt);
            TickHeal(dt);
            TickCheeseCarry(dt);
            TickCheesePush(dt);
            TickInteraction(dt);
            TickGrabStruggle(dt);
            TickNest(dt);
            TickRockets(dt);
            TickProjectiles(dt);
            TickExp(dt);
            // Outcome is evaluated before TickPhase. A win decided this tick therefore sets
            // Outcome first and keeps the timeout check in TickPhase from marking the match
            // Undecided.
            EvaluateOutcome();
            TickPhase(dt);
        }

        /// <summary>
        /// Counts every per-agent and per-rocket cooldown down by dt and clamps it at zero, so a
        /// value of 0 always means ready or expired.
        /// </summary>
        void TickTimers(float dt)
        {
            for (int i = 0; i < Agents.Count; i++)
            {
                Agent a = Agents[i];
                if (a.ClawCdLeft > 0f) a.ClawCdLeft = Math.Max(0f, a.ClawCdLeft - dt);
                if (a.MechMouseCdLeft > 0f) a.MechMouseCdLeft = Math.Max(0f, a.MechMouseCdLeft - dt);
                if (a.StunLeft > 0f) a.StunLeft = Math.Max(0f, a.StunLeft - dt);
                // When a slide runs out its direction is cleared too, so SlideDir is zero whenever
                // SlideLeft is zero.
                if (a.SlideLeft > 0f) { a.SlideLeft = Math.Max(0f, a.SlideLeft - dt); if (a.SlideLeft <= 0f) a.SlideDir = V3.Zero; }
                if (a.InvisibleLeft > 0f) a.InvisibleLeft = Math.Max(0f, a.InvisibleLeft - dt);
                if (a.MilkLeft > 0f) a.MilkLeft = Math.Max(0f, a.MilkLeft - dt);
                if (a.HealCdLeft > 0f) a.HealCdLeft = Math.Max(0f, a.HealCdLeft - dt);
                if (a.InvulnLeft > 0f) a.InvulnLeft = Math.Max(0f, a.InvulnLeft - dt);
                if (a.SpeedBoostLeft > 0f) a.SpeedBoostLeft = Math.Max(0f, a.SpeedBoostLeft - dt);
                if (a.State == AgentState.Downed)
                {
                    // A downed cat regenerates health at CatDownedRegen per second, capped at
                    // MaxHp, and returns to Active when its downed timer ends.
                    if (a.IsCat)
                    {
                        a.DownedLeft -= dt;
                        a.Hp = Math.Min(a.MaxHp, a.Hp + MatchRules.CatDownedRegen * dt);
                        if (a.DownedLeft <= 0f) { a.State = AgentState.Active; a.DownedLeft = 0f; Emit("CAT_RECOVERED", "猫从虚弱中恢复", a.Id, -1, a.Hp); }
                    }
                    else
                    {
                        a.DownedLeft -= dt;
                        // A downed rat that nobody helps stands up on its own with Hp 0, so any
                        // later damage above zero drops it straight back to Downed.
                        if (a.DownedLeft <= 0f) { a.State = AgentState.Active; a.Hp = 0f; a.DownedLeft = 0f; a.RescueProgress = 0f; Emit("RAT_SELF_REVIVE", "老鼠自行起身（Hp=0）", a.Id, -1, 0f); }
                    }
                }
                // A carried rat is placed 0.9 units in front of its captor every tick and turned
                // to face the same way; for a captor at yaw 90 that is 0.9 along +x. A rat's
                // downed timer does not run while it is carried, because only the Downed branch
                // above counts it down.
                if (a.State == AgentState.Carried)
                {
                    Agent cat = Find(a.CarriedByAgentId);
                    if (cat != null)
                    {
                        V3 fwd = Forward(cat.Yaw);
                        a.Pos = cat.Pos + fwd * 0.9f;
                        a.Yaw = cat.Yaw;
                    }
                }
            }
            for (int i = 0; i < Rockets.Count; i++)
            {
                if (Rockets[i].CooldownLeft > 0f) Rockets[i].CooldownLeft = Math.Max(0f, Rockets[i].CooldownLeft - dt);
            }
        }

        // ---------- 电梯 ----------

        /// <summary>电梯匀速一次上下；停靠后有 <see cref="MatchRules.ElevatorDwell"/> 停留。</summary>
        void TickElevator(float dt)
        {
            // Maps without an elevator skip this whole system.
            if (Elevator == null) return;

            // 运动中：平台位移带着位于其上的角色一起动。
            if (Elevator.Moving)
            {
                float prev = Elevator.Y;
                // The platform moves toward its target at Speed units per second and never
                // overshoots.
                Elevator.Y = SimMath.MoveTowards(Elevator.Y, Elevator.TargetY, Elevator.Speed * dt);
                float delta = Elevator.Y - prev;
                if (Math.Abs(delta) > 1e-6f)
                {
                    for (int i = 0; i < Agents.Count; i++)
                    {
                        Agent a = Agents[i];
                        // Riders are Active or Downed agents standing on the footprint (with a
                        // 0.05 margin) whose feet were within 0.3 of the platform's height before
                        // this move. They move by the same delta, and their vertical speed is
                        // zeroed so gravity does not act on them during the ride.
                        if (!(a.State == AgentState.Active || a.State == AgentState.Downed)) continue;
                        if (!Elevator.CoversXZ(a.Pos, 0.05f)) continue;
                        if (Math.Abs(a.Pos.y - prev) > 0.3f) continue;
                        a.Pos = new V3(a.Pos.x, a.Pos.y + delta, a.Pos.z);
                        a.AirVel = 0f;
                        ClampInsideCar(a);
                    }
                }
                // On arrival the platform snaps exactly to its target, stops and begins its dwell.
                // The same tick then falls through to the dwell and call handling below.
                if (Math.Abs(Elevator.Y - Elevator.TargetY) <= 1e-4f)
                {
                    Elevator.Y = Elevator.TargetY;
                    Elevator.Moving = false;
                    Elevator.Dwell = MatchRules.ElevatorDwell;
                    Emit("ELEV_ARRIVE", "电梯到达 " + Elevator.Y.ToString("F2"), -1, -1, Elevator.Y);
                }
                // While the platform is still moving, calls are not processed.
                if (Elevator.Moving) return; // 运动中不再接受呼叫
            }

            // 停靠中：倒计时；没人就提前结束停留
            if (Elevator.Dwell > 0f)
            {
                // The dwell ends at once if nobody is standing inside, so an empty car is
                // immediately free for calls.
                Elevator.Dwell -= dt;
                if (!HasRiderInside()) Elevator.Dwell = 0f;
            }

            // 呼梯 / 乘梯：靠近梯厢且按 F
            for (int i = 0; i < Agents.Count; i++)
            {
                // Presses are checked in agent order, and the first one that starts a move
                // returns, so at most one call or departure happens per tick.
                Agent a = Agents[i];
                if (!_cmds[i].InteractPressed) continue;
                if (!(a.State == AgentState.Active || a.State == AgentState.Downed)) continue;
                if (!Elevator.CoversXZ(a.Pos, 2f)) continue;
                if (!RiderLevelOk(a)) continue;

                // During a dwell, only agents standing inside the car can operate it. Presses from
                // outside are skipped until the dwell ends.
                if (Elevator.Dwell > 0f && !Elevator.CoversXZ(a.Pos, 0.05f)) continue;

                int myLevel = MapMetrics.LayerOf(a.Pos.y);
                float layerBase = MapMetrics.LayerBase(myLevel);
                // The car counts as being at the presser's floor when its height is within 0.35 of
                // that floor's base. Pressing from inside the car at your own floor sends it to
                // the other stop: from layer 0 to TopY, from any other layer to BottomY. If the
                // car is elsewhere, it is summoned to the presser's floor. An agent outside a car
                // that is already at their floor does nothing, and the loop moves on.
                bool atMine = Math.Abs(Elevator.Y - layerBase) <= 0.35f;
                if (atMine && Elevator.CoversXZ(a.Pos, 0.05f))
                {
                    Elevator.TargetY = myLevel == 0 ? Elevator.TopY : Elevator.BottomY;
                    Elevator.Moving = true;
                    Emit("ELEV_DEPART", "电梯启动 → " + (myLevel == 0 ? "二层" : "一层"), a.Id, -1, Elevator.TargetY);
                    return;
                }
                if (!atMine)
                {
                    Elevator.TargetY = layerBase;
                    Elevator.Moving = true;
                    Emit("ELEV_CALL", "呼叫电梯 → " + (myLevel == 0 ? "一层" : "二层"), a.Id, -1, Elevator.TargetY);
                    return;
                }
            }
        }

        /// <summary>
        /// True when any Active or Downed agent stands on the footprint within 0.3 of the current
        /// platform height.
        /// </summary>
        bool HasRiderInside()
        {
            for (int i = 0; i < Agents.Count; i++)
            {
                Agent a = Agents[i];
                if (!(a.State == AgentState.Active || a.State == AgentState.Downed)) continue;
                if (!Elevator.CoversXZ(a.Pos, 0.05f)) continue;
                if (Math.Abs(a.Pos.y - Elevator.Y) > 0.3f) continue;
                return true;
            }
            return false;
        }

        /// <summary>电梯带动角色位移后，把他夹回梯厢内（不然会卡墙里）。</summary>
        void ClampInsideCar(Agent a)
        {
            // Agent body radii used throughout this class: 0.55 for the cat, 0.4 for rats.
            float rr = a.IsCat ? 0.55f : 0.4f;
            // The allowed offset from the car centre is half the car size minus the body radius,
            // floored at 0.05 so narrow cars still leave a small range. For a car 2 units wide and
            // a rat, that is ±0.6.
            float lx = Elevator.SizeX * 0.5f - rr;
            float lz = Elevator.SizeZ * 0.5f - rr;
            if (lx < 0.05f) lx = 0.05f;
            if (lz < 0.05f) lz = 0.05f;
            float nx = SimMath.Clamp(a.Pos.x, Elevator.Center.x - lx, Elevator.Center.x + lx);
            float nz = SimMath.Clamp(a.Pos.z, Elevator.Center.z - lz, Elevator.Center.z + lz);
            if (nx != a.Pos.x || nz != a.Pos.z) a.Pos = new V3(nx, a.Pos.y, nz);
        }

        /// <summary>按 F 呼梯/乘梯只对站在楼层面上或梯厢平台上的人生效。</summary>
        bool RiderLevelOk(Agent a)
        {
            // Accepts agents whose feet are within 0.35 of their own floor's base height, or
            // within 0.35 of the platform, so agents in mid-jump cannot call the car.
            float feet = MapMetrics.LayerBase(MapMetrics.LayerOf(a.Pos.y));
            if (Math.Abs(a.Pos.y - feet) <= 0.35f) return true;
            return Math.Abs(a.Pos.y - Elevator.Y) <= 0.35f;
        }

        /// <summary>平面距离；不在同一层时视为极远。</summary>
        float Near(V3 a, V3 b)
        {
            // Agents on different layers are treated as 1e6 apart. Every radius test therefore
            // fails across floors, and cross-floor candidates never win a nearest search.
            if (MapMetrics.LayerOf(a.y) != MapMetrics.LayerOf(b.y)) return 1e6f;
            return V3.PlanarDistance(a, b);
        }

        /// <summary>脚下支撑面高度（阻挡体顶面或电梯平台）。</summary>
        float SupportBelow(V3 p, float radius)
        {
            // Takes the highest blocker surface under the point. The elevator platform wins
            // instead if it is higher and no more than 0.25 above the feet, which lets agents step
            // onto a slightly raised platform.
            float support = SimMath.SurfaceBelow(Map.Blockers, p.x, p.z, p.y, radius, 12.4f, 4.2f);
            if (Elevator != null && Elevator.CoversXZ(p, 0f))
            {
                float ey = Elevator.Y;
                if (ey <= p.y + 0.25f && ey > support) support = ey;
            }
            return support;
        }

        // ---------- 移动 / 高度 ----------

        void TickMovement(float dt)
        {
            for (int i = 0; i < Agents.Count; i++)
            {
                Agent a = Agents[i];
                AgentCommand cmd = _cmds[i];
                // Carried, Bound, Escaped and Eliminated agents do not move themselves; carried
                // rats are positioned by TickTimers instead.
                if (a.State == AgentState.Carried || a.State == AgentState.Bound ||
                    a.State == AgentState.Escaped || a.State == AgentState.Eliminated) continue;

                float rr = a.IsCat ? 0.55f : 0.4f;

                // A hard-locked agent still falls under gravity but gets an empty command, so it
                // cannot walk or jump. It also loses any push, revive or rescue progress every
                // tick.
                if (a.State == AgentState.Active && a.HardLocked)
                {
                    // 老鼠夹式锁死：站着不能动，但下落仍受重力支配
                    a.Velocity = V3.Zero;
                    StepVertical(a, default(AgentCommand), dt);
                    a.PushingCheeseId = -1;
                    a.ReviveTargetId = -1;
                    a.RescueProgress = 0f;
                    continue;
                }
                // A sliding agent ignores its input and moves along SlideDir at SlideSpeed. There
                // is no agent overlap pass, and with an empty command there is no jump.
                if (a.State == AgentState.Active && a.Sliding)
                {
                    V3 step = a.SlideDir * MatchRules.SlideSpeed * dt;
                    a.Pos = ResolveCollision(a.Pos + step, rr, passTables: !a.IsCat);
                    a.Velocity = a.SlideDir * MatchRules.SlideSpeed;
                    StepVertical(a, default(AgentCommand), dt);
                    continue;
                }

                // While the mechanical mouse is out, the owner's move input steers the mouse
                // instead, using a 0.25 collision radius that passes under tables. The owner
                // stands still and skips its vertical step. This check comes before the Downed
                // branch, so it applies in any state that reaches this line.
                if (a.MechMouseDeployed && a.MechMouseAlive)
                {
                    V3 mmMove = ClampPlanar(cmd.Move);
                    a.MechMousePos = a.MechMousePos + mmMove * MatchRules.MechMouseMoveSpeed * dt;
                    a.MechMousePos = ResolveCollision(a.MechMousePos, 0.25f, passTables: true);
                    continue;
                }

                if (a.State == AgentState.Downed)
                {
                    V3 dmove = ClampPlanar(cmd.Move);
                    // Downed movement speed is RatMoveSpeed times RatDownedSpeedMul for either
                    // faction. A downed agent still passes its command to the vertical step, but
                    // StepVertical only jumps for Active agents.
                    float ds = MatchRules.RatMoveSpeed * MatchRules.RatDownedSpeedMul;
                    a.Pos = ResolveCollision(a.Pos + dmove * ds * dt, rr, passTables: !a.IsCat);
                    if (dmove.SqrMagnitude > 1e-4f) a.Yaw = YawOf(dmove);
                    StepVertical(a, cmd, dt);
                    continue;
                }
                if (a.State != AgentState.Active) continue;

                // Input is flattened to the ground plane and capped at length 1, so a diagonal
                // (1,0,1) becomes about (0.707,0,0.707) and is no faster than a straight move.
                V3 move = ClampPlanar(cmd.Move);
                float speed = a.IsCat ? MatchRules.CatMoveSpeed : MatchRules.RatMoveSpeed;
                // Speed modifiers multiply together: carrying cheese, milk, the post-escape boost
                // and carrying a rat (0.9) all stack.
                if (a.CarriedCheeseId >= 0) speed *= MatchRules.CheeseCarrySpeedMul;
                if (a.MilkLeft > 0f) speed *= MatchRules.MilkSpeedMul;
                if (a.SpeedBoostLeft > 0f) speed *= MatchRules.GrabEscapeSpeedMul;
                if (a.CarriedAgentId >= 0) speed *= 0.9f;
                a.Velocity = move * speed;
                if (move.SqrMagnitude > 1e-4f)
                {
                    a.Yaw = YawOf(move);
                    V3 next = a.Pos + a.Velocity * dt;
                    // Walls are resolved first, then other agents push the mover out, then walls
                    // are resolved again so the agent push cannot leave the mover inside a wall.
                    // Rats pass under tables; the cat does not.
                    next = ResolveCollision(next, rr, passTables: !a.IsCat);
                    next = ResolveAgentOverlap(a, next, rr);
                    a.Pos = ResolveCollision(next, rr, passTables: !a.IsCat);
                }
                else
                {
                    a.Velocity = V3.Zero;
                    // With no movement, a non-zero Aim still turns the agent, so a standing cat
                    // can face its claw target.
                    if (cmd.Aim.SqrMagnitude > 1e-4f) a.Yaw = YawOf(cmd.Aim);
                }
                StepVertical(a, cmd, dt);
            }
        }

        /// <summary>重力 / 起跳 / 落地。台阶在角色脚下时会把站稳高度顶上去。</summary>
        void StepVertical(Agent a, AgentCommand cmd, float dt)
        {
            // Standing agents below the support surface under their feet are lifted onto it, which
            // is how steps are climbed. Rising agents (AirVel above zero) are left alone so a jump
            // is not cut short.
            float rr = a.IsCat ? 0.55f : 0.4f;
            // 脚下支撑面（阻挡体顶面或电梯平台）
            float support = SupportBelow(a.Pos, rr);
            // 站在平面上：支撑面把脚顶到更高处，但起跳中（AirVel > 0）不干预
            if (a.AirVel <= 0f && a.Pos.y < support - 1e-3f)
                a.Pos = new V3(a.Pos.x, support, a.Pos.z);
            bool onSupport = a.Pos.y <= support + 1e-3f && a.AirVel <= 0f;
            // A jump needs the command's jump press, a supporting surface under the feet and the
            // Active state. Carrying cheese scales the jump speed by CheeseJumpMul.
            if (cmd.JumpPressed && onSupport && a.State == AgentState.Active)
            {
                float boost = MatchRules.JumpSpeed;
                if (a.CarriedCheeseId >= 0) boost *= MatchRules.CheeseJumpMul;
                a.AirVel = boost;
                // 先离开支撑面一点，下面的空中分支才会接管
                a.Pos = new V3(a.Pos.x, a.Pos.y + 1e-3f, a.Pos.z);
                Emit("AGENT_JUMP", "起跳", a.Id, -1, boost);
            }
            // Airborne integration: gravity reduces AirVel each tick, and a falling agent that
            // would pass below the support lands exactly on it with AirVel zero. Landing events
            // fire only if the agent was above the support when this step began. An invisible
            // agent's landing also emits a smoke event.
            if (a.AirVel != 0f || a.Pos.y > support + 1e-3f)
            {
                bool wasAbove = a.Pos.y > support + 1e-3f;
                a.AirVel -= MatchRules.Gravity * dt;
                float ny = a.Pos.y + a.AirVel * dt;
                if (a.AirVel <= 0f && ny <= support)
                {
                    ny = support;
                    a.AirVel = 0f;
                    if (wasAbove)
                    {
                        Emit("AGENT_LAND", "落地", a.Id, -1, support);
                        if (a.Invisible) Emit("INVIS_SMOKE", "隐身角色落地产生烟雾", a.Id, -1, 0f);
                    }
                }
                a.Pos = new V3(a.Pos.x, ny, a.Pos.z);
            }
            // Grounded is recomputed on every call; ice patches only affect agents with it set.
            a.Grounded = a.Pos.y <= support + 1e-3f;
        }

        /// <summary>
        /// Pushes a circle of radius r out of each solid blocker and then each blocking door, in a
        /// single pass in list order. It skips broken blockers, tables when passTables is set, and
        /// anything SimMath.BlocksAt reports as not blocking at this height.
        /// </summary>
        V3 ResolveCollision(V3 p, float r, bool passTables = false)
        {
            for (int i = 0; i < Map.Blockers.Count; i++)
            {
                Aabb b = Map.Blockers[i];
                if (b.Broken) continue;
                if (passTables && b.Kind == AabbKind.Table) continue; // 桌子低矮，可钻过
                if (!SimMath.BlocksAt(b, p.y)) continue; // 高层体不拦低处角色
                p = SimMath.ResolveCircleAabb(p, r, b);
            }
            // 门：closed=阻挡
            for (int i = 0; i < Doors.Count; i++)
            {
                Door d = Doors[i];
                if (!d.Blocking) continue;
                Aabb rect = d.Spot.Rect;
                if (!SimMath.BlocksAt(rect, p.y)) continue;
                p = SimMath.ResolveCircleAabb(p, r, rect);
            }
            return p;
        }

        /// <summary>角色互不穿模：同层且距离 &lt; 半径和 时沿拉开方向挤开。</summary>
        V3 ResolveAgentOverlap(Agent mover, V3 p, float r)
        {
            for (int i = 0; i < Agents.Count; i++)
            {
                Agent o = Agents[i];
                if (o.Id == mover.Id) continue;
                if (o.State == AgentState.Escaped || o.State == AgentState.Eliminated ||
                    o.State == AgentState.Carried || o.State == AgentState.Bound) continue;
                if (Math.Abs(o.Pos.y - p.y) > 0.6f) continue;
                float orr = o.IsCat ? 0.55f : 0.4f;
                V3 away = new V3(p.x - o.Pos.x, 0f, p.z - o.Pos.z);
                float dist = away.PlanarMagnitude;
                float minD = r + orr;
                if (dist >= minD || dist < 1e-4f) continue;
                V3 n = away.PlanarNormalized;
                p = new V3(o.Pos.x + n.x * minD, p.y, o.Pos.z + n.z * minD);
            }
            return p;
        }

        // ---------- 交互目标 ----------

        /// <summary>
        /// 这几类目标（扛着奶酪、拾道具、救火箭、扶队友、搬/推奶酪、钻鼠窝）优先吃 F；
        /// 如果同时也有门在范围里，这次 F 不去开关门。
        /// </summary>
        bool ObjectTargetNear(Agent a)
        {
            // Holding cheese alone counts as an object target, so a rat carrying cheese never
            // toggles a door with F.
            if (a.CarriedCheeseId >= 0) return true;
            if (GroundedItemNear(a.Pos, MatchRules.ItemPickupRadius) != null) return true;
            if (RescueTargetNear(a.Pos)) return true;
            if (ReviveTargetNear(a.Pos)) return true;
            if (GroundedCheeseNear(a.Pos, MatchRules.CheesePickupRadius) != null) return true;
            if (InsertedCheeseNear(a.Pos, MatchRules.CheesePushRadius) != null) return true;
            // A nest hole only counts when the agent is also inside the nest area.
            if (Map.IsInNest(a.Pos) && NearestHoleNear(a.Pos, MatchRules.NestEnterRadius, HoleKind.Nest) != null) return true;
            return false;
        }

        /// <summary>
        /// Used by the scout phase, so that pressing F near any object or door does not deploy a
        /// mechanical mouse.
        /// </summary>
        bool InteractTargetNear(Agent a)
        {
            if (ObjectTargetNear(a)) return true;
            return NearestDoorNear(a.Pos, MatchRules.DoorInteractRadius) != null;
        }

        /// <summary>有倒地老鼠在 F 范围内（救起队友）。算有效交互目标。</summary>
        bool ReviveTargetNear(V3 pos)
        {
            for (int i = 0; i < Agents.Count; i++)
            {
                Agent v = Agents[i];
                if (!v.IsRat || v.State != AgentState.Downed) continue;
                if (Near(pos, v.Pos) <= MatchRules.RescueRadius) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the nearest unbroken door within radius on the same layer. On an exact tie the
        /// later door in the list wins, because the comparison is inclusive.
        /// </summary>
        Door NearestDoorNear(V3 pos, float radius)
        {
            Door best = null;
            float bestD = radius;
            for (int i = 0; i < Doors.Count; i++)
            {
                Door d = Doors[i];
                if (d.Broken) continue;
                float dist = Near(pos, d.Pos);
                if (dist <= bestD) { bestD = dist; best = d; }
            }
            return best;
        }

        /// <summary>每次按 F 切换开关；开关次数达到上限后损坏并保持开启。</summary>
        void TickDoors(float dt)
        {
            if (Doors.Count == 0) return;
            for (int i = 0; i < Doors.Count; i++)
            {
                Door d = Doors[i];
                if (d.Broken) continue;
                // For each door, the first agent in Agents order who can act, pressed F, has this
                // door as its nearest door and has no higher-priority object target toggles it.
                // Requiring the door to be the agent's nearest means one press never toggles two
                // doors. Only one agent's press counts per door per tick.
                Agent actor = null;
                for (int p = 0; p < Agents.Count; p++)
                {
                    Agent a = Agents[p];
                    if (!a.CanAct || !_cmds[p].InteractPressed) continue;
                    if (Near(a.Pos, d.Pos) > MatchRules.DoorInteractRadius) continue;
                    if (NearestDoorNear(a.Pos, MatchRules.DoorInteractRadius) != d) continue;
                    if (ObjectTargetNear(a)) continue; // 这次按 F 归给搬奶酪/推奶酪/拾道具等
                    actor = a; break;
                }
                if (actor != null) ToggleDoor(d, actor);
            }
        }

        /// <summary>
        /// Every press counts toward UseCount. With DoorBreakKeepsOpen set and a limit of N,
        /// presses 1 to N-1 flip the door, and press N breaks it permanently open without flipping
        /// it.
        /// </summary>
        void ToggleDoor(Door d, Agent who)
        {
            int actorId = who != null ? who.Id : -1;
            d.UseCount++;
            if (MatchRules.DoorBreakKeepsOpen && d.UseCount >= MatchRules.DoorUseLimit)
            {
                d.Broken = true;      // 卡死保持开启，不再响应按 F
                d.Open = true;
                Emit("DOOR_BROKEN", "门 #" + d.Id + " 已开关 " + d.UseCount + " 次损坏，保持开启", actorId, d.Id, d.UseCount);
                return;
            }
            d.Open = !d.Open;
            Emit(d.Open ? "DOOR_OPEN" : "DOOR_CLOSE",
                (d.Open ? "打开" : "关闭") + "门 #" + d.Id + "（" + d.Spot.RoomA + " ↔ " + d.Spot.RoomB +
                " · 已开关 " + d.UseCount + "/" + MatchRules.DoorUseLimit + "）", actorId, d.Id, d.UseCount);
        }

        void TickScout(float dt)
        {
            // Only the Scout phase runs the mechanical mouse.
            if (Phase != MatchPhase.Scout) return;
            for (int i = 0; i < Agents.Count; i++)
            {
                Agent a = Agents[i];
                if (!a.IsRat) continue;
                AgentCommand cmd = _cmds[i];
                // Deploying needs F, no interact target in reach, no mouse already out, a finished
                // cooldown and an Active rat. The mouse starts at the owner's position, and the
                // cooldown starts on deploy.
                if (cmd.InteractPressed && !InteractTargetNear(a) &&
                    !a.MechMouseDeployed && a.MechMouseCdLeft <= 0f && a.State == AgentState.Active)
                {
                    a.MechMouseDeployed = true; a.MechMouseAlive = true;
                    a.MechMousePos = a.Pos; a.MechMouseExpCakeId = -1;
                    a.MechMouseCdLeft = MatchRules.MechMouseCooldown;
                    Emit("MECH_DEPLOY", "机械鼠投放", a.Id);
                    // Continuing here keeps the same press from also recalling the freshly
                    // deployed mouse. On a later tick, a press with the mouse out recalls it.
                    continue;
                }
                if (cmd.InteractPressed && a.MechMouseDeployed && a.State == AgentState.Active)
                {
                    RecallMechMouse(a, true);
                }
                // A mouse without a cake picks up the first uncollected cake, in list order,
                // within 1.6 on its layer. Setting Collected takes the cake off the ground while
                // the mouse carries it.
                if (a.MechMouseDeployed && a.MechMouseAlive && a.MechMouseExpCakeId < 0)
                {
                    for (int e = 0; e < ExpCakes.Count; e++)
                    {
                        if (ExpCakes[e].Collected) continue;
                        if (Near(ExpCakes[e].Pos, a.MechMousePos) <= 1.6f)
                        {
                            ExpCakes[e].Collected = true;
                            ExpCakes[e].CarrierMechMouseOf = a.Id;
                            a.MechMouseExpCakeId = ExpCakes[e].Id;
                            Emit("EXP_PICKUP", "机械鼠拾取经验蛋糕", a.Id, ExpCakes[e].Id);
                            break;
                        }
                    }
                }
                // The cat's claw hits a mouse here by distance only, with no facing cone. A hit
                // sets the hit cooldown and grants ExpCakeCatExp; because the cooldown is then
                // non-zero, at most one mouse is destroyed per tick. A carried cake stays
                // Collected but not Delivered, so it is lost.
                Agent cat = Cat;
                if (cat.ClawCdLeft <= 0f && _cmds[cat.Id].AttackPressed && a.MechMouseAlive &&
                    Near(cat.Pos, a.MechMousePos) <= MatchRules.ClawRange)
                {
                    a.MechMouseAlive = false; a.MechMouseDeployed = false;
                    cat.ClawCdLeft = MatchRules.ClawCooldownHit;
                    cat.Exp += MatchRules.ExpCakeCatExp;
                    if (a.MechMouseExpCakeId >= 0)
                    {
                        ExpCake ec = ExpCakes[a.MechMouseExpCakeId];
                        ec.Collected = true; ec.CarrierMechMouseOf = -1; ec.Delivered = false;
                        a.MechMouseExpCakeId = -1;
                    }
                    Emit("MECH_DESTROYED", "机械鼠被击毁，携带资源丢失", cat.Id, a.Id);
                }
            }
        }

        /// <summary>
        /// Both callers pass true, so a recalled mouse always banks its cake: ExpCakeRatExp goes
        /// into the shared pool once per cake.
        /// </summary>
        void RecallMechMouse(Agent owner, bool bankExpCake)
        {
            if (!owner.MechMouseDeployed) return;
            owner.MechMouseDeployed = false; owner.MechMouseAlive = false;
            if (bankExpCake && owner.MechMouseExpCakeId >= 0)
            {
                ExpCake ec = ExpCakes[owner.MechMouseExpCakeId];
                ec.Delivered = true; ec.CarrierMechMouseOf = owner.Id;
                RatExpPool += MatchRules.ExpCakeRatExp;
                Emit("EXP_BANKED", "经验蛋糕回收", owner.Id, ec.Id, MatchRules.ExpCakeRatExp);
            }
            owner.MechMouseExpCakeId = -1;
        }

        /// <summary>有绑着老鼠的火箭在 F 范围内（救援）。算有效交互目标。</summary>
        bool RescueTargetNear(V3 pos)
        {
            // Rockets that are Gone or not Busy are skipped.
            for (int i = 0; i < Rockets.Count; i++)
            {
                Rocket r = Rockets[i];
                if (r.Gone || !r.Busy) continue;
                if (Near(pos, r.Pos) <= MatchRules.RescueRadius) return true;
            }
            return false;
        }

        // ============================ 奶酪 ============================

        void TickCheeseCarry(float dt)
        {
            for (int i = 0; i < Agents.Count; i++)
            {
                Agent a = Agents[i];
                AgentCommand cmd = _cmds[i];
                // Anything other than an Active rat loses its cheese pickup and push state every
                // tick, so being downed, carried or bound cancels that work.
                if (!a.IsRat || a.State != AgentState.Active) { a.PickupCheeseId = -1; a.CheesePickupProgress = 0f; a.PushingCheeseId = -1; continue; }
                if (a.HardLocked) { a.PickupCheeseId = -1; a.CheesePickupProgress = 0f; a.PushingCheeseId = -1; continue; }

                // While carrying, the use-item press drops the cheese, and F during Transport
                // places it into the nearest empty field hole in reach. The carrier never starts a
                // new pickup or push in the same tick.
                if (a.CarriedCheeseId >= 0)
                {
                    a.PickupCheeseId = -1; a.CheesePickupProgress = 0f;
                    if (cmd.UseItemPressed)
                    {
                        // Dropping uses the use-item button and takes the press, so TickProjectiles
                        // never also throws or lights the hand item with it.
                        DropCheese(a);
                        _cmds[i].UseItemPressed = false;
                    }
                    else if (cmd.InteractPressed && Phase == MatchPhase.Transport)
                    {
                        Hole hole = EmptyHoleNear(a.Pos, MatchRules.CheeseHoleInsertRadius);
                        if (hole != null) PlaceCheeseInto(a, hole);
                    }
                    continue;
                }
                // Outside Transport, no new pickup or push can start and any pending one is
                // dropped.
                if (Phase != MatchPhase.Transport) { a.PickupCheeseId = -1; a.CheesePickupProgress = 0f; a.PushingCheeseId = -1; continue; }
                // 救火箭优先：有绑着老鼠的火箭在 F 范围内就不进奶酪拾取/推进
                if (cmd.InteractPressed && !RescueTargetNear(a.Pos))
                {
                    // A bound teammate's rocket in rescue range takes priority and leaves F to
                    // TickRockets. Otherwise an inserted cheese in push range is chosen before a
                    // grounded one in pickup range. Switching to a different grounded cheese
                    // restarts pickup progress from zero.
                    Cheese insc = InsertedCheeseNear(a.Pos, MatchRules.CheesePushRadius);
                    if (insc != null)
                    {
                        a.PushingCheeseId = insc.Id;
                        a.PickupCheeseId = -1; a.CheesePickupProgress = 0f;
                    }
                    else
                    {
                        Cheese g = GroundedCheeseNear(a.Pos, MatchRules.CheesePickupRadius);
                        if (g != null)
                        {
                            if (a.PickupCheeseId != g.Id) a.CheesePickupProgress = 0f;
                            a.PickupCheeseId = g.Id;
                        }
                    }
                }
                // Once a cheese is chosen, pickup progress grows each tick while the rat stays
                // within range, without F being held. Stepping out of range pauses progress
                // without resetting it. At 1/30 s per tick, a pickup duration of D seconds takes
                // about 30·D ticks.
                if (a.PickupCheeseId >= 0)
                {
                    Cheese c = Cheeses[a.PickupCheeseId];
                    // If the cheese was picked up by someone else or changed state, the attempt is
                    // abandoned.
                    if (c.State != CheeseState.Grounded || c.CarrierId >= 0)
                    {
                        a.PickupCheeseId = -1; a.CheesePickupProgress = 0f;
                        continue;
                    }
                    if (Near(a.Pos, c.Pos) > MatchRules.CheesePickupRadius) continue;
                    a.CheesePickupProgress += dt;
                    if (a.CheesePickupProgress < MatchRules.CheesePickupDuration) continue;
                    c.State = CheeseState.Carried; c.CarrierId = a.Id;
                    a.CarriedCheeseId = c.Id; a.PickupCheeseId = -1; a.CheesePickupProgress = 0f;
                    AddScore(a, MatchRules.ScoreRatPickupCheese, "搬起奶酪");
                    Emit("CHEESE_PICKUP", "扛起奶酪", a.Id, c.Id);
                }
            }
        }

        void DropCheese(Agent a)
        {
            Cheese c = Cheeses[a.CarriedCheeseId];
            // The cheese lands 0.9 ahead of the rat, or at the rat's own position if that point is
            // inside a blocker or a closed door.
            V3 drop = a.Pos + Forward(a.Yaw) * 0.9f;
            if (BlockedAt(drop)) drop = a.Pos;
            c.CarrierId = -1; c.Pos = drop;
            a.CarriedCheeseId = -1;
            // Dropping within insert range of an empty field hole inserts the cheese directly, but
            // unlike PlaceCheeseInto, no rat is set as its pusher.
            Hole hole = EmptyHoleNear(drop, MatchRules.CheeseHoleInsertRadius);
            if (hole != null)
            {
                c.State = CheeseState.Inserted; c.HoleId = hole.Id; hole.CheeseId = c.Id;
            }
            else
            {
                c.State = CheeseState.Grounded; c.HoleId = -1;
            }
            Emit("CHEESE_DROP", "放下奶酪", a.Id, c.Id);
        }

        void PlaceCheeseInto(Agent a, Hole hole)
        {
            Cheese c = Cheeses[a.CarriedCheeseId];
            // The cheese sits 0.6 from the hole, on the side where the rat stands.
            V3 place = hole.Pos + (a.Pos - hole.Pos).PlanarNormalized * 0.6f;
            // 奶酪插进老鼠洞后处于「已插入」状态，不在这里结算；
            // 由 TickCheesePush 在队员靠近并进入推进状态后才开始推进。
            c.State = CheeseState.Inserted; c.HoleId = hole.Id; c.CarrierId = -1;
            c.Pos = place; hole.CheeseId = c.Id;
            a.CarriedCheeseId = -1;
            // The inserting rat becomes the first pusher at once, so pushing can start this same
            // tick in TickCheesePush.
            a.PushingCheeseId = c.Id;
            Emit("CHEESE_INSERT", "奶酪放到老鼠洞旁", a.Id, hole.Id);
        }

        Hole EmptyHoleNear(V3 pos, float radius)
        {
            Hole best = null;
            float bestD = radius;
            for (int i = 0; i < Holes.Count; i++)
            {
                Hole h = Holes[i];
                // Only field holes that hold no cheese and are not yet delivered qualify. The
                // nearest wins, and on equal distance the later hole.
                if (h.Kind != HoleKind.Field || h.CheeseId >= 0 || h.Delivered) continue;
                float d = Near(pos, h.Pos);
                if (d <= bestD) { bestD = d; best = h; }
            }
            return best;
        }

        Cheese InsertedCheeseNear(V3 pos, float radius)
        {
            Cheese best = null;
            float bestD = radius;
            for (int i = 0; i < Cheeses.Count; i++)
            {
                Cheese c = Cheeses[i];
                if (c.State != CheeseState.Inserted) continue;
                float d = Near(pos, c.Pos);
                // Distance counts from whichever is closer, the cheese or its hole, so a rat may
                // push from either side.
                if (c.HoleId >= 0 && c.HoleId < Holes.Count) d = Math.Min(d, Near(pos, Holes[c.HoleId].Pos));
                if (d <= bestD) { bestD = d; best = c; }
            }
            return best;
        }

        Cheese GroundedCheeseNear(V3 pos, float radius)
        {
            Cheese best = null;
            float bestD = radius;
            for (int i = 0; i < Cheeses.Count; i++)
            {
                Cheese c = Cheeses[i];
                if (c.State != CheeseState.Grounded || c.CarrierId >= 0) continue;
                float d = Near(pos, c.Pos);
                if (d <= bestD) { bestD = d; best = c; }
            }
            return best;
        }

        /// <summary>
        /// A point test, not a circle: true when the point lies inside a solid blocker at its
        /// height or inside a blocking door, with a 0.05 margin. Door rectangles here are checked
        /// without the height filter used for blockers.
        /// </summary>
        bool BlockedAt(V3 p, bool passTables = false)
        {
            for (int i = 0; i < Map.Blockers.Count; i++)
            {
                Aabb b = Map.Blockers[i];
                if (b.Broken) continue;
                if (passTables && b.Kind == AabbKind.Table) continue;
                if (!SimMath.BlocksAt(b, p.y)) continue;
                if (b.Contains(p, 0.05f)) return true;
            }
            for (int i = 0; i < Doors.Count; i++)
            {
                Door d = Doors[i];
                if (!d.Blocking) continue;
                if (d.Spot.Rect.Contains(p, 0.05f)) return true;
            }
            return false;
        }

        /// <summary>推进速度按阶段内时间分前慢后快；推进者离开后只是停止推进。</summary>
        void TickCheesePush(float dt)
        {
            if (Phase != MatchPhase.Transport) return;
            // Agents not pushing anything lose their partial score interval.
            for (int i = 0; i < Agents.Count; i++)
                if (Agents[i].PushingCheeseId < 0) Agents[i].PushScoreTimer = 0f;

            // One multiplier applies to the whole phase: the slow one until PushGlobalSlowWindow
            // seconds of Transport have passed, the fast one after.
            float globalMul = PhaseElapsed < MatchRules.PushGlobalSlowWindow ? MatchRules.PushGlobalSlowMul : MatchRules.PushGlobalFastMul;

            for (int h = 0; h < Holes.Count; h++)
            {
                Hole hole = Holes[h];
                if (hole.Kind != HoleKind.Field || hole.CheeseId < 0 || hole.Delivered) continue;
                Cheese c = Cheeses[hole.CheeseId];
                int pushers = 0;
                for (int a2 = 0; a2 < Agents.Count; a2++)
                {
                    Agent a = Agents[a2];
                    // Rats that are not Active, and the cat, are stripped of any push target as
                    // each hole is checked.
                    if (!a.IsRat || a.State != AgentState.Active) { a.PushingCheeseId = -1; continue; }
                    if (a.PushingCheeseId != c.Id) continue;
                    float d = Math.Min(Near(a.Pos, c.Pos), Near(a.Pos, hole.Pos));
                    // Moving farther than CheesePushReleaseRadius from both the cheese and the
                    // hole releases the pusher and resets its score timer.
                    if (d > MatchRules.CheesePushReleaseRadius) { a.PushingCheeseId = -1; a.PushScoreTimer = 0f; continue; }
                    pushers++;
                    a.PushScoreTimer += dt;
                    // Score is paid once per ScorePushInterval of pushing. Subtracting the
                    // interval keeps any leftover time, so no fraction is lost between payouts.
                    if (a.PushScoreTimer >= MatchRules.ScorePushInterval)
                    {
                        a.PushScoreTimer -= MatchRules.ScorePushInterval;
                        AddScore(a, MatchRules.ScoreRatPushPerSec, "推奶酪");
                    }
                }
                if (pushers == 0) continue;
                // Progress grows linearly with the number of pushers. With a base of 2 per second,
                // a multiplier of 1 and two pushers, it rises 4 per second and reaches 100 after
                // 25 seconds.
                hole.Progress += MatchRules.PushRateBase * globalMul * pushers * dt;
                if (hole.Progress >= 100f)
                {
                    hole.Progress = 100f; hole.Delivered = true; hole.CheeseId = -1;
                    c.State = CheeseState.Delivered;
                    for (int a2 = 0; a2 < Agents.Count; a2++) if (Agents[a2].PushingCheeseId == c.Id) Agents[a2].PushingCheeseId = -1;
                    DeliveredCheese++;
                    // The first three deliveries pay ExpPushFirst3 and later ones pay
                    // ExpPushLast2. The payout is multiplied by the alive rat count (at least 1),
                    // because TickExp divides the pool by that count.
                    float payout = DeliveredCheese <= 3 ? MatchRules.ExpPushFirst3 : MatchRules.ExpPushLast2;
                    RatExpPool += payout * Math.Max(1, AliveRatCount);
                    Emit("CHEESE_DELIVERED", "奶酪推入完成 #" + DeliveredCheese, -1, hole.Id, payout);
                    // Cheeses appear one at a time: the next one spawns only when the previous one
                    // is delivered, until CheeseCount exist.
                    SpawnNextCheese();
                }
            }
        }

        /// <summary>
        /// 被猫抱着的老鼠按 F 挣扎，面板按固定步长累加，满后挣脱。
        /// </summary>
        void TickGrabStruggle(float dt)
        {
            for (int i = 0; i < Agents.Count; i++)
            {
                Agent r = Agents[i];
                if (r.State != AgentState.Carried) continue;
                Agent cat = Find(r.CarriedByAgentId);
                // If the captor is gone or no longer Active, the rat is simply set back to Active
                // where it is, with no escape bonuses.
                if (cat == null || cat.State != AgentState.Active)
                {
                    r.CarriedByAgentId = -1; r.GrabStrugglePct = 0;
                    r.State = AgentState.Active;
                    if (cat != null) cat.CarriedAgentId = -1;
                    Emit("RAT_GRAB_RELEASED", "猫失去控制，老鼠自行落地", r.Id, cat != null ? cat.Id : -1);
                    continue;
                }
                AgentCommand cmd = _cmds[i];
                // Each tick with F held adds one fixed step; the struggle never decays.
                if (!cmd.InteractPressed) continue; // 老鼠用 F 挣扎
                int oldPct = r.GrabStrugglePct;
                r.GrabStrugglePct += MatchRules.GrabStruggleStepPct;
                if (r.GrabStrugglePct > MatchRules.GrabStruggleFullPct)
                    r.GrabStrugglePct = MatchRules.GrabStruggleFullPct;
                // Emits one event for each quarter mark the bar crosses this tick. With a full
                // value of 100 and a step of 10, moving from 20 to 30 emits the 25 mark.
                for (int m = 1; m <= 3; m++)
                {
                    int th = MatchRules.GrabStruggleFullPct * m / 4;
                    if (oldPct < th && r.GrabStrugglePct >= th)
                        Emit("GRAB_STRUGGLE", "挣扎 " + th + "%", r.Id, cat.Id, th);
                }
                if (r.GrabStrugglePct >= MatchRules.GrabStruggleFullPct)
                    BreakFreeFromGrab(r, cat);
            }
        }

        /// <summary>面板满后挣脱 → 获得一段无敌 + 一段加速。</summary>
        void BreakFreeFromGrab(Agent r, Agent captor)
        {
            r.GrabStrugglePct = 0;
            r.CarriedByAgentId = -1;
            r.State = AgentState.Active;
            r.InvulnLeft = MatchRules.GrabEscapeInvulnDuration;
            r.SpeedBoostLeft = MatchRules.GrabEscapeSpeedDuration;
            r.RescueProgress = 0f;
            r.PickupCheeseId = -1;
            r.PushingCheeseId = -1;
            r.ReviveTargetId = -1;
            r.Pos = GrabEscapeSpot(captor, r.Pos);
            captor.CarriedAgentId = -1;
            AddScore(r, MatchRules.ScoreStruggle, "挣脱猫爪");
            Emit("RAT_GRAB_ESCAPED", "挣脱猫爪（5s 无敌 + 8s 加速）", r.Id, captor.Id);
        }

        /// <summary>优先把老鼠放在猫周围的空位，找不到再把原位置挤出阻挡体。</summary>
        V3 GrabEscapeSpot(Agent captor, V3 fallback)
        {
            // Tries eight points around the captor at 45-degree steps, starting along +x, at
            // GrabEscapeOffset distance and at the captor's height. The first point not inside a
            // blocker (tables passable) wins.
            for (int k = 0; k < 8; k++)
            {
                double ang = k * Math.PI / 4.0;
                V3 cand = new V3(captor.Pos.x + (float)Math.Cos(ang) * MatchRules.GrabEscapeOffset,
                                 captor.Pos.y,
                                 captor.Pos.z + (float)Math.Sin(ang) * MatchRules.GrabEscapeOffset);
                if (!BlockedAt(cand, passTables: true)) return cand;
            }
            return ResolveCollision(fallback, 0.4f, passTables: true);
        }

        // ============================ 交互（战斗）============================

        void TickInteraction(float dt)
        {
            for (int i = 0; i < Agents.Count; i++)
            {
                Agent a = Agents[i];
                AgentCommand cmd = _cmds[i];
                if (a.IsCat) { TickCatInteraction(a, cmd, dt); continue; }

                // 老鼠互救倒地队友
                if (a.State == AgentState.Active)
                {
                    // A new revive target is picked only when the rat has none: the first downed
                    // teammate in agent order within RescueRadius on the same layer.
                    if (cmd.InteractPressed && a.ReviveTargetId < 0)
                    {
                        for (int k = 0; k < Agents.Count; k++)
                        {
                            Agent v = Agents[k];
                            if (!v.IsRat || v.State != AgentState.Downed || v.Id == a.Id) continue;
                            if (Near(a.Pos, v.Pos) > MatchRules.RescueRadius) continue;
                            a.ReviveTargetId = v.Id;
                            break;
                        }
                    }
                    if (a.ReviveTargetId >= 0)
                    {
                        Agent v = Find(a.ReviveTargetId);
                        if (v == null || v.State != AgentState.Downed || Near(a.Pos, v.Pos) > MatchRules.RescueRadius)
                        {
                            a.ReviveTargetId = -1;
                        }
                        else
                        {
                            // Progress is stored on the downed rat and each reviver adds dt, so
                            // two rats reviving the same teammate finish in half the time. F need
                            // not be held after the target is chosen.
                            v.RescueProgress += dt;
                            if (v.RescueProgress >= MatchRules.RescueDuration)
                            {
                                // Revived rats come back with Hp 0, as with a self-revive.
                                v.State = AgentState.Active; v.Hp = 0f; v.RescueProgress = 0f;
                                a.ReviveTargetId = -1;
                                AddScore(a, MatchRules.ScoreRatRescue, "救起队友");
                                Emit("RAT_REVIVED", "队友扶起倒地老鼠", a.Id, v.Id);
                            }
                        }
                    }
                }

                // 墙缝期：活着的老鼠走到已破坏的墙缝旁即逃生
                if (Phase == MatchPhase.Rift && a.State == AgentState.Active)
                {
                    // Only rats get here, because the cat branch continues earlier. Any Active rat
                    // within RiftHoleRadius of a broken rift escapes at once.
                    for (int r = 0; r < Rifts.Count; r++)
                    {
                        Rift rf = Rifts[r];
                        if (!rf.Broken) continue;
                        if (Near(a.Pos, rf.Pos) > MatchRules.RiftHoleRadius) continue;
                        a.State = AgentState.Escaped;
                        AddScore(a, MatchRules.ScoreRatEscape, "逃离成功");
                        Emit("RAT_ESCAPED", "老鼠从墙缝逃生", a.Id, rf.Id);
                        break;
                    }
                }
            }
        }

        void ReleaseFromTrap(Agent a, string evt, string reason)
        {
            // Any release consumes the trap (Gone). The trap's caught Id is cleared only if it
            // still points at this agent.
            if (a == null || a.TrapId < 0) return;
            int tid = a.TrapId;
            a.TrapId = -1;
            a.TrapStruggle = 0f;
            if (tid >= 0 && tid < Traps.Count)
            {
                Trap tr = Traps[tid];
                if (tr.CaughtAgentId == a.Id) tr.CaughtAgentId = -1;
                tr.Gone = true;
            }
            Emit(evt, reason, a.Id, tid, 0f);
        }

        void TickCatInteraction(Agent cat, AgentCommand cmd, float dt)
        {
            if (cat.State != AgentState.Active) return;
            // Losing the ability to act cancels an in-progress bind with an event, and skips claw
            // and grab for this tick.
            if (!cat.CanAct) { CancelBind(cat, "猫失去行动能力，绑定中断"); return; }

            // 爪刀：瞄准锥内最近可击老鼠；落空用空挥冷却，命中用命中冷却
            if (cmd.AttackPressed && cat.ClawCdLeft <= 0f && cat.CarriedAgentId < 0)
            {
                // The cat cannot claw while carrying a rat. The miss cooldown is set up front and
                // replaced by the hit cooldown only if damage lands, so a hit blocked by
                // invulnerability keeps the miss cooldown.
                cat.ClawCdLeft = MatchRules.ClawCooldownMiss;
                if (cmd.Aim.SqrMagnitude > 1e-4f) cat.Yaw = YawOf(cmd.Aim);
                Agent target = null;
                // AttackTargetId holds an agent Id plus one, so zero means no forced target. A
                // forced target outside the cone or not clawable makes the swing go to the table
                // check or miss, rather than falling back to auto-targeting.
                if (cmd.AttackTargetId > 0)
                {
                    // 指定目标（agentId+1）必须仍在锥内，否则按空挥
                    Agent forced = Find(cmd.AttackTargetId - 1);
                    if (forced != null && IsClawable(forced) && InClawCone(cat, forced.Pos)) target = forced;
                }
                else
                {
                    // Auto-targeting takes the nearest clawable rat inside the cone on the cat's
                    // layer.
                    float best = float.MaxValue;
                    for (int i = 0; i < Agents.Count; i++)
                    {
                        Agent v = Agents[i];
                        if (!IsClawable(v)) continue;
                        if (!InClawCone(cat, v.Pos)) continue;
                        float d = Near(cat.Pos, v.Pos);
                        if (d < best) { best = d; target = v; }
                    }
                }
                if (target != null)
                {
                    if (target.Invulnerable)
                    {
                        Emit("CLAW_BLOCKED", "爪刀被无敌挡下", cat.Id, target.Id);
                    }
                    else
                    {
                        cat.ClawCdLeft = MatchRules.ClawCooldownHit;
                        // A hit cancels the target's push, revive, pickup and rescue progress and
                        // subtracts damage directly from Hp, bypassing ApplyDamage. The cat gets
                        // 200 exp per hit, and another 200 when the hit downs an Active rat. A
                        // Downed rat that is hit again only loses more Hp.
                        float dmg = RollClawDamage(target);
                        target.PushingCheeseId = -1; target.ReviveTargetId = -1;
                        target.PickupCheeseId = -1; target.CheesePickupProgress = 0f;
                        target.RescueProgress = 0f;
                        target.Hp -= dmg;
                        cat.Exp += 200f; // 击中
                        if (target.Hp <= 0f && target.State == AgentState.Active) { Down(target, cat.Id); cat.Exp += 200f; }
                        Emit("CLAW_HIT", "爪刀命中", cat.Id, target.Id, dmg);
                    }
                }
                else
                {
                    // With no rat to hit, the nearest intact table in the cone takes the blow;
                    // otherwise the swing is a plain miss.
                    TableBlock tb = TableInClawCone(cat);
                    if (tb != null) DamageTable(tb, cat);
                    else Emit("CLAW_MISS", "爪刀落空", cat.Id, -1);
                }
            }

            // 抱起虚弱老鼠；抱起即脱离老鼠夹
            if (cmd.InteractPressed && cat.CarriedAgentId < 0)
            {
                // The cat picks up the first downed rat in agent order within GrabRadius on its
                // layer. The rat leaves any trap, and returning here skips TickBind for this tick.
                for (int i = 0; i < Agents.Count; i++)
                {
                    Agent r = Agents[i];
                    if (!r.IsRat || r.State != AgentState.Downed) continue;
                    if (Near(cat.Pos, r.Pos) > MatchRules.GrabRadius) continue;
                    cat.CarriedAgentId = r.Id; r.CarriedByAgentId = cat.Id;
                    r.State = AgentState.Carried; r.CarriedCheeseId = -1; r.GrabStrugglePct = 0;
                    ReleaseFromTrap(r, "TRAP_RELEASE", "被猫抱起，脱离老鼠夹");
                    cat.Exp += 200f;
                    AddScore(cat, MatchRules.ScoreCatGrab, "抓住老鼠");
                    Emit("RAT_GRABBED", "抱起虚弱老鼠", cat.Id, r.Id);
                    return;
                }
            }

            // 绑定阶段
            TickBind(cat, cmd, dt);
        }

        /// <summary>绑定半径内的第一个可用火箭。</summary>
        Rocket RocketInBindRange(Agent cat)
        {
            // Returns the first usable rocket in list order within BindRadius, not the nearest
            // one.
            for (int i = 0; i < Rockets.Count; i++)
            {
                Rocket r = Rockets[i];
                if (!r.Usable) continue;
                if (Near(cat.Pos, r.Pos) > MatchRules.BindRadius) continue;
                return r;
            }
            return null;
        }

        void TickBind(Agent cat, AgentCommand cmd, float dt)
        {
            // Without a carried rat, any bind is cancelled silently.
            if (cat.CarriedAgentId < 0) { CancelBind(cat, null); return; }

            // 按 F 开始绑，之后须停留在火箭旁
            if (cmd.InteractPressed && cat.BindingRocketId < 0)
            {
                Rocket r = RocketInBindRange(cat);
                if (r != null) { cat.BindingRocketId = r.Id; cat.BindProgress = 0f; Emit("RAT_BIND_START", "开始绑定火箭（" + MatchRules.RocketBindDuration.ToString("F0") + "s）", cat.Id, cat.CarriedAgentId, MatchRules.RocketBindDuration); }
            }
            // After F starts the bind, progress accrues on every tick the cat stays in range of a
            // usable rocket, with no need to hold F. Leaving range resets progress, so a restart
            // begins from zero.
            if (cat.BindingRocketId < 0) return;

            Rocket target = (cat.BindingRocketId >= 0 && cat.BindingRocketId < Rockets.Count) ? Rockets[cat.BindingRocketId] : null;
            if (target == null || !target.Usable || Near(cat.Pos, target.Pos) > MatchRules.BindRadius)
            {
                CancelBind(cat, "离开火箭范围，绑定中断");
                return;
            }

            cat.BindProgress += dt;
            if (cat.BindProgress < MatchRules.RocketBindDuration) return;
            BindRatToRocket(cat, target);
        }

        void CancelBind(Agent cat, string reason)
        {
            // A null or empty reason cancels without an event.
            if (cat == null || cat.BindingRocketId < 0) return;
            int rat = cat.CarriedAgentId;
            cat.BindingRocketId = -1;
            cat.BindProgress = 0f;
            if (!string.IsNullOrEmpty(reason))
                Emit("RAT_BIND_CANCEL", reason, cat.Id, rat);
        }

        void BindRatToRocket(Agent cat, Rocket rocket)
        {
            Agent rat = Find(cat.CarriedAgentId);
            if (rat == null || !rocket.Usable) { CancelBind(cat, "目标已失效，绑定取消"); return; }
            // A rocket's timer is set to RocketInitialTimer the first time it is used, and each
            // bind then subtracts RocketBindPenalty, floored at zero. With an initial 30 s and a
            // penalty of 10 s, the first bind leaves 20 s. A later bind on the same rocket starts
            // from whatever remains, minus another 10.
            if (!rocket.TimerStarted) { rocket.Timer = MatchRules.RocketInitialTimer; rocket.TimerStarted = true; }
            rocket.Timer = Math.Max(0f, rocket.Timer - MatchRules.RocketBindPenalty);
            rocket.BoundAgentId = rat.Id;
            rat.State = AgentState.Bound; rat.BoundRocketId = rocket.Id; rat.CarriedByAgentId = -1;
            rat.GrabStrugglePct = 0; rat.StruggleHeld = false; rat.RescueProgress = 0f;
            // The bound rat gets a fixed number of struggles, and any teammates rescuing from this
            // rocket are cleared.
            rat.RocketStruggleLeft = MatchRules.RocketStruggleTimes;
            rat.RocketStruggleProgress = 0f;
            for (int q = 0; q < Agents.Count; q++) if (Agents[q].RescuingRocketId == rocket.Id) Agents[q].RescuingRocketId = -1;
            cat.CarriedAgentId = -1; cat.BindingRocketId = -1; cat.BindProgress = 0f;
            cat.Exp += 200f;
            AddScore(cat, MatchRules.ScoreCatBind, "绑上火箭");
            AddScore(rat, MatchRules.ScoreRatBound, "被绑上火箭");
            Emit("RAT_BOUND", "绑定至火箭", cat.Id, rat.Id, rocket.Timer);
        }

        void Down(Agent r, int sourceId = -1)
        {
            r.State = AgentState.Downed;
            // Downing a rat scores for the source only if that source is the cat.
            if (!r.IsCat) { var cat = Find(sourceId); if (cat != null && cat.IsCat) AddScore(cat, MatchRules.ScoreCatDown, "击倒老鼠"); }
            r.DownedLeft = r.IsCat ? MatchRules.CatDownedStun : MatchRules.RatDownedDuration;
            // Being downed cancels stun, slide and all cheese, revive and rescue work.
            r.StunLeft = 0f; r.SlideLeft = 0f; r.SlideDir = V3.Zero; r.RescueProgress = 0f; r.RescuingRocketId = -1; r.ReviveTargetId = -1; r.PushingCheeseId = -1;
            r.PickupCheeseId = -1; r.CheesePickupProgress = 0f;
            // A carried cheese falls to the ground at the downed agent's position.
            if (r.CarriedCheeseId >= 0)
            {
                Cheese c = Cheeses[r.CarriedCheeseId];
                c.State = CheeseState.Grounded; c.CarrierId = -1; c.Pos = r.Pos; r.CarriedCheeseId = -1;
            }
            if (r.Invisible)
            {
                // A downed rat keeps a fraction (1 - InvisibilityDownCut) of its remaining
                // invisibility. A downed cat loses all of it, and a rat that downed the cat loses
                // its own invisibility too.
                if (r.IsCat) r.InvisibleLeft = 0f; // 猫虚弱时直接丢失隐身
                else r.InvisibleLeft *= (1f - MatchRules.InvisibilityDownCut);
            }
            if (r.IsCat)
            {
                Agent rat = Find(sourceId);
                if (rat != null && rat.IsRat && rat.Invisible) rat.InvisibleLeft = 0f;
            }
            if (r.IsCat) Emit("CAT_DOWNED", "猫进入虚弱", sourceId, r.Id, MatchRules.CatDownedStun);
            else Emit("RAT_DOWNED", "老鼠进入虚弱倒地", sourceId, r.Id, MatchRules.RatDownedDuration);
        }

        void TickNest(float dt)
        {
            // The nest works only after NestOpen, which depends on total elapsed time.
            if (!NestOpen) return;
            for (int i = 0; i < Agents.Count; i++)
            {
                Agent a = Agents[i];
                if (!(a.IsRat && a.State == AgentState.Active)) continue;
                if (!Map.IsInNest(a.Pos)) continue;
                if (!(a.CanAct && _cmds[i].InteractPressed)) continue;
                // A rat in the nest pressing F near a nest hole is moved straight onto a field
                // hole's stand position, facing out along the hole's Facing, with all movement and
                // work state cleared.
                if (NearestHoleNear(a.Pos, MatchRules.NestEnterRadius, HoleKind.Nest) == null) continue;

                Hole h = PickFieldExit();
                if (h == null) continue;
                a.Pos = h.Pos;
                a.Velocity = V3.Zero;
                a.AirVel = 0f;
                a.Grounded = true;
                a.Yaw = YawOf(h.Facing);
                a.PushingCheeseId = -1; a.PickupCheeseId = -1; a.CheesePickupProgress = 0f;
                a.RescuingRocketId = -1; a.ReviveTargetId = -1;
                NestExitCount++;
                Emit("NEST_EXIT", "老鼠从鼠窝钻出 → 老鼠洞 #" + h.Id, a.Id, h.Id);
            }
        }

        Hole NearestHoleNear(V3 pos, float radius, HoleKind kind)
        {
            Hole best = null;
            float bestD = radius;
            for (int i = 0; i < Holes.Count; i++)
            {
                Hole h = Holes[i];
                if (h.Kind != kind) continue;
                float d = Near(pos, h.Pos);
                if (d <= bestD) { bestD = d; best = h; }
            }
            return best;
        }

        Hole PickFieldExit()
        {
            // Candidates are the field holes not yet delivered; if all of them are delivered,
            // every field hole becomes a candidate instead. anyEmpty records which rule applied,
            // so the selection loop below filters the same way.
            int candidates = 0;
            for (int i = 0; i < Holes.Count; i++)
                if (Holes[i].Kind == HoleKind.Field && !Holes[i].Delivered) candidates++;
            bool anyEmpty = candidates > 0;
            if (!anyEmpty)
            {
                for (int i = 0; i < Holes.Count; i++) if (Holes[i].Kind == HoleKind.Field) candidates++;
            }
            if (candidates == 0) return null;
            // The random draw is scaled to the candidate count. With three candidates, a draw of
            // 0.7 gives 2, the third eligible hole in list order. The clamp guards against a draw
            // that maps to the count itself.
            int pick = (int)(_nestRng.Next01() * candidates);
            if (pick >= candidates) pick = candidates - 1;
            int seen = 0;
            for (int i = 0; i < Holes.Count; i++)
            {
                Hole h = Holes[i];
                if (h.Kind != HoleKind.Field) continue;
                if (anyEmpty && h.Delivered) continue;
                if (seen++ == pick) return h;
            }
            return null;
        }

        // ============================ 火箭 ============================

        void TickRockets(float dt)
        {
            for (int i = 0; i < Rockets.Count; i++)
            {
                Rocket r = Rockets[i];
                // Only rockets that are not Gone and are Busy advance. A bound Id that no longer
                // resolves frees the rocket.
                if (r.Gone || !r.Busy) continue;
                Agent bound = Find(r.BoundAgentId);
                if (bound == null) { r.BoundAgentId = -1; continue; }

                float fuel = 1f;
                // During the rift phase the fuse burns RiftPhaseRocketAccel times faster.
                if (Phase == MatchPhase.Rift) fuel *= MatchRules.RiftPhaseRocketAccel;
                r.Timer -= dt * fuel;

                // When the timer runs out, the rat is eliminated, the rocket is removed for good
                // and rescuers are cleared. The cat gets 800 exp plus the launch score.
                if (r.Timer <= 0f)
                {
                    r.Timer = 0f;
                    bound.State = AgentState.Eliminated; bound.BoundRocketId = -1;
                    bound.RescueProgress = 0f; bound.RocketStruggleLeft = 0; bound.RocketStruggleProgress = 0f;
                    for (int k = 0; k < Agents.Count; k++) if (Agents[k].RescuingRocketId == r.Id) Agents[k].RescuingRocketId = -1;
                    r.BoundAgentId = -1;
                    r.Gone = true;
                    Cat.Exp += 800f; // 放飞淘汰
                    AddScore(Cat, MatchRules.ScoreCatLaunch, "放飞老鼠");
                    AddScore(bound, MatchRules.ScoreRatLaunched, "被放飞");
                    Emit("RAT_ELIMINATED", "放飞完成，老鼠被淘汰", Cat.Id, bound.Id);
                    Emit("ROCKET_GONE", "火箭使用完毕，从场景移除", Cat.Id, r.Id);
                    continue;
                }

                // 被绑者挣扎：每次成功给倒计时加时，次数有限
                if (bound.RocketStruggleLeft > 0 && !bound.Stunned)
                {
                    // A struggle begins on an F press when none is running, then continues by
                    // itself each tick until RocketStruggleDuration. It then adds a random bonus
                    // from _rocketRng to the timer and uses up one of the rat's struggles. Being
                    // stunned pauses it.
                    if (_cmds[bound.Id].InteractPressed && bound.RocketStruggleProgress <= 0f)
                    {
                        bound.RocketStruggleProgress = dt;
                        Emit("ROCKET_STRUGGLE_START", "被绑者开始挣扎（还剩 " + bound.RocketStruggleLeft + " 次）", bound.Id, r.Id);
                    }
                    else if (bound.RocketStruggleProgress > 0f)
                    {
                        bound.RocketStruggleProgress += dt;
                    }
                    if (bound.RocketStruggleProgress >= MatchRules.RocketStruggleDuration)
                    {
                        bound.RocketStruggleProgress = 0f;
                        bound.RocketStruggleLeft--;
                        float gain = _rocketRng.Range(MatchRules.RocketStruggleBonusMin, MatchRules.RocketStruggleBonusMax);
                        r.Timer += gain;
                        AddScore(bound, MatchRules.ScoreStruggle, "火箭上挣扎成功");
                        Emit("ROCKET_STRUGGLE_DONE", "挣扎成功：倒计时 +" + gain.ToString("F1") + "s", bound.Id, r.Id, gain);
                    }
                }

                // 队友救援：靠近火箭按 F 开始，离开范围则中断
                int rescuer = -1;
                // Each teammate who can act either keeps rescuing, loses the rescue on leaving
                // range (optionally resetting progress), or starts one with F in range. Only the
                // first active rescuer matters, so progress grows by dt per tick however many
                // teammates help.
                for (int q = 0; q < Agents.Count; q++)
                {
                    Agent a = Agents[q];
                    bool isTeammateRescuer = a.IsRat && a.CanAct && a.Id != bound.Id;
                    if (a.RescuingRocketId == r.Id)
                    {
                        if (!isTeammateRescuer || Near(a.Pos, r.Pos) > MatchRules.RescueRadius)
                        {
                            a.RescuingRocketId = -1;
                            if (MatchRules.RescueResetOnLeave) bound.RescueProgress = 0f;
                        }
                    }
                    if (isTeammateRescuer && _cmds[a.Id].InteractPressed && Near(a.Pos, r.Pos) <= MatchRules.RescueRadius) a.RescuingRocketId = r.Id;
                    if (rescuer < 0 && a.RescuingRocketId == r.Id && isTeammateRescuer) rescuer = a.Id;
                }
                if (rescuer >= 0) bound.RescueProgress += dt;
                // On success the rat returns to Active with Hp 0, gets RescueInvulnDuration of
                // invulnerability, and the rocket's bound Id is cleared. ExpRescue times the alive
                // count goes into the pool, matching the per-rat split in TickExp.
                if (bound.RescueProgress >= MatchRules.RescueDuration)
                {
                    bound.State = AgentState.Active; bound.Hp = 0f; bound.RescueProgress = 0f;
                    bound.RescuingRocketId = -1;
                    for (int q = 0; q < Agents.Count; q++) if (Agents[q].RescuingRocketId == r.Id) Agents[q].RescuingRocketId = -1;
                    bound.BoundRocketId = -1; r.BoundAgentId = -1;
                    bound.RocketStruggleProgress = 0f; bound.RocketStruggleLeft = 0;
                    bound.InvulnLeft = MatchRules.RescueInvulnDuration; // 火箭救下后的无敌
                    RatExpPool += MatchRules.ExpRescue * Math.Max(1, AliveRatCount); // 解救经验进经验池
                    // 救援者若在隐身中，隐身时间折损
                    Agent rescuerAgent = Find(rescuer);
                    if (rescuerAgent != null && rescuerAgent.Invisible)
                        rescuerAgent.InvisibleLeft *= (1f - MatchRules.InvisibilityRescueCut);
                    Emit("RAT_RESCUED", "队友救下被绑老鼠", rescuer, bound.Id, r.Timer);
                }
            }
        }

        void Stun(Agent a, float duration)
        {
            if (a == null || duration <= 0f) return;
            // An agent that is already stunned keeps its current stun; new stuns never extend it.
            if (a.Stunned) return; // 已晕眩时不叠加
            a.SlideLeft = 0f; a.SlideDir = V3.Zero;
            a.StunLeft = duration;
            // Stunning the cat cancels its bind and drops any carried rat.
            if (a.IsCat) { CancelBind(a, "猫被砸晕，绑定中断"); DropCarriedRat(a); }
        }

        /// <summary>猫被晕眩时抱着的老鼠会掉下来。</summary>
        void DropCarriedRat(Agent cat)
        {
            if (cat == null || cat.CarriedAgentId < 0) return;
            Agent rat = Find(cat.CarriedAgentId);
            cat.CarriedAgentId = -1;
            if (rat == null) return;
            // A rat that is no longer in the Carried state only has its captor link cleared.
            if (rat.State != AgentState.Carried) { rat.CarriedByAgentId = -1; return; }
            rat.CarriedByAgentId = -1;
            rat.GrabStrugglePct = 0;
            // The dropped rat returns to Downed with whatever downed time it had left, since that
            // timer was paused while it was carried. It is placed near the cat, as in an escape.
            rat.State = AgentState.Downed;
            rat.Pos = GrabEscapeSpot(cat, rat.Pos);
            Emit("RAT_DROPPED", "猫被砸晕，丢下老鼠", rat.Id, cat.Id);
        }

        void StartSlide(Agent a, V3 dir)
        {
            if (a == null) return;
            if (a.Stunned) return; // 晕眩期间不滑
            // A zero direction falls back to the agent's facing.
            a.SlideDir = dir.SqrMagnitude > 1e-6f ? dir.PlanarNormalized : Forward(a.Yaw);
            a.SlideLeft = MatchRules.SlideDuration;
        }

        void ApplyDamage(Agent target, float dmg, int sourceId)
        {
            if (target == null || dmg <= 0f) return;
            // Only Active and Downed agents take damage. Downed agents lose more Hp but are not
            // downed again.
            if (target.State != AgentState.Active && target.State != AgentState.Downed) return;
            // 无敌中：伤害一律挡掉
            if (target.Invulnerable) { Emit("DAMAGE_BLOCKED", "无敌中，伤害被挡下", sourceId, target.Id, dmg); return; }
            target.Hp -= dmg;
            target.PushingCheeseId = -1; target.ReviveTargetId = -1;
            target.PickupCheeseId = -1; target.CheesePickupProgress = 0f;
            target.RescueProgress = 0f;
            if (target.Hp <= 0f && target.State == AgentState.Active) Down(target, sourceId);
        }

        void Explode(V3 at, int ownerId)
        {
            // Hits every targetable agent within ExplosionRadius on the same layer, including the
            // thrower. Invulnerability blocks the damage but not the stun. If the damage downs an
            // agent, Down clears its stun first and Stun then sets it anew.
            for (int i = 0; i < Agents.Count; i++)
            {
                Agent a = Agents[i];
                if (!IsTargetable(a)) continue;
                if (Near(a.Pos, at) > MatchRules.ExplosionRadius) continue;
                ApplyDamage(a, MatchRules.FirecrackerDamage, ownerId);
                Stun(a, MatchRules.StunExplosionDuration);
            }
            Emit("EXPLODE", "小鞭炮爆炸（不分敌我）", ownerId, -1, MatchRules.FirecrackerDamage);
        }

        static bool IsTargetable(Agent a)
        {
            if (a == null) return false;
            // Carried and bound rats cannot be hit by items or explosions.
            if (a.State == AgentState.Carried || a.State == AgentState.Bound) return false; // 被抓/被绑不可战斗击中
            return a.State == AgentState.Active || a.State == AgentState.Downed;
        }

        void SpawnIcePatch(V3 at, int ownerId)
        {
            // Ice patches are never removed from the list; expired or used-up ones are only
            // flagged Gone.
            IcePatches.Add(new IcePatch { Id = IcePatches.Count, Pos = at, Radius = MatchRules.IcePatchRadius, Life = MatchRules.IcePatchLife, OwnerId = ownerId });
            Emit("ICE_PATCH", "冰块破碎生成冰面", ownerId, -1, MatchRules.IcePatchLife);
        }

        void PlaceTrap(Agent a, V3 forward)
        {
            // The trap is placed TrapPlaceDistance along the given direction, at the placer's own
            // height.
            V3 p = a.Pos + forward * MatchRules.TrapPlaceDistance;
            Traps.Add(new Trap { Id = Traps.Count, Pos = new V3(p.x, a.Pos.y, p.z), Yaw = YawOf(forward), OwnerId = a.Id });
            Emit("TRAP_PLACED", "布下老鼠夹", a.Id, -1);
        }

        void TickStatus(float dt)
        {
            for (int i = 0; i < Agents.Count; i++)
            {
                Agent a = Agents[i];
                if (a.State == AgentState.Escaped || a.State == AgentState.Eliminated) continue;

                // 手上道具倒计时（冰块冻住持有者 / 点燃的小鞭炮爆炸）
                if (a.ItemHoldLeft > 0f && a.CarriedItem != 0)
                {
                    // When an ice item's hold timer or a lit firecracker's fuse runs out in the
                    // hand, the item is lost. Ice damages and freezes its holder, and a
                    // firecracker explodes on the holder.
                    a.ItemHoldLeft -= dt;
                    if (a.ItemHoldLeft <= 0f)
                    {
                        a.ItemHoldLeft = 0f;
                        ItemKind held = (ItemKind)a.CarriedItem;
                        a.CarriedItem = 0; a.ItemLit = false;
                        if (held == ItemKind.Ice)
                        {
                            ApplyDamage(a, MatchRules.IceDamage, a.Id);
                            Stun(a, MatchRules.StunFrozenDuration);
                            Emit("ICE_HOLD_BURST", "冰块在手中倒计时结束，冻住持有者", a.Id, -1, MatchRules.IceDamage);
                        }
                        else if (held == ItemKind.Firecracker)
                        {
                            Explode(a.Pos, a.Id);
                        }
                    }
                }

                // 老鼠夹：按住挣扎累加进度，满 1 挣脱
                if (a.Trapped)
                {
                    if (a.TrapId >= 0 && a.TrapId < Traps.Count)
                    {
                        // A downed cat cannot struggle. Everyone else builds TrapStruggle at their
                        // faction's rate while StruggleHeld is set and is freed on reaching 1;
                        // with a rate of 0.5 that takes two seconds.
                        bool canStruggle = !(a.IsCat && a.State == AgentState.Downed);
                        if (canStruggle && _cmds[i].StruggleHeld)
                        {
                            float rate = a.IsCat ? MatchRules.TrapStruggleRateCat : MatchRules.TrapStruggleRateRat;
                            a.TrapStruggle += rate * dt;
                        }
                        if (a.TrapStruggle >= 1f)
                            ReleaseFromTrap(a, "TRAP_FREE", "挣脱老鼠夹");
                    }
                    else
                    {
                        // A trap Id outside the list is simply cleared.
                        a.TrapId = -1;
                    }
                }
            }

            // 冰面
            for (int p = 0; p < IcePatches.Count; p++)
            {
                IcePatch ip = IcePatches[p];
                if (ip.Gone) continue;
                ip.Life -= dt;
                if (ip.Life <= 0f) { ip.Gone = true; continue; }
                for (int i = 0; i < Agents.Count; i++)
                {
                    Agent a = Agents[i];
                    if (!IsTargetable(a) || !a.Grounded) continue;
                    float d = Near(a.Pos, ip.Pos);
                    // An agent that slid on this patch cannot trigger it again until it has
                    // stepped outside the radius. Each new contact starts a slide along the
                    // agent's facing, and the patch is used up after IcePatchMaxContacts contacts.
                    if (a.LastIcePatchId == ip.Id)
                    {
                        if (d <= ip.Radius) continue; // 滑过后不再响应本冰面；须先离开才能重新计数
                        a.LastIcePatchId = -1;
                    }
                    if (d > ip.Radius) continue;
                    a.LastIcePatchId = ip.Id;
                    ip.Contacts++;
                    StartSlide(a, Forward(a.Yaw));
                    Emit("ICE_SLIDE", "踩到冰面滑行", a.Id, ip.Id, ip.Contacts);
                    if (ip.Contacts >= MatchRules.IcePatchMaxContacts) { ip.Gone = true; break; }
                }
            }

            // 老鼠夹 触发
            for (int t = 0; t < Traps.Count; t++)
            {
                Trap tr = Traps[t];
                // Only armed traps trigger. Each trap catches at most one new agent per tick: the
                // first targetable, not-yet-trapped agent in range, in agent order. Being caught
                // replaces any stun and slide, and a rat caught in a cat's trap gives the cat
                // TrapClawExp.
                if (!tr.Armed) continue;
                for (int i = 0; i < Agents.Count; i++)
                {
                    Agent a = Agents[i];
                    if (!IsTargetable(a) || a.Trapped) continue;
                    if (Near(a.Pos, tr.Pos) > MatchRules.TrapTriggerRadius) continue;
                    tr.CaughtAgentId = a.Id;
                    a.TrapId = tr.Id;
                    a.TrapStruggle = 0f;
                    a.StunLeft = 0f; // 夹住取代晕眩
                    a.SlideLeft = 0f; a.SlideDir = V3.Zero;
                    a.PushingCheeseId = -1; a.ReviveTargetId = -1; a.RescueProgress = 0f;
                    if (a.IsRat)
                    {
                        Agent placer = Find(tr.OwnerId);
                        if (placer != null && placer.IsCat) placer.Exp += MatchRules.TrapClawExp;
                    }
                    Emit("TRAP_CAUGHT", "被老鼠夹夹住", a.Id, tr.Id);
                    break;
                }
            }
        }

        // 范围内最近的未拾取地面道具
        GroundItem GroundedItemNear(V3 p, float radius)
        {
            // Unlike the other nearest searches, ties keep the earlier item, because the
            // comparison is strict.
            GroundItem best = null;
            float bestD = float.MaxValue;
            for (int i = 0; i < GroundItems.Count; i++)
            {
                GroundItem g = GroundItems[i];
                if (g.Taken) continue;
                float d = Near(p, g.Pos);
                if (d > radius || d >= bestD) continue;
                best = g; bestD = d;
            }
            return best;
        }

        void TickItems(float dt)
        {
            for (int i = 0; i < Agents.Count; i++)
            {
                Agent a = Agents[i];
                AgentCommand cmd = _cmds[i];
                if (!a.CanAct) continue;

                // Pickup needs an empty hand, even for drinks, no cheese work of any kind and no
                // rescue target in range.
                if (cmd.InteractPressed && a.CarriedItem == 0 && a.CarriedCheeseId < 0 &&
                    a.PickupCheeseId < 0 && a.PushingCheeseId < 0 && !RescueTargetNear(a.Pos))
                {
                    GroundItem g = GroundedItemNear(a.Pos, MatchRules.ItemPickupRadius);
                    // 老鼠夹只给猫；修理锤只给老鼠
                    if (g != null && g.Kind == ItemKind.MouseTrap && !a.IsCat) g = null;
                    if (g != null && g.Kind == ItemKind.Hammer && a.IsCat) g = null;
                    if (g != null)
                    {
                        g.Taken = true;
                        if (IsFoodItem(g.Kind))
                        {
                            // A drink overwrites whatever drink is already held.
                            a.DrinkItem = (int)g.Kind;
                            AddScore(a, MatchRules.ScoreItemPickup, "捡起饮料");
                            Emit("ITEM_PICK_DRINK", "拾取饮料 " + g.Kind, a.Id, g.Id);
                        }
                        else
                        {
                            TakeToHand(a, g.Kind);
                            AddScore(a, MatchRules.ScoreItemPickup, "捡起道具");
                            Emit("ITEM_PICK", "拾取道具 " + g.Kind, a.Id, g.Id);
                        }
                    }
                }

                if (cmd.DrinkPressed && a.DrinkItem != 0)
                {
                    ItemKind food = (ItemKind)a.DrinkItem;
                    a.DrinkItem = 0;
                    // Drinking optionally heals to full, and refreshes an ice hold timer or a lit
                    // firecracker's fuse to its full value, before applying the drink's own
                    // effect.
                    if (MatchRules.DrinkHealsToFull) a.Hp = a.MaxHp;
                    if (a.CarriedItem == (int)ItemKind.Ice) a.ItemHoldLeft = MatchRules.IceHoldTimeout;
                    else if (a.CarriedItem == (int)ItemKind.Firecracker && a.ItemLit) a.ItemHoldLeft = MatchRules.FirecrackerFuse;
                    if (food == ItemKind.InvisibilityDrink) a.InvisibleLeft = MatchRules.InvisibilityDuration;
                    else if (food == ItemKind.Milk) a.MilkLeft = MatchRules.MilkDuration;
                    Emit("DRINK", "喝下 " + food, a.Id);
                }
            }
        }

        /// <summary>老鼠一键治疗（有冷却）：按最大生命比例回血，不超过上限。猫没有。</summary>
        void TickHeal(float dt)
        {
            for (int i = 0; i < Agents.Count; i++)
            {
                Agent a = Agents[i];
                if (!a.IsRat) continue;
                if (!_cmds[i].HealPressed) continue;
                if (a.HealCdLeft > 0f) continue;
                if (!a.CanAct) continue;
                if (a.Hp >= a.MaxHp) continue; // 已满血不消耗
                float before = a.Hp;
                // Heals a fixed fraction of MaxHp, capped at MaxHp. With MaxHp 100, Hp 85 and a
                // ratio of 0.3, the result is 100, reported as +15.
                a.Hp = Math.Min(a.MaxHp, a.Hp + a.MaxHp * MatchRules.RatHealMaxHpRatio);
                a.HealCdLeft = MatchRules.RatHealCooldown;
                Emit("RAT_HEAL", "瞬间治疗 +" + ((int)(a.Hp - before)), a.Id, -1, a.Hp);
            }
        }

        void TickProjectiles(float dt)
        {
            for (int i = 0; i < Agents.Count; i++)
            {
                Agent a = Agents[i];
                // The cheese carrier cannot use items; TickCheeseCarry has already taken that
                // press for the drop.
                if (!_cmds[i].UseItemPressed || a.CarriedItem == 0 || a.CarriedCheeseId >= 0 || !a.CanAct) continue;
                ItemKind kind = (ItemKind)a.CarriedItem;
                // A non-zero aim sets both the use direction and the facing; otherwise the current
                // facing is used.
                V3 dir = _cmds[i].Aim.SqrMagnitude > 1e-4f ? _cmds[i].Aim.PlanarNormalized : Forward(a.Yaw);
                if (_cmds[i].Aim.SqrMagnitude > 1e-4f) a.Yaw = YawOf(dir);
                if (kind == ItemKind.MouseTrap)
                {
                    a.CarriedItem = 0; a.ItemHoldLeft = 0f; a.ItemLit = false;
                    PlaceTrap(a, dir);
                }
                else if (kind == ItemKind.Hammer)
                {
                    a.CarriedItem = 0; a.ItemHoldLeft = 0f; a.ItemLit = false;
                    SwingHammer(a, dir);
                }
                else if (kind == ItemKind.Firecracker && !a.ItemLit)
                {
                    // A firecracker's first press lights it and starts the fuse in the hand, and a
                    // second press throws it with whatever fuse remains. Every other hand item,
                    // including ice, is thrown on the first press.
                    a.ItemLit = true;
                    a.ItemHoldLeft = MatchRules.FirecrackerFuse;
                    Emit("FIRECRACKER_LIT", "点燃小鞭炮", a.Id, -1, MatchRules.FirecrackerFuse);
                }
                else
                {
                    a.CarriedItem = 0;
                    float fuse = a.ItemLit ? a.ItemHoldLeft : 0f;
                    a.ItemLit = false; a.ItemHoldLeft = 0f;
                    // Projectiles start 0.6 ahead of and 1.0 above the thrower, with
                    // ItemThrowSpeed forward and ItemThrowRise upward, and live for up to 4
                    // seconds of flight.
                    Projectiles.Add(new Projectile
                    {
                        Id = Projectiles.Count,
                        Kind = kind,
                        Pos = new V3(a.Pos.x + dir.x * 0.6f, a.Pos.y + 1.0f, a.Pos.z + dir.z * 0.6f),
                        Vel = new V3(dir.x * MatchRules.ItemThrowSpeed, MatchRules.ItemThrowRise, dir.z * MatchRules.ItemThrowSpeed),
                        OwnerId = a.Id,
                        Life = 4f,
                        Fuse = kind == ItemKind.Firecracker ? fuse : 0f
                    });
                    Emit("ITEM_THROW", "投掷道具 " + kind, a.Id);
                }
            }
            // Iterating backward lets spent projectiles be removed without skipping the next one;
            // survivors are written back in place.
            for (int i = Projectiles.Count - 1; i >= 0; i--)
            {
                Projectile p = Projectiles[i];
                if (StepProjectile(p, dt)) Projectiles[i] = p;
                else Projectiles.RemoveAt(i);
            }
        }

        /// <summary>返回 false = 移除该投射物。</summary>
        bool StepProjectile(Projectile p, float dt)
        {
            // The fuse keeps burning after landing, so a landed firecracker explodes where it
            // lies. Ice has no fuse.
            if (p.Fuse > 0f)
            {
                p.Fuse -= dt;
                if (p.Fuse <= 0f) { Explode(p.Pos, p.OwnerId); return false; }
            }
            if (p.Landed) return true;

            p.Vel = new V3(p.Vel.x, p.Vel.y - MatchRules.Gravity * dt, p.Vel.z);
            V3 next = p.Pos + p.Vel * dt;
            // The ground height is sampled at the next position, using the current height.
            float ground = SimMath.SurfaceBelow(Map.Blockers, next.x, next.z, p.Pos.y, 0.05f, 12.4f, 4.2f);

            Agent struck = null;
            float best = float.MaxValue;
            for (int i = 0; i < Agents.Count; i++)
            {
                Agent o = Agents[i];
                if (o.Id == p.OwnerId || !IsTargetable(o)) continue;
                // A hit needs the projectile within 1.4 of a point 0.9 above the target's feet,
                // and within ItemHitRadius plus the target's body radius on the same layer. The
                // nearest such agent other than the thrower is struck.
                if (Math.Abs(o.Pos.y + 0.9f - next.y) > 1.4f) continue; // 粗略命中高度带
                float d = Near(next, o.Pos);
                if (d > MatchRules.ItemHitRadius + (o.IsCat ? 0.55f : 0.4f)) continue;
                if (d < best) { best = d; struck = o; }
            }
            if (struck != null)
            {
                if (p.Kind == ItemKind.Firecracker)
                {
                    // A firecracker that strikes an agent with an empty hand is caught and stays
                    // lit, keeping its remaining fuse or getting a fresh one; otherwise it
                    // explodes on contact. Any other kind damages and freezes the struck agent and
                    // is removed.
                    if (struck.CarriedItem == 0)
                    {
                        struck.CarriedItem = (int)ItemKind.Firecracker; struck.ItemLit = true;
                        struck.ItemHoldLeft = p.Fuse > 0f ? p.Fuse : MatchRules.FirecrackerFuse;
                        Emit("ITEM_CAUGHT", "小鞭炮被命中者接住", struck.Id, p.OwnerId, struck.ItemHoldLeft);
                        return false;
                    }
                    Explode(next, p.OwnerId);
                    return false;
                }
                ApplyDamage(struck, MatchRules.IceDamage, p.OwnerId);
                Stun(struck, MatchRules.StunFrozenDuration);
                Emit("ICE_HIT", "冰块命中角色", p.OwnerId, struck.Id, MatchRules.IceDamage);
                return false;
            }

            // Before walls are checked, a projectile near an intact rift damages it according to
            // its kind. Ice is then removed, while a firecracker stops there and keeps its fuse.
            for (int i = 0; i < Rifts.Count; i++)
            {
                Rift rf = Rifts[i];
                if (rf.Broken) continue;
                if (Near(next, rf.Pos) > MatchRules.RiftHitRadius) continue;
                float rd = RiftDamageOf(p.Kind);
                if (rd <= 0f) continue;
                DamageRift(rf, rd, p.OwnerId, p.Kind == ItemKind.Ice ? "冰块" : "小鞭炮");
                if (p.Kind == ItemKind.Firecracker) { p.Landed = true; p.Vel = V3.Zero; p.Pos = next; return true; }
                return false;
            }

            // 飞进阻挡体或关着的门即视为撞墙
            bool hitWall = false;
            // A wall hit is either a blocker that blocks at the projectile's height and whose
            // footprint contains the next point, or a blocking door whose Height is above the
            // projectile's height.
            for (int i = 0; i < Map.Blockers.Count; i++)
            {
                Aabb b = Map.Blockers[i];
                if (b.Broken || !SimMath.BlocksAt(b, next.y)) continue; // 已毁，或在其上方/下方飞过
                if (next.x < b.minX || next.x > b.maxX || next.z < b.minZ || next.z > b.maxZ) continue;
                hitWall = true; break;
            }
            if (!hitWall)
            {
                for (int i = 0; i < Doors.Count; i++)
                {
                    if (!Doors[i].Blocking) continue;
                    Aabb rect = Doors[i].Spot.Rect;
                    if (rect.Height <= next.y) continue;
                    if (next.x < rect.minX || next.x > rect.maxX || next.z < rect.minZ || next.z > rect.maxZ) continue;
                    hitWall = true; break;
                }
            }
            // On a wall or ground hit, ice shatters into an ice patch at the last position's x and
            // z, at the sampled ground height. Other kinds stop and lie there.
            if (hitWall || next.y <= ground)
            {
                V3 impact = new V3(p.Pos.x, ground, p.Pos.z);
                if (p.Kind == ItemKind.Ice)
                {
                    SpawnIcePatch(impact, p.OwnerId);
                    return false;
                }
                p.Pos = impact; p.Vel = V3.Zero; p.Landed = true;
                return true;
            }
            // Flight time is only counted while airborne; after 4 seconds in the air the
            // projectile is removed.
            p.Pos = next; p.Life -= dt;
            return p.Life > 0f;
        }

        void SwingHammer(Agent owner, V3 dir)
        {
            Agent victim = null;
            float best = float.MaxValue;
            for (int i = 0; i < Agents.Count; i++)
            {
                Agent v = Agents[i];
                // Only agents of the other faction can be hit, so a rat's hammer targets the cat.
                if (v.Id == owner.Id || v.IsCat == owner.IsCat || !IsTargetable(v)) continue;
                V3 to = v.Pos - owner.Pos;
                float dist = to.PlanarMagnitude;
                // Reach is HammerRange plus the victim's body radius. Victims farther than 0.05
                // must also lie within HammerHalfAngle degrees of the swing direction, and the
                // nearest one wins. 57.2957795 converts radians to degrees.
                float rr = MatchRules.HammerRange + (v.IsCat ? 0.55f : 0.4f);
                if (dist > rr || dist >= best) continue;
                if (dist > 0.05f)
                {
                    V3 n = to.PlanarNormalized;
                    float ang = (float)Math.Acos(SimMath.Clamp(n.x * dir.x + n.z * dir.z, -1f, 1f)) * 57.2957795f;
                    if (ang > MatchRules.HammerHalfAngle) continue;
                }
                victim = v; best = dist;
            }
            if (victim == null)
            {
                Emit("HAMMER_MISS", "修理锤挥空", owner.Id);
                return;
            }
            // Damage is a fraction of the victim's MaxHp, followed by a stun of
            // HammerStunDuration.
            float dmg = victim.MaxHp * MatchRules.HammerDamageMaxHpRatio;
            ApplyDamage(victim, dmg, owner.Id);
            Stun(victim, MatchRules.HammerStunDuration);
            if (victim.IsCat)
            {
                AddScore(owner, MatchRules.ScoreRatHammerCat, "砸晕猫");
                AddScore(victim, MatchRules.ScoreCatStunned, "被修理锤砸晕");
            }
            Emit("HAMMER_HIT", "修理锤砸中" + (victim.IsCat ? "猫" : "鼠"), owner.Id, victim.Id, dmg);
        }

        public static float RiftDamageOf(ItemKind kind)
        {
            if (kind == ItemKind.Ice) return MatchRules.RiftDamage_Ice;
            if (kind == ItemKind.Firecracker) return MatchRules.RiftDamage_Firecracker;
            return 0f; // 冰块 / 小鞭炮 之外的道具不伤墙缝
        }

        // ============================ 经验 ============================

        void TickExp(float dt)
        {
            // 经验速率按阶段：运送阶段每满 60s 提高一档，有上限
            float catRate = MatchRules.ExpRateScout;
            // During Transport the rate rises by one for every full 60 seconds of the phase,
            // capped at ExpRateTransportMax. With a base of 2, 150 s into the phase gives 2 + 2 =
            // 4.
            if (Phase == MatchPhase.Transport)
                catRate = Math.Min(MatchRules.ExpRateTransportMax,
                                   MatchRules.ExpRateTransportBase + (float)Math.Floor(PhaseElapsed / 60f));
            else if (Phase == MatchPhase.Rift)
                catRate = MatchRules.ExpRateRift;
            Cat.Exp += catRate * dt;
            // 老鼠经验进共享经验池
            RatExpPool += catRate * 4f * dt;
            // The rat pool gains four times the cat's rate, one share for each starting rat,
            // before the cat's level is recomputed from its total.
            Cat.Level = LevelFromExp(Cat.Exp);
            // 平分：每个未淘汰老鼠拿「经验池 / 存活数」
            int n = Math.Max(1, AliveRatCount);
            // Every rat that is not eliminated, including escaped ones, receives the same share.
            // With a pool of 1200 and three rats left, each has 400. Eliminated rats keep their
            // last value.
            float share = RatExpPool / n;
            for (int i = 0; i < Agents.Count; i++)
            {
                Agent a = Agents[i];
                if (!a.IsRat || a.State == AgentState.Eliminated) continue;
                a.Exp = share;
                a.Level = LevelFromExp(share);
            }
        }

        /// <summary>累加式升级消耗：逐级累加 LevelUpCost 作为门槛。</summary>
        static int LevelFromExp(float exp)
        {
            // Walks LevelUpCost from the entry for StartLevel, adding each cost to a running
            // threshold until the experience falls short or MaxLevel is reached. With StartLevel 1
            // and costs of 100 then 200, 250 exp passes 100 but not 300, giving level 2.
            int level = MatchRules.StartLevel;
            float need = 0f;
            int idx = MatchRules.StartLevel - 1;
            while (idx < MatchRules.LevelUpCost.Length && level < MatchRules.MaxLevel)
            {
                need += MatchRules.LevelUpCost[idx];
                if (exp < need) break;
                level++; idx++;
            }
            return level;
        }

        // ============================ 阶段推进 ============================

        void TickPhase(float dt)
        {
            switch (Phase)
            {
                case MatchPhase.Scout:
                    // When scouting ends, deployed mice are recalled and bank their cakes before
                    // Transport starts with its first cheese.
                    if (PhaseElapsed >= _scoutDuration)
                    {
                        // 侦查结束：机械鼠收回并最后回收蛋糕
                        for (int i = 0; i < Agents.Count; i++)
                            if (Agents[i].MechMouseDeployed) RecallMechMouse(Agents[i], true);
                        BeginTransport();
                    }
                    break;
                // Transport ends in EvaluateOutcome once all cheese is delivered, not here.
                case MatchPhase.Rift:
                    // The second condition makes the rift timeout notice fire only on the tick
                    // when PhaseElapsed first reaches RiftDuration; it does not end the match.
                    if (PhaseElapsed >= MatchRules.RiftDuration && PhaseElapsed - dt < MatchRules.RiftDuration && Outcome == MatchOutcome.None)
                    {
                        // 墙缝期超时只发提示，不封胜负
                        Emit("PHASE_TIMEOUT_PENDING", "墙缝期超时：wiki 无超时判定原文，暂停该判据", -1, -1, 0f);
                    }
                    break;
            }
            // 整局超时：结束对局，结果保持未定
            if (Elapsed >= _matchTimeout && Outcome == MatchOutcome.None)
            {
                // The whole-match timeout ends the match only if no side has won, and marks it
                // Undecided.
                Outcome = MatchOutcome.Undecided;
                Phase = MatchPhase.Ended;
                Emit("TIMEOUT_PENDING_RULE", "整局超时：wiki 无超时判定原文，结果标记为待确认", -1, -1, _matchTimeout);
            }
        }

        void BeginTransport()
        {
            Phase = MatchPhase.Transport;
            PhaseElapsed = 0f;
            Emit("PHASE_TRANSPORT", "奶酪运送阶段开始");
            SpawnNextCheese();
        }

        void SpawnNextCheese()
        {
            if (Cheeses.Count >= MatchRules.CheeseCount) return;
            int id = Cheeses.Count;
            // Cheeses beyond the listed spawns reuse the last spawn point.
            V3 pos = id < Map.CheeseSpawns.Count ? Map.CheeseSpawns[id] : Map.CheeseSpawns[Map.CheeseSpawns.Count - 1];
            var c = new Cheese { Id = id, Pos = pos };
            Cheeses.Add(c);
            Emit("CHEESE_SPAWN", "奶酪自然刷新 #" + (id + 1), -1, id);
        }

        void BeginRift()
        {
            Phase = MatchPhase.Rift;
            PhaseElapsed = 0f;
            // The rift phase has a single rift with Id 0; fruit plates are placed around it and
            // the cat is moved beside it.
            var rift = new Rift { Id = 0, Pos = Map.RiftPos, MaxHp = MatchRules.RiftBaseHp, Hp = MatchRules.RiftBaseHp, Yaw = Map.RiftYaw };
            Rifts.Add(rift);
            SpawnRiftPlates(rift);
            WarpCatsToRift(rift);
            Emit("PHASE_RIFT", "墙缝阶段开始", -1, 0, MatchRules.RiftBaseHp);
        }

        /// <summary>在墙缝周围摆放果盘；空位不够时把位置挤出阻挡体补齐。</summary>
        void SpawnRiftPlates(Rift rift)
        {
            RiftPlates.Clear();
            // The first pass tries eight points at ground height on a circle of RiftPlateRadius,
            // offset 22.5 degrees from the axes and 45 degrees apart. It keeps those not inside a
            // blocker until RiftPlateCount plates are placed.
            for (int i = 0; i < 8 && RiftPlates.Count < MatchRules.RiftPlateCount; i++)
            {
                double ang = Math.PI / 8.0 + i * Math.PI / 4.0;
                V3 p = new V3(rift.Pos.x + (float)Math.Cos(ang) * MatchRules.RiftPlateRadius, 0f,
                              rift.Pos.z + (float)Math.Sin(ang) * MatchRules.RiftPlateRadius);
                if (BlockedAt(p, passTables: true)) continue;
                RiftPlates.Add(new FruitPlate { Id = RiftPlates.Count, Pos = p, Fruits = MatchRules.RiftPlateFruits, CooldownLeft = 0f });
            }
            // If fewer fit, the second pass fills the rest from the same angles in order, pushed
            // out of blockers with a 0.3 radius; these may coincide with plates from the first
            // pass. For example, a count of 4 with three free spots adds one plate from the first
            // angle.
            for (int i = 0; RiftPlates.Count < MatchRules.RiftPlateCount && i < MatchRules.RiftPlateCount; i++)
            {
                double ang = Math.PI / 8.0 + i * Math.PI / 4.0;
                V3 p = new V3(rift.Pos.x + (float)Math.Cos(ang) * MatchRules.RiftPlateRadius, 0f,
                              rift.Pos.z + (float)Math.Sin(ang) * MatchRules.RiftPlateRadius);
                V3 q = ResolveCollision(p, 0.3f, passTables: true);
                RiftPlates.Add(new FruitPlate { Id = RiftPlates.Count, Pos = q, Fruits = MatchRules.RiftPlateFruits, CooldownLeft = 0f });
            }
        }

        /// <summary>墙缝出现时猫被传送到墙缝旁边。</summary>
        void WarpCatsToRift(Rift rift)
        {
            for (int i = 0; i < Agents.Count; i++)
            {
                Agent a = Agents[i];
                if (!a.IsCat) continue;
                // 找一个墙缝附近的空位（按角度依次尝试墙缝周围的可站立点）
                V3 dest = rift.Pos;
                bool found = false;
                // Tries eight points at RiftCatWarpRadius, at 45-degree steps from +x, with tables
                // counting as blocking. If none is free, the rift position itself is pushed out of
                // blockers. The cat lands at height 0.
                for (int k = 0; k < 8; k++)
                {
                    double ang = k * Math.PI / 4.0;
                    V3 cand = new V3(rift.Pos.x + (float)Math.Cos(ang) * MatchRules.RiftCatWarpRadius, 0f,
                                     rift.Pos.z + (float)Math.Sin(ang) * MatchRules.RiftCatWarpRadius);
                    if (BlockedAt(cand, passTables: false)) continue;
                    dest = cand; found = true; break;
                }
                if (!found) dest = ResolveCollision(dest, 0.45f, passTables: false);
                a.Pos = new V3(dest.x, 0f, dest.z);
                a.Velocity = V3.Zero; a.Grounded = true;
                Emit("RIFT_CAT_WARP", "墙缝出现：猫被传送到墙缝旁边", a.Id, rift.Id);
            }
        }

        /// <summary>老鼠在果盘旁按 F 用水果砸墙缝；果盘开始冷却，冷却结束后水果补满。</summary>
        void TickRiftPlates(float dt)
        {
            if (RiftPlates.Count == 0) return;
            for (int i = 0; i < RiftPlates.Count; i++)
            {
                FruitPlate fp = RiftPlates[i];
                // A plate on cooldown refills to RiftPlateFruits when the cooldown ends.
                if (fp.CooldownLeft <= 0f) continue;
                fp.CooldownLeft -= dt;
                if (fp.CooldownLeft <= 0f) { fp.CooldownLeft = 0f; fp.Fruits = MatchRules.RiftPlateFruits; }
            }
            for (int i = 0; i < Agents.Count; i++)
            {
                Agent a = Agents[i];
                if (!a.IsRat || a.State != AgentState.Active) continue;
                if (!_cmds[i].InteractPressed) continue;
                // With no rift, or an already broken rift, plate use stops for every agent this
                // tick.
                if (Rifts.Count == 0) return;
                Rift rf = Rifts[0];
                if (rf.Broken) return;
                for (int p = 0; p < RiftPlates.Count; p++)
                {
                    FruitPlate fp = RiftPlates[p];
                    if (!fp.HasFruit) continue;
                    if (Near(a.Pos, fp.Pos) > MatchRules.RiftPlateUseRadius) continue;
                    // Each press uses one fruit from the first in-range plate that has fruit,
                    // dealing MaxHp times RiftFruitDamageRatio; with a ratio of 0.1, about ten
                    // fruits break the rift. The plate's cooldown starts with its first fruit, and
                    // later fruits do not restart it.
                    fp.Fruits--;
                    if (fp.CooldownLeft <= 0f) fp.CooldownLeft = MatchRules.RiftPlateCooldown;
                    float dmg = rf.MaxHp * MatchRules.RiftFruitDamageRatio;
                    DamageRift(rf, dmg, a.Id, "果盘");
                    break;
                }
            }
        }

        void DamageRift(Rift rift, float dmg, int sourceId, string reason)
        {
            if (rift == null || rift.Broken || dmg <= 0f) return;
            // Hp is clamped at zero. The source scores rift damage only if it resolves to an
            // agent, and the rift breaks exactly once.
            rift.Hp = Math.Max(0f, rift.Hp - dmg);
            AddScore(Find(sourceId), MatchRules.ScoreRatRiftDamage, "砸墙缝");
            Emit("RIFT_HIT", "墙缝受到伤害（" + reason + "）", sourceId, rift.Id, dmg);
            if (rift.Hp <= 0f)
            {
                rift.Broken = true;
                Emit("RIFT_BROKEN", "墙缝被破坏，逃生通道开启", sourceId, rift.Id);
            }
        }

        // ============================ 终局 ============================

        public AgentCommand CommandOf(int agentId)
        {
            // Out-of-range Ids return an empty command.
            if (agentId < 0 || agentId >= _cmds.Length) return default(AgentCommand);
            return _cmds[agentId];
        }

        void EvaluateOutcome()
        {
            // Nothing is re-evaluated once a side has won. Full cheese delivery during Transport
            // starts the rift phase before the win checks run.
            if (Outcome != MatchOutcome.None) return;
            // 奶酪全部送达后进入墙缝阶段
            if (DeliveredCheese >= MatchRules.CheeseCount && Phase == MatchPhase.Transport)
                BeginRift();
            // The cat wins at three eliminated rats, checked first; the rats win at two escaped.
            if (EliminatedCount >= 3)
            {
                Outcome = MatchOutcome.CatWin; Phase = MatchPhase.Ended;
                Emit("MATCH_END", "猫方胜利：淘汰 3 只老鼠", 0, -1, 3f);
                return;
            }
            if (EscapedCount >= 2)
            {
                Outcome = MatchOutcome.RatWin; Phase = MatchPhase.Ended;
                Emit("MATCH_END", "鼠方胜利：2 只老鼠逃生", -1, -1, 2f);
            }
        }

        // ============================ 工具 ============================

        Agent Find(int id)
        {
            // Linear search by Id; -1 and other unknown Ids give null.
            for (int i = 0; i < Agents.Count; i++) if (Agents[i].Id == id) return Agents[i];
            return null;
        }

        bool IsClawable(Agent r)
        {
            if (!r.IsRat) return false;
            if (r.State != AgentState.Active && r.State != AgentState.Downed) return false;
            // Rats standing under a table cannot be clawed.
            if (IsUnderTable(r.Pos)) return false; // 桌子之下是盲区
            return true;
        }

        /// <summary>是否在餐桌正下方（盲区）。</summary>
        public bool IsUnderTable(V3 p)
        {
            return TableOver(p) != null;
        }

        /// <summary>返回压在该位置头顶的那张桌子对应的 TableBlock；没有则为 null。</summary>
        public TableBlock TableOver(V3 p)
        {
            return Map.TableOver(p);
        }

        /// <summary>锥内最近的未毁桌子（爪刀命中桌面时的落点）。</summary>
        TableBlock TableInClawCone(Agent cat)
        {
            TableBlock best = null;
            // The search distance starts at ClawRange plus 0.6 and uses the nearest point of each
            // table's rectangle. Points within 0.2 count whatever the cat's facing; farther ones
            // must also pass InClawCone.
            float bestD = MatchRules.ClawRange + 0.6f;
            for (int i = 0; i < Map.Tables.Count; i++)
            {
                TableBlock t = Map.Tables[i];
                if (t.Broken) continue;
                Aabb b = Map.Blockers[t.BlockerIndex];
                // 用桌面矩形上最近的点判距离 / 判锥，而不是只看中心
                float nx = SimMath.Clamp(cat.Pos.x, b.minX, b.maxX);
                float nz = SimMath.Clamp(cat.Pos.z, b.minZ, b.maxZ);
                V3 q = new V3(nx, 0f, nz);
                float d = Near(cat.Pos, q);
                if (d > bestD) continue;
                if (d > 0.2f && !InClawCone(cat, q)) continue;
                bestD = d; best = t;
            }
            return best;
        }

        void DamageTable(TableBlock t, Agent cat)
        {
            if (t.Broken) return;
            t.Hits++;
            Emit("TABLE_HIT", "爪刀劈在桌子上（" + t.Hits + "/" + MatchRules.TableBreakHits + "）", cat.Id, t.Id, t.Hits);
            // The table breaks on its TableBreakHits-th hit, and its collider is flagged broken so
            // it stops blocking agents and projectiles.
            if (t.Hits < MatchRules.TableBreakHits) return;
            t.Broken = true;
            Aabb b = Map.Blockers[t.BlockerIndex];
            b.Broken = true;          // 碰撞体移除 → 下方露出
            Map.Blockers[t.BlockerIndex] = b;
            Emit("TABLE_BROKEN", "桌子被打烂", cat.Id, t.Id, t.Hits);
        }

        /// <summary>爪刀伤害：开启随机时按目标最大生命的随机比例，否则为固定值。</summary>
        float RollClawDamage(Agent target)
        {
            // With random damage off, the flat ClawDamage is used. Otherwise the damage is a
            // random fraction of the target's MaxHp, for example 100 × 0.25 = 25 for a draw of
            // 0.25.
            if (!MatchRules.RandomClawDamage) return MatchRules.ClawDamage;
            float ratio = _rng.Range(MatchRules.ClawDamageMinRatio, MatchRules.ClawDamageMaxRatio);
            return target.MaxHp * ratio;
        }

        bool InClawCone(Agent cat, V3 target)
        {
            V3 diff = target - cat.Pos;
            // Targets beyond ClawRange are rejected. The angle between the cat's facing and the
            // target direction is measured in degrees and must not exceed ClawHalfAngle, so the
            // full cone is twice that wide.
            if (diff.PlanarMagnitude > MatchRules.ClawRange) return false;
            V3 f = Forward(cat.Yaw);
            float ang = (float)Math.Acos(SimMath.Clamp(diff.PlanarNormalized.x * f.x + diff.PlanarNormalized.z * f.z, -1f, 1f)) * 57.2957795f;
            return ang <= MatchRules.ClawHalfAngle;
        }

        static V3 ClampPlanar(V3 v)
        {
            // For example, (3, 2, 4) becomes (0.6, 0, 0.8). Shorter inputs keep their length, so
            // partial input moves an agent more slowly.
            float m = v.PlanarMagnitude;
            return m > 1f ? new V3(v.x / m, 0f, v.z / m) : new V3(v.x, 0f, v.z);
        }

        public static V3 Forward(float yawDeg)
        {
            // Yaw is in degrees: 0 faces +z and 90 faces +x; 0.01745329 converts degrees to
            // radians.
            float r = yawDeg * 0.01745329f;
            return new V3((float)Math.Sin(r), 0, (float)Math.Cos(r));
        }

        static float YawOf(V3 dir)
        {
            // Inverse of Forward: (1,0,0) gives 90 and (0,0,1) gives 0.
            return (float)(Math.Atan2(dir.x, dir.z) * 57.29578f);
        }

        // ---------- 积分 ----------

        void AddScore(Agent a, int amount, string reason)
        {
            // A null agent, such as the result of Find(-1), is ignored. Every change also emits a
            // SCORE event whose text carries the new total.
            if (a == null) return;
            a.Score += amount;
            string sign = amount >= 0 ? "+" : "";
            Emit("SCORE", reason + " " + sign + amount + "（积分 " + a.Score + "）", a.Id, -1, amount);
        }

        void Emit(string code, string text, int actor = -1, int target = -1, float value = 0f)
        {
            // Appends to the queue that DrainEvents hands out.
            _events.Add(new MatchEvent(code, text, actor, target, value));
        }
    }
}

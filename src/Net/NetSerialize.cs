/*
 * Encodes match traffic over LiteNetLib buffers: the host writes full snapshots, clients send
 * input commands, and events, welcome, room-list, room-join and lobby messages travel the same
 * way. Each Write method resets the writer and puts a NetOp byte first; each Read method starts
 * after that byte, which the caller has already taken, and reads fields in exactly the order the
 * matching writer put them, so a change to one side has to be mirrored on the other. Snapshot
 * reads fill an existing MatchState in place, with Fit trimming or growing each list so entity
 * objects are reused from frame to frame. Every list count is a single byte, so no list carries
 * more than 255 entries.
 */
using System;
using System.Collections.Generic;
using DorraVel.Core;
using LiteNetLib.Utils;

namespace DorraVel.Net
{
    /// <summary>
    /// 线上协议的书写/解析。Host 写 State，Client 读 State 写进 MatchState。
    ///
    /// 安全边界：Body 跨局域网是不可信的。
    /// 所有读取都只落进现有的 List（Fit 只加/删尾部、不重分配）。
    /// 顶层调用方必须包 try/catch。
    ///
    /// 帧没有长度前缀：帧边界交给 UDP 报文边界。
    /// </summary>
    public static class NetSerialize
    {
        /// <summary>
        /// 任何一种 List 长度在线上都是 byte（0..255）。长度走 PutLen 的受检写法：
        /// 超上限即抛 InvalidOperationException，不缩容、不截断。
        /// </summary>
        private const int MaxListLength = 255;

        // ---------- 快照 ----------
        public static int WriteSnapshot(NetDataWriter w, MatchSim sim)
        {
            // Resetting makes the frame start at offset 0, so the length returned at the end
            // covers this frame only.
            w.Reset();
            // The leading byte is the frame kind (NetOp). The Read methods start after it, so the
            // caller consumes it before dispatch.
            w.Put((byte)NetOp.Snapshot);
            // The header order here (tick, phase, outcome, elapsed, counters, nest, elevator) is
            // the order ReadSnapshotInto expects.
            w.Put(sim.Tick);
            w.Put((byte)sim.Phase);
            w.Put((byte)sim.Outcome);
            w.Put(sim.Elapsed);
            w.Put((byte)sim.DeliveredCheese);
            w.Put((byte)sim.EscapedCount);
            w.Put((byte)sim.EliminatedCount);
            w.Put((byte)sim.FieldHoleCount);
            w.Put((byte)sim.OccupiedHoleCount);
            w.Put(sim.NestOpen);
            w.Put(sim.NestUnlockLeft);
            // Without an elevator, 0 is sent in its place so the header keeps a fixed size.
            w.Put(sim.Elevator != null ? sim.Elevator.Y : 0f);

            // PutLen throws for more than 255 agents; by then the header is already in the writer,
            // so the frame must not be sent after that exception.
            PutLen(w, sim.Agents.Count);
            for (var i = 0; i < sim.Agents.Count; i++)
            {
                var a = sim.Agents[i];
                // The per-agent field sequence must stay in step with the agent loop in
                // ReadSnapshotInto, field for field and type for type.
                w.Put((byte)a.Id);
                w.Put((byte)a.Faction);
                w.Put((byte)a.State);
                w.Put(a.Pos.x); w.Put(a.Pos.y); w.Put(a.Pos.z);
                w.Put(a.Velocity.x); w.Put(a.Velocity.y); w.Put(a.Velocity.z);
                w.Put(a.Yaw);
                w.Put(a.Hp); w.Put(a.MaxHp);
                w.Put(a.Exp); w.Put((byte)a.Level); w.Put(a.Score);
                // Entity ids go out as signed bytes so -1, meaning none, survives the trip; the
                // reader uses GetSByte for each of them.
                w.Put((sbyte)a.CarriedCheeseId);
                w.Put((sbyte)a.CarriedAgentId);
                w.Put((sbyte)a.CarriedByAgentId);
                w.Put((sbyte)a.CarriedItem);
                w.Put((sbyte)a.DrinkItem);
                w.Put(a.DownedLeft);
                w.Put(a.ClawCdLeft);
                w.Put((sbyte)a.BindingRocketId);
                w.Put(a.BindProgress);
                w.Put((sbyte)a.BoundRocketId);
                w.Put((byte)a.RocketStruggleLeft);
                w.Put(a.RocketStruggleProgress);
                w.Put(a.InvulnLeft);
                w.Put((byte)a.GrabStrugglePct);
                w.Put(a.SpeedBoostLeft);
                w.Put(a.HealCdLeft);
                w.Put(a.ItemHoldLeft);
                w.Put(a.ItemLit);
                w.Put(a.StunLeft);
                w.Put(a.SlideLeft);
                w.Put(a.SlideDir.x); w.Put(a.SlideDir.y); w.Put(a.SlideDir.z);
                w.Put((sbyte)a.TrapId);
                w.Put(a.TrapStruggle);
                w.Put(a.InvisibleLeft);
                w.Put(a.MilkLeft);
                w.Put(a.AirVel);
                w.Put(a.Grounded);
                w.Put(a.MechMouseDeployed);
                w.Put(a.MechMouseAlive);
                w.Put(a.MechMousePos.x); w.Put(a.MechMousePos.y); w.Put(a.MechMousePos.z);
                w.Put(a.MechMouseCdLeft);
                w.Put((sbyte)a.MechMouseExpCakeId);
                w.Put((sbyte)a.PickupCheeseId);
                w.Put(a.CheesePickupProgress);
                w.Put((sbyte)a.PushingCheeseId);
                w.Put((sbyte)a.ReviveTargetId);
                w.Put((sbyte)a.RescuingRocketId);
                w.Put(a.RescueProgress);
            }

            // Each further list follows the same pattern: a one-byte count, then a fixed run of
            // fields per entry.
            PutLen(w, sim.Holes.Count);
            for (var i = 0; i < sim.Holes.Count; i++)
            {
                var h = sim.Holes[i];
                w.Put((byte)h.Id);
                w.Put((byte)h.Kind);
                // Holes, rifts and plates send only x and z, and the reader rebuilds y as 0.
                w.Put(h.Pos.x); w.Put(h.Pos.z);
                w.Put(h.Progress);
                w.Put((sbyte)h.CheeseId);
                w.Put(h.Delivered);
            }

            PutLen(w, sim.Cheeses.Count);
            for (var i = 0; i < sim.Cheeses.Count; i++)
            {
                var c = sim.Cheeses[i];
                w.Put((byte)c.Id);
                w.Put((byte)c.State);
                w.Put(c.Pos.x); w.Put(c.Pos.y); w.Put(c.Pos.z);
                w.Put((sbyte)c.CarrierId);
                w.Put((sbyte)c.HoleId);
            }

            // Rockets carry a full position, unlike holes, rifts and plates.
            PutLen(w, sim.Rockets.Count);
            for (var i = 0; i < sim.Rockets.Count; i++)
            {
                var r = sim.Rockets[i];
                w.Put((byte)r.Id);
                w.Put(r.Pos.x); w.Put(r.Pos.y); w.Put(r.Pos.z);
                w.Put((sbyte)r.BoundAgentId);
                w.Put(r.Timer);
                w.Put(r.TimerStarted);
                w.Put(r.Gone);
                w.Put(r.CooldownLeft);
            }

            PutLen(w, sim.Rifts.Count);
            for (var i = 0; i < sim.Rifts.Count; i++)
            {
                var r = sim.Rifts[i];
                w.Put((byte)r.Id);
                w.Put(r.Pos.x); w.Put(r.Pos.z);
                w.Put(r.Hp); w.Put(r.MaxHp);
                w.Put(r.Yaw);
                w.Put(r.Broken);
            }

            PutLen(w, sim.RiftPlates.Count);
            for (var i = 0; i < sim.RiftPlates.Count; i++)
            {
                var p = sim.RiftPlates[i];
                w.Put((byte)p.Id);
                w.Put(p.Pos.x); w.Put(p.Pos.z);
                w.Put((byte)p.Fruits);
                w.Put(p.CooldownLeft);
            }

            PutLen(w, sim.ExpCakes.Count);
            for (var i = 0; i < sim.ExpCakes.Count; i++)
            {
                var c = sim.ExpCakes[i];
                w.Put((byte)c.Id);
                w.Put(c.Pos.x); w.Put(c.Pos.y); w.Put(c.Pos.z);
                w.Put(c.Collected);
                w.Put((sbyte)c.CarrierMechMouseOf);
                w.Put(c.Delivered);
            }

            // Each projectile entry is id, kind, position, owner, fuse, landed flag and life, in
            // that order.
            PutLen(w, sim.Projectiles.Count);
            for (var i = 0; i < sim.Projectiles.Count; i++)
            {
                var p = sim.Projectiles[i];
                w.Put((byte)p.Id);
                w.Put((byte)p.Kind);
                w.Put(p.Pos.x); w.Put(p.Pos.y); w.Put(p.Pos.z);
                // The owner byte is unsigned, so no owner (-1) is sent as 255; the reader maps 255
                // back to -1, while an owner such as 3 passes through as 3.
                w.Put((byte)(p.OwnerId >= 0 ? p.OwnerId : 255));
                w.Put(p.Fuse);
                w.Put(p.Landed);
                w.Put(p.Life);
            }

            // Ground items send only their id and whether they are taken.
            PutLen(w, sim.GroundItems.Count);
            for (var i = 0; i < sim.GroundItems.Count; i++)
            {
                var g = sim.GroundItems[i];
                w.Put((byte)g.Id);
                w.Put(g.Taken);
            }

            PutLen(w, sim.IcePatches.Count);
            for (var i = 0; i < sim.IcePatches.Count; i++)
            {
                var p = sim.IcePatches[i];
                w.Put((byte)p.Id);
                w.Put(p.Pos.x); w.Put(p.Pos.y); w.Put(p.Pos.z);
                w.Put(p.Radius);
                w.Put(p.Life);
                w.Put((byte)p.Contacts);
                w.Put(p.Gone);
            }

            // Trap entries carry a full position and yaw plus the caught agent id.
            PutLen(w, sim.Traps.Count);
            for (var i = 0; i < sim.Traps.Count; i++)
            {
                var tr = sim.Traps[i];
                w.Put((byte)tr.Id);
                w.Put(tr.Pos.x); w.Put(tr.Pos.y); w.Put(tr.Pos.z);
                w.Put(tr.Yaw);
                w.Put((sbyte)tr.CaughtAgentId);
                w.Put(tr.Gone);
            }

            PutLen(w, sim.Doors.Count);
            for (var i = 0; i < sim.Doors.Count; i++)
            {
                var d = sim.Doors[i];
                w.Put((byte)d.Id);
                w.Put(d.Open);
                w.Put(d.Broken);
                w.Put((byte)d.UseCount);
            }

            // Tables send no id: the reader pairs entries with its own table list by position in
            // the list.
            PutLen(w, sim.Map.Tables.Count);
            for (var i = 0; i < sim.Map.Tables.Count; i++)
            {
                var t = sim.Map.Tables[i];
                w.Put((byte)t.Hits);
                w.Put(t.Broken);
            }

            // The returned length includes the leading NetOp byte.
            return w.Length;
        }

        /// <summary>st 为空返回 false；读完恰好耗尽全部字节才返回 true。</summary>
        public static bool ReadSnapshotInto(NetDataReader r, MatchState st, MatchMap map)
        {
            // A null state returns false before anything is read from the buffer.
            if (st == null) { return false; }
            if (map != null) { st.Map = map; }       // 地图不进快照：未给出时保留旧值
            // Reading starts at the tick because the frame-kind byte was taken by the caller.
            st.Tick = r.GetInt();
            st.Phase = (MatchPhase)r.GetByte();
            st.Outcome = (MatchOutcome)r.GetByte();
            st.Elapsed = r.GetFloat();
            st.DeliveredCheese = r.GetByte();
            st.EscapedCount = r.GetByte();
            st.EliminatedCount = r.GetByte();
            st.FieldHoleCount = r.GetByte();
            st.OccupiedHoleCount = r.GetByte();
            st.NestOpen = r.GetBool();
            st.NestUnlockLeft = r.GetFloat();
            st.ElevatorY = r.GetFloat();

            // The count is 0..255; Fit then trims or grows the agent list to exactly that size so
            // entries left over from a larger earlier snapshot disappear.
            int n = r.GetByte();
            Fit(st.Agents, n);
            for (var i = 0; i < n; i++)
            {
                // Existing agent objects are overwritten field by field; any field that is not on
                // the wire keeps whatever value it had before.
                var a = st.Agents[i];
                a.Id = r.GetByte();
                a.Faction = (Faction)r.GetByte();
                a.State = (AgentState)r.GetByte();
                a.Pos = new V3(r.GetFloat(), r.GetFloat(), r.GetFloat());
                a.Velocity = new V3(r.GetFloat(), r.GetFloat(), r.GetFloat());
                a.Yaw = r.GetFloat();
                a.Hp = r.GetFloat(); a.MaxHp = r.GetFloat();
                a.Exp = r.GetFloat(); a.Level = r.GetByte(); a.Score = r.GetInt();
                a.CarriedCheeseId = r.GetSByte();
                a.CarriedAgentId = r.GetSByte();
                a.CarriedByAgentId = r.GetSByte();
                a.CarriedItem = r.GetSByte();
                a.DrinkItem = r.GetSByte();
                a.DownedLeft = r.GetFloat();
                a.ClawCdLeft = r.GetFloat();
                a.BindingRocketId = r.GetSByte();
                a.BindProgress = r.GetFloat();
                a.BoundRocketId = r.GetSByte();
                a.RocketStruggleLeft = r.GetByte();
                a.RocketStruggleProgress = r.GetFloat();
                a.InvulnLeft = r.GetFloat();
                a.GrabStrugglePct = r.GetByte();
                a.SpeedBoostLeft = r.GetFloat();
                a.HealCdLeft = r.GetFloat();
                a.ItemHoldLeft = r.GetFloat();
                a.ItemLit = r.GetBool();
                a.StunLeft = r.GetFloat();
                a.SlideLeft = r.GetFloat();
                a.SlideDir = new V3(r.GetFloat(), r.GetFloat(), r.GetFloat());
                a.TrapId = r.GetSByte();
                a.TrapStruggle = r.GetFloat();
                a.InvisibleLeft = r.GetFloat();
                a.MilkLeft = r.GetFloat();
                a.AirVel = r.GetFloat();
                a.Grounded = r.GetBool();
                a.MechMouseDeployed = r.GetBool();
                a.MechMouseAlive = r.GetBool();
                a.MechMousePos = new V3(r.GetFloat(), r.GetFloat(), r.GetFloat());
                a.MechMouseCdLeft = r.GetFloat();
                a.MechMouseExpCakeId = r.GetSByte();
                a.PickupCheeseId = r.GetSByte();
                a.CheesePickupProgress = r.GetFloat();
                a.PushingCheeseId = r.GetSByte();
                a.ReviveTargetId = r.GetSByte();
                a.RescuingRocketId = r.GetSByte();
                a.RescueProgress = r.GetFloat();
            }

            n = r.GetByte();
            Fit(st.Holes, n);
            for (var i = 0; i < n; i++)
            {
                var h = st.Holes[i];
                h.Id = r.GetByte();
                h.Kind = (HoleKind)r.GetByte();
                // Hole height is not sent, so y is always rebuilt as 0.
                h.Pos = new V3(r.GetFloat(), 0f, r.GetFloat());
                h.Progress = r.GetFloat();
                h.CheeseId = r.GetSByte();
                h.Delivered = r.GetBool();
            }

            n = r.GetByte();
            Fit(st.Cheeses, n);
            for (var i = 0; i < n; i++)
            {
                var c = st.Cheeses[i];
                c.Id = r.GetByte();
                c.State = (CheeseState)r.GetByte();
                c.Pos = new V3(r.GetFloat(), r.GetFloat(), r.GetFloat());
                c.CarrierId = r.GetSByte();
                c.HoleId = r.GetSByte();
            }

            n = r.GetByte();
            Fit(st.Rockets, n);
            for (var i = 0; i < n; i++)
            {
                var rk = st.Rockets[i];
                rk.Id = r.GetByte();
                rk.Pos = new V3(r.GetFloat(), r.GetFloat(), r.GetFloat());
                rk.BoundAgentId = r.GetSByte();
                rk.Timer = r.GetFloat();
                rk.TimerStarted = r.GetBool();
                rk.Gone = r.GetBool();
                rk.CooldownLeft = r.GetFloat();
            }

            n = r.GetByte();
            Fit(st.Rifts, n);
            for (var i = 0; i < n; i++)
            {
                var rf = st.Rifts[i];
                rf.Id = r.GetByte();
                // Rifts, like holes, come back with y set to 0.
                rf.Pos = new V3(r.GetFloat(), 0f, r.GetFloat());
                rf.Hp = r.GetFloat(); rf.MaxHp = r.GetFloat();
                rf.Yaw = r.GetFloat();
                rf.Broken = r.GetBool();
            }

            n = r.GetByte();
            Fit(st.RiftPlates, n);
            for (var i = 0; i < n; i++)
            {
                var p = st.RiftPlates[i];
                p.Id = r.GetByte();
                p.Pos = new V3(r.GetFloat(), 0f, r.GetFloat());
                p.Fruits = r.GetByte();
                p.CooldownLeft = r.GetFloat();
            }

            n = r.GetByte();
            Fit(st.ExpCakes, n);
            for (var i = 0; i < n; i++)
            {
                var c = st.ExpCakes[i];
                c.Id = r.GetByte();
                c.Pos = new V3(r.GetFloat(), r.GetFloat(), r.GetFloat());
                c.Collected = r.GetBool();
                c.CarrierMechMouseOf = r.GetSByte();
                c.Delivered = r.GetBool();
            }

            n = r.GetByte();
            Fit(st.Projectiles, n);
            for (var i = 0; i < n; i++)
            {
                var p = st.Projectiles[i];
                p.Id = r.GetByte();
                p.Kind = (ItemKind)r.GetByte();
                p.Pos = new V3(r.GetFloat(), r.GetFloat(), r.GetFloat());
                var owner = r.GetByte();
                // Reverses the writer's mapping: 255 becomes -1 and every other byte is taken as
                // the owner id.
                p.OwnerId = owner == 255 ? -1 : owner;
                p.Fuse = r.GetFloat();
                p.Landed = r.GetBool();
                p.Life = r.GetFloat();
            }

            n = r.GetByte();
            Fit(st.GroundItems, n);
            for (var i = 0; i < n; i++)
            {
                var g = st.GroundItems[i];
                g.Id = r.GetByte();
                g.Taken = r.GetBool();
            }

            n = r.GetByte();
            Fit(st.IcePatches, n);
            for (var i = 0; i < n; i++)
            {
                var p = st.IcePatches[i];
                p.Id = r.GetByte();
                p.Pos = new V3(r.GetFloat(), r.GetFloat(), r.GetFloat());
                p.Radius = r.GetFloat();
                p.Life = r.GetFloat();
                p.Contacts = r.GetByte();
                p.Gone = r.GetBool();
            }

            n = r.GetByte();
            Fit(st.Traps, n);
            for (var i = 0; i < n; i++)
            {
                var tr = st.Traps[i];
                tr.Id = r.GetByte();
                tr.Pos = new V3(r.GetFloat(), r.GetFloat(), r.GetFloat());
                tr.Yaw = r.GetFloat();
                tr.CaughtAgentId = r.GetSByte();
                tr.Gone = r.GetBool();
            }

            n = r.GetByte();
            Fit(st.Doors, n);
            for (var i = 0; i < n; i++)
            {
                var d = st.Doors[i];
                d.Id = r.GetByte();
                d.Open = r.GetBool();
                d.Broken = r.GetBool();
                d.UseCount = r.GetByte();
                // Spot 不经协议：按 Id 从地图补上。
                if (st.Map != null && d.Id >= 0 && d.Id < st.Map.Doors.Count)
                {
                    // A door id outside the map's door list leaves the door's previous Spot in
                    // place.
                    d.Spot = st.Map.Doors[d.Id];
                }
            }

            // 桌子没有 Fit：只有命中数与损坏状态跟着变；
            // 桌子在 Blockers 里的位置靠 BlockerIndex 配对。
            n = r.GetByte();
            // Every table entry is read even when it cannot be applied, so the reader stays
            // aligned and the final byte check still holds.
            for (var i = 0; i < n; i++)
            {
                var hits = r.GetByte();
                var broken = r.GetBool();
                // Entries past the end of the local table list, or arriving with no map, are
                // consumed and dropped.
                if (st.Map != null && i < st.Tables.Count)
                {
                    var t = st.Tables[i];
                    t.Hits = hits; t.Broken = broken;
                    // Only a broken table changes its blocker, and only to broken; an unbroken
                    // table never sets the blocker back.
                    if (broken && t.BlockerIndex >= 0 && t.BlockerIndex < st.Map.Blockers.Count)
                    {
                        var b = st.Map.Blockers[t.BlockerIndex];
                        b.Broken = true;
                        // Writing the entry back makes the change stick even when the list hands
                        // out a copy of its element.
                        st.Map.Blockers[t.BlockerIndex] = b;
                    }
                }
            }

            // True only when every byte was used; leftover bytes give false even though the state
            // has already been overwritten.
            return r.AvailableBytes == 0;
        }

        /// <summary>
        /// Keeps list objects alive between snapshots: with 5 entries and n = 3 the last two are
        /// removed, with 1 entry and n = 3 two fresh T objects are appended.
        /// </summary>
        private static void Fit<T>(List<T> list, int n) where T : class, new()
        {
            while (list.Count > n) { list.RemoveAt(list.Count - 1); }
            while (list.Count < n) { list.Add(new T()); }
        }

        /// <summary>长度字段走这里：byte 装不下 >255，超上限即抛 InvalidOperationException。</summary>
        private static void PutLen(NetDataWriter w, int count)
        {
            // A count of 256 or more throws rather than being cast, since a byte cast of 256 would
            // write 0.
            if (count > MaxListLength)
            {
                throw new InvalidOperationException(
                    "实体数量超过协议上限 " + MaxListLength + "：" + count +
                    "。长度字段是 byte，继续写会静默截断 —— 必须改协议，不能改数据。");
            }
            w.Put((byte)count);
        }

        // ---------- 输入 ----------
        public static void WriteCommand(NetDataWriter w, int clientTick, AgentCommand cmd)
        {
            // The command frame is always 24 bytes: kind, tick (4), move x and z (8), aim x and z
            // (8), the flags byte and two target ids.
            w.Reset();
            w.Put((byte)NetOp.Command);
            w.Put(clientTick);
            w.Put(cmd.Move.x); w.Put(cmd.Move.z);
            w.Put(cmd.Aim.x); w.Put(cmd.Aim.z);
            // One bit per button; for example interact plus jump gives 1 | 32 = 33, and the reader
            // tests the same bits.
            byte flags = 0;
            if (cmd.InteractPressed) { flags |= 1; }
            if (cmd.DrinkPressed) { flags |= 2; }
            if (cmd.AttackPressed) { flags |= 4; }
            if (cmd.StrugglePressed) { flags |= 8; }
            if (cmd.UseItemPressed) { flags |= 16; }
            if (cmd.JumpPressed) { flags |= 32; }
            if (cmd.StruggleHeld) { flags |= 64; }
            if (cmd.HealPressed) { flags |= 128; }
            w.Put(flags);
            // Target ids travel as one byte each and are read back signed, so -1 arrives as -1.
            w.Put((byte)cmd.AttackTargetId);
            w.Put((byte)cmd.TargetId);
        }

        public static AgentCommand ReadCommand(NetDataReader r, out int clientTick)
        {
            // The client tick is read first, straight after the frame-kind byte the caller
            // removed.
            clientTick = r.GetInt();
            var cmd = new AgentCommand();
            // Move and aim come back flat, with y set to 0.
            cmd.Move = new V3(r.GetFloat(), 0f, r.GetFloat());
            cmd.Aim = new V3(r.GetFloat(), 0f, r.GetFloat());
            var flags = r.GetByte();
            cmd.InteractPressed = (flags & 1) != 0;
            cmd.DrinkPressed = (flags & 2) != 0;
            cmd.AttackPressed = (flags & 4) != 0;
            cmd.StrugglePressed = (flags & 8) != 0;
            cmd.UseItemPressed = (flags & 16) != 0;
            cmd.JumpPressed = (flags & 32) != 0;
            cmd.StruggleHeld = (flags & 64) != 0;
            cmd.HealPressed = (flags & 128) != 0;
            cmd.AttackTargetId = r.GetSByte();
            cmd.TargetId = r.GetSByte();
            return cmd;
        }

        // ---------- 事件（长度小） ----------
        /// <summary>
        /// 事件帧：逐条写 Code、Text、ActorId、TargetId、Value。
        ///
        /// 长度：>255 时只写前 255 条 —— 绝不写出超过长度前缀的条数。
        /// </summary>
        public static void WriteEvents(NetDataWriter w, List<MatchEvent> events)
        {
            w.Reset();
            w.Put((byte)NetOp.Events);
            // Unlike snapshot lists, events are capped instead of throwing: 300 pending events
            // send the first 255 and drop the rest.
            var n = events.Count > MaxListLength ? MaxListLength : events.Count;
            w.Put((byte)n);
            for (var i = 0; i < n; i++)
            {
                var ev = events[i];
                // Null code or text goes out as an empty string, so the reader gets "" rather than
                // null.
                w.Put(ev.Code ?? "");
                w.Put(ev.Text ?? "");
                w.Put((sbyte)ev.ActorId);
                w.Put((sbyte)ev.TargetId);
                w.Put(ev.Value);
            }
        }

        /// <summary>
        /// Events are appended to the given list without clearing it, so what the list already held
        /// stays in front of them.
        /// </summary>
        public static void ReadEventsInto(NetDataReader r, List<MatchEvent> into)
        {
            if (into == null)
            {
                // A null target list returns before anything is read, leaving the buffer position
                // unchanged.
                return;
            }
            var n = r.GetByte();
            for (var i = 0; i < n; i++)
            {
                into.Add(new MatchEvent
                {
                    Code = r.GetString(),
                    Text = r.GetString(),
                    ActorId = r.GetSByte(),
                    TargetId = r.GetSByte(),
                    Value = r.GetFloat()
                });
            }
        }

        // ---------- Welcome ----------
        public static void WriteWelcome(
            NetDataWriter w, byte mode, byte seat, int uid, string name,
            string mapName, bool isHost, string roomName)
        {
            // Welcome layout: kind, mode, seat, uid, name, map name, wire version, host flag, room
            // name.
            w.Reset();
            w.Put((byte)NetOp.Welcome);
            w.Put(mode);
            w.Put(seat);
            w.Put(uid);
            w.Put(name ?? "");
            w.Put(mapName ?? "");
            // WireVersion is an int, so this field takes four bytes, unlike the one-byte frame
            // kind.
            w.Put(NetProtocol.WireVersion);
            w.Put(isHost);
            w.Put(roomName ?? "");
        }

        // ---------- 控制通道：大厅 ----------

        public static void WriteRoomList(NetDataWriter w, List<RoomInfo> rooms)
        {
            w.Reset();
            w.Put((byte)NetOp.RoomList);
            // A null room list is written as an empty list; longer lists are cut to 255 entries.
            var n = rooms == null ? 0 : rooms.Count > MaxListLength ? MaxListLength : rooms.Count;
            w.Put((byte)n);
            for (var i = 0; i < n; i++)
            {
                var info = rooms[i];
                // The room id is a four-byte int, and ReadRoomList reads it back with GetInt.
                w.Put(info.Id);
                w.Put(info.Name ?? "");
                w.Put((byte)info.Humans);
                w.Put((byte)info.Seats);
                w.Put(info.Started);
            }
        }

        public static void ReadRoomList(NetDataReader r, List<RoomInfo> into)
        {
            if (into == null)
            {
                return;
            }
            var n = r.GetByte();
            // Unlike ReadEventsInto, the room list is replaced, not appended to.
            into.Clear();
            for (var i = 0; i < n; i++)
            {
                into.Add(new RoomInfo
                {
                    Id = r.GetInt(),
                    Name = r.GetString(),
                    Humans = r.GetByte(),
                    Seats = r.GetByte(),
                    Started = r.GetBool()
                });
            }
        }

        /// <summary>
        /// An empty error string is written when none is given, so ReadRoomJoin always finds a
        /// string in that slot.
        /// </summary>
        public static void WriteRoomJoin(NetDataWriter w, int roomId, int port, string error)
        {
            w.Reset();
            w.Put((byte)NetOp.RoomJoin);
            w.Put(roomId);
            w.Put(port);
            w.Put(error ?? "");
        }

        public static void ReadRoomJoin(NetDataReader r, out int roomId, out int port, out string error)
        {
            // Fields come back in write order: room id, port, then error text.
            roomId = r.GetInt();
            port = r.GetInt();
            error = r.GetString();
        }

        public static void WriteLobby(
            NetDataWriter w, List<LobbySeat> seats, bool started, int mySeat, bool isHost)
        {
            w.Reset();
            w.Put((byte)NetOp.Lobby);
            w.Put(started);
            // The caller's seat is a four-byte int, while each listed seat number is a single
            // byte.
            w.Put(mySeat);
            w.Put(isHost);
            // Null seats are written as zero entries; more than 255 are cut to the first 255.
            var n = seats == null ? 0 : seats.Count > MaxListLength ? MaxListLength : seats.Count;
            w.Put((byte)n);
            for (var i = 0; i < n; i++)
            {
                var seat = seats[i];
                w.Put((byte)seat.Seat);
                w.Put(seat.Human);
                w.Put(seat.Ready);
                w.Put(seat.Host);
                w.Put(seat.Name ?? "");
            }
        }

        /// <summary>
        /// Returns false only when the target list is null; then nothing is read and the outputs
        /// keep their defaults of not started, seat -1 and not host.
        /// </summary>
        public static bool ReadLobby(
            NetDataReader r, List<LobbySeat> into, out bool started, out int mySeat, out bool isHost)
        {
            started = false;
            mySeat = -1;
            isHost = false;
            if (into == null)
            {
                return false;
            }
            started = r.GetBool();
            mySeat = r.GetInt();
            isHost = r.GetBool();
            var n = r.GetByte();
            // The seat list is cleared and rebuilt from the frame on every read.
            into.Clear();
            for (var i = 0; i < n; i++)
            {
                into.Add(new LobbySeat
                {
                    Seat = r.GetByte(),
                    Human = r.GetBool(),
                    Ready = r.GetBool(),
                    Host = r.GetBool(),
                    Name = r.GetString()
                });
            }
            return true;
        }
    }
}

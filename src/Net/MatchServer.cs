/*
 * Runs one authoritative match room over LiteNetLib UDP, driven entirely by an outer loop calling
 * Tick. Network callbacks fire inside PollEvents at the start of Tick, so seat, name, ready and
 * command state is only changed from that caller. Before a match, Tick checks whether the room may
 * start. After BeginMatch it advances MatchSim in fixed 1/30 s steps: bots and the stored per-seat
 * commands are fed to the sim, then events, snapshots and the end result are sent to every seated
 * peer. _seatOf and _peerOfSeat are kept as mirror images of each other, and every seat change
 * updates both.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using LiteNetLib;
using LiteNetLib.Utils;
using DorraVel.Core;

namespace DorraVel.Net
{
    /// <summary>
    /// 权威服务器房间：客户端连进来，鉴会话票据后分配席位，
    /// 把客户端的 <see cref="AgentCommand"/> 塞进对应 Agent，跑 MatchSim 步进，
    /// 再把快照/事件广播回去。没人坐的席位交给 BotBrain。
    ///
    /// 协议：
    ///   握手   C→S  ConnectionRequest 携带 key = <see cref="AppKey"/>
    ///          C→S  Hello        op + 会话票据 + 版本号       应用层在连接建立后发第一条消息
    ///          S→C  Reject       op + 人话原因                版本/鉴权/满员 都走它，发完稍后断开
    ///          S→C  Welcome      席位、玩家 id、名字、地图名、是否房主、房间名
    ///   大厅   C→S  Ready / Kick / SetRole；S→C 大厅总图，走 ReliableOrdered
    ///   对局   C→S  Command      op + <see cref="AgentCommand"/> 二进制
    ///          S→C  Snapshot     <see cref="NetSerialize"/> 二进制，走 Unreliable（超出单包上限时改走 ReliableOrdered）
    ///          S→C  Events       事件列表，走 ReliableOrdered
    ///          S→C  MatchEnd     op + 终局结果，走 ReliableOrdered
    ///   断连   该席位即刻腾空，下一拍起按 <see cref="BotsTakeOverAbandonedSeats"/> 决定是否转 Bot；
    ///          握手 8 秒没凑齐 Hello 就掐连接，防止僵尸连接占洞。
    ///
    /// 每拍 1/30 秒，快照每 3 拍一次（10Hz）。
    /// </summary>
    public sealed class MatchServer : IDisposable
    {
        /// <summary>
        /// Passed to AcceptIfKey, so a connection request carrying any other key is refused before
        /// a peer exists.
        /// </summary>
        public const string AppKey = "DorraVel.v1";
        public const int MaxSeats = 5;
        private const int SnapshotEveryNTicks = 3;
        /// <summary>
        /// Seconds a connected peer may go without a successful Hello; ExpireHandshakes disconnects
        /// it after that.
        /// </summary>
        private const float HandshakeTimeout = 8.0f;
        /// <summary>Reject / 踢人消息发出后留给包上路的秒数，到点再断开。</summary>
        private const double RejectFlushGrace = 0.5;
        /// <summary>
        /// Compared exactly against the int a client appends to Hello; any other value, including a
        /// missing one read as 0, gets a Reject.
        /// </summary>
        private const int ProtocolVersion = 5;
        /// <summary>
        /// Fixed step length: Tick adds this to _nextTickTime after each StepOnce, so the sim
        /// advances by whole steps however often Tick is called.
        /// </summary>
        private const float TickInterval = 1f / 30f;

        private readonly NetManager _net;
        private readonly EventBasedNetListener _listener;
        private readonly string _hmacSecret; // 票据校验密钥
        /// <summary>当前房间用的鉴权模式。</summary>
        public TicketMode TicketMode { get; private set; }
        private readonly MatchMap _map;
        private readonly float _scoutSeconds;
        private MatchSim _sim;
        private double _nextTickTime;
        private int _tickCount;
        private bool _endBroadcast;

        /// <summary>当前对局（未开局为 null）。</summary>
        public MatchSim Sim { get { return _sim; } }

        /// <summary>
        /// Peer → seat for peers that finished Hello; its Count is ConnectedCount, and a peer is
        /// seated only while it has an entry here.
        /// </summary>
        private readonly Dictionary<NetPeer, int> _seatOf = new Dictionary<NetPeer, int>();
        private readonly Dictionary<NetPeer, double> _lastRecvOf = new Dictionary<NetPeer, double>();
        private NetPeer _hostPeer; // 房主 = 第一个完成 Hello 的连接；离开后按席位号顺延给下一位真人
        /// <summary>
        /// Seat → peer, the reverse of _seatOf; every path that adds, removes or moves a seat
        /// updates both maps together.
        /// </summary>
        private readonly Dictionary<int, NetPeer> _peerOfSeat = new Dictionary<int, NetPeer>();
        private readonly Dictionary<int, string> _nameOfSeat = new Dictionary<int, string>();
        // 准备就绪状态（开局前；开局后值失去意义）
        private readonly Dictionary<int, bool> _readyOfSeat = new Dictionary<int, bool>();
        // 连接建立的时刻（秒表秒数），超过 HandshakeTimeout 还没发 Hello 就断开
        private readonly Dictionary<NetPeer, float> _handshakeStart = new Dictionary<NetPeer, float>();
        /// <summary>
        /// Latest command per seated human, reused every step until a newer one arrives; presses
        /// are cleared after each use by ClearEdgeKeys.
        /// </summary>
        private readonly Dictionary<int, AgentCommand> _commands = new Dictionary<int, AgentCommand>();
        // 被拒的连接若立刻 Disconnect，Reject 包就发不出去。攒到这儿，到点再断。
        private readonly Dictionary<NetPeer, double> _rejectDeadline = new Dictionary<NetPeer, double>();
        /// <summary>
        /// Peers already told they were kicked, with the clock time at which FlushKicks disconnects
        /// them; the seat is freed only by the later disconnect callback.
        /// </summary>
        private readonly Dictionary<NetPeer, double> _kickDeadline = new Dictionary<NetPeer, double>();
        /// <summary>每拍一次的事件收集器复用，别每拍 new。</summary>
        private readonly List<MatchEvent> _pendingEvents = new List<MatchEvent>();
        // 整局 MatchEvent 日志（只在内存里）：每拍 DrainEvents 取到的那批追加进来，供 DrainEventLog 一次性取走。
        private readonly List<MatchEvent> _eventLog = new List<MatchEvent>();
        /// <summary>
        /// One buffer shared by every outgoing message; each send path writes a whole message into
        /// it and sends it before the next message is written.
        /// </summary>
        private readonly LiteNetLib.Utils.NetDataWriter _writer = new LiteNetLib.Utils.NetDataWriter();
        private readonly BotBrain _bots = new BotBrain(MaxSeats);
        /// <summary>"坐过人"的记号，决定 Bot 接管规则。</summary>
        private readonly bool[] _seatHadHuman = new bool[MaxSeats];
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Used until the first snapshot broadcast reads the real per-packet limit from a connected
        /// peer.
        /// </summary>
        private int _unreliableLimit = 1023;

        /// <summary>本场 LiteNetLib socket 是否开起来了（端口被占用等情况下为 false）。</summary>
        public bool Listening { get { return _listening; } }
        private bool _listening;

        /// <summary>
        /// Registers the four listener callbacks before starting the socket. A bind failure does
        /// not throw; it only leaves Listening false.
        /// </summary>
        public MatchServer(int port, string ticketSecret, MatchMap map = null, float scoutSeconds = 45.0f,
            TicketMode ticketMode = TicketMode.DevHmac, string roomName = null)
        {
            Port = port;
            _hmacSecret = ticketSecret;
            _map = map ?? MatchMap.CreateBlockout();
            _scoutSeconds = scoutSeconds;
            TicketMode = ticketMode;
            RoomName = roomName ?? "";
            _listener = new EventBasedNetListener();
            _listener.ConnectionRequestEvent += OnConnectionRequest;
            _listener.PeerConnectedEvent += OnPeerConnected;
            _listener.PeerDisconnectedEvent += OnPeerDisconnected;
            _listener.NetworkReceiveEvent += OnNetworkReceive;
            // AutoRecycle returns each packet reader to the pool after the receive callback, so
            // readers must not be kept past OnNetworkReceive.
            _net = new NetManager(_listener) { AutoRecycle = true, UpdateTime = 15, DisconnectTimeout = 5000 };
            // 开口失败不能装作没事：记下结果供外部查询，并打一行日志。
            _listening = _net.Start(port);
            if (!_listening)
                Console.WriteLine("  [房间] 端口 " + port + " 绑定失败 —— 这一局不可用（端口被占用或权限不足）");
        }

        /// <summary>实际监听的 UDP 端口。</summary>
        public int Port { get; private set; }

        /// <summary>已完成握手、占了席位的连接数。</summary>
        public int ConnectedCount { get { return _seatOf.Count; } }

        /// <summary>本局是否已开（= Sim 已建）。</summary>
        public bool Running { get { return _sim != null; } }

        /// <summary>最近一次发给客户端的拒绝原因。</summary>
        public string LastRejectReason { get; private set; }

        /// <summary>最近一帧快照的字节数。</summary>
        public int LastSnapshotBytes { get; private set; }

        /// <summary>最近一帧快照是否因超出单包上限而改走可靠通道。</summary>
        public bool LastSnapshotReliable { get; private set; }

        /// <summary>Unreliable 通道单包上限（取自第一个连接）。</summary>
        public int UnreliableLimit { get { return _unreliableLimit; } }

        /// <summary>本房间出现过的最大快照字节数。</summary>
        public int PeakSnapshotBytes { get; private set; }

        /// <summary>满足开局条件时 Tick 是否自动开局；false 时等外部调 <see cref="BeginMatch"/>。</summary>
        public bool AutoStartWhenFull = true;

        /// <summary>开局至少需要的真人数。</summary>
        public int RequiredPlayers = 1;

        /// <summary>
        /// 空位是否用 Bot 填满：
        ///   true（默认）：真人数够 <see cref="RequiredPlayers"/> 即可开，空位 Bot 顶上；
        ///   false       ：满员 <see cref="MaxSeats"/> 才开。
        /// </summary>
        public bool FillEmptySeatsWithBots = true;

        /// <summary>是否要求全员准备才可开局。</summary>
        public bool RequireReady = true;

        /// <summary>
        /// 坐过人的席位在那个人离开后是否由 Bot 接管。
        /// true（默认）= Bot 接管；false = 该席位不再有人给它出指令。
        /// </summary>
        public bool BotsTakeOverAbandonedSeats = true;

        /// <summary>分配席位时真人是否优先坐鼠位（1..4），猫位 0 留到最后。</summary>
        public bool HumanSeatPreferRat = true;

        /// <summary>大厅总图：每个席位的名字、是否真人、是否准备、是否房主。</summary>
        public List<LobbySeat> BuildRoster()
        {
            // Read once so every row in the roster is compared against the same host seat.
            int hostSeat = HostSeat;
            var roster = new List<LobbySeat>(MaxSeats);
            for (int s = 0; s < MaxSeats; ++s)
            {
                bool human = _peerOfSeat.ContainsKey(s);
                string name; if (!_nameOfSeat.TryGetValue(s, out name)) name = "";
                // Always five rows in seat order; an empty seat shows Name "" and Human false, and
                // Ready is false for any seat without a human even if a stale flag exists.
                roster.Add(new LobbySeat
                {
                    Seat = s, Name = name, Human = human, Ready = human && IsReadySeat(s), Host = s == hostSeat,
                });
            }
            return roster;
        }

        /// <summary>把当前大厅总图写成一帧、逐席定制后广播。没人就不发。</summary>
        private void BroadcastLobby()
        {
            // Nothing to send and nobody to build the roster for when no seat is held by a human.
            if (_peerOfSeat.Count == 0) return;
            var roster = BuildRoster(); // 每次现算，不读旧缓存
            int hostSeat = HostSeat;
            bool started = _sim != null;
            foreach (var kv in _peerOfSeat)
            {
                // The per-seat index and host flag are passed in, so each peer's copy is built
                // separately from the same roster.
                NetSerialize.WriteLobby(_writer, roster, started, kv.Key, kv.Key == hostSeat);
                kv.Value.Send(_writer, DeliveryMethod.ReliableOrdered);
            }
        }

        /// <summary>取走并清空整局事件日志。</summary>
        public List<MatchEvent> DrainEventLog()
        {
            // Copies before clearing, so the caller gets the log gathered since the last drain and
            // later steps start an empty one.
            var log = new List<MatchEvent>(_eventLog);
            _eventLog.Clear();
            return log;
        }

        /// <summary>是否真人坐着该位置；Bot 位为 false。</summary>
        public bool IsHumanSeat(int seat) => _peerOfSeat.ContainsKey(seat);

        /// <summary>本房间名称（创建时登记）。</summary>
        public string RoomName { get; private set; }

        /// <summary>房主所在席位；没有房主返回 -1。</summary>
        public int HostSeat { get { int s; return (_hostPeer != null && _seatOf.TryGetValue(_hostPeer, out s)) ? s : -1; } }
        /// <summary>
        /// The seat &gt;= 0 check stops a query for -1 from matching HostSeat's "no host" value.
        /// </summary>
        public bool IsHostSeat(int seat) => seat >= 0 && seat == HostSeat;

        /// <summary>某席位昵称；空席返回 null。</summary>
        public string SeatName(int seat) { string n; return _nameOfSeat.TryGetValue(seat, out n) ? n : null; }

        /// <summary>席位是否已点准备；席位空返回 false。</summary>
        public bool IsReadySeat(int seat) => _readyOfSeat.TryGetValue(seat, out bool r) && r;

        /// <summary>真人席位数。</summary>
        public int HumanCount => _peerOfSeat.Count;

        /// <summary>已点准备的真人数。</summary>
        public int ReadyHumanCount
        {
            get
            {
                int n = 0;
                foreach (var kv in _peerOfSeat) if (IsReadySeat(kv.Key)) n++;
                return n;
            }
        }

        /// <summary>开局：建 Sim、重置拍计数并广播大厅。已开局则什么都不做。</summary>
        public void BeginMatch()
        {
            // Idempotent: a second call after the match exists leaves the running sim and its tick
            // count untouched.
            if (_sim != null) return;
            _sim = new MatchSim(_map, _scoutSeconds, MatchRules.MatchTimeoutTotal);
            // Sets the first step due immediately, so the next Tick runs one StepOnce at once
            // instead of catching up from the server's start time.
            _nextTickTime = _clock.Elapsed.TotalSeconds;
            _tickCount = 0;
            _endBroadcast = false;
            _pendingEvents.Clear();
            BroadcastLobby();
        }

        public void Dispose()
        {
            if (_net != null && _net.IsRunning)
                _net.Stop();
        }

        /// <summary>外部循环每帧调用：收包、处理超时/延迟断开，按时钟补齐该走的拍子。</summary>
        public void Tick()
        {
            // All connect, disconnect and receive callbacks run inside this call, before the
            // timeout and start checks below see the new state.
            _net.PollEvents();
            ExpireHandshakes();
            FlushRejects();
            FlushKicks();
            // Before the match only the start check runs; with AutoStartWhenFull false the room
            // waits here until BeginMatch is called from outside.
            if (_sim == null)
            {
                if (AutoStartWhenFull && CanStart())
                    BeginMatch();
                return;
            }
            double now = _clock.Elapsed.TotalSeconds;
            // Catch-up loop: if the outer loop stalls for 0.1 s, about three steps run in this one
            // call, keeping sim time in line with the clock.
            while (now >= _nextTickTime)
            {
                StepOnce();
                _nextTickTime += TickInterval;
                now = _clock.Elapsed.TotalSeconds;
                // Stops stepping once the match has ended; _nextTickTime keeps moving, but
                // StepOnce only sends the end result once.
                if (_sim.Phase == MatchPhase.Ended) break;
            }
        }

        /// <summary>
        /// Example: RequiredPlayers 1, bots on, RequireReady on — one seated human who has pressed
        /// Ready passes every check. With RequiredPlayers 0, an empty room passes too, since the
        /// ready loop has no seats to check.
        /// </summary>
        private bool CanStart()
        {
            if (ConnectedCount < RequiredPlayers) return false;
            // With bot filling off, the room waits for all five seats to be held by humans.
            if (!FillEmptySeatsWithBots && ConnectedCount < MaxSeats) return false;
            if (RequireReady)
            {
                foreach (var kv in _peerOfSeat)
                    if (!IsReadySeat(kv.Key)) return false;
            }
            return true;
        }

        /// <summary>
        /// One fixed step: build this step's inputs, advance the sim, then log and send its events,
        /// plus a snapshot and the end result when due.
        /// </summary>
        private void StepOnce()
        {
            _sim.ClearCommands();
            if (FillEmptySeatsWithBots)
            {
                // Bot input is written first, so on a seat that has both, the human command
                // applied below overrides it.
                for (int i = 0; i < _sim.Agents.Count && i < MaxSeats; ++i)
                {
                    // Skipped only when a human is seated and has sent at least one command; a
                    // newly seated human who has not sent one yet falls through to the bot rule.
                    if (_peerOfSeat.ContainsKey(i) && _commands.ContainsKey(i)) continue;
                    // A seat no human has ever held always gets a bot. A seat a human has held
                    // gets one only when BotsTakeOverAbandonedSeats is true, which also covers a
                    // seated human with no command yet.
                    if (!_seatHadHuman[i] || BotsTakeOverAbandonedSeats)
                        _bots.Fill(_sim, i);
                }
            }
            foreach (var kv in _commands)
                _sim.SetCommand(kv.Key, kv.Value);
            // Clears presses in the stored commands after they have been handed to the sim. Held
            // inputs keep repeating each step, but a single press is not replayed on later steps.
            ClearEdgeKeys();
            _sim.Step();
            _tickCount++;
            _sim.DrainEvents(_pendingEvents);
            if (_pendingEvents.Count > 0)
            {
                _eventLog.AddRange(_pendingEvents);
                BroadcastEvents();
            }
            // Counts 3, 6, 9, … send a snapshot, which at 30 steps per second is ten per second.
            if (_tickCount % SnapshotEveryNTicks == 0)
                BroadcastSnapshot();
            // Runs once per match: the flag set here stops later steps from sending the end result
            // again, and a final snapshot goes out just before it.
            if (_sim.Phase == MatchPhase.Ended && !_endBroadcast)
            {
                _endBroadcast = true;
                BroadcastSnapshot();
                BroadcastMatchEnd();
            }
        }

        /// <summary>边沿键只生效一拍：喂给 Sim 之后清掉，等客户端下一条命令再按。</summary>
        private void ClearEdgeKeys()
        {
            // Keys are copied to a list first because the loop writes back into the same
            // dictionary it would otherwise be enumerating.
            if (_commands.Count == 0) return;
            var seats = new List<int>(_commands.Keys);
            for (int i = 0; i < seats.Count; ++i)
            {
                var cmd = _commands[seats[i]];
                cmd.InteractPressed = false;
                cmd.AttackPressed = false;
                cmd.UseItemPressed = false;
                cmd.StrugglePressed = false;
                cmd.DrinkPressed = false;
                cmd.JumpPressed = false;
                cmd.HealPressed = false;
                _commands[seats[i]] = cmd;
            }
        }

        private void OnConnectionRequest(ConnectionRequest request)
        {
            // Only seated peers are counted, so several unseated connections can be pending at
            // once; the Hello handler checks for a free seat again.
            if (_seatOf.Count >= MaxSeats) { request.Reject(); return; }
            if (_sim != null) { request.Reject(); return; }
            // AcceptIfKey returns null for a key other than AppKey; that request is refused and no
            // timer is started.
            var peer = request.AcceptIfKey(AppKey);
            if (peer == null) return;
            // Starts the handshake clock that ExpireHandshakes measures against HandshakeTimeout.
            _handshakeStart[peer] = (float)_clock.Elapsed.TotalSeconds;
        }

        private void OnPeerConnected(NetPeer peer)
        {
            // Fallback so a connected peer always has a handshake start time, even if none was
            // recorded when the request was accepted.
            if (!_handshakeStart.ContainsKey(peer))
                _handshakeStart[peer] = (float)_clock.Elapsed.TotalSeconds;
        }

        private void OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
        {
            int seat;
            // Only a seated peer frees a seat; for a peer that never sent a valid Hello, only its
            // timers are removed below.
            if (_seatOf.TryGetValue(peer, out seat))
            {
                double idle = -1;
                double last;
                if (_lastRecvOf.TryGetValue(peer, out last))
                    idle = _clock.Elapsed.TotalSeconds - last;
                Console.WriteLine("  断开：席位 " + seat + " · " + info.Reason +
                    (idle >= 0 ? " · 最后收包 " + idle.ToString("F1") + "s 前" : ""));
                // The seat is freed at once: peer maps, stored command, name and ready flag all
                // go, while _seatHadHuman stays set for the bot takeover rule.
                _seatOf.Remove(peer);
                _peerOfSeat.Remove(seat);
                _commands.Remove(seat);
                _nameOfSeat.Remove(seat);
                _readyOfSeat.Remove(seat);
                // Host handover happens before the lobby broadcast, so the roster sent out already
                // names the new host.
                EnsureHost();
                BroadcastLobby();
            }
            // Clears any pending timers for any peer, so a peer that was already gone is not
            // disconnected again by a later flush.
            _handshakeStart.Remove(peer);
            _rejectDeadline.Remove(peer);
            _kickDeadline.Remove(peer);
            _lastRecvOf.Remove(peer);
        }

        /// <summary>
        /// Returns -1 when all five seats are held. Example with rat preference: seats 1 and 2
        /// taken gives 3; seats 1–4 taken gives cat seat 0.
        /// </summary>
        private int AllocSeat()
        {
            if (HumanSeatPreferRat)
            {
                for (int s = 1; s < MaxSeats; ++s)
                    if (!_peerOfSeat.ContainsKey(s)) return s;
                if (!_peerOfSeat.ContainsKey(0)) return 0;
                return -1;
            }
            for (int s = 0; s < MaxSeats; ++s)
                if (!_peerOfSeat.ContainsKey(s)) return s;
            return -1;
        }

        private void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod deliveryMethod)
        {
            _lastRecvOf[peer] = _clock.Elapsed.TotalSeconds;
            // The first byte of every client message selects the handler; an unknown op falls
            // through all branches and is ignored.
            var op = (NetOp)reader.GetByte();
            if (op == NetOp.Hello)
            {
                string ticket = reader.GetString();
                // A Hello with fewer than four bytes left after the ticket reads as version 0,
                // which never equals ProtocolVersion, so it is rejected.
                int version = reader.AvailableBytes >= 4 ? reader.GetInt() : 0;
                if (version != ProtocolVersion)
                {
                    SendReject(peer, "客户端与服务端协议版本不一致（服务端 v" + ProtocolVersion + " / 客户端 v" + version + "）");
                    return;
                }
                int playerId;
                string playerName, error;
                // TicketMode picks the verifier. Both use the same secret and give a player id and
                // name, or an error text that goes into the Reject.
                bool ok = TicketMode == TicketMode.Jwt
                    ? TicketVerifier.TryVerifyJwt(ticket, _hmacSecret, out playerId, out playerName, out error)
                    : TicketVerifier.TryVerify(ticket, _hmacSecret, out playerId, out playerName, out error);
                if (!ok)
                {
                    SendReject(peer, "鉴权失败：" + error);
                    return;
                }
                // A second Hello from a seated peer keeps its seat and gets the Welcome again.
                bool seated = _seatOf.TryGetValue(peer, out int seat);
                // For a new peer, this check and the -1 check below both lead to the same "seats
                // full" Reject.
                if (!seated && _seatOf.Count >= MaxSeats)
                {
                    SendReject(peer, "席位已满");
                    return;
                }
                // A peer already seated keeps its seat, but its name is rewritten and its ready
                // flag reset to false below.
                if (!seated) seat = AllocSeat();
                if (seat < 0)
                {
                    SendReject(peer, "席位已满");
                    return;
                }
                _seatOf[peer] = seat;
                _peerOfSeat[seat] = peer;
                // The seat is marked here, so from now on bot takeover on this seat follows
                // BotsTakeOverAbandonedSeats.
                if (seat >= 0 && seat < _seatHadHuman.Length) _seatHadHuman[seat] = true;
                _handshakeStart.Remove(peer);
                _nameOfSeat[seat] = playerName ?? "";
                _readyOfSeat[seat] = false;
                // The first peer to finish Hello becomes host; later hosts are chosen only by
                // EnsureHost after the host leaves.
                if (_hostPeer == null) _hostPeer = peer;
                NetSerialize.WriteWelcome(_writer, NetMode.Room, (byte)seat, playerId, playerName ?? "", _map.Name,
                    _hostPeer == peer, RoomName);
                peer.Send(_writer, DeliveryMethod.ReliableOrdered);
                BroadcastLobby();
                return;
            }
            if (op == NetOp.Ready)
            {
                int seat;
                if (!_seatOf.TryGetValue(peer, out seat)) return;
                bool ready = reader.GetBool();
                bool old;
                // A missing entry counts as a change, so the first Ready message from a seat
                // always triggers a broadcast.
                bool changed = !_readyOfSeat.TryGetValue(seat, out old) || old != ready;
                _readyOfSeat[seat] = ready;
                if (changed) BroadcastLobby();
                return;
            }
            if (op == NetOp.Kick)
            {
                int seat;
                if (!_seatOf.TryGetValue(peer, out seat)) return;
                // The target seat is one unsigned byte; out-of-range values are dropped inside
                // HandleKick.
                int target = reader.GetByte();
                HandleKick(seat, target);
                return;
            }
            if (op == NetOp.SetRole)
            {
                int seat;
                if (!_seatOf.TryGetValue(peer, out seat)) return;
                int target = reader.GetByte();
                bool wantCat = reader.GetBool();
                HandleSetRole(seat, target, wantCat);
                return;
            }
            if (op == NetOp.Command)
            {
                int seat;
                if (!_seatOf.TryGetValue(peer, out seat)) return;
                // Commands are accepted only from seated peers, but also before the match starts;
                // they wait in _commands until the first step.
                var cmd = NetSerialize.ReadCommand(reader, out _);
                // The latest command per seat is kept, but presses in a stored command that has
                // not been stepped yet are carried into it, so none is lost between ticks.
                AgentCommand prev;
                // Example: a command with AttackPressed arrives, then a newer one without it
                // before the next step; the stored command keeps AttackPressed true, so the press
                // reaches the sim.
                if (_commands.TryGetValue(seat, out prev))
                {
                    cmd.InteractPressed |= prev.InteractPressed;
                    cmd.AttackPressed |= prev.AttackPressed;
                    cmd.UseItemPressed |= prev.UseItemPressed;
                    cmd.StrugglePressed |= prev.StrugglePressed;
                    cmd.DrinkPressed |= prev.DrinkPressed;
                    cmd.JumpPressed |= prev.JumpPressed;
                    cmd.HealPressed |= prev.HealPressed;
                }
                _commands[seat] = cmd;
            }
        }

        /// <summary>房主踢人：先发一条说明，稍后再断开。</summary>
        private void HandleKick(int mySeat, int target)
        {
            // Only the host may kick, never itself, and only a seat held by a human.
            if (!IsHostSeat(mySeat)) return;
            if (target == mySeat) return;
            if (target < 0 || target >= MaxSeats) return;
            NetPeer peer;
            if (!_peerOfSeat.TryGetValue(target, out peer) || peer == null) return;
            // A repeated kick for a peer already waiting to be disconnected does nothing, so the
            // message is not sent twice.
            if (_kickDeadline.ContainsKey(peer)) return;
            _writer.Reset();
            _writer.Put((byte)NetOp.Kick);
            _writer.Put("你被房主移出了房间");
            peer.Send(_writer, DeliveryMethod.ReliableOrdered);
            // The disconnect is delayed by RejectFlushGrace so the kick message can leave before
            // the connection closes.
            _kickDeadline[peer] = _clock.Elapsed.TotalSeconds + RejectFlushGrace;
            Console.WriteLine("  [房间] 房主（席位 " + mySeat + "）踢掉了席位 " + target);
        }

        /// <summary>房主在开局前把某位真人换到猫位或鼠位。</summary>
        private void HandleSetRole(int mySeat, int target, bool wantCat)
        {
            if (!IsHostSeat(mySeat)) return;
            if (_sim != null) return;
            if (target < 0 || target >= MaxSeats) return;
            if (!_peerOfSeat.ContainsKey(target)) return;
            // No-op when the target already has the requested role: seat 0 asking for cat, or a
            // rat seat asking for rat.
            if ((target == 0) == wantCat) return;
            if (wantCat)
            {
                MoveHuman(target, 0);
            }
            else
            {
                int ratSeat = FindFreeRatSeat();
                // With all rat seats held, the cat swaps with seat 1, and the human there becomes
                // the cat.
                if (ratSeat < 0) ratSeat = 1;
                MoveHuman(target, ratSeat);
            }
            BroadcastLobby();
        }

        private int FindFreeRatSeat()
        {
            for (int s = 1; s < MaxSeats; ++s)
                if (!_peerOfSeat.ContainsKey(s)) return s;
            return -1;
        }

        /// <summary>把 from 席位的真人挪到 to；to 上若有人则互换。</summary>
        private void MoveHuman(int from, int to)
        {
            // A human already at "to" swaps seats with the mover; an empty "to" simply receives
            // the mover.
            if (from == to) return;
            NetPeer mover;
            if (!_peerOfSeat.TryGetValue(from, out mover)) return;
            NetPeer other;
            bool hasOther = _peerOfSeat.TryGetValue(to, out other) && other != null;
            // Both peers' entries are removed before either is written back, so neither map
            // briefly holds a peer under two seats.
            _peerOfSeat.Remove(from);
            _seatOf.Remove(mover);
            if (hasOther)
            {
                _peerOfSeat.Remove(to);
                _seatOf.Remove(other);
            }
            // Names, ready flags and history follow the players to their new seats.
            SwapSeatMeta(from, to);
            if (hasOther)
            {
                _peerOfSeat[from] = other;
                _seatOf[other] = from;
            }
            _peerOfSeat[to] = mover;
            _seatOf[mover] = to;
        }

        /// <summary>互换两席位的名字、准备状态和"坐过人"记号。</summary>
        private void SwapSeatMeta(int a, int b)
        {
            if (a == b) return;
            string nameA, nameB;
            // A seat without a name entry passes "no entry" on: if only a has a name, b gets it
            // and a ends up with none.
            bool hasNameA = _nameOfSeat.TryGetValue(a, out nameA);
            bool hasNameB = _nameOfSeat.TryGetValue(b, out nameB);
            if (hasNameA) _nameOfSeat.Remove(a);
            if (hasNameB) _nameOfSeat.Remove(b);
            if (hasNameB) _nameOfSeat[a] = nameB;
            if (hasNameA) _nameOfSeat[b] = nameA;

            bool readyA, readyB;
            bool hasReadyA = _readyOfSeat.TryGetValue(a, out readyA);
            bool hasReadyB = _readyOfSeat.TryGetValue(b, out readyB);
            if (hasReadyA) _readyOfSeat.Remove(a);
            if (hasReadyB) _readyOfSeat.Remove(b);
            if (hasReadyB) _readyOfSeat[a] = readyB;
            if (hasReadyA) _readyOfSeat[b] = readyA;

            // Both bounds are checked before indexing, since seat numbers reach here from network
            // bytes.
            if (a >= 0 && a < _seatHadHuman.Length && b >= 0 && b < _seatHadHuman.Length)
            {
                bool tmp = _seatHadHuman[a];
                _seatHadHuman[a] = _seatHadHuman[b];
                _seatHadHuman[b] = tmp;
            }
        }

        /// <summary>房主离开后，把房主交给席位号最小的在座真人。</summary>
        private void EnsureHost()
        {
            // Keeps the current host while it is still seated; otherwise the lowest occupied seat
            // becomes host, or nobody if the room is empty.
            if (_hostPeer != null && _seatOf.ContainsKey(_hostPeer)) return;
            _hostPeer = null;
            for (int s = 0; s < MaxSeats; ++s)
            {
                NetPeer peer;
                if (_peerOfSeat.TryGetValue(s, out peer) && peer != null)
                {
                    _hostPeer = peer;
                    return;
                }
            }
        }

        private void SendReject(NetPeer peer, string reason)
        {
            _writer.Reset();
            _writer.Put((byte)NetOp.Reject);
            _writer.Put(reason);
            peer.Send(_writer, DeliveryMethod.ReliableOrdered);
            // Dropped from the handshake timers so ExpireHandshakes does not disconnect the peer
            // before the grace period ends.
            _handshakeStart.Remove(peer);
            _rejectDeadline[peer] = _clock.Elapsed.TotalSeconds + RejectFlushGrace;
            LastRejectReason = reason;
        }

        private void FlushRejects()
        {
            if (_rejectDeadline.Count == 0) return;
            double now = _clock.Elapsed.TotalSeconds;
            List<NetPeer> due = null;
            // Due peers are gathered first because a dictionary cannot be changed while it is
            // being enumerated.
            foreach (var kv in _rejectDeadline)
            {
                if (now < kv.Value) continue;
                if (due == null) due = new List<NetPeer>();
                due.Add(kv.Key);
            }
            if (due == null) return;
            for (int i = 0; i < due.Count; ++i)
            {
                due[i].Disconnect();
                _rejectDeadline.Remove(due[i]);
            }
        }

        private void FlushKicks()
        {
            if (_kickDeadline.Count == 0) return;
            double now = _clock.Elapsed.TotalSeconds;
            List<NetPeer> due = null;
            foreach (var kv in _kickDeadline)
            {
                if (now < kv.Value) continue;
                if (due == null) due = new List<NetPeer>();
                due.Add(kv.Key);
            }
            if (due == null) return;
            // Entries are removed before any Disconnect call, so the dictionary no longer holds a
            // peer once its disconnect is requested.
            for (int i = 0; i < due.Count; ++i)
                _kickDeadline.Remove(due[i]);
            for (int i = 0; i < due.Count; ++i)
                due[i].Disconnect();
        }

        private void ExpireHandshakes()
        {
            if (_handshakeStart.Count == 0) return;
            float now = (float)_clock.Elapsed.TotalSeconds;
            List<NetPeer> expired = null;
            foreach (var kv in _handshakeStart)
            {
                // Example: a peer connected at 10.0 s with no successful Hello by 18.0 s is
                // disconnected; a seated peer is skipped at any age.
                if (now - kv.Value < HandshakeTimeout || _seatOf.ContainsKey(kv.Key)) continue;
                if (expired == null) expired = new List<NetPeer>();
                expired.Add(kv.Key);
            }
            if (expired == null) return;
            for (int i = 0; i < expired.Count; ++i)
            {
                expired[i].Disconnect();
                _handshakeStart.Remove(expired[i]);
            }
        }

        private void BroadcastSnapshot()
        {
            if (_peerOfSeat.Count == 0) return;
            int bytes = NetSerialize.WriteSnapshot(_writer, _sim);
            LastSnapshotBytes = bytes;
            if (bytes > PeakSnapshotBytes) PeakSnapshotBytes = bytes;
            foreach (var kv in _peerOfSeat)
            {
                // The limit is read from whichever peer the dictionary enumerates first; the loop
                // exits after one peer.
                _unreliableLimit = kv.Value.GetMaxSinglePacketSize(DeliveryMethod.Unreliable);
                break;
            }
            // Example: a 1200-byte snapshot against a 1023-byte limit goes ReliableOrdered to
            // every peer instead of being dropped as too large.
            bool reliable = bytes > _unreliableLimit;
            LastSnapshotReliable = reliable;
            var method = reliable ? DeliveryMethod.ReliableOrdered : DeliveryMethod.Unreliable;
            foreach (var kv in _peerOfSeat)
                kv.Value.Send(_writer, method);
        }

        private void BroadcastEvents()
        {
            // Pending events are cleared even with nobody to send to; they are already in
            // _eventLog, and the list is reused next step.
            if (_peerOfSeat.Count == 0)
            {
                _pendingEvents.Clear();
                return;
            }
            NetSerialize.WriteEvents(_writer, _pendingEvents);
            foreach (var kv in _peerOfSeat)
                kv.Value.Send(_writer, DeliveryMethod.ReliableOrdered);
            _pendingEvents.Clear();
        }

        private void BroadcastMatchEnd()
        {
            if (_peerOfSeat.Count == 0) return;
            _writer.Reset();
            _writer.Put((byte)NetOp.MatchEnd);
            // The message is the op byte plus the sim's outcome as one byte, so any outcome value
            // must fit in a byte.
            _writer.Put((byte)_sim.Outcome);
            foreach (var kv in _peerOfSeat)
                kv.Value.Send(_writer, DeliveryMethod.ReliableOrdered);
        }
    }
}

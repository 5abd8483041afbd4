/*
 * Runs the lobby: a LiteNetLib listener that checks each peer's Hello ticket and then lets it
 * create, list and join rooms. Each room is a MatchServer on its own port, which the lobby starts,
 * ticks and disposes. Control enters through Tick, which polls network events into the handlers,
 * times out silent handshakes, disconnects rejected peers after a grace period, ticks each room
 * and every 2s sweeps empty rooms. Authenticated peers live in _peers plus the uid and name maps;
 * only they may send room commands and receive list broadcasts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using LiteNetLib;
using LiteNetLib.Utils;

namespace DorraVel.Net
{
    /// <summary>
    /// 联网版的"房间列表"：一个常驻监听的大厅（默认端口 <see cref="DefaultPort"/>），客户端开局先连它——
    /// 有身份（ticket 里的 uid / name）、可列举、可创建。
    ///
    /// 大厅管理多个**对局房**（<c>MatchServer</c>，一房一个端口）。
    /// 新建房间 = 大厅分一个空闲端口 → 用 <see cref="RoomFactory"/> 在那个端口上起一个 MatchServer；
    /// 大厅只管「房→端口」的映射，对局的权威状态在各房间服里。
    ///
    /// 线协议（DeliveryMethod.ReliableOrdered）：
    ///   C→S  Hello      NetOp.Hello + string ticket + int 协议版本（缺省视为 0 = 老客户端）
    ///   S→C  Welcome    NetOp.Welcome + mode=0 + seat=0 + uid + name + mapName="" + int 协议版本 + isHost=false + roomName=""
    ///   S→C  Reject     NetOp.Reject + string 原因（随后断开）
    ///   C→S  RoomCmd    NetOp.RoomCmd + byte cmd + 参数（1=创建 name=string / 2=加入 roomId=int / 3=刷新；协议 v5）
    ///   S→C  RoomListMsg RoomInfo[]（玩家进大厅时发一次，然后**仅在房列表变更/定期 2s 巡检**时广播——不是每 tick 全量重发）
    ///   S→C  RoomJoin   int roomId + int port + string? error（port==0 = 失败，error 非空）
    ///
    /// 客户端拿到 RoomJoin 后断开大厅连接、改连房间服的端口；大厅只决定谁能进哪间房。
    /// 空房间在一段时间后自动回收（有人进过的 60s，从没人进过的 10s）。
    /// </summary>
    public sealed class LobbyServer : System.IDisposable
    {
        public const int DefaultPort = 7788;
        public const int BaseRoomPort = 7790;   // 房间从这里开始分端口
        /// <summary>
        /// Default cap; the constructor clamps any smaller value up to 1.
        /// </summary>
        public const int MaxRooms = 4;
        public const byte ModeLobby = 0;
        public const byte ModeRoom = 1;
        private const float EmptyRoomHoldSeconds = 60f; // 房内全员离开后还保留这么久；没任何人进去过的房 10s 后就回收
        private const float NeverJoinedHoldSeconds = 10f; // 创建了没有人进的房：故意很短
        private const float HandshakeTimeout = 8f;       // 连上后多久内必须发 Hello
        /// <summary>
        /// Seconds a rejected peer stays connected so the Reject text can arrive before
        /// FlushRejects disconnects it.
        /// </summary>
        private const double RejectFlushGrace = 0.5;

        private readonly NetManager _net;
        private readonly EventBasedNetListener _listener;
        private readonly string _secret;
        private readonly TicketMode _ticketMode;
        private readonly RoomFactory _factory;
        private readonly int _port;
        private readonly int _maxRooms;
        private readonly int _roomPortBase;
        private int _nextRoomId = 1;
        // AllocPort starts its scan here; a failed bind moves it past that port.
        private int _portCursor;
        /// <summary>
        /// Clock time of the next SweepRooms pass; it starts at 0, so the first Tick sweeps.
        /// </summary>
        private double _nextSweep;
        private readonly List<RoomEntry> _rooms = new List<RoomEntry>();
        /// <summary>
        /// _uidOf and _nameOf hold only peers whose Hello passed; OnPeerDisconnected removes them.
        /// </summary>
        private readonly Dictionary<NetPeer, int> _uidOf = new Dictionary<NetPeer, int>();
        private readonly Dictionary<NetPeer, string> _nameOf = new Dictionary<NetPeer, string>();
        // 上一次收到这条连接上任何包的时间（本地秒）。Debug 观测用：让"为什么掉线"不只有一句"找不到主机"。
        private readonly Dictionary<NetPeer, double> _lastRecvOf = new Dictionary<NetPeer, double>();
        /// <summary>
        /// Peers that are connected but not yet past Hello; ExpireHandshakes disconnects entries
        /// older than HandshakeTimeout.
        /// </summary>
        private readonly Dictionary<NetPeer, double> _handshakeStart = new Dictionary<NetPeer, double>();
        /// <summary>
        /// For each rejected peer, the clock time after which FlushRejects disconnects it.
        /// </summary>
        private readonly Dictionary<NetPeer, double> _rejectDeadline = new Dictionary<NetPeer, double>();
        /// <summary>
        /// Shared writer for one-off replies (Welcome, RoomJoin, Reject, per-peer list);
        /// _roomWriter is used only for broadcasts.
        /// </summary>
        private readonly NetDataWriter _writer = new NetDataWriter();
        private readonly NetDataWriter _roomWriter = new NetDataWriter();
        private readonly List<RoomInfo> _buffer = new List<RoomInfo>();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly StringBuilder _sig = new StringBuilder(64);
        /// <summary>
        /// Signature of the list as last broadcast, compared by BroadcastIfRoomTableChanged.
        /// </summary>
        private string _lastSig = "";
        /// <summary>
        /// Lobby members: peers that have been sent a room list, which only happens after a
        /// successful Hello; this list gates RoomCmd and receives broadcasts.
        /// </summary>
        private readonly List<NetPeer> _peers = new List<NetPeer>();

        /// <summary>按端口和房名创建一个对局服。</summary>
        public delegate MatchServer RoomFactory(int port, string roomName);

        /// <summary>
        /// Starts listening on the port at once, but nothing is processed until Tick calls
        /// PollEvents. AutoRecycle returns readers to the pool after a handler returns, so handlers
        /// must read what they need inline.
        /// </summary>
        public LobbyServer(int port, string secret, TicketMode ticketMode, RoomFactory factory, int maxRooms = MaxRooms, int roomPortBase = BaseRoomPort)
        {
            _port = port;
            _secret = secret;
            _ticketMode = ticketMode;
            _factory = factory;
            _maxRooms = Math.Max(1, maxRooms);
            _roomPortBase = roomPortBase;
            _listener = new EventBasedNetListener();
            _listener.ConnectionRequestEvent += OnConnectionRequest;
            _listener.PeerConnectedEvent += OnPeerConnected;
            _listener.PeerDisconnectedEvent += OnPeerDisconnected;
            _listener.NetworkReceiveEvent += OnNetworkReceive;
            _net = new NetManager(_listener)
            {
                AutoRecycle = true,
                UpdateTime = 15,
                DisconnectTimeout = 5000,
            };
            _net.Start(port);
        }

        public int Port { get { return _port; } }
        public int RoomCount { get { return _rooms.Count; } }

        /// <summary>
        /// Accepts only connections presenting the same key the room servers use; others are
        /// refused before any lobby state is created.
        /// </summary>
        private void OnConnectionRequest(ConnectionRequest request) { request.AcceptIfKey(MatchServer.AppKey); }

        private void OnPeerConnected(NetPeer peer)
        {
            // 第一条包必须是 Hello 握手（身份 + 协议版本）；迟迟不发就直接断开。
            // 这是大厅**自己的**握手计时，从连上的那一刻开始算。
            if (!_handshakeStart.ContainsKey(peer))
                _handshakeStart[peer] = _clock.Elapsed.TotalSeconds;
        }

        private void OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
        {
            // Only authenticated peers are logged; the bookkeeping below is cleared for every
            // peer, authenticated or not.
            if (_uidOf.TryGetValue(peer, out int uid))
            {
                // 「为什么掉线」——记下原因和最后一次收包距今多久。
                double age = _lastRecvOf.TryGetValue(peer, out double at) ? _clock.Elapsed.TotalSeconds - at : -1d;
                Console.WriteLine("  [大厅] 离开 " + NameOf(peer) + "(" + uid + ") · " + info.Reason
                    + (age >= 0d ? " · 最后收包 " + age.ToString("F1") + "s 前" : ""));
                _uidOf.Remove(peer);
                _nameOf.Remove(peer);
            }
            _lastRecvOf.Remove(peer);
            _handshakeStart.Remove(peer);
            _rejectDeadline.Remove(peer);
            _peers.Remove(peer);
        }

        private string NameOf(NetPeer peer) { return _nameOf.TryGetValue(peer, out string n) ? n : "?"; }

        private void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod method)
        {
            // 收到**任何**包都先记：哪怕是紧接着的 Reject——一条连接的"最后动静"是自检时最先要看的一行。
            _lastRecvOf[peer] = _clock.Elapsed.TotalSeconds;

            // The first byte selects the message; opcodes other than Hello and RoomCmd are
            // ignored.
            var op = (NetOp) reader.GetByte();
            if (op == NetOp.Hello)
            {
                string token = reader.GetString();
                int clientProto = reader.AvailableBytes >= sizeof(int) ? reader.GetInt() : 0; // 0 = 老客户端，没这个字段
                if (clientProto != NetProtocol.WireVersion)
                {
                    // 版本不一致 = 大厅和游戏客户端是两个独立构建，改了哪边忘了另一边。
                    // 不拦的话对方会静默收到编码错位的房间列表/加入响应——这里大声拒绝。
                    Reject(peer, "大厅与服务端协议版本不一致（服务端 v" + NetProtocol.WireVersion + " / 客户端 v" + clientProto + "）"); return;
                }
                // The ticket check is chosen by _ticketMode; both give the uid and name on
                // success, or an error text on failure.
                bool authed = _ticketMode == TicketMode.Jwt
                    ? TicketVerifier.TryVerifyJwt(token, _secret, out int jUid, out string jName, out string jErr)
                    : TicketVerifier.TryVerify(token, _secret, out jUid, out jName, out jErr);
                if (!authed) { Reject(peer, "鉴权失败：" + jErr); return; }

                // Removing the handshake timer marks the peer as done with Hello; it joins _peers
                // inside SendRoomList.
                _handshakeStart.Remove(peer);
                _uidOf[peer] = jUid;
                _nameOf[peer] = jName ?? "";
                // The count adds 1 because SendRoomList has not yet added this peer.
                Console.WriteLine("  [大厅] 接入 " + jName + "(" + jUid + ") · 在场 " + (_peers.Count + 1));
                NetSerialize.WriteWelcome(_writer, mode: ModeLobby, seat: 0, uid: jUid, name: jName, mapName: "", isHost: false, roomName: "");
                peer.Send(_writer, DeliveryMethod.ReliableOrdered);
                SendRoomList(peer);
            }
            else if (op == NetOp.RoomCmd)
            {
                // Membership in _peers, not _uidOf, is the auth test; a rejected peer still inside
                // its grace period is not a member.
                if (!_peers.Contains(peer))
                {
                    Console.WriteLine("  [大厅] 拒绝未鉴权连接的房间指令（没走 Hello）");
                    return; // 没过握手就别说话
                }
                byte cmd = reader.GetByte();
                Console.WriteLine("  [大厅] 指令 " + NameOf(peer) + " · " + (cmd == RoomOps.Create ? "创建" : cmd == RoomOps.Join ? "加入" : cmd == RoomOps.Refresh ? "刷新" : "未知#" + cmd));
                switch (cmd)
                {
                    // Arguments are read after the cmd byte; unknown cmd values are logged above
                    // and then ignored.
                    case RoomOps.Create: HandleCreate(peer, reader.GetString()); break;
                    case RoomOps.Join: HandleJoin(peer, reader.GetInt()); break;
                    case RoomOps.Refresh: SendRoomList(peer); break;
                }
            }
        }

        // ============================== 房间管理 ==============================

        private void HandleCreate(NetPeer peer, string roomName)
        {
            // Reuse rule: a room by this creator that is neither running nor occupied is returned
            // instead of a new one, and the first match in list order wins.
            if (_uidOf.TryGetValue(peer, out int creatorUid))
            {
                for (int i = 0; i < _rooms.Count; i++)
                {
                    RoomEntry r = _rooms[i];
                    if (r.Server != null && r.CreatedByUid == creatorUid && !r.Server.Running && r.Server.HumanCount <= 0)
                    {
                        // 产品策略"一个人只保留一间等待/未开局的房"：连点两次创建不应生出两间实例，
                        // 而是把他送回自己那间还空着的房。
                        Console.WriteLine("  [大厅] 复用 #" + r.Id + "「" + r.Name + "」（同一人重复创建）→ 端口 " + r.Port);
                        SendJoin(peer, r.Id, r.Port, null);
                        return;
                    }
                }
            }
            // The cap counts every entry, including ones whose Server is null until the next sweep
            // removes them.
            if (_rooms.Count >= _maxRooms)
            {
                SendJoin(peer, 0, 0, "房间数已满（最多 " + _maxRooms + " 个），请稍后再试");
                return;
            }
            int port = AllocPort();
            if (port == 0) { SendJoin(peer, 0, 0, "没有空闲端口了"); return; }
            // The default name uses _nextRoomId, which is the id this room gets if startup
            // succeeds; e.g. with _nextRoomId 3 the name is 房间 3 and the entry gets Id 3.
            string name = string.IsNullOrEmpty(roomName) ? ("房间 " + _nextRoomId) : roomName;
            // Names are cut to 16 UTF-16 characters.
            if (name.Length > 16) name = name.Substring(0, 16);

            MatchServer server = null;
            // A factory exception becomes an error RoomJoin; no entry or port is recorded.
            try { server = _factory(port, name); }
            catch (Exception e) { SendJoin(peer, 0, 0, "创建房间失败：" + e.Message); return; }
            // bind 失败（端口被旧实例占着 / 权限不足）时构造返回一个没在监听的壳 server；
            // 把它当成功登记、还让玩家连上去，得到的只是一条死连接。
            if (server == null || !server.Listening)
            {
                if (server != null) server.Dispose();
                // Moves the scan past the failed port; e.g. base 7790 and 4 rooms, with port 7792
                // failing, gives cursor (2+1)%12 = 3, so the next AllocPort tries 7793 first.
                _portCursor = (port - _roomPortBase + 1) % (_maxRooms + 8);
                SendJoin(peer, 0, 0, "房间端口 " + port + " 启动失败（被占用或权限不足），请稍后再试");
                return;
            }

            // EmptySince starts at creation time, so a room nobody enters is reclaimed by the 10s
            // rule; _nextRoomId advances only here, so failed creations use up no id.
            var entry = new RoomEntry { Id = _nextRoomId++, Name = name, Port = port, Server = server, EmptySince = _clock.Elapsed.TotalSeconds, CreatedByUid = creatorUid };
            _rooms.Add(entry);
            Console.WriteLine("  [大厅] 建房间 #" + entry.Id + " 「" + name + "」→ 端口 " + port);

            // 房间列表变了，广播给大厅里的所有人。
            BroadcastRoomList();
            SendJoin(peer, entry.Id, port, null);
        }

        /// <summary>
        /// Checks only the room's state at this moment. Failures echo the requested roomId with
        /// port 0.
        /// </summary>
        private void HandleJoin(NetPeer peer, int roomId)
        {
            RoomEntry target = null;
            for (int i = 0; i < _rooms.Count; i++) if (_rooms[i].Id == roomId) { target = _rooms[i]; break; }
            if (target == null) { SendJoin(peer, roomId, 0, "房间不存在（可能已经解散）"); return; }
            if (target.Server == null) { SendJoin(peer, roomId, 0, "房间正在关闭"); return; }
            // 已开局的房不让中途进；满员的房也不让进。
            if (target.Server.Running) { SendJoin(peer, roomId, 0, "这局已经开始了，等它结束再进"); return; }
            if (target.Server.HumanCount >= MatchServer.MaxSeats) { SendJoin(peer, roomId, 0, "房间满了（5/5）"); return; }
            SendJoin(peer, target.Id, target.Port, null);
        }

        private int AllocPort()
        {
            // Candidates are base .. base+maxRooms+7, e.g. 7790..7801 with 4 rooms. The spare
            // ports leave room for a port whose bind failed: the scan starts after it and wraps.
            // Only ports held by current rooms count as taken.
            for (int k = 0; k < _maxRooms + 8; k++)
            {
                int p = _roomPortBase + (_portCursor + k) % (_maxRooms + 8);
                bool taken = false;
                // A port counts as taken only while an entry holding it is in _rooms, including
                // entries whose Server is null.
                for (int i = 0; i < _rooms.Count; i++) if (_rooms[i].Port == p) { taken = true; break; }
                if (!taken) return p;
            }
            return 0;
        }

        /// <summary>
        /// Shares _writer with the other one-off replies; the write and the Send happen back to
        /// back, so nothing overwrites it in between.
        /// </summary>
        private void SendJoin(NetPeer peer, int roomId, int port, string error)
        {
            NetSerialize.WriteRoomJoin(_writer, roomId, port, error);
            peer.Send(_writer, DeliveryMethod.ReliableOrdered);
        }

        // ============================== 主循环 ==============================

        /// <summary>每 50ms 调一次。</summary>
        public void Tick()
        {
            // Polling first runs all handlers on this thread, so the checks below see this tick's
            // handshakes and rejects.
            _net.PollEvents();
            ExpireHandshakes();
            FlushRejects();
            // 驱动每个房间的对局服
            for (int i = 0; i < _rooms.Count; i++)
                if (_rooms[i].Server != null) _rooms[i].Server.Tick();
            SweepRooms();
        }

        /// <summary>回收空置超时的房间，然后按需广播一次房间列表。</summary>
        private void SweepRooms()
        {
            double now = _clock.Elapsed.TotalSeconds;
            if (now < _nextSweep) return;   // 每 2s 巡一次即可
            _nextSweep = now + 2.0;
            bool changed = false;
            // Walks backwards so RemoveAt does not shift entries not yet visited.
            for (int i = _rooms.Count - 1; i >= 0; i--)
            {
                RoomEntry r = _rooms[i];
                if (r.Server == null) { _rooms.RemoveAt(i); changed = true; continue; }
                // Occupancy is sampled only at sweeps: someone who enters and leaves between two
                // sweeps is never seen, so EverHadHuman stays false.
                if (r.Server.HumanCount > 0) { r.EmptySince = -1; r.EverHadHuman = true; }   // 有人在 → 重置空房计时
                else if (r.EmptySince < 0) r.EmptySince = now;
                float hold = r.EverHadHuman ? EmptyRoomHoldSeconds : NeverJoinedHoldSeconds;
                if (r.EmptySince >= 0 && now - r.EmptySince > hold)
                {
                    Console.WriteLine("  [大厅] 回收空房间 #" + r.Id + "（端口 " + r.Port + (r.EverHadHuman ? "，曾有人" : "，从没人进") + "）");
                    // The server is disposed, then the entry removed; after removal AllocPort may
                    // hand this port out again.
                    r.Server.Dispose();
                    _rooms.RemoveAt(i);
                    changed = true;
                }
            }
            // A removal always broadcasts; otherwise the list is broadcast only when player counts
            // or started flags changed.
            if (changed) BroadcastRoomList(); else BroadcastIfRoomTableChanged();
        }

        // ============================== 房间列表广播 ==============================

        /// <summary>仅当房列表可见形状变化再广播；未变化静默跳过。</summary>
        private void BroadcastIfRoomTableChanged()
        {
            BuildRoomBuffer();
            if (SigOf(_buffer) == _lastSig) return;   // 表没变 = 谁都不用打扰
            BroadcastRoomList();
        }

        /// <summary>
        /// The signature holds id, human count and started flag per room, e.g. 1:2:0|3:0:1| for
        /// room 1 waiting with two players and room 3 started with none; names are left out since
        /// an entry's Name is not changed after creation.
        /// </summary>
        private string SigOf(List<RoomInfo> rooms)
        {
            _sig.Clear();
            for (int i = 0; i < rooms.Count; i++)
            {
                RoomInfo r = rooms[i];
                _sig.Append(r.Id).Append(':').Append(r.Humans).Append(':').Append(r.Started ? 1 : 0).Append('|');
            }
            return _sig.ToString();
        }

        private void BuildRoomBuffer()
        {
            _buffer.Clear();
            for (int i = 0; i < _rooms.Count; i++)
            {
                RoomEntry r = _rooms[i];
                // Rooms with a null Server are hidden from clients, though they still hold a slot
                // and a port.
                if (r.Server == null) continue;
                _buffer.Add(new RoomInfo { Id = r.Id, Name = r.Name, Humans = r.Server.HumanCount, Seats = MatchServer.MaxSeats, Started = r.Server.Running });
            }
        }

        private void BroadcastRoomList()
        {
            BuildRoomBuffer();
            // The signature is updated even with no peers, so later sweeps compare against the
            // list as it now is.
            _lastSig = SigOf(_buffer);
            if (_peers.Count == 0) return;
            for (int i = 0; i < _peers.Count; i++)
            {
                NetSerialize.WriteRoomList(_roomWriter, _buffer);
                _peers[i].Send(_roomWriter, DeliveryMethod.ReliableOrdered);
            }
        }

        private void SendRoomList(NetPeer peer)
        {
            // A peer becomes a lobby member here; Refresh calls this again and the Contains check
            // avoids duplicates. It does not touch _lastSig, so a per-peer send never suppresses a
            // broadcast.
            if (!_peers.Contains(peer)) _peers.Add(peer);
            BuildRoomBuffer();
            NetSerialize.WriteRoomList(_writer, _buffer);
            peer.Send(_writer, DeliveryMethod.ReliableOrdered);
        }

        private void ExpireHandshakes()
        {
            if (_handshakeStart.Count == 0) return;
            // A peer expires once 8s have passed since it connected.
            float now = (float)_clock.Elapsed.TotalSeconds;
            List<NetPeer> expired = null;
            foreach (var kv in _handshakeStart)
                if (now - kv.Value >= HandshakeTimeout) { (expired ??= new List<NetPeer>()).Add(kv.Key); }
            if (expired == null) return;
            // The explicit Remove stops the same peer being disconnected again on the next tick.
            for (int i = 0; i < expired.Count; i++) { expired[i].Disconnect(); _handshakeStart.Remove(expired[i]); }
        }

        private void Reject(NetPeer peer, string reason)
        {
            _writer.Reset();
            _writer.Put((byte) NetOp.Reject);
            _writer.Put(reason);
            peer.Send(_writer, DeliveryMethod.ReliableOrdered);
            // The peer leaves handshake timing, so the shorter reject deadline decides when it is
            // disconnected; it never enters _peers.
            _handshakeStart.Remove(peer);
            // 缓冲一小段时间再断开，避免"刚发 Reject 紧接着 Disconnect"导致原因还没送达
            _rejectDeadline[peer] = _clock.Elapsed.TotalSeconds + RejectFlushGrace;
        }

        private void FlushRejects()
        {
            if (_rejectDeadline.Count == 0) return;
            double now = _clock.Elapsed.TotalSeconds;
            List<NetPeer> done = null;
            foreach (var kv in _rejectDeadline)
                if (now >= kv.Value) { (done ??= new List<NetPeer>()).Add(kv.Key); }
            if (done == null) return;
            for (int i = 0; i < done.Count; i++) { done[i].Disconnect(); _rejectDeadline.Remove(done[i]); }
        }

        /// <summary>
        /// Visits room servers in creation order, skipping null ones; a null callback does nothing.
        /// </summary>
        public void ForEachRoom(Action<MatchServer> fn) { if (fn == null) return; for (int i = 0; i < _rooms.Count; i++) if (_rooms[i].Server != null) fn(_rooms[i].Server); }
        /// <summary>
        /// One-line status, e.g. #1「房间 1」2/MaxSeats 等待 :7790 joined to further rooms by " · ", or
        /// 无房间 when there are none; a room with a null Server shows 0 humans and 等待.
        /// </summary>
        public string Describe()
        {
            if (_rooms.Count == 0) return "无房间";
            var sb = new StringBuilder();
            for (int i = 0; i < _rooms.Count; i++)
            {
                RoomEntry r = _rooms[i];
                if (i > 0) sb.Append(" · ");
                sb.Append('#').Append(r.Id).Append('「').Append(r.Name).Append("」")
                    .Append(r.Server != null ? r.Server.HumanCount : 0).Append('/').Append(MatchServer.MaxSeats)
                    .Append(r.Server != null && r.Server.Running ? " 进行中" : " 等待")
                    .Append(" :").Append(r.Port);
            }
            return sb.ToString();
        }

        public void Dispose()
        {
            // Room servers are disposed before the lobby's own listener stops.
            for (int i = 0; i < _rooms.Count; i++) if (_rooms[i].Server != null) _rooms[i].Server.Dispose();
            _rooms.Clear();
            if (_net != null && _net.IsRunning) _net.Stop();
        }

        /// <summary>
        /// Lobby-side record of a room; a null Server means closing, so the room is hidden from
        /// lists, refused on join and removed at the next sweep.
        /// </summary>
        private sealed class RoomEntry
        {
            public int Id;
            public string Name;
            public int Port;
            public MatchServer Server;
            /// <summary>
            /// -1 means occupied or not yet seen empty; otherwise it is the clock time at which
            /// emptiness began.
            /// </summary>
            public double EmptySince = -1;
            public bool EverHadHuman;
            /// <summary>
            /// Uid of the creator, used only by the reuse rule in HandleCreate.
            /// </summary>
            public int CreatedByUid;
        }
    }
}

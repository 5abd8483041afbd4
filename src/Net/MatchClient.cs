/*
 * Implements the game client's side of a LiteNetLib connection to a match server. Connect starts
 * the socket and dials the server, and Poll is called every frame: it pumps network events and,
 * once the link is up, sends a single Hello carrying the ticket and wire version. Incoming packets
 * are handled in OnReceive on the calling thread. A Welcome sets Mode and seat, and later messages
 * fill the room list, roster, snapshot state and events, each bumping a counter (LobbySeq,
 * RoomListSeq, JoinSeq) that UI code polls for change. Outgoing requests share one writer and are
 * allowed only in the matching mode, and a disconnect clears the session state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using DorraVel.Core;
using LiteNetLib;
using LiteNetLib.Utils;

namespace DorraVel.Net
{
    /// <summary>
    /// 客户端网络核心。登录 → 大厅（房间列表、建房/入房）→ 房间（看名册、准备）→
    /// 开赛后上传操作、收到快照应用。
    /// </summary>
    public sealed class MatchClient : IDisposable
    {
        private readonly EventBasedNetListener _listener;
        private readonly NetManager _net;
        // 本模块保持纯 C#，故用 Stopwatch 而非 UnityEngine.Time。
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Millisecond stamps read from _clock, where −1 means never. Every received packet updates
        /// _lastRecvMs, but only SendCommand updates _lastSendMs, so ready, room and kick requests
        /// do not count as sends.
        /// </summary>
        private long _lastRecvMs = -1, _lastSendMs = -1;
        private NetPeer _server;
        /// <summary>
        /// Every outgoing packet is built in this one writer, so each packet must be fully written
        /// and sent before the next one starts. This holds because all sends run on the caller's
        /// thread.
        /// </summary>
        private readonly NetDataWriter _writer = new NetDataWriter();
        /// <summary>
        /// Incremented before each command, so the first command after construction carries tick 1.
        /// Connect does not reset it.
        /// </summary>
        private int _clientTick;
        /// <summary>
        /// Holds the ticket until FlushHello can send it. _helloSent makes sure Hello goes out once
        /// per connection, and the disconnect handler clears both fields.
        /// </summary>
        private string _pendingTicket;
        private bool _helloSent;

        /// <summary>客户端默认声明的协议版本。</summary>
        private const int DefaultWireVersion = 5;

        /// <summary>本端座位（−1=未入座）。</summary>
        public int MySeat = -1;

        /// <summary>本端全局玩家编号（uid，服务端下发；−1=未连上）。</summary>
        public int MyUid = -1;

        public string MyName = "";
        public string MapName = "";
        public string LastError = "";

        /// <summary>
        /// True once a Welcome has put Mode into lobby or room and the peer is still connected. A
        /// version mismatch leaves Mode at ModeNone, so this stays false.
        /// </summary>
        public bool Authed => Mode != ModeNone && Connected;
        public bool InLobby => Mode == ModeLobby && Connected;
        public bool InRoom => Mode == ModeRoom && Connected;

        /// <summary>本端是否房主（服务端下发；切猫/踢人的开关）。</summary>
        public bool IsHost { get; private set; }

        // ───── 状态机 ─────
        public const byte ModeNone = 0xFF;
        public const byte ModeLobby = 0;
        public const byte ModeRoom = 1;
        public byte Mode { get; private set; } = ModeNone;
        public string RoomName { get; private set; } = "";

        public bool Connected
            => _server != null && _server.ConnectionState == LiteNetLib.ConnectionState.Connected;

        /// <summary>已入座（在房间）。</summary>
        public bool Joined => Mode == ModeRoom && MySeat >= 0 && Connected;

        // ───── 大厅状态（轮询 LobbySeq 变化）─────
        public int ServerWireVersion = -1;

        public readonly MatchState State = new MatchState();
        public readonly List<MatchEvent> Events = new List<MatchEvent>();

        /// <summary>名册（房间内 = 座位；大厅 = 空）。轮询 <see cref="LobbySeq"/>。</summary>
        public readonly List<LobbySeat> Seats = new List<LobbySeat>();

        /// <summary>房间列表（轮询 <see cref="RoomListSeq"/>）。</summary>
        public readonly List<RoomInfo> Rooms = new List<RoomInfo>();
        public string JoinError = "";
        /// <summary>
        /// Scans the roster for this client's seat. It returns false when no entry matches, which
        /// includes MySeat = −1.
        /// </summary>
        public bool MyReady { get { foreach (var s in Seats) if (s.Seat == MySeat) return s.Ready; return false; } }
        public int LobbySeq { get; private set; }
        public bool MatchStarted { get; private set; }

        // ───── 收包统计 ─────
        public int SnapshotCount { get; private set; }
        public int LastSnapshotBytes { get; private set; }
        public int RoomListSeq { get; private set; }

        // ───── 入房结果（轮询 JoinSeq）─────
        public int JoinPort { get; private set; }
        public int JoinRoomId { get; private set; }
        public int JoinSeq { get; private set; }

        // ───── 房间通知（轮询，消息本身是一次性的）─────
        public bool Kicked { get; private set; }

        /// <summary>距上次收包的秒数（−1=从未收包）。连接"看起来死了"时看这个：
        /// 收包久远 vs 发包久远 能判断是收端卡死还是发端没发出去。</summary>
        public float SinceLastReceive => _lastRecvMs < 0 ? -1 : (_clock.ElapsedMilliseconds - _lastRecvMs) / 1000f;
        public float SinceLastSend => _lastSendMs < 0 ? -1 : (_clock.ElapsedMilliseconds - _lastSendMs) / 1000f;
        private static string FmtSec(float s) => s < 0 ? "从未" : s.ToString("F1") + "s";

        /// <param name="map">视角快照解码要对表的地图静态图。null ⇒ 空白底图。</param>
        public MatchClient(MatchMap map = null)
        {
            // The map goes into State.Map because snapshot decoding reads it in OnReceive.
            State.Map = map ?? MatchMap.CreateBlockout();
            _listener = new EventBasedNetListener();
            _listener.NetworkReceiveEvent += OnReceive;
            _listener.PeerDisconnectedEvent += (peer, info) =>
            {
                // Clears session state so that Authed, InLobby and Joined all turn false. Kicked
                // is not cleared here and is reset only in Connect.
                _server = null; _helloSent = false; _pendingTicket = null;
                MySeat = -1; Mode = ModeNone; IsHost = false; RoomName = ""; Seats.Clear();
                // Bumped so that roster pollers notice the emptied Seats.
                LobbySeq++;
                MatchStarted = false;
                // An error already set, such as a Reject or kick message, is kept. The disconnect
                // reason is written only when LastError is empty.
                if (!Kicked && string.IsNullOrEmpty(LastError))
                LastError = "连接断开：" + ReasonText(info.Reason);
                // Timing is appended even to an earlier error, unless the client was kicked.
                // Example: "…（最后收包 6.2s，最后发包 从未）".
                if (!Kicked) LastError += $"（最后收包 {FmtSec(SinceLastReceive)}，最后发包 {FmtSec(SinceLastSend)}）";
            };
            // A socket error replaces whatever LastError held.
            _listener.NetworkErrorEvent += (endPoint, error) => LastError = error.ToString();

            // With AutoRecycle on, the packet reader is recycled after the receive event returns,
            // so OnReceive must not keep it. UpdateTime sets the manager's internal update
            // interval in milliseconds.
            _net = new NetManager(_listener)
            {
                AutoRecycle = true,
                UpdateTime = 15,
            };
        }

        // 本地端口在 32000–51999 之间随机；绑定本身带重试，撞上就换一个。
        private static readonly object _rngLock = new object();
        private static Random _rng;
        private static int RandomLocalPort()
        {
            lock (_rngLock)
            {
                // One Random is shared by all instances and guarded by the lock, so clients
                // started together do not draw from separately seeded generators.
                _rng ??= new Random(Environment.TickCount ^ (int)DateTime.Now.Ticks);
                // Next(0, 20000) returns 0–19999, so ports fall in 32000–51999.
                return 32000 + _rng.Next(0, 20000);
            }
        }

        /// <summary>统一本地端口（0=随机端口）。</summary>
        public int LocalPort;

        /// <summary>
        /// 联调用：覆写客户端声明的协议版本（0=使用默认版本）。
        /// </summary>
        public int WireVersionOverride;

        // ───── 连接 ─────
        public void Connect(string host, int port, string ticket)
        {
            // 登录凭据只保存在内存字段里，连上后随 Hello 发出。
            _pendingTicket = ticket;
            // Resets every per-session field before dialing so that results from an earlier
            // connection cannot be mistaken for new ones. MyUid is not reset here.
            _helloSent = false;
            MySeat = -1;
            LastError = "";
            Mode = ModeNone;
            IsHost = false;
            RoomName = "";
            Kicked = false;
            JoinPort = 0;
            JoinRoomId = 0;
            JoinError = "";
            Rooms.Clear();
            // Bumped so that list pollers see Rooms cleared.
            RoomListSeq++;
            // 指定了本地端口就只绑它；否则随机端口绑定带重试，全失败再交给内核挑。
            // Bound at the first Connect, so a LocalPort set after construction is used.
            if (!_net.IsRunning && LocalPort > 0)
            {
                // If the fixed port is taken, the manager is left unstarted, nothing is dialed
                // and LastError names the port.
                if (!_net.Start(LocalPort))
                {
                    // Clearing _server keeps Connected false, and FlushHello does nothing.
                    _server = null;
                    LastError = $"本地端口 {LocalPort} 被占用";
                    return;
                }
            }
            else if (!_net.IsRunning)
            {
                bool bound = false;
                // Tries up to 8 random ports and stops at the first one that binds.
                for (int attempt = 0; attempt < 8 && !bound; attempt++)
                    bound = _net.Start(RandomLocalPort());
                // Start() with no port lets the OS choose a port, and its result is not checked.
                if (!bound) _net.Start();   // 退化到内核随机端口
            }
            // Only starts the handshake. The connected state appears later during PollEvents, and
            // FlushHello then sends the ticket.
            _server = _net.Connect(host, port, MatchServer.AppKey);
            if (_server == null) LastError = "无法发起连接";
        }

        public void Dispose()
        {
            // Stopping closes the socket. A later Connect would start the manager again, because
            // it checks IsRunning.
            if (_net != null && _net.IsRunning)
                _net.Stop();
        }

        // ───── 每帧 ─────
        public void Poll()
        {
            // PollEvents runs OnReceive, the disconnect handler and OnMatchEnd synchronously.
            // FlushHello runs afterward so it sees a connection that has just finished connecting
            // in the same frame.
            _net.PollEvents();
            FlushHello();
        }

        /// <summary>
        /// Turns a disconnect reason into readable text, and any reason not listed falls back to
        /// the enum name.
        /// </summary>
        private static string ReasonText(LiteNetLib.DisconnectReason reason) => reason switch
        {
            LiteNetLib.DisconnectReason.Timeout => "连接超时（超过 5 秒没有收到服务端数据 —— 网络中断、或本地长时间卡顿/切到后台）",
            LiteNetLib.DisconnectReason.ConnectionRejected => "服务端拒绝了连接",
            LiteNetLib.DisconnectReason.HostUnreachable => "主机不可达（网络不通或服务器已下线）",
            LiteNetLib.DisconnectReason.NetworkUnreachable => "网络不可达（本机没有可用网络）",
            LiteNetLib.DisconnectReason.UnknownHost => "找不到主机",
            LiteNetLib.DisconnectReason.ConnectionFailed => "连不上服务端（地址或端口不对、服务端没启动、防火墙挡了 UDP）",
            LiteNetLib.DisconnectReason.InvalidProtocol => "协议版本不匹配（客户端与服务端版本不一致）",
            LiteNetLib.DisconnectReason.RemoteConnectionClose => "对端关闭了连接",
            LiteNetLib.DisconnectReason.DisconnectPeerCalled => "服务端主动断开",
            LiteNetLib.DisconnectReason.PeerNotFound => "对端已不在",
            LiteNetLib.DisconnectReason.Reconnect => "连接被重置（重连）",
            _ => reason.ToString(),
        };

        private void FlushHello()
        {
            // Does nothing until Hello has not yet been sent, the peer is connected and a ticket
            // exists. With an empty ticket, no Hello is ever sent.
            if (_helloSent || _server == null) return;
            if (_server.ConnectionState != LiteNetLib.ConnectionState.Connected) return;
            if (string.IsNullOrEmpty(_pendingTicket)) return;
            _helloSent = true;
            _writer.Reset();
            // Hello layout: an op byte, then the ticket string, then an int version, where a
            // positive override replaces the default of 5.
            _writer.Put((byte)NetOp.Hello);
            _writer.Put(_pendingTicket);
            _writer.Put(WireVersionOverride > 0 ? WireVersionOverride : DefaultWireVersion);
            _server.Send(_writer, DeliveryMethod.ReliableOrdered);   // 身份凭证走可靠通道
        }

        // ───── 操作上传 ─────
        public void SendCommand(AgentCommand cmd)
        {
            // Commands are dropped unless the client is seated in a room and connected. The tick
            // is consumed only for commands that are actually sent.
            if (!Joined) return;   // 入座才允许操作
            _clientTick++;
            NetSerialize.WriteCommand(_writer, _clientTick, cmd);
            _server.Send(_writer, DeliveryMethod.ReliableOrdered);
            _lastSendMs = _clock.ElapsedMilliseconds;
        }

        /// <summary>上报本端就绪状态。</summary>
        public bool SetReady(bool ready)
        {
            // Returns false when nothing was sent, so the caller can tell that the ready state did
            // not reach the server.
            if (!Joined) return false;
            _writer.Reset();
            _writer.Put((byte)NetOp.Ready);
            _writer.Put(ready);
            _server.Send(_writer, DeliveryMethod.ReliableOrdered);
            return true;
        }

        // ───── 房间请求（大厅用）─────
        public bool RequestRoomList()
        {
            if (!InLobby) return false;
            // Every room request is the RoomCmd op followed by a sub-op, and some sub-ops carry an
            // argument.
            _writer.Reset(); _writer.Put((byte)NetOp.RoomCmd); _writer.Put(RoomOps.Refresh);   // 列表
            _server.Send(_writer, DeliveryMethod.ReliableOrdered);
            return true;
        }
        public bool CreateRoom(string name)
        {
            if (!InLobby) return false;
            // Names are cut to 16 UTF-16 chars, so a 20-char name sends its first 16. A null name
            // is sent as an empty string.
            if (name != null && name.Length > 16) name = name.Substring(0, 16);
            _writer.Reset(); _writer.Put((byte)NetOp.RoomCmd); _writer.Put(RoomOps.Create);   // 建房
            _writer.Put(name ?? "");
            _server.Send(_writer, DeliveryMethod.ReliableOrdered);
            return true;
        }
        public bool JoinRoom(int roomId)
        {
            if (!InLobby) return false;
            _writer.Reset(); _writer.Put((byte)NetOp.RoomCmd); _writer.Put(RoomOps.Join);   // 入房
            _writer.Put(roomId);
            _server.Send(_writer, DeliveryMethod.ReliableOrdered);
            return true;
        }

        /// <summary>房主踢座位（服务端另行校验）。</summary>
        public bool Kick(int seat)
        {
            if (!Joined) return false;
            _writer.Reset();
            _writer.Put((byte)NetOp.Kick);
            // The seat goes out as a single byte, so −1 becomes 255 and 256 becomes 0.
            _writer.Put((byte)seat);
            _server.Send(_writer, DeliveryMethod.ReliableOrdered);
            return true;
        }

        /// <summary>房主切换座位角色（猫/人；服务端另行校验）。</summary>
        public bool SetRole(int seat, bool wantCat)
        {
            if (!Joined) return false;
            _writer.Reset();
            _writer.Put((byte)NetOp.SetRole);
            _writer.Put((byte)seat);
            _writer.Put(wantCat);
            _server.Send(_writer, DeliveryMethod.ReliableOrdered);
            return true;
        }

        // ───── 接收 ─────
        private void OnReceive(NetPeer peer, NetPacketReader reader, byte channel,
            DeliveryMethod deliveryMethod)
        {
            // Any packet refreshes the receive time, including one whose op matches no case here.
            _lastRecvMs = _clock.ElapsedMilliseconds;
            // The first byte selects the handler. Unknown ops read nothing more and are ignored.
            var op = (NetOp)reader.GetByte();
            switch (op)
            {
                case NetOp.Welcome:
                    // Welcome layout: mode byte, seat byte, uid int, name, then map name. Version,
                    // host flag and room name follow only if bytes remain.
                    Mode = reader.GetByte();
                    MySeat = reader.GetByte();
                    MyUid = reader.GetInt();   // 全局 uid
                    MyName = reader.GetString();
                    MapName = reader.GetString();
                    // Without 4 trailing bytes the version becomes 0. That never equals want,
                    // which is always positive, so the mismatch branch runs.
                    ServerWireVersion = reader.AvailableBytes >= 4 ? reader.GetInt() : 0;
                    IsHost = reader.AvailableBytes >= 1 && reader.GetBool();
                    RoomName = reader.AvailableBytes > 0 ? reader.GetString() : "";
                    LastError = "";
                    int want = WireVersionOverride > 0 ? WireVersionOverride : DefaultWireVersion;
                    // On a mismatch the connection stays open, but Mode drops to ModeNone. Authed
                    // is then false and every lobby or room request is refused.
                    if (ServerWireVersion != want)
                    {
                        LastError = $"客户端与服务端协议版本不一致（客户端 v{DefaultWireVersion} / 服务端 v{ServerWireVersion}）—— 请更新到同一版本";
                        MySeat = -1;
                        Mode = ModeNone;
                    }
                    if (Mode == ModeLobby) MySeat = -1;   // 大厅：无座位
                    break;
                case NetOp.Reject:
                    // The reason is kept. If a disconnect follows, its handler keeps this
                    // non-empty message and appends only the timing.
                    LastError = reader.GetString();
                    break;
                case NetOp.RoomList:
                    NetSerialize.ReadRoomList(reader, Rooms);
                    // Bumped on every list, even an identical one, so pollers redraw after each
                    // reply.
                    RoomListSeq++;
                    break;
                case NetOp.RoomJoin:
                    NetSerialize.ReadRoomJoin(reader, out int jRoom, out int jPort, out string jErr);
                    // JoinSeq is bumped for failures too. A poller that sees it change should
                    // check JoinError before using JoinPort and JoinRoomId.
                    JoinRoomId = jRoom; JoinPort = jPort; JoinError = jErr ?? "";
                    JoinSeq++;
                    break;
                case NetOp.Kick:
                    // Setting Kicked stops the following disconnect from replacing this message or
                    // adding timing to it.
                    Kicked = true;
                    LastError = reader.GetString();
                    break;
                case NetOp.Snapshot:
                    // Records the payload size after the op byte, before decoding, even if
                    // decoding then fails.
                    LastSnapshotBytes = reader.AvailableBytes;
                    try
                    {
                        // 原地解码进 State。
                        if (NetSerialize.ReadSnapshotInto(reader, State, State.Map))
                        {
                            SnapshotCount++;
                        }
                        else
                        {
                            LastError = "快照解析失败：字段数不一致（客户端与服务端版本不同？）";
                        }
                    }
                    catch (Exception e)
                    {
                        // Any decode exception is caught here, so a bad snapshot cannot escape
                        // PollEvents. Only the exception's type name is recorded.
                        LastError = "快照解析异常：" + e.GetType().Name;
                    }
                    break;
                case NetOp.Events:
                    NetSerialize.ReadEventsInto(reader, Events);
                    break;
                case NetOp.Lobby:
                    try
                    {
                        if (!NetSerialize.ReadLobby(reader, Seats, out bool started, out int mySeat, out bool isHost))
                        {
                            LastError = "名册解析失败：字段数不一致（版本不同？）";
                            // This break leaves the switch from inside the try, so LobbySeq,
                            // IsHost and MySeat stay as they were.
                            break;
                        }
                        // The server's seat is taken only inside a room and only when it is
                        // non-negative. A lobby roster never assigns a seat.
                        if (Mode == ModeRoom && mySeat >= 0) MySeat = mySeat;
                        IsHost = isHost;
                        // Once set, MatchStarted stays true until a disconnect. A later roster
                        // with started = false does not clear it.
                        if (started) MatchStarted = true;
                        LobbySeq++;
                    }
                    catch (Exception e)
                    {
                        LastError = "名册解析异常：" + e.GetType().Name;
                    }
                    break;
                case NetOp.MatchEnd:
                    // Invoked synchronously inside Poll. With no handler attached, the outcome
                    // byte is read and then dropped.
                    OnMatchEnd?.Invoke((MatchOutcome)reader.GetByte());
                    break;
            }
        }

        /// <summary>
        /// 对局结算到达时回调（Poll 内触发）。
        /// </summary>
        public Action<MatchOutcome> OnMatchEnd;
    }
}

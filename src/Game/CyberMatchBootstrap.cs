/*
 * Runs one match inside Unity: it builds the arena, view, HUD and camera, then each frame turns
 * keyboard and mouse state into an AgentCommand for the possessed agent. In Local mode it steps a
 * MatchSim itself at a fixed 30 Hz, with BotBrain filling commands for the other agents. In Client
 * mode it sends one command per fixed step to a MatchClient and reads that client's State. Both
 * paths feed a single MatchState that MatchViewRoot and HoloHud read every frame. Button presses
 * go into an InputLatch and are cleared only after a command carrying them has been stepped or
 * sent.
 */
using System.Collections.Generic;
using DorraVel.Art;
using DorraVel.Core;
using DorraVel.Net;
using UnityEngine;

namespace DorraVel.Game
{
    /// <summary>
    /// 对局入口 · Unity 运行时持有器。
    /// 对局逻辑在纯 C# 层（MatchSim / MatchState）里跑和测试；这里只做三件事：
    ///   1. 输入：UnityEngine.Input → AgentCommand
    ///   2. 固定步长推进（本地）或按固定步长向服务端发送命令（联机）
    ///   3. MatchState → 视图 / HUD
    /// </summary>
    public sealed class CyberMatchBootstrap : MonoBehaviour
    {
        /// <summary>
        /// Local = 单机离线（仍走 MatchSim）；Client = 联机（MatchClient）。
        /// </summary>
        [Header("对局")]
        public MatchMode Mode;

        /// <summary>
        /// Index of the agent to control in Local mode; BuildWorld clamps it to the range of
        /// existing agents.
        /// </summary>
        public int StartPossess;

        /// <summary>
        /// 备用跳跃键。若键盘在「空格 + W/A/S/D」组合上出现按键冲突（Ghosting）
        /// ——这是很多外置键盘的固有毛病，组合键时某个键的状态会被丢掉——
        /// 可另指定一个键当跳跃。为 None 则不启用。
        /// </summary>
        [Tooltip("备用跳跃键。若键盘在「空格 + W/A/S/D」组合上出现按键冲突（Ghosting），可另指定一个键")]
        public KeyCode JumpAltKey;

        /// <summary>侦查期时长。wiki 未给出原文 → 占位值，见 RuleAudit phase.scout.time</summary>
        [Tooltip("侦查期时长。wiki 未给出原文 → 占位值，见 RuleAudit phase.scout.time")]
        public float ScoutSeconds = 45f;

        /// <summary>本地模式下「其余单位」交给 BotBrain 自动操作。</summary>
        public bool AutoPilotOthers = true;

        [Header("联机（Mode = Client 时生效）")]
        [Tooltip("权威服务端地址。正式入口是联机大厅（它会把已连好的客户端直接交过来），这里只是直启时的兜底")]
        public string ServerHost = "203.0.113.10";
        /// <summary>
        /// Host and port are used only when ConnectRoutine runs, meaning Client mode with no
        /// adopted client.
        /// </summary>
        public int ServerPort = LobbyServer.DefaultPort;
        /// <summary>开发票据密钥。正式版留空 —— 留空才走 Lorvaro Account 登录</summary>
        [Tooltip("开发票据密钥。正式版留空 —— 留空才走 Lorvaro Account 登录")]
        public string DevTicketSecret = "";
        /// <summary>
        /// DevUid and DevName are only read when DevTicketSecret is non-empty, to mint a ticket
        /// locally.
        /// </summary>
        public int DevUid = 1;
        public string DevName = "local-rat";
        [Tooltip("DevTicketSecret 留空且没走大厅时用：账号密码直连（正常流程不需要填，大厅里输）")]
        public string AccountUser = "";
        public string AccountPass = "";

        /// <summary>
        /// EnsureCamera copies these onto the CyberCameraRig once during startup.
        /// </summary>
        [Header("摄像机")]
        [Tooltip("初始轨道距离；运行时可滚轮缩放")]
        public float CamDistance = 9.5f;

        [Tooltip("初始俯角（正值 = 从上往下看）")]
        public float CamPitch = 38f;

        /// <summary>
        /// Because the latch waits for the possessed agent's Grounded flag, a Space press made just
        /// before landing still jumps if landing comes within this window.
        /// </summary>
        [Header("输入")]
        /// <summary>
        /// 跳跃缓冲（秒）：按下后若本地判定还没落地，最多再等这么久才丢弃。
        /// </summary>
        [Tooltip("跳跃缓冲（秒）：按下后若本地判定还没落地，最多再等这么久才丢弃。跑跳 / 走下台沿时靠它兜住")]
        public float JumpBuffer = 0.16f;

        /// <summary>非跳跃按键的缓冲（秒）。</summary>
        const float PressBuffer = 0.12f;

        /// <summary>固定步长（秒）。</summary>
        const float FixedStep = 1f / 30f;

        MatchSim _sim;          // 本地权威
        MatchClient _net;       // 或：联机客户端（Client 时）
        MatchState _state;      // 视图只读它
        BotBrain _bots;         // 练习用
        MatchViewRoot _view;
        HoloHud _hud;
        CyberCameraRig _cam;
        ArenaBuilder _arena;
        /// <summary>
        /// Seat or agent index that BuildCommand reads and that the camera and HUD follow.
        /// </summary>
        int _possessed;
        /// <summary>
        /// Leftover real time not yet spent on fixed steps, shared by the Local and Client update
        /// paths.
        /// </summary>
        float _acc;
        bool _possessReady;     // 联机：等到服务端分配了席位才算
        /// <summary>
        /// Last error already handled, so the same LastError does not raise a notice every frame.
        /// </summary>
        string _lastNetError = "";

        // 原始输入（sim 只吃抽象命令）
        RawInput _raw;
        /// <summary>
        /// Events collected this frame from the sim, the network and local notices, then handed to
        /// the HUD and cleared.
        /// </summary>
        readonly List<MatchEvent> _events = new List<MatchEvent>();
        /// <summary>
        /// Holds presses for a short buffer time so a press between fixed steps is not lost.
        /// </summary>
        readonly InputLatch _latch = new InputLatch();
        /// <summary>
        /// Marks which latch slots went into the last command; the index must equal the InputSlot
        /// value, because ConsumeSent casts it back.
        /// </summary>
        readonly bool[] _sent = new bool[7];

        /// <summary>
        /// In Client mode the camera is retargeted once, after agents exist and the seat is known.
        /// </summary>
        bool _camTargeted;
        bool _adopted;      // 大厅已交接连好的客户端
        // 性能探针：帧率偏低时定期打日志
        int _perfFrames;
        float _perfTime;
        float _perfNextLog;

        /// <summary>
        /// Held-key state for the current frame; one-shot presses go through the latch instead.
        /// </summary>
        struct RawInput
        {
            public bool Fwd;
            public bool Back;
            public bool Left;
            public bool Right;
            public bool Struggle;
        }

        /// <summary>
        /// Sim is null in Client mode and Client is null in Local mode, unless a client was
        /// adopted.
        /// </summary>
        public MatchSim Sim      { get { return _sim; } }
        public MatchClient Client { get { return _net; } }
        public MatchState State  { get { return _state; } }
        public int Possessed     { get { return _possessed; } }

        void Awake()
        {
            // BuildWorld reads Mode, _net and _adopted, so AdoptClient only takes effect if it was
            // called before this runs.
            BuildWorld();
        }

        void ReturnToLobby()
        {
            // Frees the cursor for the lobby UI, then replaces this object with a persistent lobby
            // bootstrap; destroying it triggers OnDestroy, which disposes the client.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            var lobby = new GameObject("[DorraVel] Lobby");
            DontDestroyOnLoad(lobby);
            lobby.AddComponent<GameBootstrap>();
            Destroy(gameObject);
        }

        /// <summary>联机大厅交过来的已连好的客户端。</summary>
        public void AdoptClient(MatchClient client)
        {
            // A null client switches to Client mode without marking it adopted, so BuildWorld
            // creates its own client and connects.
            Mode = MatchMode.Client;
            _net = client;
            _adopted = client != null;
        }

        void BuildWorld()
        {
            // Runs first because both branches below call Bind on the camera rig.
            EnsureCamera();

            var map = MatchMap.CreateBlockout();
            var go = new GameObject("ArenaBuilder");
            go.transform.SetParent(transform, false);
            var arena = go.AddComponent<ArenaBuilder>();
            var blueprint = arena.Build(map);
            _arena = arena;

            var vgo = new GameObject("MatchView");
            vgo.transform.SetParent(transform, false);
            _view = vgo.AddComponent<MatchViewRoot>();
            _view.Init(blueprint);
            _hud = HoloHud.Create(transform);
            _hud.SetSwitchHint(Mode == MatchMode.Local);
            _hud.OnReturnToLobby = ReturnToLobby;

            // An adopted client already has a seat; otherwise the seat is set by ConnectRoutine,
            // and input built before that targets seat 0.
            if (Mode == MatchMode.Client)
            {
                if (_net == null) _net = new MatchClient(map);
                _state = _net.State;
                _state.Map = map;
                // A negative MySeat means no seat yet, so seat 0 is used until ConnectRoutine
                // overwrites it.
                _possessed = _net.MySeat >= 0 ? _net.MySeat : 0;
                _cam.Bind(_state, _possessed);
                if (_adopted)
                {
                    // 大厅已连好，服务端也已分配席位——直接用。
                    _possessReady = true;
                    _hud.SetPossession(_possessed, _state);
                    return;
                }
                StartCoroutine(ConnectRoutine());
                return;
            }

            _sim = new MatchSim(map, ScoutSeconds, MatchRules.MatchTimeoutTotal);
            // With StartPossess 5 and four agents, the clamp gives 3.
            _possessed = Mathf.Clamp(StartPossess, 0, _sim.Agents.Count - 1);
            _bots = new BotBrain(_sim.Agents.Count);
            _state = new MatchState();
            _state.BindSim(_sim);
            _possessReady = true;
            _hud.SetPossession(_possessed, _state);
            _cam.Bind(_state, _possessed);
        }

        /// <summary>
        /// Gets a ticket, connects, and polls each frame for up to 10 seconds of game time until
        /// the server reports the client joined. Any failure ends the coroutine with a HUD notice
        /// and leaves _possessReady false.
        /// </summary>
        System.Collections.IEnumerator ConnectRoutine()
        {
            string ticket = null;
            string err = null;

            // A non-empty secret mints a ticket locally; otherwise an account login must return
            // one, and an empty ticket stops here.
            if (!string.IsNullOrEmpty(DevTicketSecret))
            {
                ticket = TicketVerifier.Mint(DevUid, DevName, 6 * 3600, DevTicketSecret);
            }
            else
            {
                // Reuses an account client already on this object, or adds one.
                var acc = GetComponent<LorvaroAccountClient>();
                if (acc == null) acc = gameObject.AddComponent<LorvaroAccountClient>();
                yield return acc.Login(AccountUser, AccountPass,
                    s => { ticket = s.Ticket; }, e => { err = e; });
                if (string.IsNullOrEmpty(ticket)) { PushNotice("登录失败：" + (err ?? "未知错误")); yield break; }
            }

            _net.Connect(ServerHost, ServerPort, ticket);
            var wait = 0f;
            // Each pass waits one frame; the loop stops early as soon as the client reports an
            // error.
            while (!_net.Joined && wait < 10f)
            {
                if (!string.IsNullOrEmpty(_net.LastError)) { PushNotice("连接失败：" + _net.LastError); yield break; }
                wait += Time.deltaTime;
                yield return null;
            }
            if (!_net.Joined)
            {
                PushNotice("连接超时：服务端没有回应（先启动 Server/Host）");
                yield break;
            }
            // Seat 0 is announced as the cat and any other seat as a rat.
            _possessed = _net.MySeat;
            _possessReady = true;
            PushNotice("已接入服务端 · 席位 " + _net.MySeat + (_net.MySeat == 0 ? "（猫）" : "（鼠）"));
            _hud.SetPossession(_possessed, _state);
            if (_cam != null) _cam.SetTarget(_possessed);
        }

        void PushNotice(string text)
        {
            // A notice is an event tagged NET with -1 ids, so it reaches the HUD through the same
            // list as match events.
            _events.Add(new MatchEvent("NET", text, -1, -1, 0f));
        }

        void Update()
        {
            // Nothing is built until BuildWorld has set a state.
            if (_state == null) return;
            PerfProbe();

            ReadRawInput();
            if (Mode == MatchMode.Client) UpdateClient();
            else UpdateLocal();

            // Aging runs after commands are built, so a press read this frame is always offered to
            // at least one step before it can expire.
            _latch.Age(Time.deltaTime);

            if (_arena != null) _arena.SyncElevator(_state.ElevatorY);

            // Network events are moved into the shared list and cleared, so each one reaches the
            // HUD once.
            if (Mode == MatchMode.Client && _net != null && _net.Events.Count > 0)
            {
                for (int i = 0; i < _net.Events.Count; i++) _events.Add(_net.Events[i]);
                _net.Events.Clear();
            }
            if (_events.Count > 0)
            {
                _hud.PushEvents(_events);
                _events.Clear();
            }

            // This runs in Update rather than in ConnectRoutine alone because agents can arrive
            // from snapshots after the seat is known.
            if (Mode == MatchMode.Client && !_camTargeted && _state.Agents.Count > 0 && _possessReady)
            {
                _camTargeted = true;
                _cam.SetTarget(_possessed);
                _hud.SetPossession(_possessed, _state);
            }
            _view.Sync(_state);
            _hud.Sync(_state);
        }

        void PerfProbe()
        {
            _perfFrames++;
            _perfTime += Time.unscaledDeltaTime;
            // Uses unscaled time, so pausing or slowing time does not skew the reading.
            if (_perfTime < 1f) return;

            // For example, 50 frames over 1.25 seconds gives 40 fps and 25 ms per frame.
            float fps = _perfFrames / _perfTime;
            float ms = _perfTime * 1000f / _perfFrames;
            _perfFrames = 0;
            _perfTime = 0f;
            // Logs only below 45 fps, and at most once every 10 seconds.
            if (fps >= 45f || Time.unscaledTime < _perfNextLog) return;

            _perfNextLog = Time.unscaledTime + 10f;
            Debug.LogWarning("[perf] 帧率 " + fps.ToString("F0") + "fps（" + ms.ToString("F1") + "ms/帧）· 模式 " + Mode
                + "· 实体 " + (_state != null ? _state.Agents.Count : 0)
                + (_net != null ? "· 最近快照 " + _net.LastSnapshotBytes + "B" : ""));
        }

        void UpdateLocal()
        {
            _acc += Time.deltaTime;
            // The backlog is capped at six steps (about 0.2 s), so after a long stall the sim
            // catches up by at most six steps and drops the rest instead of stepping ever more
            // each frame.
            float maxAcc = FixedStep * 6;
            if (_acc > maxAcc) _acc = maxAcc;

            int steps = 0;
            while (_acc >= FixedStep && steps++ < 6)
            {
                _acc -= FixedStep;
                // Commands are cleared every step, so agents not filled by bots or the player get
                // no input.
                _sim.ClearCommands();
                if (AutoPilotOthers && _bots != null)
                {
                    for (int i = 0; i < _sim.Agents.Count; i++)
                        if (i != _possessed) _bots.Fill(_sim, i);
                }
                // The player's command is set after the bots', so it overrides any bot command for
                // the possessed index.
                _sim.SetCommand(_possessed, BuildCommand());
                _sim.Step();
                // Clears only the presses that went into the stepped command; a jump held back
                // because the agent was airborne stays buffered.
                ConsumeSent();
                var evs = _sim.DrainEvents();
                for (int i = 0; i < evs.Count; i++) _events.Add(evs[i]);
            }
            _state.RefreshFromSim(_sim);
        }

        void UpdateClient()
        {
            if (_net == null) return;
            _net.Poll();
            // A new error is shown only while not joined; errors after joining are recorded but
            // not announced.
            if (!string.IsNullOrEmpty(_net.LastError) && _net.LastError != _lastNetError)
            {
                _lastNetError = _net.LastError;
                if (!_net.Joined) PushNotice(_net.LastError);
            }

            _acc += Time.deltaTime;
            float maxAcc = FixedStep * 6;
            if (_acc > maxAcc) _acc = maxAcc;

            int steps = 0;
            while (_acc >= FixedStep && steps++ < 6)
            {
                _acc -= FixedStep;
                // Before joining, steps still use up accumulated time, but nothing is sent and
                // presses stay latched until they expire.
                if (_net.Joined)
                {
                    _net.SendCommand(BuildCommand());
                    ConsumeSent();
                }
            }
        }

        /// <summary>
        /// Clearing happens only after Step or SendCommand, so a press goes out in exactly one
        /// command even if several steps run in one frame.
        /// </summary>
        void ConsumeSent()
        {
            for (int i = 0; i < _sent.Length; i++)
            {
                if (_sent[i])
                {
                    _latch.Consume((InputSlot)i);
                    _sent[i] = false;
                }
            }
        }

        // -------------------------------------------------------------- 输入 → 命令
        void ReadRawInput()
        {
            // Tab cycles control only in Local mode, wrapping from the last agent back to 0.
            if (Mode == MatchMode.Local && Input.GetKeyDown(KeyCode.Tab))
            {
                int count = _state != null ? _state.Agents.Count : 0;
                if (count > 0)
                {
                    _possessed = (_possessed + 1) % count;
                    _hud.SetPossession(_possessed, _state);
                    if (_cam != null) _cam.SetTarget(_possessed);
                }
            }

            _raw.Fwd = Input.GetKey(KeyCode.W);
            _raw.Back = Input.GetKey(KeyCode.S);
            _raw.Left = Input.GetKey(KeyCode.A);
            _raw.Right = Input.GetKey(KeyCode.D);

            // Space and the alternate key feed the same slot, so either one can jump when the
            // other is lost to ghosting.
            if (Input.GetKeyDown(KeyCode.Space)) _latch.Press(InputSlot.Jump, JumpBuffer);
            if (JumpAltKey != KeyCode.None && Input.GetKeyDown(JumpAltKey)) _latch.Press(InputSlot.Jump, JumpBuffer);

            // The left mouse button attacks only while the rig holds the cursor locked, or when
            // there is no rig; J always attacks.
            bool mouseAttack = _cam == null || _cam.CursorLocked;
            if (Input.GetKeyDown(KeyCode.J) || mouseAttack && Input.GetMouseButtonDown(0))
                _latch.Press(InputSlot.Attack, PressBuffer);
            if (Input.GetKeyDown(KeyCode.E)) _latch.Press(InputSlot.Interact, PressBuffer);
            if (Input.GetKeyDown(KeyCode.R)) _latch.Press(InputSlot.Struggle, PressBuffer);
            if (Input.GetKeyDown(KeyCode.Q)) _latch.Press(InputSlot.UseItem, PressBuffer);
            if (Input.GetKeyDown(KeyCode.F)) _latch.Press(InputSlot.Drink, PressBuffer);
            if (Input.GetKeyDown(KeyCode.Z)) _latch.Press(InputSlot.Heal, PressBuffer);
            // R both latches a one-shot Struggle press and reports whether it is still held.
            _raw.Struggle = Input.GetKey(KeyCode.R);

            // Digit keys hand the possessed agent an item, only when a local sim exists.
            if (_sim != null)
            {
                if (Input.GetKeyDown(KeyCode.Alpha1)) _sim.GiveItem(_possessed, ItemKind.Ice);
                if (Input.GetKeyDown(KeyCode.Alpha2)) _sim.GiveItem(_possessed, ItemKind.Firecracker);
                if (Input.GetKeyDown(KeyCode.Alpha3)) _sim.GiveItem(_possessed, ItemKind.Hammer);
            }
        }

        /// <summary>
        /// Fills movement and aim from the camera's planar axes, then adds latched presses only if
        /// the possessed index names an existing agent. Each press it adds sets the matching _sent
        /// flag for ConsumeSent.
        /// </summary>
        AgentCommand BuildCommand()
        {
            var cmd = default(AgentCommand);
            float x = 0f;
            float z = 0f;
            if (_raw.Fwd) z++;
            if (_raw.Back) z--;
            if (_raw.Left) x--;
            if (_raw.Right) x++;

            Vector3 fwd = _cam != null ? _cam.PlanarForward : Vector3.forward;
            Vector3 right = _cam != null ? _cam.PlanarRight : Vector3.right;
            Vector3 move = fwd * z + right * x;
            // Pressing W and D together adds two camera axes; normalizing keeps diagonal input
            // from being longer than straight input, and the threshold avoids normalizing a zero
            // vector.
            if (move.sqrMagnitude > 0.0001f) move = move.normalized;
            cmd.Move = new V3(move.x, 0f, move.z);
            // Aim always follows the camera's facing, not the movement direction.
            cmd.Aim = new V3(fwd.x, 0f, fwd.z);

            if (_state.Agents.Count == 0 || _possessed < 0 || _possessed >= _state.Agents.Count) return cmd;

            var me = _state.Agents[_possessed];
            // A jump is put in the command only while Grounded, so an airborne press stays in the
            // latch until landing or expiry.
            if (_latch.Pending(InputSlot.Jump) && me.Grounded) { cmd.JumpPressed = true; _sent[0] = true; }
            if (_latch.Pending(InputSlot.Attack)) { cmd.AttackPressed = true; _sent[1] = true; }
            if (_latch.Pending(InputSlot.Interact)) { cmd.InteractPressed = true; _sent[2] = true; }
            if (_latch.Pending(InputSlot.UseItem)) { cmd.UseItemPressed = true; _sent[3] = true; }
            if (_latch.Pending(InputSlot.Struggle)) { cmd.StrugglePressed = true; _sent[4] = true; }
            if (_latch.Pending(InputSlot.Drink)) { cmd.DrinkPressed = true; _sent[5] = true; }
            // Heal is sent only for a rat; for any other agent the press stays latched until it
            // ages out.
            if (_latch.Pending(InputSlot.Heal) && me.IsRat) { cmd.HealPressed = true; _sent[6] = true; }
            cmd.StruggleHeld = _raw.Struggle;

            // Only a cat picks a target; for any other agent the HUD aim indicator is turned off.
            if (me.IsCat) AimAtReticle(me, ref cmd);
            else if (_hud != null) _hud.SetAimState(false, false);
            return cmd;
        }

        /// <summary>猫：在准星半径内、爪击范围与朝向锥内找离屏幕中心最近的老鼠作为攻击目标。</summary>
        void AimAtReticle(Agent me, ref AgentCommand cmd)
        {
            // Without a HUD or main camera it returns early, leaving AttackTargetId at 0 and the
            // aim indicator unchanged.
            var cam = Camera.main;
            if (_hud == null || cam == null) return;

            float radius = _hud.AimRadiusPixels;
            // If the HUD reports a radius under one pixel, 60 pixels is used.
            if (radius < 1f) radius = 60f;
            var center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            // The 0.02 makes the cone slightly narrower than the claw angle: with a 60° half
            // angle, cos gives 0.5 and the limit becomes 0.52.
            float minDot = Mathf.Cos(MatchRules.ClawHalfAngle * Mathf.Deg2Rad) + 0.02f;

            Agent best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < _state.Agents.Count; i++)
            {
                var other = _state.Agents[i];
                // Only rats that are Active or Downed are candidates.
                if (!other.IsRat) continue;
                if (other.State != AgentState.Active && other.State != AgentState.Downed) continue;
                if (V3.PlanarDistance(me.Pos, other.Pos) > MatchRules.ClawRange) continue;

                var dir = (other.Pos - me.Pos).PlanarNormalized;
                // Dot product of the flat direction to the rat with the aim direction; a lower
                // value means the rat is outside the cone.
                if (dir.x * cmd.Aim.x + dir.z * cmd.Aim.z < minDot) continue;

                var world = new Vector3(other.Pos.x, other.Pos.y + 0.32f, other.Pos.z);
                var screen = cam.WorldToScreenPoint(world);
                // A z of zero or less means the point is behind the camera.
                if (screen.z <= 0f) continue;

                float dist = Vector2.Distance(new Vector2(screen.x, screen.y), center);
                // The strict comparison means that, of two rats at the same screen distance, the
                // one found first is kept.
                if (dist > radius || dist >= bestDist) continue;
                bestDist = dist;
                best = other;
            }
            // The id is shifted by one so that 0 can mean no target.
            cmd.AttackTargetId = best != null ? best.Id + 1 : 0;
            _hud.SetAimState(true, best != null);
        }

        void EnsureCamera()
        {
            var cam = Camera.main;
            if (cam == null)
            {
                // Only when the scene has no main camera is one created, tagged so Camera.main
                // will find it.
                var go = new GameObject("Main Camera") { tag = "MainCamera" };
                cam = go.AddComponent<Camera>();
                cam.fieldOfView = 52f;
                cam.nearClipPlane = 0.2f;
                cam.farClipPlane = 240f;
                cam.backgroundColor = new Color(0.02f, 0.02f, 0.04f);
                cam.clearFlags = CameraClearFlags.SolidColor;
                go.AddComponent<AudioListener>();
            }
            // Reuses a rig already on the camera or adds one, then applies the inspector values.
            _cam = cam.GetComponent<CyberCameraRig>();
            if (_cam == null) _cam = cam.gameObject.AddComponent<CyberCameraRig>();
            _cam.Distance = CamDistance;
            _cam.DefaultPitch = CamPitch;
        }

        /// <summary>
        /// Disposes the client, including an adopted one.
        /// </summary>
        void OnDestroy()
        {
            if (_net != null) _net.Dispose();
        }
    }
}

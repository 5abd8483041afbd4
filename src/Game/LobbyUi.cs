/*
 * Builds a full-screen lobby overlay in code and drives it every frame from a bound MatchClient.
 * Create attaches the component, and BuildUi assembles the canvas, the animated backdrop and the
 * panels through the factory helpers at the bottom. Each Update animates the backdrop, then picks
 * one of three screens (offline, lobby, room) and redraws seat cards and room rows only when the
 * client's sequence stamps differ from the last ones seen. It then recomputes button states and
 * the status line. Clicks and keys go through Do* methods that check the client's state, log a
 * line and invoke the public callbacks; the host code owns Client and Busy and sets them.
 */
using System;
using System.Collections.Generic;
using DorraVel.Art;
using DorraVel.Net;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace DorraVel.Game
{
    /// <summary>
    /// Every widget lives under this component's own GameObject. Positions are in reference units
    /// of a 1920x1080 canvas, which the CanvasScaler rescales to the real screen.
    /// </summary>
    public sealed class LobbyUi : MonoBehaviour
    {
        // ---------------- 版式 ----------------
        private const float RefW = 1920f, RefH = 1080f;
        /// <summary>
        /// Outer margins in reference units: Edge is the distance of side panels from the left or
        /// right canvas edge, and TopY is the header's distance from the top.
        /// </summary>
        private const float Edge = 40f, TopY = 32f;
        private const float HeaderW = 760f, HeaderH = 92f;
        private const float ColY = 148f;          // 左右两列共同的顶边 Y
        private const float ColGap = 14f;
        private const float PanelW_L = 400f, PanelW_R = 580f;
        private const float IdentityH = 340f;
        /// <summary>
        /// SysLogY is the Identity panel's top plus its height plus the column gap: 148 + 340 + 14
        /// = 502. Changing IdentityH without updating it makes the panels overlap or drift apart.
        /// </summary>
        private const float SysLogH = 232f, SysLogY = 502f;
        private const float RosterH = 388f;
        /// <summary>
        /// BriefingY follows the same rule on the right column: roster top 148 + RosterH 388 + gap
        /// 14 = 550.
        /// </summary>
        private const float BriefingH = 180f, BriefingY = 550f;
        /// <summary>
        /// ActionsY and StatusY are measured up from the canvas bottom. The actions bar spans 36 to
        /// 132, and the status bar starts at 148, leaving a 16-unit gap.
        /// </summary>
        private const float ActionsW = 1020f, ActionsH = 96f, ActionsY = 36f;
        private const float StatusW = 900f, StatusH = 40f, StatusY = 148f;
        /// <summary>
        /// Card stride is height plus gap, 58 + 6 = 64. The fifth card's bottom sits at 44 + 4 * 64
        /// + 58 = 358, inside the 388-unit roster panel.
        /// </summary>
        private const float SeatCardW = 548f, SeatCardH = 58f, SeatCardGap = 6f;
        private const float SeatFirstY = 44f;
        /// <summary>
        /// Room rows share the seat cards' size and stride, so row i sits exactly on top of seat
        /// card i; only one set is active at a time.
        /// </summary>
        private const float RoomRowW = 548f, RoomRowH = 58f, RoomRowGap = 6f;
        private const int SeatCount = 5;          // 对局恒为 5 席（1 猫 4 鼠）
        private const int RoomRowCount = 4;       // 房间列表固定展示 4 行
        /// <summary>
        /// PushLog drops the oldest entries once the list exceeds this many lines.
        /// </summary>
        private const int MaxLogLines = 8;

        // ---------------- 运行时状态 ----------------
        private Font _font;
        private Canvas _canvas;
        private RawImage _scanlines;
        private RawImage _grid;
        private Image _pulseLine;
        private Text _watermark;
        private Text _brandGlitch;
        /// <summary>
        /// UV offset of the scanline texture, kept between -1 and 0 by Update so it never grows
        /// without bound.
        /// </summary>
        private float _scanOffset;
        /// <summary>
        /// Canvas size last used to compute the grid tiling; Update recomputes the tiling only when
        /// the size moves by more than half a unit.
        /// </summary>
        private float _gridW, _gridH;
        /// <summary>
        /// Countdown timer for the subtitle glitch; it runs below zero to -1.2 before being
        /// reloaded with a random interval.
        /// </summary>
        private float _flicker;
        /// <summary>
        /// Phase accumulator shared by the pulse line and the status dot animations.
        /// </summary>
        private float _pulse;
        /// <summary>
        /// Stays false until BuildUi finishes; Update does nothing before then because every widget
        /// field would still be null.
        /// </summary>
        private bool _built;

        // 席位 / 房间
        private readonly SeatCard[] _seats = new SeatCard[SeatCount];
        private readonly RoomRow[] _roomRows = new RoomRow[RoomRowCount];
        private RectTransform _rosterPanel;
        private Text _rosterTitle;
        private Text _rosterCounter;
        private Text _statusText;
        private Text _logText;
        private Text _readyLabel;
        private Text _connNote;
        private Image _statusDot;
        private InputField _userField, _passField;
        private Button _btnLogin, _btnDisconnect, _btnReady, _btnSolo, _btnLeave;
        private RectTransform _roomOps;        // 「创建房间 + 刷新」视图（大厅态显示）
        private Text _briefText;
        private InputField _roomNameField;
        private readonly List<string> _log = new List<string>();
        /// <summary>
        /// Last LobbySeq and RoomListSeq values drawn. ApplyScreen writes -1 into both to ask for a
        /// redraw on the next sync.
        /// </summary>
        private int _lastSeq = -1;
        private int _lastRoomSeq = -1;
        /// <summary>
        /// Colour chosen by SetStatus; Update copies it each frame and replaces only the alpha to
        /// make the dot pulse.
        /// </summary>
        private Color _statusDotBase = Color.white;

        // 当前绑定的客户端（null = 离线态）
        public MatchClient Client;
        /// <summary>
        /// Set by the owner while a connection is being changed. While true and the client is
        /// missing or not authed, the current screen is kept, the login button stays disabled and
        /// the status reads as switching.
        /// </summary>
        public bool Busy;
        // 操作回调
        public Action<string, string> OnLogin;        // 账号 + 密码
        /// <summary>
        /// Invoked both by the disconnect button and by Esc when the client is connected.
        /// </summary>
        public Action OnDisconnect;
        /// <summary>
        /// Receives the desired new state, which is always the negation of the client's current
        /// MyReady.
        /// </summary>
        public Action<bool> OnReady;
        public Action OnSolo;
        public Action<string> OnCreateRoom;           // 房间名（可空）
        public Action<int> OnJoinRoom;                // 房间 id
        /// <summary>
        /// Invoked directly by the refresh button with no state check; only the roomOps group's
        /// visibility limits it.
        /// </summary>
        public Action OnRefreshRooms;
        /// <summary>
        /// Invoked directly by the leave button; ApplyScreen shows that button only in the room
        /// screen.
        /// </summary>
        public Action OnLeaveRoom;
        public Action<int> OnKick;                    // 席位
        public Action<int, bool> OnSetRole;           // 席位，想要猫

        /// <summary>
        /// Used only to log ready changes once, instead of every frame.
        /// </summary>
        private bool _lastMyReady;
        /// <summary>
        /// Last host flag seen by SyncSeats, compared so that a host change is logged once.
        /// </summary>
        private bool _lastIsHost;

        // 当前应呈现的大厅阶段。只在阶段**切换**时重排一次面板显隐，
        // 席位内容仍走 LobbySeq 增量同步 —— 避免每帧改激活态打断输入框焦点。
        private enum LobbyScreen { Offline, Lobby, Room }
        /// <summary>
        /// Screen currently laid out; ApplyScreen compares the wanted screen against it.
        /// </summary>
        private LobbyScreen _screen = LobbyScreen.Offline;
        /// <summary>
        /// False until the first ApplyScreen, so the initial layout runs even when the wanted
        /// screen equals the default Offline.
        /// </summary>
        private bool _screenApplied;

        /// <summary>
        /// Holds the widgets of one seat card so SyncSeats can restyle them without searching the
        /// hierarchy.
        /// </summary>
        private sealed class SeatCard
        {
            public RectTransform Root;
            public Image Bg;
            public Image Bar;
            public Text Idx;
            public Text Faction;
            public Text Name;
            public Text State;
            public Button BtnRole;
            public Button BtnKick;
            public Text RoleLabel;
            public Text KickLabel;
        }

        /// <summary>
        /// Holds the widgets of one room row, rewritten by SyncRooms for the room at the same list
        /// position.
        /// </summary>
        private sealed class RoomRow
        {
            public RectTransform Root;
            public Image Bg;
            public Text Idx;
            public Text Name;
            public Text Info;
            public Button BtnJoin;
        }

        // ---------------- 搭建 ----------------
        public static LobbyUi Create(Transform parent)
        {
            // The new object is parented with worldPositionStays false, and BuildUi runs before
            // returning, so the caller gets a fully built and laid-out lobby.
            GameObject host = new GameObject("LobbyUi");
            host.transform.SetParent(parent, false);
            LobbyUi lobby = host.AddComponent<LobbyUi>();
            lobby.BuildUi();
            return lobby;
        }

        /// <summary>
        /// Order matters here: the font must be loaded before any Label or NeonInput reads _font,
        /// and the canvas must exist before panels are parented under it.
        /// </summary>
        private void BuildUi()
        {
            _font = LoadFont();

            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // An overlay canvas with a higher sorting order draws on top, so this lobby covers
            // overlay canvases with a lower order.
            _canvas.sortingOrder = 200;
            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(RefW, RefH);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // With 0.5 the scale is the geometric mean of the width and height ratios. At
            // 3840x1080 the ratios are 2 and 1, so the scale is 2^0.5 ≈ 1.41.
            scaler.matchWidthOrHeight = 0.5f;
            gameObject.AddComponent<GraphicRaycaster>();
            // Buttons and input fields receive no pointer or keyboard events without an
            // EventSystem in the scene.
            EnsureEventSystem();

            // Siblings draw in creation order, so the backdrop is built first to stay behind every
            // panel.
            BuildBackdrop();

            // ---- 页头：标题 + 副标题 + 版本 ----
            RectTransform header = Panel("Header", new Vector2(0f, 1f), new Vector2(Edge,  -TopY), new Vector2(HeaderW, HeaderH), CyberPalette.Magenta);
            // Replaces the default panel fill from Panel with a more transparent one for the
            // header.
            header.GetComponent<Image>().color = new Color(0.039f, 0.047f, 0.071f, 0.55f);

            Label(header, "Title", "DORRAVEL", 44, TextAnchor.UpperLeft, new Vector2(20f,  -4f), new Vector2(520f, 54f), Color.white);
            // Kept in a field because Update briefly recolours this subtitle to make it flicker.
            _brandGlitch = Label(header, "Sub", "// 联机大厅 · LOBBY TERMINAL", 17, TextAnchor.UpperLeft,
                new Vector2(22f, -58f), new Vector2(520f, 24f), CyberPalette.Cyan);
            Label(header, "Ver", "v1.0 · 经典奶酪赛", 14, TextAnchor.UpperRight,
                new Vector2(590f, -60f), new Vector2(150f, 20f), new Color(0.55f, 0.62f, 0.7f));

            // ---- 接入凭据 ----
            BuildIdentity();

            // ---- 系统日志 ----
            BuildSysLog();

            // ---- 席位名册（右侧）----
            BuildRoster();

            // ---- 战斗简报 ----
            BuildBriefing();

            // ---- 状态栏 ----
            BuildStatus();

            // ---- 操作区 ----
            BuildActions();

            // From here on Update may run, since every widget it touches now exists.
            _built = true;
            PushLog("终端启动 · 等待接入");
            // All builders leave their widgets active. ApplyScreen hides whatever the current
            // screen does not use, and RefreshButtons sets the initial enabled states and status
            // text.
            ApplyScreen();
            RefreshButtons();
        }

        private static void EnsureEventSystem()
        {
            // An existing EventSystem is reused. A new one is kept across scene loads so later
            // scenes do not need their own.
            if (EventSystem.current != null) return;
            GameObject es = new GameObject("[EventSystem]", typeof(EventSystem), typeof(StandaloneInputModule));
            UnityEngine.Object.DontDestroyOnLoad(es);
        }

        // 背景：深底、网格、水印大字、分隔光缝、扫描线、脉冲线
        private void BuildBackdrop()
        {
            // Opaque base layer filling the whole canvas.
            Stretch(Img(transform, "Backdrop", new Color(0.031f, 0.039f, 0.059f, 1f)).rectTransform);

            // Only the first row and column of the 64x64 tile are coloured. Repeated by Update's
            // uvRect, this gives one-texel cyan lines every 64 texels.
            Texture2D gridTex = MakeTex(64, 64, (x, y) => (x == 0 || y == 0)
                ? new Color(0.13f, 0.94f, 1f, 0.055f) : new Color(0f, 0f, 0f, 0f));
            GameObject gridGo = new GameObject("Grid", typeof(RectTransform));
            gridGo.transform.SetParent(transform, false);
            _grid = gridGo.AddComponent<RawImage>();
            _grid.texture = gridTex;
            _grid.raycastTarget = false;
            Stretch((RectTransform)gridGo.transform);

            // 超大半透明主标题，作为背景水印
            _watermark = Label(transform, "Watermark", "CYBER\nCHEESE", 150, TextAnchor.MiddleCenter,
                new Vector2(-RefW / 2f, -RefH / 2f), new Vector2(RefW, 648f),
                new Color(1f, 0.18f, 0.53f, 0.045f));
            // The position given to Label is replaced: the watermark is stretched over the whole
            // canvas and its text is centred in it.
            RectTransform wRt = _watermark.rectTransform;
            wRt.anchorMin = Vector2.zero; wRt.anchorMax = Vector2.one;
            wRt.pivot = new Vector2(0.5f, 0.5f);
            wRt.offsetMin = new Vector2(0f, 0f);
            wRt.offsetMax = new Vector2(0f, 0f);

            // 中央分隔光缝
            RectTransform seam = Img(transform, "Seam", new Color(0.13f, 0.94f, 1f, 0.1f)).rectTransform;
            seam.anchorMin = new Vector2(0.5f, 0f);
            seam.anchorMax = new Vector2(0.5f, 1f);
            seam.pivot = new Vector2(0.5f, 0.5f);
            // Anchored to the vertical centre line, 2 units wide, and 120 shorter than the canvas,
            // which leaves 60 free at the top and bottom.
            seam.sizeDelta = new Vector2(2f, -120f);
            seam.anchoredPosition = Vector2.zero;

            // 扫描线：每 2px 一暗线，整屏纹理滚动
            Texture2D scanTex = MakeTex(1, 4, (x, y) => (y % 2 == 0)
                ? new Color(0f, 0f, 0f, 0.2f) : new Color(0f, 0f, 0f, 0f));
            // The 1x4 tile has dark rows at y 0 and 2 and clear rows at 1 and 3, so stripes
            // alternate every texel.
            GameObject scanGo = new GameObject("Scanlines", typeof(RectTransform));
            scanGo.transform.SetParent(transform, false);
            _scanlines = scanGo.AddComponent<RawImage>();
            _scanlines.texture = scanTex;
            _scanlines.raycastTarget = false;
            Stretch((RectTransform)scanGo.transform);
            // 1080 / 4 = 270 repeats of the 4-texel tile give 1080 texels over the height, which
            // at reference size is one dark stripe every 2 units.
            _scanlines.uvRect = new Rect(0f, 0f, 1f, RefH / 4f);

            // 顶部流速脉冲线
            _pulseLine = Img(transform, "PulseLine", new Color(0.13f, 0.94f, 1f, 0.5f));
            RectTransform pRt = _pulseLine.rectTransform;
            pRt.anchorMin = new Vector2(0f, 1f);
            pRt.anchorMax = new Vector2(1f, 1f);
            pRt.pivot = new Vector2(0.5f, 1f);
            // A width of -120 is the canvas width minus 120, that is 60 on each side.
            pRt.sizeDelta = new Vector2(-120f, 2f);
            // Hangs 8 units below the top edge; Update animates only its alpha.
            pRt.anchoredPosition = new Vector2(0f, -8f);
        }

        private void BuildIdentity()
        {
            // Anchor and pivot are both top-left, so the panel sits Edge in from the left and ColY
            // down from the top.
            RectTransform panel = Panel("Identity", new Vector2(0f, 1f), new Vector2(Edge, -ColY),
                new Vector2(PanelW_L, IdentityH), CyberPalette.Cyan);
            Title(panel, "// 身份接入", CyberPalette.Cyan);
            Caption(panel, "账号 ACCOUNT", -46f);
            _userField = NeonInput(panel, "UserField", "Lorvaro Account 账号或邮箱", new Vector2(16f, -68f), new Vector2(368f, 34f), CyberPalette.Cyan);
            Caption(panel, "密码 PASSWORD", -116f);
            _passField = NeonInput(panel, "PassField", "密码", new Vector2(16f, -138f), new Vector2(368f, 34f), CyberPalette.Cyan);
            // Password content type makes the field display mask characters instead of the typed
            // text.
            if (_passField != null) _passField.contentType = InputField.ContentType.Password;

            // Two buttons with a 12-unit gap fill the 368-unit field width: (368 - 12) / 2 = 178
            // each.
            float bw = (368f - 12f) / 2f;
            _btnLogin = NeonButton(panel, "BtnLogin", "登录", new Vector2(16f, -190f), new Vector2(bw, 38f), CyberPalette.Cyan,    () => DoLogin());
            // The callback fires with no state check; whether the button can be clicked is decided
            // by RefreshButtons.
            _btnDisconnect = NeonButton(panel, "BtnDisconnect", "断开", new Vector2(16f + bw + 12f, -190f), new Vector2(bw, 38f), CyberPalette.Danger, () => OnDisconnect?.Invoke());

            // Left empty here and filled only through SetTicketNote.
            _connNote = Label(panel, "ConnNote", "", 14, TextAnchor.UpperLeft, new Vector2(16f, -240f), new Vector2(368f, 60f), new Color(0.5f, 0.57f, 0.64f));
        }

        // 系统日志
        private void BuildSysLog()
        {
            RectTransform panel = Panel("SysLog", new Vector2(0f, 1f), new Vector2(Edge, -SysLogY),
                new Vector2(PanelW_L, SysLogH), CyberPalette.Amber);
            Title(panel, "// 系统日志", CyberPalette.Amber);
            // The body takes the panel height minus the title area: 232 - 54 = 178 units for up to
            // eight log lines.
            _logText = Label(panel, "LogBody", "", 15, TextAnchor.UpperLeft, new Vector2(16f, -40f),
                new Vector2(368f, SysLogH - 54f), new Color(0.72f, 0.82f, 0.88f));
            _logText.lineSpacing = 1.05f;
        }

        // 席位名册
        private void BuildRoster()
        {
            // Anchor and pivot top-right with -Edge place the panel Edge units in from the right
            // edge.
            _rosterPanel = Panel("Roster", new Vector2(1f, 1f), new Vector2(-Edge, -ColY),
                new Vector2(PanelW_R, RosterH), CyberPalette.Magenta);
            _rosterTitle = Title(_rosterPanel, "// 席位名册", CyberPalette.Magenta);
            // Right-aligned box ending at 388 + 160 = 548, the same right edge as the seat cards.
            _rosterCounter = Label(_rosterPanel, "Counter", "0/5 真人", 14, TextAnchor.UpperRight,
                new Vector2(388f, -12f), new Vector2(160f, 20f), new Color(0.62f, 0.7f, 0.78f));

            // 席位卡片 + 房间行叠在同一坐标系里，靠 SetActive 切换显示
            float x = 16f;
            for (int i = 0; i < SeatCount; i++)
            {
                // Seat 0 lands at -44 and seat 4 at -(44 + 4 * 64) = -300 below the panel top.
                float y = -(SeatFirstY + i * (SeatCardH + SeatCardGap));
                _seats[i] = BuildSeatCard(_rosterPanel, i, new Vector2(x, y));
            }

            float rx = 16f;
            for (int i = 0; i < RoomRowCount; i++)
            {
                // Same formula as the seats, so each room row overlaps the seat card with the same
                // index.
                float y = -(SeatFirstY + i * (RoomRowH + RoomRowGap));
                _roomRows[i] = BuildRoomRow(_rosterPanel, i, new Vector2(rx, y));
            }
        }

        private SeatCard BuildSeatCard(RectTransform parent, int index, Vector2 pos)
        {
            SeatCard card = new SeatCard();
            // Each card is a top-left anchored child of the roster panel with its own Image as
            // background.
            GameObject go = new GameObject("Seat" + index, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(SeatCardW, SeatCardH);
            card.Root = rt;
            card.Bg = go.AddComponent<Image>();
            card.Bg.color = new Color(0.063f, 0.074f, 0.098f, 0.94f);

            // 颜色色条：猫红（0 席）/ 鼠青
            card.Bar = Img(rt, "Bar", CyberPalette.Cyan);
            RectTransform barRt = card.Bar.rectTransform;
            barRt.anchorMin = new Vector2(0f, 0f);
            barRt.anchorMax = new Vector2(0f, 1f);
            barRt.pivot = new Vector2(0f, 0.5f);
            // With both vertical anchors spanning the card, a zero height stretches the bar to
            // full card height at 3 units wide.
            barRt.sizeDelta = new Vector2(3f, 0f);
            barRt.anchoredPosition = Vector2.zero;

            card.Idx = Label(rt, "Idx", "01", 22, TextAnchor.UpperLeft, new Vector2(ColGap, -4f), new Vector2(56f, 26f), Color.white);
            card.Faction = Label(rt, "Faction", "鼠", 12, TextAnchor.UpperLeft, new Vector2(ColGap + 1f, -34f), new Vector2(56f, 18f), new Color(0.62f, 0.72f, 0.8f));
            card.Name = Label(rt, "Name", "— 空席位 —", 19, TextAnchor.UpperLeft, new Vector2(74f, -4f), new Vector2(258f, 26f), Color.white);
            card.State = Label(rt, "State", "机器人", 15, TextAnchor.UpperLeft, new Vector2(74f, -34f), new Vector2(258f, 20f), CyberPalette.Amber);

            // 右侧快捷钮：房主可对真人席位改角色 / 踢出
            card.BtnRole = NeonButton(rt, "BtnRole", "改为猫", new Vector2(340f, -9f), new Vector2(92f, 40f), CyberPalette.Cyan, () => DoSetRole(index));
            // The label Text is kept so SyncSeats can switch the role button's wording per seat.
            card.RoleLabel = card.BtnRole.GetComponentInChildren<Text>();
            card.BtnKick = NeonButton(rt, "BtnKick", "踢出", new Vector2(440f, -9f), new Vector2(92f, 40f), CyberPalette.Danger, () => DoKick(index));
            card.KickLabel = card.BtnKick.GetComponentInChildren<Text>();
            return card;
        }

        // 房间列表行（大厅态）
        private RoomRow BuildRoomRow(RectTransform parent, int index, Vector2 pos)
        {
            RoomRow row = new RoomRow();
            GameObject go = new GameObject("Room" + index, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(RoomRowW, RoomRowH);
            row.Root = rt;
            row.Bg = go.AddComponent<Image>();
            row.Bg.color = new Color(0.063f, 0.074f, 0.098f, 0.94f);

            RectTransform barRt = Img(rt, "Bar", CyberPalette.Magenta).rectTransform;
            barRt.anchorMin = new Vector2(0f, 0f);
            barRt.anchorMax = new Vector2(0f, 1f);
            barRt.pivot = new Vector2(0f, 0.5f);
            barRt.sizeDelta = new Vector2(3f, 0f);
            barRt.anchoredPosition = Vector2.zero;

            row.Idx = Label(rt, "Idx", "#1", 20, TextAnchor.UpperLeft, new Vector2(ColGap, -4f), new Vector2(60f, 26f), Color.white);
            row.Name = Label(rt, "Name", "— 空房间 —", 19, TextAnchor.UpperLeft, new Vector2(80f, -4f), new Vector2(216f, 26f), Color.white);
            row.Info = Label(rt, "Info", "0/5 人 · 等待中", 14, TextAnchor.UpperLeft, new Vector2(80f, -34f), new Vector2(216f, 20f), new Color(0.62f, 0.72f, 0.8f));
            // The join button starts at 548 - 128 = 420 and ends at 532, leaving a 16-unit right
            // margin.
            row.BtnJoin = NeonButton(rt, "BtnJoin", "加入", new Vector2(RoomRowW - 128f, -9f), new Vector2(112f, 40f), CyberPalette.Cyan, () => DoJoin(index));
            return row;
        }

        // 战斗简报（右侧）
        private void BuildBriefing()
        {
            RectTransform panel = Panel("Briefing", new Vector2(1f, 1f), new Vector2(-Edge, -BriefingY),
                new Vector2(PanelW_R, BriefingH), CyberPalette.Cyan);
            Title(panel, "// 部署简报", CyberPalette.Cyan);

            // The name field and both buttons are parented to one group so ApplyScreen can show or
            // hide them together.
            _roomOps = NewGroup(panel, "RoomOps");
            Label(_roomOps, "RoomCap", "房间名 ROOM NAME（留空自动命名）", 13, TextAnchor.UpperLeft,
                new Vector2(16f, -38f), new Vector2(RoomRowW, 18f), new Color(0.55f, 0.63f, 0.7f));
            _roomNameField = NeonInput(_roomOps, "RoomField", "例如：新手房", new Vector2(16f, -58f),
                new Vector2(RoomRowW, 34f), CyberPalette.Cyan);
            // Overrides the default limit of 24 that NeonInput sets on every field.
            if (_roomNameField != null) _roomNameField.characterLimit = 16;
            NeonButton(_roomOps, "BtnCreate", "创建房间", new Vector2(16f, -104f), new Vector2(268f, 44f),
                CyberPalette.Cyan, () => DoCreateRoom());
            NeonButton(_roomOps, "BtnRefresh", "刷新列表", new Vector2(296f, -104f), new Vector2(268f, 44f),
                CyberPalette.Amber, () => OnRefreshRooms?.Invoke());

            // Parented to the panel, not to the group, and placed in the same area as the room
            // controls; ApplyScreen shows it only in the room screen.
            _briefText = Label(panel, "BriefText",
                "经典奶酪赛 · 1 猫 vs 4 鼠\n鼠方：把 5 块奶酪推入墙缝，至少 2 只撤离才算赢\n猫方：淘汰 3 只老鼠\n空席位由机器人接管；所有人都按「准备」后开局",
                15, TextAnchor.UpperLeft, new Vector2(16f, -40f), new Vector2(RoomRowW, 128f),
                new Color(0.74f, 0.83f, 0.9f));
        }

        /// <summary>
        /// A zero-height band stretched across the parent's top edge. Children placed with negative
        /// y hang below it, and because RectTransforms do not clip, they stay visible.
        /// </summary>
        private static RectTransform NewGroup(RectTransform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = Vector2.zero;
            return rt;
        }

        // 状态栏（中下，醒目）
        private void BuildStatus()
        {
            // Anchor and pivot at bottom centre, so the bar is horizontally centred and its bottom
            // edge sits StatusY units above the canvas bottom.
            RectTransform panel = Panel("Status", new Vector2(0.5f, 0f), new Vector2(0f, StatusY),
                new Vector2(StatusW, StatusH), CyberPalette.Cyan);
            // The starting colour only lasts until the first Update, which rewrites the dot from
            // _statusDotBase every frame.
            _statusDot = Img(panel, "Dot", CyberPalette.Danger);
            RectTransform dot = _statusDot.rectTransform;
            dot.anchorMin = dot.anchorMax = new Vector2(0f, 0.5f);
            dot.pivot = new Vector2(0f, 0.5f);
            dot.sizeDelta = new Vector2(9f, 9f);
            dot.anchoredPosition = new Vector2(18f, 0f);
            _statusText = Label(panel, "StatusText", "未接入 · 输入账号密码后点「登录」", 16, TextAnchor.MiddleLeft,
                new Vector2(36f, -9f), new Vector2(840f, 22f), new Color(0.8f, 0.88f, 0.94f));
        }

        // 操作区：单机演习 / 准备 / 离开房间
        private void BuildActions()
        {
            RectTransform panel = Panel("Actions", new Vector2(0.5f, 0f), new Vector2(0f, ActionsY),
                new Vector2(ActionsW, ActionsH), CyberPalette.Magenta);

            // 警示条纹（贴左内侧边缘）
            Texture2D hz = MakeTex(16, 16, (x, y) => ((x + y) % 16 < 5) ? new Color(1f, 0.71f, 0.28f, 0.35f) : new Color(0f, 0f, 0f, 0f));
            GameObject hzGo = new GameObject("Hazard", typeof(RectTransform));
            hzGo.transform.SetParent(panel, false);
            RawImage hzImg = hzGo.AddComponent<RawImage>();
            hzImg.texture = hz;
            hzImg.raycastTarget = false;
            RectTransform hzRt = (RectTransform)hzGo.transform;
            hzRt.anchorMin = new Vector2(0f, 0f);
            hzRt.anchorMax = new Vector2(0f, 1f);
            hzRt.pivot = new Vector2(0f, 0.5f);
            // Ten units wide and 20 shorter than the panel, leaving 10 free at the top and bottom.
            hzRt.sizeDelta = new Vector2(10f, -20f);
            hzRt.anchoredPosition = new Vector2(6f, 0f);

            // With a 56-unit button height in a 96-unit panel, -20 leaves 20 units above and
            // below.
            float by = -20f;
            // 单机演习
            _btnSolo = NeonButton(panel, "BtnSolo", "单机演习", new Vector2(28f, by), new Vector2(240f, 56f), CyberPalette.Amber, () => OnSolo?.Invoke());
            // 准备（联机且已入房后可用）
            _btnReady = NeonButton(panel, "BtnReady", "准备开战", new Vector2(280f, by), new Vector2(250f, 56f), CyberPalette.Cyan, () => DoReady());
            // Kept so RefreshButtons can switch the text between the ready and cancel wordings.
            _readyLabel = _btnReady.GetComponentInChildren<Text>();
            // 离开房间
            _btnLeave = NeonButton(panel, "BtnLeave", "离开房间", new Vector2(542f, by), new Vector2(250f, 56f), CyberPalette.Danger, () => OnLeaveRoom?.Invoke());

            // 快捷键提示
            Label(panel, "Keys", "Enter 登录\nEsc 断开", 13, TextAnchor.MiddleRight, new Vector2(806f, -18f), new Vector2(200f, 60f), new Color(0.52f, 0.6f, 0.68f));
        }

        // ---------------- 每帧：动效 + 同步 ----------------
        private void Update()
        {
            // Prevents null access if a frame runs before BuildUi has completed.
            if (!_built) return;
            // Unscaled time keeps the effects moving even when the game's timeScale is 0.
            float dt = Time.unscaledDeltaTime;

            _scanOffset -= dt * 0.35f;
            // One UV unit equals one full tile height, so wrapping at -1 causes no visible jump.
            if (_scanOffset < -1f) _scanOffset += 1f;
            _scanlines.uvRect = new Rect(0f, _scanOffset, 1f, RefH / 4f);

            // The size checks skip frames where the root has no usable rect yet, for example
            // before the canvas has been laid out.
            RectTransform crt = transform as RectTransform;
            if (crt != null && crt.rect.width > 1f)
            {
                float cw = crt.rect.width, ch = crt.rect.height;
                // Example: at a 1920x1080 canvas the grid repeats 30 by 16.875 times, so a line
                // appears every 64 units. Small changes below half a unit are ignored.
                if (Mathf.Abs(cw - _gridW) > 0.5f || Mathf.Abs(ch - _gridH) > 0.5f)
                {
                    _gridW = cw;
                    _gridH = ch;
                    _grid.uvRect = new Rect(0f, 0f, cw / 64f, ch / 64f);
                }
            }

            _pulse += dt * 2.2f;
            // The sine gives a between 0 and 0.7, so the line's alpha runs from 0 to about 0.385.
            float a = 0.35f + 0.35f * Mathf.Sin(_pulse);
            Color pc = _pulseLine.color;
            pc.a = a * 0.55f;
            _pulseLine.color = pc;

            _flicker -= dt;
            bool hitGlitch = false;
            // Once the countdown passes -1.2 it is reloaded with 0.7 to 2.6 seconds. Starting from
            // 0, the first reload happens after 1.2 seconds.
            if (_flicker <= -1.2f) _flicker = UnityEngine.Random.Range(0.7f, 2.6f);
            // The glitch colour shows only in the last 0.06 s before zero. After a reload of 2.0,
            // it appears about 1.94 s later, and the next reload comes 1.2 s after that.
            if (_flicker > 0f && _flicker < 0.06f) hitGlitch = true;
            if (_brandGlitch != null)
                _brandGlitch.color = hitGlitch ? new Color(1f, 0.35f, 0.55f) : CyberPalette.Cyan;

            if (_statusDot != null)
            {
                Color dotc = _statusDotBase;
                // The abs of a sine at 1.4 times the pulse rate keeps the dot's alpha between 0.55
                // and 1.0.
                dotc.a = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(_pulse * 1.4f));
                _statusDot.color = dotc;
            }

            // ApplyScreen runs first because it toggles visibility and resets both stamps.
            // SyncSeats runs before SyncRooms because in the lobby it clears the counter and
            // re-arms the room stamp, and RefreshButtons comes last.
            ApplyScreen();
            SyncSeats();
            SyncRooms();
            RefreshButtons();
        }

        // ---------------- 大厅阶段 ----------------
        private LobbyScreen ScreenOf(MatchClient c)
        {
            // While Busy, a missing or unauthenticated client keeps the screen already shown. For
            // example, Busy with a null client during a reconnect stays on Lobby instead of
            // flashing Offline.
            if (c == null) return Busy ? _screen : LobbyScreen.Offline;
            if (!c.Authed) return Busy ? _screen : LobbyScreen.Offline;
            // Only an authenticated client reaches here; being in a room takes precedence over the
            // lobby.
            return c.InRoom ? LobbyScreen.Room : LobbyScreen.Lobby;
        }

        // 阶段切换才重排一次显隐
        private void ApplyScreen()
        {
            // Runs every frame but returns early unless the wanted screen changed, so active
            // states are not rewritten and input focus is kept.
            LobbyScreen want = ScreenOf(Client);
            if (_screenApplied && want == _screen) return;
            _screen = want;
            _screenApplied = true;

            bool room = want == LobbyScreen.Room;
            bool lobby = want == LobbyScreen.Lobby;

            // Seat cards appear only in the room screen and room rows only in the lobby screen;
            // the offline screen hides both sets.
            for (int i = 0; i < SeatCount; i++) SetActive(_seats[i].Root, room);
            for (int i = 0; i < RoomRowCount; i++) SetActive(_roomRows[i].Root, lobby);
            SetActive(_roomOps, lobby);
            // The briefing text and the room controls share one area: the room screen shows the
            // briefing, and the lobby shows the create and refresh controls.
            SetActive(_briefText != null ? _briefText.rectTransform : null, room);
            SetActive(_btnReady != null ? _btnReady.gameObject.transform as RectTransform : null, room);
            SetActive(_btnLeave != null ? _btnLeave.gameObject.transform as RectTransform : null, room);

            if (_rosterTitle != null)
            {
                _rosterTitle.text = lobby ? "// 房间列表" : "// 席位名册";
                _rosterTitle.color = lobby ? CyberPalette.Cyan : CyberPalette.Magenta;
            }

            // 强制下一帧做一次内容同步（切换本身不触发 LobbySeq）
            _lastSeq = -1;
            _lastRoomSeq = -1;

            // Because of the early return, each transition into a room or the lobby logs exactly
            // once; switching to Offline logs nothing.
            if (room)
            {
                PushLog("已进入房间" + (Client != null && !string.IsNullOrEmpty(Client.RoomName)
                    ? "「" + Client.RoomName + "」" : ""));
            }
            else if (lobby)
            {
                PushLog("已接入大厅 · 选择一个房间加入，或自己创建");
            }
        }

        private static void SetActive(RectTransform rt, bool on)
        {
            // Null widgets are skipped, and a change is made only when the active state actually
            // differs.
            if (rt == null) return;
            if (rt.gameObject.activeSelf == on) return;
            rt.gameObject.SetActive(on);
        }

        // 席位名册内容（增量）
        private void SyncSeats()
        {
            MatchClient c = Client;
            // A redraw happens only when the client's LobbySeq differs from the value last drawn,
            // or after ApplyScreen reset _lastSeq.
            if (c == null) return;
            if (c.LobbySeq == _lastSeq) return;
            _lastSeq = c.LobbySeq;

            int humans = 0;
            // Humans are counted over the client's seat entries as given; seats missing from that
            // list are treated as bots by FindSeat.
            for (int i = 0; i < c.Seats.Count; i++) if (c.Seats[i].Human) humans++;

            for (int i = 0; i < SeatCount; i++)
            {
                // Seats are looked up by their Seat number, not by list position, so a partial or
                // unordered list still lands on the right card.
                LobbySeat s = FindSeat(c, i);
                SeatCard card = _seats[i];
                // Seat 0 is the cat side and uses magenta; seats 1 to 4 are mice in cyan.
                Color fc = i == 0 ? CyberPalette.Magenta : CyberPalette.Cyan;
                // Bot seats keep the faction hue but drop the bar to 0.28 alpha.
                card.Bar.color = s.Human ? fc : new Color(fc.r, fc.g, fc.b, 0.28f);

                // The "00" format pads to two digits, so seat index 0 shows as 01.
                card.Idx.text = (i + 1).ToString("00");
                card.Faction.text = i == 0 ? "猫" : "鼠";
                card.Faction.color = new Color(fc.r, fc.g, fc.b, 0.85f);
                if (s.Human)
                {
                    bool mine = c.MySeat == i;
                    // Names longer than 12 characters are cut to 12 plus an ellipsis.
                    card.Name.text = Clip(s.Name, 12);
                    card.Name.color = mine ? Color.white : new Color(0.86f, 0.92f, 0.96f);
                    // The host label wins over the ready state, so a ready host still shows as
                    // host.
                    card.State.text = s.Host ? "◆ 房主" : (s.Ready ? "● 已准备" : "○ 待命");
                    card.State.color = s.Host ? CyberPalette.Magenta : (s.Ready ? CyberPalette.Cyan : new Color(0.55f, 0.62f, 0.7f));
                    card.Bg.color = mine ? new Color(0.1f, 0.13f, 0.17f, 0.96f) : new Color(0.063f, 0.074f, 0.098f, 0.94f);
                }
                else
                {
                    card.Name.text = "— 机器人补位 —";
                    card.Name.color = new Color(0.48f, 0.55f, 0.62f);
                    card.State.text = "BOT";
                    card.State.color = new Color(1f, 0.71f, 0.28f, 0.75f);
                    card.Bg.color = new Color(0.05f, 0.058f, 0.075f, 0.88f);
                }

                // 快捷钮：仅「房主」对「别人的真人席位」可见 —— 离线 / 机器人 / 自己一律隐藏
                bool canMgr = c.IsHost && s.Human && i != c.MySeat;
                SetActive(card.BtnRole != null ? card.BtnRole.gameObject.transform as RectTransform : null, canMgr);
                SetActive(card.BtnKick != null ? card.BtnKick.gameObject.transform as RectTransform : null, canMgr);
                if (canMgr)
                {
                    // Seat 0 offers a switch to mouse and every other seat a switch to cat.
                    // DoSetRole derives wantCat with the same rule, so the label and the request
                    // match.
                    bool wantCat = i != 0;
                    card.RoleLabel.text = wantCat ? "改为猫" : "改为鼠";
                    card.RoleLabel.color = Color.white;
                }
            }

            // In the lobby the counter is blanked here, and SyncRooms then fills it with the room
            // count; its stamp is reset so it does so even when the room list has not changed.
            _rosterCounter.text = _screen == LobbyScreen.Lobby ? "" : (humans + "/" + SeatCount + " 真人");
            if (_screen == LobbyScreen.Lobby) _lastRoomSeq = -1;

            // The flag is tracked even outside a room, but the host-change message is logged only
            // while in a room, and only on frames where LobbySeq changed.
            if (c.IsHost != _lastIsHost)
            {
                _lastIsHost = c.IsHost;
                if (c.InRoom)
                    PushLog(c.IsHost ? "你成为了房主（可以踢人 / 改角色）" : "房主已转移");
            }
        }

        // 房间列表内容（增量；固定 4 行）
        private void SyncRooms()
        {
            MatchClient c = Client;
            if (c == null) return;
            // Same gating as SyncSeats, but on RoomListSeq.
            if (c.RoomListSeq == _lastRoomSeq) return;
            _lastRoomSeq = c.RoomListSeq;

            for (int i = 0; i < RoomRowCount; i++)
            {
                RoomRow row = _roomRows[i];
                // Rows past the end of the list become dimmed empty slots with the join button
                // hidden. With 2 rooms, rows 2 and 3 are empty.
                if (i >= c.Rooms.Count)
                {
                    row.Idx.text = "--";
                    row.Name.text = "— 空房间位 —";
                    row.Name.color = new Color(0.42f, 0.48f, 0.55f);
                    row.Info.text = "";
                    row.Bg.color = new Color(0.05f, 0.058f, 0.075f, 0.72f);
                    SetActive(row.BtnJoin != null ? row.BtnJoin.gameObject.transform as RectTransform : null, false);
                    continue;
                }
                RoomInfo r = c.Rooms[i];
                // The row shows the server room id, not the row position; DoJoin maps the row back
                // to the room at the same list position.
                row.Idx.text = "#" + r.Id;
                row.Name.text = Clip(r.Name, 10);
                row.Name.color = Color.white;
                row.Info.text = r.Humans + "/" + r.Seats + " 人 · " + (r.Started ? "进行中" : "等待中");
                row.Info.color = r.Started ? new Color(0.62f, 0.62f, 0.66f) : CyberPalette.Cyan;
                row.Bg.color = new Color(0.063f, 0.074f, 0.098f, 0.94f);
                // A room is joinable only while it has not started and has fewer humans than
                // seats; DoJoin checks the same rule again before invoking the callback.
                bool canJoin = !r.Started && r.Humans < r.Seats;
                SetActive(row.BtnJoin != null ? row.BtnJoin.gameObject.transform as RectTransform : null, true);
                // Full or started rooms keep a visible join button that SetEnabled dims and
                // disables.
                SetEnabled(row.BtnJoin, canJoin);
            }

            // In the lobby the roster counter shows the number of rooms; in the room screen
            // SyncSeats writes the human count instead.
            if (_rosterCounter != null && _screen == LobbyScreen.Lobby)
                _rosterCounter.text = c.Rooms.Count + " 个房间";
        }

        /// <summary>
        /// Null or empty becomes an empty string. Otherwise a string longer than n is cut to n
        /// characters plus an ellipsis, so 13 characters with n = 12 become 12 plus the ellipsis.
        /// </summary>
        private static string Clip(string s, int n)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length <= n ? s : s.Substring(0, n) + "…";
        }

        /// <summary>
        /// Linear search by seat number. A missing seat yields a fresh non-human entry with an
        /// empty name, so callers always get an entry and read it as a bot.
        /// </summary>
        private static LobbySeat FindSeat(MatchClient c, int seat)
        {
            for (int i = 0; i < c.Seats.Count; i++)
                if (c.Seats[i].Seat == seat) return c.Seats[i];
            return new LobbySeat { Seat = seat, Name = "", Human = false, Ready = false };
        }

        // ---------------- 状态栏 & 按钮 ----------------
        private void SetStatus(string text, Color color)
        {
            // Assigns only when the text changed. The colour is stored, and the dot picks it up on
            // the next Update.
            if (_statusText.text != text) _statusText.text = text;
            _statusDotBase = color;
        }

        private void RefreshButtons()
        {
            MatchClient c = Client;
            bool joined = c != null && c.Joined;
            bool inLobby = c != null && c.InLobby;
            // Offline also covers a client that exists but is not connected.
            bool offline = c == null || !c.Connected;

            // Login is clickable only while disconnected and not Busy; Enter in OnGUI uses the
            // same two conditions.
            SetEnabled(_btnLogin, offline && !Busy);
            SetEnabled(_btnDisconnect, c != null && (c.Connected || c.Joined));
            SetEnabled(_btnReady, joined && (c == null || !c.MatchStarted));

            if (_readyLabel != null)
            {
                bool mine = c != null && c.MyReady;
                _readyLabel.text = mine ? "取消准备" : "准备开战";
                _readyLabel.color = mine ? CyberPalette.Amber : Color.white;
                // The log entry is written only while joined and only when the ready flag differs
                // from the last logged one.
                if (joined && mine != _lastMyReady)
                {
                    _lastMyReady = mine;
                    PushLog(mine ? "已发送准备" : "已取消准备");
                }
            }

            // Status priority runs from top to bottom: no client, then a reported error, not
            // connected, not authed, lobby, joined, and finally entering a room. The first match
            // wins.
            if (c == null)
            {
                if (Busy) { SetStatus("正在切换连接 …", CyberPalette.Amber); return; }
                SetStatus("未接入 · 输入账号密码后点「登录」", CyberPalette.Danger);
                return;
            }

            // Any non-empty LastError overrides every later state, even for a connected client.
            if (!string.IsNullOrEmpty(c.LastError))
            {
                SetStatus("连接异常：" + c.LastError, CyberPalette.Danger);
                return;
            }

            if (!c.Connected)
            {
                SetStatus("正在建立连接 …", CyberPalette.Amber);
                return;
            }

            if (!c.Authed)
            {
                SetStatus("握手鉴权中 …", CyberPalette.Amber);
                return;
            }

            if (inLobby)
            {
                SetStatus("大厅 · 共 " + c.Rooms.Count + " 个房间 · 选择「加入」或创建自己的房间", CyberPalette.Cyan);
                return;
            }

            if (joined)
            {
                int ready = 0, humans = 0;
                for (int i = 0; i < c.Seats.Count; i++)
                    if (c.Seats[i].Human) { humans++; if (c.Seats[i].Ready) ready++; }
                string side = c.MySeat == 0 ? "猫" : "鼠";
                // Example: a non-host in seat 2 with 1 of 3 humans ready reads "room · seat 3
                // (mouse) · 1/3 ready", because the displayed seat is MySeat + 1.
                SetStatus(c.MatchStarted
                    ? "对局已开始 · 正在载入"
                    : "房间" + (c.IsHost ? "（房主）" : "") + " · 席位 " + (c.MySeat + 1) + "（" + side + "）· " + ready + "/" + humans + " 人已准备",
                    CyberPalette.Cyan);
                return;
            }

            // Reached by an authenticated client that is neither in the lobby nor joined, which is
            // shown as entering a room.
            SetStatus("正在进入房间 …", CyberPalette.Amber);
        }

        private static void SetEnabled(Button b, bool on)
        {
            if (b == null) return;
            b.interactable = on;
            // A CanvasGroup is added on first use and reused afterwards. Its 0.38 alpha dims the
            // borders and label as well, on top of the button's own disabled tint.
            CanvasGroup cg = b.GetComponent<CanvasGroup>();
            if (cg == null) cg = b.gameObject.AddComponent<CanvasGroup>();
            cg.alpha = on ? 1f : 0.38f;
        }

        /// <summary>
        /// Does nothing when no login handler is bound. Empty input is reported in both the log and
        /// the status line.
        /// </summary>
        private void DoLogin()
        {
            if (OnLogin == null) return;
            string u = (_userField.text ?? "").Trim();
            if (u.Length == 0) { PushLog("账号不能为空"); SetStatus("账号不能为空", CyberPalette.Danger); return; }
            // The account is trimmed, then capped at 64 characters; the password is neither
            // trimmed nor stored.
            if (u.Length > 64) u = u.Substring(0, 64);
            string p = _passField != null ? (_passField.text ?? "") : "";
            if (p.Length == 0) { PushLog("密码不能为空"); SetStatus("密码不能为空", CyberPalette.Danger); return; }
            // Only the account is saved, under the key RestorePrefs reads, and it is saved before
            // the login callback runs.
            PlayerPrefs.SetString("cc.lobby.user", u);
            PlayerPrefs.Save();
            PushLog("登录账号 " + u + " …");
            OnLogin(u, p);
        }

        private void DoReady()
        {
            // Toggles: the callback receives the opposite of the current ready flag.
            if (Client == null || !Client.Joined) return;
            OnReady?.Invoke(!Client.MyReady);
        }

        private void DoCreateRoom()
        {
            // Creating a room requires a client in the lobby. An empty, trimmed name is passed as
            // is and logged as automatic naming.
            if (Client == null || !Client.InLobby || OnCreateRoom == null) return;
            string name = _roomNameField != null ? (_roomNameField.text ?? "").Trim() : "";
            PushLog("创建房间" + (name.Length > 0 ? "「" + name + "」" : "（自动命名）") + " …");
            OnCreateRoom(name);
        }

        private void DoJoin(int rowIndex)
        {
            MatchClient c = Client;
            if (c == null || !c.InLobby || OnJoinRoom == null) return;
            // The row index must still fall inside the client's current room list before that room
            // is read.
            if (rowIndex < 0 || rowIndex >= c.Rooms.Count) return;
            RoomInfo r = c.Rooms[rowIndex];
            if (r.Started || r.Humans >= r.Seats) return;       // 不变量：人满/开局中不可加入
            PushLog("正在加入 #" + r.Id + "「" + r.Name + "」…");
            OnJoinRoom(r.Id);
        }

        private void DoKick(int seat)
        {
            MatchClient c = Client;
            if (c == null || !c.IsHost || OnKick == null) return;
            // A seat missing from the list yields an empty name, so the log then shows only the
            // seat number.
            string who = FindSeat(c, seat).Name;
            PushLog("踢出席位 " + (seat + 1) + (string.IsNullOrEmpty(who) ? "" : "（" + who + "）"));
            OnKick(seat);
        }

        private void DoSetRole(int seat)
        {
            MatchClient c = Client;
            if (c == null || !c.IsHost || OnSetRole == null) return;
            // Uses the same rule as SyncSeats's label, so the request matches what the button
            // showed.
            bool wantCat = seat != 0;
            PushLog("把席位 " + (seat + 1) + " 改为" + (wantCat ? "猫" : "鼠"));
            OnSetRole(seat, wantCat);
        }

        // Enter = 登录 / 创建房间，仅在输入框（账号/密码/房间名）聚焦时生效；Esc = 断开
        private void OnGUI()
        {
            // Only key-down events are handled; other event types and repeated layout or repaint
            // passes return at once.
            if (Event.current == null) return;
            if (Event.current.type != EventType.KeyDown) return;
            bool fieldFocused = (_userField != null && _userField.isFocused)
                             || (_passField != null && _passField.isFocused)
                             || (_roomNameField != null && _roomNameField.isFocused);
            if (Event.current.keyCode == KeyCode.Escape)
            {
                // Esc is ignored while any of the three fields has focus, and disconnects only a
                // connected client.
                if (fieldFocused) return;
                if (Client != null && Client.Connected) { Event.current.Use(); OnDisconnect?.Invoke(); }
                return;
            }
            // Both the main Return key and the keypad Enter count.
            if (Event.current.keyCode != KeyCode.Return && Event.current.keyCode != KeyCode.KeypadEnter) return;

            // While connected, Enter only creates a room, and only from the room-name field in the
            // lobby. Logging in with Enter needs a disconnected client, a focused field and, as
            // for the login button, no Busy owner. Use() consumes the event so later GUI handlers
            // ignore it.
            if (Client != null && Client.Connected)
            {
                // 大厅态 + 房间名框聚焦 → 按 Enter 即「创建房间」
                if (_roomNameField != null && _roomNameField.isFocused && Client.InLobby)
                {
                    Event.current.Use();
                    DoCreateRoom();
                }
                return;
            }
            // For login, a field must be focused and Busy must be false; Use() then consumes the
            // key.
            if (!fieldFocused || Busy) return;
            Event.current.Use();
            DoLogin();
        }

        // ---------------- 日志 ----------------
        public void PushLog(string line)
        {
            // Empty lines are dropped. Each entry gets a local time stamp, and the list keeps the
            // newest MaxLogLines.
            if (string.IsNullOrEmpty(line)) return;
            _log.Add(Now() + "  " + line);
            while (_log.Count > MaxLogLines) _log.RemoveAt(0);
            // The whole body is rebuilt from the list each time. Before BuildSysLog has run, lines
            // are only stored in the list.
            if (_logText != null) _logText.text = string.Join("\n", _log.ToArray());
        }

        private static string Now()
        {
            // Local wall-clock time in 24-hour hours, minutes and seconds.
            return System.DateTime.Now.ToString("HH:mm:ss");
        }

        public void RestorePrefs()
        {
            // Fills the account field from the value DoLogin saved, or empties it when nothing was
            // stored.
            if (_userField != null) _userField.text = PlayerPrefs.GetString("cc.lobby.user", "");
        }

        /// <summary>
        /// Returns the raw field text, untrimmed, or an empty string when the field does not exist.
        /// </summary>
        public string UserText => _userField != null ? _userField.text : "";

        // 擦掉密码框内容
        public void ClearPassword()
        {
            // Only the password field is cleared; the account text is kept.
            if (_passField != null) _passField.text = "";
        }

        public void SetTicketNote(string note, Color color)
        {
            // Sets the note under the login buttons; it does nothing if the panel was not built.
            if (_connNote == null) return;
            _connNote.text = note;
            _connNote.color = color;
        }

        // ---------------- 构件工厂 ----------------
        private RectTransform Panel(string name, Vector2 anchor, Vector2 pos, Vector2 size, Color neon)
        {
            // Anchor and pivot are the same point, so pos is the offset of that panel corner from
            // the same canvas corner.
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = anchor;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            Image bg = go.AddComponent<Image>();
            bg.color = new Color(0.043f, 0.052f, 0.075f, 0.9f);

            Border(rt, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 2f), new Vector2(0f, 0f), neon);
            // Colour times a float scales alpha too, so the bottom and right borders come out both
            // darker and more transparent than the top and left.
            Border(rt, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 2f), new Vector2(0f, 0f), neon * 0.7f);
            Border(rt, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(2f, 0f), new Vector2(0f, 0f), neon);
            Border(rt, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(2f, 0f), new Vector2(0f, 0f), neon * 0.7f);

            // Accent bars are added only at the top-left and bottom-left corners.
            Corner(rt, new Vector2(0f, 1f), new Vector2(16f, 3f), neon);
            Corner(rt, new Vector2(0f, 0f), new Vector2(16f, 3f), neon);
            return rt;
        }

        private void Border(RectTransform parent, Vector2 aMin, Vector2 aMax, Vector2 size, Vector2 pos, Color color)
        {
            RectTransform rt = Img(parent, "Border", color).rectTransform;
            rt.anchorMin = aMin;
            rt.anchorMax = aMax;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
        }

        private void Corner(RectTransform parent, Vector2 anchor, Vector2 size, Color color)
        {
            RectTransform rt = Img(parent, "Corner", color).rectTransform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = anchor;
            rt.sizeDelta = size;
            // The top corner sits 6 units below the top edge, and the bottom corner 6 units above
            // the bottom edge.
            rt.anchoredPosition = (anchor.y > 0.5f) ? new Vector2(2f, -6f) : new Vector2(2f, 6f);
        }

        private Text Title(RectTransform panel, string text, Color color)
        {
            // Shared title style: 17-point text at a fixed inset from each panel's top-left
            // corner.
            return Label(panel, "Title", text, 17, TextAnchor.UpperLeft, new Vector2(16f, -10f), new Vector2(300f, 24f), color);
        }

        private Text Caption(RectTransform panel, string text, float y)
        {
            // Small grey caption placed above an input at the given y offset.
            return Label(panel, "Caption", text, 13, TextAnchor.UpperLeft, new Vector2(16f, y), new Vector2(300f, 18f), new Color(0.55f, 0.63f, 0.7f));
        }

        private static Image Img(Transform parent, string name, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Image img = go.AddComponent<Image>();
            img.color = color;
            // Decorative images do not receive raycasts, so they never block clicks on the buttons
            // beneath them.
            img.raycastTarget = false;
            return img;
        }

        private static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Every label is anchored top-left with a positive-right and negative-down offset. Text
        /// wraps horizontally but may run past the box vertically, and it does not receive
        /// raycasts.
        /// </summary>
        private Text Label(Transform parent, string name, string content, int size, TextAnchor align, Vector2 pos, Vector2 box, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = box;
            Text t = go.AddComponent<Text>();
            t.font = _font;
            t.text = content;
            t.fontSize = size;
            t.alignment = align;
            t.color = color;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            Shadow sh = go.AddComponent<Shadow>();
            // Same hue as the text at 0.3 alpha, offset 2 units down for a glow-like shadow.
            sh.effectColor = new Color(color.r, color.g, color.b, 0.3f);
            sh.effectDistance = new Vector2(0f, -2f);
            return t;
        }

        private Button NeonButton(RectTransform parent, string name, string label, Vector2 pos, Vector2 size, Color neon, Action onClick)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            Image img = go.AddComponent<Image>();
            img.color = new Color(0.075f, 0.087f, 0.115f, 0.98f);
            img.raycastTarget = true;
            Button b = go.AddComponent<Button>();
            b.targetGraphic = img;
            ColorBlock cb = b.colors;
            cb.normalColor = Color.white;
            // The button tint multiplies the image colour, so components above 1 brighten it on
            // hover.
            cb.highlightedColor = new Color(1.5f, 1.5f, 1.55f, 1f);
            cb.pressedColor = new Color(0.72f, 0.72f, 0.76f, 1f);
            cb.selectedColor = Color.white;
            cb.disabledColor = new Color(0.5f, 0.5f, 0.5f, 1f);
            cb.fadeDuration = 0.06f;
            b.colors = cb;
            // The Action is wrapped in a lambda because onClick expects a UnityAction; a null
            // onClick adds no listener.
            if (onClick != null) b.onClick.AddListener(() => onClick());

            Border(rt, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 2f), Vector2.zero, neon);
            Border(rt, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 2f), Vector2.zero, neon * 0.8f);
            Border(rt, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(2f, 0f), Vector2.zero, neon * 0.9f);
            Border(rt, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(2f, 0f), Vector2.zero, neon * 0.9f);
            Corner(rt, new Vector2(0f, 1f), new Vector2(12f, 3f), neon);
            Corner(rt, new Vector2(0f, 0f), new Vector2(12f, 3f), neon);
            // The label fills the whole button and is centred; NeonButton callers read it back
            // with GetComponentInChildren.
            Label(rt, "Label", label, 22, TextAnchor.MiddleCenter, Vector2.zero, size, Color.white);
            return b;
        }

        /// <summary>
        /// Builds an InputField from scratch: a background image, a neon underline, and text and
        /// placeholder children inset 12 horizontally and 4 vertically.
        /// </summary>
        private InputField NeonInput(RectTransform parent, string name, string placeholder, Vector2 pos, Vector2 size, Color neon)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            Image img = go.AddComponent<Image>();
            img.color = new Color(0.031f, 0.039f, 0.058f, 0.98f);
            RectTransform u = Img(rt, "Underline", neon * 0.85f).rectTransform;
            u.anchorMin = new Vector2(0f, 0f);
            u.anchorMax = new Vector2(1f, 0f);
            u.pivot = new Vector2(0.5f, 0f);
            u.sizeDelta = new Vector2(0f, 2f);
            u.anchoredPosition = Vector2.zero;

            GameObject txt = new GameObject("Text", typeof(RectTransform));
            txt.transform.SetParent(rt, false);
            RectTransform tRt = (RectTransform)txt.transform;
            Stretch(tRt);
            tRt.offsetMin = new Vector2(12f, 4f);
            tRt.offsetMax = new Vector2(-12f, -4f);
            Text tt = txt.AddComponent<Text>();
            tt.font = _font;
            tt.fontSize = 18;
            tt.color = Color.white;
            tt.alignment = TextAnchor.MiddleLeft;
            // With rich text off, typed markup is shown literally instead of being parsed.
            tt.supportRichText = false;
            tt.horizontalOverflow = HorizontalWrapMode.Overflow;

            GameObject ph = new GameObject("Placeholder", typeof(RectTransform));
            ph.transform.SetParent(rt, false);
            RectTransform pRt = (RectTransform)ph.transform;
            Stretch(pRt);
            pRt.offsetMin = new Vector2(12f, 4f);
            pRt.offsetMax = new Vector2(-12f, -4f);
            Text pt = ph.AddComponent<Text>();
            pt.font = _font;
            pt.fontSize = 18;
            pt.text = placeholder;
            pt.color = new Color(0.42f, 0.48f, 0.55f, 0.9f);
            pt.alignment = TextAnchor.MiddleLeft;
            pt.supportRichText = false;
            pt.raycastTarget = false;

            // Added after its text children exist so it can be wired to them immediately. The
            // limit of 24 applies unless the caller changes it.
            InputField input = go.AddComponent<InputField>();
            input.targetGraphic = img;
            input.textComponent = tt;
            input.placeholder = pt;
            input.lineType = InputField.LineType.SingleLine;
            input.characterLimit = 24;
            input.customCaretColor = true;
            input.caretColor = neon;
            input.caretWidth = 2;
            input.selectionColor = new Color(neon.r, neon.g, neon.b, 0.3f);
            return input;
        }

        /// <summary>
        /// Fills pixels row by row from the callback. Row y = 0 is the bottom row in SetPixels
        /// order, and point filtering with Repeat wrapping keeps tiled edges sharp.
        /// </summary>
        private static Texture2D MakeTex(int w, int h, Func<int, int, Color> px)
        {
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Point;
            Color[] cols = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    cols[y * w + x] = px(x, y);
            t.SetPixels(cols);
            t.Apply();
            return t;
        }

        // 优先系统中文字体，找不到时回退到内置字体
        private static Font LoadFont()
        {
            // Requests the listed Chinese-capable system fonts at size 24 and uses the result when
            // it is not null.
            Font f = Font.CreateDynamicFontFromOSFont(new[] {
                "Microsoft YaHei UI", "Microsoft YaHei", "Noto Sans CJK SC", "PingFang SC", "SimHei" }, 24);
            if (f != null) return f;
            // When no system font is returned, the built-in LegacyRuntime font is tried first and
            // Arial.ttf second.
            f = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (f == null) f = Resources.GetBuiltinResource<Font>("Arial.ttf");
            return f;
        }
    }
}

/*
 * Builds and drives a screen-space overlay HUD for a cat-and-rat match from a MatchState snapshot.
 * Create builds every panel, label, bar and the reticle once. The owner then calls Sync each
 * frame. Sync redraws cheap values such as bars, pips and minimap markers every frame, but
 * rebuilds text only every 0.1 s. It also toggles the rift and result panels, regrows the bottom
 * panels to fit their text, and logs a layout check until the canvas settles. PushEvents feeds a
 * five-line ticker and can start a pink flash that AnimateOverlays fades out. SetAimState,
 * SetPossession and SetSwitchHint are separate setters the owner calls as needed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DorraVel.Art;
using DorraVel.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DorraVel.Game
{
    /// <summary>
    /// Holo HUD: top-left tactical map and mission panel, top-center timer and objective pips,
    /// bottom-left ticker, bottom-right active systems, and the result overlay.
    /// </summary>
    public sealed class HoloHud : MonoBehaviour
    {
        // ---------- Widgets ----------
        private Font _font;
        /// <summary>
        /// Kept for AimRadiusPixels, which reads its scaleFactor to turn logical reticle units into
        /// screen pixels.
        /// </summary>
        private Canvas _canvas;

        /// <summary>
        /// Phase, timer and cheese labels are rewritten only on text-sampling ticks in Sync. The
        /// role label is written only by SetPossession, and the result label only while an outcome
        /// is set.
        /// </summary>
        private Text _phaseText, _timerText, _roleText, _cheeseText, _statusText, _resultText;
        /// <summary>
        /// Body of the bottom-left ticker panel; FitPanel resizes its height to the joined ticker
        /// lines.
        /// </summary>
        private Text _tickerText;
        private Text _scoreText, _scoreListText;
        /// <summary>
        /// Both fills are resized by SetBar, which moves anchorMax.x instead of scaling. _flash is
        /// a full-canvas tint whose alpha alone carries the glitch effect.
        /// </summary>
        private Image _riftFill, _hpFill, _flash;
        /// <summary>
        /// Exactly five pips, lit in order as cheese is delivered. The count is fixed here and in
        /// the BuildUi loop, not read from MatchRules.CheeseCount.
        /// </summary>
        private readonly Image[] _pips = new Image[5];
        /// <summary>
        /// The reticle ring and its caption are children of the canvas root and are shown or hidden
        /// together by SetAimState.
        /// </summary>
        private Image _aimRing;
        private Text _aimLabel;
        private Text _hintText;
        private Button _returnBtn;
        /// <summary>
        /// Panels whose state changes at runtime. Result and rift are toggled in Sync, while ticker
        /// and right panels have their height changed by FitPanel.
        /// </summary>
        private RectTransform _resultPanel, _riftPanel, _tickerPanel, _rightPanel;

        /// <summary>
        /// Grows only while the result panel is visible and is never reset. It drives both the
        /// flash wave and the result-text jitter in AnimateOverlays.
        /// </summary>
        private float _glitchTimer;
        /// <summary>
        /// Ticker lines, oldest first; PushEvents trims the list to the newest five after each
        /// batch.
        /// </summary>
        private readonly List<string> _ticker = new List<string>();

        /// <summary>
        /// Phase of the locked-aim pulse, in radians; it advances only on frames where SetAimState
        /// is called with locked true.
        /// </summary>
        private float _aimPulse;
        /// <summary>
        /// Last applied lock state, so colors and caption are rewritten only on a transition. It
        /// starts false, so a first call with locked false changes nothing.
        /// </summary>
        private bool  _aimLocked;

        // Tactical minimap: built once, then only positions/colors change.
        private RectTransform     _mapArea;
        /// <summary>
        /// Rewritten only when the possessed agent's room name differs from _shownRoom.
        /// </summary>
        private Text              _mapTitle;
        /// <summary>
        /// Two images per room, frame then inner inset, placed once in BuildMinimap and never moved
        /// afterwards.
        /// </summary>
        private readonly List<Image> _mapRooms = new List<Image>();
        private readonly List<Image> _mapDoors = new List<Image>();
        /// <summary>
        /// Hole, rocket, cheese and agent pools grow on demand in SyncMinimap; surplus images are
        /// disabled, never destroyed.
        /// </summary>
        private readonly List<Image> _mapHoles = new List<Image>();
        private readonly List<Image> _mapRockets = new List<Image>();
        private readonly List<Image> _mapCheeses = new List<Image>();
        private readonly List<Image> _mapAgents = new List<Image>();
        /// <summary>
        /// The rift anchor dot; SyncMinimap only changes its alpha by phase.
        /// </summary>
        private Image _mapRift;
        private Image _mapNest;          // Cat nest overlay.
        /// <summary>
        /// Set once BuildMinimap has a map, so static geometry is created a single time.
        /// </summary>
        private bool  _mapBuilt;
        /// <summary>
        /// World half-extent mapped onto MapSize. With the default 40, a span of 80 world units
        /// covers 232 px, about 2.9 px per unit. BuildMinimap replaces it with the arena's larger
        /// half-extent.
        /// </summary>
        private float _mapHalf = 40f;
        /// <summary>
        /// Starts above TextRefreshInterval so the very first Sync already counts as a sampling
        /// tick and fills every label at once.
        /// </summary>
        private float _syncAcc = 1f;
        /// <summary>
        /// A sentinel no real score is expected to equal, so the first Sync always writes the score
        /// label.
        /// </summary>
        private int   _shownScore = int.MinValue;
        /// <summary>
        /// Starts null, and an empty room name does not equal null under string.Equals. The map
        /// title is therefore written on the first sync even when the room is empty.
        /// </summary>
        private string _shownRoom;
        /// <summary>
        /// The map area sits 24 px in from the left of the 280 px panel, so 24 + 232 leaves 24 px
        /// on the right. Vertically, 36 + 232 = 268 leaves 12 px at the bottom.
        /// </summary>
        private const float MapSize = 232f;
        private const float MapDoorThick = 4f;
        private const float MapDot = 5f;
        private const float MapAgentDot = 7f;
        /// <summary>
        /// Sync rebuilds strings at most this often; e.g. at 60 fps that is roughly every sixth or
        /// seventh frame.
        /// </summary>
        private const float TextRefreshInterval = 0.1f;   // Text rebuild sampling interval

        // Diagnostics + fit
        private readonly StringBuilder _sbStatus = new StringBuilder(512);
        /// <summary>
        /// Reused builders for the status and ticker text, cleared on each sampling tick instead of
        /// allocated anew.
        /// </summary>
        private readonly StringBuilder _sbTicker = new StringBuilder(256);
        /// <summary>
        /// Every panel made by Panel is registered here so LogLayoutDiagnostics can report its
        /// screen rectangle.
        /// </summary>
        private readonly List<RectTransform> _panels = new List<RectTransform>();
        /// <summary>
        /// Cleared whenever a fitted panel changes height or the screen size changes, which makes
        /// the layout log run again.
        /// </summary>
        private bool _diagDone;
        private float _nextDiagTime;
        /// <summary>
        /// Next unscaled times for the diagnostics retry and the panel refit, both spaced 0.25 s
        /// apart in Sync.
        /// </summary>
        private float _nextFitTime;
        /// <summary>
        /// Start at zero, so the first Sync always sees a screen-size change and arms diagnostics.
        /// </summary>
        private int _lastScreenW;
        private int _lastScreenH;
        /// <summary>
        /// Bottom-centre stack in logical units: the hint strip sits at 16, the health panel at 16
        /// + 66 + 8 = 90, and the rift panel at 90 + 28 + 8 = 126.
        /// </summary>
        private const float BottomMargin = 16f;
        private const float HintHeight = 66f;   // hint 3 lines, never overlapping Ticker
        private const float HpHeight = 28f;
        private const float RiftHeight = 72f;
        private const float TopMargin = 16f;
        private const float MapPanelSize = 280f;
        private const float MapTitleH = 22f;
        private const float TimerPanelH = 76f;
        /// <summary>
        /// 308 is the 16 px top margin plus the 280 px map panel plus a 12 px gap, so the mission
        /// panel starts just below the minimap.
        /// </summary>
        private const float PhaseY = 308f;
        /// <summary>
        /// 100 is the timer panel's 16 px offset plus its 76 px height plus an 8 px gap.
        /// </summary>
        private const float PipsY = 100f;
        /// <summary>
        /// Logical diameter of the reticle. AimRadiusPixels reports half of it times the canvas
        /// scale factor, e.g. 100 px at scale 1.
        /// </summary>
        private const float ReticleSize = 200f;

        /// <summary>Invoked after a match result, returning to the gateway lobby.</summary>
        public Action OnReturnToLobby;

        /// <summary>
        /// The second and third hint lines. SetSwitchHint always puts a control line in front of
        /// them, which gives the three lines that HintHeight is sized for.
        /// </summary>
        private const string HintBody =
            "E 交互：扛起奶酪 3s / 推奶酪 20s / 站住救队友 / 开关门（5 次损坏）　·　Q 放下奶酪或投掷道具\n"
            + "被猫抓住时狂按 E 挣扎（每按一次 +1%，满 100% 脱身并 5s 无敌 + 8s 加速 ×1.3）";


        // ---------- Build ----------

        public static HoloHud Create(Transform parent)
        {
            // Parented without keeping world position, so the new object adopts the parent's
            // space. BuildUi must run before FitAllPanels because the fit measures the labels
            // BuildUi creates.
            var go = new GameObject("HoloHud");
            go.transform.SetParent(parent, false);
            var hud = go.AddComponent<HoloHud>();
            hud.BuildUi();
            hud.FitAllPanels();
            return hud;
        }

        /// <summary>
        /// Creates the whole widget tree once, with the panel helpers parenting everything under
        /// this object. The font must load first because Label reads _font. _hintText must exist
        /// before SetSwitchHint runs, and later siblings draw over earlier ones, which is why the
        /// flash and reticle come last.
        /// </summary>
        private void BuildUi()
        {
            _font = LoadFont();
            // The return button needs an EventSystem to receive clicks; one is created only if the
            // scene has none.
            EnsureEventSystem();

            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Order 100 draws this overlay above screen-space overlay canvases with a lower
            // sorting order.
            _canvas.sortingOrder = 100;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // A value of 0.5 blends width and height scaling in log space. At 3840×2160 both
            // factors are 2, so the scale is 2. At 2560×1080 the factors are 1.333 and 1, which
            // blend to about 1.155.
            scaler.matchWidthOrHeight = 0.5f;
            gameObject.AddComponent<GraphicRaycaster>();

            // ---- Minimap: top-left tactical board.
            var mapPanel = Panel("Minimap", new Vector2(0f, 1f), new Vector2(24f, -16f),
                new Vector2(MapPanelSize, MapPanelSize), CyberPalette.Cyan);
            // The title occupies the top 22 px; the map area below starts 36 px down so the two do
            // not overlap.
            _mapTitle = Label(mapPanel, "MapTitle", "// 战术地图", 17, TextAnchor.UpperLeft,
                new Vector2(14f, -7f), new Vector2(MapPanelSize - 28f, MapTitleH), CyberPalette.Cyan);

            var area = new GameObject("MapArea", typeof(RectTransform));
            area.transform.SetParent(mapPanel, false);
            _mapArea = (RectTransform)area.transform;
            // Anchored and pivoted top-left, so MapPoint's (0,0) is the area's top-left corner and
            // PlaceRect turns its downward y into negative anchored positions.
            _mapArea.anchorMin = _mapArea.anchorMax = new Vector2(0f, 1f);
            _mapArea.pivot = new Vector2(0f, 1f);
            _mapArea.anchoredPosition = new Vector2(24f, -36f);
            _mapArea.sizeDelta = new Vector2(MapSize, MapSize);

            // ---- Top-left mission panel: phase, role, objectives and score.
            var top = Panel("PhasePanel", new Vector2(0f, 1f), new Vector2(24f, -PhaseY),
                new Vector2(560f, 158f), CyberPalette.Cyan);
            // Four rows stacked at 14, 58, 86 and 114 px from the panel top inside its 158 px
            // height.
            _phaseText = Label(top, "Phase", "侦查阶段", 34, TextAnchor.UpperLeft, new Vector2(20f, -14f), new Vector2(520f, 44f), CyberPalette.Cyan);
            _roleText  = Label(top, "Role",  "操控：赛博改造猫", 20, TextAnchor.UpperLeft, new Vector2(20f, -58f), new Vector2(520f, 28f), CyberPalette.Amber);
            _cheeseText = Label(top, "Cheese", "奶酪 0 / 5", 20, TextAnchor.UpperLeft, new Vector2(20f, -86f), new Vector2(520f, 28f), Color.white);
            _scoreText  = Label(top, "Score",  "积分 0", 20, TextAnchor.UpperLeft, new Vector2(20f, -114f), new Vector2(520f, 28f), CyberPalette.Magenta);

            // Center-top timer.
            var timerPanel = Panel("Timer", new Vector2(0.5f, 1f), new Vector2(0f, -TopMargin),
                new Vector2(260f, TimerPanelH), CyberPalette.Magenta);
            Label(timerPanel, "TimerTitle", "// 对局计时", 15, TextAnchor.MiddleCenter,
                new Vector2(0f, -8f), new Vector2(240f, 20f), new Color(0.62f, 0.82f, 0.9f));
            _timerText = Label(timerPanel, "Timer", "00:00", 34, TextAnchor.MiddleCenter,
                new Vector2(0f, -28f), new Vector2(240f, 40f), Color.white);

            // ---- Per-object progress in one place: narrow, top-centered and
            //      clear of the tactical minimap.
            var pips = Panel("Pips", new Vector2(0.5f, 1f), new Vector2(0f, -PipsY),
                new Vector2(400f, 54f), CyberPalette.Magenta);
            // Pip i starts at 18 + 74·i. The fifth pip spans 314 to 382, leaving 18 px of margin
            // in the 400 px panel on both sides.
            for (int i = 0; i < 5; i++)
            {
                var pip = Img(pips, "Pip" + i, new Color(0.12f, 0.12f, 0.16f, 0.9f));
                var rt = pip.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
                rt.pivot = new Vector2(0f, 0.5f);
                rt.sizeDelta = new Vector2(68f, 20f);
                rt.anchoredPosition = new Vector2(18f + i * 74f, 0f);
                _pips[i] = pip;
            }

            // ---- Bottom-left tactical ticker.
            _tickerPanel = Panel("Ticker", new Vector2(0f, 0f), new Vector2(24f, BottomMargin),
                new Vector2(560f, 150f), CyberPalette.Amber);
            // The title is fixed; only the body below it at -36 changes, and FitPanel's padTop of
            // 36 matches that offset.
            Label(_tickerPanel, "TickerTitle", "// 战术回传", 17, TextAnchor.UpperLeft,
                new Vector2(16f, -10f), new Vector2(300f, 24f), CyberPalette.Amber);
            // Starts empty; Sync fills it, and FitPanel then replaces the 100 px height with the
            // text's preferred height.
            _tickerText = Label(_tickerPanel, "TickerBody", "", 16, TextAnchor.UpperLeft,
                new Vector2(16f, -36f), new Vector2(528f, 100f),
                new Color(0.82f, 0.9f, 0.95f));

            // ---- Bottom-right vertical stack: settlement and active systems only.
            _rightPanel = Panel("RightPanel", new Vector2(1f, 0f), new Vector2(-24f, BottomMargin),
                new Vector2(380f, 220f), CyberPalette.Magenta);
            Label(_rightPanel, "RightTitle", "// 火箭 / 墙缝", 17, TextAnchor.UpperLeft,
                new Vector2(18f, -10f), new Vector2(340f, 24f), CyberPalette.Magenta);
            // The status body starts at -38, which is why FitAllPanels passes padTop 38 for this
            // panel.
            _statusText = Label(_rightPanel, "StatusBody", "", 17, TextAnchor.UpperLeft,
                new Vector2(18f, -38f), new Vector2(344f, 160f),
                new Color(0.82f, 0.9f, 0.95f));

            // ---- Bottom-center rift panel: only during Rift event.
            const float riftBottom = BottomMargin + HintHeight + 8f + HpHeight + 8f;   // just above the health panel
            // riftBottom is 16 + 66 + 8 + 28 + 8 = 126, the top of the health panel plus an 8 px gap.
            _riftPanel = Panel("RiftPanel", new Vector2(0.5f, 0f), new Vector2(0f, riftBottom),
                new Vector2(520f, RiftHeight), CyberPalette.Magenta);
            // Hidden until Sync sees the Rift phase with at least one rift in the state.
            _riftPanel.gameObject.SetActive(false);
            Label(_riftPanel, "RiftTitle", "墙缝结构完整度", 17, TextAnchor.UpperLeft,
                new Vector2(16f, -8f), new Vector2(300f, 24f), CyberPalette.Cyan);

            // ---- Color legend / hints strip at the bottom edge.
            var hintPanel = Panel("Hint", new Vector2(0.5f, 0f), new Vector2(0f, BottomMargin),
                new Vector2(780f, HintHeight), new Color(0.13f, 0.94f, 1f, 0.55f));
            _hintText = Label(hintPanel, "HintText", "", 15, TextAnchor.MiddleCenter,
                new Vector2(14f, -2f), new Vector2(752f, 62f), new Color(0.7f, 0.85f, 0.92f));
            // Fills the hint without the local-mode Tab entry; the owner can call
            // SetSwitchHint(true) later to add it.
            SetSwitchHint(false);

            // ---- Rift progress bar.
            var riftBg = Img(_riftPanel, "BarBg", new Color(0.08f, 0.08f, 0.12f, 0.95f));
            // The bar stretches horizontally along the panel bottom and keeps a fixed 20 px
            // height.
            riftBg.rectTransform.anchorMin = new Vector2(0f, 0f);
            riftBg.rectTransform.anchorMax = new Vector2(1f, 0f);
            riftBg.rectTransform.pivot = new Vector2(0f, 0f);
            // With horizontal stretch, -32 makes the bar 520 − 32 = 488 wide. The 16 px x offset
            // and left pivot then place it from 16 to 504, an even 16 px inset on each side.
            riftBg.rectTransform.sizeDelta = new Vector2(-32f, 20f);
            riftBg.rectTransform.anchoredPosition = new Vector2(16f, 12f);
            // The fill starts full; SetBar later moves its right anchor to the rift's health
            // ratio.
            _riftFill = Img(riftBg.rectTransform, "BarFill", CyberPalette.Magenta);
            _riftFill.rectTransform.anchorMin = Vector2.zero;
            _riftFill.rectTransform.anchorMax = new Vector2(1f, 1f);
            _riftFill.rectTransform.offsetMin = Vector2.zero;
            _riftFill.rectTransform.offsetMax = Vector2.zero;

            // Health panel sits between the hint strip and the rift panel.
            const float hpBottom = BottomMargin + HintHeight + 8f;
            // hpBottom is 16 + 66 + 8 = 90, so the health panel sits 8 px above the hint strip's
            // top edge.
            var hpPanel = Panel("HpPanel", new Vector2(0.5f, 0f), new Vector2(0f, hpBottom), new Vector2(360f, HpHeight), CyberPalette.Cyan);
            var hpBg    = Img(hpPanel, "HpBg", new Color(0.08f, 0.08f, 0.12f, 0.95f));
            hpBg.rectTransform.anchorMin = Vector2.zero;
            hpBg.rectTransform.anchorMax = Vector2.one;
            // A 4 px inset on every side keeps the panel's neon border visible around the bar.
            hpBg.rectTransform.offsetMin = new Vector2(4f, 4f);
            hpBg.rectTransform.offsetMax = new Vector2(-4f, -4f);
            _hpFill = Img(hpBg.rectTransform, "HpFill", CyberPalette.Cyan);
            _hpFill.rectTransform.anchorMin = Vector2.zero;
            _hpFill.rectTransform.anchorMax = Vector2.one;
            _hpFill.rectTransform.offsetMin = Vector2.zero;
            _hpFill.rectTransform.offsetMax = Vector2.zero;

            // ---- Result panel.
            _resultPanel = Panel("Result", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(760f, 400f), CyberPalette.Magenta);
            // Hidden until Sync sees a match outcome other than None.
            _resultPanel.gameObject.SetActive(false);
            // The -20 y offset is also the base position that AnimateOverlays jitters around while
            // the panel is visible.
            _resultText = Label(_resultPanel, "ResultText", "", 40, TextAnchor.MiddleCenter, new Vector2(0f, -20f), new Vector2(720f, 92f), Color.white);
            _scoreListText = Label(_resultPanel, "ScoreList", "", 22, TextAnchor.UpperLeft,
                new Vector2(40f, -124f), new Vector2(680f, 170f), new Color(0.82f, 0.9f, 0.96f));
            // The button is centred horizontally: its left edge at 250 plus half of 260 is 380,
            // half the 760 panel. Its bottom lands at -352, inside the 400 px panel. The click
            // checks OnReturnToLobby at call time, so it can be assigned after Create.
            _returnBtn = NeonButton(_resultPanel, "BtnReturn", "回到联机大厅", new Vector2(250f, -306f),
                new Vector2(260f, 46f), CyberPalette.Cyan, () => { if (OnReturnToLobby != null) OnReturnToLobby(); });

            // ---- Glitch flash overlay.
            var flashImg = Img(transform, "GlitchFlash", new Color(1f, 0.18f, 0.53f, 0f));
            // Stretched over the whole canvas with zero offsets. It starts fully transparent and
            // is drawn above every earlier panel because it is created later.
            flashImg.rectTransform.anchorMin = Vector2.zero;
            flashImg.rectTransform.anchorMax = Vector2.one;
            flashImg.rectTransform.offsetMin = Vector2.zero;
            flashImg.rectTransform.offsetMax = Vector2.zero;
            flashImg.raycastTarget = false;
            _flash = flashImg;

            // Built last so the reticle and its caption draw over the flash and all panels.
            BuildAimReticle();
        }

        /// <summary>
        /// Uses the non-short-circuit | so the ticker panel is still fitted when the right panel
        /// already changed. Any change re-arms diagnostics.
        /// </summary>
        private void FitAllPanels()
        {
            // Status and ticker text can run long; their panels grow upward to fit.
            if (FitPanel(_rightPanel, _statusText, padTop: 38f, padBottom: 14f, minHeight: 120f)
                | FitPanel(_tickerPanel, _tickerText, padTop: 36f, padBottom: 14f, minHeight: 100f))
            {
                _diagDone = false;   // re-run diagnostics after every dynamic height change
            }
        }

        /// <summary>
        ///   Panels are Canvas-anchored to the BOTTOM edge. Measures the preferred text
        ///   height and grows the frame upward to fit, so long text does not spill over
        ///   other panels. Unnecessary rebuilds are avoided.
        /// </summary>
        private static bool FitPanel(RectTransform panel, Text text, float padTop, float padBottom, float minHeight)
        {
            // Returns true only if the text or panel height actually changed, which is what lets
            // FitAllPanels re-arm diagnostics.
            if (panel == null || text == null) return false;
            bool changed = false;

            var td = text.rectTransform.sizeDelta;
            // Because vertical overflow is allowed and wrapping is on, this is the wrapped height
            // at the label's current width.
            float wantText = text.preferredHeight;   // vertical overflow yields natural height
            // Empty text gives no positive height, so both sizes stay as they were.
            if (wantText <= 0f) return false;
            // A 0.5 unit tolerance avoids rewriting sizes, and forcing a layout rebuild, for float
            // jitter.
            if (Mathf.Abs(td.y - wantText) > 0.5f)
            {
                td.y = wantText;
                text.rectTransform.sizeDelta = td;
                changed = true;
            }

            // For example, 200 units of status text give 38 + 200 + 14 = 252. Text 40 units tall
            // gives 92, which is raised to the 120 minimum. The panels are pivoted at the bottom,
            // so extra height grows upward.
            float wantPanel = Mathf.Max(minHeight, padTop + wantText + padBottom);
            var ps = panel.sizeDelta;
            if (Mathf.Abs(ps.y - wantPanel) > 0.5f)
            {
                ps.y = wantPanel;
                panel.sizeDelta = ps;
                changed = true;
            }

            return changed;
        }

        // ---------- Layout diagnostics ----------

        /// <summary>
        ///   Waits until the canvas matches the real screen size, logs each panel's
        ///   actual screen-space rectangle, and flags out-of-screen panels.
        /// </summary>
        private void LogLayoutDiagnostics()
        {
            // Runs until one successful log sets _diagDone; every early return leaves it false so
            // Sync retries 0.25 s later.
            if (_diagDone) return;
            var canvasRt = transform as RectTransform;
            if (canvasRt == null) return;
            var rect = canvasRt.rect;
            // CanvasScaler can revert lossyScale briefly on launch; do not assume neutral scale.
            float s = canvasRt.lossyScale.x;
            // A near-zero scale is treated as 1 so the size comparison below cannot collapse to
            // zero.
            if (s <= 0.0001f) s = 1f;
            if (rect.width < 1f || rect.height < 1f) return;   // Canvas not ready yet.
            // Wait until Canvas dimensions match the actual screen size, or wrong
            // diagnostics may be logged before CanvasScaler computes correctly.
            if (Mathf.Abs((rect.width * s) - Screen.width) > 2f
                || Mathf.Abs((rect.height * s) - Screen.height) > 2f) return;
            // Set only after the canvas size matches the screen within 2 px, so the log reflects
            // the settled CanvasScaler result.
            _diagDone = true;

            var sb = new StringBuilder();
            sb.Append("[HoloHud] 布局诊断：屏幕 ").Append(Screen.width).Append("×").Append(Screen.height)
              .Append("，画布逻辑 ").Append(rect.width.ToString("F0")).Append("×").Append(rect.height.ToString("F0"))
              .Append("（缩放 ").Append(s.ToString("F3")).Append("）");
            // Camera.main can be null in an overlay-only scene; the log then prints a placeholder
            // instead of the camera size.
            var cam = Camera.main;
            sb.Append("，相机 ").Append(cam != null ? (cam.pixelWidth + "×" + cam.pixelHeight) : "无");
            var cr = ScreenRectOf(canvasRt);
            sb.Append("，画布覆盖 x[").Append(cr.xMin.ToString("F0")).Append(",").Append(cr.xMax.ToString("F0"))
              .Append("] y[").Append(cr.yMin.ToString("F0")).Append(",").Append(cr.yMax.ToString("F0")).Append("]");

            int bad = 0;
            for (int i = 0; i < _panels.Count; i++)
            {
                var rt = _panels[i];
                // Missing or inactive panels are skipped, so the hidden rift and result panels are
                // neither listed nor counted.
                if (rt == null || !rt.gameObject.activeInHierarchy) continue;
                var r = ScreenRectOf(rt);
                // A 1 px tolerance on each edge keeps rounding from flagging panels that sit flush
                // with the screen border.
                bool offScreen = r.xMin < -1f || r.yMin < -1f
                    || r.xMax > Screen.width + 1 || r.yMax > Screen.height + 1;
                if (offScreen) bad++;
                sb.Append("\n  ").Append(rt.name)
                  .Append(" x[").Append(r.xMin.ToString("F0")).Append(",").Append(r.xMax.ToString("F0"))
                  .Append("] y[").Append(r.yMin.ToString("F0")).Append(",").Append(r.yMax.ToString("F0")).Append("]")
                  .Append(offScreen ? " ✘ 超出屏幕" : " ✔");
            }
            sb.Append("\n  ").Append(bad == 0
                ? "全部在屏幕内。若画面仍溢出，检查 Game 视图工具栏 Scale 是否为 1x（见 ARCHITECTURE 9.6）"
                : (bad.ToString() + " 个面板超出屏幕"));
            Debug.Log(sb.ToString());
        }

        private static Rect ScreenRectOf(RectTransform rt)
        {
            // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right, so c[0] and
            // c[2] are opposite corners. A null camera makes WorldToScreenPoint treat world
            // coordinates as screen pixels, matching the overlay canvas.
            var c = new Vector3[4];
            rt.GetWorldCorners(c);   // Overlay mode: world coordinates are pixel coordinates.
            var min = RectTransformUtility.WorldToScreenPoint(null, c[0]);
            var max = RectTransformUtility.WorldToScreenPoint(null, c[2]);
            // Min and max are taken per axis so a flipped or negative scale still yields a valid
            // rectangle.
            return Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y),
                                   Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
        }


        // ---------- Aiming reticle ----------

        private void BuildAimReticle()
        {
            // Reticle: ring at screen center.
            var ring = new GameObject("AimReticle", typeof(RectTransform));
            // Parented to the canvas root and anchored at its centre, independent of every panel.
            ring.transform.SetParent(transform, false);
            var rr = (RectTransform)ring.transform;
            rr.anchorMin = rr.anchorMax = new Vector2(0.5f, 0.5f);
            rr.pivot = new Vector2(0.5f, 0.5f);
            rr.anchoredPosition = Vector2.zero;
            rr.sizeDelta = new Vector2(ReticleSize, ReticleSize);
            var img = ring.AddComponent<Image>();
            // The 256 px texture is drawn into the 200-unit box; preserveAspect keeps the ring
            // circular if the box is ever non-square.
            img.sprite = RingSprite(256);
            img.color = CyberPalette.Cyan;
            img.raycastTarget = false;
            img.preserveAspect = true;
            _aimRing = img;

            // Status label: centered below reticle.
            var tag = new GameObject("AimLabel", typeof(RectTransform));
            tag.transform.SetParent(transform, false);
            var tr = (RectTransform)tag.transform;
            tr.anchorMin = tr.anchorMax = new Vector2(0.5f, 0.5f);
            tr.pivot = new Vector2(0.5f, 0.5f);
            // The caption's centre at -124 with a 24 px height puts its top at -112, a 12 px gap
            // below the ring's edge at -100.
            tr.anchoredPosition = new Vector2(0f, -124f);
            tr.sizeDelta = new Vector2(280f, 24f);
            var t = tag.AddComponent<Text>();
            t.font = _font;
            t.text = "// 瞄准环";
            t.fontSize = 16;
            t.alignment = TextAnchor.MiddleCenter;
            t.color = new Color(0.6f, 0.8f, 0.88f, 0.75f);
            t.raycastTarget = false;
            _aimLabel = t;
        }

        /// <summary>
        ///   Visible aim-circle radius in SCREEN pixels (logical width × canvas scale factor);
        ///   0 when the reticle is hidden.
        /// </summary>
        public float AimRadiusPixels
        {
            get
            {
                // A missing or inactive ring reports 0, so callers can treat 0 as no aim circle.
                if (_aimRing == null || !_aimRing.gameObject.activeSelf) return 0f;
                float s = _canvas != null ? _canvas.scaleFactor : 1f;
                if (s <= 0.0001f) s = 1f;
                // rect.width stays ReticleSize whatever the pulse does to localScale, so the
                // radius is stable. At scale factor 1.5 it returns 100 × 1.5 = 150.
                return _aimRing.rectTransform.rect.width * 0.5f * s;
            }
        }

        /// <summary>
        /// Meant to be called every frame: visibility toggles only on change, and the pulse
        /// advances by Time.deltaTime per call.
        /// </summary>
        public void SetAimState(bool visible, bool locked)
        {
            // Guards calls made before BuildAimReticle; the caption is created in the same method,
            // so one check covers both.
            if (_aimRing == null) return;
            if (_aimRing.gameObject.activeSelf != visible) _aimRing.gameObject.SetActive(visible);
            if (_aimLabel.gameObject.activeSelf != visible) _aimLabel.gameObject.SetActive(visible);

            if (locked != _aimLocked)
            {
                _aimLocked = locked;
                // Locked switches to magenta. Unlocked uses a translucent cyan, which differs from
                // the solid cyan the ring is built with until the first lock and unlock.
                _aimRing.color = locked ? CyberPalette.Magenta : new Color(0.13f, 0.94f, 1f, 0.55f);
                _aimLabel.text = locked ? "// 目标锁定 · 左键 爪刀" : "// 瞄准环";
                _aimLabel.color = locked ? CyberPalette.Magenta : new Color(0.6f, 0.8f, 0.88f, 0.75f);
            }

            if (locked)
            {
                // At 9 rad/s one pulse lasts about 0.70 s, and the scale swings between 0.965 and
                // 1.035.
                _aimPulse += Time.deltaTime * 9f;
                float k = 1f + Mathf.Sin(_aimPulse) * 0.035f;
                _aimRing.rectTransform.localScale = new Vector3(k, k, 1f);
            }
            else if (_aimRing.rectTransform.localScale != Vector3.one)
            {
                // Restores unit scale once after unlocking instead of writing it every frame.
                _aimRing.rectTransform.localScale = Vector3.one;
            }
        }

        /// <summary>
        ///   Generates a transparent-background reticle texture (CPU, no external assets): outer ring
        ///   + inner crosshair + diagonal ticks + center dot, with anti-aliased edges.
        /// </summary>
        private static Sprite RingSprite(int size)
        {
            // Clamp wrap stops bilinear filtering from bleeding opposite edges into the ring; no
            // mipmaps are generated.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "AimRing"
            };
            var px = new Color32[size * size];
            // For 256 px, half is 127.5, so pixel centres are symmetric around the texture centre
            // and radius 1 reaches the edge midpoints.
            float half = (size - 1) * 0.5f;
            float R = half;                       // normalized radius 1 = texture radius

            for (int py = 0; py < size; py++)
            for (int pxx = 0; pxx < size; pxx++)
            {
                float x = pxx - half, y = py - half;
                // d is 0 at the centre, 1 at the edge midpoints and above 1 in the corners, where
                // every band returns 0.
                float d = Mathf.Sqrt(x * x + y * y) / R;
                // For a 256 px texture, the ring covers roughly 108 to 122 px from the centre.
                float a = Band(d, 0.845f, 0.955f);                    // outer ring
                a = Mathf.Max(a, Band(d, 0f, 0.055f));                // center dot
                float ax = Mathf.Abs(x) / R, ay = Mathf.Abs(y) / R;
                // Crosshair arms run from 0.60 to the ring's inner edge, with a half-width of
                // 0.028, about 3.6 px, at alpha 0.85.
                if (d > 0.60f && d < 0.845f)                          // inner crosshair
                {
                    if (ax < 0.028f || ay < 0.028f) a = Mathf.Max(a, 0.85f);
                }
                // |ax − ay| is small only near the 45° diagonals, so this draws four short ticks
                // between 0.70 and 0.80.
                if (d > 0.70f && d < 0.80f &&                         // diagonal inner ticks
                    Mathf.Abs(ax - ay) < 0.030f) a = Mathf.Max(a, 0.70f);

                // The layers are merged with Max, so overlapping shapes never exceed full
                // coverage; the clamp then keeps the byte in range.
                byte alpha = (byte)(Mathf.Clamp01(a) * 255f);
                px[py * size + pxx] = new Color32(255, 255, 255, alpha);
            }
            tex.SetPixels32(px);
            tex.Apply();
            // Centre pivot at 100 pixels per unit; the Image sizes it by its RectTransform, so
            // that value does not change its on-screen size.
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        ///   Coverage of the band [lo, hi] with 0.014-wide anti-aliased edges; 0 outside.
        /// </summary>
        private static float Band(float d, float lo, float hi)
        {
            // A ramp 0.014 wide fades in at lo and out at hi, and the smaller ramp wins. For the
            // ring at d = 0.85 the lower ramp gives 0.005 / 0.014 ≈ 0.36 and the upper gives 1, so
            // coverage is 0.36.
            if (d < lo || d > hi) return 0f;
            return Mathf.Min(Mathf.Clamp01((d - lo) / 0.014f), Mathf.Clamp01((hi - d) / 0.014f));
        }


        // ---------- Runtime sync ----------

        /// <summary>Minimap world XZ position to map-local XY; top is arena +Z and left is arena -X.</summary>
        private Vector2 MapPoint(V3 p)
        {
            // The span is floored at 1 to avoid dividing by zero. With _mapHalf 40, a point at x =
            // 20, z = 20 gives u = 0.75 and v = 0.25, i.e. 174 px right and 58 px down. Points
            // outside the arena clamp to the edge.
            float span = Mathf.Max(1f, _mapHalf * 2f);
            float u = Mathf.Clamp(p.x / span + 0.5f, 0f, 1f);
            float v = Mathf.Clamp(0.5f - p.z / span, 0f, 1f);
            return new Vector2(u * MapSize, v * MapSize);
        }

        /// <summary>Creates one minimap item anchored to the top-left map area.</summary>
        private Image MapImage(string name, Color color)
        {
            // Every map item is anchored and pivoted top-left so PlaceRect can position it with
            // map coordinates directly.
            var img = Img(_mapArea, name, color);
            var rt = img.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            return img;
        }

        /// <summary>Places an item by top-left region coordinates and size.</summary>
        private static void PlaceRect(Image img, float left, float top, float w, float h)
        {
            var rt = img.rectTransform;
            // The map's y grows downward, so it is negated for the top-left anchored UI position.
            rt.anchoredPosition = new Vector2(left, -top);
            // A 1 px minimum keeps zero or negative sizes from inverting or vanishing.
            rt.sizeDelta = new Vector2(Mathf.Max(1f, w), Mathf.Max(1f, h));
        }

        private void PlaceDot(Image img, V3 p, float size)
        {
            // Offsets by half the size so the dot is centred on the mapped point.
            Vector2 c = MapPoint(p);
            PlaceRect(img, c.x - size * 0.5f, c.y - size * 0.5f, size, size);
        }

        private void PlaceSpan(Image img, V3 center, float sizeX, float sizeZ, float minSize)
        {
            // World extents are scaled by the same ratio as MapPoint. A door 2 × 0.2 world units
            // on an 80-unit span becomes 5.8 × 0.58 px, and the thin side is raised to
            // MapDoorThick, 4 px.
            float span = Mathf.Max(1f, _mapHalf * 2f);
            float w = Mathf.Max(minSize, sizeX / span * MapSize);
            float h = Mathf.Max(minSize, sizeZ / span * MapSize);
            Vector2 c = MapPoint(center);
            PlaceRect(img, c.x - w * 0.5f, c.y - h * 0.5f, w, h);
        }

        /// <summary>
        ///   Builds static minimap geometry: rooms, nest, doors and rift anchor.
        ///   Dynamic state is updated in SyncMinimap.
        /// </summary>
        private void BuildMinimap(MatchState st)
        {
            // Exits without effect if the state has no map or the UI is not built, so SyncMinimap
            // can retry on a later frame.
            var map = st.Map;
            if (map == null || _mapArea == null) return;

            // Set before adding geometry; SyncMinimap checks it to stop this method from running
            // twice.
            _mapBuilt = true;
            // Arena bounds are taken from MatchMap.
            _mapHalf = Mathf.Max(1f, Mathf.Max(map.ArenaHalfX, map.ArenaHalfZ));

            // Room grid: border in room tint plus dark inset.
            for (int i = 0; i < map.Rooms.Count; i++)
            {
                var rm = map.Rooms[i];
                var col = ArenaBuilder.RoomTint(rm.Name);
                // Because +Z is the top of the map, (MinX, MaxZ) gives the top-left corner and
                // (MaxX, MinZ) the bottom-right.
                Vector2 min = MapPoint(new V3(rm.MinX, 0f, rm.MaxZ));
                Vector2 max = MapPoint(new V3(rm.MaxX, 0f, rm.MinZ));
                float pw = max.x - min.x, ph = max.y - min.y;

                var frame = MapImage("RoomFrame" + i, new Color(col.r, col.g, col.b, 0.70f));
                PlaceRect(frame, min.x, min.y, pw, ph);
                // A 2 px inset on each side leaves a 2 px tinted frame showing. A 58 px room gets
                // a 54 px dark inner rectangle.
                var inner = MapImage("RoomInner" + i, new Color(0.035f, 0.042f, 0.062f, 0.94f));
                PlaceRect(inner, min.x + 2f, min.y + 2f, pw - 4f, ph - 4f);
                _mapRooms.Add(frame);
                _mapRooms.Add(inner);
            }

            // Cat nest overlay.
            if (map.NestHalfX > 0f && map.NestHalfZ > 0f)
            {
                // Drawn only when both nest extents are positive; the 4 px minimum keeps a tiny
                // nest visible.
                _mapNest = MapImage("Nest", new Color(0.62f, 0.42f, 1f, 0.26f));
                PlaceSpan(_mapNest, map.NestCenter, map.NestHalfX * 2f, map.NestHalfZ * 2f, 4f);
            }

            // Rift gate anchor.
            Color dangerC = CyberPalette.Danger;
            _mapRift = MapImage("Rift", new Color(dangerC.r, dangerC.g, dangerC.b, 0.45f));
            PlaceDot(_mapRift, map.RiftPos, 6f);

            // Door geometry from the map; state uses st.Doors.
            for (int i = 0; i < map.Doors.Count; i++)
            {
                // Door images are matched to st.Doors by index in SyncMinimap, which assumes the
                // map and state list doors in the same order.
                var d = map.Doors[i];
                var img = MapImage("Door" + i, CyberPalette.Cyan);
                PlaceSpan(img, d.Center, d.SizeX, d.SizeZ, MapDoorThick);
                _mapDoors.Add(img);
            }
        }

        /// <summary>
        ///   Per-frame minimap state: door colors, holes, rocket dots, cheese dots,
        ///   room title and agent markers. Positions come from gameplay state, not visuals.
        /// </summary>
        private void SyncMinimap(MatchState st, int possessed)
        {
            if (_mapArea == null || st.Map == null) return;
            // Geometry is built lazily on the first sync that has a map; the second check stops if
            // BuildMinimap still bailed.
            if (!_mapBuilt) BuildMinimap(st);
            if (!_mapBuilt) return;

            // With no valid possessed index the room is empty, and the title falls back to the
            // plain map label.
            string room = possessed >= 0 && possessed < st.Agents.Count
                ? st.Map.RoomNameAt(st.Agents[possessed].Pos) : string.Empty;
            if (!string.Equals(room, _shownRoom, StringComparison.Ordinal))
            {
                _shownRoom = room;
                _mapTitle.text = string.IsNullOrEmpty(room) ? "// 战术地图" : "// 战术地图 · " + room;
            }

            // Doors: broken=amber, open=cyan, closed=magenta.
            for (int i = 0; i < _mapDoors.Count; i++)
            {
                // Map doors beyond the state's door count are hidden rather than left in a stale
                // colour.
                if (i >= st.Doors.Count) { _mapDoors[i].enabled = false; continue; }
                var d = st.Doors[i];
                _mapDoors[i].enabled = true;
                _mapDoors[i].color = d.Broken ? CyberPalette.Amber
                    : d.Open ? CyberPalette.Cyan : CyberPalette.Magenta;
            }

            // Holes: delivered = amber, nest = purple, others = cyan.
            for (int i = 0; i < st.Holes.Count; i++)
            {
                // Hole images are reused by index and the pool grows one image per new hole; holes
                // keep their images across frames.
                if (_mapHoles.Count <= i) _mapHoles.Add(MapImage("Hole" + i, CyberPalette.Cyan));
                var h = st.Holes[i];
                var img = _mapHoles[i];
                img.enabled = true;
                img.color = h.Delivered ? CyberPalette.Amber
                    : h.Kind == HoleKind.Nest ? new Color(0.72f, 0.55f, 1f) : CyberPalette.Cyan;
                PlaceDot(img, h.Pos, MapDot);
            }
            // Images for holes no longer in the state are disabled but kept for reuse.
            for (int i = st.Holes.Count; i < _mapHoles.Count; i++) _mapHoles[i].enabled = false;

            // Rockets: idle=amber, busy=danger.
            int rd = 0;
            // rd counts only rockets still present, so images are packed and do not follow rocket
            // indices. For example, rockets [live, gone, live] use images 0 and 1.
            for (int i = 0; i < st.Rockets.Count; i++)
            {
                var rk = st.Rockets[i];
                if (rk.Gone) continue;
                // The pool grows one image at a time; each new image is named after the current
                // pool size.
                while (_mapRockets.Count <= rd)
                    _mapRockets.Add(MapImage("Rocket" + _mapRockets.Count, CyberPalette.Amber));
                var img = _mapRockets[rd++];
                img.enabled = true;
                img.color = rk.Busy ? CyberPalette.Danger : CyberPalette.Amber;
                PlaceDot(img, rk.Pos, MapDot);
            }
            for (int i = rd; i < _mapRockets.Count; i++) _mapRockets[i].enabled = false;

            // Cheese: available=gold, carried=white, delivered=hidden.
            int cd = 0;
            for (int i = 0; i < st.Cheeses.Count; i++)
            {
                var ch = st.Cheeses[i];
                // Delivered cheese is skipped, so like rockets the cheese images are packed by
                // visible order.
                if (ch.State == CheeseState.Delivered) continue;
                while (_mapCheeses.Count <= cd)
                    _mapCheeses.Add(MapImage("Cheese" + _mapCheeses.Count, new Color(1f, 0.86f, 0.42f)));
                var img = _mapCheeses[cd++];
                img.enabled = true;
                img.color = ch.State == CheeseState.Carried ? Color.white : new Color(1f, 0.86f, 0.42f);
                PlaceDot(img, ch.Pos, MapDot);
            }
            for (int i = cd; i < _mapCheeses.Count; i++) _mapCheeses[i].enabled = false;

            // Agents: cat=magenta, rat=cyan, possessed=white with larger size.
            for (int i = 0; i < st.Agents.Count; i++)
            {
                // One image per agent index; escaped and eliminated agents keep their slot but are
                // disabled.
                if (_mapAgents.Count <= i) _mapAgents.Add(MapImage("Agent" + _mapAgents.Count, CyberPalette.Cyan));
                var ag = st.Agents[i];
                var img = _mapAgents[i];
                bool gone = ag.State == AgentState.Escaped || ag.State == AgentState.Eliminated;
                img.enabled = !gone;
                if (gone) continue;
                bool mine = i == possessed;
                img.color = mine ? Color.white : (ag.IsCat ? CyberPalette.Magenta : CyberPalette.Cyan);
                // The possessed agent's marker is white and 9 px instead of 7, so it stands out
                // among same-colour teammates.
                PlaceDot(img, ag.Pos, mine ? MapAgentDot + 2f : MapAgentDot);
            }
            for (int i = st.Agents.Count; i < _mapAgents.Count; i++) _mapAgents[i].enabled = false;

            // Rift anchor stronger during Rift phase.
            if (_mapRift != null)
            {
                // The rift anchor is fully opaque during the Rift phase and at 45% alpha
                // otherwise.
                float a = st.Phase == MatchPhase.Rift ? 1f : 0.45f;
                var c = CyberPalette.Danger;
                _mapRift.color = new Color(c.r, c.g, c.b, a);
            }
        }

        /// <summary>Changes only role and color; score refresh has its own path.</summary>
        public void SetPossession(int id, MatchState st)
        {
            // An out-of-range id is clamped rather than rejected; id 7 with four agents shows
            // agent 3's role.
            if (st == null || st.Agents.Count == 0) return;
            var ag = st.Agents[Mathf.Clamp(id, 0, st.Agents.Count - 1)];
            _roleText.text = ag.IsCat ? "操控：赛博改造猫 · 追捕者" : "操控：赛博改造鼠 · 突围者 #" + ag.Id;
            _roleText.color = ag.IsCat ? CyberPalette.Magenta : CyberPalette.Amber;
        }

        /// <summary>Logs high-value events into the bottom-left tactical ticker and triggers glitch.</summary>
        public void PushEvents(List<MatchEvent> events)
        {
            // The list is read but never modified. Jump and land events are skipped, and a few
            // outcome-level codes also start the flash.
            for (int i = 0; i < events.Count; i++)
            {
                var e = events[i];
                if (string.IsNullOrEmpty(e.Text)) continue;
                if (e.Code == "AGENT_JUMP" || e.Code == "AGENT_LAND") continue;   // high frequency, skip ticker
                // Lines are appended in event order; after the batch, only the newest five remain.
                _ticker.Add(e.Text);
                if (e.Code == "MATCH_END" || e.Code == "RIFT_BROKEN" || e.Code == "RAT_ELIMINATED")
                    TriggerGlitch();
            }
            while (_ticker.Count > 5) _ticker.RemoveAt(0);
        }

        public void Sync(MatchState st)
        {
            // Deltas accumulate until 0.1 s, then the accumulator resets to zero and drops any
            // overshoot. Text therefore refreshes no more often than every 0.1 s.
            _syncAcc += Time.deltaTime;
            bool refreshText = _syncAcc >= TextRefreshInterval;
            if (refreshText) _syncAcc = 0f;

            // ---- Top bar (sampled at low frequency: avoid per-frame string/Text rebuild).
            if (refreshText)
            {
                _phaseText.text = PhaseName(st.Phase);
                _timerText.text = FormatTime(st.Elapsed);
                // A single line combining delivered cheese against MatchRules.CheeseCount with
                // escaped, eliminated and hole occupancy counts.
                _cheeseText.text = "奶酪 " + st.DeliveredCheese + " / " + MatchRules.CheeseCount
                    + "    逃生 " + st.EscapedCount + "    淘汰 " + st.EliminatedCount
                    + "    鼠洞 " + st.OccupiedHoleCount + "/" + st.FieldHoleCount + " 占用";
            }
            // Pips update every frame without allocation; with 3 delivered, pips 0–2 are cyan and
            // 3–4 dark.
            for (int i = 0; i < _pips.Length; i++)
                _pips[i].color = i < st.DeliveredCheese ? CyberPalette.Cyan : new Color(0.12f, 0.12f, 0.16f, 0.9f);

            // ---- Ticker (sampled).
            if (refreshText)
            {
                // A placeholder line shows until the first event arrives.
                if (_ticker.Count == 0) _tickerText.text = "// 等待战术数据…";
                else
                {
                    // Each line is prefixed with a bullet; AppendLine leaves a trailing newline
                    // that FitPanel measures with the text.
                    var sb = _sbTicker; sb.Clear();
                    for (int i = 0; i < _ticker.Count; i++)
                    {
                        sb.Append("· ");
                        sb.AppendLine(_ticker[i]);
                    }
                    _tickerText.text = sb.ToString();
                }
            }

            // ---- Controlled agent status: lightweight data each frame; texts sampled.
            int possessed = st.Agents.Count > 0 ? FindPossessed(st) : -1;
            // The minimap syncs every frame, even with no agents, where possessed is -1.
            SyncMinimap(st, possessed);
            // With no agents, the rest of Sync is skipped: status text, bars, result panel, panel
            // fitting, diagnostics and the flash fade.
            if (st.Agents.Count == 0) return;
            if (refreshText)
            {
            // The status block is rebuilt only on sampling ticks. Lines are appended in a fixed
            // order, and the block ends with the rocket summary, which always appears.
            var sb = _sbStatus; sb.Clear();
            var me = st.Agents[possessed];
            // The nest line appears only for an active rat inside the nest. It shows either the
            // exit prompt or the remaining unlock seconds.
            if (me.IsRat && me.State == AgentState.Active && st.Map.IsInNest(me.Pos))
                sb.AppendLine(st.NestOpen ? "走到鼠洞旁按 E 钻出去（随机出现在主场景某个洞）"
                                          : "鼠窝封锁 · 还剩 " + st.NestUnlockLeft.ToString("F1") + "s");
            if (me.IsRat)
            {
                // The else-if chain shows at most one cheese line: carrying first, then the pickup
                // timer, then pushing.
                if (me.CarriedCheeseId >= 0)
                {
                    sb.AppendLine("扛着奶酪 · 按 Q 放下");
                }
                else if (me.PickupCheeseId >= 0)
                {
                    // The divisor is floored at 0.01 so a zero duration cannot divide by zero; 1.5
                    // s of a 3 s pickup shows 50%.
                    float pk = Mathf.Clamp01(me.CheesePickupProgress / Mathf.Max(0.01f, MatchRules.CheesePickupDuration));
                    sb.AppendLine("扛起读条 " + (pk * 100f).ToString("F0") + "%（站住别走开）");
                }
                else if (me.PushingCheeseId >= 0)
                {
                    // Pushing progress is read from the hole the cheese is assigned to; an invalid
                    // hole id shows 0. The value is printed as-is, with no ×100.
                    int hid = st.Cheeses[me.PushingCheeseId].HoleId;
                    float p = hid >= 0 && hid < st.Holes.Count ? st.Holes[hid].Progress : 0f;
                    sb.AppendLine("推奶酪 " + p.ToString("F0") + "%（离开即停，进度保留）");
                }
            }
            if (me.State == AgentState.Carried)
            {
                // The struggle count is shown against MatchRules.GrabStruggleFullPct, followed by
                // the escape reward durations.
                sb.AppendLine("被猫抓住 · 狂按 E 挣扎 " + me.GrabStrugglePct + " / " + MatchRules.GrabStruggleFullPct + "%");
                sb.AppendLine("挣脱后 " + MatchRules.GrabEscapeInvulnDuration.ToString("F0")
                    + "s 无敌 + " + MatchRules.GrabEscapeSpeedDuration.ToString("F0")
                    + "s 移速 ×" + MatchRules.GrabEscapeSpeedMul.ToString("F1"));
            }
            if (me.IsCat && me.CarriedAgentId >= 0)
            {
                if (me.BindingRocketId >= 0)
                {
                    // For example, 1.2 s into a 3 s bind gives 40%, shown with the raw seconds
                    // beside it.
                    float bp = Mathf.Clamp01(me.BindProgress / Mathf.Max(0.01f, MatchRules.RocketBindDuration));
                    sb.AppendLine("绑定中 " + (bp * 100f).ToString("F0") + "%（"
                        + me.BindProgress.ToString("F1") + " / " + MatchRules.RocketBindDuration.ToString("F0")
                        + "s · 走开或被打断会中断）");
                }
                else
                {
                    sb.AppendLine("抱着老鼠 · 走到火箭旁按 E 绑定（需要 "
                        + MatchRules.RocketBindDuration.ToString("F0") + "s · 对方狂按 E 可挣脱）");
                }
            }
            if (me.State == AgentState.Bound)
            {
                // No struggles left, one in progress, or ready to start; exactly one of these
                // lines is shown.
                if (me.RocketStruggleLeft <= 0)
                    sb.AppendLine("挣扎次数已用完 · 只能等队友来救");
                else if (me.RocketStruggleProgress > 0f)
                {
                    float p = Mathf.Clamp01(me.RocketStruggleProgress / Mathf.Max(0.01f, MatchRules.RocketStruggleDuration));
                    sb.AppendLine("挣扎中 " + (p * 100f).ToString("F0") + "%（还剩 "
                        + me.RocketStruggleLeft + " 次 · 完成给火箭加时）");
                }
                else
                    sb.AppendLine("按 E 挣扎（还剩 " + me.RocketStruggleLeft + " 次 · 每次 "
                        + MatchRules.RocketStruggleDuration.ToString("F0") + "s 给火箭加时）");
            }
            // Trap, stun and slide are exclusive here with trap first. The other effects can
            // stack, and all of them are joined into one line.
            var parts = new List<string>();
            // TrapStruggle is printed ×100, so it is treated as a 0–1 fraction, unlike hole
            // progress.
            if (me.Trapped) parts.Add("被夹住 R 挣脱 " + (me.TrapStruggle * 100f).ToString("F0") + "%");
            else if (me.Stunned) parts.Add("眩晕 " + me.StunLeft.ToString("F1") + "s");
            else if (me.Sliding) parts.Add("滑行中（不可控移动）");
            if (me.Invulnerable) parts.Add("无敌 " + me.InvulnLeft.ToString("F1") + "s");
            if (me.SpeedBoosted) parts.Add("加速 ×" + MatchRules.GrabEscapeSpeedMul.ToString("F1") + " " + me.SpeedBoostLeft.ToString("F1") + "s");
            if (me.Invisible) parts.Add("隐身 " + me.InvisibleLeft.ToString("F1") + "s");
            if (me.MilkLeft > 0f) parts.Add("牛奶 " + me.MilkLeft.ToString("F1") + "s");
            if (me.IsRat && st.IsUnderTable(me.Pos)) parts.Add("桌下潜伏 · 爪刀打不到 · 猫会拆桌");
            // The heal line appears only for a damaged rat and shows either the cooldown seconds
            // or a ready prompt.
            if (me.IsRat && me.Hp < me.MaxHp)
                parts.Add(me.HealCdLeft > 0f ? "Z 治疗 " + me.HealCdLeft.ToString("F0") + "s" : "Z 治疗就绪");
            if (parts.Count > 0) sb.AppendLine(string.Join(" · ", parts.ToArray()));

            // Rift phase contextual hint from the nearest fruit plate.
            if (me.IsRat && st.Phase == MatchPhase.Rift)
            {
                // Categorized by nearest plate state: only one line can appear.
                string plateHint = NearestPlateHint(st, me.Pos);
                // At most one plate line, and none when no plate is within use range.
                if (plateHint != null) sb.AppendLine(plateHint);
            }

            var items = new List<string>();
            if (me.CarriedItem != (int)ItemKind.None)
            {
                string n = ItemName((ItemKind)me.CarriedItem);
                // A positive hold timer means the held item is counting down and is shown with its
                // seconds; otherwise a use prompt appears.
                items.Add(me.ItemHoldLeft > 0f ? ("手持 " + n + " " + me.ItemHoldLeft.ToString("F1") + "s 后引爆（Q）") : ("手持 " + n + "（Q 使用）"));
            }
            if (me.DrinkItem != (int)ItemKind.None)
            {
                items.Add("饮料 " + ItemName((ItemKind)me.DrinkItem) + "（F 饮用）");
            }
            if (items.Count > 0) sb.AppendLine(string.Join(" · ", items.ToArray()));

            // The active rocket state remains a countdown and progress prompt; idle slots live in footer counts.
            int burning = 0, standing = 0, shownB = 0, shownI = 0;
            // Rockets not gone count as standing, and busy ones as burning. At most three burning
            // and two started-idle rockets get their own lines. With 5 rockets, 1 gone and 2 busy,
            // the footer reports 2 idle and 2 burning.
            for (int i = 0; i < st.Rockets.Count; i++)
            {
                var rk = st.Rockets[i];
                if (rk.Gone) continue;
                standing++;
                if (rk.Busy)
                {
                    burning++;
                    if (shownB < 3)
                    {
                        shownB++;
                        // Rescue progress comes from the bound agent, looked up through the
                        // rocket's BoundAgentId.
                        float rp = Mathf.Clamp01(st.Agents[rk.BoundAgentId].RescueProgress / Mathf.Max(0.01f, MatchRules.RescueDuration));
                        sb.AppendLine("火箭 #" + rk.Id + " " + rk.Timer.ToString("F1") + "s · 救援 " + (rp * 100f).ToString("F0") + "%");
                    }
                }
                else if (rk.TimerStarted && shownI < 2)
                {
                    shownI++;
                    sb.AppendLine("火箭 #" + rk.Id + " 待机 · 再绑剩 " + rk.Timer.ToString("F1") + "s");
                }
            }
            if (burning > 0) sb.AppendLine("E 救援：站住按一次即持续");
            sb.AppendLine("待用 " + (standing - burning) + " 座 · 燃烧 " + burning + " 座");
            // Assigned once per tick, after every line has been built.
            _statusText.text = sb.ToString();   // sampled, StringBuilder allows low allocation per sampling
            }   // end if (refreshText)

            // Rift panel.
            if (st.Rifts.Count > 0 && st.Phase == MatchPhase.Rift)
            {
                // Only the first rift drives the bar.
                _riftPanel.gameObject.SetActive(true);
                var r = st.Rifts[0];
                // A rift with no max HP shows an empty bar. The colour moves from danger at 0 to
                // cyan at 1, so half health shows the midpoint colour.
                float k = r.MaxHp > 0f ? Mathf.Clamp01(r.Hp / r.MaxHp) : 0f;
                SetBar(_riftFill, k);
                _riftFill.color = Color.Lerp(CyberPalette.Danger, CyberPalette.Cyan, k);
            }
            else
            {
                _riftPanel.gameObject.SetActive(false);
            }

            // HP panel.
            var mine = st.Agents[possessed];
            // Thresholds: 0.6 shows cyan, 0.4 amber, 0.2 danger; a zero max HP gives an empty bar.
            float hpK = mine.MaxHp > 0f ? Mathf.Clamp01(mine.Hp / mine.MaxHp) : 0f;
            SetBar(_hpFill, hpK);
            _hpFill.color = hpK > 0.55f ? CyberPalette.Cyan : hpK > 0.25f ? CyberPalette.Amber : CyberPalette.Danger;

            // Own score: refresh only on change.
            if (mine.Score != _shownScore) { _shownScore = mine.Score; _scoreText.text = "积分 " + mine.Score; }

            // Result panel.
            if (st.Outcome != MatchOutcome.None)
            {
                // The panel stays shown every frame while an outcome is set. The score list is
                // refreshed only on sampling ticks, and the headline every frame.
                _resultPanel.gameObject.SetActive(true);
                if (refreshText) _scoreListText.text = BuildScoreList(st);
                switch (st.Outcome)
                {
                    case MatchOutcome.RatWin:
                        _resultText.text = "突围成功\n鼠方胜利";
                        _resultText.color = CyberPalette.Cyan; break;
                    case MatchOutcome.CatWin:
                        _resultText.text = "全数放飞\n猫方胜利";
                        _resultText.color = CyberPalette.Magenta; break;
                    // Any outcome other than the two wins, including values added later, shows the
                    // amber fallback.
                    default:
                        _resultText.text = "对局挂起\n超时判据待确认";
                        _resultText.color = CyberPalette.Amber; break;
                }
            }
            else
            {
                _resultPanel.gameObject.SetActive(false);
            }

            // Dynamic content changes height: every 0.25s grow panels upward to fit text, avoiding
            // overlaps such as long status covering Hint.
            if (Time.unscaledTime >= _nextFitTime)
            {
                // Unscaled time keeps refitting and diagnostics running when Time.timeScale is 0.
                _nextFitTime = Time.unscaledTime + 0.25f;
                FitAllPanels();
            }

            // Screen size change invalidates prior diagnostics.
            if (_lastScreenW != Screen.width || _lastScreenH != Screen.height)
            {
                // A resize makes any earlier layout log stale, so diagnostics are re-armed.
                _lastScreenW = Screen.width; _lastScreenH = Screen.height;
                _diagDone = false;
            }
            // Diagnostics sample four times per second until the canvas has settled.
            if (!_diagDone && Time.unscaledTime >= _nextDiagTime)
            {
                _nextDiagTime = Time.unscaledTime + 0.25f;
                // Forces layout first so the rectangles logged in LogLayoutDiagnostics match the
                // current frame.
                Canvas.ForceUpdateCanvases();
                LogLayoutDiagnostics();
            }

            // Runs last so the flash state reflects any result panel toggle made earlier in this
            // Sync.
            AnimateOverlays();
        }

        private void AnimateOverlays()
        {
            // While results show, the flash alpha follows |sin(2.2t)| × 0.18 × 0.35, peaking at
            // 0.063. The text jitters up to ±1.5 px horizontally and ±1.2 px vertically around its
            // -20 base.
            if (_resultPanel.gameObject.activeSelf)
            {
                _glitchTimer += Time.deltaTime;
                float wave = Mathf.Abs(Mathf.Sin(_glitchTimer * 2.2f)) * 0.18f;
                _flash.color = new Color(1f, 0.18f, 0.53f, wave * 0.35f);
                _resultText.rectTransform.anchoredPosition = new Vector2(
                    Mathf.Sin(_glitchTimer * 34f) * 1.5f, -20f + Mathf.Cos(_glitchTimer * 27f) * 1.2f);
            }
            else if (_flash.color.a > 0f)
            {
                // Otherwise the alpha fades at 0.8 per second, so a 0.22 glitch clears in about
                // 0.275 s.
                var c = _flash.color;
                c.a = Mathf.MoveTowards(c.a, 0f, Time.deltaTime * 0.8f);
                _flash.color = c;
            }
        }

        /// <summary>
        /// One line per agent, with the seat as Id + 1 in two digits and the score right-aligned to
        /// five characters. An agent with Id 2 and score 150 shows seat 03 and "  150". No newline
        /// follows the last line.
        /// </summary>
        private static string BuildScoreList(MatchState st)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < st.Agents.Count; i++)
            {
                var ag = st.Agents[i];
                sb.Append(ag.IsCat ? "猫" : "鼠");
                sb.Append("  席位");
                sb.Append((ag.Id + 1).ToString("00"));
                sb.Append("   ");
                sb.Append(ag.Score.ToString().PadLeft(5));
                if (i < st.Agents.Count - 1) sb.Append('\n');
            }
            return sb.ToString();
        }

        private void TriggerGlitch()
        {
            // Sets a 0.22 alpha that AnimateOverlays fades; while the result panel is visible the
            // wave overwrites it the same frame.
            _flash.color = new Color(1f, 0.18f, 0.53f, 0.22f);
        }

        private static void SetBar(Image bar, float k)
        {
            // The fill is resized by its right anchor with zero offsets; k = 0.3 makes it cover
            // the left 30% of its parent.
            var rt = bar.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = new Vector2(Mathf.Clamp01(k), 1f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        private static int FindPossessed(MatchState st)
        {
            // Searches the scene on each call; without a bootstrap the first agent is used, and
            // its index is clamped to the agent list.
            var boot = FindObjectOfType<CyberMatchBootstrap>();
            if (boot != null) return Mathf.Clamp(boot.Possessed, 0, st.Agents.Count - 1);
            return 0;
        }

        /// <summary>Nearest fruit plate contextual hint: E within use radius; else restock seconds.</summary>
        private static string NearestPlateHint(MatchState st, V3 p)
        {
            // A linear scan for the closest plate by planar distance. It returns null when there
            // are no plates or the nearest lies beyond the use radius.
            FruitPlate nearest = null;
            float nd = float.MaxValue;
            for (int i = 0; i < st.RiftPlates.Count; i++)
            {
                var pl = st.RiftPlates[i];
                float d = V3.PlanarDistance(p, pl.Pos);
                if (d < nd) { nd = d; nearest = pl; }
            }
            if (nearest == null || nd > MatchRules.RiftPlateUseRadius) return null;
            // A stocked plate shows its fruit count and per-fruit damage as a percentage; an empty
            // one shows its restock countdown.
            if (nearest.HasFruit)
                return "果盘 E 取果（剩 " + nearest.Fruits + "）· 每颗 −"
                    + (MatchRules.RiftFruitDamageRatio * 100f).ToString("F1") + "% 墙缝";
            return "果盘补货 " + nearest.CooldownLeft.ToString("F0") + "s";
        }

        private static string PhaseName(MatchPhase p)
        {
            // Any phase not listed, including the end of the match, falls to the default label.
            switch (p)
            {
                case MatchPhase.Scout: return "侦查阶段";
                case MatchPhase.Transport: return "奶酪运送阶段";
                case MatchPhase.Rift: return "墙缝阶段";
                case MatchPhase.Duel: return "决斗时刻";
                default: return "对局结束";
            }
        }

        private static string ItemName(ItemKind kind)
        {
            // Unknown kinds, and None, map to the default empty label.
            switch (kind)
            {
                case ItemKind.Ice: return "冰块";
                case ItemKind.Firecracker: return "小鞭炮";
                case ItemKind.MouseTrap: return "老鼠夹";
                case ItemKind.Hammer: return "修理锤";
                case ItemKind.InvisibilityDrink: return "隐身饮料";
                case ItemKind.Milk: return "牛奶";
                default: return "空";
            }
        }

        private static string FormatTime(float t)
        {
            // For 125.7 s this gives m = 2 and s = 5, i.e. "02:05". Minutes are not capped, so
            // 6000 s shows "100:00".
            int m = Mathf.FloorToInt(t / 60f), s = Mathf.FloorToInt(t % 60f);
            return m.ToString("00") + ":" + s.ToString("00");
        }

        // ---------- UI helpers ----------

        private RectTransform Panel(string name, Vector2 anchor, Vector2 pos, Vector2 size, Color neon)
        {
            // Anchor and pivot are the same point, so pos is an offset from that corner or edge
            // and size grows away from it.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = anchor;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;

            var bg = go.AddComponent<Image>();
            // Dark translucent background; the border and corner images created below draw on top
            // of it.
            bg.color = new Color(0.039f, 0.047f, 0.071f, 0.86f);

            // Four-edge neon line.
            Border(rt, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 2f), new Vector2(0f, 0f), neon);
            // Top and left edges use the full neon colour; bottom and right use it ×0.75. Color ×
            // float also scales alpha, so those edges are dimmer and more transparent.
            Border(rt, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 2f), new Vector2(0f, 0f), neon * 0.75f);
            Border(rt, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(2f, 0f), new Vector2(0f, 0f), neon);
            Border(rt, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(2f, 0f), new Vector2(0f, 0f), neon * 0.75f);

            // Corner brackets at top-left and bottom-left for tech look.
            Corner(rt, new Vector2(0f, 1f), new Vector2(18f, 3f), neon);
            // Brackets are drawn only at the two left corners, each 18 × 3 px.
            Corner(rt, new Vector2(0f, 0f), new Vector2(18f, 3f), neon);
            // Registration here is what lets LogLayoutDiagnostics report every panel, including
            // ones added later through this helper.
            _panels.Add(rt);
            return rt;
        }

        private void Border(RectTransform parent, Vector2 aMin, Vector2 aMax, Vector2 size, Vector2 pos, Color color)
        {
            // Anchored along one whole edge. A zero size along that edge spans its full length,
            // and the other axis gives a 2 px thickness.
            var img = Img(parent, "Border", color);
            var rt = img.rectTransform;
            rt.anchorMin = aMin;
            rt.anchorMax = aMax;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
        }

        private void Corner(RectTransform parent, Vector2 anchor, Vector2 size, Color color)
        {
            // Anchored and pivoted at the same corner so the bracket sits flush inside it.
            var img = Img(parent, "Corner", color);
            var rt = img.rectTransform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = anchor;
            rt.sizeDelta = size;
            rt.anchoredPosition = Vector2.zero;
        }

        private static Image Img(Transform parent, string name, Color color)
        {
            // Raycasting is off by default so decorative images never block the return button.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Text wraps horizontally and overflows vertically, which lets preferredHeight report the
        /// full wrapped height FitPanel needs. A shadow in the same hue at 35% alpha sits 2 px
        /// below.
        /// </summary>
        private Text Label(Transform parent, string name, string content, int size, TextAnchor align,
                           Vector2 pos, Vector2 box, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = box;

            var t = go.AddComponent<Text>();
            t.font = _font;
            t.text = content;
            t.fontSize = size;
            t.alignment = align;
            t.color = color;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;

            var sh = go.AddComponent<Shadow>();
            sh.effectColor = new Color(color.r, color.g, color.b, 0.35f);
            sh.effectDistance = new Vector2(0f, -2f);
            return t;
        }

        /// <summary>Rebuilds the bottom hint text; the Tab switch hint appears only in local mode.</summary>
        public void SetSwitchHint(bool localMode)
        {
            // Returns quietly before BuildUi has created the label. Local mode inserts the Tab
            // entry into the first line.
            if (_hintText == null) return;
            _hintText.text =
                "鼠标 视角　·　滚轮 距离　·　空格 跳跃　·　左键 爪刀（瞄准环内命中）　·　"
                + (localMode ? "Tab 换人　·　" : "")
                + "Esc 释放光标\n"
                + HintBody;
        }

        private Button NeonButton(RectTransform parent, string name, string label, Vector2 pos,
                                   Vector2 size, Color neon, System.Action onClick)
        {
            // The button is anchored top-left so pos works like Label positions within the result
            // panel.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            var img = go.AddComponent<Image>();
            img.color = new Color(0.05f, 0.09f, 0.13f, 0.96f);
            var btn = go.AddComponent<Button>();
            btn.targetGraphic = img;
            var cb = btn.colors;
            // normalColor white leaves the image's own dark colour unchanged; the highlight and
            // pressed tints multiply it toward cyan.
            cb.normalColor = Color.white;
            cb.highlightedColor = new Color(0.75f, 0.95f, 1f);
            cb.pressedColor = new Color(0.55f, 0.85f, 1f);
            btn.colors = cb;
            // The callback is checked for null at click time, so a null onClick simply makes the
            // button inert.
            btn.onClick.AddListener(() => { if (onClick != null) onClick(); });
            var txt = Label(go.transform, name + "Label", label, 20, TextAnchor.MiddleCenter,
                Vector2.zero, size, neon);
            // The label covers the whole button, so it must not catch raycasts meant for the
            // button image.
            txt.raycastTarget = false;
            return btn;
        }

        private static void EnsureEventSystem()
        {
            // Only one EventSystem is kept; a new one with a standalone input module is created
            // only when none is current.
            if (EventSystem.current != null) return;
            new GameObject("[EventSystem]", typeof(EventSystem), typeof(StandaloneInputModule));
        }

        /// <summary>Prefers CJK OS fonts; otherwise falls back to Unity's built-in fonts.</summary>
        private static Font LoadFont()
        {
            // Tries a list of CJK-capable OS font names at base size 24. Otherwise it falls back
            // to the built-in runtime font, then to the older built-in font name.
            Font f = Font.CreateDynamicFontFromOSFont(
                new[] { "Microsoft YaHei UI", "Microsoft YaHei", "Noto Sans CJK SC", "PingFang SC", "SimHei" }, 24);
            if (f != null) return f;
            f = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (f == null) f = Resources.GetBuiltinResource<Font>("Arial.ttf");
            return f;
        }
    }
}

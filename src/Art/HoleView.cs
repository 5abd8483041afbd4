/*
 * Display components that mirror game state pushed to them from outside; none of them reads game
 * state itself. Each is configured once through Setup or Bind, then driven by SetOccupied,
 * SetTaken or Sync. Repeated identical SetOccupied and SetTaken calls do nothing, and DoorView and
 * TableView skip animating on their first Sync. ItemView and TableView also animate in their own
 * Update, while DoorView animates only inside Sync, which must be called every frame.
 */
using UnityEngine;
using DorraVel.Core;

namespace DorraVel.Art
{
    /// <summary>
    /// 抢芝士洞视图：赛博环 + 墙内发光口，有人抢时换成黄铜色。
    /// </summary>
    public sealed class HoleView : MonoBehaviour
    {
        public int      HoleId;
        public HoleKind Kind;

        private Renderer _ring, _mouth;
        private GameObject _plug;
        private Material _ringFree, _ringBusy, _mouthFree, _mouthBusy;
        private bool _occupied;

        public void Setup(int id, HoleKind kind, Renderer ring, GameObject plug,
                          Material ringFree, Material ringBusy, Renderer mouth)
        {
            HoleId = id; Kind = kind; _ring = ring; _plug = plug;
            _ringFree = ringFree; _ringBusy = ringBusy; _mouth = mouth;
            // The mouth's current shared material becomes its free look. When mouth is null, the
            // free material stays null and SetOccupied never swaps the mouth.
            _mouthFree = _mouth ? _mouth.sharedMaterial : null;
            // Every Setup call creates its own busy material through the factory, and this view
            // keeps the reference.
            _mouthBusy = CyberMaterials.Emissive(new Color(0.14f, 0.07f, 0.01f), CyberPalette.Amber, 1.4f);
        }

        public void SetOccupied(bool on)
        {
            // Since _occupied starts false, an initial SetOccupied(false) returns here and leaves
            // the ring, mouth and plug exactly as the scene set them.
            if (_occupied == on) return;
            _occupied = on;
            if (_ring)  _ring.sharedMaterial  = on ? _ringBusy  : _ringFree;
            if (_mouth != null && _mouthBusy != null && _mouthFree != null)
            {
                _mouth.sharedMaterial = on ? _mouthBusy : _mouthFree;
            }
            if (_plug != null) _plug.SetActive(on);
        }
    }

    /// <summary>
    /// 道具视图：慢速悬浮 + 旋转，被拾取后隐藏。
    /// </summary>
    public sealed class ItemView : MonoBehaviour
    {
        public int      ItemId;
        public ItemKind Kind;

        private Transform _root;
        private bool      _taken;
        private float     _phase;
        private float     _baseY;

        public void Setup(int id, ItemKind kind, Transform root)
        {
            ItemId = id; Kind = kind; _root = root;
            // The resting height is captured once, and Update then writes positions relative to it
            // every frame.
            _baseY = root.localPosition.y;
            // Deriving the phase from the id keeps items bobbing out of step. For example, id 10
            // gives 7 mod 2π ≈ 0.72.
            _phase = (id * 0.7f) % (Mathf.PI * 2f);
        }

        public void SetTaken(bool on)
        {
            if (_taken == on) return;
            _taken = on;
            // Hiding only the root lets SetTaken(false) bring the item back, after which the bob
            // and spin resume in Update.
            if (_root) _root.gameObject.SetActive(!on);
        }

        private void Update()
        {
            if (_taken || _root == null) return;
            // Height swings between 0.02 and 0.10 above the spot's floor, with a period of
            // 2π / 2.2 ≈ 2.86 s.
            float y = _baseY + 0.06f + Mathf.Sin(Time.time * 2.2f + _phase) * 0.04f;
            _root.localPosition = new Vector3(_root.localPosition.x, y, _root.localPosition.z);
            // At 24 degrees per second, one full turn takes 15 s.
            _root.Rotate(0f, 24f * Time.deltaTime, 0f);
        }
    }

    /// <summary>
    /// 门视图：滑块横向滑开（左右对开），指示灯按 开 / 关 / 坏 切换材质，坏时闪烁。
    /// </summary>
    public sealed class DoorView : MonoBehaviour
    {
        private const float SlideSeconds = 0.32f;
        public  int      DoorId;
        private Transform[] _leaves;
        private Renderer[]  _lamps;
        private float[]     _closedX;
        private float       _travel;
        private float       _openT;   // 0=关 .. 1=开（动画中的当前值）
        private bool        _init;
        private float       _flicker;
        private Material    _lampOpen, _lampClosed, _lampBroken;

        public void Setup(int id, Transform[] leaves, float travel, Renderer[] lamps,
                          Material lampOpen, Material lampClosed, Material lampBroken)
        {
            DoorId = id; _leaves = leaves; _travel = travel; _lamps = lamps;
            _lampOpen = lampOpen; _lampClosed = lampClosed; _lampBroken = lampBroken;
            // The closed positions are recorded here, so the leaves must be in their closed pose
            // when Setup runs. A null leaf leaves 0 in its slot.
            _closedX = new float[leaves.Length];
            for (int i = 0; i < leaves.Length; i++)
            {
                if (leaves[i] != null) _closedX[i] = leaves[i].localPosition.x;
            }
        }

        /// <summary>每帧调用：门的逻辑状态 → 动画。broken 优先（强开）。</summary>
        public void Sync(bool open, bool broken)
        {
            if (broken) open = true;
            float target = open ? 1f : 0f;
            // On the first Sync the door snaps to its state; after that, MoveTowards covers the
            // full 0→1 range in SlideSeconds = 0.32 s.
            if (!_init) { _init = true; _openT = target; }
            else if (_openT != target) _openT = Mathf.MoveTowards(_openT, target, Time.deltaTime / SlideSeconds);

            if (_leaves != null && _closedX != null)
            {
                for (int i = 0; i < _leaves.Length; i++)
                {
                    var leaf = _leaves[i];
                    if (leaf == null) continue;
                    // The slide direction comes from the sign of the closed x, so a leaf sitting
                    // exactly at 0 slides toward +x.
                    float outward = _closedX[i] < 0f ? -1f : 1f;   // 开门时往两侧外滑
                    var p = leaf.localPosition;
                    // For example, with closed x = -0.5, travel = 0.6 and openT = 0.5, the leaf
                    // sits at -0.8.
                    p.x = _closedX[i] + outward * _travel * Mathf.Clamp01(_openT);
                    leaf.localPosition = p;
                }
            }
            if (_lamps == null) return;
            // The lamp follows the target state rather than the animated _openT, so it switches on
            // the same frame the state changes.
            Material mat = broken ? _lampBroken : (target > 0.5f ? _lampOpen : _lampClosed);
            for (int i = 0; i < _lamps.Length; i++) if (_lamps[i] != null) _lamps[i].sharedMaterial = mat;
            if (broken)
            {
                _flicker += Time.deltaTime * 9f;
                // The flicker factor swings between 0.55 and 1, repeating every π/9 ≈ 0.35 s. That
                // takes the lamp's y scale from about 0.05 up to 0.09.
                float k = 0.55f + Mathf.Abs(Mathf.Sin(_flicker)) * 0.45f;
                for (int i = 0; i < _lamps.Length; i++)
                {
                    if (_lamps[i] == null) continue;
                    _lamps[i].transform.localScale = new Vector3(1f, 0.09f * k, 0.04f * k);
                }
            }
        }
    }

    /// <summary>电桌的视图：两件模型，受击晃动，报废时切到碎壳。</summary>
    public sealed class TableView : MonoBehaviour
    {
        public int TableId { get; private set; }
        private Transform _intact, _wreck;
        private bool _broken;
        private bool _init;
        private float _shake;
        private int _lastHits = -1;

        public void Bind(int id, Transform intact, Transform wreck)
        {
            TableId = id; _intact = intact; _wreck = wreck;
        }

        public void Sync(int hits, bool broken)
        {
            // The first Sync applies the model state without a shake, so a table that is already
            // broken when first synced appears as a wreck at rest.
            if (!_init)
            {
                _init = true; _broken = broken; _lastHits = hits;
                Apply(); if (broken) _shake = 0f;
                return;
            }
            // When a hit and the break arrive in the same call, the break's stronger shake takes
            // priority.
            if (!_broken && broken) _shake = 0.22f;          // 报废：最强一摇
            else if (hits != _lastHits) _shake = 0.12f;      // 命中：较弱一摇
            _broken = broken; _lastHits = hits;
            Apply();
        }

        private void Apply()
        {
            if (_intact != null) _intact.gameObject.SetActive(!_broken);
            if (_wreck  != null) _wreck.gameObject.SetActive(_broken);
        }

        private void Update()
        {
            // Once broken the intact model is hidden, so the shake moves the wreck.
            var body = _broken ? _wreck : _intact;
            if (body == null) return;
            if (_shake <= 0f)
            {
                // The rest position is assumed to be the local origin, and the body is snapped
                // back there once the shake ends.
                if (body.localPosition != Vector3.zero) body.localPosition = Vector3.zero;
                return;
            }
            // The shake decays linearly in real time. A break starts at an amplitude of 0.22*0.18
            // ≈ 0.04 and reaches 0 after 0.22 s.
            _shake -= Time.deltaTime;
            float amp = Mathf.Max(0f, _shake) * 0.18f;
            float t = Time.time * 46f;
            // Different frequencies on x and z (46 and 78.2 rad/s) keep the jitter from tracing a
            // simple line.
            body.localPosition = new Vector3(Mathf.Sin(t) * amp, 0f, Mathf.Cos(t * 1.7f) * amp);
        }
    }
}

/*
 * Turns a MatchMap into a visual-only scene: Build creates the shared materials, makes a fresh
 * "Arena" root under this component, and then runs a fixed series of builders that parent
 * primitives under that root for the environment, ceiling, room floors, blockers, wall caps,
 * doors, holes, rockets, items, rift, lights and elevator. The builders share only the material
 * fields and _root, so InitMaterials and the root must exist before any builder runs, and Build
 * guarantees that. Every primitive created here has its collider destroyed, so collision has to
 * come from elsewhere. Objects that change during play get a view component (TableView, DoorView,
 * HoleView, ItemView) or, for the elevator car, the ElevatorCar property that SyncElevator moves.
 * It also overwrites the global RenderSettings fog and ambient values and, when one exists, the
 * main camera's background.
 */
using DorraVel.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorraVel.Art
{
    /// <summary>
    /// 仲裁房的外形。场地是设计师摆的：地板、桌子、机箱、箱子各是一个盒子，
    /// 这里只决定它"长什么样"，绝不再摆一次位置——那样位置和碰撞就对不上了。
    /// </summary>
    public sealed class ArenaBuilder : MonoBehaviour
    {
        /// <summary>
        /// BuildEnvironment copies these inspector values into the global RenderSettings on every
        /// Build. HoloAdCount sets how many floating ad quads are placed, and zero or less places
        /// none.
        /// </summary>
        [Header("环境")]
        public float FogDensity = 0.013f;
        public Color FogColor = new Color(0.05f, 0.02f, 0.07f);
        public int HoloAdCount = 6;

        // 高度是顶面。
        public const float WallHeight = 12.4f;
        /// <summary>
        /// WallHeight and RackHeight are passed to MapMetrics.TopOf as the kind defaults whenever a
        /// blocker's top has to be derived rather than read from its Height.
        /// </summary>
        public const float RackHeight = 4.2f;
        // 天花板贴在顶墙上方一点。
        public const float CeilingHeight = 12.46f;
        /// <summary>
        /// The cable trays hang at TrayHeight, and layer-0 ceiling lamps hang from TrayHeight + 0.7
        /// (5.9), which is the top of the tray rods, rather than from CeilingHeight. LampHeight is
        /// the gap from a room's floor to the lamp's shade.
        /// </summary>
        public const float TrayHeight = 5.2f;
        public const float LampHeight = 4.7f;

        /// <summary>
        /// Every field below is a new instance made by InitMaterials and assigned through
        /// sharedMaterial to many renderers, so changing a property on one field changes every
        /// piece that uses it. Per-room, per-lamp and per-door materials are created inline instead
        /// and are not cached here.
        /// </summary>
        Material _floor;
        Material _steel;
        Material _magenta;
        Material _cyan;
        Material _amber;
        Material _holo;
        Material _plasma;
        Material _cable;
        Material _plate;   // 浅灰色的金属件面板，给所有散件提底色
        Material _casing;  // 机箱外壳：暗灰底色而不是纯黑
        Material _crate;   // 木箱：电工胶带、印戳那种土气的颜色
        Material _console; // 控制台台面
        Material _stone;   // 岩石
        Material _wallPanel; // 墙体本身的面板材质
        Material _doorLeaf;  // 门叶
        Material _doorFrame; // 门框
        Material _ceiling;   // 天花板
        Material _beam;      // 梁与吊点
        Material _deck;      // 承重板
        /// <summary>
        /// Parent of everything Build creates, set at the start of Build and used by every builder.
        /// </summary>
        Transform _root;

        /// 把碰撞图物化成场景。命名用 房间名_序号，方便日后做验收自动化时按名取。
        public Transform Build(MatchMap map)
        {
            // 先建材质，后面所有模块都在用。
            InitMaterials();
            // Each call makes a new Arena object under this component and returns its transform.
            // Children use SetParent(…, false), so map coordinates act as local coordinates of
            // this root.
            _root = new GameObject("Arena").transform;
            _root.SetParent(transform, false);

            // None of the builders reads another's output, so this order mainly sets the child
            // order under Arena. The exception is that ElevatorCar is only set once BuildElevator
            // has run at the end.
            BuildEnvironment(map);
            BuildCeiling(map);
            BuildCeilingKit(map);
            BuildRoomFloors(map);
            BuildBlockers(map);
            BuildWallCaps(map);
            BuildDoors(map);
            BuildHoles(map);
            BuildRockets(map);
            BuildItems(map);
            BuildRift(map);
            BuildLights(map);
            BuildElevator(map);
            return _root;
        }

        /// <summary>
        /// Stays null until BuildElevator runs on a map that has an elevator.
        /// </summary>
        public Transform ElevatorCar { get; private set; }

        /// <summary>
        /// Moves only the car's local Y within the Arena root and keeps its X and Z, so y replaces
        /// the BottomY that BuildElevator started from. It does nothing when there is no car.
        /// </summary>
        public void SyncElevator(float y)
        {
            if (ElevatorCar == null) return;
            Vector3 p = ElevatorCar.localPosition;
            ElevatorCar.localPosition = new Vector3(p.x, y, p.z);
        }

        /// <summary>电梯间：一个井口罩板 + 一个底座。</summary>
        void BuildElevator(MatchMap map)
        {
            // A map without an elevator gets neither the car nor the fixed well rails.
            if (map.Elevator == null) return;
            var e = map.Elevator;
            var car = new GameObject("ElevatorCar");
            car.transform.SetParent(_root, false);
            // The car's origin sits at the elevator's bottom height, so the child offsets below
            // are measured from the platform's top surface.
            car.transform.localPosition = new Vector3(e.Center.x, e.BottomY, e.Center.z);
            ElevatorCar = car.transform;

            // The floor plate is 0.10 thick and centred at −0.05, so its top is at the car origin.
            // The cyan glow is 1% larger on both axes so its edge shows around the plate.
            float sx = e.SizeX, sz = e.SizeZ;
            // 平台
            Brush(car.transform, "Floor", sx, 0.10f, sz, new Vector3(0, -0.05f, 0), _plate);
            // 青白色发光边，告诉玩家"这里踩下去会升起来"
            Brush(car.transform, "Glow", sx * 1.01f, 0.03f, sz * 1.01f, new Vector3(0, 0.015f, 0), _cyan);
            // 四角短柱
            for (int i = 0; i < 4; i++)
            {
                // This gives corners in the order (−,−), (+,−), (+,+), (−,+). The 0.06 inset keeps
                // each 0.09-wide post inside the plate, and a centre of 0.575 with height 1.15
                // puts the post's foot on the platform top.
                float dx = (i == 0 || i == 3) ? -1f : 1f;
                float dz = i < 2 ? -1f : 1f;
                Brush(car.transform, "Post" + i, 0.09f, 1.15f, 0.09f,
                    new Vector3(dx * (sx * 0.5f - 0.06f), 0.575f, dz * (sz * 0.5f - 0.06f)), _steel);
            }
            // 固定在地板上的井口示意：四条短栏杆（静态，不随平台动）
            var well = new GameObject("WellRing");
            // The ring is parented to the Arena root, not the car, so SyncElevator leaves it in
            // place. Its height is fixed at 0.02 and does not follow e.BottomY.
            well.transform.SetParent(_root, false);
            well.transform.localPosition = new Vector3(e.Center.x, 0.02f, e.Center.z);
            // The ring's half-width wh is fixed and does not come from e.SizeX or e.SizeZ. Each
            // rail is wh*2+0.3 = 4.3 long and sits wh+0.06 = 2.06 from the centre. Even i gives
            // amber rails along X at z −2.06 (i=0) and +2.06 (i=2). Odd i gives cable-coloured
            // rails along Z at x −2.06 (i=1) and +2.06 (i=3).
            float wh = 2.0f;
            for (int i = 0; i < 4; i++)
            {
                bool horizontal = (i % 2 == 0);
                var mat = (i % 2 == 0) ? _amber : _cable;
                Brush(well.transform, "Edge" + i, horizontal ? wh * 2f + 0.3f : 0.12f, 0.03f,
                    horizontal ? 0.12f : wh * 2f + 0.3f,
                    horizontal ? new Vector3(0, 0, (i == 0 ? -1 : 1) * (wh + 0.06f)) : new Vector3((i == 1 ? -1 : 1) * (wh + 0.06f), 0, 0), mat);
            }
        }

        /// <summary>
        /// Calling this replaces every cached material with a new instance. "_Color", "_Metallic"
        /// and "_Glossiness" are properties of Unity's Standard shader, which is looked up through
        /// CyberMaterials.Find.
        /// </summary>
        void InitMaterials()
        {
            _floor = CyberMaterials.WetMetal();
            _steel = new Material(CyberMaterials.Find("Standard"));
            _steel.SetColor("_Color", CyberPalette.Steel); _steel.SetFloat("_Metallic", 0.85f); _steel.SetFloat("_Glossiness", 0.75f);

            _magenta = CyberMaterials.Emissive(new Color(0.08f, 0.03f, 0.06f), CyberPalette.Magenta, 4.0f);
            _cyan = CyberMaterials.Emissive(new Color(0.02f, 0.06f, 0.07f), CyberPalette.Cyan, 4.0f);
            _amber = CyberMaterials.Emissive(new Color(0.08f, 0.05f, 0.02f), CyberPalette.Amber, 2.6f);
            _holo = CyberMaterials.HoloPanel();
            _plasma = CyberMaterials.RiftPlasma();

            _cable = new Material(CyberMaterials.Find("Standard"));
            _cable.SetColor("_Color", new Color(0.05f, 0.05f, 0.06f)); _cable.SetFloat("_Metallic", 0.2f);

            _plate = new Material(CyberMaterials.Find("Standard"));
            _plate.SetColor("_Color", new Color(0.10f, 0.11f, 0.13f)); _plate.SetFloat("_Metallic", 0.55f); _plate.SetFloat("_Glossiness", 0.6f);

            _casing = new Material(CyberMaterials.Find("Standard"));
            _casing.SetColor("_Color", new Color(0.075f, 0.085f, 0.105f)); _casing.SetFloat("_Metallic", 0.9f); _casing.SetFloat("_Glossiness", 0.7f);

            _crate = new Material(CyberMaterials.Find("Standard"));
            _crate.SetColor("_Color", new Color(0.135f, 0.115f, 0.100f)); _crate.SetFloat("_Metallic", 0.15f); _crate.SetFloat("_Glossiness", 0.22f);

            _console = new Material(CyberMaterials.Find("Standard"));
            _console.SetColor("_Color", new Color(0.055f, 0.065f, 0.085f)); _console.SetFloat("_Metallic", 0.72f); _console.SetFloat("_Glossiness", 0.82f);

            _stone = new Material(CyberMaterials.Find("Standard"));
            _stone.SetColor("_Color", new Color(0.115f, 0.118f, 0.126f)); _stone.SetFloat("_Metallic", 0.06f); _stone.SetFloat("_Glossiness", 0.14f);

            _wallPanel = new Material(CyberMaterials.Find("Standard"));
            _wallPanel.SetColor("_Color", new Color(0.130f, 0.136f, 0.158f)); _wallPanel.SetFloat("_Metallic", 0.38f); _wallPanel.SetFloat("_Glossiness", 0.30f);

            _doorFrame = new Material(CyberMaterials.Find("Standard"));
            _doorFrame.SetColor("_Color", new Color(0.085f, 0.090f, 0.105f)); _doorFrame.SetFloat("_Metallic", 0.8f); _doorFrame.SetFloat("_Glossiness", 0.62f);

            _doorLeaf = new Material(CyberMaterials.Find("Standard"));
            _doorLeaf.SetColor("_Color", new Color(0.165f, 0.175f, 0.20f)); _doorLeaf.SetFloat("_Metallic", 0.70f); _doorLeaf.SetFloat("_Glossiness", 0.55f);

            _ceiling = new Material(CyberMaterials.Find("Standard"));
            _ceiling.SetColor("_Color", new Color(0.052f, 0.056f, 0.070f)); _ceiling.SetFloat("_Metallic", 0.16f); _ceiling.SetFloat("_Glossiness", 0.14f);

            _beam = new Material(CyberMaterials.Find("Standard"));
            _beam.SetColor("_Color", new Color(0.108f, 0.116f, 0.136f)); _beam.SetFloat("_Metallic", 0.62f); _beam.SetFloat("_Glossiness", 0.44f);

            _deck = new Material(CyberMaterials.Find("Standard"));
            _deck.SetColor("_Color", new Color(0.092f, 0.098f, 0.118f)); _deck.SetFloat("_Metallic", 0.42f); _deck.SetFloat("_Glossiness", 0.24f);
        }

        /// <summary>
        /// Uses exact string comparison on the room name, and any other name, including null, falls
        /// through to cyan. The ceiling panels, lamps, floor outlines and point lights all call
        /// this, so one room gets one colour everywhere.
        /// </summary>
        public static Color RoomTint(string name)
        {
            if (name == "控制室") return CyberPalette.Magenta;
            if (name == "电房") return CyberPalette.Amber;
            if (name == "杂物间") return new Color(0.62f, 0.42f, 1.0f);
            return CyberPalette.Cyan;
        }

        // ═══════════════════════════════════════════ 环境

        void BuildEnvironment(MatchMap map)
        {
            // 雾
            RenderSettings.fog = true;
            // ExponentialSquared fog multiplies visibility by exp(−(density·distance)²). With
            // density 0.013, an object 50 units away gives 0.65² = 0.4225, so about 66% of its own
            // colour remains.
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogColor = FogColor;
            RenderSettings.fogDensity = FogDensity;
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.055f, 0.050f, 0.085f);
            // With no skybox and a SolidColor clear, the background is the flat near-black set
            // below. If no camera is tagged MainCamera when Build runs, the camera's background is
            // left alone.
            RenderSettings.skybox = null;

            if (Camera.main != null)
            {
                Camera.main.clearFlags = CameraClearFlags.SolidColor;
                Camera.main.backgroundColor = new Color(0.014f, 0.015f, 0.021f);
            }

            // These are the full arena width and depth, with the half-sizes raised to at least 1
            // so a zero or negative half-size still gives a 2-unit floor. For example, ArenaHalfX
            // = 40 gives w = 80.
            float w = Mathf.Max(1, map.ArenaHalfX) * 2;
            float d = Mathf.Max(1, map.ArenaHalfZ) * 2;

            // 湿润地板：一整块
            var fl = GameObject.CreatePrimitive(PrimitiveType.Plane);
            // Unity's Plane primitive is 10×10 units, hence the 0.10 scale per unit: w = 80
            // becomes an X scale of 8.
            fl.name = "WetFloor";
            fl.transform.SetParent(_root, false);
            fl.transform.localScale = new Vector3(w * 0.10f, 1, d * 0.10f);
            fl.GetComponent<Renderer>().sharedMaterial = _floor;
            Object.Destroy(fl.GetComponent<Collider>()); // 只作外观，碰撞另有提供

            // 双色分区线：九条沿 Z 方向的平行细线，紫青相间
            float stripeWidth = w / 9f;
            for (int i = -4; i <= 4; i++)
            {
                var strip = GameObject.CreatePrimitive(PrimitiveType.Cube);
                strip.name = "FloorStrip";
                strip.transform.SetParent(_root, false);
                strip.transform.localPosition = new Vector3(i * stripeWidth, 0.01f, 0);
                strip.transform.localScale = new Vector3(0.08f, 0.01f, d - 2f);
                Object.Destroy(strip.GetComponent<Collider>());
                strip.GetComponent<Renderer>().sharedMaterial = (i % 2 == 0) ? _magenta : _cyan;
            }

            // 悬浮全息广告牌：固定种子随机摆放
            var rng = new System.Random(20261024);
            // The fixed seed gives the same layout on every Build as long as each ad draws exactly
            // four values in the order x, z, y, yaw. Adding or reordering a draw moves every later
            // ad. hx and hz keep ads 6 units in from the arena edge, so w = 80 gives x in [−34,
            // 34), and y falls in [5, 7.4).
            float hx = w * 0.5f - 6f, hz = d * 0.5f - 6f;
            for (int i = 0; i < HoloAdCount; i++)
            {
                var ad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                ad.name = "HoloAd_" + i;
                ad.transform.SetParent(_root, false);
                float x = -hx + (float)rng.NextDouble() * hx * 2;
                float z = -hz + (float)rng.NextDouble() * hz * 2;
                float y = 5f + (float)rng.NextDouble() * 2.4f;
                ad.transform.localPosition = new Vector3(x, y, z);
                ad.transform.localRotation = Quaternion.Euler(0, (float)rng.NextDouble() * 360, 0);
                ad.transform.localScale = new Vector3(4.5f, 2.2f, 1);
                ad.GetComponent<Renderer>().sharedMaterial = _holo;
                Object.Destroy(ad.GetComponent<Collider>());
            }

            // 管线：沿边贴着墙走
            int pipes = Mathf.Max(4, Mathf.RoundToInt(w / 10f));
            for (int i = 0; i < pipes; i++)
            {
                var p = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                p.name = "Pipe";
                p.transform.SetParent(_root, false);
                p.transform.localPosition = new Vector3(-w * 0.5f + 4f + i * (w - 8f) / Mathf.Max(1, pipes - 1), 7.4f, -d * 0.5f);
                p.transform.localRotation = Quaternion.Euler(90, 0, 0);
                p.transform.localScale = new Vector3(0.35f, 8f, 0.35f);
                p.GetComponent<Renderer>().sharedMaterial = _steel;
                Object.Destroy(p.GetComponent<Collider>());
            }
        }

        /// <summary>
        /// The ceiling is built from downward-facing planes at slightly different heights: deck
        /// 12.46, Z joists 12.44, X joists 12.42, conduits 12.40 and lamp panels 12.39. Overlapping
        /// pieces therefore never share a depth.
        /// </summary>
        void BuildCeiling(MatchMap map)
        {
            float w = Mathf.Max(1, map.ArenaHalfX) * 2;
            float d = Mathf.Max(1, map.ArenaHalfZ) * 2;
            var root = new GameObject("Ceiling").transform;
            root.SetParent(_root, false);

            // 天花板板面，朝下翻转
            Slab(root, "Deck", w, d, new Vector3(0, CeilingHeight, 0), _ceiling);
            // 横梁——每 8 米一根
            for (float z = -map.ArenaHalfZ + 8; z < map.ArenaHalfZ - 0.1f; z += 8)
                Slab(root, "JoistZ", w, 0.55f, new Vector3(0, 12.44f, z), _beam);
            // Joists start 8 in from the negative edge and stop before half−0.1, so none lands on
            // the far edge. A half-size of 40 gives rows at −32…32, nine in each direction. These
            // loops read the raw half-sizes, while w and d above are clamped.
            for (float x = -map.ArenaHalfX + 8; x < map.ArenaHalfX - 0.1f; x += 8)
                Slab(root, "JoistX", 0.38f, d, new Vector3(x, 12.42f, 0), _beam);
            // 线槽发光带——紫青交替
            Slab(root, "ConduitZ0", w, 0.16f, new Vector3(0, 12.4f, -24), _cyan);
            Slab(root, "ConduitZ1", w, 0.16f, new Vector3(0, 12.4f, 24), _magenta);
            Slab(root, "ConduitX0", 0.16f, d, new Vector3(-24, 12.4f, 0), _magenta);
            Slab(root, "ConduitX1", 0.16f, d, new Vector3(24, 12.4f, 0), _cyan);
            // 房间顶部微光板
            for (int i = 0; i < map.Rooms.Count; i++)
            {
                // Each room gets its own emissive material and a panel 28% of its footprint at
                // 12.39. The height is the same whatever the room's layer.
                var r = map.Rooms[i];
                var tint = RoomTint(r.Name);
                var lm = CyberMaterials.Emissive(new Color(tint.r * 0.12f, tint.g * 0.12f, tint.b * 0.12f), tint, 2.2f);
                Slab(root, "LampPanel_" + r.Name, r.SizeX * 0.28f, r.SizeZ * 0.28f, new Vector3(r.Center.x, 12.39f, r.Center.z), lm);
            }
        }

        /// <summary>两条吊装线槽，以及每间房的两盏吊灯。</summary>
        void BuildCeilingKit(MatchMap map)
        {
            // w and d are clamped the same way as in BuildEnvironment, so the tray lengths match
            // the floor.
            float w = Mathf.Max(1, map.ArenaHalfX) * 2, d = Mathf.Max(1, map.ArenaHalfZ) * 2;
            var root = new GameObject("CeilingKit").transform;
            root.SetParent(_root, false);

            // z = ±16 两条线槽，每 8 米一根短吊杆
            for (int s = 0; s < 2; s++)
            {
                // There are two trays at fixed z = ±16, each w−6 long. The glow strip is 0.4
                // shorter and hangs 0.11 below the tray's centre, cyan on the −16 side and magenta
                // on +16.
                float rz = s == 0 ? -16f : 16f;
                Brush(root, "Tray" + s, w - 6f, .16f, .55f, new Vector3(0, TrayHeight, rz), _beam);
                Brush(root, "TrayGlow" + s, w - 6f - 0.4f, .05f, .3f, new Vector3(0, TrayHeight - .11f, rz), s == 0 ? _cyan : _magenta);
                // Rods run from −w/2+4 to w/2−4 inclusive every 8 units, so w = 80 gives 10 rods
                // per tray. The rod is scaled by rodLen/2 because the cylinder primitive is 2
                // tall, and it is centred so it spans TrayHeight to TrayHeight+0.7.
                for (float x = -w * .5f + 4f; x <= w * .5f - 4f; x += 8f)
                {
                    float rodLen = .7f;
                    var rod = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    rod.name = "TrayRod";
                    rod.transform.SetParent(root, false);
                    rod.transform.localPosition = new Vector3(x, TrayHeight + rodLen * .5f, rz);
                    rod.transform.localScale = new Vector3(.05f, rodLen * .5f, .05f);
                    Object.Destroy(rod.GetComponent<Collider>());
                    rod.GetComponent<Renderer>().sharedMaterial = _steel;
                }
            }

            for (int i = 0; i < map.Rooms.Count; i++)
            {
                var r = map.Rooms[i]; var tint = RoomTint(r.Name);
                // Lamps stand on the room's layer base. Layer-0 lamps hang from the tray-rod tops,
                // and every other layer hangs from the main ceiling.
                float floorY = MapMetrics.LayerBase(r.Layer);
                float ceilY = (r.Layer == 0) ? TrayHeight + .7f : CeilingHeight;
                for (int s = 0; s < 2; s++)
                {
                    // Two lamps per room, 9 units either side of the centre along Z.
                    float z = r.Center.z + (s == 0 ? -9f : 9f);
                    AddCeilingLamp(root, new Vector3(r.Center.x, floorY, z), tint, ceilY);
                }
            }
        }

        /// <summary>
        /// The group sits at y 0, and every height inside is computed in absolute terms from
        /// ground.y. The rod runs from the shade's top up to ceilingY, and the shade, rim and tube
        /// stack downward from there at 0.05, 0.17 and 0.26 below.
        /// </summary>
        void AddCeilingLamp(Transform parent, Vector3 ground, Color tint, float ceilingY)
        {
            var g = new GameObject("CeilingLamp").transform;
            g.SetParent(parent, false);
            g.localPosition = new Vector3(ground.x, 0, ground.z);

            // 灯杆从灯罩顶一直通到吊点
            float lampBottom = ground.y + LampHeight + .34f;
            float rodLen = ceilingY - lampBottom;
            var rod = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            rod.name = "Rod";
            rod.transform.SetParent(g, false);
            rod.transform.localPosition = new Vector3(0, lampBottom + rodLen * .5f, 0);
            rod.transform.localScale = new Vector3(.06f, rodLen * .5f, .06f);
            Object.Destroy(rod.GetComponent<Collider>());
            rod.GetComponent<Renderer>().sharedMaterial = _steel;

            Brush(g, "Shade", 1.9f, .10f, .70f, new Vector3(0, lampBottom - .05f, 0), _beam);
            Brush(g, "ShadeRim", 1.7f, .14f, .52f, new Vector3(0, lampBottom - .17f, 0), _beam);
            Brush(g, "Tube", 1.62f, .06f, .40f, new Vector3(0, lampBottom - .26f, 0),
                CyberMaterials.Emissive(new Color(tint.r * .18f, tint.g * .18f, tint.b * .18f), tint, 5f));
        }

        /// <summary>
        /// 房墙压顶：一块略宽的盖板 + 顶上一条沿长边走的发光带。
        /// </summary>
        void BuildWallCaps(MatchMap map)
        {
            // Only RoomWall blockers get a cap. The blocker index i is kept in the name and in the
            // colour choice so caps line up with the Wall bodies from BuildBlockers.
            var root = new GameObject("WallCaps").transform;
            root.SetParent(_root, false);

            for (int i = 0; i < map.Blockers.Count; i++)
            {
                var b = map.Blockers[i];
                if (b.Kind != AabbKind.RoomWall)
                    continue;

                // The same 0.2 minimum footprint as BuildBlockers keeps the cap matched to the
                // wall body underneath.
                float sx = Mathf.Max(0.2f, b.SizeX), sz = Mathf.Max(0.2f, b.SizeZ);
                // 顶面按墙的种类求，不写死
                float h = MapMetrics.TopOf(b, WallHeight, RackHeight);
                var c = b.Center;
                var cap = new GameObject("Cap_" + i).transform;
                cap.SetParent(root, false);
                cap.localPosition = new Vector3(c.x, b.BaseY, c.z);
                // The cap overhangs by 0.08 on each side, and its centre at h+0.15 with thickness
                // 0.3 puts its underside on the wall top at h.
                Brush(cap, "Cap", sx + 0.16f, 0.3f, sz + 0.16f, new Vector3(0, h + 0.15f, 0), _beam);

                // The glow runs along the longer horizontal axis at 92% of that length, just above
                // the cap's top at h+0.30. Its colour alternates by blocker index, so walls that
                // are not adjacent in the list can share a colour.
                bool along = sx >= sz;
                var tint = (i % 2 == 0) ? _cyan : _magenta;
                if (along)
                    Brush(cap, "CapGlow", sx * 0.92f, 0.05f, 0.1f, new Vector3(0, h + 0.31f, 0), tint);
                else
                    Brush(cap, "CapGlow", 0.1f, 0.05f, sz * 0.92f, new Vector3(0, h + 0.31f, 0), tint);
            }
        }

        /// <summary>
        /// The plane is flipped 180° about X so its rendered side faces down. Plane primitives are
        /// 10×10 and single-sided, which is why the scale is 0.1 per unit.
        /// </summary>
        GameObject Slab(Transform parent, string name, float sx, float sz, Vector3 pos, Material mat)
        {
            var o = GameObject.CreatePrimitive(PrimitiveType.Plane);
            o.name = name;
            o.transform.SetParent(parent, false);
            o.transform.localPosition = pos;
            o.transform.localRotation = Quaternion.Euler(180, 0, 0);
            o.transform.localScale = new Vector3(sx * 0.1f, 1, sz * 0.1f);
            Object.Destroy(o.GetComponent<Collider>());
            o.GetComponent<Renderer>().sharedMaterial = mat;
            return o;
        }

        /// <summary>
        /// 标记地板 + 只镶在边上的线槽。
        /// 房间地面的"整块绿"会连同玩家的脚底一起淹掉，所以地面上只留一条线——
        /// 它和墙顶、天花板发的是同色的光(RoomTint)，玩家从哪个角度都认得出自己在哪间房。
        /// </summary>
        void BuildRoomFloors(MatchMap map)
        {
            // A map with no rooms gets no RoomFloors node at all.
            if (map.Rooms.Count == 0) return;
            var root = new GameObject("RoomFloors").transform;
            root.SetParent(_root, false);

            // The tint layer spans 0.004–0.008 and each edge line spans 0.006–0.018, so the lines
            // sit above the fill. edgeTopY is used as both the line's height and its centre.
            const float markTopY = 0.006f;
            const float edgeTopY = 0.012f;
            for (int i = 0; i < map.Rooms.Count; i++)
            {
                var r = map.Rooms[i];
                var tint = RoomTint(r.Name);
                var c = r.Center;
                var g = new GameObject("Room_" + r.Name).transform;
                g.SetParent(root, false);
                // Only Y comes from the room's layer. The children use the room centre directly as
                // local X and Z.
                g.localPosition = new Vector3(0, MapMetrics.LayerBase(r.Layer), 0);

                // 这间的底色：很淡的一层
                Brush(g, "Tint", r.SizeX, 0.004f, r.SizeZ, new Vector3(c.x, markTopY, c.z),
                    CyberMaterials.Transparent(
                        new Color(tint.r, tint.g, tint.b, 0.10f),
                        tint, 0.9f));

                // 四边一圈霓虹线——地面上唯一允许发光的东西
                float hx = r.SizeX * 0.5f - 0.55f, hz = r.SizeZ * 0.5f - 0.55f;
                // The outline is inset 0.55 from the room's edge: a 20×30 room gives hx 9.45 and
                // hz 14.45. The 0.14-wide N/S and W/E lines overlap at the corners, and all four
                // share one emissive material per room.
                var edge = CyberMaterials.Emissive(new Color(tint.r * 0.10f, tint.g * 0.10f, tint.b * 0.10f), tint, 1.8f);
                Brush(g, "EdgeN", hx * 2, edgeTopY, 0.14f, new Vector3(c.x, edgeTopY, c.z + hz), edge);
                Brush(g, "EdgeS", hx * 2, edgeTopY, 0.14f, new Vector3(c.x, edgeTopY, c.z - hz), edge);
                Brush(g, "EdgeW", 0.14f, edgeTopY, hz * 2, new Vector3(c.x - hx, edgeTopY, c.z), edge);
                Brush(g, "EdgeE", 0.14f, edgeTopY, hz * 2, new Vector3(c.x + hx, edgeTopY, c.z), edge);
            }
        }

        /// <summary>
        /// 每个阻挡盒按种类搭出外形；高度未填时按种类取顶面。
        /// </summary>
        void BuildBlockers(MatchMap map)
        {
            // Each blocker becomes one group named by its kind and its index in map.Blockers,
            // positioned at the blocker's centre and BaseY. Each Build* helper then draws upward
            // from local 0.
            var root = new GameObject("Blockers").transform;
            root.SetParent(_root, false);

            for (int i = 0; i < map.Blockers.Count; i++)
            {
                var b = map.Blockers[i];
                var c = b.Center;
                // Footprints are raised to at least 0.2 per side. Height uses b.Height when it is
                // positive and otherwise the kind default from TopOf.
                float sx = Mathf.Max(0.2f, b.SizeX), sz = Mathf.Max(0.2f, b.SizeZ);
                float h = b.Height > 0 ? b.Height : MapMetrics.TopOf(b, WallHeight, RackHeight);
                string objName = (b.Kind == AabbKind.Wall && (sx > 70f || sz > 70f) ? "Wall_" : b.Kind.ToString() + "_") + i;
                var obj = new GameObject(objName);
                obj.transform.SetParent(root, false);
                obj.transform.localPosition = new Vector3(c.x, b.BaseY, c.z);

                // 桌子按 BlockerIndex 找到它对应的桌号
                int tableId = -1;
                // Finds the table whose BlockerIndex equals this index, and the first match wins.
                // If none claims it, tableId stays −1 and is still passed to TableView.
                if (b.Kind == AabbKind.Table)
                    for (int k = 0; k < map.Tables.Count; k++)
                        if (map.Tables[k].BlockerIndex == i) { tableId = map.Tables[k].Id; break; }

                switch (b.Kind)
                {
                    case AabbKind.Table:   BuildTable(obj.transform, sx, sz, h, i, tableId); break;
                    case AabbKind.Chassis: BuildChassis(obj.transform, sx, sz, h, i); break;
                    case AabbKind.Rack:    BuildRack(obj.transform, sx, sz, h, i); break;
                    case AabbKind.Crate:   BuildCrate(obj.transform, sx, sz, h, i); break;
                    case AabbKind.Console: BuildConsole(obj.transform, sx, sz, h, i); break;
                    case AabbKind.Pillar:  BuildPillar(obj.transform, sx, sz, h, i); break;
                    case AabbKind.NestWall:  BuildNestWall(obj.transform, sx, sz, h, i); break;
                    case AabbKind.ShaftWall: BuildNestWall(obj.transform, sx, sz, h, i); break;
                    case AabbKind.RoomWall:  BuildRoomWall(obj.transform, sx, sz, h, i); break;
                    case AabbKind.Cable:   BuildCable(obj.transform, sx, sz, h, i); break;
                    case AabbKind.Rock:    BuildRock(obj.transform, sx, sz, h, i); break;
                    case AabbKind.Floor:   BuildFloorSlab(obj.transform, sx, sz, h, i); break;
                    // Any kind not listed, AabbKind.Wall included, becomes a plain steel box of
                    // the full footprint and height.
                    default:               Brush(obj.transform, "Slab", sx, h, sz, new Vector3(0, h * .5f, 0), _steel); break;
                }
            }
        }

        /// <summary>
        /// The body fills 0…h, and two 0.03 skins cover it: a deck on top (h…h+0.03) and a
        /// ceiling-coloured underside (−0.03…0).
        /// </summary>
        void BuildFloorSlab(Transform root, float sx, float sz, float h, int i)
        {
            Brush(root, "Slab", sx, h, sz, new Vector3(0, h * .5f, 0), _beam);
            Brush(root, "Deck", sx, .03f, sz, new Vector3(0, h + .015f, 0), _deck);
            Brush(root, "Soffit", sx, .03f, sz, new Vector3(0, -.015f, 0), _ceiling);
        }

        /// <summary>
        /// The trim is always 0.9 wide, sits on the −Z face 0.01 proud of it at 72% of the height,
        /// and alternates cyan and magenta by blocker index.
        /// </summary>
        void BuildRack(Transform root, float sx, float sz, float h, int i)
        {
            Brush(root, "Slab", sx, h, sz, new Vector3(0, h * .5f, 0), _steel);
            // 正面贴条——服务器机柜的正面指示灯
            Brush(root, "Trim", .9f, .04f, .02f, new Vector3(0, h * .72f, -sz * .5f - .01f), (i % 2 == 0) ? _cyan : _magenta);
        }

        void BuildTable(Transform root, float sx, float sz, float h, int i, int tableId)
        {
            // 完好：桌腿 + 台面
            var okGo = new GameObject("Intact");
            // Intact and Wreck are both built every time and Wreck starts inactive. TableView
            // receives both transforms and the table id, including −1.
            var tr = okGo.transform;
            okGo.transform.SetParent(root, false);
            // Legs stop at h−0.08, the underside of the 0.08 top centred at h−0.04, with a floor
            // of 0.05 for very low tables. Leg order is (−,−), (−,+), (+,−), (+,+), inset 0.14
            // from the edges.
            float legH = Mathf.Max(.05f, h - .08f);
            float lx = sx * .5f - .14f, lz = sz * .5f - .14f;
            for (int l = 0; l < 4; l++)
                Brush(tr, "Leg" + l, .10f, legH, .10f, new Vector3(l < 2 ? -lx : lx, legH * .5f, l % 2 == 0 ? -lz : lz), _cable);
            Brush(tr, "Top", sx, .08f, sz, new Vector3(0, h - .04f, 0), _plate);
            // Two magenta strips run just above the top, 0.06 in from each Z edge, at 92% of the
            // width.
            Brush(tr, "Edge", sx * .92f, .015f, .02f, new Vector3(0, h + .008f, -sz * .5f + .06f), _magenta);
            Brush(tr, "Edge2", sx * .92f, .015f, .02f, new Vector3(0, h + .008f, sz * .5f - .06f), _magenta);

            // 翻倒残骸：一块歪斜的台面 + 两截断腿，贴地
            var wreckGo = new GameObject("Wreck");
            var wr = wreckGo.transform;
            wreckGo.transform.SetParent(root, false);
            // The wreck pieces lie near the floor at fixed heights whatever h is. Brush returns
            // the GameObject so each tilt is applied after creation.
            Brush(wr, "HalfA", sx * .52f, .08f, sz, new Vector3(-sx * .2f, .07f, 0), _plate).transform.localRotation = Quaternion.Euler(0, 0, 11f);
            Brush(wr, "HalfB", sx * .46f, .08f, sz * .88f, new Vector3(sx * .23f, .06f, .1f), _plate).transform.localRotation = Quaternion.Euler(0, 17f, -9f);
            Brush(wr, "Stump0", .1f, .26f, .1f, new Vector3(-lx, .13f, -lz), _cable);
            Brush(wr, "Stump1", .1f, .34f, .1f, new Vector3(lx, .17f, lz * .9f), _cable).transform.localRotation = Quaternion.Euler(0, 0, 26f);
            Brush(wr, "Warn", sx * .7f, .02f, .05f, new Vector3(0, .02f, sz * .3f), _amber);

            // Deactivated before Bind so the table starts in its intact look.
            wreckGo.SetActive(false);
            root.gameObject.AddComponent<TableView>().Bind(tableId, okGo.transform, wreckGo.transform);
        }

        void BuildChassis(Transform root, float sx, float sz, float h, int i)
        {
            // 机箱主体 + 前面一排指示灯 + 一根侧边导轨
            Brush(root, "Case", sx, h, sz, new Vector3(0, h * .5f, 0), _casing);
            // Four vent strips on the −Z face start at 30% of the height and step by a fixed 0.14,
            // alternating amber and cyan. The cyan rail runs along the +X side at 80% height.
            for (int k = 0; k < 4; k++)
                Brush(root, "Vent" + k, sx * .82f, .03f, .03f, new Vector3(0, h * .3f + k * .14f, -sz * .5f - .015f), (k % 2 == 0) ? _amber : _cyan);
            Brush(root, "Rail", .03f, h * .8f, .03f, new Vector3(sx * .5f + .015f, h * .5f, 0), _cyan);
        }

        // ─── 专供游戏的体素 ───
        // 凡是能用一个盒子搭出来的物件，都自己搭。

        void BuildCrate(Transform root, float sx, float sz, float h, int i)
        {
            // The lid covers 84% of the top, and the steel corners are inset 0.055 and reach 88%
            // of the height.
            Brush(root, "Box", sx, h, sz, new Vector3(0, h * .5f, 0), _crate);
            Brush(root, "Lid", sx * .84f, .025f, sz * .84f, new Vector3(0, h + .012f, 0), _plate);
            // 四角各一根金属棱
            float ex = sx * .5f - .055f, ez = sz * .5f - .055f;
            for (int k = 0; k < 4; k++)
                Brush(root, "Corner" + k, .10f, h * .88f, .10f, new Vector3(k < 2 ? -ex : ex, h * .44f, k % 2 == 0 ? -ez : ez), _steel);
            // 中段一道琥珀色带子，箱子不再是实心暖灰
            Brush(root, "SealA", sx * .78f, .045f, .02f, new Vector3(0, h * .62f, -sz * .5f - .011f), _amber);
            // Amber seals sit on both Z faces at 62% height, 0.011 outside the box so they don't
            // coincide with its faces.
            Brush(root, "SealB", sx * .78f, .045f, .02f, new Vector3(0, h * .62f, sz * .5f + .011f), _amber);
        }

        void BuildConsole(Transform root, float sx, float sz, float h, int i)
        {
            // 操作台：矮基座 + 倾斜的控制面 + 一块发光屏 + 一行指示灯
            Brush(root, "Body", sx, h, sz, new Vector3(0, h * .5f, 0), _console);
            // Deck and Screen are both tilted −20° about X. The screen sits 0.06 higher and
            // further toward −Z so it stays on the face of the deck. Its colour alternates by
            // blocker index.
            Brush(root, "Deck", sx * .94f, .07f, sz * .66f, new Vector3(0, h + .015f, -sz * .10f), _console)
                .transform.localRotation = Quaternion.Euler(-20f, 0, 0);
            Brush(root, "Screen", sx * .80f, .02f, sz * .40f, new Vector3(0, h + .075f, -sz * .22f),
                (i % 2 == 0) ? _magenta : _cyan).transform.localRotation = Quaternion.Euler(-20f, 0, 0);
            // Vent rows sit at fixed heights 0.30, 0.50 and 0.70 whatever the console's height.
            // The three LEDs on the +X side start at 42% height, and only the middle one is amber.
            for (int k = 0; k < 3; k++)
                Brush(root, "Vent" + k, sx * .72f, .028f, .025f, new Vector3(0, .30f + k * .2f, -sz * .5f - .013f), (k % 2 == 0) ? _cyan : _amber);
            for (int k = 0; k < 3; k++)
                Brush(root, "Led" + k, .035f, .035f, .035f, new Vector3(sx * .5f + .018f, h * .42f + k * .22f, sz * .28f), (k == 1) ? _amber : _cyan);
        }

        void BuildPillar(Transform root, float sx, float sz, float h, int i)
        {
            // 承重柱：主体 + 顶盖 + 环形法兰 + 底座。
            Brush(root, "Shaft", sx * .72f, h, sz * .72f, new Vector3(0, h * .5f, 0), _steel);
            // The shaft is 72% of the footprint, with a full-size 0.30 casing base and a 96% cap
            // just under the top. The rings sit at fixed heights 1.3, 2.9 and 4.5, and the amber
            // rail runs up one +X side of the shaft.
            Brush(root, "Base", sx, .30f, sz, new Vector3(0, .15f, 0), _casing);
            Brush(root, "Cap", sx * .96f, .20f, sz * .96f, new Vector3(0, h - .1f, 0), _casing);
            for (int k = 0; k < 3; k++)
                Brush(root, "Ring" + k, sx * .82f, .06f, sz * .82f, new Vector3(0, 1.3f + k * 1.6f, 0), (k % 2 == 0) ? _magenta : _cyan);
            Brush(root, "Rail", .04f, h * .78f, .04f, new Vector3(sx * .37f, h * .5f, 0), _amber);
        }

        /// <summary>
        /// Scales a unit cube to sx×sy×sz around pos, so callers centre Y at half the height to
        /// stand a piece on the origin. It returns the GameObject so callers can rotate it.
        /// Object.Destroy only takes effect later in the frame, so the collider still exists for
        /// the rest of the current Build.
        /// </summary>
        GameObject Brush(Transform parent, string name, float sx, float sy, float sz, Vector3 pos, Material mat)
        {
            var o = GameObject.CreatePrimitive(PrimitiveType.Cube);
            o.name = name;
            o.transform.SetParent(parent, false);
            o.transform.localPosition = pos;
            o.transform.localScale = new Vector3(sx, sy, sz);
            Object.Destroy(o.GetComponent<Collider>()); // 只作外观，碰撞另有提供
            o.GetComponent<Renderer>().sharedMaterial = mat;
            return o;
        }

        // ─── 专供游戏的体素（续）──────────────────────────────────────────────

        void BuildNestWall(Transform root, float sx, float sz, float h, int i)
        {
            // Used for both NestWall and ShaftWall. Strips run along the longer horizontal axis
            // and are mirrored on both long faces.
            Brush(root, "Slab", sx, h, sz, new Vector3(0, h * .5f, 0), _steel);
            bool along = sx >= sz;
            float len = along ? sx : sz, wid = along ? sz : sx;
            // strips = clamp(round(len/2.6), 2, 6). For len 10 that is 4, centred at ((k+0.5)/4 −
            // 0.5)·10 = −3.75, −1.25, 1.25 and 3.75.
            int strips = Mathf.Clamp(Mathf.RoundToInt(len / 2.6f), 2, 6);
            for (int k = 0; k < strips; k++)
            {
                float t = ((k + .5f) / strips - .5f) * len;
                var m = (k % 2 == 0) ? _magenta : _cyan;
                for (int face = 0; face < 2; face++)
                {
                    // The 0.012 offset past half the thickness keeps each strip just outside the
                    // slab face. Strips are 86% of the height, centred at 45%.
                    float off = ((face == 0) ? -1f : 1f) * (wid * .5f + .012f);
                    Vector3 p = along ? new Vector3(t, h * .45f, off) : new Vector3(off, h * .45f, t);
                    Brush(root, "NestStrip" + k + "_" + face, along ? .10f : .02f, h * .86f, along ? .02f : .10f, p, m);
                }
            }
            Brush(root, "NestTop", sx * .98f, .08f, sz * .98f, new Vector3(0, h - .04f, 0), _amber);
        }

        void BuildRoomWall(Transform root, float sx, float sz, float h, int i)
        {
            // The amber top band covers 98% of the footprint, and its top is level with the wall
            // top h.
            Brush(root, "Slab", sx, h, sz, new Vector3(0, h * .5f, 0), _wallPanel);
            bool along = sx >= sz;
            float len = along ? sx : sz, wid = along ? sz : sx;
            Brush(root, "Top", sx * .98f, .07f, sz * .98f, new Vector3(0, h - .035f, 0), _amber);
            // 两面各两道发光槽
            for (int r = 0; r < 2; r++)
            {
                // Two grooves per face, at 34% and 66% of the height: h = 12.4 gives 4.216 and
                // 8.184. The lower is cyan and the upper magenta, each 94% of the wall's length.
                float y = h * (.34f + r * .32f);
                var m = (r % 2 == 0) ? _cyan : _magenta;
                for (int face = 0; face < 2; face++)
                {
                    float off = ((face == 0) ? -1f : 1f) * (wid * .5f + .012f);
                    Vector3 p = along ? new Vector3(0, y, off) : new Vector3(off, y, 0);
                    Brush(root, "Groove" + r + "_" + face, along ? len * .94f : .03f, .05f, along ? .03f : len * .94f, p, m);
                }
            }
        }

        void BuildCable(Transform root, float sx, float sz, float h, int i)
        {
            // The run follows the longer footprint axis. Two side bundles alternate cable and
            // steel by blocker index, and the top bundle is always cable-coloured. The bundles are
            // 0.13 thick, so the stack stops at 0.26 whatever the blocker's height.
            bool along = sx >= sz;
            float len = along ? sx : sz, wid = along ? sz : sx;
            Material m = (i % 2 == 0) ? _cable : _steel;
            CableRun(root, along, len, -0.075f, 0.065f, .13f, m);
            CableRun(root, along, len, 0.075f, 0.065f, .13f, m);
            CableRun(root, along, len, 0f, 0.195f, .13f, _cable);
            // clamps = clamp(round(len/2.4), 2, 6), so len 12 gives 5, spaced at the centres of
            // equal segments just like the nest-wall strips.
            int clamps = Mathf.Clamp(Mathf.RoundToInt(len / 2.4f), 2, 6);
            for (int k = 0; k < clamps; k++)
            {
                float t = ((k + .5f) / clamps - .5f) * len;
                Brush(root, "Clamp" + k, along ? .16f : wid * 1.1f, .06f, along ? wid * 1.1f : .16f,
                    along ? new Vector3(t, .13f, 0) : new Vector3(0, .13f, t), _amber);
            }
            for (int e = 0; e < 2; e++)
            {
                // Junction boxes sit 0.16 in from each end, each with an amber LED on the +side
                // face at wid/2.
                float t = ((e == 0) ? -1f : 1f) * (len * .5f - .16f);
                Brush(root, "Junction" + e, along ? .32f : wid * 1.3f, .26f, along ? wid * 1.3f : .32f,
                    along ? new Vector3(t, .13f, 0) : new Vector3(0, .13f, t), _steel);
                Brush(root, "JunctionLed" + e, along ? .06f : .02f, .05f, along ? .02f : .06f,
                    along ? new Vector3(t, .24f, wid * .5f) : new Vector3(wid * .5f, .24f, t), _amber);
            }
        }

        /// <summary>
        /// The cylinder's axis is Y, so it is turned 90° about Z to lie along X or 90° about X to
        /// lie along Z. Y scale is len/2 because the primitive is 2 tall, and d is used directly as
        /// the diameter.
        /// </summary>
        void CableRun(Transform root, bool alongX, float len, float side, float y, float d, Material mat)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            go.name = "Bundle";
            go.transform.SetParent(root, false);
            go.transform.localPosition = alongX ? new Vector3(0, y, side) : new Vector3(side, y, 0);
            go.transform.localScale = new Vector3(d, len * .5f, d);
            go.transform.localRotation = alongX ? Quaternion.Euler(0, 0, 90) : Quaternion.Euler(90, 0, 0);
            Object.Destroy(go.GetComponent<Collider>());
            go.GetComponent<Renderer>().sharedMaterial = mat;
        }

        void BuildRock(Transform root, float sx, float sz, float h, int i)
        {
            // Blockers 1 unit tall or less count as floor rocks and get two shards and a glowing
            // cap. Taller ones get three shards and a dark cap with a warning bar. The core's yaw
            // is (i·37) % 360, so i = 5 gives 185°.
            bool isFloor = (h <= 1f);
            Brush(root, "Core", sx * .94f, h * .94f, sz * .94f, new Vector3(0, h * .47f, 0), _stone)
                .transform.localRotation = Quaternion.Euler(0f, (i * 37) % 360, 0f);
            // 碎片用 id 做种子随机，跑两遍结果不变
            var r = new System.Random(9187 + i * 131);
            // The seed depends only on the blocker index (i = 2 gives 9449), so a rock looks the
            // same on every Build. Each shard draws five values in a fixed order.
            int shards = isFloor ? 2 : 3;
            for (int k = 0; k < shards; k++)
            {
                // ox and oz fall in [−0.5, 0.5), so shard centres move up to 27.5% of the
                // footprint from the middle. tilt is scaled to at most ±9° about X.
                float ox = ((float)r.NextDouble() - .5f);
                float oz = ((float)r.NextDouble() - .5f);
                float tilt = ((float)r.NextDouble() - .5f);
                float s = .3f + (float)r.NextDouble() * .16f;
                // Shard scale falls in [0.30, 0.46) of the footprint and shard height in 55%–90%
                // of h, so no shard rises above the core.
                float shardH = h * (.55f + (float)r.NextDouble() * .35f);
                Brush(root, "Shard" + k, sx * s, shardH, sz * s,
                    new Vector3(ox * sx * .55f, shardH * .5f, oz * sz * .55f), _stone)
                    .transform.localRotation = Quaternion.Euler(tilt * 18f, (k * 71) % 360, ox * 12f);
            }
            if (isFloor)
            {
                // 地面上的矮岩：金属顶盖 + 青色发光，告诉玩家这不是墙
                Brush(root, "Top", sx * .7f, .025f, sz * .7f, new Vector3(0, h + .012f, 0), _plate);
                Brush(root, "TopGlow", sx * .52f, .014f, sz * .52f, new Vector3(0, h + .028f, 0), _cyan);
            }
            else
            {
                // 高岩：暗色顶盖 + 一道洋红警示条
                Brush(root, "Top", sx * .66f, .02f, sz * .66f, new Vector3(0, h + .008f, 0), _cable);
                Brush(root, "Warn", sx * .74f, .016f, .06f, new Vector3(0, h + .022f, -sz * .26f), _magenta);
            }
        }

        /// <summary>
        /// One running id covers both lists, rat holes first. With 3 rat holes and 2 nest holes,
        /// the nest holes get ids 3 and 4, so HoleView ids depend on this order.
        /// </summary>
        void BuildHoles(MatchMap map)
        {
            var root = new GameObject("Holes").transform;
            root.SetParent(_root, false);
            // Starts at 0 and increases by one per hole across both loops.
            int id = 0;
            for (int i = 0; i < map.RatHoles.Count; i++) BuildOneHole(root, map.RatHoles[i], id++);
            for (int i = 0; i < map.NestHoles.Count; i++) BuildOneHole(root, map.NestHoles[i], id++);
        }

        void BuildOneHole(Transform parent, HoleSpot spot, int id)
        {
            var go = new GameObject("Hole_" + id);
            go.transform.SetParent(parent, false);
            // Each hole is placed at floor level (y 0) at its wall point and turned by its yaw.
            // The pieces below are thin discs stacked along local Z.
            go.transform.localPosition = new Vector3(spot.Wall.x, 0, spot.Wall.z);
            go.transform.localRotation = Quaternion.Euler(0, spot.YawDeg, 0);

            // Nest holes are magenta and every other hole kind is cyan.
            var tint = spot.Kind == HoleKind.Nest ? CyberPalette.Magenta : CyberPalette.Cyan;

            // 洞口：暗底，微弱发光
            var mouth = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            mouth.name = "Mouth";
            mouth.transform.SetParent(go.transform, false);
            // The disc is rotated 90° about X so it faces along local Z and is centred 0.85 up.
            // Its dark base with 0.15 intensity keeps the opening close to black.
            mouth.transform.localPosition = new Vector3(0, 0.85f, -0.04f);
            mouth.transform.localRotation = Quaternion.Euler(90, 0, 0);
            mouth.transform.localScale = new Vector3(1.7f, 0.04f, 1.7f);
            Object.Destroy(mouth.GetComponent<Collider>());
            var mm = mouth.GetComponent<Renderer>();
            mm.sharedMaterial = CyberMaterials.Emissive(new Color(0.01f, 0.01f, 0.015f), tint, 0.15f);

            // 洞口外圈发光环
            var ringObj = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            ringObj.name = "Ring";
            ringObj.transform.SetParent(go.transform, false);
            // Discs of 1.7 (mouth), 2.05 (ring) and 1.55 (plug) diameter sit at −0.04, 0.02 and
            // 0.03 along Z. The ring therefore shows as a 0.175 rim around the mouth, and the plug
            // sits in front of both when shown.
            ringObj.transform.localPosition = new Vector3(0, 0.85f, 0.02f);
            ringObj.transform.localRotation = Quaternion.Euler(90, 0, 0);
            ringObj.transform.localScale = new Vector3(2.05f, 0.012f, 2.05f);
            Object.Destroy(ringObj.GetComponent<Collider>());
            // 两档材质：平时用房色，另一档用琥珀色
            var ringFree = CyberMaterials.Transparent(new Color(tint.r, tint.g, tint.b, 0.35f), tint, 2.2f);
            // ringFree carries the kind tint, magenta for nest holes and cyan otherwise.
            // ringBusy is always amber. HoleView is given both so it can swap between them on
            // the ring renderer.
            var ringBusy = CyberMaterials.Transparent(new Color(1f, 0.62f, 0.12f, 0.55f), CyberPalette.Amber, 2.6f);
            // The ring starts with ringFree. Both materials are new for each hole, and HoleView is
            // given them to switch between.
            ringObj.GetComponent<Renderer>().sharedMaterial = ringFree;

            var plugObj = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            plugObj.name = "CheesePlug";
            plugObj.transform.SetParent(go.transform, false);
            plugObj.transform.localPosition = new Vector3(0, 0.85f, 0.03f);
            plugObj.transform.localRotation = Quaternion.Euler(90, 0, 0);
            plugObj.transform.localScale = new Vector3(1.55f, 0.02f, 1.55f);
            Object.Destroy(plugObj.GetComponent<Collider>());
            var pr = plugObj.GetComponent<Renderer>();
            pr.sharedMaterial = CyberMaterials.Emissive(new Color(0.16f, 0.08f, 0.01f), CyberPalette.Amber, 2.0f);
            // The plug starts hidden, and HoleView receives the plug object itself.
            plugObj.SetActive(false);   // 堵上之前不显示

            // A floor pad 1.1 out along local Z uses the same ringFree material instance as the
            // ring.
            Brush(go.transform, "Pad", 1.6f, 0.012f, 0.12f, new Vector3(0, 0.014f, 1.1f), ringFree);

            // HoleView also receives the mouth renderer, along with the id assigned in BuildHoles.
            var view = go.AddComponent<HoleView>();
            view.Setup(id, spot.Kind, ringObj.GetComponent<Renderer>(), plugObj,
                ringFree, ringBusy, mouth.GetComponent<Renderer>());
        }

        // ═══════════════════════════════════════════ 火箭、道具、虫洞

        void BuildRockets(MatchMap map)
        {
            // Each rocket point becomes a steel body on the ground and a glowing ring and core
            // just above it. Every rocket makes its own transparent ring material.
            var root = new GameObject("Rockets").transform;
            root.SetParent(_root, false);
            for (int i = 0; i < map.Rockets.Count; i++)
            {
                var v = map.Rockets[i];
                var rocket = new GameObject("Rocket_" + i);
                rocket.transform.SetParent(root, false);
                rocket.transform.localPosition = new Vector3(v.x, v.y, v.z);

                var body = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                body.transform.SetParent(rocket.transform, false);
                body.transform.localPosition = new Vector3(0, 1.5f, 0);
                // The cylinder is 2 tall, so Y scale 1.5 centred at 1.5 spans 0 to 3. The ring and
                // core at 3.1 sit just above its top.
                body.transform.localScale = new Vector3(0.42f, 1.5f, 0.42f);
                Object.Destroy(body.GetComponent<Collider>());
                body.GetComponent<Renderer>().sharedMaterial = _steel;

                var ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                ring.transform.SetParent(rocket.transform, false);
                ring.transform.localPosition = new Vector3(0, 3.1f, 0);
                ring.transform.localScale = new Vector3(1.5f, 0.05f, 1.5f);
                Object.Destroy(ring.GetComponent<Collider>());
                ring.GetComponent<Renderer>().sharedMaterial =
                    CyberMaterials.Transparent(new Color(1f, 0.3f, 0.6f, 0.28f), CyberPalette.Magenta, 2.4f);

                var core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                core.transform.SetParent(rocket.transform, false);
                core.transform.localPosition = new Vector3(0, 3.1f, 0);
                core.transform.localScale = Vector3.one * 0.42f;
                Object.Destroy(core.GetComponent<Collider>());
                core.GetComponent<Renderer>().sharedMaterial = _magenta;
            }
        }

        /// <summary>
        /// Each item spot becomes a group at its own position holding a shape for its kind plus a
        /// pickup ring. ItemView receives the spot's list index and kind.
        /// </summary>
        void BuildItems(MatchMap map)
        {
            var root = new GameObject("Items").transform;
            root.SetParent(_root, false);
            for (int i = 0; i < map.ItemSpots.Count; i++)
            {
                var spot = map.ItemSpots[i];
                var item = new GameObject("Item_" + i);
                item.transform.SetParent(root, false);
                // Items stand on their spot's floor; ItemView bobs them from that height.
                item.transform.localPosition = new Vector3(spot.Pos.x, spot.Pos.y, spot.Pos.z);

                Color tint;
                Material mat;
                // Each case sets both tint and mat, and the tint then colours the pickup ring. Any
                // kind not listed falls back to magenta.
                switch (spot.Kind)
                {
                    case ItemKind.Ice:
                        tint = CyberPalette.Cyan;
                        mat = CyberMaterials.Emissive(new Color(0.05f, 0.16f, 0.2f), tint, 2.4f);
                        break;
                    case ItemKind.Firecracker:
                        tint = CyberPalette.Amber;
                        mat = CyberMaterials.Emissive(new Color(0.2f, 0.09f, 0.02f), tint, 2.6f);
                        break;
                    // 老鼠夹：不发光的金属
                    case ItemKind.MouseTrap:
                        tint = new Color(0.85f, 0.85f, 0.90f);
                        mat = _steel;
                        break;
                    case ItemKind.Milk:
                        tint = new Color(1.0f, 0.96f, 0.86f);
                        mat = CyberMaterials.Emissive(new Color(0.22f, 0.21f, 0.18f), tint, 1.4f);
                        break;
                    case ItemKind.Hammer:
                        // 锤子用偏暖的金色，和其他道具区分开
                        tint = new Color(0.98f, 0.74f, 0.34f);
                        mat = CyberMaterials.Emissive(new Color(0.18f, 0.13f, 0.05f), tint, 2.2f);
                        break;
                    default:
                        tint = CyberPalette.Magenta;
                        mat = CyberMaterials.Emissive(new Color(0.14f, 0.03f, 0.1f), tint, 2.2f);
                        break;
                }

                // Ice and Firecracker share a cube turned 45°. MouseTrap and Hammer have their own
                // shapes, and every other kind, Milk included, becomes the bottle.
                if (spot.Kind == ItemKind.Ice || spot.Kind == ItemKind.Firecracker)
                {
                    Brush(item.transform, "Body", .42f, .42f, .42f, new Vector3(0, .28f, 0), mat)
                        .transform.localRotation = Quaternion.Euler(0, 45, 0);
                }
                else if (spot.Kind == ItemKind.MouseTrap)
                {
                    // 金属夹子：两片薄板，中间一根弹簧
                    Brush(item.transform, "JawA", .62f, .06f, .30f, new Vector3(0, .05f, -.18f), mat);
                    Brush(item.transform, "JawB", .62f, .06f, .30f, new Vector3(0, .05f, .18f), mat);
                    Brush(item.transform, "Spring", .10f, .10f, .44f, new Vector3(0, .09f, 0), _cable);
                }
                else if (spot.Kind == ItemKind.Hammer)
                {
                    // 锤子：短柄 + 横放的长方金属头，头顶斜一下，远看不是竖着的棍
                    Brush(item.transform, "Head", .46f, .20f, .22f, new Vector3(0, .36f, 0), mat)
                        .transform.localRotation = Quaternion.Euler(0, 0, 15f);
                    // Head and handle share the same 15° roll so the two stay lined up.
                    Brush(item.transform, "Handle", .07f, .44f, .07f, new Vector3(.06f, .17f, 0), _steel)
                        .transform.localRotation = Quaternion.Euler(0, 0, 15f);
                }
                else
                {
                    // 瓶子：圆柱瓶身 + 凸起瓶盖
                    var body = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    body.name = "Bottle";
                    body.transform.SetParent(item.transform, false);
                    body.transform.localPosition = new Vector3(0, .26f, 0);
                    // The cylinder's Y scale of 0.24 makes the bottle 0.48 tall (0.02–0.50), and
                    // the steel cap at 0.54 sits on top of it.
                    body.transform.localScale = new Vector3(.26f, .24f, .26f);
                    Object.Destroy(body.GetComponent<Collider>());
                    body.GetComponent<Renderer>().sharedMaterial = mat;
                    Brush(item.transform, "Cap", .14f, .08f, .14f, new Vector3(0, .54f, 0), _steel);
                }

                // 地面上的淡色环，告诉玩家"这里能捡"
                var ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                ring.name = "PickupRing";
                ring.transform.SetParent(item.transform, false);
                ring.transform.localPosition = new Vector3(0, .012f, 0);
                // A 1.05-wide disc 0.006 thick just above the floor, in a transparent version of
                // the item's tint at alpha 0.22.
                ring.transform.localScale = new Vector3(1.05f, .006f, 1.05f);
                Object.Destroy(ring.GetComponent<Collider>());
                ring.GetComponent<Renderer>().sharedMaterial =
                    CyberMaterials.Transparent(new Color(tint.r, tint.g, tint.b, 0.22f), tint, 2.0f);

                // ItemView is handed the item's own root transform, which holds every piece above.
                var view = item.AddComponent<ItemView>();
                view.Setup(i, spot.Kind, item.transform);
            }
        }

        void BuildRift(MatchMap map)
        {
            // 墙上的虫洞：一片等离子面 + 钢框 + 顶上一束线缆，只作外观，不带碰撞。
            var holder = new GameObject("WallRift");
            // The rift is built on every map at RiftPos and RiftYaw, and unlike other features it
            // is never skipped.
            holder.transform.SetParent(_root, false);
            holder.transform.localPosition = new Vector3(map.RiftPos.x, map.RiftPos.y, map.RiftPos.z);
            holder.transform.localRotation = Quaternion.Euler(0, map.RiftYaw, 0);

            // 主体：等离子面片
            var core = GameObject.CreatePrimitive(PrimitiveType.Quad);
            core.name = "RiftPlasma";
            core.transform.SetParent(holder.transform, false);
            // The 2.6×4.4 plasma quad spans 0 to 4.4 in height and ±1.3 across.
            core.transform.localPosition = new Vector3(0, 2.2f, 0);
            core.transform.localScale = new Vector3(2.6f, 4.4f, 1f);
            Object.Destroy(core.GetComponent<Collider>());
            core.GetComponent<Renderer>().sharedMaterial = _plasma;

            // 四条边框：两根立柱 + 上下横档
            for (int i = 0; i < 4; i++)
            {
                var edge = GameObject.CreatePrimitive(PrimitiveType.Cube);
                edge.name = "RiftFrame_" + i;
                edge.transform.SetParent(holder.transform, false);
                // Indices 0 and 1 are posts 0.22 wide and 5 tall at x ±1.5, spanning 0…5. Indices
                // 2 and 3 are 3.2-wide bars at heights 4.9 and 0.1. The posts' inner faces at
                // ±1.39 sit just outside the plasma's ±1.3.
                float hw = (i < 2) ? 0.22f : 3.2f;
                float hh = (i < 2) ? 5.0f : 0.22f;
                edge.transform.localPosition = (i < 2)
                    ? new Vector3((i == 0 ? -1.5f : 1.5f), 2.5f, 0f)
                    : new Vector3(0, (i == 2 ? 4.9f : 0.1f), 0f);
                edge.transform.localScale = new Vector3(hw, hh, 0.26f);
                Object.Destroy(edge.GetComponent<Collider>());
                edge.GetComponent<Renderer>().sharedMaterial = _steel;
            }

            // 多组线束装饰
            for (int i = 0; i < 6; i++)
            {
                var cable = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                cable.name = "RiftCable_" + i;
                cable.transform.SetParent(holder.transform, false);
                // Six cables spread from x −1.2 to 1.2 in steps of 0.48, alternating between
                // heights 4.4 and 4.65, 0.2 toward local −Z. Each one's tilt and yaw grow with its
                // index.
                cable.transform.localPosition = new Vector3(-1.2f + i * 0.48f, 4.4f + (i % 2) * 0.25f, -0.2f);
                cable.transform.localRotation = Quaternion.Euler(20f + i * 7f, i * 31f, 0);
                cable.transform.localScale = new Vector3(0.07f, 0.55f, 0.07f);
                Object.Destroy(cable.GetComponent<Collider>());
                cable.GetComponent<Renderer>().sharedMaterial = _cable;
            }
        }

        /// <summary>
        /// 每扇门：门框、门槛、两扇门叶和两面门楣灯。
        /// 门洞的位置、高度和尺寸都来自 <see cref="DoorSpot"/>。
        /// </summary>
        void BuildDoors(MatchMap map)
        {
            // A map with no doors gets no Doors node.
            if (map.Doors.Count == 0) return;
            var root = new GameObject("Doors").transform;
            root.SetParent(_root, false);

            for (int i = 0; i < map.Doors.Count; i++)
            {
                var d = map.Doors[i];
                var hold = new GameObject("Door_" + i);
                hold.transform.SetParent(root, false);
                hold.transform.localPosition = new Vector3(d.Center.x, 0, d.Center.z);
                // Doors are turned so that local X always runs across the opening. free is the
                // opening's width and wall the wall's thickness, whichever map axis the door lies
                // on.
                hold.transform.localRotation = Quaternion.Euler(0, d.AlongX ? 0 : 90, 0);

                float free = d.AlongX ? d.SizeX : d.SizeZ;
                float wall = d.AlongX ? d.SizeZ : d.SizeX;
                float h = d.Height;
                // The frame is a fixed 3.6 tall, and the lintel fills from the opening height h up
                // to it. h = 2.8 gives a lintel 0.8 tall centred at 3.2.
                const float frameH = 3.6f;

                // 门框两根立柱 + 洞口上方的过梁
                for (int s = 0; s < 2; s++)
                {
                    // The posts' centres sit on the opening's edges at ±free/2, each 2% thicker
                    // than the wall.
                    float off = ((s == 0) ? -1f : 1f) * (free * .5f);
                    Brush(hold.transform, "Post" + s, .16f, frameH, wall * 1.02f, new Vector3(off, frameH * .5f, 0), _doorFrame);
                }
                Brush(hold.transform, "Lintel", free + .32f, frameH - h, wall * 1.02f,
                    new Vector3(0, (frameH + h) * .5f, 0), _doorFrame);
                // 门槛上一道金色警示线，玩家走近时能看清"这里有门"
                Brush(hold.transform, "Threshold", free, .02f, wall * .7f, new Vector3(0, .014f, 0), _amber);

                // 门叶：左右两扇，合起来填满洞口
                var leaves = new Transform[2];
                for (int li = 0; li < 2; li++)
                {
                    var leaf = new GameObject("Leaf" + li);
                    leaf.transform.SetParent(hold.transform, false);
                    // Each leaf group is centred at ±free/4 and holds a panel 0.02 narrower than
                    // half the opening. For free = 2 that puts leaves at ±0.5, each 0.98 wide.
                    leaf.transform.localPosition = new Vector3(((li == 0) ? -1f : 1f) * (free * .25f), 0, 0);
                    leaves[li] = leaf.transform;
                    // 本体
                    Brush(leaf.transform, "Panel", free * .5f - .02f, h - .02f, wall * .6f,
                        new Vector3(0, (h - .02f) * .5f, 0), _doorLeaf);
                    // 两面各两道青色装饰条
                    for (int r = 0; r < 2; r++)
                    {
                        float y = h * (.32f + r * .30f);
                        for (int face = 0; face < 2; face++)
                        {
                            // Strips sit 0.012 outside each face of the 0.6·wall-thick panel, at
                            // 32% and 62% of the opening's height.
                            float off = ((face == 0) ? -1f : 1f) * (wall * .3f + .012f);
                            Brush(leaf.transform, "Strip" + r + "_" + face, free * .5f - .14f, .05f, .02f,
                                new Vector3(0, y, off), _cyan);
                        }
                    }
                }

                // 门楣灯：每面一条，按门的状态换色
                var lamps = new Renderer[2];
                for (int l = 0; l < 2; l++)
                {
                    // One lamp per wall face, 0.2 above the opening, placed just past half the
                    // wall thickness so it stays outside the frame posts. It starts with the
                    // shared cyan material.
                    float off = ((l == 0) ? -1f : 1f) * (wall * .51f + .02f);
                    var lamp = Brush(hold.transform, "Lamp" + l, 1.0f, .09f, .04f,
                        new Vector3(0, h + .2f, off), _cyan);
                    lamps[l] = lamp.GetComponent<Renderer>();
                }

                var view = hold.AddComponent<DoorView>();
                // DoorView gets the leaves, half the opening width, both lamp renderers and three
                // new emissive materials in the order cyan, magenta, amber.
                view.Setup(i, leaves, free * .5f, lamps,
                    CyberMaterials.Emissive(new Color(0.02f, 0.09f, 0.10f), CyberPalette.Cyan, 4.5f),
                    CyberMaterials.Emissive(new Color(0.10f, 0.02f, 0.06f), CyberPalette.Magenta, 4.5f),
                    CyberMaterials.Emissive(new Color(0.12f, 0.07f, 0.01f), CyberPalette.Amber, 5.5f));
            }
        }

        // ═══════════════════════════════════════════ 灯光

        void BuildLights(MatchMap map)
        {
            // 主光：冷色平行光，不投影。
            var dir = new GameObject("DirKey").AddComponent<Light>();
            // The directional light is parented to the Arena but its rotation is set in world
            // space. Its parent's rotation therefore does not change where the light points.
            dir.transform.SetParent(_root, false);
            dir.type = LightType.Directional;
            dir.color = new Color(0.45f, 0.55f, 0.85f);
            dir.intensity = 0.55f;
            dir.transform.rotation = Quaternion.Euler(52f, -34f, 0f);
            dir.shadows = LightShadows.None;

            // 每间房中央吊一盏点光，颜色取当间自己的色相。
            if (map.Rooms.Count > 0)
            {
                // With rooms present, each room gets one point light at its centre at a fixed
                // height of 5.5, whatever its layer, and the method returns before the fallback
                // lights.
                for (int i = 0; i < map.Rooms.Count; i++)
                {
                    var r = map.Rooms[i];
                    var tint = RoomTint(r.Name);
                    AddPointLight(new Vector3(r.Center.x, 5.5f, r.Center.z), tint, 30f, 6.2f);
                }
                return;
            }
            // Used only when the map has no rooms: four fixed lights at set positions, two magenta
            // and two cyan.
            AddPointLight(new Vector3(-24, 5.5f, 22), CyberPalette.Magenta, 26f, 6.5f);
            AddPointLight(new Vector3(24, 5.5f, 18), CyberPalette.Cyan, 24f, 6.0f);
            AddPointLight(new Vector3(0, 6, -18), CyberPalette.Cyan, 22f, 5.0f);
            AddPointLight(new Vector3(0, 4.5f, 30), CyberPalette.Magenta, 18f, 4.5f);
        }

        /// <summary>
        /// Creates a named child of the Arena root at a local position, with shadows off like the
        /// directional light.
        /// </summary>
        void AddPointLight(Vector3 pos, Color color, float range, float intensity)
        {
            var lo = new GameObject("PointLight");
            lo.transform.SetParent(_root, false);
            lo.transform.localPosition = pos;
            var l = lo.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = color;
            l.range = range;
            l.intensity = intensity;
            l.shadows = LightShadows.None;
        }
    }
}

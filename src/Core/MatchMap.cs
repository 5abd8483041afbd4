/*
 * Describes a match level as plain lists: collision boxes, breakable tables, named rooms, doors,
 * spawn and hole positions, item spots, a nest rectangle and an elevator definition.
 * CreateBlockout builds the two-floor layout by running CreateLowerBlockout and then
 * BuildUpperFloor on the same instance, so each list holds ground-floor entries before upper-floor
 * ones. Geometry goes through AddBlock, AddBlockAt and AddTable, which append to Blockers.
 * AddTable also records the new box's index so TableOver can find it again. TableOver, IsInNest
 * and RoomNameAt only read this data.
 */
using System;
using DorraVel.Common;
using System.Collections.Generic;

namespace DorraVel.Core
{
    public sealed class MatchMap
    {
        public string Name = "CyberDrain_Sector7";

        /// <summary>
        /// Holds walls, props, slabs and tables alike. TableBlock.BlockerIndex points into this
        /// list, so removing or reordering entries after tables exist would send tables to the
        /// wrong boxes.
        /// </summary>
        public readonly List<Aabb> Blockers = new List<Aabb>();
        public readonly List<TableBlock> Tables = new List<TableBlock>();
        public readonly List<RoomDef> Rooms = new List<RoomDef>();
        public readonly List<DoorSpot> Doors = new List<DoorSpot>();

        public readonly List<V3> RatSpawns = new List<V3>();
        public readonly List<HoleSpot> RatHoles = new List<HoleSpot>();
        public readonly List<HoleSpot> NestHoles = new List<HoleSpot>();
        public readonly List<V3> CheeseSpawns = new List<V3>();
        public readonly List<V3> Rockets = new List<V3>();
        public readonly List<V3> ExpCakeSpawns = new List<V3>();
        public readonly List<ItemSpot> ItemSpots = new List<ItemSpot>();

        public V3 NestCenter;
        public float NestHalfX;
        public float NestHalfZ;
        public V3 CatSpawn;
        public V3 RiftPos;
        public float RiftYaw;

        public float ArenaHalfX = 40;
        public float ArenaHalfZ = 40;
        public float GroundY;

        public ElevatorDef Elevator;

        /// <summary>
        /// Shaft placement shared by BuildUpperFloor's walls and floor hole and by the ground-floor
        /// milk spot on ElevatorZ.
        /// </summary>
        public const float ElevatorX = -33f;
        public const float ElevatorZ = 26f;
        public const float ElevatorInnerHalf = 2f;
        public const float ElevatorWall = 0.3f;

        /// <summary>
        /// Scans Tables in order and returns the first intact one whose box holds p, or null.
        /// Tables whose BlockerIndex falls outside Blockers are skipped instead of throwing.
        /// </summary>
        public TableBlock TableOver(V3 p)
        {
            for (int i = 0; i < Tables.Count; i++)
            {
                TableBlock t = Tables[i];
                if (t.Broken) continue;
                if (t.BlockerIndex < 0 || t.BlockerIndex >= Blockers.Count) continue;
                Aabb b = Blockers[t.BlockerIndex];
                // The height band includes the base and ends 0.05 below the top. For a box with
                // base 0 and height 0.8, any p.y of 0.75 or more is rejected, so a point resting
                // on the tabletop is not inside.
                if (p.y >= b.BaseY + b.Height - 0.05f) continue;
                if (p.y < b.BaseY) continue;
                if (b.Contains(p, 0f)) return t;
            }
            return null;
        }

        public bool IsInNest(V3 p)
        {
            // A zero or negative half-extent means no nest was set up, so every point is outside.
            if (NestHalfX <= 0f || NestHalfZ <= 0f) return false;
            // Inclusive XZ rectangle that ignores height, so a point on the upper floor above the
            // nest also counts. With center (-34.2, -35.7) and halves 5.8 and 4.3, it spans x -40
            // to -28.4 and z -40 to -31.4.
            return Math.Abs(p.x - NestCenter.x) <= NestHalfX && Math.Abs(p.z - NestCenter.z) <= NestHalfZ;
        }

        public string RoomNameAt(V3 p)
        {
            // Returns the first room in Rooms order on the same layer that contains p. A point in
            // no room, such as the ±0.4 strips under the lower cross walls, gives an empty string.
            int layer = MapMetrics.LayerOf(p.y);
            for (int i = 0; i < Rooms.Count; i++)
            {
                if (Rooms[i].Layer == layer && Rooms[i].Contains(p)) return Rooms[i].Name;
            }
            return string.Empty;
        }

        public static MatchMap CreateBlockout()
        {
            // BuildUpperFloor reads this map's arena half sizes and appends after the ground
            // entries, so those entries keep the lower list indices.
            MatchMap m = CreateLowerBlockout();
            BuildUpperFloor(m);
            return m;
        }

        /// <summary>
        /// Builds the ground floor only: the 80-by-80 arena split into four rooms, plus props,
        /// nest, spawns, holes and item spots. Elevator is left unassigned.
        /// </summary>
        public static MatchMap CreateLowerBlockout()
        {
            MatchMap m = new MatchMap();
            m.Name = "DorraVel_Quarters";

            float hx = m.ArenaHalfX;
            float hz = m.ArenaHalfZ;
            const float wt = 1f;

            // Perimeter slabs one unit thick just outside the ±40 edges. The two z-side slabs
            // reach ±41 in x, which closes the corners.
            m.Blockers.Add(new Aabb(-hx - wt, -hz - wt, hx + wt, -hz));
            m.Blockers.Add(new Aabb(-hx - wt, hz, hx + wt, hz + wt));
            m.Blockers.Add(new Aabb(-hx - wt, -hz, -hx, hz));
            m.Blockers.Add(new Aabb(hx, -hz, hx + wt, hz));

            // The pillar covers the junction of the cross walls. Each wall line has two segments
            // with a 2.4 gap. At x = 0, the segment at z 6.8 and 12 long spans 0.8 to 12.8. The
            // segment at 27.6 and 24.8 long spans 15.2 to 40. That leaves z 12.8 to 15.2 open
            // around the door at 14.
            AddBlock(m, 0f, 0f, 1.6f, 1.6f, 6f, AabbKind.Pillar);
            AddBlock(m, 0f, 6.8f, 0.8f, 12f, 3.6f, AabbKind.RoomWall);
            AddBlock(m, 0f, 27.6f, 0.8f, 24.8f, 3.6f, AabbKind.RoomWall);
            AddBlock(m, 0f, -6.8f, 0.8f, 12f, 3.6f, AabbKind.RoomWall);
            AddBlock(m, 0f, -27.6f, 0.8f, 24.8f, 3.6f, AabbKind.RoomWall);
            AddBlock(m, 6.8f, 0f, 12f, 0.8f, 3.6f, AabbKind.RoomWall);
            AddBlock(m, 27.6f, 0f, 24.8f, 0.8f, 3.6f, AabbKind.RoomWall);
            AddBlock(m, -6.8f, 0f, 12f, 0.8f, 3.6f, AabbKind.RoomWall);
            AddBlock(m, -27.6f, 0f, 24.8f, 0.8f, 3.6f, AabbKind.RoomWall);

            // Each door fills one gap, 0.8 deep by 2.4 wide, and names the two rooms it joins.
            // Taken together, the four doors link the rooms in a ring.
            m.Doors.Add(new DoorSpot(0f, 14f, 0.8f, 2.4f, 3.2f, "大厅", "控制室"));
            m.Doors.Add(new DoorSpot(14f, 0f, 2.4f, 0.8f, 3.2f, "控制室", "电房"));
            m.Doors.Add(new DoorSpot(0f, -14f, 0.8f, 2.4f, 3.2f, "电房", "杂物间"));
            m.Doors.Add(new DoorSpot(-14f, 0f, 2.4f, 0.8f, 3.2f, "杂物间", "大厅"));

            // Room edges stop 0.4 short of x = 0 and z = 0, half the cross-wall thickness. They
            // pass no layer argument, unlike the upper room.
            m.Rooms.Add(new RoomDef("大厅", -hx, 0.4f, -0.4f, hz));
            m.Rooms.Add(new RoomDef("控制室", 0.4f, 0.4f, hx, hz));
            m.Rooms.Add(new RoomDef("电房", 0.4f, -hz, hx, -0.4f));
            m.Rooms.Add(new RoomDef("杂物间", -hx, -hz, -0.4f, -0.4f));

            AddTable(m, -12f, 9f, 3f, 1.6f);
            AddTable(m, -25f, 22f, 3f, 1.6f);
            AddTable(m, -9f, 31f, 3f, 1.6f);

            AddBlock(m, -31f, 13f, 1.8f, 1.8f, 1.1f, AabbKind.Chassis);
            AddBlock(m, -17f, 19f, 1.8f, 1.8f, 1.1f, AabbKind.Chassis);
            AddBlock(m, -36f, 31f, 1.8f, 1.8f, 1.1f, AabbKind.Chassis);

            AddBlock(m, 10f, 8f, 3.2f, 2.4f, 4.2f, AabbKind.Rack);
            AddBlock(m, 10f, 17f, 3.2f, 2.4f, 4.2f, AabbKind.Rack);
            AddBlock(m, 10f, 26f, 3.2f, 2.4f, 4.2f, AabbKind.Rack);
            AddBlock(m, 27f, 11f, 3.2f, 2.4f, 4.2f, AabbKind.Rack);
            AddBlock(m, 27f, 24f, 3.2f, 2.4f, 4.2f, AabbKind.Rack);
            AddBlock(m, 10f, -10f, 3.2f, 2.4f, 4.2f, AabbKind.Rack);
            AddBlock(m, 10f, -34f, 3.2f, 2.4f, 4.2f, AabbKind.Rack);
            AddBlock(m, 20f, -8f, 3.2f, 2.4f, 4.2f, AabbKind.Rack);

            AddBlock(m, 12f, -17f, 14f, 0.32f, 0.28f, AabbKind.Cable);
            AddBlock(m, 12f, -21f, 14f, 0.32f, 0.28f, AabbKind.Cable);
            AddBlock(m, 12f, -25f, 14f, 0.32f, 0.28f, AabbKind.Cable);
            AddBlock(m, 12f, -29f, 14f, 0.32f, 0.28f, AabbKind.Cable);
            AddBlock(m, 24f, -23f, 0.32f, 14f, 0.28f, AabbKind.Cable);
            AddBlock(m, 27f, -23f, 0.32f, 14f, 0.28f, AabbKind.Cable);
            AddBlock(m, 33f, -23f, 0.32f, 14f, 0.28f, AabbKind.Cable);
            AddBlock(m, 36f, -23f, 0.32f, 14f, 0.28f, AabbKind.Cable);

            AddBlock(m, -6f, -8f, 2.4f, 1.8f, 2.6f, AabbKind.Rock);
            AddBlock(m, -11f, -5f, 1.4f, 1.4f, 0.7f, AabbKind.Rock);
            AddBlock(m, -17f, -8f, 2.8f, 2.2f, 2.6f, AabbKind.Rock);
            AddBlock(m, -25f, -6f, 1.8f, 1.8f, 1.8f, AabbKind.Rock);
            AddBlock(m, -6f, -17f, 2f, 2f, 0.7f, AabbKind.Rock);
            AddBlock(m, -12f, -15f, 1.6f, 1.6f, 0.7f, AabbKind.Rock);
            AddBlock(m, -21f, -18f, 2.6f, 2f, 2.6f, AabbKind.Rock);
            AddBlock(m, -7f, -25f, 2.2f, 2.2f, 1.8f, AabbKind.Rock);
            AddBlock(m, -17f, -27f, 1.8f, 1.8f, 0.7f, AabbKind.Rock);
            AddBlock(m, -25f, -27f, 2.4f, 1.8f, 2.6f, AabbKind.Rock);
            AddBlock(m, -10f, -35f, 2f, 2f, 0.7f, AabbKind.Rock);
            AddBlock(m, -19f, -34f, 2.4f, 2f, 1.8f, AabbKind.Rock);

            AddBlock(m, -14f, -11f, 1.1f, 1.1f, 6f, AabbKind.Pillar);
            AddBlock(m, -27f, -14f, 1.1f, 1.1f, 6f, AabbKind.Pillar);
            AddBlock(m, -14f, -21f, 1.1f, 1.1f, 6f, AabbKind.Pillar);
            AddBlock(m, -27f, -22f, 1.1f, 1.1f, 6f, AabbKind.Pillar);
            AddBlock(m, -8f, -31f, 1.1f, 1.1f, 6f, AabbKind.Pillar);
            AddBlock(m, -21f, -31f, 1.1f, 1.1f, 6f, AabbKind.Pillar);

            // These walls' inner faces sit at z -31.4 and x -28.4, matching the nest rectangle's
            // edges. The arena walls bound the other two sides, and the rat spawns below lie
            // inside.
            AddBlock(m, -34.2f, -31f, 11.6f, 0.8f, 9f, AabbKind.NestWall);
            AddBlock(m, -28f, -35.7f, 0.8f, 8.6f, 9f, AabbKind.NestWall);
            m.NestCenter = new V3(-34.2f, 0f, -35.7f);
            m.NestHalfX = 5.8f;
            m.NestHalfZ = 4.3f;

            m.CatSpawn = new V3(-20f, 0f, 18f);
            m.RatSpawns.Add(new V3(-37f, 0f, -35.7f));
            m.RatSpawns.Add(new V3(-35.5f, 0f, -35.7f));
            m.RatSpawns.Add(new V3(-33f, 0f, -35.7f));
            m.RatSpawns.Add(new V3(-31f, 0f, -35.7f));

            // Field holes sit on the arena edges. Their last two values are a unit axis pointing
            // back inward, e.g. (1, 0) on x = -40.
            m.RatHoles.Add(new HoleSpot(-40f, -20f, 1f, 0f, HoleKind.Field));
            m.RatHoles.Add(new HoleSpot(-40f, 20f, 1f, 0f, HoleKind.Field));
            m.RatHoles.Add(new HoleSpot(40f, -20f, -1f, 0f, HoleKind.Field));
            m.RatHoles.Add(new HoleSpot(40f, 20f, -1f, 0f, HoleKind.Field));
            m.RatHoles.Add(new HoleSpot(-16f, -40f, 0f, 1f, HoleKind.Field));
            m.RatHoles.Add(new HoleSpot(16f, -40f, 0f, 1f, HoleKind.Field));
            m.RatHoles.Add(new HoleSpot(-16f, 40f, 0f, -1f, HoleKind.Field));
            m.RatHoles.Add(new HoleSpot(16f, 40f, 0f, -1f, HoleKind.Field));

            m.NestHoles.Add(new HoleSpot(-37f, -40f, 0f, 1f, HoleKind.Nest));
            m.NestHoles.Add(new HoleSpot(-31f, -40f, 0f, 1f, HoleKind.Nest));
            m.NestHoles.Add(new HoleSpot(-40f, -36f, 1f, 0f, HoleKind.Nest));
            m.NestHoles.Add(new HoleSpot(-40f, -33f, 1f, 0f, HoleKind.Nest));
            // This hole lies on the nest wall's inner face at z -31.4, with its axis (0, -1)
            // pointing into the nest.
            m.NestHoles.Add(new HoleSpot(-34.2f, -31.4f, 0f, -1f, HoleKind.Nest));

            m.CheeseSpawns.Add(new V3(-28f, 0f, 33f));
            m.CheeseSpawns.Add(new V3(-7f, 0f, 12f));
            m.CheeseSpawns.Add(new V3(21f, 0f, 33f));
            m.CheeseSpawns.Add(new V3(21f, 0f, -36f));
            m.CheeseSpawns.Add(new V3(-35f, 0f, -20f));

            m.Rockets.Add(new V3(-36f, 0f, 10f));
            m.Rockets.Add(new V3(-26f, 0f, 36f));
            m.Rockets.Add(new V3(6f, 0f, 36f));
            m.Rockets.Add(new V3(36f, 0f, 36f));
            m.Rockets.Add(new V3(36f, 0f, -36f));
            m.Rockets.Add(new V3(-6f, 0f, -36f));

            m.ExpCakeSpawns.Add(new V3(-34f, 0f, 4f));
            m.ExpCakeSpawns.Add(new V3(34f, 0f, 4f));
            m.ExpCakeSpawns.Add(new V3(34f, 0f, -32f));
            m.ExpCakeSpawns.Add(new V3(-34f, 0f, -24f));
            m.ExpCakeSpawns.Add(new V3(16f, 0f, -34f));

            m.ItemSpots.Add(new ItemSpot(-18f, 5f, ItemKind.Ice));
            m.ItemSpots.Add(new ItemSpot(18f, 5f, ItemKind.Ice));
            m.ItemSpots.Add(new ItemSpot(18f, -12f, ItemKind.Ice));
            m.ItemSpots.Add(new ItemSpot(-3f, -34f, ItemKind.Ice));
            m.ItemSpots.Add(new ItemSpot(-32f, 18f, ItemKind.Firecracker));
            m.ItemSpots.Add(new ItemSpot(32f, 18f, ItemKind.Firecracker));
            m.ItemSpots.Add(new ItemSpot(32f, -12f, ItemKind.Firecracker));
            m.ItemSpots.Add(new ItemSpot(-32f, -10f, ItemKind.Firecracker));
            m.ItemSpots.Add(new ItemSpot(-3f, 20f, ItemKind.MouseTrap));
            m.ItemSpots.Add(new ItemSpot(3f, -20f, ItemKind.MouseTrap));
            m.ItemSpots.Add(new ItemSpot(-3f, -8f, ItemKind.InvisibilityDrink));
            m.ItemSpots.Add(new ItemSpot(-38f, ElevatorZ, ItemKind.Milk));
            m.ItemSpots.Add(new ItemSpot(38f, 12f, ItemKind.Milk));
            m.ItemSpots.Add(new ItemSpot(-38f, -14f, ItemKind.Hammer));
            m.ItemSpots.Add(new ItemSpot(38f, -28f, ItemKind.Hammer));
            m.ItemSpots.Add(new ItemSpot(-3f, 27f, ItemKind.Hammer));

            m.RiftPos = new V3(24f, 0f, -36f);
            m.RiftYaw = 0f;
            return m;
        }

        /// <summary>
        /// Adds the second floor to m: the elevator definition, a walled shaft, a floor slab with a
        /// hole over the shaft, props on that floor, and upper spawns. It reads the arena half
        /// sizes from m.
        /// </summary>
        private static void BuildUpperFloor(MatchMap m)
        {
            float hx = m.ArenaHalfX;
            float hz = m.ArenaHalfZ;
            const float floorY = 6.2f;

            float sx = ElevatorX;
            float sz = ElevatorZ;
            float half = ElevatorInnerHalf;
            float wall = ElevatorWall;

            // With center (-33, 26), inner half 2 and wall 0.3, the shaft's outer bounds are x
            // -35.3 to -30.7 and z 23.7 to 28.3.
            float sMinX = sx - half - wall;
            float sMaxX = sx + half + wall;
            float sMinZ = sz - half - wall;
            float sMaxZ = sz + half + wall;

            // The car is 3.8 square inside a 4.0 inner shaft, leaving 0.1 clearance on each side.
            // It spans from ground level up to floorY.
            m.Elevator = new ElevatorDef
            {
                Center = new V3(sx, 0f, sz),
                SizeX = 3.8f,
                SizeZ = 3.8f,
                BottomY = 0f,
                TopY = floorY,
                Speed = MatchRules.ElevatorSpeed,
            };

            // Shaft walls rise to 5.9, the underside of the 0.3-thick slab. Each spans the full
            // 4.6 outer width, except on the +x side.
            float wallH = floorY - ElevatorWall;
            float wallSizeX = sMaxX - sMinX;
            float wallSizeZ = sMaxZ - sMinZ;
            AddBlock(m, sx, sMaxZ - wall * 0.5f, wallSizeX, wall, wallH, AabbKind.ShaftWall);
            AddBlock(m, sx, sMinZ + wall * 0.5f, wallSizeX, wall, wallH, AabbKind.ShaftWall);
            AddBlock(m, sMinX + wall * 0.5f, sz, wall, wallSizeZ, wallH, AabbKind.ShaftWall);
            // The +x side is two 1.1-long pieces centered 1.75 either side of z 26. They cover
            // 23.7 to 24.8 and 27.2 to 28.3, leaving a 2.4-wide opening that matches the door
            // width.
            AddBlock(m, sMaxX - wall * 0.5f, sz - 1.75f, wall, 1.1f, wallH, AabbKind.ShaftWall);
            AddBlock(m, sMaxX - wall * 0.5f, sz + 1.75f, wall, 1.1f, wallH, AabbKind.ShaftWall);

            // Four slabs, 0.3 thick with tops at 6.2, cover the floor except the shaft footprint.
            // North runs z 28.3 to 40 and south z -40 to 23.7, both full width. West (x -40 to
            // -35.3) and east (x -30.7 to 40) fill the strip between them.
            const float slabY = floorY - ElevatorWall;
            AddBlockAt(m, 0f, (sMaxZ + hz) * 0.5f, 2f * hx, hz - sMaxZ, slabY, ElevatorWall, AabbKind.Floor);
            AddBlockAt(m, 0f, (sMinZ - hz) * 0.5f, 2f * hx, sMinZ + hz, slabY, ElevatorWall, AabbKind.Floor);
            AddBlockAt(m, (sMinX - hx) * 0.5f, sz, sMinX + hx, wallSizeZ, slabY, ElevatorWall, AabbKind.Floor);
            AddBlockAt(m, (sMaxX + hx) * 0.5f, sz, hx - sMaxX, wallSizeZ, slabY, ElevatorWall, AabbKind.Floor);

            // Base height floorY stands these props on the slab rather than raising them from the
            // ground.
            AddBlockAt(m, 8f, 18f, 3.2f, 2.4f, floorY, 4.2f, AabbKind.Rack);
            AddBlockAt(m, -8f, -18f, 3.2f, 2.4f, floorY, 4.2f, AabbKind.Rack);
            AddBlockAt(m, 12f, -28f, 3.2f, 2.4f, floorY, 4.2f, AabbKind.Rack);
            AddBlockAt(m, -18f, 28f, 3.2f, 2.4f, floorY, 4.2f, AabbKind.Rack);
            AddBlockAt(m, 30f, -5f, 3.2f, 2.4f, floorY, 4.2f, AabbKind.Rack);
            AddBlockAt(m, -30f, -10f, 3.2f, 2.4f, floorY, 4.2f, AabbKind.Rack);
            AddBlockAt(m, 0f, 8f, 1.8f, 1.8f, floorY, 1.1f, AabbKind.Chassis);
            AddBlockAt(m, 0f, -8f, 1.8f, 1.8f, floorY, 1.1f, AabbKind.Chassis);
            AddBlockAt(m, 20f, 20f, 1.8f, 1.8f, floorY, 1.1f, AabbKind.Chassis);
            AddBlockAt(m, -20f, -20f, 1.8f, 1.8f, floorY, 1.1f, AabbKind.Chassis);
            AddBlockAt(m, 22f, 0f, 1.1f, 1.1f, floorY, 6f, AabbKind.Pillar);
            AddBlockAt(m, -22f, 0f, 1.1f, 1.1f, floorY, 6f, AabbKind.Pillar);

            // One room covers the whole upper floor. The trailing 1 is the layer that RoomNameAt
            // compares with MapMetrics.LayerOf of a point's height.
            m.Rooms.Add(new RoomDef("上层机房", -hx, -hz, hx, hz, 1));

            m.CheeseSpawns.Add(new V3(-10f, floorY, 15f));
            m.CheeseSpawns.Add(new V3(18f, floorY, -12f));
            m.Rockets.Add(new V3(28f, floorY, 30f));
            m.Rockets.Add(new V3(-28f, floorY, -30f));
            m.ExpCakeSpawns.Add(new V3(5f, floorY, 33f));
            m.ItemSpots.Add(new ItemSpot(12f, floorY, 25f, ItemKind.Ice));
            m.ItemSpots.Add(new ItemSpot(-15f, floorY, -25f, ItemKind.Firecracker));
            m.ItemSpots.Add(new ItemSpot(25f, floorY, 8f, ItemKind.MouseTrap));
            m.ItemSpots.Add(new ItemSpot(-25f, floorY, 5f, ItemKind.Milk));
        }

        /// <summary>
        /// Builds a box with Aabb.Block from center, size and height, appends it to Blockers and
        /// returns it. AddBlockAt does the same with an explicit base height.
        /// </summary>
        public static Aabb AddBlock(MatchMap m, float cx, float cz, float sizeX, float sizeZ, float height, AabbKind kind)
        {
            Aabb b = Aabb.Block(cx, cz, sizeX, sizeZ, height, kind);
            m.Blockers.Add(b);
            return b;
        }

        public static Aabb AddBlockAt(MatchMap m, float cx, float cz, float sizeX, float sizeZ, float baseY, float height, AabbKind kind)
        {
            Aabb b = Aabb.BlockAt(cx, cz, sizeX, sizeZ, baseY, height, kind);
            m.Blockers.Add(b);
            return b;
        }

        /// <summary>
        /// Tables are 0.8 high. Id is the table count before the add, so ids run 0, 1, 2 in call
        /// order. BlockerIndex is read right after the Add, so it is the new box's slot.
        /// </summary>
        public static Aabb AddTable(MatchMap m, float cx, float cz, float sizeX, float sizeZ)
        {
            Aabb b = Aabb.Block(cx, cz, sizeX, sizeZ, 0.8f, AabbKind.Table);
            m.Blockers.Add(b);
            m.Tables.Add(new TableBlock { Id = m.Tables.Count, BlockerIndex = m.Blockers.Count - 1, Pos = new V3(cx, 0f, cz) });
            return b;
        }
    }
}

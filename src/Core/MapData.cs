/*
 * Defines the read-only pieces a map layout is made from: floor rectangles for rooms, door
 * openings between two named rooms, hole placements, item spawn points and an elevator shaft. Each
 * constructor fills its fields once and derives what it can up front, such as a door's blocker box
 * or a hole's stand point.
 */
using System;
using DorraVel.Common;

namespace DorraVel.Core
{
    public sealed class RoomDef
    {
        public readonly string Name;
        public readonly float MinX;
        public readonly float MinZ;
        public readonly float MaxX;
        public readonly float MaxZ;
        /// <summary>
        /// Contains ignores Layer, so rooms on different layers with the same footprint both match
        /// a point.
        /// </summary>
        public readonly int Layer;

        public RoomDef(string name, float minX, float minZ, float maxX, float maxZ, int layer = 0)
        {
            Name = name;
            MinX = minX;
            MinZ = minZ;
            MaxX = maxX;
            MaxZ = maxZ;
            Layer = layer;
        }

        public float SizeX { get { return MaxX - MinX; } }
        public float SizeZ { get { return MaxZ - MinZ; } }
        public V3 Center { get { return new V3((MinX + MaxX) * 0.5f, 0f, (MinZ + MaxZ) * 0.5f); } }

        /// <summary>XZ only, edges inclusive.</summary>
        public bool Contains(V3 p)
        {
            return p.x >= MinX && p.x <= MaxX && p.z >= MinZ && p.z <= MaxZ;
        }
    }

    public sealed class DoorSpot
    {
        public readonly V3 Center;
        public readonly float SizeX;
        public readonly float SizeZ;
        public readonly float Height;
        public readonly string RoomA;
        public readonly string RoomB;
        public readonly Aabb Rect;

        public DoorSpot(float cx, float cz, float sizeX, float sizeZ, float height, string roomA, string roomB)
        {
            Center = new V3(cx, 0f, cz);
            SizeX = sizeX;
            SizeZ = sizeZ;
            Height = height;
            RoomA = roomA;
            RoomB = roomB;
            // Rect is built once from the same centre, size and height, with BaseY 0 and kind
            // RoomWall.
            Rect = Aabb.Block(cx, cz, sizeX, sizeZ, height, AabbKind.RoomWall);
        }

        /// <summary>
        /// Equal sizes give false, so a square opening counts as running along z.
        /// </summary>
        public bool AlongX { get { return SizeX > SizeZ; } }
    }

    public sealed class HoleSpot
    {
        public readonly V3 Wall;
        public readonly V3 Facing;
        public readonly V3 Stand;
        public readonly HoleKind Kind;

        /// <summary>
        /// (nx, nz) points away from the wall into the arena; the stand point lies 1.1 out along it.
        /// </summary>
        public HoleSpot(float wallX, float wallZ, float nx, float nz, HoleKind kind)
        {
            Wall = new V3(wallX, 0f, wallZ);
            // Facing is not normalised, so a longer vector moves Stand further out. Facing (1, 0)
            // gives YawDeg 90, and (0, -1) gives 180.
            Facing = new V3(nx, 0f, nz);
            // Wall (3, 0, 0) with facing (-1, 0) gives Stand (1.9, 0, 0).
            Stand = Wall + Facing * 1.1f;
            Kind = kind;
        }

        /// <summary>Yaw 0 faces +z and 90 faces +x.</summary>
        public float YawDeg { get { return (float)(Math.Atan2(Facing.x, Facing.z) * 180.0 / Math.PI); } }
    }

    public sealed class ItemSpot
    {
        public readonly V3 Pos;
        public readonly ItemKind Kind;

        /// <summary>
        /// The two-coordinate form places the spot at height 0.
        /// </summary>
        public ItemSpot(float x, float z, ItemKind kind) : this(x, 0f, z, kind)
        {
        }

        public ItemSpot(float x, float y, float z, ItemKind kind)
        {
            Pos = new V3(x, y, z);
            Kind = kind;
        }
    }

    public sealed class ElevatorDef
    {
        /// <summary>
        /// Unlike the other definitions, these fields are mutable and there is no constructor, so
        /// an object initializer sets them.
        /// </summary>
        public V3 Center;
        public float SizeX;
        public float SizeZ;
        public float BottomY;
        public float TopY;
        public float Speed;
    }
}

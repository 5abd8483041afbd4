/*
 * Holds a box on the X/Z floor plan plus a vertical base, height, kind and broken flag. Block and
 * BlockAt build it from a centre and size, and Contains tests a ground point against it with
 * optional padding.
 */
using DorraVel.Common;

namespace DorraVel.Core
{
    /// <summary>
    /// Axis-aligned box on the floor plan. Height is the extent above BaseY; 0 means "by kind"
    /// (see MapMetrics.TopOf).
    /// </summary>
    public struct Aabb
    {
        public float minX;
        public float minZ;
        public float maxX;
        public float maxZ;
        public float BaseY;
        public float Height;
        public AabbKind Kind;
        public bool Broken;

        /// <summary>
        /// Callers must pass min &lt;= max on each axis. Otherwise SizeX and SizeZ go negative and
        /// Contains matches nothing. Kind starts as Wall, so a box made this way counts as a wall
        /// until Kind is set.
        /// </summary>
        public Aabb(float minX, float minZ, float maxX, float maxZ)
        {
            this.minX = minX;
            this.minZ = minZ;
            this.maxX = maxX;
            this.maxZ = maxZ;
            BaseY = 0f;
            Height = 0f;
            Kind = AabbKind.Wall;
            Broken = false;
        }

        public static Aabb Block(float cx, float cz, float sizeX, float sizeZ, float height, AabbKind kind)
        {
            return BlockAt(cx, cz, sizeX, sizeZ, 0f, height, kind);
        }

        public static Aabb BlockAt(float cx, float cz, float sizeX, float sizeZ, float baseY, float height, AabbKind kind)
        {
            // Half of each size goes either way from the centre: cx 2 and sizeX 3 give minX 0.5
            // and maxX 3.5.
            Aabb b = new Aabb(cx - sizeX * 0.5f, cz - sizeZ * 0.5f, cx + sizeX * 0.5f, cz + sizeZ * 0.5f);
            b.BaseY = baseY;
            b.Height = height;
            b.Kind = kind;
            return b;
        }

        public float SizeX { get { return maxX - minX; } }
        public float SizeZ { get { return maxZ - minZ; } }
        /// <summary>
        /// The y of Center is BaseY, the bottom of the box, not its mid-height.
        /// </summary>
        public V3 Center { get { return new V3((minX + maxX) * 0.5f, BaseY, (minZ + maxZ) * 0.5f); } }

        /// <summary>
        /// Planar and inclusive; pad widens the box on both axes.
        /// </summary>
        public bool Contains(V3 p, float pad)
        {
            return p.x >= minX - pad && p.x <= maxX + pad && p.z >= minZ - pad && p.z <= maxZ + pad;
        }
    }
}

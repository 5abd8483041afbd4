using System;
using System.Collections.Generic;
using DorraVel.Common;

namespace DorraVel.Core
{
    public static class SimMath
    {
        /// <summary>
        /// A support surface up to this far above the feet still counts as underfoot.
        /// </summary>
        const float StepUp = 0.25f;

        /// <summary>
        /// Feet this far below a box's base still meet it; anything lower passes beneath.
        /// </summary>
        const float BaseReach = 0.35f;

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            if (Math.Abs(target - current) <= maxDelta) return target;
            return current + Math.Sign(target - current) * maxDelta;
        }

        public static float Clamp(float v, float min, float max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        static float Top(Aabb b)
        {
            return b.BaseY + MapMetrics.TopOf(b, 12.4f, 4.2f);
        }

        /// <summary>
        /// Whether b stops horizontal movement of feet at height y: only while the feet are below
        /// its top face and not well below its base.
        /// </summary>
        public static bool BlocksAt(Aabb b, float y)
        {
            return y < Top(b) - 1e-3f && y > b.BaseY - BaseReach;
        }

        /// <summary>
        /// Highest top of an unbroken blocker under the circle at (x, z) that is no more than StepUp
        /// above y; 0 (the ground) when there is none.
        /// </summary>
        public static float SurfaceBelow(List<Aabb> blockers, float x, float z, float y, float radius, float wallHeight, float rackHeight)
        {
            float best = 0f;
            V3 p = new V3(x, y, z);
            for (int i = 0; i < blockers.Count; i++)
            {
                Aabb b = blockers[i];
                if (b.Broken) continue;
                if (!b.Contains(p, radius)) continue;
                float top = b.BaseY + MapMetrics.TopOf(b, wallHeight, rackHeight);
                if (top > y + StepUp) continue;
                if (top > best) best = top;
            }
            return best;
        }

        /// <summary>
        /// Pushes the circle at p.xz out of b; y is kept. A centre inside the box leaves along the
        /// axis of least penetration.
        /// </summary>
        public static V3 ResolveCircleAabb(V3 p, float r, Aabb b)
        {
            float cx = Clamp(p.x, b.minX, b.maxX);
            float cz = Clamp(p.z, b.minZ, b.maxZ);
            float dx = p.x - cx;
            float dz = p.z - cz;
            float d2 = dx * dx + dz * dz;
            if (d2 > 1e-12f)
            {
                if (d2 >= r * r) return p;
                float d = (float)Math.Sqrt(d2);
                float k = r / d;
                return new V3(cx + dx * k, p.y, cz + dz * k);
            }
            float left = p.x - b.minX;
            float right = b.maxX - p.x;
            float down = p.z - b.minZ;
            float up = b.maxZ - p.z;
            float m = Math.Min(Math.Min(left, right), Math.Min(down, up));
            if (m == left) return new V3(b.minX - r, p.y, p.z);
            if (m == right) return new V3(b.maxX + r, p.y, p.z);
            if (m == down) return new V3(p.x, p.y, b.minZ - r);
            return new V3(p.x, p.y, b.maxZ + r);
        }
    }
}

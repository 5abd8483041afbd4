/*
 * Immutable three-float vector for the simulation. The planar members ignore y and work in the x–z
 * plane, where horizontal distance and direction are measured. The operators always return new
 * values and leave both operands unchanged.
 */
using System;

namespace DorraVel.Common
{
    public readonly struct V3
    {
        public readonly float x;
        public readonly float y;
        public readonly float z;

        public V3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static V3 Zero { get { return new V3(0f, 0f, 0f); } }

        public float SqrMagnitude { get { return x * x + y * y + z * z; } }

        public float PlanarMagnitude { get { return (float)Math.Sqrt(x * x + z * z); } }

        /// <summary>
        /// Drops y. A (near) zero planar vector gives Zero rather than NaN.
        /// </summary>
        public V3 PlanarNormalized
        {
            get
            {
                float m = PlanarMagnitude;
                // Below 1e-6 the division would blow up. For example, (0, 5, 0) has a planar
                // magnitude of 0 and gives Zero.
                if (m < 1e-6f) return Zero;
                return new V3(x / m, 0f, z / m);
            }
        }

        public static float PlanarDistance(V3 a, V3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        public static V3 operator +(V3 a, V3 b) { return new V3(a.x + b.x, a.y + b.y, a.z + b.z); }

        public static V3 operator -(V3 a, V3 b) { return new V3(a.x - b.x, a.y - b.y, a.z - b.z); }

        public static V3 operator *(V3 a, float k) { return new V3(a.x * k, a.y * k, a.z * k); }
    }
}

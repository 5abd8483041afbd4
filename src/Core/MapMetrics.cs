using System;

namespace DorraVel.Core
{
    public static class MapMetrics
    {
        /// <summary>Layer l has its floor at l * 6.2: 0 and 6.2.</summary>
        const float LayerHeight = 6.2f;

        /// <summary>
        /// Feet within 0.35 under a floor already count as on it, so float error after an
        /// elevator ride stays on the upper layer.
        /// </summary>
        public static int LayerOf(float y)
        {
            int l = (int)Math.Floor((y + 0.35f) / LayerHeight);
            return l < 0 ? 0 : (l > 1 ? 1 : l);
        }

        public static float LayerBase(int layer)
        {
            return layer * LayerHeight;
        }

        /// <summary>
        /// Extent of b above its BaseY. A positive Height wins; otherwise racks are rackHeight and
        /// every other kind is wallHeight.
        /// </summary>
        public static float TopOf(Aabb b, float wallHeight, float rackHeight)
        {
            if (b.Height > 0f) return b.Height;
            return b.Kind == AabbKind.Rack ? rackHeight : wallHeight;
        }
    }
}

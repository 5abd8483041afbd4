/*
 * Holds an elevator car's state: a square footprint around Center, its two end heights, a speed,
 * its current and target height, and motion flags. It can test XZ coverage and report which end
 * stop it is nearer.
 */
using System;
using DorraVel.Common;

namespace DorraVel.Core
{
    public sealed class Elevator
    {
        public V3 Center;
        public float SizeX = 3.8f;
        public float SizeZ = 3.8f;
        public float BottomY;
        public float TopY;
        public float Speed = 2.6f;
        public float Y;
        public float TargetY;
        public bool Moving;
        public float Dwell;

        public bool CoversXZ(V3 p, float pad)
        {
            return Math.Abs(p.x - Center.x) <= SizeX * 0.5f + pad && Math.Abs(p.z - Center.z) <= SizeZ * 0.5f + pad;
        }

        public int CurrentLayer
        {
            // Picks whichever end stop Y is closer to, then maps that stop's height to a layer. A
            // Y exactly halfway between the stops resolves to the bottom.
            get { return Math.Abs(Y - BottomY) <= Math.Abs(Y - TopY) ? MapMetrics.LayerOf(BottomY) : MapMetrics.LayerOf(TopY); }
        }

        public bool Docked { get { return !Moving; } }
    }
}

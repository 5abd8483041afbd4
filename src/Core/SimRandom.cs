namespace DorraVel.Core
{
    /// <summary>
    /// SplitMix64 stream seeded from the int alone, so every runtime replays the same values.
    /// </summary>
    public sealed class SimRandom
    {
        ulong _state;

        public SimRandom(int seed)
        {
            _state = (ulong)(uint)seed;
        }

        ulong NextBits()
        {
            _state += 0x9E3779B97F4A7C15UL;
            ulong z = _state;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        /// <summary>[0, 1).</summary>
        public float Next01()
        {
            return (NextBits() >> 40) * (1f / 16777216f);
        }

        public float Range(float min, float max)
        {
            return min + (max - min) * Next01();
        }
    }
}

/*
 * Keeps one-shot presses pending through per-slot countdowns: Press only ever extends a timer, Age
 * counts all of them down, and Consume clears one once it is used.
 */
using DorraVel.Core;

namespace DorraVel.Game
{
    /// <summary>
    /// 一次性按键的缓冲：每个 InputSlot 一个倒计时，按下后在缓冲时间内保持待发。
    /// </summary>
    public sealed class InputLatch
    {
        readonly float[] _left = new float[7];

        public void Press(InputSlot slot, float seconds)
        {
            int i = (int)slot;
            // A shorter press never cuts an existing window.
            if (seconds > _left[i]) _left[i] = seconds;
        }

        public bool Pending(InputSlot slot)
        {
            return _left[(int)slot] > 0f;
        }

        public void Consume(InputSlot slot)
        {
            _left[(int)slot] = 0f;
        }

        public void Age(float dt)
        {
            for (int i = 0; i < _left.Length; i++)
                if (_left[i] > 0f) _left[i] -= dt;
        }
    }
}

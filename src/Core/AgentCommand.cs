/*
 * Holds one agent's input for a single tick: move and aim vectors, two target ids and a set of
 * button flags.
 */
using DorraVel.Common;

namespace DorraVel.Core
{
    public struct AgentCommand
    {
        public V3 Move;
        public V3 Aim;
        public int TargetId;
        public int AttackTargetId;
        public bool InteractPressed;
        public bool AttackPressed;
        public bool StrugglePressed;
        public bool UseItemPressed;
        public bool DrinkPressed;
        public bool StruggleHeld;
        public bool JumpPressed;
        public bool HealPressed;

        public bool Any
        {
            get
            {
                // Move counts once its squared length is above zero; StruggleHeld, Aim and both
                // target ids never make Any true on their own.
                return Move.SqrMagnitude > 0f || InteractPressed || AttackPressed || StrugglePressed || UseItemPressed || JumpPressed || DrinkPressed || HealPressed;
            }
        }
    }
}

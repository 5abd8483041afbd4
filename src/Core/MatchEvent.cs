/*
 * Holds one match event: a code, display text, actor and target ids and a number. The empty
 * constructor leaves the strings null and the numbers zero.
 */
namespace DorraVel.Core
{
    public sealed class MatchEvent
    {
        public string Code;
        public string Text;
        public int ActorId;
        public int TargetId;
        public float Value;

        public MatchEvent()
        {
        }

        public MatchEvent(string code, string text, int actor, int target, float value)
        {
            Code = code;
            Text = text;
            ActorId = actor;
            TargetId = target;
            Value = value;
        }
    }
}

/*
 * Holds one rule line with id, name, value, origin, optional note and its source. Tag turns the
 * source into a short label, and every source other than Wiki, UserSpec and Pending falls to the
 * default label.
 */
namespace DorraVel.Core
{
    public sealed class RuleEntry
    {
        public readonly string Id;
        public readonly string Name;
        public readonly string Value;
        public readonly RuleSource Source;
        public readonly string Origin;
        public readonly string Note;

        public RuleEntry(string id, string name, string value, RuleSource source, string origin, string note = null)
        {
            Id = id;
            Name = name;
            Value = value;
            Source = source;
            Origin = origin;
            Note = note;
        }

        public string Tag
        {
            get
            {
                switch (Source)
                {
                    case RuleSource.Wiki: return "WIKI";
                    case RuleSource.UserSpec: return "USER";
                    case RuleSource.Pending: return "待确认";
                    default: return "冲突";
                }
            }
        }
    }
}

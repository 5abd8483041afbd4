/*
 * Shared enums for rule sources, collision boxes, agent, cheese and match state, factions, hole
 * and item kinds, and input slots.
 */
namespace DorraVel.Core;

public enum RuleSource
{
    Wiki = 0,
    UserSpec = 1,
    Pending = 2,
    Conflict = 3,
}

public enum AabbKind : byte
{
    /// <summary>
    /// Only Wall has an explicit value; the rest count up from it as bytes.
    /// </summary>
    Wall = 0, Rack, Table, Chassis, Crate, Console, Pillar, NestWall, Cable, Rock, RoomWall, Floor, ShaftWall,
}

public enum AgentState
{
    Idle = 0, Active, Downed, Carried, Bound, Escaped, Eliminated,
}

public enum CheeseState
{
    Grounded = 0, Carried, Inserted, Delivered,
}

public enum Faction
{
    None = 0, Cat, Rat,
}

public enum HoleKind : byte
{
    Field = 0, Nest,
}

/// <summary>槽位顺序固定：Jump/Attack/Interact/UseItem/Struggle/Drink/Heal。</summary>
public enum InputSlot
{
    /// <summary>
    /// The members are numbered 0–6 in order, so any reordering changes every slot index after the
    /// moved one.
    /// </summary>
    Jump = 0, Attack, Interact, UseItem, Struggle, Drink, Heal,
}

public enum ItemKind
{
    None = 0,
    Ice = 1,
    Firecracker = 2,
    InvisibilityDrink = 3,
    Milk = 4,
    MouseTrap = 5,
    Hammer = 6,
}

public enum MatchOutcome
{
    None = 0,
    RatWin,         // 1
    CatWin,         // 2
    Undecided,      // 3
}

public enum MatchPhase
{
    None = 0, Scout, Transport, Rift, Duel, Ended,
}

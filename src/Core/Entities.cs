/*
 * Declares plain mutable records for each kind of match entity, linked to one another by integer
 * ids rather than object references. Countdown fields drive the derived flags, which test only for
 * a value above zero, and id links test for zero or more. So writing 0 to a countdown or -1 to a
 * link clears that state. The sim writes the fields, and the derived properties only read them.
 */
using DorraVel.Common;

namespace DorraVel.Core
{
    /// <summary>
    /// One seat in the match. Id links use -1 for none. Derived members read only fields that go
    /// over the wire, so clients see the same values.
    /// </summary>
    public sealed class Agent
    {
        public int Id;
        public Faction Faction;
        /// <summary>
        /// Starts Active, so a new agent passes CanAct and CanMove at once unless a stun, trap or
        /// slide countdown is set.
        /// </summary>
        public AgentState State = AgentState.Active;
        public V3 Pos;
        public V3 Velocity;
        public float Yaw;
        public float Hp;
        public float MaxHp;
        public float Exp;
        public int Level;
        public int Score;
        public int CarriedCheeseId = -1;
        public int CarriedAgentId = -1;
        public int CarriedByAgentId = -1;
        public int CarriedItem;
        public int DrinkItem;
        public float DownedLeft;
        public float ClawCdLeft;
        public int BindingRocketId = -1;
        public float BindProgress;
        public int BoundRocketId = -1;
        public int RocketStruggleLeft;
        public float RocketStruggleProgress;
        public float InvulnLeft;
        public int GrabStrugglePct;
        public float SpeedBoostLeft;
        public float HealCdLeft;
        public float ItemHoldLeft;
        public bool ItemLit;
        public float StunLeft;
        public float SlideLeft;
        public V3 SlideDir;
        public int TrapId = -1;
        public float TrapStruggle;
        public float InvisibleLeft;
        public float MilkLeft;
        public float AirVel;
        public bool Grounded;
        public bool MechMouseDeployed;
        public bool MechMouseAlive;
        public V3 MechMousePos;
        public float MechMouseCdLeft;
        public int MechMouseExpCakeId = -1;
        public int PickupCheeseId = -1;
        public float CheesePickupProgress;
        public int PushingCheeseId = -1;
        public int ReviveTargetId = -1;
        public int RescuingRocketId = -1;
        public float RescueProgress;

        // Sim only, not on the wire.
        public float PushScoreTimer;
        public int LastIcePatchId = -1;
        public bool StruggleHeld;

        public bool IsCat { get { return Faction == Faction.Cat; } }
        public bool IsRat { get { return Faction == Faction.Rat; } }
        /// <summary>
        /// Each of these flags is true only while its countdown is above zero, so a countdown that
        /// overshoots below zero still reads as expired.
        /// </summary>
        public bool Stunned { get { return StunLeft > 0f; } }
        public bool Sliding { get { return SlideLeft > 0f; } }
        /// <summary>
        /// Trapped reads only TrapId, not TrapStruggle, and a TrapId of 0 counts as trapped.
        /// </summary>
        public bool Trapped { get { return TrapId >= 0; } }
        public bool Invisible { get { return InvisibleLeft > 0f; } }
        public bool Invulnerable { get { return InvulnLeft > 0f; } }
        public bool SpeedBoosted { get { return SpeedBoostLeft > 0f; } }
        /// <summary>
        /// HardLocked ignores State and sliding; it is just stun or trap.
        /// </summary>
        public bool HardLocked { get { return Stunned || Trapped; } }
        /// <summary>
        /// Both CanAct and CanMove need State Active. Only CanMove also fails while sliding, so a
        /// sliding agent can still act but not move on its own.
        /// </summary>
        public bool CanAct { get { return State == AgentState.Active && !Stunned && !Trapped; } }
        public bool CanMove { get { return State == AgentState.Active && !HardLocked && !Sliding; } }
    }

    public sealed class Hole
    {
        public int Id;
        public HoleKind Kind;
        public V3 Pos;
        public float Progress;
        public int CheeseId = -1;
        public bool Delivered;
        public V3 Wall;
        public V3 Facing;
    }

    public sealed class Cheese
    {
        public int Id;
        public CheeseState State;
        public V3 Pos;
        public int CarrierId = -1;
        public int HoleId = -1;
    }

    public sealed class Rocket
    {
        public int Id;
        public V3 Pos;
        public int BoundAgentId = -1;
        public float Timer;
        public bool TimerStarted;
        public bool Gone;
        public float CooldownLeft;

        /// <summary>
        /// Busy and Usable can never both be true, and a Gone rocket is neither, whatever
        /// BoundAgentId holds.
        /// </summary>
        public bool Busy { get { return !Gone && BoundAgentId >= 0; } }
        public bool Usable { get { return !Gone && BoundAgentId < 0; } }
    }

    public sealed class Rift
    {
        public int Id;
        public V3 Pos;
        public float Hp;
        public float MaxHp;
        public float Yaw;
        public bool Broken;
    }

    public sealed class FruitPlate
    {
        public int Id;
        public V3 Pos;
        public int Fruits;
        public float CooldownLeft;

        /// <summary>
        /// A zero or negative Fruits count both read as empty.
        /// </summary>
        public bool HasFruit { get { return Fruits > 0; } }
    }

    public sealed class ExpCake
    {
        public int Id;
        public V3 Pos;
        public bool Collected;
        public bool Delivered;
        public int CarrierMechMouseOf = -1;
    }

    public sealed class Projectile
    {
        public int Id;
        public ItemKind Kind;
        public V3 Pos;
        public V3 Vel;
        public int OwnerId;
        public float Fuse;
        public bool Landed;
        public float Life;
    }

    public sealed class GroundItem
    {
        public int Id;
        public ItemKind Kind;
        public V3 Pos;
        public bool Taken;
    }

    public sealed class IcePatch
    {
        public int Id;
        public V3 Pos;
        public float Radius;
        public float Life;
        public int Contacts;
        public bool Gone;
        public int OwnerId;
    }

    public sealed class Trap
    {
        public int Id;
        public V3 Pos;
        public float Yaw;
        public int CaughtAgentId = -1;
        public bool Gone;
        public int OwnerId;

        /// <summary>
        /// A trap holding an agent is not Armed until CaughtAgentId drops below 0 again. Gone
        /// overrides both.
        /// </summary>
        public bool Armed { get { return !Gone && CaughtAgentId < 0; } }
    }

    public sealed class Door
    {
        public int Id;
        public DoorSpot Spot;
        public bool Open;
        /// <summary>
        /// Blocking reads only Spot and Open; Broken and UseCount do not enter it.
        /// </summary>
        public bool Broken;
        public int UseCount;

        /// <summary>门：closed=阻挡。</summary>
        public bool Blocking { get { return Spot != null && !Open; } }

        /// <summary>
        /// The y is dropped to 0. A door with no Spot reports V3.Zero instead of throwing.
        /// </summary>
        public V3 Pos { get { return Spot != null ? new V3(Spot.Center.x, 0f, Spot.Center.z) : V3.Zero; } }
    }

    public sealed class TableBlock
    {
        public int Id;
        public int BlockerIndex;
        public V3 Pos;
        public int Hits;
        public bool Broken;
    }
}

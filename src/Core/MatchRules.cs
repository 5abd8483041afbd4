/*
 * Holds the match's tuning values as static readonly fields: phase lengths, health, damage and
 * cooldowns, movement, cheese pushing, rift, rockets, items, doors, tables, experience and
 * scoring. Some fields are computed from fields declared above them. Static initializers run in
 * textual order, so moving a derived field above its source would make it read zero. The Pending
 * marker adds nothing to a field's value.
 */
using System;

namespace DorraVel.Core
{
    /// <summary>
    /// Field-only marker attribute with no data or behavior of its own.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class PendingAttribute : Attribute { }

    public static class MatchRules
    {
        /// <summary>
        /// Phase lengths in seconds: 60, 480, 180 and 60, with 900 as the overall cap.
        /// </summary>
        [Pending] public static readonly float ScoutDuration = 60f;
        [Pending] public static readonly float TransportDuration = 8 * 60f;
        [Pending] public static readonly float RiftDuration = 3 * 60f;
        [Pending] public static readonly float DuelDuration = 60f;
        [Pending] public static readonly float MatchTimeoutTotal = 15 * 60f;

        public static readonly float RatMaxHp = 99f;
        [Pending] public static readonly float CatMaxHp = 200f;

        public static readonly float ClawDamage = 50f;
        public static readonly float ClawCooldownHit = 5f;
        public static readonly float ClawCooldownMiss = 2f;
        [Pending] public static readonly float ClawRange = 2.2f;
        [Pending] public static readonly float ClawHalfAngle = 55f;

        public static readonly bool RandomClawDamage = true;
        public static readonly float ClawDamageMinRatio = 0.10f;
        public static readonly float ClawDamageMaxRatio = 0.50f;

        /// <summary>
        /// Under constant gravity of 39, a launch speed of 10.5 peaks at 10.5²/(2·39) ≈ 1.41 units
        /// after 10.5/39 ≈ 0.27 s.
        /// </summary>
        public static readonly float Gravity = 39f;
        public static readonly float JumpSpeed = 10.5f;

        [Pending] public static readonly float CheeseJumpMul = 0.65f;
        public static readonly float RatDownedDuration = 10f;
        /// <summary>
        /// 10 × 0.69 = 6.9. It relies on RatDownedDuration being declared above.
        /// </summary>
        public static readonly float CatDownedStun = RatDownedDuration * 0.69f;
        /// <summary>
        /// 200 / 4 = 50. CatMaxHp must stay declared above this line; placed below it, this
        /// initializer would read 0 and yield 0.
        /// </summary>
        public static readonly float CatDownedRegen = CatMaxHp / 4f;
        [Pending] public static readonly float RatDownedSpeedMul = 0.35f;
        [Pending] public static readonly float SelfRescueHoldTime = 0f;

        [Pending] public static readonly float RatMoveSpeed = 6.4f;
        [Pending] public static readonly float CatMoveSpeed = 7.4f;

        public static readonly float NestHoldDuration = 10f;
        [Pending] public static readonly float NestEnterRadius = 1.6f;

        public static readonly int CheeseCount = 5;
        public static readonly float CheesePickupDuration = 3f;
        public static readonly float CheesePushDuration = 20f;
        /// <summary>
        /// 100 / 20 = 5 per second, so a push of 100 takes the 20-second CheesePushDuration. The
        /// slow and fast multipliers below give 4 and 6 per second.
        /// </summary>
        public static readonly float PushRateBase = 100f / CheesePushDuration;
        [Pending] public static readonly float CheeseCarrySpeedMul = 0.62f;

        public static readonly float PushGlobalSlowWindow = 180f;
        public static readonly float PushGlobalSlowMul = 0.8f;
        public static readonly float PushGlobalFastMul = 1.2f;

        [Pending] public static readonly float CheesePickupRadius = 1.6f;
        [Pending] public static readonly float CheeseHoleInsertRadius = 2f;
        [Pending] public static readonly float CheesePushRadius = 2.4f;
        [Pending] public static readonly float CheesePushReleaseRadius = 2.8f;

        /// <summary>
        /// 3 × 20 = 60. RiftFruitDamageRatio's 0.003 of that is 0.18.
        /// </summary>
        [Pending] public static readonly float RiftBaseHp = 3 * 20f;
        [Pending] public static readonly float RiftHoleRadius = 2.4f;
        [Pending] public static readonly float RiftHitRadius = 2.6f;
        public static readonly float RiftSpawnDelay = 1.5f;

        [Pending] public static readonly int RiftCount = 1;
        public static readonly int RiftPlateFruits = 15;
        public static readonly float RiftPlateCooldown = 10f;
        public static readonly float RiftFruitDamageRatio = 0.003f;
        [Pending] public static readonly int RiftPlateCount = 3;
        [Pending] public static readonly float RiftPlateRadius = 4.5f;
        [Pending] public static readonly float RiftPlateUseRadius = 2f;
        [Pending] public static readonly float RiftCatWarpRadius = 3f;

        public static readonly float RiftDamage_Ice = 3f;
        public static readonly float RiftDamage_Plate = 5f;
        public static readonly float RiftDamage_Firecracker = 7f;
        public static readonly float RiftDamage_FirecrackerBundle = 4f;

        public static readonly float RocketInitialTimer = 60f;
        public static readonly float RocketBindPenalty = 10f;
        public static readonly float RocketBindDuration = 4f;
        public static readonly float RescueDuration = 3f;
        public static readonly bool RescueResetOnLeave = false;
        public static readonly int RocketStruggleTimes = 2;
        public static readonly float RocketStruggleDuration = 5f;
        public static readonly float RocketStruggleBonusMin = 5f;
        public static readonly float RocketStruggleBonusMax = 10f;
        public static readonly float RescueInvulnDuration = 8f;
        [Pending] public static readonly int RocketCount = 6;
        [Pending] public static readonly float RescueRadius = 2.2f;

        public static readonly float RiftPhaseRocketAccel = 2f;

        [Pending] public static readonly float GrabRadius = 1.8f;
        [Pending] public static readonly float BindRadius = 2f;
        public static readonly int GrabStruggleStepPct = 1;
        public static readonly int GrabStruggleFullPct = 100;
        public static readonly float GrabEscapeInvulnDuration = 5f;
        public static readonly float GrabEscapeSpeedDuration = 8f;
        public static readonly float GrabEscapeSpeedMul = 1.3f;
        [Pending] public static readonly float GrabEscapeOffset = 0.9f;

        public static readonly float RatHealCooldown = 60f;
        public static readonly float RatHealMaxHpRatio = 0.5f;

        [Pending] public static readonly float MechMouseMoveSpeed = 7.9f;
        [Pending] public static readonly float MechMouseHp = 1f;
        public static readonly float MechMouseCooldown = 60f;

        [Pending] public static readonly int ExpCakeCount = 5;
        public static readonly float ExpCakeRatExp = 6000f;
        public static readonly float ExpCakeCatExp = 1000f;

        public static readonly int StartLevel = 3;
        public static readonly int MaxLevel = 10;
        /// <summary>
        /// Nine entries, matching the nine steps from level 1 to MaxLevel 10. They rise by 400,
        /// from 1000 to 4200.
        /// </summary>
        public static readonly int[] LevelUpCost = { 1000, 1400, 1800, 2200, 2600, 3000, 3400, 3800, 4200 };

        public static readonly float ExpRateScout = 6f;
        public static readonly float ExpRateTransportBase = 6f;
        public static readonly float ExpRateTransportMax = 15f;
        public static readonly float ExpRateRift = 15f;
        /// <summary>
        /// CheeseCount / 3 is integer division: 5 / 3 = 1, so the result is 2400. It only changes
        /// when CheeseCount crosses a multiple of 3.
        /// </summary>
        public static readonly float ExpPushFirst3 = CheeseCount / 3 * 2400f;
        public static readonly float ExpPushLast2 = 4800f;
        public static readonly float ExpRescue = 1200f;

        public static readonly float IceDamage = 25f;
        public static readonly float IcePatchLife = 60f;
        public static readonly int IcePatchMaxContacts = 5;
        [Pending] public static readonly float IcePatchRadius = 1.2f;
        [Pending] public static readonly float IceHoldTimeout = 8f;

        /// <summary>
        /// 15 × 5 = 75.
        /// </summary>
        public static readonly float FirecrackerDamage = 15 * 5f;
        public static readonly float FirecrackerFuse = 5f;
        [Pending] public static readonly float ExplosionRadius = 3f;
        [Pending] public static readonly float StunFrozenDuration = 1.5f;
        [Pending] public static readonly float StunExplosionDuration = 1.5f;
        [Pending] public static readonly float SlideDuration = 1.2f;
        [Pending] public static readonly float SlideSpeed = 7.1f;
        public static readonly float TrapClawExp = 400f;
        [Pending] public static readonly float TrapTriggerRadius = 0.9f;
        [Pending] public static readonly float TrapPlaceDistance = 1.2f;
        [Pending] public static readonly float TrapStruggleRateCat = 0.55f;
        [Pending] public static readonly float TrapStruggleRateRat = 0.34f;

        public static readonly float HammerDamageMaxHpRatio = 0.20f;
        [Pending] public static readonly float HammerStunDuration = 2f;
        [Pending] public static readonly float HammerRange = 2.2f;
        [Pending] public static readonly float HammerHalfAngle = 60f;

        [Pending] public static readonly float InvisibilityDuration = 15f;
        [Pending] public static readonly float InvisibilityRescueCut = 0.5f;
        [Pending] public static readonly float InvisibilityDownCut = 0.5f;

        [Pending] public static readonly float MilkDuration = 20f;
        [Pending] public static readonly float MilkSpeedMul = 1.15f;
        [Pending] public static readonly float MilkRegenMul = 1.5f;
        [Pending] public static readonly bool DrinkHealsToFull = true;

        [Pending] public static readonly float ItemThrowSpeed = 18f;
        [Pending] public static readonly float ItemThrowRise = 2.2f;
        [Pending] public static readonly float ItemHitRadius = 0.7f;
        [Pending] public static readonly float ItemPickupRadius = 1.6f;

        public static readonly int DoorUseLimit = 5;
        public static readonly bool DoorBreakKeepsOpen = true;
        [Pending] public static readonly float DoorInteractRadius = 2.4f;

        public static readonly int TableBreakHits = 3;

        /// <summary>
        /// Same as the Elevator class's 2.6 default. 6.2 / 2.6 ≈ 2.4 s for the climb between
        /// BuildUpperFloor's floors.
        /// </summary>
        [Pending] public static readonly float ElevatorSpeed = 2.6f;
        [Pending] public static readonly float ElevatorDwell = 3f;

        /// <summary>
        /// Signed point values; ScoreRatBound and ScoreCatStunned are negative, and
        /// ScoreRatLaunched is zero.
        /// </summary>
        public static readonly int ScoreRatPickupCheese = 5;
        public static readonly int ScoreRatPushPerSec = 3;
        /// <summary>
        /// One-second interval to go with ScoreRatPushPerSec's 3.
        /// </summary>
        public static readonly float ScorePushInterval = 1f;
        public static readonly int ScoreRatBound = -3;
        public static readonly int ScoreRatHammerCat = 10;
        public static readonly int ScoreRatRescue = 20;
        public static readonly int ScoreRatRiftDamage = 5;
        public static readonly int ScoreRatEscape = 100;
        public static readonly int ScoreRatLaunched = 0;
        public static readonly int ScoreCatDown = 5;
        public static readonly int ScoreCatBind = 10;
        public static readonly int ScoreCatGrab = 8;
        public static readonly int ScoreCatLaunch = 30;
        public static readonly int ScoreCatStunned = -10;
        public static readonly int ScoreItemPickup = 1;
        public static readonly int ScoreStruggle = 3;

        public static readonly bool AllowRankedWriteOnConflict = false;
    }
}

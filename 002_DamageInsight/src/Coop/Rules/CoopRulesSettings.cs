/*
 * Groups the tunables that the co-op rules read (door votes, revives, reward gate, enemy
 * targeting, boss threat and health balance) and gives one call that clamps all of them. Each
 * settings class owns its defaults and its own Clamp, and they share the two Range helpers here.
 * Callers that build a rules object from these settings often call Clamp on the part they use, so
 * a bad value is pulled back into range before any rule reads it.
 */
using System;

namespace DamageInsight.Coop.Rules
{
    /// <summary>
    /// Local defaults and deliberately plain ranges.  UI/config work can
    /// persist or edit this object without changing the rules that read it.
    /// </summary>
    public sealed class CoopRulesSettings
    {
        /// <summary>
        /// The six parts are read-only references, so a caller edits their properties in place
        /// rather than swapping them out.
        /// </summary>
        public DoorVoteSettings Doors { get; } = new DoorVoteSettings();
        public ReviveSettings Revive { get; } = new ReviveSettings();
        public RewardGateSettings RewardGate { get; } = new RewardGateSettings();
        public TargetingSettings Targeting { get; } = new TargetingSettings();
        public BossThreatSettings BossThreat { get; } = new BossThreatSettings();
        public BalanceSettings Balance { get; } = new BalanceSettings();

        /// <summary>
        /// Clamp every tunable to the documented value range.  The config
        /// file may contain anything; this method is what keeps the netcode's
        /// shared timing inside a sane envelope.
        /// </summary>
        public CoopRulesSettings Clamp()
        {
            // Returns this, so a freshly loaded object can be clamped and passed on in one
            // expression.
            Doors.Clamp();
            Revive.Clamp();
            RewardGate.Clamp();
            Targeting.Clamp();
            BossThreat.Clamp();
            Balance.Clamp();
            return this;
        }

        /// <summary>
        /// A NaN or infinite value goes to the fallback rather than a bound; any other value is
        /// pulled into min..max, so 150 with a range of 1..120 becomes 120.
        /// </summary>
        internal static float Range(float value, float min, float max, float fallback)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return fallback;
            return Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        /// Whole numbers cannot be NaN or infinite, so this overload needs no fallback.
        /// </summary>
        internal static int Range(int value, int min, int max)
        {
            return Math.Max(min, Math.Min(max, value));
        }
    }

    public sealed class DoorVoteSettings
    {
        public const float DefaultVoteSeconds = 10f;
        public const float DefaultCoinFlipSeconds = 1f;

        /// <summary>Seconds a vote runs after its first ballot.</summary>
        public float VoteSeconds { get; set; } = DefaultVoteSeconds;
        /// <summary>The theatre before a door is taken.</summary>
        public float CoinFlipSeconds { get; set; } = DefaultCoinFlipSeconds;

        public void Clamp()
        {
            // The upper bound caps how long a room can wait for its vote; the lower bound of one
            // second keeps a vote from ending almost as soon as it starts.
            VoteSeconds = CoopRulesSettings.Range(VoteSeconds, 1f, 120f, DefaultVoteSeconds);
            // Zero is allowed and means no delay before the chosen door is taken.
            CoinFlipSeconds = CoopRulesSettings.Range(CoinFlipSeconds, 0f, 5f, DefaultCoinFlipSeconds);
        }
    }

    public sealed class ReviveSettings
    {
        public const float DefaultHoldSeconds = 3f;
        public const float DefaultReviveHealth = 0.3f;
        public const float DefaultRoomClearHealth = 0.1f;
        public const float DefaultReach = 2f;
        public const int DefaultRevivesPerRoom = 1;

        /// <summary>Seconds a revive must be held.</summary>
        public float HoldSeconds { get; set; } = DefaultHoldSeconds;
        /// <summary>The fraction of each revived player's maximum health.</summary>
        public float ReviveHealth { get; set; } = DefaultReviveHealth;
        /// <summary>How many revives one room grants the squad.  0 turns reviving off.</summary>
        public int RevivesPerRoom { get; set; } = DefaultRevivesPerRoom;
        /// <summary>A share of maximum health, 0.01..1.</summary>
        public float RoomClearHealth { get; set; } = DefaultRoomClearHealth;
        /// <summary>How close (world units) a player must be to revive a downed one.</summary>
        public float Reach { get; set; } = DefaultReach;
        /// <summary>Whether damage breaks a revive hold.</summary>
        public bool HoldBreaksOnDamage { get; set; }

        /// <summary>
        /// HoldBreaksOnDamage is a plain flag with no range, so it is not touched here.
        /// </summary>
        public void Clamp()
        {
            HoldSeconds = CoopRulesSettings.Range(HoldSeconds, 0.1f, 10f, DefaultHoldSeconds);
            ReviveHealth = CoopRulesSettings.Range(ReviveHealth, 0.01f, 1f, DefaultReviveHealth);
            // A negative count clamps to 0, which turns reviving off.
            RevivesPerRoom = CoopRulesSettings.Range(RevivesPerRoom, 0, 10);
            RoomClearHealth = CoopRulesSettings.Range(RoomClearHealth, 0.01f, 1f, DefaultRoomClearHealth);
            Reach = CoopRulesSettings.Range(Reach, 0.1f, 20f, DefaultReach);
        }
    }

    public sealed class RewardGateSettings
    {
        public const float DefaultMaxWaitSeconds = 60f;

        public float MaxWaitSeconds { get; set; } = DefaultMaxWaitSeconds;

        public void Clamp()
        {
            // The range includes 0.
            MaxWaitSeconds = CoopRulesSettings.Range(
                MaxWaitSeconds, 0f, 600f, DefaultMaxWaitSeconds);
        }
    }

    public sealed class TargetingSettings
    {
        public const float DefaultNormalLockSeconds = 2f;
        public const float DefaultEliteLockSeconds = 3f;
        public const float DefaultCloserRatio = 0.5f;

        public float NormalLockSeconds { get; set; } = DefaultNormalLockSeconds;
        public float EliteLockSeconds { get; set; } = DefaultEliteLockSeconds;
        public float CloserRatio { get; set; } = DefaultCloserRatio;

        /// <summary>
        /// Any category other than Normal gets the elite lock time, so bosses share it with elites.
        /// </summary>
        public float LockSeconds(EnemyCategory category)
        {
            return category != EnemyCategory.Normal ? EliteLockSeconds : NormalLockSeconds;
        }

        public void Clamp()
        {
            NormalLockSeconds = CoopRulesSettings.Range(
                NormalLockSeconds, 0f, 30f, DefaultNormalLockSeconds);
            EliteLockSeconds = CoopRulesSettings.Range(
                EliteLockSeconds, 0f, 30f, DefaultEliteLockSeconds);
            // Kept within 0..1, so it stays a fraction.
            CloserRatio = CoopRulesSettings.Range(
                CloserRatio, 0f, 1f, DefaultCloserRatio);
        }
    }

    public sealed class BossThreatSettings
    {
        public const float DefaultWindowSeconds = 8f;
        public const float DefaultDamageWeight = 1f;
        public const float DefaultClosenessBonus = 0.3f;
        public const float DefaultCloseDistance = 6f;
        public const float DefaultTurnBonusPerSecond = .1f;
        public const float DefaultTurnBonusMax = 2f;
        public const float DefaultCurrentTargetBonus = .2f;

        public float WindowSeconds { get; set; } = DefaultWindowSeconds;
        public float DamageWeight { get; set; } = DefaultDamageWeight;
        public float ClosenessBonus { get; set; } = DefaultClosenessBonus;
        public float CloseDistance { get; set; } = DefaultCloseDistance;
        public float TurnBonusPerSecond { get; set; } = DefaultTurnBonusPerSecond;
        public float TurnBonusMax { get; set; } = DefaultTurnBonusMax;
        public float CurrentTargetBonus { get; set; } = DefaultCurrentTargetBonus;

        /// <summary>
        /// BossThreat splits WindowSeconds into 16 buckets, so the lower bound of 1 gives buckets
        /// of at least 1/16 s.
        /// </summary>
        public void Clamp()
        {
            WindowSeconds = CoopRulesSettings.Range(
                WindowSeconds, 1f, 60f, DefaultWindowSeconds);
            DamageWeight = CoopRulesSettings.Range(
                DamageWeight, 0f, 10f, DefaultDamageWeight);
            ClosenessBonus = CoopRulesSettings.Range(
                ClosenessBonus, 0f, 10f, DefaultClosenessBonus);
            // BossThreat divides a player's distance by CloseDistance, so the 0.1 floor keeps that
            // division away from zero.
            CloseDistance = CoopRulesSettings.Range(
                CloseDistance, .1f, 100f, DefaultCloseDistance);
            TurnBonusPerSecond = CoopRulesSettings.Range(
                TurnBonusPerSecond, 0f, 10f, DefaultTurnBonusPerSecond);
            TurnBonusMax = CoopRulesSettings.Range(
                TurnBonusMax, 0f, 100f, DefaultTurnBonusMax);
            CurrentTargetBonus = CoopRulesSettings.Range(
                CurrentTargetBonus, 0f, 10f, DefaultCurrentTargetBonus);
        }
    }
}

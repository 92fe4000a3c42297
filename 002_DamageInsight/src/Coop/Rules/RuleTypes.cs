/*
 * Byte-backed enums shared by the co-op rules for drop notices and link state, enemy categories,
 * revive holds and their outcomes, and door vote responses, plus ICoopRandom as a source of
 * doubles.
 */
namespace DamageInsight.Coop.Rules
{
    public enum DropLineKind : byte
    {
        Problem,
        WaitingFor,
        Reconnecting,
        Back,
        LostAlone,
        Lost,
        HostLeft,
        StillAlone,
    }

    public enum DropNoteKind : byte
    {
        Problem,
        ProblemOver,
        Dropped,
        RetryNow,
        Rejoined,
        Gone,
        Solo,
    }

    public enum EnemyCategory : byte
    {
        Normal,
        Elite,
        Boss,
    }

    /// <summary>
    /// Signed so the three values read as a direction: Less is -1, None is 0 and More is 1.
    /// </summary>
    public enum HealthRequest : sbyte
    {
        Less = -1,
        None = 0,
        More = 1,
    }

    /// <summary>
    /// None is the first value, 0, so a default HoldCancel means no cancel.
    /// </summary>
    public enum HoldCancel : byte
    {
        None,
        Released,
        MovedAway,
        ReviverDown,
        TargetGone,
        Damaged,
    }

    public enum HoldState : byte
    {
        Idle,
        Holding,
        Done,
        Cancelled,
    }

    /// <summary>
    /// Any type that yields doubles from NextDouble can serve here.
    /// </summary>
    public interface ICoopRandom
    {
        double NextDouble();
    }

    public enum LinkState : byte
    {
        Ok,
        Problem,
        Dropped,
    }

    public enum ReviveEventKind : byte
    {
        Downed,
        Revived,
        ReturnedAtClear,
        RunOver,
    }

    public enum ReviveResponse : byte
    {
        Revived,
        NotDown,
        LimitReached,
        ReviverCannot,
        RunOver,
    }

    public enum VoteResponse : byte
    {
        Accepted,
        Unchanged,
        NotOpenYet,
        AlreadyResolved,
        NotAllowed,
        InvalidDoor,
    }
}

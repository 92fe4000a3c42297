using Steamworks;
using DamageInsight.Coop.Rules;
using DamageInsight.Coop.Sync;

namespace DamageInsight.Coop.Net
{
    /// <summary>
    /// How a message is sent:
    ///
    /// — Unreliable: lost or reordered traffic is simply not worth waiting for
    ///   (a snapshot that the next one supersedes).
    /// — Reliable: must arrive exactly once and in order (roster, goodbye,
    ///   timed events).
    /// </summary>
    public enum Delivery : byte
    {
        /// <summary>
        /// Unreliable is zero, so a default Delivery is unreliable.
        /// </summary>
        Unreliable,
        Reliable,
    }

    /// <summary>
    /// Handles one received message, reading its payload from the reader.
    /// </summary>
    public delegate void GameMessageHandler(GameMessage message, NetReader payload);

    /// <summary>
    /// One byte on the wire: session traffic uses 1 to 7, game traffic 32 upward, and 8 to 31 are
    /// unassigned.
    /// </summary>
    public enum MessageType : byte
    {
        /// <summary>
        /// A zero byte names no message.
        /// </summary>
        None = 0,
        Hello = 1,
        Welcome = 2,
        Reject = 3,
        Roster = 4,
        Ping = 5,
        Pong = 6,
        Goodbye = 7,
        PlayerState = 32,
        EnemySnapshot = 33,
        TimedEvent = 34,
        RunStart = 35,
        StagePath = 36,
        NextMap = 37,
        RoomReady = 38,
        EnemyEvent = 39,
        EnemyHit = 40,
        HostRoom = 41,
        EnemyStatus = 42,
        EnemyPush = 43,
        CutScene = 44,
        Revive = 45,
        Loot = 46,
        DoorVote = 47,
        HostRules = 48,
        TimeEffect = 49,
        HostWorld = 50,
        DamageShare = 51,
        PlayerNote = 52,
        CoopRunPart = 53,
        Sticker = 54,
        PlayerHeart = 55,
        ChatLine = 56,
        FriendOffer = 57,
    }

    /// <summary>
    /// One byte; Goodbye is zero, so a default LeaveReason reads as a goodbye.
    /// </summary>
    public enum LeaveReason : byte
    {
        Goodbye,
        Timeout,
        ConnectionLost,
        ProtocolError,
        Kicked,
        HostLeft,
        Rejected,
        LocalLeave,
    }

    /// <summary>
    /// None is zero, so a default RejectReason carries no reason.
    /// </summary>
    public enum RejectReason : byte
    {
        None,
        VersionMismatch,
        ModListMismatch,
        Full,
        Kicked,
        HostLeaving,
        NotAccepting,
        DuplicatePlayer,
    }

    public enum SessionState : byte
    {
        Connecting,
        Active,
        Ended,
    }
}

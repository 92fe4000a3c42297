/*
 * Matchmaking status: MatchState is the stage a match request is in, and MatchProblem names what
 * went wrong, with None meaning nothing did.
 */
using Characters;
using HarmonyLib;
using UnityEngine;
using DamageInsight.Coop.Sync;

namespace DamageInsight.Coop.Match
{
    public enum MatchProblem
    {
        None,
        Offline,
        ServerError,
        BadField,
        VersionRefused,
        QueueFull,
        RateLimited,
        Lost,
        Timeout,
        Expired,
        Replaced,
        Declined,
    }

    public enum MatchState
    {
        Idle,
        Queueing,
        Queued,
        Proposed,
        Accepted,
        Confirmed,
        Done,
        Failed,
        Cooldown,
        ServerOff,
        Cancelled,
    }
}

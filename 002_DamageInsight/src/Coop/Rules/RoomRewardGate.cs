using System;
using System.Collections.Generic;

namespace DamageInsight.Coop.Rules;

/// <summary>
/// The room-clear reward gate: at the end of a clear, hold back the reward
/// until every survivor who is still up has chosen (or skipped, or
/// disconnected), or until the wait times out.
///
/// This type holds no network state: it is a pure countdown the caller ticks
/// with the current time.
/// </summary>
public sealed class RoomRewardGate
{
    private readonly PartyState _party;
    private readonly RewardGateSettings _settings;
    private readonly bool[] _pending = new bool[PartyState.MaxPlayers];
    private double _deadline;

    public RoomRewardGate(PartyState party, RewardGateSettings settings)
    {
        _party = party ?? throw new ArgumentNullException(nameof(party));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _settings.Clamp();
    }

    public bool Started { get; private set; }
    public bool IsReleased { get; private set; }
    public bool TimedOut { get; private set; }

    /// <summary>
    /// The time the gate was released. -1 while the gate has not been released.
    /// </summary>
    public double ReleasedAt { get; private set; } = -1;

    /// <summary>Arm the gate the moment the last enemy is gone.</summary>
    public void Begin(double now)
    {
        // A second Begin keeps the first deadline and the first list of players to wait for.
        if (Started) return;
        Started = true;
        _deadline = now + _settings.MaxWaitSeconds;
        // Only players who are active at this moment are waited for. Someone revived later is not
        // added.
        for (int s = 0; s < PartyState.MaxPlayers; s++) _pending[s] = _party.IsActive(s);
        Update(now); // nobody alive (all downed) releases at once
    }

    /// <summary>Release the reward without anyone choosing first.</summary>
    public void ReleaseNow(double now)
    {
        // Started is set so that a later Begin does nothing and Update sees a released gate.
        Started = true;
        Release(now, false);
    }

    /// <summary>A player's request came in (accepted or not) - they are not worth waiting for any more.</summary>
    public void MarkDone(int slot, double now)
    {
        // An out-of-range slot is ignored, but the gate is still re-checked.
        if (PartyState.IsSlot(slot)) _pending[slot] = false;
        if (Started) Update(now);
    }

    /// <summary>Release once every survivor is done or the wait times out. Returns true on the tick it lets go.</summary>
    public bool Update(double now)
    {
        if (!Started || IsReleased) return false;
        // The deadline is checked first. With MaxWaitSeconds 30 and Begin at 100, the gate lets go
        // at 130 or later, and counts as timed out only if someone is still pending.
        if (now >= _deadline) { Release(now, WaitingCount > 0); return true; }
        if (WaitingCount == 0) { Release(now, false); return true; }
        return false;
    }

    /// <summary>Pending survivors only - downed slots and ones that chose or skipped are not counted.</summary>
    public int WaitingCount
    {
        get
        {
            int n = 0;
            // A pending player who goes down stops holding the gate, but keeps the mark and counts
            // again if they are active again before release.
            for (int s = 0; s < PartyState.MaxPlayers; s++) if (_pending[s] && _party.IsActive(s)) n++;
            return n;
        }
    }

    /// <summary>Still waiting on <paramref name="slot"/>?</summary>
    public bool IsWaitingFor(int slot) => Started && !IsReleased && PartyState.IsSlot(slot) && _pending[slot] && _party.IsActive(slot);

    /// <summary>Whose name goes on the list.</summary>
    public void Waiting(List<int> into)
    {
        into.Clear();
        if (!Started || IsReleased) return;
        for (int s = 0; s < PartyState.MaxPlayers; s++) if (_pending[s] && _party.IsActive(s)) into.Add(s);
    }

    /// <summary>The number the countdown is drawn from.</summary>
    public double SecondsLeft(double now) => Started && !IsReleased ? Math.Max(0d, _deadline - now) : 0d;

    private void Release(double now, bool timedOut)
    {
        IsReleased = true;
        TimedOut = timedOut;
        ReleasedAt = now;
    }
}

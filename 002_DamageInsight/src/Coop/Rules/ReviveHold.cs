using System;

namespace DamageInsight.Coop.Rules;

/// <summary>
/// One player holding down the interact key next to a fallen ally.
///
/// This is pure state: it knows nothing about Unity, the network, or which slot
/// means what. The game feeds it "is the key down", "how far apart are these
/// players" and "is that player down any more", and it answers with a state and
/// a progress figure.
/// </summary>
public sealed class ReviveHold
{
    private readonly ReviveSettings _settings;
    private double                  _started;

    public ReviveHold(ReviveSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _settings.Clamp();
    }

    /// <summary>
    /// -1 before any Begin and after Clear.
    /// </summary>
    public int       Target    { get; private set; } = -1;
    public HoldState State     { get; private set; }
    public HoldCancel LastCancel { get; private set; }

    /// <summary>0..1, or 0 when there is no hold to look at.</summary>
    public float Progress(double now) => State switch
    {
        HoldState.Done    => 1f,
        HoldState.Holding => (float)Math.Min(1d, Math.Max(0d, (now - _started) / _settings.HoldSeconds)),
        _                 => 0f,
    };

    /// <summary>Start holding next to <paramref name="target"/>.</summary>
    public void Begin(int target, double now)
    {
        Target        = target;
        // The start time drives both Progress and completion. With HoldSeconds 3, a hold begun at
        // 10 reads 0.5 at 11.5 and is Done from 13.
        _started      = now;
        State         = HoldState.Holding;
        // Begin restarts any hold, including a Done or Cancelled one, and drops the previous
        // cancel reason.
        LastCancel    = HoldCancel.None;
    }

    /// <summary>
    /// Advance the hold and report where it stands.
    ///
    /// Cancellation gets checked before completion, so releasing at the last
    /// instant does not still complete the revive.
    /// </summary>
    public HoldState Update(double now, bool holding, float distance, bool reviverDown, bool targetStillDown)
    {
        // Done and Cancelled are final until Begin or Clear; later ticks only report them.
        if (State != HoldState.Holding) return State;

        // Only the first failing condition is recorded in LastCancel.
        if (!holding)                               return Cancel(HoldCancel.Released);
        if (reviverDown)                            return Cancel(HoldCancel.ReviverDown);
        if (!targetStillDown)                       return Cancel(HoldCancel.TargetGone);
        if (distance > _settings.Reach)             return Cancel(HoldCancel.MovedAway);

        // Completion happens only on an Update tick; Progress reaching 1 does not complete the
        // hold by itself.
        if (now - _started >= _settings.HoldSeconds) State = HoldState.Done;
        return State;
    }

    /// <summary>Damage was taken during the hold. Only cancels if that is the rule.</summary>
    public void OnDamaged()
    {
        if (State == HoldState.Holding && _settings.HoldBreaksOnDamage) Cancel(HoldCancel.Damaged);
    }

    /// <summary>Forget the hold entirely.</summary>
    public void Clear()
    {
        // LastCancel is kept, so the reason for the last cancel can still be read.
        State  = HoldState.Idle;
        Target = -1;
    }

    private HoldState Cancel(HoldCancel why)
    {
        State      = HoldState.Cancelled;
        LastCancel = why;
        return State;
    }
}

using System;
using System.Collections.Generic;

namespace DamageInsight.Coop.Rules;

/// <summary>
/// The revive economy: who is on their feet, who gets carried back at a room
/// clear, and how many times any one of them has been dragged up this room.
///
/// A player who goes down is not out for the run. They lie where they fell
/// until the room is cleared, and then they are back.
///
/// Every count the rules keep is kept per slot, and a slot outside the party
/// reads as zero.
/// </summary>
public sealed class ReviveRules
{
    private readonly PartyState          _party;
    private readonly ReviveSettings      _settings;
    /// <summary>
    /// Indexed by party slot 0..3. Reset to zero at room start, at room clear and at a new run.
    /// </summary>
    private readonly int[]               _revivesUsed = new int[PartyState.MaxPlayers];
    private readonly List<ReviveEvent>   _events      = new();

    public ReviveRules(PartyState party, ReviveSettings settings)
    {
        _party    = party    ?? throw new ArgumentNullException(nameof(party));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _settings.Clamp();
    }

    /// <summary>The index of the room the run is standing in.</summary>
    public int RoomIndex { get; private set; } = -1;

    /// <summary>
    /// Whether the current room contains no enemy.
    ///
    /// It is set when a room starts and when it is cleared.
    /// </summary>
    public bool RoomCleared { get; private set; } = true;
    public bool IsRunOver   { get; private set; }

    /// <summary>How many revives <paramref name="slot"/> has had this room.</summary>
    public int RevivesUsed(int slot)
    {
        if (!PartyState.IsSlot(slot)) return 0;
        return _revivesUsed[slot];
    }

    /// <summary>Whether <paramref name="slot"/> is down and still has a revive left this room.</summary>
    public bool CanBeRevived(int slot) =>
        !IsRunOver && _party.IsDown(slot) && _revivesUsed[slot] < _settings.RevivesPerRoom;

    // ------------------------------------------------------------------
    // Room lifecycle
    // ------------------------------------------------------------------

    /// <summary>Called when the run moves into a new room.</summary>
    public void OnRoomStarted(int roomIndex, bool hasEnemies, double now)
    {
        RoomIndex    = roomIndex;
        // A room without enemies counts as cleared from the start, so anyone downed in it is
        // returned at once.
        RoomCleared  = !hasEnemies;
        // A new room is a new budget: revives are counted per player, per room.
        Array.Clear(_revivesUsed, 0, _revivesUsed.Length);

        // A room that opens already empty never gives the clear edge a chance.
        if (!hasEnemies && !IsRunOver) ReturnAll(now);
    }

    /// <summary>A new run: nobody is down, nobody has been revived, nothing is over.</summary>
    public void NewRun()
    {
        IsRunOver   = false;
        RoomCleared = true;
        for (int s = 0; s < PartyState.MaxPlayers; s++) _party.SetDown(s, false);
        Array.Clear(_revivesUsed, 0, _revivesUsed.Length);
    }

    public void OnBossPhaseStarted(double now)
    {
    }

    public void OnRoomCleared(double now)
    {
        // Once the run is over, nobody is returned and the counts stay as they are.
        if (IsRunOver) return;
        RoomCleared = true;
        ReturnAll(now);
        // Cleared here as well as at room start, so Downed events raised between the clear and the
        // next room report a full budget.
        Array.Clear(_revivesUsed, 0, _revivesUsed.Length);
    }

    // ------------------------------------------------------------------
    // Downing and getting back up
    // ------------------------------------------------------------------

    /// <summary>
    /// A player was reduced to zero health in the right mode.
    ///
    /// If the room is clear they go straight back: dragging a corpse out of an
    /// empty room adds nothing to anything. Otherwise they stay down until the
    /// room is cleared or someone pulls them up.
    /// </summary>
    public void OnDowned(int slot, double now)
    {
        // Repeats are ignored: a slot that is already down, a disconnected slot, or any downing
        // after the run ended raises no event.
        if (IsRunOver || !_party.IsConnected(slot) || _party.IsDown(slot)) return;

        _party.SetDown(slot, true);
        // The last argument says whether a revive is still left at the moment of downing. For
        // example, 1 used of a limit of 1 gives false.
        _events.Add(new ReviveEvent(ReviveEventKind.Downed, slot, -1, RoomIndex, now, 0f,
                                    _revivesUsed[slot] < _settings.RevivesPerRoom));

        // In a cleared room the Downed event is followed at once by ReturnedAtClear. The run-over
        // check runs only when the player actually stays down.
        if (RoomCleared)
            Return(slot, now);
        else
            CheckRunOver(now);
    }

    /// <summary>
    /// Emit the "down" event again for a player who is, right now, still down.
    /// </summary>
    public bool Reannounce(int slot, double now)
    {
        if (IsRunOver || !_party.IsConnected(slot) || !_party.IsDown(slot)) return false;
        _events.Add(new ReviveEvent(ReviveEventKind.Downed, slot, -1, RoomIndex, now, 0f,
                                    CanBeRevived(slot)));
        return true;
    }

    /// <summary>
    /// The host has decided to revive <paramref name="target"/> on behalf of
    /// <paramref name="reviver"/>. Returns what actually happened.
    /// </summary>
    public ReviveResponse TryRevive(int reviver, int target, double now)
    {
        if (IsRunOver)                                  return ReviveResponse.RunOver;
        // A player cannot revive themself, and the reviver must be active.
        if (reviver == target || !_party.IsActive(reviver)) return ReviveResponse.ReviverCannot;
        if (!_party.IsDown(target))                     return ReviveResponse.NotDown;
        // The checks run in this order, so a standing target reports NotDown even when its limit
        // is used up.
        if (_revivesUsed[target] >= _settings.RevivesPerRoom) return ReviveResponse.LimitReached;

        _revivesUsed[target]++;
        _party.SetDown(target, false);

        _events.Add(new ReviveEvent(ReviveEventKind.Revived, target, reviver, RoomIndex, now,
                                    _settings.ReviveHealth, false));
        return ReviveResponse.Revived;
    }

    /// <summary>Force the run shut.</summary>
    public bool EndRun(double now)
    {
        if (IsRunOver) return false;
        IsRunOver = true;
        // A second call returns false, so RunOver is raised only once, whether it comes from here
        // or from CheckRunOver.
        _events.Add(new ReviveEvent(ReviveEventKind.RunOver, -1, -1, RoomIndex, now, 0f, false));
        return true;
    }

    /// <summary>
    /// Whether the run is over because there is no one left to get up. Catches
    /// the case where the last player goes down without anyone noticing.
    /// </summary>
    public bool Update(double now) => CheckRunOver(now);

    /// <summary>
    /// Events build up until this is called. They are handed over in the order they were raised,
    /// and the buffer is emptied.
    /// </summary>
    public void TakeEvents(List<ReviveEvent> into)
    {
        into.AddRange(_events);
        _events.Clear();
    }

    private void ReturnAll(double now)
    {
        // A player who is down but disconnected stays down.
        for (int s = 0; s < PartyState.MaxPlayers; s++)
            if (_party.IsDown(s) && _party.IsConnected(s)) Return(s, now);
    }

    private void Return(int slot, double now)
    {
        _party.SetDown(slot, false);
        _events.Add(new ReviveEvent(ReviveEventKind.ReturnedAtClear, slot, -1, RoomIndex, now,
                                    _settings.RoomClearHealth, false));
    }

    private bool CheckRunOver(double now)
    {
        // An empty party never ends the run. It ends only when someone is connected and nobody is
        // active.
        if (IsRunOver || _party.ConnectedCount == 0 || _party.ActiveCount > 0) return false;

        IsRunOver = true;
        _events.Add(new ReviveEvent(ReviveEventKind.RunOver, -1, -1, RoomIndex, now, 0f, false));
        return true;
    }
}

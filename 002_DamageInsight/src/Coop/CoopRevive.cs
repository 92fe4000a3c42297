using System;
using System.Collections.Generic;
using DamageInsight.Coop.Net;
using DamageInsight.Coop.Rules;
using HarmonyLib;
using UnityEngine;

namespace DamageInsight.Coop
{
    /// <summary>
    /// Being down, and everything around it.  A dead teammate does not disappear: they wait on the floor until a teammate holds the interact key
    /// (or until the room is cleared), and a game over only comes when the run really ends.
    /// <para>
    /// Every revival is asked of the host and answered by the host, and everyone hears it over the revive messages.
    /// </para>
    /// </summary>
    internal sealed class CoopRevive : IDisposable
    {
        /// <summary>Test: after this many seconds in combat in a room, the local player is killed, so the revive can be tried.</summary>
        internal static float TestDownAfter;

        /// <summary>The one that is running, for the damage tracking to ask "would the local player survive this".</summary>
        internal static CoopRevive Current { get; private set; }

        /// <summary>True once this player's part of the run is over (a game-over scene): no room is updated any more, and nothing more is asked.</summary>
        internal static bool RunIsOver => Current?._runOver == true;

        private readonly CoopSession _session;
        private readonly Func<int, Characters.Character> _playerOf;
        private readonly Func<Characters.Character, int> _slotOf;
        private readonly TeammateTags _tags;
        private readonly ReviveRing _ring;
        private readonly ReviveSettings _settings;
        private readonly ReviveRules _rules;
        private readonly PartyState _party = new PartyState();
        /// <summary>
        /// All per-slot arrays hold four entries, indexed by slot; PartyState.IsSlot guards every
        /// outside index.
        /// </summary>
        private readonly bool[] _down = new bool[PartyState.MaxPlayers];
        private readonly bool[] _canRevive = new bool[PartyState.MaxPlayers];
        private readonly List<Renderer>[] _hidden = new List<Renderer>[PartyState.MaxPlayers];
        private readonly Characters.Character[] _hiddenBody = new Characters.Character[PartyState.MaxPlayers];
        private readonly Characters.Player.PlayerDieHeadParts[] _heads = new Characters.Player.PlayerDieHeadParts[PartyState.MaxPlayers];
        private readonly ReviveHold _hold;
        private readonly List<ReviveEvent> _events = new List<ReviveEvent>();
        private readonly NetWriter _writer = new NetWriter(64);

        private uint _roomId;
        private double _nextRoomCheck;

        /// <summary>The held key is what this copy last reported, and the earliest it may be reported again: every end is sent reliably (it is the event that
        /// is not made up for), holds in between only often enough to say "still holding".</summary>
        private const double HoldSendInterval = 0.1d;
        private double _quietSince = -1d;

        /// <summary>When the current room's fight began, for the test's sake.</summary>
        private double _fightSince = -1d;

        /// <summary>The room the test last killed in, and whether it has killed there once and a second time.</summary>
        private uint _testRoom;
        private bool _testDowned, _testTwice;
        private double _upAgainSince = -1d;

        private bool _passDeath;
        private bool _finalDeath, _diedFinal;
        private bool _runOver;
        private Characters.Character _player;
        private double _graceUntil;

        /// <summary>The target the host has been answered about, while the request is still on its way: the interact key is not pressed any more by then, and the
        /// wait ends either with the target coming back up or with the answer never mattering.</summary>
        private int _awaiting = -1;
        private double _awaitUntil;
        private const double AnswerWait = 1.5d;
        private Characters.Character _watching;
        private int _holdId;
        private double _nextHoldSend;

        /// <summary>Set for a window that quits with someone still down: the next window of this game carries the same body forward, still down, and the
        /// body is not announced again, since the other copies never left a room.</summary>
        internal static bool KeepDownThroughDrop;
        private static List<Renderer> s_pendingHidden;
        private static bool s_pendingDown;
        private static float s_pendingHealth;

        public CoopRevive(CoopSession session, Func<int, Characters.Character> playerOf, Func<Characters.Character, int> slotOf, TeammateTags tags, ReviveSettings settings)
        {
            _session = session;
            _playerOf = playerOf;
            _slotOf = slotOf;
            _tags = tags;
            _ring = new ReviveRing(tags);
            // A null settings falls back to defaults.
            _settings = settings ?? new ReviveSettings();
            _rules = new ReviveRules(_party, _settings);
            _hold = new ReviveHold(_settings);
            session.RegisterHandler(MessageType.Revive, OnMessage);
            CoopTargeting.IsDown = IsDown;
            Current = this;
        }

        private static double Now => Time.realtimeSinceStartupAsDouble;

        internal PartyState Party => _party;

        /// <summary>The local player, like everywhere else: a slot's body is the level's own one.</summary>
        private static Characters.Character LocalPlayer => Singletons.Singleton<Services.Service>.Instance?.levelManager?.player;

        /// <summary>
        /// With fewer than two connected, nothing is intercepted and deaths happen as usual.
        /// </summary>
        private bool Active => _session.State == SessionState.Active && _party.ConnectedCount >= 2 && !_runOver;

        public bool IsDown(Characters.Character character)
        {
            int slot = _slotOf(character);
            return PartyState.IsSlot(slot) && _down[slot];
        }

        public bool IsDown(int slot) => PartyState.IsSlot(slot) && _down[slot];

        private string Name(int slot) => _session.PlayerAt(slot)?.Name ?? "?";

        // ---- shutdown -------------------------------------------------------------------------------------------------------------------------------------

        public void Dispose()
        {
            // Only cleared if no newer instance has taken its place.
            // Every character reads as up again once this instance is gone, unless a newer one already answers.
            if (ReferenceEquals(Current, this)) { Current = null; CoopTargeting.IsDown = _ => false; }
            Notice("");
            _ring.Destroy();
            int local = _session.LocalSlot;
            bool localDown = IsDown(local);
            Characters.Character localBody = LocalPlayer;
            // Only a dropped line keeps the down; a session that ends while the run is over, or
            // without a body, revives as usual.
            if (localDown && KeepDownThroughDrop && localBody != null && !_runOver)
            {
                // leaving by a dropped line while down: the next window carries the body forward still down, and the body is not announced again, since
                // the other copies never left a room and so have not seen this one come apart.
                s_pendingDown = true;
                s_pendingHidden = _hidden[local];
                // Kept in a static because this instance and its settings are gone by the time
                // EndPendingDown runs.
                s_pendingHealth = _settings.RoomClearHealth;
                // Nulled so that Unhide, reached through SetDown, cannot re-enable the renderers
                // that now belong to the pending state.
                _hidden[local] = null;
                _hiddenBody[local] = null;
                // Clearing the flag here makes the SetDown loop below skip this slot. Without
                // that, its renderers would be re-enabled and the input block lifted while the
                // body is meant to stay down.
                _down[local] = false;
                RemoveHead(local);
                CoopTrace.Write("down-kept", CoopWorld.CurrentRoom(), detail: "through a broken line", slot: local);
                Plugin.Log.LogInfo("[Coop] revive: down through the broken line (a rejoin keeps it, playing on alone ends it)");
            }
            // the session is ending, so everyone left is revived: no one is left lying down in someone else's windows.
            for (int slot = 0; slot < PartyState.MaxPlayers; slot++) { SetDown(slot, false, false); }
            // The local body was handed on above, so it stays hidden, input-blocked and
            // invulnerable. It is not revived here; EndPendingDown or the next window's
            // AdoptPendingDown picks it up.
            if (s_pendingDown) { return; }
            if (localDown) { ReviveLocal(_settings.RoomClearHealth, "the session ended"); }
            if (localBody != null) { localBody.invulnerable.Detach(BlockKey); }
        }

        internal static void EndPendingDown(string why)
        {
            if (!s_pendingDown) { return; }
            s_pendingDown = false;
            var hidden = s_pendingHidden;
            s_pendingHidden = null;
            if (hidden != null) { foreach (Renderer r in hidden) { if (r != null) { r.enabled = true; } } }
            // BlockKey is static, so this detaches the block a previous instance attached.
            Characters.Controllers.PlayerInput.blocked.Detach(BlockKey);
            Characters.Character body = LocalPlayer;
            if (body == null || body.health == null) { return; }
            body.invulnerable.Detach(BlockKey);
            // At least 1 health, so a zero fraction still revives. For example, maximum 100 and
            // fraction 0.3 give 30; fraction 0 gives 1.
            body.health.Revive(System.Math.Max(1d, body.health.maximumHealth * s_pendingHealth));
            CoopTrace.Write("back-up", CoopWorld.CurrentRoom(), detail: why, hp: body.health.currentHealth);
            Plugin.Log.LogInfo("[Coop] revive: up again (" + why + ")");
        }

        // ---- every room, every copy -----------------------------------------------------------------------------------------------------------------

        /// <summary>A rejoin keeps its body and its role: if it comes back while still down, its own copy picks the role up again from here.</summary>
        private void AdoptPendingDown(Characters.Character me, int local)
        {
            // Nothing is adopted until the session is active again; until then the down stays
            // pending.
            if (!s_pendingDown || me == null || !PartyState.IsSlot(local) || _session.State != SessionState.Active) { return; }
            s_pendingDown = false;
            _hidden[local] = s_pendingHidden;
            _hiddenBody[local] = me;
            s_pendingHidden = null;
            _down[local] = true;
            _canRevive[local] = false;
            SpawnHead(local, me);
            CoopTrace.Write("down-rejoined", CoopWorld.CurrentRoom(), slot: local);
            // The host sees this player already down and re-announces instead of counting a second
            // down.
            if (!_session.IsHost) { var m = ReviveMessage.Down(); Send(m); }
        }

        public void Tick(double now)
        {
            // who is in the party: a player the host announced is in, even while their copy has not reported yet.
            for (int slot = 0; slot < PartyState.MaxPlayers; slot++)
            {
                bool here = _session.PlayerAt(slot) != null;
                if (here && !_party.IsConnected(slot))
                {
                    _party.Join(slot);
                    // the host tells a freshly joined player what it has missed.
                    if (_session.IsHost && _rules.Reannounce(slot, now)) { Flush(); }
                }
                else if (!here && _party.IsConnected(slot)) { _party.Leave(slot); SetDown(slot, false, false); }

                // keep every down player where it fell: a teammate's copy can reload the room (new instances), and the body must follow.
                if (_down[slot] && slot != _session.LocalSlot)
                {
                    Characters.Character other = _playerOf(slot);
                    // A teammate's copy reloading the room gives a new instance. The hidden
                    // renderers and the head must move to it.
                    if (other != null && other != _hiddenBody[slot])
                    {
                        // Hide returns early while a list is held, so the old one must be released
                        // first.
                        Unhide(slot);
                        Hide(slot, other);
                        if (_heads[slot] == null) { SpawnHead(slot, other); }
                    }
                }
            }

            Characters.Character me = LocalPlayer;
            int local = _session.LocalSlot;
            // a new window of the same game: the players are new, so nobody is down, and the run is not over any more.
            if (me != _player)
            {
                _player = me;
                _runOver = false;
                _finalDeath = _diedFinal = false;
                if (IsDown(local)) { SetDown(local, false, false); }
                _watching = null;
            }
            AdoptPendingDown(me, local);
            if (InCastle())
            {
                // in the safe room nobody stays down.
                for (int slot = 0; slot < PartyState.MaxPlayers; slot++) { if (_down[slot]) { SetDown(slot, false, false); } }
            }
            // Cleared every tick; LocalHold sets it again only while a target is in reach or being
            // held.
            _ring.PromptSlot = -1;
            // the hold after being back up: no hit so early may put the player straight down again.
            if (_graceUntil > 0d && now > _graceUntil && me != null) { _graceUntil = 0d; me.invulnerable.Detach(BlockKey); }

            // The host runs its room checks before the run-over return, so it still reaches the
            // castle and starts a new run.
            if (_session.IsHost) { HostRoom(now); }

            // a run that is over is left alone: the rings of the dead stay clear, and no more is asked of anyone.
            if (_runOver)
            {
                Notice("");
                for (int slot = 0; slot < PartyState.MaxPlayers; slot++) { _ring.Remove(slot); }
                return;
            }

            // Rings are still drawn so teammates' state stays visible, but the local player gets
            // no prompt.
            if (me == null || !PartyState.IsSlot(local) || _session.State != SessionState.Active)
            {
                Notice("");
                DrawRings(now);
                return;
            }

            TestDown(now, me);
            if (IsDown(local)) { Watch(local); }
            LocalHold(now, me, local);
            DrawRings(now);
        }

        private void DrawRings(double now)
        {
            for (int slot = 0; slot < PartyState.MaxPlayers; slot++)
            {
                _ring.Tick(slot, _playerOf(slot), _down[slot], _canRevive[slot], now);
                if (Testing.CoopProbe.On)
                {
                    float p = _ring.Progress(slot);
                    // The gap between 0.55 and 0.1 makes each fill of a ring take one shot, not
                    // one per frame.
                    if (p >= 0.55f && !_ringShot[slot]) { _ringShot[slot] = true; Testing.CoopShots.Extra("ring"); }
                    else if (p < 0.1f) { _ringShot[slot] = false; }
                }
            }

            // The shots fire at 0.06, 0.20, 0.36 and 0.55 seconds after _flashAt. _flashShot
            // starts at FlashShots.Length, so nothing fires until Apply sets it to 0.
            if (_flashShot < FlashShots.Length && now >= _flashAt + FlashShots[_flashShot])
            {
                if (Testing.CoopProbe.On) { Testing.CoopShots.Extra("flash" + _flashShot); }
                _flashShot++;
            }
        }

        private readonly bool[] _ringShot = new bool[PartyState.MaxPlayers];
        private int _flashShot = FlashShots.Length;

        /// <summary>The host's room checks, twice a second: a new room, a fight going on, or the room cleared after it has stayed quiet.</summary>
        private void HostRoom(double now)
        {
            if (now < _nextRoomCheck) { return; }
            // At most one check every 0.5 seconds, whatever the frame rate.
            _nextRoomCheck = now + 0.5;
            CoopWorld world = CoopWorld.Current;
            Level.Map map = Level.Map.Instance;
            if (world == null || map == null || !world.RoomLoaded || world.Busy) { return; }

            // a new game: the safe room comes first, and whoever came back up on the way out starts the next one grouped.
            if (InCastle())
            {
                // A new run starts only if the last one ended or someone is still not counted as
                // active.
                if (_rules.IsRunOver || _party.ActiveCount < _party.ConnectedCount) { _rules.NewRun(); }
                return;
            }

            uint room = CoopWorld.CurrentRoom();
            bool enemies = Enemies(map);
            if (room != _roomId)
            {
                _roomId = room;
                _quietSince = -1d;
                // an out-track map is the boss's next phase, not a new room.
                if (map.name.Contains("Out track")) { _rules.OnBossPhaseStarted(now); }
                else { _rules.OnRoomStarted(++_roomIndex, enemies, now); }
            }
            else if (enemies)
            {
                _quietSince = -1d;
                // fighting in a room already counted as cleared (a returned player, or the boss's second fight): nothing to count, only what has to get back up.
                if (_rules.RoomCleared) { _rules.OnRoomStarted(_roomIndex, true, now); }
            }
            else if (!_rules.RoomCleared)
            {
                if (_quietSince < 0d) { _quietSince = now; }
                // a body that just went down is not an enemy, so the room must stay open for a moment after the last real one.
                if (now - _quietSince >= 3d) { _rules.OnRoomCleared(now); }
            }

            _rules.Update(now);
            Flush();
        }

        private int _roomIndex;

        private static bool InCastle()
        {
            Level.Chapter chapter = Singletons.Singleton<Services.Service>.Instance?.levelManager?.currentChapter;
            return chapter != null && (chapter.type == Level.Chapter.Type.Castle || chapter.type == Level.Chapter.Type.HardmodeCastle);
        }

        /// <summary>Whether the room still has enemies to fight: a living character of one of the enemy kinds.</summary>
        private static bool Enemies(Level.Map map)
        {
            var characters = map.GetComponentsInChildren<Characters.Character>();
            foreach (var character in characters)
            {
                // Only these four types count. Any other character, living or not, leaves the room
                // open for clearing.
                bool alive = character.health != null && !character.health.dead && (character.type == Characters.Character.Type.TrashMob
                    || character.type == Characters.Character.Type.Named || character.type == Characters.Character.Type.Adventurer
                    || character.type == Characters.Character.Type.Boss);
                if (alive) { return true; }
            }
            return false;
        }

        // ---- the watched target ----------------------------------------------------------------------------------------------------------------------

        /// <summary>While down, follow a player who is still up, and look at it again when it changes (a new room brings new instances).</summary>
        private void Watch(int local)
        {
            Characters.Character target = null;
            // The first teammate still up, in slot order, is followed, not the nearest one.
            for (int slot = 0; slot < PartyState.MaxPlayers && target == null; slot++)
            {
                if (slot == local || _down[slot]) { continue; }
                target = _playerOf(slot);
            }
            // The camera is told only when the target changes, not every tick.
            if (target == null || target == _watching) { return; }
            _watching = target;
            Track(target);
        }

        private static void Track(Characters.Character character)
        {
            try { Scenes.Scene<Scenes.GameBase>.instance.cameraController.StartTrack(character.transform); }
            catch (Exception e) { Plugin.Log.LogWarning("[Coop] revive: the camera could not follow " + character.name + ": " + e.Message); }
        }

        /// <summary>The hold of the interact key over a downed teammate.  Both projections are judged from here alone: the key is this player's own, and the
        /// teammate is worth holding for because the host says they are down and may be revived.</summary>
        private void LocalHold(double now, Characters.Character me, int local)
        {
            bool localDown = IsDown(local);
            int target = -1;
            float distance = float.MaxValue;
            for (int slot = 0; slot < PartyState.MaxPlayers; slot++)
            {
                // Only teammates the host announced as revivable are candidates.
                if (slot == local || !_down[slot] || !_canRevive[slot]) { continue; }
                Characters.Character other = _playerOf(slot);
                if (other == null) { continue; }
                float d = Vector2.Distance(me.transform.position, other.transform.position);
                if (d < distance) { distance = d; target = slot; }
            }

            // the test's bot moves straight onto a downed teammate that is not already close enough.
            if (LocalBot.Active && !localDown && target >= 0 && distance > _settings.Reach * 0.8f) { me.transform.position = _playerOf(target).transform.position; distance = 0f; }

            bool key = LocalBot.Active || UserInput.KeyMapper.Map.Interaction.IsPressed;

            if (_hold.State == HoldState.Holding)
            {
                int holding = _hold.Target;
                Characters.Character on = PartyState.IsSlot(holding) ? _playerOf(holding) : null;
                float d = on != null ? Vector2.Distance(me.transform.position, on.transform.position) : float.MaxValue;
                // The hold breaks on a released key, lost reach, this player going down, or the
                // target no longer down and revivable.
                HoldState state = _hold.Update(now, key, d, localDown, IsDown(holding) && _canRevive[holding]);
                if (state == HoldState.Holding)
                {
                    ShowHold(holding, local, _hold.Progress(now), now, false);
                    _ring.PromptSlot = holding;
                    Notice(Lang.Loc.F("Hold the interact key to revive {0}", Name(holding)));
                    return;
                }
                if (state == HoldState.Done)
                {
                    CoopTrace.Write("revive-request", CoopWorld.CurrentRoom(), detail: "for slot " + holding, slot: local);
                    // From here the ring stays full for up to AnswerWait (1.5 s) while the host's
                    // answer comes.
                    _awaiting = holding;
                    _awaitUntil = now + AnswerWait;
                    ShowHold(holding, local, 1f, now, true);
                    // The host answers its own request directly; Flush sends and applies the
                    // result.
                    if (_session.IsHost) { _rules.TryRevive(local, holding, now); Flush(); }
                    else { var m = ReviveMessage.Request(holding); Send(m); }
                }
                else
                {
                    CoopTrace.Write("revive-hold-broken", CoopWorld.CurrentRoom(), detail: _hold.LastCancel.ToString(), slot: local);
                    EndHold(holding, local);
                }
                // Any outcome but Holding ends the hold, so the next press begins a fresh one.
                _hold.Clear();
            }

            if (_awaiting >= 0)
            {
                // If the target is still down when the wait runs out, the hold's end is sent so
                // other copies drop the full ring.
                if (IsDown(_awaiting) && now < _awaitUntil) { ShowHold(_awaiting, local, 1f, now, false); }
                else { if (IsDown(_awaiting)) { EndHold(_awaiting, local); } _awaiting = -1; }
            }

            if (target >= 0 && (!_down[target] || !_canRevive[target])) { target = -1; }
            if (localDown)
            {
                Notice(_canRevive[local] ? Lang.Loc.T("You are down. A teammate can revive you.") : Lang.Loc.T("You are down until the room is cleared."));
                return;
            }
            if (target >= 0 && distance <= _settings.Reach)
            {
                // No new hold starts on a target whose answer is still awaited.
                if (key && target != _awaiting)
                {
                    _hold.Begin(target, now);
                    // The id wraps within a byte: 255 is followed by 0. It tells one hold from the
                    // next.
                    _holdId = (_holdId + 1) & 0xFF;
                    ShowHold(target, local, 0f, now, true);
                    CoopTrace.Write("revive-hold", CoopWorld.CurrentRoom(), detail: "for slot " + target, slot: local);
                }
                _ring.PromptSlot = target;
                Notice(Lang.Loc.F("Hold the interact key to revive {0}", Name(target)));
                return;
            }
            Notice("");
        }

        /// <summary>This copy's own hold, projected on itself (a held key is not received, it is local) and on everyone else's copy.</summary>
        private void ShowHold(int target, int local, float progress, double now, bool force)
        {
            _ring.Hold(target, local, _holdId, progress, _settings.HoldSeconds, now);

            // Progress is sent at most every 0.1 s, but force bypasses this for the start and the
            // finish.
            if (!force && now < _nextHoldSend) { return; }
            _nextHoldSend = now + HoldSendInterval;
            var message = ReviveMessage.Hold(target, local, _holdId, progress, _settings.HoldSeconds);
            SendHold(message, -1);
        }

        private void EndHold(int target, int local)
        {
            _ring.Stop(target, local, _holdId);
            // The progress of -1 is what marks this hold as ended.
            var message = ReviveMessage.Hold(target, local, _holdId, -1f, _settings.HoldSeconds);
            SendHold(message, -1);
        }

        /// <summary>A host has to relay a player's hold to the others as well, since they see the same ring: on a channel of their own, unreliably (a missed one
        /// is answered by the next).  A held key ending is the one hold message that is not: an ordinary lost one just runs the bar out at the last speed seen,
        /// which only shows a little longer than it lasts (the same max length, so no bar ever overfills), but an 'ended' one lost would mean one copy saying
        /// the hold is over while the others have not heard "that" - the same reliable channel as the request and its answer.</summary>
        private void SendHold(in ReviveMessage message, int except)
        {
            _writer.Reset();
            ReviveMessages.Write(_writer, message);
            // Only an ended hold goes reliably; progress updates may be lost, since the next one
            // supersedes them.
            Delivery delivery = message.HoldEndedEarly ? Delivery.Reliable : Delivery.Unreliable;
            // A copy sends only to slot 0, the host, which relays it.
            if (!_session.IsHost) { _session.Send(0, MessageType.Revive, _writer, delivery); return; }
            for (int slot = 0; slot < PartyState.MaxPlayers; slot++)
            {
                // The host skips itself and the player the hold came from.
                if (slot != _session.LocalSlot && slot != except && _session.PlayerAt(slot) != null) { _session.Send(slot, MessageType.Revive, _writer, delivery); }
            }
        }

        private void SeeHold(in ReviveMessage m)
        {
            // A hold naming this copy as the holder is its own hold, already drawn locally.
            if (!PartyState.IsSlot(m.Slot) || !PartyState.IsSlot(m.BySlot) || m.BySlot == _session.LocalSlot) { return; }
            if (m.HoldEndedEarly) { _ring.Stop(m.Slot, m.BySlot, m.HoldId); return; }
            if (!_ring.Holding(m.Slot) && IsDown(m.Slot)) { CoopTrace.Write("revive-hold-seen", CoopWorld.CurrentRoom(), hp: m.Progress, slot: m.Slot, detail: "by slot " + m.BySlot); }
            _ring.Hold(m.Slot, m.BySlot, m.HoldId, m.Progress, m.HoldSeconds, Now);
        }

        /// <summary>The state shown to the player: the same words wherever it is asked for, since every surface reads this.</summary>
        private string _notice = "";

        private void Notice(string text)
        {
            // The tags are touched only when the text really changes.
            if (text == _notice) { return; }
            _notice = text;
            _tags.Notice(text);
        }

        // ---- the test's down -------------------------------------------------------------------------------------------------------------------------

        /// <summary>Kill the local player a few seconds into a fight, so the revive can be tried.
        /// The kill is an actual one (the health component's own death), so everything reacting to it is the real path, not a copy of it.</summary>
        private void TestDown(double now, Characters.Character me)
        {
            // The test only kills on copies that are not the host.
            if (TestDownAfter <= 0f || _session.IsHost || Level.Map.Instance == null || me.health == null || me.health.dead) { return; }
            uint room = CoopWorld.CurrentRoom();
            if (room != _testRoom) { _testRoom = room; _testDowned = _testTwice = false; _fightSince = _upAgainSince = -1d; }
            // in a room of this kind, once the player has been back up for five seconds with enemies still about, the player is killed a second time.
            if (_testDowned && !_testTwice && (room >> 8 & 3) == 1u && Enemies(Level.Map.Instance))
            {
                // Time spent down does not count; the five seconds start only once the player is
                // up again.
                if (IsDown(_session.LocalSlot)) { _upAgainSince = -1d; return; }
                if (_upAgainSince < 0d) { _upAgainSince = now; return; }
                if (now - _upAgainSince >= 5d) { _testTwice = true; Plugin.Log.LogInfo("[CoopTest] revive: this copy's player is killed a second time in this room"); CoopTrace.Write("test-down-twice", room, slot: _session.LocalSlot); me.health.Kill(); }
                return;
            }
            if (_testDowned || !Enemies(Level.Map.Instance)) { return; }
            // The first tick with enemies only starts the clock.
            if (_fightSince < 0d) { _fightSince = now; return; }
            if (now - _fightSince < TestDownAfter) { return; }
            _testDowned = true;
            Plugin.Log.LogInfo("[CoopTest] revive: this copy's player is killed");
            me.health.Kill();
        }

        // ---- going down ------------------------------------------------------------------------------------------------------------------------------

        /// <summary>A player who can be revived does not die: the death is taken here and the player waits on the floor instead.  A death from a game-over
        /// scene is the one death that still happens.</summary>
        private bool LocalDowned(Characters.Character player)
        {
            int local = _session.LocalSlot;
            // Outside an active session of two or more, or for any body but the level's own
            // player, the death proceeds normally.
            if (player == null || player != LocalPlayer || !PartyState.IsSlot(local) || !Active) { return false; }
            if (_finalDeath)
            {
                // this death will put up a game-over screen: the run ends here, and the screen still goes up.
                _finalDeath = false;
                _diedFinal = true;
                _runOver = true;
                CoopTrace.Write("final-death", CoopWorld.CurrentRoom(), detail: "a game-over scene", slot: local);
                if (_session.IsHost) { _rules.EndRun(Now); Flush(); }
                else { var final = ReviveMessage.Final(); Send(final); }
                // false lets the original death method run, so the game-over screen appears.
                return false;
            }
            CoopTrace.Write("down", CoopWorld.CurrentRoom(), slot: local);
            // Revivability is unknown until the host's Downed announcement, so it starts false.
            SetDown(local, true, false);
            if (_session.IsHost) { _rules.OnDowned(local, Now); Flush(); }
            else { var m = ReviveMessage.Down(); Send(m); }
            return true;
        }

        /// <summary>This player is down: the body just shown is no longer the player to act as, so the camera and the actions move to a player who is still up,
        /// and getting back up is waited for.  Only the local body is ever moved by this, no matter what is told about anyone else.</summary>
        private void SetDown(int slot, bool down, bool canRevive)
        {
            if (!PartyState.IsSlot(slot)) { return; }
            // Set even when the down state does not change, so a repeated Downed can change
            // whether the player may be revived.
            _canRevive[slot] = down && canRevive;
            if (_down[slot] == down) { return; }
            _down[slot] = down;
            bool local = slot == _session.LocalSlot;
            Characters.Character body = _playerOf(slot);
            if (down)
            {
                if (body != null) { SpawnHead(slot, body); Hide(slot, body); }
                if (local && body != null)
                {
                    body.CancelAction();
                    Characters.Controllers.PlayerInput.blocked.Attach(BlockKey);
                    body.invulnerable.Attach(BlockKey);
                    // Zeroed so the grace expiry in Tick cannot lift the invulnerability while
                    // down.
                    _graceUntil = 0d;
                }
                return;
            }
            Unhide(slot);
            RemoveHead(slot);
            if (local)
            {
                Characters.Controllers.PlayerInput.blocked.Detach(BlockKey);
                _watching = null;
                if (body != null) { Track(body); }
            }
        }

        /// <summary>Take this player back up: health back, the hold and the aim recovered, a breather against an immediate second hit.</summary>
        private void ReviveLocal(float fraction, string why)
        {
            Characters.Character body = LocalPlayer;
            if (body == null || body.health == null) { return; }
            // At least 1 health, the same rule as EndPendingDown.
            body.health.Revive(System.Math.Max(1d, body.health.maximumHealth * fraction));
            // 2 seconds of invulnerability; Tick detaches it once they pass.
            _graceUntil = Now + 2.0d;
            body.invulnerable.Attach(BlockKey);
            CoopTrace.Write("back-up", CoopWorld.CurrentRoom(), detail: why, hp: body.health.currentHealth, slot: _session.LocalSlot);
        }

        /// <summary>The game ends for everyone: the death is taken again, this time for real, with the body back on the floor where it was.</summary>
        private void GameDeath()
        {
            Characters.Character body = LocalPlayer;
            var handle = body != null ? body.GetComponent<Characters.Player.HandlePlayerDeath>() : null;
            int local = _session.LocalSlot;
            RemoveHead(local);
            Characters.Controllers.PlayerInput.blocked.Detach(BlockKey);
            if (body != null) { body.invulnerable.Detach(BlockKey); }
            if (handle == null) { return; }
            // The hooks let the death through while this is set; finally clears it even if the
            // game's method throws.
            _passDeath = true;
            try { handle.OnPlayerDied(); }
            finally { _passDeath = false; }
        }

        // ---- what a downed player looks like ---------------------------------------------------------------------------------------------------------

        private void Hide(int slot, Characters.Character body)
        {
            // Hiding twice would record nothing, since every renderer is already off; the first
            // list is kept.
            if (_hidden[slot] != null) { return; }
            _hiddenBody[slot] = body;
            var list = new List<Renderer>();
            foreach (Renderer r in body.GetComponentsInChildren<Renderer>(true))
            {
                // Only renderers this code turned off are recorded, so Unhide never turns on one
                // that was off before.
                if (!r.enabled) { continue; }
                r.enabled = false;
                list.Add(r);
            }
            _hidden[slot] = list;
        }

        private void Unhide(int slot)
        {
            var list = _hidden[slot];
            _hidden[slot] = null;
            _hiddenBody[slot] = null;
            if (list == null) { return; }
            // Entries may have been destroyed with their object since hiding.
            foreach (Renderer r in list) { if (r != null) { r.enabled = true; } }
        }

        /// <summary>The body's head, taken from the game's own death effect and placed on the map where the body lies, with the weapon's icon when
        /// there is one.</summary>
        private void SpawnHead(int slot, Characters.Character body)
        {
            try
            {
                var head = GameResources.CommonResource.instance.playerDieHeadParts.parts.poolObject.Spawn(true).GetComponent<Characters.Player.PlayerDieHeadParts>();
                head.transform.parent = Level.Map.Instance.transform;
                head.transform.position = body.transform.position;
                Sprite weapon = body.playerComponents?.inventory?.weapon?.polymorphOrCurrent?.icon;
                if (weapon != null) { head.sprite = weapon; }
                head.parts.Initialize(body.movement.push, 1f, true);
                _heads[slot] = head;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Coop] revive: no head for slot " + slot + ": " + e.Message); }
        }

        private void RemoveHead(int slot)
        {
            var head = _heads[slot];
            _heads[slot] = null;
            // An inactive head is left alone and only the reference is dropped.
            try { if (head != null && head.gameObject.activeInHierarchy) { head.parts.poolObject.Despawn(); } }
            catch (Exception e) { Plugin.Log.LogWarning("[Coop] revive: the head of slot " + slot + " stays: " + e.Message); }
        }

        // ---- messages ---------------------------------------------------------------------------------------------------------------------------------

        private void Send(in ReviveMessage message)
        {
            _writer.Reset();
            ReviveMessages.Write(_writer, message);
            // Slot 0 is the host, which decides everything these messages ask for.
            _session.Send(0, MessageType.Revive, _writer, Delivery.Reliable);
        }

        private void Flush()
        {
            _events.Clear();
            // The host applies each event itself as well as broadcasting it, so its own state
            // follows the same path as everyone else's.
            _rules.TakeEvents(_events);
            foreach (ReviveEvent e in _events)
            {
                ReviveMessage m = ReviveMessage.Of(e);
                _writer.Reset();
                ReviveMessages.Write(_writer, m);
                _session.Broadcast(MessageType.Revive, _writer, Delivery.Reliable);
                Apply(m);
            }
            _events.Clear();
        }

        private void OnMessage(GameMessage message, NetReader payload)
        {
            if (!ReviveMessages.TryRead(payload, out ReviveMessage m)) { return; }
            if (m.Kind == ReviveMessageKind.Hold)
            {
                // the host passes a player's hold to the others (with the sender's own slot in it, so no copy has to be trusted about whose hold it is);
                // a copy takes holds only from the host.
                if (_session.IsHost)
                {
                    if (message.FromSlot == _session.LocalSlot) { return; }
                    // The slot is overwritten with the real sender's, whatever the message
                    // claimed.
                    m.BySlot = message.FromSlot;
                    SendHold(m, except: message.FromSlot);
                }
                else if (message.FromSlot != 0) { return; }
                SeeHold(m);
                return;
            }
            if (_session.IsHost)
            {
                // a player is the only one who may ask for their own body back, and the host decides, from its own party state.
                if (m.Kind == ReviveMessageKind.Down)
                {
                    // a player already down reporting again has missed an announcement: the host says it again rather than counting a second down.
                    if (_party.IsDown(message.FromSlot)) { _rules.Reannounce(message.FromSlot, Now); } else { _rules.OnDowned(message.FromSlot, Now); }
                }
                else if (m.Kind == ReviveMessageKind.Final) { CoopTrace.Write("final-death-of", CoopWorld.CurrentRoom(), detail: "a game-over scene", slot: message.FromSlot); _rules.EndRun(Now); }
                else if (m.Kind == ReviveMessageKind.Request)
                {
                    // The requester is always the message's sender; only the target comes from the
                    // payload.
                    ReviveResponse r = _rules.TryRevive(message.FromSlot, m.Slot, Now);
                    CoopTrace.Write("revive-answer", CoopWorld.CurrentRoom(), detail: r + " for slot " + m.Slot, slot: message.FromSlot);
                }
                Flush();
                return;
            }
            // Copies act only on events, and only from the host.
            if (m.Kind != ReviveMessageKind.Event || message.FromSlot != 0) { return; }
            Apply(m);
        }

        private void Apply(in ReviveMessage m)
        {
            int local = _session.LocalSlot;
            CoopRunJournal.Current?.Revive(m);
            switch (m.Event)
            {
                case ReviveEventKind.Downed:
                    SetDown(m.Slot, true, m.CanBeRevived);
                    CoopTrace.Write("downed", CoopWorld.CurrentRoom(), detail: m.CanBeRevived ? "can be revived" : "until the room is cleared", slot: m.Slot);
                    break;
                case ReviveEventKind.Revived:
                case ReviveEventKind.ReturnedAtClear:
                    bool revived = m.Event == ReviveEventKind.Revived;
                    SetDown(m.Slot, false, false);
                    CoopTrace.Write(revived ? "revived" : "returned", CoopWorld.CurrentRoom(), hp: m.HealthFraction, detail: revived ? "by slot " + m.BySlot : "room cleared", slot: m.Slot);
                    // The burst and the flash shots need a body on this copy to show on.
                    if (_playerOf(m.Slot) != null) { _ring.Burst(m.Slot, revived, Now); _flashAt = Now; _flashShot = 0; }
                    if (m.Slot == local) { ReviveLocal(m.HealthFraction, revived ? "revived by " + Name(m.BySlot) : "the room is cleared"); }
                    break;
                case ReviveEventKind.RunOver:
                    _runOver = true;
                    // a player whose own death brought the game-over already has its screen: only the others take the death here.
                    CoopTrace.Write("run-over", CoopWorld.CurrentRoom(), detail: _diedFinal ? "this game's game-over scene" : "everyone is down / a game-over scene");
                    // A player whose own death caused the game-over already has its screen; a
                    // second death would repeat it.
                    if (!_diedFinal) { GameDeath(); }
                    break;
            }
        }

        /// <summary>
        /// One key shared by every instance, so input blocks and invulnerability attached by one
        /// window can be detached by the next.
        /// </summary>
        private static readonly object BlockKey = new object();
        private static readonly double[] FlashShots = { 0.06d, 0.20d, 0.36d, 0.55d };
        private double _flashAt;

        // ---- the hooks ---------------------------------------------------------------------------------------------------------------------------------

        /// <summary>A would-be death either brings the player down (the death itself happens no more) or, for a real game over, goes through as before:
        /// every path into a round's death ends in this one method.</summary>
        [HarmonyPatch(typeof(Characters.Player.HandlePlayerDeath), "OnPlayerDied")]
        public static class DownInsteadOfDeath
        {
            private static bool Prefix(Characters.Player.HandlePlayerDeath __instance)
            {
                // _passDeath lets GameDeath's own call through to the real death.
                if (Current == null || Current._passDeath) { return true; }
                return !Current.LocalDowned(__instance._player);
            }
        }

        /// <summary>A suicide of the local player inside a cutscene is a game over: that death is let through and ends the run.</summary>
        [HarmonyPatch(typeof(Characters.Operations.Health.Suicide), "Run", new System.Type[] { typeof(Characters.Character) })]
        public static class GameOverScene
        {
            private static void Prefix(Characters.Operations.Health.Suicide __instance, Characters.Character owner)
            {
                Characters.Character me = owner;
                if (Current == null || !Current.Active || me == null || me != CoopRevive.LocalPlayer) { return; }
                // only a suicide from inside a cutscene ends the game.
                bool scene = __instance.GetComponentInParent<Runnables.ACutScene>() != null;
                CoopTrace.Write("suicide-seen", CoopWorld.CurrentRoom(), detail: scene ? "in a scene" : "not in a scene", slot: Current._session.LocalSlot);
                // _finalDeath holds only while Suicide.Run runs; the postfix clears it, so a later
                // ordinary death is still taken as a down.
                if (scene) { Current._finalDeath = true; }
            }

            private static void Postfix()
            {
                if (Current != null) { Current._finalDeath = false; }
            }
        }

        /// <summary>A downed local player keeps their abilities: the game's own removal on death is skipped, except for a death that really ends the run.</summary>
        [HarmonyPatch(typeof(Characters.CharacterAbilityManager), "OnDied")]
        public static class KeepAbilitiesWhenDown
        {
            private static bool Prefix(Characters.CharacterAbilityManager __instance)
            {
                // Abilities are removed as usual for a final death, a passed-through death, or
                // outside an active session.
                if (Current == null || Current._passDeath || Current._finalDeath || !Current.Active) { return true; }
                Characters.Character local = CoopRevive.LocalPlayer;
                if (local == null || __instance._character != local) { return true; }
                CoopTrace.Write("abilities-kept", CoopWorld.CurrentRoom(), hp: __instance.Count, slot: Current._session.LocalSlot);
                return false;
            }
        }

        /// <summary>The local player's death effect is not spawned while the run goes on: the body stays where it fell until it is either revived or the
        /// game ends.</summary>
        [HarmonyPatch(typeof(Characters.CharacterDieEffect), "Spawn")]
        public static class KeepTheBody
        {
            private static bool Prefix(Characters.CharacterDieEffect __instance)
            {
                if (Current == null || Current._passDeath || !Current.Active) { return true; }
                // Only the local player's effect is suppressed; any other character dies with its
                // effect.
                return __instance._character != CoopRevive.LocalPlayer;
            }
        }
    }
}

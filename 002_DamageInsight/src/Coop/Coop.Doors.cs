/*
 * Runs a party door vote for co-op play. When a room's reward is out, each player's door press
 * becomes a pick that the host collects, holds in an early queue until every player is done
 * looting or the wait runs out, and then feeds into a DoorVote. Once the vote resolves, the host
 * loads the chosen door, after an extra delay if the result was a coin flip. Clients send presses,
 * take-backs and done notices to slot 0; the host broadcasts State messages that every player
 * stores through Shown and draws through Show. Tick must be called regularly: it starts votes,
 * opens the reward gate, resolves and loads, releases held cut scenes, resends unconfirmed picks
 * and refreshes the panel. Harmony patches feed exit presses and stage fragment drops and loots
 * into the same flow.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using DamageInsight.Coop.Net;
using DamageInsight.Coop.Rules;
using DamageInsight.Coop.Testing;
using DamageInsight.UI;
using FX;
using HarmonyLib;
using Level;
using UnityEngine;
using Data;
using Runnables.Customs;
using Services;
using Characters.Gear.Weapons;
using CutScenes.Shots.Sequences;
using Runnables;
using Singletons;

namespace DamageInsight.Coop
{
    internal sealed class CoopDoors
    {
        public CoopDoors(CoopSession session, CoopWorld world, TeammateTags tags)
        {
            _session = session;
            _world = world;
            _tags = tags;
            _panel = new DoorVotePanel(tags);
            // Registered on host and clients alike; OnMessage itself filters each message kind by
            // role and by sender slot.
            session.RegisterHandler(MessageType.DoorVote, OnMessage);
            // Current is the most recently built instance, which lets the static Harmony patches
            // below reach it.
            Current = this;
        }

        internal static CoopDoors Current { get; private set; }

        public void Dispose()
        {
            _panel.Destroy();
            EndHoldNotice();
            // Only clears Current if it still points here, so disposing an older instance after a
            // newer one exists leaves the newer one reachable.
            if (ReferenceEquals(Current, this)) Current = null;
        }

        /// <summary>
        /// The run's seed, passed with the room key to CoopRandom.ForRoom when a vote begins, to
        /// drive the coin flip.
        /// </summary>
        private static int Seed => GameData.Save.instance.randomSeed;

        public void Press(Gate gate)
        {
            // Presses while the room is unloaded or the world is busy are dropped, not queued.
            if (gate == null || !_world.RoomLoaded || _world.Busy) return;
            // The gate's node index cast to int serves as the door number everywhere in this
            // class; the exit uses ExitDoor, which is 0.
            PressDoor(CoopWorld.CurrentRoom(), (int)gate._nodeIndex,
                Time.realtimeSinceStartupAsDouble, gate._interactSound, gate.transform.position);
        }

        private void PressDoor(uint room, int door, double now, SoundInfo sound, Vector3 at)
        {
            int mine = MyPick(room);
            // A take-back needs the option on (a missing config counts as on), the press to hit my
            // current pick, and more than TakeBackAfter (0.6 s) since my last press. Pressing at
            // 10.0 and again at 10.3 is swallowed by the repeat check below; pressing again at
            // 10.8 withdraws the pick.
            if ((Plugin.CoopDoorVoteTakeBack?.Value ?? true) && mine == door && now - _wishSince > TakeBackAfter)
            {
                // Clearing the wish stops Resend. Resetting _wishSince stops a quick follow-up
                // press from counting as another take-back while a client's stale host state still
                // shows the old pick.
                _wishDoor = -1;
                _wishSince = now;
                if (sound != null) Singletons.PersistentSingleton<SoundManager>.Instance?.PlaySound(sound, at);
                CoopTrace.Write("vote-take-back", room, door, null, null, double.NaN, double.NaN, double.NaN,
                    _session.LocalSlot);
                // The host withdraws directly; a client asks slot 0 with a reliable Withdraw
                // message.
                if (_session.IsHost) TakeBack(_session.LocalSlot, room, now);
                else
                {
                    _writer.Reset();
                    DoorVoteMessage m = DoorVoteMessage.Withdraw(room);
                    DoorVoteMessages.Write(_writer, in m);
                    _session.Send(0, MessageType.DoorVote, _writer, Delivery.Reliable);
                }
                return;
            }
            // The same door in the same room within WishSeconds does nothing more; Resend handles
            // repeats.
            if (_wishDoor == door && _wishRoom == room && now - _wishSince < WishSeconds) return;
            _wishRoom = room;
            _wishDoor = door;                                             // repeated until the host has it
            // Setting _wishSent as well makes Resend wait a full ResendSeconds before the first
            // repeat.
            _wishSince = _wishSent = now;
            if (sound != null) Singletons.PersistentSingleton<SoundManager>.Instance?.PlaySound(sound, at);
            CoopTrace.Write("vote-press", room, door, null, null, double.NaN, double.NaN, double.NaN, _session.LocalSlot);
            Send(room, door, now);
        }

        /// <summary>My pick in `room`: the host's live vote; else, while the reward still waits, my own
        /// press: queued ones travel again with every tick, an early one already waits at the host, and a
        /// vote can be taken back. Whatever the host has taken in already stops the queue from resending.</summary>
        private int MyPick(uint room)
        {
            int mine = _session.LocalSlot;
            // On the host, the open vote is the truth. Once it is resolved there is nothing to
            // take back, so the result is -1; otherwise it is the cast vote, or else the pick
            // still waiting in the early queue.
            if (_session.IsHost && _vote != null && _voteRoom == room)
            {
                if (_vote.IsResolved) return -1;
                return _vote.VoteOf(mine) >= 0 ? _vote.VoteOf(mine) : _early[mine];
            }
            // A client trusts the last host state only while it is for this room, is unresolved
            // and lists a vote for me; otherwise it falls back to its own unconfirmed wish.
            if (_stateAt >= 0 && _state.Room == room && !_state.Resolved && _state.VoteOf(mine) >= 0)
                return _state.VoteOf(mine);
            return _wishRoom == room ? _wishDoor : -1;
        }

        /// <summary>The host takes a pick in again: out of the vote or out of the early queue.</summary>
        private void TakeBack(int slot, uint room, double now)
        {
            // Only a host with an open, unresolved vote for that very room acts; a withdraw for
            // any other room, or from an invalid slot, is dropped.
            if (!_world.IsHost || _vote == null || _voteRoom != room || _vote.IsResolved
                || !PartyState.IsSlot(slot)) return;
            // Clearing the early queue as well keeps a pick made before the gate opened from being
            // cast later by OpenWhenDone.
            _early[slot] = -1;
            _vote.Withdraw(slot, now);
            CoopTrace.Write("vote-taken-back", room, -1, null,
                _vote.SecondsLeft(now) < 0 ? "no picks left: the countdown stopped" : null, double.NaN, double.NaN,
                double.NaN, slot);
            // Broadcasts the changed picks to everyone and applies them locally.
            Tell(now);
        }

        private void Send(uint room, int door, double now)
        {
            // The host casts its own pick in place; clients send theirs reliably to slot 0, the
            // host.
            if (_session.IsHost) Cast(_session.LocalSlot, room, door, now);
            else
            {
                _writer.Reset();
                DoorVoteMessage m = DoorVoteMessage.Press(room, door);
                DoorVoteMessages.Write(_writer, in m);
                _session.Send(0, MessageType.DoorVote, _writer, Delivery.Reliable);
            }
        }

        /// <summary>No more queue: my pick is in, or it was settled elsewhere (I went on by myself).</summary>
        private bool Taken()
        {
            // With no stored host state (_stateAt below 0) this stays false, so the wish keeps
            // being resent until a state arrives.
            return _stateAt >= 0 && _state.Room == _wishRoom
                && (_state.Resolved || _state.VoteOf(_session.LocalSlot) == _wishDoor);
        }

        private void Resend(double now)
        {
            if (_wishDoor < 0) return;
            // A wish dies when the room changes or after WishSeconds. A press at t=100 is resent
            // at about 101, 102 and so on, until the host confirms it or t passes 112.
            if (_wishRoom != CoopWorld.CurrentRoom() || now - _wishSince > WishSeconds) { _wishDoor = -1; return; }
            if (Taken() || now - _wishSent < ResendSeconds) return;
            _wishSent = now;
            Send(_wishRoom, _wishDoor, now);
        }

        // ------------------------------------------------------------------ messages
        private void OnMessage(GameMessage message, NetReader payload)
        {
            // Payloads that fail to parse are ignored.
            if (!DoorVoteMessages.TryRead(payload, out DoorVoteMessage m)) return;
            double now = Time.realtimeSinceStartupAsDouble;
            if (m.Kind == DoorVoteMessageKind.Vote)
            {
                // Only the host handles picks, withdrawals and readies, and only from other slots;
                // its own arrive through direct calls.
                if (_session.IsHost && message.FromSlot != _session.LocalSlot)
                    Cast(message.FromSlot, m.Room, m.Door, now);
            }
            else if (m.Kind == DoorVoteMessageKind.Withdraw)
            {
                if (_session.IsHost && message.FromSlot != _session.LocalSlot)
                    TakeBack(message.FromSlot, m.Room, now);
            }
            else if (m.Kind == DoorVoteMessageKind.Ready)
            {
                if (_session.IsHost && message.FromSlot != _session.LocalSlot)
                    Ready(message.FromSlot, m.Room, now);
            }
            else if (m.Kind == DoorVoteMessageKind.Hold)
            {
                // Hold notices are taken only by clients and only from slot 0.
                if (!_session.IsHost && message.FromSlot == 0) ShowHold(m.Room, m.GateSeconds, m.ReadyMask);
            }
            else
            {
                // Every other kind is a host state: the host ignores it, and clients accept it
                // only from slot 0.
                if (_session.IsHost || message.FromSlot != 0) return;
                Shown(m, now);
                if (m.Resolved) CoopTrace.Write("vote-result-got", m.Room, m.Door, null,
                    Outcome(m.CoinFlip, m.TimedOut), m.Chance, double.NaN, double.NaN, -1);
            }
        }

        /// <summary>One pick landed: straight into the open vote, or queued while the reward still waits.</summary>
        private void Cast(int slot, uint room, int door, double now)
        {
            PartyState party = CoopRevive.Current?.Party;
            // Reasons are checked in order: no session, a room other than the current loaded and
            // idle one, then a door that is not open.
            string refused = !_world.IsHost || party == null ? "no session"
                : room != CoopWorld.CurrentRoom() || !_world.RoomLoaded || _world.Busy ? "another room"
                : !Open(door) ? "door closed" : null;
            // A valid pick in a room without a vote starts one here. Exit rooms depend on this,
            // since Tick only begins a vote when the room has usable gates.
            if (refused == null && (_vote == null || _voteRoom != room)) Begin(room, party, now);
            if (refused != null || _vote == null)
            {
                CoopTrace.Write("vote-refused", room, door, null, refused ?? "no vote", double.NaN, double.NaN,
                    double.NaN, slot);
                return;
            }
            // A pick also marks its player as done with the reward. tell is false because this
            // method broadcasts on its own below.
            Ready(slot, room, now, tell: false);
            // This ready may be the last one the gate waits for, so the gate may open and cast the
            // early picks before this pick is handled.
            OpenWhenDone(now);
            // While the gate is closed, the pick waits in _early. Tell includes the early picks in
            // the state only while the gate is closed, so the others still see it.
            if (!_gateOpen)
            {
                if (_early[slot] != door && !_vote.IsResolved)
                {
                    _early[slot] = door;
                    CoopTrace.Write("vote-early", room, door, null, null, double.NaN, double.NaN, double.NaN, slot);
                }
                Tell(now);
                return;
            }
            VoteResponse response = _vote.Vote(slot, door, now);
            CoopTrace.Write("vote", room, door, null, response.ToString(), double.NaN, double.NaN, double.NaN, slot);
            // A pick that resolves the vote is not told here: Tick announces the result on its
            // next call.
            if (response == VoteResponse.Accepted && !_vote.IsResolved) Tell(now);
        }

        // ------------------------------------------------------------------ host
        public void Tick(double now)
        {
            // Room 0 means there is no current room; nothing is reported or begun then.
            uint room = CoopWorld.CurrentRoom();
            // Every player: noticing the reward is out, and saying so.
            if (_world.Active && _world.RoomLoaded && !_world.Busy && room != 0)
            {
                PartyState party = CoopRevive.Current?.Party;
                // The host begins a vote once the fight is over and the room has usable gates,
                // with at most one vote per room.
                if (_world.IsHost && party != null && FightOver() && Gates().Count > 0
                    && (_vote == null || _voteRoom != room)) Begin(room, party, now);
                // Each player reports done once per room, as soon as any of its own gates is
                // activated; _reportedRoom stops repeats.
                if (_reportedRoom != room && OwnDoorsOpen())
                {
                    _reportedRoom = room;
                    CoopTrace.Write("reward-done", room, -1, null, null, double.NaN, double.NaN, double.NaN,
                        _session.LocalSlot);
                    if (_session.IsHost) Ready(_session.LocalSlot, room, now);
                    else
                    {
                        _writer.Reset();
                        DoorVoteMessage m = DoorVoteMessage.Done(room);
                        DoorVoteMessages.Write(_writer, in m);
                        _session.Send(0, MessageType.DoorVote, _writer,
                            Delivery.Reliable);
                    }
                }
            }

            // A vote opens only once every door is out; one voter waiting defers it, never empties it.
            if (_vote != null && _world.IsHost && _voteRoom == room && _world.RoomLoaded) OpenWhenDone(now);

            if (_vote != null)
            {
                // The vote is void once this player stops being host, the room changes or the room
                // unloads.
                if (!_world.IsHost || _voteRoom != CoopWorld.CurrentRoom() || !_world.RoomLoaded)
                {
                    if (!_vote.IsResolved)
                        CoopTrace.Write("vote-void", _voteRoom, -1, null, null, double.NaN, double.NaN,
                            double.NaN, -1);
                    _vote = null; _gate = null; _loadAt = -1;
                }
                else
                {
                    // Update lets the vote resolve on its own countdown.
                    _vote.Update(now);
                    if (_vote.IsResolved && _loadAt < 0)
                    {
                        DoorVoteResult result = _vote.Result;
                        // Runs once per vote, guarded by _loadAt being below 0. A coin flip delays
                        // the load by CoinFlipSeconds; an agreed result loads on the first tick
                        // after that.
                        _loadAt = now + (result.CoinFlip ? _settings.CoinFlipSeconds : 0.0);
                        CoopTrace.Write("vote-result", _voteRoom, result.Door, null,
                            Outcome(result.CoinFlip, result.TimedOut), result.ChanceOf(result.Door),
                            double.NaN, double.NaN, -1);
                        Tell(now);
                    }
                    // A load that is due still waits while the world is busy.
                    if (_loadAt >= 0 && now >= _loadAt && !_world.Busy)
                    {
                        int door = _vote.Result.Door;
                        // State is cleared before LoadNextMap so that nothing from this vote is
                        // handled again.
                        _vote = null; _gate = null; _loadAt = -1;
                        // door + 1 numbers doors from 1 in the log.
                        Plugin.Log.LogInfo($"[Coop] door vote: the party takes door {door + 1}");
                        Service.Instance?.levelManager?.LoadNextMap((NodeIndex)door);
                    }
                }
            }

            // These run on every player, host or not, on every tick.
            HoldTick(now);
            Resend(now);
            Show(now);
        }

        private static string Outcome(bool coinFlip, bool timedOut)
        {
            // For example, a coin flip that also timed out reads "flip, time up".
            return coinFlip
                ? (timedOut ? "flip, time up" : "flip")
                : (timedOut ? "time up" : "agreed");
        }

        private void Begin(uint room, PartyState party, double now)
        {
            // Masks off the top bit so the key is a non-negative int: room 0x80000005 gives key 5.
            int roomKey = (int)room & int.MaxValue;
            _settings.VoteSeconds = Plugin.CoopDoorVoteSeconds?.Value ?? 10f;       // read when the vote begins
            // Falls back to 60 s when the config entry is missing.
            _gateSettings.MaxWaitSeconds = Plugin.CoopRewardWaitSeconds?.Value ?? 60f;
            _gate = new RoomRewardGate(party, _gateSettings);
            _vote = new DoorVote(roomKey, 2, party, _settings,
                CoopRandom.ForRoom(Seed, roomKey, CoopRandom.Purpose.DoorFlip), _gate);
            _voteRoom = room;
            _loadAt = -1;
            _gateOpen = false;
            // A new vote starts with an empty early queue and a closed gate.
            for (int i = 0; i < _early.Length; i++) _early[i] = -1;
            _gate.Begin(now);
            // Readies that arrived before the vote existed were only recorded in _readyMask; they
            // are replayed into the new gate here.
            if (_readyRoom == room)
                for (int s = 0; s < PartyState.MaxPlayers; s++)
                    if ((_readyMask & (1 << s)) != 0) _gate.MarkDone(s, now);             // early arrivals count
            CoopTrace.Write("reward-wait", room, _gate.WaitingCount, null, null, double.NaN, double.NaN, double.NaN, -1);
        }

        /// <summary>`slot` is done looting `room`.</summary>
        private void Ready(int slot, uint room, double now, bool tell = true)
        {
            // Invalid slots are ignored.
            if (!PartyState.IsSlot(slot)) return;
            // A ready for a new room resets the mask. A mask of 0b101 for room A becomes 0 when
            // the first ready for room B arrives, then gets that slot's bit.
            if (_readyRoom != room) { _readyRoom = room; _readyMask = 0; }
            // Duplicate readies, such as a repeated Done message, change nothing and are not
            // traced again.
            if ((_readyMask & (1 << slot)) != 0) return;
            _readyMask |= 1 << slot;
            CoopTrace.Write("reward-ready", room, -1, null, null, double.NaN, double.NaN, double.NaN, slot);
            // The gate only hears about readies for the room its vote is for; readies for other
            // rooms are kept in the mask for Begin.
            if (_gate != null && _voteRoom == room)
            {
                _gate.MarkDone(slot, now);
                // Telling everyone who is out is what the ticks between would eventually do: say it now.
                if (tell && !_gateOpen && AnyEarly()) Tell(now);
            }
        }

        private void OpenWhenDone(double now)
        {
            // Runs its body at most once per vote, because _gateOpen is only reset by Begin.
            if (_gateOpen || _gate == null || _vote == null) return;
            _gate.Update(now);
            // Released either when everyone is done or when the gate times out, as the trace below
            // distinguishes.
            if (!_gate.IsReleased) return;
            _gateOpen = true;
            CoopTrace.Write("reward-wait-over", _voteRoom, -1, null,
                _gate.TimedOut ? "time up" : "everyone done", double.NaN, double.NaN, double.NaN, -1);
            bool tellEveryone = false;
            // Early picks are cast in slot order. Once one of them resolves the vote, the rest
            // stay in _early until the next Begin, but they are no longer shown because the gate
            // is open.
            for (int s = 0; s < _early.Length; s++)
            {
                if (_early[s] < 0 || _vote.IsResolved) continue;
                tellEveryone = true;
                VoteResponse response = _vote.Vote(s, _early[s], now);
                CoopTrace.Write("vote", _voteRoom, _early[s], null, response.ToString(), double.NaN, double.NaN,
                    double.NaN, s);
                _early[s] = -1;
            }
            if (tellEveryone && !_vote.IsResolved) Tell(now);
        }

        private bool AnyEarly()
        {
            for (int i = 0; i < _early.Length; i++) if (_early[i] >= 0) return true;
            return false;
        }

        // ------------------------------------------------------------------ shared
        private void Tell(double now)
        {
            // Bit s is set for each slot the gate no longer waits for, and for every slot when
            // there is no gate. If only slot 1 is still looting, every bit except bit 1 is set.
            int done = 0;
            for (int s = 0; s < PartyState.MaxPlayers; s++)
                if (_gate == null || !_gate.IsWaitingFor(s)) done |= 1 << s;
            // Early picks are sent only while the gate is closed; seconds left is -1 once the gate
            // is open or when there is no gate.
            DoorVoteMessage state = DoorVoteMessage.State(_voteRoom, _vote, now, _gateOpen ? null : _early, done,
                _gateOpen || _gate == null ? -1f : (float)_gate.SecondsLeft(now));
            _writer.Reset();
            DoorVoteMessages.Write(_writer, in state);
            _session.Broadcast(MessageType.DoorVote, _writer, Delivery.Reliable);
            // The host applies its own broadcast through the same path clients use.
            Shown(state, now);
        }

        /// <summary>
        /// One shared list, cleared on every call to Gates; callers must finish with it before
        /// calling Gates again.
        /// </summary>
        private static readonly List<Gate> Found = new List<Gate>();

        private static List<Gate> Gates()
        {
            Found.Clear();
            Map map = Map.Instance;
            if (map == null) return Found;
            foreach (Gate gate in map.GetComponentsInChildren<Gate>())
                if (gate.isActiveAndEnabled && gate._collider != null && gate._collider.enabled) Found.Add(gate);
            return Found;
        }

        private static bool OwnDoorsOpen()
        {
            // True as soon as any usable gate is activated.
            foreach (Gate gate in Gates()) if (gate.activated) return true;
            return false;
        }

        private static bool FightOver()
        {
            EnemyWaveContainer waves = Map.Instance != null ? Map.Instance.waveContainer : null;
            // The fight counts as over with no wave container, no waves, or a container in any
            // state other than Waiting.
            return waves == null || waves.enemyWaves.Length == 0
                || waves.state != EnemyWaveContainer.State.Waiting;
        }

        /// <summary>A door of this room, closed until the fight is over.</summary>
        private static bool Open(int door)
        {
            // In an exit room, the exit can be picked even before the fight check.
            if (door == ExitDoor && ExitRoom()) return true;        // nothing but the way out is left
            if (!FightOver()) return false;
            // Otherwise the door must match a usable gate's node index, and only after the fight.
            foreach (Gate gate in Gates()) if ((int)gate._nodeIndex == door) return true;
            return false;
        }

        /// <summary>Takes the vote's state in and sets the panel up for the current room.
        /// On a host the vote doubles it: the panel is made for the room, not for the one player.</summary>
        private void Shown(DoorVoteMessage state, double now)
        {
            _state = state;
            // Show and TestPictures measure time from this receive time.
            _stateAt = now;
            CoopRunJournal.Current?.Door(state);
            _shots = 0;
            // The panel's doors are only rebuilt for states about the room this player is in.
            if (state.Room == CoopWorld.CurrentRoom())
            {
                if (ExitRoom()) _panel.SetExit(ExitPicture(), ExitDoor);   // the way out is the only door
                else _panel.SetDoors(Gates());
            }
        }

        private void Show(double now)
        {
            bool visible = false;
            if (_stateAt >= 0)
            {
                if (_state.Resolved)
                {
                    // A resolved state stays on screen for ResultSeconds, then expires.
                    if (now - _stateAt > DoorVotePanel.ResultSeconds(in _state)) _stateAt = -1;   // the result is done
                    else visible = true;
                }
                else if (_state.Room != CoopWorld.CurrentRoom()) _stateAt = -1;                   // we left meanwhile
                else visible = AnyVote();
            }
            if (!visible) { _panel.Hide(); return; }
            _panel.Draw(in _state, _stateAt, now, _session.Roster);
            TestPictures(now - _stateAt);
        }

        private bool AnyVote()
        {
            for (int i = 0; i < PartyState.MaxPlayers; i++) if (_state.VoteOf(i) >= 0) return true;
            return false;
        }

        /// <summary>Test-shot picture frames: the vote itself, the decided result, and the flip.</summary>
        private void TestPictures(double since)
        {
            if (!_state.Resolved)
            {
                // _shots goes from 0 to 2 so each picture is taken once per state. A vote picture
                // comes after TakeBackAfter.
                if (_shots == 0 && since >= TakeBackAfter) { _shots = 1; CoopShots.Extra("vote"); }
                return;
            }
            // With a flip, "flip" is taken at 0.45 s and "result" at 1.35 s; without one, "result"
            // is taken at 0.4 s. If a vote picture already set _shots to 1, the flip picture is
            // skipped.
            if (_state.CoinFlip && _shots < 1 && since >= 0.45) { _shots = 1; CoopShots.Extra("flip"); return; }
            if (_shots >= 2) return;
            if (since >= (_state.CoinFlip ? 1.35 : 0.4)) { _shots = 2; CoopShots.Extra("result"); }
        }

        // ------------------------------------------------------------------ after the reward
        /// <summary>A vote includes the way out: entering the exit asks the vote instead of leaving.</summary>
        [HarmonyPatch(typeof(LoadNextMap), nameof(LoadNextMap.Run))]
        public static class ExitPatch
        {
            private static bool Prefix(LoadNextMap __instance)
            {
                // Returning false skips the game's Run. That happens only when PressExit turned
                // the press into a vote or swallowed it; an exception lets the game run as usual.
                try { return Current?.PressExit(__instance) != true; }
                catch (Exception e) { Plugin.Log.LogWarning("[Coop] the Ghost's exit: " + e.Message); return true; }
            }
        }

        [HarmonyPatch]    // the stage fragments are the take too: the host waits for them the same way
        public static class FragmentPatches
        {
            [HarmonyPatch(typeof(DropFragments), nameof(DropFragments.Run))]
            [HarmonyPostfix]
            private static void AfterRun()
            {
                // Starts this room's fragment wait.
                try { Current?.FragmentsOut(Time.realtimeSinceStartupAsDouble); }
                catch (Exception e) { Plugin.Log.LogWarning("[Coop] fragments dropped: " + e.Message); }
            }

            [HarmonyPatch(typeof(DropFragments), "OnLoot")]
            [HarmonyPostfix]
            private static void AfterLoot(Characters.Character character)
            {
                try
                {
                    Characters.Character player = Service.Instance?.levelManager?.player;
                    // Only the local player's loot counts; the others report through Done
                    // messages.
                    if (player != null && character == player)
                        Current?.FragmentsLooted(Time.realtimeSinceStartupAsDouble);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Coop] fragment looted: " + e.Message); }
            }
        }

        // ------------------------------------------------------------------ state
        private const int ExitDoor = 0;
        /// <summary>
        /// Used both for resending wishes and for rebroadcasting the hold notice.
        /// </summary>
        private const double ResendSeconds = 1.0;
        private const double WishSeconds = 12.0;
        private readonly CoopSession _session;
        private readonly CoopWorld _world;
        private readonly TeammateTags _tags;
        private readonly DoorVotePanel _panel;
        /// <summary>
        /// One shared buffer, reset before every message is written.
        /// </summary>
        private readonly NetWriter _writer = new NetWriter(32);
        private readonly DoorVoteSettings _settings = new DoorVoteSettings();
        private DoorVote _vote;
        private RoomRewardGate _gate;
        private readonly RewardGateSettings _gateSettings = new RewardGateSettings();
        private uint _voteRoom;
        private bool _gateOpen;
        private uint _readyRoom;
        /// <summary>
        /// One bit per slot that said it was done in _readyRoom.
        /// </summary>
        private int _readyMask;
        private uint _reportedRoom;
        /// <summary>
        /// -1 means no load is scheduled.
        /// </summary>
        private double _loadAt = -1;
        /// <summary>
        /// The door picked before the gate opened, by slot; -1 means none.
        /// </summary>
        private readonly int[] _early = new int[PartyState.MaxPlayers];
        private DoorVoteMessage _state;
        /// <summary>
        /// -1 means no state is stored or shown.
        /// </summary>
        private double _stateAt = -1;
        /// <summary>
        /// Test pictures already taken for the current state, from 0 to 2.
        /// </summary>
        private int _shots;
        private uint _wishRoom;
        /// <summary>
        /// -1 means no unconfirmed press.
        /// </summary>
        private int _wishDoor = -1;
        private double _wishSince;
        private double _wishSent;
        /// <summary>
        /// Also the delay before the vote's test picture.
        /// </summary>
        private const double TakeBackAfter = 0.6;
        /// <summary>
        /// Cached statically per map, across instances.
        /// </summary>
        private static Map _exitMap;
        private static OpenGhostContentSelector _exit;

        private uint _fragmentsRoom;                                          // the stage's fragments in this room
        private bool _fragmentsLooted;
        private double _fragmentsAt = -1;

        private Runnables.ACutScene _heldScene;                               // the cut scene on hold, and where
        private uint _heldRoom;
        private string _heldKey;
        private bool _releasing;                                              // our own release: not held again
        private double _holdSentAt = -1;

        // ------------------------------------------------------------------ the exit's door

        /// <summary>The current map's exit, looked up once per map.</summary>
        private static OpenGhostContentSelector Exit()
        {
            Map map = Map.Instance;
            // The lookup reruns whenever Map.Instance changes, and inactive objects are included.
            if (map != _exitMap)
            {
                _exitMap = map;
                _exit = map != null ? map.GetComponentInChildren<OpenGhostContentSelector>(true) : null;
            }
            return _exit;
        }

        /// <summary>A room whose only way on is the exit: it has one, and the room's own gates are out.</summary>
        private static bool ExitRoom() => Exit() != null && Gates().Count == 0;

        /// <summary>The Ghost stands at the way out: the vote needs a face to point at.</summary>
        private static SpriteRenderer ExitPicture()
        {
            OpenGhostContentSelector exit = Exit();
            if (exit == null) return null;
            // Prefers the renderer on a child named "Body", else any renderer below the exit,
            // inactive ones included.
            Transform body = exit.transform.Find("Body");
            return body != null ? body.GetComponent<SpriteRenderer>() : exit.GetComponentInChildren<SpriteRenderer>(true);
        }

        /// <summary>Entering the exit is asking the vote, not leaving it.</summary>
        private bool PressExit(LoadNextMap run)
        {
            // False lets the game's exit work as usual: the option is off, the world is inactive,
            // there is no run, or this is not an exit room.
            if (Plugin.CoopExitVote?.Value == false || !_world.Active || run == null || !ExitRoom()) return false;
            // Only a LoadNextMap that sits under the exit is taken over.
            if (run.GetComponentInParent<OpenGhostContentSelector>() == null) return false;
            // While the room is unloaded or busy, the press is swallowed, so the exit cannot be
            // used to leave without a vote.
            if (!_world.RoomLoaded || _world.Busy) return true;
            uint room = CoopWorld.CurrentRoom();
            double now = Time.realtimeSinceStartupAsDouble;
            CoopTrace.Write("exit-press", room, ExitDoor, null, null, double.NaN, double.NaN, double.NaN, _session.LocalSlot);
            // No sound and no position: PressDoor skips the sound when it is null.
            PressDoor(room, ExitDoor, now, null, Vector3.zero);
            return true;
        }

        // ------------------------------------------------------------------ the stage's own fragments
        private void FragmentsOut(double now)
        {
            uint room = CoopWorld.CurrentRoom();
            // Drops outside a room are ignored.
            if (room == 0) return;
            // A new drop restarts the wait clock and clears the looted flag.
            _fragmentsRoom = room;
            _fragmentsAt = now;
            _fragmentsLooted = false;
            CoopTrace.Write("reward-fragments", room, -1, null, "dropped", double.NaN, double.NaN, double.NaN, -1);
        }

        /// <summary>I took the stage's fragments: I am done with the room.</summary>
        private void FragmentsLooted(double now)
        {
            uint room = CoopWorld.CurrentRoom();
            // Counts once per drop, and only in the room where it dropped.
            if (room == 0 || _fragmentsRoom != room || _fragmentsLooted) return;
            _fragmentsLooted = true;
            CoopTrace.Write("reward-done", room, -1, null, "fragment", double.NaN, double.NaN, double.NaN, _session.LocalSlot);
            // The same done path that activated gates take in Tick.
            if (_session.IsHost) Ready(_session.LocalSlot, room, now);
            else
            {
                _writer.Reset();
                DoorVoteMessage m = DoorVoteMessage.Done(room);
                DoorVoteMessages.Write(_writer, in m);
                _session.Send(0, MessageType.DoorVote, _writer, Delivery.Reliable);
            }
        }

        // ------------------------------------------------------------------ one reward, all of us

        /// <summary>The active players who have not yet taken this stage's fragments, as a mask. 0 once every
        /// one has, or the wait is over.</summary>
        private int HoldBusy(uint room, double now, out double left)
        {
            left = -1;
            // With no drop in this room, or a room other than the current one, nothing holds.
            if (_fragmentsRoom != room || _fragmentsAt < 0 || room != CoopWorld.CurrentRoom()) return 0;
            double waitFor = Plugin.CoopRewardWaitSeconds?.Value ?? 60f;
            // With a 60 s wait, a drop at t=100 and now at t=130, left is 30.
            left = waitFor - (now - _fragmentsAt);
            if (left <= 0) return 0;
            PartyState party = CoopRevive.Current?.Party;
            if (party == null) return 0;
            int busy = 0;
            for (int s = 0; s < PartyState.MaxPlayers; s++)
            {
                if (!party.IsActive(s)) continue;
                // The local player counts by the fragment flag; the others count by any done
                // report in this room, gate or fragment.
                bool looted = s == _session.LocalSlot
                    ? _fragmentsLooted
                    : _readyRoom == room && (_readyMask & (1 << s)) != 0;
                if (!looted) busy |= 1 << s;
            }
            return busy;
        }

        /// <summary>A cut scene meant for the host's players: hold it while a teammate has unfinished business
        /// in the room, and release it the moment that ends. False: shown as though the mod were not there.</summary>
        internal bool HoldScene(uint room, string key, Runnables.ACutScene scene)
        {
            // _releasing keeps the scene that HoldTick runs from being caught again by its own
            // release.
            if (!_session.IsHost || _releasing) return false;
            if (Plugin.CoopSceneWaitsForRewards?.Value == false) return false;
            double now = Time.realtimeSinceStartupAsDouble;
            if (HoldBusy(room, now, out double left) == 0) return false;
            // Asking again for the same scene keeps the hold and its broadcast timer unchanged.
            if (_heldScene != scene)
            {
                _heldScene = scene;
                _heldRoom = room;
                _heldKey = key;
                _holdSentAt = -1;
                CoopTrace.Write("scene-held", room, -1, null, key, left, double.NaN, double.NaN, -1);
            }
            return true;
        }

        /// <summary>Let the held scene go once nobody is busy, or the host gave up waiting.</summary>
        private void HoldTick(double now)
        {
            if (!_session.IsHost || _heldKey == null) return;
            // If the scene is gone or the room changed, the hold is dropped and the scene is not
            // run.
            if (_heldScene == null || _heldRoom != CoopWorld.CurrentRoom())   // the room went on without it
            {
                CoopTrace.Write("scene-hold-void", _heldRoom, -1, null, _heldKey, double.NaN, double.NaN, double.NaN, -1);
                EndHold();
                return;
            }
            int busy = HoldBusy(_heldRoom, now, out double left);
            if (busy == 0)
            {
                // A copy is kept because EndHold clears _heldScene.
                var scene = _heldScene;
                CoopTrace.Write("scene-released", _heldRoom, -1, null, _heldKey + (left <= 0 ? ": time up" : ": everyone took the reward"), double.NaN, double.NaN, double.NaN, -1);
                EndHold();
                _releasing = true;
                // finally resets the flag even if the scene throws.
                try { scene.Run(); } finally { _releasing = false; }
                return;
            }
            // Rebroadcasts at most once per ResendSeconds and unreliably, since the next one
            // follows; the end of the hold goes reliably in EndHold.
            if (_holdSentAt < 0 || now - _holdSentAt >= ResendSeconds)
            {
                _holdSentAt = now;
                _writer.Reset();
                DoorVoteMessage h = DoorVoteMessage.Held(_heldRoom, (float)left, busy);
                DoorVoteMessages.Write(_writer, in h);
                _session.Broadcast(MessageType.DoorVote, _writer, Delivery.Unreliable);
                ShowHold(_heldRoom, (float)left, busy);
            }
        }

        private void EndHold()
        {
            uint room = _heldRoom;
            _heldScene = null;
            _heldKey = null;
            _holdSentAt = -1;
            _writer.Reset();
            // Left -1 with busy 0 tells clients to clear the notice, which ShowHold does for any
            // negative left.
            DoorVoteMessage m = DoorVoteMessage.Held(room, -1, 0);
            DoorVoteMessages.Write(_writer, in m);
            _session.Broadcast(MessageType.DoorVote, _writer, Delivery.Reliable);
            EndHoldNotice();
        }

        private void ShowHold(uint room, float left, int busy)
        {
            if (left < 0 || busy == 0 || room != CoopWorld.CurrentRoom()) { EndHoldNotice(); return; }
            // Rounds up: 4.2 s left shows as 5.
            int seconds = (int)Math.Ceiling(left);
            string line;
            // The player still holding everyone up gets their own line; the others get the list of
            // names.
            if ((busy & (1 << _session.LocalSlot)) != 0) line = Lang.Loc.F("Take your reward: the others wait ({0} s)", seconds);
            else
            {
                var names = new List<string>();
                for (int s = 0; s < PartyState.MaxPlayers; s++)
                    if ((busy & (1 << s)) != 0) names.Add(_session.PlayerAt(s)?.Name ?? ("P" + (s + 1)));
                line = Lang.Loc.F("Waiting for {0} to take the reward ({1} s)", string.Join(", ", names), seconds);
            }
            // The 2.5 s duration outlasts the 1 s gap between rebroadcasts.
            Notice.Show("reward-hold", line, 2.5f);
        }

        private static void EndHoldNotice() => Notice.Hide("reward-hold");
    }

    [HarmonyPatch(typeof(GraveDiggerGraveContainer), "Update")]
    internal static class CoopGraveDiggerGraves
    {
        private static void Prefix(GraveDiggerGraveContainer __instance)
        {
            // Only while co-op is active, null entries are removed from _graves before the game's
            // Update runs.
            if (CoopWorld.Current?.Active == true)
                __instance._graves?.RemoveAll(grave => grave == null);
        }
    }
}

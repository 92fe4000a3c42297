/*
 * Keeps a co-op run's shared history next to the single-player run journal. CoopRunJournal is
 * polled through Tick. It binds to the current RunRecord whenever the co-op run changes, then
 * keeps roster, balance, room totals and boss shares up to date on the attached CoopRunRecord.
 * Revive, door, join, leave and run-end hooks add their own events. The local slot's part goes out
 * as JSON through CoopRunMessages, deflated when that is smaller. Teammates' parts arrive in
 * OnPart and are merged at once, or parked per slot until Start can merge them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using DamageInsight.Coop.Net;
using DamageInsight.Coop.Rules;
using DamageInsight.Coop.Social;
using Data;
using DamageInsight.Crash;
using DamageInsight.History;

namespace DamageInsight.Coop
{
    /// <summary>
    /// Every client's side of a co-op run history: writes its own `CoopRunRecord` (damage
    /// board, from-share totals, boss framing from the board's roster, deaths, revives,
    /// doors), sends its slot's part to the host at most every 30 s, and merges whatever
    /// the host relays. Runs exist to answer "what happened" — everything here is written
    /// from Unity-thread hooks into the record that `RunJournal` keeps up anyway.
    /// </summary>
    internal sealed class CoopRunJournal
    {
        /// <summary>
        /// Minimum gap in seconds between routine sends; the join and run-end paths get round it by
        /// zeroing _nextSend or passing zero to Send.
        /// </summary>
        public const double SendSeconds = 30;

        /// <summary>
        /// Dispose clears this only while it still points at that instance, so disposing an older
        /// journal leaves a newer one in place.
        /// </summary>
        public static CoopRunJournal Current { get; private set; }

        readonly CoopSession _session;
        /// <summary>
        /// Reused for every outgoing part; CoopRunMessages.Write resets it first. 4 &lt;&lt; 10
        /// gives an initial capacity of 4096 bytes.
        /// </summary>
        readonly NetWriter _writer = new NetWriter(4 << 10);
        /// <summary>
        /// Parts that could not be merged yet, keyed by sender slot, so only the latest part per
        /// slot is kept; Start merges the ones for its run key and clears all.
        /// </summary>
        readonly Dictionary<int, (string, CoopPart)> _pending = new Dictionary<int, (string, CoopPart)>();

        RunRecord _run;
        CoopRunRecord _coop;
        /// <summary>
        /// How many "boss" events of the run have already been copied, so Bosses only handles newer
        /// ones.
        /// </summary>
        int _bosses;
        /// <summary>
        /// Index into _run.Maps of the room being counted; -1 until the first room is seen.
        /// </summary>
        int _room = -1;
        /// <summary>
        /// RunJournal.DealtSoFar at room entry; the room's dealt total is the growth since then.
        /// </summary>
        double _roomDealt;
        /// <summary>
        /// Fingerprint of the last roster written; Start resets it to "" to force a rewrite.
        /// </summary>
        string _roster = "";
        /// <summary>
        /// _nextTick limits Tick's work to once per second; _nextSend is the earliest time a
        /// routine send may go.
        /// </summary>
        double _nextTick, _nextSend;
        /// <summary>
        /// Set whenever something worth sharing changed; only Send clears it.
        /// </summary>
        bool _sendSoon;

        public CoopRunJournal(CoopSession session)
        {
            _session = session;
            Current = this;
            // OnPart reads parts as relayed by the host, hence the relay flag for the same message
            // type.
            session.RegisterHandler(MessageType.CoopRunPart, OnPart);
            session.SetRelay(MessageType.CoopRunPart, true);
            session.PlayerJoined += OnJoined;
            session.PlayerLeft += OnLeft;
            RunJournal.Ending += OnEnding;
        }

        public void Dispose()
        {
            // Undoes the event subscriptions made by the constructor.
            _session.PlayerJoined -= OnJoined;
            _session.PlayerLeft -= OnLeft;
            RunJournal.Ending -= OnEnding;
            if (Current == this) Current = null;
        }

        /// <summary>
        /// True only while the attached co-op record is still the one on the bound run and that run
        /// is in progress; the hooks check it so nothing is written after the run ends or is
        /// replaced.
        /// </summary>
        bool Recording =>
            _coop != null && _run != null && ReferenceEquals(_run.Coop, _coop) && _run.Result == RunResult.InProgress;

        /// <summary>
        /// Play time since the run's StartPlay, clamped at zero, used as the time of hook events; 0
        /// while no run is bound.
        /// </summary>
        int T => _run != null ? Math.Max(0, GameData.Progress.playTime - _run.StartPlay) : 0;

        public void Tick(double now)
        {
            if (now < _nextTick) return;
            _nextTick = now + 1.0;

            RunRecord run = RunJournal.Current;
            // Nothing is recorded outside an active co-op world with an in-progress run.
            if (run == null || run.Result != RunResult.InProgress || CoopWorld.Current?.Active != true) return;
            // Rebinds when the journal holds a different run object or the run's Coop record is
            // not this one's.
            if (!ReferenceEquals(run, _run) || run.Coop == null || !ReferenceEquals(run.Coop, _coop)) Start(run);
            // Start returns early while CoopWorld.RunId is 0, leaving Recording false, so binding
            // is retried on the next tick.
            if (!Recording) return;

            Players();
            Balance();
            Room();
            Bosses();
            // Example: a room change at now = 100 with _nextSend = 95 sends at once, and the next
            // routine send may go at 130.
            if (_sendSoon && now >= _nextSend) Send(now);
        }

        void Start(RunRecord run)
        {
            ulong runId = CoopWorld.RunId;
            // A zero id means no co-op run is known yet; _run stays unbound.
            if (runId == 0) return;
            string id = ReportPayload.RunKeyOf(runId);
            _run = run;
            _roster = "";
            _room = -1;
            // A record with the same key is reused, so binding again keeps its events and merged
            // parts.
            if (run.Coop != null && run.Coop.Id == id)
            {
                _coop = run.Coop;       // This run's record, kept from before.
            }
            else
            {
                _coop = new CoopRunRecord { Id = id, Seed = run.Seed, Started = run.Started, DarkMirror = run.DarkMirror, Level = run.Level, Result = RunResult.InProgress };
                Plugin.Log.LogInfo("[Coop] run history: co-op run " + id);
            }
            // The local slot is written on every bind, kept records included.
            _coop.Self = _session.LocalSlot;
            Players();
            _coop.Attach(run);
            // Boss events already in the run at bind time count as seen, so Bosses does not copy
            // them.
            _bosses = run.Events.Count(e => e.Kind == "boss");

            // Parts that arrived before this journal existed (or before the run did).
            foreach (int slot in _pending.Keys.ToList())
            {
                (string runKey, CoopPart part) = _pending[slot];
                // Parts for any other run key are dropped by the Clear below.
                if (runKey == id) _coop.MergePart(part);
            }
            _pending.Clear();

            RunJournal.Touch();
            // The own part goes out on the first tick where now has reached _nextSend.
            _sendSoon = true;
        }

        void Players()
        {
            // Fingerprint of slot, player id and name; any change re-adds every roster entry at
            // the current T.
            string roster = string.Join("|", _session.Roster.Select(p => p.Slot + ":" + p.PlayerId + ":" + p.Name));
            if (roster == _roster) return;
            _roster = roster;
            foreach (RosterEntry player in _session.Roster)
                _coop.AddPlayer(player.Slot, SocialRules.PlayerKey(player.PlayerId), player.Name, player.Slot, player.Slot == 0, T);
            RunJournal.Touch();
        }

        void Balance()
        {
            BalanceSettings balance = CoopHostRules.Current?.Balance;
            // Skipped when there are no host rules, the mode is empty, or mode and blind flag are
            // unchanged.
            if (balance == null || string.IsNullOrEmpty(balance.Mode) || (balance.Mode == _coop.Balance && balance.Blind == _coop.Blind)) return;
            _coop.Balance = balance.Mode;
            _coop.Blind = balance.Blind;
            RunJournal.Touch();
        }

        /// <summary>Per-room totals, from the journal's own (fight-filtered) room counters.</summary>
        void Room()
        {
            // The last map is the current room, e.g. three maps give room 2.
            int room = _run.Maps.Count - 1;
            if (room < 0) return;
            if (room != _room)
            {
                // Close the old room's counters, then mark the move.
                if (_room >= 0) CountRoom(_room);
                _room = room;
                _roomDealt = RunJournal.DealtSoFar;
                RunMap map = _run.Maps[room];
                // Entry time is taken from the map's own T, relative to StartPlay.
                _coop.Add(CoopEvent.Entered(room, map.T - _run.StartPlay, map.Chapter, map.Stage, map.StageName, map.Map, map.Type));
                // Rooms only ever grows.
                _coop.Rooms = Math.Max(_coop.Rooms, room + 1);
                RunJournal.Touch();
                _sendSoon = true;
                return;
            }
            // Same room as last tick: refresh its counters.
            CountRoom(room);
        }

        /// <summary>Puts the journal's room counters onto the self player's folder row, once.</summary>
        void CountRoom(int room)
        {
            if (room < 0 || room >= _run.Maps.Count) return;
            CoopPart part = _coop.Part(_coop.Self);
            // Nothing is written until the record holds a part for the self slot.
            if (part == null) return;
            RunMap map = _run.Maps[room];
            CoopRoom r = part.RoomOf(room);
            // The current room's deal is (still) growing; every other row settled long ago.
            double dealt = room == _room ? Math.Max(0, RunJournal.DealtSoFar - _roomDealt) : r.Dealt;
            // Touches the journal only when some counter changed.
            if (r.Dealt == dealt && r.Taken == map.Lost && r.Hits == map.Hits && r.Kills == map.Kills) return;
            r.Dealt = dealt;
            r.Taken = map.Lost;
            r.Hits = map.Hits;
            r.Kills = map.Kills;
            RunJournal.Touch();
        }

        /// <summary>Boss frames appear in the board's roster a few seconds after the journal's — copy their shares.</summary>
        void Bosses()
        {
            List<RunEvent> bosses = _run.Events.Where(e => e.Kind == "boss").ToList();
            if (bosses.Count <= _bosses) return;
            // One snapshot of each board player that has a share, holding that player's room
            // total; every boss event added in this pass gets the same list.
            List<CoopShare> shares = CoopDamageBoard.Current?.Players()
                .Where(p => p.Share != null)
                .Select(p => new CoopShare { Player = p.Slot, Dealt = p.Share.RoomTotal })
                .ToList();
            foreach (RunEvent boss in bosses.Skip(_bosses))
            {
                // The event's Value is the current room map's Seconds, 0 when no room is being
                // counted.
                int seconds = _room >= 0 && _room < _run.Maps.Count ? _run.Maps[_room].Seconds : 0;
                _coop.Add(new CoopEvent { Kind = "boss", Room = _room, T = boss.T - _run.StartPlay, Id = boss.Id, Name = boss.Name, Value = seconds, Shares = shares });
            }
            _bosses = bosses.Count;
            RunJournal.Touch();
        }

        /// <summary>Called from <see cref="CoopRevive"/> on the Unity thread, for someone else's transition.</summary>
        public void Revive(in ReviveMessage m)
        {
            if (!Recording) return;
            switch (m.Event)
            {
                case ReviveEventKind.Downed:
                    // The flag passed is true when the downed player cannot be revived.
                    _coop.Add(CoopEvent.Downed(_room, T, m.Slot, !m.CanBeRevived, "", ""));
                    break;
                case ReviveEventKind.Revived:
                    _coop.Add(CoopEvent.Revived(_room, T, m.Slot, m.BySlot, m.HealthFraction));
                    break;
                case ReviveEventKind.ReturnedAtClear:
                    _coop.Add(CoopEvent.Returned(_room, T, m.Slot, m.HealthFraction));
                    break;
                default:
                    // Unknown kinds return without touching the journal.
                    return;
            }
            RunJournal.Touch();
        }

        /// <summary>Called from <see cref="CoopDoors"/> when a resolution arrives.</summary>
        public void Door(DoorVoteMessage state)
        {
            if (!Recording || !state.Resolved) return;
            // Keeps one door result per room; later resolutions in that room are ignored.
            if (_coop.Events.Any(e => e.Kind == "door" && e.Room == _room)) return;
            _coop.Add(CoopEvent.DoorResult(_room, T, state.Votes, state.Door, state.CoinFlip, state.TimedOut, state.Chance, null));
            RunJournal.Touch();
        }

        void OnJoined(RosterEntry player)
        {
            if (!Recording) return;
            CoopPlayer row = _coop.Player(player.Slot);
            // A rejoin is logged only when the slot's row has the same player key; either way a
            // send is flagged.
            if (row != null && row.PlayerId == SocialRules.PlayerKey(player.PlayerId))
            {
                _coop.Add(new CoopEvent { Kind = "rejoin", Room = _room, T = T, Player = player.Slot });
                RunJournal.Touch();
            }
            _sendSoon = true;
            // With _nextSend at 0, the next tick sends whatever the throttle says.
            _nextSend = 0;  // Let the newcomer's (possibly zeroed) part out now.
        }

        void OnLeft(RosterEntry player, LeaveReason why)
        {
            if (!Recording) return;
            // Goodbye maps to "quit", Kicked to "kicked", and any other reason to "timeout".
            string how = why == LeaveReason.Goodbye ? "quit" : why == LeaveReason.Kicked ? "kicked" : "timeout";
            _coop.Add(new CoopEvent { Kind = "left", Room = _room, T = T, Player = player.Slot, How = how });
            RunJournal.Touch();
        }

        void OnEnding(RunRecord run)
        {
            // Unlike Recording, this check does not require the run to be in progress.
            if (!ReferenceEquals(run, _run) || _coop == null || !ReferenceEquals(run.Coop, _coop)) return;
            if (_room >= 0) CountRoom(_room);       // The room the run ended in.
            // The end time is clamped at zero.
            _coop.Add(CoopEvent.RunEnd(_room, Math.Max(0, run.EndPlay - run.StartPlay), run.Result));
            _coop.Result = run.Result;
            _coop.Ended = run.Ended;
            _coop.Rooms = Math.Max(_coop.Rooms, run.Maps.Count);
            // Passing 0 sends now and sets _nextSend to 30.
            Send(0);                                // One last push, now.
            // Counts players whose part carries a Run, for the log line.
            int with = _coop.Players.Count(p => _coop.Part(p.Slot)?.Run != null);
            Plugin.Log.LogInfo($"[Coop] run history: run {_coop.Id} ended ({run.Result}, {_coop.Rooms} rooms, slot {_coop.Self}): " +
                               $"{with}/{_coop.Players.Count} parts, {_coop.Events.Count} events, balance {(_coop.Balance.Length > 0 ? _coop.Balance : "?")}" +
                               $"{(_coop.Blind ? " (blind)" : "")}");
        }

        /// <summary>Sends this slot's own part to the host, who relays it on, at most every 30 s.</summary>
        void Send(double now)
        {
            _sendSoon = false;
            // The throttle restarts even when the checks below skip the send.
            _nextSend = now + SendSeconds;
            // No send without a self slot or when the roster has fewer than two entries.
            if (_coop == null || _coop.Self < 0 || _session.Roster.Count < 2) return;
            CoopPart part = _coop.OwnPart(_run);
            CoopRunMessages.Write(_writer, _coop.Id, part.ToJson());
            _session.Broadcast(MessageType.CoopRunPart, _writer, Delivery.Reliable);
            // The trace carries the run id, part version and encoded byte length.
            CoopTrace.Write("run-part-sent", 0, -1, null, _coop.Id + " v" + part.Version, _writer.Length, double.NaN, double.NaN, -1);
        }

        /// <summary>A teammate's part, relayed by the host. Whenever it comes: merges now, or waits for the run.</summary>
        void OnPart(GameMessage message, NetReader payload)
        {
            // Each read failure is logged and the part is dropped.
            if (!CoopRunMessages.Read(payload, out string runId, out string json)) { Plugin.Log.LogWarning("[Coop] run history: a teammate's part could not be read"); return; }
            CoopPart part = CoopPart.FromJson(json);
            if (part == null) { Plugin.Log.LogWarning("[Coop] run history: a teammate's part could not be read"); return; }
            // The slot comes from the message's sender, not from the JSON.
            part.Slot = message.FromSlot;
            bool merged = RunJournal.MergeCoopPart(runId, part);
            // When the journal cannot merge it yet, it is parked for Start.
            if (!merged) _pending[part.Slot] = (runId, part);
            CoopTrace.Write("run-part-got", 0, -1, null, runId + " v" + part.Version + (merged ? "" : " (kept for later)"), double.NaN, double.NaN, double.NaN, part.Slot);
            // Final parts are logged, noting whether their numbers include "kills".
            if (part.Run != null && part.Run.Result != RunResult.InProgress)
                Plugin.Log.LogInfo($"[Coop] run history: slot {part.Slot}'s final part v{part.Version} ({part.Run.Result}, end numbers " +
                                   (part.Run.Numbers.ContainsKey("kills") ? "yes" : "no") + ") " + (merged ? "merged" : "kept for later"));
        }
    }

    /// <summary>Fire-and-forget per-teammate run-history parts.</summary>
    public static class CoopRunMessages
    {
        /// <summary>
        /// Byte limit for the run id, used on both write and read.
        /// </summary>
        public const int MaxIdBytes = 64;
        /// <summary>
        /// 900 * 1024 = 921600 bytes, the largest body Read accepts.
        /// </summary>
        public const int MaxBytes = 900 * 1024;

        public static void Write(NetWriter w, string runId, string json)
        {
            byte[] plain = Encoding.UTF8.GetBytes(json ?? "");
            byte[] packed = Deflate(plain);
            // The deflated body is used only when it is strictly smaller; a failed Deflate returns
            // null and plain is sent.
            bool deflated = packed != null && packed.Length < plain.Length;
            byte[] body = deflated ? packed : plain;
            w.Reset();
            // Layout: flag byte (1 deflated, 0 plain), run id, Int32 body length, body.
            w.WriteByte((byte)(deflated ? 1 : 0));
            w.WriteString(runId ?? "", MaxIdBytes);
            w.WriteInt32(body.Length);
            w.WriteBytes(body, 0, body.Length);
        }

        public static bool Read(NetReader r, out string runId, out string json)
        {
            runId = "";
            json = "";
            try
            {
                byte flag = r.ReadByte();
                runId = r.ReadString(MaxIdBytes);
                int length = r.ReadInt32();
                // Rejects a negative length, one over MaxBytes or past the remaining bytes, and
                // any flag other than 0 or 1.
                if (length < 0 || length > MaxBytes || length > r.Remaining || flag > 1) return false;
                ArraySegment<byte> tail = r.ReadBytes(length);
                // Copies the segment into a standalone array for Inflate and GetString.
                byte[] body = new byte[tail.Count];
                Array.Copy(tail.Array, tail.Offset, body, 0, tail.Count);
                json = Encoding.UTF8.GetString(flag == 1 ? Inflate(body) : body);
                // An empty run id counts as a failure even when the body decoded.
                return runId.Length > 0;
            }
            catch (Exception) { return false; }
        }

        static byte[] Deflate(byte[] plain)
        {
            try
            {
                using (var buffer = new MemoryStream())
                {
                    // The buffer is left open, so it can still be read after the deflate stream is
                    // disposed.
                    using (var deflate = new DeflateStream(buffer, CompressionMode.Compress, true)) deflate.Write(plain, 0, plain.Length);
                    return buffer.ToArray();
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>Throws (caught by <see cref="Read"/>) on bad data, and refuses to inflate past what <see cref="MaxBytes"/> allows unpacked.</summary>
        static byte[] Inflate(byte[] packed)
        {
            using (var source = new MemoryStream(packed))
            using (var deflate = new DeflateStream(source, CompressionMode.Decompress))
            using (var buffer = new MemoryStream())
            {
                // Decompresses in 16 KiB chunks.
                var chunk = new byte[16 << 10];
                int read;
                while ((read = deflate.Read(chunk, 0, chunk.Length)) > 0)
                {
                    buffer.Write(chunk, 0, read);
                    // The cap is 8 * 921600 = 7372800 bytes of output; going past it throws.
                    if (buffer.Length > 8 * MaxBytes) throw new InvalidDataException("too big");
                }
                return buffer.ToArray();
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using DamageInsight.Coop.Net;
using DamageInsight.Recording;
using Singletons;
using UnityEngine;

namespace DamageInsight.Coop
{
    /// <summary>
    /// The party's damage: every player's own damage, taken from each own game's own records.
    ///
    /// Nothing measures the other players here — each game measures itself the way it always does,
    /// and what crosses the network is a few numbers about the player: this run's total, this
    /// room's, the recent damage per second and how that is spread over the sources. That is what
    /// <see cref="DamageShare"/> carries, once every two seconds, on the side channel.
    ///
    /// A player who is not linked is simply not on the board.
    /// </summary>
    internal sealed class CoopDamageBoard
    {
        /// <summary>How often a game tells the others its own damage, in seconds.</summary>
        public const double SendSeconds = 2.0;

        /// <summary>
        /// Set by every new board and cleared only by the Dispose of the board that is still
        /// current, so it always points at the newest board.
        /// </summary>
        public static CoopDamageBoard Current { get; private set; }

        private readonly CoopSession _session;
        private readonly NetWriter _writer = new NetWriter(256);
        private readonly Dictionary<DamageSource, double> _bySource = new Dictionary<DamageSource, double>();
        private readonly List<(float at, double amount)> _hits = new List<(float, double)>();
        private readonly Dictionary<int, Player> _players = new Dictionary<int, Player>();
        private int _roomIndex = -1;
        private double _run;
        private double _room;
        private bool _changed;
        private double _nextSend;

        /// <summary>The seed of the run this board counts for; 0 when no run is in progress.</summary>
        private int _seed;

        /// <summary>
        /// The board of the last game of a co-op session. A game restart builds a new
        /// <see cref="CoopSession"/> and with it a new board, and the numbers have to survive that
        /// restart: the damage is recorded during a run, and the menu that goes through the restart
        /// comes after it. Only a board of the same run is taken over.
        /// </summary>
        private static CoopDamageBoard s_kept;

        public CoopDamageBoard(CoopSession session)
        {
            _session = session;
            Current = this;
            _seed = RunSeed();

            // What this game takes with it to the menu after the restart.
            CoopDamageBoard kept = s_kept;
            // A kept board is taken over at most once; a board from a different run, or from no
            // run at all, is dropped here rather than left for a later game.
            s_kept = null;
            // A board built where no run is in progress (seed 0) takes the kept one over, together
            // with the seed of its run.
            if (kept != null && (_seed == 0 || kept._seed == _seed))
            {
                _seed = kept._seed;
                _run = kept._run;
                _room = kept._room;
                _roomIndex = kept._roomIndex;
                foreach (KeyValuePair<DamageSource, double> pair in kept._bySource) _bySource[pair.Key] = pair.Value;
                // The Player objects are shared with the kept board, not copied, and the hits are
                // not taken over, so the damage per second starts again from nothing.
                foreach (KeyValuePair<int, Player> pair in kept._players) _players[pair.Key] = pair.Value;
                // Makes the first due Tick send the taken-over totals even before any new hit.
                _changed = true;
            }

            session.RegisterHandler(MessageType.DamageShare, OnMessage);
            session.SetRelay(MessageType.DamageShare, true);
            // Without the matching removal in Dispose, a board of an earlier game would keep
            // counting alongside the new one.
            DamageLog.Recorded += OnRecorded;
        }

        public void Dispose()
        {
            DamageLog.Recorded -= OnRecorded;

            // This game's numbers are about the run; the next game of the session takes them over.
            s_kept = _seed != 0 ? this : null;
            // A newer board may already be Current; only this board's own reference is cleared.
            if (ReferenceEquals(Current, this)) Current = null;
        }

        /// <summary>Every player on the board: this one first, then the others in turn.</summary>
        public IEnumerable<Player> Players()
        {
            Player own = Own();
            // Own always comes first and exists even before any damage, with its numbers refreshed
            // on every call.
            yield return own;
            foreach (Player player in _players.Values.Where(p => p.Slot != own.Slot).OrderBy(p => p.Slot))
            {
                // Entries are never removed; a player whose slot is empty in the session is
                // skipped, not forgotten.
                if (_session.PlayerAt(player.Slot) != null) yield return player;
            }
        }

        /// <summary>A player's name, once the joining has told who they are.</summary>
        public string NameOf(int slot) => _session.PlayerAt(slot)?.Name ?? ("Player " + (slot + 1));

        /// <summary>True when somebody besides this game's own player is on the board.</summary>
        public bool HasTeammates => _players.Keys.Any(slot => slot != _session.LocalSlot && _session.PlayerAt(slot) != null);

        private Player Own()
        {
            int slot = _session.LocalSlot;
            if (!_players.TryGetValue(slot, out Player player)) _players[slot] = player = new Player { Slot = slot };
            player.Share = Snapshot();
            return player;
        }

        private void OnRecorded(DamageRecord record)
        {
            // Damage taken by the player and hits of zero or less count for nothing.
            if (record.ToPlayer || record.Amount <= 0) return;

            // A new run on the same session has nothing from the last one on it.
            int seed = RunSeed();
            // Seed 0 (menus, castle) never resets; only a different run's seed clears the totals.
            if (seed != 0 && seed != _seed)
            {
                _seed = seed;
                _run = _room = 0;
                _roomIndex = -1;
                _bySource.Clear();
                _hits.Clear();
            }

            // Any change of room, going back to an earlier one included, starts the room total
            // again; the run total keeps going.
            if (record.Room != _roomIndex)
            {
                _roomIndex = record.Room;
                _room = 0;
            }

            _run += record.Amount;
            _room += record.Amount;
            _bySource.TryGetValue(record.Source, out double sourceTotal);
            _bySource[record.Source] = sourceTotal + record.Amount;
            _hits.Add((Time.unscaledTime, record.Amount));
            // Once the list passes 4000 hits the oldest 2000 go, so it never holds more than 4000
            // however long the run.
            if (_hits.Count > 4000) _hits.RemoveRange(0, 2000);
            _changed = true;
        }

        /// <summary>The seed of the run that is in progress; 0 on the menus and anywhere else.</summary>
        private static int RunSeed()
        {
            try
            {
                // A missing service, level manager or chapter, or any exception in reading the
                // save, all give 0.
                Level.Chapter chapter = Singleton<global::Services.Service>.Instance?.levelManager?.currentChapter;
                if (chapter == null
                    || chapter.type == Level.Chapter.Type.Test
                    || chapter.type == Level.Chapter.Type.Tutorial
                    || chapter.type == Level.Chapter.Type.Castle
                    || chapter.type == Level.Chapter.Type.HardmodeCastle) return 0;
                return Data.GameData.Save.instance.randomSeed;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Room is sent as 0 until a first hit has set it; only the eight largest sources are sent,
        /// each as a byte.
        /// </summary>
        private DamageShare Snapshot() => new DamageShare
        {
            RunTotal = _run,
            RoomTotal = _room,
            Room = Math.Max(0, _roomIndex),
            Dps = DamageShare.DpsOf(_hits, Time.unscaledTime, 8f),
            Sources = _bySource.OrderByDescending(p => p.Value).Take(DamageShare.MaxSources).Select(p => ((byte)p.Key, p.Value)).ToList()
        };

        /// <summary>Called every frame; sends the own numbers when due and changed.</summary>
        public void Tick(double now)
        {
            // Nothing new in a while does not mean nothing to say: the averaging span keeps moving, so
            // the damage per second has to be told, or it stops where the last hit was.
            bool recent = _hits.Count > 0 && Time.unscaledTime - _hits[_hits.Count - 1].at < 10f;
            // At most one message every SendSeconds; _nextSend starts at 0, so the first send is
            // not delayed.
            if (now < _nextSend || (!_changed && !recent)) return;
            _nextSend = now + SendSeconds;
            _changed = false;
            _writer.Reset();
            Snapshot().Write(_writer);
            // Every message carries whole totals, not increments, so a lost one is replaced by the
            // next.
            _session.Broadcast(MessageType.DamageShare, _writer, Delivery.Unreliable);
        }

        private void OnMessage(GameMessage message, NetReader payload)
        {
            DamageShare share = DamageShare.Read(payload);
            // A player is added on the first message from their slot; the board decides later
            // whether to show them.
            if (!_players.TryGetValue(message.FromSlot, out Player player)) _players[message.FromSlot] = player = new Player { Slot = message.FromSlot };
            player.Share = share;
            player.Heard = Time.unscaledTime;
        }

        public sealed class Player
        {
            public int Slot;
            public DamageShare Share = new DamageShare();
            public double Heard;
        }
    }
}

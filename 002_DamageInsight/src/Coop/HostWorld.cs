using System;
using System.Collections.Generic;
using System.Linq;
using Characters.Gear.Synergy.Inscriptions;
using CutScenes;
using CutScenes.Shots.Events.Customs;
using Data;
using DamageInsight.Coop.Net;
using HarmonyLib;
using Hardmode.Darktech;
using Level;
using Level.Npc.FieldNpcs;
using UnityEngine.AddressableAssets;

namespace DamageInsight.Coop
{
    // The host's world flags (cutscenes, encounters, Darktech, rescues) decide what a
    // level holds. The host sends the names of its set flags; a peer takes them for the
    // session and keeps its own values, which it writes whenever the game saves and
    // gets back when the session ends.
    internal sealed class HostWorld
    {
        /// <summary>
        /// The host checks its flags this often, so a change can reach peers up to three seconds
        /// after it happens.
        /// </summary>
        public const float CheckSeconds = 3f;

        readonly CoopSession _session;
        double _nextCheck;
        /// <summary>
        /// This is static so Reapply can reach the last set that was received. It is null before
        /// any message arrives and after Restore.
        /// </summary>
        static HashSet<string> _hostSet;

        public static HostWorld Current { get; private set; }

        // How many flags of this save differ from the host's.
        public static int Differing { get; private set; }

        public HostWorld(CoopSession session)
        {
            _session = session;
            Current = this;
            session.RegisterHandler(MessageType.HostWorld, OnMessage);
            if (session.IsHost)
                session.PlayerJoined += OnJoined;
        }

        public void Dispose()
        {
            _session.PlayerJoined -= OnJoined;
            Restore();
            if (Current == this)
                Current = null;
        }

        // Every flag in both progress grids, with the key they would have in his save.
        // One place, for the host's names and for the measurement.
        internal static IEnumerable<ValueTuple<string, BoolData>> Flags()
        {
            foreach (var flag in GameData.Progress.cutscene)
                yield return ValueTuple.Create("cutscene/" + flag.Key, flag.Value);
            foreach (var flag in GameData.Progress.specialMapEncountered)
                yield return ValueTuple.Create("special-map/" + flag.Key, flag.Value);
            foreach (var flag in GameData.Progress.fieldNpcEncountered)
                yield return ValueTuple.Create("field-npc/" + flag.Key, flag.Value);
            foreach (var flag in GameData.HardmodeProgress.unlocked)
                yield return ValueTuple.Create("darktech-unlocked/" + flag.Key, flag.Value);
            foreach (var flag in GameData.HardmodeProgress.activated)
                yield return ValueTuple.Create("darktech-activated/" + flag.Key, flag.Value);
            // Rescues and the tutorial are single fields rather than dictionaries, so each one
            // gets a fixed name.
            var progress = GameData.Progress.instance;
            yield return ValueTuple.Create("rescued/fox", progress._foxRescued);
            yield return ValueTuple.Create("rescued/ogre", progress._ogreRescued);
            yield return ValueTuple.Create("rescued/druid", progress._druidRescued);
            yield return ValueTuple.Create("rescued/deathknight", progress._deathknightRescued);
            yield return ValueTuple.Create("arachne-tutorial", progress._arachneTutorial);
        }

        /// <summary>
        /// Names are sorted ordinally so the joined key in Tick depends only on which flags are
        /// set, not on dictionary order. Null flags are left out.
        /// </summary>
        internal static List<string> SetNames() =>
            Flags().Where(f => f.Item2 != null && f.Item2.value).Select(f => f.Item1).OrderBy(n => n, StringComparer.Ordinal).ToList();

        void OnJoined(RosterEntry player) => Send(player.Slot, SetNames());

        public void Tick(double now)
        {
            // Only the host sends. On a peer this returns at once.
            if (!_session.IsHost || now < _nextCheck)
                return;
            _nextCheck = now + CheckSeconds;
            var names = SetNames();
            // Everyone is told when it changes, and a peer who comes later gets it at
            // once (OnJoined).
            var key = string.Join("|", names);
            if (key == _sentKey)
                return;
            // The key is recorded only when everyone is sent the set, so a join does not
            // hide a change from the other peers.
            _sentKey = key;
            // The host's own slot is skipped so it never sends to itself.
            foreach (var player in _session.Roster)
                if (player.Slot != _session.LocalSlot)
                    Send(player.Slot, names);
        }

        readonly NetWriter _writer = new NetWriter(2048);
        string _sentKey = "";

        void Send(int slot, List<string> names)
        {
            _writer.Reset();
            HostWorldMessages.Write(_writer, names);
            _session.Send(slot, MessageType.HostWorld, _writer, Delivery.Reliable);
            CoopTrace.Write("host-world-sent", 0, -1, null, names.Count + " set", double.NaN, double.NaN, double.NaN, slot);
        }

        void OnMessage(GameMessage message, NetReader payload)
        {
            // Slot 0 is the host. A message from any other slot, or any message arriving on the
            // host, is dropped.
            if (_session.IsHost || message.FromSlot != 0)
                return; // only the host's world counts
            if (!HostWorldMessages.TryRead(payload, out var names))
            {
                Plugin.Log.LogWarning("[Coop] the host's world flags could not be read");
                return;
            }
            // The set is kept so Reapply can apply it again without a new message.
            _hostSet = new HashSet<string>(names, StringComparer.Ordinal);
            Apply(_hostSet);
        }

        internal static void Reapply()
        {
            // Does nothing before the first message, without a live HostWorld, or on the host.
            if (_hostSet == null || Current == null || Current._session.IsHost)
                return;
            Apply(_hostSet);
        }

        // Per flag: this save's own value, and the host's.
        static readonly Dictionary<BoolData, ValueTuple<bool, bool>> Borrowed = new Dictionary<BoolData, ValueTuple<bool, bool>>();

        /// <summary>
        /// Every flag gets the host's value, and a flag missing from hostSet becomes false. Both
        /// values are recorded per flag, keyed by the BoolData object.
        /// </summary>
        internal static void Apply(HashSet<string> hostSet)
        {
            var changed = new List<string>();
            int differing = 0;
            foreach (var row in Flags())
            {
                var name = row.Item1;
                var data = row.Item2;
                if (data == null)
                    continue;
                bool theirs = hostSet.Contains(name);
                // The save's own value is remembered the first time a flag is seen; a
                // value the game changed since then counts as the save's own.
                bool mine = Borrowed.TryGetValue(data, out var seen) ? (data.value != seen.Item2 ? data.value : seen.Item1) : data.value;
                // Example: a flag first seen true with the host false is stored as (true, false)
                // and set to false. If the game later sets it true, that true counts as the save's
                // own. If it stays false, the remembered true stands.
                Borrowed[data] = ValueTuple.Create(mine, theirs);
                // Differing compares with the save's own value, not with the value just before
                // this call.
                if (mine != theirs)
                    differing++;
                // Only flags actually rewritten now are listed, each marked + or -.
                if (data.value != theirs)
                {
                    changed.Add(name + (theirs ? "+" : "-"));
                    data.value = theirs;
                }
            }
            Differing = differing;
            // The trace shows at most twelve names and the log at most eight.
            CoopTrace.Write("host-world", 0, -1, null,
                $"{differing} differ from this save; changed now {changed.Count}: " + string.Join(", ", changed.Take(12)) + (changed.Count > 12 ? ", ..." : ""),
                double.NaN, double.NaN, double.NaN);
            if (changed.Count > 0)
                Plugin.Log.LogInfo($"[Coop] the host's world: {changed.Count} flag(s) of this save differ for the session ({string.Join(", ", changed.Take(8))})");
        }

        // Puts this save's own values back.
        internal static void Restore()
        {
            // This is cleared before the empty check so Reapply stops even when nothing was
            // borrowed.
            _hostSet = null;
            if (Borrowed.Count == 0)
                return;
            int restored = 0;
            foreach (var row in Borrowed)
            {
                var data = row.Key;
                if (data != null)
                {
                    // The rule is the same as in Apply: a value that moved away from the host's
                    // since the last apply is kept as the save's own.
                    var mine = data.value != row.Value.Item2 ? data.value : row.Value.Item1;
                    if (data.value != mine)
                    {
                        data.value = mine;
                        restored++;
                    }
                }
            }
            // Emptied so OwnForSave and HostsAfterSave do nothing until the next Apply.
            Borrowed.Clear();
            Differing = 0;
            CoopTrace.Write("host-world-restored", 0, -1, null, null, restored, double.NaN, double.NaN);
            if (restored > 0)
                Plugin.Log.LogInfo($"[Coop] this save's own world flags again ({restored} back)");
        }

        // --- And the save itself ---
        //
        // While a save is written the flags hold this save's own values, and the host's
        // are put back afterwards, so the host's flags never reach this save file.
        internal static bool OwnForSave()
        {
            // With nothing borrowed the save runs untouched and the finalizer skips the swap back.
            if (Borrowed.Count == 0)
                return false;
            foreach (var flag in Borrowed.Keys.ToList())
                if (flag != null)
                {
                    var values = Borrowed[flag];
                    var mine = flag.value != values.Item2 ? flag.value : values.Item1;
                    // The value held now becomes the host's side, so a change the game made during
                    // the session is what comes back after the save.
                    var hosts = flag.value;
                    Borrowed[flag] = ValueTuple.Create(mine, hosts);
                    flag.value = mine;
                }
            return true;
        }

        internal static void HostsAfterSave()
        {
            // Only the host's side is written. Borrowed keeps both values for the next save or for
            // Restore.
            foreach (var row in Borrowed)
                if (row.Key != null)
                    row.Key.value = row.Value.Item2;
        }

        // Plain prefix/finalizer so the return value of the method is never disturbed.
        [HarmonyPatch(typeof(GameData.Progress), "SaveAll")]
        public static class ProgressSave
        {
            static void Prefix(out bool __state) => __state = OwnForSave();
            /// <summary>
            /// A finalizer runs even when SaveAll throws, so the host's values come back either
            /// way.
            /// </summary>
            static void Finalizer(bool __state) { if (__state) HostsAfterSave(); }
        }

        [HarmonyPatch(typeof(GameData.HardmodeProgress), "SaveAll")]
        public static class HardmodeSave
        {
            static void Prefix(out bool __state) => __state = OwnForSave();
            static void Finalizer(bool __state) { if (__state) HostsAfterSave(); }
        }

        [HarmonyPatch(typeof(OpenStoryEndingGuide), "Run")]
        public static class StoryEndingSave
        {
            static void Prefix(out bool __state) => __state = OwnForSave();
            static void Finalizer(bool __state) { if (__state) HostsAfterSave(); }
        }
    }

    // Wire format: a count, then the name of each set flag.
    public static class HostWorldMessages
    {
        public const int MaxNames = 1024;
        public const int MaxName = 96;

        public static void Write(NetWriter w, IReadOnlyCollection<string> names)
        {
            // Names past 1024 are not sent. The count always fits in 16 bits.
            int count = Math.Min(names.Count, MaxNames);
            w.WriteUInt16((ushort)count);
            foreach (var name in names.Take(count))
                w.WriteString(name ?? "", MaxName);
        }

        public static bool TryRead(NetReader r, out List<string> names)
        {
            names = new List<string>();
            // Any read failure, such as a short payload, gives false. In that case names may hold
            // a partial list.
            try
            {
                int count = r.ReadUInt16();
                // A larger count is refused before any name is read.
                if (count > MaxNames)
                    return false;
                for (int i = 0; i < count; i++)
                    names.Add(r.ReadString(MaxName));
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}

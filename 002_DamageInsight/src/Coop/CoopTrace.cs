/*
 * Writes one JSON object per line for each co-op event to a session file under the mod's CoopTrace
 * folder, and keeps the latest non-position rows in memory for RecentRows. Start opens the file
 * only when none is open and the launch came from the test launcher or the detailed log setting is
 * on; until then Write does nothing. Every row is built in the shared StringBuilder Line, so Write
 * and its Text, Number and Whole helpers must run one at a time. Ordinary sessions are size-capped
 * and pruned to the newest files, SwitchSide renames the open file, and Stop closes it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Characters;
using Characters.Actions;
using Characters.Movements;
using UnityEngine;

namespace DamageInsight.Coop
{
    // One file per session that says what co-op did, as JSON lines written
    // with invariant formats.
    internal static class CoopTrace
    {
        /// <summary>
        /// Null whenever no trace is open, and On and Write both check it.
        /// </summary>
        private static StreamWriter _file;
        /// <summary>
        /// Real time of the next flush; starting at 0 makes the first row flush at once.
        /// </summary>
        private static double _nextFlush;
        /// <summary>
        /// Includes the new file, so Start prunes to nine older ones.
        /// </summary>
        public const int KeepFiles = 10;
        /// <summary>
        /// 50 MiB, which is 52,428,800, enforced only when _capped is set.
        /// </summary>
        public const long MaxBytes = 50L * 1024 * 1024;
        /// <summary>
        /// Estimated size so far: characters written plus two per row.
        /// </summary>
        private static long _bytes;
        /// <summary>
        /// False for launcher runs, which are never cut off.
        /// </summary>
        private static bool _capped;
        private static readonly StringBuilder Line = new StringBuilder(256);
        /// <summary>
        /// Session time for the t field, which stays 0 until Start sets the clock.
        /// </summary>
        private static Func<double> _clock = () => 0.0;
        private static string _side = "";
        public static bool On => _file != null;
        public static string BasePath { get; private set; }

        // The last rows written, position rows left out.
        private static readonly string[] Recent = new string[30];
        /// <summary>
        /// Total non-position rows written so far; the next slot is this count modulo 30.
        /// </summary>
        private static int _recentNext;

        /// <summary>
        /// Returns at most 30 rows, oldest first. With 35 rows written, count is 30 and the indexes
        /// run from 5 round to 4, which are rows 6 to 35.
        /// </summary>
        public static string[] RecentRows()
        {
            int count = Math.Min(_recentNext, Recent.Length);
            var rows = new string[count];
            for (int i = 0; i < count; i++)
                rows[i] = Recent[(_recentNext - count + i) % Recent.Length] ?? "";
            return rows;
        }

        public static void Start(string side, Func<double> sessionClock)
        {
            // A test launch always keeps its rows: it is what the player
            // comes back for, and the toggle exists to stop ordinary
            // sessions filling the folder.
            bool fromLauncher = Testing.CoopLaunch.Current.FromLauncher;
            // A second Start while a file is open keeps the first file.
            if (_file != null || !fromLauncher && !(Plugin.CoopDetailedLog?.Value ?? false)) return;
            try
            {
                string folder = ModData.Folder("CoopTrace");
                Directory.CreateDirectory(folder);
                // Launcher runs skip pruning as well as the size cap.
                if (!fromLauncher) Prune(folder, KeepFiles - 1);
                string path = Path.Combine(folder,
                    DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) + "_" + side + ".jsonl");
                // Overwrites any file of the same name and writes UTF-8 without a byte order mark.
                _file = new StreamWriter(path, false, new UTF8Encoding(false));
                // The path without .jsonl, from which SwitchSide derives the new name.
                BasePath = path.Substring(0, path.Length - ".jsonl".Length);
                _clock = sessionClock;
                _side = side;
                _bytes = 0;
                _capped = !fromLauncher;
                Plugin.Log.LogInfo("[Coop] trace: " + path);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Coop] trace not started: " + e.Message); }
        }

        public static void Write(string kind, uint room = 0, int id = -1, string name = null, string what = null,
            double amount = double.NaN, double before = double.NaN, double after = double.NaN, int slot = -1,
            string detail = null, int other = -1, double value = double.NaN, int standing = -1, int count = -1,
            int targetSlot = -1, double hp = double.NaN, string reason = null, int to = -1)
        {
            // Does nothing without an open file.
            if (_file == null) return;
            try
            {
                Line.Clear();
                Line.Append("{\"t\":").Append(_clock().ToString("0.000", CultureInfo.InvariantCulture));
                Line.Append(",\"side\":\"").Append(_side).Append("\",\"kind\":\"").Append(kind).Append('"');
                // Absent values are left out: room 0, negative ids and slots, null strings and NaN
                // numbers.
                if (room != 0) Line.Append(",\"room\":\"").Append(room.ToString("x8")).Append('"');
                if (id >= 0) Line.Append(",\"id\":").Append(id);
                if (name != null) Text("name", name);
                if (what != null) Text("what", what);
                Number("amount", amount);
                Number("before", before);
                Number("after", after);
                if (slot >= 0) Line.Append(",\"slot\":").Append(slot);
                if (detail != null) Text("detail", detail);
                if (reason != null) Text("reason", reason);
                Number("value", value);
                Number("hp", hp);
                Whole("other", other);
                Whole("standing", standing);
                Whole("targetSlot", targetSlot);
                Whole("to", to);
                Whole("count", count);
                Line.Append('}');
                string row = Line.ToString();
                _file.WriteLine(row);
                // Position rows still go to the file but are kept out of Recent.
                if (kind != "pos" && kind != "teammate-move" && kind != "enemy-pos")
                {
                    Recent[_recentNext % Recent.Length] = row;
                    _recentNext++;
                }
                // Counts characters rather than encoded bytes, plus two for the line end.
                _bytes += Line.Length + 2;
                if (_capped && _bytes >= MaxBytes)
                {
                    // The final row says why the file ends, and Stop then closes it so later
                    // writes do nothing.
                    _file.WriteLine("{\"kind\":\"trace-full\",\"what\":\"the detailed co-op log stopped at its size limit\"}");
                    Plugin.Log.LogInfo("[Coop] trace: stopped at " + (MaxBytes / (1024 * 1024)) + " MB");
                    Stop();
                    return;
                }
                double now = Time.realtimeSinceStartupAsDouble;
                // Flushes at most once a second of real time, so recent rows may wait in the
                // buffer until Flush or Stop.
                if (now >= _nextFlush)
                {
                    _nextFlush = now + 1.0;
                    _file.Flush();
                }
            }
            catch (Exception) { }
        }

        // A JSON string field: quotes and backslashes escaped, control
        // characters left out.
        private static void Text(string key, string value)
        {
            Line.Append(",\"").Append(key).Append("\":\"");
            foreach (char c in value)
            {
                // Characters below space, such as newlines, are dropped, so a row stays on one
                // line.
                if (c == '"' || c == '\\') Line.Append('\\').Append(c);
                else if (c >= ' ') Line.Append(c);
            }
            Line.Append('"');
        }

        // A whole-number field; negative means absent and it is left out.
        private static void Whole(string key, int value)
        {
            if (value >= 0) Line.Append(",\"").Append(key).Append("\":").Append(value);
        }

        private static void Number(string key, double value)
        {
            if (double.IsNaN(value)) return;
            // Two decimals at most in invariant culture, so 1.2345 becomes 1.23 and 2.0 becomes 2.
            Line.Append(",\"").Append(key).Append("\":").Append(value.ToString("0.##", CultureInfo.InvariantCulture));
        }

        // Deletes the oldest host and client traces until only `keep` remain.
        internal static void Prune(string folder, int keep)
        {
            try
            {
                // Sorts newest first, skips the first keep files and deletes the rest; other
                // .jsonl files are not touched.
                foreach (var f in new DirectoryInfo(folder).GetFiles("*.jsonl")
                    .Where(f => f.Name.EndsWith("_host.jsonl", StringComparison.Ordinal)
                        || f.Name.EndsWith("_client.jsonl", StringComparison.Ordinal))
                    .OrderByDescending(f => f.LastWriteTimeUtc).Skip(Math.Max(0, keep)))
                    f.Delete();
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Coop] trace: old files not cleaned up: " + e.Message); }
        }

        // Renames the open trace for a new side. The file is closed for the
        // rename and reopened.
        public static void SwitchSide(string side)
        {
            // No-op when nothing is open, the side is empty, or the side is unchanged.
            if (_file == null || string.IsNullOrEmpty(side) || side == _side) return;
            string old = _side;
            string oldPath = BasePath + ".jsonl";
            // Set before the rename, so later rows carry the new side even if the rename fails.
            _side = side;
            try
            {
                // Replaces the old side at the end of the name, so run_client with host gives
                // run_host. A base not ending in _client gets _host appended.
                string newBase = (BasePath.EndsWith("_" + old, StringComparison.Ordinal)
                    ? BasePath.Substring(0, BasePath.Length - old.Length) : BasePath + "_") + side;
                // The writer is disposed before the move and reopened in append mode afterwards.
                _file.Flush();
                _file.Dispose();
                _file = null;
                File.Move(oldPath, newBase + ".jsonl");
                BasePath = newBase;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Coop] trace: not renamed for the new side: " + e.Message); }
            try
            {
                // Opened even after a failed rename: the session's only copy
                // of what it has recorded.
                if (_file == null) _file = new StreamWriter(BasePath + ".jsonl", true, new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                // With no writer, On is false and the session traces nothing more.
                Plugin.Log.LogWarning("[Coop] trace: stopped (not reopened after the side change): " + e.Message);
                return;
            }
            // Written to the reopened file, whether or not the rename worked.
            Write("side-changed", what: old + " -> " + side);
        }

        public static void Flush()
        {
            try { _file?.Flush(); } catch (Exception) { }
        }

        /// <summary>
        /// Leaves _file null even if flushing or disposing throws.
        /// </summary>
        public static void Stop()
        {
            try { _file?.Flush(); _file?.Dispose(); } catch (Exception) { }
            _file = null;
        }

        /// <summary>
        /// One decimal per axis, so (3.14, -2) gives "x 3.1 y -2".
        /// </summary>
        public static string Spot(Vector2 at) =>
            "x " + at.x.ToString("0.#", CultureInfo.InvariantCulture) + " y " + at.y.ToString("0.#", CultureInfo.InvariantCulture);

        // The terrain collider nearest the character's body within one metre,
        // with its parent's name and whether it is a trigger or turned off.
        public static string WallNear(Character c)
        {
            try
            {
                // Returns an empty string when there is no controller or on any error, and "none"
                // when no terrain collider lies within one metre.
                var controller = c != null ? c.movement?.controller : null;
                if (controller == null) return "";
                var body = controller.GetComponent<Collider2D>();
                // Uses the body collider's centre, or the transform position if there is no
                // collider.
                Vector2 at = body != null ? (Vector2)body.bounds.center : (Vector2)c.transform.position;
                Collider2D nearest = null;
                float best = float.MaxValue;
                foreach (var hit in Physics2D.OverlapCircleAll(at, 1f, controller.terrainMask))
                {
                    if (hit == null) continue;
                    // Squared distance from that point to the collider's nearest point, and the
                    // smallest distance wins.
                    float d = (hit.ClosestPoint(at) - at).sqrMagnitude;
                    if (d < best) { best = d; nearest = hit; }
                }
                if (nearest == null) return "none";
                var t = nearest.transform;
                return t.name
                    + (t.parent != null ? " < " + t.parent.name : "")
                    + (nearest.isTrigger ? " trigger" : "")
                    + (nearest.enabled ? "" : " off");
            }
            catch (Exception) { return ""; }
        }

        // The character's name and its gear.
        public static string NameOf(Character c) =>
            c == null ? "" : DamageInsight.Recording.DamageLog.NameOf(c) + " (" + Loadout.GearName(c.name) + ")";
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DamageInsight.Describe;
using DamageInsight.Recording;

namespace DamageInsight.Achievements
{
    /// <summary>How an achievement came to be this save's: earned by play, proven by the save, or taken over from Steam.</summary>
    public enum EarnedHow
    {
        /// <summary>
        /// Read back from the file under the names "run", "save" and "steam"; any other word there
        /// becomes Run.
        /// </summary>
        Run,
        Save,
        Steam
    }

    /// <summary>One earned achievement, as this save keeps it.</summary>
    public sealed class EarnedAchievement
    {
        public string Id = "";
        /// <summary>
        /// UTC; a missing or unreadable date on load becomes DateTime.MinValue.
        /// </summary>
        public DateTime At;
        public EarnedHow How;
        /// <summary>
        /// Empty for earnings that came from no run.
        /// </summary>
        public string Run = "";
    }

    /// <summary>The record of which achievements the open save has earned, kept as a small json file in Folder.</summary>
    public static class AchievementStore
    {
        public const int Format = 1;
        /// <summary>
        /// Empty means no file is written; changes then live only in memory.
        /// </summary>
        public static string Folder = "";

        /// <summary>
        /// How many times the in-memory record changed, so readers can notice a change.
        /// </summary>
        public static int Version { get; private set; }

        /// <summary>
        /// Null until first use, and again after ForgetSlot; the Earned property loads it lazily.
        /// </summary>
        private static Dictionary<string, EarnedAchievement> _earned;
        private static readonly HashSet<string> Revealed = new HashSet<string>();
        private static bool _proofsChecked;
        private static DateTime? _steamTaken;

        /// <summary>The record's file; an absent file means nothing is earned yet.</summary>
        private static string FilePath => Path.Combine(Folder, "achievements.json");

        private static Dictionary<string, EarnedAchievement> Earned
        {
            get
            {
                // The load also resets Revealed and the flags, so they are only valid after Earned
                // has been touched.
                if (_earned == null)
                    Load();
                return _earned;
            }
        }

        /// <summary>Whether this save holds the achievement. Unknown ids simply answer false.</summary>
        public static bool IsEarned(string id) => id != null && Earned.ContainsKey(id);

        /// <summary>The earning of an achievement on this save, null when it is not yet there.</summary>
        public static EarnedAchievement Get(string id) => id != null && Earned.TryGetValue(id, out var e) ? e : null;

        public static IEnumerable<EarnedAchievement> All => Earned.Values;

        /// <summary>How many of the list's achievements this save holds, the Steam ones only when asked.</summary>
        public static int Count(bool steamOnly = false) =>
            AchievementCatalog.All.Count(a => (!steamOnly || a.OnSteam) && Earned.ContainsKey(a.Id));

        /// <summary>What one run earned on this save, the oldest first.</summary>
        public static List<EarnedAchievement> OfRun(string runId) => string.IsNullOrEmpty(runId)
            ? new List<EarnedAchievement>()
            : Earned.Values.Where(e => e.Run == runId).OrderBy(e => e.At).ToList();

        /// <summary>
        /// Records an achievement on this save: false when the id is empty or already earned, in which case the first earning stays.
        /// Whether it may be announced is the caller's concern.
        /// </summary>
        public static bool Earn(string id, DateTime atUtc, EarnedHow how, string runId = "")
        {
            if (string.IsNullOrEmpty(id) || Earned.ContainsKey(id))
                return false;
            Earned[id] = new EarnedAchievement { Id = id, At = atUtc, How = how, Run = runId ?? "" };
            Changed();
            return true;
        }

        /// <summary>Whether the save has shown this secret achievement.</summary>
        public static bool IsRevealed(string id) { _ = Earned; return id != null && Revealed.Contains(id); }

        /// <summary>Notes that a secret achievement has been shown.</summary>
        public static void Reveal(string id)
        {
            _ = Earned;
            // A repeated reveal writes nothing.
            if (Revealed.Add(id))
                Changed();
        }

        /// <summary>
        /// Whether the achievements the save already proves have been credited, which happens once per save.
        /// </summary>
        public static bool ProofsChecked { get { _ = Earned; return _proofsChecked; } }

        /// <summary>Notes that the proof check has run for this save.</summary>
        public static void MarkProofsChecked()
        {
            // Loading first keeps the file's own flag from overwriting this one later.
            _ = Earned;
            if (_proofsChecked)
                return;
            _proofsChecked = true;
            Changed();
        }

        /// <summary>When Steam's achievements were taken over into this save, null if never.</summary>
        public static DateTime? SteamTaken { get { _ = Earned; return _steamTaken; } }

        /// <summary>Notes a take-over of Steam's achievements.</summary>
        public static void MarkSteamTaken(DateTime atUtc)
        {
            _ = Earned;
            // Always written, even when already set; CanTakeOverSteam is what keeps it to once.
            _steamTaken = atUtc;
            Changed();
        }

        /// <summary>
        /// Drops the in-memory record, so the next use reads whatever is on disk again.
        /// </summary>
        public static void ForgetSlot()
        {
            // Nothing is written here; the record on disk is left as it was.
            _earned = null;
            Revealed.Clear();
            _proofsChecked = false;
            _steamTaken = null;
            Version++;
        }

        private static void Changed()
        {
            Version++;
            Save();
        }

        private static void Load()
        {
            // Everything is reset first, so a missing file yields an empty record.
            _earned = new Dictionary<string, EarnedAchievement>();
            Revealed.Clear();
            _proofsChecked = false;
            _steamTaken = null;
            try
            {
                if (!File.Exists(FilePath))
                    return;
                var doc = GearDoc.ParseNode(File.ReadAllText(FilePath, Encoding.UTF8));
                _proofsChecked = doc.Bool("proofsChecked");
                _steamTaken = Date(doc.Str("steamTaken"));
                // Entries that are not objects are skipped rather than failing the whole file.
                if (doc.Raw("earned") is Dictionary<string, object> earned)
                    foreach (var kv in earned)
                        if (kv.Value is Dictionary<string, object> d)
                            _earned[kv.Key] = new EarnedAchievement
                            {
                                Id = kv.Key,
                                At = Date(d.TryGetValue("at", out var a) ? a as string : null) ?? DateTime.MinValue,
                                How = (d.TryGetValue("how", out var h) ? h as string : null) switch
                                {
                                    "save" => EarnedHow.Save,
                                    "steam" => EarnedHow.Steam,
                                    _ => EarnedHow.Run
                                },
                                Run = d.TryGetValue("run", out var r) ? r as string ?? "" : ""
                            };
                if (doc.Raw("revealed") is List<object> revealed)
                    foreach (var id in revealed.OfType<string>())
                        Revealed.Add(id);
            }
            catch (Exception)
            {
                // A file that will not parse is copied aside and the record starts empty.
                try { File.Copy(FilePath, FilePath + ".bak", true); } catch (Exception) { }
                // Clears whatever was read before the failure, so a half-parsed file never counts.
                _earned.Clear();
                Revealed.Clear();
            }
        }

        private static DateTime? Date(string text) =>
            DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
                ? d
                : (DateTime?)null;

        /// <summary>
        /// Seconds precision: sub-second parts of a time are dropped on save.
        /// </summary>
        private static string Iso(DateTime at) => at.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);

        internal static string ToJson()
        {
            var sb = new StringBuilder();
            sb.Append("{\n  \"format\": ").Append(AchievementStore.Format).Append(",\n  \"proofsChecked\": ")
                .Append(_proofsChecked ? "true" : "false")
                .Append(",\n  \"steamTaken\": ").Append(LogJson.Quote(_steamTaken.HasValue ? Iso(_steamTaken.Value) : "")).Append(",\n  \"earned\": {");
            bool first = true;
            // Catalog order keeps the file stable across saves; ids missing from the catalog go
            // last, by ordinal id.
            foreach (var e in Earned.Values.OrderBy(e => AchievementCatalog.Get(e.Id)?.Order ?? int.MaxValue).ThenBy(e => e.Id, StringComparer.Ordinal))
            {
                sb.Append(first ? "\n" : ",\n").Append("    ").Append(LogJson.Quote(e.Id))
                    .Append(": {\"at\": ").Append(LogJson.Quote(Iso(e.At)))
                    .Append(", \"how\": ").Append(LogJson.Quote(e.How.ToString().ToLowerInvariant()));
                // The run key is left out when empty; Load reads a missing run as empty.
                if (e.Run.Length > 0)
                    sb.Append(", \"run\": ").Append(LogJson.Quote(e.Run));
                sb.Append('}');
                first = false;
            }
            // first still true means no entries, so the object closes on the same line as "{".
            sb.Append(first ? "}" : "\n  }").Append(",\n  \"revealed\": [")
                .Append(string.Join(", ", Revealed.OrderBy(id => id, StringComparer.Ordinal).Select(LogJson.Quote))).Append("]\n}\n");
            return sb.ToString();
        }

        private static void Save()
        {
            // Without a folder nothing is written, so the record stays in memory only.
            if (string.IsNullOrEmpty(Folder))
                return;
            try
            {
                Directory.CreateDirectory(Folder);
                // Written to a temporary file first, so a crash mid-write never truncates the
                // existing record.
                string tmp = FilePath + ".tmp";
                // UTF-8 without a byte-order mark.
                File.WriteAllText(tmp, ToJson(), new UTF8Encoding(false));
                // File.Move in .NET Framework will not overwrite, hence the delete first.
                if (File.Exists(FilePath))
                    File.Delete(FilePath);
                File.Move(tmp, FilePath);
            }
            catch (Exception) { }
        }
    }
}

/*
 * Holds per-save-slot reward progress in static fields: coin counts per gear id, omen coins,
 * activations, quest and adventurer kill tallies, and run-scoped records of summons, activations
 * and maxed inscriptions. Each public member first calls Ensure, which loads rewards.json from
 * Folder on first use. Each mutation goes through Changed, which bumps Version and rewrites the
 * whole file. BeginRun clears the run-scoped state when the run id changes, and ForgetSlot forces
 * a reload after Folder is repointed. Spending a coin records a summon for the current run under
 * that coin's kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DamageInsight.Recording;
using DamageInsight.Describe;

namespace DamageInsight.Rewards
{
    // Local progress, per save slot.
    public static class RewardStore
    {
        /// <summary>
        /// Directory that holds rewards.json. While it is empty, Save writes nothing, so set it and
        /// call ForgetSlot once the slot's folder is known.
        /// </summary>
        public static string Folder = "";

        /// <summary>
        /// Rises on every change and on ForgetSlot, so callers can compare it with a cached value
        /// to tell that progress moved.
        /// </summary>
        public static int Version { get; private set; }
        /// <summary>
        /// Lazy load: the first access of any kind reads the file, and later accesses use memory.
        /// </summary>
        private static void Ensure() { if (!_loaded) Load(); }

        /// <summary>
        /// Written into the file as "format"; Load does not read it back.
        /// </summary>
        public const int Format = 1;
        private static bool _loaded;

        public static int Coins(string gearId)
        {
            Ensure();
            int coins;
            // A null or unknown gear id reads as zero coins.
            return gearId != null && CoinCounts.TryGetValue(gearId, out coins) ? coins : 0;
        }
        public static List<KeyValuePair<string, int>> AllCoins
        {
            // Ordinal ordering keeps the list stable across cultures; zero counts are left out.
            get { Ensure(); return CoinCounts.Where(p => p.Value > 0).OrderBy(p => p.Key, StringComparer.Ordinal).ToList(); }
        }
        public static void AddCoin(string gearId)
        {
            Ensure();
            if (string.IsNullOrEmpty(gearId)) return;
            CoinCounts[gearId] = Coins(gearId) + 1;
            // A lifetime counter that both regular and omen coins feed. Unlike the per-run
            // tallies, BeginRun never clears it.
            _coinsEarned++;
            Changed();
        }
        public static bool UseCoin(string gearId, int cost = 1)
        {
            Ensure();
            // A cost of zero or below is raised to one, so every successful use spends at least a
            // coin. A null gear id has zero coins and always fails here.
            cost = Math.Max(1, cost);
            if (Coins(gearId) < cost) return false;
            CoinCounts[gearId] -= cost;
            // Exhausted entries are removed so the dictionary holds no zero counts.
            if (CoinCounts[gearId] == 0) CoinCounts.Remove(gearId);
            // The summon is counted under the kind RewardRules assigns to this gear id.
            Summon(gearId, RewardRules.KindOf(gearId));
            return true;
        }

        // One tally of earned items, separate from the coins (they summon the specific item
        // named on them).
        public static int OmenCoins { get { Ensure(); return _omenCoins; } }
        public static void AddOmenCoins(int count)
        {
            Ensure();
            if (count <= 0) return;
            _omenCoins += count;
            _coinsEarned += count;
            Changed();
        }
        public static bool UseOmenCoin(string gearId, int cost = 1)
        {
            Ensure();
            cost = Math.Max(1, cost);
            // Omen coins form one pool not tied to any gear id; the id is only recorded as
            // summoned, with null stored as "".
            if (_omenCoins < cost) return false;
            _omenCoins -= cost;
            Summon(gearId, CoinKind.Omen);
            return true;
        }
        // Every coin spent, broken down by kind as well.
        private static void Summon(string gearId, CoinKind kind)
        {
            // _summons is the lifetime total; SummonsByKind holds the counts for the current run
            // only.
            _summons++;
            SummonsByKind[kind] = SummonsThisRun(kind) + 1;
            // Duplicates are kept, so one gear summoned twice appears twice.
            Summoned.Add(gearId ?? "");
            Changed();
        }
        public static bool SummonedThisRun(string gearId)
        {
            Ensure();
            return gearId != null && Summoned.Contains(gearId);
        }

        /// <summary>
        /// Lifetime pair of coins earned and coins spent.
        /// </summary>
        public static System.ValueTuple<int, int> CoinTotals { get { Ensure(); return (_coinsEarned, _summons); } }

        // --- adventurer quests ---------------------------------------------------------------
        public static bool CountAdventurerKill(string adventurer, int needed)
        {
            Ensure();
            if (string.IsNullOrEmpty(adventurer)) return false;
            int kills;
            // The new count includes this kill.
            kills = (AdventurerKills.TryGetValue(adventurer, out kills) ? kills : 0) + 1;
            var done = kills >= Math.Max(1, needed);
            // Completion resets the tally to zero for the next cycle. With needed = 3, the first
            // two calls store 1 and 2, and the third returns true and stores 0. A needed of zero
            // or below acts as 1.
            AdventurerKills[adventurer] = done ? 0 : kills;
            Changed();
            return done;
        }
        public static int AdventurerProgress(string adventurer)
        {
            Ensure();
            int kills;
            return adventurer != null && AdventurerKills.TryGetValue(adventurer, out kills) ? kills : 0;
        }

        public static int Activations { get { Ensure(); return _activations; } }
        // Returns true only the first time a given inscription is observed full within a run,
        // and never once that run's activations have been paid.
        public static bool NoteMaxed(string inscription)
        {
            Ensure();
            // HashSet.Add returns false for an inscription already seen, so only its first
            // sighting counts. After PayMaxed, every call returns false until BeginRun clears the
            // flag.
            if (string.IsNullOrEmpty(inscription) || _maxedPaid || !Maxed.Add(inscription)) return false;
            Changed();
            return true;
        }
        public static System.Collections.Generic.IEnumerable<string> MaxedThisRun
        {
            get { Ensure(); return Maxed.OrderBy(k => k, StringComparer.Ordinal).ToList(); }
        }
        public static int PayMaxed()
        {
            Ensure();
            if (_maxedPaid) return 0;
            _maxedPaid = true;
            // Pays one activation per inscription maxed this run. NoteMaxed then refuses new
            // entries, so the payment cannot grow within the run.
            _activations += Maxed.Count;
            Changed();
            return Maxed.Count;
        }
        public static void AddActivations(int count)
        {
            Ensure();
            if (count <= 0) return;
            _activations += count;
            Changed();
        }
        public static bool UseActivation(string inscription)
        {
            Ensure();
            // With no activations left, or with an empty inscription, nothing is spent.
            if (_activations <= 0 || string.IsNullOrEmpty(inscription)) return false;
            _activations--;
            // Kept in order of use, duplicates included.
            Activated.Add(inscription);
            Changed();
            return true;
        }

        /// <summary>
        /// Hands out the live list, so it reflects later changes.
        /// </summary>
        public static IReadOnlyList<string> ActivatedThisRun { get { Ensure(); return Activated; } }

        public static QuestProgress Quest(string enemyId)
        {
            Ensure();
            QuestProgress quest;
            // Null or unknown ids get a new QuestProgress that is not stored in Quests.
            return enemyId != null && Quests.TryGetValue(enemyId, out quest) ? quest : new QuestProgress();
        }
        public static int CountKill(string enemyId, int step, int kills = 1)
        {
            Ensure();
            if (string.IsNullOrEmpty(enemyId) || kills <= 0) return 0;
            QuestProgress quest;
            // A quest record is created on its first counted kill.
            if (!Quests.TryGetValue(enemyId, out quest)) Quests[enemyId] = quest = new QuestProgress();
            step = Math.Max(1, step);
            quest.Kills += kills;
            var finished = 0;
            // Kills beyond a step carry over. With step 5 and 3 stored kills, adding 9 gives 12,
            // so the call finishes two quests, leaves 2 kills and returns 2.
            while (quest.Kills >= step) { quest.Kills -= step; quest.Done++; finished++; }
            Changed();
            return finished;
        }
        public static void AddPaid(int darkQuartz, int gold)
        {
            Ensure();
            // Negative amounts count as zero, but the call still saves.
            _questQuartz += Math.Max(0, darkQuartz);
            _questGold += Math.Max(0, gold);
            Changed();
        }
        public static System.ValueTuple<int, long, long> QuestTotals
        {
            // Completed quests summed over all enemies, plus the lifetime quartz and gold paid.
            get { Ensure(); return (Quests.Values.Sum(q => q.Done), _questQuartz, _questGold); }
        }

        // --- run bookkeeping -------------------------------------------------------------
        // Changed to a new run clears the per-run counters, so deferred rewards cannot count
        // casts made in the previous one.
        public static void BeginRun(string runId)
        {
            Ensure();
            // A null id is treated as "".
            if (runId == null) runId = "";
            // Repeating the current id keeps the run's state intact, so callers can call this on
            // every entry.
            if (runId == _run) return;
            _run = runId;
            // Only run-scoped collections are reset; coins, activations and lifetime totals carry
            // over.
            SummonsByKind.Clear();
            Activated.Clear();
            Maxed.Clear();
            _maxedPaid = false;
            Summoned.Clear();
            Changed();
        }
        public static string Run { get { Ensure(); return _run; } }
        // Per-run counters, so inscriptions can pay the player back for what they actually spent.
        public static int SummonsThisRun(CoinKind kind)
        {
            Ensure();
            int count;
            return SummonsByKind.TryGetValue(kind, out count) ? count : 0;
        }
        /// <summary>
        /// Summons this run across all kinds.
        /// </summary>
        public static int SummonsThisRunTotal { get { Ensure(); return SummonsByKind.Values.Sum(); } }

        // Rebind storage after the save slot changes (slots load progressively, so the folder
        // can become known after the first read). Reloads on demand from the new location; the
        // next mutation writes there.
        public static void ForgetSlot() { _loaded = false; Version++; }

        /// <summary>
        /// Each mutation rewrites the whole file at once.
        /// </summary>
        private static void Changed() { Version++; Save(); }

        private static readonly Dictionary<string, int> CoinCounts = new Dictionary<string, int>();
        private static readonly Dictionary<string, int> AdventurerKills = new Dictionary<string, int>();
        private static readonly Dictionary<string, QuestProgress> Quests = new Dictionary<string, QuestProgress>();
        private static int _omenCoins, _activations, _coinsEarned, _summons;
        private static long _questQuartz, _questGold;
        private static string _run = "";
        private static readonly Dictionary<CoinKind, int> SummonsByKind = new Dictionary<CoinKind, int>();
        private static readonly List<string> Activated = new List<string>();
        // Run-scoped: inscriptions already observed full, and whether those activations were paid.
        private static readonly HashSet<string> Maxed = new HashSet<string>();
        private static bool _maxedPaid;
        // Gear ids summoned this run.
        private static readonly List<string> Summoned = new List<string>();
        /// <summary>
        /// With an empty Folder this resolves to a bare relative name.
        /// </summary>
        private static string FilePath { get { return Path.Combine(Folder, "rewards.json"); } }

        /// <summary>
        /// Resets data only; Version and _loaded are untouched.
        /// </summary>
        private static void Clear()
        {
            CoinCounts.Clear(); AdventurerKills.Clear(); Quests.Clear();
            _summons = _coinsEarned = _activations = _omenCoins = 0;
            _questQuartz = _questGold = 0;
            _run = ""; SummonsByKind.Clear(); Activated.Clear(); Maxed.Clear(); _maxedPaid = false; Summoned.Clear();
        }

        private static void Load()
        {
            // Set before reading, so a failed load is not retried on each access until ForgetSlot.
            _loaded = true;
            Clear();
            try
            {
                // A missing file leaves the empty state from Clear.
                if (!File.Exists(FilePath)) return;
                var doc = GearDoc.ParseNode(File.ReadAllText(FilePath, Encoding.UTF8));
                ReadCounts(doc.Raw("coins"), CoinCounts);
                ReadCounts(doc.Raw("adventurerKills"), AdventurerKills);
                // Each quest is stored as a [kills, done] pair; entries of any other shape are
                // skipped.
                if (doc.Raw("quests") is Dictionary<string, object> quests)
                    foreach (var kv in quests)
                        if (kv.Value is List<object> pair && pair.Count == 2)
                            Quests[kv.Key] = new QuestProgress { Kills = Int(pair[0]), Done = Int(pair[1]) };
                // Numbers are cast from the parser's double form; absent keys give 0.
                _omenCoins = (int)doc.Num("omenCoins", 0);
                _activations = (int)doc.Num("activations", 0);
                _coinsEarned = (int)doc.Num("coinsEarned", 0);
                _summons = (int)doc.Num("summons", 0);
                _questQuartz = (long)doc.Num("questDarkQuartz", 0);
                _questGold = (long)doc.Num("questGold", 0);
                _run = doc.Str("run") ?? "";
                if (doc.Raw("summonsThisRun") is Dictionary<string, object> tallies)
                    foreach (var kv in tallies)
                    {
                        CoinKind kind;
                        // Unrecognised kind names and non-positive tallies are dropped.
                        if (System.Enum.TryParse(kv.Key, out kind) && Int(kv.Value) > 0) SummonsByKind[kind] = Int(kv.Value);
                    }
                if (doc.Raw("activatedThisRun") is List<object> activated)
                    Activated.AddRange(activated.OfType<string>());
                _maxedPaid = doc.Bool("maxedPaid");
                if (doc.Raw("maxedThisRun") is List<object> maxed)
                    foreach (var key in maxed.OfType<string>()) Maxed.Add(key);
                if (doc.Raw("summonedThisRun") is List<object> summoned)
                    Summoned.AddRange(summoned.OfType<string>());
            }
            catch (Exception)
            {
                // Corrupt progress is recoverable: keep the broken file and start empty.
                try { File.Copy(FilePath, FilePath + ".bak", true); } catch (Exception) { }
                // Fields read before the exception are wiped, so a bad file never yields
                // half-loaded progress.
                Clear();
            }
        }

        private static int Int(object value)
        {
            // Accepts the numeric shapes a parser may produce; anything else, null included,
            // becomes 0.
            return value is double d ? (int)d : value is long l ? (int)l : value is int i ? i : 0;
        }
        private static void ReadCounts(object raw, Dictionary<string, int> into)
        {
            if (raw is Dictionary<string, object> counts)
                foreach (var kv in counts) if (Int(kv.Value) > 0) into[kv.Key] = Int(kv.Value);
        }
        private static string Counts(Dictionary<string, int> counts)
        {
            // Ordinal key order keeps the saved file the same for the same data.
            return "{" + string.Join(", ", counts.Where(p => p.Value > 0).OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => LogJson.Quote(p.Key) + ": " + p.Value)) + "}";
        }
        private static string Strings(IEnumerable<string> items) { return "[" + string.Join(", ", items.Select(LogJson.Quote)) + "]"; }

        internal static string ToJson()
        {
            Ensure();
            var json = new StringBuilder();
            json.Append("{\n  \"format\": ").Append(Format)
                .Append(",\n  \"coins\": ").Append(Counts(CoinCounts))
                .Append(",\n  \"omenCoins\": ").Append(_omenCoins)
                .Append(",\n  \"activations\": ").Append(_activations)
                .Append(",\n  \"coinsEarned\": ").Append(_coinsEarned)
                .Append(",\n  \"summons\": ").Append(_summons)
                .Append(",\n  \"adventurerKills\": ").Append(Counts(AdventurerKills))
                .Append(",\n  \"questDarkQuartz\": ").Append(_questQuartz)
                .Append(",\n  \"questGold\": ").Append(_questGold)
                .Append(",\n  \"quests\": {");
            // True until the first quest is written, so that entry gets no leading comma. If it
            // stays true, the object closes as "{}".
            var comma = true;
            foreach (var kv in Quests.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                json.Append(comma ? "\n" : ",\n").Append("    ").Append(LogJson.Quote(kv.Key)).Append(": [")
                    .Append(kv.Value.Kills).Append(", ").Append(kv.Value.Done).Append(']');
                comma = false;
            }
            // The closing brace sits on its own line only when quests were written.
            json.Append(comma ? "}" : "\n  }")
                .Append(",\n  \"run\": ").Append(LogJson.Quote(_run))
                .Append(",\n  \"summonsThisRun\": {")
                .Append(string.Join(", ", SummonsByKind.Where(p => p.Value > 0).OrderBy(p => p.Key)
                    .Select(p => LogJson.Quote(p.Key.ToString()) + ": " + p.Value)))
                .Append('}')
                .Append(",\n  \"activatedThisRun\": ").Append(Strings(Activated))
                .Append(",\n  \"maxedThisRun\": ").Append(Strings(Maxed.OrderBy(k => k, StringComparer.Ordinal)))
                .Append(",\n  \"maxedPaid\": ").Append(_maxedPaid ? "true" : "false")
                .Append(",\n  \"summonedThisRun\": ").Append(Strings(Summoned));
            return json.Append("\n}\n").ToString();
        }

        private static void Save()
        {
            // Progress changed before the folder is known stays in memory and is written by the
            // next save after Folder is set.
            if (string.IsNullOrEmpty(Folder)) return;   // folder not known yet: nothing to write
            // Any I/O failure is swallowed; in-memory state is kept and the next change tries
            // again.
            try
            {
                Directory.CreateDirectory(Folder);
                // The JSON goes to a temporary file first, so a failed write leaves rewards.json
                // as it was.
                string temp = FilePath + ".tmp";
                File.WriteAllText(temp, ToJson(), new UTF8Encoding(false));
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(temp, FilePath);
            }
            catch (Exception) { }
        }
    }
}

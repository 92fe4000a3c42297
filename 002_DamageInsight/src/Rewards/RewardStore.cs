using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DamageInsight.Describe;
using DamageInsight.Recording;

namespace DamageInsight.Rewards
{
    /// <summary>The reward savings: coins, activations and quest tallies, kept in a file in <see cref="Folder"/>.
    /// Static, one shared set; <see cref="ForgetSlot"/> makes it re-read the file when the save slot changes.</summary>
    public static class RewardStore
    {
        /// <summary>The savings file's format version.</summary>
        public const int Format = 1;

        /// <summary>Where the savings file lives. Empty until the plugin sets it; nothing is written while it is empty.</summary>
        public static string Folder = "";

        static readonly Dictionary<string, int> CoinCounts = new Dictionary<string, int>();
        static readonly Dictionary<string, int> AdventurerKills = new Dictionary<string, int>();
        static readonly Dictionary<string, QuestProgress> Quests = new Dictionary<string, QuestProgress>();
        static string _run = "";
        static readonly Dictionary<CoinKind, int> SummonsByKind = new Dictionary<CoinKind, int>();
        static readonly List<string> Activated = new List<string>();
        static readonly HashSet<string> Maxed = new HashSet<string>();
        static readonly List<string> Summoned = new List<string>();
        static bool _loaded;
        static int _omenCoins;
        static int _activations;
        static int _coinsEarned;
        static int _summons;
        static long _questQuartz;
        static long _questGold;
        static bool _maxedPaid;

        static string FilePath => Path.Combine(Folder, "rewards.json");

        /// <summary>A counter the overlay checks against its last reading to refresh its plate.</summary>
        public static int Version { get; private set; }

        /// <summary>
        /// Every public member calls this first, so after ForgetSlot the next access of any kind
        /// reads the new slot's file.
        /// </summary>
        static void Ensure()
        {
            if (!_loaded) Load();
        }

        // Creature coins — the things caught, spent on summoning what was caught.
        /// <summary>The count of a caught creature's coins.</summary>
        public static int Coins(string gearId)
        {
            Ensure();
            // A null id is checked here because Dictionary.TryGetValue throws on a null key; it
            // counts as 0.
            return gearId != null && CoinCounts.TryGetValue(gearId, out int c) ? c : 0;
        }
        /// <summary>Caught creatures' coins, those above zero, ordered by id.</summary>
        public static List<KeyValuePair<string, int>> AllCoins
        {
            get
            {
                Ensure();
                // Ordinal order keeps the listing independent of culture, and zero counts are left
                // out.
                return CoinCounts.Where(p => p.Value > 0).OrderBy(p => p.Key, StringComparer.Ordinal).ToList();
            }
        }

        /// <summary>
        /// Counts a coin of a caught creature and saves. Takes the creature's <c>gearId</c>; an empty id changes nothing.
        /// </summary>
        public static void AddCoin(string gearId)
        {
            Ensure();
            if (string.IsNullOrEmpty(gearId)) return;
            // A creature not seen before counts from 0, so its first coin stores 1.
            CoinCounts[gearId] = Coins(gearId) + 1;
            _coinsEarned++;
            Changed();
        }

        /// <summary>
        /// Summons one with its coins — takes the cost from its coins and counts the summon.
        /// False, leaving everything unchanged, when there are fewer coins than the cost; a cost below 1 counts as 1.
        /// </summary>
        public static bool UseCoin(string gearId, int cost = 1)
        {
            Ensure();
            // Without this clamp, a cost of 0 would summon for free and a negative cost would add
            // coins.
            cost = Math.Max(1, cost);
            // A null id has 0 coins, so it returns false here before the indexer below could throw
            // on it.
            if (Coins(gearId) < cost) return false;
            CoinCounts[gearId] -= cost;
            // Spent-out entries are removed, so CoinCounts holds only positive counts, matching
            // AllCoins and the file.
            if (CoinCounts[gearId] == 0) CoinCounts.Remove(gearId);
            Summon(gearId, RewardRules.KindOf(gearId));
            return true;
        }

        // Omen coins — a second pot, spent on the same summoning.

        /// <summary>How many of those are left.</summary>
        public static int OmenCoins
        {
            get
            {
                Ensure();
                return _omenCoins;
            }
        }
        /// <summary>Adds Omen coins to the pot and to the earned total.</summary>
        public static void AddOmenCoins(int count)
        {
            Ensure();
            if (count <= 0) return;
            _omenCoins += count;
            // Omen coins also count toward the earned total, so CoinTotals.Earned covers both
            // pots.
            _coinsEarned += count;
            Changed();
        }
        /// <summary>Same as <see cref="UseCoin"/>, out of the Omen pot — one summon either way.</summary>
        public static bool UseOmenCoin(string gearId, int cost = 1)
        {
            Ensure();
            cost = Math.Max(1, cost);
            // The id is not checked here; Summon records a null id as empty.
            if (_omenCoins < cost) return false;
            _omenCoins -= cost;
            Summon(gearId, CoinKind.Omen);
            return true;
        }
        /// <summary>
        /// Both pots summon through here: _summons is the lifetime total, while SummonsByKind and
        /// Summoned are cleared by a new run.
        /// </summary>
        static void Summon(string gearId, CoinKind kind)
        {
            _summons++;
            SummonsByKind[kind] = SummonsThisRun(kind) + 1;
            // The id too, not just the count, so SummonedThisRun can tell it.
            Summoned.Add(gearId ?? "");
            Changed();
        }
        /// <summary>Whether one of these was summoned this run.</summary>
        public static bool SummonedThisRun(string gearId)
        {
            Ensure();
            return gearId != null && Summoned.Contains(gearId);
        }

        /// <summary>Coins earned and summons made over the save's whole life — not just this run.</summary>
        public static (int Earned, int Summoned) CoinTotals
        {
            get
            {
                Ensure();
                return (_coinsEarned, _summons);
            }
        }

        // Adventurer kills — each N defeats of one adventurer pay once.

        /// <summary>Counts a defeat of an adventurer with a quest on it.</summary>
        /// <returns>True the once it reaches N — the caller pays.</returns>
        public static bool CountAdventurerKill(string adventurer, int needed)
        {
            Ensure();
            if (string.IsNullOrEmpty(adventurer)) return false;
            // This counts defeats since the last payout. With needed = 3, the first two defeats
            // store 1 and 2, and the third returns true and stores 0.
            int kills = (AdventurerKills.TryGetValue(adventurer, out kills) ? kills : 0) + 1;
            // A needed count below 1 counts as 1, so every defeat pays.
            var paid = kills >= Math.Max(1, needed);
            // The count resets to 0 rather than subtracting, so a count past needed still pays
            // only once.
            AdventurerKills[adventurer] = paid ? 0 : kills;
            // A payout is written at once; plain progress waits for Tick or Flush so frequent
            // kills don't write the file each time.
            if (paid) Changed();
            else ChangedSoon();
            return paid;
        }
        /// <summary>This adventurer's defeats since it last paid.</summary>
        public static int AdventurerProgress(string adventurer)
        {
            Ensure();
            return adventurer != null && AdventurerKills.TryGetValue(adventurer, out var k) ? k : 0;
        }

        // Activations — spent to summon a perk's Gear.

        /// <summary>How many are left.</summary>
        public static int Activations
        {
            get
            {
                Ensure();
                return _activations;
            }
        }
        /// <summary>
        /// Notes an inscription reaching MAX this run.<br/>
        /// True the first time each one does, while the run's MAXes are not yet paid.
        /// </summary>
        public static bool NoteMaxed(string inscription)
        {
            Ensure();
            // Once the run's MAXes are paid, no more are noted until BeginRun clears _maxedPaid.
            if (string.IsNullOrEmpty(inscription) || _maxedPaid) return false;
            // HashSet.Add is false for a repeat, so each inscription counts once per run.
            if (!Maxed.Add(inscription)) return false;
            Changed();
            return true;
        }
        /// <summary>This run's maxed inscriptions, by id.</summary>
        public static IEnumerable<string> MaxedThisRun
        {
            get
            {
                Ensure();
                // This returns a sorted copy, so callers cannot change Maxed through it.
                return Maxed.OrderBy(k => k, StringComparer.Ordinal).ToList();
            }
        }

        /// <summary>
        /// Pays an activation for each of the run's MAXes — <em>once</em> per run. 0 when done already.
        /// </summary>
        public static int PayMaxed()
        {
            Ensure();
            if (_maxedPaid) return 0;
            _maxedPaid = true;
            // With 3 MAXes this adds 3 activations and returns 3; a second call in the same run
            // returns 0.
            _activations += Maxed.Count;
            Changed();
            return Maxed.Count;
        }
        /// <summary>Adds activations.</summary>
        public static void AddActivations(int count)
        {
            Ensure();
            if (count <= 0) return;
            _activations += count;
            Changed();
        }
        /// <summary>Summons a perk's Gear once — one activation.</summary>
        /// <returns>False, unchanged, with none left.</returns>
        public static bool UseActivation(string inscription)
        {
            Ensure();
            // An empty inscription is refused before an activation is spent.
            if (_activations <= 0 || string.IsNullOrEmpty(inscription)) return false;
            _activations--;
            // Repeats are kept, so an inscription activated twice appears twice.
            Activated.Add(inscription);
            Changed();
            return true;
        }
        /// <summary>This run's activations, by inscription.</summary>
        public static IReadOnlyList<string> ActivatedThisRun
        {
            get
            {
                Ensure();
                // This is the live list, not a copy: it grows with later activations and is
                // emptied in place by a new run.
                return Activated;
            }
        }

        /// <summary>The quest's current run on this enemy (a fresh one if there has been none).</summary>
        public static QuestProgress Quest(string enemyId)
        {
            Ensure();
            // For an unknown enemy the new object is not stored in Quests.
            return enemyId != null && Quests.TryGetValue(enemyId, out var q) ? q : new QuestProgress();
        }
        /// <summary>
        /// Counts kills against this enemy's quest — one completion every <c>step</c> kills.<br/>
        /// Returns how many completions the kills crossed.
        /// </summary>
        public static int CountKill(string enemyId, int step, int kills = 1)
        {
            Ensure();
            if (string.IsNullOrEmpty(enemyId) || kills <= 0) return 0;
            // An enemy seen for the first time gets a stored entry before counting, so the q
            // changed below is the one in Quests.
            if (!Quests.TryGetValue(enemyId, out var q)) Quests[enemyId] = q = new QuestProgress();
            // Without this clamp, a step of 0 or less would keep the loop below true forever.
            step = Math.Max(1, step);
            q.Kills += kills;
            int completions = 0;
            // The remainder below step carries over. With step 5, Kills 3 and 4 new kills: 7 gives
            // one completion, and 2 are left.
            while (q.Kills >= step)
            {
                q.Kills -= step;
                q.Done++;
                completions++;
            }
            // A completion is written at once; partial progress is written later.
            if (completions > 0) Changed();
            else ChangedSoon();
            return completions;
        }
        /// <summary>Records paid quest rewards — Dark Quartz and Gold.</summary>
        public static void AddPaid(int darkQuartz, int gold)
        {
            Ensure();
            // Negative amounts add nothing, but the call still saves.
            _questQuartz += Math.Max(0, darkQuartz);
            _questGold += Math.Max(0, gold);
            Changed();
        }
        /// <summary>Quest completions and rewards paid over the save's whole life.</summary>
        public static (int Done, long DarkQuartz, long Gold) QuestTotals
        {
            get
            {
                Ensure();
                // Completions are summed over every enemy's quest.
                return (Quests.Values.Sum(q => q.Done), _questQuartz, _questGold);
            }
        }

        /// <summary>Starts a run: a new id clears the run's summons, activations and MAXes; the same id keeps them. Empty on the title.</summary>
        public static void BeginRun(string runId)
        {
            Ensure();
            // Null and empty are the same run, the title.
            runId = runId ?? "";
            // The same id changes nothing and writes nothing.
            if (runId == _run) return;
            // Only per-run state is cleared here; coins, activations left, quests and lifetime
            // totals stay.
            _run = runId;
            SummonsByKind.Clear();
            Activated.Clear();
            Maxed.Clear();
            _maxedPaid = false;
            Summoned.Clear();
            Changed();
        }

        /// <summary>The run this is, its id; empty on the title.</summary>
        public static string Run
        {
            get
            {
                Ensure();
                return _run;
            }
        }

        /// <summary>How many of a kind were summoned this run.</summary>
        public static int SummonsThisRun(CoinKind kind)
        {
            Ensure();
            return SummonsByKind.TryGetValue(kind, out var n) ? n : 0;
        }
        /// <summary>Every summon this run — every kind put together.</summary>
        public static int SummonsThisRunTotal
        {
            get
            {
                Ensure();
                return SummonsByKind.Values.Sum();
            }
        }
        /// <summary>For the slot switch: forget what was read, so the next use reads the new slot's file.</summary>
        public static void ForgetSlot()
        {
            // Pending delayed counts are not written here; the next read replaces them with the
            // new slot's file. Version moves so the overlay refreshes.
            _loaded = false;
            _dirtySince = -1;
            Version++;
        }

        static void Changed()
        {
            Version++;
            Save();
        }
        static void ChangedSoon()
        {
            Version++;
            // Only the first pending change starts the wait, so later changes do not push the
            // write back past SaveDelaySeconds.
            if (_dirtySince < 0) _dirtySince = Clock();
        }

        /// <summary>Writes pending counts once they have waited <see cref="SaveDelaySeconds"/> (<see cref="Flush"/>); call it about once a second.</summary>
        public static void Tick()
        {
            if (_dirtySince >= 0 && Clock() - _dirtySince >= SaveDelaySeconds) Flush();
        }
        /// <summary>Writes pending counts at once, so a counter never lives only in memory.</summary>
        public static void Flush()
        {
            if (_dirtySince < 0) return;
            Save();
        }
        /// <summary>The clock, in seconds; a test may replace it.</summary>
        public static Func<double> Clock = () => Environment.TickCount64 / 1000.0;
        const double SaveDelaySeconds = 3;
        /// <summary>
        /// -1 means nothing is waiting to be written.
        /// </summary>
        static double _dirtySince = -1;

        /// <summary>
        /// This resets memory only; the file, Version and _loaded are untouched.
        /// </summary>
        static void Clear()
        {
            CoinCounts.Clear();
            AdventurerKills.Clear();
            Quests.Clear();
            _summons = _coinsEarned = _activations = _omenCoins = 0;
            _questQuartz = _questGold = 0;
            _run = "";
            SummonsByKind.Clear();
            Activated.Clear();
            Maxed.Clear();
            _maxedPaid = false;
            Summoned.Clear();
        }

        static void Load()
        {
            // This is set before reading, so a file that fails to read counts as loaded and is not
            // retried on every call.
            _loaded = true;
            Clear();
            try
            {
                // With no file, the savings start empty.
                if (!File.Exists(FilePath)) return;
                Read(File.ReadAllText(FilePath, Encoding.UTF8));
            }
            catch (Exception)
            {
                // The unreadable file is copied to .bak, overwriting an older one, before the next
                // save replaces it; a failed copy is ignored.
                try { File.Copy(FilePath, FilePath + ".bak", true); } catch (Exception) { }
                // This clears again because Read may have filled part of the savings before it
                // threw.
                Clear();
            }
        }

        /// <summary>The whole savings as text, for <see cref="RestoreRoom"/>.</summary>
        public static string RoomSnapshot()
        {
            Ensure();
            return ToJson();
        }

        /// <summary>Puts a snapshot's savings in; a snapshot that fails to read leaves the previous savings in place.</summary>
        public static void RestoreRoom(string snapshot)
        {
            // An empty snapshot changes nothing and writes nothing.
            if (string.IsNullOrEmpty(snapshot)) return;
            Ensure();
            // The current savings are taken before clearing, so a bad snapshot can be rolled back
            // to them.
            var was = ToJson();
            try { Clear(); Read(snapshot); }
            catch (Exception) { Clear(); Read(was); }
            // The result is written even when the previous savings were put back.
            Changed();
        }

        static void Read(string text)
        {
            var root = GearDoc.ParseNode(text);
            // Garbage in one entry doesn't spoil the rest.
            ReadCounts(root.Raw("coins"), CoinCounts);
            ReadCounts(root.Raw("adventurerKills"), AdventurerKills);
            // Quest entries that are not a two-element list are skipped.
            if (root.Raw("quests") is Dictionary<string, object> quests)
                foreach (var q in quests)
                    if (q.Value is List<object> qq && qq.Count == 2)
                        Quests[q.Key] = new QuestProgress { Kills = Int(qq[0]), Done = Int(qq[1]) };
            _omenCoins = (int)root.Num("omenCoins");
            _activations = (int)root.Num("activations");
            _coinsEarned = (int)root.Num("coinsEarned");
            _summons = (int)root.Num("summons");
            _questQuartz = (long)root.Num("questDarkQuartz");
            _questGold = (long)root.Num("questGold");
            _run = root.Str("run") ?? "";
            if (root.Raw("summonsThisRun") is Dictionary<string, object> byKind)
                foreach (var k in byKind)
                    if (Enum.TryParse(k.Key, out CoinKind kind) && Int(k.Value) > 0) SummonsByKind[kind] = Int(k.Value);
            if (root.Raw("activatedThisRun") is List<object> activated)
                Activated.AddRange(activated.OfType<string>());
            _maxedPaid = root.Bool("maxedPaid");
            if (root.Raw("maxedThisRun") is List<object> maxed)
                foreach (var m in maxed.OfType<string>()) Maxed.Add(m);
            if (root.Raw("summonedThisRun") is List<object> summoned)
                Summoned.AddRange(summoned.OfType<string>());
        }

        // A parsed number of any kind as an int; anything else is 0.
        static int Int(object value)
        {
            if (value is double d) return (int)d;
            if (value is long l) return (int)l;
            return value is int i ? i : 0;
        }

        static void ReadCounts(object raw, Dictionary<string, int> into)
        {
            // Only positive counts are read, matching what Counts writes.
            if (raw is Dictionary<string, object> counts)
                foreach (var c in counts)
                    if (Int(c.Value) > 0) into[c.Key] = Int(c.Value);
        }

        /// <summary>
        /// Zeros are skipped and keys are sorted ordinally, so the same counts always give the same
        /// text.
        /// </summary>
        static string Counts(Dictionary<string, int> counts) =>
            "{" + string.Join(", ", counts.Where(p => p.Value > 0)
                .OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => $"{LogJson.Quote(p.Key)}: {p.Value}")) + "}";

        /// <summary>
        /// Order and repeats are kept as given.
        /// </summary>
        static string Strings(IEnumerable<string> items) => "[" + string.Join(", ", items.Select(LogJson.Quote)) + "]";

        /// <summary>The savings file's text — versioned; catalogue ids and counts only.</summary>
        internal static string ToJson()
        {
            Ensure();   // a room reload must write this slot's savings, not the slot left behind
            var sb = new StringBuilder();
            sb.Append("{\n  \"format\": ").Append(Format)
              .Append(",\n  \"coins\": ").Append(Counts(CoinCounts))
              .Append(",\n  \"omenCoins\": ").Append(_omenCoins)
              .Append(",\n  \"activations\": ").Append(_activations)
              .Append(",\n  \"coinsEarned\": ").Append(_coinsEarned).Append(",\n  \"summons\": ").Append(_summons)
              .Append(",\n  \"adventurerKills\": ").Append(Counts(AdventurerKills))
              .Append(",\n  \"questDarkQuartz\": ").Append(_questQuartz).Append(",\n  \"questGold\": ").Append(_questGold)
              .Append(",\n  \"quests\": {");
            bool first = true;
            foreach (var q in Quests.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                // A comma goes before every entry but the first.
                sb.Append(first ? "\n" : ",\n").Append("    ").Append(LogJson.Quote(q.Key))
                  .Append(": [").Append(q.Value.Kills).Append(", ").Append(q.Value.Done).Append(']');
                first = false;
            }
            // With no quests the object closes straight away as "{}".
            sb.Append(first ? "}" : "\n  }")
              .Append(",\n  \"run\": ").Append(LogJson.Quote(_run))
              .Append(",\n  \"summonsThisRun\": {")
              .Append(string.Join(", ", SummonsByKind.Where(p => p.Value > 0).OrderBy(p => p.Key).Select(p => $"{LogJson.Quote(p.Key.ToString())}: {p.Value}"))).Append('}')
              .Append(",\n  \"activatedThisRun\": ").Append(Strings(Activated))
              .Append(",\n  \"maxedThisRun\": ").Append(Strings(Maxed.OrderBy(k => k, StringComparer.Ordinal)))
              .Append(",\n  \"maxedPaid\": ").Append(_maxedPaid ? "true" : "false")
              .Append(",\n  \"summonedThisRun\": ").Append(Strings(Summoned))
              .Append("\n}\n");
            return sb.ToString();
        }

        static void Save()
        {
            _dirtySince = -1;   // the account is written below, whoever asked for it
            // Without a folder nothing is written; the counts stay in memory.
            if (string.IsNullOrEmpty(Folder)) return;
            try
            {
                Directory.CreateDirectory(Folder);
                var path = FilePath;
                var tmp = path + ".tmp";
                // The new text goes to .tmp first, so a write that fails part-way leaves the
                // previous file intact. UTF-8 is written without a BOM.
                File.WriteAllText(tmp, ToJson(), new UTF8Encoding(false));
                // On .NET Framework, File.Move throws when the target exists, so the old file is
                // deleted first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception) { }   // the counts stay in memory
        }
    }
}

using System;
using System.Collections.Generic;

namespace DamageInsight.Coop.Rules
{
    /// <summary>
    /// Ideas for how enemy health can change by chapter. A preset only
    /// multiplies with the two-to-four players slider below.
    /// </summary>
    public sealed class BalanceMode
    {
        private readonly float[] _chapters;
        private readonly float _normal;
        private readonly float _elite;
        private readonly float _boss;

        public string Id { get; }
        public string Name { get; }
        public string About { get; }

        public BalanceMode(string id, string name, string about,
                           float[] chapters,
                           float normal = 1f, float elite = 1f, float boss = 1f)
        {
            // Exactly six factors are needed, one per chapter column. The array is cloned, so the
            // caller's copy cannot change the preset later.
            if (chapters == null || chapters.Length != BalanceModes.Chapters)
                throw new ArgumentException("six chapter factors", "chapters");
            Id = id; Name = name; About = about;
            _chapters = (float[])chapters.Clone();
            _normal = normal;
            _elite = elite;
            _boss = boss;
        }

        /// <summary>
        /// How much this chapter's health is scaled: the chapter's factor over
        /// the mean of the first <paramref name="chapters"/> factors, times the
        /// enemy kind's factor.
        /// </summary>
        public float Factor(int chapter, EnemyCategory category, int chapters = BalanceModes.Chapters)
        {
            float k =
                category == EnemyCategory.Elite ? _elite :
                category == EnemyCategory.Boss ? _boss : _normal;
            // n is held to 1..6, so a zero or negative count normalises over the first chapter
            // alone.
            int n = Math.Max(1, Math.Min(BalanceModes.Chapters, chapters));
            float sum = 0f;
            for (int i = 0; i < n; i++) sum += _chapters[i];
            // A chapter outside 1..n gets only the kind's factor. Example, "curve" at five
            // chapters: the mean is 4.9/5 = 0.98, so chapter 1 gives 0.7/0.98 ≈ 0.714.
            return (chapter >= 1 && chapter <= n ? _chapters[chapter - 1] / (sum / n) : 1f) * k;
        }
    }

    /// <summary>The bodies the menu and the asking code see.</summary>
    public static class BalanceModes
    {
        public const int Chapters = 6;

        /// Re-drawn each run from its seed — every peer on a run gets the same one,
        /// and a new run is a new draw.
        public const string Random = "random";

        /// <summary>What a chooser finds when its setting is unusable.</summary>
        public const string Flat = "flat";

        /// <summary>
        /// The draw is listed after every preset, so stepping forward from it wraps to "flat".
        /// </summary>
        public static IEnumerable<string> Choices
        {
            get
            {
                foreach (var m in All) yield return m.Id;
                yield return Random;
            }
        }

        public static bool IsMode(string id)
        {
            foreach (var m in All) if (m.Id == id) return true;
            return false;
        }

        public static bool IsChoice(string id) { return id == Random || IsMode(id); }

        public static BalanceMode Find(string id)
        {
            foreach (var m in All) if (m.Id == id) return m;
            // All[0] must stay "flat", because unknown ids fall back to it.
            return All[0];   // "flat", the same health everywhere
        }

        public static string Choice(string id) { return IsChoice(id) ? id : Flat; }

        /// <summary>Previous / next option: the choices wrap.</summary>
        public static string Step(string id, int direction)
        {
            var all = new List<string>(Choices);
            int at = all.IndexOf(Choice(id)), n = all.Count;
            // Only the sign of direction counts, and the double modulo keeps a negative index in
            // range: stepping back from "flat" (index 0 of 6) lands on "random" (index 5).
            return all[((at + Math.Sign(direction)) % n + n) % n];
        }

        /// <summary>
        /// The preset a run fights by, drawn — FNV-1a over the four seed bytes,
        /// in the platform's byte order.
        /// </summary>
        public static string Draw(int runSeed)
        {
            uint hash = 2166136261u;
            // BitConverter follows the machine's byte order, so peers agree on a draw only when
            // they share that order.
            foreach (byte b in BitConverter.GetBytes(runSeed)) hash = (hash ^ b) * 16777619u;
            // The pick is hash % All.Count, so adding, removing or reordering presets changes what
            // every existing seed draws.
            return All[(int)(hash % (uint)All.Count)].Id;
        }

        /// <summary>What a choice means for one run: the draw when the choice is the random draw.</summary>
        public static string ForRun(string choice, int runSeed)
        {
            // An unusable choice becomes "flat" rather than being drawn.
            return IsChoice(choice) == true && Choice(choice) == Random ? Draw(runSeed) : Choice(choice);
        }

        /// <summary>The <c>chapters</c> argument for a chapter type's factor: five below type 8, six from it on.</summary>
        public static int ChaptersOf(int chapterType)
        {
            // Pass this as Factor's chapters argument so a five-chapter type is normalised over
            // its five factors only.
            return chapterType < 8 ? 5 : BalanceModes.Chapters;
        }

        /// <summary>Which column of a preset's table a chapter type falls under: types 3..7 are chapters 1..5, types 9..14 chapters 1..6, anything else 0.</summary>
        public static int ChapterOf(int chapterType)
        {
            // Type 8 and anything past 14 give 0, which Factor leaves unscaled.
            if (chapterType >= 9) return chapterType <= 14 ? chapterType - 8 : 0;
            if (chapterType < 3 || chapterType > 7) return 0;
            return chapterType - 2;
        }

        // Chapter factors are divided by their mean at the run's chapter count,
        // so each row keeps its meaning whatever that count is.
        public static readonly IReadOnlyList<BalanceMode> All = new BalanceMode[]
        {
            new BalanceMode("flat", "Steady",
                "The same enemy health in every chapter (as before).",
                new float[]{1.0f,1.0f,1.0f,1.0f,1.0f,1.0f},
                normal:1f, elite:1f, boss:1f),

            new BalanceMode("curve", "Rising",
                "Less health early, more later (measured from your runs' room times).",
                new float[]{0.7f,0.9f,1.0f,1.1f,1.2f,1.2f},
                normal:1f, elite:1f, boss:1f),

            new BalanceMode("gentle", "Gentle start",
                "Chapters 1 and 2 are easier, the rest stays the same.",
                new float[]{0.6f,0.8f,1.0f,1.0f,1.0f,1.0f},
                normal:1f, elite:1f, boss:1f),

            new BalanceMode("steep", "Steep climb",
                "Much less health early, much more from chapter 4 on.",
                new float[]{0.55f,0.80f,1.05f,1.3f,1.5f,1.5f},
                normal:1f, elite:1f, boss:1f),

            new BalanceMode("bosses", "Big fights", "Normal enemies fall faster; elites and bosses last longer.",
                new float[]{1f,1f,1f,1f,1f,1f}, normal:0.85f, elite:1.15f, boss:1.25f),
        };
    }

    /// <summary>
    /// What the <b>Balance</b> menu row is set to, by how many players.
    /// Each player above the first adds to the enemy's health as a
    /// multiplier per kind of enemy.  The two-player value moves in quarter
    /// steps between 1.5× and 4.5× and defaults to 2.0×.
    /// </summary>
    public sealed class BalanceSettings
    {
        public const int MaxPlayers = 4;
        public const float MinMultiplier = 0.5f;
        public const float MaxMultiplier = 10f;
        public const float MinTwoPlayers = 1.50f, MaxTwoPlayers = 4.50f;
        public const float DefaultTwoPlayers = 2.00f;
        public const float WindowStep = .25f;

        /// <summary>
        /// The preset the chapters scale by; "flat" by default.
        /// </summary>
        public string Mode { get; set; } = "flat";

        /// <summary>
        /// A flag kept with the settings for the caller; these rules do not read it.
        /// </summary>
        public bool Blind { get; set; }

        /// <summary>
        /// How many times a foe's authored health is worth, for this many
        /// players, given its kind and the chapter it is fought in.  The
        /// number is the table's value stacked with the preset's chapter factor,
        /// clamped to 1..MaxMultiplier.
        /// </summary>
        public float Get(int players, EnemyCategory category, int chapter,
                         int chapters = BalanceModes.Chapters)
        {
            // One player or fewer is always 1, whatever the table or preset says.
            if (players <= 1) return 1f;
            // Example: two players, a normal enemy and "bosses" give 1.6 × 0.85 = 1.36.
            float value = Get(players, category) * BalanceModes.Find(Mode).Factor(chapter, category, chapters);
            // The floor of 1 means no preset or cell makes a foe weaker than solo.
            return Math.Max(1f, Math.Min(MaxMultiplier, value));
        }

        public void SetUniform(float value)
        {
            // Every cell, the three- and four-player rows included, gets one value from the
            // two-player range. NaN gives 2.0.
            float clamped = CoopRulesSettings.Range(value, MinTwoPlayers, MaxTwoPlayers, DefaultTwoPlayers);
            for (int p = 0; p < 3; p++)
                for (int c = 0; c < 3; c++) _table[p, c] = clamped;
        }
        public static float AutoValue(int players)
        {
            // Fewer than two players gives 2.0. Otherwise the count itself is clamped: three gives
            // 3.0, six gives 4.5.
            return Math.Max(MinTwoPlayers, Math.Min(MaxTwoPlayers,
                players < 2 ? DefaultTwoPlayers : players));
        }

        public float Value { get { return _table[0, 0]; } }

        public static float StepTwoPlayers(float value, int direction)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) value = DefaultTwoPlayers;
            // The epsilon protects exact values that binary floating point
            // sends a hair early after division or manual parsing.
            double steps = value / WindowStep;
            // Example: 2.0 is 8 steps, so up gives 2.25. 2.1 is 8.4 steps, so up snaps to 2.25 and
            // down to 2.0. Direction 0 only clamps.
            double moved = direction > 0 ? Math.Floor(steps + .0001) + 1d :
                           direction < 0 ? Math.Ceiling(steps - .0001) - 1d : steps;
            return Math.Max(MinTwoPlayers, Math.Min(MaxTwoPlayers,
                (float)(moved * WindowStep)));
        }

        /// <summary>Nearest whole hundredth — the unit the menu's percent text reduces to.</summary>
        public static int Hundredths(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return 0;
            return (int)Math.Round(value * 100.0, MidpointRounding.AwayFromZero);
        }

        public void ScaleTo(float twoPlayers)
        {
            float target = CoopRulesSettings.Range(twoPlayers, MinTwoPlayers, MaxTwoPlayers, DefaultTwoPlayers);
            float baseline = _table[0, 0] > 0f ? _table[0, 0] : Defaults[0, 0];
            // One ratio keeps the rows' proportions. From the defaults, ScaleTo(2.0) is ×1.25, and
            // the four-player boss cell becomes 4.25. Each cell is then clamped alone.
            float ratio = target / baseline;
            for (int p = 0; p < 3; p++)
                for (int c = 0; c < 3; c++)
                    _table[p, c] = CoopRulesSettings.Range(_table[p, c] * ratio,
                        MinMultiplier, MaxMultiplier, Defaults[p, c]);
        }

        /// <summary>Manual table, first-extra-player row first.</summary>
        public float Get(int players, EnemyCategory category)
        {
            // Counts above four use the four-player row; zero and below count as solo.
            players = CoopRulesSettings.Range(players, 1, MaxPlayers);
            if (players == 1) return 1f;
            return _table[players - 2, Column(category)];
        }

        /// <summary>Set a manual cell, clamped to the slider's range; returns whether the player count has a row (2..4).</summary>
        public bool Set(int players, EnemyCategory category, float multiplier)
        {
            if (players < 2 || players > MaxPlayers) return false;
            int column = Column(category);
            _table[players - 2, column] = CoopRulesSettings.Range(multiplier,
                MinMultiplier, MaxMultiplier, Defaults[players - 2, column]);
            return true;
        }

        public void ResetToDefaults()
        {
            for (int p = 0; p < 3; p++)
                for (int c = 0; c < 3; c++) _table[p, c] = Defaults[p, c];
        }

        public void Clamp()
        {
            for (int p = 0; p < 3; p++)
                for (int c = 0; c < 3; c++)
                    _table[p, c] = CoopRulesSettings.Range(_table[p, c],
                        MinMultiplier, MaxMultiplier, Defaults[p, c]);
        }

        /// <summary>"1.6/1.7/1.8; 2.2/2.4/2.6; 2.8/3.1/3.4" — by player, then normal/elite/boss.</summary>
        public string ToText()
        {
            var sb = new System.Text.StringBuilder();
            for (int p = 0; p < 3; p++)
            {
                if (p > 0) sb.Append("; ");
                for (int c = 0; c < 3; c++)
                {
                    if (c > 0) sb.Append('/');
                    // At most three decimals are written, so finer values do not round-trip
                    // through TryParse exactly.
                    sb.Append(_table[p, c].ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            return sb.ToString();
        }

        public bool TryParse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            string[] rows = text.Split(';');
            if (rows.Length != 3) return false;
            // Parsing goes into a scratch table that is copied only on full success, so a bad
            // string leaves the settings untouched.
            float[,] next = new float[3, 3];
            for (int p = 0; p < 3; p++)
            {
                string[] values = rows[p].Split('/');
                if (values.Length != 3) return false;
                for (int c = 0; c < 3; c++)
                {
                    float v;
                    // An exponent is allowed, but thousands separators are not. NaN and infinity
                    // are refused; finite out-of-range values are clamped.
                    if (!float.TryParse(values[c].Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out v) ||
                        float.IsNaN(v) || float.IsInfinity(v)) return false;
                    next[p, c] = CoopRulesSettings.Range(v, MinMultiplier, MaxMultiplier, Defaults[p, c]);
                }
            }
            Array.Copy(next, _table, next.Length);
            return true;
        }

        private static int Column(EnemyCategory category)
        {
            switch (category)
            {
                case EnemyCategory.Elite: return 1;
                case EnemyCategory.Boss: return 2;
                // Every kind other than Elite and Boss uses the normal column.
                default: return 0;
            }
        }

        // Authored as rows by players and columns normal/elite/boss.
        public static readonly float[,] Defaults = new float[,]
        {
            { 1.6f, 1.7f, 1.8f },
            { 2.2f, 2.4f, 2.6f },
            { 2.8f, 3.1f, 3.4f },
        };

        private readonly float[,] _table = (float[,])Defaults.Clone();
    }

    /// <summary>
    /// Each extra player adds to enemy health.  Normal enemies, elites and
    /// bosses each get their own multiplier.
    /// </summary>
    public sealed class CoopBalance
    {
        private readonly BalanceSettings _settings;

        public CoopBalance(BalanceSettings settings)
        {
            _settings = settings ?? throw new ArgumentNullException("settings");
            // This clamps the caller's settings object in place.
            _settings.Clamp();
        }

        /// <summary>Multiplier on a foe's own maximum health: the table's value for its kind.</summary>
        public float HealthMultiplier(int players, EnemyCategory category)
        {
            // This is the table value only: no chapter preset and no floor of 1, so it can be as
            // low as 0.5.
            return _settings.Get(players, category);
        }

        /// <summary>
        /// A solo health value scaled by the multiplier, in double.
        /// </summary>
        public double ScaledHealth(double soloHealth, int players, EnemyCategory category)
        {
            return soloHealth * HealthMultiplier(players, category);
        }
    }
}

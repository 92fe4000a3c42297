/*
 * Turns the process command line into one CoopLaunch object holding co-op test settings. Current
 * parses the command line on first read and caches the result. Parse picks out arguments that
 * start with the prefix (case-insensitive) and splits name from value. It handles on/off switches
 * and the two bot list flags itself, and passes every other flag to Apply, which checks the
 * value's type and range. A value that is missing, malformed or out of range leaves that property
 * at its default, so a bad flag never stops parsing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DamageInsight.Coop.Net;

namespace DamageInsight.Coop.Testing
{
    /// <summary>
    /// How a co-op game window was started: the --skulinsight- flags on
    /// its command line. Every flag is optional; both
    /// "--skulinsight-NAME=VALUE" and "--skulinsight-NAME VALUE" work.
    ///
    /// Flags with a value:
    ///   instance N           1..4, default 1. 2 and up is a test copy.
    ///   coop host|join
    ///   transport udp|steam|loopback
    ///   port N               1..65535, default 27960.
    ///   lag N                0..2000 ms.
    ///   jitter N             0..1000 ms.
    ///   loss N               0..100 percent.
    ///   name NAME            cut to 24 characters.
    ///   repro NAME
    ///   matchmaking URL      http:// or https://.
    ///   shots S              0..600 s.
    ///   autorun-door S       3..600 s, default 25.
    ///   autorun-rooms N      0..1000.
    ///   autorun-players N    2..4, default 2.
    ///   autorun-from N       0..50.
    ///   autorun-down S       0..600 s.
    ///   test-hang S          1..120 s.
    ///   bot-attack P         100..100000 percent, default 100.
    ///   drop SCHEDULE
    ///   bot-items LIST
    ///   bot-skulls LIST      default "random".
    ///   autorun-dm-level N   clamped to -1..10, default -1.
    ///   autorun [1..6]       a number also picks the chapter.
    /// Switches, on without a value, off with 0, false or off:
    ///   bot, autorun, autorun-dm, autorun-boss, autorun-skip,
    ///   test-fresh-world, cam-host, mute, codex-test, window-test.
    /// </summary>
    public sealed class CoopLaunch
    {
        /// <summary>
        /// Compared case-insensitively, so "--SkulInsight-port=5" is also recognised.
        /// </summary>
        public const string Prefix = "--skulinsight-";
        public const int DefaultPort = 27960;
        public const int MaxInstance = 4;

        private static CoopLaunch _current;

        /// <summary>
        /// The first read parses the real command line and caches the result; later reads return
        /// that same object. Override(null) clears the cache, so the next read parses the command
        /// line again.
        /// </summary>
        public static CoopLaunch Current => _current ?? (_current = Parse(SafeArgs()));

        /// <summary>
        /// Makes Current return this launch.
        /// </summary>
        internal static void Override(CoopLaunch launch) => _current = launch;

        /// <summary>
        /// Every property has a private setter, so only Parse and Apply change them; a default here
        /// is what survives a missing or rejected flag.
        /// </summary>
        public int Instance { get; private set; } = 1;
        public CoopRole Role { get; private set; }
        public CoopTransportKind Transport { get; private set; }
        public int Port { get; private set; } = DefaultPort;
        public int LagMs { get; private set; }
        public int JitterMs { get; private set; }
        public float LossPercent { get; private set; }
        public bool Bot { get; private set; }
        /// <summary>
        /// Stays null unless bot-skulls appears; the flag with an empty or missing value gives
        /// "random".
        /// </summary>
        public string BotSkulls { get; private set; }
        /// <summary>null, or the bots' item list.</summary>
        public string BotItems { get; private set; }
        public int TestHangSeconds { get; private set; }
        public bool AutoRun { get; private set; }
        public bool AutoRunSkip { get; private set; }
        public bool AutoRunDarkMirror { get; private set; }
        /// <summary>
        /// -1 stays unless autorun-dm-level parses; other values are clamped, for example 15
        /// becomes 10 and -5 becomes -1.
        /// </summary>
        public int AutoRunDarkMirrorLevel { get; private set; } = -1;
        public bool TestFreshWorld { get; private set; }
        public bool AutoRunBoss { get; private set; }
        public int AutoRunRooms { get; private set; }
        /// <summary>Chapter to go to, 1..6.</summary>
        public int AutoRunChapter { get; private set; } = 1;
        public int AutoRunFrom { get; private set; }
        public int AutoRunPlayers { get; private set; } = 2;

        /// <summary>Bot damage in percent, --skulinsight-bot-attack:
        /// 100..100000, default 100.</summary>
        public float BotAttackPercent { get; private set; } = 100f;
        public float ShotSeconds { get; private set; }
        public bool CameraOnHost { get; private set; }
        public float AutoRunDoorSeconds { get; private set; } = 25f;
        public bool Mute { get; private set; }
        public bool WindowTest { get; private set; }
        public bool CodexTest { get; private set; }
        public string Repro { get; private set; }
        public Outage Drop { get; private set; }
        /// <summary>Name given with --skulinsight-name, at most 24
        /// characters.</summary>
        public string Name { get; private set; }
        public string MatchServer { get; private set; }
        public float AutoRunDown { get; private set; }

        /// <summary>
        /// True for instances 2 to 4, the only other values Apply accepts.
        /// </summary>
        public bool IsTestCopy => Instance >= 2;
        /// <summary>True when any --skulinsight- flag was given.</summary>
        public bool FromLauncher { get; private set; }

        /// <summary>
        /// True as soon as any one of lag, jitter or loss is above zero.
        /// </summary>
        public bool SimulatesLag => LagMs > 0 || JitterMs > 0 || LossPercent > 0;

        /// <summary>
        /// A null list gives a launch with all defaults and FromLauncher false. When a flag is
        /// repeated, the last valid value wins.
        /// </summary>
        public static CoopLaunch Parse(IReadOnlyList<string> args)
        {
            var result = new CoopLaunch();
            if (args == null)
                return result;
            for (int i = 0; i < args.Count; i++)
            {
                string a = args[i];
                // Arguments without the prefix are skipped, including the program path that
                // Environment.GetCommandLineArgs puts first and any value a flag did not consume.
                if (a == null || !a.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                    continue;

                string name = a.Substring(Prefix.Length);
                string value = null;
                // Only the first '=' splits, so a value may itself contain '=', as in a URL query.
                int eq = name.IndexOf('=');
                if (eq >= 0)
                {
                    value = name.Substring(eq + 1);
                    name = name.Substring(0, eq);
                }
                // Only the name is lowercased here; values keep their case until Apply or IsOff
                // looks at them.
                name = name.ToLowerInvariant();
                // Set for any prefixed argument, including names that match no flag and that Apply
                // then ignores.
                result.FromLauncher = true;

                if (name == "bot")
                {
                    // A switch never takes the following argument. "--skulinsight-bot" alone means
                    // on, and "=0", "=false" or "=off" means off.
                    result.Bot = value == null || !IsOff(value);
                    continue;
                }
                if (name == "bot-items")
                {
                    // space separated value, as for bot-skulls
                    if (value == null && i + 1 < args.Count && args[i + 1] != null && !args[i + 1].StartsWith("-"))
                        value = args[++i];
                    // These list flags take the next argument only if it does not start with "-".
                    // Other value flags reject only "--", so a negative number such as "-5" can
                    // still be read as a value.
                    result.BotItems = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                    continue;
                }
                if (name == "bot-skulls")
                {
                    // space separated value
                    if (value == null && i + 1 < args.Count && args[i + 1] != null && !args[i + 1].StartsWith("-"))
                        value = args[++i];
                    result.BotSkulls = string.IsNullOrWhiteSpace(value) ? "random" : value.Trim();
                    continue;
                }
                if (name == "autorun-dm")
                {
                    result.AutoRunDarkMirror = value == null || !IsOff(value);
                    continue;
                }
                if (name == "autorun-boss")
                {
                    result.AutoRunBoss = value == null || !IsOff(value);
                    continue;
                }
                if (name == "test-fresh-world")
                {
                    result.TestFreshWorld = value == null || !IsOff(value);
                    continue;
                }
                if (name == "autorun-dm-level")
                {
                    if (int.TryParse(value, out int dmLevel))
                        result.AutoRunDarkMirrorLevel = Math.Max(-1, Math.Min(10, dmLevel));
                    continue;
                }
                if (name == "cam-host")
                {
                    result.CameraOnHost = value == null || !IsOff(value);
                    continue;
                }
                if (name == "mute")
                {
                    result.Mute = value == null || !IsOff(value);
                    continue;
                }
                if (name == "codex-test")
                {
                    result.CodexTest = value == null || !IsOff(value);
                    continue;
                }
                if (name == "window-test")
                {
                    result.WindowTest = value == null || !IsOff(value);
                    continue;
                }
                if (name == "autorun-skip")
                {
                    result.AutoRunSkip = value == null || !IsOff(value);
                    continue;
                }
                if (name == "autorun")
                {
                    result.AutoRun = value == null || !IsOff(value);
                    // "=3" turns autorun on and picks chapter 3. "=7" turns it on but keeps
                    // chapter 1. "=0" turns it off.
                    if (value != null && int.TryParse(value, out int ch) && ch >= 1 && ch <= 6)
                        result.AutoRunChapter = ch;
                    continue;
                }
                // Value flags written without "=" take the next argument. If there is no next
                // argument, or it is another "--" flag, this flag is dropped and that flag is read
                // on the next pass, because i was not advanced.
                if (value == null)
                {
                    if (i + 1 >= args.Count || args[i + 1] == null ||
                        args[i + 1].StartsWith("--", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    value = args[++i];
                }

                // The "=" form can give an empty string here, never null; each case in Apply then
                // rejects it or, for name and repro, skips it through the length check.
                result.Apply(name, value.Trim());
            }

            return result;
        }

        /// <summary>
        /// Unknown names fall through the switch and change nothing. Enum values that match no
        /// option also keep the earlier value, for example "coop=spectate" leaves Role as it was.
        /// </summary>
        private void Apply(string name, string value)
        {
            switch (name)
            {
                case "instance":
                    if (TryInt(value, 1, MaxInstance, out int instance))
                        Instance = instance;
                    break;
                case "coop":
                    // Lowercasing makes "HOST" and "Host" both select the host role.
                    Role = value.ToLowerInvariant() == "host"
                        ? CoopRole.Host : value.ToLowerInvariant() == "join"
                        ? CoopRole.Join : Role;
                    break;
                case "transport":
                    Transport = value.ToLowerInvariant() == "udp"
                        ? CoopTransportKind.Udp : value.ToLowerInvariant() == "steam"
                        ? CoopTransportKind.Steam : value.ToLowerInvariant() == "loopback"
                        ? CoopTransportKind.Loopback : Transport;
                    break;
                case "port":
                    if (TryInt(value, 1, 65535, out int port))
                        Port = port;
                    break;
                case "lag":
                    if (TryInt(value, 0, 2000, out int lag))
                        LagMs = lag;
                    break;
                case "jitter":
                    if (TryInt(value, 0, 1000, out int jitter))
                        JitterMs = jitter;
                    break;
                case "loss":
                    // A trailing percent sign is accepted, so "5%" gives 5. The range is
                    // inclusive, so 0 and 100 both count.
                    if (float.TryParse(value.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out float loss) &&
                        loss >= 0 && loss <= 100)
                    {
                        LossPercent = loss;
                    }
                    break;
                case "name":
                    // The value is already trimmed, so a blank name is ignored; a 30-character
                    // name keeps its first 24 characters.
                    if (value.Length > 0)
                        Name = value.Length > 24 ? value.Substring(0, 24) : value;
                    break;
                case "repro":
                    // Lowercased so later comparisons against the repro name need not care about
                    // case.
                    if (value.Length > 0)
                        Repro = value.Trim().ToLowerInvariant();
                    break;
                case "matchmaking":
                    if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                        value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        // no trailing slash
                        MatchServer = value.TrimEnd('/');
                    }
                    break;
                case "autorun-rooms":
                    if (TryInt(value, 0, 1000, out int rooms))
                        AutoRunRooms = rooms;
                    break;
                case "autorun-players":
                    // The upper bound comes from Protocol.MaxPlayers, not from a number written
                    // here.
                    if (TryInt(value, 2, Protocol.MaxPlayers, out int players))
                        AutoRunPlayers = players;
                    break;
                case "autorun-from":
                    if (TryInt(value, 0, 50, out int from))
                        AutoRunFrom = from;
                    break;
                case "test-hang":
                    if (TryInt(value, 1, 120, out int hang))
                        TestHangSeconds = hang;
                    break;
                case "bot-attack":
                    if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float attack) &&
                        attack >= 100 && attack <= 100000)
                    {
                        BotAttackPercent = attack;
                    }
                    break;
                case "shots":
                    if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float shots) &&
                        shots >= 0 && shots <= 600)
                    {
                        ShotSeconds = shots;
                    }
                    break;
                case "autorun-door":
                    if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float door) &&
                        door >= 3 && door <= 600)
                    {
                        AutoRunDoorSeconds = door;
                    }
                    break;
                case "drop":
                    // Outage.TryParse decides what a valid schedule is; on failure Drop keeps its
                    // earlier value, which is null if no valid drop came before.
                    if (Outage.TryParse(value, out Outage drop))
                        Drop = drop;
                    break;
                case "autorun-down":
                    if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float down) &&
                        down >= 0 && down <= 600)
                    {
                        AutoRunDown = down;
                    }
                    break;
            }
        }

        /// <summary>
        /// Uses invariant culture, and NumberStyles.Integer allows a leading sign and surrounding
        /// spaces. Both bounds are inclusive, so "1" and "4" pass for instance while "5" fails.
        /// </summary>
        private static bool TryInt(string value, int min, int max, out int result)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) &&
                   result >= min && result <= max;
        }

        /// <summary>0, false and off are off.</summary>
        private static bool IsOff(string value)
        {
            // "0" must match exactly, so "00" or "no" count as on. The word forms ignore case.
            return value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase) ||
                   value.Equals("off", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// If reading the command line throws, an empty list is returned, so Current falls back to
        /// all defaults.
        /// </summary>
        private static string[] SafeArgs()
        {
            try { return Environment.GetCommandLineArgs(); }
            catch (Exception) { return new string[0]; }
        }

        /// <summary>
        /// Builds a one-line summary, for example "instance 2, host, udp :27961, lag 100 ms +-20,
        /// loss 5 %, bot".
        /// </summary>
        public override string ToString()
        {
            var parts = new List<string>();
            parts.Add("instance " + Instance);
            if (Role != CoopRole.None) parts.Add(Role.ToString().ToLowerInvariant());
            // The port appears only next to an explicitly chosen transport, so a port flag on its
            // own does not show here.
            if (Transport != CoopTransportKind.Auto)
                parts.Add(Transport.ToString().ToLowerInvariant() + " :" + Port);
            if (SimulatesLag)
                parts.Add(string.Format(CultureInfo.InvariantCulture, "lag {0} ms +-{1}, loss {2} %", LagMs, JitterMs, LossPercent));
            if (Drop != null) parts.Add(Drop.ToString());
            if (Bot) parts.Add("bot");
            if (AutoRun) parts.Add("autorun");
            if (Name != null) parts.Add("name " + Name);
            return string.Join(", ", parts);
        }
    }
}

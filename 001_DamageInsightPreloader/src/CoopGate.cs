using System;
using System.Collections.Generic;
using System.IO;

namespace DamageInsight.Preloader
{
    // The single switch of the co-op experiment: whether the game's code gets
    // changed at all. Off, the preloader does nothing and the vanilla game runs
    // exactly as before. On, the rewrites are in.
    public static class CoopGate
    {
        /// <summary>
        /// The plugin's own settings file; the preloader reads only its [Coop] section.
        /// </summary>
        public const string ConfigFileName = "midetro.skulinsight_qol.cfg";
        public const string Section = "Coop";
        public const string Key = "Enabled";

        /// <summary>
        /// Off when the file is missing or any read fails. The exception is caught, and only its
        /// type name goes into why.
        /// </summary>
        public static bool IsOn(string configPath, out string why)
        {
            try
            {
                if (!File.Exists(configPath))
                {
                    why = ConfigFileName + " not found";
                    return false;
                }
                return IsOnText(File.ReadAllText(configPath), out why);
            }
            catch (Exception e)
            {
                // Unreadable: the game's code is left untouched.
                why = ConfigFileName + " unreadable (" + e.GetType().Name + ")";
                return false;
            }
        }

        // The second switch, for the copies built to try the co-op code: started
        // with --skulinsight-coop.
        public static bool FromStartOptions(IEnumerable<string> args, out string why)
        {
            foreach (var raw in args ?? Array.Empty<string>())
            {
                // A null entry counts as empty, and spaces around an option are ignored.
                var a = (raw ?? "").Trim();
                if (a.Equals("--skulinsight-coop", StringComparison.OrdinalIgnoreCase)
                    || a.StartsWith("--skulinsight-coop=", StringComparison.OrdinalIgnoreCase))
                {
                    why = "started with --skulinsight-coop (test copy)";
                    return true;
                }
            }
            why = "";
            return false;
        }

        /// <summary>
        /// Reads only the [Coop] section of INI-style text. The first Enabled line there decides,
        /// and later ones are never reached. Only "true", in any case, turns co-op on. A null or
        /// empty text, or any other value, leaves it off.
        /// </summary>
        public static bool IsOnText(string text, out string why)
        {
            var inSection = false;
            foreach (var line in (text ?? "").Split('\n'))
            {
                // Trim also drops the '\r' of CRLF line ends.
                var t = line.Trim();
                if (t.Length == 0 || t.StartsWith("#"))
                    continue;
                if (t.StartsWith("["))
                {
                    // EndsWith is tested first, so a lone "[" never reaches Substring. A header
                    // without "]" ends the section.
                    inSection = t.EndsWith("]") && t.Substring(1, t.Length - 2).Trim().Equals(Section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                var eq = t.IndexOf('=');
                // eq <= 0 skips lines with no '=' and lines that start with one, which have no
                // key.
                if (!inSection || eq <= 0 || !t.Substring(0, eq).Trim().Equals(Key, StringComparison.OrdinalIgnoreCase))
                    continue;

                var value = t.Substring(eq + 1).Trim();
                var on = value.Equals("true", StringComparison.OrdinalIgnoreCase);
                why = on ? ("[" + Section + "] " + Key + " = true") : ("[" + Section + "] " + Key + " = " + value);
                return on;
            }
            why = "no [" + Section + "] " + Key + " in " + ConfigFileName;
            return false;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DamageInsight.Crash
{
    /// <summary>One exception's verdict: who is blamed, a line of detail, and the
    ///   exception's own innermost frame.</summary>
    public readonly struct Classification
    {
        public readonly Blame Blame;
        /// <summary>The line under the verdict.</summary>
        public readonly string Detail;
        /// <summary>The innermost frame of the trace, as written; empty when the
        ///   trace had none.</summary>
        public readonly string Where;

        /// <summary>
        /// Null detail or where are stored as "", so a verdict never carries null strings.
        /// </summary>
        public Classification(Blame blame, string detail, string where)
        {
            Blame = blame;
            Detail = detail ?? "";
            Where = where ?? "";
        }
    }

    /// <summary>Turns one exception's stack trace into a <see cref="Classification"/>.
    ///   The rules, in order:
    ///   - A frame in this mod's own namespace: the mod, Blame.Mod.
    ///   - A hook stub (<c>DMD&lt;…&gt;</c>) whose known owners include this mod:
    ///     Blame.Hooked.
    ///   - A frame in another loaded mod's namespace: that mod, Blame.OtherMod.
    ///   - A hook stub with known owners: those owners, Blame.OtherMod.
    ///   - A hook stub whose owners are unknown: Blame.Hooked.
    ///   - otherwise: Blame.Game, and the trace's innermost frame is the
    ///     suspect.</summary>
    public sealed class ErrorClassifier
    {
        /// <summary>This mod's own code lives in this namespace.</summary>
        public const string ModNamespace = "DamageInsight.";

        private readonly string _ownHarmonyPrefix;
        /// <summary>
        /// The setters only ever swap in a whole new dictionary or array and never change a
        /// published one. Volatile makes a reading thread see the latest reference.
        /// </summary>
        private volatile Dictionary<string, string[]> _hooks = new Dictionary<string, string[]>();
        private volatile (string Namespace, string File)[] _otherMods = Array.Empty<(string, string)>();

        public ErrorClassifier(string ownHarmonyPrefix)
        {
            // A null prefix becomes "", and IsOwn then recognises no owner as this mod's.
            _ownHarmonyPrefix = ownHarmonyPrefix ?? "";
        }

        /// <summary>Known hooks on the game's methods: "declaring::method" to the
        ///   patch owners, duplicates merged.</summary>
        public void SetHooks(IEnumerable<KeyValuePair<string, IEnumerable<string>>> hooks)
        {
            // GroupBy runs first because ToDictionary throws on a repeated key. A null owner list
            // counts as no owners. Example: "A::B" with [x] and "A::B" with [x, y] become "A::B"
            // with [x, y].
            _hooks = hooks.GroupBy(h => h.Key)
                .ToDictionary(g => g.Key,
                              g => g.SelectMany(h => h.Value ?? Enumerable.Empty<string>())
                                    .Distinct().ToArray());
        }

        /// <summary>How many hooked methods the classifier can recognise.</summary>
        public int HookCount { get { return _hooks.Count; } }

        /// <summary>Namespaces of the loaded other mods and their file names. Each
        ///   namespace is stored with one trailing '.', longest first so a nested
        ///   one wins over its parent.</summary>
        public void SetOtherMods(IEnumerable<(string Namespace, string File)> namespaces)
        {
            // The single trailing '.' makes a match stop at a namespace boundary, so "Foo." never
            // matches "FooBar.Baz". "Foo" and "Foo." are both stored as "Foo.". Empty namespaces
            // are dropped.
            _otherMods = namespaces
                .Where(n => !string.IsNullOrEmpty(n.Namespace))
                .Select(n => (Namespace: n.Namespace.TrimEnd('.') + ".", n.File))
                .OrderByDescending(n => n.Namespace.Length)
                .ToArray();
        }

        /// <summary>
        /// An empty prefix claims no owner. The comparison is ordinal and case-sensitive.
        /// </summary>
        public bool IsOwn(string owner)
        {
            return _ownHarmonyPrefix.Length > 0
                && owner != null
                && owner.StartsWith(_ownHarmonyPrefix, StringComparison.Ordinal);
        }

        public Classification Classify(string stackTrace)
        {
            var frames = Frames(stackTrace);
            // The first line of the trace is its innermost frame. An empty trace gives "".
            var th = frames.FirstOrDefault() ?? "";

            // This mod's own code ranks above every hook.
            foreach (var f in frames)
                if (StartsWithNamespace(f, ModNamespace))
                    return new Classification(Blame.Mod, f, th);

            // Hook stubs: one of ours decides at once; the first known and the
            // first unknown one are kept for after the namespace match.
            var hooked = _hooks;
            string hookAct = null, hookUnknown = null;
            foreach (var frame in frames)
            {
                var key = HookKey(frame);
                if (key == null)
                    continue;
                string[] owners;
                // A key missing from the table and a key with an empty owner list are both treated
                // as unknown.
                if (!hooked.TryGetValue(key, out owners) || owners.Length == 0)
                {
                    if (hookUnknown == null)
                        hookUnknown = key;
                    continue;
                }
                if (owners.Any(IsOwn))
                    return new Classification(Blame.Hooked, key, th);
                // Only the first stub with known owners is reported, with its owners in the order
                // SetHooks gathered them.
                if (hookAct == null)
                    hookAct = key + " (" + string.Join(", ", owners) + ")";
            }

            // Read once into a local, like the hooks, so one Classify sees a single set even while
            // the setters run.
            var others = _otherMods;
            // Frames form the outer loop, so the innermost matching frame decides. Within a frame,
            // the longest namespace wins.
            foreach (var frame in frames)
                foreach (var (p, file) in others)
                {
                    if (StartsWithNamespace(frame, p))
                        return new Classification(Blame.OtherMod, file + ": " + frame, th);
                }
            // A frame in another mod's namespace outranks a stub's known owners, and known owners
            // outrank an unknown stub.
            if (hookAct != null)
                return new Classification(Blame.OtherMod, hookAct, th);
            if (hookUnknown != null)
                return new Classification(Blame.Hooked,
                    hookUnknown + " (patched by a mod; which one isn't known here)", th);
            // The innermost frame is both the detail and the place. An empty trace yields Game
            // with two empty strings.
            return new Classification(Blame.Game, th, th);
        }

        /// <summary>The hooked method's name from "DMD&lt;declaring::method&gt;",
        ///   cut at the matching '>' so that names which contain '&lt;…&gt;'
        ///   themselves stay whole. Null when the frame is no hook stub or the
        ///   name holds no "::".</summary>
        public static string HookKey(string frame)
        {
            int i = frame?.IndexOf("DMD<", StringComparison.Ordinal) ?? -1;
            if (i < 0)
                return null;
            i += 4;
            // The index now points past "DMD<", and depth 1 counts that bracket. Example:
            // "DMD<A.B::C<T>>" gives "A.B::C<T>".
            int depth = 1;
            for (var j = i; j < frame.Length; j++)
                if (frame[j] == '<')
                    depth++;
                else if (frame[j] == '>' && --depth == 0)
                {
                    var key = frame.Substring(i, j - i);
                    return key.Contains("::") ? key : null;
                }
            // With no matching '>', the frame is not a hook stub.
            return null;
        }

        /// <summary>Stack-trace lines to just the frame designation: trimmed, a
        ///   leading "at " and a trailing IL offset / file location removed, empty
        ///   lines and "--- End of" / "Rethrow as" lines dropped.</summary>
        public static List<string> Frames(string stackTrace)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(stackTrace))
                return list;
            // Splitting on '\n' and then trimming also removes the '\r' of CRLF traces.
            foreach (var raw in stackTrace.Split('\n'))
            {
                var s = raw.Trim();
                if (s.Length == 0)
                    continue;
                if (s.StartsWith("at ", StringComparison.Ordinal))
                    s = s.Substring(3).TrimStart();
                // Example: "at Foo.Bar () [0x0001a] in <f>:0" becomes "Foo.Bar ()". The regex
                // ignores case, so hex digits may be either case.
                s = FrameTail.Replace(s, "");
                if (s.StartsWith("--- End of", StringComparison.Ordinal)
                    || s.StartsWith("Rethrow as", StringComparison.Ordinal))
                    continue;
                list.Add(s);
            }
            return list;
        }

        // "[0x…] in <file>:0" (Mono) or "(at …)" (Unity) at the end of a frame.
        private static readonly Regex FrameTail = new Regex(
            @"\s*(\[0x[0-9a-f]+\]\s*in\s*<[^>]*>:\d+|\(at\s[^)]*\))\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>Whether the frame starts with the namespace prefix. A
        ///   "(wrapper …)" frame is matched on what follows the wrapper, and
        ///   never when it is a hook stub.</summary>
        private static bool StartsWithNamespace(string frame, string prefix)
        {
            var f = frame;
            // A wrapped hook stub is left to the hook rules even when its name starts with the
            // prefix.
            if (f.StartsWith("(wrapper", StringComparison.Ordinal))
            {
                int i = f.IndexOf(')');
                // Without a ')', the frame is tested as written.
                f = i >= 0 ? f.Substring(i + 1).TrimStart() : f;
                return f.StartsWith(prefix, StringComparison.Ordinal) && !f.Contains("DMD<");
            }
            return f.StartsWith(prefix, StringComparison.Ordinal);
        }
    }
}

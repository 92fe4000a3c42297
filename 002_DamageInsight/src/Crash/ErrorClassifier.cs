using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DamageInsight.Crash
{
    /// <summary>Who tripped over the loose wire?</summary>
    public readonly struct Classification
    {
        public readonly Blame Blame;
        public readonly string Detail;
        /// <summary>The topmost frame (the throw site), for a chip label.</summary>
        public readonly string Where;

        public Classification(Blame blame, string detail, string where)
        { Blame = blame; Detail = detail ?? ""; Where = where ?? ""; }
    }

    /// <summary>
    /// Sorts an exception's stack trace into Game / Mod / Hooked / OtherMod.
    ///
    /// The frames are checked topmost-first, in this order:
    ///   - a frame in our own namespace: it blew up in our code, that's ours
    ///   - a frame inside a patched method (a "DMD&lt;Ns.Type::Method&gt;" detour whose key is in the
    ///     inventory) that one of our own harmony ids patches: Hooked
    ///   - a frame inside another mod's namespace: that mod is the bug
    ///   - a patched method that other mods patch: OtherMod, naming them
    ///   - a patched method nobody is known to patch: Hooked, and the label says so
    ///   - nothing recognisable: Game
    /// </summary>
    public sealed class ErrorClassifier
    {
        /// <summary>The namespace a mod keeps its own code in: this one's, too.</summary>
        public const string ModNamespace = "DamageInsight.";

        private readonly string _ownHarmonyPrefix;

        /// <summary>target-def-key -> [mod harmony ids that patch it], from the install-time inventory.</summary>
        private volatile Dictionary<string, string[]> _hooks = new Dictionary<string, string[]>();

        /// <summary>Other mods' own namespaces (from the loaded-mod inventory), longest prefix first.</summary>
        private volatile (string Namespace, string ModId)[] _otherMods = Array.Empty<(string, string)>();

        public ErrorClassifier(string ownHarmonyPrefix) { _ownHarmonyPrefix = ownHarmonyPrefix ?? ""; }

        /// <summary>Replace the patch inventory: target keys (the shape HookKey produces) and,
        /// for each, the harmony ids of the mods that patch it.</summary>
        public void SetHooks(IEnumerable<KeyValuePair<string, IEnumerable<string>>> hooks)
        {
            var byKey = new Dictionary<string, string[]>();
            // Duplicate keys are merged into one id list, and a null id list counts as empty.
            foreach (var grp in hooks.GroupBy(h => h.Key))
                byKey[grp.Key] = grp.SelectMany(h => h.Value ?? Enumerable.Empty<string>()).Distinct().ToArray();
            // A fresh dictionary is built and swapped in whole, so a Classify running at the same
            // time sees either the old inventory or the new one.
            _hooks = byKey;
        }
        public int HookCount => _hooks.Count;

        /// <summary>Other mods' namespaces: a frame inside one is THAT mod's fault.</summary>
        public void SetOtherMods(IEnumerable<(string Namespace, string ModId)> namespaces)
        {
            // Names are normalised to end in exactly one '.', so "Foo" doesn't match a frame in
            // "FooBar".
            _otherMods = namespaces.Where(n => !string.IsNullOrEmpty(n.Namespace))
                                   .Select(n => (Namespace: n.Namespace.TrimEnd('.') + ".", n.ModId))
                                   .OrderByDescending(n => n.Namespace.Length)
                                   .ToArray();
        }

        /// <summary>
        /// An empty prefix never matches, since otherwise every owner would count as our own.
        /// </summary>
        public bool IsOwn(string owner) =>
            _ownHarmonyPrefix.Length > 0 && owner != null && owner.StartsWith(_ownHarmonyPrefix, StringComparison.Ordinal);

        /// <summary>Classify one captured stack trace.</summary>
        public Classification Classify(string stackTrace)
        {
            // Frames is never null, so an empty or null trace yields no frames, an empty Where and
            // Blame.Game.
            var frames = Frames(stackTrace);
            var where = frames.FirstOrDefault() ?? "";   // topmost == the throw site

            // This walk runs to completion before any patch is looked at, so a frame in our
            // namespace wins even below a detour frame.
            foreach (var f in frames)                    // topmost-first: immediate fault wins
            {
                if (StartsWithNamespace(f, ModNamespace)) return new Classification(Blame.Mod, f, where);
            }

            // A frame that's a patched method's detour: a key nobody is known to patch is remembered,
            // but the walk goes on until one has mods, rather than resting on the first.
            var hooks = _hooks;
            string bestKey = null, bestDetail = null;
            foreach (var f in frames)
            {
                var key = HookKey(f);
                if (key == null) continue;
                // A key missing from the inventory, or one with no ids, is kept only if it is the
                // first such key, as the fallback for a Hooked label.
                if (!hooks.TryGetValue(key, out var mods) || mods.Length == 0) { bestKey ??= key; continue; }
                // One of our ids among a target's patchers settles it at once, even when other
                // mods patch the same method.
                if (mods.Any(IsOwn)) return new Classification(Blame.Hooked, key, where);      // a hook of our own
                // Only the topmost key that has other mods is named; deeper ones can't replace it.
                bestDetail ??= key + " (" + string.Join(", ", mods) + ")";
            }

            // A frame inside another mod's namespace: name the mod by its id.
            var otherMods = _otherMods;
            // Another mod's namespace frame outranks both fallbacks below it, and because
            // _otherMods is sorted longest first, a nested namespace is matched before its parent.
            foreach (var f in frames)
                foreach (var (ns, modId) in otherMods)
                    if (StartsWithNamespace(f, ns)) return new Classification(Blame.OtherMod, modId + ": " + f, where);

            if (bestDetail != null) return new Classification(Blame.OtherMod, bestDetail, where);
            if (bestKey != null)
                return new Classification(Blame.Hooked, bestKey + " (patched by a mod; which one isn't known here)", where);
            return new Classification(Blame.Game, where, where);
        }

        /// <summary>
        /// The method a patch frame belongs to, as its definition key: the <c>Ns.Type::Method</c> inside a
        /// Harmony detour frame, <c>…DMD&lt;Ns.Type::Method&gt;…</c>. Null if the frame isn't one.
        /// </summary>
        public static string HookKey(string frame)
        {
            int a = frame?.IndexOf("DMD<", StringComparison.Ordinal) ?? -1;
            if (a < 0) return null;
            // The search starts just past "DMD<" with depth 1, so generic brackets inside the key
            // nest; e.g. "DMD<A.B`1<T>::M>" yields "A.B`1<T>::M".
            a += 4; int depth = 1;
            for (int i = a; i < frame.Length; i++)
            {
                char c = frame[i];
                if (c == '<') depth++;
                else if (c == '>' && --depth == 0)
                {
                    var inner = frame.Substring(a, i - a);
                    // Text inside DMD<...> without "::" isn't a definition key, so it yields null.
                    return inner.Contains("::") ? inner : null;
                }
            }
            // An unclosed bracket yields null, not a partial key.
            return null;
        }

        // The IL offset / file suffix a frame carries, e.g. "[0x00000] in <abc123>:0" or "(at File.cs:12)".
        // Stripping it lets frames compare by their method name alone.
        private static readonly Regex FrameTail =
            new Regex(@"\s*(\[0x[0-9a-f]+\]\s*in\s*<[^>]*>:\d+|\(at\s[^)]*\))\s*$",
                      RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>stack trace text -> frame signatures, topmost first; "at " prefixes and tails stripped,
        /// "--- End of ..." and "Rethrow as ..." lines dropped.</summary>
        public static List<string> Frames(string stackTrace)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(stackTrace)) return list;
            foreach (var raw in stackTrace.Split('\n'))
            {
                // Trimming also removes a trailing '\r', so CRLF traces split the same way as LF
                // ones.
                var l = raw.Trim();
                if (l.Length == 0) continue;
                if (l.StartsWith("at ", StringComparison.Ordinal)) l = l.Substring(3).TrimStart();
                // The tail is stripped before the "---" and "Rethrow" checks, which match on the
                // start of the line only.
                l = FrameTail.Replace(l, "");   // offset/file tails ("[0x... ] in <..>:0", "(at ..)")
                if (l.StartsWith("--- End of", StringComparison.Ordinal)) continue;
                if (l.StartsWith("Rethrow as", StringComparison.Ordinal)) continue;
                list.Add(l);
            }
            return list;
        }

        private static bool StartsWithNamespace(string frame, string prefix)
        {
            var f = frame;
            // For a wrapper frame, the namespace test applies to the text after the first ')'.
            if (f.StartsWith("(wrapper", StringComparison.Ordinal))   // managed-to-native wrapper frame
            {
                int p = f.IndexOf(')');
                f = p >= 0 ? f.Substring(p + 1).TrimStart() : f;
                // but a wrapper around a patched method doesn't count as the namespace's own code
                return f.StartsWith(prefix, StringComparison.Ordinal) && !f.Contains("DMD<");
            }
            return f.StartsWith(prefix, StringComparison.Ordinal);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace DamageInsight.Crash;

/// <summary>
///   The frame-time statistics behind <see cref="PerfMonitor" />: each frame is added on the main thread, a minute line and the
///   session's performance section are read from it (the section also from the report's own threads, so it is locked), and a
///   freeze gets its verdict from what was running when the frames stopped.
/// </summary>
public sealed class PerfStats
{
    /// <summary>A frame this long or longer counts as slow.</summary>
    public const double SlowMs = 50;
    /// <summary>A frame this long or longer counts as a stutter (as in <see cref="PerfMonitor" />).</summary>
    public const double StutterMs = 100;
    /// <summary>How many parts a minute line names.</summary>
    private const int MinuteParts = 3;
    /// <summary>How many parts the session section lists.</summary>
    private const int SessionParts = 12;

    /// <summary>The mod's short name for the texts, from its plugin name; the verdicts begin "LIKELY " or "POSSIBLY " and it.</summary>
    private static readonly string ModName = MyPluginInfo.PLUGIN_NAME.Split(' ')[0];

    private sealed class Span
    {
        public long Frames;
        public long DarkFrames;
        public double Ms;
        public double ModMs;
        public double WorstMs;
        public long Slow;
        public long Stutters;
        public long Collections;
    }

    private readonly object _lock = new();
    private Span _minute = new();
    private readonly Span _session = new();

    /// <summary>One frame: its time, the mod's part of it, whether a garbage collection ran, and whether the screen was black.</summary>
    public void Frame(double ms, double modMs, bool gcRan, bool dark)
    {
        lock (_lock)
        {
            foreach (var span in new[] { _minute, _session })
            {
                // A frame behind a black screen is nobody's wait: only counted.
                if (dark)
                {
                    span.DarkFrames++;
                    continue;
                }
                span.Frames++;
                span.Ms += ms;
                span.ModMs += modMs;
                span.WorstMs = Math.Max(span.WorstMs, ms);
                if (ms >= SlowMs) span.Slow++;
                if (ms >= StutterMs) span.Stutters++;
                if (gcRan) span.Collections++;
            }
        }
    }

    /// <summary>The line for the minute that ended at <paramref name="clock" /> ("" when no frame was seen), with its heaviest parts; starts a new minute.</summary>
    public string TakeMinute(List<(string Name, Perf.Part Part)> minute, string clock, long monoUsedBytes)
    {
        Span span;
        lock (_lock)
        {
            span = _minute;
            _minute = new Span();
        }
        if (span.Frames == 0) return "";
        var sb = new StringBuilder();
        sb.Append(FormattableString.Invariant(
            $"minute to {clock}: {span.Frames / Math.Max(0.001, span.Ms / 1000):0} fps, slowest frame {span.WorstMs:0} ms"));
        if (span.Slow > 0) sb.Append(FormattableString.Invariant($", {span.Slow} frames of {SlowMs:0} ms or more"));
        sb.Append(FormattableString.Invariant($"; {ModName} {span.ModMs / span.Frames:0.00} ms a frame"));
        var heavy = (minute ?? new List<(string Name, Perf.Part Part)>()).Where(p => p.Part.Ticks > 0).Take(MinuteParts).ToList();
        if (heavy.Count > 0)
            sb.Append(" (").Append(string.Join(", ", heavy.Select(p => FormattableString.Invariant(
                $"{p.Name} {Perf.Ms(p.Part.Ticks) / span.Frames:0.00}")))).Append(')');
        if (span.Collections > 0) sb.Append(FormattableString.Invariant($"; {span.Collections} garbage collections"));
        if (span.DarkFrames > 0) sb.Append(FormattableString.Invariant($"; {span.DarkFrames} frames on a black screen"));
        if (monoUsedBytes > 0) sb.Append(FormattableString.Invariant($"; managed memory {monoUsedBytes / 1048576} MB"));
        return sb.ToString();
    }

    /// <summary>The performance section of the session's summary: the frames so far and the mod's parts that took the most time.</summary>
    public string Summary(List<(string Name, Perf.Part Part)> session)
    {
        Span s;
        lock (_lock)
        {
            s = new Span
            {
                Frames = _session.Frames, DarkFrames = _session.DarkFrames, Ms = _session.Ms, ModMs = _session.ModMs,
                WorstMs = _session.WorstMs, Slow = _session.Slow, Stutters = _session.Stutters, Collections = _session.Collections
            };
        }
        if (s.Frames == 0) return "";
        var sb = new StringBuilder();
        sb.AppendLine("=== Performance ===");
        sb.Append(FormattableString.Invariant(
            $"Frames: {s.Frames} in {s.Ms / 60000:0.0} min, {s.Frames / Math.Max(0.001, s.Ms / 1000):0} fps on average; slowest frame {s.WorstMs:0} ms; "));
        sb.Append(FormattableString.Invariant(
            $"{s.Slow} frames of {SlowMs:0} ms or more, {s.Stutters} of {StutterMs:0} ms or more; {s.Collections} frames with a garbage collection"));
        sb.AppendLine((s.DarkFrames > 0 ? FormattableString.Invariant($"; {s.DarkFrames} frames on a black screen not counted") : "") + ".");
        sb.AppendLine(FormattableString.Invariant(
            $"{ModName}'s code: {s.ModMs / 1000:0.0} s in all, {s.ModMs / s.Frames:0.00} ms a frame ({100 * s.ModMs / Math.Max(0.001, s.Ms):0.0}% of the frame time)."));
        var parts = (session ?? new List<(string Name, Perf.Part Part)>()).Take(SessionParts).ToList();
        if (parts.Count > 0)
        {
            sb.AppendLine("Its parts that took the most time (all, calls, average, longest):");
            foreach (var (name, part) in parts)
                sb.AppendLine(FormattableString.Invariant(
                    $"  {name}: {Perf.Ms(part.Ticks):0} ms, {part.Calls} calls, {Perf.Ms(part.Ticks) / Math.Max(1, part.Calls):0.000} ms, {Perf.Ms(part.MaxTicks):0.0} ms"));
        }
        return sb.ToString();
    }

    /// <summary>
    ///   Whose code the frozen main thread was in, from its stack as <see cref="MainThreadStack.Capture" /> names it (innermost first):
    ///   the mod's, a game method that a mod hooks, or the game's (also native code only). Null when there is no stack.
    /// </summary>
    public static Blame? StackOwner(string stackText)
    {
        // A capture that could not be read is a single note in parentheses.
        if (string.IsNullOrWhiteSpace(stackText) || stackText.TrimStart().StartsWith("(", StringComparison.Ordinal)) return null;
        return new ErrorClassifier("").Classify(stackText).Blame;
    }

    /// <summary>The freeze's verdict: the mod's code still running when the frames stopped settles it; else the stack's owner; else the phase of the frame.</summary>
    public static SessionReport.Verdict FreezeVerdict(string currentPart, string phase, string onScreen, Blame? owner)
    {
        var mod = ModName.ToUpperInvariant();
        if (!string.IsNullOrEmpty(currentPart))
            return new SessionReport.Verdict(Blame.Mod, $"LIKELY {mod}: the game stopped while {ModName}'s own code ran ({currentPart}).");
        switch (owner)
        {
            case Blame.Mod:
                return new SessionReport.Verdict(Blame.Mod, $"LIKELY {mod}: its own code is on the frozen main thread's stack.");
            case Blame.Hooked:
                return new SessionReport.Verdict(Blame.Hooked,
                    $"POSSIBLY {mod}: the frozen main thread is in a game method that a mod hooks into; {ModName}'s own code is not on it.");
            case Blame.OtherMod:
                return new SessionReport.Verdict(Blame.OtherMod, "LIKELY ANOTHER MOD: its code is on the frozen main thread's stack.");
            case Blame.Game:
                return new SessionReport.Verdict(Blame.Game,
                    $"LIKELY THE GAME OR THE PC: only the game's or the engine's code is on the frozen main thread's stack ({Phase(phase)}).");
        }
        // No stack: what the frame was doing is all there is.
        return new SessionReport.Verdict(Blame.Game,
            $"LIKELY THE GAME OR THE PC: none of {ModName}'s code was running when the game stopped ({Phase(phase)}"
            + (string.IsNullOrEmpty(onScreen) ? "" : "; on screen: " + onScreen) + ").");
    }

    /// <summary>The frame phase the monitor keeps ("starting", "updates", "drawing", "between frames"), in words.</summary>
    public static string Phase(string phase)
    {
        return phase switch
        {
            "starting" => "before the first frame, while the game started",
            "updates" => "in the frame's updates (the game's and the mods' scripts)",
            "drawing" => "while the frame was drawn",
            "between frames" => "between frames, after drawing (waiting for the graphics driver or the screen)",
            _ => string.IsNullOrEmpty(phase) ? "unknown" : phase,
        };
    }
}

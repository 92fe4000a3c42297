using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
namespace DamageInsight.Crash;

/// <summary>
///   Measures the cost of SPECIFIC parts of this mod. Ticks come from <see cref="Stopwatch" />, so a measurement is two reads of a
///   timestamp. Parts nest (a hook inside a hook); only the outermost parts count towards the frame. Only the main thread is
///   measured once it is known.
/// </summary>
public static class Perf
{
    /// <summary>
    /// One millisecond in stopwatch ticks; at a frequency of 10,000,000 a second this is 10,000.
    /// </summary>
    public static readonly double TicksPerMs = Stopwatch.Frequency / 1000d;
    public static bool Enabled = true;

    /// <summary>
    ///   The MANAGED id of the main thread, set by <see cref="PerfMonitor" />. Until it is set, every thread is measured.
    /// </summary>
    private static int _mainThread = -1;

    private const int MaxParts = 300;
    private const int MaxDepth = 32;
    private const string OtherPart = "(other parts)";
    private static readonly string[] Stack = new string[MaxDepth];
    private static int _depth;

    private static readonly Dictionary<string, Part> Minute = new();
    private static readonly Dictionary<string, Part> Session = new();
    private static readonly List<(string Name, long Ticks)> HeavyThisFrame = new();
    private static readonly object SessionLock = new();
    private static long _frameTicks;

    /// <summary>What the main thread is in right now, and what it was last finished in (for the watch thread – rewrites, never empties).</summary>
    public static volatile string Current = "";
    public static volatile string LastFinished = "";

    public sealed class Part
    {
        public long Ticks;
        public long Calls;
        public long MaxTicks;

        public void Add(long ticks)
        {
            Ticks += ticks;
            Calls++;
            if (ticks > MaxTicks) MaxTicks = ticks;
        }
    }

    public readonly struct Scope : IDisposable
    {
        private readonly string _name;
        private readonly long _start;

        internal Scope(string name, long start)
        {
            _name = name;
            _start = start;
        }

        public void Dispose()
        {
            // A default Scope has a null name, so disposing the result of a skipped Measure
            // records nothing.
            if (_name != null) End(_name, _start);
        }
    }

    public static void SetMainThread()
    {
        _mainThread = Thread.CurrentThread.ManagedThreadId;
    }

    /// <returns>
    ///   A struct that counts the part when it is disposed, so one <c>using</c> per part. Costs two
    ///   reads of a stopwatch; no strings are built until someone asks for the answer.
    /// </returns>
    public static Scope Measure(string name)
    {
        if (!Enabled || name == null) return default;
        // Only the main thread, so work done on other threads is not filed as if the frame spent it.
        if (_mainThread >= 0 && Thread.CurrentThread.ManagedThreadId != _mainThread) return default;

        // Past MaxDepth the name is not stored, but the depth still counts, so every End keeps
        // matching its Measure.
        if (_depth < MaxDepth) Stack[_depth] = name;
        _depth++;
        Current = name;
        return new Scope(name, Stopwatch.GetTimestamp());
    }

    private static void End(string name, long start)
    {
        var ticks = Stopwatch.GetTimestamp() - start;
        // Clamped at zero, so a scope still open across Reset cannot drive the depth negative.
        _depth = Math.Max(0, _depth - 1);
        // Leaving a nested part makes the enclosing part current again. Deeper than MaxDepth, the
        // deepest stored name is used. A slot never written reads as empty.
        Current = _depth > 0 ? Stack[Math.Min(_depth, MaxDepth) - 1] ?? "" : "";
        LastFinished = name;
        // Only outermost parts add to the frame. A nested part's ticks are already inside its
        // parent's, so counting them too would count that time twice.
        if (_depth == 0)
        {
            _frameTicks += ticks;
            // A part over one millisecond counts as heavy. At most eight are kept per frame.
            if (ticks > TicksPerMs && HeavyThisFrame.Count < 8) HeavyThisFrame.Add((name, ticks));
        }

        Add(Minute, name, ticks);
    }

    private static void Add(Dictionary<string, Part> parts, string name, long ticks)
    {
        if (!parts.TryGetValue(name, out var part))
        {
            // Once MaxParts names exist, new names fold into OtherPart, so the dictionary never
            // holds more than MaxParts + 1 entries. Names already present keep their own entries.
            if (parts.Count >= MaxParts) name = OtherPart;
            if (!parts.TryGetValue(name, out part)) parts[name] = part = new Part();
        }

        part.Add(ticks);
    }

    /// <summary>What the main thread spent on our code since this was last asked, and the heaviest single parts (ours, taken).</summary>
    public static long TakeFrame(List<(string Name, long Ticks)> heavy)
    {
        var ticks = _frameTicks;
        _frameTicks = 0;
        // The caller's list is replaced, not appended to.
        heavy?.Clear();
        heavy?.AddRange(HeavyThisFrame);
        HeavyThisFrame.Clear();
        return ticks;
    }

    /// <summary>The finished minute, every part of it ordered by its time, and (merged into) the whole session.</summary>
    public static List<(string Name, Part Part)> TakeMinute()
    {
        var list = Minute.Select(p => (p.Key, p.Value)).OrderByDescending(p => p.Value.Ticks).ToList();
        // Only Session is locked, because SessionParts copies it under this same lock.
        lock (SessionLock)
        {
            foreach (var (name, part) in list)
            {
                if (!Session.TryGetValue(name, out var s)) Session[name] = s = new Part();
                s.Ticks += part.Ticks;
                s.Calls += part.Calls;
                // The session maximum is the largest single call, not a sum of the minutes'
                // maxima.
                s.MaxTicks = Math.Max(s.MaxTicks, part.MaxTicks);
            }
        }

        // Cleared after merging, so each minute is merged into the session exactly once.
        Minute.Clear();
        return list;
    }

    /// <summary>Every part of the session so far, ordered by its time (a COPY, so nothing a part does while it is shown changes it).</summary>
    public static List<(string Name, Part Part)> SessionParts()
    {
        lock (SessionLock)
            return Session.Select(p => (p.Key, Part: new Part {Ticks = p.Value.Ticks, Calls = p.Value.Calls, MaxTicks = p.Value.MaxTicks}))
                .OrderByDescending(p => p.Part.Ticks).ToList();
    }

    public static void Reset()
    {
        _depth = 0;
        _frameTicks = 0;
        LastFinished = Current = "";
        Minute.Clear();
        HeavyThisFrame.Clear();
        lock (SessionLock) Session.Clear();
    }

    public static double Ms(long ticks)
    {
        // At 10,000 ticks a millisecond, 25,000 ticks is 2.5 ms.
        return ticks / TicksPerMs;
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using DamageInsight.Patches;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Profiling;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace DamageInsight.Crash;

/// <summary>
///   The performance meter: how long each frame took and how much of it this mod's code needed. Writes a summary to the session log
///   every minute, notes stutters with the parts that took the longest, and runs a freeze watch that files an incident when no new
///   frame comes for <see cref="FreezeSeconds" />. An optional overlay shows frames a second and the mod's time per frame.
/// </summary>
public sealed class PerfMonitor : MonoBehaviour
{
    private readonly PerfStats _stats = new();
    private readonly List<(string Name, long Ticks)> _heavy = new();

    private float _minuteEnd;
    private int _lastGc = -1;
    private float _nextStutterLine;
    private int _stutterLinesSkipped;
    private float _nextState;
    private bool _skipNext = true;
    private long _numbersAtSecond;
    private float _secondEnd;
    private int _numbersPeak;

    // The freeze watch: a thread of its own that reads the last frame's timestamp and strings the main thread wrote.
    private static long _lastFrame;
    internal static volatile bool IgnoreFocus;
    private static volatile bool _focused = true;
    private static volatile string _phase = "starting";
    private static volatile string _state = "";
    public const double FreezeSeconds = 6;
    private const string FreezeTitle = "the game froze";
    private static Thread _watch;

    // The overlay: one line of text in the top left corner.
    private Canvas _overlay;
    private TMPro.TextMeshProUGUI _overlayText;
    private float _overlayNext;
    private int _overlayFrames;
    private double _overlayModMsSum;
    private double _overlaySeconds;

    /// <summary>The last rows of the local co-op trace, for the freeze note.</summary>
    private static string LastCoopRows()
    {
        // On any failure, the freeze note is still written, just without the trace rows.
        try
        {
            var rows = DamageInsight.Coop.CoopTrace.RecentRows();
            if (rows.Length == 0) return "";
            var sb = new StringBuilder("\nLast co-op events (trace rows, oldest first):");
            // Each row is cut to 220 characters.
            foreach (var r in rows) sb.Append("\n  ").Append(r.Length > 220 ? r.Substring(0, 220) : r);
            return sb.ToString();
        } catch (Exception) { return ""; }
    }

    /// <summary>Appends an interpolated string formatted with the invariant culture, whatever the computer sets as its number format.</summary>
    private static void I(StringBuilder sb, FormattableString s)
    {
        sb.Append(System.FormattableString.Invariant(s));
    }

    private void Awake()
    {
        // Must run on the main thread. From here on, only this thread's parts are measured.
        Perf.SetMainThread();
        Perf.Enabled = Plugin.PerformanceLog?.Value ?? true;
        if (Plugin.FreezeStack?.Value ?? true) MainThreadStack.Init();
        // Without a stamp here the watch would measure from zero and file a freeze at once.
        Interlocked.Exchange(ref _lastFrame, Stopwatch.GetTimestamp());
        _minuteEnd = Time.unscaledTime + 60;
        if (CrashReporter.Report != null)
            CrashReporter.Report.PerformanceSummary = () => _stats.Summary(Perf.SessionParts());
        // Checkpoints of the frame, so a freeze can tell where in the frame it happened.
        Canvas.willRenderCanvases += delegate { _phase = "drawing"; };
        StartCoroutine(EndOfFrames());
        // The thread is static, so a second PerfMonitor does not start a second watch.
        if (_watch == null && CrashReporter.Report != null)
        {
            _watch = new Thread(Watch) {IsBackground = true, Name = "SkulInsight freeze watch"};
            _watch.Start();
        }
    }

    private IEnumerator EndOfFrames()
    {
        var end = new WaitForEndOfFrame();
        while (true)
        {
            yield return end;
            _phase = "between frames"; // after rendering, before the frame is shown
        }
    }

    private void OnApplicationFocus(bool focused)
    {
        _focused = focused;
        _skipNext = true; // the next frame's time includes the time away
    }

    private void OnApplicationPause(bool paused)
    {
        _focused = !paused;
        // A pause counts as out of focus, so the watch files no freeze while the game is paused.
        _skipNext = true;
    }

    private void Update()
    {
        // Stamped first, so the freeze watch sees progress even if the rest of Update throws.
        // Interlocked keeps the 64-bit write whole for the other thread.
        Interlocked.Exchange(ref _lastFrame, Stopwatch.GetTimestamp());
        _phase = "updates";
        var log = Plugin.PerformanceLog?.Value ?? true;
        Perf.Enabled = log;
        // Taken every frame, logging or not, so one frame's time and heavy parts never spill into
        // a later frame.
        var modTicks = Perf.TakeFrame(_heavy);
        var ms = Time.unscaledDeltaTime * 1000d;
        var gc = GC.CollectionCount(0);
        // The first frame has no earlier count, so it never reports a collection.
        var gcRan = _lastGc >= 0 && gc != _lastGc;
        _lastGc = gc;
        var modMs = Perf.Ms(modTicks);

        // Damage numbers a second, and the most in any second of the minute (by comparing the running total one second ago with it now).
        if (Time.unscaledTime >= _secondEnd)
        {
            _secondEnd = Time.unscaledTime + 1;
            var started = DamageNumberPatch.Started;
            // A running total of 1,250 a second ago and 1,430 now gives 180 in this second.
            _numbersPeak = Math.Max(_numbersPeak, (int) (started - _numbersAtSecond));
            _numbersAtSecond = started;
        }

        var skip = _skipNext;
        _skipNext = false;
        if (!skip && log)
        {
            // A black screen is not a frame the player waited on
            var dark = CrashReporter.ScreenBlack;
            _stats.Frame(ms, modMs, gcRan, dark);
            // Only frames of 100 ms or more count as stutters. The first 30 frames are left out.
            if (ms >= PerfStats.StutterMs && !dark && Time.frameCount > 30) Stutter(ms, modMs, gcRan);
        }

        if (log && Time.unscaledTime >= _minuteEnd)
        {
            // Counted from now, so a late frame moves later minutes instead of bunching them.
            _minuteEnd = Time.unscaledTime + 60;
            var minute = Perf.TakeMinute();
            var note = _stats.TakeMinute(minute, DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                Profiler.GetMonoUsedSizeLong());
            if (note.Length > 0)
            {
                if (_numbersPeak > 0)
                    note += $"; damage numbers up to {_numbersPeak} a second";
                if (_stutterLinesSkipped > 0)
                    note += $"; {_stutterLinesSkipped} more stutters not written one by one";
                CrashReporter.Note(note);
            }

            // Reset whether or not a note was written.
            _numbersPeak = 0;
            _stutterLinesSkipped = 0;
        }

        if (Time.unscaledTime >= _nextState)
        {
            // Read on the main thread four times a second, because the watch thread cannot look at
            // Unity objects. During a freeze, _state keeps the last reading.
            _nextState = Time.unscaledTime + 0.25f;
            Guard.Run("Performance (state)", () => _state = State());
        }

        Guard.Run("Performance (overlay)", () => Overlay(ms, modMs));
    }

    /// <summary>The note for a stutter, its frame time and the parts that took the longest, at most one line every ten seconds.</summary>
    private void Stutter(double ms, double modMs, bool gcRan)
    {
        if (Time.unscaledTime < _nextStutterLine)
        {
            _stutterLinesSkipped++;
            return;
        }

        // A stutter inside the ten seconds is only counted; the minute note reports the count.
        _nextStutterLine = Time.unscaledTime + 10;
        var sb = new StringBuilder();
        I(sb, $"stutter: a frame of {ms:0} ms; SkulInsight {modMs:0.0} ms of it");
        if (_heavy.Count > 0)
        {
            sb.Append(" (");
            for (var i = 0; i < _heavy.Count; i++) I(sb, $"{(i > 0 ? ", " : "")}{_heavy[i].Name} {Perf.Ms(_heavy[i].Ticks):0.0} ms");
            sb.Append(')');
        }

        if (gcRan) sb.Append("; a garbage collection ran");
        // For example, a 200 ms frame with less than 50 ms of this mod's time.
        if (modMs < ms * 0.25) sb.Append("; most of it outside SkulInsight (the game, Unity or the PC)");
        CrashReporter.Note(sb.ToString());
    }

    /// <summary>What is open on screen, read on the main thread for the freeze note.</summary>
    private static string State()
    {
        var parts = new List<string>();
        if (Codex.CodexWindow.IsOpen) parts.Add("the Codex is open");
        if (UI.CombatLogWindow.IsOpen) parts.Add("the combat log is open");
        if (UI.SettingsPage.IsOpen) parts.Add("the settings page is open");
        if (UI.WhatsNew.IsOpen) parts.Add("What's new is open");
        if (UI.ModManagerWindow.IsOpen) parts.Add("the Mods window is open");
        // Only when a text box has the keyboard focus.
        var sel = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        var input = sel != null ? sel.GetComponent<TMP_InputField>() : null;
        if (input != null && input.isFocused)
        {
            parts.Add($"a text box has the keyboard ('{input.gameObject.name}', {input.text?.Length ?? 0} characters)");
            // Whether an input method (IME) is composing text right now.
            var comp = Input.compositionString;
            if (!string.IsNullOrEmpty(comp)) parts.Add($"an input method (IME) is composing ({comp.Length} characters)");
        }

        parts.Add($"screen {Screen.width}x{Screen.height} {Screen.fullScreenMode}");
        return string.Join("; ", parts);
    }

    /// <summary>Looks at the last frame's timestamp twice a second: a game in focus without a new frame for <see cref="FreezeSeconds" /> is filed as frozen, and resolved once frames come again.</summary>
    private static void Watch()
    {
        var frozen = false;
        long frozenFrame = 0;
        while (true)
        {
            try
            {
                Thread.Sleep(500);
                var report = CrashReporter.Report;
                // With no report, or an ended one, the frozen flag stays as it is.
                if (report == null || report.Ended) continue;
                var last = Interlocked.Read(ref _lastFrame);
                var gap = (double) (Stopwatch.GetTimestamp() - last) / Stopwatch.Frequency;
                // The frozen flag allows one incident per freeze. Without focus, nothing is filed
                // unless IgnoreFocus is set.
                if (!frozen && gap >= FreezeSeconds && (_focused || IgnoreFocus))
                {
                    frozen = true;
                    // Any newer stamp than this one ends the freeze.
                    frozenFrame = last;
                    var stack = (Plugin.FreezeStack?.Value ?? true) ? MainThreadStack.Capture(2000) : "";
                    var verdict = PerfStats.FreezeVerdict(Perf.Current, _phase, _state, PerfStats.StackOwner(stack));
                    // The start time goes back by the gap: a 7 s gap dates the freeze seven
                    // seconds ago.
                    report.Incident(FreezeTitle, 
                        System.FormattableString.Invariant(
                            $"No new frame for {gap:0} s (the freeze watch looks twice a second).\n") +
                        $"SkulInsight's code running: {(Perf.Current.Length > 0 ? Perf.Current : "none")}; the last part of it that finished: {(Perf.LastFinished.Length > 0 ? Perf.LastFinished : "-")}.\n" +
                        $"Where the frame was: {PerfStats.Phase(_phase)}.\nOn screen: {(_state.Length > 0 ? _state : "-")}." +
                        (stack.Length > 0 ? $"\nThe game's main thread (a stack scan, innermost first):\n{stack}" : "") +
                        LastCoopRows(),
                        DateTime.Now.AddSeconds(-gap), verdict);
                }
                else if (frozen && last != frozenFrame)
                {
                    frozen = false;
                    // The time from the last frame before the freeze to the first one after it.
                    var stoodSeconds = (double) (last - frozenFrame) / Stopwatch.Frequency;
                    report.Resolve(FreezeTitle, System.FormattableString.Invariant(
                        $"the game went on after standing still for {stoodSeconds:0.0} s"));
                }
            }
            catch (ThreadAbortException) { return; }
            catch (Exception) { }
        }
    }

    /// <summary>The optional overlay: frames a second and this mod's average time per frame, refreshed twice a second.</summary>
    private void Overlay(double ms, double modMs)
    {
        var on = Plugin.PerformanceOverlay?.Value ?? false;
        if (!on)
        {
            // Hidden, not destroyed, so it can be shown again without being rebuilt.
            if (_overlay != null) _overlay.gameObject.SetActive(false);
            return;
        }

        if (_overlay == null)
        {
            // One line of text, anchored to the top left corner.
            _overlay = UI.UiKit.OverlayCanvas("SkulInsight performance", 6000);
            _overlayText = UI.UiKit.Text("Line", _overlay.transform, "", 18, TextAlignmentOptions.TopLeft, new Color(1f, 1f, 1f, .85f));
            _overlayText.enableWordWrapping = false;
            _overlayText.rectTransform.pivot = _overlayText.rectTransform.anchorMax = _overlayText.rectTransform.anchorMin = new Vector2(0, 1); // the top edge
            _overlayText.rectTransform.anchoredPosition = new Vector2(8, -6); // a small margin from the corner
            _overlayText.rectTransform.sizeDelta = new Vector2(600, 28);
            _overlayText.outlineWidth = .2f; // a thin dark outline to keep the text readable
            _overlayText.outlineColor = new Color32(0, 0, 0, 200);
        }

        _overlay.gameObject.SetActive(true);
        _overlayFrames++;
        _overlayModMsSum += modMs;
        _overlaySeconds += ms / 1000;
        // The seconds check keeps the division below from dividing by zero.
        if (Time.unscaledTime < _overlayNext || _overlaySeconds <= 0) return;
        // Frames a second and this mod's average milliseconds a frame.
        _overlayNext = Time.unscaledTime + 0.5f;
        var fps = _overlayFrames / _overlaySeconds;
        // Never divides by fewer than one frame.
        var mod = _overlayModMsSum / Math.Max(1, _overlayFrames);
        _overlayText.text = Lang.Loc.F("{0} fps · SkulInsight {1} ms", fps.ToString("0", CultureInfo.InvariantCulture),
            mod.ToString("0.00", CultureInfo.InvariantCulture));
        _overlayFrames = 0;
        _overlayModMsSum = _overlaySeconds = 0;
    }
}

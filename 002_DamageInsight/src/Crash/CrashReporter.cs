/*
 * Records a timeline of the session and its errors in one report file, and watches the game for
 * two problems: a black screen that does not clear and a game camera that stops drawing to the
 * screen. Begin opens the report, hooks Unity's threaded log and a BepInEx log listener, and adds
 * this component. Its Update then drives the watchers: a hook refresh every 15 s, screen and map
 * checks every frame, and a state poll every 0.25 s. The static Report property is the shared
 * gate: it returns null when the setting is off, and every recorder then returns early. The
 * previous session's report is finished only on the first hook refresh, once the loaded mods are
 * known, and the in-game notice about it waits for that result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Characters;
using Characters.Controllers;
using Data;
using DamageInsight.Lang;
using DamageInsight.Patches;
using DamageInsight.Tools;
using DamageInsight.UI;
using HarmonyLib;
using Level;
using Scenes;
using Services;
using Singletons;
using UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DamageInsight.Crash
{
    /// <summary>
    /// Keeps a log of the game session that hangs can be reported from: a game-freeze detector,
    /// the game's errors (Unity's and BepInEx's), screen and camera state with timestamps, scene
    /// and map changes, and what a finished session looked like; at the next start SkulInsight
    /// adds its verdict and a summary. Everything goes to one file in `BepInEx/DamageInsight/CrashReports/`
    /// (touches no other mod's folder and sends nothing anywhere), and every part degrades silently:
    /// a failing reporter must not take SkulInsight or the game with it.
    /// </summary>
    public sealed class CrashReporter : MonoBehaviour
    {
        /// <summary>Seconds of a fully black screen with no loading screen, dialogue or menu in front before we call it a freeze.</summary>
        public const float StuckSeconds = 20f;
        /// <summary>Seconds the game camera may stop rendering to the screen (while the player is alive) before we report it.</summary>
        public const float CameraSeconds = 10f;
        /// <summary>
        /// Notice keys. The stuck message is shown and later hidden under the same key.
        /// </summary>
        const string NoticeStuck = "crash.stuck";
        const string NoticePrevious = "crash.previous";

        /// <summary>The live report, or null when the player turned reports off or something went wrong at start.</summary>
        public static SessionReport Report
        {
            get
            {
                // The setting is read on every access, so turning reports off mid-session silences
                // all recorders while _report stays set. The quitting handler reads the field
                // directly, so End still runs.
                if (_report == null || !(Plugin.CrashReports?.Value ?? false)) return null;
                return _report;
            }
            // Begin sets this to null when setup throws, which disables reporting for the rest of
            // the session.
            private set { _report = value; }
        }

        /// <summary>
        /// Built from BepInEx's root path, e.g. &lt;root&gt;/DamageInsight/CrashReports.
        /// </summary>
        public static string Folder => Path.Combine(Paths.BepInExRootPath, "DamageInsight", "CrashReports");

        /// <summary>The live report's file, or null without a report.</summary>
        public static string CurrentReportPath => Report?.FilePath;

        /// <summary>Whether the screen is faded fully black right now (no loading screen or story in front); false with reports off.</summary>
        public static bool ScreenBlack => Report != null && _screenBlack;
        /// <summary>
        /// Written by WatchScreen on the main thread. It is volatile so that a read from any other
        /// thread sees the latest write.
        /// </summary>
        static volatile bool _screenBlack;

        static SessionReport _report;
        /// <summary>
        /// Shared by the live report and the finishing of the previous report. RefreshHooks fills
        /// it with the owners of patched methods and the namespaces of other mods.
        /// </summary>
        static ErrorClassifier _classifier;
        /// <summary>
        /// Holds the result of FinishPreviousSession, and stays null until then. ShowPreviousOnce
        /// reads it.
        /// </summary>
        static SessionReport.Previous _previous;
        /// <summary>
        /// The newest report found at start. It is cleared once that report has been finished, so
        /// the finishing step runs only once.
        /// </summary>
        static string _previousPath;
        /// <summary>
        /// Kept even when reports are off, so Header can still list the changed settings.
        /// </summary>
        static ConfigFile _config;
        /// <summary>
        /// Per-thread re-entry flag. While one handler writes an error, anything logged by that
        /// writing on the same thread is dropped instead of recursing. Other threads have their own
        /// flag.
        /// </summary>
        [ThreadStatic] static bool _inHandler;

        /// <summary>Starts the session's report. Never throws.</summary>
        public static void Begin(GameObject host, ConfigFile config)
        {
            // Stored before the setting check, so ChangedSettings works whether or not reports are
            // on.
            _config = config;
            if (Plugin.CrashReports == null || !Plugin.CrashReports.Value) return;
            try
            {
                // Looked up before this session's report is created in the same folder.
                _previousPath = SessionReport.NewestReport(Folder);
                _classifier = new ErrorClassifier("midetro.skulinsight_qol");
                Report = new SessionReport(Folder, _classifier, null);
                Report.Open(Header());
                // The threaded event can fire on any thread. That is why OnUnityLog only touches
                // Report and the per-thread flag.
                Application.logMessageReceivedThreaded += OnUnityLog;
                BepInEx.Logging.Logger.Listeners.Add(new BepInExErrors());
                // Logs the close and then ends the report through the field, so End runs even if
                // the setting was switched off meanwhile.
                Application.quitting += () =>
                {
                    Report?.Event("the game closes");
                    _report?.End();
                };
                // Added after the report is open, so Update never runs against a report that has
                // not been opened.
                host.AddComponent<CrashReporter>();
                Plugin.Log.LogInfo($"Crash report: {Report.FilePath}");
            }
            catch (Exception e)
            {
                // From here on, Report is null, and the log handlers return at once if they were
                // already subscribed.
                Report = null;
                Plugin.Log.LogWarning($"Crash reports are off for this session: {e.Message}");
            }
        }

        /// <summary>An extra fact other observers or mods could add to the session's timeline. Never throws.</summary>
        public static void Note(string text)
        {
            // With no report, the null-conditional call makes this a no-op.
            try { Report?.Event(text); }
            catch (Exception) { /* the reporter never hurts the game */ }
        }

        /// <summary>Records a caught exception of a patch body (see DamageInsight.Guard). Never throws.</summary>
        public static void Caught(string where, Exception e)
        {
            // A null exception or a missing report is dropped.
            if (Report == null || e == null) return;
            // The message joins place, type and text. For example, where "UI draw" and an
            // InvalidOperationException "bad" give "UI draw: InvalidOperationException: bad". The
            // blame goes to the mod, with where as the source.
            try { Report.Error("Caught", where + ": " + e.GetType().Name + ": " + e.Message, e.StackTrace, Blame.Mod, where); }
            catch (Exception) { }
        }

        static void OnUnityLog(string condition, string stackTrace, LogType type)
        {
            // Warnings and plain log lines are ignored; only exceptions, errors and asserts are
            // recorded.
            if (type != LogType.Exception && type != LogType.Error && type != LogType.Assert) return;
            // The flag drops errors raised while this thread is already writing one.
            if (_inHandler || Report == null) return;
            // skip the copies of the same line BepInEx writes a few tenths of a second later (already captured better there)
            if (condition != null && condition.StartsWith("[", StringComparison.Ordinal))
            {
                // A bracketed prefix with its first colon at index 2 to 19 counts as a BepInEx
                // copy. For example, "[Error  : Mod] boom" has its colon at 7 and is skipped,
                // while a line whose first colon comes after index 19 is kept.
                int colon = condition.IndexOf(':');
                if (colon > 1 && colon < 20) return;
            }
            // the boot-time steam_api check fails when the Steam client is not running
            if (condition != null && condition.StartsWith("Check for ", StringComparison.Ordinal)
                && condition.Contains("steam_api")) return;
            // The flag is set before writing, so a log raised inside Error is dropped. The finally
            // block clears it even when Error throws.
            _inHandler = true;
            // The log type becomes the kind: "Exception", "Error" or "Assert".
            try { Report.Error(type.ToString(), condition, stackTrace); }
            catch (Exception) { }
            finally { _inHandler = false; }
        }

        // ---------------- game state watching ----------------

        float _blackSince = -1f, _cameraOffSince = -1f;
        /// <summary>
        /// Clock times of the last fade and map phases. default means the phase never happened, and
        /// State compares these times to tell where a map change stopped.
        /// </summary>
        System.DateTime _blackAt, _mapGoneAt, _mapNewAt, _visibleAt;
        bool _languageNoted;
        /// <summary>
        /// Each flag holds the last seen state, so events are logged only on a change.
        /// _stuckReported and _cameraReported keep one incident from being raised twice.
        /// </summary>
        bool _hadPlayer, _playerDead, _black, _stuckReported, _cameraReported, _modsListed, _previousShown;
        /// <summary>
        /// A count of patched methods is never negative, so -1 forces the first refresh to send the
        /// hooks to the classifier.
        /// </summary>
        int _hookCount = -1;
        /// <summary>
        /// Both deadlines start at 0, so the first frame runs the hook refresh and the poll.
        /// </summary>
        float _nextHookRefresh, _nextPoll;
        System.DateTime _blackSinceClock;
        Map _map;
        /// <summary>
        /// Static because NoteBuild is static. The last logged build is compared so that an
        /// unchanged build is not logged again.
        /// </summary>
        static string _build;
        /// <summary>
        /// The last logged scene name and chapter/stage text, for logging changes only.
        /// </summary>
        string _scene, _place;

        void Update()
        {
            // Also stops all watching when the setting is turned off mid-session.
            if (Report == null) return;
            // Unscaled time keeps the timers running while the game's time scale is 0, so a paused
            // or frozen game is still measured.
            float now = Time.unscaledTime;
            Guard.Run("Crash reports (tick)", () => Report.Tick());
            if (now >= _nextHookRefresh)
            {
                // Patched methods are counted again every 15 s.
                _nextHookRefresh = now + 15f;
                Guard.Run("Crash reports (hooks)", RefreshHooks);
            }
            Guard.Run("Crash reports (screen)", () => WatchScreen(now));
            Guard.Run("Crash reports (map)", WatchMap);
            if (now >= _nextPoll)
            {
                // Scene, language, chapter and player are sampled four times a second.
                _nextPoll = now + 0.25f;
                Guard.Run("Crash reports (poll)", Poll);
            }
            // Checked every frame; it returns at once after the notice has been shown.
            Guard.Run("Crash reports (previous session)", ShowPreviousOnce);
        }

        void RefreshHooks()
        {
            // One snapshot, so the count and the loop see the same list.
            var methods = Harmony.GetAllPatchedMethods().ToList();
            // The hook map is rebuilt only when the number of patched methods changes.
            if (methods.Count != _hookCount)
            {
                _hookCount = methods.Count;
                var hooked = new List<KeyValuePair<string, IEnumerable<string>>>();
                foreach (var m in methods)
                {
                    var info = Harmony.GetPatchInfo(m);
                    // Methods without a declaring type or patch info are skipped. Keys look like
                    // "Namespace.Type::Method" and map to the IDs of the patch owners.
                    if (m.DeclaringType != null && info != null)
                        hooked.Add(new KeyValuePair<string, IEnumerable<string>>(m.DeclaringType.FullName + "::" + m.Name,
                            info.Owners.ToList()));
                }
                _classifier.SetHooks(hooked);
            }
            // The mod list is taken on the first refresh only.
            if (!_modsListed)
            {
                _modsListed = true;
                var mapping = new List<(string ns, string name)>();
                // Namespaces of the game's assembly (the one holding Chapter), including "" for
                // global types. A plugin's namespace is credited to that plugin only when the game
                // does not use it, so shared namespaces do not mislabel game code.
                var gameNamespaces = new HashSet<string>(SafeTypes(typeof(Chapter).Assembly).Select(t => t.Namespace ?? ""));
                var loaded = new List<string>();
                foreach (var p in Chainloader.PluginInfos.Values)
                {
                    string name = p.Metadata?.Name ?? p.Metadata?.GUID ?? "?";
                    loaded.Add($"{name} {p.Metadata?.Version}");
                    // This mod and plugins without an instance are listed as loaded but get no
                    // namespace mapping.
                    if (p.Metadata?.GUID == "midetro.skulinsight_qol" || p.Instance == null) continue;
                    foreach (var ns in SafeTypes(p.Instance.GetType().Assembly).Select(t => t.Namespace).Where(n => !string.IsNullOrEmpty(n)).Distinct())
                        if (!gameNamespaces.Contains(ns)) mapping.Add((ns, name));
                }
                _classifier.SetOtherMods(mapping);
                // Gives a line such as "loaded mods: A 1.0, B 2.1".
                Report.Event("loaded mods: " + string.Join(", ", loaded));
                // Runs here, after SetOtherMods, so the previous report is classified with the
                // other mods known. _modsListed makes it run once.
                FinishPreviousSession();
            }
        }

        /// <summary>Finishes the previous session's report now (once the mods are known) and notes how it ended.</summary>
        static void FinishPreviousSession()
        {
            // Returns when no earlier report was found or it has already been finished.
            if (_previousPath == null) return;
            _previous = SessionReport.FinishPrevious(_previousPath, DateTime.Now, _classifier, PreviousExtras);
            _previousPath = null;
            // Logs either the unexpected ending with the report's file name and verdict, or a
            // normal ending plus the count of black-screen incidents when there were any.
            if (_previous != null)
                Report.Event(_previous.EndedUnexpectedly
                    ? $"the previous session ended unexpectedly (report {Path.GetFileName(_previous.FilePath)}): {_previous.Verdict}"
                    : "previous session: ended normally" + (_previous.StuckIncidents > 0 ? $", the screen stayed black {_previous.StuckIncidents} time(s)" : ""));
        }

        static IEnumerable<Type> SafeTypes(System.Reflection.Assembly assembly)
        {
            // When some types fail to load, the exception still carries the ones that did, with
            // nulls in place of the failures. Any other failure yields no types, so the mod
            // listing goes on.
            try { return assembly.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
            catch (Exception) { return Enumerable.Empty<Type>(); }
        }

        void Poll()
        {
            string sceneName = SceneManager.GetActiveScene().name;
            // The first poll always logs, because _scene starts as null.
            if (sceneName != _scene) { _scene = sceneName; Report.Event($"scene: {sceneName}"); }
            if (!_languageNoted && Scene<GameBase>.instance != null)
            {
                _languageNoted = true;
                Report.Event($"language: game {GameData.Settings.language}, mod {Loc.Current}");
            }
            var levelManager = Singleton<Service>.Instance?.levelManager;
            var chapter = levelManager?.currentChapter;
            // An empty place is not logged and _place keeps its old value, so returning to the
            // last logged chapter and stage is not logged again.
            string place = chapter == null ? "" : $"chapter {chapter.type}, stage {chapter.stageIndex}";
            if (place != _place && place.Length > 0) { _place = place; Report.Event(place); }
            var player = levelManager?.player;
            bool hasPlayer = player != null;
            // Spawning or losing the player resets _playerDead, so a new player starts as alive.
            if (hasPlayer != _hadPlayer)
            {
                _hadPlayer = hasPlayer;
                _playerDead = false;
                Report.Event(hasPlayer ? "player spawned" : "player gone (run over, castle or title)");
            }
            // Only the change to dead is logged; a change back to alive updates the flag silently.
            if (hasPlayer && player.health != null && player.health.dead != _playerDead)
            {
                _playerDead = player.health.dead;
                if (_playerDead) Report.Event("player died");
            }
        }

        void WatchMap()
        {
            var map = Singleton<Service>.Instance?.levelManager?.currentChapter?.map;
            // ReferenceEquals compares identity and bypasses Unity's overloaded null, so only a
            // different object counts as a change.
            if (ReferenceEquals(map, _map) || (ReferenceEquals(map, null) && ReferenceEquals(_map, null))) return;
            // Unity's == treats a destroyed map as null.
            bool gone = map == null;
            _map = map;
            if (gone) { _mapGoneAt = DateTime.Now; Report.Event("map removed (a map change is under way)"); return; }
            // Map phase times are read by State to diagnose a stuck change.
            _mapNewAt = DateTime.Now;
            // A non-null map means this chain is not null.
            var chapter = Singleton<Service>.Instance.levelManager.currentChapter;
            Report.Event("map loaded: " + Place(chapter) + (chapter.map.darkEnemy ? " (dark enemies)" : ""));
            // Each map load also logs the build when it changed.
            NoteBuild();
        }

        static string Place(Chapter chapter)
        {
            var stage = chapter.currentStage;
            // "(Clone)" is stripped, e.g. "Forest_03(Clone)" becomes "Forest_03".
            string mapName = chapter.map != null ? chapter.map.name.Replace("(Clone)", "").Trim() : "(no map)";
            // Gives text like "<chapter type>, stage 2 (path 0, node 3), map 'Forest_03'". The
            // path and node part appears only when a current stage exists.
            return $"{chapter.type}, stage {chapter.stageIndex}"
                + (stage != null ? $" (path {stage.pathIndex}, node {stage.nodeIndex})" : "")
                + $", map '{mapName}'";
        }

        /// <summary>Logs the player's skull, inscriptions and quintessences when they differ from last time (the reports are then readable without the save file).</summary>
        internal static void NoteBuild()
        {
            var inventory = Singleton<Service>.Instance?.levelManager?.player?.playerComponents?.inventory;
            if (inventory is null || Report == null) return;
            // Null slots are skipped and clone suffixes stripped.
            string Names(IEnumerable<Object> gear) =>
                string.Join(", ", gear.Where(g => g != null).Select(g => g.name.Replace("(Clone)", "").Trim()));
            string build =
                "build: skulls " + Names(inventory.weapon.weapons)
                + "; items " + Names(inventory.item.items)
                + "; quintessence " + Names(inventory.quintessence.items);
            // An unchanged build is not logged.
            if (build == _build) return;
            _build = build;
            Report.Event(build);
        }

        void WatchScreen(float now)
        {
            bool black = false;
            var screen = Singleton<Service>.Instance?.fadeInOut;
            // The screen counts as black only when the fade image is at least 99% opaque, active
            // in the hierarchy, and no loading screen is active.
            if (screen != null && screen._fadeBackground != null)
                black = screen._fadeBackground.color.a >= 0.99f
                    && screen._fadeBackground.gameObject.activeInHierarchy
                    && (screen._loadingScreen == null || !screen._loadingScreen.gameObject.activeInHierarchy);
            // a scene transition (New Game/Continue intro, the birth cutscene) also fades the screen to black; that is not a freeze
            if (black)
            {
                // No GameBase scene, or a story overlay on screen, means the black is expected.
                if (Scene<GameBase>.instance == null || StoryOnScreen()) black = false;
            }
            if (black != _black)
            {
                // _black serves this component; _screenBlack is the shared static copy.
                _black = _screenBlack = black;
                // The start is kept both in unscaled seconds, for the timers, and in clock time,
                // for the report.
                if (black) { _blackSince = now; _blackSinceClock = _blackAt = DateTime.Now; Report.Event("screen faded to black"); }
                else
                {
                    _visibleAt = DateTime.Now;
                    // For example, black at 100.0 s and visible at 112.34 s logs "black for 12.3
                    // s".
                    float seconds = now - _blackSince;
                    Report.Event("screen visible again (black for " + seconds.ToString("0.0", CultureInfo.InvariantCulture) + " s)");
                    // A stuck incident that was already raised is withdrawn: its notice is hidden
                    // and the incident is resolved as a slow load.
                    if (_stuckReported)
                    {
                        _stuckReported = false;
                        Notice.Hide(NoticeStuck);
                        Report.Resolve("the screen stayed black", "the screen came back after " + seconds.ToString("0", CultureInfo.InvariantCulture) + " s (a slow load, not a freeze)");
                    }
                }
            }
            // Fires once per black stretch, after 20 s.
            if (black && !_stuckReported && now - _blackSince >= StuckSeconds)
            {
                _stuckReported = true;
                // Incident returns a verdict, which is shortened for the player's notice.
                string verdict = Report.Incident("the screen stayed black", State(now), _blackSinceClock);
                Notice.Show(NoticeStuck, Loc.F("The screen has been black for {0} seconds. If the game is stuck, a report was saved: {1}", StuckSeconds.ToString(CultureInfo.InvariantCulture), ShortPath(Report.FilePath)) + "\n" + ShortVerdict(verdict));
            }

            var camera = Scene<GameBase>.instance != null ? Scene<GameBase>.instance.camera : null;
            // The camera counts as healthy with no player, on a black screen (the screen watcher
            // covers that), with no camera, or when it is active and draws to the screen. It is
            // unhealthy when disabled or drawing into a texture.
            bool healthy = Singleton<Service>.Instance?.levelManager?.player == null
                           || black
                           || camera == null
                           || (camera.isActiveAndEnabled && camera.targetTexture == null);
            if (healthy)
            {
                // "draws again" is logged only after an earlier stop.
                if (_cameraOffSince >= 0f) Report.Event("game camera draws again");
                _cameraOffSince = -1f;
                _cameraReported = false;
            }
            else
            {
                // The first bad frame starts the clock; after 10 s, one incident is raised.
                if (_cameraOffSince < 0f) { _cameraOffSince = now; Report.Event("game camera stopped drawing to the screen"); }
                else if (!_cameraReported && now - _cameraOffSince >= CameraSeconds)
                {
                    _cameraReported = true;
                    Report.Incident("the game camera stopped drawing", State(now));
                }
            }
        }

        /// <summary>Dialogue/cutscene overlays show on a black screen legitimately.</summary>
        static bool StoryOnScreen()
        {
            // An open dialogue counts at once.
            if (Dialogue.anyDialogueOpened) return true;
            var ui = Scene<GameBase>.instance?.uiManager;
            if (ui == null) return false;
            // Each check runs inside Is, so a throwing UI component counts as not showing instead
            // of aborting the whole check.
            return Is(() => ui.narration != null && (ui.narration.sceneVisible || ui.narration.textVisible))
                || Is(() => ui.letterBox != null && ui.letterBox.visible)
                || Is(() => ui.endingCredit != null && ui.endingCredit.gameObject.activeInHierarchy);
        }

        /// <summary>
        /// Any exception counts as false.
        /// </summary>
        static bool Is(Func<bool> check) { try { return check(); } catch (Exception) { return false; } }

        // ---------------- the freeze report's contents ----------------

        string State(float now)
        {
            // default(DateTime) means never set. Other times print as HH:mm:ss.
            string Phase(DateTime t) => t == default ? "never" : t.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            var sb = new StringBuilder();
            var levelManager = Singleton<Service>.Instance?.levelManager;
            var chapter = levelManager?.currentChapter;
            if (_black) sb.AppendLine("Screen black for " + (now - _blackSince).ToString("0", CultureInfo.InvariantCulture) + " s (the game's fade; no loading screen, no dialogue).");
            sb.AppendLine("Where: " + (chapter != null ? Place(chapter) : "no chapter loaded") + $"; scene {_scene}.");
            sb.AppendLine($"Last screen fade: black {Phase(_blackAt)}; old map removed {Phase(_mapGoneAt)}; new map loaded {Phase(_mapNewAt)}; screen visible again {Phase(_visibleAt)}.");
            // Compares the phase times. For example, black 10:00:00, old map removed 10:00:01 and
            // new map 09:58:00 gives the first line. A new map at 10:00:03 or later gives the
            // second. A removal before the fade gives the third.
            if (_black && _mapGoneAt >= _blackAt && _mapGoneAt > _mapNewAt)
                sb.AppendLine("=> a map change began (old map removed) but the new map never appeared: the game's map change stopped while loading it.");
            else if (_black && _mapNewAt >= _blackAt)
                sb.AppendLine("=> the new map appeared but the screen never faded in: the game's map change stopped after building the map.");
            else if (_black)
                sb.AppendLine("=> the screen went black but no map change followed (the old map is still there).");
            // Game statics are read inside try, so an unreadable value costs one line instead of
            // the whole state.
            try
            {
                sb.AppendLine($"Game time scale: {Chronometer.global.timeScale.ToString("0.##", CultureInfo.InvariantCulture)} (Unity {Time.timeScale.ToString("0.##", CultureInfo.InvariantCulture)}); "
                    + "player input blocked: " + (PlayerInput.blocked.value ? "yes, by " + string.Join(", ", PlayerInput.blocked._list.Select(o => o?.GetType().Name ?? "?")) : "no") + ".");
            }
            catch (Exception e) { sb.AppendLine("Game time: unreadable (" + e.Message + ")."); }
            var player = levelManager?.player;
            sb.AppendLine(player == null ? "Player: none." : $"Player: at {player.transform.position.x:0.#}, {player.transform.position.y:0.#}; health {player.health?.currentHealth:0}/{player.health?.maximumHealth:0}{(player.health != null && player.health.dead ? ", dead" : "")}; active {player.gameObject.activeInHierarchy}.");
            var camera = Scene<GameBase>.instance != null ? Scene<GameBase>.instance.camera : null;
            sb.AppendLine(camera == null ? "Game camera: none."
                : "Game camera: " + (camera.isActiveAndEnabled ? "on" : "OFF")
                + ", " + (camera.targetTexture == null ? "draws to the screen" : "draws into a texture '" + camera.targetTexture.name + "'") + ".");
            // 1048576 bytes per MB. The session time is in whole minutes of unscaled time, e.g.
            // 754 s gives 12 min.
            sb.AppendLine($"Memory: {GC.GetTotalMemory(false) / 1048576} MB managed, {SystemInfo.systemMemorySize} MB RAM; session {(int)(now / 60f)} min.");
            return sb.ToString();
        }

        /// <summary>Tells the player once, in the game, that the previous sitting ended strangely (their report is already saved then).</summary>
        void ShowPreviousOnce()
        {
            // Nothing happens before FinishPreviousSession sets _previous, or after the notice has
            // been shown.
            if (_previousShown || _previous == null) return;
            // A normal ending without black-screen incidents gets no notice.
            if (!_previous.EndedUnexpectedly && _previous.StuckIncidents == 0) return;
            // Waits 6 s of unscaled time and for a screen that is not black.
            if (Time.unscaledTime < 6f || _black) return; // not over the game's startup
            _previousShown = true;
            var text = _previous.EndedUnexpectedly
                ? Loc.F("Your last game session ended unexpectedly. A report was saved: {0}", ShortPath(_previous.FilePath))
                : Loc.F("In your last game session the screen stayed black. A report was saved: {0}", ShortPath(_previous.FilePath));
            string verdictNote = ShortVerdict(_previous.Verdict);
            Notice.Show(NoticePrevious, text + (verdictNote.Length > 0 ? "\n" + verdictNote : "") + "\n" + Loc.T("Please add it to your bug report (settings page: Crash reports folder, Open)."), StuckSeconds);
        }

        public static string ShortVerdict(string verdict)
        {
            if (string.IsNullOrEmpty(verdict)) return "";
            // A null blame means no error was recorded; the default arm covers every other value.
            var blame = SessionReport.BlameOf(verdict);
            return blame switch
            {
                Blame.Mod => Loc.T("An error right before it is in SkulInsight's own code: likely the mod."),
                Blame.Hooked => Loc.T("An error right before it passed through game code that SkulInsight hooks into: SkulInsight may be involved."),
                Blame.OtherMod => Loc.T("An error right before it is in another mod's code."),
                null => Loc.T("No error was recorded right before it."),
                _ => Loc.T("The errors right before it are only in the game's own code, not in SkulInsight's."),
            };
        }

        public static string ShortPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            // The root is the folder above BepInEx. For example, with root D:\Game,
            // "D:\Game\BepInEx\DamageInsight\CrashReports\r.txt" becomes
            // "BepInEx/DamageInsight/CrashReports/r.txt".
            string root = Path.GetDirectoryName(Paths.BepInExRootPath) ?? "";
            // A path outside the root is kept whole, with only its slashes changed.
            string rest = root.Length > 0 && path.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? path.Substring(root.Length).TrimStart('\\', '/') : path;
            return rest.Replace('\\', '/');
        }

        /// <summary>Opens the reports folder.</summary>
        public static void OpenFolder()
        {
            // Created first, so the folder can be opened before any report exists.
            Directory.CreateDirectory(Folder);
            Application.OpenURL(PlatformPaths.FolderUrl(Folder, PlatformPaths.IsWindows));
        }

        // ---------------- environment ----------------

        internal static string Header()
        {
            var sb = new StringBuilder();
            string build = "release build";
            // The BepInEx and HarmonyX versions are read from their loaded assemblies.
            sb.AppendLine($"Mod: {"SkulInsight QoL"} {MyPluginInfo.PLUGIN_VERSION} ({build}), BepInEx {typeof(Paths).Assembly.GetName().Version}, HarmonyX {typeof(Harmony).Assembly.GetName().Version}");
            sb.AppendLine("Game: Skul " + Application.version + ", Unity " + Application.unityVersion);
            // Null unless running on Windows under Wine.
            string wine = WineVersion();
            sb.AppendLine($"System: {SystemInfo.operatingSystem}{(wine != null ? " (Wine/Proton " + wine + ")" : "")}; "
                          + $"{SystemInfo.processorType}, {SystemInfo.systemMemorySize} MB RAM; "
                          + $"{SystemInfo.graphicsDeviceName} ({SystemInfo.graphicsDeviceType}, {SystemInfo.graphicsMemorySize} MB); "
                          + $"screen {Screen.width}x{Screen.height}{(Screen.fullScreen ? " full screen" : "")}");
            sb.AppendLine($"Mod language: {Plugin.Language?.Value}; save slot {Plugin.SaveSlotSelected?.Value}");
            sb.AppendLine("Settings changed from their defaults: " + ChangedSettings());
            sb.AppendLine("Game folder: " + Path.GetDirectoryName(Paths.BepInExRootPath));
            return sb.ToString();
        }

        /// <summary>Settings the player changed; the window position and the LastVersionSeen marker are left out.</summary>
        static string ChangedSettings()
        {
            // Without a config, because Begin never ran, the settings are unknown.
            if (_config == null) return "(unknown)";
            var changed = new List<string>();
            foreach (var kv in _config)
            {
                var entry = kv.Value;
                string key = kv.Key.Key;
                // These two keys are never listed.
                if (key == "WindowRect" || key == "LastVersionSeen") continue;
                // The static Equals compares boxed values by value and allows nulls, so 5 against
                // a default of 5 is unchanged.
                if (!Equals(entry.BoxedValue, entry.DefaultValue))
                    changed.Add($"{kv.Key.Section}/{key} = {entry.BoxedValue}");
            }
            return changed.Count == 0 ? "none" : string.Join("; ", changed);
        }

        /// <summary>"8.x" when the game runs under Wine/Proton, null otherwise (a normal Windows install has no wine_get_version export).</summary>
        internal static string WineVersion()
        {
            // The kernel32 imports are called only on Windows.
            if (!PlatformPaths.IsWindows) return null;
            try
            {
                var ntdll = GetModuleHandle("ntdll.dll");
                // The export is checked before WineGetVersion is called, because calling an entry
                // point that does not exist throws.
                if (ntdll == IntPtr.Zero || GetProcAddress(ntdll, "wine_get_version") == IntPtr.Zero) return null;
                // The ANSI string is returned, or "?" for a null pointer.
                return Marshal.PtrToStringAnsi(WineGetVersion()) ?? "?";
            }
            catch (Exception) { return null; }
        }

        /// <summary>What the previous sitting left behind: Unity crash dumps, last log, crash stack from its Unity log.</summary>
        static SessionReport.Extras PreviousExtras(DateTime started)
        {
            var extras = new SessionReport.Extras();
            try
            {
                DirectoryInfo dump = null;
                // The dump folder is the temp path plus the company name, the product name and
                // "Crashes".
                string crashes = Path.Combine(Path.GetTempPath(), Application.companyName, Application.productName, "Crashes");
                // Takes the newest dump created no earlier than one minute before the previous
                // session started.
                if (Directory.Exists(crashes))
                    dump = new DirectoryInfo(crashes).GetDirectories()
                        .Where(d => d.CreationTime >= started.AddMinutes(-1)).OrderByDescending(d => d.CreationTime).FirstOrDefault();
                string currentLog = Application.consoleLogPath;
                // Player-prev.log is looked up next to the current console log.
                string previousLog = string.IsNullOrEmpty(currentLog) ? null : Path.Combine(Path.GetDirectoryName(currentLog) ?? "", "Player-prev.log");
                // Without that log, the dump's Player.log is used instead.
                if (previousLog == null || !File.Exists(previousLog))
                {
                    previousLog = dump != null && File.Exists(Path.Combine(dump.FullName, "Player.log"))
                        ? Path.Combine(dump.FullName, "Player.log") : null;
                }
                if (previousLog != null)
                {
                    string[] lines = File.ReadAllLines(previousLog);
                    // ReadUnityLog returns the shortened log text and a crash stack.
                    var (log, stack) = SessionReport.ReadUnityLog(lines);
                    extras.CrashStack = stack;
                    extras.Sections.Add(("Unity log of that session (" + Path.GetFileName(previousLog) + ")", $"({previousLog}, {lines.Length} lines; errors, the crash and the last lines; '...' = lines left out)\n{log}"));
                }
                if (dump != null)
                {
                    var sb = new StringBuilder();
                    foreach (var f in dump.GetFiles()) sb.AppendLine($"{f.Name} ({f.Length / 1024} KB)");
                    string errorLog = Path.Combine(dump.FullName, "error.log");
                    if (File.Exists(errorLog))
                        sb.AppendLine().AppendLine(string.Join("\n", File.ReadAllLines(errorLog).Take(120)));
                    extras.Sections.Add(("Unity crash dump " + dump.FullName, sb.ToString()));
                }
            }
            catch (Exception e) { extras.Sections.Add(("extras", "could not be read: " + e.Message)); }
            return extras;
        }

        // ---------------- BepInEx errors as they come ----------------

        sealed class BepInExErrors : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e)
            {
                // LogLevel is a flags value, so only events with the Error or Fatal bit pass.
                if ((e.Level & (LogLevel.Error | LogLevel.Fatal)) == 0) return;
                if (_inHandler || Report == null) return;
                string source = e.Source?.SourceName ?? "";
                // Lines from the Unity Log source were already recorded by OnUnityLog.
                if (source == "Unity Log") return; // already recorded with its full stack trace
                _inHandler = true;
                try
                {
                    string data = Convert.ToString(e.Data, CultureInfo.InvariantCulture) ?? "";
                    int line = data.IndexOf('\n');
                    string head = line >= 0 ? data.Substring(0, line) : data;
                    // The first line becomes the message and the rest the stack. For example,
                    // "Boom\n at X" gives "Boom" and " at X".
                    string rest = line >= 0 ? data.Substring(line + 1) : "";
                    // This mod's source is blamed on the mod. The loader, HarmonyX or an empty
                    // source get no blame. Anything else is another mod and is passed as the
                    // place.
                    Blame? blame = source == "SkulInsight QoL" ? Blame.Mod
                        : source is "BepInEx" or "HarmonyX" or "Preloader" or "" ? null : Blame.OtherMod;
                    Report.Error("Logged", "[" + source + "] " + head, rest, blame, blame.HasValue ? source : null);
                }
                catch (Exception) { }
                finally { _inHandler = false; }
            }

            /// <summary>
            /// Holds no resources, so Dispose does nothing.
            /// </summary>
            public void Dispose() { }
        }

        /// <summary>
        /// The kernel32 imports are used only by WineVersion, on Windows.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = false, EntryPoint = "GetModuleHandle")]
        static extern IntPtr GetModuleHandle(string name);
        [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = false, ExactSpelling = false, EntryPoint = "GetProcAddress")]
        static extern IntPtr GetProcAddress(IntPtr module, string name);
        // Wine's ntdll exports this (a Windows install does not); returns the Wine version string
        [DllImport("ntdll", CallingConvention = CallingConvention.Cdecl, SetLastError = false, ExactSpelling = false, EntryPoint = "wine_get_version")]
        static extern IntPtr WineGetVersion();
    }
}

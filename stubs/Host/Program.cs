// The start: stands in for the game's executable with BepInEx installed; not the real game.
// dotnet run --project stubs/Host -- [--game DIR] [--frames N] [game start options]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Mono.Cecil;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// The steps of the start, public so that a test starts the program the same way in-process: LayOut, RunPreloader,
    /// Boot, LoadPlugins, Run.
    /// </summary>
    public static class Program
    {
        /// <summary>The assemblies the host loaded (the game's, the patchers, the plugins), by name.</summary>
        static readonly Dictionary<string, Assembly> Loaded = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

        static ManualLogSource _log;
        static ConsoleLogListener _console;
        static DiskLogListener _disk;
        static bool _resolving;
        // The left button held down by a click line repeated on the following lines, and what it is down on.
        static string _heldLine;
        static Component _heldOn;

        /// <summary>The game's Assembly-CSharp, as the preloader left it.</summary>
        public static Assembly Game { get; private set; }

        public static int Main(string[] args)
        {
            var game = "game";
            var frames = -1;
            for (var i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--game")
                    game = args[++i];
                else if (args[i] == "--frames")
                    frames = int.Parse(args[++i]);
            }
            // The other arguments are the game's start options: they stay on the command line, where the game and the
            // preloader read them.
            try
            {
                LayOut(game);
                RunPreloader();
                Boot();
                LoadPlugins();
                // With N frames and no input piped in, the frames run without waiting for a terminal.
                Run(frames, frames >= 0 && !Console.IsInputRedirected ? null : Console.In, Console.Out);
                // The game quits: its quit handlers run.
                Engine.Quit();
                return 0;
            }
            catch (Exception e)
            {
                Log.LogFatal("The start failed: " + e);
                return 1;
            }
        }

        static ManualLogSource Log => _log ?? (_log = BepInEx.Logging.Logger.CreateLogSource("Host"));

        /// <summary>
        /// Step 1: the game folder (BepInEx/config, plugins, patchers, Game_Data/Managed), Paths and the engine's game
        /// folder set to it, the log to the console and BepInEx/LogOutput.log, and the built game, preloader and plugin
        /// copied in.
        /// </summary>
        public static void LayOut(string gameDir)
        {
            Paths.SetGameRoot(gameDir);
            foreach (var dir in new[] { Paths.ConfigPath, Paths.PluginPath, Paths.PatcherPluginPath, Paths.ManagedPath })
                Directory.CreateDirectory(dir);

            if (_console == null)
                BepInEx.Logging.Logger.Listeners.Add(_console = new ConsoleLogListener());
            if (_disk != null)
            {
                BepInEx.Logging.Logger.Listeners.Remove(_disk);
                _disk.Dispose();
            }
            BepInEx.Logging.Logger.Listeners.Add(_disk = new DiskLogListener(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")));

            CopyBuilt("Managed", "Assembly-CSharp.dll", Paths.ManagedPath);
            // The mod keeps its preloader in a patchers folder of its own (ModFolders.OwnPreloaderDll).
            CopyBuilt("patchers", "DamageInsight.Preloader.dll", Path.Combine(Paths.PatcherPluginPath, "SkulInsight"));
            CopyBuilt("plugins", "DamageInsight.dll", Paths.PluginPath);

            Engine.GameFolder = Paths.GameRootPath;
            Engine.DataFolderName = "Game_Data";

            if (!_resolving)
            {
                AssemblyLoadContext.Default.Resolving += Resolve;
                // As BepInEx does, the game's own log joins the BepInEx log under "Unity Log".
                var unity = BepInEx.Logging.Logger.CreateLogSource("Unity Log");
                Application.logMessageReceived += (condition, stackTrace, type) => unity.Log(
                    type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error, condition);
                _resolving = true;
            }
            Log.LogInfo("Game folder: " + Paths.GameRootPath);
        }

        /// <summary>
        /// Step 2, as BepInEx's preloader: each patcher in BepInEx/patchers names its TargetDLLs; each is read with Cecil
        /// from the data folder and handed to Patch(AssemblyDefinition); the result is what the game then loads.
        /// </summary>
        public static void RunPreloader()
        {
            var targets = new Dictionary<string, AssemblyDefinition>(StringComparer.OrdinalIgnoreCase);
            var resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(Paths.ManagedPath);
            resolver.AddSearchDirectory(AppContext.BaseDirectory);
            foreach (var file in Directory.GetFiles(Paths.PatcherPluginPath, "*.dll", SearchOption.AllDirectories))
            {
                foreach (var type in LoadFile(file).GetTypes())
                {
                    var names = type.GetProperty("TargetDLLs", BindingFlags.Public | BindingFlags.Static);
                    var patch = type.GetMethod("Patch", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(AssemblyDefinition) }, null);
                    if (names == null || patch == null)
                        continue;
                    foreach (var dll in (IEnumerable<string>)names.GetValue(null))
                    {
                        var path = Path.Combine(Paths.ManagedPath, dll);
                        if (!targets.ContainsKey(dll))
                        {
                            if (!File.Exists(path))
                            {
                                Log.LogWarning(type.FullName + " targets " + dll + ", which is not in " + Paths.ManagedPath);
                                continue;
                            }
                            targets[dll] = AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(path)), new ReaderParameters { AssemblyResolver = resolver });
                        }
                        Log.LogInfo("Patching [" + targets[dll].Name.Name + "] with [" + type.FullName + "]");
                        patch.Invoke(null, new object[] { targets[dll] });
                    }
                }
            }

            foreach (var target in targets.Values)
            {
                var bytes = new MemoryStream();
                target.Write(bytes);
                target.Dispose();
                bytes.Position = 0;
                var name = target.Name.Name;
                if (InProcess(name))
                {
                    // A test process lists the game in its .deps.json: the unchanged game runs (co-op off).
                    Log.LogInfo(name + " is already part of this process: it runs unchanged.");
                    Loaded[name] = Assembly.Load(new AssemblyName(name));
                }
                else
                {
                    Loaded[name] = AssemblyLoadContext.Default.LoadFromStream(bytes);
                }
            }
            Game = Load("Assembly-CSharp");
        }

        /// <summary>Step 3a: the stand-in game boots plainly (its services and a player in the castle).</summary>
        public static void Boot()
        {
            Game.GetType("StandIn.GameBoot", true).GetMethod("Boot", BindingFlags.Public | BindingFlags.Static).Invoke(null, null);
            // The game signs in to Steam at its start and delivers Steam's callbacks every frame (Run).
            Steamworks.SteamAPI.Init();
        }

        /// <summary>Step 3b: every assembly in BepInEx/plugins, handed to the chainloader; then the game builds its save
        /// system, which in the game comes after BepInEx has loaded the plugins.</summary>
        public static void LoadPlugins()
        {
            var plugins = Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).Select(LoadFile).ToList();
            Chainloader.LoadPlugins(plugins);
            Game.GetType("StandIn.GameBoot", true).GetMethod("BootPlatform", BindingFlags.Public | BindingFlags.Static).Invoke(null, null);
        }

        /// <summary>
        /// Step 4: runs frames. Each input line is key names pressed together on the next frame, "screen", which prints
        /// the texts of the active canvases, or a mouse or text line (click, type, drag: see Act). Ends after N frames
        /// (a negative N: no limit) or, without N, at the end of the input; with N, the frames left after the end of the
        /// input run without keys. Gives the frames run.
        /// </summary>
        public static int Run(int frames, TextReader input, TextWriter output)
        {
            var ran = 0;
            while (frames < 0 ? input != null : ran < frames)
            {
                var line = input?.ReadLine()?.Trim();
                if (line == null)
                {
                    input = null;
                    if (frames < 0)
                        break;
                }
                else if (line.Equals("screen", StringComparison.OrdinalIgnoreCase))
                {
                    Screen(output);
                    continue;
                }
                else if (line.Length > 0 && !Act(line))
                {
                    continue;
                }
                Steamworks.SteamAPI.RunCallbacks();
                Engine.RunFrame();
                ran++;
                // A held button comes up in the frame after the last line that holds it.
                if (line != _heldLine)
                    Hold(null, null);
            }
            return ran;
        }

        /// <summary>
        /// One input line before its frame: "click LABEL [#N]" presses the N-th shown button that reads LABEL or shows
        /// the sprite LABEL, or focuses the N-th shown input field whose text or placeholder reads LABEL, or puts the left
        /// button down on the N-th shown image of the sprite LABEL that takes pointer presses (the same line
        /// repeated on the following lines keeps the left button down on it: see Hold); "type TEXT"
        /// types into the focused input field ("type" alone empties it); "drag LABEL [#N] DX DY" drags the shown element
        /// by DX, DY screen pixels (begin, drag, end); else key names, pressed together. False, with a warning, when
        /// nothing is there to take the line: no frame is run for it.
        /// </summary>
        static bool Act(string line)
        {
            var word = line.Split(' ')[0].ToLowerInvariant();
            var rest = line.Substring(word.Length).Trim();
            if (word == "click")
            {
                var element = Shown(line, rest, Pressed);
                if (element == null)
                    return false;
                if (element is Selectable selectable && !selectable.interactable)
                {
                    Log.LogWarning("Not interactable: " + line);
                    return false;
                }
                // The same line again: the button stays down, on what reads LABEL now; no new click.
                if (line == _heldLine)
                {
                    Hold(line, element);
                    return true;
                }
                Hold(null, null);
                // The mouse goes down on it: the event system selects an input field, or a button that takes
                // navigation, and lets go of what it held (an input field so takes or loses the focus); a button's
                // click follows.
                var before = new HashSet<Component>(UnityEngine.Object.FindObjectsOfType<MonoBehaviour>());
                EventSystem.current?.SetSelectedGameObject(element is TMP_InputField || element is Selectable { navigation.mode: not Navigation.Mode.None } ? element.gameObject : null);
                if (element is TMP_InputField field)
                    field.ActivateInputField();
                else if (element is Button button)
                    button.onClick.Invoke();
                UnityEngine.Input.Press(KeyCode.Mouse0);
                // The button stays down on it, or on what the click drew anew that reads LABEL (a window drawn again).
                Hold(line, Shown(line, rest, g => Pressed(g) is Component c && !before.Contains(c) ? c : null, false) ?? element);
            }
            else if (word == "type")
            {
                var field = UnityEngine.Object.FindObjectsOfType<TMP_InputField>().FirstOrDefault(f => f.isFocused);
                if (field == null)
                {
                    Log.LogWarning("No input field has the focus: " + line);
                    return false;
                }
                // As the field does: each key typed changes the text once; emptying it is one change.
                if (rest.Length == 0)
                    field.text = "";
                foreach (var c in rest)
                {
                    field.text += c;
                    if (Enum.IsDefined(typeof(KeyCode), (int)char.ToLowerInvariant(c)))
                        UnityEngine.Input.Press((KeyCode)char.ToLowerInvariant(c));
                }
            }
            else if (word == "drag")
            {
                var parts = rest.Split(' ');
                if (parts.Length < 3 || !float.TryParse(parts[parts.Length - 2], NumberStyles.Float, CultureInfo.InvariantCulture, out var dx)
                    || !float.TryParse(parts[parts.Length - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var dy))
                {
                    Log.LogWarning("Not drag LABEL DX DY: " + line);
                    return false;
                }
                var label = rest.Substring(0, rest.Length - parts[parts.Length - 1].Length - parts[parts.Length - 2].Length - 2).TrimEnd();
                // The events go to the nearest object up from the element that takes drags, as Unity's event system sends them.
                var handle = Shown<Transform>(line, label, g => Up(g.transform).FirstOrDefault(t => t.GetComponent<IDragHandler>() != null));
                if (handle == null)
                    return false;
                var data = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
                foreach (var begin in handle.GetComponents<IBeginDragHandler>())
                    begin.OnBeginDrag(data);
                data.delta = new Vector2(dx, dy);
                foreach (var drag in handle.GetComponents<IDragHandler>())
                    drag.OnDrag(data);
                foreach (var end in handle.GetComponents<IEndDragHandler>())
                    end.OnEndDrag(data);
            }
            else
            {
                foreach (var name in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (Enum.TryParse<KeyCode>(name, true, out var key))
                        UnityEngine.Input.Press(key);
                    else
                        Log.LogWarning("Not a key: " + name);
                }
            }
            return true;
        }

        /// <summary>What a click on the graphic presses: the button or input field it belongs to, else, for an image, the
        /// nearest component up from it that takes pointer presses (a veiled achievement's picture).</summary>
        static Component Pressed(Graphic g)
        {
            return g.GetComponentInParent<Selectable>() ?? (g is Image ? g.GetComponentInParent<IPointerDownHandler>() as Component : null);
        }

        /// <summary>
        /// The N-th (from "LABEL #N"; the first without it) of the elements that the shown texts reading LABEL and the
        /// shown images of the sprite LABEL belong to, in the order `screen` prints them; null, with a warning, when there
        /// is none.
        /// </summary>
        static T Shown<T>(string line, string label, Func<Graphic, T> element, bool warn = true) where T : Component
        {
            var n = 1;
            var hash = label.LastIndexOf(" #", StringComparison.Ordinal);
            if (hash > 0 && int.TryParse(label.Substring(hash + 2), out n))
                label = label.Substring(0, hash).TrimEnd();
            else
                n = 1;
            var found = label.Length == 0 ? new List<T>() : UnityEngine.Object.FindObjectsOfType<Canvas>().Where(c => c.isActiveAndEnabled)
                .SelectMany(c => c.GetComponentsInChildren<Graphic>())
                .Where(g => g is TMP_Text text ? text.text == label
                    : g is Image image && image.sprite != null && (image.sprite.name == label || image.sprite.name.EndsWith(":" + label, StringComparison.Ordinal)))
                .Select(element).Where(e => e != null).Distinct().ToList();
            if (n >= 1 && n <= found.Count)
                return found[n - 1];
            if (warn)
                Log.LogWarning((found.Count == 0 ? "Nothing shown" : "Only " + found.Count + " shown") + " for: " + line);
            return null;
        }

        /// <summary>The left button down on the element for the line (pointer up on what it was down on before, pointer
        /// down on the new one); Hold(null, null) lets it go.</summary>
        static void Hold(string line, Component on)
        {
            _heldLine = line;
            if (on == _heldOn)
                return;
            var data = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
            if (_heldOn != null)
                foreach (var up in _heldOn.GetComponents<IPointerUpHandler>())
                    up.OnPointerUp(data);
            _heldOn = on;
            if (on != null)
                foreach (var down in on.GetComponents<IPointerDownHandler>())
                    down.OnPointerDown(data);
        }

        static IEnumerable<Transform> Up(Transform from)
        {
            for (var t = from; t != null; t = t.parent)
                yield return t;
        }

        /// <summary>Prints the text of each active TMP_Text under each active and enabled canvas (one not enabled is not
        /// drawn; the mod writes no UI.Text).</summary>
        public static void Screen(TextWriter output)
        {
            foreach (var canvas in UnityEngine.Object.FindObjectsOfType<Canvas>())
            {
                if (!canvas.isActiveAndEnabled)
                    continue;
                output.WriteLine("--- " + canvas.name);
                foreach (var text in canvas.GetComponentsInChildren<TMPro.TMP_Text>().Where(t => !string.IsNullOrEmpty(t.text)))
                    output.WriteLine(text.text);
            }
            output.Flush();
        }

        static void CopyBuilt(string role, string file, string toDir)
        {
            // Under the host, the build put the file in StandIn/<role>; a test process has it beside its own files.
            var from = Path.Combine(AppContext.BaseDirectory, "StandIn", role, file);
            if (!File.Exists(from))
                from = Path.Combine(AppContext.BaseDirectory, file);
            if (File.Exists(from))
            {
                Directory.CreateDirectory(toDir);
                File.Copy(from, Path.Combine(toDir, file), true);
            }
            else
                Log.LogWarning(file + " is not built: it is not copied into " + toDir);
        }

        /// <summary>Whether this process's .deps.json lists the assembly, so that the runtime binds it from disk.</summary>
        static bool InProcess(string name)
        {
            var listed = (string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") ?? "";
            return listed.Split(Path.PathSeparator).Any(p => string.Equals(Path.GetFileNameWithoutExtension(p), name, StringComparison.OrdinalIgnoreCase));
        }

        static Assembly LoadFile(string path)
        {
            var name = AssemblyName.GetAssemblyName(path).Name;
            if (!Loaded.TryGetValue(name, out var assembly))
                Loaded[name] = assembly = InProcess(name) ? Assembly.Load(new AssemblyName(name)) : AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(path));
            return assembly;
        }

        static Assembly Load(string name)
        {
            return Resolve(AssemblyLoadContext.Default, new AssemblyName(name)) ?? Assembly.Load(new AssemblyName(name));
        }

        // The runtime asks here for what its .deps.json does not list: the rewritten game, the plugins, and the other
        // files of the data folder and of BepInEx/plugins.
        static Assembly Resolve(AssemblyLoadContext context, AssemblyName name)
        {
            if (Loaded.TryGetValue(name.Name, out var assembly))
                return assembly;
            foreach (var dir in new[] { Paths.ManagedPath, Paths.PluginPath })
            {
                var path = Path.Combine(dir, name.Name + ".dll");
                if (File.Exists(path))
                    return LoadFile(path);
            }
            return null;
        }
    }
}

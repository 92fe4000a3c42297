// Stand-in for the Unity engine (UnityEngine namespace): not the real engine, only the members this project calls.
// Engine is the stand-in's own entry for the host (not a Unity type): it holds the live objects and runs one frame
// at a time: pending Start calls, FixedUpdate, Update, coroutines, LateUpdate, end-of-frame coroutines, the
// destroys of the frame, then time moves on by a fixed step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Engine
    {
        public const float FrameStep = 1f / 60f;

        private static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static readonly List<WeakReference<Object>> assets = new List<WeakReference<Object>>();
        private static readonly List<(Object target, float time)> pendingDestroys = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();

        // The game folder: Application.dataPath is <GameFolder>/<DataFolderName>; the host sets it before it boots
        // (until then game/ under the current directory, as BepInEx's Paths).
        // Setting it starts the session's player log there, as Unity does at its start: the last session's log is
        // kept as Player-prev.log.
        public static string GameFolder
        {
            get => gameFolder;
            set
            {
                gameFolder = value;
                Application.StartPlayerLog();
            }
        }

        private static string gameFolder = Path.Combine(Directory.GetCurrentDirectory(), "game");

        public static string DataFolderName { get; set; } = "Game_Data";

        public static bool QuitRequested { get; private set; }

        // The live game objects, roots and children, in creation order.
        public static IReadOnlyList<GameObject> GameObjects => gameObjects;

        public static IEnumerable<GameObject> RootGameObjects => gameObjects.Where(g => g && g.transform.parent == null);

        private static int mainThread = Environment.CurrentManagedThreadId;

        internal static bool OnMainThread => Environment.CurrentManagedThreadId == mainThread;

        public static void RunFrame()
        {
            mainThread = Environment.CurrentManagedThreadId;
            Application.DeliverQueuedLogs();
            Time.BeginFrame();
            Input.BeginFrame();
            foreach (var b in LiveBehaviours().Where(b => !b.started).ToList())
            {
                if (b && b.isActiveAndEnabled && !b.started)
                {
                    b.started = true;
                    var result = Send(b, "Start");
                    if (result is IEnumerator routine && b && b.gameObject.activeInHierarchy)
                    {
                        Coroutine.Start(b, routine, "Start");
                    }
                }
            }
            var live = LiveBehaviours().ToList();
            CallAll(live, "FixedUpdate");
            CallAll(live, "Update");
            Coroutine.Resume(false);
            CallAll(LiveBehaviours().ToList(), "LateUpdate");
            // The canvases would be drawn here: only their event is raised.
            Canvas.SendWillRenderCanvases();
            Coroutine.Resume(true);
            RunDestroys();
            lock (assets)
            {
                assets.RemoveAll(w => !w.TryGetTarget(out var o) || o.destroyed);
            }
            Time.EndFrame();
        }

        // A prefab: a game object that lives as an asset, outside the scene (no messages, not found by
        // FindObjectsOfType, found by Resources.FindObjectsOfTypeAll); Instantiate makes live copies of it. Its
        // children are made the same way and then parented to it, so that none of them wakes.
        public static GameObject NewPrefab(string name, params Type[] components)
        {
            var go = new GameObject(name) { isPrefab = true };
            foreach (var type in components ?? Type.EmptyTypes)
            {
                go.AddComponent(type);
            }
            return go;
        }

        // Quitting: OnApplicationQuit on every live behaviour and Application.quitting, as when the game closes.
        public static void Quit()
        {
            if (QuitRequested)
            {
                return;
            }
            QuitRequested = true;
            CallAll(LiveBehaviours().ToList(), "OnApplicationQuit");
            Application.RaiseQuitting();
        }

        // A scene change: every root object not kept by DontDestroyOnLoad is destroyed at once.
        public static void UnloadSceneObjects()
        {
            foreach (var root in RootGameObjects.Where(g => !g.dontDestroyOnLoad && !g.isPrefab).ToList())
            {
                root.DestroyNow();
            }
        }

        private static IEnumerable<MonoBehaviour> LiveBehaviours()
        {
            foreach (var go in gameObjects.ToList())
            {
                if (!go || go.pendingActivation || !go.activeInHierarchy)
                {
                    continue;
                }
                foreach (var c in go.components.ToList())
                {
                    if (c is MonoBehaviour b && b.enabledField && b.awoken && !b.destroyed)
                    {
                        yield return b;
                    }
                }
            }
        }

        private static void CallAll(List<MonoBehaviour> behaviours, string message)
        {
            foreach (var b in behaviours)
            {
                if (b.started && b.isActiveAndEnabled && FindMethod(b.GetType(), message, 0) != null)
                {
                    Send(b, message);
                }
            }
        }

        // A message: the parameterless method of that name the object's class (or a base) declares, public or not.
        internal static object Send(Object target, string message)
        {
            var method = FindMethod(target.GetType(), message, 0);
            if (method == null)
            {
                return null;
            }
            try
            {
                return method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        internal static MethodInfo FindMethod(Type type, string name, int parameterCount)
        {
            var key = (type, name, parameterCount);
            if (methods.TryGetValue(key, out var found))
            {
                return found;
            }
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == parameterCount && !m.IsGenericMethodDefinition);
                if (found != null)
                {
                    break;
                }
            }
            methods[key] = found;
            return found;
        }

        internal static void Register(Object o)
        {
            if (!(o is GameObject) && !(o is Component))
            {
                lock (assets)
                {
                    assets.Add(new WeakReference<Object>(o));
                }
            }
        }

        internal static void Unregister(Object o)
        {
            pendingDestroys.RemoveAll(p => ReferenceEquals(p.target, o));
        }

        internal static void AddGameObject(GameObject go) => gameObjects.Add(go);

        internal static void RemoveGameObject(GameObject go) => gameObjects.Remove(go);

        internal static int RootIndex(Transform t) => RootGameObjects.Select(g => g.transform).ToList().IndexOf(t);

        // Finding: game objects, their components (active objects only unless includeInactive), or other objects.
        internal static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            if (type == typeof(GameObject))
            {
                return gameObjects.Where(g => InScene(g) && (includeInactive || g.activeInHierarchy)).ToList();
            }
            var found = new List<Object>();
            if (typeof(Component).IsAssignableFrom(type) || type.IsInterface || type == typeof(Object))
            {
                foreach (var go in gameObjects.Where(g => InScene(g) && (includeInactive || g.activeInHierarchy)).ToList())
                {
                    found.AddRange(go.components.Where(c => c && type.IsInstanceOfType(c)));
                }
            }
            if (!typeof(Component).IsAssignableFrom(type))
            {
                List<WeakReference<Object>> all;
                lock (assets)
                {
                    all = assets.ToList();
                }
                foreach (var w in all)
                {
                    if (w.TryGetTarget(out var o) && o && type.IsInstanceOfType(o))
                    {
                        found.Add(o);
                    }
                }
            }
            return found;
        }

        private static bool InScene(GameObject g) => g && !g.pendingActivation && !g.transform.root.gameObject.isPrefab;

        // Everything of the type, prefabs and other assets included.
        internal static IEnumerable<Object> FindAll(Type type)
        {
            var found = new List<Object>();
            foreach (var go in gameObjects.Where(g => g && !g.pendingActivation).ToList())
            {
                if (type.IsInstanceOfType(go))
                {
                    found.Add(go);
                }
                found.AddRange(go.components.Where(c => c && type.IsInstanceOfType(c)));
            }
            return found.Concat(Find(type, true).Where(o => !(o is GameObject) && !(o is Component))).ToList();
        }

        // Activation: Awake (once) and OnEnable when an object becomes active in the hierarchy, OnDisable when it stops.
        internal static void HierarchyActiveChanged(GameObject go, bool active)
        {
            if (go.pendingActivation)
            {
                return;
            }
            foreach (var c in go.components.ToList())
            {
                if (!c || c.owner != go || go.activeInHierarchy != active)
                {
                    continue;
                }
                if (active)
                {
                    if (!c.awoken)
                    {
                        Awaken(c);
                    }
                    else if (c is Behaviour b && b.enabledField)
                    {
                        Send(b, "OnEnable");
                    }
                }
                else
                {
                    if (c is Behaviour b && b.enabledField && c.awoken)
                    {
                        Send(b, "OnDisable");
                    }
                    if (c is MonoBehaviour m)
                    {
                        m.StopAllCoroutines();
                    }
                }
            }
            foreach (var child in go.transform.children.ToList())
            {
                if (child && child.gameObject.activeSelf && child.parent == go.transform)
                {
                    HierarchyActiveChanged(child.gameObject, active);
                }
            }
        }

        internal static void Awaken(Component c)
        {
            c.awoken = true;
            Send(c, "Awake");
            if (c && c is Behaviour b && b.enabledField && b.gameObject.activeInHierarchy)
            {
                Send(b, "OnEnable");
            }
        }

        internal static void DestroyComponent(Component c, bool wasActive)
        {
            if (c.destroyed)
            {
                return;
            }
            if (c is Behaviour b && wasActive && b.enabledField && b.awoken)
            {
                Send(b, "OnDisable");
            }
            if (c is MonoBehaviour m)
            {
                m.StopAllCoroutines();
            }
            if (c.awoken)
            {
                Send(c, "OnDestroy");
            }
            c.owner?.components.Remove(c);
            c.DestroyObject();
        }

        internal static void ScheduleDestroy(Object o, float delay)
        {
            if (!pendingDestroys.Any(p => ReferenceEquals(p.target, o)))
            {
                pendingDestroys.Add((o, Time.time + Math.Max(0f, delay)));
            }
        }

        private static void RunDestroys()
        {
            foreach (var (target, time) in pendingDestroys.ToList())
            {
                if (time <= Time.time)
                {
                    pendingDestroys.RemoveAll(p => ReferenceEquals(p.target, target));
                    if (target)
                    {
                        target.DestroyNow();
                    }
                }
            }
        }
    }
}

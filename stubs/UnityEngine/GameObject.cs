// Stand-in for UnityEngine.GameObject: not the real engine. A game object holds its components (a Transform first),
// is active or not, and runs its behaviours' messages (Awake, OnEnable, OnDisable, OnDestroy) as Unity does.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        [NonSerialized]
        internal readonly List<Component> components = new List<Component>();

        [NonSerialized]
        private bool active = true;

        [NonSerialized]
        internal bool dontDestroyOnLoad;

        public GameObject()
            : this("New Game Object")
        {
        }

        public GameObject(string name)
            : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var rect = components != null && components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            AttachTransform(rect ? new RectTransform() : new Transform());
            Engine.AddGameObject(this);
            foreach (var type in components ?? Type.EmptyTypes)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        private GameObject(string name, Transform transform)
        {
            this.name = name;
            AttachTransform(transform);
            Engine.AddGameObject(this);
        }

        private void AttachTransform(Transform t)
        {
            t.owner = this;
            t.awoken = true;
            transform = t;
            components.Add(t);
        }

        public Transform transform { get; private set; }

        public GameObject gameObject => this;

        public int layer { get; set; }

        public bool activeSelf => active;

        public bool activeInHierarchy => active && !destroyed && !isPrefab && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        // A prefab (an asset, made by Engine.NewPrefab) is in no scene; its objects are never active in the hierarchy.
        [NonSerialized]
        internal bool isPrefab;

        public SceneManagement.Scene scene
        {
            get
            {
                var root = transform.root.gameObject;
                if (root.isPrefab || destroyed)
                {
                    return default;
                }
                // Every object outside DontDestroyOnLoad is reported in the active scene here.
                // Unity gives the scene the object actually belongs to, which can differ when
                // several scenes are loaded.
                return root.dontDestroyOnLoad ? new SceneManagement.Scene(-1, "DontDestroyOnLoad") : SceneManagement.SceneManager.GetActiveScene();
            }
        }

        public void SetActive(bool value)
        {
            if (active == value || destroyed)
            {
                return;
            }
            var before = activeInHierarchy;
            active = value;
            var after = activeInHierarchy;
            if (before != after)
            {
                Engine.HierarchyActiveChanged(this, after);
            }
        }

        // Components.
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(transform is RectTransform))
                {
                    var rect = new RectTransform();
                    rect.TakeOver(transform);
                    components[0] = rect;
                    rect.owner = this;
                    rect.awoken = true;
                    transform = rect;
                    return rect;
                }
                return transform;
            }
            // Only m_Type0 of each RequireComponent is read here, so a second or third required
            // type is not added. Unity adds every type the attribute names.
            foreach (RequireComponent required in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (required.m_Type0 != null && GetComponent(required.m_Type0) == null)
                {
                    AddComponent(required.m_Type0);
                }
            }
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.owner = this;
            components.Add(component);
            if (activeInHierarchy)
            {
                Engine.Awaken(component);
            }
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && (component as Object);
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component;
        }

        public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();

        public Component[] GetComponents(Type type) => components.Where(c => c && type.IsInstanceOfType(c)).ToArray();

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive) => ComponentsInChildren(type, includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => ComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);

        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => ComponentsInChildren(type, includeInactive).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);

        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);

        public Component GetComponentInParent(Type type, bool includeInactive) => ComponentsInParent(type, includeInactive).FirstOrDefault();

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);

        public T[] GetComponentsInParent<T>(bool includeInactive) => ComponentsInParent(typeof(T), includeInactive).Cast<T>().ToArray();

        public Component[] GetComponentsInParent(Type type, bool includeInactive = false) => ComponentsInParent(type, includeInactive).ToArray();

        private IEnumerable<Component> ComponentsInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                yield break;
            }
            foreach (var c in GetComponents(type))
            {
                yield return c;
            }
            foreach (var child in transform.children.ToList())
            {
                foreach (var c in child.gameObject.ComponentsInChildren(type, includeInactive))
                {
                    yield return c;
                }
            }
        }

        private IEnumerable<Component> ComponentsInParent(Type type, bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    foreach (var c in t.gameObject.GetComponents(type))
                    {
                        yield return c;
                    }
                }
            }
        }

        // Finding by name: active root objects and their descendants; a path "a/b" goes down from a root.
        public static GameObject Find(string name)
        {
            var parts = name.Split('/');
            foreach (var root in Engine.GameObjects.Where(g => g && g.transform.parent == null && g.activeInHierarchy).ToList())
            {
                if (parts.Length > 1)
                {
                    if (root.name == parts[0])
                    {
                        var found = root.transform.Find(string.Join("/", parts.Skip(1)));
                        if (found != null && found.gameObject.activeInHierarchy)
                        {
                            return found.gameObject;
                        }
                    }
                    continue;
                }
                var match = root.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == name);
                if (match != null)
                {
                    return match.gameObject;
                }
            }
            return null;
        }

        // Copying for Instantiate: the objects of the hierarchy are made inactive-free of messages; ActivateCopy runs them.
        internal GameObject CopyHierarchy(Dictionary<Object, Object> map)
        {
            var t = (Transform)Activator.CreateInstance(transform.GetType(), true);
            t.CopyPlacement(transform);
            var copy = new GameObject(name, t) { active = active, layer = layer };
            copy.pendingActivation = true;
            map[this] = copy;
            map[transform] = t;
            foreach (var c in components.Skip(1).Where(c => c))
            {
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.owner = copy;
                if (c is Behaviour b)
                {
                    ((Behaviour)cc).enabledField = b.enabledField;
                }
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in transform.children.Where(c => c))
            {
                var childCopy = child.gameObject.CopyHierarchy(map);
                childCopy.transform.parentTransform = t;
                t.children.Add(childCopy.transform);
            }
            return copy;
        }

        [NonSerialized]
        internal bool pendingActivation;

        internal void ActivateCopy()
        {
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.pendingActivation = false;
            }
            if (activeInHierarchy)
            {
                Engine.HierarchyActiveChanged(this, true);
            }
        }

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }
            var wasActive = activeInHierarchy;
            foreach (var child in transform.children.ToList())
            {
                child.gameObject.DestroyNow();
            }
            foreach (var c in components.Skip(1).ToList())
            {
                Engine.DestroyComponent(c, wasActive);
            }
            transform.parentTransform?.children.Remove(transform);
            transform.parentTransform = null;
            transform.DestroyObject();
            base.DestroyNow();
            Engine.RemoveGameObject(this);
        }
    }
}

// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour: not the real engine. A behaviour's messages
// (Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy, ...) are the methods, public or
// private, that its class declares; the frame loop (Engine) calls them by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Component : Object
    {
        [NonSerialized]
        internal GameObject owner;

        [NonSerialized]
        internal bool awoken;

        public GameObject gameObject => owner;

        public Transform transform => owner?.transform;

        public override string name
        {
            get => owner != null ? owner.name : base.name;
            set
            {
                if (owner != null)
                {
                    owner.name = value;
                }
            }
        }

        public T GetComponent<T>() => owner.GetComponent<T>();

        public Component GetComponent(Type type) => owner.GetComponent(type);

        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);

        public T[] GetComponents<T>() => owner.GetComponents<T>();

        public Component[] GetComponents(Type type) => owner.GetComponents(type);

        public void GetComponents<T>(List<T> results) => owner.GetComponents(results);

        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);

        public Component GetComponentInChildren(Type t) => owner.GetComponentInChildren(t);

        public Component GetComponentInChildren(Type t, bool includeInactive) => owner.GetComponentInChildren(t, includeInactive);

        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(List<T> results) => owner.GetComponentsInChildren(results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => owner.GetComponentsInChildren(includeInactive, result);

        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false) => owner.GetComponentsInChildren(t, includeInactive);

        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();

        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);

        public Component GetComponentInParent(Type t) => owner.GetComponentInParent(t);

        public T[] GetComponentsInParent<T>() => owner.GetComponentsInParent<T>();

        public T[] GetComponentsInParent<T>(bool includeInactive) => owner.GetComponentsInParent<T>(includeInactive);

        public Component[] GetComponentsInParent(Type t, bool includeInactive = false) => owner.GetComponentsInParent(t, includeInactive);

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }
            // Destroying a Transform here destroys its whole game object. Unity instead refuses:
            // it logs an error that the Transform component can't be destroyed and leaves the
            // object in place.
            if (this is Transform)
            {
                owner?.DestroyNow();
                return;
            }
            Engine.DestroyComponent(this, owner != null && owner.activeInHierarchy);
        }

        internal void DestroyObject() => base.DestroyNow();
    }

    public partial class Behaviour : Component
    {
        [NonSerialized]
        internal bool enabledField = true;

        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value)
                {
                    return;
                }
                enabledField = value;
                if (owner != null && owner.activeInHierarchy && awoken && !destroyed && !owner.pendingActivation)
                {
                    Engine.Send(this, value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => enabledField && !destroyed && owner != null && owner.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        [NonSerialized]
        internal bool started;

        [NonSerialized]
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (owner == null || !owner.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutine.Start(this, routine, null);
        }

        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);

        public Coroutine StartCoroutine(string methodName, object value)
        {
            // Unlike the IEnumerator overload, this one does not check that the game object is
            // active. Unity refuses to start a coroutine on an inactive object through either
            // overload.
            var method = Engine.FindMethod(GetType(), methodName, value == null ? 0 : 1);
            var routine = (IEnumerator)method.Invoke(this, value == null ? null : new[] { value });
            return Coroutine.Start(this, routine, methodName);
        }

        public void StopCoroutine(Coroutine routine)
        {
            routine?.Stop();
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var c in coroutines.Where(c => c.Root == routine).ToList())
            {
                c.Stop();
            }
        }

        public void StopCoroutine(string methodName)
        {
            foreach (var c in coroutines.Where(c => c.MethodName == methodName).ToList())
            {
                c.Stop();
            }
        }

        public void StopAllCoroutines()
        {
            foreach (var c in coroutines.ToList())
            {
                c.Stop();
            }
        }

    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var o = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.Send(o, "Awake");
            Engine.Send(o, "OnEnable");
            return o;
        }
    }
}

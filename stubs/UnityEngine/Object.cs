// Stand-in for UnityEngine.Object (the base of every engine object): not the real engine. Objects live in this
// process; one that is destroyed compares equal to null, as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        private static int nextInstanceId;

        [NonSerialized]
        private readonly int instanceId;

        [NonSerialized]
        internal bool destroyed;

        [NonSerialized]
        private string objectName = string.Empty;

        public Object()
        {
            instanceId = --nextInstanceId;
            Engine.Register(this);
        }

        public virtual string name
        {
            get => objectName;
            set => objectName = value ?? string.Empty;
        }

        public int GetInstanceID() => instanceId;

        public override int GetHashCode() => instanceId;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);

        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

        internal static bool IsAlive(Object o) => (object)o != null && !o.destroyed;

        public static bool operator ==(Object x, Object y)
        {
            var xAlive = IsAlive(x);
            var yAlive = IsAlive(y);
            if (!xAlive || !yAlive)
            {
                return !xAlive && !yAlive && ((object)x == null || (object)y == null || ReferenceEquals(x, y));
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => IsAlive(exists);

        // Destroying: a component or game object goes at the end of the frame; DestroyImmediate at once.
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj))
            {
                return;
            }
            Engine.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// The allowDestroyingAssets flag is ignored here, so any live object is destroyed at once.
        /// Unity refuses to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsAlive(obj))
            {
                obj.DestroyNow();
            }
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
            Engine.Unregister(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go)
            {
                // This stub marks the root of whatever object it is given. Unity only warns when
                // the target is not a root object or a component on one, and leaves it to be
                // unloaded.
                go.transform.root.gameObject.dontDestroyOnLoad = true;
            }
        }

        // Finding: active, enabled objects only unless includeInactive.
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>(false).FirstOrDefault();

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();

        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type, false).FirstOrDefault();

        public static Object FindObjectOfType(Type type, bool includeInactive) => FindObjectsOfType(type, includeInactive).FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();

        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);

        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Engine.Find(type, includeInactive).ToArray();

        // Instantiating: a game object is copied with its children and components; each component's serialized
        // fields are copied shallowly, and references into the copied hierarchy point at the copies.
        public static Object Instantiate(Object original) => Clone(original, null, false, null);

        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null);

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace, null);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, (position, rotation));

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, true, (position, rotation));

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, (position, rotation));

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, (position, rotation));

        private static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3, Quaternion)? place)
        {
            if (!IsAlive(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            var sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo is null)
            {
                // An object that is neither a game object nor a component is copied memberwise.
                // Its lists and class fields therefore stay shared with the original, whereas
                // Unity copies its serialized data into new ones.
                var copy = (Object)original.MemberwiseCloneObject();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = sourceGo.CopyHierarchy(map);
            root.name = sourceGo.name + "(Clone)";
            foreach (var pair in map.ToList())
            {
                if (pair.Key is Component from && pair.Value is Component to && !(from is Transform))
                {
                    CopyFields(from, to, map);
                }
            }
            if (sourceGo.transform.parent != null && (parent == null || worldPositionStays))
            {
                root.transform.position = sourceGo.transform.position;
                root.transform.rotation = sourceGo.transform.rotation;
            }
            if (parent != null)
            {
                root.transform.SetParent(parent, worldPositionStays);
            }
            if (place.HasValue)
            {
                root.transform.position = place.Value.Item1;
                root.transform.rotation = place.Value.Item2;
            }
            root.ActivateCopy();
            return original is GameObject ? root : map[original];
        }

        private object MemberwiseCloneObject()
        {
            var copy = (Object)MemberwiseClone();
            typeof(Object).GetField(nameof(instanceId), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, --nextInstanceId);
            Engine.Register(copy);
            return copy;
        }

        // Unity's rules: public fields and [SerializeField] ones (every field of the engine's own types), not
        // [NonSerialized], readonly or delegate fields. A reference to an object of the copied hierarchy points at its
        // copy; arrays, lists, [Serializable] classes and the engine's own classes (such as UnityEvent) are copied (to a
        // depth of 10); dictionaries and sets are left
        // as the copy's constructor made them; other references are shared.
        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth = 0)
        {
            for (var type = from.GetType(); type != null && type != typeof(Object) && type != typeof(object); type = type.BaseType)
            {
                var engineType = type.Assembly == typeof(Object).Assembly;
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
#pragma warning disable SYSLIB0050 // [NonSerialized] is how a field says Unity does not copy it
                    if ((field.Attributes & FieldAttributes.NotSerialized) != 0 || field.IsInitOnly || typeof(Delegate).IsAssignableFrom(field.FieldType))
#pragma warning restore SYSLIB0050
                    {
                        continue;
                    }
                    if (!engineType && !field.IsPublic && field.GetCustomAttribute<SerializeField>() == null)
                    {
                        continue;
                    }
                    var value = Remap(field.GetValue(from), map, depth);
                    if (value != NotCopied)
                    {
                        field.SetValue(to, value);
                    }
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var copy) ? copy : o;
                case string _:
                    return value;
                case Delegate call when call.Target is Object target && map.TryGetValue(target, out var newTarget) && !call.Method.IsStatic:
                    return Delegate.CreateDelegate(call.GetType(), newTarget, call.Method);
                case Array array when array.Rank == 1 && depth < 10:
                    var newArray = (Array)array.Clone();
                    for (var i = 0; i < newArray.Length; i++)
                    {
                        newArray.SetValue(Remap(array.GetValue(i), map, depth + 1), i);
                    }
                    return newArray;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>) && depth < 10:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list)
                    {
                        newList.Add(Remap(item, map, depth + 1));
                    }
                    return newList;
                case IEnumerable _ when value.GetType().IsClass && value.GetType().Assembly == typeof(object).Assembly:
                    return NotCopied; // dictionaries, sets, queues: Unity does not copy them; the copy keeps its own
                default:
                    var type = value.GetType();
#pragma warning disable SYSLIB0050 // a [Serializable] class is copied with its object, as Unity does
                    var serialized = type.IsSerializable || type.Assembly == typeof(Object).Assembly;
#pragma warning restore SYSLIB0050
                    // A struct value is returned as it is. Object references inside a
                    // [Serializable] struct therefore keep pointing at the originals, where Unity
                    // would point them at the copies.
                    if (!type.IsClass || !serialized || type.Assembly == typeof(object).Assembly || depth >= 10 || value is Delegate)
                    {
                        return value;
                    }
                    // A new one from its constructor, so that the fields Unity does not copy are the constructor's.
                    var clone = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                        ? Activator.CreateInstance(type, true)
                        : MemberwiseCloneMethod.Invoke(value, null);
                    CopyFields(value, clone, map, depth + 1);
                    return clone;
            }
        }

        private static readonly object NotCopied = new object();

        private static readonly MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    }
}

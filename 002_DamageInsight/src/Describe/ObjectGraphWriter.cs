using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Characters;
using Characters.Gear.Weapons;
using DamageInsight.Recording;
using UnityEngine;

namespace DamageInsight.Describe
{
    /// <summary>
    /// Writes a prefab as JSON text for GearDoc and GearAnalyzer: the object hierarchy, each
    /// object's components and every field of them, nested objects and lists included.
    /// Prefabs it refers to outside the hierarchy (projectiles, effects) are written in place,
    /// once each; characters it refers to (summons) and other skulls (transformations) are only
    /// named and listed, for the caller to analyse on their own.
    ///
    /// {"category":..,"name":..,"root":OBJECT}
    /// OBJECT = {"name":..,"path":..,"components":[{"$type":..,field:value,..}],"children":[OBJECT,..]}
    /// a value: a number, string (enums by name), bool, null, list, nested {"$type":..,..},
    /// {"prefab":OBJECT}, {"character":name}, {"weapon":name}, {"ref":path} or {"asset":name}.
    /// </summary>
    public sealed class ObjectGraphWriter
    {
        /// <summary>Nesting of plain objects inside a component before the writer stops.</summary>
        public const int MaxDepth = 8;
        /// <summary>Elements of one list written; the rest are left out.</summary>
        public const int MaxItems = 64;
        /// <summary>Outside prefabs written in place per document.</summary>
        public const int MaxPrefabs = 64;
        /// <summary>Objects written in all: a reference into a whole scene stops here.</summary>
        public const int MaxObjects = 2000;
        /// <summary>Values written in all: a field leading into the running game's own objects stops here.</summary>
        public const int MaxValues = 100000;

        private readonly StringBuilder _sb = new StringBuilder();
        private readonly HashSet<GameObject> _inside = new HashSet<GameObject>();
        private readonly HashSet<GameObject> _expanded = new HashSet<GameObject>();
        private readonly HashSet<object> _seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
        private readonly List<Character> _characters = new List<Character>();
        private readonly List<(GameObject, string)> _weapons = new List<(GameObject, string)>();
        private readonly List<string> _where = new List<string>();
        private int _objects, _values;

        public string Result => _sb.ToString();

        /// <summary>Characters the prefab refers to outside itself: its summons.</summary>
        public IEnumerable<Character> ReferencedCharacters => _characters;

        /// <summary>Other skulls the prefab refers to, with the path that led there ("…/Swap/…" for a swap's).</summary>
        public IEnumerable<(GameObject, string)> ReferencedWeapons => _weapons;

        public void WriteRoot(GameObject root, Dictionary<string, string> meta)
        {
            Collect(root);
            Begin(meta);
            _sb.Append(",\"root\":");
            WriteGameObject(root, "");
            _sb.Append('}');
        }

        /// <summary>A plain object (not a prefab), such as a game resource entry, written by its fields.</summary>
        public void WriteObject(object root, Dictionary<string, string> meta)
        {
            Begin(meta);
            _sb.Append(",\"root\":{\"name\":").Append(LogJson.Quote(root?.GetType().Name ?? "")).Append(",\"path\":\"\",\"components\":[");
            WriteValue(root, 0);
            _sb.Append("],\"children\":[]}}");
        }

        private void Begin(Dictionary<string, string> meta)
        {
            _sb.Append('{');
            bool first = true;
            foreach (KeyValuePair<string, string> pair in meta ?? new Dictionary<string, string>())
            {
                if (!first) _sb.Append(',');
                first = false;
                _sb.Append(LogJson.Quote(pair.Key)).Append(':').Append(LogJson.Quote(pair.Value));
            }
            if (first) _sb.Append("\"category\":\"\"");
        }

        private void Collect(GameObject go)
        {
            if (go == null || !_inside.Add(go)) return;
            foreach (Transform child in go.transform) Collect(child.gameObject);
        }

        private void WriteGameObject(GameObject go, string parentPath)
        {
            string path = parentPath.Length > 0 ? parentPath + "/" + go.name : go.name;
            _objects++;
            _where.Add(go.name);
            _sb.Append("{\"name\":").Append(LogJson.Quote(go.name)).Append(",\"path\":").Append(LogJson.Quote(path)).Append(",\"components\":[");
            bool first = true;
            foreach (Component component in go.GetComponents<Component>())
            {
                // Unity's own parts (transforms, renderers, colliders) carry no gear numbers.
                if (component == null || component.GetType().Assembly == typeof(UnityEngine.Object).Assembly) continue;
                if (!first) _sb.Append(',');
                first = false;
                WriteFields(component, 0);
            }
            _sb.Append("],\"children\":[");
            first = true;
            foreach (Transform child in go.transform)
            {
                if (_objects >= MaxObjects) break;
                if (!first) _sb.Append(',');
                first = false;
                WriteGameObject(child.gameObject, path);
            }
            _sb.Append("]}");
            _where.RemoveAt(_where.Count - 1);
        }

        /// <summary>{"$type":..,field:value,..} for every instance field the object's own types declare.</summary>
        private void WriteFields(object o, int depth)
        {
            Type type = o.GetType();
            _sb.Append("{\"$type\":").Append(LogJson.Quote(type.Name));
            foreach (FieldInfo field in FieldsOf(type))
            {
                object value;
                try { value = field.GetValue(o); }
                catch (Exception) { continue; }
                if (value == null || value is Delegate || value is Type || value is MemberInfo) continue;
                _sb.Append(',').Append(LogJson.Quote(FieldName(field.Name))).Append(':');
                _where.Add(field.Name);
                WriteValue(value, depth + 1);
                _where.RemoveAt(_where.Count - 1);
            }
            _sb.Append('}');
        }

        private static readonly Dictionary<Type, List<FieldInfo>> Fields = new Dictionary<Type, List<FieldInfo>>();

        /// <summary>
        /// Fields down the type's bases. A class stops at Unity's own bases; a Unity value type
        /// (a vector, a colour) gives its public fields.
        /// </summary>
        private static List<FieldInfo> FieldsOf(Type type)
        {
            if (Fields.TryGetValue(type, out List<FieldInfo> known)) return known;
            var list = new List<FieldInfo>();
            Assembly unity = typeof(UnityEngine.Object).Assembly;
            if (type.IsValueType && type.Assembly == unity)
                list.AddRange(type.GetFields(BindingFlags.Instance | BindingFlags.Public));
            else
                for (Type t = type; t != null && t != typeof(object) && t.Assembly != unity; t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            Fields[type] = list;
            return list;
        }

        /// <summary>An auto-property's backing field is written under the property's name.</summary>
        private static string FieldName(string name)
        {
            int open = name.IndexOf('<'), close = name.IndexOf('>');
            return open == 0 && close > 1 ? name.Substring(1, close - 1) : name;
        }

        private void WriteValue(object value, int depth)
        {
            if (++_values > MaxValues) value = null;
            switch (value)
            {
                case null: _sb.Append("null"); return;
                case string s: _sb.Append(LogJson.Quote(s)); return;
                case bool b: _sb.Append(b ? "true" : "false"); return;
                case Enum e: _sb.Append(LogJson.Quote(e.ToString())); return;
                case GameObject go: WriteUnity(go, go, depth); return;
                case Component c: WriteUnity(c.gameObject, c, depth); return;
                case UnityEngine.Object asset: _sb.Append("{\"asset\":").Append(LogJson.Quote(asset != null ? asset.name : "")).Append('}'); return;
            }
            if (value is IConvertible convertible && value.GetType().IsPrimitive)
            {
                double d = convertible.ToDouble(CultureInfo.InvariantCulture);
                _sb.Append(double.IsNaN(d) || double.IsInfinity(d) ? "null" : d.ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            if (depth > MaxDepth || (!value.GetType().IsValueType && !_seen.Add(value))) { _sb.Append("null"); return; }
            if (value is IDictionary dictionary)
            {
                _sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry entry in dictionary)
                {
                    if (!first) _sb.Append(',');
                    first = false;
                    _sb.Append(LogJson.Quote(Convert.ToString(entry.Key, CultureInfo.InvariantCulture))).Append(':');
                    WriteValue(entry.Value, depth + 1);
                }
                _sb.Append('}');
                return;
            }
            if (value is IEnumerable list)
            {
                _sb.Append('[');
                int n = 0;
                foreach (object item in list)
                {
                    if (n == MaxItems) break;
                    if (n++ > 0) _sb.Append(',');
                    _where.Add("[" + (n - 1) + "]");
                    WriteValue(item, depth + 1);
                    _where.RemoveAt(_where.Count - 1);
                }
                _sb.Append(']');
                return;
            }
            WriteFields(value, depth);
        }

        /// <summary>
        /// A reference to a GameObject or component: inside the hierarchy by its path; a character
        /// or another skull by name (and listed); any other prefab written in place once.
        /// </summary>
        private void WriteUnity(GameObject go, UnityEngine.Object what, int depth)
        {
            if (go == null) { _sb.Append("null"); return; }
            if (_inside.Contains(go))
            {
                _sb.Append("{\"ref\":").Append(LogJson.Quote(go.name)).Append('}');
                return;
            }
            Character character = what as Character ?? go.GetComponent<Character>();
            if (character != null)
            {
                if (!_characters.Contains(character)) _characters.Add(character);
                _sb.Append("{\"character\":").Append(LogJson.Quote(go.name)).Append('}');
                return;
            }
            if (go.GetComponent<Weapon>() != null)
            {
                if (!_weapons.Any(w => w.Item1 == go)) _weapons.Add((go, string.Join("/", _where)));
                _sb.Append("{\"weapon\":").Append(LogJson.Quote(go.name)).Append('}');
                return;
            }
            if (_expanded.Count >= MaxPrefabs || _objects >= MaxObjects || depth > MaxDepth || !_expanded.Add(go))
            {
                _sb.Append("{\"asset\":").Append(LogJson.Quote(go.name)).Append('}');
                return;
            }
            // Its children count as its own while it is written, so it may refer to them by path.
            Collect(go);
            _sb.Append("{\"prefab\":");
            WriteGameObject(go, "");
            _sb.Append('}');
        }
    }
}

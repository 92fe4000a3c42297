using System;
using System.Collections.Generic;
using System.Reflection;
using BehaviorDesigner.Runtime;
using Characters;
using Characters.AI;
using UnityEngine;

namespace DamageInsight.Coop;

/// <summary>
/// Replicates the boss's pivot Transforms: every Transform field of its AI controller and every shared Transform variable of its
/// behaviour trees. Each one is sent as an offset from where the boss stands, and only once it has moved.
/// </summary>
internal static class BossMarkers
{
    /// <summary>At most this many markers per message.</summary>
    private const int Max = 16;
    /// <summary>Squared local movement below which a pivot is not sent again.</summary>
    private const float MovedSqr = 0.0004f;
    private static readonly Dictionary<Type, FieldInfo[]> FieldsOf = new();
    private static readonly Dictionary<(Character, int), Vector2> Sent = new();
    private static readonly Dictionary<Character, Point[]> PointsCache = new();

    public static void Clear()
    {
        // Pivots belong to the behaviour assets on a character that may be destroyed and re-instantiated under the same instance id
        // between two dungeons.
        PointsCache.Clear();
        Sent.Clear();
    }

    /// <summary>Host side. <see cref="EnemyMarker.Index"/> is the pivot's position in <see cref="PointsOf"/>, which orders only on names, so both ends build the same list.</summary>
    public static List<EnemyMarker> Changed(Character enemy, Vector2 origin)
    {
        var points = PointsOf(enemy);
        if (points.Length == 0) return null;

        List<EnemyMarker> list = null;
        // Index travels as a byte, so only the first 255 pivots can ever be sent.
        for (int index = 0; index < points.Length && index < 255; index++)
        {
            var value = Get(points[index]);
            // Both ends skip the boss's own Transform, its ancestors and pivots under another
            // character, so these are never sent or moved.
            if (value == null || NotItsOwn(enemy, value)) continue;

            var local = (Vector2)value.localPosition;
            // The first sighting only records a baseline and sends nothing, so a pivot goes out
            // only after it moves away from where it was first seen.
            if (!Sent.TryGetValue((enemy, index), out var was)) { Sent[(enemy, index)] = local; continue; }
            // The comparison uses local position, so a pivot carried along by a moving parent is
            // not resent. MovedSqr 0.0004 is a move of 0.02 units.
            if ((was - local).sqrMagnitude < MovedSqr) continue;
            Sent[(enemy, index)] = local;

            // Sent as an offset from where the boss stands; Apply adds it back.
            var offset = (Vector2)value.position - origin;
            list ??= new List<EnemyMarker>(4);
            list.Add(new EnemyMarker { Index = (byte)index, X = offset.x, Y = offset.y });
            // Pivots past the cap are not examined and keep their old baseline, so their moves go
            // out in a later message.
            if (list.Count >= Max) break;
        }

        // Returns null, not an empty list, when nothing moved.
        return list;
    }

    public static int Apply(Character enemy, List<EnemyMarker> markers, Vector2 origin)
    {
        if (markers == null || markers.Count == 0) return 0;

        var points = PointsOf(enemy);
        int applied = 0;
        foreach (var marker in markers)
        {
            // An index the client's list does not have is ignored.
            var value = marker.Index < points.Length ? Get(points[marker.Index]) : null;
            if (value == null || NotItsOwn(enemy, value)) continue;

            // The pivot keeps its own z. Only x and y are relayed.
            value.position = new Vector3(origin.x + marker.X, origin.y + marker.Y, value.position.z);
            applied++;
        }

        return applied;
    }

    /// <summary>
    /// A tree variable takes precedence. A field point reads its field from its owner.
    /// </summary>
    private static Transform Get(Point pivot) =>
        pivot.Variable != null ? pivot.Variable.Value : pivot.Field?.GetValue(pivot.Owner) as Transform;

    /// <summary>The controller's Transform fields followed by the shared Transform variables of every behaviour tree, each group in name order.</summary>
    private static Point[] PointsOf(Character enemy)
    {
        if (enemy == null) return Array.Empty<Point>();
        if (PointsCache.TryGetValue(enemy, out var cached)) return cached;
        // Past enough distinct bosses, start over.
        if (PointsCache.Count > 2000) PointsCache.Clear();

        var list = new List<Point>();

        // Every Transform field of the controller.
        var controller = enemy.GetComponentInChildren<AIController>(true) ?? enemy.GetComponentInParent<AIController>();
        if (controller != null) foreach (var field in Fields(controller.GetType())) list.Add(new Point(controller, field));

        // The shared Transform variables of every behaviour tree.
        try
        {
            var behaviors = new List<Behavior>(enemy.GetComponentsInChildren<Behavior>(true));
            var root = enemy.GetComponentInParent<Enemy>();
            // Enemy.behaviors may name trees outside the character's children. Each joins the list
            // once.
            if (root?.behaviors != null) foreach (var behavior in root.behaviors) if (behavior != null && !behaviors.Contains(behavior)) behaviors.Add(behavior);
            // Sorting by path and behaviour name makes the order independent of the order
            // components are returned in. Host and client need that to agree on indices.
            behaviors.Sort((a, b) => string.CompareOrdinal(TreePath(a, enemy), TreePath(b, enemy)));

            foreach (var behavior in behaviors)
            {
                var all = behavior.GetAllVariables();
                if (all == null) continue;
                var variables = new List<SharedTransform>();
                foreach (var variable in all) if (variable is SharedTransform pivot) variables.Add(pivot);
                variables.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
                foreach (var variable in variables) list.Add(new Point(variable));
            }
        }
        catch (Exception) { }

        // The list is cached even when empty, until Clear.
        return PointsCache[enemy] = list.ToArray();
    }

    /// <summary>The tree's path below the character's root plus its behaviour name, a sort key both ends agree on.</summary>
    private static string TreePath(Behavior tree, Character enemy)
    {
        var root = enemy.transform.root;
        var segments = new List<string>();
        for (var node = tree.transform; node != null && node != root; node = node.parent) segments.Add(node.name);
        segments.Reverse();
        return string.Join("/", segments) + "#" + tree.BehaviorName;
    }

    /// <summary>Every declared <see cref="Transform"/> field down to but not including <see cref="AIController"/> or <see cref="MonoBehaviour"/>.</summary>
    private static FieldInfo[] Fields(Type type)
    {
        if (FieldsOf.TryGetValue(type, out var cached)) return cached;
        var fields = new List<FieldInfo>();
        // The walk starts at the most derived type, so a subclass's fields come before its bases'
        // fields, each level sorted on its own.
        for (var current = type; current != null && current != typeof(AIController) && current != typeof(MonoBehaviour); current = current.BaseType)
        {
            var declared = current.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            Array.Sort(declared, (a, b) => string.CompareOrdinal(a.Name, b.Name));
            // Only fields typed exactly Transform match. A RectTransform field does not.
            foreach (var field in declared) if (field.FieldType == typeof(Transform)) fields.Add(field);
        }

        return FieldsOf[type] = fields.ToArray();
    }

    /// <summary>True for the boss's own Transform or any of its ancestors, and for a Transform under another character.</summary>
    private static bool NotItsOwn(Character enemy, Transform transform)
    {
        for (var parent = enemy.transform; parent != null; parent = parent.parent) if (parent == transform) return true;
        var other = transform.GetComponentInParent<Character>();
        return other != null && other != enemy;
    }

    private readonly struct Point
    {
        public readonly object Owner;
        public readonly FieldInfo Field;
        public readonly SharedTransform Variable;

        public Point(object owner, FieldInfo field)
        {
            Owner = owner;
            Field = field;
            Variable = null;
        }

        public Point(SharedTransform variable)
        {
            Owner = null;
            Field = null;
            Variable = variable;
        }
    }
}

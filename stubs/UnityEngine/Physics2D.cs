// Stand-in for Unity's 2D colliders and queries (Collider2D, BoxCollider2D, CircleCollider2D, Rigidbody2D, Physics2D,
// RaycastHit2D, ColliderDistance2D, ContactFilter2D, LayerMask): not the real engine. No physics is simulated:
// a collider is an axis-aligned box around its object, and the queries test those boxes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }

        public Vector2 offset { get; set; }

        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();

        // The box in world space; a plain collider is a point at its object.
        public virtual Bounds bounds => new Bounds(Center, Vector3.zero);

        protected Vector3 Center
        {
            get
            {
                var scale = transform.lossyScale;
                return transform.position + new Vector3(offset.x * scale.x, offset.y * scale.y, 0f);
            }
        }

        public bool OverlapPoint(Vector2 point)
        {
            var b = bounds;
            return point.x >= b.min.x && point.x <= b.max.x && point.y >= b.min.y && point.y <= b.max.y;
        }

        public Vector2 ClosestPoint(Vector2 position)
        {
            var b = bounds;
            return new Vector2(Mathf.Clamp(position.x, b.min.x, b.max.x), Mathf.Clamp(position.y, b.min.y, b.max.y));
        }

        public bool IsTouching(Collider2D collider) => Physics2D.Overlaps(this, collider);

        public int OverlapCollider(ContactFilter2D contactFilter, Collider2D[] results)
        {
            var found = Physics2D.Colliders(contactFilter).Where(c => c != this && Physics2D.Overlaps(this, c)).Take(results.Length).ToArray();
            Array.Copy(found, results, found.Length);
            return found.Length;
        }

        public int OverlapCollider(ContactFilter2D contactFilter, List<Collider2D> results)
        {
            results.Clear();
            results.AddRange(Physics2D.Colliders(contactFilter).Where(c => c != this && Physics2D.Overlaps(this, c)));
            return results.Count;
        }

        public ColliderDistance2D Distance(Collider2D collider) => Physics2D.Distance(this, collider);
    }

    public partial class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;

        public override Bounds bounds
        {
            get
            {
                var scale = transform.lossyScale;
                return new Bounds(Center, new Vector3(Math.Abs(size.x * scale.x), Math.Abs(size.y * scale.y), 0f));
            }
        }
    }

    public partial class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;

        public override Bounds bounds
        {
            get
            {
                var scale = transform.lossyScale;
                var d = 2f * radius * Math.Max(Math.Abs(scale.x), Math.Abs(scale.y));
                return new Bounds(Center, new Vector3(d, d, 0f));
            }
        }
    }

    public partial class PolygonCollider2D : Collider2D
    {
        public Vector2[] points { get; set; } = Array.Empty<Vector2>();

        public override Bounds bounds
        {
            get
            {
                if (points.Length == 0)
                {
                    return base.bounds;
                }
                var b = new Bounds(transform.TransformPoint(points[0] + offset), Vector3.zero);
                foreach (var p in points)
                {
                    b.Encapsulate(transform.TransformPoint(p + offset));
                }
                return b;
            }
        }
    }

    public enum RigidbodyType2D
    {
        Dynamic,
        Kinematic,
        Static
    }

    public partial class Rigidbody2D : Component
    {
        public Vector2 velocity { get; set; }

        public float gravityScale { get; set; } = 1f;

        public RigidbodyType2D bodyType { get; set; }

        public bool simulated { get; set; } = true;

        public bool isKinematic
        {
            get => bodyType == RigidbodyType2D.Kinematic;
            set => bodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic;
        }

        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }

        public void MovePosition(Vector2 position) => this.position = position;
    }

    [Serializable]
    public partial struct LayerMask
    {
        private static readonly string[] names = new string[32];

        static LayerMask()
        {
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
        }

        private int m_Mask;

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        // A layer name not known yet takes the next free user layer (8 and up), so the game's layer names resolve.
        public static int NameToLayer(string layerName)
        {
            lock (names)
            {
                var index = Array.IndexOf(names, layerName);
                if (index >= 0)
                {
                    return index;
                }
                for (var i = 8; i < 32; i++)
                {
                    if (names[i] == null)
                    {
                        names[i] = layerName;
                        return i;
                    }
                }
                return -1;
            }
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? string.Empty : string.Empty;

        public static int GetMask(params string[] layerNames)
        {
            var mask = 0;
            foreach (var n in layerNames)
            {
                var layer = NameToLayer(n);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    [Serializable]
    public partial struct ContactFilter2D
    {
        public bool useTriggers;
        public bool useLayerMask;
        public LayerMask layerMask;

        public ContactFilter2D NoFilter()
        {
            useTriggers = true;
            useLayerMask = false;
            layerMask = -1;
            return this;
        }

        public void SetLayerMask(LayerMask layerMask)
        {
            this.layerMask = layerMask;
            useLayerMask = true;
        }

        public void ClearLayerMask() => useLayerMask = false;

        public bool IsFilteringLayerMask(GameObject obj) => useLayerMask && (layerMask & (1 << obj.layer)) == 0;
    }

    public partial struct RaycastHit2D
    {
        public Collider2D collider { get; set; }

        public Vector2 point { get; set; }

        public Vector2 normal { get; set; }

        public float distance { get; set; }

        public float fraction { get; set; }

        public Transform transform => collider != null ? collider.transform : null;

        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public partial struct ColliderDistance2D
    {
        public float distance { get; set; }

        public bool isOverlapped => distance < 0f;

        public bool isValid { get; set; }

        public Vector2 pointA { get; set; }

        public Vector2 pointB { get; set; }

        public Vector2 normal { get; set; }
    }

    public static partial class Physics2D
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);

        public static bool queriesHitTriggers { get; set; } = true;

        public static void SyncTransforms()
        {
        }

        internal static IEnumerable<Collider2D> Colliders(ContactFilter2D filter)
        {
            return Object.FindObjectsOfType<Collider2D>().Where(c => c.enabled && (filter.useTriggers || !c.isTrigger) && !filter.IsFilteringLayerMask(c.gameObject));
        }

        private static IEnumerable<Collider2D> Colliders(int layerMask)
        {
            var filter = new ContactFilter2D { useTriggers = queriesHitTriggers };
            filter.SetLayerMask(layerMask);
            return Colliders(filter);
        }

        internal static bool Overlaps(Collider2D a, Collider2D b)
        {
            var x = a.bounds;
            var y = b.bounds;
            return x.min.x <= y.max.x && x.max.x >= y.min.x && x.min.y <= y.max.y && x.max.y >= y.min.y;
        }

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius) => OverlapCircleAll(point, radius, DefaultRaycastLayers);

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask)
        {
            return Colliders(layerMask).Where(c => (c.ClosestPoint(point) - point).sqrMagnitude <= radius * radius).ToArray();
        }

        public static Collider2D OverlapCircle(Vector2 point, float radius, int layerMask) => OverlapCircleAll(point, radius, layerMask).FirstOrDefault();

        public static Collider2D OverlapPoint(Vector2 point, int layerMask) => Colliders(layerMask).FirstOrDefault(c => c.OverlapPoint(point));

        public static Collider2D OverlapBox(Vector2 point, Vector2 size, float angle, int layerMask)
        {
            var box = new Bounds(point, size);
            return Colliders(layerMask).FirstOrDefault(c => c.bounds.min.x <= box.max.x && c.bounds.max.x >= box.min.x && c.bounds.min.y <= box.max.y && c.bounds.max.y >= box.min.y);
        }

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction) => Raycast(origin, direction, float.PositiveInfinity, DefaultRaycastLayers);

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance) => Raycast(origin, direction, distance, DefaultRaycastLayers);

        // The nearest box the ray enters within distance (a slab test on each collider's bounds).
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask)
        {
            var dir = direction.normalized;
            var best = new RaycastHit2D();
            var bestT = float.PositiveInfinity;
            foreach (var c in Colliders(layerMask))
            {
                var b = c.bounds;
                var tMin = 0f;
                var tMax = distance;
                var normal = Vector2.zero;
                var hit = true;
                for (var axis = 0; axis < 2 && hit; axis++)
                {
                    var o = origin[axis];
                    var d = dir[axis];
                    var lo = b.min[axis];
                    var hi = b.max[axis];
                    if (Math.Abs(d) < 1e-8f)
                    {
                        hit = o >= lo && o <= hi;
                        continue;
                    }
                    var t1 = (lo - o) / d;
                    var t2 = (hi - o) / d;
                    var n = d > 0f ? -1f : 1f;
                    if (t1 > t2)
                    {
                        (t1, t2) = (t2, t1);
                    }
                    if (t1 > tMin)
                    {
                        tMin = t1;
                        normal = axis == 0 ? new Vector2(n, 0f) : new Vector2(0f, n);
                    }
                    tMax = Math.Min(tMax, t2);
                    hit = tMin <= tMax;
                }
                if (hit && tMin < bestT)
                {
                    bestT = tMin;
                    best = new RaycastHit2D
                    {
                        collider = c,
                        point = origin + dir * tMin,
                        normal = normal,
                        distance = tMin,
                        fraction = float.IsInfinity(distance) ? 0f : tMin / distance
                    };
                }
            }
            return best;
        }

        // The gap between two boxes (negative when they overlap).
        public static ColliderDistance2D Distance(Collider2D colliderA, Collider2D colliderB)
        {
            var a = colliderA.bounds;
            var b = colliderB.bounds;
            var dx = Math.Max(a.min.x - b.max.x, b.min.x - a.max.x);
            var dy = Math.Max(a.min.y - b.max.y, b.min.y - a.max.y);
            var distance = dx > 0f && dy > 0f ? (float)Math.Sqrt(dx * dx + dy * dy) : Math.Max(dx, dy);
            var pointB = colliderB.ClosestPoint(a.center);
            return new ColliderDistance2D { distance = distance, isValid = true, pointA = colliderA.ClosestPoint(pointB), pointB = pointB };
        }
    }
}

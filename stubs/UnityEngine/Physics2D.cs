// Stand-in for Unity's 2D colliders and queries (Collider2D, BoxCollider2D, Physics2D, RaycastHit2D, ColliderDistance2D,
// ContactFilter2D, LayerMask): not the real engine. No physics is simulated:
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

        public int OverlapCollider(ContactFilter2D contactFilter, Collider2D[] results)
        {
            var found = Physics2D.Colliders(contactFilter).Where(c => c != this && Physics2D.Overlaps(this, c)).Take(results.Length).ToArray();
            Array.Copy(found, results, found.Length);
            return found.Length;
        }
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

    [Serializable]
    public partial struct LayerMask
    {
        private int m_Mask;

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
    }

    [Serializable]
    public partial struct ContactFilter2D
    {
        public bool useTriggers;
        public bool useLayerMask;
        public LayerMask layerMask;

        public void SetLayerMask(LayerMask layerMask)
        {
            this.layerMask = layerMask;
            useLayerMask = true;
        }

        public bool IsFilteringLayerMask(GameObject obj) => useLayerMask && (layerMask & (1 << obj.layer)) == 0;
    }

    public partial struct RaycastHit2D
    {
        public Collider2D collider { get; set; }

        public Vector2 point { get; set; }

        public Vector2 normal { get; set; }

        public float distance { get; set; }

        public Transform transform => collider != null ? collider.transform : null;

        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public partial struct ColliderDistance2D
    {
        public float distance { get; set; }
    }

    public static partial class Physics2D
    {
        /// <summary>
        /// This is empty here because every query reads the transforms as they stand, so there is
        /// nothing to push. Unity uses this call to hand transform changes to its physics scene.
        /// </summary>
        public static void SyncTransforms()
        {
        }

        internal static IEnumerable<Collider2D> Colliders(ContactFilter2D filter)
        {
            return Object.FindObjectsOfType<Collider2D>().Where(c => c.enabled && (filter.useTriggers || !c.isTrigger) && !filter.IsFilteringLayerMask(c.gameObject));
        }

        private static IEnumerable<Collider2D> Colliders(int layerMask)
        {
            var filter = new ContactFilter2D { useTriggers = true };
            filter.SetLayerMask(layerMask);
            return Colliders(filter);
        }

        internal static bool Overlaps(Collider2D a, Collider2D b)
        {
            var x = a.bounds;
            var y = b.bounds;
            return x.min.x <= y.max.x && x.max.x >= y.min.x && x.min.y <= y.max.y && x.max.y >= y.min.y;
        }

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask)
        {
            return Colliders(layerMask).Where(c => (c.ClosestPoint(point) - point).sqrMagnitude <= radius * radius).ToArray();
        }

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
                    // If the ray starts inside a box, tMin stays 0 and the normal stays zero here.
                    // Unity instead reports such a hit with the normal set to the reverse of the
                    // ray direction.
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
                        distance = tMin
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
            // Only the distance is filled in. Unity's result also carries the two points, the
            // normal, isOverlapped and isValid.
            return new ColliderDistance2D { distance = distance };
        }
    }
}

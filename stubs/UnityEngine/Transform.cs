// Stand-in for UnityEngine.Transform and RectTransform: not the real engine. The hierarchy (parent, children, sibling
// order, Find) and placement are plain values; a RectTransform works out its rect from its parent's as Unity lays it out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        [NonSerialized]
        internal Transform parentTransform;

        [NonSerialized]
        internal readonly List<Transform> children = new List<Transform>();

        [NonSerialized]
        private Vector3 localPositionValue;

        [NonSerialized]
        private Quaternion localRotationValue = Quaternion.identity;

        [NonSerialized]
        private Vector3 localScaleValue = Vector3.one;

        internal Transform()
        {
        }

        internal void CopyPlacement(Transform from)
        {
            localPositionValue = from.localPositionValue;
            localRotationValue = from.localRotationValue;
            localScaleValue = from.localScaleValue;
            if (this is RectTransform to && from is RectTransform rect)
            {
                to.CopyRect(rect);
            }
        }

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                var t = this;
                while (t.parentTransform != null)
                {
                    t = t.parentTransform;
                }
                return t;
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentTransform)
            {
                return;
            }
            for (var t = parent; t != null; t = t.parentTransform)
            {
                if (t == this)
                {
                    throw new InvalidOperationException("A transform cannot be its own ancestor.");
                }
            }
            var wasActive = gameObject.activeInHierarchy;
            var worldPosition = position;
            var worldRotation = rotation;
            var worldScale = lossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                var parentScale = parent != null ? parent.lossyScale : Vector3.one;
                localScale = new Vector3(Div(worldScale.x, parentScale.x), Div(worldScale.y, parentScale.y), Div(worldScale.z, parentScale.z));
            }
            var isActive = gameObject.activeInHierarchy;
            if (wasActive != isActive && !gameObject.pendingActivation)
            {
                Engine.HierarchyActiveChanged(gameObject, isActive);
            }
        }

        private static float Div(float a, float b) => b == 0f ? a : a / b;

        public int GetSiblingIndex() => parentTransform != null ? parentTransform.children.IndexOf(this) : Engine.RootIndex(this);

        public void SetSiblingIndex(int index)
        {
            // A root transform keeps its place in this stub, so SetAsFirstSibling and
            // SetAsLastSibling do nothing on it, whereas Unity reorders the scene's root objects.
            if (parentTransform == null)
            {
                return;
            }
            var list = parentTransform.children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.parentTransform)
            {
                if (t == parent)
                {
                    return true;
                }
            }
            return false;
        }

        // Find: a direct child by name, or a path "a/b/c" down the children.
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0)
                {
                    continue;
                }
                t = part == ".." ? t.parentTransform : t.children.FirstOrDefault(c => c && c.name == part);
                if (t == null)
                {
                    return null;
                }
            }
            return t;
        }

        // Placement.
        public virtual Vector3 localPosition
        {
            get => localPositionValue;
            set
            {
                localPositionValue = value;
            }
        }

        public Quaternion localRotation
        {
            get => localRotationValue;
            set
            {
                localRotationValue = value;
            }
        }

        public Vector3 localScale
        {
            get => localScaleValue;
            set
            {
                localScaleValue = value;
            }
        }

        public Vector3 position
        {
            get => parentTransform != null ? parentTransform.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentTransform != null ? parentTransform.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parentTransform != null ? parentTransform.rotation * localRotation : localRotation;
            set => localRotation = parentTransform != null ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        /// <summary>
        /// The plain product of the local scales up the chain, with rotation ignored; Unity derives
        /// lossyScale from the world matrix, so under a rotated parent with non-uniform scale the
        /// two differ, and so does the localScale that SetParent works out from it.
        /// </summary>
        public Vector3 lossyScale
        {
            get
            {
                var s = localScale;
                return parentTransform != null ? Vector3.Scale(parentTransform.lossyScale, s) : s;
            }
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            var local = localRotation * Vector3.Scale(localScale, position) + localPosition;
            return parentTransform != null ? parentTransform.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            var inParent = parentTransform != null ? parentTransform.InverseTransformPoint(position) : position;
            var unrotated = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            var s = localScale;
            return new Vector3(Div(unrotated.x, s.x), Div(unrotated.y, s.y), Div(unrotated.z, s.z));
        }
    }

    public partial class RectTransform : Transform
    {
        [NonSerialized]
        private Vector2 anchorMinValue = new Vector2(0.5f, 0.5f);

        [NonSerialized]
        private Vector2 anchorMaxValue = new Vector2(0.5f, 0.5f);

        [NonSerialized]
        private Vector2 pivotValue = new Vector2(0.5f, 0.5f);

        [NonSerialized]
        private Vector2 sizeDeltaValue = new Vector2(100f, 100f);

        [NonSerialized]
        private Vector2 anchoredPositionValue;

        [NonSerialized]
        private float z;

        internal RectTransform()
        {
        }

        internal void CopyRect(RectTransform from)
        {
            anchorMinValue = from.anchorMinValue;
            anchorMaxValue = from.anchorMaxValue;
            pivotValue = from.pivotValue;
            sizeDeltaValue = from.sizeDeltaValue;
            anchoredPositionValue = from.anchoredPositionValue;
            z = from.z;
        }

        internal void TakeOver(Transform from)
        {
            CopyPlacement(from);
            localPosition = from.localPosition;
            parentTransform = from.parentTransform;
            if (parentTransform != null)
            {
                parentTransform.children[parentTransform.children.IndexOf(from)] = this;
            }
            foreach (var child in from.children)
            {
                child.parentTransform = this;
                children.Add(child);
            }
        }

        public Vector2 anchorMin
        {
            get => anchorMinValue;
            set => anchorMinValue = value;
        }

        public Vector2 anchorMax
        {
            get => anchorMaxValue;
            set => anchorMaxValue = value;
        }

        public Vector2 pivot
        {
            get => pivotValue;
            set => pivotValue = value;
        }

        public Vector2 sizeDelta
        {
            get => sizeDeltaValue;
            set => sizeDeltaValue = value;
        }

        public Vector2 anchoredPosition
        {
            get => anchoredPositionValue;
            set => anchoredPositionValue = value;
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        private Rect ParentRect => parentTransform is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        // The rect in local space: its size is the anchors' share of the parent's plus sizeDelta, placed by the pivot.
        public Rect rect
        {
            get
            {
                var parentSize = ParentRect.size;
                var size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // The local position is the anchor reference point in the parent's rect plus anchoredPosition.
        public override Vector3 localPosition
        {
            get
            {
                if (!(parentTransform is RectTransform))
                {
                    return new Vector3(anchoredPositionValue.x, anchoredPositionValue.y, z);
                }
                var p = ParentRect;
                var anchorPoint = p.min + Vector2.Scale(p.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));
                return new Vector3(anchorPoint.x + anchoredPositionValue.x, anchorPoint.y + anchoredPositionValue.y, z);
            }
            set
            {
                var current = localPosition;
                anchoredPositionValue += new Vector2(value.x - current.x, value.y - current.y);
                z = value.z;
            }
        }

        private void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        /// <summary>
        /// An array of fewer than four elements throws here, whereas Unity logs an error and
        /// returns, leaving the array as it was.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (var i = 0; i < 4; i++)
            {
                fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
            }
        }
    }
}

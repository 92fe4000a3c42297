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

        public bool hasChanged { get; set; }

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
            hasChanged = true;
            var isActive = gameObject.activeInHierarchy;
            if (wasActive != isActive && !gameObject.pendingActivation)
            {
                Engine.HierarchyActiveChanged(gameObject, isActive);
            }
        }

        private static float Div(float a, float b) => b == 0f ? a : a / b;

        public void DetachChildren()
        {
            foreach (var child in children.ToList())
            {
                child.SetParent(null, true);
            }
        }

        public int GetSiblingIndex() => parentTransform != null ? parentTransform.children.IndexOf(this) : Engine.RootIndex(this);

        public void SetSiblingIndex(int index)
        {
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
                hasChanged = true;
            }
        }

        public Quaternion localRotation
        {
            get => localRotationValue;
            set
            {
                localRotationValue = value;
                hasChanged = true;
            }
        }

        public Vector3 localScale
        {
            get => localScaleValue;
            set
            {
                localScaleValue = value;
                hasChanged = true;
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

        public Vector3 localEulerAngles
        {
            get => localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale
        {
            get
            {
                var s = localScale;
                return parentTransform != null ? Vector3.Scale(parentTransform.lossyScale, s) : s;
            }
        }

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void Translate(Vector3 translation) => position += rotation * translation;

        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z));

        public void Rotate(Vector3 eulers) => localRotation = localRotation * Quaternion.Euler(eulers);

        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle));

        public Vector3 TransformPoint(Vector3 position)
        {
            var local = localRotation * Vector3.Scale(localScale, position) + localPosition;
            return parentTransform != null ? parentTransform.TransformPoint(local) : local;
        }

        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            var inParent = parentTransform != null ? parentTransform.InverseTransformPoint(position) : position;
            var unrotated = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            var s = localScale;
            return new Vector3(Div(unrotated.x, s.x), Div(unrotated.y, s.y), Div(unrotated.z, s.z));
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public Vector3 TransformVector(Vector3 vector) => rotation * Vector3.Scale(lossyScale, vector);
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

        public enum Edge
        {
            Left,
            Right,
            Top,
            Bottom
        }

        public enum Axis
        {
            Horizontal,
            Vertical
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

        public Vector3 anchoredPosition3D
        {
            get => new Vector3(anchoredPositionValue.x, anchoredPositionValue.y, z);
            set
            {
                anchoredPositionValue = value;
                z = value.z;
            }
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
                hasChanged = true;
            }
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (var i = 0; i < 4; i++)
            {
                fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var parentSize = ParentRect.size;
            var i = (int)axis;
            var d = sizeDelta;
            d[i] = size - parentSize[i] * (anchorMax[i] - anchorMin[i]);
            sizeDelta = d;
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            var axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            var end = edge == Edge.Top || edge == Edge.Right;
            var anchor = end ? 1f : 0f;
            var min = anchorMin;
            var max = anchorMax;
            min[axis] = anchor;
            max[axis] = anchor;
            anchorMin = min;
            anchorMax = max;
            var d = sizeDelta;
            d[axis] = size;
            sizeDelta = d;
            var a = anchoredPosition;
            a[axis] = end ? -inset - size * (1f - pivot[axis]) : inset + size * pivot[axis];
            anchoredPosition = a;
        }

        public void ForceUpdateRectTransforms()
        {
        }
    }
}

// Stand-in for Unity's Transform and RectTransform: a parent/child hierarchy with local
// position, rotation and scale, world values and point conversion by the same TRS maths, and the
// RectTransform anchor model placing a child inside its parent's rect.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();
        private Vector3 _localPosition;

        public Transform parent => _parent;

        public Transform root => _parent == null ? this : _parent.root;

        public virtual Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>
        /// Local point to world: scale, rotate and offset by each transform up to the root.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return _parent == null ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = _parent == null ? point : _parent.InverseTransformPoint(point);
            Vector3 unrotated = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            Vector3 s = localScale;
            return new Vector3(unrotated.x / s.x, unrotated.y / s.y, unrotated.z / s.z);
        }

        /// <summary>
        /// Moves this transform under a new parent (null for the scene root), keeping either its
        /// world position and rotation or its local values.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            _parent?.Children.Remove(this);
            _parent = newParent;
            _parent?.Children.Add(this);
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
            }
        }

        /// <summary>
        /// Replaces this Transform on its GameObject by a RectTransform with the same place in the
        /// hierarchy and the same local values.
        /// </summary>
        internal void BecomeRectTransform()
        {
            if (this is RectTransform) return;
            RectTransform rt = new RectTransform();
            rt.gameObject = gameObject;
            gameObject.Components[0] = rt;
            if (_parent != null) _parent.Children[_parent.Children.IndexOf(this)] = rt;
            rt._parent = _parent;
            foreach (Transform child in Children)
            {
                child._parent = rt;
                rt.Children.Add(child);
            }
            rt.localPosition = localPosition;
            rt.localRotation = localRotation;
            rt.localScale = localScale;
            Destroyed = true;
        }
    }

    public sealed class RectTransform : Transform
    {
        private float _localZ;

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>
        /// The pivot's place in the parent: the point between the anchors weighted by the pivot,
        /// plus anchoredPosition. Under a plain Transform the anchors all sit at its origin.
        /// </summary>
        public override Vector3 localPosition
        {
            get
            {
                Vector2 reference = AnchorReference();
                return new Vector3(reference.x + anchoredPosition.x, reference.y + anchoredPosition.y, _localZ);
            }
            set
            {
                Vector2 reference = AnchorReference();
                anchoredPosition = new Vector2(value.x - reference.x, value.y - reference.y);
                _localZ = value.z;
            }
        }

        /// <summary>
        /// The rect in local space, around the pivot; its size is the anchors' span plus sizeDelta.
        /// </summary>
        public Rect rect
        {
            get
            {
                Vector2 size = AnchorSpan() + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - sizeDelta * pivot;
            set
            {
                Vector2 shift = value - offsetMin;
                sizeDelta = sizeDelta - shift;
                anchoredPosition = anchoredPosition + shift * (Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + sizeDelta * (Vector2.one - pivot);
            set
            {
                Vector2 shift = value - offsetMax;
                sizeDelta = sizeDelta + shift;
                anchoredPosition = anchoredPosition + shift * pivot;
            }
        }

        private Rect ParentRect() => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        private Vector2 AnchorSpan()
        {
            Rect p = ParentRect();
            return (anchorMax - anchorMin) * new Vector2(p.width, p.height);
        }

        private Vector2 AnchorReference()
        {
            Rect p = ParentRect();
            Vector2 min = new Vector2(p.x, p.y) + anchorMin * new Vector2(p.width, p.height);
            Vector2 max = new Vector2(p.x, p.y) + anchorMax * new Vector2(p.width, p.height);
            return min + (max - min) * pivot;
        }
    }
}

// Stand-in for UnityEngine.Transform: the parent and children of a GameObject, its place and rotation.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new();

        private Transform? parent_;

        public Transform? parent
        {
            get => parent_;
            set => SetParent(value);
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform? newParent)
        {
            parent_?.children.Remove(this);
            parent_ = newParent;
            newParent?.children.Add(this);
        }

        internal T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy)
            {
                return;
            }
            found.AddRange(gameObject.components.OfType<T>());
            foreach (var child in children)
            {
                child.Collect(found, includeInactive);
            }
        }

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localEulerAngles => localRotation.eulerAngles;

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Inverse(parent.rotation) * value;
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Inverse(parent.rotation) * (value - parent.position);
        }

        /// <summary>Kept as set; no scale is applied to positions here.</summary>
        public Vector3 localScale { get; set; } = new(1f, 1f, 1f);

        private static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        /// <summary>Turns by the Euler angles about its own axes.</summary>
        public void Rotate(Vector3 eulers) => localRotation = localRotation * Quaternion.Euler(eulers);

        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self) =>
            localRotation = relativeTo == Space.Self ? localRotation * Quaternion.AngleAxis(angle, axis) : Quaternion.AngleAxis(angle, axis) * localRotation;

        /// <summary>A vector from this transform's space to the world's (no scale here).</summary>
        public Vector3 TransformVector(Vector3 vector) => rotation * vector;

        /// <summary>The child with that name, or the descendant at that path of names split by '/'.</summary>
        public Transform? Find(string name)
        {
            Transform? current = this;
            foreach (string part in name.Split('/'))
            {
                current = current?.children.FirstOrDefault(c => c.gameObject.name == part);
            }
            return current;
        }

        /// <summary>The children, as `foreach (Transform child in transform)` reads them.</summary>
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }
}

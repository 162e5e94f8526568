// Stand-in for UnityEngine.Transform: the parent and children of a GameObject.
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

        /// <summary>Where the object stands, relative to its parent (no rotation or scale is kept).</summary>
        public Vector3 localPosition { get; set; }

        /// <summary>Where the object stands in the world: its parent's position plus its local position.</summary>
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = new(1f, 1f, 1f);

        /// <summary>The children, as `foreach (Transform child in transform)` reads them.</summary>
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }
}

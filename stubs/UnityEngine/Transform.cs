// Stand-in for the Unity engine: Transform, the hierarchy and its pose maths.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_LocalPosition = Vector3.zero;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        Transform m_Parent;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform() { }

        public Transform parent => m_Parent;
        public Transform root => m_Parent == null ? this : m_Parent.root;

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value.Normalized(); }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => m_LocalPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : (m_Parent.rotation * m_LocalRotation).Normalized();
            set => m_LocalRotation = (m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value).Normalized();
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        /// <summary>
        /// Scales are multiplied axis by axis and rotations along the way are ignored, while Unity
        /// takes lossyScale from the world matrix, so the two can differ under a rotated parent
        /// with non-uniform scale.
        /// </summary>
        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);
        /// <summary>
        /// Forward and right are read-only here, and up is also internal, while Unity's forward,
        /// right and up can be set to turn the transform.
        /// </summary>
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        internal Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, point);
            return m_Parent == null ? inParent : m_Parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = m_Parent == null ? point : m_Parent.InverseTransformPoint(point);
            Vector3 unrotated = Quaternion.Inverse(m_LocalRotation) * (inParent - m_LocalPosition);
            return new Vector3(Divide(unrotated.x, m_LocalScale.x), Divide(unrotated.y, m_LocalScale.y), Divide(unrotated.z, m_LocalScale.z));
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 inParent = m_LocalRotation * Vector3.Scale(m_LocalScale, vector);
            return m_Parent == null ? inParent : m_Parent.TransformVector(inParent);
        }


        static float Divide(float value, float scale) => System.Math.Abs(scale) < 1E-09f ? 0f : value / scale;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_Parent) return;
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            m_Parent?.children.Remove(this);
            m_Parent = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = parent == null ? Vector3.one : parent.lossyScale;
                m_LocalScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }
            bool nowActive = gameObject.activeInHierarchy;
            if (nowActive == wasActive) return;
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (nowActive && t.gameObject.activeInHierarchy) t.gameObject.WakeComponents();
                else if (!nowActive) t.gameObject.SleepComponents();
            }
        }

        internal void DetachFromParent()
        {
            m_Parent?.children.Remove(this);
            m_Parent = null;
        }

        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children)
                    if (!child.destroyed && child.name == part) { next = child; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_Parent)
                if (t == parent) return true;
            return false;
        }

        public void LookAt(Vector3 worldPosition)
        {
            Vector3 direction = worldPosition - position;
            if (direction.sqrMagnitude > 1E-12f) rotation = Quaternion.LookRotation(direction, Vector3.up);
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            Quaternion turn = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * turn;
            else rotation = turn * rotation;
        }

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        internal void Walk(List<Transform> into, bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy && !gameObject.isAsset) return;
            into.Add(this);
            foreach (Transform child in children)
                if (!child.destroyed) child.Walk(into, includeInactive);
        }

        internal new T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        internal new T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<Transform> nodes = new List<Transform>();
            Walk(nodes, includeInactive);
            List<T> found = new List<T>();
            foreach (Transform node in nodes)
                foreach (Component component in node.gameObject.components)
                    if (!component.destroyed && component is T match) found.Add(match);
            return found.ToArray();
        }

        internal new T GetComponentInParent<T>() => base.GetComponentInParent<T>();
    }
}

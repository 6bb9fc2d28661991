// Stand-in for UnityEngine.Transform: the object tree (parent, ordered children, Find by path, sibling index)
// and local/world position, rotation and scale with the matrices and point/direction/vector conversions,
// LookAt, Rotate, RotateAround and Translate, computed for real.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;

        protected Transform() { }

        public bool hasChanged { get; set; }

        // ---- local values ----

        public Vector3 localPosition
        {
            get => m_LocalPosition;
            set { m_LocalPosition = value; hasChanged = true; }
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set { m_LocalRotation = Quaternion.Normalize(value); hasChanged = true; }
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set { m_LocalScale = value; hasChanged = true; }
        }

        public Vector3 localEulerAngles
        {
            get => m_LocalRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        // ---- world values ----

        public Vector3 position
        {
            get => ReferenceEquals(m_Parent, null) ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => localPosition = ReferenceEquals(m_Parent, null) ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => ReferenceEquals(m_Parent, null) ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = ReferenceEquals(m_Parent, null) ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        /// <summary>World scale (the diagonal of the world matrix with the world rotation taken out).</summary>
        public Vector3 lossyScale
        {
            get
            {
                if (ReferenceEquals(m_Parent, null)) return m_LocalScale;
                Matrix4x4 m = Matrix4x4.Rotate(Quaternion.Inverse(rotation)) * localToWorldMatrix;
                return new Vector3(m.m00, m.m11, m.m22);
            }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return ReferenceEquals(m_Parent, null) ? local : m_Parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);

        // ---- movement ----

        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self);

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        // ---- tree ----

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (!ReferenceEquals(t.m_Parent, null)) t = t.m_Parent;
                return t;
            }
        }

        public int childCount => m_Children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (m_Destroyed) return;
            if (p != null && p.IsChildOf(this))
            {
                Debug.LogError("SetParent: a transform can't be parented to itself or its child.");
                return;
            }
            if (ReferenceEquals(p, null) || p.m_Destroyed) p = null;
            if (ReferenceEquals(m_Parent, p)) return;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            Detach();
            if (p != null) AttachTo(p, false);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                if (p == null) localScale = ws;
                else
                {
                    Vector3 ps = p.lossyScale;
                    localScale = new Vector3(ps.x != 0f ? ws.x / ps.x : 0f, ps.y != 0f ? ws.y / ps.y : 0f, ps.z != 0f ? ws.z / ps.z : 0f);
                }
            }
            hasChanged = true;
            EngineHost.Reconcile(m_GameObject);
        }

        internal void Detach()
        {
            if (ReferenceEquals(m_Parent, null)) return;
            m_Parent.m_Children.Remove(this);
            m_Parent = null;
        }

        /// <summary>Becomes the last child of p (local values untouched, or world pose kept) and joins p's scene.</summary>
        internal void AttachTo(Transform p, bool keepWorld)
        {
            Vector3 wp = m_LocalPosition;
            Quaternion wr = m_LocalRotation;
            Detach();
            m_Parent = p;
            p.m_Children.Add(this);
            m_GameObject.SetSceneRecursive(p.m_GameObject.m_SceneHandle);
            if (keepWorld)
            {
                position = wp;
                rotation = wr;
            }
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; !ReferenceEquals(t, null); t = t.m_Parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        /// <summary>Finds a descendant by a "child/grandchild" path of names (inactive ones too).</summary>
        public Transform Find(string n)
        {
            // A null path returns null here, while Unity's Transform.Find throws
            // ArgumentNullException.
            if (n == null) return null;
            Transform cur = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in cur.m_Children)
                    if (!c.m_Destroyed && c.m_GameObject.m_Name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }

        public int GetSiblingIndex()
        {
            if (!ReferenceEquals(m_Parent, null)) return m_Parent.m_Children.IndexOf(this);
            int i = 0;
            foreach (GameObject go in EngineHost.AllGameObjects())
            {
                if (ReferenceEquals(go, m_GameObject)) return i;
                if (ReferenceEquals(go.m_Transform.m_Parent, null) && go.m_SceneHandle == m_GameObject.m_SceneHandle) i++;
            }
            return 0;
        }

        public void SetSiblingIndex(int index)
        {
            // A root transform keeps its place, because only a parent's child list is reordered;
            // Unity also moves root objects within their scene's order.
            if (ReferenceEquals(m_Parent, null)) return;
            List<Transform> l = m_Parent.m_Children;
            l.Remove(this);
            l.Insert(Mathf.Clamp(index, 0, l.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>
        /// The loop runs over a copy of the child list taken when it starts, so children added,
        /// moved or destroyed during the loop don't change it; Unity's enumerator reads childCount
        /// and GetChild live on each step.
        /// </summary>
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        /// <summary>Copies the fields a Transform subclass (RectTransform) adds, for Instantiate.</summary>
        internal void CopyExtraTo(Transform other)
        {
            for (Type t = GetType(); t != typeof(Transform) && t != null; t = t.BaseType)
                foreach (FieldInfo fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!fi.IsInitOnly) fi.SetValue(other, fi.GetValue(this));
        }
    }
}

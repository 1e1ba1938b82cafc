// Stand-in for UnityEngine.Transform and RectTransform: parent/children hierarchy and local/world pose maths.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{

    public class Transform : Component, IEnumerable
    {
        internal Vector3 localPositionRaw = Vector3.zero;
        internal Quaternion localRotationRaw = Quaternion.identity;
        internal Vector3 localScaleRaw = Vector3.one;
        internal Transform parentRaw;
        internal readonly List<Transform> children = new List<Transform>();

        public bool hasChanged { get; set; }

        public Transform parent
        {
            get => parentRaw;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentRaw != null) t = t.parentRaw;
                return t;
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// Enumerates a copy of the children taken at the call, unlike Unity, whose enumerator
        /// reads the live child list by index, so reparenting during a loop behaves differently
        /// here.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == (object)parentRaw) return;
            if (p != null && p.IsChildOf(this)) return;
            Vector3 wp = position;
            Quaternion wr = rotation;
            Vector3 ws = lossyScale;
            SetParentNoActivation(p);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                Vector3 ps = parentRaw != null ? parentRaw.lossyScale : Vector3.one;
                localScaleRaw = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            var go = gameObject;
            bool was = go.Live;
            go.RecomputeActive();
            if (go.Live != was) GameObject.ActivateTree(go, go.Live);
            hasChanged = true;
        }

        static float Div(float a, float b) => b == 0f ? a : a / b;

        internal void SetParentNoActivation(Transform p)
        {
            if (parentRaw != null) parentRaw.children.Remove(this);
            else SceneManager.UnregisterRoot(gameObject);
            parentRaw = p;
            if (p != null) p.children.Add(this);
            else SceneManager.RegisterRoot(gameObject);
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentRaw)
            {
                if (t == (object)p) return true;
            }
            return false;
        }

        public Transform Find(string n)
        {
            Transform cur = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                if (part == "..")
                {
                    cur = cur.parentRaw;
                    if (cur == null) return null;
                    continue;
                }
                Transform next = null;
                foreach (var c in cur.children)
                {
                    if (c.gameObject.name == part)
                    {
                        next = c;
                        break;
                    }
                }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }

        // ---- local pose ----

        public Vector3 localPosition
        {
            get => localPositionRaw;
            set
            {
                localPositionRaw = value;
                hasChanged = true;
            }
        }

        public Quaternion localRotation
        {
            get => localRotationRaw;
            set
            {
                localRotationRaw = Normalize(value);
                hasChanged = true;
            }
        }

        public Vector3 localScale
        {
            get => localScaleRaw;
            set
            {
                localScaleRaw = value;
                hasChanged = true;
            }
        }

        static Quaternion Normalize(Quaternion q)
        {
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            if (m < 1e-8f) return Quaternion.identity;
            return new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        // ---- world pose ----

        public Vector3 position
        {
            get => parentRaw == null ? localPositionRaw : parentRaw.TransformPoint(localPositionRaw);
            set => localPosition = parentRaw == null ? value : parentRaw.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentRaw == null ? localRotationRaw : parentRaw.rotation * localRotationRaw;
            set => localRotation = parentRaw == null ? value : Quaternion.Inverse(parentRaw.rotation) * value;
        }

        /// <summary>
        /// Read-only here, while Unity's eulerAngles can also be set.
        /// </summary>
        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = localScaleRaw;
                for (Transform t = parentRaw; t != null; t = t.parentRaw) s = Vector3.Scale(s, t.localScaleRaw);
                return s;
            }
        }

        /// <summary>
        /// Read-only here, while Unity's forward can also be set to turn the transform.
        /// </summary>
        public Vector3 forward
        {
            get => rotation * Vector3.forward;
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        /// <summary>
        /// Read-only here, while Unity's up can also be set.
        /// </summary>
        public Vector3 up
        {
            get => rotation * Vector3.up;
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        // ---- conversions ----

        public Vector3 TransformPoint(Vector3 p)
        {
            for (Transform t = this; t != null; t = t.parentRaw) p = t.localRotationRaw * Vector3.Scale(t.localScaleRaw, p) + t.localPositionRaw;
            return p;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentRaw != null) p = parentRaw.InverseTransformPoint(p);
            p = Quaternion.Inverse(localRotationRaw) * (p - localPositionRaw);
            return new Vector3(Div(p.x, localScaleRaw.x), Div(p.y, localScaleRaw.y), Div(p.z, localScaleRaw.z));
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public Vector3 TransformVector(Vector3 v)
        {
            for (Transform t = this; t != null; t = t.parentRaw) v = t.localRotationRaw * Vector3.Scale(t.localScaleRaw, v);
            return v;
        }

        public Vector3 InverseTransformVector(Vector3 v)
        {
            if (parentRaw != null) v = parentRaw.InverseTransformVector(v);
            v = Quaternion.Inverse(localRotationRaw) * v;
            return new Vector3(Div(v.x, localScaleRaw.x), Div(v.y, localScaleRaw.y), Div(v.z, localScaleRaw.z));
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(localPositionRaw, localRotationRaw, localScaleRaw);
                return parentRaw == null ? m : parentRaw.localToWorldMatrix * m;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude < 1e-10f) return;
            rotation = Quaternion.LookRotation(d, worldUp);
        }

        internal void CopyPoseFrom(Transform o)
        {
            localPositionRaw = o.localPositionRaw;
            localRotationRaw = o.localRotationRaw;
            localScaleRaw = o.localScaleRaw;
            parentRaw = o.parentRaw;
            children.AddRange(o.children);
            foreach (var c in children) c.parentRaw = this;
            if (parentRaw != null)
            {
                int i = parentRaw.children.IndexOf(o);
                if (i >= 0) parentRaw.children[i] = this;
            }
        }
    }

    public sealed class RectTransform : Transform
    {

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 anchoredPosition
        {
            // Taken straight from localPosition whatever the anchors and the parent's pivot,
            // unlike Unity, where anchoredPosition and localPosition differ once the anchor
            // reference point is off the parent's pivot.
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        Vector2 ParentSize()
        {
            if (parent is RectTransform p) return p.rect.size;
            return Vector2.zero;
        }

        public Rect rect
        {
            get
            {
                Vector2 ps = ParentSize();
                Vector2 size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, ps);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        internal void CopyRectFrom(RectTransform o)
        {
            anchorMin = o.anchorMin;
            anchorMax = o.anchorMax;
            pivot = o.pivot;
            sizeDelta = o.sizeDelta;
        }
    }
}

// Stand-in for UnityEngine.Transform and RectTransform: parent/children hierarchy and local/world pose maths.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum Space
    {
        World,
        Self
    }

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

        public void DetachChildren()
        {
            foreach (var c in children.ToArray()) c.SetParent(null, true);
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

        public Transform FindChild(string n) => Find(n);

        public int GetSiblingIndex() => parentRaw != null ? parentRaw.children.IndexOf(this) : SceneManager.roots.IndexOf(gameObject);

        public void SetSiblingIndex(int index)
        {
            if (parentRaw == null) return;
            var list = parentRaw.children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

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

        public Vector3 localEulerAngles
        {
            get => localRotationRaw.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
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

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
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

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r)
        {
            localPosition = p;
            localRotation = r;
        }

        public void GetPositionAndRotation(out Vector3 p, out Quaternion r)
        {
            p = position;
            r = rotation;
        }

        // ---- conversions ----

        public Vector3 TransformPoint(Vector3 p)
        {
            for (Transform t = this; t != null; t = t.parentRaw) p = t.localRotationRaw * Vector3.Scale(t.localScaleRaw, p) + t.localPositionRaw;
            return p;
        }

        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentRaw != null) p = parentRaw.InverseTransformPoint(p);
            p = Quaternion.Inverse(localRotationRaw) * (p - localPositionRaw);
            return new Vector3(Div(p.x, localScaleRaw.x), Div(p.y, localScaleRaw.y), Div(p.z, localScaleRaw.z));
        }

        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));

        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public Vector3 TransformDirection(float x, float y, float z) => TransformDirection(new Vector3(x, y, z));

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public Vector3 InverseTransformDirection(float x, float y, float z) => InverseTransformDirection(new Vector3(x, y, z));

        public Vector3 TransformVector(Vector3 v)
        {
            for (Transform t = this; t != null; t = t.parentRaw) v = t.localRotationRaw * Vector3.Scale(t.localScaleRaw, v);
            return v;
        }

        public Vector3 TransformVector(float x, float y, float z) => TransformVector(new Vector3(x, y, z));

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

        // ---- motion ----

        public void Translate(Vector3 translation) => Translate(translation, Space.Self);

        public void Translate(Vector3 translation, Space relativeTo)
        {
            if (relativeTo == Space.World) position += translation;
            else position += TransformDirection(translation);
        }

        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z), Space.Self);

        public void Translate(float x, float y, float z, Space relativeTo) => Translate(new Vector3(x, y, z), relativeTo);

        public void Translate(Vector3 translation, Transform relativeTo)
        {
            if (relativeTo != null) position += relativeTo.TransformDirection(translation);
            else position += translation;
        }

        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = localRotationRaw * q;
            else rotation = q * rotation;
        }

        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z), Space.Self);

        public void Rotate(float x, float y, float z, Space relativeTo) => Rotate(new Vector3(x, y, z), relativeTo);

        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) localRotation = localRotationRaw * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);

        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);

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
        public enum Edge { Left, Right, Top, Bottom }

        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        public Vector3 anchoredPosition3D
        {
            get => localPosition;
            set => localPosition = value;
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

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 ps = ParentSize();
            Vector2 sd = sizeDelta;
            if (axis == Axis.Horizontal) sd.x = size - (anchorMax.x - anchorMin.x) * ps.x;
            else sd.y = size - (anchorMax.y - anchorMin.y) * ps.y;
            sizeDelta = sd;
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            bool horizontal = edge == Edge.Left || edge == Edge.Right;
            bool far = edge == Edge.Right || edge == Edge.Top;
            int i = horizontal ? 0 : 1;
            Vector2 amin = anchorMin, amax = anchorMax, sd = sizeDelta, ap = anchoredPosition;
            float a = far ? 1f : 0f;
            amin[i] = a;
            amax[i] = a;
            sd[i] = size;
            ap[i] = far ? -inset - size * (1f - pivot[i]) : inset + size * pivot[i];
            anchorMin = amin;
            anchorMax = amax;
            sizeDelta = sd;
            anchoredPosition = ap;
        }

        public void GetWorldCorners(Vector3[] corners) => GetCorners(corners, true);

        public void GetLocalCorners(Vector3[] corners) => GetCorners(corners, false);

        void GetCorners(Vector3[] corners, bool world)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.yMin, 0f);
            if (world)
            {
                for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
            }
        }

        public void ForceUpdateRectTransforms()
        {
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

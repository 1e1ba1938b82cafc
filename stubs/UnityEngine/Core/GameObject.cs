// Stand-in for UnityEngine.GameObject: components, activation (Awake/OnEnable/OnDisable), tags, layers, Find, SendMessage.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad
    }

    public enum SendMessageOptions
    {
        RequireReceiver,
        DontRequireReceiver
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfFlag = true;
        internal bool activeInHierarchyFlag = true;
        internal bool prefabContent;
        internal bool suppressActivation;
        internal bool isPrefabAsset;
        Transform transformRef;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, false)
        {
        }

        public GameObject(string name, params Type[] components) : this(name, components != null && components.Contains(typeof(RectTransform)))
        {
            foreach (var t in components)
            {
                if (t == typeof(Transform) || t == typeof(RectTransform)) continue;
                AddComponent(t);
            }
        }

        internal GameObject(string name, bool rect)
        {
            this.name = name;
            transformRef = rect ? new RectTransform() : new Transform();
            AttachComponentRaw(transformRef);
            SceneManager.RegisterRoot(this);
        }

        public Transform transform => transformRef;

        public GameObject gameObject => this;

        /// <summary>
        /// Any int is stored here. Unity accepts only layers 0 to 31 and logs an error for a value
        /// outside that range.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is stored here, including a tag that was never defined. Unity throws a
        /// UnityException when the tag is not defined in the tag manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => activeSelfFlag;

        public bool activeInHierarchy => activeInHierarchyFlag && !destroyed;

        // Active and in the scene (not part of a prefab asset): receives messages, is found, collides.
        internal bool Live => activeInHierarchyFlag && !prefabContent && !destroyed;

        internal void AttachComponentRaw(Component c)
        {
            c.gameObjectRef = this;
            components.Add(c);
        }

        internal void ReplaceTransform(RectTransform rt)
        {
            var old = transformRef;
            rt.CopyPoseFrom(old);
            components[components.IndexOf(old)] = rt;
            rt.gameObjectRef = this;
            transformRef = rt;
            old.destroyed = true;
            destroyedSinceCompact++;
        }

        // Stand-in extra: turns a root object into a prefab asset (active itself, but outside the scene: no messages, not found).
        internal void MakePrefabAsset()
        {
            if (Live) ActivateTree(this, false);
            isPrefabAsset = true;
            dontDestroyOnLoad = true;
            RecomputeActive();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Vector3 size = type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f) : type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f) : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : Vector3.one;
            // Each call builds a new Mesh, and the only data set on it here are its name and the
            // bounds sized on the line above (a Plane gets 10 by 0 by 10). Unity gives every
            // primitive of a type the same shared built-in mesh, which has real vertices.
            var mesh = new Mesh { name = type.ToString() };
            mesh.bounds = new Bounds(Vector3.zero, size);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
                case PrimitiveType.Quad: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transformRef;
            if (componentType == typeof(RectTransform))
            {
                if (transformRef is RectTransform r) return r;
                var rt = new RectTransform();
                ReplaceTransform(rt);
                return rt;
            }
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null)
            {
                Debug.LogWarning("Can't add component '" + componentType.Name + "' to " + name + " because such a component is already added to the game object!");
                return null;
            }
            foreach (var req in componentType.GetCustomAttributes(typeof(RequireComponent), true).Cast<RequireComponent>())
            {
                foreach (var rtType in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                {
                    if (rtType != null && GetComponent(rtType) == null && !rtType.IsAbstract) AddComponent(rtType);
                }
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.name = name;
            AttachComponentRaw(c);
            if (Live && !suppressActivation) EngineLoop.Activate(c);
            return c;
        }

        internal void RemoveComponent(Component c) => components.Remove(c);

        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !IsNull(c));

        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T && !IsNull(c));


        public T[] GetComponents<T>() => components.Where(c => c is T && !IsNull(c)).Cast<T>().ToArray();

        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transformRef.children.ToArray())
            {
                foreach (var g in child.gameObject.SelfAndDescendants(includeInactive)) yield return g;
            }
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var g in SelfAndDescendants(includeInactive))
            {
                var c = g.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (var g in SelfAndDescendants(includeInactive))
            {
                var c = g.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();

        internal IEnumerable<GameObject> SelfAndAncestors()
        {
            for (Transform t = transformRef; t != null; t = t.parent) yield return t.gameObject;
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            foreach (var g in SelfAndAncestors())
            {
                if (!includeInactive && !g.activeInHierarchy) continue;
                var c = g.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            activeSelfFlag = value;
            bool was = Live;
            RecomputeActive();
            if (Live != was) ActivateTree(this, Live);
        }

        public bool active
        {
            get => activeInHierarchy;
            set => SetActive(value);
        }

        internal void RecomputeActive()
        {
            var p = transformRef.parent;
            activeInHierarchyFlag = activeSelfFlag && (p == null || p.gameObject.activeInHierarchyFlag);
            prefabContent = isPrefabAsset || (p != null && p.gameObject.prefabContent);
            foreach (var child in transformRef.children) child.gameObject.RecomputeActive();
        }

        // Sends Awake/OnEnable (activate) or OnDisable (deactivate) through a subtree whose activeInHierarchy just changed.
        internal static void ActivateTree(GameObject go, bool activate)
        {
            go.suppressActivation = false;
            if (activate && !go.Live) return;
            if (activate)
            {
                foreach (var c in go.components.ToArray())
                {
                    if (!IsNull(c) && go.Live) EngineLoop.Activate(c);
                }
            }
            else
            {
                foreach (var c in go.components.ToArray())
                {
                    if (!IsNull(c)) EngineLoop.Deactivate(c);
                }
            }
            foreach (var child in go.transformRef.children.ToArray())
            {
                var cg = child.gameObject;
                cg.suppressActivation = false;
                if (cg.activeSelfFlag) ActivateTree(cg, activate);
            }
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (Live) ActivateTree(this, false);
            foreach (var child in transformRef.children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in components.ToArray())
            {
                if (!IsNull(c)) EngineLoop.SendDestroy(c);
            }
            foreach (var c in components.ToArray())
            {
                c.destroyed = true;
                destroyedSinceCompact++;
            }
            var p = transformRef.parent;
            if (p != null) p.children.Remove(transformRef);
            transformRef.parentRaw = null;
            SceneManager.UnregisterRoot(this);
            base.DestroyNow();
        }

        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool any = false;
            foreach (var c in components.ToArray())
            {
                if (c is MonoBehaviour mb && !IsNull(mb)) any |= EngineLoop.CallMessage(mb, methodName, value);
            }
            if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                var parts = name.TrimStart('/').Split(new[] { '/' }, 2);
                foreach (var r in SceneManager.roots.ToArray())
                {
                    if (r.Live && r.name == parts[0])
                    {
                        var t = parts.Length > 1 ? r.transform.Find(parts[1]) : r.transform;
                        if (t != null && t.gameObject.Live) return t.gameObject;
                    }
                }
                return null;
            }
            return allObjects.OfType<GameObject>().FirstOrDefault(g => g.Live && g.name == name);
        }
    }
}

// Stand-in for UnityEngine.Object: identity, names, destroyed-equals-null, Destroy (deferred), Instantiate (deep clone), Find*.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object
    {
        static int nextId = 1;
        internal static readonly List<Object> allObjects = new List<Object>();
        readonly int instanceId;
        internal bool destroyed;
        internal bool dontDestroyOnLoad;
        string objName = "";

        public Object()
        {
            instanceId = nextId++;
            allObjects.Add(this);
        }

        public virtual string name
        {
            get => objName;
            set => objName = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        public override int GetHashCode() => instanceId;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is ignored, so an object marked as a prefab asset by
        /// MakePrefabAsset is destroyed as well. Unity refuses to destroy an asset unless that
        /// argument is true and logs an error.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }

        internal static int destroyedSinceCompact;

        internal virtual void DestroyNow()
        {
            destroyed = true;
            destroyedSinceCompact++;
        }

        // Drops destroyed objects from the registry (called by the loop at the end of a step).
        internal static void Compact()
        {
            if (destroyedSinceCompact == 0) return;
            allObjects.RemoveAll(o => o.destroyed);
            destroyedSinceCompact = 0;
        }

        /// <summary>
        /// A child object is accepted without a warning, and both it and its root get the flag.
        /// Unity logs a warning that DontDestroyOnLoad only works for root GameObjects or
        /// components on root GameObjects.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNull(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
            {
                go.transform.root.gameObject.dontDestroyOnLoad = true;
                go.dontDestroyOnLoad = true;
            }
            target.dontDestroyOnLoad = true;
        }

        static bool IsFindable(Object o, bool includeInactive)
        {
            if (o.destroyed) return false;
            if (o is GameObject g) return !g.prefabContent && (includeInactive || g.Live);
            if (o is Component c) return !IsNull(c.gameObject) && !c.gameObject.prefabContent && (includeInactive || c.gameObject.Live);
            return true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return allObjects.OfType<T>().Where(o => IsFindable(o, includeInactive)).ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            return allObjects.OfType<T>().FirstOrDefault(o => IsFindable(o, includeInactive));
        }

        public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);

        public static Object FindObjectOfType(Type type, bool includeInactive)
        {
            return allObjects.FirstOrDefault(o => type.IsInstanceOfType(o) && IsFindable(o, includeInactive));
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => allObjects.OfType<T>().Where(o => !o.destroyed).ToArray();

        public static Object[] FindObjectsOfTypeAll(Type type) => allObjects.Where(o => type.IsInstanceOfType(o) && !o.destroyed).ToArray();

        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)CloneObject(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)CloneObject(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)CloneObject(original, parent, true, position, rotation);

        /// <summary>
        /// MemberwiseClone keeps every field, including private and non-serialized ones.
        /// CopyCollections then copies arrays, lists, and Dictionary, HashSet, Queue and Stack
        /// values into new instances. Unity's Instantiate copies only serialized fields, so in
        /// Unity the other fields of the clone keep their initializer values.
        /// </summary>
        internal virtual Object CloneShallow()
        {
            var copy = (Object)MemberwiseClone();
            copy.InitCopy();
            Cloner.CopyCollections(copy);
            return copy;
        }

        void InitCopy()
        {
            typeof(Object).GetField(nameof(instanceId), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, nextId++);
            destroyed = false;
            dontDestroyOnLoad = false;
            allObjects.Add(this);
        }

        static Object CloneObject(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var c = original.CloneShallow();
                c.name = original.name + "(Clone)";
                return c;
            }
            GameObject copy = Cloner.CloneHierarchy(srcGo, parent, worldStays, position, rotation);
            if (original is GameObject) return copy;
            int idx = srcGo.components.IndexOf((Component)original);
            return copy.components[idx];
        }
    }

    static class Cloner
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] FieldsOf(Type t)
        {
            if (fieldCache.TryGetValue(t, out var f)) return f;
            var list = new List<FieldInfo>();
            for (Type c = t; c != null && c != typeof(Object); c = c.BaseType)
            {
                if (c == typeof(Component) || c == typeof(Behaviour) || c == typeof(MonoBehaviour)) break;
                // All declared fields are copied, including private ones without [SerializeField],
                // except constants, delegates, and Dictionary, HashSet, Queue and Stack fields.
                // Those keep whatever the new component's constructor gave them. Unity copies only
                // serialized fields when instantiating. Fields declared on Component, Behaviour
                // and MonoBehaviour are skipped here, and enabledFlag is copied in a separate
                // pass.
                list.AddRange(c.GetFields(Flags).Where(x => !x.IsLiteral && !typeof(Delegate).IsAssignableFrom(x.FieldType) && !IsFreshCollection(x.FieldType)));
            }
            f = list.ToArray();
            fieldCache[t] = f;
            return f;
        }

        static bool IsFreshCollection(Type t)
        {
            if (!t.IsGenericType || t.IsValueType) return false;
            var g = t.GetGenericTypeDefinition();
            return g == typeof(Dictionary<,>) || g == typeof(HashSet<>) || g == typeof(Queue<>) || g == typeof(Stack<>);
        }

        public static GameObject CloneHierarchy(GameObject src, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component src, Component dst)>();
            GameObject root = CreateShell(src, map, pairs, true);
            root.name = src.name + "(Clone)";
            root.isPrefabAsset = false;
            root.dontDestroyOnLoad = false;
            // copy fields
            foreach (var (s, d) in pairs)
            {
                foreach (var f in FieldsOf(s.GetType()))
                {
                    object v = f.GetValue(s);
                    f.SetValue(d, Remap(v, map, f.FieldType));
                }
            }
            foreach (var (s, d) in pairs)
            {
                if (s is Behaviour sb && d is Behaviour db) db.enabledFlag = sb.enabledFlag;
            }
            Transform rt = root.transform;
            if (position.HasValue)
            {
                if (parent != null) rt.SetParentNoActivation(parent);
                rt.position = position.Value;
                rt.rotation = rotation.Value;
            }
            else if (parent != null)
            {
                if (worldStays)
                {
                    Vector3 p = src.transform.position;
                    Quaternion r = src.transform.rotation;
                    rt.SetParentNoActivation(parent);
                    rt.position = p;
                    rt.rotation = r;
                }
                else
                {
                    rt.SetParentNoActivation(parent);
                }
            }
            else if (src.transform.parent != null)
            {
                rt.position = src.transform.position;
                rt.rotation = src.transform.rotation;
            }
            foreach (var g in root.SelfAndDescendants(true)) g.suppressActivation = false;
            root.RecomputeActive();
            if (root.Live) GameObject.ActivateTree(root, true);
            return root;
        }

        static GameObject CreateShell(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs, bool isRoot)
        {
            var go = new GameObject(src.name, src.transform is RectTransform);
            go.activeSelfFlag = src.activeSelfFlag;
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            go.suppressActivation = true;
            map[src] = go;
            var st = src.transform;
            var dt = go.transform;
            dt.localPositionRaw = st.localPositionRaw;
            dt.localRotationRaw = st.localRotationRaw;
            dt.localScaleRaw = st.localScaleRaw;
            if (st is RectTransform srt && dt is RectTransform drt) drt.CopyRectFrom(srt);
            map[st] = dt;
            foreach (var c in src.components)
            {
                if (c is Transform || Object.IsNull(c)) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.name = go.name;
                go.AttachComponentRaw(nc);
                map[c] = nc;
                pairs.Add((c, nc));
            }
            foreach (Transform child in st.children.ToArray())
            {
                var cgo = CreateShell(child.gameObject, map, pairs, false);
                cgo.transform.SetParentNoActivation(dt);
            }
            return go;
        }

        static readonly Dictionary<Type, bool> deepCache = new Dictionary<Type, bool>();

        // True for value types / serializable classes that may hold references to remap (walked field by field).
        static bool NeedsDeep(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsPointer) return false;
            if (deepCache.TryGetValue(t, out bool r)) return r;
            deepCache[t] = false;
            if (t.IsValueType || (t.IsClass && t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t) && !typeof(Object).IsAssignableFrom(t) && !typeof(IEnumerable).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null))
            {
                for (Type c = t; c != null && c != typeof(object) && c != typeof(ValueType); c = c.BaseType)
                {
                    foreach (var f in c.GetFields(Flags))
                    {
                        var ft = f.FieldType;
                        if (typeof(Object).IsAssignableFrom(ft) || ft.IsArray || (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) || (ft != t && NeedsDeep(ft)))
                        {
                            r = true;
                        }
                    }
                }
                if (t.IsClass) r = true;
            }
            deepCache[t] = r;
            return r;
        }

        internal static object Remap(object v, Dictionary<Object, Object> map, Type fieldType, int depth = 0)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : v;
            if (v is UnityEngine.Events.UnityEventBase e) return e.CloneEmpty();
            if (depth > 8) return v;
            var vt = v.GetType();
            if (vt.IsPrimitive || vt.IsEnum || v is string) return v;
            if (v is Array arr)
            {
                if (arr.Rank != 1) return arr.Clone();
                var et = vt.GetElementType();
                var na = Array.CreateInstance(et, arr.Length);
                bool walk = !et.IsPrimitive && !et.IsEnum && et != typeof(string) && (!et.IsSealed || NeedsDeep(et));
                for (int i = 0; i < arr.Length; i++) na.SetValue(walk ? Remap(arr.GetValue(i), map, et, depth + 1) : arr.GetValue(i), i);
                return na;
            }
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                var et = vt.GetGenericArguments()[0];
                var nl = (IList)Activator.CreateInstance(vt);
                bool walk = !et.IsPrimitive && !et.IsEnum && et != typeof(string) && (!et.IsSealed || NeedsDeep(et));
                foreach (var item in (IList)v) nl.Add(walk ? Remap(item, map, et, depth + 1) : item);
                return nl;
            }
            if (!NeedsDeep(vt)) return v;
            object copy = vt.IsValueType ? v : Activator.CreateInstance(vt, true);
            for (Type c = vt; c != null && c != typeof(object) && c != typeof(ValueType); c = c.BaseType)
            {
                foreach (var f in c.GetFields(Flags))
                {
                    if (f.IsLiteral || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    f.SetValue(copy, Remap(f.GetValue(v), map, f.FieldType, depth + 1));
                }
            }
            return copy;
        }

        internal static void CopyCollections(Object copy)
        {
            var empty = new Dictionary<Object, Object>();
            for (Type c = copy.GetType(); c != null && c != typeof(Object); c = c.BaseType)
            {
                foreach (var f in c.GetFields(Flags))
                {
                    var ft = f.FieldType;
                    if (f.IsLiteral) continue;
                    object v = f.GetValue(copy);
                    if (v == null) continue;
                    var vt = v.GetType();
                    if (vt.IsArray || vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>)) f.SetValue(copy, Remap(v, empty, ft));
                    else if (IsFreshCollection(vt))
                    {
                        try
                        {
                            var g = vt.GetGenericTypeDefinition();
                            object c2 = g == typeof(Dictionary<,>) ? Activator.CreateInstance(vt, v, vt.GetProperty("Comparer").GetValue(v)) : g == typeof(HashSet<>) ? Activator.CreateInstance(vt, v, vt.GetProperty("Comparer").GetValue(v)) : Activator.CreateInstance(vt, v);
                            f.SetValue(copy, c2);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
    }
}

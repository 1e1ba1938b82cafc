// Stand-in for Unity's Addressables and ResourceManager handles: loads answer at once from a resolver the host game's stand-in sets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed
    }

    // The operation behind a handle; handles are structs that share it.
    internal class AddressableOperation
    {
        public object result;
        public AsyncOperationStatus status;
        public Exception exception;
        public bool released;
        public readonly List<Delegate> completed = new List<Delegate>();
    }

    public struct AsyncOperationHandle<TObject> : IEquatable<AsyncOperationHandle<TObject>>
    {
        internal readonly AddressableOperation op;

        internal AsyncOperationHandle(AddressableOperation op)
        {
            this.op = op;
        }

        public TObject Result => op != null && op.result is TObject t ? t : default;

        public AsyncOperationStatus Status => op?.status ?? AsyncOperationStatus.None;

        public bool IsDone => op == null || op.status != AsyncOperationStatus.None;

        public System.Collections.IEnumerator GetEnumerator() => Enumerable.Empty<object>().GetEnumerator();

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add
            {
                if (value == null || op == null) return;
                op.completed.Add(value);
                if (IsDone) Fire(value, this);
            }
            remove => op?.completed.Remove(value);
        }

        static void Fire(Action<AsyncOperationHandle<TObject>> a, AsyncOperationHandle<TObject> h)
        {
            try
            {
                a(h);
            }
            catch (Exception e)
            {
                EngineLoop.LogException(e);
            }
        }

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> obj) => new AsyncOperationHandle(obj.op);

        public bool Equals(AsyncOperationHandle<TObject> other) => ReferenceEquals(op, other.op);

        public override bool Equals(object obj) => obj is AsyncOperationHandle<TObject> h && Equals(h);

        public override int GetHashCode() => op?.GetHashCode() ?? 0;
    }

    public struct AsyncOperationHandle : IEquatable<AsyncOperationHandle>
    {
        internal readonly AddressableOperation op;

        internal AsyncOperationHandle(AddressableOperation op)
        {
            this.op = op;
        }

        public bool Equals(AsyncOperationHandle other) => ReferenceEquals(op, other.op);

        public override bool Equals(object obj) => obj is AsyncOperationHandle h && Equals(h);

        public override int GetHashCode() => op?.GetHashCode() ?? 0;
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // Set by the host game's stand-in: (key, asked type) -> asset or null. With no resolver, a blank asset named after the key answers.
        public static Func<string, Type, object> resolver;

        // Every key asked, in order (for tests and diagnostics).
        public static readonly List<string> requestedKeys = new List<string>();

        public static readonly List<object> released = new List<object>();

        /// <summary>
        /// The stub resolves the key and sets Succeeded or Failed before the handle is returned, so
        /// IsDone is already true. In Addressables the load runs asynchronously, and the handle is
        /// usually still in progress when it is returned.
        /// </summary>
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var op = new AddressableOperation();
            try
            {
                object asset = Resolve(key, typeof(TObject));
                if (asset is TObject)
                {
                    op.result = asset;
                    op.status = AsyncOperationStatus.Succeeded;
                }
                else
                {
                    op.status = AsyncOperationStatus.Failed;
                    op.exception = new InvalidKeyException(key, typeof(TObject));
                    Debug.LogError(op.exception.Message);
                }
            }
            catch (Exception e)
            {
                op.status = AsyncOperationStatus.Failed;
                op.exception = e;
                EngineLoop.LogException(e);
            }
            return new AsyncOperationHandle<TObject>(op);
        }

        public static void Release<TObject>(TObject obj)
        {
            // This only records the object. Addressables also lowers the reference count of the
            // operation that loaded the object, and may unload the asset.
            released.Add(obj);
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => Release((AsyncOperationHandle)handle);

        public static void Release(AsyncOperationHandle handle)
        {
            // After release the handle keeps its Result and Status and nothing is unloaded, unlike
            // Addressables, where a released handle becomes invalid.
            if (handle.op == null || handle.op.released) return;
            handle.op.released = true;
            released.Add(handle.op.result);
        }

        static string KeyString(object key)
        {
            if (key is IKeyEvaluator k) key = k.RuntimeKey;
            return key?.ToString() ?? "";
        }

        internal static object Resolve(object key, Type type)
        {
            string k = KeyString(key);
            requestedKeys.Add(k);
            if (resolver != null) return resolver(k, type);
            // Without a resolver, any key succeeds here with a blank asset, whereas Addressables
            // fails a key that has no location with an InvalidKeyException.
            return BlankAsset(k, type);
        }

        static readonly Dictionary<(string, Type), object> blanks = new Dictionary<(string, Type), object>();

        // A plain asset of the asked type named after the key's file name; the same key and type give the same asset.
        public static object BlankAsset(string key, Type type)
        {
            if (blanks.TryGetValue((key, type), out var cached) && !(cached is Object o && !o)) return cached;
            string name = Path.GetFileNameWithoutExtension(key ?? "");
            object asset = null;
            if (type == typeof(GameObject) || type == typeof(Object) || type == typeof(object))
            {
                var go = new GameObject(name);
                Object.DontDestroyOnLoad(go);
                asset = go;
            }
            else if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract)
            {
                asset = ScriptableObject.CreateInstance(type);
            }
            else if (typeof(Component).IsAssignableFrom(type) && !type.IsAbstract)
            {
                var go = new GameObject(name);
                Object.DontDestroyOnLoad(go);
                asset = go.AddComponent(type);
            }
            else if (!type.IsAbstract && !type.IsInterface)
            {
                asset = Construct(type);
            }
            if (asset is Object uo) uo.name = name;
            if (asset != null) blanks[(key, type)] = asset;
            return asset;
        }

        static object Construct(Type type)
        {
            if (type.IsValueType) return Activator.CreateInstance(type);
            foreach (var c in type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).OrderBy(c => c.GetParameters().Length))
            {
                try
                {
                    var args = c.GetParameters().Select(p => p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : p.ParameterType == typeof(string) ? "" : null).ToArray();
                    return c.Invoke(args);
                }
                catch (Exception)
                {
                }
            }
            return null;
        }
    }

    public class InvalidKeyException : Exception
    {
        public object Key { get; }

        public Type Type { get; }

        public InvalidKeyException(object key) : this(key, typeof(object))
        {
        }

        public InvalidKeyException(object key, Type type) : base("Exception of type 'UnityEngine.AddressableAssets.InvalidKeyException' was thrown. No Location found for Key=" + key + ", Type=" + type)
        {
            Key = key;
            Type = type;
        }
    }

    public interface IKeyEvaluator
    {
        object RuntimeKey { get; }

        bool RuntimeKeyIsValid();
    }

    [Serializable]
    public class AssetReference : IKeyEvaluator
    {
        [SerializeField] protected internal string m_AssetGUID = "";

        public AssetReference()
        {
        }

        public AssetReference(string guid)
        {
            m_AssetGUID = guid ?? "";
        }

        public virtual object RuntimeKey => m_AssetGUID;

        public virtual bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(m_AssetGUID);

        public override string ToString() => "[" + m_AssetGUID + "]";
    }

    [Serializable]
    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid)
        {
        }
    }

    [Serializable]
    public class AssetReferenceGameObject : AssetReferenceT<GameObject>
    {
        public AssetReferenceGameObject(string guid) : base(guid)
        {
        }
    }
}

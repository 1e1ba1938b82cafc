// Stand-in for Unity's Addressables and ResourceManager handles: loads answer at once from a resolver the host game's stand-in sets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed
    }

    public struct DownloadStatus
    {
        public long TotalBytes;
        public long DownloadedBytes;
        public bool IsDone;
        public float Percent => TotalBytes > 0 ? (float)DownloadedBytes / TotalBytes : IsDone ? 1f : 0f;
    }

    // The operation behind a handle; handles are structs that share it.
    internal class AddressableOperation
    {
        public object result;
        public AsyncOperationStatus status;
        public Exception exception;
        public string debugName = "";
        public bool released;
        public readonly List<Action<AsyncOperationHandle>> completedTypeless = new List<Action<AsyncOperationHandle>>();
        public readonly List<Action<AsyncOperationHandle>> destroyed = new List<Action<AsyncOperationHandle>>();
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

        public float PercentComplete => IsDone ? 1f : 0f;

        public Exception OperationException => op?.exception;

        public string DebugName => op?.debugName ?? "";

        public Task<TObject> Task => System.Threading.Tasks.Task.FromResult(Result);

        public System.Collections.IEnumerator GetEnumerator() => Enumerable.Empty<object>().GetEnumerator();

        public bool IsValid() => op != null && !op.released;

        public TObject WaitForCompletion() => Result;

        public DownloadStatus GetDownloadStatus() => new DownloadStatus { IsDone = IsDone };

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

        public event Action<AsyncOperationHandle> CompletedTypeless
        {
            add
            {
                if (value == null || op == null) return;
                op.completedTypeless.Add(value);
                if (IsDone) AsyncOperationHandle.Fire(value, new AsyncOperationHandle(op));
            }
            remove => op?.completedTypeless.Remove(value);
        }

        public event Action<AsyncOperationHandle> Destroyed
        {
            add
            {
                if (value != null) op?.destroyed.Add(value);
            }
            remove => op?.destroyed.Remove(value);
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

        public object Result => op?.result;

        public AsyncOperationStatus Status => op?.status ?? AsyncOperationStatus.None;

        public bool IsDone => op == null || op.status != AsyncOperationStatus.None;

        public float PercentComplete => IsDone ? 1f : 0f;

        public Exception OperationException => op?.exception;

        public string DebugName => op?.debugName ?? "";

        public Task<object> Task => System.Threading.Tasks.Task.FromResult(Result);

        public bool IsValid() => op != null && !op.released;

        public object WaitForCompletion() => Result;

        public AsyncOperationHandle<T> Convert<T>() => new AsyncOperationHandle<T>(op);

        public event Action<AsyncOperationHandle> Completed
        {
            add
            {
                if (value == null || op == null) return;
                op.completedTypeless.Add(value);
                if (IsDone) Fire(value, this);
            }
            remove => op?.completedTypeless.Remove(value);
        }

        public event Action<AsyncOperationHandle> Destroyed
        {
            add
            {
                if (value != null) op?.destroyed.Add(value);
            }
            remove => op?.destroyed.Remove(value);
        }

        internal static void Fire(Action<AsyncOperationHandle> a, AsyncOperationHandle h)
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

        public static string RuntimePath => "";

        public static string BuildPath => "";

        public static string PlayerBuildDataPath => "";

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var op = new AddressableOperation { debugName = KeyString(key) };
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

        public static AsyncOperationHandle<IList<TObject>> LoadAssetsAsync<TObject>(object key, Action<TObject> callback)
        {
            var list = new List<TObject>();
            var single = LoadAssetAsync<TObject>(key);
            if (single.Status == AsyncOperationStatus.Succeeded)
            {
                list.Add(single.Result);
                callback?.Invoke(single.Result);
            }
            var op = new AddressableOperation { debugName = KeyString(key), result = list, status = single.Status, exception = single.OperationException };
            return new AsyncOperationHandle<IList<TObject>>(op);
        }

        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Transform parent = null, bool instantiateInWorldSpace = false, bool trackHandle = true)
        {
            var load = LoadAssetAsync<GameObject>(key);
            var op = new AddressableOperation { debugName = KeyString(key), status = load.Status, exception = load.OperationException };
            if (load.Status == AsyncOperationStatus.Succeeded) op.result = Object.Instantiate(load.Result, parent, instantiateInWorldSpace);
            return new AsyncOperationHandle<GameObject>(op);
        }

        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Vector3 position, Quaternion rotation, Transform parent = null, bool trackHandle = true)
        {
            var load = LoadAssetAsync<GameObject>(key);
            var op = new AddressableOperation { debugName = KeyString(key), status = load.Status, exception = load.OperationException };
            if (load.Status == AsyncOperationStatus.Succeeded) op.result = Object.Instantiate(load.Result, position, rotation, parent);
            return new AsyncOperationHandle<GameObject>(op);
        }

        public static void Release<TObject>(TObject obj)
        {
            released.Add(obj);
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => Release((AsyncOperationHandle)handle);

        public static void Release(AsyncOperationHandle handle)
        {
            if (handle.op == null || handle.op.released) return;
            handle.op.released = true;
            released.Add(handle.op.result);
            foreach (var d in handle.op.destroyed.ToArray()) AsyncOperationHandle.Fire(d, handle);
        }

        public static bool ReleaseInstance(GameObject instance)
        {
            if (!instance) return false;
            Object.Destroy(instance);
            return true;
        }

        public static bool ReleaseInstance(AsyncOperationHandle handle)
        {
            Release(handle);
            return handle.Result is GameObject go && ReleaseInstance(go);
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
        [SerializeField] string m_SubObjectName;
        AsyncOperationHandle m_Operation;

        public AssetReference()
        {
        }

        public AssetReference(string guid)
        {
            m_AssetGUID = guid ?? "";
        }

        public virtual object RuntimeKey => m_AssetGUID;

        public virtual string AssetGUID => m_AssetGUID;

        public virtual string SubObjectName
        {
            get => m_SubObjectName;
            set => m_SubObjectName = value;
        }

        public AsyncOperationHandle OperationHandle => m_Operation;

        public bool IsDone => m_Operation.IsDone;

        public virtual Object Asset => m_Operation.IsValid() ? m_Operation.Result as Object : null;

        public virtual bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(m_AssetGUID);

        public bool IsValid() => m_Operation.IsValid();

        public virtual AsyncOperationHandle<TObject> LoadAssetAsync<TObject>()
        {
            var h = Addressables.LoadAssetAsync<TObject>(RuntimeKey);
            m_Operation = h;
            return h;
        }

        public virtual AsyncOperationHandle<GameObject> InstantiateAsync(Transform parent = null, bool instantiateInWorldSpace = false) => Addressables.InstantiateAsync(RuntimeKey, parent, instantiateInWorldSpace);

        public virtual AsyncOperationHandle<GameObject> InstantiateAsync(Vector3 position, Quaternion rotation, Transform parent = null) => Addressables.InstantiateAsync(RuntimeKey, position, rotation, parent);

        public virtual void ReleaseAsset()
        {
            if (m_Operation.IsValid()) Addressables.Release(m_Operation);
            m_Operation = default;
        }

        public virtual void ReleaseInstance(GameObject obj) => Addressables.ReleaseInstance(obj);

        public virtual bool ValidateAsset(Object obj) => true;

        public virtual bool ValidateAsset(string path) => true;

        public override string ToString() => "[" + m_AssetGUID + "]";
    }

    [Serializable]
    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid)
        {
        }

        public virtual AsyncOperationHandle<TObject> LoadAssetAsync() => LoadAssetAsync<TObject>();

        public new TObject Asset => base.Asset as TObject;

        public override bool ValidateAsset(Object obj) => obj is TObject;
    }

    [Serializable]
    public class AssetReferenceGameObject : AssetReferenceT<GameObject>
    {
        public AssetReferenceGameObject(string guid) : base(guid)
        {
        }
    }

    [Serializable]
    public class AssetReferenceTexture : AssetReferenceT<Texture>
    {
        public AssetReferenceTexture(string guid) : base(guid)
        {
        }
    }

    [Serializable]
    public class AssetReferenceTexture2D : AssetReferenceT<Texture2D>
    {
        public AssetReferenceTexture2D(string guid) : base(guid)
        {
        }
    }

    [Serializable]
    public class AssetReferenceSprite : AssetReferenceT<Sprite>
    {
        public AssetReferenceSprite(string guid) : base(guid)
        {
        }
    }
}

// Stand-in for RoR2's content management: content packs gathered from providers and loaded into the catalogs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public class NamedAssetCollection<TAsset> : IEnumerable<TAsset>
    {
        private readonly List<TAsset> assets = new List<TAsset>();
        public int Length => assets.Count;
        public TAsset this[int i] => assets[i];

        public static string NameOf(object asset)
        {
            if (asset is Type t) return t.FullName;
            if (asset is SkillDef sd && !string.IsNullOrEmpty(sd.skillName)) return sd.skillName;
            if (asset is EffectDef ed) return ed.prefabName;
            if (asset is UnlockableDef ud && !string.IsNullOrEmpty(ud.cachedName)) return ud.cachedName;
            if (asset is SurvivorDef sv && !string.IsNullOrEmpty(sv.cachedName)) return sv.cachedName;
            if (asset is NetworkSoundEventDef ns && !string.IsNullOrEmpty(ns.eventName)) return ns.eventName;
            if (asset is UnityEngine.Object o) return o ? o.name : null;
            return asset?.ToString();
        }

        public void Add(TAsset[] newAssets)
        {
            foreach (var a in newAssets) Add(a);
        }

        public void Add(TAsset asset)
        {
            if (asset != null && !assets.Contains(asset)) assets.Add(asset);
        }
        public TAsset Find(string name) => assets.FirstOrDefault(a => NameOf(a) == name);
        public bool Find(string name, out TAsset result)
        {
            result = Find(name);
            return result != null;
        }
        public void CopyFrom(NamedAssetCollection<TAsset> other)
        {
            assets.Clear();
            assets.AddRange(other.assets);
        }
        public IEnumerator<TAsset> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => assets.GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier;
        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> gameModePrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> networkedObjectPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public NamedAssetCollection<SceneDef> sceneDefs = new NamedAssetCollection<SceneDef>();
        public NamedAssetCollection<ItemDef> itemDefs = new NamedAssetCollection<ItemDef>();
        public NamedAssetCollection<EquipmentDef> equipmentDefs = new NamedAssetCollection<EquipmentDef>();
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public NamedAssetCollection<UnlockableDef> unlockableDefs = new NamedAssetCollection<UnlockableDef>();
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public NamedAssetCollection<NetworkSoundEventDef> networkSoundEventDefs = new NamedAssetCollection<NetworkSoundEventDef>();
        public NamedAssetCollection<GameEndingDef> gameEndingDefs = new NamedAssetCollection<GameEndingDef>();
        public NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.bodyPrefabs.CopyFrom(src.bodyPrefabs);
            dest.masterPrefabs.CopyFrom(src.masterPrefabs);
            dest.projectilePrefabs.CopyFrom(src.projectilePrefabs);
            dest.gameModePrefabs.CopyFrom(src.gameModePrefabs);
            dest.networkedObjectPrefabs.CopyFrom(src.networkedObjectPrefabs);
            dest.skillDefs.CopyFrom(src.skillDefs);
            dest.skillFamilies.CopyFrom(src.skillFamilies);
            dest.sceneDefs.CopyFrom(src.sceneDefs);
            dest.itemDefs.CopyFrom(src.itemDefs);
            dest.equipmentDefs.CopyFrom(src.equipmentDefs);
            dest.buffDefs.CopyFrom(src.buffDefs);
            dest.unlockableDefs.CopyFrom(src.unlockableDefs);
            dest.survivorDefs.CopyFrom(src.survivorDefs);
            dest.effectDefs.CopyFrom(src.effectDefs);
            dest.networkSoundEventDefs.CopyFrom(src.networkSoundEventDefs);
            dest.gameEndingDefs.CopyFrom(src.gameEndingDefs);
            dest.entityStateTypes.CopyFrom(src.entityStateTypes);
        }
    }

    public class ReadOnlyContentPack
    {
        private readonly ContentPack src;
        public ReadOnlyContentPack(ContentPack src) { this.src = src; }
        /// <summary>
        /// Returns the wrapped pack itself, so callers can still change it; the game's
        /// ReadOnlyContentPack offers only read-only views of each collection.
        /// </summary>
        public ContentPack contentPack => src;
    }

    public struct ContentPackLoadInfo
    {
        public int index;
        public string contentPackProviderIdentifier;
        public ContentPack previousContentPack;
        public int retries;
    }

    public class LoadStaticContentAsyncArgs
    {
        public float progress;
        public ReadOnlyArray<ContentPackLoadInfo> peerLoadInfos = new ReadOnlyArray<ContentPackLoadInfo>(new ContentPackLoadInfo[0]);
        public void ReportProgress(float p) => progress = p;
    }

    public class GetContentPackAsyncArgs
    {
        public ContentPack output;
        public int retriesRemaining;
        public float progress;
        public ReadOnlyArray<ContentPackLoadInfo> peerLoadInfos = new ReadOnlyArray<ContentPackLoadInfo>(new ContentPackLoadInfo[0]);
        public void ReportProgress(float p) => progress = p;
    }

    public class FinalizeAsyncArgs
    {
        public float progress;
        public ReadOnlyArray<ContentPackLoadInfo> peerLoadInfos = new ReadOnlyArray<ContentPackLoadInfo>(new ContentPackLoadInfo[0]);
        public ReadOnlyArray<ReadOnlyContentPack> finalContentPack = new ReadOnlyArray<ReadOnlyContentPack>(new ReadOnlyContentPack[0]);
        public void ReportProgress(float p) => progress = p;
    }

    public struct ReadOnlyArray<T> : IEnumerable<T>
    {
        private readonly T[] items;
        public ReadOnlyArray(T[] items) { this.items = items; }
        public int Length => items?.Length ?? 0;
        public T this[int i] => items[i];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(items ?? new T[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);

        public static event CollectContentPackProvidersDelegate collectContentPackProviders;
        public static event Action onContentPacksAssigned;

        private static readonly List<ContentPack> packs = new List<ContentPack>();
        public static IEnumerable<ReadOnlyContentPack> allLoadedContentPacks => packs.Select(p => new ReadOnlyContentPack(p));
        public static bool loaded { get; private set; }

        // Runs an enumerator to its end, stepping into nested enumerators it yields.
        public static void RunToEnd(IEnumerator e)
        {
            if (e == null) return;
            var stack = new Stack<IEnumerator>();
            stack.Push(e);
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) stack.Push(nested);
            }
        }

        // The stand-in's content load: collects providers, runs them to the end and fills the catalogs.
        public static void LoadContent()
        {
            // All three passes run synchronously inside this one call, one provider after another,
            // whereas the game steps the providers' enumerators across several frames; RunToEnd
            // skips any yielded value that is not an enumerator.
            var providers = new List<IContentPackProvider> { new HostContent.Provider() };
            collectContentPackProviders?.Invoke(p => { if (p != null && !providers.Contains(p)) providers.Add(p); });
            packs.Clear();
            foreach (var p in providers)
            {
                try { RunToEnd(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs())); }
                catch (Exception ex) { EngineLoop.LogException(ex); }
            }
            foreach (var p in providers)
            {
                // Here retriesRemaining stays 0 and peerLoadInfos stays empty; if a provider
                // throws, the exception is logged and its partly filled pack is still added, with
                // no retry.
                var args = new GetContentPackAsyncArgs { output = new ContentPack { identifier = p.identifier } };
                try { RunToEnd(p.GenerateContentPackAsync(args)); }
                catch (Exception ex) { EngineLoop.LogException(ex); }
                if (string.IsNullOrEmpty(args.output.identifier)) args.output.identifier = p.identifier;
                packs.Add(args.output);
            }
            var ro = new ReadOnlyArray<ReadOnlyContentPack>(packs.Select(x => new ReadOnlyContentPack(x)).ToArray());
            foreach (var p in providers)
            {
                try { RunToEnd(p.FinalizeAsync(new FinalizeAsyncArgs { finalContentPack = ro })); }
                catch (Exception ex) { EngineLoop.LogException(ex); }
            }
            Catalogs.LoadAll(packs);
            loaded = true;
            onContentPacksAssigned?.Invoke();
        }
    }
}

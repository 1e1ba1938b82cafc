// Stand-in for RoR2's content catalogs: name/index lookup over the loaded content packs plus the host's templates.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntityStates;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    // An index into BodyCatalog; converts to int implicitly (the mod compares it with ints).
    public readonly struct BodyIndex : IEquatable<BodyIndex>
    {
        /// <summary>
        /// RoR2 declares BodyIndex as an enum with None = -1. This struct keeps the same values but
        /// is not an enum, so Enum methods and enum casts written against the real type do not
        /// apply here, and ConvertTo has to convert to it by hand.
        /// </summary>
        public static readonly BodyIndex None = new BodyIndex(-1);
        private readonly int value;
        private BodyIndex(int value) { this.value = value; }
        public static implicit operator int(BodyIndex b) => b.value;
        public static explicit operator BodyIndex(int i) => new BodyIndex(i);
        public static bool operator ==(BodyIndex a, BodyIndex b) => a.value == b.value;
        public static bool operator !=(BodyIndex a, BodyIndex b) => a.value != b.value;
        public bool Equals(BodyIndex other) => other.value == value;
        public override bool Equals(object obj) => obj is BodyIndex b && b.value == value;
        public override int GetHashCode() => value;
        public override string ToString() => value == -1 ? "None" : value.ToString();
    }

    public enum SurvivorIndex { None = -1 }
    public enum EffectIndex { Invalid = -1 }
    public enum UnlockableIndex { None = -1 }
    public enum NetworkSoundEventIndex { Invalid = -1 }
    public enum SceneIndex { Invalid = -1 }
    public enum GameEndingIndex { Invalid = -1 }

    public static class Catalogs
    {
        // Sets an index member on another owner's type whatever its shape (field, property, backing field).
        public static void SetMember(object target, string name, object value)
        {
            if (target == null) return;
            const BindingFlags f = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var field = t.GetField(name, f) ?? t.GetField("<" + name + ">k__BackingField", f);
                if (field != null)
                {
                    field.SetValue(target, ConvertTo(value, field.FieldType));
                    return;
                }
                var prop = t.GetProperty(name, f);
                if (prop != null && prop.CanWrite)
                {
                    prop.SetValue(target, ConvertTo(value, prop.PropertyType));
                    return;
                }
            }
        }

        private static object ConvertTo(object v, Type t)
        {
            if (v == null || t.IsInstanceOfType(v)) return v;
            if (t.IsEnum) return Enum.ToObject(t, Convert.ToInt32(v));
            if (t == typeof(BodyIndex)) return (BodyIndex)Convert.ToInt32(v);
            return Convert.ChangeType(v, t);
        }

        public static void LoadAll(IEnumerable<ContentPack> packs)
        {
            var list = packs.ToList();
            BodyCatalog.Load(list.SelectMany(p => p.bodyPrefabs));
            MasterCatalog.Load(list.SelectMany(p => p.masterPrefabs));
            SkillCatalog.Load(list.SelectMany(p => p.skillDefs), list.SelectMany(p => p.skillFamilies));
            EntityStateCatalog.Load(list.SelectMany(p => p.entityStateTypes));
            BuffCatalog.Load(list.SelectMany(p => p.buffDefs));
            ItemCatalog.Load(list.SelectMany(p => p.itemDefs));
            EquipmentCatalog.Load(list.SelectMany(p => p.equipmentDefs));
            UnlockableCatalog.Load(list.SelectMany(p => p.unlockableDefs));
            EffectCatalog.Load(list.SelectMany(p => p.effectDefs));
            ProjectileCatalog.Load(list.SelectMany(p => p.projectilePrefabs));
            NetworkSoundEventCatalog.Load(list.SelectMany(p => p.networkSoundEventDefs));
            SceneCatalog.Load(list.SelectMany(p => p.sceneDefs));
            SurvivorCatalog.Load(list.SelectMany(p => p.survivorDefs));
            GameEndingCatalog.Load(list.SelectMany(p => p.gameEndingDefs));
        }

        internal static T[] Unique<T>(IEnumerable<T> items) where T : class
        {
            var seen = new HashSet<string>();
            var result = new List<T>();
            foreach (var i in items)
            {
                if (i == null) continue;
                var n = NamedAssetCollection<T>.NameOf(i) ?? "";
                if (seen.Add(n)) result.Add(i);
            }
            return result.ToArray();
        }
    }

    public static class BodyCatalog
    {
        private static GameObject[] prefabs = new GameObject[0];
        private static CharacterBody[] bodies = new CharacterBody[0];
        private static readonly Dictionary<string, BodyIndex> byName = new Dictionary<string, BodyIndex>();
        public static event Action<GameObject[]> getAdditionalEntries;
        public static ResourceAvailability availability;
        public static IEnumerable<GameObject> allBodyPrefabs => prefabs;

        internal static void Load(IEnumerable<GameObject> items)
        {
            prefabs = Catalogs.Unique(items);
            bodies = prefabs.Select(p => p.GetComponent<CharacterBody>()).ToArray();
            byName.Clear();
            for (int i = 0; i < prefabs.Length; i++)
            {
                byName[prefabs[i].name] = (BodyIndex)i;
                if (bodies[i]) Catalogs.SetMember(bodies[i], "bodyIndex", i);
            }
            availability.MakeAvailable();
        }

        public static BodyIndex FindBodyIndex(string bodyName) =>
            bodyName != null && byName.TryGetValue(bodyName, out var i) ? i : BodyIndex.None;
        public static BodyIndex FindBodyIndex(GameObject bodyObject) =>
            bodyObject ? FindBodyIndex(bodyObject.GetComponent<CharacterBody>()) : BodyIndex.None;
        /// <summary>
        /// RoR2 returns the body's own bodyIndex here. This stub trusts that index only when it is
        /// in range, and otherwise looks the body up by its object name with "(Clone)" removed.
        /// </summary>
        public static BodyIndex FindBodyIndex(CharacterBody body)
        {
            if (!body) return BodyIndex.None;
            if (body.bodyIndex != BodyIndex.None && (int)body.bodyIndex < prefabs.Length) return body.bodyIndex;
            return FindBodyIndex(body.gameObject.name.Replace("(Clone)", ""));
        }
        public static GameObject FindBodyPrefab(string bodyName)
        {
            var i = FindBodyIndex(bodyName);
            return i == BodyIndex.None ? null : prefabs[(int)i];
        }
        public static GameObject GetBodyPrefab(BodyIndex bodyIndex) =>
            (int)bodyIndex >= 0 && (int)bodyIndex < prefabs.Length ? prefabs[(int)bodyIndex] : null;
        public static CharacterBody GetBodyPrefabBodyComponent(BodyIndex bodyIndex) =>
            (int)bodyIndex >= 0 && (int)bodyIndex < bodies.Length ? bodies[(int)bodyIndex] : null;
        public static string GetBodyName(BodyIndex bodyIndex) => GetBodyPrefab(bodyIndex)?.name;
        public static GenericSkill[] GetBodyPrefabSkillSlots(BodyIndex bodyIndex)
        {
            var p = GetBodyPrefab(bodyIndex);
            return p ? p.GetComponents<GenericSkill>() : new GenericSkill[0];
        }
        public static SkinDef[] GetBodySkins(BodyIndex bodyIndex)
        {
            var body = GetBodyPrefabBodyComponent(bodyIndex);
            var model = body ? body.GetComponent<ModelLocator>() : null;
            var skins = model && model.modelTransform ? model.modelTransform.GetComponent<ModelSkinController>() : null;
            return skins ? skins.skins : new SkinDef[0];
        }
    }

    /// <summary>
    /// Unlike RoR2's ResourceAvailability, which records that it has become available and runs
    /// later CallWhenAvailable callbacks at once, this struct keeps no flag and has no way to add a
    /// callback. MakeAvailable only clears and invokes whatever onAvailable already holds.
    /// </summary>
    public struct ResourceAvailability
    {
        private Action onAvailable;
        public void MakeAvailable()
        {
            var a = onAvailable;
            onAvailable = null;
            a?.Invoke();
        }
    }

    public static class MasterCatalog
    {
        public struct MasterIndex : IEquatable<MasterIndex>
        {
            public static readonly MasterIndex none = new MasterIndex(-1);
            private readonly int i;
            public MasterIndex(int i) { this.i = i; }
            public static explicit operator int(MasterIndex m) => m.i;
            public static explicit operator MasterIndex(int i) => new MasterIndex(i);
            public static bool operator ==(MasterIndex a, MasterIndex b) => a.i == b.i;
            public static bool operator !=(MasterIndex a, MasterIndex b) => a.i != b.i;
            public bool Equals(MasterIndex o) => o.i == i;
            public override bool Equals(object o) => o is MasterIndex m && m.i == i;
            public override int GetHashCode() => i;
            public override string ToString() => i.ToString();
        }

        private static GameObject[] prefabs = new GameObject[0];
        public static IEnumerable<GameObject> masterPrefabs => prefabs;

        internal static void Load(IEnumerable<GameObject> items)
        {
            prefabs = Catalogs.Unique(items);
            for (int i = 0; i < prefabs.Length; i++)
            {
                var m = prefabs[i].GetComponent<CharacterMaster>();
                if (m) Catalogs.SetMember(m, "masterIndex", new MasterIndex(i));
            }
        }

        public static MasterIndex FindMasterIndex(string masterName)
        {
            for (int i = 0; i < prefabs.Length; i++) if (prefabs[i].name == masterName) return new MasterIndex(i);
            return MasterIndex.none;
        }
        public static MasterIndex FindMasterIndex(GameObject masterObject) =>
            masterObject ? FindMasterIndex(masterObject.name.Replace("(Clone)", "")) : MasterIndex.none;
        public static GameObject FindMasterPrefab(string masterName) => GetMasterPrefab(FindMasterIndex(masterName));
        public static GameObject GetMasterPrefab(MasterIndex masterIndex) =>
            (int)masterIndex >= 0 && (int)masterIndex < prefabs.Length ? prefabs[(int)masterIndex] : null;
    }

    public static class SurvivorCatalog
    {
        private static SurvivorDef[] defs = new SurvivorDef[0];
        public static IEnumerable<SurvivorDef> allSurvivorDefs => defs;
        public static IEnumerable<SurvivorDef> orderedSurvivorDefs => defs.OrderBy(d => d.desiredSortPosition);

        internal static void Load(IEnumerable<SurvivorDef> items)
        {
            defs = Catalogs.Unique(items);
            for (int i = 0; i < defs.Length; i++)
            {
                defs[i].survivorIndex = (SurvivorIndex)i;
                if (string.IsNullOrEmpty(defs[i].cachedName)) defs[i].cachedName = defs[i].name;
            }
        }

        public static SurvivorDef GetSurvivorDef(SurvivorIndex survivorIndex) =>
            (int)survivorIndex >= 0 && (int)survivorIndex < defs.Length ? defs[(int)survivorIndex] : null;
        public static SurvivorDef FindSurvivorDefFromBody(GameObject body)
        {
            if (!body) return null;
            var n = body.name.Replace("(Clone)", "");
            return defs.FirstOrDefault(d => d.bodyPrefab && (d.bodyPrefab == body || d.bodyPrefab.name == n));
        }
    }

    public static class SkillCatalog
    {
        private static SkillDef[] skills = new SkillDef[0];
        private static SkillFamily[] families = new SkillFamily[0];
        public static IEnumerable<SkillDef> allSkillDefs => skills;
        public static ResourceAvailability skillsDefined;

        internal static void Load(IEnumerable<SkillDef> skillDefs, IEnumerable<SkillFamily> skillFamilies)
        {
            var fams = Catalogs.Unique(skillFamilies).ToList();
            var all = skillDefs.Where(s => s != null).Distinct().ToList();
            foreach (var f in fams)
                if (f.variants != null)
                    foreach (var v in f.variants) if (v.skillDef != null && !all.Contains(v.skillDef)) all.Add(v.skillDef);
            skills = all.ToArray();
            families = fams.ToArray();
            for (int i = 0; i < skills.Length; i++) Catalogs.SetMember(skills[i], "skillIndex", i);
            for (int i = 0; i < families.Length; i++) Catalogs.SetMember(families[i], "catalogIndex", i);
            skillsDefined.MakeAvailable();
        }
    }

    public static class EntityStateCatalog
    {
        private static Type[] types = new Type[0];

        internal static void Load(IEnumerable<Type> items)
        {
            // This stub only keeps the distinct non-null types. RoR2's catalog also gives each
            // state type an index that is used to instantiate and network states, and none of that
            // exists here.
            types = items.Where(t => t != null).Distinct().ToArray();
        }
    }

    public static class BuffCatalog
    {
        private static BuffDef[] defs = new BuffDef[0];
        public static BuffDef[] buffDefs => defs;

        internal static void Load(IEnumerable<BuffDef> items)
        {
            defs = Catalogs.Unique(items);
            for (int i = 0; i < defs.Length; i++) Catalogs.SetMember(defs[i], "buffIndex", i);
        }

        public static BuffDef GetBuffDef(BuffIndex buffIndex) =>
            (int)buffIndex >= 0 && (int)buffIndex < defs.Length ? defs[(int)buffIndex] : null;
        public static BuffIndex FindBuffIndex(string buffName)
        {
            for (int i = 0; i < defs.Length; i++) if (defs[i].name == buffName) return (BuffIndex)i;
            return BuffIndex.None;
        }
    }

    public static class ItemCatalog
    {
        private static ItemDef[] defs = new ItemDef[0];
        public static ResourceAvailability availability;

        internal static void Load(IEnumerable<ItemDef> items)
        {
            defs = Catalogs.Unique(items);
            for (int i = 0; i < defs.Length; i++) Catalogs.SetMember(defs[i], "itemIndex", i);
            availability.MakeAvailable();
        }

        public static ItemDef GetItemDef(ItemIndex itemIndex) =>
            (int)itemIndex >= 0 && (int)itemIndex < defs.Length ? defs[(int)itemIndex] : null;
        public static ItemIndex FindItemIndex(string itemName)
        {
            for (int i = 0; i < defs.Length; i++) if (defs[i].name == itemName) return (ItemIndex)i;
            return ItemIndex.None;
        }
    }

    public static class EquipmentCatalog
    {
        private static EquipmentDef[] defs = new EquipmentDef[0];

        internal static void Load(IEnumerable<EquipmentDef> items)
        {
            defs = Catalogs.Unique(items);
            for (int i = 0; i < defs.Length; i++) Catalogs.SetMember(defs[i], "equipmentIndex", i);
        }

        public static EquipmentDef GetEquipmentDef(EquipmentIndex equipmentIndex) =>
            (int)equipmentIndex >= 0 && (int)equipmentIndex < defs.Length ? defs[(int)equipmentIndex] : null;
        public static EquipmentIndex FindEquipmentIndex(string equipmentName)
        {
            for (int i = 0; i < defs.Length; i++) if (defs[i].name == equipmentName) return (EquipmentIndex)i;
            return EquipmentIndex.None;
        }
    }

    public static class UnlockableCatalog
    {
        private static UnlockableDef[] defs = new UnlockableDef[0];
        public static IEnumerable<UnlockableDef> allUnlockableDefs => defs;

        internal static void Load(IEnumerable<UnlockableDef> items)
        {
            var list = Catalogs.Unique(items).ToList();
            // achievements may reward unlockables nobody added to a pack: the game creates those too
            defs = list.ToArray();
            for (int i = 0; i < defs.Length; i++)
            {
                defs[i].index = (UnlockableIndex)i;
                if (string.IsNullOrEmpty(defs[i].cachedName)) defs[i].cachedName = defs[i].name;
            }
        }

        public static UnlockableDef GetUnlockableDef(string name) =>
            string.IsNullOrEmpty(name) ? null : defs.FirstOrDefault(d => d.cachedName == name) ?? defs.FirstOrDefault(d => d.name == name);
    }

    public class EffectDef
    {
        public GameObject prefab;
        public string prefabName;
        public EffectComponent prefabEffectComponent;
        public VFXAttributes prefabVfxAttributes;
        public EffectIndex index = EffectIndex.Invalid;
        public string spawnSoundEventName;
        public Func<EffectData, bool> cullMethod;

        public EffectDef() { }
        public EffectDef(GameObject effectPrefab)
        {
            prefab = effectPrefab;
            prefabName = effectPrefab ? effectPrefab.name : null;
            prefabEffectComponent = effectPrefab ? effectPrefab.GetComponent<EffectComponent>() : null;
            prefabVfxAttributes = effectPrefab ? effectPrefab.GetComponent<VFXAttributes>() : null;
        }
    }

    public static class EffectCatalog
    {
        private static EffectDef[] defs = new EffectDef[0];

        internal static void Load(IEnumerable<EffectDef> items)
        {
            var list = new List<EffectDef>();
            foreach (var d in items)
                if (d != null && d.prefab && !list.Any(x => x.prefab == d.prefab)) list.Add(d);
            defs = list.ToArray();
            for (int i = 0; i < defs.Length; i++)
            {
                defs[i].index = (EffectIndex)i;
                if (defs[i].prefabName == null) defs[i].prefabName = defs[i].prefab.name;
                if (defs[i].prefabEffectComponent == null) defs[i].prefabEffectComponent = defs[i].prefab.GetComponent<EffectComponent>();
                if (defs[i].prefabEffectComponent) Catalogs.SetMember(defs[i].prefabEffectComponent, "effectIndex", i);
            }
        }

        public static EffectDef GetEffectDef(EffectIndex effectIndex) =>
            (int)effectIndex >= 0 && (int)effectIndex < defs.Length ? defs[(int)effectIndex] : null;
    }

    public static class ProjectileCatalog
    {
        private static GameObject[] prefabs = new GameObject[0];
        public static int projectilePrefabCount => prefabs.Length;

        internal static void Load(IEnumerable<GameObject> items)
        {
            prefabs = Catalogs.Unique(items);
            for (int i = 0; i < prefabs.Length; i++)
            {
                var pc = prefabs[i].GetComponent<ProjectileController>();
                if (pc) Catalogs.SetMember(pc, "catalogIndex", i);
            }
        }

        public static GameObject GetProjectilePrefab(int projectileIndex) =>
            projectileIndex >= 0 && projectileIndex < prefabs.Length ? prefabs[projectileIndex] : null;
        public static int FindProjectileIndex(string projectileName)
        {
            for (int i = 0; i < prefabs.Length; i++) if (prefabs[i].name == projectileName) return i;
            return -1;
        }
    }

    public class NetworkSoundEventDef : ScriptableObject
    {
        public NetworkSoundEventIndex index = NetworkSoundEventIndex.Invalid;
        public string eventName;
        public uint akId;
    }

    public static class NetworkSoundEventCatalog
    {
        private static NetworkSoundEventDef[] defs = new NetworkSoundEventDef[0];

        internal static void Load(IEnumerable<NetworkSoundEventDef> items)
        {
            defs = items.Where(d => d != null).Distinct().ToArray();
            for (int i = 0; i < defs.Length; i++) defs[i].index = (NetworkSoundEventIndex)i;
        }
        public static NetworkSoundEventDef GetNetworkSoundEventDef(NetworkSoundEventIndex index) =>
            (int)index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;
        public static string GetEventNameFromNetworkIndex(NetworkSoundEventIndex index) => GetNetworkSoundEventDef(index)?.eventName;
    }

    public class GameEndingDef : ScriptableObject
    {
        public GameEndingIndex gameEndingIndex = GameEndingIndex.Invalid;
        public string cachedName;
        public string endingTextToken;
        public bool isWin;
        public bool showCredits;
        public Color backgroundColor;
        public Color foregroundColor;
        public uint lunarCoinReward;
    }

    public static class GameEndingCatalog
    {
        private static GameEndingDef[] defs = new GameEndingDef[0];
        internal static void Load(IEnumerable<GameEndingDef> items)
        {
            defs = Catalogs.Unique(items);
            for (int i = 0; i < defs.Length; i++)
            {
                defs[i].gameEndingIndex = (GameEndingIndex)i;
                if (string.IsNullOrEmpty(defs[i].cachedName)) defs[i].cachedName = defs[i].name;
            }
        }
        public static GameEndingDef FindGameEndingDef(string name) => defs.FirstOrDefault(d => d.cachedName == name || d.name == name);
    }
}

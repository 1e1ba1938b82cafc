// Stand-in for the host game's items, equipment and buffs: definitions, indices, the inventory and the equipment slot (which carries out Goobo Jr only).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum BuffIndex { None = -1 }

    public enum ItemTier
    {
        Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss, AssignedAtRuntime
    }

    public enum ItemTag
    {
        Any, Damage, Healing, Utility, OnKillEffect, EquipmentRelated, SprintRelated, AIBlacklist, Cleansable,
        CannotCopy, CannotSteal, CannotDuplicate, WorldUnique, BrotherBlacklist, HoldoutZoneRelated, InteractableRelated,
        ObliterationRelated, OnStageBeginEffect, CanBeTemporary, Count
    }

    public class ItemTierDef : ScriptableObject
    {
        public ItemTier _tier;
        public ItemTier tier { get => _tier; set => _tier = value; }
        public bool isDroppable = true;
        public bool canScrap = true;
        public bool canRestack = true;
    }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex _itemIndex = ItemIndex.None;
        public ItemIndex itemIndex { get => _itemIndex; set => _itemIndex = value; }
        public string nameToken = "";
        public string pickupToken = "";
        public string descriptionToken = "";
        public string loreToken = "";
        public ItemTierDef _itemTierDef;
        [Obsolete] public ItemTier deprecatedTier = ItemTier.NoTier;
        public UnlockableDef unlockableDef;
        public GameObject pickupModelPrefab;
        public UnityEngine.AddressableAssets.AssetReferenceGameObject pickupModelReference;
        public Sprite pickupIconSprite;
        public bool isConsumed;
        public bool hidden;
        public bool canRemove = true;
        public ItemTag[] tags = Array.Empty<ItemTag>();
        public ItemDef[] requiredExpansion;

#pragma warning disable 612, 618
        public ItemTier tier
        {
            get => _itemTierDef ? _itemTierDef.tier : deprecatedTier;
        }
#pragma warning restore 612, 618
    }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex _equipmentIndex = EquipmentIndex.None;
        public EquipmentIndex equipmentIndex { get => _equipmentIndex; set => _equipmentIndex = value; }
        public GameObject pickupModelPrefab;
        public UnityEngine.AddressableAssets.AssetReferenceGameObject pickupModelReference;
        public float cooldown = 30f;
        public string nameToken = "";
        public string pickupToken = "";
        public string descriptionToken = "";
        public string loreToken = "";
        public Sprite pickupIconSprite;
        public UnlockableDef unlockableDef;
        public bool canDrop = true;
        public bool enigmaCompatible = true;
        public bool isLunar;
        public bool isBoss;
        public BuffDef passiveBuffDef;
        public bool appearsInSinglePlayer = true;
        public bool appearsInMultiPlayer = true;
        public bool canBeRandomlyTriggered = true;
    }

    public class BuffDef : ScriptableObject
    {
        [NonSerialized] public BuffIndex buffIndex = BuffIndex.None;
        public Sprite iconSprite;
        public Color buffColor = Color.white;
        public bool canStack;
        public EliteDef eliteDef;
        public bool isDebuff;
        public bool isCooldown;
        public bool isHidden;
        public bool ignoreGrowthNectar;
        public NetworkSoundEventDef startSfx;
    }

    public class EliteDef : ScriptableObject
    {
        public string modifierToken = "";
        public EquipmentDef eliteEquipmentDef;
        public Color32 color;
        public float healthBoostCoefficient = 1f;
        public float damageBoostCoefficient = 1f;
    }

    public class Inventory : MonoBehaviour
    {
        readonly Dictionary<ItemIndex, int> counts = new Dictionary<ItemIndex, int>();
        [NonSerialized] public List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();
        public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;
        public byte activeEquipmentSlot;
        public uint infusionBonus;

        public event Action onInventoryChanged;
        public static event Action<Inventory> onInventoryChangedGlobal;
        public event Action<EquipmentIndex, uint> onEquipmentExternalRestockServer;
        public static event Action<Inventory, ItemIndex, int> onServerItemGiven;

        public int GetItemCount(ItemIndex itemIndex) => counts.TryGetValue(itemIndex, out var c) ? c : 0;
        public int GetItemCount(ItemDef itemDef) => itemDef ? GetItemCount(itemDef.itemIndex) : 0;

        /// <summary>
        /// No server check here: the game's GiveItem logs a warning and changes nothing when it is
        /// called off the server, while this one updates the counts wherever it runs.
        /// </summary>
        public void GiveItem(ItemIndex itemIndex, int count = 1)
        {
            if (itemIndex == ItemIndex.None || count <= 0) return;
            int now = GetItemCount(itemIndex) + count;
            counts[itemIndex] = now;
            if (now == count) itemAcquisitionOrder.Add(itemIndex);
            onServerItemGiven?.Invoke(this, itemIndex, count);
            HandleInventoryChanged();
        }

        public void GiveItem(ItemDef itemDef, int count = 1)
        {
            if (itemDef) GiveItem(itemDef.itemIndex, count);
        }

        public void RemoveItem(ItemIndex itemIndex, int count = 1)
        {
            if (itemIndex == ItemIndex.None || count <= 0) return;
            int had = GetItemCount(itemIndex);
            if (had <= 0) return;
            int now = Math.Max(0, had - count);
            if (now == 0)
            {
                counts.Remove(itemIndex);
                itemAcquisitionOrder.Remove(itemIndex);
            }
            else counts[itemIndex] = now;
            HandleInventoryChanged();
        }

        public void RemoveItem(ItemDef itemDef, int count = 1)
        {
            if (itemDef) RemoveItem(itemDef.itemIndex, count);
        }

        public void CopyItemsFrom(Inventory other) => CopyItemsFrom(other, _ => true);

        public void CopyItemsFrom(Inventory other, Func<ItemIndex, bool> filter)
        {
            if (!other) return;
            counts.Clear();
            itemAcquisitionOrder.Clear();
            foreach (var i in other.itemAcquisitionOrder)
            {
                if (!filter(i)) continue;
                counts[i] = other.GetItemCount(i);
                itemAcquisitionOrder.Add(i);
            }
            HandleInventoryChanged();
        }

        public void CopyEquipmentFrom(Inventory other)
        {
            if (other) SetEquipmentIndex(other.currentEquipmentIndex);
        }

        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex)
        {
            if (currentEquipmentIndex == newEquipmentIndex) return;
            currentEquipmentIndex = newEquipmentIndex;
            HandleInventoryChanged();
        }

        public void HandleInventoryChanged()
        {
            try { onInventoryChanged?.Invoke(); } catch (Exception e) { EngineLoop.LogException(e); }
            try { onInventoryChangedGlobal?.Invoke(this); } catch (Exception e) { EngineLoop.LogException(e); }
        }
    }

    public class EquipmentSlot : MonoBehaviour
    {
        [NonSerialized] public CharacterBody characterBody;
        [NonSerialized] public InputBankTest inputBank;
        [NonSerialized] public TeamComponent teamComponent;
        [NonSerialized] public byte activeEquipmentSlot;
        [NonSerialized] public float cooldownTimer;
        [NonSerialized] public int subcooldownTimer;
        public int stock { get; private set; } = 1;
        /// <summary>
        /// Only this class can set maxStock, and nothing here does, so it stays 1; in the game,
        /// items can give the slot extra charges.
        /// </summary>
        public int maxStock { get; private set; } = 1;
        public static event Action<EquipmentSlot, EquipmentIndex> onServerEquipmentActivated;

        Inventory inventory => characterBody ? characterBody.inventory : null;
        public EquipmentIndex equipmentIndex => inventory ? inventory.currentEquipmentIndex : EquipmentIndex.None;

        void Awake()
        {
            characterBody = GetComponent<CharacterBody>();
            inputBank = GetComponent<InputBankTest>();
            teamComponent = GetComponent<TeamComponent>();
        }

        void FixedUpdate()
        {
            if (!characterBody) characterBody = GetComponent<CharacterBody>();
            if (!inputBank) inputBank = GetComponent<InputBankTest>();
            if (cooldownTimer > 0f)
            {
                cooldownTimer -= Time.fixedDeltaTime;
                if (cooldownTimer <= 0f) { cooldownTimer = 0f; stock = maxStock; }
            }
            if (inputBank && inputBank.activateEquipment.justPressed && characterBody && characterBody.hasEffectiveAuthority)
                ExecuteIfReady();
        }

        public bool ExecuteIfReady() => On.RoR2.EquipmentSlot.Invoke_ExecuteIfReady(s => s.ExecuteIfReadyCore(), this);

        bool ExecuteIfReadyCore()
        {
            if (equipmentIndex == EquipmentIndex.None || stock <= 0) return false;
            var def = EquipmentCatalog.GetEquipmentDef(equipmentIndex);
            if (!PerformEquipmentAction(def)) return false;
            stock--;
            // The cooldown is taken from the definition as it stands; the game shortens it by the
            // carrier's cooldown-reducing items.
            cooldownTimer = def ? def.cooldown : 0f;
            onServerEquipmentActivated?.Invoke(this, equipmentIndex);
            return true;
        }

        public bool PerformEquipmentAction(EquipmentDef equipmentDef) =>
            On.RoR2.EquipmentSlot.Invoke_PerformEquipmentAction((s, d) => s.PerformEquipmentActionCore(d), this, equipmentDef);

        // Goobo Jr. (GummyClone) copies the enemy under the aim onto this body's side and succeeds only when it did;
        // the stand-in carries out no other equipment.
        bool PerformEquipmentActionCore(EquipmentDef equipmentDef)
        {
            if (!equipmentDef || equipmentDef != DLC1Content.Equipment.GummyClone) return false;
            var aim = GetAimRay();
            var search = new BullseyeSearch
            {
                viewer = characterBody,
                searchOrigin = aim.origin,
                searchDirection = aim.direction,
                maxAngleFilter = 10f,
                maxDistanceFilter = 100f,
                teamMaskFilter = TeamMask.AllExcept(teamComponent ? teamComponent.teamIndex : TeamIndex.None),
                sortMode = BullseyeSearch.SortMode.Angle,
                filterByDistinctEntity = true
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(gameObject);
            var target = search.GetResults().Select(h => h.healthComponent.body).FirstOrDefault(b => b && b.master);
            var prefab = target ? MasterCatalog.GetMasterPrefab(MasterCatalog.FindMasterIndex(target.master.gameObject)) : null;
            if (!prefab) return false;
            return new MasterSummon { masterPrefab = prefab, position = target.footPosition, rotation = target.transform.rotation, summonerBodyObject = gameObject, ignoreTeamMemberLimit = true, useAmbientLevel = true }.Perform();
        }

        public Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
    }
}

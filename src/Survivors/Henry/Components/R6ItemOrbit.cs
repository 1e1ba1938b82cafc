/*
 * Shows pickup models for a body's items and equipment orbiting in concentric rings. Update
 * watches the body's inventory and resubscribes when it is replaced; any change marks the layout
 * dirty. Rebuild then recomputes the key list, destroys unwanted slots and requests models for new
 * keys from R6PickupModels. Models may arrive later by callback, under a root that is not parented
 * to the body. LateUpdate places every slot each frame from its index in order, and deactivates
 * the root while the owner should not be seen.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    // 획득 아이템/장비의 pickup 모델을 몸 둘레 고리에 띄워 돌린다.
    // 최근 얻은 것부터 최대 100개. 첫 고리 10개, 바깥 고리마다 4개씩 더 담고 회전 방향은 번갈아 바뀐다.
    // 숨은 동료·은신·투명·사망 중에는 숨긴다.
    [DefaultExecutionOrder(1000)]
    public class R6ItemOrbit : MonoBehaviour
    {
        public const int MaxShown = 100;
        public const float ItemSize = 0.5f;
        public const float BaseRadius = 3f;
        public const float RingGap = 0.3f;
        public const float BaseHeight = 0.15f;
        public const float OrbitSpeed = 40f;
        public const float SpinSpeed = 150f;

        /// <summary>
        /// wanted is scratch space for Rebuild, and order is the committed layout that LateUpdate
        /// walks. In slots, a null value means the model was requested but not loaded, or has none.
        /// </summary>
        readonly List<int> wanted = new List<int>();
        readonly Dictionary<int, Transform> slots = new Dictionary<int, Transform>();
        readonly List<int> order = new List<int>();
        bool dirty = true;

        CharacterBody body;
        CharacterModel model;
        Transform root;
        Inventory hookedInventory;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            root = new GameObject("R6ItemOrbit").transform;
        }

        void Start()
        {
            var modelLocator = GetComponent<ModelLocator>();
            if (modelLocator && modelLocator.modelTransform)
                model = modelLocator.modelTransform.GetComponent<CharacterModel>();
        }

        void OnDestroy()
        {
            if (hookedInventory)
                hookedInventory.onInventoryChanged -= MarkDirty;
            if (root)
                Destroy(root.gameObject);
        }

        void MarkDirty() => dirty = true;

        bool IsHiddenAlly() => R6AllyAppearance.IsAllyBody(body);

        void Update()
        {
            if (!body)
                return;
            if (IsHiddenAlly())
                return;
            Inventory inv = body.inventory;
            if (inv != hookedInventory)
            {
                if (hookedInventory)
                    hookedInventory.onInventoryChanged -= MarkDirty;
                hookedInventory = inv;
                if (inv)
                    inv.onInventoryChanged += MarkDirty;
                dirty = true;
            }
            if (dirty && inv)
            {
                dirty = false;
                Rebuild(inv);
            }
        }

        void Rebuild(Inventory inv)
        {
            wanted.Clear();
            List<ItemIndex> acquired = inv.itemAcquisitionOrder;
            // Walks from the newest acquisition backwards and stops at MaxShown, so the oldest
            // kinds are dropped past 100. Zero-count, hidden and NoTier items are skipped.
            for (int i = acquired.Count - 1; i >= 0 && wanted.Count < MaxShown; i--)
            {
                ItemIndex item = acquired[i];
                if (inv.GetItemCount(item) <= 0)
                    continue;
                ItemDef def = ItemCatalog.GetItemDef(item);
                if (def && !def.hidden && def.tier != ItemTier.NoTier)
                    wanted.Add(R6PickupModels.ItemKey(item));
            }

            // The equipment key is inserted at the front of the newest-first list, so after the
            // reversal it ends up last in order.
            EquipmentIndex equip = inv.currentEquipmentIndex;
            if (equip != EquipmentIndex.None && EquipmentCatalog.GetEquipmentDef(equip))
                wanted.Insert(0, R6PickupModels.EquipmentKey(equip)); // 가장 앞줄

            // 나중에 얻은 것이 뒤로 가도록 뒤집음
            wanted.Reverse();

            // 사라진 슬롯(줄어듦/교체)
            List<int> stale = null;
            foreach (var kvp in slots)
                if (!wanted.Contains(kvp.Key))
                    (stale ?? (stale = new List<int>())).Add(kvp.Key);
            if (stale != null)
                foreach (int k in stale)
                {
                    // A slot still waiting for its model is null here. Removing its key makes the
                    // pending callback discard the result.
                    if (slots[k])
                        Destroy(slots[k].gameObject);
                    slots.Remove(k);
                }

            foreach (int key in wanted)
                if (!slots.ContainsKey(key))
                    RequestSlot(key);

            order.Clear();
            order.AddRange(wanted);
        }

        void RequestSlot(int key)
        {
            // The null placeholder must exist before Get, because cached or direct models call
            // back synchronously. The callback only fills keys that are present and still null.
            slots[key] = null;
            R6PickupModels.Get(key, prefab =>
            {
                // A null prefab leaves the placeholder null, so that entry keeps its place on the
                // ring with nothing drawn.
                if (!this || !slots.ContainsKey(key) || slots[key] != null || !prefab)
                    return;
                slots[key] = MakeSlot(prefab);
            });
        }

        Transform MakeSlot(GameObject prefab)
        {
            // slot은 고리 위 자리, spin은 그 자리에서 도는 아이템.
            // The slot joins the root only after the model is sized: the root is inactive while
            // the owner is hidden, and renderers under it report empty bounds.
            var slot = new GameObject("slot").transform;
            var spin = new GameObject("spin").transform;
            spin.SetParent(slot, false);
            R6PickupModels.Spawn(prefab, spin, ItemSize);
            slot.SetParent(root, false);
            return slot;
        }

        void LateUpdate()
        {
            if (!body || !root)
                return;
            bool hide = IsHiddenAlly() || body.hasCloakBuff
                || (model && model.invisibilityCount > 0)
                || (body.healthComponent && !body.healthComponent.alive);
            if (root.gameObject.activeSelf == hide)
                root.gameObject.SetActive(!hide);
            if (hide)
                return;

            Vector3 center = body.corePosition + Vector3.up * BaseHeight;
            root.position = center;
            float t = Time.time;
            int renderedCount = 0;
            int ring = 0;
            int ringCapacity = 10;
            int indexInRing = 0;
            int total = order.Count;
            foreach (int key in order)
            {
                // 고리가 차면 바깥 고리로(고리마다 4개씩 더 담음)
                if (indexInRing >= ringCapacity)
                {
                    ring++;
                    indexInRing = 0;
                    // Capacities run 10, 14, 18, 22, 26, 30, so 100 entries fill rings 0–4 (90
                    // entries) and put the last 10 on ring 5.
                    ringCapacity = 10 + ring * 4;
                }
                // This counts the entries left from the ring's start, capped at capacity, so a
                // partly filled ring spreads out evenly. With 13 entries, ring 1 holds 3 of them,
                // spaced 120° apart.
                int sameRing = Mathf.Min(ringCapacity, total - (renderedCount - indexInRing));
                // Even rings turn one way and odd rings the other, each outer ring 15% slower;
                // ring 5 turns at 0.25 × OrbitSpeed.
                float phase = (ring % 2 == 0 ? 1f : -1f) * t * OrbitSpeed * (1f - ring * 0.15f)
                              + 360f * indexInRing / Mathf.Max(1, sameRing);
                float radius = BaseRadius + ring * RingGap;
                float bob = (ring % 2 == 0 ? 1f : -1f) * 0.12f * ring
                            + 0.06f * Mathf.Sin(t * 2f + indexInRing);
                if (slots.TryGetValue(key, out Transform slot) && slot)
                {
                    float a = phase * Mathf.Deg2Rad;
                    slot.position = center + new Vector3(Mathf.Cos(a) * radius, bob, Mathf.Sin(a) * radius);
                    slot.GetChild(0).localRotation = Quaternion.Euler(
                        0f, t * SpinSpeed + indexInRing * 37f, 0f);
                }
                // Counters advance even when a key has no loaded slot, so empty entries still hold
                // their position.
                renderedCount++;
                indexInRing++;
            }
        }
    }
}

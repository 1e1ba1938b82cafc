/*
 * Loads pickup model prefabs for items and equipment by a single int key and spawns resized copies
 * of them. Get answers from a cache when it can; otherwise it queues the callback and resolves the
 * model. Resolution is synchronous from pickupModelPrefab or asynchronous through Addressables.
 * Finish caches the result, null included, and runs every queued callback. Spawn clones a prefab
 * under a parent, strips physics, can turn its longest axis to +Z, scales its longest side to the
 * requested size and centres it.
 */
using System;
using System.Collections.Generic;
using RoR2;
using R2API;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace EvriNia.Survivors.Henry.Components
{
    // 아이템/장비 pickup 모델 프리팹을 불러와 캐시하고, 크기를 맞춘 복제본을 만든다.
    public static class R6PickupModels
    {
        public static int ItemKey(ItemIndex item) => (int)item;
        /// <summary>
        /// Equipment keys are negative so they never collide with item keys: equipment 0 becomes -1
        /// and equipment 5 becomes -6. Get decodes them with -key - 1.
        /// </summary>
        public static int EquipmentKey(EquipmentIndex e) => -((int)e + 1);

        static readonly Dictionary<int, GameObject> cache = new Dictionary<int, GameObject>();
        static readonly Dictionary<int, List<Action<GameObject>>> waiting = new Dictionary<int, List<Action<GameObject>>>();

        public static void Get(int key, Action<GameObject> callback)
        {
            if (cache.TryGetValue(key, out var prefab))
            {
                // This runs before Get returns, also when the cached value is null.
                callback(prefab); // 캐시 히트는 즉시
                return;
            }
            if (waiting.TryGetValue(key, out var list))
            {
                // A request made while a load is pending only adds its callback, so each key is
                // resolved once.
                list.Add(callback);
                return;
            }
            // key >= 0: 아이템(인덱스), 그 외: 장비(-(index+1)) — pickupModelPrefab 동기 해석 우선, 참조 비동기
            waiting[key] = new List<Action<GameObject>> { callback };
            GameObject direct = null;
            AssetReferenceT<GameObject> reference = null;
            if (key >= 0)
            {
                var def = ItemCatalog.GetItemDef((ItemIndex)key);
                if (def)
                {
                    direct = def.pickupModelPrefab;
                    reference = def.pickupModelReference;
                }
            }
            else
            {
                var def = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)(-key - 1));
                if (def)
                {
                    direct = def.pickupModelPrefab;
                    reference = def.pickupModelReference;
                }
            }
            if (direct)
            {
                // A direct prefab finishes synchronously, so callbacks fire inside this Get call.
                Finish(key, direct);
                return;
            }
            if (reference != null && reference.RuntimeKeyIsValid())
            {
                Addressables.LoadAssetAsync<GameObject>(reference.RuntimeKey).Completed += op =>
                    Finish(key, op.Status == AsyncOperationStatus.Succeeded ? op.Result : null);
                return;
            }
            Finish(key, null); // 모델 없는 항목 — 빈 슬롯(재요청 방지 위해 null 캐시)
        }

        static void Finish(int key, GameObject prefab)
        {
            cache[key] = prefab;
            if (!waiting.TryGetValue(key, out var list))
                return;
            waiting.Remove(key);
            foreach (var cb in list)
            {
                // Each callback is isolated, so one that throws does not stop the others.
                try { cb(prefab); }
                catch (Exception e) { Log.Error(e); }
            }
        }

        /// <summary>복제본을 parent 아래 생성하고 중심을 parent 원점에 맞춤. 충돌체·물리는 제거, size는 가장 긴 변의 길이.
        /// alignLongestAxisForward: 가장 긴 축을 앞(+Z)으로 돌림.</summary>
        public static GameObject Spawn(GameObject prefab, Transform parent, float size, bool alignLongestAxisForward = false)
        {
            var clone = UnityEngine.Object.Instantiate(prefab, parent);
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            foreach (var c in clone.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(c);
            foreach (var rb in clone.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.Destroy(rb);

            // With no mesh or skinned renderer, the clone is returned unscaled at the parent
            // origin.
            if (!WorldBounds(clone, out var baseBounds))
                return clone;

            if (alignLongestAxisForward)
            {
                var localSize = parent.InverseTransformVector(baseBounds.size);
                var abs = new Vector3(Mathf.Abs(localSize.x), Mathf.Abs(localSize.y), Mathf.Abs(localSize.z));
                // Primary is the largest local extent, with ties going to x, then y. Secondary is
                // the larger of the other two.
                int primary = abs.x >= abs.y && abs.x >= abs.z ? 0 : (abs.y >= abs.z ? 1 : 2);
                int secondary = -1;
                float secondaryScore = -1f;
                for (int axis = 0; axis < 3; axis++)
                {
                    if (axis == primary)
                        continue;
                    float score = axis == 1 ? abs.y : (axis == 0 ? abs.x : abs.z);
                    if (score > secondaryScore)
                    {
                        secondaryScore = score;
                        secondary = axis;
                    }
                }
                Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
                // LookRotation maps +Z to primary and +Y to secondary, so its inverse turns the
                // model to put primary along +Z and secondary along +Y. Bounds are measured again
                // afterwards.
                clone.transform.localRotation = Quaternion.Inverse(Quaternion.LookRotation(axes[primary], axes[secondary]));
                if (!WorldBounds(clone, out baseBounds))
                    return clone;
            }

            float ex = Mathf.Max(new[] { baseBounds.size.x, baseBounds.size.y, baseBounds.size.z });
            // For example, a model 2 units on its longest side with size 0.5 is scaled by 0.25.
            // Near-zero extents keep scale 1.
            float scale = ex > 0.0001f ? size / ex : 1f;
            clone.transform.localScale *= scale;
            if (!WorldBounds(clone, out var bounds))
                return clone;
            // Bounds are measured again after scaling, and the offset of their world centre from
            // the parent is removed in parent space. This puts the visual centre on the parent
            // origin.
            clone.transform.localPosition -= parent.InverseTransformVector(bounds.center - parent.position);
            return clone;
        }

        static bool WorldBounds(GameObject go, out Bounds bounds)
        {
            bounds = default;
            bool found = false;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                // 파티클·트레일은 제외 — 파티클 등으로 경계가 크게 벌어지는 경우 방지
                if (r is MeshRenderer || r is SkinnedMeshRenderer)
                {
                    if (!found)
                    {
                        bounds = r.bounds;
                        found = true;
                    }
                    else
                        bounds.Encapsulate(r.bounds);
                }
            }
            return found;
        }
    }
}

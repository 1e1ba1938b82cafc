/*
 * Builds a floating pickup model for the classic sword item by copying the sword mesh out of the
 * character model. It also reacts to inventory changes on bodies holding the item. For the local
 * player's Henry body it records that the sword was found. On the server, other bodies that are
 * not summons get R6SwordAllyBehavior, which tops up summoned allies according to stack count and
 * removes them when the last sword leaves. itemDef is the shared state; OnInventoryChanged does
 * nothing until it is set.
 */
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using EvriNia.Modules.Characters;
using EvriNia.Survivors.Henry.Components;
using EvriNia.Survivors.Henry.SkillStates.R6;

namespace EvriNia.Survivors.Henry
{
    public static partial class R6ClassicSwordItem
    {
        public static ItemDef itemDef;

        /// <summary>
        /// Returns null if the prefab, its ChildLocator or the "GearSword" child is missing.
        /// Otherwise it returns an empty root holding a scaled, tilted and centered copy of the
        /// sword.
        /// </summary>
        private static GameObject MakePickupModel(AssetBundle bundle, GameObject modelPrefab)
        {
            // Copy the GearSword mesh out of the character model so the pickup
            // doesn't depend on the character object.
            ChildLocator childLocator = modelPrefab ? modelPrefab.GetComponent<ChildLocator>() : null;
            Transform gear = childLocator ? childLocator.FindChild("GearSword") : null;
            if (!gear)
            {
                Log.Warning("[R6] 클래식 검 모델(GearSword)을 못 찾음 → 아이템 모양 없음");
                return null;
            }

            // The last argument false keeps the R2API clone off the network prefab registry, since
            // the pickup is only a visual.
            GameObject clone = PrefabAPI.InstantiateClone(new GameObject("PickupR6ClassicSword"), "PickupR6ClassicSword", false);
            GameObject sword = GameObject.Instantiate(gear.gameObject, clone.transform);
            sword.SetActive(true);
            // Zeroed here so the centering shift at the end starts from the root's origin.
            sword.transform.localPosition = Vector3.zero;
            sword.transform.localRotation = Quaternion.Euler(0f, 0f, 35f);
            sword.transform.localScale = Vector3.one * 0.55f;

            // Strip the muzzle children (not part of the prop).
            foreach (Transform t in sword.GetComponentsInChildren<Transform>(true))
                if (t != sword.transform && t.name.EndsWith("Muzzle"))
                    UnityEngine.Object.Destroy(t.gameObject);

            Material mat = Modules.Materials.LoadMaterial(bundle, "matR6Gears");
            foreach (MeshRenderer r in sword.GetComponentsInChildren<MeshRenderer>(true))
                r.sharedMaterial = mat;

            // Center on the combined mesh centers of the (split) gear meshes.
            Bounds wb = default;
            bool have = false;
            foreach (MeshFilter mf in sword.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!mf.sharedMesh) continue;
                Bounds b = mf.sharedMesh.bounds;
                Vector3 centerWorld = mf.transform.TransformPoint(b.center);
                Vector3 centerLocal = clone.transform.InverseTransformPoint(centerWorld);
                // Starting from a zero-size box at the first center keeps the default Bounds at
                // the origin out of the result.
                if (!have) { wb = new Bounds(centerLocal, Vector3.zero); have = true; }
                else wb.Encapsulate(centerLocal);
            }
            // Centers were converted into the root's space, the same space as localPosition, so
            // subtracting them moves the merged center onto the root.
            if (have) sword.transform.localPosition -= wb.center;
            return clone;
        }

        private static void OnInventoryChanged(CharacterBody body)
        {
            // The check on itemDef lets this run safely before the item is registered.
            if (!body || !body.inventory || !itemDef) return;
            int count = body.inventory.GetItemCount(itemDef);
            bool isHenry = (body.bodyIndex == BodyCatalog.FindBodyIndex(HenrySurvivor.instance.bodyName));
            // Only the copy of the body that has local authority and is player-controlled records
            // progress, so each player records their own find.
            if (count > 0 && isHenry && body.hasEffectiveAuthority && body.isPlayerControlled)
                R6Progress.NoteSwordFound();
            // A stack of 0 makes AddItemBehavior remove the behavior, so Henry and summons never
            // keep one, and losing every sword destroys it, which triggers OnDisable.
            if (NetworkServer.active)
            {
                bool grantsAllies = !isHenry && !R6SummonedAlly.IsSummon(body);
                body.AddItemBehavior<R6SwordAllyBehavior>(grantsAllies ? count : 0);
            }
        }
    }

    // Per-sword ally thresholds: 1st sword (stack 1)=2 allies, 2nd=3, 3rd=4.
    public class R6SwordAllyBehavior : CharacterBody.ItemBehavior
    {
        /// <summary>
        /// Starts at 0, so the first FixedUpdate after the behavior is added summons right away.
        /// </summary>
        private float timer;
        /// <summary>
        /// The total is capped at 4: for example, stack 5 gives min(4, 2 + 4) = 4.
        /// </summary>
        private int Wanted => Mathf.Min(4, 2 + Mathf.Max(0, stack - 1));

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !body || !body.master) return;
            // Dead owners return before the timer counts down, so a top-up follows shortly after
            // revival.
            if (body.healthComponent && !body.healthComponent.alive) return;
            timer -= Time.fixedDeltaTime;
            if (timer > 0f) return;
            timer = 35f; // top-up retries to converge
            // Only the shortfall is spawned: with 1 ally and Wanted of 3, indexes 1 and 2 are
            // spawned, each with the total 3.
            int have = R6SummonedAlly.CountItemAlliesFor(body.master);
            for (int i = have; i < Wanted; i++)
                SummonAllies.SpawnAlly(body, i, Wanted, true);
        }

        /// <summary>
        /// Runs when the behavior is disabled or destroyed. The count check keeps the allies if the
        /// behavior is disabled while swords remain.
        /// </summary>
        private void OnDisable()
        {
            if (!NetworkServer.active || !body || !body.master) return;
            // Last sword gone → remove the allies it granted
            if (body.inventory && R6ClassicSwordItem.itemDef
                && body.inventory.GetItemCount(R6ClassicSwordItem.itemDef) <= 0)
                R6SummonedAlly.RemoveItemAlliesOf(body.master);
        }
    }
}

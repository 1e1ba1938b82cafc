/*
 * Builds an overlay material for summoned minions, reads and replaces projectile ghost prefabs,
 * and defines the survivor's spell and summon entity states. ThrallVisuals builds one overlay
 * material on demand and appends it in TryAddOverlay to bodies that carry UndeadMinionVisual or
 * have a matching object name. ApplyUndeadLook adds that marker and clears ignoreOverlays.
 * ArcaneBolt and EldritchBlast configure the generic projectile state before calling its OnEnter.
 * AreaSpell tracks the aim point with an indicator on the authority and fires one zone projectile
 * at 35% of its duration. RaiseThrall spawns a thrall on the server, registers it with
 * InvokerConjurerController and places it on the ground.
 */
using RoR2;
using RoR2.CharacterAI;
using RoR2.Orbs;
using RoR2.Skills;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using EntityStates;
using System;
using System.Reflection;
using EvriNia.Survivors.Henry.Components;
using EvriNia.Survivors.Henry.SkillStates;

namespace EvriNia.Survivors.Henry
{
    public static class ThrallVisuals
    {
        /// <summary>
        /// Built at most once; triedLoad makes a failed load return null on every later call
        /// without retrying or logging again.
        /// </summary>
        private static Material overlayMaterial;
        private static bool triedLoad;

        public static Material GetOverlayMaterial()
        {
            if (overlayMaterial) return overlayMaterial;
            if (triedLoad) return overlayMaterial;
            triedLoad = true;
            // Vanilla ghost-look overlay.
            Material ghost = RoR2.LegacyResourcesAPI.Load<Material>("Materials/matGhostEffect");
            // Falls back to the Addressables key; any exception from that load is swallowed and
            // treated as a missing material.
            if (!ghost)
            {
                try
                {
                    ghost = UnityEngine.AddressableAssets.Addressables
                        .LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matGhostEffect.mat").WaitForCompletion();
                }
                catch { ghost = null; }
            }
            if (!ghost)
            {
                Log.Error("Undead look: matGhostEffect did not load. Summons will keep vanilla colors.");
                return null;
            }
            // The copy keeps the tint and boost edits off the game's own ghost material.
            overlayMaterial = new Material(ghost);
            overlayMaterial.name = "matInvokerUndeadOverlay";
            overlayMaterial.SetColor("_TintColor", BoneTint);
            overlayMaterial.SetTexture("_RemapTex", null);
            overlayMaterial.SetFloat("_Boost", 0.4f);
            Log.Info("Undead look: loaded ghost overlay " + ghost.name);
            return overlayMaterial;
        }

        /// <summary>
        /// True for bodies carrying the UndeadMinionVisual marker or whose object name contains
        /// "InvokerThrall" or "InvokerColossus" in any letter case.
        /// </summary>
        public static bool IsUndeadMinion(CharacterBody body)
        {
            if (!body) return false;
            if (body.GetComponent<UndeadMinionVisual>()) return true;
            string n = body.gameObject.name;
            return n.IndexOf("InvokerThrall", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   n.IndexOf("InvokerColossus", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Tag a spawned body and make sure overlays are allowed on it.</summary>
        public static void ApplyUndeadLook(GameObject bodyObject)
        {
            if (!bodyObject) return;
            // The check prevents stacking a second marker when the look is applied again.
            if (!bodyObject.GetComponent<UndeadMinionVisual>())
                bodyObject.AddComponent<UndeadMinionVisual>();

            CharacterModel cm = bodyObject.GetComponentInChildren<CharacterModel>();
            // Without a model or renderer infos, the marker is still added but overlays stay
            // blocked as the prefab set them.
            if (cm == null || cm.baseRendererInfos == null) return;

            // RendererInfo is a struct, so indexing the array edits each element in place; the
            // array is then written back.
            CharacterModel.RendererInfo[] infos = cm.baseRendererInfos;
            for (int i = 0; i < infos.Length; i++)
                infos[i].ignoreOverlays = false;
            cm.baseRendererInfos = infos;
        }

        /// <summary>Appends the undead overlay to an undead minion's active overlays.</summary>
        public static void TryAddOverlay(CharacterModel characterModel)
        {
            // Skips models whose overlay slots are already full.
            if (!characterModel || characterModel.activeOverlayCount >= CharacterModel.maxOverlays) return;
            CharacterBody body = characterModel.body;
            // Falls back to a parent lookup when the model's body is not set.
            if (!body) body = characterModel.GetComponentInParent<CharacterBody>();
            if (!IsUndeadMinion(body)) return;
            // Models carrying SummonAnimationRetargeter never get the overlay, even on undead
            // minions.
            if (characterModel.GetComponent<EvriNia.Survivors.Henry.Components.SummonAnimationRetargeter>()) return;

            Material overlay = GetOverlayMaterial();
            if (!overlay) return;
            // Writes into the next free slot and advances the count; the check at the top keeps
            // the count below maxOverlays.
            characterModel.currentOverlays[characterModel.activeOverlayCount++] = overlay;
        }

        private static readonly Color BoneTint = new Color(0.78f, 0.48f, 1f, 1f);
    }

    internal static class InvokerProjectileVisuals
    {
        /// <summary>
        /// Public field lookup under either name; if neither exists, GhostAddress is null and only
        /// ghostPrefab is read or written.
        /// </summary>
        private static readonly FieldInfo GhostAddress = typeof(RoR2.Projectile.ProjectileController)
            .GetField("ghostPrefabAddress") ?? typeof(RoR2.Projectile.ProjectileController).GetField("ghostPrefabReference");

        internal static GameObject GetGhost(RoR2.Projectile.ProjectileController controller)
        {
            if (!controller) return null;
            // Prefer the loaded ghost over the Addressables reference.
            if (controller.ghostPrefab) return controller.ghostPrefab;
            // A field value that is not an AssetReference yields null here, so the method returns
            // null.
            UnityEngine.AddressableAssets.AssetReference address = GhostAddress?.GetValue(controller) as UnityEngine.AddressableAssets.AssetReference;
            if (address == null || !address.RuntimeKeyIsValid()) return null;
            // Blocks until the Addressables load finishes and returns the loaded prefab.
            return UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(address.RuntimeKey).WaitForCompletion();
        }

        internal static void SetGhost(RoR2.Projectile.ProjectileController controller, GameObject ghost)
        {
            controller.ghostPrefab = ghost;
            // Clearing the reference leaves ghostPrefab as the only ghost source, which GetGhost
            // then returns directly.
            GhostAddress?.SetValue(controller, null);
        }
    }
}

namespace EvriNia.Survivors.Henry.SkillStates
{
    // ----- Spells ---------------------------------------------------------

    public class ArcaneBolt : GenericProjectileBaseState
    {
        public override void OnEnter()
        {
            // Every field is set before base.OnEnter so the generic projectile state fires with
            // these values.
            projectilePrefab = EvriNia.Survivors.Henry.HenryAssets.arcaneBoltProjectilePrefab;
            if (projectilePrefab == null) projectilePrefab = EvriNia.Survivors.Henry.HenryAssets.bombProjectilePrefab;
            projectilePrefab = InvokerSkinEffects.ForBody(projectilePrefab, characterBody);
            // The base state plays no sound; PlaySkillSound below plays the bolt sound instead.
            attackSoundString = "";
            baseDuration = 0.35f;
            baseDelayBeforeFiringProjectile = 0f;
            damageCoefficient = 2.2f;
            force = 40f;
            recoilAmplitude = 0.2f;
            bloom = 4f;
            // Zero spread sends each bolt straight down the aim ray.
            minSpread = 0f; maxSpread = 0f;

            // Flash comes out of the left hand.
            effectPrefab = InvokerSkinEffects.ForBody(EvriNia.Survivors.Henry.HenryAssets.pinkMuzzleEffect, characterBody);
            targetMuzzle = "HandL";
            base.OnEnter();
            EvriNia.Survivors.Henry.HenryAssets.PlaySkillSound(
                EvriNia.Survivors.Henry.HenryAssets.arcaneBoltSoundEvent, characterBody.corePosition, characterBody);
        }

        public override void ModifyProjectileInfo(ref RoR2.Projectile.FireProjectileInfo fireProjectileInfo)
        {
            base.ModifyProjectileInfo(ref fireProjectileInfo);
            fireProjectileInfo.damageTypeOverride = DamageTypeCombo.GenericPrimary;
            // Bolts fly at 80 and are tagged as primary damage.
            fireProjectileInfo.speedOverride = 80f;
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }

        public override void PlayAnimation(float duration)
        {
            // The animation lasts at least 0.45 s even when high attack speed shortens the state.
            if (GetModelAnimator())
                PlayCrossfade("LeftArm, Override", "ShootGun", "ShootGun.playbackRate", Mathf.Max(duration, 0.45f), 0.06f);
        }
    }

    public abstract class AreaSpell : EntityStates.BaseSkillState
    {
        private float duration;
        private bool fired;
        private GameObject indicator;
        /// <summary>
        /// The only difference between the two subclasses; it picks timing, damage, indicator size,
        /// zone projectile and effect.
        /// </summary>
        protected abstract bool Storm { get; }

        public override void OnEnter()
        {
            base.OnEnter();
            fired = false;
            // Rift lasts 0.55 s and Storm 0.7 s at attack speed 1. Attack speed is floored at 0.1,
            // so Rift lasts at most 5.5 s; at speed 2 it lasts 0.275 s.
            duration = (Storm ? 0.7f : 0.55f) / Mathf.Max(0.1f, attackSpeedStat);
            StartAimMode(duration + 0.5f);
            if (GetModelAnimator())
                // Short third-person spellcast.
                PlayCrossfade("Gesture, Override", "ThrowBomb", "ThrowBomb.playbackRate", duration, 0.06f);
            // Only the authority shows the aim indicator, with radius 11 for Storm and 7 for Rift.
            if (isAuthority)
            {
                indicator = InvokerSpellVisual.CreateAimIndicator(InvokerSkinEffects.PaletteIndex(characterBody), Storm ? 11f : 7f);
                FindTarget(GetAimRay(), out Vector3 position, out Quaternion rotation);
                indicator.transform.SetPositionAndRotation(position, rotation);
            }
        }

        internal static void FindTarget(Ray aim, out Vector3 position, out Quaternion rotation)
        {
            // With no hit, the target is 60 units along the aim ray.
            position = aim.GetPoint(60f);
            Vector3 normal = Vector3.up;
            // Follow the wall or ledge under the reticule.
            if (Physics.Raycast(aim, out RaycastHit hit, 60f, LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore))
            {
                // Only world-layer hits follow the surface normal; hits on other layers keep the
                // zone upright. The point is then lifted 0.15 along that normal.
                normal = hit.collider.gameObject.layer == LayerIndex.world.intVal ? hit.normal : Vector3.up;
                position = hit.point + normal * 0.15f;
            }
            // The rotation maps the zone's up axis onto the chosen normal.
            rotation = Quaternion.FromToRotation(Vector3.up, normal);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && !fired)
            {
                // Recomputed every tick until firing, so the indicator and the final zone follow
                // the current aim.
                FindTarget(GetAimRay(), out Vector3 position, out Quaternion rotation);
                if (indicator) indicator.transform.SetPositionAndRotation(position, rotation);
                // Fires once at 35% of the duration; for Rift at attack speed 1 that is 0.55 ×
                // 0.35 ≈ 0.19 s.
                if (fixedAge >= duration * 0.35f)
                {
                    fired = true;
                    if (indicator) Destroy(indicator);
                    // Storm deals 1.5× damage tagged as special and Rift deals 9× tagged as
                    // secondary.
                    RoR2.Projectile.ProjectileManager.instance.FireProjectile(new RoR2.Projectile.FireProjectileInfo
                    {
                        projectilePrefab = InvokerSpellAssets.Zone(Storm, characterBody),
                        owner = gameObject, position = position, rotation = rotation,
                        damage = damageStat * (Storm ? 1.5f : 9f), crit = RollCrit(),
                        damageTypeOverride = Storm ? DamageTypeCombo.GenericSpecial : DamageTypeCombo.GenericSecondary,
                    });
                    // The true argument transmits the channel flash at HandL to other clients.
                    EffectManager.SimpleMuzzleFlash(InvokerSpellAssets.Effect(
                        Storm ? InvokerSpellEffectKind.StormChannel : InvokerSpellEffectKind.RiftChannel,
                        InvokerSkinEffects.PaletteIndex(characterBody)), gameObject, "HandL", true);
                }
            }
            // The state ends at the full duration, well after the zone has fired.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Also covers an interrupt before firing, so the indicator is never left in the world.
            if (indicator) Destroy(indicator);
            indicator = null;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }

    public sealed class RiftDetonation : AreaSpell { protected override bool Storm => false; }
    public sealed class Soulstorm : AreaSpell { protected override bool Storm => true; }

    // ----- Eldritch Blast -------------------------------------------------

    public class EldritchBlast : GenericProjectileBaseState
    {
        public override void OnEnter()
        {
            // Falls back to the arcane bolt prefab when the blast prefab is not loaded.
            projectilePrefab = EvriNia.Survivors.Henry.HenryAssets.eldritchBlastProjectilePrefab;
            if (projectilePrefab == null) projectilePrefab = EvriNia.Survivors.Henry.HenryAssets.arcaneBoltProjectilePrefab;
            projectilePrefab = InvokerSkinEffects.ForBody(projectilePrefab, characterBody);
            attackSoundString = "";
            baseDuration = 0.55f;
            baseDelayBeforeFiringProjectile = 0f;
            damageCoefficient = 5.5f;
            // Knockback of 1200 versus the bolt's 40, with 5.5× damage.
            force = 1200f;
            recoilAmplitude = 0.8f;
            bloom = 8f; minSpread = 0f; maxSpread = 0f;

            // Bigger on-model flash.
            effectPrefab = InvokerSkinEffects.ForBody(EvriNia.Survivors.Henry.HenryAssets.eldritchMuzzleEffect, characterBody);

            base.OnEnter();
            // The extra flash at "Muzzle" is passed false, so it is not transmitted to other
            // clients.
            RoR2.EffectManager.SimpleMuzzleFlash(effectPrefab, gameObject, "Muzzle", false);
            EvriNia.Survivors.Henry.HenryAssets.PlaySkillSound(
                EvriNia.Survivors.Henry.HenryAssets.arcaneBoltSoundEvent, characterBody.corePosition, characterBody);
        }

        public override void ModifyProjectileInfo(ref RoR2.Projectile.FireProjectileInfo fireProjectileInfo)
        {
            base.ModifyProjectileInfo(ref fireProjectileInfo);
            fireProjectileInfo.damageTypeOverride = DamageTypeCombo.GenericSecondary;
            fireProjectileInfo.speedOverride = 55f;
            // Bright purple hit flash.
            fireProjectileInfo.damageColorIndex = DamageColorIndex.Void;
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }

        public override void PlayAnimation(float duration)
        {
            // Holds the animation for at least 0.6 s.
            if (GetModelAnimator())
                PlayCrossfade("LeftArm, Override", "ShootGun", "ShootGun.playbackRate", Mathf.Max(duration, 0.6f), 0.06f);
        }
    }

    // ----- Summoning ------------------------------------------------------

    public sealed class RaiseRegent : BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            var controller = GetComponent<InvokerRegentController>();
            // Without an InvokerRegentController nothing is summoned, but the state still exits
            // after 0.25 s.
            if (controller) controller.TrySummon();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= 0.25f) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
    }

    public class RaiseThrall : BaseSkillState
    {
        /// <summary>
        /// Static, so a change affects every RaiseThrall instance.
        /// </summary>
        public static float baseDuration = 0.7f;
        private float duration;
        private bool hasSummoned;

        public override void OnEnter()
        {
            base.OnEnter();
            // Attack speed is not floored here, unlike in AreaSpell.
            duration = baseDuration / attackSpeedStat;
            PlayCrossfade("Gesture, Override", "ThrowBomb", "ThrowBomb.playbackRate", duration, 0.08f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Summons once at 35% of the duration, 0.245 s at attack speed 1. hasSummoned is set
            // on every peer, but only the server performs the spawn.
            if (!hasSummoned && fixedAge >= duration * 0.35f)
            {
                hasSummoned = true;
                if (NetworkServer.active) TrySummon();
            }
            if (fixedAge >= duration && isAuthority)
                outer.SetNextStateToMain();
        }

        private void TrySummon()
        {
            GameObject prefab = HenryAssets.thrallMasterPrefab;
            if (prefab == null)
            {
                Log.Error("Raise Thrall: no thrall master prefab.");
                return;
            }

            var controller = GetComponent<InvokerConjurerController>();

            // Uses the transform's forward when the body has no CharacterDirection.
            Vector3 forward = characterDirection ? characterDirection.forward : transform.forward;
            Vector3 spawnPosition = FindThrallSpawnPosition(forward);

            // The thrall ignores the team member limit, uses the ambient level and starts without
            // a copy of the caster's inventory.
            var master = new MasterSummon
            {
                masterPrefab = prefab,
                position = spawnPosition,
                rotation = Quaternion.LookRotation(forward),
                summonerBodyObject = gameObject,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = true,
                inventoryToCopy = null
            }.Perform();

            if (master == null)
            {
                Log.Error("Raise Thrall: MasterSummon.Perform returned null.");
                return;
            }

            // Without a conjurer controller the thrall still spawns, but it is neither registered
            // nor given ThrallMinionBehaviour.
            if (controller != null)
            {
                controller.RegisterThrall(master);
                var behaviour = master.gameObject.AddComponent<ThrallMinionBehaviour>();
                behaviour.owner = controller;
            }

            // Place the body on the ground.
            var thrallBody = master.GetBody();
            if (thrallBody)
            {
                // Snaps the freshly spawned body onto the computed ground point.
                TeleportHelper.TeleportBody(thrallBody, spawnPosition);
                PlaySummonBurst(spawnPosition, 0.85f);
            }
        }

        private void PlaySummonBurst(Vector3 position, float scale)
        {
            if (!HenryAssets.summonBurstEffect) return;
            EffectData effectData = new EffectData { origin = position, scale = scale };
            // The true argument transmits the burst to every client.
            EffectManager.SpawnEffect(
                InvokerSkinEffects.ForBody(HenryAssets.summonBurstEffect, characterBody),
                effectData, true);
        }

        /// <summary>Downward sphere cast ahead of the caster — stands the minion on top of whatever the caster faces.</summary>
        private Vector3 FindThrallSpawnPosition(Vector3 forward)
        {
            // Starts 3 units ahead of and 8 above the core position.
            Ray ray = new Ray(
                characterBody.corePosition + forward * 3f + Vector3.up * 8f,
                Vector3.down);

            // Searches 16 units down with a 0.6 radius, so it can reach 8 units below the core
            // position; a hit is lifted 1.1 above the contact point.
            if (Physics.SphereCast(ray, 0.6f, out RaycastHit hit, 16f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return hit.point + Vector3.up * 1.1f;

            // With no ground found, the thrall goes 3 units ahead of the feet and 1.2 up.
            return characterBody.footPosition + forward * 3f + Vector3.up * 1.2f;
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
    }
}

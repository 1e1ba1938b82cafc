/*
 * Fires one hitscan bolt after a short windup that shrinks with attack speed, then returns the
 * machine to its main state. At attack speed 1 the state lasts 0.8 s and fires at 0.12 s; at
 * attack speed 2 it lasts 0.4 s and fires at 0.06 s. The bullet is fired only on the authority;
 * tracer, impact and cast effects follow the body's palette.
 */
using EntityStates;
using EvriNia.Modules;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using EvriNia.Survivors.Henry.Components;

namespace EvriNia.Survivors.Henry.SkillStates
{
    public sealed class SoulLance : BaseSkillState
    {
        private float duration;
        private bool fired;

        public override void OnEnter()
        {
            base.OnEnter();
            fired = false;
            // The floor of 0.1 caps the duration at 8 s.
            duration = 0.8f / Mathf.Max(0.1f, attackSpeedStat);
            StartAimMode(duration + 0.3f, false);
            // The animation gets at least 0.45 s even when the state is shorter.
            if (GetModelAnimator()) PlayCrossfade("LeftArm, Override", "ShootGun", "ShootGun.playbackRate", Mathf.Max(0.45f, duration), 0.06f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The fired flag is set on every peer so the check passes once, but only the authority
            // creates the bullet.
            if (!fired && fixedAge >= duration * 0.15f) { fired = true; if (isAuthority) Fire(); }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        private void Fire()
        {
            Ray aimRay = GetAimRay();
            int paletteIndex = InvokerSkinEffects.PaletteIndex(characterBody);
            new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = aimRay.origin,
                aimVector = aimRay.direction,
                maxDistance = 100f,
                bulletCount = 1,
                radius = 0.22f,
                damage = damageStat * 4.5f,
                isCrit = RollCrit(),
                force = 100f,
                procCoefficient = 1f,
                damageType = DamageTypeCombo.GenericPrimary,
                falloffModel = BulletAttack.FalloffModel.None,
                hitMask = LayerIndex.CommonMasks.bullet,
                stopperMask = LayerIndex.world.mask,
                smartCollision = true,
                tracerEffectPrefab = InvokerSpellAssets.Effect(InvokerSpellEffectKind.LanceTracer, paletteIndex),
                hitEffectPrefab = InvokerSpellAssets.Effect(InvokerSpellEffectKind.LanceImpact, paletteIndex),
                muzzleName = "HandL"
            }.Fire();
            EffectManager.SimpleMuzzleFlash(InvokerSpellAssets.Effect(InvokerSpellEffectKind.LanceCast, paletteIndex), gameObject, "HandL", true);
            characterBody.AddSpreadBloom(0.4f);
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
    }
}

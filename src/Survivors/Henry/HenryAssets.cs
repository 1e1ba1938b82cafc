/*
 * Builds the survivor's effects, one network sound and the stone projectile when Init is given the
 * asset bundle. Init stores the bundle first because LoadEffect reads it. Effects are built before
 * projectiles because the stone uses fistHitImpactEffect as its impact effect, which is still null
 * before CreateEffects runs. Each effect goes through LoadEffect: a bundle prefab of the given
 * name, else a clone of a host prefab by resource path. It then gets the effect components it
 * needs and is registered as an EffectDef.
 */
using EvriNia.Modules;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace EvriNia.Survivors.Henry
{
    // The survivor's effects, network sounds and projectiles. An effect is taken from the asset bundle when the
    // bundle has it, else it is a copy of a host effect; each one is registered as an EffectDef.
    public static class HenryAssets
    {
        // melee effects
        public static GameObject fistSwingEffect;
        public static GameObject fistHitImpactEffect;
        public static GameObject swordSwingEffect;
        public static GameObject swordHitImpactEffect;

        /// <summary>
        /// LoadEffect builds it, then CreateBombExplosionEffect adds scaling, a sound and a camera
        /// shake.
        /// </summary>
        public static GameObject bombExplosionEffect;

        // networked hit sounds
        public static NetworkSoundEventDef swordHitSoundEvent;

        // projectiles
        // The slingshot's stone (GearGun.FireStone): flies from the muzzle and falls under gravity.
        public static GameObject stoneProjectilePrefab;

        /// <summary>
        /// May be null; LoadEffect then falls back to host prefabs for every effect.
        /// </summary>
        private static AssetBundle _assetBundle;

        public static void Init(AssetBundle assetBundle)
        {
            _assetBundle = assetBundle;

            swordHitSoundEvent = Content.CreateAndAddNetworkSoundEventDef("HenrySwordHit");

            // Must run before CreateProjectiles, which reads fistHitImpactEffect.
            CreateEffects();

            CreateProjectiles();
        }

        #region effects
        private static void CreateEffects()
        {
            CreateBombExplosionEffect();

            // Swing effects are parented to the referenced transform so they move with it; impact
            // effects pass false and stay where they spawned.
            swordSwingEffect = LoadEffect("HenrySwordSwingEffect", "Prefabs/Effects/MercSwordSlash", true);
            swordHitImpactEffect = LoadEffect("ImpactHenrySlash", "Prefabs/Effects/ImpactEffects/MercSwordImpact", false);

            fistSwingEffect = LoadEffect("R6FistSwingEffect", "Prefabs/Effects/LoaderSwingBasic", true);
            fistHitImpactEffect = LoadEffect("ImpactR6Punch", "Prefabs/Effects/ImpactEffects/ImpactLoaderFistSmall", false);
        }

        private static void CreateBombExplosionEffect()
        {
            bombExplosionEffect = LoadEffect("HenryBombExplosion", "Prefabs/Effects/OmniEffect/OmniExplosionVFXCommandoGrenade", false);

            EffectComponent effect = bombExplosionEffect.GetComponent<EffectComponent>();
            // Overrides the false that LoadEffect sets, so only this effect scales with the scale
            // in its effect data.
            effect.applyScale = true;
            effect.soundName = "HenryBombExplosion";

            ShakeEmitter shakeEmitter = bombExplosionEffect.GetComponent<ShakeEmitter>();
            // A host clone may already carry a ShakeEmitter; it is reused so there are not two.
            if (!shakeEmitter)
            {
                shakeEmitter = bombExplosionEffect.AddComponent<ShakeEmitter>();
            }
            shakeEmitter.amplitudeTimeDecay = true;
            shakeEmitter.duration = 0.5f;
            shakeEmitter.radius = 200f;
            // The shake radius stays 200 even when the explosion is drawn larger.
            shakeEmitter.scaleShakeRadiusWithLocalScale = false;
            shakeEmitter.wave = new Wave
            {
                amplitude = 1f,
                frequency = 40f,
                cycleOffset = 0f
            };
        }

        // The bundle's effect of that name, else a copy of the host's effect; made an effect prefab and registered.
        private static GameObject LoadEffect(string bundleName, string hostPath, bool parentToTransform)
        {
            GameObject effect = _assetBundle && _assetBundle.Contains(bundleName) ? _assetBundle.LoadAsset<GameObject>(bundleName) : null;
            if (!effect)
            {
                GameObject host = LegacyResourcesAPI.Load<GameObject>(hostPath);
                if (!host)
                {
                    Log.Error("Failed to load effect: " + bundleName + " (nor the host's " + hostPath + ")");
                    return null;
                }
                // The host prefab is left unchanged; the clone takes the bundle name, so both
                // sources give the same prefab name.
                effect = PrefabAPI.InstantiateClone(host, bundleName, false);
            }

            if (!effect.GetComponent<EffectComponent>())
            {
                effect.AddComponent<EffectComponent>();
            }
            if (!effect.GetComponent<VFXAttributes>())
            {
                effect.AddComponent<VFXAttributes>();
            }
            // An existing lifetime component is kept; otherwise each instance is destroyed after 2
            // seconds.
            if (!effect.GetComponent<DestroyOnTimer>() && !effect.GetComponent<DestroyOnParticleEnd>())
            {
                effect.AddComponent<DestroyOnTimer>().duration = 2f;
            }

            EffectComponent component = effect.GetComponent<EffectComponent>();
            component.applyScale = false;
            // Left Invalid here; the effect catalog assigns the real index once the EffectDef is
            // registered.
            component.effectIndex = EffectIndex.Invalid;
            component.parentToReferencedTransform = parentToTransform;
            component.positionAtReferencedTransform = true;

            VFXAttributes attributes = effect.GetComponent<VFXAttributes>();
            // Always priority keeps these effects from being culled when many effects play at
            // once.
            attributes.vfxPriority = VFXAttributes.VFXPriority.Always;
            attributes.vfxIntensity = VFXAttributes.VFXIntensity.Low;

            Content.CreateAndAddEffectDef(effect);
            return effect;
        }
        #endregion effects

        #region projectiles
        private static void CreateProjectiles()
        {
            CreateStoneProjectile();
            Content.AddProjectilePrefab(stoneProjectilePrefab);
        }

        private static void CreateStoneProjectile()
        {
            // Cloned from the grenade, so it already has the Rigidbody, ProjectileSimple and
            // ProjectileImpactExplosion fetched below.
            stoneProjectilePrefab = Asset.CloneProjectilePrefab("CommandoGrenadeProjectile", "R6StoneProjectile");

            // Falls under gravity; the speed comes from the shot (GearGun passes it as the speed override).
            stoneProjectilePrefab.GetComponent<Rigidbody>().useGravity = true;
            ProjectileSimple simple = stoneProjectilePrefab.GetComponent<ProjectileSimple>();
            // 35 is only the default, used when the shot passes no speed override.
            simple.desiredForwardSpeed = 35f;
            // Velocity is set once at launch, so gravity can bend the path into an arc.
            simple.updateAfterFiring = false;
            // Both lifetimes are 6 seconds, so a stone that hits nothing is removed after 6
            // seconds.
            simple.lifetime = 6f;

            // A stone, not a grenade: a small hit where it lands, on an enemy or the ground.
            ProjectileImpactExplosion impact = stoneProjectilePrefab.GetComponent<ProjectileImpactExplosion>();
            // With a damage coefficient of 1, a 1.5 radius blast deals the shot's full damage to
            // targets near the point of contact.
            impact.blastRadius = 1.5f;
            impact.blastDamageCoefficient = 1f;
            impact.blastProcCoefficient = 1f;
            impact.destroyOnEnemy = true;
            impact.destroyOnWorld = true;
            impact.lifetime = 6f;
            // No fuse after contact: the stone bursts and is destroyed at once on an enemy or on
            // terrain.
            impact.timerAfterImpact = false;
            // Null unless CreateEffects ran first, as Init ensures.
            impact.impactEffect = fistHitImpactEffect;
        }
        #endregion projectiles
    }
}

/*
 * Builds two impact effect prefabs, plain and charged, and spawns overheat flames at the jetpack
 * nozzles of Danny's rig. It also supplies the knockdown animation and voice line for his death.
 * Initialize must run once before either prefab is used. The charged prefab is cloned from the
 * plain one and differs only in its Charged flag. Material and Particles are shared helpers: they
 * make a particle system that emits nothing by itself and shows only what callers pass to Emit.
 * The vent flames run in LateUpdate, fed by a fractional clock, while the jetpack's heat warning
 * is active.
 */
using System.Linq;
using MelriTro.Runtime;
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Danny
{
    public sealed class DannyOriginalEffects : MonoBehaviour
    {
        /// <summary>
        /// ImpactPrefab and ChargeImpactPrefab stay null until Initialize runs. The vents array
        /// stays null when Start finds no driver or rig. ventClock carries the fractional part of
        /// the emission count from one frame to the next.
        /// </summary>
        public static GameObject ImpactPrefab, ChargeImpactPrefab; private DannyBodyDriver driver; private DannyJetpack jet; private ParticleSystem[] vents; private Material flameMaterial; private float ventClock;
        public static void Initialize()
        {
            // The root is only a template. It is cloned and then destroyed, so only the registered
            // prefab copy remains.
            var root = new GameObject("DannyOriginalImpact"); root.AddComponent<EffectComponent>().applyScale = true;
            var attributes = root.AddComponent<VFXAttributes>(); attributes.vfxPriority = VFXAttributes.VFXPriority.Always; attributes.vfxIntensity = VFXAttributes.VFXIntensity.Low;
            // Reflection sets DoNotPool only when VFXAttributes has a public field of that name.
            // Otherwise the null-conditional skips the call.
            typeof(VFXAttributes).GetField("DoNotPool")?.SetValue(attributes, true);
            // Each spawned effect removes itself after 0.7 s. The DannyOriginalImpact component
            // builds the visible particles in its own Start.
            root.AddComponent<DestroyOnTimer>().duration = .7f; root.AddComponent<DannyOriginalImpact>();
            ImpactPrefab = PrefabAPI.InstantiateClone(root, "DannyOriginalImpactPrefab", false); UnityEngine.Object.DestroyImmediate(root);
            Modules.Content.CreateAndAddEffectDef(ImpactPrefab);
            // The charged copy differs only in Charged = true, which makes its Start load the
            // flare texture instead of the burst texture.
            ChargeImpactPrefab = PrefabAPI.InstantiateClone(ImpactPrefab, "DannyOriginalChargedImpactPrefab", false); ChargeImpactPrefab.GetComponent<DannyOriginalImpact>().Charged = true; Modules.Content.CreateAndAddEffectDef(ChargeImpactPrefab);
        }
        /// <summary>
        /// Returns null when either the material asset or the texture is missing from the jetpack
        /// bundle, so callers test the result before use. The loaded material serves as the shader
        /// source, and its texture is replaced.
        /// </summary>
        public static Material Material(string texture)
        {
            var shader = DannyJetpack.Assets.LoadAsset<Material>("DannyJetFlame"); var sprite = DannyJetpack.Assets.LoadAsset<Texture2D>(texture); if (!shader || !sprite) return null;
            return new Material(shader) { mainTexture = sprite };
        }
        public static ParticleSystem Particles(Transform parent, string name, Material material, int maximum = 32)
        {
            // Emission and shape are disabled and start speed is zero, so the system only shows
            // particles passed to Emit. World simulation space keeps emitted particles in place
            // when the parent moves.
            var obj = new GameObject(name); obj.transform.SetParent(parent, false); var particles = obj.AddComponent<ParticleSystem>(); particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main; main.playOnAwake = false; main.loop = true; main.maxParticles = maximum; main.simulationSpace = ParticleSystemSimulationSpace.World; main.startSpeed = 0;
            var emission = particles.emission; emission.enabled = false; var shape = particles.shape; shape.enabled = false;
            particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = material; particles.Play(); return particles;
        }
        public int ChargeParticles => GetComponent<DannyWeaponChargeVisual>() && GetComponent<DannyWeaponChargeVisual>().Visible ? 1 : 0;
        /// <summary>
        /// Destroyed systems are skipped. The result is 0 before Start, or when no rig was found.
        /// </summary>
        public int VentParticles => vents?.Sum(v => v ? v.particleCount : 0) ?? 0;
        private void Start()
        {
            // Without a driver or rig, vents stays null, and LateUpdate then never emits.
            driver = GetComponent<DannyBodyDriver>(); jet = GetComponent<DannyJetpack>(); if (!driver || !driver.Rig) return;
            flameMaterial = Material("flame_burst_sheet");
            if (flameMaterial) flameMaterial.SetColor("_TintColor", new Color(.6f,.16f,.015f,1));
            // One 16-particle system is made for each child transform named jetpack_nozzles_L or
            // jetpack_nozzles_R. A rig with neither name yields an empty array.
            var transforms = driver.Rig.GetComponentsInChildren<Transform>(); vents = transforms.Where(t => t.name == "jetpack_nozzles_L" || t.name == "jetpack_nozzles_R").Select(t => {
                var p = Particles(t, "Original overheat flames", flameMaterial, 16); var main = p.main; main.startLifetime = .45f; main.startSize = new ParticleSystem.MinMaxCurve(.3f,.65f);
                // The 4×3 sheet gives 12 frames, played once across each particle's 0.45 s life.
                var uv = p.textureSheetAnimation; uv.enabled = true; uv.numTilesX = 4; uv.numTilesY = 3; uv.frameOverTime = new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0,0,1,1)); uv.cycleCount = 1; return p;
            }).ToArray();
            gameObject.AddComponent<DannyWeaponChargeVisual>();
            gameObject.AddComponent<DannyOverheatPorts>();
        }
        private void LateUpdate()
        {
            if (!driver || !jet) return;
            if (jet.Heat.Warning && !jet.IsDiving && !driver.Ultimating && vents != null)
            {
                // Particles are emitted at 27 per second per nozzle. For example, a 0.05 s frame
                // adds 1.35: one particle is emitted and 0.35 carries over to the next frame.
                ventClock += Time.deltaTime * 27f;
                while (ventClock >= 1)
                {
                    ventClock--;
                    foreach (var p in vents)
                    {
                        // Each particle is jittered within 0.12 units of the nozzle and drifts
                        // upward at about 1.4 units per second.
                        var emit = new ParticleSystem.EmitParams { position = p.transform.position + UnityEngine.Random.insideUnitSphere*.12f, velocity = Vector3.up * 1.4f + UnityEngine.Random.insideUnitSphere * .4f, startColor = new Color(1, .88235295f, .7490196f, .85f) };
                        p.Emit(emit, 1);
                    }
                }
            }
            else ventClock = 0;
        }
        private void OnDestroy() { if (flameMaterial) Destroy(flameMaterial); }
    }

    public sealed class DannyOriginalImpact : MonoBehaviour
    {
        public bool Charged; public static int Starts; private Material ring, flash;
        /// <summary>
        /// Every spawned impact raises the static Starts counter. If a texture is missing, its
        /// layer is skipped.
        /// </summary>
        private void Start()
        {
            Starts++;
            ring = DannyOriginalEffects.Material("particle_ring_shockwave");
            flash = DannyOriginalEffects.Material(Charged ? "particle_flare_004b_mod" : "impact_burst");
            if (ring)
            {
                var p = DannyOriginalEffects.Particles(transform, "Original crater ring", ring, 32);
                var main = p.main; main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                var render = p.GetComponent<ParticleSystemRenderer>(); render.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
                // The ring grows from 10% to full size over its 0.55 s lifetime. The horizontal
                // billboard lays it flat on the ground.
                var size = p.sizeOverLifetime; size.enabled = true; size.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0, .1f, 1, 1));
                p.Emit(new ParticleSystem.EmitParams { position = transform.position + Vector3.up * .08f, startLifetime = .55f, startSize = 2, startColor = new Color(1,.65f,.2f,.75f) }, 1);
            }
            if (flash) { var p = DannyOriginalEffects.Particles(transform, "Original crater flash", flash, 32); var main = p.main; main.scalingMode = ParticleSystemScalingMode.Hierarchy; p.Emit(new ParticleSystem.EmitParams { position = transform.position + Vector3.up * .2f, startLifetime = .2f, startSize = 1.2f, startColor = new Color(1,.8f,.4f,.8f) }, 1); }
        }
        /// <summary>
        /// Both materials are new instances made for each impact, so they are destroyed along with
        /// it.
        /// </summary>
        private void OnDestroy() { if (ring) Destroy(ring); if (flash) Destroy(flash); }
    }

    public sealed class DannyDeath : GenericCharacterDeath
    {
        public override void PlayDeathAnimation(float crossfadeDuration)
        {
            var rig = modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<DannyAnimationRig>() : null;
            // The presentation offset is cleared so the knockdown plays at the body's real
            // position.
            if (rig) { rig.presentationOffset = Vector3.zero; rig.Presentation("knockdown_large_intro", false, false); }
        }

        public override void PlayDeathSound()
        {
            DannyVoice.Action(gameObject, 6);
        }
    }
}

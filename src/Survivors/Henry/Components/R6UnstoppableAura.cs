/*
 * Shows a white light and rising cube particles at the character's feet while the unstoppable buff
 * is present. Update checks the buff and the character's alive state every frame. The first time
 * the buff is present, it builds the effect objects and keeps them. After that it switches them on
 * and off as the buff comes and goes. The effect root is a separate scene object that follows the
 * feet and is destroyed together with this component.
 */
using EvriNia.Modules;
using EvriNia.Modules.Characters;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    // 언스토퍼블 버프가 있는 동안 발 아래에 흰 빛과 떠오르는 작은 입자를 띄운다.
    // 버프가 실제로 있는 구간 전체에 이펙트를 둔다.
    public class R6UnstoppableAura : MonoBehaviour
    {
        /// <summary>
        /// These values are read only when the effect is built, except LightIntensity, which is
        /// read every frame. Changing the others has no effect on auras that are already built.
        /// </summary>
        public static Color AuraColor = new Color(1f, 1f, 1f);
        public static float LightIntensity = 6f;
        public static float LightRange = 7f;
        public static float ParticleRate = 28f;
        public static float ParticleSize = 0.14f;

        CharacterBody body;
        GameObject root;
        Light glow;
        ParticleSystem particles;
        /// <summary>
        /// active holds the buff state seen last frame, and age counts the seconds since the last
        /// change of that state.
        /// </summary>
        bool active;
        float age;
        /// <summary>
        /// These are shared by all auras and are created once, on the first build.
        /// </summary>
        static Material particleMat;
        static Mesh cubeMesh;

        void Awake() => body = GetComponent<CharacterBody>();

        // 버프가 켜지면 처음 한 번 이펙트를 만들고, 버프 유무에 따라 켜고 끈다.
        void Update()
        {
            var should = body && HenryBuffs.unstoppableBuff && body.HasBuff(HenryBuffs.unstoppableBuff) &&
                body.healthComponent && body.healthComponent.alive;
            if (should && !root)
            {
                // If the build fails, the component disables itself, so the failure is logged once
                // rather than every frame.
                try { Build(); } catch (System.Exception e) { Log.Warning("[R6] 언스토퍼블 기운 만들기 실패: " + e.Message); enabled = false; return; }
            }
            // Before the first time the buff is present, nothing is built and there is nothing to
            // update.
            if (!root) return;
            if (should != active)
            {
                active = should;
                age = 0f;
                if (particles)
                {
                    // StopEmitting lets particles already in flight finish their lifetime instead
                    // of vanishing.
                    if (active) particles.Play(true);
                    else particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
            age += Time.deltaTime;
            // Root is not parented to the body, so it is moved to the feet each frame. Because the
            // particles simulate in world space, they stay behind as the character moves.
            root.transform.position = body.footPosition;
            if (glow)
            {
                // The burst falls from 1 to 0 over the first 0.4 s. The pulse swings between 0.5
                // and 1. At age 0.2, the burst is 0.5, so the target is 6·pulse + 9, between 12
                // and 15 with the default intensity of 6.
                var burst = active ? Mathf.Clamp01(1f - age / 0.4f) : 0f;
                var pulse = 0.75f + 0.25f * Mathf.Sin(Time.time * 6f);
                var target = active ? LightIntensity * pulse + burst * LightIntensity * 3f : 0f;
                // When the buff ends, the light fades at 24 per second instead of cutting off.
                // From 6 it reaches 0 in 0.25 s.
                glow.intensity = active ? target : Mathf.MoveTowards(glow.intensity, 0f, LightIntensity * 4f * Time.deltaTime);
                // The light is disabled below 0.01, so a faded-out aura costs no lighting.
                glow.enabled = glow.intensity > 0.01f;
            }
        }

        void Build()
        {
            root = new GameObject("R6UnstoppableAura");
            root.transform.position = body.footPosition;

            // 빛은 가슴 높이에 둔다.
            var go = new GameObject("Glow");
            go.transform.SetParent(root.transform, false);
            // The light is 1.1 units above the feet.
            go.transform.localPosition = new Vector3(0f, 1.1f, 0f);
            glow = go.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = AuraColor;
            glow.range = LightRange;
            // The light starts dark, so it only lights up once Update sees the buff.
            glow.intensity = 0f;
            glow.shadows = LightShadows.None;

            // 입자 재질은 번들의 matR6Gears 를 복사해 오라 색으로 빛나게 한다.
            if (!particleMat)
            {
                Material src = null;
                try
                {
                    src = Materials.LoadMaterial(CharacterBase<HenrySurvivor>.instance.assetBundle, "matR6Gears");
                }
                catch { }
                if (src)
                {
                    particleMat = new Material(src);
                    particleMat.mainTexture = null;
                    particleMat.color = AuraColor;
                    // Emission is turned on so the particles glow at 1.5 times the aura colour
                    // instead of relying on scene lighting.
                    particleMat.EnableKeyword("_EMISSION");
                    particleMat.SetColor("_EmissionColor", AuraColor * 1.5f);
                }
            }
            if (!cubeMesh)
            {
                var primitive = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The primitive is made only to borrow its cube mesh. The mesh stays referenced
                // after the object is destroyed.
                cubeMesh = primitive.GetComponent<MeshFilter>().sharedMesh;
                Object.Destroy(primitive);
            }
            // If the material or mesh is missing, only the light is built. particles stays null,
            // and Update checks for that.
            if (!particleMat || !cubeMesh) return;
            // 발밑에서 위로 향하는 원뿔 모양으로 작은 큐브 입자를 띄운다.
            var bottom = new GameObject("Particles");
            bottom.transform.SetParent(root.transform, false);
            // A cone emits along local Z, and tilting it -90° about X points that direction
            // straight up.
            bottom.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            particles = bottom.AddComponent<ParticleSystem>();
            // A newly added ParticleSystem may already be playing, and Unity refuses to change
            // main.duration while it plays. Stopping and clearing it first allows the settings
            // below.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            main.loop = true;
            main.duration = 1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.2f, 2.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(ParticleSize * 0.6f, ParticleSize);
            main.startRotation3D = true;
            main.startRotationX = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startRotationY = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startRotationZ = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = AuraColor;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 200;
            main.gravityModifier = 0f;
            var emission = particles.emission;
            emission.rateOverTime = ParticleRate;
            var shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 6f;
            shape.radius = 0.55f;
            shape.radiusThickness = 0.25f;
            // 수명이 다할수록 작아진다.
            var sizeOverLifetime = particles.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            // Each particle starts at full size and shrinks linearly to 0 by the end of its life.
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
            var rotationLifetime = particles.rotationOverLifetime;
            rotationLifetime.enabled = true;
            rotationLifetime.z = new ParticleSystem.MinMaxCurve(-3f, 3f);
            var psr = bottom.GetComponent<ParticleSystemRenderer>();
            psr.renderMode = ParticleSystemRenderMode.Mesh;
            psr.mesh = cubeMesh;
            psr.sharedMaterial = particleMat;
            psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            psr.receiveShadows = false;
        }

        void OnDestroy()
        {
            // Root lives outside the body's hierarchy, so it has to be destroyed here or it would
            // remain in the scene.
            if (root) Object.Destroy(root);
        }
    }
}

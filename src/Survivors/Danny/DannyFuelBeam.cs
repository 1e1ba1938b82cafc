/*
 * Draws a flame beam from the owner's muzzle along an aim ray and sprays fire particles down it.
 * Place builds the line renderer and particle system the first time it is called. On every call it
 * re-aims the line, cuts it short at world geometry and emits particles. In burst mode it emits
 * one volley of 70 the first time. In continuous mode it emits a stream of 75 per second, carrying
 * the leftover fraction between calls. Update scrolls the beam texture, and OnDestroy destroys
 * both materials the component holds.
 */
using System.Linq;
using UnityEngine;

namespace EvriNia.Survivors.Danny
{
    public sealed class DannyFuelBeam : MonoBehaviour
    {
        public RoR2.CharacterBody Owner;
        LineRenderer beam;
        Material material;
        Material flameMaterial;
        ParticleSystem flames;
        Transform muzzle;
        /// <summary>
        /// Fractional particle count carried between continuous calls so the 75-per-second rate is
        /// not lost to rounding. For example, a 0.02 s step adds 1.5 per call, so calls emit 1, 2,
        /// 1, 2 particles.
        /// </summary>
        float emitted;
        /// <summary>
        /// Makes the 70-particle burst fire once per component, even if Place is called in burst
        /// mode again.
        /// </summary>
        bool burstDone;
        /// <summary>
        /// Continuous mode is meant to run once per fixed step, because its emission rate is scaled
        /// by Time.fixedDeltaTime. Burst mode needs only one call.
        /// </summary>
        public void Place(Ray ray, bool burst)
        {
            if (!beam)
            {
                // The loaded material is copied, so setting its texture here and scrolling its
                // offset in Update does not change the shared asset.
                material = new Material(DannyJetpack.Assets.LoadAsset<Material>("DannyJetFlame"));
                var tex = DannyJetpack.Assets.LoadAsset<Texture2D>("beam_liquid_hot");
                if (tex) material.mainTexture = tex;
                beam = gameObject.AddComponent<LineRenderer>();
                beam.sharedMaterial = material;
                beam.useWorldSpace = true;
                beam.positionCount = 12;
                beam.startColor = new Color(1, .8f, .2f, .35f);
                beam.endColor = new Color(1, .18f, .01f, 0);
                // If the owner has no model, or no child named muzzle_fx_attach, muzzle stays null
                // and the beam starts half a metre along the ray instead.
                if (Owner && Owner.modelLocator && Owner.modelLocator.modelTransform)
                    muzzle = Owner.modelLocator.modelTransform.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "muzzle_fx_attach");
                var flameText = new GameObject("Fuel expanding flame tongues");
                flameText.transform.SetParent(transform, false);
                flames = flameText.AddComponent<ParticleSystem>();
                // Automatic emission and shape are turned off below, so particles come only from
                // the Emit calls further down.
                flames.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = flames.main;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = 160;
                main.playOnAwake = false;
                main.startSpeed = 0f;
                main.startLifetime = .35f;
                var emission = flames.emission;
                emission.enabled = false;
                var shape = flames.shape;
                shape.enabled = false;
                var size = flames.sizeOverLifetime;
                size.enabled = true;
                size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0, .2f), new Keyframe(.6f, 1), new Keyframe(1, .4f)));
                var color = flames.colorOverLifetime;
                color.enabled = true;
                var g = new Gradient();
                g.SetKeys(new[] { new GradientColorKey(new Color(1, .95f, .55f), 0), new GradientColorKey(new Color(1, .35f, .03f), .45f), new GradientColorKey(new Color(.5f, .08f, .01f), 1) },
                          new[] { new GradientAlphaKey(.8f, 0), new GradientAlphaKey(.55f, .6f), new GradientAlphaKey(0, 1) });
                color.color = g;
                flameMaterial = DannyOriginalEffects.Material("fireball_sheet");
                var sheet = flames.textureSheetAnimation;
                // A 4 by 8 sheet, with frame over time going linearly from 0 to 1 and one cycle,
                // plays the 32 frames once per particle lifetime.
                sheet.enabled = true; sheet.numTilesX = 4; sheet.numTilesY = 8;
                sheet.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 0, 1, 1));
                sheet.cycleCount = 1;
                flames.GetComponent<ParticleSystemRenderer>().sharedMaterial = flameMaterial;
                flames.Play();
            }
            // The end point is found by raycasting from the ray's origin, but the line may start
            // at the muzzle. The second raycast therefore checks the drawn segment itself for
            // walls.
            Vector3 source = muzzle ? muzzle.position : ray.origin + ray.direction * .5f, end = DannyFuel.EndPoint(ray, burst ? DannyFuelTuning.BurstRange : DannyFuelTuning.Range);
            var seg = end - source;
            if (Physics.Raycast(source, seg.normalized, out var shield, seg.magnitude, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) end = shield.point;
            seg = end - source;
            var side = Vector3.Cross(seg.normalized, Vector3.up);
            if (side.sqrMagnitude < .01f) side = Vector3.right;
            beam.startWidth = burst ? 1.2f : .25f;
            beam.endWidth = burst ? DannyFuelTuning.BurstWidth * 2 : 1.5f;
            // Spreads the 12 points evenly from source to end, with t rising by 1/11 each step.
            for (int i = 0; i < beam.positionCount; i++)
            {
                float t = i / (float)(beam.positionCount - 1);
                beam.SetPosition(i, Vector3.Lerp(source, end, t) + side * 0f);
            }
            int emit = 0;
            if (burst && !burstDone) { emit = 70; burstDone = true; }
            else if (!burst)
            {
                emitted += Time.fixedDeltaTime * 75;
                emit = Mathf.FloorToInt(emitted); emitted -= emit;
            }
            for (int i = 0; i < emit; i++)
            {
                var direction = (seg.normalized + Random.insideUnitSphere * (burst ? .32f : .07f)).normalized;
                float speed = burst ? 55 : 65;
                // The lifetime is capped at travel time, so particles die near the clipped end
                // instead of flying through a wall. For example, a 10 m segment at 65 m/s gives
                // about 0.154 s instead of 0.38 s.
                var emitParams = new ParticleSystem.EmitParams
                {
                    position = source,
                    velocity = direction * speed,
                    startLifetime = Mathf.Min(burst ? .4f : .38f, seg.magnitude / speed),
                    startSize = burst ? Random.Range(2, 4) : Random.Range(.8f, 1.8f),
                    rotation = Random.Range(0, 360)
                };
                flames.Emit(emitParams, 1);
            }
        }
        void Update()
        {
            // The offset decreases by 2 per second, so the texture appears to flow along the beam.
            if (material) material.mainTextureOffset = new Vector2(-Time.time * 2, 0);
        }
        void OnDestroy() { if (material) Destroy(material); if (flameMaterial) Destroy(flameMaterial); }
    }
}

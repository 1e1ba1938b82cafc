/*
 * Builds a one-shot fire impact when an effect object starts. It finds the ground below and the
 * nearest steep wall, pushes the burst off that wall, and then spawns particle emitters,
 * billboards and a light, all sized by the clamped effect scale R. Each emitter comes from a
 * SasukeFire01 helper, and most of them get a SasukeParticleFade that carries the ground and wall
 * data. After that, LateUpdate animates the flash, the shock ring, the scorch tint and the light
 * from the spawn time. A static list caps live bursts at ten, and each burst destroys itself after
 * nine seconds.
 */
using R2API;
using RoR2;
using RoR2.Orbs;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia
{
    // Impact effect of the Great Fireball: flame dome, inner fire, smoke column, embers,
    // rock debris, ground dust, an ignition flash, a shock ring, a scorch mark and a light.
    // The debris reuses SasukeChidori01.Debris.
    public sealed class SasukeFireBlast : MonoBehaviour
    {
        /// <summary>
        /// Start and LateUpdate read this flag, so it must be set before Start runs. It swaps in
        /// redder tints and raises the burst counts of the fire dome, embers and debris.
        /// </summary>
        public bool cml; // Cursed Mode — crimson flame
        /// <summary>
        /// Shared by all instances and ordered oldest first: Start appends each burst and evicts
        /// past ten, and OnDestroy removes it.
        /// </summary>
        private static readonly List<SasukeFireBlast> live = new List<SasukeFireBlast>();
        /// <summary>
        /// born is the Time.time at Start and the zero point for every timing in LateUpdate. R
        /// multiplies almost every size, speed and distance.
        /// </summary>
        private float born, R;
        /// <summary>
        /// Each is set to null when its lifetime in LateUpdate ends, so the null checks there stop
        /// touching it. scorch stays null when no ground was found.
        /// </summary>
        private MeshRenderer flash, ringR, scorch;
        private Light light;
        private MaterialPropertyBlock block;
        /// <summary>
        /// groundNormal defaults to up, so emitters still stand upright when the ground ray misses.
        /// In that case ground falls back to the effect position.
        /// </summary>
        private Vector3 ground, groundNormal = Vector3.up;
        private bool hasGround;
        private Vector3 wallP, wallN;
        private bool hasWall;

        private void Start()
        {
            SasukeFire01.Prepare();
            live.RemoveAll(x => !x); // drop any destroyed-but-unremoved entry before counting
            // With ten already alive, the oldest is evicted before this one is added; for example,
            // the eleventh burst destroys the first.
            if (live.Count >= 10) { var o = live[0]; live.RemoveAt(0); if (o) Object.Destroy(o.gameObject); }
            live.Add(this);
            born = Time.time;
            block = new MaterialPropertyBlock();
            // The object must carry an EffectComponent, or this line throws before anything is
            // built.
            var e = GetComponent<EffectComponent>().effectData;
            // Missing effectData falls back to a scale of 11, and any scale is clamped to 2..30,
            // so a scale of 40 gives R = 30.
            R = Mathf.Clamp(e != null ? e.scale : 11f, 2f, 30f);

            int mask = LayerIndex.world.mask; // terrain only
            // The ray starts half a unit above the origin so a surface right at the hit point is
            // still found, and it reaches R*0.8 below the origin (9.3 units when R = 11). Trigger
            // volumes never count as ground.
            if (Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out var hit, R * 0.8f + 0.5f, mask, QueryTriggerInteraction.Ignore))
            { hasGround = true; ground = hit.point; groundNormal = hit.normal; }
            else ground = transform.position;

            // Twelve horizontal rays find the nearest steep wall within the ring radius;
            // the burst is then pushed off it along the wall's normal.
            float wd = R * 0.7f;
            // The rays go out every 30 degrees around a full circle. wd starts at the ray length,
            // so each hit that qualifies must be nearer than the last.
            for (int k = 0; k < 12; k++)
            {
                float a = k * Mathf.PI / 6f;
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // A hit counts only if its normal is steep (|y| below 0.6), so floors and gentle
                // slopes caught by a horizontal ray are ignored.
                if (Physics.Raycast(transform.position + Vector3.up * 0.6f, dir, out var wr,
                        R * 0.7f, mask, QueryTriggerInteraction.Ignore)
                    && Mathf.Abs(wr.normal.y) < 0.6f && wr.distance < wd)
                { wd = wr.distance; hasWall = true; wallP = wr.point; wallN = wr.normal; }
            }
            if (hasWall)
            {
                // The push grows as the wall gets closer. With R = 10 and a wall 3 units away, the
                // burst moves (7 - 3) * 0.6 = 2.4 units along the wall normal, flattened to
                // horizontal.
                var into = Vector3.ProjectOnPlane(wallN, Vector3.up).normalized * ((R * 0.7f - wd) * 0.6f);
                transform.position += into;
                // The ground point shifts too, so the ground-anchored parts stay under the moved
                // burst; wallP is not moved.
                if (hasGround) ground += into;
            }

            // This is the start tint of the fire dome only. The dome's gradient below leaves it
            // untouched until 55% of a particle's life and then darkens it toward smoky brown.
            var orange = cml
                ? new Color(1f, 0.58f, 0.48f)
                : new Color(1f, 0.86f, 0.72f);

            // 1) FIRE DOME (up to 40)
            var fire = SasukeFire01.System(transform, "Fire dome", SasukeFire01.FireAlpha, 40, world: true);
            var fm = fire.main;
            fm.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 1.6f);
            fm.startSize = new ParticleSystem.MinMaxCurve(R * 0.42f, R * 0.62f);
            fm.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            fm.startColor = orange;
            fm.gravityModifier = -0.06f;

            var shape = fire.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = R * 0.18f;

            // Stand the dome on the ground: the emitter frame's forward is the surface normal.
            fire.transform.rotation = Quaternion.FromToRotation(Vector3.forward, groundNormal);

            // The dome launches at up to R*1.5, but the velocity limit of R*0.12 with dampen 0.22
            // brakes it at once. The result is a quick outward puff that then hangs near the
            // ignition point.
            fm.startSpeed = new ParticleSystem.MinMaxCurve(R * 0.9f, R * 1.5f);
            var lvf = fire.limitVelocityOverLifetime; // dome stays near where it ignites
            lvf.enabled = true; lvf.limit = R * 0.12f; lvf.dampen = 0.22f;
            var rol = fire.rotationOverLifetime;
            rol.enabled = true;
            rol.z = new ParticleSystem.MinMaxCurve(-0.6f, 0.6f);

            SasukeFire01.Sheet(fire, 0f, 2.7f, true);

            var pcola = fire.sizeOverLifetime;
            pcola.enabled = true;
            // Each flame swells from 0.55 to 1.35 times its start size along an ease-in-out curve,
            // so it grows while it fades.
            pcola.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.55f, 1f, 1.35f));
            var pcolc = fire.colorOverLifetime;
            pcolc.enabled = true;
            var pgradc = new Gradient();
            // Alpha eases from 1 to 0.9 by mid-life, falls to 0.5 by 80%, and reaches 0 at death.
            pgradc.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 0.55f),
                        new GradientColorKey(cml ? new Color(0.4f, 0.32f, 0.32f) : new Color(0.55f, 0.46f, 0.39f), 0.82f),
                        new GradientColorKey(cml ? new Color(0.36f, 0.31f, 0.31f) : new Color(0.48f, 0.42f, 0.37f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.9f, 0.5f),
                        new GradientAlphaKey(0.5f, 0.8f), new GradientAlphaKey(0f, 1f) });
            pcolc.color = pgradc;

            // Lifting the dome by R*0.22 along the normal seats the hemisphere's base on the
            // ground; without ground the dome stays at the burst centre.
            fire.transform.position = (hasGround ? ground + groundNormal * R * 0.22f : transform.position);
            Fade(fire);
            fire.Play();
            // The whole dome is one burst of 28 particles (34 in Cursed Mode), within the cap of
            // 40.
            fire.Emit(cml ? 34 : 28);

            // INNER BLAST FIRE (up to 20): a short, bright burst at the centre.
            var inner = SasukeFire01.System(transform, "Inner blast fire", SasukeFire01.FireAdd, 20, world: true);
            Fade(inner);
            fm = inner.main;
            fm.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.6f);
            fm.startSize = new ParticleSystem.MinMaxCurve(R * 0.32f, R * 0.45f);
            fm.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            fm.startColor = cml ? new Color(1f, 0.4f, 0.25f) : new Color(1f, 0.75f, 0.4f);
            shape = inner.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = R * 0.15f;
            fm.startSpeed = new ParticleSystem.MinMaxCurve(R * 0.3f, R * 0.6f);
            SasukeFire01.Sheet(inner, 0f, 3f, true);
            var pceolc = inner.colorOverLifetime;
            pceolc.enabled = true;
            var pgradc2 = new Gradient();
            pgradc2.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) });
            pceolc.color = pgradc2;
            inner.Play();
            // 14 particles live only 0.4 to 0.6 s, so this core is gone before the dome starts to
            // darken.
            inner.Emit(14);

            // 2) VERTICAL SMOKE (up to 30): a rising column over the centre.
            var smoke = SasukeFire01.System(transform, "Smoke column", SasukeFire01.Smoke, 30, world: true);
            Fade(smoke);
            fm = smoke.main;
            fm.duration = 0.9f;
            fm.startLifetime = new ParticleSystem.MinMaxCurve(3.2f, 4.6f);
            fm.startSize = new ParticleSystem.MinMaxCurve(R * 0.38f, R * 0.55f);
            fm.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            fm.startColor = cml ? new Color(0.22f, 0.2f, 0.21f) : new Color(0.36f, 0.32f, 0.29f);
            fm.startSpeed = new ParticleSystem.MinMaxCurve(R * 0.45f, R * 0.7f);
            var svel = smoke.velocityOverLifetime;
            svel.enabled = true;
            svel.space = ParticleSystemSimulationSpace.World;
            // World-space drift that is always positive in x and nearly symmetric in z leans the
            // whole column the same way, whatever the burst's facing.
            svel.x = new ParticleSystem.MinMaxCurve(R * 0.04f, R * 0.12f);
            svel.y = new ParticleSystem.MinMaxCurve(0f, 0f);
            svel.z = new ParticleSystem.MinMaxCurve(-R * 0.04f, R * 0.04f);
            shape = smoke.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 14f; // upward cone
            shape.radius = R * 0.2f;
            // The cone emits along its forward axis, so looking along world up aims the column
            // straight up even on sloped ground.
            smoke.transform.rotation = Quaternion.LookRotation(Vector3.up);
            smoke.transform.position = (hasGround ? ground : transform.position) + Vector3.up * R * 0.2f;

            var pem = smoke.emission;
            // Unlike the other emitters, the smoke gets no Emit burst; only this rate feeds it.
            pem.rateOverTime = 24f;

            var pvel = smoke.limitVelocityOverLifetime;
            pvel.enabled = true; pvel.limit = R * 0.3f; pvel.dampen = 0.05f;
            var prot = smoke.rotationOverLifetime;
            prot.enabled = true;
            prot.z = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f);

            var pcols = smoke.sizeOverLifetime; // grows as it climbs
            pcols.enabled = true;
            pcols.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.6f, 1f, 1.8f));
            var pcolm = smoke.colorOverLifetime;
            pcolm.enabled = true;
            var pgradm = new Gradient();
            // Alpha starts at zero and peaks at 14% of life, so each puff fades in instead of
            // popping. The first colour key gives a brief fire-lit orange before the smoke turns
            // grey-white.
            pgradm.SetKeys(
                new[] { new GradientColorKey(new Color(1f, 0.66f, 0.42f), 0f),
                           new GradientColorKey(new Color(0.95f, 0.93f, 0.92f), 0.12f),
                           new GradientColorKey(new Color(0.95f, 0.95f, 0.96f), 0.5f),
                        new GradientColorKey(new Color(0.9f, 0.9f, 0.92f), 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.62f, 0.14f),
                    new GradientAlphaKey(0.45f, 0.55f), new GradientAlphaKey(0f, 1f) });
            pcolm.color = pgradm;
            smoke.Play();

            // 3) EMBERS (up to 90; 64 plain / 80 Cursed Mode)
            var sparks = SasukeFire01.System(transform, "Embers", SasukeFire01.Glow, 90, world: true);
            Transform sp = sparks.transform;
            fm = sparks.main;
            fm.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.7f);
            fm.startLifetime = new ParticleSystem.MinMaxCurve(1f, 2.4f);
            fm.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.3f);
            fm.startColor = cml ? new Color(1f, 0.35f, 0.15f) : new Color(1f, 0.65f, 0.25f);
            fm.gravityModifier = 0.25f;
            // Embers launch at up to R but are clamped toward R*0.2, while gravity 0.25 and the
            // noise make them drift and sink.
            fm.startSpeed = new ParticleSystem.MinMaxCurve(R * 0.35f, R * 1f);
            var plvf = sparks.limitVelocityOverLifetime;
            plvf.enabled = true; plvf.limit = R * 0.2f; plvf.dampen = 0.08f;
            var pn = sparks.noise; // gentle jitter
            pn.enabled = true;
            pn.strength = 1.2f;
            pn.frequency = 0.6f;
            shape = sparks.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = R * 0.1f;
            // Embers use the same frame as the dome, so they leave along the ground normal.
            sp.rotation = Quaternion.FromToRotation(Vector3.forward, groundNormal);
            var rend = sparks.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            var pcole = sparks.colorOverLifetime;
            pcole.enabled = true;
            var pgrade = new Gradient();
            pgrade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.6f), new GradientAlphaKey(0f, 1f) });
            pcole.color = pgrade;
            sparks.Play();
            sparks.Emit(cml ? 80 : 64);

            // 4) ROCK DEBRIS: the same rock sheet Chidori's ground burst uses (4x2 tiles).
            if (hasGround && SasukeChidori01.Debris)
            {
                var debris = SasukeFire01.System(transform, "Blast debris", SasukeChidori01.Debris, 30, world: true);
                fm = debris.main;
                fm.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.6f);
                fm.startSize = new ParticleSystem.MinMaxCurve(0.2f, 0.6f);
                fm.startColor = new Color(0.22f, 0.18f, 0.15f);
                fm.gravityModifier = 1.6f;
                fm.startSpeed = new ParticleSystem.MinMaxCurve(R * 0.7f, R * 1.4f);
                fm.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
                shape = debris.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 35f;
                shape.radius = R * 0.15f;
                debris.transform.position = ground;
                // The debris cone aims along the ground normal with a 35-degree spread, and
                // gravity 1.6 brings the rocks back down.
                debris.transform.rotation = Quaternion.LookRotation(groundNormal);
                var drot = debris.rotationOverLifetime;
                drot.enabled = true;
                drot.z = new ParticleSystem.MinMaxCurve(-5f, 5f);
                var dtex = debris.textureSheetAnimation;
                dtex.enabled = true;
                dtex.numTilesX = 4; dtex.numTilesY = 2;
                // A random constant in 0..0.99 gives each rock one fixed tile out of the 8 on the
                // sheet.
                dtex.frameOverTime = new ParticleSystem.MinMaxCurve(0f, 0.99f);
                debris.Play();
                debris.Emit(cml ? 26 : 20);
            }

            // 5) GROUND DUST: a flat expanding ring of dust just above the floor.
            if (hasGround)
            {
                var fog = SasukeFire01.System(transform, "Dust ring", SasukeFire01.Smoke, 30, world: true);
                Fade(fog);
                fm = fog.main;
                fm.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.2f);
                fm.startSize = new ParticleSystem.MinMaxCurve(R * 0.18f, R * 0.28f);
                fm.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
                fm.startColor = new Color(0.42f, 0.36f, 0.3f);
                shape = fog.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Circle;
                shape.radius = R * 0.25f;
                // A radiusThickness of 0 spawns particles only on the circle's edge, so the dust
                // starts as a ring.
                shape.radiusThickness = 0f;
                fog.transform.position = ground + groundNormal * 0.3f;
                fog.transform.rotation = Quaternion.LookRotation(groundNormal) * Quaternion.Euler(0, 0, 0);
                fm.startSpeed = new ParticleSystem.MinMaxCurve(R * 1f, R * 1.5f);
                var filv = fog.limitVelocityOverLifetime; // expansion ring
                // Particles leave at R to 1.5R, and the limit of R*0.1 with dampen 0.25 brakes
                // them hard, so the ring spreads quickly and then settles.
                filv.enabled = true; filv.limit = R * 0.1f; filv.dampen = 0.25f;
                var fcolf = fog.colorOverLifetime;
                fcolf.enabled = true;
                var pgradf = new Gradient();
                pgradf.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0.5f, 0f), new GradientAlphaKey(0f, 1f) });
                fcolf.color = pgradf;
                fog.Play();
                fog.Emit(24);
            }

            // 6) FLASH + shock ring, animated in LateUpdate.
            flash = SasukeFire01.Billboard(transform, "Ignition flash", SasukeFire01.GlowOverlay);
            ringR = SasukeFire01.Billboard(transform, "Shock ring", SasukeFire01.RingMat);
            // The ring lies flat, just above the ground, facing along its normal; without ground
            // it sits at the burst centre.
            ringR.transform.position = hasGround ? ground + groundNormal * 0.15f : transform.position;
            ringR.transform.rotation = Quaternion.LookRotation(groundNormal);

            // scorch: a dark burn stain left on the ground, randomly rotated.
            if (hasGround)
            {
                scorch = SasukeFire01.Billboard(transform, "Scorch", SasukeFire01.ScorchMat);
                scorch.transform.position = ground + groundNormal * 0.04f;
                // LookRotation of the inverted normal turns the quad toward the ground, and the
                // random roll varies the stain from one burst to the next.
                scorch.transform.rotation = Quaternion.LookRotation(-groundNormal) *
                                            Quaternion.Euler(0, 0, Random.Range(0f, 360f));
                // The scorch size is fixed at R*1.1; LateUpdate changes only its tint.
                scorch.transform.localScale = Vector3.one * R * 1.1f;
            }

            light = gameObject.AddComponent<Light>();
            light.color = cml ? new Color(1f, 0.3f, 0.08f) : new Color(1f, 0.5f, 0.15f);
            light.range = R * 2.2f;
            light.intensity = 7f;

            // Set up the flash, ring and scorch for the first frame before the sound plays.
            LateUpdate();
            SasukeAudio.FireImpact(gameObject);
            // The object is destroyed at 9 s, half a second after the scorch has fully faded.
            Object.Destroy(gameObject, 9f);
        }

        /// <summary>
        /// Must be called after the ground search, the wall search and the wall push, because it
        /// stores the values they have at that moment.
        /// </summary>
        private void Fade(ParticleSystem p) // hands the ground and wall data to the emitter's fade component
        {
            var g = p.gameObject.AddComponent<SasukeParticleFade>();
            g.hasGround = hasGround;
            g.ground = ground;
            g.normal = groundNormal;
            g.hasWall = hasWall;
            g.wall = wallP;
            g.wallNormal = wallN;
        }

        private void Paint(Renderer r, Color c) // tints a MeshRenderer through the property block
        {
            // Both colour names are set so the tint applies whichever one the shader reads. The
            // single block is reused, with all three fields rewritten before each apply.
            block.SetColor("_TintColor", c);
            block.SetColor("_Color", c);
            block.SetVector("_MainTex_ST", new Vector4(1, 1, 0, 0)); // identity scale/offset
            r.SetPropertyBlock(block);
        }

        private void LateUpdate()
        {
            float t = Time.time - born;
            var cam = Camera.main;
            if (flash)
            {
                if (t > 0.3f) { Object.Destroy(flash.gameObject); flash = null; }
                else
                {
                    // the flash dims when the camera is close to the burst
                    float falloff = cam ? Mathf.Clamp01(((cam.transform.position - transform.position).magnitude - 3f) / 9f) : 1f;
                    // face the camera
                    flash.transform.rotation = cam ? cam.transform.rotation : Quaternion.identity;
                    // The flash grows from R*0.5 to R*1.5 in the first 0.07 s and then holds that
                    // size until it is destroyed at 0.3 s.
                    flash.transform.localScale = Vector3.one * R * Mathf.Lerp(0.5f, 1.5f, Mathf.Clamp01(t / 0.07f));
                    // Alpha falls linearly from 0.9 to 0 over 0.3 s and is scaled by the falloff;
                    // at t = 0.15 it is 0.45 * falloff.
                    Paint(flash, (cml ? new Color(1f, 0.5f, 0.3f) : new Color(1f, 0.85f, 0.6f))
                               * new Color(1, 1, 1, Mathf.Clamp01(1f - t / 0.3f) * 0.9f * falloff));
                }
            }
            if (ringR)
            {
                if (t > 0.5f) { Object.Destroy(ringR.gameObject); ringR = null; }
                else
                {
                    // ease-out expansion while fading
                    float q = 1f - Mathf.Pow(1f - Mathf.Clamp01(t / 0.5f), 3f);
                    ringR.transform.localScale = Vector3.one * R * Mathf.Lerp(0.4f, 2.3f, q);
                    Paint(ringR, cml ? new Color(1f, 0.45f, 0.3f, (1f - q) * 0.6f)
                               : new Color(1f, 0.8f, 0.6f, (1f - q) * 0.6f));
                }
            }
            // Alpha ramps in over 0.15 s, holds at 0.72 until 6 s, and reaches zero at 8.5 s; at t
            // = 7.25 it is 0.72 * 0.5 = 0.36.
            if (scorch) Paint(scorch, new Color(0.05f, 0.035f, 0.025f, 0.72f * Mathf.Clamp01((8.5f - t) / 2.5f) * Mathf.Clamp01(t / 0.15f)));
            // Intensity fades linearly from 7 to 0 over 0.7 s (3.5 at t = 0.35), and Max keeps it
            // from going negative afterwards.
            if (light) light.intensity = Mathf.Max(0f, 7f * (1f - t / 0.7f));
        }

        /// <summary>
        /// Runs for timed-out and evicted bursts alike, so the cap list never holds destroyed
        /// entries.
        /// </summary>
        private void OnDestroy() { live.Remove(this); }
    }
}

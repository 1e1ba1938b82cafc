/*
 * Builds a one-shot strike effect when the component starts. It reads a radius and a variant from
 * the attached effect data and raycasts for ground below. It then creates three billboards, a pool
 * of reusable arcs, three particle systems and a light, all under this object. LateUpdate animates
 * every part from the seconds since Start, removing each billboard at its own cutoff and firing
 * arcs on a short timer. A static list caps how many instances exist at once, and each object
 * destroys itself 1.6 seconds after starting.
 */
using System.Collections.Generic;
using UnityEngine;
using RoR2;

namespace EvriNia
{
    public sealed class SasukeChidoriBlast : MonoBehaviour
    {
        /// <summary>
        /// Shared by all instances in start order, so index 0 is always the oldest and is the one
        /// Start evicts first.
        /// </summary>
        static readonly List<SasukeChidoriBlast> live = new List<SasukeChidoriBlast>();
        readonly List<SasukeArc> arcs = new List<SasukeArc>();
        /// <summary>
        /// born is Time.time at Start and is the clock for all animation; R is the effect radius,
        /// clamped to 1.5 through 20.
        /// </summary>
        float born, R;
        /// <summary>
        /// Variant number from the effect data: 2 selects smoke, and every value is passed to
        /// SasukeChidori01 for colors.
        /// </summary>
        int v;
        /// <summary>
        /// Stays straight up when the raycast misses, so the ring, debris and dust then face up.
        /// </summary>
        Vector3 normal = Vector3.up;
        MeshRenderer flash, ball, ring;
        Transform arcRoot;
        MaterialPropertyBlock block;
        Light light;
        /// <summary>
        /// Starts at 0, so the first LateUpdate fires a batch of arcs at once.
        /// </summary>
        float nextBolt;
        Vector3 ground;

        void Start()
        {
            SasukeChidori01.Prepare();
            // Clears entries whose objects are already destroyed so they don't count toward the
            // cap.
            live.RemoveAll(x => !x);
            // Keep the pool small so a burst of strikes can't pile up.
            if (live.Count >= 8)
            {
                // With 8 or more live, the oldest is dropped before this one joins, keeping at
                // most 8; the check on old covers an entry destroyed in the meantime.
                SasukeChidoriBlast old = live[0];
                live.RemoveAt(0);
                if (old) Destroy(old.gameObject);
            }
            live.Add(this);

            born = Time.time;
            block = new MaterialPropertyBlock();

            EffectData ed = GetComponent<EffectComponent>().effectData;
            // Missing effect data gives a radius of 4.5; a scale of 30 becomes 20 and 0.5 becomes
            // 1.5.
            R = Mathf.Clamp(ed != null ? ed.scale : 4.5f, 1.5f, 20f);
            v = ed != null ? (int)ed.genericUInt : 0;
            Color main = SasukeChidori01.Main(v);
            Color hot = SasukeChidori01.Hot(v);
            // Variant 2: a smoke ball instead of the crackle.
            bool smoke = v == 2;

            RaycastHit gh;
            // Starts half a unit above the spawn point and reaches R + 0.5 down, so it finds world
            // geometry up to R below the point, ignoring triggers.
            bool onGround = Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out gh, R + 0.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            ground = onGround ? gh.point : transform.position;
            if (onGround) normal = gh.normal;

            flash = SasukeFire01.Billboard(transform, "Strike flash", SasukeFire01.GlowOverlay);
            ball = SasukeFire01.Billboard(transform, "Strike crackle", smoke ? SasukeFire01.Smoke : SasukeChidori01.BallOverlay);
            ring = SasukeFire01.Billboard(transform, "Strike shock ring", SasukeFire01.RingMat);
            // Lifted 0.12 along the normal to sit just off the surface, and LookRotation turns it
            // to face along the normal so it lies flat on that surface.
            ring.transform.position = ground + normal * 0.12f;
            ring.transform.rotation = Quaternion.LookRotation(normal);

            arcRoot = new GameObject("Strike arcs").transform;
            arcRoot.SetParent(transform, false);
            // Reset to world identity so arc directions, which are built in world axes against
            // normal, aren't turned by the parent; LateUpdate resets it each frame too.
            arcRoot.rotation = Quaternion.identity;
            // Twenty arcs are made once and reused; LateUpdate only fires the ones that are not
            // on.
            for (int i = 0; i < 20; i++) arcs.Add(new SasukeArc(arcRoot, 3));

            ParticleSystem st = SasukeFire01.System(transform, "Strike debris", SasukeChidori01.Debris, 40, true);
            var m = st.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.2f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.45f);
            m.startColor = new Color(0.32f, 0.29f, 0.27f);
            m.gravityModifier = 2f;
            // Speed scales with radius: for R = 4.5, debris leaves at 5.4 to 10.8.
            m.startSpeed = new ParticleSystem.MinMaxCurve(R * 1.2f, R * 2.4f);
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            var esh = st.shape;
            esh.enabled = true;
            esh.shapeType = ParticleSystemShapeType.Cone;
            esh.angle = 40f;
            esh.radius = R * 0.15f;
            st.transform.position = ground;
            // The cone opens along the surface normal, so debris sprays out of the ground.
            st.transform.rotation = Quaternion.LookRotation(normal);
            var ro = st.rotationOverLifetime;
            ro.enabled = true;
            ro.z = new ParticleSystem.MinMaxCurve(-6f, 6f);
            var tsh = st.textureSheetAnimation;
            tsh.enabled = true;
            tsh.numTilesX = 4;
            tsh.numTilesY = 2;
            // Random between two constants, so each particle keeps one random tile of the 4 by 2
            // sheet for its whole life.
            tsh.frameOverTime = new ParticleSystem.MinMaxCurve(0f, 0.99f);
            st.Play();
            // A ground hit throws 28 pieces, while a hit in mid-air throws only 10.
            st.Emit(onGround ? 28 : 10);

            // Dust puffs, slowed by a velocity limit.
            ParticleSystem dust = SasukeFire01.System(transform, "Strike dust", SasukeFire01.GlowAlpha, 24, true);
            m = dust.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.4f);
            m.startSize = new ParticleSystem.MinMaxCurve(R * 0.35f, R * 0.55f);
            m.startColor = smoke ? new Color(0.12f, 0.11f, 0.12f) : new Color(0.5f, 0.48f, 0.5f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(R * 0.8f, R * 1.3f);
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            var dsh = dust.shape;
            dsh.enabled = true;
            dsh.shapeType = ParticleSystemShapeType.Circle;
            dsh.radius = R * 0.2f;
            dust.transform.position = ground + normal * 0.3f;
            dust.transform.rotation = Quaternion.LookRotation(normal);
            var ltv = dust.limitVelocityOverLifetime;
            ltv.enabled = true;
            // For R = 4.5 the limit is 0.45, so puffs starting at 3.6 to 5.85 are braked hard
            // toward it.
            ltv.limit = R * 0.1f;
            ltv.dampen = 0.3f;
            SasukeFire01.Sheet(dust, 5f, 6f, false);
            var dct = dust.colorOverLifetime;
            dct.enabled = true;
            var dg = new Gradient();
            // Alpha fades from 0.35 to 0; the color keys stay white so startColor alone sets the
            // tint.
            dg.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0.35f, 0f), new GradientAlphaKey(0f, 1f) });
            dct.color = dg;
            dust.Play();
            dust.Emit(onGround ? 20 : 8);

            ParticleSystem sp = SasukeFire01.System(transform, "Strike sparks", SasukeFire01.Glow, 80, true);
            m = sp.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.7f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.14f);
            m.startColor = smoke ? Color.white : hot;
            m.startSpeed = new ParticleSystem.MinMaxCurve(R * 2f, R * 4f);
            m.gravityModifier = 0.5f;
            var shp = sp.shape;
            shp.enabled = true;
            shp.shapeType = ParticleSystemShapeType.Sphere;
            shp.radius = 0.2f;
            var spr = sp.GetComponent<ParticleSystemRenderer>();
            spr.renderMode = ParticleSystemRenderMode.Stretch;
            // Stretch mode draws sparks as streaks along their velocity.
            spr.velocityScale = 0.04f;
            spr.lengthScale = 2f;
            sp.Play();
            sp.Emit(70);

            light = gameObject.AddComponent<Light>();
            light.color = smoke ? Color.white : main;
            light.range = R * 3f;
            light.intensity = 10f;

            if (smoke) Util.PlaySound("Play_mage_m2_impact", gameObject);

            // The 1.6 second lifetime outlasts every timed part and the longest particle lifetime
            // of 1.4 seconds.
            Destroy(gameObject, 1.6f);
        }

        /// <summary>
        /// Writes the color to both _TintColor and _Color and sets UV scale and offset; the one
        /// block is shared and overwritten on every call.
        /// </summary>
        void Paint(Renderer r, Color c, Vector4 st)
        {
            block.SetColor("_TintColor", c);
            block.SetColor("_Color", c);
            block.SetVector("_MainTex_ST", st);
            r.SetPropertyBlock(block);
        }

        void LateUpdate()
        {
            float t = Time.time - born;
            Camera cam = Camera.main;
            // With no main camera, billboards use identity rotation and fog stays 1.
            Quaternion faceCam = cam ? cam.transform.rotation : Quaternion.identity;
            Color main = SasukeChidori01.Main(v);
            Color hot = SasukeChidori01.Hot(v);
            bool smoke = v == 2;
            // Fade the flash and ball when the camera is close to the impact point.
            float fog = cam ? Mathf.Clamp01(((cam.transform.position - transform.position).magnitude - 2.5f) / 7f) : 1f;

            // Flash.
            if (flash)
            {
                // The flash lasts 0.18 seconds.
                if (t > 0.18f) { Destroy(flash.gameObject); flash = null; }
                else
                {
                    flash.transform.SetPositionAndRotation(transform.position, faceCam);
                    // Grows from 0.6R to 1.8R over the first 0.1 seconds; Lerp clamps its input,
                    // so it then holds at 1.8R.
                    flash.transform.localScale = Vector3.one * R * Mathf.Lerp(0.6f, 1.8f, t / 0.1f);
                    // Alpha falls linearly: at t = 0.09 with fog 1, the non-smoke alpha is 0.3, in
                    // a color halfway between main and white.
                    Paint(flash, smoke ? new Color(1f, 1f, 1f, (1f - t / 0.18f) * 0.3f * fog)
                        : new Color(Mathf.Lerp(main.r, 1f, 0.5f), Mathf.Lerp(main.g, 1f, 0.5f), Mathf.Lerp(main.b, 1f, 0.5f), (1f - t / 0.18f) * 0.6f * fog),
                        new Vector4(1, 1, 0, 0));
                }
            }
            // Ball spinning and cycling through its frames.
            if (ball)
            {
                if (t > 0.32f) { Destroy(ball.gameObject); ball = null; }
                else
                {
                    // Spins 900 degrees per second about the view axis.
                    ball.transform.SetPositionAndRotation(transform.position, faceCam * Quaternion.Euler(0, 0, t * 900f));
                    ball.transform.localScale = Vector3.one * R * Mathf.Lerp(0.35f, 0.95f, Mathf.Clamp01(t / 0.12f));
                    // The frame index advances 40 per second, so about 13 frames pass before the
                    // ball goes at 0.32 seconds.
                    Paint(ball, smoke ? new Color(0.02f, 0.02f, 0.03f, 1f - t / 0.32f)
                        : new Color(Mathf.Lerp(main.r, 1f, 0.4f), Mathf.Lerp(main.g, 1f, 0.4f), Mathf.Lerp(main.b, 1f, 0.4f), (1f - t / 0.32f) * fog),
                        SasukeChidori01.BallFrame((int)(t * 40f)));
                }
            }
            // Shock ring racing across the ground plane, hard at the start and slowing.
            if (ring)
            {
                if (t > 0.45f) { Destroy(ring.gameObject); ring = null; }
                else
                {
                    // Cubic ease-out: halfway, at t = 0.225, e is 0.875, so the ring is already
                    // near its final 2.4R.
                    float e = 1f - Mathf.Pow(1f - t / 0.45f, 3f);
                    ring.transform.localScale = Vector3.one * R * Mathf.Lerp(0.3f, 2.4f, e);
                    Paint(ring, smoke ? new Color(0.03f, 0.03f, 0.04f, (1f - e) * 0.8f) : new Color(main.r, main.g, main.b, (1f - e) * 0.8f), new Vector4(1, 1, 0, 0));
                }
            }
            // Crackle arcs in random directions, kept above the ground plane.
            if (arcRoot) arcRoot.rotation = Quaternion.identity;
            // Batches fire every 0.025 seconds until 0.42 seconds.
            if (t < 0.42f && Time.time >= nextBolt)
            {
                nextBolt = Time.time + 0.025f;
                // Arc length grows from 0.55 to 1.15 times over the first 0.2 seconds.
                float jag = Mathf.Lerp(0.55f, 1.15f, Mathf.Clamp01(t / 0.2f));
                // The target number of active arcs falls from 18 to 6; at t = 0.21 it is 12.
                int want = Mathf.RoundToInt(Mathf.Lerp(18f, 6f, t / 0.42f));
                int busy = 0;
                foreach (SasukeArc a in arcs) if (a.on) busy++;
                for (int i = 0; i < arcs.Count && busy < want; i++)
                {
                    SasukeArc a = arcs[i];
                    // Each idle arc is skipped 30% of the time, so a batch may stop short of the
                    // target.
                    if (a.on || Random.value < 0.3f) continue;
                    Vector3 dir = Random.onUnitSphere;
                    // Directions pointing more than slightly into the surface are mirrored above
                    // it.
                    if (Vector3.Dot(dir, normal) < -0.2f) dir = Vector3.Reflect(dir, normal);
                    // Radius counts up to 9 only, so even at R = 20 an arc is at most 10.35 long.
                    float len = Mathf.Min(R, 9f) * jag * Random.Range(0.5f, 1f);
                    // The two size values grow with R and cap at 0.07 and 0.55, which they reach
                    // at R = 8 and R = 11.
                    a.Fire(Vector3.zero, dir * len, Mathf.Min(0.03f + R * 0.005f, 0.07f), Mathf.Min(0.22f + R * 0.03f, 0.55f),
                        v, Random.Range(1, 4), Random.Range(9, 13), Random.Range(0.06f, 0.14f), 0.55f);
                    busy++;
                }
            }
            // Every arc is ticked each frame, even after 0.42 seconds, so arcs already fired keep
            // updating.
            foreach (SasukeArc a in arcs) a.Tick();

            // Intensity falls linearly from 10 to 0 at 0.35 seconds and then stays at 0.
            if (light) light.intensity = Mathf.Max(0f, 10f * (1f - t / 0.35f));
        }

        void OnDestroy()
        {
            // Runs whether the object timed out or was evicted by a newer strike, so the shared
            // list never keeps this entry.
            live.Remove(this);
        }
    }
}

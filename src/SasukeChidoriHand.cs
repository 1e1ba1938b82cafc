/*
 * Draws a charged lightning ball at a hand bone each frame, built from camera-facing billboards, a
 * spark particle system, a light and four pools of arcs. Build creates every renderer and arc pool
 * once and must run before LateUpdate, which moves and tints all of them. LateUpdate reads the
 * public inputs (variant, charge, arm bones, ground point, scraping) and starts idle arcs on
 * separate randomized timers. It then ticks every arc and publishes the live count. Hide switches
 * all arcs off, and disabling the component clears leftover sparks.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EvriNia;

// ============================================================
// Chidori hand arcs
//
// Four kinds:
//   crackle - short hops around the sphere, the static itself
//   free    - arcs that escape outward from the ball
//   jump    - long arcs to nearby world geometry, or to the ground point while scraping
//   aura    - arcs along the hand, forearm and upper arm (dark variant only)
//
// Every fourth crackle arc roots at the forearm or upper arm instead of the sphere.
//
// Variant 2 is the dark ball: a black sphere over a faint core, soot-black arcs, and a
// slow black haze around the arm.
// ============================================================

[DefaultExecutionOrder(10001)]
public sealed class SasukeChidoriHand : MonoBehaviour
{
    /// <summary>
    /// Variant 2 selects the dark ball; any other value uses the bright look with colors from
    /// SasukeChidori01.
    /// </summary>
    public int variant;
    /// <summary>
    /// Expected in the 0 to 1 range: the Lerp calls clamp it, but the arc counts and emission rate
    /// use it unclamped.
    /// </summary>
    public float charge;
    public Transform hand, forearm, upperArm;
    public Vector3 groundPoint;
    public bool scraping;
    public Light light;

    MeshRenderer ball, ball2, ballDark, glow, halo, outer, darkAura, darkAura2;
    readonly List<SasukeArc> crackle = new List<SasukeArc>(), jumps = new List<SasukeArc>(),
                            free = new List<SasukeArc>(), aura = new List<SasukeArc>();
    Transform arcRoot;
    ParticleSystem sparks;
    MaterialPropertyBlock block;
    /// <summary>
    /// Time.time deadlines for each arc pool and for the ball animation step. They start at zero,
    /// so every pool fires on the first frame.
    /// </summary>
    float nextArc, nextLong, nextFree, nextAura, nextFrame;
    int frame;

    /// <summary>
    /// Shared by every instance, so with several hands active it holds the count from whichever
    /// instance updated last.
    /// </summary>
    public static int LiveArcs;
    /// <summary>
    /// Texture scale and offset covering the whole texture once, for billboards that don't animate
    /// frames.
    /// </summary>
    static readonly Vector4 Whole = new Vector4(1f, 1f, 0f, 0f);

    /// <summary>
    /// Mirrors v through the plane facing the camera when it points toward the camera, assuming
    /// toCam is unit length; with toCam (0,0,1), v (0,0.5,0.8) becomes (0,0.5,-0.8). A zero toCam
    /// gives d 0 and leaves v unchanged.
    /// </summary>
    static Vector3 AwayFromCamera(Vector3 v, Vector3 toCam)
    {
        float d = Vector3.Dot(v, toCam);
        return d > 0f ? v - 2f * d * toCam : v;
    }

    public void Build()
    {
        SasukeChidori01.Prepare();
        block = new MaterialPropertyBlock();

        // Creation order is kept as written; the later billboards are the ones that sit over the
        // glow.
        outer = SasukeFire01.Billboard(transform, "Chidori outer halo", SasukeFire01.Glow);
        halo = SasukeFire01.Billboard(transform, "Chidori halo", SasukeFire01.Glow);
        darkAura = SasukeFire01.Billboard(transform, "Chidori dark haze", SasukeFire01.Smoke);
        darkAura2 = SasukeFire01.Billboard(transform, "Chidori dark haze 2", SasukeFire01.Smoke);
        glow = SasukeFire01.Billboard(transform, "Chidori glow", SasukeFire01.Glow);
        ball = SasukeFire01.Billboard(transform, "Chidori crackle", SasukeChidori01.BallAdd);
        ball2 = SasukeFire01.Billboard(transform, "Chidori crackle 2", SasukeChidori01.BallAdd);
        ballDark = SasukeFire01.Billboard(transform, "Chidori crackle dark", SasukeChidori01.BallBlack);

        // Arcs share one child root that sits at the ball centre, so the offsets passed to Fire
        // are relative to the hand.
        arcRoot = new GameObject("Chidori arcs").transform;
        arcRoot.SetParent(transform, false);
        // The pool sizes cap each kind of arc: the per-frame targets below never start more than
        // the pool holds.
        for (int i = 0; i < 20; i++) crackle.Add(new SasukeArc(arcRoot, 2));
        for (int i = 0; i < 5; i++) jumps.Add(new SasukeArc(arcRoot, 3));
        for (int i = 0; i < 8; i++) free.Add(new SasukeArc(arcRoot, 2));
        for (int i = 0; i < 10; i++) aura.Add(new SasukeArc(arcRoot, 1) { darkOnly = true });

        sparks = SasukeFire01.System(transform, "Chidori sparks", SasukeFire01.Glow, 260, world: true);
        var m = sparks.main;
        // Emission runs continuously; LateUpdate replaces the rate, colour and speed every frame,
        // so these values are only starting ranges.
        m.loop = true;
        m.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.6f);
        m.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.14f);
        m.startSpeed = new ParticleSystem.MinMaxCurve(2f, 6f);
        m.gravityModifier = 1.4f;
        var sh = sparks.shape;
        sh.enabled = true;
        sh.shapeType = ParticleSystemShapeType.Sphere;
        sh.radius = 0.2f;
        var col = sparks.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        // White that fades from full to zero alpha over each particle's life.
        g.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        col.color = g;
        sparks.Play();
    }

    /// <summary>
    /// Reuses one property block for every renderer, so each call must set all three values. The
    /// tint goes to both _TintColor and _Color so it applies whichever of the two the material's
    /// shader reads.
    /// </summary>
    void Paint(Renderer r, Color c, Vector4 st)
    {
        block.SetColor("_TintColor", c);
        block.SetColor("_Color", c);
        block.SetVector("_MainTex_ST", st);
        r.SetPropertyBlock(block);
    }

    public void Hide()
    {
        foreach (var a in crackle) a.Off();
        foreach (var a in jumps) a.Off();
        foreach (var a in free) a.Off();
        foreach (var a in aura) a.Off();
    }

    /// <summary>
    /// Clears sparks already emitted so they don't reappear when the component is enabled again.
    /// </summary>
    void OnDisable()
    {
        if (sparks) sparks.Clear();
    }

    void LateUpdate()
    {
        // Without a hand there is nothing to follow, and nothing moves or ticks until one is
        // assigned.
        if (!hand) return;
        var cam = Camera.main;
        var camRot = cam ? cam.transform.rotation : Quaternion.identity;
        Vector3 root = hand.position;
        // Follow the hand itself.
        transform.position = root;

        bool dark = variant == 2;
        Color main = SasukeChidori01.Main(variant);
        Color hot = SasukeChidori01.Hot(variant);
        // Perlin noise keeps brightness between 0.82 and 1.0.
        float flick = 0.82f + 0.18f * Mathf.PerlinNoise(Time.time * 19f, 0.3f);
        // Overall size goes from 0.5 at zero charge to 0.95 at full charge.
        float s = Mathf.Lerp(0.5f, 0.95f, charge);
        bool world = Physics.Raycast(
            root, Vector3.down, 1.7f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        // When world geometry lies within 1.7 units below the hand, the bright variant shrinks and
        // dims its halos to 0.6 and turns its arcs away from the camera.
        float hidden = world && !dark ? 0.6f : 1f;
        Vector3 toCam = cam ? -cam.transform.forward : Vector3.zero;

        // The ball animation steps every 0.045 s by a random 1 to 3 frames; the rotations and
        // BallFrame lookups below are driven by this counter.
        if (Time.time >= nextFrame)
        {
            nextFrame = Time.time + 0.045f;
            frame += Random.Range(1, 4);
        }

        outer.enabled = !dark;
        halo.enabled = !dark;
        darkAura.enabled = dark;
        darkAura2.enabled = dark;
        if (dark)
        {
            darkAura.transform.SetPositionAndRotation(
                root, camRot * Quaternion.Euler(0f, 0f, Time.time * 40f));
            darkAura.transform.localScale = Vector3.one * s * 1.8f;
            Paint(darkAura, new Color(0.03f, 0.015f, 0.05f, (0.7f + 0.2f * charge) * flick), Whole);
            darkAura2.transform.SetPositionAndRotation(
                root + Vector3.up * 0.05f, camRot * Quaternion.Euler(0f, 0f, -Time.time * 65f + 40f));
            darkAura2.transform.localScale = Vector3.one * s * 1.3f;
            Paint(darkAura2, new Color(0.02f, 0.01f, 0.035f, (0.8f + 0.15f * charge) * flick), Whole);
        }
        outer.transform.SetPositionAndRotation(root, camRot);
        outer.transform.localScale = Vector3.one * s * (dark ? 1.6f : 2.4f * hidden);
        Paint(outer, dark
            ? new Color(1f, 1f, 1f, 0.03f * flick) : new Color(main.r, main.g, main.b, (0.05f + 0.05f * charge) * flick * hidden), Whole);
        halo.transform.SetPositionAndRotation(root, camRot);
        halo.transform.localScale = Vector3.one * s * 1.15f * hidden;
        Paint(halo, dark
            ? new Color(1f, 1f, 1f, 0.06f * flick)
            : new Color(
                Mathf.Lerp(main.r, 1f, 0.3f), Mathf.Lerp(main.g, 1f, 0.3f), Mathf.Lerp(main.b, 1f, 0.3f),
                0.2f * flick * hidden), Whole);
        glow.transform.SetPositionAndRotation(root, camRot);
        glow.transform.localScale = Vector3.one * s * (dark ? 0.3f : 0.55f * hidden);
        Paint(glow, dark ? new Color(1f, 1f, 1f, 0.08f * flick) : new Color(hot.r, hot.g, hot.b, 0.7f * flick * hidden), Whole);

        ball.transform.SetPositionAndRotation(root, camRot * Quaternion.Euler(0f, 0f, frame * 47f));
        // True for the first 0.08 s of every 0.37 s cycle; the dark variant shows the bright
        // crackle only during these flashes.
        float flare = Mathf.Repeat(Time.time, 0.37f) < 0.08f ? 1 : 0;
        ball.enabled = !dark || flare > 0f;
        ball.transform.localScale = Vector3.one * s * (dark ? 0.40f : 0.6f * Mathf.Lerp(1f, hidden, 0.7f));
        Paint(ball, dark
            ? new Color(1f, 1f, 1f, 0.45f)
            : new Color(
                Mathf.Lerp(main.r, 1f, 0.45f), Mathf.Lerp(main.g, 1f, 0.45f), Mathf.Lerp(main.b, 1f, 0.45f), 1f),
            SasukeChidori01.BallFrame(frame));

        ball2.transform.SetPositionAndRotation(root, camRot * Quaternion.Euler(0f, 0f, -frame * 71f));
        ball2.enabled = !dark;
        ball2.transform.localScale = Vector3.one * s * (dark ? 0.35f : 0.48f * Mathf.Lerp(1f, hidden, 0.7f));
        Paint(ball2, dark
            ? new Color(1f, 1f, 1f, 0.6f) : new Color(1f, 1f, 1f, 0.85f),
            SasukeChidori01.BallFrame(frame + 5));

        ballDark.enabled = dark;
        if (dark)
        {
            ballDark.transform.SetPositionAndRotation(root, camRot * Quaternion.Euler(0f, 0f, -frame * 31f));
            ballDark.transform.localScale = Vector3.one * s * 1.25f;
            Paint(ballDark, new Color(0.04f, 0.02f, 0.06f, 0.95f), SasukeChidori01.BallFrame(frame + 3));
        }

        if (light)
        {
            light.color = dark ? new Color(0.85f, 0.85f, 1f) : main;
            // Dark light stays dimmer and its range stays shorter; the bright light is damped by
            // hidden at 60 percent weight, which gives 0.76 when hidden is 0.6.
            light.intensity = dark
                ? (0.8f + charge * 1.2f) * flick : (2.2f + charge * 3.3f) * flick * Mathf.Lerp(1f, hidden, 0.6f);
            light.range = dark ? 2f + charge * 1.5f : 2.5f + charge * 3f;
        }

        // Spark rate grows with charge and wanders with noise.
        var em = sparks.emission;
        float load = Mathf.PerlinNoise(Time.time * 7.3f, 0.71f);
        // At charge 1 and noise 0.5 this gives 195 times 1.0, which is 195 particles per second.
        em.rateOverTime = (25f + 170f * charge) * (0.45f + 1.1f * load);
        var sm = sparks.main;
        sm.startColor = dark
            ? (Random.value < 0.2f ? (ParticleSystem.MinMaxGradient)Color.white : new Color(0.06f, 0.03f, 0.08f))
            : (Random.value < 0.5f ? (ParticleSystem.MinMaxGradient)hot : (ParticleSystem.MinMaxGradient)main);
        sm.startSpeed = new ParticleSystem.MinMaxCurve(2.5f, 6f + 4f * charge);

        // Kept at identity so the world-space offsets handed to the arcs line up with world axes,
        // whatever the hand's rotation.
        arcRoot.rotation = Quaternion.identity;
        if (Time.time >= nextArc)
        {
            nextArc = Time.time + Random.Range(0.016f, 0.030f);
            float radius = Mathf.Lerp(0.6f, 1.6f, charge);
            // Seven arcs at zero charge rising to 19 at full charge, out of a pool of 20.
            int want = 7 + Mathf.RoundToInt(charge * 12f);
            int live = 0;
            foreach (var a in crackle) if (a.on) live++;
            for (int i = 0; i < crackle.Count && live < want; i++)
            {
                var arc = crackle[i];
                // The random skip spreads new arcs over several ticks instead of refilling the
                // whole pool at once.
                if (arc.on || Random.value < 0.4f) continue;
                Vector3 t;
                // Indices 3, 7, 11, 15 and 19 root on the arm when both arm bones are set; the
                // point is made relative to the hand by subtracting root.
                if (i % 4 == 3 && forearm && upperArm)
                    t = Vector3.Lerp(forearm.position, upperArm.position, Random.Range(0f, 0.75f))
                            + Random.insideUnitSphere * 0.07f - root;
                else
                {
                    t = (Vector3)Random.onUnitSphere * radius * Random.Range(0.4f, 1f);
                    if (hidden < 1f) t = AwayFromCamera(t, toCam);
                }

                // While scraping, the first two arcs reach for the ground point.
                if (i < 2 && scraping)
                    t = groundPoint - root
                        + (i == 1 ? Random.insideUnitSphere * 0.35f : Vector3.zero);
                arc.Fire(
                    Random.insideUnitSphere * 0.05f, t, Mathf.Lerp(0.022f, 0.034f, charge), Mathf.Lerp(0.16f, 0.26f, charge),
                    variant, Random.Range(0, 3), Random.Range(6, 10), Random.Range(0.05f, 0.13f), 0.6f);
                live++;
            }
        }

        if (Time.time >= nextLong)
        {
            // Long jumps to nearby world geometry, only once the charge has built up.
            nextLong = Time.time + Random.Range(0.04f, 0.09f);
            // Nothing below charge 0.2; at 0.6 the scaled value 1.5 rounds to 2, giving 3 arcs,
            // and at full charge 4 of the 5.
            int want = charge < 0.2f ? 0 : 1 + Mathf.RoundToInt(Mathf.Clamp01((charge - 0.2f) / 0.8f) * 3f);
            int live = 0;
            foreach (var a in jumps) if (a.on) live++;
            for (int i = 0; i < jumps.Count && live < want; i++)
            {
                var arc = jumps[i];
                if (arc.on || Random.value < 0.35f) continue;
                Vector3 dir = Random.onUnitSphere;
                // Forces y negative to at least -0.12 so the ray always slants downward toward the
                // ground.
                dir.y = -Mathf.Abs(dir.y) * 0.45f - 0.12f;
                dir.Normalize();
                if (!Physics.Raycast(
                        root, dir, out RaycastHit hit, 4.5f,
                        RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    || hit.distance < 0.4f)
                    continue;
                Vector3 to = hit.point - root;
                if (i < 2 && scraping && Random.value < 0.7f)
                    to = groundPoint - root + Random.insideUnitSphere * 0.3f;
                arc.Fire(
                    Vector3.zero, to, Mathf.Lerp(0.032f, 0.045f, charge), Mathf.Lerp(0.24f, 0.36f, charge),
                    variant, Random.Range(1, 4), Random.Range(9, 13), Random.Range(0.06f, 0.15f), 0.5f);
                live++;
            }
        }

        if (Time.time >= nextFree)
        {
            nextFree = Time.time + Random.Range(0.035f, 0.08f);
            // At full charge six arcs normally, and four while hidden (6 times 0.7 is 4.2, which
            // rounds to 4).
            int want = Mathf.RoundToInt((2f + charge * 4f) * (hidden < 1f ? 0.7f : 1f));
            int live = 0;
            foreach (var a in free) if (a.on) live++;
            for (int i = 0; i < free.Count && live < want; i++)
            {
                var arc = free[i];
                if (arc.on || Random.value < 0.35f) continue;
                Vector3 dir = Random.onUnitSphere;
                // Biases the direction upward before it is normalized, so free arcs tend to rise
                // from the ball.
                dir.y = dir.y * 0.8f + 0.15f;
                dir.Normalize();
                if (hidden < 1f) dir = AwayFromCamera(dir, toCam);
                arc.Fire(
                    Random.insideUnitSphere * 0.06f, dir * Random.Range(1.5f, 3.5f) * Mathf.Lerp(0.6f, 1f, charge),
                    Mathf.Lerp(0.024f, 0.038f, charge), Mathf.Lerp(0.18f, 0.3f, charge), variant,
                    Random.Range(1, 3), Random.Range(8, 12), Random.Range(0.05f, 0.12f), 0.5f);
                live++;
            }
        }

        // Dark variant: short arcs along the hand-to-forearm and forearm-to-upper-arm segments.
        if (dark && forearm && upperArm && Time.time >= nextAura)
        {
            nextAura = Time.time + Random.Range(0.02f, 0.04f);
            int want = 6 + Mathf.RoundToInt(charge * 4f);
            int live = 0;
            foreach (var a in aura) if (a.on) live++;
            for (int i = 0; i < aura.Count && live < want; i++)
            {
                var arc = aura[i];
                if (arc.on || Random.value < 0.3f) continue;
                float u = Random.value;
                Vector3 t = u < 0.5f
                    ? Vector3.Lerp(root, forearm.position, u * 2f) : Vector3.Lerp(forearm.position, upperArm.position, (u - 0.5f) * 2f * 0.85f);
                t += Random.insideUnitSphere * 0.05f - root;
                // Both ends sit on the arm: the arc starts at the chosen point and ends 0.15 to
                // 0.45 units from it in a random direction.
                arc.Fire(
                    t, t + Random.onUnitSphere * Random.Range(0.15f, 0.45f), 0.026f, 0.12f, variant,
                    Random.Range(0, 2), Random.Range(5, 8), Random.Range(0.04f, 0.1f), 0.5f);
                live++;
            }
        }

        // Every arc is ticked each frame whether or not it was just fired, and the total counts
        // those still on afterward.
        int total = 0;
        foreach (var a in crackle) { a.Tick(); if (a.on) total++; }
        foreach (var a in jumps) { a.Tick(); if (a.on) total++; }
        foreach (var a in free) { a.Tick(); if (a.on) total++; }
        foreach (var a in aura) { a.Tick(); if (a.on) total++; }
        LiveArcs = total;
    }
}

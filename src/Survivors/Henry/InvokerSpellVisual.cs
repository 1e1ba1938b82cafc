/*
 * Builds short-lived elemental spell effects from an effect payload and draws them as child line
 * renderers plus one soft additive mesh. Start reads the attached EffectComponent's data, or a
 * default at the object's position, and hands it to Initialize, which sizes buffers, picks a
 * lifetime and line count by kind, creates the lines and mesh, and caches ground samples for some
 * kinds. Each Update advances the age and calls Evaluate, which clears the shared vertex, color
 * and triangle lists, hides every line, and dispatches to a per-kind routine. That routine
 * positions lines and appends soft geometry through Glow, SoftWisp and DrawFootprint before the
 * lists are uploaded into the mesh. A second component, InvokerSpellAim, redraws six arcs around
 * its position every LateUpdate, following the ground when a downward raycast finds it.
 */
using System.Collections.Generic;
using EvriNia.Survivors.Henry.Components;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry
{
    /// <summary>
    /// Elemental spellwork drawn from an effect payload's range, start point, and hit point.
    /// </summary>
    public sealed class InvokerSpellVisual : MonoBehaviour
    {
        /// <summary>
        /// Read once by Initialize to choose capacity, lifetime, line count and drawing routine, so
        /// it must be set before Start runs.
        /// </summary>
        public InvokerSpellEffectKind kind;
        /// <summary>
        /// The palette flags are checked in priority order by PaletteIndex: oracle wins over
        /// soulbound, which wins over nightfall.
        /// </summary>
        public bool nightfall;
        public bool soulbound;
        public bool oracle;

        /// <summary>
        /// One entry per line created in Initialize; the drawing routines index it directly, so
        /// their index math must match the line count chosen there.
        /// </summary>
        private readonly List<LineRenderer> lines = new List<LineRenderer>();
        /// <summary>
        /// Rebuilt from empty on every Evaluate; colors holds exactly one entry per vertex, and
        /// triangles holds indices into vertices.
        /// </summary>
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<Color> colors = new List<Color>();
        private readonly List<int> triangles = new List<int>();
        /// <summary>
        /// Local offsets of the bolt landing spots, filled only for StormPulse.
        /// </summary>
        private readonly Vector3[] strikePoints = new Vector3[4];
        /// <summary>
        /// Scratch polyline reused by RiftBurst, StormCloud and StormInterior; SoftWisp reads
        /// whatever it currently holds, so it must be filled before each SoftWisp call.
        /// </summary>
        private readonly Vector3[] wispPath = new Vector3[24];
        /// <summary>
        /// 65 samples at angles i·2π/64, so the first and last share a direction and close the
        /// ring; a sample counts only after CacheFootprint marks it valid.
        /// </summary>
        private readonly Vector3[] footprint = new Vector3[65];
        private readonly Vector3[] footprintNormals = new Vector3[65];
        private readonly bool[] footprintValid = new bool[65];
        /// <summary>
        /// Created and owned by this component and released in OnDestroy.
        /// </summary>
        private Mesh glow;
        private float age, lifetime, radius, seed;
        private Vector3 traceStart, traceEnd;
        private bool initialized;
        /// <summary>
        /// Width profile shared by all lines: zero at both ends, full width at a quarter of the
        /// length, 0.65 at 80 percent.
        /// </summary>
        private static readonly AnimationCurve taper = new AnimationCurve(
            new Keyframe(0, 0), new Keyframe(0.25f, 1), new Keyframe(0.8f, 0.65f), new Keyframe(1, 0));

        /// <summary>
        /// Yields 3 for oracle, 2 for soulbound, 1 for nightfall, otherwise 0; Palette(int) maps
        /// these numbers to materials.
        /// </summary>
        internal int PaletteIndex
        {
            get
            {
                if (oracle) return 3;
                if (soulbound) return 2;
                return nightfall ? 1 : 0;
            }
        }

        /// <summary>
        /// Without an EffectComponent, the fallback data gives scale 1 and genericUInt 0, so the
        /// radius is 1 and the seed is 0.
        /// </summary>
        private void Start()
        {
            EffectComponent component = GetComponent<EffectComponent>();
            EffectData data = component ? component.effectData : new EffectData { origin = transform.position, scale = 1 };
            Initialize(data);
        }

        internal void Initialize(EffectData data)
        {
            // Guards against building the lines and mesh twice if Initialize was already called
            // before Start.
            if (initialized) return;
            initialized = true;
            // Only presizes the lists for the expected geometry; they still grow if a routine
            // emits more.
            int capacity = kind switch
            {
                InvokerSpellEffectKind.LanceTracer => 80,
                InvokerSpellEffectKind.LanceImpact => 640,
                InvokerSpellEffectKind.RiftSeal => 768,
                InvokerSpellEffectKind.RiftBlast => 2304,
                InvokerSpellEffectKind.StormField => 4096,
                InvokerSpellEffectKind.StormPulse => 1280,
                _ => 160
            };
            vertices.Capacity = colors.Capacity = capacity;
            triangles.Capacity = capacity * 5;
            // Keeps the payload scale between 0.1 and 12, so a scale of 20 gives a radius of 12
            // and a scale of 0 gives 0.1.
            radius = Mathf.Clamp(data.scale, .1f, 12);
            // The same genericUInt always gives the same phase offset, so the strike layout and
            // jitter repeat exactly for a given payload.
            seed = data.genericUInt * 2.399963f;
            // Scale and rotation are reset so that local geometry is in world units and local up
            // is world up, which the radial offsets and downward raycasts assume.
            transform.localScale = Vector3.one;
            transform.rotation = Quaternion.identity;
            // The child locator transform, when it resolves, overrides data.start as the beam
            // start; traceStart and traceEnd are used only by Lance.
            Transform childTarget = data.ResolveChildLocatorTransformReference();
            traceStart = childTarget ? childTarget.position : data.start;
            traceEnd = data.origin;
            // Relies on enum declaration order: kinds whose value is at least RiftSeal's are moved
            // onto the resolved child transform.
            if (kind >= InvokerSpellEffectKind.RiftSeal && childTarget) transform.position = childTarget.position;
            // Kinds not listed here last 0.34 seconds.
            lifetime = kind == InvokerSpellEffectKind.RiftSeal ? .8f : kind == InvokerSpellEffectKind.StormField ? 4.18f : kind == InvokerSpellEffectKind.LanceTracer ? .25f : kind == InvokerSpellEffectKind.RiftBlast ? .85f : kind == InvokerSpellEffectKind.StormPulse ? .52f : kind == InvokerSpellEffectKind.LanceImpact ? .42f : .34f;
            // StormPulse needs four lines per strike point (two bolt bands and two arcs), so 16 in
            // all; StormField uses six wisps plus four interior ribs.
            int lineCount = kind == InvokerSpellEffectKind.LanceTracer ? 4 : kind == InvokerSpellEffectKind.RiftSeal ? 8 : kind == InvokerSpellEffectKind.RiftBlast ? 10 : kind == InvokerSpellEffectKind.StormField ? 10 : kind == InvokerSpellEffectKind.StormPulse ? strikePoints.Length * 4 : 6;
            for (int i = 0; i < lineCount; i++)
            {
                bool orangeSlash = oracle && (i % 2 == 1 || (kind == InvokerSpellEffectKind.StormField && i >= 6));
                Material material = oracle
                    ? (orangeSlash ? InvokerOracleEffects.AccentMaterial : InvokerOracleEffects.SoftMaterial)
                    : (i % 2 == 1 ? InvokerSpellAssets.CoreMaterial : Palette(PaletteIndex));
                // Line leaves the renderer disabled when the material is missing.
                LineRenderer line = Line(transform, "Energy" + i, material);
                line.widthCurve = taper;
                lines.Add(line);
            }

            GameObject softObject = new GameObject("SoftEnergy");
            softObject.transform.SetParent(transform, false);
            glow = new Mesh
            {
                name = "InvokerSpellSoftEnergy"
            };
            // Marked dynamic because Evaluate rewrites the whole mesh every frame.
            glow.MarkDynamic();
            softObject.AddComponent<MeshFilter>().sharedMesh = glow;
            MeshRenderer renderer = softObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = Palette(PaletteIndex);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            // Scatters strike points at growing distances: with a radius of 1 they lie 0.23, 0.46,
            // 0.69 and 0.92 away. Each probe is cast from 1.5 above and reaches 2 below; a hit
            // snaps the point to the ground, lifted 0.12 along the normal, and a miss leaves it at
            // the effect's height.
            if (kind == InvokerSpellEffectKind.StormPulse)
            {
                for (int i = 0; i < strikePoints.Length; i++)
                {
                    Vector3 local = Radial(seed + i * 2.399963f, radius * (.23f + i * .23f));
                    Vector3 world = transform.position + local;
                    if (Physics.Raycast(world + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 3.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        world = hit.point + hit.normal * .12f;
                    strikePoints[i] = world - transform.position;
                }
            }

            // The ground ring is sampled only once, here; DrawFootprint reuses these samples every
            // frame.
            if (kind == InvokerSpellEffectKind.StormField)
                CacheFootprint();
            // Draws frame zero immediately so geometry exists before the first Update.
            Evaluate(0);
        }

        private void Update()
        {
            age += Time.deltaTime;
            Evaluate(age);
            // The object outlives its visuals when the audio runs longer. For example, with a
            // lifetime of 0.25 and an audio duration of 0.5, it is destroyed at 0.62 seconds, and
            // Evaluate draws nothing after 0.25.
            if (initialized && age >= Mathf.Max(lifetime, InvokerSpellAudio.Duration(kind) + .12f)) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // The mesh is null if Initialize never ran.
            if (!glow) return;
            // Destroy cannot be used outside play mode in Unity, so edit-mode teardown uses
            // DestroyImmediate.
            if (Application.isPlaying) Destroy(glow);
            else DestroyImmediate(glow);
        }

        /// <summary>
        /// Depends only on the time passed in and the state cached by Initialize, so any time value
        /// can be rendered directly.
        /// </summary>
        public void Evaluate(float time)
        {
            if (!initialized) return;
            vertices.Clear();
            colors.Clear();
            triangles.Clear();
            // Every line is hidden first; each routine re-shows only the lines it uses, so spare
            // lines stay invisible.
            foreach (LineRenderer line in lines) Alpha(line, 0);
            // Once progress reaches 1, no routine runs and the mesh below is uploaded empty.
            float progress = Mathf.Clamp01(time / lifetime);
            float fade = 1 - progress;
            if (progress < 1)
            {
                switch (kind)
                {
                    case InvokerSpellEffectKind.LanceTracer: Lance(progress); break;
                    case InvokerSpellEffectKind.RiftSeal: RiftCharge(progress); break;
                    case InvokerSpellEffectKind.RiftBlast: RiftBurst(progress); break;
                    case InvokerSpellEffectKind.StormField: StormCloud(time, progress); break;
                    case InvokerSpellEffectKind.StormPulse: StormStrike(time); break;
                    default: Flash(progress, fade); break;
                }
            }
            // Clearing first keeps old triangle indices from pointing past the new, possibly
            // shorter, vertex list.
            glow.Clear();
            glow.SetVertices(vertices);
            glow.SetColors(colors);
            glow.SetTriangles(triangles, 0);
            glow.RecalculateBounds();
        }

        /// <summary>
        /// Four bands run from start to end in local space: band 0 is a wide soft beam, band 1 a
        /// thin core, and bands 2 and 3 are counter-wound helices.
        /// </summary>
        private void Lance(float t)
        {
            float fade = 1 - t;
            Vector3 a = transform.InverseTransformPoint(traceStart);
            Vector3 b = transform.InverseTransformPoint(traceEnd);
            Vector3 dir = (b - a).normalized;
            // When the beam is nearly vertical, the cross product with up collapses, so a fixed
            // right axis is used instead.
            Vector3 ortho = Vector3.Cross(dir, Vector3.up).normalized;
            if (ortho.sqrMagnitude < .1f) ortho = Vector3.right;
            // Completes a frame around the beam so the helix circles it instead of swinging in one
            // plane.
            Vector3 ortho2 = Vector3.Cross(ortho, dir);
            for (int band = 0; band < 4; band++)
            {
                LineRenderer line = lines[band];
                line.positionCount = 25;
                for (int i = 0; i < 25; i++)
                {
                    float u = i / 24f;
                    Vector3 point = Vector3.Lerp(a, b, u);
                    if (band >= 2)
                    {
                        float phase = u * 19 + t * 8;
                        // The sin(uπ) factor pins the helices to the beam at both ends and gives
                        // them a peak offset of 0.15 at the midpoint.
                        float amplitude = .15f * Mathf.Sin(u * Mathf.PI) * (band == 2 ? 1 : -1);
                        point += (ortho * Mathf.Sin(phase) + ortho2 * Mathf.Cos(phase)) * amplitude;
                    }
                    line.SetPosition(i, point);
                }
                // Band widths are 0.46, 0.11 and 0.045, all shrinking linearly with the fade.
                line.widthMultiplier = (band == 0 ? .46f : band == 1 ? .11f : .045f) * fade;
                Alpha(line, fade * (band == 0 ? .6f : .9f));
            }
            // The head glow travels the beam and reaches its end at progress 1/3.2 ≈ 0.31, then
            // stays there while fading.
            Glow(Vector3.Lerp(a, b, Mathf.Clamp01(t * 3.2f)), .52f * fade, .65f * fade);
        }

        /// <summary>
        /// Burst at the local origin, with one spark per line radiating outward; LanceImpact uses a
        /// scale of 1.35 against 0.65 for other kinds.
        /// </summary>
        private void Flash(float t, float fade)
        {
            bool lance = kind == InvokerSpellEffectKind.LanceImpact;
            float scale = lance ? 1.35f : .65f;
            // The halo grows with progress while its alpha falls with the square of the fade.
            Glow(Vector3.zero, scale * (.45f + t), .75f * fade * fade);
            Glow(Vector3.zero, .22f * fade, 1);
            for (int i = 0; i < lines.Count; i++)
            {
                float angle = i * 2.399963f;
                // The z term cos(2a)·0.6 tilts each spark out of the XY plane, so sparks spread in
                // 3D.
                Vector3 direction = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), Mathf.Cos(angle * 2) * .6f).normalized;
                // Each spark starts at t·scale and extends 0.3·fade beyond. For LanceImpact at t =
                // 0.5 that is 0.675 to 0.825.
                Segment(lines[i], direction * (t * scale), direction * (t * scale + .3f * fade), .09f * fade, fade);
                if (lance) Glow(direction * (t * scale + .3f), .13f * fade, .7f * fade);
            }
        }

        /// <summary>
        /// Eight lines spiral inward and rotate as the charge builds, with smoothstep easing on the
        /// contraction.
        /// </summary>
        private void RiftCharge(float t)
        {
            float value = Mathf.SmoothStep(0, 1, t);
            Glow(Vector3.up * .15f, .45f + .6f * value, .18f + .48f * value);
            for (int band = 0; band < lines.Count; band++)
            {
                LineRenderer line = lines[band];
                line.positionCount = 20;
                for (int i = 0; i < 20; i++)
                {
                    float u = i / 19f;
                    // The spiral radius shrinks from 0.58·radius toward 0.2 as the charge advances
                    // and along each line. At value 0 a line runs from 0.58·radius at u = 0 to the
                    // midpoint of that range at u = 1.
                    float r = Mathf.Lerp(radius * .58f, .2f, Mathf.Clamp01(value * .8f + u * .5f));
                    // Bands are spaced π/4 apart, so eight of them cover a full turn; all rotate
                    // 2.8 radians over the lifetime.
                    float angle = band * Mathf.PI * .25f + t * 2.8f + u * .9f;
                    Vector3 p = Radial(angle, r) + Vector3.up * (Mathf.Sin(angle * 1.5f + band) * r * .5f + .15f);
                    line.SetPosition(i, p);
                    // Sample 17 is near each line's inner end, so a glow bead sits on every spiral
                    // tip.
                    if (i == 17) Glow(p, .35f, .26f + .32f * t);
                }
                line.widthMultiplier = (band % 2 == 0 ? .24f : .07f) * (.3f + .7f * t);
                Alpha(line, .3f + .55f * t);
            }
        }

        /// <summary>
        /// Five wisps with two ribbons each use exactly the ten lines created for this kind.
        /// </summary>
        private void RiftBurst(float t)
        {
            float fade = 1 - t;
            // The square root front-loads the expansion, which saturates at t ≈ 0.56 (1/1.8).
            float outward = Mathf.Sqrt(Mathf.Clamp01(t * 1.8f));
            Glow(Vector3.up * .25f, 1.8f + 2.8f * t, .95f * fade * fade);
            Glow(Vector3.up * .25f, 1.2f + t, .28f * fade);
            for (int wisp = 0; wisp < 5; wisp++)
            {
                float angle = wisp * 2.399963f;
                Vector3 out0 = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle * 1.7f) * .8f + .3f, Mathf.Sin(angle)).normalized;
                Vector3 side = Vector3.Cross(out0, Vector3.up).normalized;
                Vector3 end = Vector3.up * .25f + out0 * radius * (.12f + .55f * outward);
                for (int i = 0; i < wispPath.Length; i++)
                {
                    float u = i / (float)(wispPath.Length - 1);
                    // Each path runs from an inner point, between 0.3 and 0.7 of the way to the
                    // end, out to the end. It sways sideways by an amount that is zero at both
                    // ends and lifts slightly over time.
                    Vector3 radial = Vector3.Lerp(end * (.3f + t * .4f), end, u);
                    wispPath[i] = radial + side * (Mathf.Sin(u * 5 + t * 3 + angle) * .32f * Mathf.Sin(u * Mathf.PI)) + Vector3.up * (t * .45f * u);
                }
                // Must follow the path fill above, because SoftWisp reads wispPath.
                SoftWisp(.46f * fade, .72f * fade, side);
                for (int ribbon = 0; ribbon < 2; ribbon++)
                {
                    LineRenderer line = lines[wisp * 2 + ribbon];
                    line.positionCount = wispPath.Length;
                    line.SetPositions(wispPath);
                    line.widthMultiplier = (ribbon == 0 ? .16f : .06f) * fade;
                    // Ribbon alpha reaches zero at t ≈ 0.45 while the soft wisp and glows keep
                    // fading with the full lifetime.
                    Alpha(line, .55f * Mathf.Clamp01(1 - t * 2.2f));
                }
                Glow(wispPath[wispPath.Length - 1], .48f * fade, .65f * fade);
                Glow(end * .8f + Vector3.up * t, .13f * fade, .7f * fade);
            }
        }

        /// <summary>
        /// The envelope ramps in over the first 0.2 seconds and out over the last eighth of the
        /// lifetime; with 4.18 seconds the fade-out starts near 3.66 seconds.
        /// </summary>
        private void StormCloud(float time, float t)
        {
            float envelope = Mathf.Clamp01(time * 5f) * Mathf.Clamp01((1 - t) * 8);
            for (int wisp = 0; wisp < 6; wisp++)
            {
                LineRenderer line = lines[wisp];
                line.positionCount = wispPath.Length;
                for (int i = 0; i < wispPath.Length; i++)
                {
                    float u = i / (float)(wispPath.Length - 1);
                    // Each wisp rotates at its own speed and spirals outward along its length at a
                    // height around 4.2, forming a cloud canopy.
                    float angle = wisp * 2.399963f + time * (.32f + wisp * .025f) + u * (.65f + .15f * (wisp % 3));
                    float height = 4.2f + Mathf.Sin(angle * 1.6f + wisp) * .8f + .45f * Mathf.Sin(u * 7 + time);
                    Vector3 point = Radial(angle, radius * (.25f + .12f * (wisp % 3) + u * .42f)) + Vector3.up * height;
                    line.SetPosition(i, point);
                    // The points are copied into wispPath so the SoftWisp call below can skin the
                    // same curve.
                    wispPath[i] = point;
                    if (i == 7 || i == 15) Glow(point, 1.1f, .2f * envelope);
                }
                float pulse = .78f + .22f * Mathf.Sin(time * 2.4f + wisp * 1.7f);
                SoftWisp((.8f + .18f * (wisp % 3)), .34f * envelope * pulse, Vector3.up);
                // With oracle on, odd wisps are wider and brighter; these are the lines Initialize
                // gave the accent material.
                bool emberRibbon = oracle && (wisp % 2 == 1);
                line.widthMultiplier = emberRibbon ? .045f : .025f;
                Alpha(line, (emberRibbon ? .28f : .12f) * envelope * pulse);
            }
            StormInterior(time, envelope);
            DrawFootprint(time, envelope);
        }

        private void StormInterior(float time, float envelope)
        {
            float shrink = 1 - .16f * Mathf.Clamp01((time - 3.65f) / .53f);
            for (int rib = 0; rib < 4; rib++)
            {
                for (int i = 0; i < wispPath.Length; i++)
                {
                    float u = i / (float)(wispPath.Length - 1);
                    float angle = rib * 2.399963f + time * (.58f + .04f * rib) + u * 1.45f;
                    wispPath[i] = Radial(angle, radius * (.22f + rib * .12f + u * .09f) * shrink)
                        + Vector3.up * (.65f + rib * .34f + .22f * Mathf.Sin(u * 5 + time * 1.4f + rib));
                }
                SoftWisp((.65f + rib * .09f), .22f * envelope, Vector3.up);
                float delayed = time / .5f - rib * .23f;
                // The sin⁶ of the positive half-wave gives a short flash about once per second,
                // with each rib delayed by 0.115 seconds.
                float pulse = Mathf.Pow(Mathf.Max(0, Mathf.Sin(delayed * Mathf.PI)), 6);
                LineRenderer line = lines[6 + rib];
                line.positionCount = 5;
                // Start is between 5 and 17, so the five-point window ends at index 21 at most and
                // stays inside the 24-point path.
                int start = 5 + (int)(Mathf.Repeat(time * .4f + rib * .21f, 1) * 13);
                for (int i = 0; i < 5; i++) line.SetPosition(i, wispPath[start + i]);
                line.widthMultiplier = .075f * envelope;
                Alpha(line, .65f * envelope * pulse);
            }
        }

        /// <summary>
        /// Bolts land one after another, 0.03 seconds apart. Each grows down from its top over
        /// 0.075 seconds, then fades over 0.28; for example, point 2 starts at 0.06, lands at 0.135
        /// and is gone at 0.415.
        /// </summary>
        private void StormStrike(float time)
        {
            for (int point = 0; point < strikePoints.Length; point++)
            {
                float clock = time - point * .03f;
                if (clock < 0) continue;
                float draw = Mathf.Clamp01(clock / .075f);
                float fade = 1 - Mathf.Clamp01((clock - .075f) / .28f);
                Vector3 strike = strikePoints[point];
                Vector3 orbitalTop = strike + Vector3.up * (4.5f + .25f * point);
                Vector3 end = Vector3.Lerp(orbitalTop, strike, draw);
                for (int band = 0; band < 2; band++)
                {
                    LineRenderer line = lines[point * 4 + band];
                    line.positionCount = 15;
                    for (int i = 0; i < 15; i++)
                    {
                        float u = i / 14f;
                        // Jitter depends only on the sample index, seed and point, not on time, so
                        // a bolt keeps its shape. Both bands get the same offsets, keeping the
                        // core inside the outer band.
                        float side = (Mathf.Sin(i * 2.3f + seed + point * 4) * .11f + Mathf.Sin(i * .81f + point * .73f) * .08f) * Mathf.Sin(u * Mathf.PI);
                        line.SetPosition(i, Vector3.Lerp(orbitalTop, end, u) + new Vector3(side, 0, side * .55f));
                    }
                    line.widthMultiplier = (band == 0 ? .42f : .1f) * fade;
                    Alpha(line, (band == 0 ? .65f : 1) * fade);
                }
                Glow(end, .6f, .6f * fade);
                // Once the bolt has landed, a ground flash grows with the clock and two sparks fly
                // outward at two units per second.
                if (draw >= 1)
                {
                    Glow(strike, 1.45f * (.5f + clock), .95f * fade);
                    for (int arc = 0; arc < 2; arc++)
                    {
                        Vector3 outward = Radial(seed + point * 2 + arc * 2.6f, 1) + Vector3.up * .8f;
                        Segment(lines[point * 4 + 2 + arc], strike + outward * clock * 2, strike + outward * (clock * 2 + .5f * fade), .09f * fade, fade);
                        Glow(strike + outward * (clock * 2 + .4f), .13f * fade, .75f * fade);
                    }
                }
            }
        }

        /// <summary>
        /// Skins wispPath with two crossed soft ribbons: one oriented by side, the other
        /// perpendicular to both the tangent and side. Five vertices across each sample, with
        /// alphas 0, 0.35, 1, 0.35 and 0, give feathered edges. For 24 samples that is 120 vertices
        /// and 184 triangles per ribbon.
        /// </summary>
        private void SoftWisp(float width, float alpha, Vector3 side)
        {
            for (int phase = 0; phase < 2; phase++)
            {
                int offset = vertices.Count;
                for (int i = 0; i < wispPath.Length; i++)
                {
                    float u = i / (float)(wispPath.Length - 1);
                    // Central difference, falling back to one-sided differences at the two ends.
                    Vector3 tangent = wispPath[Mathf.Min(i + 1, wispPath.Length - 1)] - wispPath[Mathf.Max(i - 1, 0)];
                    Vector3 crossSide = phase == 0 ? side : Vector3.Cross(tangent, side).normalized;
                    // Half-width tapers to zero at both ends, with a ripple between 80 and 100
                    // percent of the width.
                    float half = Mathf.Sin(u * Mathf.PI) * width * (.8f + .2f * Mathf.Sin(u * 11 + seed));
                    for (int layer = 0; layer < 5; layer++)
                    {
                        float lateral = (layer - 2) * .5f;
                        float plateWeight = layer == 0 || layer == 4 ? 0 : layer == 2 ? 1 : .35f;
                        Vertex(wispPath[i] + crossSide * (lateral * half), alpha * plateWeight * Mathf.Sin(u * Mathf.PI));
                    }
                }
                for (int i = 0; i < wispPath.Length - 1; i++)
                {
                    for (int layer = 0; layer < 4; layer++)
                    {
                        // Vertices are laid out as offset + sample·5 + layer, so b is the same
                        // layer on the next sample.
                        int a = offset + i * 5 + layer;
                        int b = a + 5;
                        Triangle(a, b, a + 1);
                        Triangle(a + 1, b, b + 1);
                    }
                }
            }
        }

        /// <summary>
        /// Finds where a sphere of the given radius meets the ground and gives up if there is no
        /// ground within 2.25 below the center. Each sample starts at the full horizontal radius
        /// and, over three passes, replaces it with √(r² − h²)·0.997 for the measured hit height h.
        /// For r = 4 and a hit 1 below, that is √15·0.997 ≈ 3.86.
        /// </summary>
        private void CacheFootprint()
        {
            if (!Physics.Raycast(transform.position + Vector3.up * .25f, Vector3.down, out RaycastHit center, 2.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return;
            for (int i = 0; i < footprint.Length; i++)
            {
                float angle = i * Mathf.PI * 2 / (footprint.Length - 1);
                float projectedRadius = radius;
                RaycastHit hit = default;
                bool valid = true;
                for (int pass = 0; pass < 3; pass++)
                {
                    if (!Physics.Raycast(transform.position + Radial(angle, projectedRadius) + Vector3.up * radius * .65f, Vector3.down, out hit, radius * 1.3f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    {
                        valid = false;
                        break;
                    }
                    float height = hit.point.y - transform.position.y;
                    // A hit at or beyond the radius vertically lies outside the sphere, so that
                    // direction stays invalid.
                    if (Mathf.Abs(height) >= radius) { valid = false; break; }
                    projectedRadius = Mathf.Sqrt(radius * radius - height * height) * .997f;
                }
                if (!valid || Vector3.Distance(hit.point, transform.position) > radius + .05f) continue;
                footprintValid[i] = true;
                // Stored relative to the center and lifted 0.06 along the surface normal.
                footprint[i] = hit.point + hit.normal * .06f - transform.position;
                footprintNormals[i] = hit.normal;
            }
        }

        /// <summary>
        /// Draws a band only between neighbouring valid samples. Each sample contributes three
        /// vertices moving inward from the ring: transparent at 0.45, lit at 0.22, transparent on
        /// the ring. The two triplets are joined with four triangles.
        /// </summary>
        private void DrawFootprint(float time, float envelope)
        {
            // Cubed cosine with a 0.5-second period, so the ring brightens in short beats.
            float rhythm = Mathf.Pow(.5f + .5f * Mathf.Cos(time * Mathf.PI * 2 / .5f), 3);
            for (int i = 0; i < footprint.Length - 1; i++)
            {
                if (!footprintValid[i] || !footprintValid[i + 1]) continue;
                int offset = vertices.Count;
                for (int edge = i; edge <= i + 1; edge++)
                {
                    // The horizontal outward direction projected onto the surface, so subtracting
                    // it moves inward along the ground.
                    Vector3 tangent = Vector3.ProjectOnPlane(new Vector3(footprint[edge].x, 0, footprint[edge].z), footprintNormals[edge]).normalized;
                    float angle = edge * Mathf.PI * 2 / (footprint.Length - 1);
                    // Three bright lobes sweep around the ring over time.
                    float pulse = .55f + .45f * Mathf.Pow(Mathf.Sin(angle * 3 - time * 2), 2);
                    Vertex(footprint[edge] - tangent * .45f, 0);
                    Vertex(footprint[edge] - tangent * .22f, (.18f + .16f * rhythm) * envelope * pulse);
                    Vertex(footprint[edge], 0);
                }
                Triangle(offset, offset + 3, offset + 1);
                Triangle(offset + 1, offset + 3, offset + 4);
                Triangle(offset + 1, offset + 4, offset + 2);
                Triangle(offset + 2, offset + 4, offset + 5);
            }
        }

        internal static GameObject CreateAimIndicator(bool nightfall, float radius) => CreateAimIndicator(nightfall ? 1 : 0, radius);

        /// <summary>
        /// The new root is not parented or positioned; the caller places it.
        /// </summary>
        internal static GameObject CreateAimIndicator(int palette, float radius)
        {
            GameObject root = new GameObject("InvokerSpellAim");
            root.AddComponent<InvokerSpellAim>().Initialize(palette, radius);
            return root;
        }

        /// <summary>
        /// Three perpendicular soft disks (XY, ZY and XZ). Each has a centre vertex at full alpha,
        /// a ring of 12 at 0.35·size and half alpha, and a transparent outer ring, making 25
        /// vertices and 36 triangles per disk. Near-zero size or alpha adds nothing.
        /// </summary>
        private void Glow(Vector3 center, float size, float alpha)
        {
            if (size <= .001f || alpha <= .001f) return;
            for (int plane = 0; plane < 3; plane++)
            {
                Vector3 a = plane == 0 ? Vector3.right : Vector3.forward;
                Vector3 b = plane == 2 ? Vector3.right : Vector3.up;
                int start = vertices.Count;
                Vertex(center, alpha);
                for (int ring = 1; ring <= 2; ring++)
                {
                    for (int i = 0; i < 12; i++)
                    {
                        float angle = i * Mathf.PI / 6;
                        Vertex(center + (a * Mathf.Cos(angle) + b * Mathf.Sin(angle)) * size * (ring == 1 ? .35f : 1), ring == 1 ? alpha * .5f : 0);
                    }
                }
                for (int i = 0; i < 12; i++)
                {
                    int next = (i + 1) % 12;
                    Triangle(start, start + 1 + i, start + 1 + next);
                    Triangle(start + 1 + i, start + 13 + i, start + 13 + next);
                    Triangle(start + 1 + i, start + 13 + next, start + 1 + next);
                }
            }
        }

        private void Vertex(Vector3 value, float alpha) { vertices.Add(value); colors.Add(new Color(1, 1, 1, Mathf.Clamp01(alpha))); }
        private void Triangle(int a, int b, int c) { triangles.Add(a); triangles.Add(b); triangles.Add(c); }
        /// <summary>
        /// Offsets in the horizontal XZ plane, with the angle measured from +X toward +Z.
        /// </summary>
        private static Vector3 Radial(float a, float r) => new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r);
        internal static Material Palette(bool blue) => Palette(blue ? 1 : 0);

        /// <summary>
        /// Any value other than 1, 2 or 3 falls back to the pink material.
        /// </summary>
        internal static Material Palette(int palette)
        {
            return palette switch
            {
                3 => InvokerOracleEffects.SoftMaterial,
                2 => InvokerSpellAssets.GreenMaterial,
                1 => InvokerSpellAssets.BlueMaterial,
                _ => InvokerSpellAssets.PinkMaterial
            };
        }

        internal static LineRenderer Line(Transform parent, string name, Material material)
        {
            var obj = new GameObject(name);
            obj.transform.SetParent(parent, false);
            var line = obj.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            // Unity's object-to-bool conversion keeps the renderer disabled when the material is
            // missing.
            line.enabled = material;
            line.useWorldSpace = false;
            line.widthMultiplier = .045f;
            line.numCapVertices = 3;
            line.numCornerVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        /// <summary>
        /// Only alpha varies; both ends get the same white color.
        /// </summary>
        internal static void Alpha(LineRenderer line, float alpha) { var color = new Color(1, 1, 1, Mathf.Clamp01(alpha)); line.startColor = line.endColor = color; }
        private static void Segment(LineRenderer line, Vector3 start, Vector3 end, float width, float alpha)
        {
            line.positionCount = 2; line.SetPosition(0, start); line.SetPosition(1, end); line.widthMultiplier = width; Alpha(line, alpha);
        }
    }

    /// <summary>Targeting arcs drawn around an aim point.</summary>
    public sealed class InvokerSpellAim : MonoBehaviour
    {
        private readonly List<LineRenderer> arcs = new List<LineRenderer>();
        private float radius;

        internal void Initialize(bool nightfall, float range) => Initialize(nightfall ? 1 : 0, range);

        /// <summary>
        /// Six arcs are created in world space, so Refresh writes world positions directly.
        /// </summary>
        internal void Initialize(int palette, float range)
        {
            radius = range;
            for (int band = 0; band < 6; band++)
            {
                LineRenderer arc = InvokerSpellVisual.Line(transform, "AimArc" + band, InvokerSpellVisual.Palette(palette));
                arc.useWorldSpace = true;
                arc.widthMultiplier = .06f;
                InvokerSpellVisual.Alpha(arc, .32f);
                arcs.Add(arc);
            }
        }

        private void LateUpdate() => Refresh();

        /// <summary>
        /// Grounded means ground lies within 2.25 below the position. Each band covers 0.55 radians
        /// starting at band·60°, leaving gaps between the six arcs. On the ground the arcs use the
        /// full range, start at the hit height plus 0.1 and are re-projected onto terrain probed
        /// from 3 above down to 3 below. In the air they shrink to radius 0.8, and each band is
        /// rotated into its own tilted plane.
        /// </summary>
        internal void Refresh()
        {
            bool grounded = Physics.Raycast(transform.position + Vector3.up * .25f, Vector3.down, out RaycastHit center, 2.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            for (int band = 0; band < arcs.Count; band++)
            {
                LineRenderer arc = arcs[band];
                arc.positionCount = 12;
                for (int i = 0; i < 12; i++)
                {
                    float angle = band * Mathf.PI / 3 + i / 11f * .55f;
                    Vector3 offset = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * (grounded ? radius : .8f);
                    if (!grounded)
                        offset = Quaternion.Euler(band * 60f, 0, band * 30f) * offset;
                    Vector3 world = transform.position + offset;
                    if (grounded)
                    {
                        world.y = center.point.y + .1f;
                        if (Physics.Raycast(world + Vector3.up * 3, Vector3.down, out RaycastHit hit, 6, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                            world = hit.point + hit.normal * .08f;
                    }
                    arc.SetPosition(i, world);
                }
            }
        }
    }
}

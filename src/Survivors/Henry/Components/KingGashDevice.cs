/*
 * Runs the gash device once the projectile sticks, using two clocks that start at impact: a visual
 * one in Update on every machine and a damage one in FixedUpdate on the server only, both advanced
 * by the same slow Rate. Update finds the KingGashRig on the ghost and drives its opening, core
 * spin and glow from elapsed time. It also redraws the line-rendered beams, ground ring and target
 * reticles every frame. FixedUpdate sweeps damage through SweepAngle, the same function the beams
 * use, limits how often each target can be hit, and marks or executes targets. After duration plus
 * CollapseTime the server fires a blast and destroys the object, and OnDestroy turns that into the
 * explosion sound on every machine.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Henry.Components
{
    // Projectile #2: the gash device. Every beat after landing is written out in
    // code from clock time since impact, so the idle hover, the opening, all eight
    // lasers and the collapse cost nothing and are identical on every client.
    // The server sweeps real damage over the same angles the beams draw.
    public class KingGashDevice : MonoBehaviour
    {
        /// <summary>
        /// duration is how long the sweep lasts after landing. radius is both the beam reach and
        /// the server's search radius. sweepSpeed is in degrees per second of device time.
        /// </summary>
        public static float duration = 5f, radius = 13f, sweepSpeed = 52f;
        private const int Beams = 8;          // eight beams, 45 degrees apart
        /// <summary>
        /// LaserStart is when the first beam appears after landing, and LaserStep is the gap before
        /// each next one, so all eight are lit by about 0.32 + 7 × 0.07 = 0.81 s. OpenTime also
        /// serves as the per-target re-hit interval on the server.
        /// </summary>
        private const float Spacing = 45f, OpenTime = 0.35f, LaserStart = 0.32f, LaserStep = 0.07f;
        /// <summary>
        /// The collapse runs from duration to duration + CollapseTime, which is 5 to 5.4 s with the
        /// defaults, and the server explodes at its end.
        /// </summary>
        private const float CollapseTime = 0.4f;
        private ProjectileController pc;
        private ProjectileStickOnImpact stick;
        private ProjectileDamage pd;
        private TeamFilter team;
        private KingGashRig rig;
        private Transform modelT;
        /// <summary>
        /// localT is the client clock and serverT the server clock, both counting device time since
        /// sticking. flightAge and flightSpin only drive the airborne spin and pulse.
        /// </summary>
        private float flightAge, flightSpin, localT, serverT;

        private KingSlowedProjectile slow;
        bool exploded;
        /// <summary>
        /// Multiplier applied to every clock advance. The KingSlowedProjectile lookup is retried on
        /// each call until one is found, and 1 means normal speed.
        /// </summary>
        private float Rate()
        {
            if (!slow) slow = GetComponent<KingSlowedProjectile>();
            return slow ? slow.Rate : 1f;
        }

        void Awake()
        {
            pc = GetComponent<ProjectileController>();
            stick = GetComponent<ProjectileStickOnImpact>();
            pd = GetComponent<ProjectileDamage>();
            team = GetComponent<TeamFilter>();
        }

        /// <summary>
        /// Stays negative until OnLand runs, so it both gates the one-time landing setup and tells
        /// OnDestroy whether the device ever landed.
        /// </summary>
        float stuckAt = -1f;

        void Update()
        {
            // The rig lives on the projectile's ghost.
            if (!rig && pc && pc.ghost)
            {
                // The ghost may not exist on the first frames, so the search repeats until a rig
                // turns up. Setup ignores a second call.
                rig = pc.ghost.GetComponentInChildren<KingGashRig>();
                if (rig) { rig.Setup(); modelT = rig.transform; }
            }
            // Until it sticks, spin the model in the air like a thrown spanner.
            if (!stick || !stick.stuck)
            {
                flightAge += Time.deltaTime * Rate();
                if (modelT)
                {
                    // Airborne spin is 900 degrees per second of device time about x, with a 0.35
                    // share about z. The glow pulses between 0.2 and 1.0.
                    flightSpin += Time.deltaTime * Rate() * 900f;
                    modelT.localRotation = Quaternion.Euler(flightSpin, 0f, flightSpin * 0.35f);
                }
                if (rig) rig.SetGlow(0.6f + 0.4f * Mathf.Sin(flightAge * 30f));
                return;
            }
            // The first stuck frame on this machine runs the landing setup before the clock
            // advances, so t starts at zero.
            if (stuckAt < 0f) OnLand();
            localT += Time.deltaTime * Rate();

            float t = localT;
            // Stays 0 until duration, then ramps to 1 over CollapseTime. For example, t = 5.2
            // gives (5.2 − 5) / 0.4 = 0.5.
            float collapse = Mathf.Clamp01((t - duration) / CollapseTime);

            if (modelT)
            {
                modelT.position = groundPos - Vector3.up * 0.04f;   // embedded in the ground
                // Tilts the model each frame so the rig's measured up axis points world-up,
                // whatever angle the device stuck at.
                modelT.rotation = Quaternion.FromToRotation(rig.Up, Vector3.up) * modelT.rotation;
                float open = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / OpenTime));
                // Scale starts at 62% and eases to full over OpenTime, then shrinks by up to a
                // quarter during the collapse, reaching 2.6 × 0.75 = 1.95 at the end.
                var sq = Mathf.Lerp(0.62f, 1f, open) * (1f - 0.25f * collapse);
                modelT.localScale = Vector3.one * 2.6f * sq;
                // This is an ease-out cubic, so the petals move fastest at first: halfway through
                // OpenTime they are 1 − 0.5³ = 0.875 open. The collapse folds them shut again.
                float unfold = 1f - Mathf.Pow(1f - Mathf.Clamp01(t / OpenTime), 3f);
                rig.SetOpen(unfold * (1f - collapse));
                // The core turns with the sweep at 2.2 times its angle, plus a steady 90 degrees
                // per second.
                rig.SetCore(SweepAngle(t) * 2.2f + t * 90f);
                // While sweeping, the glow shimmers between 0.55 and 1.05. During the collapse it
                // flashes between 1 and 1 + 3 × collapse.
                rig.SetGlow(collapse > 0f ? 1f + 3f * collapse * (0.5f + 0.5f * Mathf.Sin(t * 60f))
                                          : 0.8f + 0.25f * Mathf.Sin(t * 9f));
            }

            DrawLasers(t, collapse);
            DrawReticles(t, collapse);
            // The light holds near 5 while active and fades from 9 toward 0 across the collapse,
            // with a fast flicker between 85% and 100%.
            if (coreLight) coreLight.intensity = (collapse > 0f ? 9f * (1f - collapse) : 5f) * (0.85f + 0.15f * Mathf.Sin(t * 37f));
            // beamsOnSound is raised by DrawLasers, so the full-charge sound plays once, on the
            // first frame all eight beams are lit.
            if (!fullSound && beamsOnSound >= 8)
            {
                fullSound = true;
                KingAudio.Play(KingAudio.GashChargeFull, gameObject, 0.8f);
            }
            // collapsedSound makes this run only once. OnDestroy covers the case where destruction
            // comes before any collapse frame.
            if (collapse > 0f && !collapsedSound) LasersOff();
        }

        private void OnLand()
        {
            stuckAt = Time.time;
            // Falls back to the projectile's own position when no world surface is found below.
            groundPos = transform.position;
            var hit = new RaycastHit();
            // Casts from 0.6 above, down 2.5, so it finds floor up to 1.9 below the stick point,
            // ignoring triggers.
            if (Physics.Raycast(transform.position + Vector3.up * 0.6f, Vector3.down, out hit, 2.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                groundPos = hit.point;
            // groundY is the height that beams are dropped to and that the ring is drawn at.
            groundY = groundPos.y;
            BuildVisuals();
            KingAudio.PlayAt(KingAudio.GashStick, groundPos, 1f, Random.Range(0.96f, 1.04f), 0f);
            KingAudio.Play(KingAudio.GashLaserStart, gameObject, 0.9f, 1f, false, 0.05f);
            // Only the looping voice's id is kept, because LasersOff must stop it. This class
            // never stops the other sounds.
            loopVoice = KingAudio.Play(KingAudio.GashLaserLoop, gameObject, 0.85f, 1f, true, LaserStart);
            KingAudio.Play(KingAudio.GashChargeStart, gameObject, 0.7f, 1f, false, 0.12f);
            KingAssets.Local(KingAssets.redSparks, groundPos + Vector3.up * 0.3f, Quaternion.identity, 1.2f);
        }

        /// <summary>
        /// Four renderers per beam, indexed by beam number. They stay null until BuildVisuals, so
        /// the drawing code checks visualsBuilt first.
        /// </summary>
        LineRenderer[] beam = new LineRenderer[Beams];
        LineRenderer[] glowBeam = new LineRenderer[Beams];
        LineRenderer[] trailA = new LineRenderer[Beams];
        LineRenderer[] trailB = new LineRenderer[Beams];
        LineRenderer ring;
        Light coreLight;
        Vector3 groundPos;
        float groundY;
        bool visualsBuilt;
        bool collapsedSound;
        /// <summary>
        /// The highest beam count reached so far. It only grows.
        /// </summary>
        int beamsOnSound;
        int loopVoice;
        bool fullSound;

        private void BuildVisuals()
        {
            // Guard so a second call does not duplicate the child objects.
            if (visualsBuilt) return;
            visualsBuilt = true;
            for (int i = 0; i < Beams; i++)
            {
                // one solid core beam, one soft glow under it, and two fading ghosts
                // along the sweep direction so it reads as motion, not a spoke
                beam[i] = Line("Beam" + i, 0.045f, new Color(1f, 0.2f, 0.12f, 1f));
                glowBeam[i] = Line("Glow" + i, 0.26f, new Color(1f, 0.05f, 0.03f, 0.35f));
                trailA[i] = Line("ScanA" + i, 0.02f, new Color(1f, 0.08f, 0.05f, 0.35f));
                trailB[i] = Line("ScanB" + i, 0.015f, new Color(1f, 0.05f, 0.03f, 0.15f));
            }
            ring = Line("Ring", 0.035f, new Color(1f, 0.1f, 0.06f, 0.4f));
            // 65 points, so index 64 lands back on index 0 and closes the circle without loop
            // mode.
            ring.positionCount = 65; ring.loop = false;
            var lightGo = new GameObject("CoreLight");
            lightGo.transform.SetParent(transform, false);
            // The light sits 0.4 above the device origin and starts dark. Update sets its
            // intensity every frame after landing.
            lightGo.transform.localPosition = Vector3.up * 0.4f;
            coreLight = lightGo.AddComponent<Light>();
            coreLight.type = LightType.Point;
            coreLight.color = new Color(1f, 0.1f, 0.05f);
            coreLight.range = 7f;
            coreLight.intensity = 0f;
        }

        /// <summary>
        /// Each line is a child of the device, so it is destroyed with it. Because useWorldSpace is
        /// set, its points are world coordinates. It starts disabled until a draw call turns it on.
        /// </summary>
        private LineRenderer Line(string name, float width, Color c)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = KingAssets.ringMaterial;
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            lr.startWidth = lr.endWidth = width;
            lr.startColor = lr.endColor = c;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.numCapVertices = 2;
            lr.enabled = false;
            return lr;
        }

        /// <summary>Sweep angle in degrees at elapsed time t: zero until the lasers
        /// start, then sweepSpeed degrees/s plus an extra 25 degrees eased in over
        /// the first 0.6 s. Shared by the beams and the server's damage sweep so
        /// the two stay frame for frame.</summary>
        public static float SweepAngle(float t)
        {
            if (t <= LaserStart) return 0f;
            float u = t - LaserStart;
            // For example, at t = 0.92, u = 0.6 gives 52 × 0.6 + 25 = 56.2 degrees. After that the
            // angle grows linearly at sweepSpeed.
            return sweepSpeed * u + 25f * Mathf.Min(1f, u / 0.6f);
        }

        private void DrawLasers(float t, float collapse)
        {
            // During the collapse the beams fade out rather than vanish.
            if (!visualsBuilt) return;
            // Falls back to 0.42 above the landing point when no rig was found on the ghost.
            Vector3 core = rig ? rig.CoreWorld : groundPos + Vector3.up * 0.42f;
            // Height of the core above the floor, kept at least 0.1 so the beams always slope
            // downward.
            float h = Mathf.Max(0.1f, core.y - groundY);
            float angle = SweepAngle(t);
            // Same count formula as the server sweep: one beam at 0.32 s and one more every 0.07
            // s, capped at eight.
            int on = t < LaserStart ? 0 : Mathf.Min(Beams, 1 + (int)((t - LaserStart) / LaserStep));
            if (on > beamsOnSound) beamsOnSound = on;
            float k = 1f - collapse;
            float flicker = 0.85f + 0.15f * Mathf.Sin(t * 53f);
            for (int i = 0; i < Beams; i++)
            {
                // An inactive beam disables all four of its lines, including after the collapse
                // reaches 1.
                bool active = i < on && k > 0f;
                trailA[i].enabled = trailB[i].enabled = active;
                glowBeam[i].enabled = beam[i].enabled = active;
                if (!active) continue;
                // The beams sit 45 degrees apart and share one sweep offset.
                float a = angle + i * Spacing;
                // each beam draws in with the beat instead of popping
                float draw = Mathf.Clamp01((t - LaserStart - i * LaserStep) / 0.12f) * k;
                var end = BeamEnd(core, a, h, radius * draw);
                SetLine(beam[i], core, end, new Color(1f, 0.22f, 0.14f, flicker * k));
                SetLine(glowBeam[i], core, end, new Color(1f, 0.05f, 0.03f, 0.3f * flicker * k));
                // The ghost lines trail 5 and 11 degrees behind each beam, since the sweep angle
                // only increases.
                SetLine(trailA[i], core, BeamEnd(core, a - 5f, h, radius * draw), new Color(1f, 0.08f, 0.05f, 0.28f * k));
                SetLine(trailB[i], core, BeamEnd(core, a - 11f, h, radius * draw), new Color(1f, 0.05f, 0.03f, 0.12f * k));
            }

            // The ring marks the damage radius on the floor while any beam is lit.
            ring.enabled = on > 0 && k > 0f;
            if (ring.enabled)
            {
                // Alpha pulses between 0.05 and 0.45, then fades with k.
                var alpha = (0.25f + 0.2f * Mathf.Sin(t * 6f)) * k;
                ring.startColor = ring.endColor = new Color(1f, 0.08f, 0.05f, alpha);
                for (int i = 0; i <= 64; i++)
                {
                    float a = i / 64f * Mathf.PI * 2f;
                    // Angle 0 points along +z, matching BeamEnd and the server's Atan2(x, z).
                    ring.SetPosition(i, new Vector3(groundPos.x + Mathf.Sin(a) * radius, groundY + 0.08f, groundPos.z + Mathf.Cos(a) * radius));
                }
            }
        }

        /// <summary>A beam's far end: straight out along the angle, dropped to the
        /// floor, cut short only by world geometry, so it reads as passing through
        /// your targets instead of ending on them.</summary>
        private Vector3 BeamEnd(Vector3 core, float angle, float h, float len)
        {
            float r = angle * Mathf.Deg2Rad;
            // Aims at the point that lies radius away horizontally and h below the core, which is
            // where a full-length beam meets the floor.
            var dir = new Vector3(Mathf.Sin(r) * radius, -h, Mathf.Cos(r) * radius).normalized;
            // Scales len by hypotenuse over radius so the horizontal reach equals len, with a 0.01
            // floor so a zero-length beam still gives a valid ray. With radius 13 and h 0.42, the
            // factor is about 1.0005.
            float full = Mathf.Max(0.01f, len) * (Mathf.Sqrt(radius * radius + h * h) / radius);
            var hit = new RaycastHit();
            // Only world geometry stops the beam. The ray begins 0.15 out from the core.
            if (Physics.Raycast(core + dir * 0.15f, dir, out hit, full, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return hit.point;
            return core + dir * full;
        }

        private static void SetLine(LineRenderer lr, Vector3 a, Vector3 b, Color c)
        {
            lr.SetPosition(0, a);
            lr.SetPosition(1, b);
            lr.startColor = c;
            // The end alpha is 55% of the start alpha, so each line fades toward its tip.
            lr.endColor = new Color(c.r, c.g, c.b, c.a * 0.55f);
        }

        // one target reticle per marked mob, pooled and grown on demand
        List<LineRenderer> reticles = new List<LineRenderer>();

        /// <summary>
        /// Reticles are reused across frames, and used counts how many are in play this frame.
        /// </summary>
        private void DrawReticles(float t, float collapse)
        {
            int used = 0;
            // Skipped when the mark buff is missing or the collapse is complete, which leaves
            // every reticle hidden.
            if (collapse < 1f && KingBuffs.gashMark)
            {
                // red on marked targets, gold on those low enough to be executed
                foreach (var b in CharacterBody.readOnlyInstancesList)
                {
                    if (!b || !b.HasBuff(KingBuffs.gashMark)) continue;
                    var p = b.corePosition;
                    // Only bodies within radius + 4 = 17 units of the landing point count,
                    // compared squared against 289.
                    if ((p - groundPos).sqrMagnitude > (radius + 4f) * (radius + 4f)) continue;
                    if (used >= reticles.Count)
                    {
                        var r = Line("Reticle", 0.05f, Color.red);
                        // Five points: the last sits at 360 degrees, which closes the square.
                        r.positionCount = 5;
                        reticles.Add(r);
                    }
                    var lr = reticles[used++];
                    lr.enabled = true;
                    // The square is at least 0.6 across and spins 140 degrees per second.
                    float size = Mathf.Max(0.6f, b.radius * 1.3f);
                    float spin = t * 140f;
                    // a spinning square facing the camera
                    var basis = Quaternion.LookRotation((Camera.main ? Camera.main.transform.position - p : Vector3.forward).normalized)
                                * Quaternion.Euler(0f, 0f, spin);
                    for (int i = 0; i < 5; i++)
                    {
                        float a = i * 90f * Mathf.Deg2Rad;
                        lr.SetPosition(i, p + basis * new Vector3(Mathf.Cos(a) * size, Mathf.Sin(a) * size, 0f));
                    }
                    // Gold uses the same test as the execute in Hit: at or below 30% health and
                    // not a boss or champion. A body with no health component counts as full
                    // health.
                    var col = ((b.healthComponent ? b.healthComponent.combinedHealthFraction : 1f) <= 0.3f
                               && !Immune(b)) ? new Color(1f, 0.85f, 0.2f, 0.95f) : new Color(1f, 0.12f, 0.08f, 0.9f);
                    lr.startColor = lr.endColor = col * new Color(1f, 1f, 1f, 1f - collapse);
                }
            }
            // Hides any pooled reticles not used this frame.
            for (int i = used; i < reticles.Count; i++) reticles[i].enabled = false;
        }

        private void LasersOff()
        {
            collapsedSound = true;
            KingAudio.Stop(loopVoice, 0.3f);
            // Cleared so the stopped voice id is not stopped again by a later call.
            loopVoice = 0;
            KingAudio.Play(KingAudio.GashLaserStop, gameObject, 0.9f);
        }

        private void OnDestroy()
        {
            if (stuckAt < 0f) return;   // destroyed before it ever landed
            // Makes sure the loop stops even if the object is destroyed before any collapse frame.
            if (!collapsedSound) LasersOff();
            // Plays wherever this instance is destroyed, so every machine hears the explosion.
            KingAudio.PlayAt(KingAudio.GashExplode, rig ? rig.CoreWorld : groundPos, 1f, Random.Range(0.95f, 1.05f), 0f);
        }

        // Bosses and champions are never executed.
        public static bool Immune(CharacterBody b) { return b && (b.isBoss || b.isChampion); }

        // ---- server-side sweep, same angles as the beams ----

        float serverStuck = -1f;
        /// <summary>
        /// The earliest serverT at which each target can be hit again.
        /// </summary>
        Dictionary<HealthComponent, float> nextHit = new Dictionary<HealthComponent, float>();

        void FixedUpdate()
        {
            // Damage, marks and the explosion happen only on the server; clients only animate.
            if (!NetworkServer.active) return;
            if (!stick || !stick.stuck)
            {
                // A device that never sticks is removed 10 s after Start.
                if (serverStuck < 0f && Time.fixedTime - spawnTime > 10f) Destroy(gameObject);   // never stuck: quiet cleanup
                return;
            }
            // Records the first stuck fixed time. Keeping it non-negative also turns off the
            // unstuck cleanup check.
            if (serverStuck < 0f) serverStuck = Time.fixedTime;
            serverT += Time.fixedDeltaTime * Rate();
            float t = serverT;
            // Damage runs from 0.32 s to duration, so none lands during the collapse.
            if (t >= LaserStart && t <= duration) Sweep(t);
            // exploded guards against a second blast before Destroy takes effect.
            if (t >= duration + CollapseTime && !exploded) { Explode(); Destroy(gameObject); }
        }

        float spawnTime;
        void Start() { spawnTime = Time.fixedTime; }

        SphereSearch search;
        List<HurtBox> hurt = new List<HurtBox>();

        private void Sweep(float t)
        {
            var owner = pc ? pc.owner : null;
            var ownerBody = owner ? owner.GetComponent<CharacterBody>() : null;
            // Damage comes from ProjectileDamage, else from the owner body's damage, else 12.
            float dmg = pd ? pd.damage : (ownerBody ? ownerBody.damage : 12f);
            var teamIdx = team ? team.teamIndex : TeamIndex.Player;
            // The server measures from the projectile's transform, not the raycast ground point
            // the client draws from.
            var origin = transform.position;
            if (search == null) search = new SphereSearch();
            search.origin = origin;
            search.radius = radius;
            search.mask = LayerIndex.entityPrecise.mask;
            search.queryTriggerInteraction = QueryTriggerInteraction.UseGlobal;
            hurt.Clear();
            // Keeps only enemies of the device's team, one hurtbox per entity.
            search.RefreshCandidates().FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(teamIdx))
                .FilterCandidatesByDistinctHurtBoxEntities().GetHurtBoxes(hurt);
            float a0 = SweepAngle(t);
            // Same count formula as DrawLasers. Sweep only runs at t ≥ LaserStart, so this is at
            // least 1.
            int beamCount = Mathf.Min(Beams, 1 + (int)((t - LaserStart) / LaserStep));
            foreach (var hb in hurt)
            {
                var hc = hb ? hb.healthComponent : null;
                if (!hc || !hc.alive || !hc.body) continue;
                var b = hc.body;
                Vector3 d = b.corePosition - origin;
                // Flattened, so only horizontal bearing and range matter.
                d.y = 0f;
                float dist = d.magnitude;
                // A target counts when a lit beam lies within the angle its whole
                // body covers (its radius plus a margin, at its range), so wide
                // targets can't sit between beams untouched. Targets on top of the
                // core are always hit.
                bool hitTarget;
                if (dist < 1.5f)
                    hitTarget = true;
                else
                {
                    // Atan2(x, z) gives 0 along +z, the same convention as BeamEnd.
                    float ta = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                    // For example, a body of radius 1 at 10 units gives atan2(1.7, 10) ≈ 9.6
                    // degrees either side.
                    float half = Mathf.Atan2(b.radius + 0.7f, dist) * Mathf.Rad2Deg;
                    hitTarget = false;
                    // DeltaAngle wraps, so sweep angles past 360 still compare correctly.
                    for (int i = 0; i < beamCount && !hitTarget; i++)
                        hitTarget = Mathf.Abs(Mathf.DeltaAngle(ta, a0 + i * Spacing)) <= half;
                }

                if (!hitTarget) continue;
                // a target straddling two beams would otherwise eat two hits at once
                float due;
                if (nextHit.TryGetValue(hc, out due) && serverT < due) continue;
                // At most one hit per target per 0.35 s of device time, however many beams cover
                // it.
                nextHit[hc] = serverT + OpenTime;
                Hit(hc, b, owner, dmg);
            }
        }

        private void Hit(HealthComponent hc, CharacterBody b, GameObject owner, float dmg)
        {
            bool immune = Immune(b);
            bool low = hc.combinedHealthFraction <= 0.3f;
            // Hits deal 1.3 times the base damage. Bosses and champions at or below 30% health
            // take 2.5 times that, 3.25 in all, since they cannot be executed.
            float mult = 1.3f * ((immune && low) ? 2.5f : 1f);
            hc.TakeDamage(new DamageInfo
            {
                attacker = owner, inflictor = gameObject, damage = mult * dmg,
                crit = pd && pd.crit, position = b.corePosition, procCoefficient = 0.5f,
                damageColorIndex = DamageColorIndex.Default, damageType = DamageTypeCombo.GenericSecondary, force = Vector3.zero
            });
            // Targets killed by this hit are neither marked nor executed.
            if (!hc.alive) return;
            // The mark lasts 1.6 s and is refreshed on each hit, and it drives the client
            // reticles.
            b.AddTimedBuff(KingBuffs.gashMark, 1.6f);
            // The check runs after the hit: a non-immune target left at or below 30% dies
            // outright, credited to the owner.
            if (!immune && hc.combinedHealthFraction <= 0.3f && b.HasBuff(KingBuffs.gashMark))
            {
                if (KingGash.executeEffect)
                    EffectManager.SpawnEffect(KingGash.executeEffect, new EffectData { origin = b.corePosition, scale = Mathf.Max(1.5f, b.radius * 2.2f) }, true);
                hc.Suicide(owner, gameObject, DamageTypeCombo.GenericSecondary);
            }
        }

        private void Explode()
        {
            // Set first so FixedUpdate cannot fire a second blast.
            exploded = true;
            var owner = pc ? pc.owner : null;
            var pos = transform.position + Vector3.up * 0.4f;
            if (KingGash.collapseEffect)
                EffectManager.SpawnEffect(KingGash.collapseEffect, new EffectData { origin = pos, scale = 7f }, true);
            // Fires at 0.4 above the origin for 3 times the projectile damage (12 if none) in a
            // radius of 7, using sweet-spot falloff, and never hits the owner.
            new BlastAttack
            {
                attacker = owner, inflictor = gameObject,
                teamIndex = team ? team.teamIndex : TeamIndex.Player,
                baseDamage = 3f * (pd ? pd.damage : 12f), crit = pd && pd.crit,
                radius = 7f, position = pos, procCoefficient = 1f,
                falloffModel = BlastAttack.FalloffModel.SweetSpot, baseForce = 600f,
                damageType = DamageTypeCombo.GenericSecondary, attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
        }
    }
}

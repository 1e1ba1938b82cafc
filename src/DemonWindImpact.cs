/*
 * Turns a thrown disc projectile into a wide, server-side sweep that ends on the first enemy or
 * terrain it meets. Each physics step, Scan sweeps a row of capsules shaped like a disc from the
 * last position to the current one and keeps the nearest hit. Start checks the spawn spot. The
 * engine's impact callback runs one last scan before it falls back to the collider it reports.
 * Resolve runs at most once: it damages the enemy or marks flat ground, then destroys the
 * projectile.
 */
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace EvriNia
{
    public sealed class DemonWindImpact : MonoBehaviour, IProjectileImpactBehavior
    {
        private ProjectileController pc;
        private ProjectileDamage damage;
        /// <summary>
        /// Position at the end of the previous scan; each sweep starts here so no stretch of the
        /// path is skipped between physics steps.
        /// </summary>
        private Vector3 previous;
        /// <summary>
        /// Set by Resolve; it stops further scans so one throw hits at most once.
        /// </summary>
        private bool done;
        private CharacterBody owner;

        /// <summary>
        /// Shared by every disc, not kept per projectile: the count of resolved hits, plus the
        /// point and enemy flag of the most recent one.
        /// </summary>
        public static int Hits;
        public static Vector3 LastPoint;
        public static bool LastEnemy;

        private void Awake()
        {
            pc = GetComponent<ProjectileController>();
            damage = GetComponent<ProjectileDamage>();
            previous = transform.position;
        }

        private void Start()
        {
            if (pc.owner)
                owner = pc.owner.GetComponent<CharacterBody>();
            // A zero-length scan at spawn runs only the overlap pass, which catches a disc that
            // starts inside a wall or an enemy.
            if (UnityEngine.Networking.NetworkServer.active)
                Scan(previous, previous);
        }

        private void FixedUpdate()
        {
            if (!UnityEngine.Networking.NetworkServer.active || done)
                return;
            Scan(previous, transform.position);
            previous = transform.position;
        }

        private bool Valid(Collider c)
        {
            var hb = c.GetComponent<HurtBox>();
            // Needs a hurtbox and a known owner; whether the target may be attacked is left to
            // SasukeCombat.AttackTarget.
            return hb && owner && SasukeCombat.AttackTarget(hb, owner);
        }

        private bool World(Collider c)
        {
            // Tests the collider's layer bit against the world mask; a null collider counts as not
            // terrain.
            return c && ((1 << c.gameObject.layer) & LayerIndex.world.mask) != 0;
        }

        private void Scan(Vector3 a, Vector3 b)
        {
            // The owner lookup is retried on each scan while it is missing; with no owner nothing
            // counts as an enemy, so the scan stops.
            if (!owner && pc.owner)
                owner = pc.owner.GetComponent<CharacterBody>();
            if (!owner)
                return;

            const float thickness = 0.23f / 2f;
            const float margin = 0.23f / 2f;
            float radius = DemonWindShuriken.DiscRadius;
            // One capsule per 0.19 units of diameter, plus one: with radius 1, CeilToInt(10.53)
            // gives 11, so 12 capsules span the disc.
            int samples = Mathf.CeilToInt(2f * radius / 0.19f);
            // The disc lies in the plane of the projectile's forward and right axes, with forward
            // as the length axis of each capsule.
            Vector3 up = transform.forward;
            Vector3 right = transform.right;
            Vector3 travel = b - a;
            float distance = travel.magnitude;
            float best = float.PositiveInfinity;
            Collider hit = null;
            Vector3 point = b;
            Vector3 normal = Vector3.zero;
            int mask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;

            for (int i = 0; i <= samples; i++)
            {
                // Capsules sit side by side across the disc, from -(radius - margin) to radius -
                // margin along right.
                float lateral = Mathf.Lerp(-radius + margin, radius - margin, i / (float)samples);
                // The half-length follows a circle: it is radius - margin at the centre and falls
                // to zero at the edges, so together the capsules fill a round disc.
                float spread = Mathf.Sqrt(Mathf.Max(0f, (radius - margin) * (radius - margin) - lateral * lateral));
                Vector3 start0 = a + right * lateral - up * spread;
                Vector3 end0 = a + right * lateral + up * spread;
                var overlaps = Physics.OverlapCapsule(start0, end0, thickness, mask, QueryTriggerInteraction.Collide);
                foreach (var c in overlaps)
                {
                    if (!World(c) && !Valid(c))
                        continue;
                    Vector3 contact = c.ClosestPoint(a);
                    // An enemy is ignored when terrain lies between the sweep start and the
                    // contact point, so hits never pass through walls.
                    if (Valid(c) && Physics.Linecast(a, contact, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        continue;
                    // Once an overlap sits at distance zero, only terrain may replace it, so a
                    // wall touching the disc wins over an enemy that also touches it.
                    if (best <= 0f && !World(c))
                        continue;
                    best = 0f; hit = c; point = contact; normal = (a - contact).normalized;
                }

                // A disc that has not moved, as in Start, has no sweep direction, so only the
                // overlap pass runs.
                if (distance < 0.00001f)
                    continue;
                var casts = Physics.CapsuleCastAll(start0, end0, thickness, travel / distance, distance, mask, QueryTriggerInteraction.Collide);
                foreach (var cast in casts)
                {
                    if (!World(cast.collider) && !Valid(cast.collider))
                        continue;
                    // A hit replaces the best one only if it is no farther, so the nearest hit
                    // across all capsules wins and ties go to the later one. Hits at distance
                    // zero overlap the start and are left to the overlap pass above.
                    if (cast.distance > best || cast.distance <= 0f)
                        continue;
                    if (Valid(cast.collider) && Physics.Linecast(a, cast.point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        continue;
                    best = cast.distance; hit = cast.collider; point = cast.point; normal = cast.normal;
                }
            }

            if (hit)
                Resolve(hit, point, normal);
        }

        public void OnProjectileImpact(ProjectileImpactInfo i)
        {
            if (!UnityEngine.Networking.NetworkServer.active || done || !i.collider)
                return;
            // Sweeps the path left since the last step first, so a nearer hit from the capsules
            // wins over the collider the engine reports.
            Scan(previous, transform.position);
            // Fallback when the sweep found nothing: the reported collider counts if it is terrain
            // or a valid enemy, with a normal pointing from the impact back toward the disc.
            if (!done && (World(i.collider) || Valid(i.collider)))
                Resolve(i.collider, i.estimatedPointOfImpact, (transform.position - i.estimatedPointOfImpact).normalized);
        }

        private void Resolve(Collider c, Vector3 p, Vector3 normal)
        {
            if (done)
                return;
            done = true; Hits++; LastPoint = p;
            var hb = c ? c.GetComponent<HurtBox>() : null;
            // Recomputed here because Resolve may be given terrain with no hurtbox.
            LastEnemy = hb && owner && SasukeCombat.AttackTarget(hb, owner);
            if (LastEnemy)
            {
                // Damage and crit come from the projectile's ProjectileDamage, and the proc
                // coefficient comes from its controller.
                var hit = new DamageInfo
                {
                    attacker = pc.owner,
                    inflictor = gameObject,
                    damage = damage.damage,
                    crit = damage.crit,
                    position = p,
                    procCoefficient = pc.procCoefficient,
                    damageType = DamageType.Generic
                };
                hb.healthComponent.TakeDamage(hit);
                // Damage is applied straight to the health component, so the global hit events are
                // raised here as well.
                GlobalEventManager.instance.OnHitEnemy(hit, hb.healthComponent.gameObject);
                GlobalEventManager.instance.OnHitAll(hit, hb.healthComponent.gameObject);
                CML2Wire.Melee(owner, 3);
            }
            else if (World(c))
            {
                RaycastHit ray;
                // Snaps the mark to the ground: a ray from 0.35 above the hit point travels 0.75
                // down, reaching 0.4 below it; on a miss the swept point and normal are kept.
                if (Physics.Raycast(p + Vector3.up * 0.35f, Vector3.down, out ray, 0.75f,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    normal = ray.normal;
                    p = ray.point;
                }
                // Only surfaces that face mostly upward get a mark; walls and ceilings get none.
                if (normal.y > 0.45f)
                {
                    Vector3 forward = Vector3.ProjectOnPlane(transform.forward, normal);
                    // If the flight direction lies almost along the normal, as when thrown
                    // straight down onto flat ground, its projection is near zero, so world
                    // forward orients the mark instead.
                    if (forward.sqrMagnitude < 0.001f)
                        forward = Vector3.ProjectOnPlane(Vector3.forward, normal);
                    // Raised 0.07 along the normal so the mark sits just above the surface.
                    EffectManager.SpawnEffect(DemonWindShuriken.remnant,
                        new EffectData { origin = p + normal * 0.07f, rotation = Quaternion.LookRotation(forward, normal) },
                        true);
                }
            }
            if (CML2Wire.Diagnostics)
                Log.Info("QUALITY_SHURIKEN_HIT enemy=" + LastEnemy + " damage=" + damage.damage + " position=" + p
                    + " radius=" + DemonWindShuriken.DiscRadius);
            // The impact effect plays for every resolved hit, enemy or terrain, just before the
            // projectile is removed on the server.
            EffectManager.SpawnEffect(SasukeVfx.blueImpact, new EffectData { origin = p, scale = 0.5f }, true);
            UnityEngine.Networking.NetworkServer.Destroy(gameObject);
        }
    }
}

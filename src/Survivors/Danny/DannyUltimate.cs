/*
 * Implements the Close the Deal ultimate: it binds its tuning under the CloseTheDeal section,
 * picks a grab point and the enemies to carry, and resolves damage or an execution when a carried
 * target is hit. Initialize reads HenryPlugin.instance.Config, so that instance must exist first.
 * It also installs a MapZone hook so that colliders under a DannyGrabbedTarget skip out-of-bounds
 * handling. SelectTargets takes its centre from GrabCenter unless one is supplied, and Hit acts
 * only on the server, counting executions in the shared static Executions field.
 */
using BepInEx.Configuration;
using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Danny
{
    public static class DannyUltimate
    {
        static ConfigEntry<int> capacity;
        static ConfigEntry<float> cooldown, range, radius, damage, bonus, execute, height, forwardOffset;
        /// <summary>
        /// Public mutable counters shared by all callers; within this class only Executions is
        /// incremented, by Hit.
        /// </summary>
        public static int Grabs, Slams, Executions;
        /// <summary>
        /// The fallbacks mirror the bound defaults, so reads before Initialize give the same
        /// numbers.
        /// </summary>
        public static int Capacity => capacity?.Value ?? 6;
        public static float Cooldown => cooldown?.Value ?? 20f;
        public static float Range => range?.Value ?? 12f;
        public static float Radius => radius?.Value ?? 16f;
        public static float Damage => damage?.Value ?? 12f;
        public static float Bonus => bonus?.Value ?? 1.5f;
        public static float Execute => execute?.Value ?? 0.3f;
        public static float Height => height?.Value ?? 24f;

        public static void Initialize()
        {
            var c = HenryPlugin.instance.Config;
            capacity = c.Bind("CloseTheDeal", "TargetCap", 6, new ConfigDescription("Maximum enemies carried, large targets first.", new AcceptableValueRange<int>(1, 20)));
            cooldown = Bind(c, "Cooldown", 20f, 5f, 180f);
            // Each migration has its own revision key so its rewrite runs once: after the first
            // load the stored number is 22 and the check is skipped.
            var cooldownRevision = c.Bind("CloseTheDeal", "CooldownRevision", 0, "Internal cooldown migration version.");
            if (cooldownRevision.Value < 22)
            {
                // Approximately rather than exact equality, so a stored value within float
                // tolerance of 35 is still replaced with 20.
                if (Mathf.Approximately(cooldown.Value, 35f)) cooldown.Value = 20f;
                cooldownRevision.Value = 22;
            }
            range = Bind(c, "GrabRange", 12f, 3f, 40f);
            radius = Bind(c, "ImpactRadius", 16f, 3f, 40f);
            damage = Bind(c, "DamageCoefficient", 12f, 1f, 100f);
            bonus = Bind(c, "BelowHalfHealthMultiplier", 1.5f, 1f, 5f);
            execute = Bind(c, "ExecuteHealthFraction", 0.3f, 0f, 0.5f);
            height = Bind(c, "AscentHeight", 24f, 5f, 60f);
            forwardOffset = Bind(c, "GrabForwardOffset", 8f, 0f, 20f);
            var damageRevision = c.Bind("CloseTheDeal", "DamageRevision", 0, "Internal damage migration version.");
            // Same one-time pattern: a damage coefficient of exactly 20 becomes 12 and a
            // multiplier of exactly 1.75 becomes 1.5, and then the key is set to 23 so this never
            // runs again.
            if (damageRevision.Value < 23)
            {
                if (damage.Value == 20f) damage.Value = 12f;
                if (bonus.Value == 1.75f) bonus.Value = 1.5f;
                damageRevision.Value = 23;
            }
            // Carried targets are not handled by out-of-bounds zones.
            On.RoR2.MapZone.TryZoneStart += ProtectCarriedTarget;
        }

        static void ProtectCarriedTarget(On.RoR2.MapZone.orig_TryZoneStart original, MapZone zone, Collider collider)
        {
            // Skips only out-of-bounds zones, and only when the collider or one of its parents has
            // DannyGrabbedTarget; the collider check guards the GetComponentInParent call. Every
            // other case reaches the original method, which keeps normal zone behaviour.
            if (zone.IsOutOfBoundsMapZone() && collider && collider.GetComponentInParent<DannyGrabbedTarget>()) return;
            original(zone, collider);
        }

        /// <summary>
        /// Every float entry in this class shares one section and one generic description; only the
        /// key, default and range differ.
        /// </summary>
        static ConfigEntry<float> Bind(ConfigFile c, string key, float value, float min, float max)
            => c.Bind("CloseTheDeal", key, value, new ConfigDescription("PvE tuning for Close the Deal.", new AcceptableValueRange<float>(min, max)));

        /// <summary>Flattens the aim, offsets it forward from the feet and snaps onto walkable ground below when found.</summary>
        public static Vector3 GrabCenter(CharacterBody owner, Vector3 aim)
        {
            // Dropping the vertical part keeps the offset horizontal; aiming straight up or down
            // leaves a near-zero vector, hence the fallback to the body's facing.
            var flat = Vector3.ProjectOnPlane(aim, Vector3.up);
            if (flat.sqrMagnitude < 0.001f) flat = owner.transform.forward;
            var candidate = owner.footPosition + flat.normalized * (forwardOffset?.Value ?? 8f);
            // Casts down 18 m from 3 m above the candidate, so it finds world ground from 3 m
            // above to 15 m below it. A hit whose normal.y is 0.35 or less (steeper than about
            // 69.5 degrees) is ignored, and the unsnapped point is kept.
            if (Physics.Raycast(candidate + Vector3.up * 3f, Vector3.down, out var hit, 18f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                && hit.normal.y > 0.35f)
                candidate = hit.point;
            return candidate;
        }

        public static IEnumerable<CharacterBody> SelectTargets(CharacterBody owner)
            => SelectTargets(owner, GrabCenter(owner, owner.inputBank ? owner.inputBank.aimDirection : owner.transform.forward));

        public static IEnumerable<CharacterBody> SelectTargets(CharacterBody owner, Vector3 center)
        {
            // Collects hurtboxes in the sphere and keeps living enemies of another team that are
            // not player-controlled. Distinct collapses bodies with several hurtboxes, then bodies
            // already carrying DannyGrabbedTarget or hidden behind world geometry are dropped.
            // Ordering puts champions first, then larger radius, then the nearest, and Take keeps
            // at most Capacity. ToArray fixes the result at call time, so physics is not queried
            // again on each enumeration.
            return Physics.OverlapSphere(center, Range, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)
                .Select(c => c.GetComponent<HurtBox>())
                .Where(h => h && h.healthComponent && h.healthComponent.alive)
                .Select(h => h.healthComponent.body)
                .Where(b => b && b != owner && b.teamComponent && b.teamComponent.teamIndex != owner.teamComponent.teamIndex && !b.isPlayerControlled)
                .Distinct()
                .Where(b => !b.GetComponent<DannyGrabbedTarget>()
                    && !Physics.Linecast(owner.corePosition, b.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                .OrderByDescending(b => b.isChampion)
                .ThenByDescending(b => b.radius)
                .ThenBy(b => (b.corePosition - owner.corePosition).sqrMagnitude)
                .Take(Capacity)
                .ToArray();
        }

        /// <summary>Applies the authored PvE rule: lethal below 30% HP, otherwise 1200%, or 1800% below 50% HP.</summary>
        public static void Hit(CharacterBody owner, HealthComponent health)
        {
            // All later steps, including the Executions counter, run only on the server for a live
            // target.
            if (!NetworkServer.active || !owner || !health || !health.alive) return;
            // Max(1, ...) prevents division by zero. Example with Execute 0.3 and owner.damage 20:
            // 250 of 1000 gives 0.25 and executes; 400 of 1000 gives 0.4, so 20 × 12 × 1.5 = 360;
            // 600 of 1000 gives 0.6, so 20 × 12 = 240.
            var fraction = health.combinedHealth / Mathf.Max(1f, health.fullCombinedHealth);
            Log.Message($"DANNY_ULT_HIT: target={health.name}, health={health.combinedHealth}/{health.fullCombinedHealth}, fraction={fraction}, execute={fraction < Execute}");
            if (fraction < Execute)
            {
                // Execute is lethal regardless of damage-immunity gimmicks.
                health.Suicide(owner.gameObject, owner.gameObject, default);
                Executions++;
                // Returns so an executed target does not also take the damage hit below.
                return;
            }
            var info = new DamageInfo
            {
                attacker = owner.gameObject,
                inflictor = owner.gameObject,
                position = health.body ? health.body.corePosition : health.transform.position,
                damage = owner.damage * Damage * (fraction < 0.5f ? Bonus : 1f),
                crit = owner.RollCrit(),
                procCoefficient = 1f,
                damageType = DamageType.Stun1s,
                force = Vector3.up * 1200f
            };
            health.TakeDamage(info);
            // The same DamageInfo goes to OnHitEnemy and OnHitAll after TakeDamage, so on-hit
            // effects trigger with proc coefficient 1.
            GlobalEventManager.instance.OnHitEnemy(info, health.gameObject);
            GlobalEventManager.instance.OnHitAll(info, health.gameObject);
        }
    }
}

/*
 * A damage area built on a projectile that runs only on the server. It acts as a rift, or as a
 * storm with a larger radius when storm is set. On start it spawns one announcing effect. In each
 * fixed step it advances its age and fires every pulse InvokerSpellTuning reports as due; each
 * pulse is a blast attack plus a pulse effect. It destroys itself once the pulse count is reached,
 * or as soon as its owner or projectile components are missing.
 */
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Henry.Components
{
    public sealed class InvokerSpellZone : MonoBehaviour
    {
        public bool storm;
        public bool nightfall;
        public bool soulbound;
        public bool oracle;

        private ProjectileController controller;
        private ProjectileDamage damage;
        private float age;
        private int pulse;

        /// <summary>
        /// The flags are checked in priority order. For example, nightfall and soulbound both set
        /// gives 2.
        /// </summary>
        internal int PaletteIndex => oracle ? 3 : soulbound ? 2 : nightfall ? 1 : 0;

        // Rifts apply the mark; storms do not.
        internal static bool AppliesMark(GameObject inflictor)
        {
            // A null or non-zone inflictor yields false.
            var zone = inflictor ? inflictor.GetComponent<InvokerSpellZone>() : null;
            return zone && !zone.storm;
        }

        void Start()
        {
            controller = GetComponent<ProjectileController>();
            damage = GetComponent<ProjectileDamage>();
            if (!NetworkServer.active) return;
            // Announce the finished area once; each pulse then spawns its own effect.
            InvokerSpellAssets.Spawn(storm ? InvokerSpellEffectKind.StormField : InvokerSpellEffectKind.RiftSeal, PaletteIndex, transform.position, transform.rotation, Radius, 0u);
        }

        /// <summary>
        /// The radius is 11 for storms and 7 for rifts; both the blast and the effect size use it.
        /// </summary>
        float Radius => storm ? 11f : 7f;

        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            // Losing the owner or the damage component ends the zone, since a pulse needs both.
            if (!controller || !controller.owner || !damage)
            {
                NetworkServer.Destroy(gameObject);
                return;
            }
            age += Time.fixedDeltaTime;
            // The loop catches up on several due pulses within one fixed step. Each pulse's index
            // is passed on to its effect.
            while (InvokerSpellTuning.PulseDue(storm, pulse, age))
            {
                FirePulse();
                pulse++;
            }
            if (pulse >= InvokerSpellTuning.PulseCount(storm)) NetworkServer.Destroy(gameObject);
        }

        void FirePulse()
        {
            // There is no falloff, so every target within the radius takes full base damage.
            // Storms use no force and the special damage type; rifts push with 150 and use the
            // secondary type.
            new BlastAttack
            {
                attacker = controller.owner,
                inflictor = gameObject,
                teamIndex = controller.teamFilter.teamIndex,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                position = transform.position,
                radius = Radius,
                baseDamage = damage.damage,
                baseForce = storm ? 0f : 150f,
                crit = damage.crit,
                damageType = storm ? DamageTypeCombo.GenericSpecial : DamageTypeCombo.GenericSecondary,
                damageColorIndex = DamageColorIndex.Default,
                procCoefficient = controller.procCoefficient,
                procChainMask = controller.procChainMask,
                falloffModel = BlastAttack.FalloffModel.None,
                losType = BlastAttack.LoSType.NearestHit
            }.Fire();
            InvokerSpellAssets.Spawn(storm ? InvokerSpellEffectKind.StormPulse : InvokerSpellEffectKind.RiftBlast, PaletteIndex, transform.position, transform.rotation, Radius, (uint)pulse);
        }
    }
}

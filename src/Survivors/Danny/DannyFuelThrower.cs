/*
 * Implements a channelled flame skill that ends in a finishing backblast. DannyFuelTuning binds
 * the config values and exposes them with defaults that apply before binding. DannyFuel registers
 * the armour debuff, its stat hook and the cooling message, and applies server-side damage along
 * an aim ray. DannyFuelChannel re-places a beam every fixed step, vents heat on the authority and
 * ticks damage every 0.1 s on the server. On release or timeout it moves to DannyFuelBurst.
 * DannyFuelBurst deals one burst hit, pushes the body back and up, shows a burst beam and returns
 * to the main state after 0.35 s.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Danny
{
    public static class DannyFuelTuning
    {
        /// <summary>
        /// These stay null until Initialize runs, and the properties below fall back to their
        /// literal defaults until then.
        /// </summary>
        static ConfigEntry<float> cooldown, dps, armor, range, vent, force;
        static ConfigEntry<float> duration, burstDamage, burstRange, burstWidth, burstAngle;
        static ConfigEntry<bool> toggle;
        static ConfigEntry<float> lift;
        public static float Lift => lift?.Value ?? 5f;
        public static float Duration => duration?.Value ?? 5f;
        public static bool Toggle => toggle?.Value ?? true;
        public static float BurstDamage => burstDamage?.Value ?? 4f;
        public static float BurstRange => burstRange?.Value ?? 16f;
        public static float BurstWidth => burstWidth?.Value ?? 7f;
        public static float BurstAngle => burstAngle?.Value ?? 60f;
        public static float Cooldown => cooldown?.Value ?? 12f;
        public static float Dps => dps?.Value ?? 2.4f;
        public static float Armor => armor?.Value ?? 30f;
        public static float Range => range?.Value ?? 22f;
        public static float Vent => vent?.Value ?? 20f;
        public static float Force => force?.Value ?? 12f;
        /// <summary>
        /// After binding, the stored BalanceRevision moves old shipped defaults forward and leaves
        /// non-matching custom values alone. For example, a file at revision 0 with dps 4 becomes 9
        /// at the first step and then 2.4 at the second. Raising the revision to at least 27 makes
        /// these steps run only once.
        /// </summary>
        public static void Initialize(ConfigFile c)
        {
            duration = Bind(c, "Duration", 5f, 1f, 15f, "Maximum channel duration; PvE adaptation of the original 2s.");
            toggle = c.Bind("JettisonFuel", "ToggleControls", true, "Press once to start and again after 0.5s to finish; false selects hold/release.");
            burstDamage = Bind(c, "BackblastDamageCoefficient", 4f, 1f, 100f, "Finishing blast damage multiplier.");
            burstRange = Bind(c, "BackblastRange", 16f, 5f, 40f, "Finishing blast reach in metres.");
            burstWidth = Bind(c, "BackblastRadius", 7f, 1f, 20f, "Finishing blast capsule radius, additionally limited by cone and world geometry.");
            burstAngle = Bind(c, "BackblastHalfAngle", 60f, 20f, 85f, "Finishing blast cone half angle in degrees.");
            cooldown = Bind(c, "Cooldown", 12f, 3f, 60f, "RoR2 cooldown; installed Deadlock base is 22s.");
            dps = Bind(c, "DamagePerSecondCoefficient", 2.4f, .5f, 30f, "Flame damage coefficient per second; 9 means 900% per second.");
            armor = Bind(c, "ArmorReduction", 30f, 0f, 100f, "Armor lost by hit enemies for 7s, non-stacking.");
            range = Bind(c, "Range", 22f, 5f, 40f, "Flame reach in metres; walls block the beam.");
            vent = Bind(c, "HeatVentedPerSecond", 20f, 0f, 60f, "Base heat venting; hitting enemies vents an additional 20 heat per second.");
            lift = Bind(c, "BackblastUpwardLift", 5f, 0f, 30f, "Additional upward velocity for the finishing backblast.");
            force = Bind(c, "BackblastSpeed", 12f, 0f, 60f, "Finishing impulse away from the aim direction, plus upward lift; no self damage.");
            var rev = c.Bind("JettisonFuel", "BalanceRevision", 0, "Internal shipped-default migration; custom values are preserved.");
            if (rev.Value < 27 && force.Value == 28f) force.Value = 12f;
            if (rev.Value < 19)
            {
                if (dps.Value == 4f) dps.Value = 9f;
                if (armor.Value == 15f) armor.Value = 30f;
                rev.Value = 19; c.Save();
            }
            if (rev.Value < 23)
            {
                if (dps.Value == 9f) dps.Value = 2.4f;
                if (burstDamage.Value == 14f) burstDamage.Value = 4f;
                rev.Value = 23; c.Save();
            }
            rev.Value = Math.Max(rev.Value, 27);
            c.Save();
        }
        /// <summary>
        /// The acceptable range attached to each entry limits its value to the given min and max.
        /// </summary>
        static ConfigEntry<float> Bind(ConfigFile c, string key, float value, float min, float max, string text) =>
            c.Bind("JettisonFuel", key, value, new ConfigDescription(text, new AcceptableValueRange<float>(min, max)));
    }

    public static class DannyFuel
    {
        public static BuffDef ArmorDebuff;
        public static Sprite Icon;
        public static int TickHits, Bursts;
        /// <summary>
        /// Tuning is bound first, so the armour value the stat hook reads comes from the config.
        /// </summary>
        public static void Initialize()
        {
            EvriNia.Survivors.Danny.DannyFuelTuning.Initialize(HenryPlugin.instance.Config);
            var t = DannyJetpack.Assets.LoadAsset<Texture2D>("deadpack_thermalmass_psd");
            Icon = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(.5f, .5f));
            ArmorDebuff = Modules.Content.CreateAndAddBuff("DannyFuelScorched", Icon, new Color(1, .3f, .05f), false, true);
            // Every body carrying the debuff has the configured Armor subtracted from its armour,
            // 30 by default.
            RecalculateStatsAPI.GetStatCoefficients += (b, a) =>
            {
                if (b.HasBuff(ArmorDebuff)) a.armorAdd -= EvriNia.Survivors.Danny.DannyFuelTuning.Armor;
            };
            NetworkingAPI.RegisterMessageType<DannyFuelCoolingMessage>();
        }
        /// <summary>
        /// Returns the first world hit within range, or the point at full range if nothing is hit.
        /// </summary>
        public static Vector3 EndPoint(Ray ray, float range) =>
            Physics.Raycast(ray, out var h, range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? h.point : ray.origin + ray.direction * range;
        /// <summary>
        /// Does nothing and returns 0 unless on the server with a living owner. It gathers
        /// hurtboxes in a capsule from the ray origin to the end point, radius 1.375 normally or
        /// BurstWidth for a burst. Distinct reduces them to health components, so a body with
        /// several hurtboxes is hit once per call. Targets on the owner's team, and targets a wall
        /// hides from the origin, are skipped. It returns the number of bodies damaged.
        /// </summary>
        public static int Damage(CharacterBody owner, Ray ray, bool burst)
        {
            if (!NetworkServer.active || !owner || !owner.healthComponent.alive) return 0;
            var end = EndPoint(ray, burst ? DannyFuelTuning.BurstRange : DannyFuelTuning.Range);
            float r = burst ? DannyFuelTuning.BurstWidth : 1.375f;
            int hits = 0;
            foreach (var hc in Physics.OverlapCapsule(ray.origin, end, r, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)
                .Select(c => c.GetComponent<HurtBox>()).Where(h => h && h.healthComponent && h.healthComponent.alive).Select(h => h.healthComponent).Distinct())
            {
                var hit = hc.body;
                if (!hit || !hit.teamComponent || hit.teamComponent.teamIndex == owner.teamComponent.teamIndex) continue;
                var d = hit.corePosition - ray.origin;
                // In a burst, targets outside the cone are skipped. With the default 60° half
                // angle, cos is 0.5, so a target whose direction has a dot product with the aim
                // below 0.5 is ignored.
                if (burst && Vector3.Dot(d.normalized, ray.direction) < Mathf.Cos(DannyFuelTuning.BurstAngle * Mathf.Deg2Rad)) continue;
                if (Physics.Raycast(ray.origin, d.normalized, d.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                // Each hit applies the debuff for 7 s.
                hit.AddTimedBuff(ArmorDebuff, 7f);
                var info = new DamageInfo
                {
                    attacker = owner.gameObject,
                    inflictor = owner.gameObject,
                    position = hit.corePosition,
                    damage = owner.damage * (burst ? DannyFuelTuning.BurstDamage : DannyFuelTuning.Dps * .1f),
                    crit = owner.RollCrit(),
                    procCoefficient = burst ? .5f : .15f,
                    force = burst ? ray.direction * 600 : Vector3.zero,
                    damageType = DamageType.Generic
                };
                hc.TakeDamage(info);
                GlobalEventManager.instance.OnHitEnemy(info, hc.gameObject);
                GlobalEventManager.instance.OnHitAll(info, hc.gameObject);
                hits++;
            }
            // One Kind 0 message is sent per tick that hits anything, whatever the hit count. At
            // 10 ticks per second that vents 20 heat per second on the owner's client.
            if (!burst && hits > 0)
            {
                TickHits += hits;
                new DannyFuelCoolingMessage { Owner = owner.GetComponent<NetworkIdentity>().netId }.Send(NetworkDestination.Clients);
            }
            // Every burst is counted, but the hit-sound message (Kind 1) is sent only if something
            // was hit.
            if (burst)
            {
                Bursts += 1;
                if (hits > 0)
                    new DannyFuelCoolingMessage { Owner = owner.GetComponent<NetworkIdentity>().netId, Kind = 1 }.Send(NetworkDestination.Clients);
            }
            return hits;
        }
    }

    public class DannyFuelChannel : BaseSkillState
    {
        DannyJetpack jet;
        DannyBodyDriver driver;
        DannyFuelBeam beam;
        uint loop;
        float nextTick;
        public override void OnEnter()
        {
            base.OnEnter();
            DannyVoice.Action(gameObject, 2);
            jet = GetComponent<DannyJetpack>();
            driver = GetComponent<DannyBodyDriver>();
            // The returned cue handle is kept so OnExit can stop the loop.
            if (jet) { jet.PlayOneShot("deadpack_thrower_start_01"); loop = jet.PlayCue("deadpack_thrower_start_point_lp_01"); }
            if (driver && driver.Rig) driver.Rig.Fuel(true);
            beam = new GameObject("Danny Jettison Flame").AddComponent<DannyFuelBeam>();
            beam.Owner = characterBody;
            // The aim timer covers the longest possible channel plus one second.
            characterBody.SetAimTimer(DannyFuelTuning.Duration + 1);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            Ray r = GetAimRay();
            if (beam) beam.Place(r, false);
            // Heat is vented at the configured per-second rate, scaled by the step, and only on
            // the authority.
            if (isAuthority && jet) jet.Heat.Vent(DannyFuelTuning.Vent * Time.fixedDeltaTime);
            // nextTick starts at 0, so the first damage tick lands on the first step, then one
            // every 0.1 s.
            if (NetworkServer.active && fixedAge >= nextTick) { nextTick = fixedAge + .1f; DannyFuel.Damage(characterBody, r, false); }
            if (isAuthority)
            {
                // In toggle mode a fresh press ends the channel; otherwise letting go does.
                // Release is ignored for the first 0.5 s, so the press that started the skill
                // cannot end it at once.
                bool release = DannyFuelTuning.Toggle ? inputBank.skill3.justPressed : !inputBank.skill3.down;
                if (fixedAge >= DannyFuelTuning.Duration || (fixedAge >= .5f && release))
                    outer.SetNextState(new DannyFuelBurst { Direction = r.direction });
            }
        }
        public override void OnExit()
        {
            if (jet) { jet.StopCue(loop); jet.PlayOneShot("deadpack_thrower_end_01"); }
            if (driver && driver.Rig) driver.Rig.Fuel(false);
            // Destroying the beam object also runs the beam's OnDestroy, which destroys its
            // materials.
            if (beam) UnityEngine.Object.Destroy(beam.gameObject);
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    public class DannyFuelBurst : BaseSkillState
    {
        public Vector3 Direction;
        DannyFuelBeam beam;
        public override void OnEnter()
        {
            base.OnEnter();
            // A near-zero Direction, for example one never set, falls back to the character's
            // facing.
            Direction = Direction.sqrMagnitude > .1f ? Direction.normalized : characterDirection.forward;
            var jet = GetComponent<DannyJetpack>();
            if (jet)
            {
                jet.PlayOneShot("deadpack_thrower_burst_explo_01");
                jet.PlayOneShot("deadpack_flamethrower_burst_backflip_01");
            }
            if (NetworkServer.active) DannyFuel.Damage(characterBody, new Ray(inputBank.aimOrigin, Direction), true);
            if (isAuthority)
            {
                var driver = GetComponent<DannyBodyDriver>();
                // Pushes away from the aim and adds lift. With defaults of 12 and 5, aiming
                // straight down gives 17 upward, and aiming level gives 12 backward plus 5 up.
                if (driver) driver.ApplyExternalImpulse(-Direction * DannyFuelTuning.Force + Vector3.up * DannyFuelTuning.Lift);
            }
            beam = new GameObject("Danny Fuel Backblast").AddComponent<DannyFuelBeam>();
            beam.Owner = characterBody;
            // Placed once in burst mode, so the beam emits its 70-particle volley once and then
            // stays fixed.
            beam.Place(new Ray(inputBank.aimOrigin, Direction), true);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= .35f) outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            if (beam) UnityEngine.Object.Destroy(beam.gameObject);
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
        /// <summary>
        /// Direction is written after the base data so every copy of the state can read it back in
        /// the same order.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(Direction); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); Direction = r.ReadVector3(); }
    }
}

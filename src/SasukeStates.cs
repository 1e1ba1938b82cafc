/*
 * Entity states behind the three skills. Fireball plays a cast pose, releases one projectile
 * partway through and then returns to the main state, with all of its timing scaled by attack
 * speed. Chidori runs as a chain: ChidoriCharge builds a 0-to-1 charge while the utility key is
 * held. ChidoriCarry keeps that charge and sweeps the body's path for a target, ChidoriStrike
 * deals a single blast, and ChidoriRecovery closes the chain. Damage and spawning run on the
 * server, while the authority makes the state changes.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia {
    public abstract class SasukeState : BaseSkillState {
        protected SasukeVisual visual;
        protected SasukeEffects fx;
        public override void OnEnter() { base.OnEnter(); visual = SasukeVisual.Find(characterBody); fx = GetComponent<SasukeEffects>(); }
        public override void FixedUpdate() {
            base.FixedUpdate();
            // While any Chidori state runs and the cooldown-at-end option is on, the utility's
            // recharge stopwatch is held at zero. The cooldown therefore only starts counting once
            // the chain has ended.
            if (SasukeTuning.CooldownAtEnd.Value && (this is ChidoriCharge || this is ChidoriCarry || this is ChidoriStrike || this is ChidoriRecovery) && skillLocator.utility)
                skillLocator.utility.rechargeStopwatch = 0f;
        }
        protected void Pose(string name, float duration, float speed = 1f, bool restart = false) { if (visual) visual.Play(name, speed, duration, restart); }
        public override void OnExit() { if (visual) visual.lockUntil = 0; base.OnExit(); }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }

    public class Fireball : SasukeState {
        float speed, duration; bool fired, airPose;
        public override void OnExit() { GetComponent<SasukeAudio>()?.StopFire(); base.OnExit(); }
        public override void OnEnter() {
            base.OnEnter();
            // Attack speed is floored at 0.1 to keep the divisions finite. At speed 1 the cast
            // lasts 1.8 s and releases at 20/15, about 1.33 s; at speed 2 these become 0.9 s and
            // about 0.67 s.
            speed = Mathf.Max(.1f, attackSpeedStat); duration = 1.8f / speed;
            airPose = !characterMotor.isGrounded;
            Pose(airPose ? "Fireball_AirCast" : "Fireball_Cast", duration, speed, true);
            characterBody.SetAimTimer(duration + 1);
            GetComponent<SasukeAudio>()?.StartFire(speed);
        }
        public override void FixedUpdate() {
            base.FixedUpdate();
            // The flag is true while airborne. When it flips mid-cast, the pose switches between
            // the ground and air versions. The new clip's time is set to fixedAge times speed so
            // the clip continues from the same point instead of restarting, and the lookup adds
            // the CML2_ prefix when CML2Controller is active.
            bool grounded = !characterMotor.isGrounded;
            if (grounded != airPose) {
                airPose = grounded;
                var n = airPose ? "Fireball_AirCast" : "Fireball_Cast";
                if (visual) {
                    var name = CML2Controller.Active(characterBody) ? "CML2_" + n : n;
                    if (visual.player[name]) visual.player[name].time = fixedAge * speed;
                    Pose(n, Mathf.Max(.02f, duration - fixedAge), speed);
                }
            }
            if (!fired && fixedAge >= 20f / 15f / speed) {
                fired = true;
                GetComponent<SasukeAudio>()?.ReleaseFire(speed);
                if (NetworkServer.active) {
                    var ray = GetAimRay();
                    var head = visual ? visual.Bone("head") : null;
                    // The projectile spawns at the head bone, nudged along the aim, when that bone
                    // exists. The linecast from the aim origin and the short sphere cast forward
                    // pull the spawn back out of any world geometry in between.
                    Vector3 origin = head ? head.position + ray.direction * 0.12f : ray.origin;
                    Vector3 spawn = origin;
                    RaycastHit mouth;
                    if (Physics.Linecast(ray.origin, origin, out mouth, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
                        spawn = mouth.point - ray.direction * 0.12f;
                    }
                    if (Physics.SphereCast(spawn, 0.15f, ray.direction, out mouth, 0.4f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        spawn = mouth.point - ray.direction * 0.18f;
                    // Projectile and damage follow the same priority: the CML2 variant over the
                    // curse variant, and the curse variant over the plain one. Damage is body
                    // damage times the fire coefficient times the chosen variant's multiplier.
                    bool curse = characterBody.HasBuff(SasukeKit.curse), c = CML2Controller.Active(characterBody);
                    ProjectileManager.instance.FireProjectile(
                        c ? CML2Fire.projectile : curse ? SasukeKit.largeFire : SasukeKit.fire,
                        spawn, Util.QuaternionSafeLookRotation(ray.direction),
                        gameObject, characterBody.damage * SasukeTuning.FireDamage.Value * (c ? CML2Tuning.FireDamage.Value : curse ? SasukeTuning.CurseFireDamage.Value : 1), 0f,
                        RollCrit(), DamageColorIndex.Default);
                    Log.Info("Sasuke Fireball release");
                }
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }

    public class ChidoriCharge : SasukeState {
        string chargePose;
        /// <summary>
        /// Chooses the pose from the state's age: signs for the first 1.4 s, then a hold that
        /// cycles every 1.2 s. When the clip in use changes, its time is aligned to the age; for
        /// example, at fixedAge 3.0 the hold clip starts at (3.0 - 1.4) % 1.2 = 0.4.
        /// </summary>
        void ChargePresentation() {
            var name = CML2Controller.Active(characterBody) && !characterMotor.isGrounded
                ? (fixedAge < 1.4f ? "CML2_Chidori_AirSignsCharge" : "CML2_Chidori_AirChargingHold")
                : fixedAge < 1.4f ? "Chidori_SignsCharge" : "Chidori_ChargingHold";
            var actual = CML2Controller.Active(characterBody) && !name.StartsWith("CML2_") ? "CML2_" + name : name;
            bool changed = actual != chargePose || (visual && visual.current != actual);
            chargePose = actual;
            Pose(name, fixedAge < 1.4f ? Mathf.Max(.02f, 1.4f - fixedAge) : .1f);
            if (changed && visual && visual.player[actual])
                visual.player[actual].time = fixedAge < 1.4f ? fixedAge : (fixedAge - 1.4f) % 1.2f;
        }
        public override void OnEnter() {
            base.OnEnter();
            ChargePresentation();
            GetComponent<SasukeAudio>()?.BeginCharge();
        }
        public override void FixedUpdate() {
            base.FixedUpdate();
            // Charge rises linearly to 1 over the configured seconds. Releasing the key passes the
            // current value on to ChidoriCarry.
            float c = Mathf.Clamp01(fixedAge / SasukeTuning.ChargeSeconds.Value);
            if (fx) fx.SetCharge(c, true);
            GetComponent<SasukeAudio>()?.Sustain();
            ChargePresentation();
            if (isAuthority && !inputBank.skill3.down) outer.SetNextState(new ChidoriCarry { charge = c });
        }
        public override void OnExit() { if (fx) fx.SetCharge(0, false); base.OnExit(); }
    }

    public class ChidoriCarry : SasukeState {
        public float charge; bool released; Vector3 previous;
        public override void OnEnter() {
            base.OnEnter();
            // released records whether the key was already up on entry. A new press only counts
            // after a release, so the key still held from charging cannot end the carry.
            charge = Mathf.Clamp01(charge); released = !inputBank.skill3.down; previous = characterBody.corePosition;
            if (NetworkServer.active) characterBody.AddBuff(SasukeKit.carry);
            Pose(!characterMotor.isGrounded ? "Chidori_AirCarry" : new Vector2(characterMotor.velocity.x, characterMotor.velocity.z).sqrMagnitude > 1 ? "Chidori_ChargedRun" : "Chidori_ChargedHold", .1f, 1, true);
        }
        /// <summary>
        /// Returns the accepted hurt box nearest the sweep's start, or null when none qualifies.
        /// Each box is projected onto the segment and clamped, so a box halfway along a 4 m sweep
        /// uses the midpoint. A box is skipped when world geometry lies between it and that point,
        /// or between it and the body's core.
        /// </summary>
        public static HurtBox Sweep(CharacterBody body, Vector3 from, Vector3 to, float radius) {
            var hits = Physics.OverlapCapsule(from, to, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            HurtBox best = null; float bestDistance = float.MaxValue;
            foreach (var h in hits) {
                var box = h.GetComponent<HurtBox>();
                if (!SasukeCombat.AttackTarget(box, body)) continue;
                var position = from; var span = to - from;
                if (span.sqrMagnitude > .0001f) position += span * Mathf.Clamp01(Vector3.Dot(box.transform.position - from, span) / span.sqrMagnitude);
                if (Physics.Linecast(position, box.transform.position, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ||
                    Physics.Linecast(body.corePosition, box.transform.position, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                float distance = (box.transform.position - from).sqrMagnitude;
                if (distance < bestDistance) { best = box; bestDistance = distance; }
            }
            return best;
        }
        public override void FixedUpdate() {
            base.FixedUpdate();
            if (fx) fx.SetCharge(charge, true);
            GetComponent<SasukeAudio>()?.Sustain();
            Pose(!characterMotor.isGrounded ? "Chidori_AirCarry" : characterMotor.velocity.sqrMagnitude > 1 ? "Chidori_ChargedRun" : "Chidori_ChargedHold", .1f,
                characterMotor.isGrounded && characterMotor.velocity.sqrMagnitude > 1 ? Mathf.Clamp(characterMotor.velocity.magnitude / 9.2f, .85f, 3.4f) : 1);
            if (!inputBank.skill3.down) released = true;
            // The sweep covers the segment from the last step's point to this one, both 0.35 m
            // ahead along the aim, so fast movement between physics steps cannot skip a target.
            Vector3 now = characterBody.corePosition + inputBank.aimDirection * .35f;
            if (isAuthority) {
                if (released && inputBank.skill3.justPressed) { outer.SetNextState(new ChidoriRecovery()); return; }
                else {
                    var target = Sweep(characterBody, previous, now, SasukeTuning.ChidoriRadius.Value);
                    if (!target && CML2Controller.Active(characterBody)) {
                        // With CML2 active and nothing found, a second sweep runs along the same
                        // path shifted down toward the feet.
                        Vector3 corona = characterBody.footPosition - characterBody.corePosition + Vector3.up * .35f;
                        target = Sweep(characterBody, previous + corona, now + corona, SasukeTuning.ChidoriRadius.Value);
                    }
                    if (target) outer.SetNextState(new ChidoriStrike { charge = charge, point = target.transform.position, hasPoint = true });
                }
            }
            previous = now;
        }
        /// <summary>
        /// The carry buff, and with it its speed bonus, is added on entry and removed on exit, so
        /// it lasts as long as this state.
        /// </summary>
        public override void OnExit() { if (NetworkServer.active) characterBody.RemoveBuff(SasukeKit.carry); if (fx) fx.SetCharge(0, false); base.OnExit(); }
        /// <summary>
        /// Charge travels with the state so every copy uses the same value, and it is clamped again
        /// on read.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(charge); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); charge = Mathf.Clamp01(r.ReadSingle()); }
    }

    public class ChidoriStrike : SasukeState {
        public float charge; public Vector3 point; public bool hasPoint; bool fired; readonly HashSet<HealthComponent> seen = new HashSet<HealthComponent>();
        /// <summary>
        /// A charge of 0.999 or more counts as full, which allows for float error. Only a full
        /// charge under the curse buff gets the empowered radius.
        /// </summary>
        public static float ImpactRadius(float charge, bool curse) {
            return curse && charge >= 0.999f ? SasukeTuning.EmpoweredChidoriBlast.Value : SasukeTuning.ChidoriBlast.Value;
        }
        /// <summary>
        /// When black is set, the radius is the base blast times the CML2 multiplier, times the
        /// full-charge multiplier at full charge. The curse buff plays no part in this case.
        /// </summary>
        public static float EffectiveImpactRadius(float charge, bool curse, bool black) {
            if (!black) return ImpactRadius(charge, curse);
            return SasukeTuning.ChidoriBlast.Value * CML2Tuning.ChidoriRadius.Value
                * (charge >= 0.999f ? CML2Tuning.FullChargeChidoriRadius.Value : 1f);
        }
        /// <summary>
        /// The damage coefficient moves from the minimum to the maximum as charge raised to
        /// ChargePower. With a power of 2, a charge of 0.5 gives a weight of 0.25, a quarter of the
        /// way.
        /// </summary>
        public static float Damage(float c) { return Mathf.Lerp(SasukeTuning.ChidoriMin.Value, SasukeTuning.ChidoriMax.Value, Mathf.Pow(Mathf.Clamp01(c), SasukeTuning.ChargePower.Value)); }
        public override void OnEnter() {
            base.OnEnter();
            Pose("Chidori_LeftStrike", .8f, 1, true);
            GetComponent<SasukeAudio>()?.EndCharge();
            GetComponent<SasukeAudio>()?.ChidoriDeclaration();
            characterBody.SetAimTimer(1);
            // Without a target from the carry, the blast is centred one unit along the aim from
            // the core.
            if (!hasPoint) point = characterBody.corePosition + inputBank.aimDirection;
        }
        public override void FixedUpdate() {
            base.FixedUpdate();
            if (fx) fx.SetCharge(charge, true);
            // The blast happens once, on the first physics step. seen is handed to
            // SasukeCombat.Hit, and its count is logged afterwards as the number of targets. The
            // effect's scale equals the blast radius.
            if (!fired) {
                fired = true;
                if (NetworkServer.active) {
                    bool black = CML2Controller.Active(characterBody);
                    float curseRadius = EffectiveImpactRadius(charge, characterBody.HasBuff(SasukeKit.curse), black);
                    SasukeCombat.Hit(characterBody, point, curseRadius, Damage(charge) * (black ? CML2Tuning.ChidoriDamage.Value : 1),
                        SasukeTuning.ChidoriProc.Value, seen, false);
                    EffectManager.SpawnEffect(black ? CML2Vfx.chidoriImpact
                        : characterBody.HasBuff(SasukeKit.curse) ? SasukeVfx.purpleImpact : SasukeVfx.blueImpact,
                        new EffectData { origin = point, scale = curseRadius }, true);
                    Log.Info("CHIDORI_IMPACT targets=" + seen.Count + " charge=" + charge + " radius=" + curseRadius + " effectScale=" + curseRadius + " coefficient=" + (Damage(charge) * (black ? CML2Tuning.ChidoriDamage.Value : 1)) + " proc=" + SasukeTuning.ChidoriProc.Value + " cml2=" + black + " sharingan=" + characterBody.HasBuff(SasukeKit.curse));
                }
            }
            if (isAuthority && fixedAge >= .8f) outer.SetNextState(new ChidoriRecovery());
        }
        public override void OnExit() { if (fx) fx.SetCharge(0, false); base.OnExit(); }
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(charge); w.Write(point); w.Write(hasPoint); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); charge = Mathf.Clamp01(r.ReadSingle()); point = r.ReadVector3(); hasPoint = r.ReadBoolean(); }
    }

    public class ChidoriRecovery : SasukeState {
        public override void OnEnter() { base.OnEnter(); Pose("Chidori_Recovery", .6f, 1, true); }
        public override void FixedUpdate() { base.FixedUpdate(); if (isAuthority && fixedAge >= .6f) outer.SetNextStateToMain(); }
    }

    public class CurseActivate : BaseSkillState {
        /// <summary>
        /// The buff is added only when absent, so activating while it is still running does not
        /// refresh its duration. The state itself ends after 0.15 s.
        /// </summary>
        public override void OnEnter() { base.OnEnter(); if (NetworkServer.active && !characterBody.HasBuff(SasukeKit.curse)) characterBody.AddTimedBuff(SasukeKit.curse, SasukeTuning.CurseDuration.Value); }
        public override void FixedUpdate() { base.FixedUpdate(); if (isAuthority && fixedAge >= .15f) outer.SetNextStateToMain(); }
    }
}

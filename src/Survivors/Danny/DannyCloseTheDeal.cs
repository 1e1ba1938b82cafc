/*
 * Implements a grab-and-slam ability. The skill state picks targets near a grab point and pins
 * each one to the caster's hands while the caster climbs, flips and dives. On landing it damages
 * the held targets and any other enemies near the landing spot. DannyGrabbedTarget is added to
 * each target on the server. Capture saves whatever it changes on that target and FollowGrip
 * repositions it every physics and render frame. DannyCloseTheDeal runs a timeline keyed on
 * fixedAge, and Release and OnExit undo every capture through PlaceForRelease and Destroy, whose
 * OnDestroy restores the saved state.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Danny
{
    /// <summary>
    /// Components with a lower execution order update first in each frame, so the position
    /// FollowGrip sets is applied after theirs.
    /// </summary>
    [DefaultExecutionOrder(2200)]
    public sealed class DannyGrabbedTarget : MonoBehaviour
    {
        public CharacterBody Owner;
        /// <summary>
        /// Extra offset in the grip frame, added to gripToCore. The first target gets zero and
        /// later targets are spread around it.
        /// </summary>
        public Vector3 Offset;
        private CharacterBody body;
        private CharacterMotor motor;
        private RigidbodyMotor rigidMotor;
        private Rigidbody rigid;
        private Transform leftHand;
        private Transform rightHand;
        private Transform gripFrame;
        /// <summary>
        /// relativeRotation is the target's rotation relative to the grip frame at capture, and
        /// FollowGrip reapplies it each frame. originalRotation is restored on release.
        /// </summary>
        private Quaternion relativeRotation, originalRotation;
        /// <summary>
        /// Vector from the point on the hurtbox nearest the hands to the target's core, stored in
        /// grip-frame local space. This puts the target's surface at the hands rather than its
        /// center.
        /// </summary>
        private Vector3 gripToCore;
        /// <summary>
        /// Holds only the components Capture actually switched off, so OnDestroy never enables
        /// something another system had disabled.
        /// </summary>
        private readonly List<Behaviour> paused = new List<Behaviour>();
        /// <summary>
        /// Holds only the pairs Capture switched off. Pairs that were already ignored stay ignored
        /// after release.
        /// </summary>
        private readonly List<KeyValuePair<Collider, Collider>> ignoredCollisions = new List<KeyValuePair<Collider, Collider>>();
        private ModelLocator locator;
        private Transform model, modelParent;
        private bool autoModel, normalizeModel, kinematic;
        /// <summary>
        /// Records whether the target already ignored fall damage, so OnDestroy clears the flag
        /// only if Capture added it.
        /// </summary>
        private bool fallProtected;
        private float expires;
        /// <summary>
        /// released is set by PlaceForRelease. After that FollowGrip stops and a second teleport is
        /// skipped.
        /// </summary>
        private bool initialized, released;
        private Vector3 originalPosition;

        /// <summary>
        /// Distance from the midpoint of the two hands to the nearest point on the target's main
        /// hurtbox collider. It returns 0 both on contact and when the hands, body, hurtbox or
        /// collider is missing.
        /// </summary>
        public float ContactError
        {
            get
            {
                if (!leftHand || !rightHand || !body || !body.mainHurtBox) return 0f;
                var point = (leftHand.position + rightHand.position) * 0.5f;
                var collider = body.mainHurtBox.GetComponent<Collider>();
                return collider ? Vector3.Distance(point, collider.ClosestPoint(point)) : 0f;
            }
        }

        /// <summary>
        /// Must run once, right after AddComponent. Until it sets initialized, FollowGrip destroys
        /// the component on its first tick. It requires a CharacterBody on this object and a
        /// DannyBodyDriver on the owner, both of which it dereferences.
        /// </summary>
        public void Capture(CharacterBody owner, Vector3 offset)
        {
            Owner = owner; Offset = offset;
            body = GetComponent<CharacterBody>(); motor = GetComponent<CharacterMotor>(); rigidMotor = GetComponent<RigidbodyMotor>(); rigid = GetComponent<Rigidbody>();
            originalPosition = body.footPosition; originalRotation = transform.rotation;
            locator = GetComponent<ModelLocator>();
            if (locator && locator.modelTransform)
            {
                model = locator.modelTransform; modelParent = model.parent;
                autoModel = locator.autoUpdateModelTransform; normalizeModel = locator.normalizeToFloor;
                // Takes the model out of the locator's control and parents it to the body, so it
                // moves rigidly with the teleported transform. OnDestroy restores both flags and
                // the old parent.
                locator.autoUpdateModelTransform = false; locator.normalizeToFloor = false;
                model.SetParent(transform, worldPositionStays: true);
            }
            var rig = owner.GetComponent<DannyBodyDriver>().Rig;
            if (rig)
            {
                var rigTransforms = rig.GetComponentsInChildren<Transform>();
                leftHand = System.Linq.Enumerable.FirstOrDefault(rigTransforms, t => t.name == "hand_L");
                rightHand = System.Linq.Enumerable.FirstOrDefault(rigTransforms, t => t.name == "hand_R");
                gripFrame = System.Linq.Enumerable.FirstOrDefault(rigTransforms, t => t.name == "root_motion");
            }
            // Without the rig's root_motion bone, the owner's own transform serves as the grip
            // frame.
            Transform frame = gripFrame ? gripFrame : owner.transform;
            relativeRotation = Quaternion.Inverse(frame.rotation) * transform.rotation;
            // Uses the midpoint of the hands, or a point 0.5 units ahead of the owner's core when
            // either hand bone is missing.
            var entrySource = leftHand && rightHand ? (leftHand.position + rightHand.position) * 0.5f : owner.corePosition + owner.transform.forward * 0.5f;
            var entryCollider = body.mainHurtBox ? body.mainHurtBox.GetComponent<Collider>() : null;
            var entryPoint = entryCollider ? entryCollider.ClosestPoint(entrySource) : body.corePosition;
            // Clamps the length to at least 0.3 and otherwise to the body radius. For example, a
            // 2-unit offset on a radius-1 body becomes 1. It is stored through the inverse frame
            // rotation so FollowGrip can rotate it back with the frame.
            gripToCore = Quaternion.Inverse(frame.rotation) * Vector3.ClampMagnitude(body.corePosition - entryPoint, Mathf.Max(0.3f, body.radius));
            expires = Time.time + 9f;
            fallProtected = (body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0;
            body.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            // Pauses the target's AI, its state machines and both motor components. Pause skips
            // null and already-disabled components.
            if (body.master)
                foreach (var ai in body.master.GetComponents<RoR2.CharacterAI.BaseAI>()) Pause(ai);
            foreach (var sm in GetComponents<EntityStateMachine>()) Pause(sm);
            Pause(motor); if (motor) Pause(motor.Motor); Pause(rigidMotor);
            // Makes the rigidbody kinematic so physics does not push back against the positions
            // FollowGrip writes.
            if (rigid) { kinematic = rigid.isKinematic; rigid.isKinematic = true; }
            // Checks every solid owner collider against every solid target collider, which costs
            // owner count times target count pairs. Only pairs not already ignored are switched
            // off and recorded.
            foreach (var a in owner.GetComponentsInChildren<Collider>())
                foreach (var b in GetComponentsInChildren<Collider>())
                    if (a && b && !a.isTrigger && !b.isTrigger && !Physics.GetIgnoreCollision(a, b))
                    {
                        Physics.IgnoreCollision(a, b, true);
                        ignoredCollisions.Add(new KeyValuePair<Collider, Collider>(a, b));
                    }
            initialized = true;
            // Static counter of captures, incremented once per successful Capture.
            DannyUltimate.Grabs++;
        }

        private void Pause(Behaviour component)
        {
            if (component && component.enabled) { paused.Add(component); component.enabled = false; }
        }
        /// <summary>
        /// FollowGrip runs at both the physics step and the render step, so the target tracks the
        /// animated hands in each.
        /// </summary>
        private void FixedUpdate() { FollowGrip(); }
        private void LateUpdate() { FollowGrip(); }

        private void FollowGrip()
        {
            // Only the server moves captured targets. Clients receive the result through normal
            // body sync.
            if (!NetworkServer.active || released) return;
            // Destroy triggers OnDestroy, which restores the target. This is how a dead owner, a
            // dead target or the 9-second timeout ends the grab.
            if (!initialized || !Owner || !Owner.healthComponent.alive || !body || !body.healthComponent.alive || Time.time >= expires)
            {
                Destroy(this);
                return;
            }
            Transform frame = gripFrame ? gripFrame : Owner.transform;
            var source = leftHand && rightHand ? (leftHand.position + rightHand.position) * 0.5f : Owner.corePosition + Owner.transform.forward * 0.5f;
            var targetRotation = frame.rotation * relativeRotation;
            if (motor) motor.Motor.SetRotation(targetRotation, true);
            else transform.rotation = targetRotation;
            // World-space goal for the target's core: the grip source plus the stored core offset
            // and per-target offset, rotated into the current frame.
            var target = source + frame.rotation * (gripToCore + Offset);
            var requested = target - body.corePosition;
            // Sweeps from the core toward the goal, skipping moves shorter than about 0.03 units.
            // The sweep radius is 0.3 × radius clamped to 0.2–0.8, so radius 1 gives 0.3 and
            // radius 5 gives 0.8. On a world hit the target stops 0.1 short of the hit, never
            // behind its start.
            if (requested.sqrMagnitude > 0.001f && Physics.SphereCast(body.corePosition, Mathf.Min(0.8f, Mathf.Max(0.2f, body.radius * 0.3f)), requested.normalized, out var hit, requested.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                target = body.corePosition + requested.normalized * Mathf.Max(0f, hit.distance - 0.1f);
            // Converts the core goal into a transform position by keeping the current offset
            // between the transform and the core.
            var desired = body.transform.position + (target - body.corePosition);
            if (motor)
            {
                // Zeroes the stored velocity so it does not carry over once the motor is
                // re-enabled.
                motor.velocity = Vector3.zero;
                motor.Motor.SetPosition(desired, true);
            }
            else if (rigid) rigid.position = desired;
            else body.transform.position = desired;
        }

        /// <summary>
        /// Teleports first, then restores the model parent, locator flags, kinematic flag,
        /// fall-damage flag, collisions and paused components.
        /// </summary>
        private void OnDestroy()
        {
            if (!initialized) return;
            PlaceForRelease();
            if (model) model.SetParent(modelParent, worldPositionStays: true);
            if (locator) { locator.autoUpdateModelTransform = autoModel; locator.normalizeToFloor = normalizeModel; }
            if (rigid) rigid.isKinematic = kinematic;
            if (body && !fallProtected) body.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
            foreach (var pair in ignoredCollisions)
                if (pair.Key && pair.Value) Physics.IgnoreCollision(pair.Key, pair.Value, false);
            foreach (var component in paused)
                if (component) component.enabled = true;
            if (motor)
            {
                motor.velocity = Vector3.zero;
                // Keeps the motor from snapping back to the ground for 0.1 seconds after release.
                motor.Motor.ForceUnground(0.1f);
            }
        }

        /// <summary>
        /// Runs at most once, on the server, and only for a living target. It restores the original
        /// rotation, then teleports to a safe spot near the owner's feet, or near the capture
        /// position if the owner is gone.
        /// </summary>
        public void PlaceForRelease()
        {
            if (released || !NetworkServer.active || !body || !body.healthComponent.alive) return;
            released = true;
            if (motor) motor.Motor.SetRotation(originalRotation, true);
            else transform.rotation = originalRotation;
            // Without scene or director instances the target keeps its current position, though
            // released is already set.
            if (!SceneInfo.instance || !DirectorCore.instance) return;
            // The instance ID is cast through uint so a negative ID becomes a 32-bit seed instead
            // of a sign-extended 64-bit one. This gives each target a fixed seed.
            var destination = TeleportHelper.FindSafeTeleportDestination(Owner ? Owner.footPosition : originalPosition, body, new Xoroshiro128Plus((ulong)(uint)body.GetInstanceID()));
            TeleportHelper.TeleportBody(body, destination ?? originalPosition);
        }
    }

    /// <summary>
    /// Timeline by fixedAge: phase 1 grab until 0.42 s, phase 2 rise until 1.02 s, phase 3 flip
    /// until 1.34 s, phase 4 dive until Impact, then phase 5.
    /// </summary>
    public sealed class DannyCloseTheDeal : BaseSkillState
    {
        public Vector3 GrabPoint;
        public bool HasGrabPoint;
        /// <summary>
        /// Grab components this state added, which exist on the server only.
        /// </summary>
        private readonly List<DannyGrabbedTarget> captured = new List<DannyGrabbedTarget>();
        private Vector3 entryVelocity;
        private bool bounceOnExit, landedAtImpact;
        private DannyBodyDriver driver; private DannyJetpack jet; private EntityStateMachine weapon;
        private float gravity; private bool hadFall, selected, descending;
        /// <summary>
        /// A negative value means Impact has not happened yet. Impact sets it to the fixedAge of
        /// landing.
        /// </summary>
        private float impactAge = -1f;
        private const float GrabEnd = .42f, UpEnd = 1.02f, FlipEnd = 1.34f;

        public override void OnEnter()
        {
            base.OnEnter();
            DannyVoice.Action(gameObject, 4);
            driver = GetComponent<DannyBodyDriver>(); jet = GetComponent<DannyJetpack>(); entryVelocity = characterMotor.velocity;
            // Uses the point chosen by the aim state if there is one, otherwise the current aim.
            // It is then marked set so serialization carries it.
            if (!HasGrabPoint) GrabPoint = DannyUltimate.GrabCenter(characterBody, inputBank.aimDirection);
            HasGrabPoint = true;
            weapon = System.Linq.Enumerable.FirstOrDefault(gameObject.GetComponents<EntityStateMachine>(), m => m.customName == "Weapon");
            // Parks the weapon machine in a state only death can interrupt, which blocks weapon
            // skills during the ultimate. OnExit frees it only if it is still in that state.
            if (weapon) weapon.SetNextState(new DannyUltimateWeaponLock());
            if (driver) driver.Ultimating = true;
            if (jet) jet.SuspendForUltimate();
            // The saved gravity is restored in OnExit. With gravity at zero, each phase below
            // controls vertical motion purely by setting velocity.
            gravity = characterMotor.gravityScale; characterMotor.gravityScale = 0f;
            hadFall = (characterBody.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0;
            characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            if (jet) jet.PlayOneShot("deadpack_ult_cast_01");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Targets are selected once, 0.12 s in, and only the server attaches grab components.
            if (!selected && fixedAge >= 0.12f)
            {
                selected = true;
                if (NetworkServer.active)
                {
                    int index = 0;
                    foreach (var target in DannyUltimate.SelectTargets(characterBody, GrabPoint))
                    {
                        var grab = target.gameObject.AddComponent<DannyGrabbedTarget>();
                        float angle = index * 2.39996f;
                        // Each later target is offset by index × 2.39996 rad. Index 1, for
                        // example, gives about (0.24, −0.15, 0.12).
                        grab.Capture(characterBody, index == 0 ? Vector3.zero : new Vector3(Mathf.Sin(angle) * .35f, Mathf.Cos(angle) * .2f, .12f));
                        captured.Add(grab);
                        index++;
                    }
                }
                if (jet) jet.PlayOneShot("deadpack_ult_go_up_01");
            }
            // Phase 4 lasts from 1.34 s until Impact sets impactAge. Phase 5 is the short window
            // before exit.
            int phase = fixedAge < GrabEnd ? 1 : fixedAge < UpEnd ? 2 : fixedAge < FlipEnd ? 3 : impactAge < 0f ? 4 : 5;
            if (driver) driver.UltimateDescending = phase == 4;
            if (driver && driver.Rig) driver.Rig.Ultimate(phase);
            // The authority copy writes velocity until impact, and the motor's sync carries it to
            // other copies.
            if (isAuthority && impactAge < 0f)
            {
                characterMotor.moveDirection = Vector3.zero;
                if (phase == 1) characterMotor.velocity = Vector3.zero;
                else if (phase == 3) characterMotor.velocity = Vector3.up * Mathf.Lerp(6f, -18f, (fixedAge - UpEnd) / (FlipEnd - UpEnd));
                else if (phase == 2)
                {
                    characterMotor.Motor.ForceUnground(.15f);
                    // Phase 2 lasts 1.02 − 0.42 = 0.6 s, so this speed climbs Height in that time
                    // unless something blocks it.
                    characterMotor.velocity = Vector3.up * (DannyUltimate.Height / .6f);
                    // Stops the climb when world geometry lies within 2 units overhead.
                    if (Physics.SphereCast(characterBody.corePosition, .6f, Vector3.up, out _, 2f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        characterMotor.velocity = Vector3.zero;
                }
                else
                {
                    if (!descending) { descending = true; if (jet) jet.PlayOneShot("deadpack_ult_go_down_01"); }
                    characterMotor.velocity = Vector3.down * 115f;
                    // Impact triggers on touching ground, or after 7 s so the state cannot dive
                    // forever.
                    if (characterMotor.isGrounded || fixedAge > 7f) Impact();
                }
            }
            // Non-authority copies detect landing from synced state too, so a server that is not
            // the authority still runs Impact's damage.
            if (!isAuthority && phase == 4 && (characterMotor.isGrounded || fixedAge > 7f)) Impact();
            // Exits 0.06 s after impact. The bounce is kept only if the landing was grounded
            // rather than a timeout.
            if (isAuthority && impactAge >= 0f && fixedAge - impactAge > .06f)
            {
                bounceOnExit = landedAtImpact;
                outer.SetNextStateToMain();
            }
        }

        /// <summary>
        /// Runs once per state, guarded by impactAge. The sound and dive pulse play on every copy,
        /// while damage is server-only.
        /// </summary>
        private void Impact()
        {
            if (impactAge >= 0f) return;
            impactAge = fixedAge; landedAtImpact = characterMotor && characterMotor.isGrounded;
            if (jet) jet.PlayOneShot("deadpack_ult_impact_01");
            DannyDivePulse.Spawn(characterBody.footPosition, 100f, DannyUltimate.Radius);
            if (!NetworkServer.active) return;
            // Starts from the held targets and skips any destroyed grab. The HashSet ensures each
            // health component is hit once even if it is both held and in range.
            var entered = new HashSet<HealthComponent>(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(captured, c => c), c => c.GetComponent<HealthComponent>()));
            foreach (var collider in Physics.OverlapSphere(characterBody.footPosition, DannyUltimate.Radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var hurtBox = collider.GetComponent<HurtBox>();
                // Adds enemies of another team whose core has no world geometry between it and the
                // caster's core.
                if (hurtBox && hurtBox.healthComponent && hurtBox.healthComponent.body && hurtBox.healthComponent.body.teamComponent.teamIndex != GetTeam()
                    && !Physics.Linecast(characterBody.corePosition, hurtBox.healthComponent.body.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    entered.Add(hurtBox.healthComponent);
            }
            // Targets are teleported and restored before damage is dealt.
            Release();
            foreach (var health in entered)
                DannyUltimate.Hit(characterBody, health);
            DannyUltimate.Slams++;
        }

        private void Release()
        {
            // Marking released first makes the PlaceForRelease call inside OnDestroy return early.
            // Clearing the list makes a second Release a no-op.
            foreach (var grab in captured)
                if (grab) { grab.PlaceForRelease(); Destroy(grab); }
            captured.Clear();
        }

        public override void OnExit()
        {
            // Also covers exits without an impact, such as a death interrupt, so targets are never
            // left pinned.
            Release();
            if (driver)
            {
                driver.Ultimating = false; driver.UltimateDescending = false;
                if (driver.Rig) driver.Rig.Ultimate(0);
            }
            if (weapon && weapon.state is DannyUltimateWeaponLock) weapon.SetNextStateToMain();
            if (characterMotor) characterMotor.gravityScale = gravity;
            if (characterBody && !hadFall) characterBody.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
            // The bounce launch runs only on authority, for a living caster, and only after a
            // grounded impact.
            if (bounceOnExit && isAuthority && characterBody.healthComponent.alive)
            {
                var recovery = GetComponent<DannySlamRecovery>();
                if (recovery) recovery.Launch(DannySlamRecovery.BounceVelocity(inputBank.aimDirection, characterDirection.forward, entryVelocity));
            }
            base.OnExit();
        }

        /// <summary>
        /// The write order must match the read order in OnDeserialize. Both carry the grab point so
        /// remote copies use the same center.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(GrabPoint); w.Write(HasGrabPoint); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); GrabPoint = r.ReadVector3(); HasGrabPoint = r.ReadBoolean(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    public sealed class DannyUltimateWeaponLock : BaseState { public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death; }
}

/*
 * Damps the animated swing of arm, torso and leg bones toward a rest pose sampled from the
 * controller's Idle or RestIdle clip, running in LateUpdate at order 25000. Awake resolves the
 * bone chains by name. ApplyMotion re-caches rest rotations whenever the runtime controller
 * changes, and eases per-chain factors toward targets set by airborne state or grounded speed.
 * Chains covered by active override layers are lifted back toward full animation, and ScaleChain
 * then scales each bone's rotation away from rest by its factor. No bones are touched while the
 * Body state machine is in SpawnTeleporterState or before rest poses are cached.
 */
using System;
using EntityStates;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    [DefaultExecutionOrder(25000)]
    public class InvokerLocomotionFix : MonoBehaviour
    {
        /// <summary>
        /// Entries stay null where a bone name is not found; every consumer skips null entries.
        /// </summary>
        private Transform[] leftArm, rightArm, torso, legs;
        /// <summary>
        /// Each rest array parallels its chain, index for index.
        /// </summary>
        private Quaternion[] leftArmRest, rightArmRest, torsoRest, legsRest;
        private CharacterMotor motor;
        private CharacterBody body;
        private Animator animator;
        private bool cached, cacheAttempted;
        /// <summary>
        /// Components are per chain: x left arm, y right arm, z torso, w legs; 1 keeps the full
        /// animated rotation.
        /// </summary>
        private Vector4 motionScales = Vector4.one;
        private RuntimeAnimatorController restController;
        /// <summary>
        /// An index of -1 means the controller lacks that layer, and GetOverrideWeight then reports
        /// 0.
        /// </summary>
        private int leftArmLayer = -1, gestureLayer = -1, fullBodyLayer = -1;
        private EntityStateMachine[] stateMachines;
        private static readonly int EmptyState = Animator.StringToHash("Empty");
        private static readonly int BufferEmptyState = Animator.StringToHash("BufferEmpty");

        private void Awake()
        {
            animator = GetComponent<Animator>();
            Transform armature = animator ? animator.transform : transform;
            leftArm = FindChain(armature, "upper_arm.l", "lower_arm.l", "hand.l");
            rightArm = FindChain(armature, "upper_arm.r", "lower_arm.r", "hand.r");
            torso = FindChain(armature, "base", "stomach", "chest");
            legs = FindChain(
                armature, "thigh.l", "calf.l", "foot.l", "thigh.r", "calf.r", "foot.r");
            leftArmRest = new Quaternion[leftArm.Length];
            rightArmRest = new Quaternion[rightArm.Length];
            torsoRest = new Quaternion[torso.Length];
            legsRest = new Quaternion[legs.Length];
            motor = GetComponentInParent<CharacterMotor>();
            body = GetComponentInParent<CharacterBody>();
            if (body) stateMachines = body.GetComponents<EntityStateMachine>();
            Log.Info("Invoker locomotion bones arms="
                + Count(leftArm) + "/" + Count(rightArm) + " torso=" + Count(torso)
                + " legs=" + Count(legs));
        }

        private static int Count(Transform[] bones)
        {
            int count = 0;
            for (int i = 0; i < bones.Length; i++) if (bones[i]) count++;
            return count;
        }

        /// <summary>
        /// Snapshot of one transform's local state, used to undo the pose written by sampling the
        /// Idle clip.
        /// </summary>
        private struct LocalPose
        {
            private readonly Vector3 position;
            private readonly Quaternion rotation;
            private readonly Vector3 scale;

            public LocalPose(Transform bone)
            {
                position = bone.localPosition;
                rotation = bone.localRotation;
                scale = bone.localScale;
            }

            public void Restore(Transform bone)
            {
                if (!bone) return;
                bone.localPosition = position;
                bone.localRotation = rotation;
                bone.localScale = scale;
            }
        }

        private void LateUpdate()
        {
            ApplyMotion(Time.deltaTime);
        }

        private void ApplyMotion(float deltaTime)
        {
            // The parent components are looked up again each frame until found.
            if (!motor) motor = GetComponentInParent<CharacterMotor>();
            if (!body)
            {
                body = GetComponentInParent<CharacterBody>();
                if (body) stateMachines = body.GetComponents<EntityStateMachine>();
            }
            if (!motor || !body || !animator || !animator.isActiveAndEnabled
                || !animator.runtimeAnimatorController || deltaTime <= 0f) return;
            if (IsSpawning())
            {
                // Resetting to one means the damping eases in from full motion once spawning ends.
                motionScales = Vector4.one;
                return;
            }
            // A new controller can have different clips and layers, so the cache, scales and layer
            // indices are all rebuilt.
            if (restController != animator.runtimeAnimatorController)
            {
                restController = animator.runtimeAnimatorController;
                cached = false;
                cacheAttempted = false;
                motionScales = Vector4.one;
                leftArmLayer = animator.GetLayerIndex("LeftArm, Override");
                gestureLayer = animator.GetLayerIndex("Gesture, Override");
                fullBodyLayer = animator.GetLayerIndex("FullBody, Override");
            }
            if (!cached)
            {
                // Caching is tried once per controller; if it fails, every later frame returns
                // here until the controller changes.
                if (!cacheAttempted) CacheRestFromIdleClip();
                if (!cached) return;
            }
            Vector4 target;
            if (!motor.isGrounded)
                target = new Vector4(0.8f, 0.8f, 0.65f, 0.85f);
            else
            {
                // Grounded targets damp only the arms. Horizontal speed maps from 0.05 to 0.5 onto
                // 0 to 1; at speed 0.275 the target is (0.925, 0.925, 1, 1), and at or below 0.05
                // it stays at one.
                var low = new Vector4(0.85f, 0.85f, 1f, 1f);
                var velocity = motor.velocity;
                float speed = new Vector2(velocity.x, velocity.z).magnitude;
                target = Vector4.Lerp(Vector4.one, low,
                    Mathf.InverseLerp(0.05f, 0.5f, speed));
            }
            // Exponential smoothing independent of frame rate: at 60 fps each frame moves about
            // 18% of the way, as 1 - e^-0.2 ≈ 0.181.
            motionScales = Vector4.Lerp(motionScales, target,
                1f - Mathf.Exp(-12f * deltaTime));
            // Override weights nest: full body covers every chain, gesture also covers the right
            // arm and torso, and the left arm takes the largest of all three. A weight of 1
            // restores full animation for that chain.
            float fullBody = GetOverrideWeight(fullBodyLayer);
            float gesture = Mathf.Max(fullBody, GetOverrideWeight(gestureLayer));
            float leftArmOverride = Mathf.Max(gesture, GetOverrideWeight(leftArmLayer));
            ScaleChain(leftArm, leftArmRest,
                Mathf.Lerp(motionScales.x, 1f, leftArmOverride));
            ScaleChain(rightArm, rightArmRest,
                Mathf.Lerp(motionScales.y, 1f, gesture));
            ScaleChain(torso, torsoRest,
                Mathf.Lerp(motionScales.z, 1f, gesture));
            ScaleChain(legs, legsRest,
                Mathf.Lerp(motionScales.w, 1f, fullBody));
        }

        /// <summary>
        /// Returns 1 for a layer playing a non-empty state, blends toward the next state's value
        /// during a transition, and scales the result by the layer weight. Example: Empty moving to
        /// an override state at normalizedTime 0.25 with layer weight 1 gives 0.25.
        /// </summary>
        private float GetOverrideWeight(int layer)
        {
            if (layer < 0 || layer >= animator.layerCount) return 0f;
            float weight = IsOverrideState(animator.GetCurrentAnimatorStateInfo(layer)) ? 1f : 0f;
            if (animator.IsInTransition(layer))
            {
                float nextWeight = IsOverrideState(animator.GetNextAnimatorStateInfo(layer)) ? 1f : 0f;
                weight = Mathf.Lerp(weight, nextWeight,
                    animator.GetAnimatorTransitionInfo(layer).normalizedTime);
            }
            return weight * animator.GetLayerWeight(layer);
        }

        private static bool IsOverrideState(AnimatorStateInfo state)
        {
            // A zero hash, "Empty" and "BufferEmpty" all count as no override playing.
            return state.shortNameHash != 0 && state.shortNameHash != EmptyState
                && state.shortNameHash != BufferEmptyState;
        }

        /// <summary>
        /// Samples the clip at time 0 onto the animator's object, reads the rest rotations, then
        /// restores every transform's saved local pose in finally, so sampling never leaves a
        /// visible change. cacheAttempted is set first so a failure is not retried.
        /// </summary>
        private void CacheRestFromIdleClip()
        {
            if (!animator) return;
            cacheAttempted = true;
            var clip = FindClip("Idle") ?? FindClip("RestIdle");
            if (!clip) { Log.Warning("Invoker locomotion could not find Idle clip"); return; }
            var all = animator.GetComponentsInChildren<Transform>(true);
            var poses = new LocalPose[all.Length];
            for (int i = 0; i < all.Length; i++) poses[i] = new LocalPose(all[i]);
            try
            {
                clip.SampleAnimation(animator.gameObject, 0f);
                Cache(leftArm, leftArmRest);
                Cache(rightArm, rightArmRest);
                Cache(torso, torsoRest);
                Cache(legs, legsRest);
                cached = true;
            }
            catch (Exception ex) { Log.Warning("Invoker locomotion could not sample Idle: " + ex.Message); return; }
            finally { for (int i = 0; i < all.Length; i++) poses[i].Restore(all[i]); }
            Log.Info("Invoker locomotion rest cached from " + clip.name);
        }

        private AnimationClip FindClip(string name)
        {
            var runtime = animator.runtimeAnimatorController;
            if (!runtime) return null;
            var clips = runtime.animationClips;
            for (int i = 0; i < clips.Length; i++) if (clips[i] && clips[i].name == name) return clips[i];
            return null;
        }

        /// <summary>
        /// Only an exact SpawnTeleporterState on the state machine named "Body" counts; subclasses
        /// do not match.
        /// </summary>
        private bool IsSpawning()
        {
            if (stateMachines == null) return false;
            for (int i = 0; i < stateMachines.Length; i++)
            {
                var machine = stateMachines[i];
                if (machine && machine.customName == "Body" && machine.state != null
                    && machine.state.GetType() == typeof(SpawnTeleporterState)) return true;
            }
            return false;
        }

        private static Transform[] FindChain(Transform root, params string[] names)
        {
            var chain = new Transform[names.Length];
            for (int i = 0; i < names.Length; i++) chain[i] = FindNamed(root, names[i]);
            return chain;
        }

        private static void Cache(Transform[] bones, Quaternion[] poses)
        {
            for (int i = 0; i < bones.Length; i++) if (bones[i]) poses[i] = bones[i].localRotation;
        }

        private static void ScaleChain(Transform[] bones, Quaternion[] rest, float motionScale)
        {
            for (int i = 0; i < bones.Length; i++)
                if (bones[i]) bones[i].localRotation = ScaleToward(
                    rest[i], bones[i].localRotation, motionScale);
        }

        /// <summary>
        /// Scales the rotation from rest to current by motionScale. A 40° delta with scale 0.85
        /// becomes 34° about the same axis, and angles above 180° are wrapped to negative so the
        /// shorter way round is scaled.
        /// </summary>
        private static Quaternion ScaleToward(Quaternion rest, Quaternion current, float motionScale)
        {
            if (motionScale >= 0.999f) return current;
            if (motionScale <= 0.001f) return rest;
            var delta = Quaternion.Inverse(rest) * current;
            delta.ToAngleAxis(out float angle, out Vector3 axis);
            // A near-identity delta can give a NaN or zero axis; current then equals rest, so rest
            // is returned.
            if (float.IsNaN(axis.x) || axis.sqrMagnitude < 0.0001f) return rest;
            if (angle > 180f) angle -= 360f;
            return rest * Quaternion.AngleAxis(angle * motionScale, axis.normalized);
        }

        /// <summary>
        /// Depth-first preorder search that includes root itself; the first match wins.
        /// </summary>
        private static Transform FindNamed(Transform root, string name)
        {
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                var found = FindNamed(root.GetChild(i), name);
                if (found) return found;
            }
            return null;
        }
    }
}

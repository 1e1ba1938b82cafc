/*
 * Shows a flame at the right hand while animator layer 0 is in the "IdleIn" state. The flame
 * prefab is chosen from the skin keeper's palette index or from its active mesh. Each LateUpdate
 * turns the state's normalized time into seconds and passes it to Evaluate, which can also be
 * called directly. Evaluate replaces the flame instance when the wanted prefab changes, places it
 * near the hand (preferring the hand pose from InvokerNightfallRig), and fades its scale, emission
 * and light over a fixed time window.
 */
using EvriNia.Survivors.Henry.Components;
using UnityEngine;

namespace EvriNia.Survivors.Henry
{
    /// <summary>
    /// In each frame event, this component's callbacks run after scripts with lower execution-order
    /// values.
    /// </summary>
    [DefaultExecutionOrder(10010)]
    public sealed class InvokerSelectionPresentation : MonoBehaviour
    {
        Animator animator; Transform hand; GameObject flame; ParticleSystem particles; Light glow;
        bool emitting; GameObject activePrefab; InvokerVisibleMeshKeeper skinKeeper; SkinnedMeshRenderer skinRenderer; InvokerNightfallRig nightRig;
        public GameObject flamePrefab;
        public GameObject nightfallFlamePrefab;
        public GameObject soulboundFlamePrefab;
        public GameObject oracleFlamePrefab;
        /// <summary>
        /// -1 means the animator is not in IdleIn, or no time has been evaluated since the
        /// component was enabled.
        /// </summary>
        public float CurrentTime { get; private set; } = -1f;

        void OnEnable() { CurrentTime = -1f; emitting = false; }
        void Awake() { Initialize(); }
        /// <summary>
        /// Only the first transform named "hand.r" is used; without one, Evaluate only records the
        /// time.
        /// </summary>
        public void Initialize()
        {
            animator = GetComponent<Animator>();
            skinKeeper = GetComponentInChildren<InvokerVisibleMeshKeeper>(true);
            if (skinKeeper) skinRenderer = skinKeeper.GetComponent<SkinnedMeshRenderer>();
            foreach (var child in GetComponentsInChildren<Transform>(true))
                if (child.name == "hand.r") { hand = child; break; }
        }

        void LateUpdate()
        {
            if (!animator) return;
            var state = animator.GetCurrentAnimatorStateInfo(0);
            // normalizedTime times length gives seconds into the state; for a looping state,
            // normalizedTime passes 1, so the value keeps rising.
            Evaluate(state.IsName("IdleIn") ? state.normalizedTime * state.length : -1f);
        }

        public void Evaluate(float time)
        {
            CurrentTime = time;
            if (!hand || !flamePrefab) return;
            // The keeper's alternate mesh being the active shared mesh is what selects the
            // Nightfall flame.
            bool prefixUsable = skinKeeper && skinRenderer && skinKeeper.alternateMesh && skinRenderer.sharedMesh == skinKeeper.alternateMesh;
            // Priority is palette 3, then palette 2, then the alternate mesh, then the default
            // flame; an unassigned variant prefab falls through to the next choice.
            GameObject wanted = skinKeeper && skinKeeper.PaletteIndex == 3 && oracleFlamePrefab ? oracleFlamePrefab
                : skinKeeper && skinKeeper.PaletteIndex == 2 && soulboundFlamePrefab ? soulboundFlamePrefab
                : prefixUsable && nightfallFlamePrefab ? nightfallFlamePrefab
                : flamePrefab;
            if (flame && activePrefab != wanted)
            {
                flame.SetActive(false);
                // DestroyImmediate is used outside play mode because Destroy is not allowed in
                // edit mode.
                if (Application.isPlaying) Destroy(flame); else DestroyImmediate(flame);
                flame = null; emitting = false;
            }
            if (!flame)
            {
                activePrefab = wanted;
                flame = Instantiate(wanted, transform, false);
                flame.SetActive(true);
                particles = flame.GetComponentInChildren<ParticleSystem>(true);
                glow = flame.GetComponent<Light>();
            }
            // Direction runs from the wrist, taken as the hand's parent, toward the hand.
            Transform wrist = hand.parent;
            Vector3 direction = (hand.position - wrist.position).normalized;
            Vector3 center = hand.position;
            if (!nightRig) nightRig = GetComponentInChildren<InvokerNightfallRig>(true);
            if (nightRig && nightRig.TryGetHand("hand.r", out Vector3 visualCenter, out Vector3 visualDirection))
            {
                center = visualCenter;
                direction = visualDirection;
            }
            flame.transform.position = center + direction * 0.075f + transform.up * 0.095f;
            flame.transform.rotation = transform.rotation;
            // Fades in from 0.5 s to 0.85 s and out from 1.35 s to 1.57 s. Example: at t=0.675 the
            // first factor is SmoothStep(0.5)=0.5 and the second is clamped at 0, so visible is
            // 0.5. At t=1.0 visible is 1. Any negative time gives 0.
            float visible = time < 0f ? 0f : Mathf.SmoothStep(0f, 1f, (time - .5f) / .35f) * (1f - Mathf.SmoothStep(0f, 1f, (time - 1.35f) / .22f));
            bool emit = visible > .001f;
            // Play and Stop run only on transitions. StopEmitting lets particles already alive
            // finish their lifetime.
            if (emit && !emitting) particles.Play(true);
            if (!emit && emitting) particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            emitting = emit;
            // Scale ranges from 0.35 to 1 and light intensity from 0 to 0.7, both following
            // visible.
            flame.transform.localScale = Vector3.one * Mathf.Lerp(.35f, 1f, visible);
            glow.intensity = visible * .7f;
        }

        void OnDisable()
        {
            CurrentTime = -1f; emitting = false;
            // On disable, live particles are cleared at once instead of being left to fade.
            if (particles) particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (glow) glow.intensity = 0f;
        }
    }
}

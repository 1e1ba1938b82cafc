/*
 * Animates the character's skeleton through a manually stepped Unity PlayableGraph instead of an
 * Animator controller. Initialize builds the graph once. A seven-pose locomotion mixer sits under
 * a slide layer, and that feeds an 11-input layer mixer whose upper inputs hold shot, reload,
 * dash, dive, salvo, fuel, fuel recovery, ultimate, tumble and presentation clips. Gameplay code
 * sets the public state fields and calls the trigger methods, which only reset timers and flags.
 * Evaluate runs every LateUpdate: it advances those timers, recomputes every weight and clip time,
 * evaluates the graph at zero delta, then writes procedural bone corrections over the evaluated
 * pose.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using RoR2;

namespace MelriTro.Runtime
{
    public class DannyAnimationRig : MonoBehaviour
    {
        /// <summary>
        /// Searched by clip name. Required names go through Clip, which throws when a name is
        /// absent; optional names fall back to another clip.
        /// </summary>
        public AnimationClip[] clips;
        /// <summary>
        /// x is strafe, positive to the right, and y is forward; Evaluate clamps its length to 1
        /// and splits its direction across the four run clips.
        /// </summary>
        public Vector2 localMovement;
        public bool airborne, sprinting;
        public float aimPitch;
        /// <summary>
        /// poweredFlight selects the hover pose, diving drives the dive layer and the root rotation
        /// toward diveDirection, and dashing and sliding drive their own layers.
        /// </summary>
        public bool dashing, sliding, poweredFlight, diving;
        /// <summary>
        /// The fall pose is chosen only while airborne with verticalSpeed at or below .1.
        /// </summary>
        public float verticalSpeed;
        private AnimationMixerPlayable presentationMixer;
        private AnimationClipPlayable[] presentationClips;
        private bool presentationLoop;
        /// <summary>
        /// Mixer input i plays presentationNames[i], and Presentation looks names up by their
        /// position in this array, so order matters; every name must exist in clips or Initialize
        /// throws.
        /// </summary>
        private readonly string[] presentationNames = {
            "zipline_attached_start",
            "zipline_attached_loop",
            "zipline_tethered_reeling_loop",
            "knockdown_large_intro",
            "in_air_loop_apex"
        };
        /// <summary>
        /// Cross-fade state: presentationIndex is the clip fading in and presentationPrevious is
        /// the clip fading out, with -1 meaning none; previousAge and previousLoop belong to the
        /// outgoing clip.
        /// </summary>
        private bool presentationActive, previousLoop;
        private int presentationIndex = -1, presentationPrevious = -1;
        /// <summary>
        /// presentationWeight is the weight of layer 10 itself, while presentationBlend is the 0 to
        /// 1 progress of the cross-fade inside the presentation mixer.
        /// </summary>
        private float presentationAge, presentationWeight, previousAge, presentationBlend;
        /// <summary>
        /// World-space offset added to the root bone while presenting, scaled by
        /// presentationWeight.
        /// </summary>
        public Vector3 presentationOffset;
        /// <summary>
        /// Local offset added in the last Evaluate; it is subtracted at the start of the next one
        /// so frames do not stack it.
        /// </summary>
        private Vector3 appliedOffset;
        private PlayableGraph graph;
        private AnimationMixerPlayable locomotion;
        private AnimationLayerMixerPlayable layers;
        private AnimationClipPlayable[] movement;
        private AnimationClipPlayable shot, reload, dash, dive, diveIntro, diveDown;
        private AnimationMixerPlayable diveMixer, ultimateMixer;
        private AnimationClipPlayable[] ultimateClips;
        /// <summary>
        /// Stays true during the fade-out after the request ends, until the layer weight drops to
        /// .01.
        /// </summary>
        public bool Presenting => presentationActive || presentationWeight > .01f;
        /// <summary>
        /// Midpoint of head and pelvis once Initialize has found both bones, otherwise the object's
        /// own position.
        /// </summary>
        public Vector3 VisualCenter => head && pelvis ? (head.position + pelvis.position) * .5f : transform.position;
        public Vector3 ZiplineGrip
        {
            get
            {
                Transform hand = null;
                // Scans every child transform on each call and keeps whichever of hand_R or hand_L
                // is higher in world space; with neither present it returns one unit above
                // VisualCenter.
                foreach (var t in GetComponentsInChildren<Transform>())
                    if ((t.name == "hand_R" || t.name == "hand_L") && (!hand || t.position.y > hand.position.y))
                        hand = t;
                return hand ? hand.position : VisualCenter + Vector3.up;
            }
        }
        /// <summary>
        /// An unknown name clears presentationActive and leaves the clip fields untouched, so the
        /// layer fades out over .18 s while still showing the last clip.
        /// </summary>
        public void Presentation(string name, bool loop = false, bool immediate = false)
        {
            Initialize();
            var index = Array.IndexOf(presentationNames, name);
            presentationActive = index >= 0;
            if (index >= 0)
            {
                // A previous clip is kept for the cross-fade only if the layer is visible and
                // showing a different clip; requesting the current clip again restarts it without
                // a cross-fade.
                presentationPrevious = presentationWeight > .01f && presentationIndex != index ? presentationIndex : -1;
                previousAge = presentationAge;
                previousLoop = presentationLoop;
                presentationIndex = index;
                presentationLoop = loop;
                presentationAge = 0;
                // With nothing to fade from, the new clip takes the full mixer weight at once;
                // only the layer weight still ramps in.
                presentationBlend = presentationPrevious < 0 ? 1 : 0;
            }
            // Skips both fades and evaluates at zero delta so the pose changes within this call
            // rather than on the next LateUpdate.
            if (immediate && index >= 0)
            {
                presentationPrevious = -1;
                presentationWeight = 1;
                presentationBlend = 1;
                Evaluate(0);
            }
        }
        /// <summary>
        /// Phase 0 means no ultimate; phases 1 to 5 select ultimateClips[phase - 1], and
        /// ultimateAges holds a separate playback age for each clip.
        /// </summary>
        private int ultimatePhase;
        private float ultimateTime;
        private readonly float[] ultimateAges = new float[5];
        private float ultimateWeight;
        private AnimationMixerPlayable tumbleMixer;
        private AnimationClipPlayable tumbleIntro, tumbleLoop;
        private bool tumbling;
        private float tumbleTime, tumbleWeight;
        /// <summary>
        /// Only an off-to-on change restarts the intro; calling again while already tumbling keeps
        /// the current time.
        /// </summary>
        public void Tumble(bool active)
        {
            if (active && !tumbling) tumbleTime = 0;
            tumbling = active;
        }
        private AnimationMixerPlayable fuelMixer;
        private AnimationClipPlayable fuelIntro, fuelLoop, fuelEnd;
        private bool fuelActive;
        /// <summary>
        /// The large starting exit time makes the recovery layer treat the end clip as already
        /// finished, as long as that clip is under 10.2 s.
        /// </summary>
        private float fuelTime, fuelExitTime = 10f, fuelWeight, fuelRecoveryWeight;
        private AnimationClipPlayable flightBase;
        private AnimationClipPlayable salvo;
        /// <summary>
        /// salvoTime, like shotTime and reloadTime below, starts at 10 so the one-shot reads as
        /// finished until it is triggered.
        /// </summary>
        private float salvoTime = 10f, salvoWeight;
        private AnimationMixerPlayable slideMixer, reloadMixer;
        private AnimationLayerMixerPlayable slideLayer;
        private AnimationClipPlayable slideStart, slideLoop, slideGetup, slideReload;
        /// <summary>
        /// slideExitLoop is the start-to-loop blend captured when the slide ends, so the getup
        /// cross-fade starts from the mix that was on screen.
        /// </summary>
        private float slideTime, slideExitTime, slideWeight, slideExitLoop;
        private bool slideWasActive, slideExiting;
        /// <summary>
        /// Lean in degrees about the character's forward axis; Evaluate clamps it to ±10 and
        /// smooths it.
        /// </summary>
        public float slideLean;
        private float smoothedSlideLean;
        /// <summary>
        /// Only edges matter: turning on restarts the intro, and turning off restarts the end
        /// clip's timer.
        /// </summary>
        public void Fuel(bool active)
        {
            if (active && !fuelActive) fuelTime = 0;
            if (!active && fuelActive) fuelExitTime = 0;
            fuelActive = active;
        }
        public void Salvo() { salvoTime = 0; }
        public float SlideBlendWeight => slideWeight;

        /// <summary>
        /// Repeating the current phase does nothing. A new phase above 0 restarts its own clip's
        /// age, and the mixer then cross-fades to it at 10 weight per second.
        /// </summary>
        public void Ultimate(int phase)
        {
            if (phase != ultimatePhase)
            {
                ultimatePhase = phase;
                ultimateTime = 0;
                if (phase > 0) ultimateAges[phase - 1] = 0;
            }
        }
        /// <summary>
        /// Reads 0 until Initialize has fetched or added the grip component.
        /// </summary>
        public float GripError => grip == null ? 0f : grip.PositionError;
        /// <summary>
        /// Stays false when clips is null or empty, because Initialize then returns before building
        /// anything.
        /// </summary>
        public bool Ready => graph.IsValid();
        /// <summary>
        /// Takes the first clip with the name, while the optional lookups in Initialize take the
        /// last one, so duplicate names can resolve to different clips.
        /// </summary>
        private AnimationClip Clip(string name) => clips.FirstOrDefault(c => c != null && c.name == name) ?? throw new InvalidOperationException("Danny animation missing: " + name);
        /// <summary>
        /// Idempotent. It returns at once once the graph exists or while no clips are assigned,
        /// which is why every public entry point calls it first.
        /// </summary>
        public void Initialize()
        {
            if (graph.IsValid()) return;
            if (clips == null || clips.Length == 0) return;
            var animator = GetComponent<Animator>();
            // Root motion is disabled and the root bone is offset by hand in Evaluate.
            // AlwaysAnimate and updateWhenOffscreen keep the pose and mesh bounds updating while
            // off-screen, since bone positions are read back every frame.
            animator.applyRootMotion = false;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            foreach (var renderer in GetComponentsInChildren<SkinnedMeshRenderer>()) renderer.updateWhenOffscreen = true;
            // Bones are found by exact name; if a name repeats, the last transform visited wins.
            foreach (var transform in GetComponentsInChildren<Transform>())
            {
                if (transform.name == "spine_2") chest = transform;
                if (transform.name == "root_motion") rootBone = transform;
                if (transform.name == "head") head = transform;
                if (transform.name == "pelvis") pelvis = transform;
            }
            grip = GetComponent<DannySupportHandGrip>();
            if (!grip) grip = gameObject.AddComponent<DannySupportHandGrip>();
            graph = PlayableGraph.Create("Danny gameplay animation");
            // In Manual mode the graph advances only when Evaluate is called. Every clip time is
            // set explicitly, so the graph is always evaluated with zero delta.
            graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            locomotion = AnimationMixerPlayable.Create(graph, 7);
            // Index order must match the targets array in Evaluate: idle, the north, south, west
            // and east runs, fall, and hover. A missing pose plays the idle clip instead.
            string[] poses = { "weapon_idle", "weapon_run_n", "weapon_run_s", "weapon_run_w", "weapon_run_e", "in_air_loop_apex", "flight_hover" };
            movement = new AnimationClipPlayable[poses.Length];
            for (int i = 0; i < poses.Length; i++)
            {
                var source = clips.LastOrDefault(c => c && c.name == poses[i]);
                movement[i] = AnimationClipPlayable.Create(graph, source ? source : Clip("weapon_idle"));
                // When the hover clip exists, it is layered additively over a full-weight idle
                // base instead of replacing the pose.
                if (i == 6 && source)
                {
                    var flightMixer = AnimationLayerMixerPlayable.Create(graph, 2);
                    flightBase = AnimationClipPlayable.Create(graph, Clip("weapon_idle"));
                    graph.Connect(flightBase, 0, flightMixer, 0);
                    flightMixer.SetInputWeight(0, 1f);
                    graph.Connect(movement[i], 0, flightMixer, 1);
                    flightMixer.SetInputWeight(1, 1f);
                    flightMixer.SetLayerAdditive(1, true);
                    graph.Connect(flightMixer, 0, locomotion, i);
                } else graph.Connect(movement[i], 0, locomotion, i);
            }
            idleClip = Clip("weapon_idle");
            shot = AnimationClipPlayable.Create(graph, Clip("shoot_in_air"));
            reload = AnimationClipPlayable.Create(graph, Clip("reload_in_air"));
            dash = AnimationClipPlayable.Create(graph, Clip("dash_air_forward"));
            // Without dive_down_loop, the dive loop input plays the forward air dash clip.
            var diveLoopClip = clips.LastOrDefault(c => c && c.name == "dive_down_loop");
            dive = AnimationClipPlayable.Create(graph, diveLoopClip ? diveLoopClip : Clip("dash_air_forward"));
            diveIntro = AnimationClipPlayable.Create(graph, Clip("dive_intro"));
            diveDown = AnimationClipPlayable.Create(graph, Clip("dive_down"));
            diveMixer = AnimationMixerPlayable.Create(graph, 3);
            graph.Connect(diveIntro, 0, diveMixer, 0);
            graph.Connect(diveDown, 0, diveMixer, 1);
            graph.Connect(dive, 0, diveMixer, 2);
            var startClip = clips.LastOrDefault(c => c && c.name == "slide_start");
            var loopClip = clips.LastOrDefault(c => c && c.name == "slide_loop");
            var getupClip = clips.LastOrDefault(c => c && c.name == "slide_getup");
            var slideReloadClip = clips.LastOrDefault(c => c && c.name == "reload_slide");
            // Missing slide clips fall back to idle, and a missing slide reload falls back to the
            // in-air reload.
            slideStart = AnimationClipPlayable.Create(graph, startClip ? startClip : idleClip);
            slideLoop = AnimationClipPlayable.Create(graph, loopClip ? loopClip : idleClip);
            slideGetup = AnimationClipPlayable.Create(graph, getupClip ? getupClip : idleClip);
            slideReload = AnimationClipPlayable.Create(graph, slideReloadClip ? slideReloadClip : Clip("reload_in_air"));
            slideMixer = AnimationMixerPlayable.Create(graph, 3);
            graph.Connect(slideStart, 0, slideMixer, 0);
            graph.Connect(slideLoop, 0, slideMixer, 1);
            graph.Connect(slideGetup, 0, slideMixer, 2);
            // Input 0 is locomotion at full weight; input 1, the slide mixer, overrides it by
            // slideWeight.
            slideLayer = AnimationLayerMixerPlayable.Create(graph, 2);
            graph.Connect(locomotion, 0, slideLayer, 0);
            slideLayer.SetInputWeight(0, 1f);
            graph.Connect(slideMixer, 0, slideLayer, 1);
            reloadMixer = AnimationMixerPlayable.Create(graph, 2);
            graph.Connect(reload, 0, reloadMixer, 0);
            graph.Connect(slideReload, 0, reloadMixer, 1);
            // Inputs: 0 base, 1 shot (additive), 2 reload, 3 dash, 4 dive, 5 salvo, 6 fuel
            // (additive), 7 fuel end, 8 ultimate, 9 tumble, 10 presentation. Override layers
            // replace what lies below in proportion to their weight.
            layers = AnimationLayerMixerPlayable.Create(graph, 11);
            graph.Connect(slideLayer, 0, layers, 0);
            layers.SetInputWeight(0, 1f);
            graph.Connect(shot, 0, layers, 1);
            layers.SetLayerAdditive(1, true);
            graph.Connect(reloadMixer, 0, layers, 2);
            graph.Connect(dash, 0, layers, 3);
            graph.Connect(diveMixer, 0, layers, 4);
            var salvoClip = clips.LastOrDefault(c => c && c.name == "ability_strix_salvo");
            salvo = AnimationClipPlayable.Create(graph, salvoClip ? salvoClip : idleClip);
            graph.Connect(salvo, 0, layers, 5);
            var fuelIntroClip = clips.LastOrDefault(c => c && c.name == "shoot_flamethrower_intro");
            var fuelLoopClip = clips.LastOrDefault(c => c && c.name == "shoot_flamethrower_loop");
            var fuelEndClip = clips.LastOrDefault(c => c && c.name == "shoot_flamethrower_end_knockba");
            fuelIntro = AnimationClipPlayable.Create(graph, fuelIntroClip ? fuelIntroClip : idleClip);
            fuelLoop = AnimationClipPlayable.Create(graph, fuelLoopClip ? fuelLoopClip : idleClip);
            fuelEnd = AnimationClipPlayable.Create(graph, fuelEndClip ? fuelEndClip : idleClip);
            fuelMixer = AnimationMixerPlayable.Create(graph, 2);
            graph.Connect(fuelIntro, 0, fuelMixer, 0);
            graph.Connect(fuelLoop, 0, fuelMixer, 1);
            graph.Connect(fuelMixer, 0, layers, 6);
            layers.SetLayerAdditive(6, true);
            graph.Connect(fuelEnd, 0, layers, 7);
            ultimateMixer = AnimationMixerPlayable.Create(graph, 5);
            ultimateClips = new AnimationClipPlayable[5];
            // Phase 4 reuses the dive loop clip; all five names are required.
            string[] ultimateNames = { "ability_ult_grab", "ability_ult_fly_up_loop", "ability_ult_apex_flip", "dive_down_loop", "ability_ult_ground_impact" };
            for (int i = 0; i < 5; i++)
            {
                ultimateClips[i] = AnimationClipPlayable.Create(graph, Clip(ultimateNames[i]));
                graph.Connect(ultimateClips[i], 0, ultimateMixer, i);
            }
            graph.Connect(ultimateMixer, 0, layers, 8);
            tumbleIntro = AnimationClipPlayable.Create(graph, Clip("knockdown_inair_intro"));
            tumbleLoop = AnimationClipPlayable.Create(graph, Clip("knockdown_inair_loop"));
            tumbleMixer = AnimationMixerPlayable.Create(graph, 2);
            graph.Connect(tumbleIntro, 0, tumbleMixer, 0);
            graph.Connect(tumbleLoop, 0, tumbleMixer, 1);
            graph.Connect(tumbleMixer, 0, layers, 9);
            presentationMixer = AnimationMixerPlayable.Create(graph, presentationNames.Length);
            presentationClips = new AnimationClipPlayable[presentationNames.Length];
            for (int i = 0; i < presentationNames.Length; i++)
            {
                presentationClips[i] = AnimationClipPlayable.Create(graph, Clip(presentationNames[i]));
                graph.Connect(presentationClips[i], 0, presentationMixer, i);
            }
            graph.Connect(presentationMixer, 0, layers, 10);
            // Builds a mask with one entry per child transform. Only spine_0 and its descendants
            // are active, so the salvo and fuel layers 5 to 7 move only the upper body; without a
            // spine_0, every entry is inactive.
            var mask = new AvatarMask();
            var transforms = GetComponentsInChildren<Transform>();
            mask.transformCount = transforms.Length;
            Transform spine = null;
            foreach (var bone in transforms) if (bone.name == "spine_0") spine = bone;
            for (int i = 0; i < transforms.Length; i++)
            {
                string path = "";
                // Walks up to this object, prepending names; a bone b under a under this object
                // gets "a/b", and this object itself gets an empty path.
                for (Transform current = transforms[i]; current != transform && current != null; current = current.parent)
                    path = current.name + (path.Length > 0 ? "/" + path : "");
                mask.SetTransformPath(i, path);
                mask.SetTransformActive(i, spine && (transforms[i] == spine || transforms[i].IsChildOf(spine)));
            }
            layers.SetLayerMaskFromAvatarMask(5, mask);
            layers.SetLayerMaskFromAvatarMask(6, mask);
            layers.SetLayerMaskFromAvatarMask(7, mask);
            // Destroy is used in play mode and DestroyImmediate outside it, since Unity allows
            // only DestroyImmediate in edit mode.
            if (Application.isPlaying) Destroy(mask); else DestroyImmediate(mask);
            var output = AnimationPlayableOutput.Create(graph, "Danny", animator);
            output.SetSourcePlayable(layers);
            graph.Play();
            // Idle starts at full weight so the first evaluation yields the idle pose; the grip is
            // called only after that evaluation, so the skeleton is already posed.
            locomotion.SetInputWeight(0, 1f);
            graph.Evaluate(0f);
            grip.CaptureHoverGrip();
        }
        void Start() => Initialize();
        private AnimationClip idleClip;
        private float clock, shotWeight, reloadWeight;
        private float dashWeight, diveWeight, diveTime = 0f;
        public Vector3 diveDirection = Vector3.down;
        private float shotTime = 10f, shotDuration = .4f;
        private float reloadTime = 10f, reloadDuration = 1f;
        public void Fire(float duration)
        {
            Initialize();
            shotTime = 0f;
            // A short or zero duration is raised to .12 s, so the shot layer still shows for a few
            // frames.
            shotDuration = Mathf.Max(.12f, duration);
        }
        public void Reload(float duration)
        {
            Initialize();
            reloadTime = 0f;
            reloadDuration = Mathf.Max(.1f, duration);
            // Pushing shotTime past any duration cancels a shot in progress, so the reload is not
            // mixed with a shot pose.
            shotTime = 10f;
        }
        public void Evaluate(float delta)
        {
            Initialize();
            if (!graph.IsValid()) return;
            // One shared clock drives every looping clip, keeping them phase-aligned; sprinting
            // runs it 1.45 times faster.
            clock += delta * (sprinting ? 1.45f : 1f);
            float magnitude = Mathf.Clamp01(localMovement.magnitude);
            // Each clamped axis weight is divided by their sum, so the run weights plus idle add
            // up to moveBlend. For (0.6, 0.8): forward .8 and right .6 sum to 1.4, giving .571
            // forward, .429 right and 0 idle. For (0, 0.5): idle .5 and forward .5.
            Vector2 direction = magnitude > .001f ? localMovement.normalized : Vector2.zero;
            float forward = Mathf.Max(0f, direction.y), back = Mathf.Max(0f, -direction.y);
            float left = Mathf.Max(0f, -direction.x), right = Mathf.Max(0f, direction.x);
            float directionWeight = Mathf.Max(1f, forward + back + left + right);
            // Flight overrides everything else; the fall pose needs airborne, no flight, no dive,
            // and vertical speed at or below .1.
            float flightBlend = poweredFlight ? 1f : 0f, fallBlend = airborne && !poweredFlight && !diving && verticalSpeed <= .1f ? 1f : 0f;
            float moveBlend = 1f - Mathf.Max(fallBlend, flightBlend);
            float[] targets = {
                (1f - magnitude) * moveBlend, forward/directionWeight*magnitude*moveBlend, back/directionWeight*magnitude*moveBlend,
                left/directionWeight*magnitude*moveBlend, right/directionWeight*magnitude*moveBlend, fallBlend, flightBlend
            };
            for (int i = 0; i < movement.Length; i++)
            {
                // Frame-rate independent smoothing: at 60 fps each frame closes about 18% of the
                // gap to the target weight.
                float w = Mathf.Lerp(locomotion.GetInputWeight(i), targets[i], 1f - Mathf.Exp(-12f * delta));
                locomotion.SetInputWeight(i, w);
                movement[i].SetTime(clock % Mathf.Max(.01f, movement[i].GetAnimationClip().length));
            }
            shotTime += delta; reloadTime += delta;
            if (flightBase.IsValid()) flightBase.SetTime(clock % Mathf.Max(.01f, idleClip.length));
            // MoveTowards fades at fixed rates, so the shot takes 1/16 s to fade in or out and the
            // reload 1/12 s.
            shotWeight = Mathf.MoveTowards(shotWeight, shotTime < shotDuration ? 1f : 0f, delta * 16f);
            reloadWeight = Mathf.MoveTowards(reloadWeight, reloadTime < reloadDuration ? 1f : 0f, delta * 12f);
            dashWeight = Mathf.MoveTowards(dashWeight, dashing ? 1f : 0f, delta * 16f);
            diveWeight = Mathf.MoveTowards(diveWeight, diving ? 1f : 0f, delta * 20f);
            diveTime = diving ? diveTime + delta : 0f;
            // Priority chain: dive suppresses dash, reload and shot; dash suppresses reload and
            // shot; reload suppresses shot.
            layers.SetInputWeight(1, shotWeight * (1f - reloadWeight) * (1f - dashWeight) * (1f - diveWeight));
            layers.SetInputWeight(2, reloadWeight * (1f - dashWeight) * (1f - diveWeight));
            layers.SetInputWeight(3, dashWeight * (1f - diveWeight));
            layers.SetInputWeight(4, diveWeight);
            float introLength = diveIntro.GetAnimationClip().length;
            float downLength = diveDown.GetAnimationClip().length;
            float buildDelay = 0.10f, attackDelay = .22f;
            // Dive phases: the intro plays over .25 s, dive_down blends in from .10 to .25 s, and
            // the loop from .22 to .34 s. At diveTime .30, buildBlend is 1 and attackBlend is
            // smoothstep(.667), about .741, giving intro 0, down .259 and loop .741.
            float buildBlend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((diveTime - buildDelay) / .15f));
            float attackBlend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((diveTime - attackDelay) / .12f));
            diveIntro.SetTime(Mathf.Min(diveTime / .25f, 1f) * introLength);
            diveDown.SetTime(Mathf.Clamp01((diveTime - buildDelay) / .24f) * downLength);
            dive.SetTime(Mathf.Max(0f, diveTime - attackDelay) % Mathf.Max(.01f, dive.GetAnimationClip().length));
            diveMixer.SetInputWeight(0, 1f - buildBlend);
            diveMixer.SetInputWeight(1, buildBlend * (1f - attackBlend));
            diveMixer.SetInputWeight(2, attackBlend);
            shot.SetTime(Mathf.Clamp01(shotTime / shotDuration) * shot.GetAnimationClip().length);
            reload.SetTime(Mathf.Clamp01(reloadTime / reloadDuration) * reload.GetAnimationClip().length);
            dash.SetTime(clock % dash.GetAnimationClip().length);
            // A rising edge of sliding restarts the slide and cancels any exit still playing.
            if (sliding && !slideWasActive) { slideTime = 0f; slideExiting = false; }
            float slideStartLength = slideStart.GetAnimationClip().length;
            // Computed before slideTime advances, so a falling edge on this frame captures the
            // blend that was last shown.
            float loopBlend = Mathf.SmoothStep(0, 1, Mathf.Clamp01((slideTime - (slideStartLength - .18f)) / .18f));
            if (!sliding && slideWasActive) { slideExitTime = 0f; slideExitLoop = loopBlend; slideExiting = true; }
            if (sliding)
            {
                slideTime += delta;
                loopBlend = Mathf.SmoothStep(0, 1, Mathf.Clamp01((slideTime - (slideStartLength - .18f)) / .18f));
                // The slide fades in over .16 s. The loop starts .18 s before the start clip ends
                // and cross-fades in over those .18 s.
                slideWeight = Mathf.MoveTowards(slideWeight, 1f, delta / .16f);
                slideStart.SetTime(Mathf.Min(slideTime, slideStartLength));
                slideLoop.SetTime(Mathf.Max(0f, slideTime - (slideStartLength - .18f)) % Mathf.Max(.01f, slideLoop.GetAnimationClip().length));
                slideMixer.SetInputWeight(0, 1f - loopBlend);
                slideMixer.SetInputWeight(1, loopBlend);
                slideMixer.SetInputWeight(2, 0f);
            }
            else if (slideExiting)
            {
                slideExitTime += delta;
                float getupLength = slideGetup.GetAnimationClip().length;
                // The getup takes over within .14 s. On the ground, the slide weight is then
                // capped by a fade across the getup's last .18 s.
                float getupBlend = Mathf.SmoothStep(0, 1, Mathf.Clamp01(slideExitTime / .14f));
                slideMixer.SetInputWeight(0, (1f - slideExitLoop) * (1 - getupBlend));
                slideMixer.SetInputWeight(1, slideExitLoop * (1 - getupBlend));
                slideMixer.SetInputWeight(2, getupBlend);
                slideGetup.SetTime(Mathf.Min(slideExitTime, getupLength));
                float motionToPowerFade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((slideExitTime - (getupLength - .18f)) / .18f));
                // Leaving the ground, dashing or diving fades the slide out at 8 per second
                // instead of waiting for the getup.
                slideWeight = airborne || dashing || diving ? Mathf.MoveTowards(slideWeight, 0f, delta * 8f) : Mathf.Min(slideWeight, motionToPowerFade);
                // The exit ends when the getup clip has played through or the weight reaches zero.
                if (slideExitTime >= getupLength || slideWeight <= 0f) slideExiting = false;
            }
            else slideWeight = 0f;
            slideWasActive = sliding;
            slideLayer.SetInputWeight(1, slideWeight);
            // Both reload clips share the reload timer; the slide version replaces the in-air one
            // in proportion to slideWeight.
            slideReload.SetTime(Mathf.Clamp01(reloadTime / reloadDuration) * slideReload.GetAnimationClip().length);
            reloadMixer.SetInputWeight(0, 1f - slideWeight);
            reloadMixer.SetInputWeight(1, slideWeight);
            salvoTime += delta;
            // The salvo starts fading .1 s before its clip ends and fades at 8 per second.
            salvoWeight = Mathf.MoveTowards(salvoWeight, salvoTime < salvo.GetAnimationClip().length - .1f ? 1f : 0f, delta * 8f);
            salvo.SetTime(Mathf.Min(salvoTime, salvo.GetAnimationClip().length));
            layers.SetInputWeight(5, salvoWeight * (1f - diveWeight) * (1f - dashWeight));
            fuelTime += delta;
            if (!fuelActive) fuelExitTime += delta;
            float fuelIntroLength = fuelIntro.GetAnimationClip().length;
            // The fuel intro cross-fades into the loop over its last .12 s. While fuel is off,
            // both mixer inputs are zero and the recovery layer 7 plays the end clip instead.
            float fuelBlend = Mathf.SmoothStep(0, 1, Mathf.Clamp01((fuelTime - (fuelIntroLength - .12f)) / .12f));
            fuelMixer.SetInputWeight(0, fuelActive ? 1 - fuelBlend : 0);
            fuelMixer.SetInputWeight(1, fuelActive ? fuelBlend : 0);
            fuelIntro.SetTime(Mathf.Min(fuelTime, fuelIntroLength));
            fuelLoop.SetTime(Mathf.Max(0f, fuelTime - fuelIntroLength) % Mathf.Max(.01f, fuelLoop.GetAnimationClip().length));
            fuelEnd.SetTime(Mathf.Min(fuelExitTime, fuelEnd.GetAnimationClip().length));
            fuelWeight = Mathf.MoveTowards(fuelWeight, fuelActive ? 1f : 0f, delta * 8f);
            layers.SetInputWeight(6, fuelWeight * (1f - diveWeight) * (1f - dashWeight));
            // Recovery stays up while more than .2 s of the end clip remains.
            fuelRecoveryWeight = Mathf.MoveTowards(fuelRecoveryWeight, !fuelActive && fuelExitTime < fuelEnd.GetAnimationClip().length - .2f ? 1f : 0f, delta * 8f);
            layers.SetInputWeight(7, fuelRecoveryWeight * (1f - diveWeight) * (1f - dashWeight));
            ultimateTime += delta;
            ultimateWeight = Mathf.MoveTowards(ultimateWeight, ultimatePhase > 0 ? 1f : 0f, delta * 10f);
            for (int i = 0; i < 5; i++)
            {
                float target = ultimatePhase == i + 1 ? 1f : 0f;
                float weight = Mathf.MoveTowards(ultimateMixer.GetInputWeight(i), target, delta * 10f);
                ultimateMixer.SetInputWeight(i, weight);
                float length = ultimateClips[i].GetAnimationClip().length;
                ultimateAges[i] += delta;
                // Clips 1 and 3 loop in real time, clip 0 is stretched to play in .42 s and clip 2
                // in .32 s, and clip 4 plays at normal speed and holds its last frame. With clip 2
                // of length L, age .16 reaches time L/2. Every age keeps advancing whether or not
                // its phase is active.
                ultimateClips[i].SetTime(i == 1 || i == 3 ? ultimateAges[i] % Mathf.Max(.01f, length) : Mathf.Min(ultimateAges[i] * (i == 2 ? length / .32f : i == 0 ? length / .42f : 1f), length));
            }
            layers.SetInputWeight(8, ultimateWeight);
            tumbleTime += delta;
            tumbleWeight = Mathf.MoveTowards(tumbleWeight, tumbling ? 1f : 0f, delta * 12f);
            float tumbleBlend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((tumbleTime - .24f) / .12f));
            tumbleIntro.SetTime(Mathf.Clamp01(tumbleTime / .36f) * tumbleIntro.GetAnimationClip().length);
            tumbleLoop.SetTime(Mathf.Max(0f, tumbleTime - .24f) % Mathf.Max(.01f, tumbleLoop.GetAnimationClip().length));
            tumbleMixer.SetInputWeight(0, 1f - tumbleBlend);
            tumbleMixer.SetInputWeight(1, tumbleBlend);
            // The ultimate suppresses the tumble layer.
            layers.SetInputWeight(9, tumbleWeight * (1f - ultimateWeight));
            // Removes last frame's offset before this frame's evaluation, so the offset is added
            // once rather than accumulated.
            if (rootBone) rootBone.localPosition -= appliedOffset;
            appliedOffset = Vector3.zero;
            presentationAge += delta; previousAge += delta;
            // The layer weight and the inner cross-fade each take .18 s to complete.
            presentationWeight = Mathf.MoveTowards(presentationWeight, presentationActive ? 1f : 0f, delta / .18f);
            presentationBlend = Mathf.MoveTowards(presentationBlend, 1f, delta / .18f);
            float blend = Mathf.SmoothStep(0f, 1f, presentationBlend);
            for (int i = 0; i < presentationClips.Length; i++)
            {
                var clip = presentationClips[i];
                float age = i == presentationIndex ? presentationAge : previousAge;
                bool loop = i == presentationIndex ? presentationLoop : previousLoop;
                // Only the current and the outgoing clips get new times; the others keep theirs at
                // zero weight.
                if (i == presentationIndex || i == presentationPrevious)
                    clip.SetTime(loop ? age % Mathf.Max(.01f, clip.GetAnimationClip().length) : Mathf.Min(age, clip.GetAnimationClip().length));
                presentationMixer.SetInputWeight(i, i == presentationIndex ? blend : i == presentationPrevious ? 1f - blend : 0f);
            }
            layers.SetInputWeight(10, presentationWeight);
            graph.Evaluate(0);
            if (rootBone && Presenting)
            {
                // The world offset is converted into the parent's local space and scaled by the
                // layer weight, so it fades in and out with the presentation.
                appliedOffset = rootBone.parent ? rootBone.parent.InverseTransformVector(presentationOffset * presentationWeight) : presentationOffset * presentationWeight;
                rootBone.localPosition += appliedOffset;
            }
            // While a presentation is on screen, every later procedural correction is skipped.
            if (Presenting) return;
            if (diving && rootBone && head && pelvis && diveDirection.sqrMagnitude > .1f)
                rootBone.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation((head.position - pelvis.position).normalized, diveDirection.normalized), diveWeight) * rootBone.rotation;
            // Flame sway is two sines at 35 and 19 rad/s, at most .85 degrees about the right axis
            // times fuelWeight, and it is skipped during the ultimate.
            if (chest && fuelWeight > .01f && ultimateWeight < .01f) chest.rotation = Quaternion.AngleAxis((Mathf.Sin(clock * 35f) * .55f + Mathf.Sin(clock * 19f) * .3f) * fuelWeight, transform.right) * chest.rotation;
            // The lean eases toward its clamped target, or back to zero when not sliding, at a
            // frame-rate independent rate.
            smoothedSlideLean = Mathf.Lerp(smoothedSlideLean, sliding ? Mathf.Clamp(slideLean, -10, 10) : 0f, 1f - Mathf.Exp(-8f * delta));
            if (chest && slideWeight > .001f) chest.rotation = Quaternion.AngleAxis(-smoothedSlideLean * slideWeight, transform.forward) * chest.rotation;
            // Pitch is clamped to ±55 and scaled by .55, giving at most about 30 degrees. It is
            // skipped while tumbling, diving or in the ultimate.
            if (chest && tumbleWeight < .01f && ultimateWeight < .01f && diveWeight < .01f && Mathf.Abs(aimPitch) > .01f) chest.rotation = Quaternion.AngleAxis(Mathf.Clamp(aimPitch, -55, 55) * .55f, transform.right) * chest.rotation;
            // This late source-normal correction must not overpower temporary
            // power poses, leaving a shot firing sideways while Danny is reloading.
            if (tumbleWeight < .01f && shotWeight > .001f && reloadWeight < .01f && dashWeight < .01f && diveWeight < .01f && fuelWeight < .01f && fuelRecoveryWeight < .01f && salvoWeight < .01f) grip.ApplyGrip();
        }
        /// <summary>
        /// LateUpdate runs after every Update, so fields set by gameplay code this frame are
        /// already in place.
        /// </summary>
        void LateUpdate() => Evaluate(Time.deltaTime);
        /// <summary>
        /// Found by name in Initialize and left null when absent; every use in Evaluate checks them
        /// first.
        /// </summary>
        private Transform chest, rootBone, head, pelvis;
        private DannySupportHandGrip grip;
        /// <summary>
        /// Destroys the graph with its object, so its playables do not outlive the component.
        /// </summary>
        void OnDestroy() { if (graph.IsValid()) graph.Destroy(); }
    }
}

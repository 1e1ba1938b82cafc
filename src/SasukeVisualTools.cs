/*
 * Provides visual and tooling pieces for the YoungSasuke character: probes and a mover for fire
 * projectiles, a pooled ground-scrape effect, a flag-triggered review routine, and a sprite cache
 * for icons. The scrape effect is set up once by Initialize. After that, Emit records a contact
 * point and bursts particles, while LateUpdate redraws jittered arcs until a short timer runs out.
 * The review waits for the game to load, hosts a local run and spawns a frozen copy of the
 * character. It then rebuilds the visual for each asset pass and writes PNG screenshots per
 * costume, clip and camera bearing into the assets folder. Icons are read from disk once per name
 * and then reused from a dictionary.
 */
using RoR2;
using RoR2.Networking;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;
using System.Collections;
using MonoMod.RuntimeDetour;

namespace EvriNia
{
    /// <summary>
    /// Records, every physics step, how far a projectile strays from a straight shot: the largest
    /// angle between its facing and direction, the largest sideways distance from the line through
    /// origin, and the peak spin, plus the latest speed. origin and direction have to be set before
    /// the first step so the maxima are measured from the intended line.
    /// </summary>
    public sealed class FireStraightProbe : MonoBehaviour
    {
        public Vector3 origin, direction; public float angle, side, omega, speed;
        void FixedUpdate()
        {
            var body = GetComponent<Rigidbody>();
            // Without a Rigidbody nothing is measured, so every field keeps its starting value.
            if (!body) return;
            // Max keeps the peak seen so far, so a 3 degree wobble followed by straight flight
            // still reports 3.
            angle = Mathf.Max(angle, Vector3.Angle(transform.forward, direction));
            // Projecting the offset onto the plane normal to direction strips out forward travel:
            // 10 units ahead and 0.5 to one side reads 0.5.
            side = Mathf.Max(side, Vector3.ProjectOnPlane(transform.position - origin, direction).magnitude);
            omega = Mathf.Max(omega, body.angularVelocity.magnitude);
            // Speed is overwritten each step, unlike the three peak values above.
            speed = body.velocity.magnitude;
        }
    }
    /// <summary>
    /// Pushes its object along world +Z at 65 units per second whatever its rotation; in
    /// FixedUpdate Time.deltaTime is the fixed step, so a 0.02 s step moves it 1.3 units.
    /// </summary>
    public sealed class FirePolishMove : MonoBehaviour
    {
        void FixedUpdate() => transform.position += Vector3.forward * 65f * Time.deltaTime;
    }

    /// <summary>
    /// Shows a brief scrape where a hand meets the ground, using four pooled arc lines and two
    /// particle systems. Initialize must run before Emit, because Emit uses sparks and debris
    /// without checking them. Each Emit restarts a 0.09 s window in which LateUpdate redraws the
    /// arcs with new random jitter every frame.
    /// </summary>
    public sealed class SasukeGroundDrag : MonoBehaviour
    {
        /// <summary>
        /// Fixed pool: after Initialize, arcs are only toggled and repositioned, never created.
        /// </summary>
        readonly LineRenderer[] lines = new LineRenderer[4];
        ParticleSystem sparks, debris;
        /// <summary>
        /// Shared between Emit and LateUpdate: until is the Time.time at which the arcs hide, and
        /// the other fields describe the latest contact.
        /// </summary>
        float until; Vector3 point, normal, hand; Color color;
        /// <summary>
        /// Counts Emit calls for the component's whole life; StopContact does not reset it.
        /// </summary>
        public int Emissions { get; private set; }
        /// <summary>
        /// Adds the live particles of both systems, counting a missing or destroyed system as zero.
        /// </summary>
        public int LiveParticles => (sparks ? sparks.particleCount : 0) + (debris ? debris.particleCount : 0);
        public void Initialize(Material soft, Material electric)
        {
            // Sparks allow up to 96 small particles living 0.24 s; debris allows 64 larger ones
            // living 0.42 s.
            sparks = Make("Ground sparks", soft, 96, .24f, .035f);
            debris = Make("Brief ground debris", soft, 64, .42f, .085f);
            for (int i = 0; i < lines.Length; i++)
            {
                var go = new GameObject("Pooled scrape arc"); go.transform.SetParent(transform, false);
                // Five points per arc: indices 0 and 4 are fixed ends, and the three between are
                // jittered.
                var line = go.AddComponent<LineRenderer>(); line.sharedMaterial = electric; line.positionCount = 5;
                // Starts hidden; LateUpdate enables it only inside the Emit window.
                line.startWidth = .034f; line.endWidth = .006f; line.useWorldSpace = true; line.enabled = false;
                lines[i] = line;
            }
        }
        /// <summary>
        /// Builds a particle system that never emits by itself, with looping, play-on-awake,
        /// emission and shape all off, so particles come only from explicit Emit calls. Start speed
        /// is zero because each Emit supplies its own velocity. Particles fade from full alpha to
        /// zero over their life and fall under 0.7 gravity.
        /// </summary>
        ParticleSystem Make(string name, Material mat, int limit, float life, float size)
        {
            // Stopping and clearing right after AddComponent discards anything the new system may
            // already have started.
            var go = new GameObject(name); go.transform.SetParent(transform, false); var ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main; main.loop = false; main.playOnAwake = false; main.maxParticles = limit; main.startLifetime = life;
            main.startSize = new ParticleSystem.MinMaxCurve(size * .55f, size); main.startSpeed = 0; main.gravityModifier = .7f;
            // World simulation leaves emitted particles where they spawned when the character
            // moves on.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = ps.emission; emission.enabled = false; var shape = ps.shape; shape.enabled = false;
            var fade = ps.colorOverLifetime; fade.enabled = true;
            var gradient = new Gradient(); gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) }, new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0, 1) });
            fade.color = gradient;
            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
            return ps;
        }
        public void Emit(Vector3 ground, Vector3 up, Vector3 handPoint, Vector3 velocity, bool purple, bool black = false)
        {
            // Black mode gives white arcs; otherwise they are purple or cyan. Arcs stay visible
            // only while Emit is called again within 0.09 s of the last call.
            point = ground; normal = up; hand = handPoint; color = black ? Color.white : purple ? new Color(.75f, .25f, 1f) : new Color(.3f, .8f, 1f); until = Time.time + .09f; Emissions++;
            // back points against the motion along the ground and t1 lies across it, so particles
            // trail behind the hand; a velocity of zero or one parallel to up leaves both zero, so
            // particles only rise.
            Vector3 t1, backward = Vector3.ProjectOnPlane(velocity, up); var back = -backward.normalized; t1 = Vector3.Cross(up, back);
            // Each call adds ten sparks spread up to 0.25 units sideways. They move 1 to 3 units
            // per second backward, 0.8 to 2.5 upward and up to 1 sideways, tinted halfway to
            // white.
            for (int i = 0; i < 10; i++) sparks.Emit(new ParticleSystem.EmitParams { position = point + up * .04f + t1 * UnityEngine.Random.Range(-.25f,.25f), velocity = back * UnityEngine.Random.Range(1f,3f) + up * UnityEngine.Random.Range(.8f,2.5f) + t1 * UnityEngine.Random.Range(-1f,1f), startColor = (Color32)Color.Lerp(color, Color.white, .5f) }, 1);
            // Four brownish debris particles leave from the contact point itself, moving more
            // slowly than the sparks.
            for (int i = 0; i < 4; i++) debris.Emit(new ParticleSystem.EmitParams { position = point + up * .04f, velocity = back * UnityEngine.Random.Range(.4f,1.8f) + up * UnityEngine.Random.Range(.7f,1.8f) + t1 * UnityEngine.Random.Range(-.8f,.8f), startColor = (Color32)new Color(.35f, .3f, .23f, .85f) }, 1);
        }
        /// <summary>
        /// Ends the window and hides every arc at once, rather than waiting for the timer.
        /// </summary>
        public void StopContact() { until = 0; foreach (var line in lines) if (line) line.enabled = false; }
        void LateUpdate()
        {
            for (int i = 0; i < lines.Length; i++)
            {
                // Visibility is re-evaluated every frame, so the arcs hide by themselves once
                // until has passed.
                var line = lines[i]; if (!line) continue; line.enabled = Time.time < until;
                if (!line.enabled) continue;
                line.startColor = Color.Lerp(color, Color.white, .65f); line.endColor = color;
                // Each arc ends at a random in-plane point up to 0.3 + 0.18·i units out, from 0.3
                // for the first arc to 0.84 for the fourth, lifted 0.03 above the surface.
                var midpoint = point + Vector3.ProjectOnPlane(UnityEngine.Random.insideUnitSphere, normal) * (.3f + i * .18f) + normal * .03f;
                // Arc 0 starts at the hand and the others just above the contact point. j/4 steps
                // 0, 0.25, 0.5, 0.75 and 1 along the line, and only the three interior points get
                // up to 0.08 of in-plane jitter.
                for (int j = 0; j < 5; j++) line.SetPosition(j, Vector3.Lerp(i == 0 ? hand : point + normal * .04f, midpoint, j / 4f) + (j == 0 || j == 4 ? Vector3.zero : Vector3.ProjectOnPlane(UnityEngine.Random.insideUnitSphere, normal) * .08f));
            }
        }
    }

    /// <summary>
    /// Runs only when a RUN_HEAD_TEST file exists in the assets folder, and that file's trimmed
    /// text becomes the first filename prefix. Init hooks application load and starts Run on the
    /// plugin's coroutine host.
    /// </summary>
    public static class SasukeHeadTest
    {
        static string prefix;
        public static void Init()
        {
            string flag = System.IO.Path.Combine(SasukeVisual.Assets, "RUN_HEAD_TEST");
            if (!File.Exists(flag)) return;
            prefix = File.ReadAllText(flag).Trim();
            RoR2.RoR2Application.onLoad += () => HenryPlugin.instance.StartCoroutine(Run());
        }
        static IEnumerator Run()
        {
            // Fixed delays throughout give menus, the run and the spawned body time to settle,
            // instead of waiting on events.
            yield return new WaitForSeconds(12);
            // With nobody signed in, a guest profile is copied from the default profile through
            // non-public members and added as the main user, with saving turned off.
            if (!LocalUserManager.isAnyUserSignedIn)
            {
                typeof(UserProfile).GetMethod("LoadDefaultProfile", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public).Invoke(null, null);
                var defaultProfile = (UserProfile)typeof(UserProfile).GetField("defaultProfile", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
                    .GetValue(null);
                var profile = (UserProfile)Activator.CreateInstance(typeof(UserProfile), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, new object[] { defaultProfile }, null);
                profile.canSave = false; profile.name = "Head review guest"; LocalUserManager.AddMainUser(profile);
            }
            RoR2.Console.instance.SubmitCmd(null, "host 1", false);
            // Polls once a second for up to 60 seconds; if the lobby never appears, the review
            // ends without logging.
            for (int i = 0; i < 60 && !PreGameController.instance; i++) yield return new WaitForSeconds(1);
            if (!PreGameController.instance) yield break;
            yield return new WaitForSeconds(3);
            // Only the local player's body preference is changed.
            foreach (var user in UnityEngine.Object.FindObjectsOfType<NetworkUser>()) if (user.isLocalPlayer) user.SetBodyPreference(BodyCatalog.FindBodyIndex("YoungSasukeBody"));
            yield return new WaitForSeconds(1);
            PreGameController.instance.StartRun();
            // Waits up to 60 seconds for both the run and the scene info.
            for (int i = 0; i < 60 && (!RoR2.Run.instance || !SceneInfo.instance); i++) yield return new WaitForSeconds(1);
            yield return new WaitForSeconds(5);
            // Takes the middle entry of the human-hull ground nodes, for example node 20 of 40,
            // and spawns two units above it.
            var nodes = SceneInfo.instance.groundNodes.GetActiveNodesForHullMask(HullMask.Human); SceneInfo.instance.groundNodes.GetNodePosition(nodes[nodes.Count / 2], out var pos); pos += Vector3.up * 2;
            var master = UnityEngine.Object.Instantiate(MasterCatalog.FindMasterPrefab("YoungSasukeMonsterMaster")).GetComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Player; NetworkServer.Spawn(master.gameObject);
            // AI and state machines on the master are disabled so that the spawned copy stays
            // idle.
            foreach (var ai in master.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;
            foreach (var machine in master.GetComponents<EntityStateMachine>()) machine.enabled = false;
            var body = master.SpawnBody(pos, Quaternion.identity);
            yield return new WaitForSeconds(12);
            // A very large health pool keeps the body alive through the long capture.
            body.baseMaxHealth = 100000; body.RecalculateStats(); body.healthComponent.health = 100000;
            var visual = SasukeVisual.Find(body);
            // Movement, entity states and the visual's own update are switched off, so poses come
            // only from the sampling below.
            foreach (var machine in body.GetComponents<EntityStateMachine>()) machine.enabled = false;
            body.characterMotor.enabled = false;
            visual.enabled = false;
            foreach (string pipeline in new[] { "Before", "After" })
            {
                // prefix carries the pass name into every file name that Capture writes during
                // this pass.
                prefix = pipeline;
                var parent = visual.transform.parent.gameObject;
                UnityEngine.Object.DestroyImmediate(visual.gameObject);
                foreach (var skin in new[] { new { Name = "Original", File = "Baseline-Original.json" }, new { Name = "Chunin", File = "Baseline-Chunin.json" } })
                {
                    // The Before pass reads the Baseline-*.json files and the After pass reads
                    // Original.json and Chunin.json. Each result goes into the static field named
                    // by the lowercased skin name and into its slot of the cached models array,
                    // which Build and Start read.
                    var model = typeof(SasukeVisual).GetMethod("ReadModel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                        .Invoke(null, new object[] { pipeline == "Before" ? skin.File : skin.Name + ".json" });
                    typeof(SasukeVisual).GetField(skin.Name.ToLower(), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, model);
                    ((Array)typeof(SasukeVisual).GetField("models", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).SetValue(model, skin.Name == "Original" ? 0 : 1);
                }
                ((IDictionary)typeof(SasukeVisual).GetField("clips", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
                visual = SasukeVisual.Build(parent, false);
                // One frame lets the rebuilt visual initialise before its update is disabled.
                yield return null;
                visual.enabled = false;
                foreach (int skin in new[] { 0, 1 })
                {
                    // Only one costume is active at a time: skin 0 shows OriginalCostume and skin
                    // 1 shows ChuninCostume.
                    visual.transform.Find("OriginalCostume").gameObject.SetActive(skin == 0); visual.transform.Find("ChuninCostume").gameObject.SetActive(skin == 1);
                    foreach (var clipName in new[] { "Selection_Idle", "Ninja_Run", "HandSigns", "Combat_Idle", "Fireball_Cast", "Chidori_ChargedRun" })
                    {
                        visual.player.Stop(); visual.player.Play(clipName, UnityEngine.PlayMode.StopAll); visual.player[clipName].weight = 1;
                        // Speed zero freezes the clip at a set time: 80/60 ≈ 1.333 s into
                        // Fireball_Cast, 0.6 s into HandSigns and 0.2 s otherwise. Sample applies
                        // that pose immediately.
                        visual.player[clipName].time = clipName == "Fireball_Cast" ? 80f / 60f : clipName == "HandSigns" ? .6f : .2f; visual.player[clipName].speed = 0; visual.player.Sample();
                        yield return null;
                        // Names end in the bearing, which Capture reads to choose the camera
                        // direction.
                        foreach (string bearing in new[] { "Front", "Side", "ThreeQuarter" }) Capture(visual, skin + "_" + clipName + "_" + bearing, false);
                        // _Full gives a body-wide view and _Hair_Rear a view from behind, both
                        // taken only for the idle pose.
                        if (clipName == "Selection_Idle") { Capture(visual, skin + "_Full", true); Capture(visual, skin + "_Hair_Rear", false); }
                    }
                    foreach (var clipName in new[] { "Fireball_Cast", "Chidori_ChargedRun", "Chidori_HoldToRun" })
                    {
                        visual.player.Stop(); visual.player.Play(clipName, UnityEngine.PlayMode.StopAll); visual.player[clipName].weight = 1; visual.player[clipName].speed = 0;
                        // Frames are stepped at 30 per second: 55 frames span 1.8 s of
                        // Fireball_Cast, 25 span 0.8 s of the charged run and 10 span 0.3 s of the
                        // hold.
                        int count = clipName == "Fireball_Cast" ? 55 : clipName == "Chidori_HoldToRun" ? 10 : 25;
                        for (int f = 0; f < count; f++)
                        {
                            visual.player[clipName].time = f / 30f; visual.player.Sample(); yield return null;
                            Capture(visual, "Motion_" + skin + "_" + clipName + "_" + f.ToString("D3"), false);
                            // This extra name ends in _Side, so the same pose is also shot from
                            // the side.
                            if (clipName == "Chidori_ChargedRun") Capture(visual, "MotionSide_" + skin + "_" + clipName + "_" + f.ToString("D3") + "_Side", false);
                        }
                    }
                }
            }
            // By this point prefix holds the last pass name, so a finished review logs After.
            Log.Info("HEAD_REVIEW_DONE " + prefix);
        }
        /// <summary>
        /// Records two real Fireball casts by the local player's body, each to a WAV file with a
        /// mid-cast screenshot: one quiet, and one with two stock combat sounds added. It leaves
        /// any vehicle seat first, and it stops when there is no body or no state machine named
        /// Weapon.
        /// </summary>
        static IEnumerator ActualCasts()
        {
            NetworkUser localUser = UnityEngine.Object.FindObjectsOfType<NetworkUser>().FirstOrDefault(x => x.isLocalPlayer);
            CharacterBody body = localUser && localUser.master ? localUser.master.GetBody() : null;
            if (!body)
            {
                Log.Info("HEAD_CAST_UNAVAILABLE no local body");
                yield break;
            }
            VehicleSeat seat = UnityEngine.Object.FindObjectsOfType<VehicleSeat>().FirstOrDefault(x => x.currentPassengerBody == body);
            // The three-second wait after ejection comes before the cast starts.
            if (seat) { seat.EjectPassenger(); yield return new WaitForSeconds(3); }
            Log.Info("HEAD_CAST_BODY " + body.name + " player=" + body.isPlayerControlled + " inVehicle=" + UnityEngine.Object.FindObjectsOfType<VehicleSeat>().Any(x => x.currentPassengerBody == body));
            EntityStateMachine weapon = body.GetComponents<EntityStateMachine>().FirstOrDefault(x => x.customName == "Weapon");
            if (!weapon) yield break;
            body.baseMaxHealth = 100000; body.RecalculateStats(); body.healthComponent.health = 100000;
            foreach (bool combat in new[] { false, true })
            {
                string label = combat ? "Cast-WithCombatCues" : "Cast-Quiet";
                // The start result is logged next to the label so that a failed capture shows in
                // the log.
                Log.Info("HEAD_ACTUAL_CAPTURE " + label + " " + AkSoundEngine.StartOutputCapture(System.IO.Path.Combine(SasukeVisual.Assets, label + ".wav")));
                weapon.SetNextState(new Fireball());
                yield return new WaitForSeconds(.4f);
                // Within a pass, the shot sound plays 0.4 s after the cast starts, the screenshot
                // comes at 1.4 s with the impact sound, and capture stops at 3.7 s.
                if (combat) RoR2.Util.PlaySound("Play_commando_M1", body.gameObject);
                yield return new WaitForSeconds(1f);
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(SasukeVisual.Assets, label + "-Gameplay.png"));
                if (combat) RoR2.Util.PlaySound("Play_mage_m2_impact", body.gameObject);
                yield return new WaitForSeconds(2.3f);
                Log.Info("HEAD_ACTUAL_STOP " + AkSoundEngine.StopOutputCapture());
                yield return new WaitForSeconds(1f);
            }
        }
        /// <summary>
        /// Posts the fire prep and release events directly on a temporary sound object, without
        /// casting, and records each variant to a WAV file. The object sits at the existing
        /// listener, or carries its own listener when none is found.
        /// </summary>
        static IEnumerator AudioProbe()
        {
            Log.Info("HEAD_AUDIO_NETWORK client=" + NetworkClient.active + " server=" + NetworkServer.active);
            var go = new GameObject("Fireball diagnostic source");
            var listener = UnityEngine.Object.FindObjectOfType<AkAudioListener>(); if (listener) go.transform.position = listener.transform.position;
            go.AddComponent<AkGameObj>(); if (!listener) go.AddComponent<AkAudioListener>();
            foreach (bool combat in new[] { false, true })
            {
                string label = combat ? "SimulatedCombat" : "QuietStage";
                Log.Info("HEAD_AUDIO_CAPTURE " + label + " " + AkSoundEngine.StartOutputCapture(System.IO.Path.Combine(SasukeVisual.Assets, "Fireball-" + label + ".wav")));
                AkSoundEngine.SetRTPCValue("YS04_FirePitch", 0, go);
                uint prep = AkSoundEngine.PostEvent("Play_YS04_fire_prep_local", go); Log.Info("HEAD_AUDIO_PREP " + prep);
                if (combat) RoR2.Util.PlaySound("Play_commando_M1", go);
                // Prep plays for 80/60 s, the same time as the frozen Fireball_Cast pose in Run,
                // then fades out over 20 ms before release is posted.
                yield return new WaitForSeconds(80f / 60f);
                AkSoundEngine.StopPlayingID(prep, 20);
                uint release = AkSoundEngine.PostEvent("Play_YS04_fire_release_local", go); Log.Info("HEAD_AUDIO_RELEASE " + release);
                if (combat) RoR2.Util.PlaySound("Play_mage_m2_impact", go);
                yield return new WaitForSeconds(2.3f);
                Log.Info("HEAD_AUDIO_STOP " + AkSoundEngine.StopOutputCapture());
                yield return new WaitForSeconds(.4f);
            }
            UnityEngine.Object.Destroy(go);
        }
        /// <summary>
        /// Renders one 720×720 PNG into the assets folder, named Head_ + prefix + _ + name.
        /// Beforehand, a disabled throwaway CameraRigController on the player team is passed to
        /// UpdateForCamera with disableFade set. The model is thus updated as if a player camera
        /// saw it, with fading disabled.
        /// </summary>
        static void Capture(SasukeVisual visual, string name, bool full)
        {
            var model = visual.GetComponentInParent<CharacterModel>();
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public;
            var observerObject = new GameObject("Observer"); observerObject.SetActive(false);
            var observer = observerObject.AddComponent<CameraRigController>();
            typeof(CameraRigController).GetField("<targetTeamIndex>k__BackingField", flags).SetValue(observer, TeamIndex.Player);
            typeof(CharacterModel).GetField("disableFade", flags).SetValue(model, true);
            typeof(CharacterModel).GetMethod("UpdateForCamera", flags).Invoke(model, new object[] { observer });
            UnityEngine.Object.Destroy(observerObject);
            var head = visual.Bone("head");
            visual.GetComponentsInChildren<SkinnedMeshRenderer>().First(r => r.name.StartsWith("Face"));
            Array.IndexOf(visual.bones, head);
            // Head shots aim 0.2 units above the neck along the model's up axis; full shots aim at
            // the body's core.
            var centre = full ? visual.body.corePosition : visual.Bone("neck").position + visual.transform.up * .2f;
            var camera = new GameObject("Head review camera").AddComponent<Camera>();
            camera.renderingPath = RenderingPath.DeferredShading;
            // Offsets are in model space. Head offsets are about one unit long, while the full
            // view's (2, 1, 3) is about 3.7. full takes precedence over the name, and ThreeQuarter
            // or any unmatched name falls to the last vector.
            var direction = full ? new Vector3(2f, 1f, 3f) : name.EndsWith("_Side") ? new Vector3(.98f, .05f, 0f) : name.EndsWith("_Rear") ? new Vector3(0f, .05f, -.98f) : name.EndsWith("_Front") ? new Vector3(0f, .05f, .98f) : new Vector3(.4f, .05f, .92f);
            camera.transform.position = centre + visual.transform.TransformDirection(direction);
            camera.transform.LookAt(centre);
            camera.fieldOfView = 40; camera.nearClipPlane = 0.02f;
            // A directional light aligned with the camera lights the subject from the viewing
            // side.
            var fill = new GameObject("Review fill").AddComponent<Light>(); fill.type = LightType.Directional; fill.transform.rotation = camera.transform.rotation; fill.transform.position = camera.transform.position; fill.intensity = 1.8f; fill.range = 6;
            // Rendering into a texture and reading it back while it is active lets the image be
            // saved without using the screen.
            var texture = new RenderTexture(720, 720, 24); camera.targetTexture = texture; camera.Render(); RenderTexture.active = texture;
            var image = new Texture2D(720, 720, TextureFormat.RGB24, false); image.ReadPixels(new Rect(0, 0, 720, 720), 0, 0); image.Apply();
            File.WriteAllBytes(Path.Combine(SasukeVisual.Assets, "Head_" + prefix + "_" + name + ".png"), image.EncodeToPNG());
            // Everything created here is destroyed, because a review calls Capture 2 passes × 2
            // skins × (20 stills + 115 motion frames) = 540 times.
            RenderTexture.active = null; UnityEngine.Object.Destroy(texture);
            UnityEngine.Object.Destroy(image); UnityEngine.Object.Destroy(camera.gameObject); UnityEngine.Object.Destroy(fill.gameObject);
        }
    }

    /// <summary>
    /// Turns PNG files from the Icons folder under the assets path into sprites, loading each name
    /// once and keeping the result for later calls.
    /// </summary>
    public static class SasukeIcons
    {
        static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();
        public static Sprite Get(string name)
        {
            Sprite existing;
            // Names are cached by exact string; if the file is missing, ReadAllBytes throws and
            // nothing is cached.
            if (cache.TryGetValue(name, out existing)) return existing;
            // LoadImage replaces the 2×2 size with the PNG's own dimensions, which the sprite rect
            // then reads.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(SasukeVisual.Assets, "Icons", name + ".png")));
            texture.name = "YoungSasuke_" + name; texture.wrapMode = TextureWrapMode.Clamp; texture.filterMode = FilterMode.Bilinear;
            // The rect covers the whole image and the pivot is at its centre.
            existing = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
            existing.name = texture.name; cache[name] = existing; return existing;
        }
    }
}

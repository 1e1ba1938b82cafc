/*
 * Runs an automated in-game check of the DeadmanDannyBody survivor when the game is launched with
 * one of five command-line flags. It hosts a local game, selects that body, and then drives the
 * body's input bank from its own flag fields, while hooks stop the local player controller from
 * overwriting them. The flags choose one of four coroutine sequences, and Guard steps it: each
 * Check writes a PASS or FAIL line to a text report beside the plugin, and the first thrown
 * exception ends the run and quits the application. The tests teleport the character, spawn
 * enemies and invisible world-layer cubes, compare counters and tuning constants, and save PNG
 * captures beside the report. Update enforces a 150-second real-time limit so a stalled wait
 * cannot hang the process.
 */
using MelriTro.Runtime;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.Stats;
using RoR2.Skills;
using RoR2.UI;
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
namespace EvriNia.Survivors.Danny
{
    /// <summary>
    /// A negative order makes Unity call this component's Update and FixedUpdate before scripts
    /// left at the default order 0, so the inputs pushed in FixedUpdate are already in the input
    /// bank when default-order components run in the same step.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public sealed class DannySalvoSmokeTest : MonoBehaviour
    {
        /// <summary>
        /// The local player's Danny body, found once the run has started; every test sequence reads
        /// and moves it.
        /// </summary>
        private CharacterBody body;
        /// <summary>
        /// The body's input bank. FixedUpdate does nothing until this is set, so scripted input
        /// only begins after a test sequence has captured the body.
        /// </summary>
        private InputBankTest input;
        /// <summary>
        /// The controller whose Update and FixedUpdate the hooks skip. Only this instance is
        /// silenced; every other controller still runs its original code.
        /// </summary>
        private PlayerCharacterMasterController player;
        /// <summary>
        /// Scripted button states, copied into the input bank on each physics step. Setting a flag
        /// true, waiting, then setting it false acts as holding the button for that long and
        /// releasing it.
        /// </summary>
        private bool primary;
        private bool secondary;
        private bool jump;
        private bool utility;
        private bool special;
        private bool sprint;
        /// <summary>
        /// Scripted movement vector, written to the input bank's moveVector each physics step; zero
        /// means no steering input.
        /// </summary>
        private Vector3 move;
        /// <summary>
        /// Scripted aim direction, pushed each physics step. Tests recompute it from target
        /// positions just before each press.
        /// </summary>
        private Vector3 aim;
        /// <summary>
        /// Full path of the report file. Check, Guard, Update and Capture all use it, and Capture
        /// saves images into the same directory.
        /// </summary>
        private string report;
        /// <summary>
        /// Real-time start stamp that the timeout in Update measures from.
        /// </summary>
        private float started;

        /// <summary>
        /// Entry point: adds this component to the plugin's GameObject only when at least one test
        /// flag is on the command line, so normal launches never get a test runner.
        /// </summary>
        public static void StartIfRequested()
        {
            string[] args = Environment.GetCommandLineArgs();
            if (Array.Exists(args, arg => arg == "--danny-tuning-test") ||
                Array.Exists(args, arg => arg == "--danny-presentation-test") ||
                Array.Exists(args, arg => arg == "--danny-salvo-test") ||
                Array.Exists(args, arg => arg == "--danny-momentum-test") ||
                Array.Exists(args, arg => arg == "--danny-assets-test"))
                HenryPlugin.instance.gameObject.AddComponent<DannySalvoSmokeTest>();
        }

        /// <summary>
        /// Prepares the report and starts the guarded test coroutine once Unity starts the
        /// component.
        /// </summary>
        private void Start()
        {
            // Caps rendering at 30 frames per second for the run. Frame-based loops below, such as
            // the ride sampling and the 12-frame muzzle sampling, depend on the frame rate.
            Application.targetFrameRate = 30;
            string[] args = Environment.GetCommandLineArgs();
            // Picks the report name from the flags: tuning gives Tuning027.txt, presentation gives
            // Presentation026.txt, and salvo, momentum and assets all share Abilities025.txt. If
            // several flags are given, tuning wins, then presentation.
            report = Path.Combine(
                Path.GetDirectoryName(HenryPlugin.instance.Info.Location),
                Array.Exists(args, a => a == "--danny-tuning-test") ? "Tuning027.txt" :
                 Array.Exists(args, a => a == "--danny-presentation-test") ? "Presentation026.txt" : "Abilities025.txt");
            // WriteAllText replaces any earlier report, so each run's file holds only its own
            // results, starting with this header line.
            File.WriteAllText(report, "DANNY_SALVO_GAME_TEST\n");
            // Started before the coroutine, so the timeout also covers the setup waits.
            started = Time.realtimeSinceStartup;
            StartCoroutine(Guard());
        }

        /// <summary>
        /// Steps the chosen test coroutine by hand. C# forbids yield return inside a try block that
        /// has a catch clause, so MoveNext and Current are read inside the try and the yield
        /// happens after it. An exception from any step, including a failed Check, is logged as
        /// FAIL with the full exception text, and the application quits.
        /// </summary>
        private IEnumerator Guard()
        {
            string[] args = Environment.GetCommandLineArgs();
            // Same flag priority as the report name: tuning, then presentation, then momentum or
            // assets (both run MomentumTests), and otherwise the salvo and ability sequence in
            // Tests.
            IEnumerator run = Array.Exists(args, a => a == "--danny-tuning-test")
                ? TuningTests() : Array.Exists(args, a => a == "--danny-presentation-test") ? PresentationTests() :
                Array.Exists(args, a => a == "--danny-momentum-test") || Array.Exists(args, a => a == "--danny-assets-test") ? MomentumTests() : Tests();
            while (true)
            {
                object current;
                try
                {
                    // A false MoveNext means the sequence finished without throwing, which leaves
                    // the loop and leads to the completion line.
                    if (!run.MoveNext()) break;
                    current = run.Current;
                }
                catch (Exception error)
                {
                    // The exception text already contains the failing Check label, so a failed
                    // check appears twice: once from Check and once here.
                    File.AppendAllText(report, "FAIL: " + error + "\n");
                    Application.Quit();
                    yield break;
                }
                // Passes the inner sequence's yield instruction (a wait, WaitUntil or null) on to
                // Unity, so nested waits behave as if the inner coroutine ran directly.
                yield return current;
            }
            // Written only when the sequence ran to its end; a timeout or an exception never
            // reaches this line.
            File.AppendAllText(report, "SALVO_TEST_COMPLETE\n");
            Application.Quit();
        }

        /// <summary>
        /// Watchdog on real time, so it still counts while scaled time is slowed or stopped.
        /// </summary>
        private void Update()
        {
            // 150 seconds after Start. Update keeps running after this, so the FAIL line may be
            // appended more than once before the application actually exits.
            if (Time.realtimeSinceStartup - started > 150f)
            {
                File.AppendAllText(report, "FAIL: timeout\n");
                Application.Quit();
            }
        }

        /// <summary>
        /// Records one assertion. A false result is logged and then thrown, so the rest of the
        /// sequence is skipped and Guard ends the run.
        /// </summary>
        private void Check(bool ok, string label)
        {
            File.AppendAllText(report, (ok ? "PASS: " : "FAIL: ") + label + "\n");
            if (!ok) throw new Exception(label);
        }

        /// <summary>
        /// Checks HUD placement, screenshots of HUD, pause and settings, the hose material, rocket
        /// reach, steering in powered flight and the backblast impulse. The first part joins a
        /// local game as Danny and is shared by every sequence.
        /// </summary>
        private IEnumerator TuningTests()
        {
            // Gives the title screen time to load before the console command is sent.
            yield return new WaitForSeconds(3f);
            // Console command to host a local game. Its reply is not read; the next wait polls for
            // the pre-game lobby instead.
            RoR2.Console.instance.SubmitCmd((NetworkUser)null, "host 0", false);
            // Waits for the lobby controller and at least one local network user, since the body
            // preference is set on the first local user.
            yield return new WaitUntil(() => PreGameController.instance && NetworkUser.readOnlyLocalPlayersList.Count > 0);
            // Selects the body registered as DeadmanDannyBody for that user before the launch.
            NetworkUser.readOnlyLocalPlayersList[0].SetBodyPreference(BodyCatalog.FindBodyIndex("DeadmanDannyBody"));
            yield return new WaitForSeconds(0.5f);
            PreGameController.instance.StartLaunch();
            // Waits until a local user's cached body carries DannyBodyDriver, which marks it as
            // the Danny body and not some other spawned body.
            yield return new WaitUntil(() => Run.instance && LocalUserManager.readOnlyLocalUsersList.Any(u => u.cachedBody && u.cachedBody.GetComponent<DannyBodyDriver>()));
            body = LocalUserManager.readOnlyLocalUsersList.First(u => u.cachedBody && u.cachedBody.GetComponent<DannyBodyDriver>()).cachedBody;
            player = body.master.playerCharacterMasterController;
            input = body.inputBank;
            // God mode keeps test damage, falls and enemies from ending the run before the checks.
            body.healthComponent.godMode = true;
            // Starting aim, pushed from the next FixedUpdate on.
            aim = Vector3.forward;
            // Hooks both player-controller updates so the real device no longer writes into this
            // body's input bank. OnDestroy removes them.
            On.RoR2.PlayerCharacterMasterController.Update += SkipUpdate;
            On.RoR2.PlayerCharacterMasterController.FixedUpdate += SkipFixed;
            // A longer settle time than the other sequences before the HUD is inspected.
            yield return new WaitForSeconds(5f);

            DannyBodyDriver driver = body.GetComponent<DannyBodyDriver>();
            DannyJetpack jet = body.GetComponent<DannyJetpack>();
            CharacterMotor motor = body.characterMotor;
            DannyHud ui = body.GetComponent<DannyHud>();
            // The HUD instance whose target is this body; First throws if none exists, and Guard
            // turns that into a failure.
            HUD hud = HUD.readOnlyInstanceList.First(h => (UnityEngine.Object)h.targetBodyObject == body.gameObject);
            // The custom HUD root must sit under the native main UI panel and must not carry its
            // own Canvas, so it is drawn by the game's HUD canvas.
            Check(ui && ui.Root && ui.Root.IsChildOf(hud.mainUIPanel.transform) && !ui.Root.GetComponent<Canvas>(),
                "Heat and ammunition belong to the native HUD canvas without an overlay canvas");
            // Reflection looks for a non-public instance OnGUI on the jetpack type. Unity calls
            // OnGUI for immediate-mode drawing, so its absence means the jetpack draws no overlay
            // of that kind.
            Check(typeof(DannyJetpack).GetMethod("OnGUI", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) == null,
                "Jetpack no longer draws an independent immediate-mode overlay");
            // Puts visible values in the HUD (55 heat, 9 rounds, a recorded shot) before the
            // screenshot.
            jet.Heat.AddHeat(55f);
            driver.Ammunition = 9;
            driver.RecordShot();
            // Waits for end of frame so the capture sees a fully rendered frame.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(report), "Hud027Gameplay.png"));
            // From here on the waits use real time, since realtime waits keep counting even if
            // scaled time stops, which an open pause menu can cause.
            yield return new WaitForSecondsRealtime(0.3f);
            GameObject pause = PauseScreenController.InstantiatePauseScreen(false);
            // A null return from InstantiatePauseScreen fails here before GetComponent is used on
            // it.
            Check(pause, "Native pause menu opens with Danny's HUD in its background canvas");
            yield return new WaitForSecondsRealtime(0.7f);
            ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(report), "Hud027Paused.png"));
            yield return new WaitForSecondsRealtime(0.3f);
            PauseScreenController pauseController = pause.GetComponent<PauseScreenController>();
            pauseController.OpenSettingsMenu();
            yield return new WaitForSecondsRealtime(0.7f);
            ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(report), "Hud027Settings.png"));
            yield return new WaitForSecondsRealtime(0.3f);
            // Closes the pause screen, and with it the settings menu opened from it, before the
            // HUD is checked again.
            pauseController.DestroyPauseScreen(true);
            yield return new WaitForSecondsRealtime(0.5f);
            Check(ui.Root && ui.Root.gameObject.activeInHierarchy,
                "Gameplay HUD remains available after closing settings and pause");

            // Gathers every shared material on the model's skinned meshes whose name contains
            // DannyHoseOpaqueBlack.
            Material[] holeMaterials = body.modelLocator.modelTransform
                .GetComponentsInChildren<SkinnedMeshRenderer>()
                .SelectMany(r => r.sharedMaterials)
                .Where(m => m && m.name.Contains("DannyHoseOpaqueBlack"))
                .ToArray();
            // Each match must be near black (every channel below 0.05), fully opaque (alpha above
            // 0.99) and in a render queue below 3000, Unity's transparent queue, so it draws as
            // opaque geometry. An empty array fails.
            Check(holeMaterials.Length > 0 && holeMaterials.All(m =>
                    m.color.r < 0.05f && m.color.g < 0.05f && m.color.b < 0.05f &&
                    m.color.a > 0.99f && m.renderQueue < 3000),
                "Fuel hose uses its own opaque black material");
            Capture("Hose027.png", driver.Rig.VisualCenter);
            // Exact float comparisons against constants: a radius of 6.5 for a factor of 1, and a
            // rocket force of 31.
            Check(DannyGunRules.Radius(1f) == 6.5f && DannyTuning.RocketForce == 31f,
                "Enemy blast radius and close-range primary launch force remain unchanged");
            // RocketImpulse must return zero for an explosion 13 m away and a non-trivial impulse
            // (squared length above 1) at 12 m, so the self-launch cutoff lies between 12 and 13
            // m.
            Check(DannyGunRules.RocketImpulse(Vector3.forward * 13f, Vector3.zero, 1f, 1f) == Vector3.zero &&
                  DannyGunRules.RocketImpulse(Vector3.forward * 12f, Vector3.zero, 1f, 1f).sqrMagnitude > 1f,
                "Self-launch ends at 12.8m instead of the old 16m reach");

            // Temporary invisible floor on the world layer 40 m above the feet, wide enough (400
            // by 400) that the flight tests stay over it.
            GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.layer = LayerIndex.world.intVal;
            floor.transform.position = body.footPosition + Vector3.up * 40f;
            floor.transform.localScale = new Vector3(400f, 1f, 400f);
            floor.GetComponent<Renderer>().enabled = false;
            // Pushes the new transform into the physics scene now, so the floor collides before
            // the body is moved.
            Physics.SyncTransforms();
            // Puts the body 14 m above the floor and keeps it ungrounded for 0.2 s, so the motor
            // does not snap to ground before the launch.
            motor.Motor.SetPosition(floor.transform.position + Vector3.up * 14f, true);
            motor.Motor.ForceUnground(0.2f);
            yield return new WaitForSeconds(0.15f);
            // Holds right and jump for powered flight in the launch direction.
            move = Vector3.right;
            jump = true;
            // The impulse is the wanted velocity minus the current one, so if it adds to velocity
            // the body ends moving at about 30 right and 16 up whatever its earlier drift.
            driver.ApplyRocketImpulse(Vector3.right * 30f + Vector3.up * 16f - motor.velocity);
            yield return new WaitForSeconds(0.6f);
            // Logs velocity, position, grounding, air-momentum and flight state for diagnosis
            // before the assertion.
            File.AppendAllText(report, "ALIGNED: " + motor.velocity + ", position=" + body.corePosition +
                ", grounded=" + motor.isGrounded + ", carry=" + body.GetComponent<DannyAirMomentum>().Active +
                ", flying=" + jet.IsFlying + "\n");
            // After 0.6 s of powered flight with matching input, at least 27 of the 30 m/s
            // sideways speed must remain.
            Check(jet.IsFlying && motor.velocity.x > 27f,
                "Powered flight preserves launch speed while steering in its direction");
            // Reverses steering: within 0.5 s the sideways speed must cross zero (x below -0.5)
            // and stay under 15 in magnitude, showing braking and then travel in the new
            // direction.
            move = Vector3.left;
            yield return new WaitForSeconds(0.5f);
            File.AppendAllText(report, "OPPOSED: " + motor.velocity + "\n");
            Check(jet.IsFlying && motor.velocity.x < -0.5f && Mathf.Abs(motor.velocity.x) < 15f,
                "Opposing jetpack input brakes the launch and regains travel in the requested direction within half a second");
            // Releasing jump and input, then waiting 0.06 s (more than one physics step), ends
            // powered flight before the second, unpowered launch.
            jump = false;
            move = Vector3.zero;
            yield return new WaitForSeconds(0.06f);
            driver.ApplyRocketImpulse(Vector3.right * 30f + Vector3.up * 18f - motor.velocity);
            yield return new WaitForSeconds(0.6f);
            // Without jetpack input the arc must still keep more than 27 of the 30 m/s sideways
            // launch speed.
            Check(motor.velocity.x > 27f, "Unpowered airborne launch momentum still carries through the arc");
            // Puts the fuel burst state straight onto the Weapon machine with a forward direction,
            // bypassing the skill input.
            body.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon")
                .SetNextState(new DannyFuelBurst { Direction = Vector3.forward });
            yield return new WaitForSeconds(0.1f);
            // The backblast opposes the burst direction: with Force 12 and Lift 5 the last impulse
            // must be within 0.01 of (0, 5, -12).
            Check(DannyFuelTuning.Force == 12f && DannyFuelTuning.Lift == 5f && Vector3.Distance(driver.LastExternalImpulse, -Vector3.forward * 12f + Vector3.up * 5f) < 0.01f,
                "Actual backblast uses the reduced 12m/s push and 5m/s extra lift");
            UnityEngine.Object.Destroy(floor);
        }

        /// <summary>
        /// Checks the zipline arrival while it plays, then the charge effect's alignment with the
        /// muzzle. There is no settle wait after the body appears, because the arrival state has to
        /// be watched from its first frames.
        /// </summary>
        private IEnumerator PresentationTests()
        {
            yield return new WaitForSeconds(3f);
            RoR2.Console.instance.SubmitCmd((NetworkUser)null, "host 0", false);
            yield return new WaitUntil(() => PreGameController.instance && NetworkUser.readOnlyLocalPlayersList.Count > 0);
            NetworkUser.readOnlyLocalPlayersList[0].SetBodyPreference(BodyCatalog.FindBodyIndex("DeadmanDannyBody"));
            yield return new WaitForSeconds(0.5f);
            PreGameController.instance.StartLaunch();
            yield return new WaitUntil(() => Run.instance && LocalUserManager.readOnlyLocalUsersList.Any(u => u.cachedBody && u.cachedBody.GetComponent<DannyBodyDriver>()));
            body = LocalUserManager.readOnlyLocalUsersList.First(u => u.cachedBody && u.cachedBody.GetComponent<DannyBodyDriver>()).cachedBody;
            player = body.master.playerCharacterMasterController;
            input = body.inputBank;
            body.healthComponent.godMode = true;
            aim = Vector3.forward;
            On.RoR2.PlayerCharacterMasterController.Update += SkipUpdate;
            On.RoR2.PlayerCharacterMasterController.FixedUpdate += SkipFixed;

            DannyBodyDriver driver = body.GetComponent<DannyBodyDriver>();
            // The animation rig supplies the visual center and the bone transforms sampled below.
            DannyAnimationRig rig = driver.Rig;
            Transform[] bones = rig.GetComponentsInChildren<Transform>();
            // First throws if the rig has no bone named head or pelvis, which ends the run through
            // Guard.
            Transform head = bones.First(t => t.name == "head");
            Transform pelvis = bones.First(t => t.name == "pelvis");
            EntityStateMachine bodyMachine = body.GetComponents<EntityStateMachine>().First(m => m.customName == "Body");
            // Visual position at the start of the ride; the route check later needs it to have
            // moved more than 15 m.
            Vector3 initialCenter = rig.VisualCenter;
            // 100 is a starting value above any real head-to-pelvis distance, so the first sampled
            // frame replaces it. The camera distance starts at 0 and only grows.
            float minimumBodyHeight = 100, compressedCamera = 0;
            // Snapshot of the static camera frame counter, so only frames counted during this ride
            // are compared.
            int rideFrames = 0, cameraFrames = DannyZiplineSpawn.CameraFrames;
            bool rideSeen = false, zipline = false;
            // Samples once per rendered frame while the Body machine stays in the zipline spawn
            // state.
            while (bodyMachine.state is DannyZiplineSpawn)
            {
                yield return new WaitForEndOfFrame();
                // Rechecks the state after the wait, since the ride can end during it, and binds
                // the state to read its camera provider.
                if (!(bodyMachine.state is DannyZiplineSpawn entry)) break;
                rideFrames++;
                // Tracks the smallest head-to-pelvis distance seen; a value at or below 0.5 would
                // show a collapsed skeleton in some frame.
                minimumBodyHeight = Mathf.Min(minimumBodyHeight, Vector3.Distance(head.position, pelvis.position));
                // The camera rig following this body, if any. Frames where none exists are
                // skipped.
                CameraRigController camera = CameraRigController.readOnlyInstancesList.FirstOrDefault(c => (UnityEngine.Object)c.target == body.gameObject);
                // Camera distance is measured only while this rig is overridden by the ride's own
                // camera provider.
                if (camera && camera.IsOverrideCam(entry.CameraProvider))
                {
                    compressedCamera = Mathf.Max(compressedCamera,
                        Vector3.Distance(camera.currentCameraState.position, rig.VisualCenter));
                    // Takes a single ride screenshot through the scene camera, once more than 8
                    // ride frames have passed, so the shot is not from the first frames of the
                    // entry.
                    if (!rideSeen && rideFrames > 8)
                    {
                        Capture("Intro026Ride.png", rig.VisualCenter, camera.sceneCam);
                        rideSeen = true;
                    }
                }
                // Looks up the temporary zipline line by its exact object name.
                LineRenderer line = FindObjectsOfType<LineRenderer>()
                    .FirstOrDefault(l => l.name == "Danny blue arrival zipline");
                // The line counts as blue when its start color's blue is over twice its red and
                // its width multiplier is at least 0.05. The OR keeps the flag true once any frame
                // passes.
                if (line) zipline |= line.startColor.b > line.startColor.r * 2 && line.widthMultiplier >= 0.05f;
            }
            // More than 20 sampled frames (about two thirds of a second at 30 fps) and a recorded
            // route longer than 20 m.
            Check(rideFrames > 20 && DannyZiplineSpawn.LastRouteLength > 20f,
                "Map arrival travels a substantial world-tested route");
            // More than 20 camera frames during the ride, a captured ride frame, and the
            // overriding camera never farther than 12 m from the model.
            Check(DannyZiplineSpawn.CameraFrames - cameraFrames > 20 && rideSeen && compressedCamera < 12f,
                "Native player camera follows the riding model throughout entry");
            Check(zipline, "Visible blue zipline accompanies the route");
            Check(minimumBodyHeight > 0.5f,
                "Every sampled ride and release frame retains the full skeleton; minimum torso=" + minimumBodyHeight);
            Check(Vector3.Distance(initialCenter, rig.VisualCenter) > 15f,
                "Visible character traverses the entry route to its spawn");
            // Gives the arrival 0.7 s to hand control back before the release checks.
            yield return new WaitForSeconds(0.7f);
            // No rig presentation and no camera rig targeting this body with an override may
            // remain.
            Check(!rig.Presenting && RoR2.CameraRigController.readOnlyInstancesList
                      .Where(c => (UnityEngine.Object)c.target == body.gameObject).All(c => !c.hasOverride),
                  "Entry releases both animation and player camera back to gameplay");
            Check(!FindObjectsOfType<LineRenderer>().Any(l => l.name == "Danny blue arrival zipline"),
                "Temporary zipline is removed after arrival");

            DannyWeaponChargeVisual visual = body.GetComponent<DannyWeaponChargeVisual>();
            // Forces the charging visual on directly, without the primary button.
            driver.Charging = true;
            float maximumMuzzleError = 0;
            // Three pitches (down, level, up), each tested while recoil plays.
            float[] pitches = { -0.7f, 0, 0.7f };
            foreach (float pitch in pitches)
            {
                // For pitch 0 the vector (0.6, 0, 0.8) is already unit length. For 0.7 its length
                // is about 1.22, giving roughly (0.49, 0.57, 0.66) after normalizing.
                aim = new Vector3(0.6f, pitch, 0.8f).normalized;
                // Sets a 0.8 charge and starts a recoil animation so alignment is also tested
                // while the barrel moves.
                driver.ChargeFraction = 0.8f; rig.Fire(0.5f);
                // 12 frames per pitch, 36 in all; the worst error over all of them is kept.
                for (int i = 0; i < 12; i++)
                {
                    yield return new WaitForEndOfFrame();
                    maximumMuzzleError = Mathf.Max(maximumMuzzleError, visual.MuzzleError);
                    // Looks the muzzle bone up again each frame and reads its current animated
                    // position.
                    Transform liveMuzzle = bones.First(t => t.name == "muzzle_fx_attach");
                    // Takes the last point of each charge-tube line, converts it with the tube's
                    // transform to world space, and compares it with the live muzzle.
                    foreach (var tube in body.GetComponentsInChildren<LineRenderer>()
                                 .Where(l => l.name == "Original gun charge tube"))
                        maximumMuzzleError = Mathf.Max(maximumMuzzleError,
                            Vector3.Distance(tube.transform.TransformPoint(tube.GetPosition(tube.positionCount - 1)),
                                             liveMuzzle.position));
                }
            }
            // Both the component's own error and the tube endpoints must stay within a millimetre
            // (0.001) of the muzzle.
            Check(visual.Visible && maximumMuzzleError < 0.001f,
                "Charge glow and all ribbons stay on the actual barrel muzzle through pitch and recoil; max error=" + maximumMuzzleError);
            Transform muzzle = bones.First(t => t.name == "muzzle_fx_attach");
            // Barrel axis, from the muzzle's parent bone toward the muzzle.
            Vector3 direction = (muzzle.position - muzzle.parent.position).normalized;
            // A disabled camera renders only when Capture calls Render on its copy, so it never
            // draws to the screen.
            Camera verificationCamera = new GameObject("Muzzle verification camera").AddComponent<Camera>();
            verificationCamera.enabled = false;
            if (Camera.main) verificationCamera.CopyFrom(Camera.main);
            // Places the camera 1.8 m ahead along the barrel, 1.5 m to the side and 0.4 m up,
            // looking back at the muzzle. If the barrel pointed straight up or down, the cross
            // product with up would be zero and the side offset would vanish.
            verificationCamera.transform.position = muzzle.position + direction * 1.8f +
                Vector3.Cross(direction, Vector3.up) * 1.5f + Vector3.up * 0.4f;
            verificationCamera.transform.LookAt(muzzle.position);
            verificationCamera.fieldOfView = 45;
            Capture("Muzzle026.png", muzzle.position, verificationCamera);
            Destroy(verificationCamera.gameObject);
            driver.Charging = false;
            // One frame gives the visual time to react to the charge ending.
            yield return new WaitForEndOfFrame();
            Check(!visual.Visible, "Charge effect clears after charging ends");
        }

        /// <summary>
        /// Checks targeting, dive and jettison geometry against invisible test shapes, then each
        /// skill on spawned enemies: mines, primary charge and mark, jetpack, fuel, the grab
        /// ultimate and its recovery bounce, the slide, and the regular dive.
        /// </summary>
        private IEnumerator Tests()
        {
            yield return new WaitForSeconds(3f);
            RoR2.Console.instance.SubmitCmd((NetworkUser)null, "host 0", false);
            yield return new WaitUntil(() => PreGameController.instance && NetworkUser.readOnlyLocalPlayersList.Count > 0);
            NetworkUser.readOnlyLocalPlayersList[0].SetBodyPreference(BodyCatalog.FindBodyIndex("DeadmanDannyBody"));
            yield return new WaitForSeconds(0.5f);
            PreGameController.instance.StartLaunch();
            yield return new WaitUntil(() => Run.instance && LocalUserManager.readOnlyLocalUsersList.Any(u => u.cachedBody && u.cachedBody.GetComponent<DannyBodyDriver>()));
            body = LocalUserManager.readOnlyLocalUsersList.First(u => u.cachedBody && u.cachedBody.GetComponent<DannyBodyDriver>()).cachedBody;
            player = body.master.playerCharacterMasterController;
            input = body.inputBank;
            aim = Vector3.forward;
            body.healthComponent.godMode = true;
            On.RoR2.PlayerCharacterMasterController.Update += SkipUpdate;
            On.RoR2.PlayerCharacterMasterController.FixedUpdate += SkipFixed;
            // Shorter settle wait than the tuning sequence before the geometry tests start.
            yield return new WaitForSeconds(2f);

            // Invisible 1400 by 1400 floor far from the level at (10000, 1000, 10000), so the
            // level's own geometry does not interfere with these rays.
            GameObject aimFloor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            aimFloor.name = "Temporary aim-test floor";
            aimFloor.layer = LayerIndex.world.intVal;
            Vector3 origin = new Vector3(10000f, 1000f, 10000f);
            // The cube is 1 m thick and centered 0.5 m below the origin, so its top surface lies
            // exactly at the origin's height.
            aimFloor.transform.position = origin - Vector3.up * 0.5f;
            aimFloor.transform.localScale = new Vector3(1400f, 1f, 1400f);
            aimFloor.GetComponent<Renderer>().enabled = false;
            Physics.SyncTransforms();
            // All three rays start 2 m above the floor. A plain raycast down at 45 degrees would
            // meet it about 2 m ahead, and the shallow ray with slope 0.04 about 50 m ahead (2 /
            // 0.04).
            bool lookingDown = DannySalvo.FindTarget(new Ray(origin + Vector3.up * 2f, new Vector3(0, -1f, 1).normalized), origin, out Vector3 downTarget);
            bool lookingShallow = DannySalvo.FindTarget(new Ray(origin + Vector3.up * 2f, new Vector3(0, -0.04f, 1).normalized), origin, out Vector3 shallowTarget);
            // The upward ray never meets the floor, so FindTarget has to report some ground point
            // anyway.
            bool lookingUp = DannySalvo.FindTarget(new Ray(origin + Vector3.up * 2f, new Vector3(0, 0.4f, 1).normalized), origin, out Vector3 upTarget);
            // Targets must get farther as the aim rises (down before shallow before up), and the
            // upward target must be over 60 m out.
            Check(lookingDown && lookingShallow && lookingUp && downTarget.z < shallowTarget.z && shallowTarget.z < upTarget.z &&
                  upTarget.z - origin.z > 60f,
                "Looking down, shallow, and up selects progressively farther ground positions");
            // A forward dive from 40 m above the floor must find a landing over 150 m away, and
            // the dive direction for a forward aim must keep its y above -0.3, so it stays
            // shallow.
            bool landing = DannyDiveRules.FindLanding(origin + Vector3.up * 40f, Vector3.forward, out Vector3 landingPoint, out Vector3 landingNormal);
            Check(landing && landingPoint.z - origin.z > 150f && DannyDiveRules.Direction(Vector3.forward).y > -0.3f,
                "Shallow dive reaches far across ground instead of turning nearly straight down");
            // Radius is 10 at zero height, above 18 at 40, 28 at 80, and still 28 at 500, so the
            // cap is reached by 80 m.
            Check(DannyDiveRules.RadiusForHeight(0f) == 10f && DannyDiveRules.RadiusForHeight(40f) > 18f &&
                  DannyDiveRules.RadiusForHeight(80f) == 28f && DannyDiveRules.RadiusForHeight(500f) == 28f,
                "Dive radius grows with height and respects its cap");
            // The points checked here and in MomentumTests (0 gives 2, 25 gives 3.25, 100 gives 7)
            // all fit 2 + 0.05 × heat.
            Check(Mathf.Abs(DannyDiveRules.DamageCoefficient(25f) - 3.25f) < 0.001f &&
                  Mathf.Abs(DannyDiveRules.DamageCoefficient(100f) - 7f) < 0.001f,
                "Dive damage still scales with heat at the revised coefficients");
            // A 10 by 6 by 1 wall centered 10 m ahead, so its near face is at 9.5 m.
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.layer = LayerIndex.world.intVal;
            wall.transform.position = origin + Vector3.forward * 10f + Vector3.up * 3f;
            wall.transform.localScale = new Vector3(10f, 6f, 1f);
            wall.GetComponent<Renderer>().enabled = false;
            Physics.SyncTransforms();
            // A 22 m jettison beam cast forward from 2 m up must stop before 11 m, at the wall.
            Check(DannyFuel.EndPoint(new Ray(origin + Vector3.up * 2f, Vector3.forward), 22f).z - origin.z < 11f,
                "Jettison beam is stopped by world geometry");
            // The wall grows to 30 by 80 by 1 and is raised so it reaches from floor level to 80
            // m, covering the 40 m start height of the dive.
            wall.transform.position = origin + Vector3.forward * 10f + Vector3.up * 40f;
            wall.transform.localScale = new Vector3(30f, 80f, 1f);
            Physics.SyncTransforms();
            // With the wall between the dive and the far floor, FindLanding must return false.
            Check(!DannyDiveRules.FindLanding(origin + Vector3.up * 40f, Vector3.forward, out landingPoint, out landingNormal),
                "Dive preview rejects a floor beyond a blocking wall");
            Destroy(wall);
            Destroy(aimFloor);
            // Lower bounds only: a spacing of at least 10 and a radius of at least 5.5.
            Check(DannySalvoTuning.Spacing >= 10f && DannySalvoTuning.Radius >= 5.5f,
                "Mine preview and simulation use wider spacing and radius");
            Check(body.skillLocator.secondary.skillDef.skillName == "DannyStrixSalvo", "Secondary is Strix Salvo");

            // Enemy spawn point 12 m in front of the feet. A downward ray from 20 m above,
            // reaching 80 m, moves it 1 m above the hit ground; on a miss the unadjusted point is
            // used.
            Vector3 spawn = body.footPosition + Vector3.forward * 12f;
            if (Physics.Raycast(spawn + Vector3.up * 20f, Vector3.down, out RaycastHit ground, 80f, LayerIndex.world.mask))
                spawn = ground.point + Vector3.up;
            // Summons a golem on the monster team, ignoring team size limits, so it spawns even if
            // the stage is full.
            CharacterMaster master = new MasterSummon
            {
                masterPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/GolemMaster"),
                position = spawn,
                rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true
            }.Perform();
            // Waits for both the master and its body to exist before using them.
            yield return new WaitUntil(() => master && master.GetBody());
            CharacterBody target = master.GetBody();
            // Turns off every AI on the master so the target stands still and does not attack.
            foreach (BaseAI ai in master.GetComponents<BaseAI>())
                ai.enabled = false;
            // Raises base health to 5000, recalculates stats so maxHealth follows, then fills
            // health to that maximum, so several attacks can land without killing it.
            target.baseMaxHealth = 5000f;
            target.RecalculateStats();
            target.healthComponent.health = target.maxHealth;
            yield return new WaitForSeconds(3f);
            // Fixed random seeds make the safe-spot search repeat from run to run. The target goes
            // to a safe spot near the player's feet.
            Vector3? destination = TeleportHelper.FindSafeTeleportDestination(body.footPosition, target, new Xoroshiro128Plus(1337ul));
            if (destination.HasValue)
            {
                TeleportHelper.TeleportBody(target, destination.Value);
                // The player goes to a safe spot about 12 m behind the target; if none is found,
                // exactly 8 m behind it.
                Vector3? playerDestination = TeleportHelper.FindSafeTeleportDestination(
                    destination.Value - Vector3.forward * 12f, body, new Xoroshiro128Plus(1338ul));
                TeleportHelper.TeleportBody(body, playerDestination.HasValue
                    ? playerDestination.Value : destination.Value - Vector3.forward * 8f);
            }
            yield return new WaitForSeconds(0.5f);
            File.AppendAllText(report, "TARGET: foot=" + target.footPosition + " core=" + target.corePosition +
                " player=" + body.footPosition + "\n");
            // Aims at the target's feet so the mines are placed around it.
            aim = (target.footPosition - input.aimOrigin).normalized;
            // Static spawn counter; comparing its difference isolates this single cast.
            int beforeMines = DannySalvoMine.SpawnedCount;
            // A 0.2 s press and release, then 2 s for the mines to fall, arm and go off.
            secondary = true; yield return new WaitForSeconds(0.2f); secondary = false;
            yield return new WaitForSeconds(2f);
            // The count must rise by exactly three, neither more nor fewer.
            Check(DannySalvoMine.SpawnedCount == beforeMines + 3, "A released secondary casts exactly three falling mines");
            Check(DannySalvoMine.DetonatedCount > 0, "Grounded mine arms and proximity detonates");
            // The mark component is read from the target's health component object. If it is
            // missing the check fails, and the throw stops the run before the later uses.
            DannySalvoMark mark = target.healthComponent.GetComponent<DannySalvoMark>();
            Check(mark && mark.HasOwner(body.gameObject), "Mine damage applies the caster's mark");
            Check(target.healthComponent.health < target.maxHealth, "Mine explosion deals damage");
            aim = (target.corePosition - input.aimOrigin).normalized;
            // A 0.15 s tap is treated as a partial charge, which must not remove the caster's
            // mark.
            primary = true; yield return new WaitForSeconds(0.15f); primary = false;
            yield return new WaitForSeconds(0.6f);
            Check(mark.HasOwner(body.gameObject), "Partial primary leaves the mark available");
            // Adds the golem itself as a second owner, so the next step can show that consuming
            // the caster's mark leaves the other owner in place.
            mark.Apply(target.gameObject);
            float healthBeforeCharge = target.healthComponent.health;
            // Holding for 1.15 s counts as a full charge; the 0.3 s after release lets the hit and
            // the mark burst resolve.
            primary = true; yield return new WaitForSeconds(1.15f); primary = false;
            yield return new WaitForSeconds(0.3f);
            Check(!mark.HasOwner(body.gameObject), "Full-charge primary consumes the caster's mark");
            Check(mark.HasOwner(target.gameObject), "Consuming a mark preserves another owner's mark");
            Check(target.HasBuff(DannySalvo.Slow), "Mark consumption applies its slow");
            Check(target.healthComponent.health < healthBeforeCharge, "Charged hit and mark burst deal damage");
            Check(body.healthComponent.alive, "Caster remains alive");
            Check(body.skillLocator.secondary.cooldownRemaining > 0f, "Secondary enters cooldown");

            // Jetpack checks: takeoff, recovery from a downward impulse, and keeping an upward
            // launch.
            CharacterMotor motor = body.GetComponent<CharacterMotor>();
            DannyBodyDriver driver = body.GetComponent<DannyBodyDriver>();
            DannyJetpack jet = body.GetComponent<DannyJetpack>();
            // Takeoff is measured from the ground so the height gain starts from a known surface.
            yield return new WaitUntil(() => motor.isGrounded);
            float takeoffHeight = body.footPosition.y;
            // Jump stays held through the next three checks, so all of them run under powered
            // flight.
            jump = true;
            yield return new WaitForSeconds(1f);
            // After 1 s: flying, off the ground, rising at 7 m/s or more, and over 4 m above the
            // takeoff height.
            Check(jet.IsFlying && !motor.isGrounded && motor.velocity.y >= 7f && body.footPosition.y > takeoffHeight + 4f,
                "Held-space takeoff produces stronger lift and sustained climb");
            // A 70 m/s downward impulse while thrust is still held; after 1.2 s the climb must be
            // back to 7 m/s or more.
            driver.ApplyRocketImpulse(Vector3.down * 70f);
            yield return new WaitForSeconds(1.2f);
            Check(jet.IsFlying && !motor.isGrounded && motor.velocity.y >= 7f,
                "Held thrust recovers from downward rocket impulse without a release and repress");
            // A 40 m/s upward impulse; 0.15 s later the vertical speed must still exceed 25, so
            // thrust does not cap it.
            driver.ApplyRocketImpulse(Vector3.up * 40f);
            yield return new WaitForSeconds(0.15f);
            Check(motor.velocity.y > 25f, "Jetpack preserves upward rocket-launch momentum");
            jump = false;
            // 0.06 s covers a few physics steps so the release registers before the landing wait.
            yield return new WaitForSeconds(0.06f);
            yield return new WaitUntil(() => motor.isGrounded);

            CharacterMotor targetMotor = target.GetComponent<CharacterMotor>();
            // Moves the golem 8 m ahead, 2 m above the ground found by a downward ray, for the
            // flame tests.
            Vector3 targetPosition = body.footPosition + Vector3.forward * 8f;
            if (Physics.Raycast(targetPosition + Vector3.up * 20f, Vector3.down, out RaycastHit targetGround, 80f, LayerIndex.world.mask))
                targetPosition = targetGround.point + Vector3.up * 2f;
            targetMotor.Motor.SetPosition(targetPosition, true);
            yield return new WaitForSeconds(0.5f);
            aim = (target.corePosition - input.aimOrigin).normalized;
            // Adds 70 heat so the venting check has heat to remove, then records heat, the static
            // fuel counters, the impulse count and health as baselines.
            jet.Heat.AddHeat(70f);
            float heatBefore = jet.Heat.Heat;
            int ticksBefore = DannyFuel.TickHits;
            int burstsBefore = DannyFuel.Bursts;
            int impulsesBefore = driver.RocketImpulseCount;
            float healthBeforeFuel = target.healthComponent.health;
            // Holds utility for 0.75 s: flame ticks, damage, the armor debuff and over 25 heat
            // vented must all appear.
            utility = true;
            yield return new WaitForSeconds(0.75f);
            Check(DannyFuel.TickHits > ticksBefore && target.healthComponent.health < healthBeforeFuel,
                "Jettison flame ticks damage enemies");
            Check(target.HasBuff(DannyFuel.ArmorDebuff), "Flames apply the armor-reduction debuff");
            Check(jet.Heat.Heat < heatBefore - 25f, "Jettison vents heat faster than passive cooling");
            // Releasing the button must not finish the fuel state; the burst counter has to stay
            // unchanged.
            utility = false;
            yield return new WaitForSeconds(0.25f);
            Check(DannyFuel.Bursts == burstsBefore, "Releasing the toggle button does not prematurely finish Fuel");
            // A second short press ends it with exactly one backblast.
            utility = true; yield return new WaitForSeconds(0.1f); utility = false;
            yield return new WaitForSeconds(0.3f);
            Check(DannyFuel.Bursts == burstsBefore + 1, "Second press produces exactly one Jettison backblast");
            // The last impulse must be within 0.05 of opposite the aim times Force, plus Lift
            // upward. With Force 12 and Lift 5 that is 12 m/s back from the aim and 5 m/s up. The
            // rocket impulse count must not change.
            Check(Vector3.Distance(driver.LastExternalImpulse, -aim * DannyFuelTuning.Force + Vector3.up * DannyFuelTuning.Lift) < 0.05f &&
                  driver.RocketImpulseCount == impulsesBefore,
                "Backblast applies its aimed impulse without granting a primary rocket-slide trigger");
            Check(body.skillLocator.utility.cooldownRemaining > 0f, "Jettison utility enters cooldown");
            Check(DannyFuelTuning.Duration == 5f && DannyFuelTuning.Dps == 2.4f && DannyFuelTuning.BurstDamage == 4f &&
                  DannyFuelTuning.Armor >= 30f,
                "Fuel retains duration and armor strip at reduced damage");
            // Starts the channel state straight on the Weapon machine to time its full length.
            EntityStateMachine weapon = body.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon");
            int channelBursts = DannyFuel.Bursts;
            weapon.SetNextState(new DannyFuelChannel());
            // Still channeling at 2.3 s; by 5.5 s it must have ended with exactly one burst.
            yield return new WaitForSeconds(2.3f);
            Check(weapon.state is DannyFuelChannel, "Fuel continues beyond the original two-second duration");
            yield return new WaitForSeconds(3.2f);
            Check(DannyFuel.Bursts == channelBursts + 1 && !(weapon.state is DannyFuelChannel),
                "Fuel automatically finishes once at its five-second limit");
            // Waits for landing, since the burst can push the body off the ground.
            yield return new WaitUntil(() => motor.isGrounded);

            Check(body.skillLocator.special.skillDef.skillName == "DannyCloseTheDeal", "Special is Close the Deal");
            // Summons a queen-type enemy 5 m ahead and 2 m up, again on the monster team and
            // ignoring team limits.
            CharacterMaster bossMaster = new MasterSummon
            {
                masterPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/BeetleQueenMaster"),
                position = body.footPosition + Vector3.forward * 5f + Vector3.up * 2f,
                rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true
            }.Perform();
            yield return new WaitUntil(() => bossMaster && bossMaster.GetBody());
            CharacterBody boss = bossMaster.GetBody();
            foreach (BaseAI ai in bossMaster.GetComponents<BaseAI>())
                ai.enabled = false;
            // 50000 health lets it survive the slam so the release checks can run afterwards.
            boss.baseMaxHealth = 50000f;
            boss.RecalculateStats();
            boss.healthComponent.health = boss.maxHealth;
            yield return new WaitForSeconds(3f);
            // Moves the golem 4 m ahead and leaves it at 20% of max health, so it is both in grab
            // range and under the execution threshold.
            targetMotor.Motor.SetPosition(body.footPosition + Vector3.forward * 4f + Vector3.up * 2f, true);
            target.healthComponent.health = target.maxHealth * 0.2f;
            yield return new WaitForSeconds(0.2f);
            aim = (boss.corePosition - input.aimOrigin).normalized;
            // Also writes the aim straight into the input bank, so SelectTargets, called in this
            // same frame, sees it before the next FixedUpdate would copy it.
            input.aimDirection = aim;
            // Materializes the selection once: the boss must be in it, come first, and the list
            // must not exceed Capacity.
            CharacterBody[] selected = DannyUltimate.SelectTargets(body).ToArray();
            Check(selected.Contains(boss) && selected.First() == boss && selected.Length <= DannyUltimate.Capacity,
                "Boss is first in the capped grab selection");
            // Baselines of the static grab, slam and execution counters, plus health and heights
            // for the lift checks.
            int grabs = DannyUltimate.Grabs;
            int slams = DannyUltimate.Slams;
            int executions = DannyUltimate.Executions;
            float bossHealth = boss.healthComponent.health;
            float playerHeight = body.footPosition.y;
            float bossHeight = boss.footPosition.y;
            // Holding Special for 0.4 s must only aim: no grabs, and the Body machine in
            // DannyUltimateAim.
            special = true;
            yield return new WaitForSeconds(0.4f);
            Check(DannyUltimate.Grabs == grabs &&
                  body.GetComponents<EntityStateMachine>().First(m => m.customName == "Body").state is DannyUltimateAim,
                "Holding Special previews without grabbing or starting the slam");
            // The preview is found by its object name and must sit within 0.3 m of the same center
            // used for target selection.
            GameObject preview = GameObject.Find("Danny Grab Preview");
            Check(preview && Vector3.Distance(preview.transform.position, DannyUltimate.GrabCenter(body, aim)) < 0.3f,
                "Grab preview uses the same forward circle center as target selection");
            // Releasing Special commits: within 0.8 s at least two grabs (boss and golem) and a
            // grab component on the boss.
            special = false;
            yield return new WaitForSeconds(0.8f);
            Check(DannyUltimate.Grabs >= grabs + 2 && boss.GetComponent<DannyGrabbedTarget>(),
                "Ultimate simultaneously carries the boss and a smaller enemy");
            // Waits for end of frame and syncs physics transforms, so the animated hand and the
            // carried body are read from the same settled frame.
            yield return new WaitForEndOfFrame();
            Physics.SyncTransforms();
            File.AppendAllText(report, "GRIP: error=" + boss.GetComponent<DannyGrabbedTarget>().ContactError + "\n");
            // Contact error must be below 0.8 between the boss and the animated grip.
            Check(boss.GetComponent<DannyGrabbedTarget>().ContactError < 0.8f,
                "Priority target remains in contact with Danny’s animated hand grip");
            // Both Danny and the boss must be over 2 m above their heights before the cast.
            Check(body.footPosition.y > playerHeight + 2f && boss.footPosition.y > bossHeight + 2f,
                "Ultimate physically lifts Danny and the carried boss above the ground");
            DannySlamRecovery recovery = body.GetComponent<DannySlamRecovery>();
            int launches = DannySlamRecovery.Launches;
            // Waits for the slam counter to rise, then 0.14 s for the recovery launch to start.
            yield return new WaitUntil(() => DannyUltimate.Slams > slams);
            yield return new WaitForSeconds(0.14f);
            File.AppendAllText(report, "RECOVERY: launches=" + DannySlamRecovery.Launches + " before=" + launches +
                " active=" + recovery.Active + " launch=" + recovery.LastLaunch + " velocity=" + motor.velocity +
                " grounded=" + motor.isGrounded + "\n");
            // Exactly one launch, still tumbling, with at least 17.9 up and at least 35.9
            // horizontal. A launch of 36 across and 18 up passes both.
            Check(DannySlamRecovery.Launches == launches + 1 && recovery.Active && recovery.LastLaunch.y >= 17.9f &&
                  Vector3.ProjectOnPlane(recovery.LastLaunch, Vector3.up).magnitude >= 35.9f,
                "Ground slam launches one aimed arc and enters a visual tumble without a stun state");
            // During the tumble the Body machine is in the normal main state and the weapon lock
            // is gone, so the controls work again.
            Check(body.GetComponents<EntityStateMachine>().First(m => m.customName == "Body").state is GenericCharacterMain &&
                  !(weapon.state is DannyUltimateWeaponLock),
                "Normal character and weapon controls resume during the tumble");
            // Horizontal speed before the jump; the jump must keep more than half of it.
            float tumbleSpeed = Vector3.ProjectOnPlane(motor.velocity, Vector3.up).magnitude;
            jump = true;
            yield return new WaitForSeconds(0.08f);
            jump = false;
            Check(!recovery.Active && Vector3.ProjectOnPlane(motor.velocity, Vector3.up).magnitude > tumbleSpeed * 0.5f,
                "Jump cancels the tumble while conserving useful horizontal momentum");
            // After 2.5 s the slam must have happened exactly once, the boss must have lost
            // health, and the 20% golem must be dead from an execution.
            yield return new WaitForSeconds(2.5f);
            Check(DannyUltimate.Slams == slams + 1 && boss.healthComponent.health < bossHealth, "Ultimate lands and damages a boss");
            Check(DannyUltimate.Executions > executions && !target.healthComponent.alive,
                "Ultimate executes a captured enemy below 30 percent health");
            // The boss survives, loses its grab component, and gets its motor enabled again.
            Check(boss && boss.healthComponent.alive && !boss.GetComponent<DannyGrabbedTarget>() &&
                  boss.GetComponent<CharacterMotor>().enabled,
                "Boss survives the slam and its motor is restored after release");

            // Interrupt test: finds a side of the boss from which a new grab would include it.
            EntityStateMachine bodyMachine = body.GetComponents<EntityStateMachine>().First(m => m.customName == "Body");
            bool arranged = false;
            // Tries forward, right, back and left at 6 m from the boss's feet and 2 m up, stopping
            // at the first spot whose selection contains the boss.
            foreach (Vector3 side in new[] { Vector3.forward, Vector3.right, Vector3.back, Vector3.left })
            {
                motor.Motor.SetPosition(boss.footPosition + side * 6f + Vector3.up * 2f, true);
                // Clears velocity and syncs physics so each probe reads the new position at rest.
                motor.velocity = Vector3.zero;
                Physics.SyncTransforms();
                if (DannyUltimate.SelectTargets(body).Contains(boss))
                {
                    arranged = true;
                    break;
                }
            }
            Check(arranged, "Second ultimate is arranged within valid boss grab range and line of sight");
            // Stores gravityScale so the check after the interruption can demand it be restored
            // exactly.
            float gravity = motor.gravityScale;
            // Enters the ultimate state directly, skipping the held aiming phase.
            bodyMachine.SetNextState(new DannyCloseTheDeal());
            yield return new WaitForSeconds(0.65f);
            Check(boss.GetComponent<DannyGrabbedTarget>() && weapon.state is DannyUltimateWeaponLock,
                "Active ultimate restrains a boss and prevents overlapping gun/Fuel attacks");
            // Forces the Body machine back to main to interrupt the ultimate partway.
            bodyMachine.SetNextStateToMain();
            yield return new WaitForSeconds(0.2f);
            // The interruption must undo everything the ultimate set: the grab, the disabled
            // motor, the weapon lock and the gravity change.
            Check(!boss.GetComponent<DannyGrabbedTarget>() && boss.GetComponent<CharacterMotor>().enabled &&
                  !(weapon.state is DannyUltimateWeaponLock) && motor.gravityScale == gravity,
                "Interrupted ultimate releases the boss, weapon lock and gravity override");
            // Calls the hit directly on a boss at 20% of max health, so it must be executed
            // without a slam.
            boss.healthComponent.health = boss.maxHealth * 0.2f;
            DannyUltimate.Hit(body, boss.healthComponent);
            Check(!boss.healthComponent.alive, "Below-threshold boss can be executed");
            // Each equipped skill must not cancel sprint on activation, must not be cancelled by
            // sprinting, and must list KEYWORD_AGILE.
            Check(body.skillLocator.allSkills.All(skill => !skill.skillDef.cancelSprintingOnActivation &&
                                                           !skill.skillDef.canceledFromSprinting &&
                                                           skill.skillDef.keywordTokens.Contains("KEYWORD_AGILE")),
                "All equipped skills explicitly permit sprinting and advertise Agile");
            // Compares type names as strings, so this check does not need the type to exist.
            Check(body.GetComponents<MonoBehaviour>().All(component => component.GetType().Name != "DannyWallJump"),
                "Wall bouncing is removed from the playable body");
            yield return new WaitUntil(() => motor.isGrounded);

            // Invisible 400 by 0.5 floor placed 0.3 m below the feet, so its top is 0.05 m below
            // the feet; it gives the slide and dive tests a flat landing.
            GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.name = "Temporary recovery landing floor";
            floor.layer = LayerIndex.world.intVal;
            floor.GetComponent<Renderer>().enabled = false;
            floor.transform.position = body.footPosition - Vector3.up * 0.3f;
            floor.transform.localScale = new Vector3(400f, 0.5f, 400f);
            Physics.SyncTransforms();
            Vector3 open = Vector3.forward;
            float longest = -1f;
            // Sphere-casts (radius 0.6, up to 40 m) in the four directions and picks the one with
            // the most free space; a miss counts as the full 40 m. On a tie the earlier direction
            // wins because the comparison is strict.
            foreach (Vector3 side in new[] { Vector3.forward, Vector3.right, Vector3.back, Vector3.left })
            {
                float distance = Physics.SphereCast(body.corePosition, 0.6f, side, out RaycastHit hit, 40f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hit.distance : 40f;
                if (distance > longest)
                {
                    longest = distance;
                    open = side;
                }
            }
            // Sprint, input toward the open side and the body's sprint flag are all set before the
            // launch, so the landing can turn into a slide.
            sprint = true; move = open; body.isSprinting = true;
            // Launches 36 m/s toward the open side and 12 m/s up, the same horizontal size as the
            // ultimate's bounce.
            recovery.Launch(open * 36f + Vector3.up * 12f);
            // The short wait lets the body leave the ground first, so the next wait does not pass
            // at once on the takeoff frame.
            yield return new WaitForSeconds(0.25f);
            yield return new WaitUntil(() => motor.isGrounded || driver.Sliding);
            yield return new WaitForSeconds(0.08f);
            File.AppendAllText(report, "SLIDE_RECOVERY: active=" + recovery.Active + " sliding=" + driver.Sliding +
                " velocity=" + motor.velocity + " grounded=" + motor.isGrounded + " sprint=" + body.isSprinting + "\n");
            // Landing with sprint and matching input must end the tumble and start a slide.
            Check(!recovery.Active && driver.Sliding,
                "Bounce landing with held sprint and aligned input cancels the tumble into a slide");
            // Aims straight down so the charged shot pushes the body upward.
            aim = Vector3.down;
            primary = true;
            yield return new WaitForSeconds(0.25f);
            File.AppendAllText(report, "SLIDE_CHARGE: sliding=" + driver.Sliding + " charging=" + driver.Charging +
                " sprint=" + body.isSprinting + " weapon=" + weapon.state.GetType().Name + "\n");
            // After 0.25 s of holding primary, the slide, the charge and sprinting must all still
            // be on.
            Check(driver.Sliding && driver.Charging && body.isSprinting,
                "Primary can charge during a sprint slide without cancelling either");
            int impulses = driver.RocketImpulseCount;
            // The hold lasts 0.9 s in all before release; 0.18 s later the impulse count must have
            // risen and the body must be airborne and out of the slide.
            yield return new WaitForSeconds(0.65f);
            primary = false;
            yield return new WaitForSeconds(0.18f);
            Check(driver.RocketImpulseCount > impulses && !driver.Sliding && !motor.isGrounded,
                "A charged shot from the slide relaunches Danny instead of losing its impulse");
            sprint = false; move = Vector3.zero; body.isSprinting = false;
            // Resets sprint, the Body state and the tumble before the air-momentum test.
            bodyMachine.SetNextStateToMain();
            recovery.Cancel(true);
            // The floor is at foot level here, so this puts the body 14 m up with a brief forced
            // unground.
            motor.Motor.SetPosition(floor.transform.position + Vector3.up * 14f, true);
            motor.Motor.ForceUnground(0.2f);
            Physics.SyncTransforms();
            // Again desired minus current velocity, aiming for 18 m/s toward the open side and 20
            // m/s up.
            driver.ApplyRocketImpulse(open * 18f + Vector3.up * 20f - motor.velocity);
            // Horizontal speed read right after the impulse, as the baseline for the 95% check.
            float initialSpeed = Vector3.ProjectOnPlane(motor.velocity, Vector3.up).magnitude;
            yield return new WaitForSeconds(0.8f);
            File.AppendAllText(report, "AIR_CARRY: initial=" + initialSpeed + " final=" +
                Vector3.ProjectOnPlane(motor.velocity, Vector3.up).magnitude + " velocity=" + motor.velocity + "\n");
            // With no movement input, horizontal speed after 0.8 s must be at least 95% of the
            // start; for 18 m/s that is 17.1.
            Check(!motor.isGrounded && Vector3.ProjectOnPlane(motor.velocity, Vector3.up).magnitude >= initialSpeed * 0.95f,
                "Angled rocket launch retains horizontal momentum without movement input through its airborne arc");
            // Vertical speed must have fallen below the 20 m/s it started with, showing gravity
            // still acts.
            Check(motor.velocity.y < 20f, "Preserving horizontal launch momentum still permits native gravity");
            // A downward ray of up to 200 m finds the impact point for the dive; a miss fails the
            // test explicitly below.
            if (Physics.Raycast(body.footPosition, Vector3.down, out RaycastHit diveGround, 200f, LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore))
            {
                int beforeDive = DannySlamRecovery.Launches;
                aim = open;
                // Starts the dive directly with the ground point as target, 50 heat, and the
                // height above that point as start height.
                bodyMachine.SetNextState(new DannyJetDive
                {
                    Target = diveGround.point,
                    InitialHeat = 50f,
                    StartHeight = body.footPosition.y - diveGround.point.y
                });
                // Two fixed steps let the dive state start before the polling wait checks whether
                // it has already returned to main.
                yield return new WaitForFixedUpdate();
                yield return new WaitForFixedUpdate();
                // Ends on a new launch, or on the state returning to main, which leads to a failed
                // check instead of a wait that only the timeout would end.
                yield return new WaitUntil(() => DannySlamRecovery.Launches > beforeDive ||
                                                 bodyMachine.state is GenericCharacterMain);
                yield return new WaitForSeconds(0.12f);
                File.AppendAllText(report,
                    "DIVE_RECOVERY: launches=" + DannySlamRecovery.Launches + " before=" + beforeDive +
                    " active=" + recovery.Active + " velocity=" + motor.velocity +
                    " state=" + bodyMachine.state.GetType().Name + "\n");
                Check(DannySlamRecovery.Launches == beforeDive + 1 && recovery.Active && motor.velocity.y > 0,
                    "Regular dive impact performs the same aimed bounce and animated tumble as the ultimate");
                // A 0.06 s jump must end the tumble while keeping at least 30 m/s horizontally.
                jump = true; yield return new WaitForSeconds(0.06f); jump = false;
                Check(!recovery.Active && Vector3.ProjectOnPlane(motor.velocity, Vector3.up).magnitude >= 30f,
                    "Jump cancels regular dive tumble without removing launch momentum");
            }
            else
                Check(false, "Regular dive test has a reachable impact floor");
            // Both the tuning constant and the equipped skill's recharge interval must be exactly
            // 20.
            Check(DannyUltimate.Cooldown == 20f && body.skillLocator.special.skillDef.baseRechargeInterval == 20f,
                "Close the Deal uses the requested 20-second cooldown");
            Destroy(floor);
            // Entry speed from a 30 m/s base with the tuned multiplier and bonus must reach at
            // least 42, and the slide must last at least 2 s.
            Check(DannySlideRules.EntrySpeed(30f, DannyTuning.SlideMultiplier, DannyTuning.SlideBonus) >= 42f &&
                  DannyTuning.SlideDuration >= 2f,
                "Slide boost and duration are noticeably increased");
        }

        /// <summary>
        /// Checks the automatic reload, reduced damage constants and asset loading. With the assets
        /// flag it then tests voice, effects, projectile models, mines and death, and stops. With
        /// the momentum flag it instead tests air momentum, the dive bounce and the landing slide.
        /// </summary>
        private IEnumerator MomentumTests()
        {
            yield return new WaitForSeconds(3f);
            RoR2.Console.instance.SubmitCmd((NetworkUser)null, "host 0", false);
            yield return new WaitUntil(() => PreGameController.instance && NetworkUser.readOnlyLocalPlayersList.Count > 0);
            NetworkUser.readOnlyLocalPlayersList[0].SetBodyPreference(BodyCatalog.FindBodyIndex("DeadmanDannyBody"));
            yield return new WaitForSeconds(0.5f);
            PreGameController.instance.StartLaunch();
            yield return new WaitUntil(() => Run.instance && LocalUserManager.readOnlyLocalUsersList.Any(u => u.cachedBody && u.cachedBody.GetComponent<DannyBodyDriver>()));
            body = LocalUserManager.readOnlyLocalUsersList.First(u => u.cachedBody && u.cachedBody.GetComponent<DannyBodyDriver>()).cachedBody;
            player = body.master.playerCharacterMasterController;
            input = body.inputBank;
            body.healthComponent.godMode = true;
            aim = Vector3.forward;
            On.RoR2.PlayerCharacterMasterController.Update += SkipUpdate;
            On.RoR2.PlayerCharacterMasterController.FixedUpdate += SkipFixed;
            yield return new WaitForSeconds(2f);

            CharacterMotor motor = body.characterMotor;
            DannyBodyDriver driver = body.GetComponent<DannyBodyDriver>();
            DannySlamRecovery recovery = body.GetComponent<DannySlamRecovery>();
            EntityStateMachine bodyMachine = body.GetComponents<EntityStateMachine>().First(m => m.customName == "Body");
            // One round short of a full magazine; RecordShot marks a shot so the idle timer counts
            // from here.
            driver.Ammunition = DannyTuning.MagazineSize - 1;
            driver.RecordShot();
            // The reload must not have started at 1.8 s and must have started by 2.2 s, bracketing
            // a two-second idle delay.
            yield return new WaitForSeconds(1.8f);
            Check(!(body.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon").state is DannyReload),
                "Partial magazine does not reload before the two-second idle delay");
            yield return new WaitForSeconds(0.4f);
            Check(body.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon").state is DannyReload,
                "Partial magazine automatically enters the real reload after two seconds without shooting");
            // 2.1 s more for the reload to finish, refill the magazine and return the Weapon
            // machine to Idle.
            yield return new WaitForSeconds(2.1f);
            Check(driver.Ammunition == DannyTuning.MagazineSize && body.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon").state is EntityStates.Idle,
                "Automatic reload completes and restores the magazine");
            // Exact float equality on tuning constants: 2.4 damage per second, 4 burst damage, 30
            // armor.
            Check(DannyFuelTuning.Dps == 2.4f && DannyFuelTuning.BurstDamage == 4f && DannyFuelTuning.Armor == 30f,
                "Shift has reduced damage while retaining 30 armor strip");
            // Dive coefficients at 0 and 100 heat, plus the ultimate's damage of 12 and bonus of
            // 1.5.
            Check(DannyDiveRules.DamageCoefficient(0) == 2f && DannyDiveRules.DamageCoefficient(100f) == 7f &&
                DannyUltimate.Damage == 12f && DannyUltimate.Bonus == 1.5f,
                "Dive and R load their reduced damage coefficients");
            // Loads both models from the jetpack's asset bundle; each must exist and have at least
            // one renderer.
            GameObject missileModel = DannyJetpack.Assets.LoadAsset<GameObject>("deadpack_missile_model_visual");
            GameObject globulesModel = DannyJetpack.Assets.LoadAsset<GameObject>("deadpack_globules_visual");
            Check(missileModel && globulesModel && missileModel.GetComponentsInChildren<Renderer>().Length > 0 &&
                  globulesModel.GetComponentsInChildren<Renderer>().Length > 0,
                "Original Deadlock mine and projectile models load with renderers");
            Check(DannyJetpack.Assets.LoadAsset<Texture2D>("flame_burst_sheet") &&
                  DannyJetpack.Assets.LoadAsset<Texture2D>("lightray_edge") &&
                  DannyJetpack.Assets.LoadAsset<Texture2D>("particle_ring_shockwave"),
                "Original animated overheat, charge and ultimate impact textures load");
            // Exactly ten audio clips whose names start with this prefix.
            Check(DannyJetpack.Assets.LoadAllAssets<AudioClip>().Count(c => c.name.StartsWith("deadpack_use_power4_")) == 10,
                "Ultimate has ten original generic voice recordings");
            // Action 4 must raise the static play counter by exactly one.
            int voiceBefore = DannyVoice.Played;
            DannyVoice.Action(body.gameObject, 4);
            Check(DannyVoice.Played == voiceBefore + 1,
                "Original ultimate voice event successfully posts to the native sound engine");
            // Only the assets flag enters this block, and it ends with yield break, so the floor
            // tests below run only for the momentum flag.
            if (Environment.GetCommandLineArgs().Contains("--danny-assets-test"))
            {
                Check(DannyTuning.RocketForce == 31f, "Base rocket-jump impulse is halved from 62 to 31");
                // Impulses for the same explosion with speed factors 1 and 1.28; their magnitudes
                // must differ by the ratio 1.28, within 0.001.
                Vector3 normal = DannyGunRules.RocketImpulse(Vector3.up, Vector3.zero, 1, 1);
                Vector3 fast = DannyGunRules.RocketImpulse(Vector3.up, Vector3.zero, 1, 1.28f);
                Check(Mathf.Abs(fast.magnitude / normal.magnitude - 1.28f) < 0.001f,
                    "Movement-speed bonuses proportionally increase rocket-jump impulse");
                // Stores the last line, waits 0.2 s, then plays action 4 again; the new line must
                // differ and the counter must have risen by two in all.
                DannyVoice voice = body.GetComponent<DannyVoice>();
                string first = voice.LastLine;
                yield return new WaitForSeconds(0.2f);
                DannyVoice.Action(body.gameObject, 4);
                Check(DannyVoice.Played == voiceBefore + 2 && voice.LastLine != first,
                    "Ultimate selects another original voice line without an immediate repeat");
                // Forces charging at 0.8 with 80 heat so the charge and overheat emitters run
                // before their particle counts are read.
                driver.Charging = true; driver.ChargeFraction = 0.8f; body.GetComponent<DannyJetpack>().Heat.AddHeat(80);
                yield return new WaitForSeconds(0.3f);
                DannyOriginalEffects original = body.GetComponent<DannyOriginalEffects>();
                Check(original && original.ChargeParticles > 0 && original.VentParticles > 0,
                    "Charge rays and animated overheat flames actively emit on Danny");
                // Exactly four overheat ports must be active.
                Check(body.GetComponent<DannyOverheatPorts>().ActivePorts == 4,
                    "Overheat projects from all four original side vent sockets");
                // Static counter: at least one arrival must have run during this process.
                Check(DannyZiplineSpawn.Entries > 0,
                    "Stage entry runs the original zipline arrival state");
                // The death behavior's state type must be DannyDeath itself, compared by Type.
                Check(body.GetComponent<CharacterDeathBehavior>().deathState.stateType == typeof(DannyDeath),
                    "Collapse and death voice are bound to the actual death state");
                Check(body.portraitIcon.name == "deadpack_card_psd" &&
                      body.skillLocator.primary.skillDef.icon && body.skillLocator.special.skillDef.icon
                      && body.skillLocator.passiveSkill.icon,
                    "Original face art and all skill icons are assigned");
                // At least 18 death clips and exactly 10 selection clips, counted by name prefix.
                Check(DannyJetpack.Assets.LoadAllAssets<AudioClip>().Count(c => c.name.StartsWith("deadpack_pain_death_")) >= 18 &&
                      DannyJetpack.Assets.LoadAllAssets<AudioClip>().Count(c => c.name.StartsWith("deadpack_select_")) == 10,
                    "Death and lobby selection have original voice variety");
                Capture("Vfx025ChargeOverheat.png", body.corePosition);
                driver.Charging = false;

                // Places the two loaded models 1.5 m right and left of the feet, 1 m up, and
                // scales them for the capture.
                GameObject missile = UnityEngine.Object.Instantiate(missileModel,
                    body.footPosition + Vector3.right * 1.5f + Vector3.up, Quaternion.identity);
                GameObject globules = UnityEngine.Object.Instantiate(globulesModel,
                    body.footPosition + Vector3.left * 1.5f + Vector3.up, Quaternion.identity);
                missile.transform.localScale = Vector3.one * 1.35f;
                globules.transform.localScale = Vector3.one * 0.95f;
                // Shows only model variant 1 on the globule instance.
                DannyBombTrail.SelectModel(globules, 1);
                // Enables only missile renderers whose names end in _complete and disables the
                // rest.
                foreach (MeshRenderer renderer in missile.GetComponentsInChildren<MeshRenderer>())
                    renderer.enabled = renderer.name.EndsWith("_complete");
                // End of frame, so the renderer changes are in place before the capture renders.
                yield return new WaitForEndOfFrame();
                Capture("Vfx025OriginalModels.png", body.corePosition);
                // Spawns the impact effect 2 m ahead at scale 4, locally only, since the transmit
                // argument is false.
                EffectManager.SpawnEffect(DannyOriginalEffects.ImpactPrefab, new EffectData
                {
                    origin = body.footPosition + Vector3.forward * 2f,
                    scale = 4
                }, false);
                yield return new WaitForSeconds(0.12f);
                // Logs the impact start counter, the effect catalog index and the live instance
                // count for diagnosis.
                File.AppendAllText(report, "IMPACT: starts=" + DannyOriginalImpact.Starts +
                    ", index=" + EffectCatalog.FindEffectIndexFromPrefab(DannyOriginalEffects.ImpactPrefab) +
                    ", instances=" + UnityEngine.Object.FindObjectsOfType<DannyOriginalImpact>().Length + "\n");
                // At least one live impact instance must have a particle system with particles
                // alive.
                Check(UnityEngine.Object.FindObjectsOfType<DannyOriginalImpact>().Any(
                          e => e.GetComponentsInChildren<ParticleSystem>().Any(ps => ps.particleCount > 0)),
                    "Original ultimate impact textures emit visible live particles");
                Capture("Vfx025UltimateImpact.png", body.corePosition);
                Destroy(missile); Destroy(globules);

                Check(body.skillLocator.special.skillDef.baseRechargeInterval == 20f, "R remains at its accepted 20-second cooldown");
                // Fires a 0.1-charge rocket 10 m above the core, pointing straight up so it stays
                // clear of the body, with the body's damage, zero force and no crit.
                ProjectileManager.instance.FireProjectile(DannyRocketProjectile.ForCharge(0.1f),
                    body.corePosition + Vector3.up * 10f, Quaternion.LookRotation(Vector3.up), body.gameObject,
                    body.damage, 0f, false);
                // Waits 0.1 s and then to end of frame so the projectile's ghost exists and has
                // rendered before the lookup.
                yield return new WaitForSeconds(0.1f);
                yield return new WaitForEndOfFrame();
                // Logs each live projectile with its ghost and ghost prefab names, or null, for
                // diagnosis.
                foreach (var live in UnityEngine.Object.FindObjectsOfType<RoR2.Projectile.ProjectileController>())
                    File.AppendAllText(report, "LIVE_PROJECTILE: " + live.name +
                        " ghost=" + (live.ghost ? live.ghost.name : "null") +
                        " prefab=" + (live.ghostPrefab ? live.ghostPrefab.name : "null") + "\n");
                // Resources.FindObjectsOfTypeAll also returns inactive objects and loaded prefabs,
                // so only those active in the hierarchy are kept.
                File.AppendAllText(report, "BOMB_GHOSTS: " + Resources.FindObjectsOfTypeAll<DannyBombTrail>()
                    .Where(b => b.gameObject.activeInHierarchy).ToArray().Length + "\n");
                // At least one active bomb trail must have exactly one enabled mesh renderer,
                // meaning one model variant is shown.
                Check(Resources.FindObjectsOfTypeAll<DannyBombTrail>().Where(b => b.gameObject.activeInHierarchy)
                          .ToArray().Any(b => b.GetComponentsInChildren<MeshRenderer>().Count(r => r.enabled) == 1),
                    "Actual primary projectile uses one original globule bodygroup");

                int beforeMines = DannySalvoMine.SpawnedCount;
                // Aims down and forward, about (0, -0.51, 0.86) after normalizing, so the missiles
                // land on nearby ground.
                aim = new Vector3(0, -0.6f, 1).normalized;
                secondary = true; yield return new WaitForSeconds(0.2f); secondary = false;
                // 0.55 s after release, exactly three more mines must have been spawned.
                yield return new WaitForSeconds(0.55f);
                Check(DannySalvoMine.SpawnedCount == beforeMines + 3,
                    "Secondary launches three real missiles into the placement paths");
                yield return new WaitForEndOfFrame();
                // Active missile trail ghosts, filtered the same way as the bomb trails above.
                DannyMissileTrail[] missiles = Resources.FindObjectsOfTypeAll<DannyMissileTrail>()
                    .Where(m => m.gameObject.activeInHierarchy).ToArray();
                File.AppendAllText(report, "MISSILE_COUNTS: ghosts=" + missiles.Length +
                    ", mines=" + UnityEngine.Object.FindObjectsOfType<DannySalvoMine>().Length + "\n");
                foreach (var missileTrail in missiles)
                    File.AppendAllText(report, "MISSILE: " + missileTrail.name + " meshes=" +
                        string.Join(",", missileTrail.GetComponentsInChildren<MeshRenderer>().Select(r => r.name + ":" + r.enabled)) + "\n");
                // There must be at least one missile, and each must show exactly one enabled mesh
                // renderer.
                Check(missiles.Length > 0 &&
                      missiles.All(m => m.GetComponentsInChildren<MeshRenderer>().Count(r => r.enabled) == 1),
                    "Flying missiles select exactly one original bodygroup each");
                Capture("Vfx025MissileDelivery.png", body.corePosition);
                // 1.6 s for the missiles to arc down; at least one mine must report Grounded.
                yield return new WaitForSeconds(1.6f);
                Check(UnityEngine.Object.FindObjectsOfType<DannySalvoMine>().Any(m => m.Grounded),
                    "Arcing missiles reach the ground and arm as planted mines");

                int voicesBeforeDeath = DannyVoice.Played;
                // Turns god mode off so Suicide actually kills the body, starting the death
                // checks.
                body.healthComponent.godMode = false;
                body.healthComponent.Suicide();
                yield return new WaitForSeconds(0.5f);
                // After 0.5 s the body is dead, the Body machine is in DannyDeath, and the rig is
                // presenting the collapse.
                Check(!body.healthComponent.alive &&
                      body.GetComponents<EntityStateMachine>().First(m => m.customName == "Body").state is DannyDeath &&
                      driver.Rig.Presenting,
                    "Actual death enters the original animated collapse");
                // The voice counter rose, and the last line's name has the death prefix.
                Check(DannyVoice.Played > voicesBeforeDeath &&
                      body.GetComponent<DannyVoice>().LastLine.StartsWith("deadpack_pain_death_"),
                    "Actual death posts an original death recording");
                Capture("Vfx025Death.png", body.corePosition);
                // Ends the sequence here, so Guard records completion and quits without running
                // the floor tests.
                yield break;
            }

            // Invisible 400 by 400 world-layer floor 40 m above the feet. Its top is 0.5 m above
            // its center, which the dive target below uses.
            GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.layer = LayerIndex.world.intVal;
            floor.GetComponent<Renderer>().enabled = false;
            floor.transform.position = body.footPosition + Vector3.up * 40f;
            floor.transform.localScale = new Vector3(400f, 1f, 400f);
            Physics.SyncTransforms();
            // 14 m above the floor, briefly forced off the ground, then aimed at 18 m/s forward
            // and 20 m/s up as desired minus current velocity.
            motor.Motor.SetPosition(floor.transform.position + Vector3.up * 14f, true);
            motor.Motor.ForceUnground(0.2f);
            driver.ApplyRocketImpulse(Vector3.forward * 18f + Vector3.up * 20f - motor.velocity);
            yield return new WaitForSeconds(0.8f);
            File.AppendAllText(report, "AIR_CARRY: " + motor.velocity + "\n");
            // 17.1 is 95% of the 18 m/s horizontal launch speed.
            Check(!motor.isGrounded && Vector3.ProjectOnPlane(motor.velocity, Vector3.up).magnitude >= 17.1f,
                "Angled rocket launch preserves horizontal speed without movement input");
            Check(motor.velocity.y < 20f, "Native gravity still bends the launch arc downward");
            int airLaunches = DannySlamRecovery.Launches;
            // Dives to the point straight below on the floor's top surface (center plus 0.5) with
            // 50 heat.
            bodyMachine.SetNextState(new DannyJetDive
            {
                Target = new Vector3(body.footPosition.x, floor.transform.position.y + 0.5f, body.footPosition.z),
                InitialHeat = 50
            });
            // Same polling pattern as in Tests: two fixed steps, then wait for a new launch or the
            // return to the main state.
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            yield return new WaitUntil(() => DannySlamRecovery.Launches > airLaunches ||
                                             bodyMachine.state is GenericCharacterMain);
            yield return new WaitForSeconds(0.12f);
            File.AppendAllText(report,
                "DIVE_RECOVERY: launches=" + DannySlamRecovery.Launches + " before=" + airLaunches +
                " active=" + recovery.Active + " velocity=" + motor.velocity +
                " state=" + bodyMachine.state.GetType().Name + "\n");
            // Exactly one new launch, still tumbling, with upward vertical speed.
            Check(DannySlamRecovery.Launches == airLaunches + 1 && recovery.Active && motor.velocity.y > 0,
                "Regular dive impact produces an aimed upward bounce and tumble");
            // A 0.06 s jump ends the tumble; at least 34 m/s of horizontal speed must remain.
            jump = true; yield return new WaitForSeconds(0.06f); jump = false;
            Check(!recovery.Active && Vector3.ProjectOnPlane(motor.velocity, Vector3.up).magnitude >= 34f,
                "Jump cancels the dive tumble while preserving momentum");

            yield return new WaitUntil(() => motor.isGrounded);
            yield return new WaitForSeconds(0.1f);
            // Starts 2 m above the floor and aims for 12 m/s sideways and 72 m/s up, a long arc
            // that stays airborne past 4 s.
            motor.Motor.SetPosition(floor.transform.position + Vector3.up * 2, true);
            motor.Motor.ForceUnground(0.2f);
            driver.ApplyRocketImpulse(Vector3.right * 12f + Vector3.up * 72f - motor.velocity);
            yield return new WaitForSeconds(4.2f);
            File.AppendAllText(report, "LONG_AIR_CARRY: " + motor.velocity + " grounded=" + motor.isGrounded + "\n");
            // 11.4 is 95% of the 12 m/s sideways launch, read 4.2 s after it.
            Check(!motor.isGrounded && Vector3.ProjectOnPlane(motor.velocity, Vector3.up).magnitude >= 11.4f,
                "Launch momentum remains after the former four-second cutoff");
            // Sprinting to the right until landing or sliding brings the body back to the floor
            // first.
            sprint = true; move = Vector3.right; body.isSprinting = true;
            yield return new WaitUntil(() => motor.isGrounded || driver.Sliding);
            yield return new WaitForSeconds(0.08f);
            sprint = false; move = Vector3.zero; body.isSprinting = false;
            // Inputs are cleared, the tumble launch (36 forward, 12 up) starts, and sprint with
            // forward input is set again for its landing.
            recovery.Launch(Vector3.forward * 36f + Vector3.up * 12f);
            sprint = true; move = Vector3.forward; body.isSprinting = true;
            // The short wait lets the body leave the ground before the landing wait starts
            // polling.
            yield return new WaitForSeconds(0.2f);
            yield return new WaitUntil(() => motor.isGrounded || driver.Sliding);
            yield return new WaitForSeconds(0.08f);
            // The forward landing must start a slide and end the tumble.
            Check(driver.Sliding && !recovery.Active,
                "Preserved airborne momentum transitions into a sprint slide on landing");
            Check(DannyUltimate.Cooldown == 20 && body.skillLocator.special.skillDef.baseRechargeInterval == 20,
                "R cooldown is 20 seconds in tuning and equipped skill");
            sprint = false; move = Vector3.zero;
            Destroy(floor);
        }

        /// <summary>
        /// Renders one 768 by 768 frame from a temporary camera into a render texture and writes it
        /// as a PNG next to the report. With a source camera it copies that camera's view;
        /// otherwise it looks at focus from about 8.2 m away at offset (5, 2.5, 6) with a 45-degree
        /// field of view.
        /// </summary>
        private void Capture(string filename, Vector3 focus, Camera source = null)
        {
            GameObject rig = new GameObject("Danny asset verification camera");
            Camera camera = rig.AddComponent<Camera>();
            // Starts from the main camera's settings when one exists, so the frame uses the game's
            // camera setup.
            if (Camera.main) camera.CopyFrom(Camera.main);
            // Disabled so Unity never renders it on its own; only the explicit Render call below
            // draws it.
            camera.enabled = false;
            // All layers are visible unless a source camera is given, because CopyFrom then
            // replaces this mask with the source's.
            camera.cullingMask = ~0;
            if (source)
            {
                camera.CopyFrom(source);
                camera.transform.position = source.transform.position;
                camera.transform.rotation = source.transform.rotation;
            }
            else
            {
                camera.transform.position = focus + new Vector3(5, 2.5f, 6);
                camera.transform.LookAt(focus);
                camera.fieldOfView = 45;
            }
            // Drops any custom view or projection matrices copied from the other cameras, so the
            // render follows this camera's own transform and field of view.
            camera.ResetWorldToCameraMatrix();
            camera.ResetProjectionMatrix();
            // The 24-bit depth buffer lets depth testing work in the off-screen render.
            RenderTexture target = new RenderTexture(768, 768, 24);
            camera.targetTexture = target;
            // Stores the active render texture so it can be restored after the pixels are read.
            RenderTexture previous = RenderTexture.active;
            camera.Render();
            // ReadPixels reads from the active render texture, so the target has to be made active
            // before reading.
            RenderTexture.active = target;
            // RGB24 without mipmaps; alpha is dropped from the saved image.
            Texture2D image = new Texture2D(768, 768, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, 768, 768), 0, 0);
            image.Apply();
            File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(report), filename), image.EncodeToPNG());
            // Restores the previous active texture and unbinds the target before releasing it.
            RenderTexture.active = previous;
            camera.targetTexture = null;
            target.Release();
            Destroy(image);
            Destroy(target);
            Destroy(rig);
        }

        /// <summary>
        /// Copies the scripted state into the input bank each physics step, in place of the
        /// silenced player controller.
        /// </summary>
        private void FixedUpdate()
        {
            // Nothing is pushed until a test sequence has captured the body's input bank.
            if (!input) return;
            // PushState is called on every step, so a held flag reads as held and a change between
            // steps reads as a press or a release.
            input.skill1.PushState(primary); input.skill2.PushState(secondary);
            input.skill3.PushState(utility); input.skill4.PushState(special);
            input.jump.PushState(jump); input.sprint.PushState(sprint);
            // The aim and movement vectors are written directly and stay in effect until the test
            // changes them.
            input.moveVector = move; input.aimDirection = aim;
        }

        /// <summary>
        /// Hook on the player controller's Update: skips the original only for the captured
        /// controller, so real device input cannot overwrite the scripted values.
        /// </summary>
        private void SkipUpdate(On.RoR2.PlayerCharacterMasterController.orig_Update original,
                                PlayerCharacterMasterController self)
        { if (self != player) original(self); }

        /// <summary>
        /// The same skip for FixedUpdate, so the captured controller does not write to the body
        /// during physics steps either.
        /// </summary>
        private void SkipFixed(On.RoR2.PlayerCharacterMasterController.orig_FixedUpdate original,
                               PlayerCharacterMasterController self)
        { if (self != player) original(self); }

        /// <summary>
        /// Removes both hooks when the component is destroyed, so player controllers update
        /// normally again.
        /// </summary>
        private void OnDestroy()
        {
            On.RoR2.PlayerCharacterMasterController.Update -= SkipUpdate;
            On.RoR2.PlayerCharacterMasterController.FixedUpdate -= SkipFixed;
        }
    }
}

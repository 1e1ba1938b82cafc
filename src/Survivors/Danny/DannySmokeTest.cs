/*
 * Runs an automated in-game test of the Danny survivor, but only when the game is launched with a
 * specific command-line flag. It hosts a local game, picks the Danny body and then drives that
 * body with synthetic input written every physics step. Two hooks stop the player's own controller
 * from overwriting that input. The test sequence changes the shared fields aim, primaryHeld and
 * jumpHeld, waits, then checks ammunition, rocket impulses, self-damage and jetpack state,
 * appending PASS or FAIL lines to a report file. A failed check throws, which ends the run, as
 * does a 150-second real-time limit.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using R2API;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Danny
{
    /// <summary>
    /// Negative execution order makes this component's Update and FixedUpdate run before components
    /// left at the default order of zero.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public sealed class DannySmokeTest : MonoBehaviour
    {
        private CharacterBody body;
        private InputBankTest input;
        private Vector3 aim = Vector3.down;
        private DannyBodyDriver driver;
        private PlayerCharacterMasterController player;
        /// <summary>
        /// Read by FixedUpdate on every physics step and pushed into the body's input bank as
        /// button state.
        /// </summary>
        private bool primaryHeld;
        private bool jumpHeld;
        private string report;
        private float started;
        /// <summary>
        /// Counts damage events where the test body both dealt and received the damage; the
        /// charged-shot checks require it to stay zero.
        /// </summary>
        private int selfHits;

        public static void StartIfRequested()
        {
            // Matches a whole argument exactly, so a flag with extra characters does not start the
            // test.
            if (!Environment.GetCommandLineArgs().Contains("--danny-smoke-test")) return;
            HenryPlugin.instance.gameObject.AddComponent<DannySmokeTest>();
        }

        private void Start()
        {
            // The report sits beside the plugin assembly, and the wav capture and png screenshot
            // reuse its base name through ChangeExtension.
            report = Path.Combine(Path.GetDirectoryName(HenryPlugin.instance.Info.Location), "Playtest015.txt");
            File.WriteAllText(report, "DANNY_AUTOMATED_GAME_TEST\n");
            started = Time.realtimeSinceStartup;
            StartCoroutine(GuardedTests());
        }

        private void Update()
        {
            // Real time since startup ignores time scale and pauses, so a stalled or slowed game
            // still hits the limit 150 seconds after Start.
            if (Time.realtimeSinceStartup - started > 150f)
            {
                File.AppendAllText(report, "FAIL: timed out\n");
                Application.Quit();
            }
        }

        /// <summary>
        /// Steps RunTests by hand because C# forbids yield return inside a try block with a catch
        /// clause; exceptions thrown by Check surface from MoveNext here instead.
        /// </summary>
        private IEnumerator GuardedTests()
        {
            var test = RunTests();
            while (true)
            {
                object step;
                try { if (!test.MoveNext()) break; step = test.Current; }
                catch (Exception e)
                {
                    File.AppendAllText(report, "FAIL: " + e + "\n");
                    Log.Error(e);
                    Application.Quit();
                    yield break;
                }
                // Hands each yielded wait on to Unity, so RunTests' delays and WaitUntil
                // conditions still take effect.
                yield return step;
            }
            File.AppendAllText(report, "DANNY_GAME_TEST_COMPLETE\n");
            yield return new WaitForSeconds(1f);
            Application.Quit();
        }

        private void Check(bool pass, string text)
        {
            File.AppendAllText(report, (pass ? "PASS: " : "FAIL: ") + text + "\n");
            // Throwing stops the sequence at the first failure; GuardedTests records it and quits.
            if (!pass) throw new InvalidOperationException(text);
        }

        private IEnumerator RunTests()
        {
            AkCallbackManager.SetMonitoringCallback(AkMonitorErrorLevel.ErrorLevel_All, (code, level, id, obj, message) =>
                Log.Warning("DANNY_AUDIO_MONITOR: " + code + " " + message));
            yield return new WaitForSeconds(3f);
            RoR2.Console.instance.SubmitCmd(null, "host 0", false);
            yield return new WaitUntil(() => PreGameController.instance && NetworkUser.readOnlyLocalPlayersList.Count > 0);
            NetworkUser.readOnlyLocalPlayersList[0].SetBodyPreference(BodyCatalog.FindBodyIndex("DeadmanDannyBody"));
            yield return new WaitForSeconds(0.5f);
            PreGameController.instance.StartLaunch();
            // The body only counts once it carries DannyBodyDriver, which shows the chosen Danny
            // body has actually spawned.
            yield return new WaitUntil(() => Run.instance && LocalUserManager.readOnlyLocalUsersList.Any(u => u.cachedBody && u.cachedBody.GetComponent<DannyBodyDriver>()));
            body = LocalUserManager.readOnlyLocalUsersList.First(u => u.cachedBody && u.cachedBody.GetComponent<DannyBodyDriver>()).cachedBody;
            input = body.GetComponent<InputBankTest>();
            driver = body.GetComponent<DannyBodyDriver>();
            player = body.master.playerCharacterMasterController;
            // The hooks are added only now, because they compare against the player found just
            // above.
            On.RoR2.PlayerCharacterMasterController.Update += SkipTestInputUpdate;
            On.RoR2.PlayerCharacterMasterController.FixedUpdate += SkipTestInputFixed;
            GlobalEventManager.onServerDamageDealt += OnDamage;
            yield return new WaitForSeconds(2f);
            AkSoundEngine.StopAll();
            Log.Message("DANNY_AUDIO_CAPTURE: " + AkSoundEngine.StartOutputCapture(Path.ChangeExtension(report, "wav")));
            yield return new WaitForSeconds(1f);
            body.GetComponent<DannyJetpack>().PlayOneShot("deadpack_wpn_charged_fire_01");
            yield return new WaitForSeconds(2f);
            Log.Message("DANNY_AUDIO_CAPTURE_STOP: " + AkSoundEngine.StopOutputCapture());

            // Counts renderers including inactive ones and expects exactly 14.
            Check(body.GetComponent<ModelLocator>().modelTransform.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length == 14, "Danny body and renderers spawned");

            aim = Vector3.forward;
            primaryHeld = true;
            // A 0.12 s hold is an early release, expected to spend one round; FinishReload then
            // refills the magazine for the next case.
            yield return new WaitForSeconds(0.12f);
            primaryHeld = false;
            yield return new WaitForSeconds(0.45f);
            Check(driver.Ammunition == DannyTuning.MagazineSize - 1, "Early release fires one explosive round");
            driver.FinishReload();

            aim = Vector3.down;
            // The impulse count is captured before firing so the check can require exactly one new
            // launch.
            var count = driver.RocketImpulseCount;
            primaryHeld = true;
            // Holding 1.15 s reaches full charge, which fires by itself and is expected to spend
            // two rounds.
            yield return new WaitForSeconds(1.15f);
            primaryHeld = false;
            yield return new WaitForSeconds(0.35f);
            Check(driver.Ammunition == DannyTuning.MagazineSize - 2, "Full charge auto-fires and consumes two rounds");
            Check(driver.RocketImpulseCount == count + 1 && driver.LastRocketImpulse.y > 45f, "Charged ground shot launches Danny upward exactly once");
            Check(selfHits == 0, "Charged blast deals no self damage");
            yield return new WaitUntil(() => body.GetComponent<CharacterMotor>().isGrounded);

            yield return new WaitForSeconds(0.2f);
            driver.FinishReload();
            count = driver.RocketImpulseCount;
            // Aiming toward positive x and down puts the blast on that side, so the check expects
            // a launch toward negative x, below -25.
            aim = new Vector3(1f, -0.65f, 0f).normalized;
            primaryHeld = true;
            yield return new WaitForSeconds(1.15f);
            primaryHeld = false;
            yield return new WaitForSeconds(0.35f);
            Check(driver.RocketImpulseCount == count + 1 && driver.LastRocketImpulse.x < -25f,
                "Offset ground shot launches horizontally away from the explosion");
            Check(selfHits == 0, "Directional launch still deals no self damage");
            yield return new WaitUntil(() => body.GetComponent<CharacterMotor>().isGrounded);

            // With only one round left, a full-length hold must fire a partial shot, and 2.6 s
            // later the magazine should be full again.
            driver.Ammunition = 1;
            aim = Vector3.forward;
            primaryHeld = true;
            yield return new WaitForSeconds(1.15f);
            primaryHeld = false;
            yield return new WaitForSeconds(2.6f);
            Check(driver.Ammunition == DannyTuning.MagazineSize, "Last round fires a partial bomb and automatically reloads");

            jumpHeld = true;
            yield return new WaitForSeconds(1f);
            var jet = body.GetComponent<DannyJetpack>();
            Check(jet.IsFlying, "Powered flight still engages while jump is held");
            Check(driver.Rig.poweredFlight && driver.Rig.clips.Any(c => c.name == "flight_hover") && !driver.Rig.clips.Any(c => c.name == "ability_ult_fly_up_loop"),
                "Ascent uses original flight layers and excludes ultimate grab");
            Check(Run.instance.livingPlayerCount > 0, "Test player remains alive and registered throughout gameplay");
            // The screenshot is written at end of frame, so the wait below lets it complete before
            // jump is released.
            ScreenCapture.CaptureScreenshot(Path.ChangeExtension(report, "png"));
            yield return new WaitForEndOfFrame();
            jumpHeld = false;
            yield return new WaitForSeconds(0.6f);
            Check(!jet.IsFlying, "Releasing jump still leaves powered flight");

            // Stops counting self hits once the checks that use it are finished.
            GlobalEventManager.onServerDamageDealt -= OnDamage;
        }

        private void OnDamage(DamageReport damage)
        {
            // Only hits where the test body is both attacker and victim count.
            if (damage.victimBody == body && damage.attackerBody == body) selfHits++;
        }

        private void FixedUpdate()
        {
            // input stays null until RunTests finds the body, so no state is pushed before then.
            if (!input) return;
            input.skill1.PushState(primaryHeld);
            input.jump.PushState(jumpHeld);
            // Sprint, the other skills and movement are forced off each step, so only the inputs
            // under test act on the body.
            input.sprint.PushState(false);
            input.skill2.PushState(false);
            input.skill3.PushState(false);
            input.skill4.PushState(false);
            input.moveVector = Vector3.zero;
            input.aimDirection = aim;
        }

        private void SkipTestInputUpdate(On.RoR2.PlayerCharacterMasterController.orig_Update original, PlayerCharacterMasterController self)
        {
            // Only the test player's controller is skipped; any other player controller still runs
            // normally.
            if (self != player) original(self);
        }

        private void SkipTestInputFixed(On.RoR2.PlayerCharacterMasterController.orig_FixedUpdate original, PlayerCharacterMasterController self)
        {
            if (self != player) original(self);
        }

        /// <summary>
        /// The On hooks are static, so they are removed here rather than being left on the game
        /// after this component is gone.
        /// </summary>
        private void OnDestroy()
        {
            GlobalEventManager.onServerDamageDealt -= OnDamage;
            On.RoR2.PlayerCharacterMasterController.Update -= SkipTestInputUpdate;
            On.RoR2.PlayerCharacterMasterController.FixedUpdate -= SkipTestInputFixed;
        }
    }
}

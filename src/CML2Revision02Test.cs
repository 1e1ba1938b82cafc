/*
 * Drives a scripted test session for the flight transformation on one character. It isolates the
 * stage, builds a flat floor high above the spawn point, then works through phases by writing to a
 * CML2InputProbe and reading controller, motor and visual state: jump counting, hold timing,
 * landing, falling, outfits, speed and lifecycle. Every phase returns to one shared origin through
 * Ground, which is why origin is captured once, after the character first settles. Results go to
 * the log as R02_CHECK lines, while Record writes CSV rows and screenshots as evidence. Run must
 * be started as a coroutine, and it ends the application when finished.
 */
using EntityStates;
using KinematicCharacterController;
using RoR2;
using RoR2.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using System.Security.Cryptography;

namespace EvriNia
{
    public static partial class CML2Revision02Test
    {
        /// <summary>
        /// All evidence from this run goes under this folder. Run creates the folder before
        /// anything writes to it.
        /// </summary>
        private static string Dir { get { return Path.Combine(SasukeVisual.Assets, "R02Evidence"); } }
        /// <summary>
        /// Each assertion writes one log line with PASS or FAIL and an optional detail, so a
        /// failing check never stops the phases after it.
        /// </summary>
        private static void Check(string name, bool ok, string detail = "") { Log.Info($"R02_CHECK {name} {(ok ? "PASS" : "FAIL")} {detail}"); }

        /// <summary>
        /// Places the body in the air at p with no leftover motion. ForceUnground keeps the motor
        /// from snapping back onto ground for a short window, and zeroing velocity keeps earlier
        /// movement from carrying into the next check.
        /// </summary>
        private static void Air(CharacterBody b, Vector3 p)
        {
            b.characterMotor.Motor.SetPosition(p, true);
            b.characterMotor.Motor.ForceUnground(0.1f);
            b.characterMotor.velocity = Vector3.zero;
        }
        public static IEnumerator RecordComparison(string name, float duration, CharacterBody b)
        {
            yield return Record(name, duration, b);
        }

        /// <summary>
        /// Samples state at the end of a frame, then waits 0.08 s, so a 4 s recording gives at most
        /// about 50 rows. The CSV is written only after the loop ends, so a recording stopped early
        /// leaves no file.
        /// </summary>
        private static IEnumerator Record(string name, float duration, CharacterBody b)
        {
            float start = Time.time;
            int frame = 0;
            var v = SasukeVisual.Find(b);
            var c = b.GetComponent<CML2Controller>();
            var csv = new StringBuilder("frame,time,activeFlight,grounded,jumps,maxJumps,clip,clipTime,poseWeight,speed,statSpeed,handCoreDistance\n");
            while (Time.time - start < duration)
            {
                yield return new WaitForEndOfFrame();
                var core = b.transform.Find("Chidori pooled core");
                var hand = v.Bone("hand.L");
                // The value -1 marks samples where the core is missing or inactive, which keeps
                // the column numeric.
                var dist = core != null && core.gameObject.activeSelf ? Vector3.Distance(core.position, hand.position) : -1f;
                csv.AppendLine(string.Join(",", new object[] { frame, Time.time - start, c.ActiveFlight, b.characterMotor.isGrounded, b.characterMotor.jumpCount, b.maxJumpCount, v.current, v.player[v.current].time, v.SprintPoseWeight, b.characterMotor.velocity.magnitude, b.moveSpeed, dist }));
                // Both captures are named with the zero-padded sample index, so the files sort in
                // sample order.
                SasukeStormTest.Capture(b, $"R02-{name}-Side-{frame:D4}", "action");
                ScreenCapture.CaptureScreenshot(Path.Combine(Dir, $"{name}-Gameplay-{frame:D4}.png"));
                frame++;
                yield return new WaitForSeconds(0.08f);
            }
            File.WriteAllText(Path.Combine(Dir, name + ".csv"), csv.ToString());
        }
        /// <summary>
        /// Returns the character to a neutral standing state. It clears all three inputs so none
        /// leaks into the next phase, puts the body back at origin with a small downward velocity
        /// so the motor lands, and waits 0.35 s for grounding to settle.
        /// </summary>
        private static IEnumerator Ground(CharacterBody b, CML2InputProbe input, Vector3 origin)
        {
            input.jump = false;
            input.move = Vector3.zero;
            input.sprint = false;
            b.characterMotor.Motor.SetPosition(origin, true);
            b.characterMotor.velocity = Vector3.down * 2f;
            yield return new WaitForSeconds(0.35f);
        }
        /// <summary>
        /// Makes one short press: jump is held for 0.06 s, well under the hold threshold measured
        /// later in Run. It is then released for 0.08 s so that the next press counts as a new one.
        /// </summary>
        private static IEnumerator Tap(CML2InputProbe i)
        {
            i.jump = true;
            yield return new WaitForSeconds(0.06f);
            i.jump = false;
            yield return new WaitForSeconds(0.08f);
        }
        public static IEnumerator Run(CharacterBody b, EntityStateMachine weapon)
        {
            Directory.CreateDirectory(Dir);
            Directory.CreateDirectory(Path.Combine(SasukeVisual.Assets, "CML2Evidence"));
            // The hash of the loaded assembly and the tuning values are logged first, so each
            // evidence set can be matched to the exact build and config it measured.
            var dll = typeof(HenryPlugin).Assembly.Location;
            using (var sha = SHA256.Create())
                Log.Info($"R02_LOADED dll={dll} sha256={BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(dll))).Replace("-", "")} config={HenryPlugin.instance.Config.ConfigFilePath} duration={CML2Tuning.Duration.Value} recovery={CML2Tuning.Cooldown.Value} radius={ChidoriStrike.EffectiveImpactRadius(1f, false, true)}");
            // The fixture owns this isolated stage.  Do not let ordinary enemy
            // directors or border zones consume its native stocks, colliders or
            // animation timeline while measuring the controller.
            foreach (var d in UnityEngine.Object.FindObjectsOfType<CombatDirector>()) d.enabled = false;
            foreach (var z in UnityEngine.Object.FindObjectsOfType<MapZone>())
            {
                var c = z.GetComponent<Collider>();
                if (c) c.enabled = false;
            }
            // Iterates a copy of the instance list, because killing bodies can change the list.
            foreach (var other in CharacterBody.readOnlyInstancesList.ToArray())
            {
                if (other != b && other.teamComponent && other.teamComponent.teamIndex == TeamIndex.Monster)
                    other.healthComponent.Suicide(null, null, default);
            }
            var c2 = b.GetComponent<CML2Controller>();
            var v = SasukeVisual.Find(b);
            var sl = b.skillLocator;
            sl.special.SetBaseSkill(CML2Setup.special);
            // All scripted input goes through this probe. It is destroyed at the end of the run.
            var input = b.gameObject.AddComponent<CML2InputProbe>();
            input.body = b;
            var skins = b.modelLocator.modelTransform.GetComponent<ModelSkinController>();
            // The floor is 400 wide and 1 thick, centred 0.55 below origin, so its top sits 0.05
            // below the feet. After the 0.5 s settle, origin is read again from the actual foot
            // position, so every later Ground returns to the same resting point.
            var origin = b.footPosition + Vector3.up * 100f;
            var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.layer = LayerIndex.world.intVal;
            floor.transform.position = origin - Vector3.up * 0.55f;
            floor.transform.localScale = new Vector3(400f, 1f, 400f);
            b.characterMotor.Motor.SetPosition(origin, true);
            yield return new WaitForSeconds(.5f);
            origin = b.footPosition;
            // Setting stock to 1 lets ExecuteIfReady fire whatever the earlier cooldown was. The
            // 1.4 s wait covers the activation before the jump tests begin.
            sl.special.stock = 1;
            sl.special.ExecuteIfReady();
            yield return new WaitForSeconds(1.4f);
            // Repeats the jump test with 0, 1 and 3 feathers. The whole stack is removed first so
            // that the given count is exact, and RecalculateStats must run before maxJumpCount is
            // read. max is read once, so each tap j must raise jumpCount to exactly j without
            // entering flight. One more tap after the last jump must then start flight.
            foreach (var items in new[] { 0, 1, 3 })
            {
                b.inventory.RemoveItem(RoR2Content.Items.Feather.itemIndex, b.inventory.GetItemCount(RoR2Content.Items.Feather));
                b.inventory.GiveItem(RoR2Content.Items.Feather, items);
                b.RecalculateStats();
                yield return Ground(b, input, origin);
                for (int max = b.maxJumpCount, j = 1; j <= max; j++)
                {
                    yield return Tap(input);
                    Check($"Tap_Items{items}_Jump{j}", !c2.ActiveFlight && b.characterMotor.jumpCount == j, $"count={b.characterMotor.jumpCount} max={max} clip={v.current}");
                }
                yield return Tap(input);
                Check($"ExhaustedPress_Items{items}", c2.ActiveFlight, "");
                yield return Ground(b, input, origin);
            }
            b.inventory.RemoveItem(RoR2Content.Items.Feather.itemIndex, b.inventory.GetItemCount(RoR2Content.Items.Feather)); b.RecalculateStats();
            yield return Ground(b, input, origin);
            // Tests hold timing: after 0.2 s held there must still be no flight, and by 0.36 s
            // flight must have started, so the hold threshold lies between those two times.
            input.jump = true;
            yield return new WaitForSeconds(.2f);
            Check("HoldBelowThreshold", !c2.ActiveFlight, "");
            yield return new WaitForSeconds(.16f);
            Check("HoldEntry", c2.ActiveFlight, "");
            input.jump = false;
            // Jump is released and pressed again, then the body is dropped onto origin with jump
            // still held. After 0.6 s, landing must have ended flight and grounded the body
            // despite the held button.
            yield return new WaitForSeconds(.1f);
            input.jump = true;
            b.characterMotor.Motor.SetPosition(origin, true);
            b.characterMotor.velocity = Vector3.down * 4f;
            yield return new WaitForSeconds(.6f);
            Check("HeldThroughLanding", !c2.ActiveFlight && b.characterMotor.isGrounded, "");
            // After release, a single tap must count as a fresh first jump (jumpCount 1) rather
            // than resume flight.
            input.jump = false;
            yield return new WaitForSeconds(.1f);
            yield return Tap(input);
            Check("ReleaseFreshJump", !c2.ActiveFlight && b.characterMotor.jumpCount == 1, "");
            yield return Ground(b, input, origin);
            // A fall of 8 with no input must not enter flight or play the flight clip. A push of 7
            // up and 4 sideways, like a hit, must not enter flight either.
            Air(b, origin + Vector3.up * 8f);
            yield return new WaitForSeconds(.2f);
            Check("LedgeFall", !c2.ActiveFlight && v.current != "CML2_Flight", "");
            b.characterMotor.velocity = Vector3.up * 7f + Vector3.right * 4f;
            yield return new WaitForSeconds(.2f);
            Check("Knockback", !c2.ActiveFlight, "");
            // Reverts first so the next case starts untransformed. Jump is then held through the
            // activation, and there must still be no flight 1.5 s later.
            c2.Revert("test-midfall", true);
            yield return new WaitForSeconds(.1f);
            input.jump = true;
            sl.special.stock = 1;
            sl.special.ExecuteIfReady();
            yield return new WaitForSeconds(1.5f);
            Check("ActivationHeldNoFlight", !c2.ActiveFlight, "");
            input.jump = false;
            yield return Ground(b, input, origin);
            c2.Revert("test-media-reset", true);
            // Runs the media and speed phases once for outfit 0 and once for outfit 1, setting
            // both the model skin and the body's skinIndex. The Wwise output capture spans the 0.6
            // s wait plus the 4 s activation recording.
            foreach (var skin in new[] { 0, 1 })
            {
                skins.ApplySkin(skin); b.skinIndex = (uint)skin;
                yield return Ground(b, input, origin);
                AkSoundEngine.StartOutputCapture(Path.Combine(Dir, $"Outfit{skin}-GameOutput.wav"));
                yield return new WaitForSeconds(.6f);
                sl.special.stock = 1;
                sl.special.ExecuteIfReady();
                yield return Record($"Outfit{skin}-Activation", 4f, b);
                AkSoundEngine.StopOutputCapture();
                // Holds jump for 0.4 s, past the hold threshold, to enter flight, then lifts the
                // body by 8 so the speed checks run in the air.
                input.jump = true; yield return new WaitForSeconds(.4f); input.jump = false;
                Air(b, origin + Vector3.up * 8f);
                input.move = Vector3.forward;
                yield return new WaitForSeconds(1f);
                // Speed checks compare velocity with moveSpeed: slow flight must measure 1.00 of
                // it and sprint 1.25, each within 0.03. At a moveSpeed of 10, for example, sprint
                // must measure between 12.2 and 12.8.
                Check($"SlowFlightSpeed{skin}", Mathf.Abs(b.characterMotor.velocity.magnitude / b.moveSpeed - 1f) < .03f, "ratio=" + (b.characterMotor.velocity.magnitude / b.moveSpeed));
                input.sprint = true; yield return new WaitForSeconds(1f);
                Check($"SprintSpeed{skin}", Mathf.Abs(b.characterMotor.velocity.magnitude / b.moveSpeed - 1.25f) < .03f, "ratio=" + (b.characterMotor.velocity.magnitude / b.moveSpeed));
                yield return Record($"Outfit{skin}-SprintFlight", 4.2f, b);
                input.move = Vector3.zero;
                // A charge started in flight must use the held air-charge clip. After the charge,
                // forward movement must keep the 1.25 sprint ratio.
                input.utility = true; weapon.SetNextState(new ChidoriCharge());
                yield return Record($"Outfit{skin}-AirCharge", 3.2f, b);
                Check("FlightAirCharge", weapon.state is ChidoriCharge && v.current == "CML2_Chidori_AirChargingHold", "");
                input.utility = false;
                input.move = Vector3.forward;
                yield return new WaitForSeconds(1f);
                Check($"CarrySprintSpeed{skin}", Mathf.Abs(b.characterMotor.velocity.magnitude / b.moveSpeed - 1.25f) < .03f, "ratio=" + (b.characterMotor.velocity.magnitude / b.moveSpeed));
                yield return Record($"Outfit{skin}-CarrySprint", 4.2f, b);
                weapon.SetNextStateToMain();
                input.move = Vector3.zero;
                // Two Hoof items raise moveSpeed once RecalculateStats runs, so this ratio check
                // shows that flight sprint follows the changed stat rather than a fixed speed. The
                // items are removed again straight afterwards.
                b.inventory.GiveItem(RoR2Content.Items.Hoof, 2); b.RecalculateStats();
                input.move = Vector3.forward; yield return new WaitForSeconds(1.2f);
                Check($"ModifiedSprintSpeed{skin}", Mathf.Abs(b.characterMotor.velocity.magnitude / b.moveSpeed - 1.25f) < .03f, "ratio=" + (b.characterMotor.velocity.magnitude / b.moveSpeed));
                b.inventory.RemoveItem(RoR2Content.Items.Hoof.itemIndex, 2); b.RecalculateStats();
                yield return Ground(b, input, origin);
                // Outside flight, an air charge must use the signs-charge clip, and that clip's
                // time must stay within 0.15 s of the state's fixedAge.
                Air(b, origin + Vector3.up * 8f);
                input.utility = true; weapon.SetNextState(new ChidoriCharge());
                yield return new WaitForSeconds(.3f);
                Check("NormalAirCharge", !c2.ActiveFlight && v.current == "CML2_Chidori_AirSignsCharge" && Mathf.Abs(v.player[v.current].time - weapon.state.fixedAge) < .15f, "");
                input.utility = false;
                weapon.SetNextStateToMain();
                c2.Revert("test-outfit-end", true);
            }
            yield return Ground(b, input, origin);
            yield return EggsAndMelee(b, weapon, input, origin);
            c2.Revert("test-lifecycle-reset", true);
            yield return Ground(b, input, origin);
            // Starts a fresh activation for the lifecycle timing. Stock is set and the recharge
            // stopwatch cleared, so the cooldown is measured from zero.
            sl.special.stock = 1; sl.special.rechargeStopwatch = 0f; sl.special.ExecuteIfReady();
            yield return new WaitForSeconds(1.3f);
            // The commit moment is endAt minus Duration; for example, endAt 100 with Duration 45
            // gives 55. Active45 then expects the transformation to last 45 s within 0.06.
            float commit = c2.endAt - CML2Tuning.Duration.Value;
            while (c2.Transformed) yield return null;
            float end = CML2Controller.Now;
            Check("Active45", Mathf.Abs(end - commit - 45f) < .06f, "elapsed=" + (end - commit));
            while (sl.special.stock == 0 && CML2Controller.Now - end < 36f) yield return null;
            Check("Recovery35", sl.special.stock == 1 && Mathf.Abs(CML2Controller.Now - end - 35f) < .06f, "elapsed=" + (CML2Controller.Now - end));
            UnityEngine.Object.Destroy(input);
            UnityEngine.Object.Destroy(floor);
            Log.Info("R02_FIXTURE_END");
            // Quits the application, so this must remain the last step of the session.
            Application.Quit();
        }
    }
}

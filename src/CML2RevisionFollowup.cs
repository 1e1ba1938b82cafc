/*
 * Runs two follow-up test coroutines that log REV01_CHECK lines and save screenshots and XML into
 * the CML2Evidence folder. Menu works on the character select screen. It opens the loadout panel
 * and tries four pairings of outfit and skill variant on the local user's profile. Each pairing is
 * round-tripped through XML, and the saved loadout is restored at the end. Run builds a smaller
 * floor, activates the transformation and probes sprint-pose blocking, clip continuity, skill
 * interactions and expiry during a carry. It then hands the same body and weapon state machine to
 * CML2EdgeTest.Run.
 */
using EntityStates;
using KinematicCharacterController;
using RoR2;
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using RoR2.UI;

namespace EvriNia
{
    public static class CML2RevisionFollowup
    {
        private static string Dir => Path.Combine(SasukeVisual.Assets, "CML2Evidence");
        private static void Check(string n, bool ok, string d = "") => Log.Info($"REV01_CHECK {n} {(ok ? "PASS" : "FAIL")} {d}");
        public static IEnumerator Menu()
        {
            Directory.CreateDirectory(Dir);
            var select = UnityEngine.Object.FindObjectOfType<CharacterSelectController>();
            // When the select screen or its button is absent, the method logs a marker and exits,
            // so calling it anywhere else does nothing.
            if (!select || !select.loadoutHeaderButton) { Log.Info("REV01_MENU_NOT_AVAILABLE"); yield break; }
            var bButton = select.loadoutHeaderButton.GetComponent<Button>();
            if (!bButton) { Log.Info("REV01_MENU_BUTTON_NOT_AVAILABLE"); yield break; }
            bButton.onClick.Invoke();
            yield return new WaitForSeconds(.5f);
            var user = LocalUserManager.readOnlyLocalUsersList.First();
            // The current loadout is copied first and set back after the loop, so the profile ends
            // as it started.
            var saved = new Loadout(); user.userProfile.CopyLoadout(saved);
            var body = BodyCatalog.FindBodyIndex("YoungSasukeBody");
            foreach (uint skin in new uint[] { 0, 1 })
                foreach (uint variant in new uint[] { 0, 1 })
                {
                    // Each candidate starts from the saved copy, so only the skin and skill slot 3
                    // differ across the four combinations.
                    var candidate = new Loadout(); saved.Copy(candidate);
                    candidate.bodyLoadoutManager.SetSkinIndex(body, skin);
                    candidate.bodyLoadoutManager.SetSkillVariant(body, 3, variant);
                    user.userProfile.SetLoadout(candidate);
                    yield return new WaitForSeconds(.5f);
                    // Serialises the loadout, parses the XML into a new Loadout and compares them,
                    // so the check covers conversion in both directions.
                    var xml = candidate.ToXml("Loadout");
                    File.WriteAllText(Path.Combine(Dir, $"Rev01-Loadout{skin}-{variant}.xml"), xml.ToString());
                    var readBack = new Loadout(); readBack.FromXml(xml);
                    Check($"SavedLoadoutXML_{skin}_{variant}", readBack.bodyLoadoutManager.GetSkinIndex(body) == skin && readBack.bodyLoadoutManager.GetSkillVariant(body, 3) == variant);
                    ScreenCapture.CaptureScreenshot(Path.Combine(Dir, $"Rev01-NativeLoadout-Skin{skin}-Special{variant}.png"));
                    yield return new WaitForSeconds(.2f);
                }
            user.userProfile.SetLoadout(saved);
        }
        public static IEnumerator Run(CharacterBody b, EntityStateMachine weapon)
        {
            Directory.CreateDirectory(Dir);
            foreach (var d in UnityEngine.Object.FindObjectsOfType<CombatDirector>()) d.enabled = false;
            var c = b.GetComponent<CML2Controller>();
            var v = SasukeVisual.Find(b);
            var sl = b.skillLocator;
            var input = b.gameObject.AddComponent<CML2InputProbe>();
            input.body = b;
            sl.special.SetBaseSkill(CML2Setup.special);
            // Uses the same floor layout as the main run, but 60 up and 100 wide. origin is read
            // again after the character settles.
            var origin = b.footPosition + Vector3.up * 60f;
            var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.layer = LayerIndex.world.intVal;
            floor.transform.position = origin - Vector3.up * .55f;
            floor.transform.localScale = new Vector3(100f, 1f, 100f);
            b.characterMotor.Motor.SetPosition(origin, true);
            yield return new WaitForSeconds(.5f);
            origin = b.footPosition;
            sl.special.stock = 1; sl.special.ExecuteIfReady();
            yield return new WaitForSeconds(1.4f);
            b.characterMotor.Motor.SetPosition(origin + Vector3.up * 6f, true);
            b.characterMotor.Motor.ForceUnground(.1f);
            input.move = Vector3.forward; input.sprint = true;
            yield return new WaitForSeconds(.9f);
            // The wall stands 4 ahead of the core and is 0.5 thick. BlockedSprint expects the body
            // to advance less than those 4 in 1.5 s, with the sprint-pose weight at 0 while
            // pressed against the wall.
            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.layer = LayerIndex.world.intVal;
            wall.transform.position = b.corePosition + Vector3.forward * 4f;
            wall.transform.localScale = new Vector3(8f, 8f, .5f);
            var start = b.footPosition;
            yield return new WaitForSeconds(1.5f);
            Check("BlockedSprint", v.SprintPoseWeight == 0f && b.footPosition.z - start.z < 4f, $"weight={v.SprintPoseWeight} advance={b.footPosition.z - start.z} velocity={b.characterMotor.velocity}");
            UnityEngine.Object.Destroy(wall);
            yield return new WaitForSeconds(.8f);
            // Toggles sprint every 0.25 s, eight times, and requires the flight clip's time to
            // rise at every sample, so toggling must never restart the base clip.
            var previous = v.player["CML2_Flight"].time;
            bool continuous = true;
            for (int i = 0; i < 8; i++)
            {
                input.sprint = i % 2 == 0;
                yield return new WaitForSeconds(.25f);
                float t = v.player["CML2_Flight"].time;
                if (t <= previous) continuous = false;
                previous = t;
            }
            Check("SprintToggleBaseClock", continuous, "time=" + previous);
            // Explicit routed primary/fireball interactions with sprint pose.
            input.sprint = true;
            yield return new WaitForSeconds(.8f);
            weapon.SetNextState(new CML2Melee());
            yield return new WaitForSeconds(.1f);
            Check("PrimaryExcludesSprint", v.SprintPoseWeight == 0f && v.current.StartsWith("CML2_Primary"));
            weapon.SetNextStateToMain();
            yield return new WaitForSeconds(.8f);
            weapon.SetNextState(new Fireball());
            yield return new WaitForSeconds(.1f);
            Check("FireballExcludesSprint", v.SprintPoseWeight == 0f && v.current == "CML2_Fireball_AirCast");
            weapon.SetNextStateToMain();
            // Reverts 0.3 s into a charge. The charge state must remain, and the clip must switch
            // to the plain signs clip at the charge's age: at or above the age sampled before the
            // revert and under age + 0.2.
            input.move = Vector3.zero; input.sprint = false; input.utility = true;
            weapon.SetNextState(new ChidoriCharge());
            yield return new WaitForSeconds(.3f);
            var age = weapon.state.fixedAge;
            c.Revert("revision-signs-reversion", true);
            yield return new WaitForSeconds(.08f);
            Check("SignsRevertAlias", weapon.state is ChidoriCharge && v.current == "Chidori_SignsCharge" && v.player[v.current].time >= age && v.player[v.current].time < age + .2f, $"age={weapon.state.fixedAge} clipTime={v.player[v.current].time}");
            input.utility = false; weapon.SetNextStateToMain();

            sl.special.stock = 1; sl.special.ExecuteIfReady();
            yield return new WaitForSeconds(1.4f);
            b.characterMotor.Motor.ForceUnground(.1f);
            input.sprint = true; input.move = Vector3.forward;
            // A full-charge carry while sprinting must hold the sprint pose completely.
            weapon.SetNextState(new ChidoriCarry { charge = 1f });
            yield return new WaitForSeconds(.8f);
            Check("PreExpiryChargedSprint", v.SprintPoseWeight > .99f);
            // Moves expiry to 0.2 s from now and waits 0.35 s so it has passed. The carry state
            // must survive while the transformation ends and the pose clears.
            c.endAt = CML2Controller.Now + .2f;
            yield return new WaitForSeconds(.35f);
            Check("CarryExpiryClearsPose", !c.Transformed && v.SprintPoseWeight == 0f && weapon.state is ChidoriCarry && v.current == "Chidori_AirCarry", "clip=" + v.current);
            input.move = Vector3.zero; input.sprint = false; weapon.SetNextStateToMain();
            UnityEngine.Object.Destroy(input);
            UnityEngine.Object.Destroy(floor);
            yield return null;
            Log.Info("REV01_FOLLOWUP_PHASES_END");
            // Continues into the next test set with the same body and state machine.
            yield return CML2EdgeTest.Run(b, weapon);
        }
    }
}

/*
 * Runs an unattended test pass only when a marker file exists in the mod's assets folder. It hooks
 * player controller updates so that attached probe components can push scripted input on every
 * tick. After the game loads, it starts a coroutine that goes from the title screen through a
 * hosted lobby into a run. Along the way it logs localized text, skill data, movement speeds and
 * curse timer values, and writes screenshots, side-view renders, Wwise audio captures and
 * per-frame CSV timings to the assets folder. The marker file is reread at each branch, and the
 * keywords in its text choose which test takes over or where the pass stops.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.Projectile;
using RoR2.UI.MainMenu;
using R2API;
using EntityStates;

namespace EvriNia {
    public static class SasukePolishTest {
        /// <summary>
        /// Without the marker file nothing is hooked, so normal play is unaffected. The hooks are
        /// installed before onLoad fires, so the probes are already active when the run begins.
        /// </summary>
        public static void Init() {
            if (!File.Exists(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST"))) return;
            // Probe runs after the original Update and FixedUpdate, so the input it writes
            // replaces what the controller just read for that tick. Running in both keeps the
            // override in place for per-frame and per-physics-step readers.
            On.RoR2.PlayerCharacterMasterController.Update += (orig, self) => {
                orig(self);
                Probe(self);
            };
            On.RoR2.PlayerCharacterMasterController.FixedUpdate += (orig, self) => {
                orig(self);
                Probe(self);
            };
            RoR2.RoR2Application.onLoad += () => HenryPlugin.instance.StartCoroutine(Run());
        }
        /// <summary>
        /// Reaches the body through the controller's CharacterMaster and applies whichever probes
        /// are attached; bodies without probes are left alone. It returns early while the master
        /// has no body, such as before spawn.
        /// </summary>
        private static void Probe(PlayerCharacterMasterController p) {
            var body = p.GetComponent<CharacterMaster>().GetBody();
            if (!body) return;
            var input = body.GetComponent<CML2InputProbe>();
            if (input) input.Apply();
            var driver = body.GetComponent<SasukeSprintProbe>();
            if (driver) driver.Apply();
        }
        private static IEnumerator Run() {
            // Real-time waits keep counting whatever Time.timeScale is. The title wait gives up
            // after 20 seconds and the pass carries on anyway.
            yield return new WaitForSecondsRealtime(12f);
            RoR2.Console.instance.SubmitCmd(null, "set_scene title", false);
            float titleDeadline = Time.realtimeSinceStartup + 20f;
            while (!UnityEngine.Object.FindObjectOfType<MainMenuController>() && Time.realtimeSinceStartup < titleDeadline) yield return new WaitForSecondsRealtime(1f);
            yield return new WaitForSecondsRealtime(3f);
            Log.Info("P05_BEGIN");
            // In CML2_MENU mode it waits up to 150 seconds for the native main menu, logs whether
            // the menu is present and captures the title screen. Later it quits after the
            // selection screenshot instead of starting a run.
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("CML2_MENU")) {
                float until = Time.realtimeSinceStartup + 150f;
                while (!UnityEngine.Object.FindObjectOfType<MainMenuController>() && Time.realtimeSinceStartup < until) yield return new WaitForSeconds(1f);
                yield return new WaitForSeconds(8f);
                Log.Info("CML2_MENU_NATIVE_PRESENT=" + (bool)UnityEngine.Object.FindObjectOfType<MainMenuController>());
                ScreenCapture.CaptureScreenshot(Path.Combine(SasukeVisual.Assets, "CML2-Compatibility-Title.png"));
                yield return new WaitForSeconds(1f);
            }
            // With nobody signed in, a guest profile is built through reflection by calling
            // UserProfile's default-profile loader and then its constructor taking that profile.
            // canSave is cleared so the test writes no profile data.
            if (!LocalUserManager.isAnyUserSignedIn) {
                typeof(UserProfile).GetMethod("LoadDefaultProfile", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, null);
                var source = (UserProfile)typeof(UserProfile).GetField("defaultProfile", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(null);
                var profile = (UserProfile)Activator.CreateInstance(typeof(UserProfile), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new object[] { source }, null);
                profile.canSave = false;
                profile.name = "Head review guest";
                LocalUserManager.AddMainUser(profile);
            }
            // Profiles that were already signed in also get canSave cleared, so nothing the test
            // changes is saved.
            foreach (var player in LocalUserManager.readOnlyLocalUsersList) if (player.userProfile != null) player.userProfile.canSave = false;
            // Hosting a one-player game creates the PreGameController. The loop polls once a
            // second for up to 60 seconds, and the pass stops if the lobby never appears.
            RoR2.Console.instance.SubmitCmd(null, "host 1", false);
            for (int i = 0; i < 60 && !PreGameController.instance; i++) yield return new WaitForSeconds(1);
            if (!PreGameController.instance) yield break;
            // First throws if no survivor uses the YoungSasukeBody prefab, which ends the
            // coroutine.
            var def = SurvivorCatalog.allSurvivorDefs.First(d => d.bodyPrefab.name == "YoungSasukeBody");
            // A detached mannequin slot stands in for the lobby display. It is disabled so its own
            // update does not run, and RebuildMannequinInstance is invoked directly to spawn the
            // display model.
            var go = new GameObject("P04 mannequin fixture");
            var mannequin = go.AddComponent<RoR2.SurvivorMannequins.SurvivorMannequinSlotController>();
            mannequin.enabled = false;
            mannequin.currentSurvivorDef = def;
            typeof(RoR2.SurvivorMannequins.SurvivorMannequinSlotController).GetMethod("RebuildMannequinInstance", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(mannequin, null);
            var loadoutField = typeof(RoR2.SurvivorMannequins.SurvivorMannequinSlotController).GetField("currentLoadout", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            var load = (RoR2.Loadout)loadoutField.GetValue(mannequin);
            // Sets skin indices 0, 1, 0, 1 on the mannequin's loadout, because i % 2 gives 0 for
            // i=0 and 2 and gives 1 for i=1 and 3. The quarter-second wait lets the display react
            // before the two costume children's active flags are logged and a side render is
            // saved.
            for (int i = 0; i < 4; i++) {
                load.bodyLoadoutManager.SetSkinIndex(BodyCatalog.FindBodyIndex("YoungSasukeBody"), (uint)(i % 2));
                yield return new WaitForSeconds(0.25f);
                var display = go.GetComponentInChildren<SasukeVisual>();
                Log.Info("P04_DISPLAY skin=" + (i % 2) + " blue=" + display.transform.Find("OriginalCostume").gameObject.activeSelf + " black=" + display.transform.Find("ChuninCostume").gameObject.activeSelf);
                Capture(display.transform, "MenuSkin" + i);
            }
            ScreenCapture.CaptureScreenshot(Path.Combine(SasukeVisual.Assets, "P05_Selection.png"));
            UnityEngine.Object.Destroy(go);
            foreach (var token in new[] { "SASUKE_PRIMARY_DESC", "SasukeSecondary_DESC", "SasukeUtility_DESC", "SasukeSpecial_DESC" }) Log.Info("P04_TEXT " + token + "=" + Language.GetString(token));
            // Only the local NetworkUser is switched to the test survivor, and the one-second wait
            // gives that preference time to take effect before branching.
            foreach (var player in UnityEngine.Object.FindObjectsOfType<NetworkUser>()) if (player.isLocalPlayer) player.SetBodyPreference(BodyCatalog.FindBodyIndex("YoungSasukeBody"));
            yield return new WaitForSeconds(1f);
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("CML2_MENU")) {
                Log.Info("CML2_MENU_SELECTION_REACHED");
                ScreenCapture.CaptureScreenshot(Path.Combine(SasukeVisual.Assets, "CML2-Compatibility-Selection.png"));
                yield return new WaitForSeconds(1f);
                Application.Quit();
                yield break;
            }
            // FOLLOWUP and SASUKE_UPDATE01 run their menu-stage routines here and then fall
            // through to starting the run.
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("FOLLOWUP")) {
                yield return CML2RevisionFollowup.Menu();
            }
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("SASUKE_UPDATE01")) {
                yield return SasukeUpdateTest.Menu();
            }
            PreGameController.instance.StartRun();
            // Polls for up to 60 seconds until both the Run and the stage's SceneInfo exist, then
            // waits five more seconds for the player to spawn.
            for (int i = 0; i < 60 && (!RoR2.Run.instance || !SceneInfo.instance); i++) yield return new WaitForSeconds(1);
            yield return new WaitForSeconds(5);
            var localUser = UnityEngine.Object.FindObjectsOfType<NetworkUser>().FirstOrDefault(x => x.isLocalPlayer);
            var b = localUser && localUser.master ? localUser.master.GetBody() : null;
            if (!b) { Log.Info("P05_NO_LOCAL_BODY"); yield break; }
            // A player who spawned in a seat is ejected first, so the movement and firing tests
            // start from a free body.
            var seat = UnityEngine.Object.FindObjectsOfType<VehicleSeat>().FirstOrDefault(x => x.currentPassengerBody == b);
            if (seat) {
                seat.EjectPassenger();
                yield return new WaitForSeconds(3f);
            }
            // Moves the body 10 units forward and 2 up from its feet with interpolation bypassed,
            // so it arrives at once rather than sliding there.
            b.characterMotor.Motor.SetPosition(b.footPosition + Vector3.forward * 10f + Vector3.up * 2f, true);
            yield return new WaitForSeconds(3f);
            // Max health is raised and stats recalculated before current health is set, so the new
            // maximum applies first and the body survives the long captures.
            b.baseMaxHealth = 100000f; b.RecalculateStats(); b.healthComponent.health = 100000f;
            var visual = SasukeVisual.Find(b);
            // First throws if the body has no state machine named Weapon; that machine drives
            // every cast below.
            var weapon = b.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");

            ScreenCapture.CaptureScreenshot(Path.Combine(SasukeVisual.Assets, "P05_HUD.png"));
            Log.Info("P05_NAME=" + Language.GetString(b.baseNameToken) + " portrait=" + b.portraitIcon.name);
            foreach (var slot in new[] { b.skillLocator.primary, b.skillLocator.secondary, b.skillLocator.utility, b.skillLocator.special }) Log.Info("P05_SKILL=" + Language.GetString(slot.skillDef.skillNameToken) + " icon=" + slot.skillDef.icon.name + " cooldown=" + slot.skillDef.baseRechargeInterval);
            // Logs moveSpeed for sprint/carry in the order false/false, false/true, true/false,
            // true/true, recalculating stats before each reading. Afterwards carry and sprint are
            // cleared so later tests start from base stats.
            foreach (var sprint in new[] { false, true }) foreach (var carry in new[] { false, true }) {
                b.isSprinting = sprint;
                b.SetBuffCount(SasukeKit.carry.buffIndex, carry ? 1 : 0);
                b.RecalculateStats();
                Log.Info("P05_SPEED sprint=" + sprint + " carry=" + carry + " speed=" + b.moveSpeed);
            }
            b.SetBuffCount(SasukeKit.carry.buffIndex, 0);
            b.isSprinting = false;
            b.RecalculateStats();
            // Each keyword hands the prepared body to its own test and ends the pass. The first
            // match in this order wins, so a marker holding both FIRE_POLISH and ANIM02 runs only
            // the fire test.
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("FIRE_POLISH")) {
                yield return SasukeFirePolishTest.Run(b);
                yield break;
            }
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("SASUKE_QUALITY_CONTACT")) {
                yield return SasukeQualityContact.Run(b);
                yield break;
            }
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("SASUKE_QUALITY02")) {
                yield return SasukeQualityTest.Run(b, weapon);
                yield break;
            }
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("SASUKE_UPDATE01")) {
                yield return SasukeUpdateTest.Run(b, weapon);
                yield break;
            }
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("CML2_TEST")) {
                yield return CML2Test.Run(b, weapon);
                yield break;
            }
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("ANIM02")) {
                yield return SasukeAnimation02Test.Run(b, weapon);
                yield break;
            }
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("STORM_UPDATE")) {
                yield return SasukeStormTest.Run(b, weapon);
                yield break;
            }
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("FIRE_IMPACT_ONLY")) {
                // Fires three projectiles straight down from 2 up and 3 forward of the core, the
                // third being the large variant. Each shot is followed by 1.5 seconds of frames,
                // and all of them go into one Wwise output capture.
                AkSoundEngine.StartOutputCapture(Path.Combine(SasukeVisual.Assets, "RC03_Impact.wav"));
                for (int i = 0; i < 3; i++) {
                    var pos = b.corePosition + Vector3.up * 2f + Vector3.forward * 3f;
                    Log.Info("RC03_PROJECTILE n=" + i + " t=" + Time.time);
                    ProjectileManager.instance.FireProjectile(i == 2 ? SasukeKit.largeFire : SasukeKit.fire, pos, Util.QuaternionSafeLookRotation(Vector3.down), b.gameObject, b.damage);
                    yield return Record("Impact" + i, 1.5f, .04f, b, false);
                }
                AkSoundEngine.StopOutputCapture();
                Log.Info("RC03_END");
                yield break;
            }
            // Without SPRINT_ONLY it runs the fireball casts, repeated casts and curse timer
            // checks; the sprint captures below run in every mode that gets this far.
            if (!File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("SPRINT_ONLY")) {
            // Exercise non-trivial native casting speeds. Audio begins before the state runs.
            foreach (var speed in new[] { 1f, 2f }) {
                // Base attack speeds of 1 and 2 are set through RecalculateStats. Audio capture
                // starts before SetNextState, so the cast's opening sound is included.
                b.baseAttackSpeed = speed;
                b.RecalculateStats();
                AkSoundEngine.StartOutputCapture(Path.Combine(SasukeVisual.Assets, "RC_Fire" + speed + ".wav"));
                weapon.SetNextState(new Fireball());
                yield return Record("Fire" + speed, 3f, .04f, b, false);
                AkSoundEngine.StopOutputCapture();
                yield return new WaitForSeconds(.3f);
            }
            AkSoundEngine.StartOutputCapture(Path.Combine(SasukeVisual.Assets, "RC_Repeated.wav"));
            // The second cast is queued 1.1 seconds after the first, while the first may still be
            // running, and both land in one audio file.
            weapon.SetNextState(new Fireball());
            yield return Record("Repeated", 1.1f, .04f, b, false);
            weapon.SetNextState(new Fireball());
            yield return Record("RepeatedB", 2.5f, .04f, b, false);
            AkSoundEngine.StopOutputCapture();
            b.baseAttackSpeed = 1f; b.RecalculateStats();
            // Applies the curse for its configured duration and samples for 31 seconds at
            // quarter-second steps; Record logs the timer's Remaining at every frame of Countdown.
            // RC_EXPIRED then logs the timer and the buff together.
            b.AddTimedBuff(SasukeKit.curse, SasukeTuning.CurseDuration.Value);
            yield return Record("Countdown", 31f, .25f, b, false);
            Log.Info("RC_EXPIRED remaining=" + b.GetComponent<SasukeCurseTimer>().Remaining + " buff=" + b.HasBuff(SasukeKit.curse));
            // A 3-second curse is reapplied as 5 seconds one second later, and the value logged
            // 0.1 seconds after that shows which stack the timer follows. Clearing the buff then
            // logs the timer again.
            b.AddTimedBuff(SasukeKit.curse, 3f);
            yield return new WaitForSeconds(1f);
            b.AddTimedBuff(SasukeKit.curse, 5f);
            yield return new WaitForSeconds(.1f);
            Log.Info("RC_REFRESH=" + b.GetComponent<SasukeCurseTimer>().Remaining);
            b.ClearTimedBuffs(SasukeKit.curse);
            yield return new WaitForSeconds(.1f);
            Log.Info("RC_CLEAR=" + b.GetComponent<SasukeCurseTimer>().Remaining);
            }
            var origin = b.footPosition;
            // For skins 0 and 1, each pass applies the skin, returns the body to the same start
            // point and attaches a sprint probe, so Probe forces forward sprinting for the
            // 2-second side-view recording. Destroying the probe stops the movement, and the extra
            // frame lets that take hold before the next skin.
            foreach (var skin in new[] { 0, 1 }) {
                b.modelLocator.modelTransform.GetComponent<ModelSkinController>().ApplySkin(skin);
                b.characterMotor.Motor.SetPosition(origin, true);
                var driver = b.gameObject.AddComponent<SasukeSprintProbe>();
                driver.body = b;
                yield return Record("Sprint" + skin, 2f, .04f, b, true);
                UnityEngine.Object.Destroy(driver);
                yield return null;
            }
            Log.Info("RC_END");
        }
        /// <summary>
        /// Captures frames for `duration` seconds of scaled time, waiting `step` seconds between
        /// them. Each capture waits for the end of the frame so it sees the finished image. Timings
        /// are written as "index,seconds" with six decimals in invariant culture, for example
        /// "12,0.500000". The CSV is written only once the loop completes.
        /// </summary>
        private static IEnumerator Record(string name, float duration, float step, CharacterBody body, bool side) {
            float start = Time.time;
            int f = 0;
            var times = new StringBuilder();
            while (Time.time - start < duration) {
                yield return new WaitForEndOfFrame();
                float t = Time.time - start;
                // D4 pads the index to four digits, so frame 7 of Fire2 becomes RC_Fire2_0007.png
                // and the files sort in capture order.
                string file = "RC_" + name + "_" + f.ToString("D4") + ".png";
                // Side mode also renders a fixed side view of the model, saves a full screenshot
                // with a Gameplay_ prefix, and logs the visual's current value, speed and grounded
                // state.
                if (side) {
                    Capture(body.modelLocator.modelTransform, file);
                    ScreenCapture.CaptureScreenshot(Path.Combine(SasukeVisual.Assets, "Gameplay_" + file));
                    Log.Info("RC_SPRINT clip=" + SasukeVisual.Find(body).current + " speed=" + body.characterMotor.velocity.magnitude + " grounded=" + body.characterMotor.isGrounded);
                }
                else {
                    ScreenCapture.CaptureScreenshot(Path.Combine(SasukeVisual.Assets, file));
                }
                times.AppendLine(f + "," + t.ToString("F6", CultureInfo.InvariantCulture));
                // Only the Countdown recording logs the curse timer, pairing each elapsed time
                // with Remaining.
                if (name == "Countdown") Log.Info("RC_TIMER t=" + t + " remain=" + body.GetComponent<SasukeCurseTimer>().Remaining);
                f++;
                yield return new WaitForSeconds(step);
            }
            File.WriteAllText(Path.Combine(SasukeVisual.Assets, "RC_" + name + ".csv"), times.ToString());
        }
        /// <summary>
        /// Renders the model from a temporary camera into a 700x700 texture and saves it as a PNG.
        /// Names starting with RC_ are used as given because they already end in .png; any other
        /// name becomes P04_&lt;name&gt;.png.
        /// </summary>
        private static void Capture(Transform t, string name) {
            var model = t.GetComponentInParent<CharacterModel>();
            // Before rendering, the model is updated for a hidden observer rig on the Player team
            // with fading disabled, so camera-distance fade does not thin the model out. The rig
            // object is created inactive so that its own lifecycle methods do not run.
            if (model) {
                var flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
                var observerObj = new GameObject("Observer");
                observerObj.SetActive(false);
                var observer = observerObj.AddComponent<CameraRigController>();
                typeof(CameraRigController).GetField("<targetTeamIndex>k__BackingField", flags).SetValue(observer, TeamIndex.Player);
                typeof(CharacterModel).GetField("disableFade", flags).SetValue(model, true);
                typeof(CharacterModel).GetMethod("UpdateForCamera", flags).Invoke(model, new object[] { observer });
                UnityEngine.Object.Destroy(observerObj);
            }
            var camera = new GameObject("P04 diagnostic camera").AddComponent<Camera>();
            var body = t.GetComponentInParent<CharacterBody>();
            // The camera sits 3 units along world +X and 0.35 up from the body's core, or from a
            // point 0.8 above the transform when there is no body, and looks back at that point.
            var center = body ? body.corePosition : t.position + Vector3.up * .8f;
            camera.transform.position = center + new Vector3(3f, .35f, 0f);
            camera.transform.LookAt(center);
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(.15f, .18f, .25f);
            var target = new RenderTexture(700, 700, 24);
            camera.targetTexture = target;
            camera.Render();
            // ReadPixels reads from the active render texture, so the target is made active first
            // and reset afterwards. The textures and camera are destroyed on each call, so
            // repeated frames do not accumulate them.
            RenderTexture.active = target;
            var result = new Texture2D(700, 700, TextureFormat.RGB24, false);
            result.ReadPixels(new Rect(0, 0, 700, 700), 0, 0);
            result.Apply();
            File.WriteAllBytes(Path.Combine(SasukeVisual.Assets, name.StartsWith("RC_") ? name : "P04_" + name + ".png"), result.EncodeToPNG());
            RenderTexture.active = null;
            UnityEngine.Object.Destroy(target);
            UnityEngine.Object.Destroy(result);
            UnityEngine.Object.Destroy(camera.gameObject);
        }
    }

    /// <summary>
    /// Holds scripted input for one body. Probe calls Apply after every controller Update and
    /// FixedUpdate, overwriting the input bank: sprinting moves the body forward, otherwise it
    /// stands still, and aim always points along world forward.
    /// </summary>
    public class SasukeSprintProbe : MonoBehaviour {
        public CharacterBody body;
        public bool sprint = true;
        public bool holdUtility;
        public bool holdPrimary;
        public void Apply() {
            if (!body) return;
            body.isSprinting = sprint;
            body.inputBank.moveVector = sprint ? Vector3.forward : Vector3.zero;
            body.inputBank.aimDirection = Vector3.forward;
            // Pushing true on every Apply keeps the skill button held for as long as the flag
            // stays set.
            if (holdUtility) body.inputBank.skill3.PushState(true);
            if (holdPrimary) body.inputBank.skill1.PushState(true);
        }
        /// <summary>
        /// On destruction it turns off sprinting and zeroes movement, so the body stops once the
        /// probe is removed.
        /// </summary>
        private void OnDestroy() { if (body) { body.isSprinting = false; body.inputBank.moveVector = Vector3.zero; } }
    }
}

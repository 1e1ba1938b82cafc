/*
 * Runs a scripted capture session as a Unity coroutine. Run reads the RUN_POLISH_TEST marker file
 * in the assets folder to choose one of three branches, moves the body onto a generated platform,
 * then steps it through skins, movement and queued weapon states. Record turns each step into a
 * timed series of stills plus a frame-time CSV, and Capture renders one still from a throwaway
 * camera aimed by view name. Dir reads the same marker file, so one file picks both the branch and
 * the output folder. Every branch ends by quitting the application.
 */
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Networking;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia
{
    /// <summary>
    /// Keeps no state of its own apart from the files it writes. Run yields waits, so it must be
    /// started with StartCoroutine. Record and Capture can also be called on their own for any
    /// body.
    /// </summary>
    public static class SasukeStormTest
    {
        /// <summary>
        /// The folder is worked out again on every access by re-reading the marker file and taking
        /// the first tag that matches, in the order written. For example, text that contains both
        /// SASUKE_QUALITY and STORM_KIT gives QualityEvidence. Text with none of the tags falls
        /// back to Animation02Evidence, and a missing marker file throws here.
        /// </summary>
        private static string Dir => Path.Combine(SasukeVisual.Assets,
            File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("SASUKE_QUALITY") ? "QualityEvidence" :
            File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("SASUKE_UPDATE01") ? "UpdateEvidence" :
            File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("CML2_TEST") ? "CML2Evidence" :
            File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("STORM_VISUAL") ? "FinalVisualEvidence" :
            File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("STORM_KIT") ? "KitEvidence" : "Animation02Evidence");

        /// <summary>
        /// weapon must be a state machine on b that accepts the skill states queued below. b's
        /// model must carry a ModelSkinController. The STORM_VISUAL check runs first, so it wins
        /// over STORM_KIT when the file contains both.
        /// </summary>
        public static IEnumerator Run(CharacterBody b, EntityStateMachine weapon)
        {
            // Must run before any Capture or Record writes into Dir. It does nothing if the folder
            // already exists.
            Directory.CreateDirectory(Dir);
            SasukeVisual visual = SasukeVisual.Find(b);
            ModelSkinController skinController = b.modelLocator.modelTransform.GetComponent<ModelSkinController>();
            // The platform is built 15 units above the current feet so the session plays out clear
            // of level geometry.
            Vector3 spawn = b.footPosition + Vector3.up * 15f;
            float walk = b.baseMoveSpeed;
            GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.name = "Storm isolated capture platform";
            // The world layer lets the character motor collide with and stand on the cube like
            // level ground.
            floor.layer = LayerIndex.world.intVal;
            // A unit cube scaled to height 1 and centred 0.6 below spawn has its top 0.1 below
            // spawn. After the 0.1 rise on the next lines, the body starts 0.2 above the surface.
            floor.transform.position = spawn - Vector3.up * 0.6f;
            floor.transform.localScale = new Vector3(45f, 1f, 45f);
            floor.GetComponent<Renderer>().material.color = new Color(0.2f, 0.22f, 0.25f);
            spawn += Vector3.up * 0.1f;
            // The second argument skips interpolation, so the body jumps straight to the point
            // instead of sliding there over frames.
            b.characterMotor.Motor.SetPosition(spawn, true);

            yield return new WaitForSeconds(.5f);
            // After half a second to land, spawn is re-read from the feet. All later resets then
            // use the resting height rather than the drop height.
            spawn = b.footPosition;
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("STORM_VISUAL"))
            {
                foreach (int skin in new[] { 0, 1 })
                {
                    // The skin is applied to the model and written to skinIndex, so the visuals
                    // and the body report the same skin.
                    skinController.ApplySkin(skin);
                    b.skinIndex = (uint)skin;
                    b.characterMotor.Motor.SetPosition(spawn, true);
                    yield return Record("FinalSkin" + skin + "_Idle", 1.5f, b, "front");

                    // Stills are taken before the 3 s curse buff, 1.3 s into it, and at 3.2 s,
                    // which is 0.2 s after it has expired.
                    Capture(b, "FinalSkin" + skin + "_EyesBefore", "eyes");
                    b.AddTimedBuff(SasukeKit.curse, 3f);
                    yield return new WaitForSeconds(1.3f);
                    Capture(b, "FinalSkin" + skin + "_EyesDuring", "eyes");
                    yield return new WaitForSeconds(1.9f);
                    Capture(b, "FinalSkin" + skin + "_EyesAfter", "eyes");

                    foreach (float factor in new[] { 1f, 1.5f })
                    {
                        // Speeds of 1x and 1.5x the saved walk speed. RecalculateStats is needed
                        // before a changed baseMoveSpeed takes effect.
                        b.baseMoveSpeed = walk * factor;
                        b.RecalculateStats();
                        b.characterMotor.Motor.SetPosition(spawn, true);
                        // The probe component exists only for the length of this recording and is
                        // given the body it acts on.
                        SasukeSprintProbe velocity = b.gameObject.AddComponent<SasukeSprintProbe>();
                        velocity.body = b;
                        yield return Record("FinalSkin" + skin + "_Sprint" + factor, 1.5f, b, "side");
                        // Destroy is deferred to the end of the frame. Yielding one frame makes
                        // sure the probe is gone before the next speed or the fireball starts.
                        Object.Destroy(velocity);
                        yield return null;
                        velocity = null;
                    }
                    // Restores the saved speed so the fireball and later skins are not recorded at
                    // 1.5x.
                    b.baseMoveSpeed = walk;
                    b.RecalculateStats();
                    b.characterMotor.Motor.SetPosition(spawn, true);

                    // SetNextState only queues the state. The machine switches on its next update,
                    // which happens during the recording.
                    weapon.SetNextState(new Fireball());
                    yield return Record("FinalSkin" + skin + "_Fireball", 2.2f, b, "front");
                }
                Log.Info("STORM_FINAL_VISUAL_END");
                // Quit is not immediate, so yield break stops the coroutine from carrying on into
                // the other branches.
                Application.Quit();
                yield break;
            }
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("STORM_KIT"))
            {
                foreach (int skin in new[] { 0, 1 })
                {
                    skinController.ApplySkin(skin);
                    b.skinIndex = (uint)skin;
                    b.characterMotor.Motor.SetPosition(spawn, true);
                    // The probe is set not to sprint and to hold primary, so LionCombo starting at
                    // step 0 keeps getting a held button for the 3.5 s wide shot.
                    SasukeSprintProbe noSprint = b.gameObject.AddComponent<SasukeSprintProbe>();
                    noSprint.body = b;
                    noSprint.sprint = false;
                    noSprint.holdPrimary = true;
                    weapon.SetNextState(new LionCombo { step = 0 });
                    yield return Record("KitSkin" + skin + "_Combo", 3.5f, b, "wide");
                    // The flag is cleared and skill1 is also pushed as released before the probe
                    // goes, so no held input carries into the next state.
                    noSprint.holdPrimary = false;
                    b.inputBank.skill1.PushState(false);
                    Object.Destroy(noSprint);
                    weapon.SetNextStateToMain();
                    // The 0.2 s after returning to main lets the machine settle before the charge
                    // state is queued.
                    yield return new WaitForSeconds(.2f);
                    noSprint = b.gameObject.AddComponent<SasukeSprintProbe>();
                    noSprint.body = b;
                    noSprint.sprint = false;
                    noSprint.holdUtility = true;
                    weapon.SetNextState(new ChidoriCharge());
                    yield return Record("KitSkin" + skin + "_HeldCharge", 2.2f, b, "front");
                    // Logs which state is still running after 2.2 s of held utility, together with
                    // the clip from the visual.
                    Log.Info("STORM_HELD_CHARGE skin=" + skin + " state=" + weapon.state.GetType().Name + " clip=" + visual.current);
                    // Utility is released and the same probe switches to sprinting. No state is
                    // queued, so the carry recording shows whatever the machine moved to after the
                    // release.
                    noSprint.holdUtility = false;
                    b.inputBank.skill3.PushState(false);
                    noSprint.sprint = true;
                    yield return Record("KitSkin" + skin + "_Carry", 1.2f, b, "side");
                    Object.Destroy(noSprint);
                    weapon.SetNextState(new ChidoriStrike { charge = 1f });
                    yield return Record("KitSkin" + skin + "_Strike", 1.4f, b, "front");
                    weapon.SetNextStateToMain();
                    b.characterMotor.Motor.SetPosition(spawn, true);
                    noSprint = null;
                }
                // The special runs on the machine named Weapon2. First throws if the body has no
                // such machine.
                b.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon2").SetNextState(new CurseActivate());
                yield return Record("KitActualCurseActivation", 2f, b, "front");
                Log.Info("STORM_ACTUAL_SPECIAL eyes=" + visual.EyesActive + " damage=" + b.damage);
                Log.Info("STORM_KIT_END");
                Application.Quit();
                yield break;
            }
            // Standalone studio for evidence on a live character; no enemy is required.
            MasterSummon summon = new MasterSummon
            {
                masterPrefab = MasterCatalog.FindMasterPrefab("YoungSasukeMonsterMaster"),
                position = spawn + Vector3.left * 7f,
                rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Player,
                ignoreTeamMemberLimit = true
            };
            CharacterMaster young = summon.Perform();
            yield return new WaitForSeconds(.3f);
            CharacterBody youngBody = young ? young.GetBody() : null;
            // A baseline log line with difficulty, level, damage, walk speed and item count, for
            // comparing against later lines.
            Log.Info("STORM_BEGIN difficulty=" + RoR2.Run.instance.selectedDifficulty + " level=" + b.level + " damage=" + b.damage + " baseMove=" + walk + " items=" + b.inventory.itemAcquisitionOrder.Count);

            foreach (int skin in new[] { 0, 1 })
            {
                skinController.ApplySkin(skin);
                b.skinIndex = (uint)skin;
                b.characterMotor.Motor.SetPosition(spawn, true);
                yield return new WaitForSeconds(.25f);
                yield return Record("Skin" + skin + "_Idle", 1.4f, b, "front");

                Capture(b, "Skin" + skin + "_EyesBefore", "eyes");
                // Here the buff lasts 2 s. The stills fall at 0.25 s and at 2.35 s, which is after
                // it has expired, and the logs record the visual's eye flag at each point.
                b.AddTimedBuff(SasukeKit.curse, 2f);
                yield return new WaitForSeconds(.25f);
                Capture(b, "Skin" + skin + "_EyesDuring", "eyes");
                if (youngBody) Log.Info("STORM_EYE_ISOLATION otherActive=" + SasukeVisual.Find(youngBody).EyesActive);
                Log.Info("STORM_EYES skin=" + skin + " active=" + visual.EyesActive);
                yield return new WaitForSeconds(2.1f);
                Capture(b, "Skin" + skin + "_EyesAfter", "eyes");
                Log.Info("STORM_EYES skin=" + skin + " restored=" + !visual.EyesActive);

                foreach (float factor in new[] { 1f, 1.5f })
                {
                    b.baseMoveSpeed = walk * factor;
                    b.RecalculateStats();
                    b.characterMotor.Motor.SetPosition(spawn, true);
                    SasukeSprintProbe velocity = b.gameObject.AddComponent<SasukeSprintProbe>();
                    velocity.body = b;
                    yield return Record("Skin" + skin + "_Sprint" + factor, 1.4f, b, "side");
                    Log.Info("STORM_ACTIVE_SPRINT clip=" + visual.current + " playback=" + visual.player["Ninja_Run"].speed);
                    Object.Destroy(velocity);
                    yield return null;
                    Log.Info("STORM_SPRINT skin=" + skin + " factor=" + factor + " current=" + visual.current + " speed=" + b.characterMotor.velocity.magnitude);
                    velocity = null;
                }
                b.baseMoveSpeed = walk;
                b.RecalculateStats();
                b.characterMotor.Motor.SetPosition(spawn, true);
                yield return new WaitForSeconds(.3f);

                int[] lionHit = { 0, 1, 2 };
                foreach (int i in lionHit)
                {
                    weapon.SetNextState(new LionCombo { step = i });
                    // Steps 0, 1 and 2 are saved as Primary1 to Primary3. The first hit gets 1.2 s
                    // and the others 1.8 s.
                    yield return Record("Skin" + skin + "_Primary" + (i + 1), i == 0 ? 1.2f : 1.8f, b, "front");
                }
                weapon.SetNextState(new Fireball());
                yield return Record("Skin" + skin + "_Fireball", 2.3f, b, "front");

                // skill3 is pressed before ChidoriCharge is queued and released after its
                // recording. The carry state is then queued directly with full charge, instead of
                // relying on the release.
                b.inputBank.skill3.PushState(true);
                weapon.SetNextState(new ChidoriCharge());
                yield return Record("Skin" + skin + "_Charge", 1.5f, b, "front");
                b.inputBank.skill3.PushState(false);
                weapon.SetNextState(new ChidoriCarry { charge = 1f });
                SasukeSprintProbe noSprint = b.gameObject.AddComponent<SasukeSprintProbe>();
                noSprint.body = b; 
                yield return Record("Skin" + skin + "_Carry", 1.3f, b, "side");
                Object.Destroy(noSprint);
                weapon.SetNextState(new ChidoriStrike { charge = 1f });
                yield return Record("Skin" + skin + "_Strike", 1.5f, b, "front");

                weapon.SetNextStateToMain();
                // The body is lifted 0.1 and ForceUnground stops the motor snapping it back to the
                // floor. The upward velocity then equals the body's jumpPower.
                b.characterMotor.Motor.SetPosition(spawn + Vector3.up * .1f, true);
                b.characterMotor.Motor.ForceUnground();
                b.characterMotor.velocity = Vector3.up * b.jumpPower;
                yield return Record("Skin" + skin + "_Jump", 2.5f, b, "side");
                noSprint = null;
            }
            // Speed and state are restored once more, because the last skin's jump leaves the body
            // in the air.
            b.baseMoveSpeed = walk;
            b.RecalculateStats();
            weapon.SetNextStateToMain();
            b.characterMotor.Motor.SetPosition(spawn, true);

            // A real enemy turns the same final attack into a finite, active-eye target study.
            CharacterMaster dummy = new MasterSummon
            {
                masterPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/LemurianMaster"),
                position = spawn + Vector3.forward * 1.3f,
                rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true
            }.Perform();
            // Waits for the summoned monster's body to spawn. Unlike the ally, dummy is used
            // without a null check.
            yield return new WaitForSeconds(.3f);
            CharacterBody target = dummy.GetBody();
            // Turning off every BaseAI keeps the monster from moving or attacking during the
            // measurements.
            foreach (BaseAI ai in dummy.GetComponents<BaseAI>())
                ai.enabled = false;
            // Max health is raised and regen zeroed, then RecalculateStats runs and health is set
            // to the new maximum. This keeps every measured loss unaffected by regen and lets the
            // target survive all the hits that follow.
            target.baseMaxHealth = 100000f;
            target.baseRegen = 0f;
            target.RecalculateStats();
            target.healthComponent.health = 100000f;
            // The pin holds the target at pin.point each physics step. Moving point repositions
            // the target between attacks.
            StormTargetPin pin = target.gameObject.AddComponent<StormTargetPin>();
            pin.body = target;
            // 2 skins × 2 attack speeds × 3 hits gives 12 logged losses. Only ApplySkin is called
            // here; skinIndex is left at its last value.
            foreach (int skin in new[] { 0, 1 })
            {
                foreach (float attackSpeed in new[] { 1f, 1.5f })
                {
                    skinController.ApplySkin(skin);
                    b.baseAttackSpeed = attackSpeed;
                    b.RecalculateStats();
                    int[] hits = { 0, 1, 2 };
                    foreach (int hit in hits)
                    {
                        // Body, aim and target are reset before every hit, so each loss is
                        // measured at the same 1.3 range.
                        b.characterMotor.Motor.SetPosition(spawn, true);
                        b.inputBank.aimDirection = Vector3.forward;
                        pin.point = spawn + Vector3.forward * 1.3f;
                        yield return new WaitForSeconds(.15f);
                        float before = target.healthComponent.health;
                        weapon.SetNextState(new LionCombo { step = hit });
                        // The wait shrinks with attack speed: 1.85 s at 1x and about 1.23 s at
                        // 1.5x. Loss is the health just before queueing minus the health after the
                        // wait.
                        yield return new WaitForSeconds(1.85f / attackSpeed);
                        Log.Info("STORM_PRIMARY skin=" + skin + " attackSpeed=" + attackSpeed + " hit=" + (hit + 1) + " loss=" + (before - target.healthComponent.health));
                    }
                }
            }
            b.baseAttackSpeed = 1f;
            b.RecalculateStats();
            // The fireball is measured with the target 6 units ahead, and Chidori with it 1.5
            // units ahead.
            pin.point = spawn + Vector3.forward * 6f;
            b.characterMotor.Motor.SetPosition(spawn, true);
            yield return new WaitForSeconds(.2f);
            float beforeFire = target.healthComponent.health;
            weapon.SetNextState(new Fireball());
            yield return Record("TargetFireball", 2.5f, b, "front");
            Log.Info("STORM_FIRE_TARGET loss=" + (beforeFire - target.healthComponent.health));
            pin.point = spawn + Vector3.forward * 1.5f;
            yield return new WaitForSeconds(.2f);
            float beforeChidori = target.healthComponent.health;
            weapon.SetNextState(new ChidoriStrike { charge = 1f });
            yield return Record("TargetChidori", 1.5f, b, "front");
            Log.Info("STORM_CHIDORI_TARGET loss=" + (beforeChidori - target.healthComponent.health));

            // A 10 s buff spans the skin switch, so the log shows whether the eyes stay on through
            // ApplySkin. Clearing the buff then checks that they turn off without waiting for it
            // to expire.
            b.AddTimedBuff(SasukeKit.curse, 10f);
            yield return new WaitForSeconds(.2f);
            skinController.ApplySkin(0);
            yield return new WaitForSeconds(.2f);
            Capture(b, "EyesSkinSwitch", "eyes");
            Log.Info("STORM_BUFF_SKIN_SWITCH active=" + visual.EyesActive);
            b.ClearTimedBuffs(SasukeKit.curse);
            yield return new WaitForSeconds(.2f);
            Log.Info("STORM_BUFF_REMOVAL normal=" + !visual.EyesActive);

            // Starts 4 units up with only 3 units/s of upward speed, so the recording covers the
            // top of the arc and the fall.
            b.characterMotor.Motor.SetPosition(spawn + Vector3.up * 4f, true);
            b.characterMotor.Motor.ForceUnground();
            b.characterMotor.velocity = Vector3.up * 3f;
            visual.Flip();
            yield return Record("ExtraJumpToFall", 2f, b, "side");

            // Final matching proof: normal curse death clears active eyes, then fresh body defaults.
            CharacterMaster master = b.master; b.AddTimedBuff(SasukeKit.curse, 10f);
            b.healthComponent.Suicide();
            yield return Record("Death", 1.8f, b, "side");
            Log.Info("STORM_DEATH normalEyes=" + !visual.EyesActive);
            master.Respawn(spawn, Quaternion.identity);
            yield return new WaitForSeconds(.5f);
            // Respawn creates a new body, so its visual is looked up again instead of reusing
            // visual.
            CharacterBody after = master.GetBody();
            Capture(after, "RespawnEyes", "eyes");
            Log.Info("STORM_RESPAWN normalEyes=" + !SasukeVisual.Find(after).EyesActive + " skin=" + after.skinIndex);
            Log.Info("STORM_END");
            Application.Quit();
        }

        /// <summary>
        /// Loops until duration seconds of scaled game time have passed, then writes the CSV. A
        /// duration of zero or less writes an empty CSV and no images. Each pass waits for end of
        /// frame, saves a still named with a four-digit frame number (frame 7 becomes 0007) and a
        /// full-screen shot every third frame, then waits 0.05 s. A 1.5 s call therefore gives at
        /// most about 30 stills.
        /// </summary>
        public static IEnumerator Record(string name, float duration, CharacterBody b, string view)
        {
            float start = Time.time; int frame = 0;
            StringBuilder csv = new StringBuilder();
            while (Time.time - start < duration)
            {
                yield return new WaitForEndOfFrame();
                Capture(b, name + "_" + frame.ToString("D4"), view);
                if (frame % 3 == 0)
                    ScreenCapture.CaptureScreenshot(Path.Combine(Dir, name + "_Gameplay_" + frame.ToString("D4") + ".png"));
                // Each row is the frame number and its elapsed seconds, with six decimals in
                // invariant culture, so the decimal point never depends on locale.
                csv.AppendLine(frame + "," + (Time.time - start).ToString("F6", CultureInfo.InvariantCulture));
                frame++; yield return new WaitForSeconds(.05f);
            }
            File.WriteAllText(Path.Combine(Dir, name + ".csv"), csv.ToString());
        }

        /// <summary>
        /// Forces the model's render state as a player-team camera would see it, places a fresh
        /// camera by view, and renders one square image into Dir. Any view name not matched below
        /// keeps the default front framing.
        /// </summary>
        public static void Capture(CharacterBody b, string name, string view)
        {
            SasukeVisual v = SasukeVisual.Find(b);
            CharacterModel model = b.modelLocator.modelTransform.GetComponent<CharacterModel>();
            if (model)
            {
                const BindingFlags f = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                GameObject cameraHost = new GameObject("Storm observer");
                // The host is inactive before the rig is added, so the rig's own startup and
                // update code never run. It only serves as the argument to UpdateForCamera.
                cameraHost.SetActive(false);
                CameraRigController observer = cameraHost.AddComponent<CameraRigController>();
                // Material eligibility is an allegiance-driven render path; keep the
                // inactive capture host friendly so only the intended target is forced.
                typeof(CameraRigController).GetField("<targetTeamIndex>k__BackingField", f).SetValue(observer, TeamIndex.Player);
                // disableFade and UpdateForCamera are reached by reflection. The close eye shots
                // are rendered with fading turned off, and the model updates for this rig before
                // the render.
                typeof(CharacterModel).GetField("disableFade", f).SetValue(model, true);
                typeof(CharacterModel).GetMethod("UpdateForCamera", f).Invoke(model, new object[] { observer });
                Object.Destroy(cameraHost);
            }
            Vector3 forward = b.characterDirection.forward;
            // side is up × forward. A body facing +z gets side = +x, so the default camera sits
            // 3.2 ahead and 0.7 to that side of a point 0.85 above the feet.
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            Vector3 focus = b.footPosition + Vector3.up * 0.85f;
            Vector3 offset = forward * 3.2f + side * 0.7f + Vector3.up * 0.2f;
            if (view == "side") offset = side * 3.2f + Vector3.up * 0.15f;
            if (view == "wide") { focus = b.footPosition + Vector3.up * 1.3f; offset = forward * 5.3f + side * 1.2f + Vector3.up * 0.4f; }
            // The eye view frames a point just above the head bone, from only 0.32 in front. The
            // 0.02 near clip plane set below keeps that close shot from being cut.
            if (view == "eyes") { focus = v.Bone("head").position + Vector3.up * 0.025f; offset = forward * 0.32f; }
            if (view == "portrait") { focus = b.footPosition + Vector3.up * 0.9f; offset = forward * 3.4f + side * 1.2f + Vector3.up * 0.15f; }
            if (view == "action") { focus = b.footPosition + Vector3.up * 0.75f; offset = side * 3.4f + forward * 1.3f + Vector3.up * 0.45f; }
            if (view == "effect") { focus = b.footPosition + forward * 8f + Vector3.up * 2f; offset = side * 9f - forward * 3f + Vector3.up * 3f; }
            if (view == "blast") { focus = b.corePosition + forward * 5f; offset = side * 24f + forward * 14f + Vector3.up * 10f; }
            GameObject cameraObject = new GameObject("Storm diagnostic camera");
            Camera cam = cameraObject.AddComponent<Camera>();
            cam.transform.position = focus + offset;
            cam.transform.LookAt(focus);
            cam.nearClipPlane = 0.02f;
            if (view == "portrait") cam.fieldOfView = 35f;
            if (view == "action") cam.fieldOfView = 48f;
            GameObject fill = null;
            // Names starting with Release- get a point light 1 unit above the camera and a 1400 px
            // image instead of 700 px.
            if (name.StartsWith("Release-"))
            {
                fill = new GameObject("Temporary photo fill");
                fill.transform.position = cam.transform.position + Vector3.up;
                Light light = fill.AddComponent<Light>();
                light.type = LightType.Point; light.color = new Color(1f, .94f, .87f);
                light.intensity = 2.5f; light.range = 10f; light.shadows = LightShadows.None;
            }
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(.13f,.16f,.21f);
            if (name.Contains("NeutralBright") || name.Contains("NeutralDark"))
            {
                // A mask of 1 renders layer 0 alone, against a light or dark flat background
                // picked by the name.
                cam.cullingMask = 1; // Default layer only.
                cam.backgroundColor = name.Contains("NeutralBright") ? new Color(.85f,.85f,.85f) : new Color(.025f,.025f,.025f);
            }
            int textureSize = name.StartsWith("Release-") ? 1400 : 700;
            RenderTexture target = new RenderTexture(textureSize, textureSize, 24);
            cam.targetTexture = target; cam.Render();
            // The previously active render texture is saved and put back after ReadPixels, so
            // other rendering is left as it was. The render texture, texture and camera are
            // destroyed every call.
            RenderTexture old = RenderTexture.active; RenderTexture.active = target;
            Texture2D image = new Texture2D(target.width, target.height, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0f, 0f, target.width, target.height), 0, 0); image.Apply();
            File.WriteAllBytes(Path.Combine(Dir, name + ".png"), image.EncodeToPNG());
            RenderTexture.active = old; Object.Destroy(target); Object.Destroy(image);
            Object.Destroy(cam.gameObject);
            if (fill) Object.Destroy(fill);
        }

        /// <summary>
        /// Each physics step it sets the body to point and zeroes its velocity, which cancels
        /// knockback between measured hits. It does nothing while the body or its motor is missing.
        /// </summary>
        public class StormTargetPin : MonoBehaviour
        {
            public CharacterBody body; public Vector3 point;
            void FixedUpdate()
            {
                if (body && body.characterMotor)
                {
                    body.characterMotor.Motor.SetPosition(point, true);
                    body.characterMotor.velocity = Vector3.zero;
                }
            }
        }
    }
}

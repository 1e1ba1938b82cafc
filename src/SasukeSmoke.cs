/*
 * Runs a scripted self-test of the character after the game loads, but only when a marker file
 * exists in the assets folder. Init hooks Run onto the load event. Run hosts a session, starts a
 * run, and uses Spawn and Freeze to create a stationary character. It then steps through skins,
 * run and fall animations, a punch combo, fireballs and Chidori strikes against frozen Lemurian
 * dummies, logging P03_ lines with counts and damage. Move teleports bodies between phases, and
 * Capture renders an off-screen PNG snapshot after each visual step. Each wait inside the single
 * coroutine lets the game simulate before the next measurement.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia {
    /// <summary>
    /// Only static members are used here; the coroutine runs on HenryPlugin.instance rather than on
    /// an instance of this class.
    /// </summary>
    public class SasukeSmoke : MonoBehaviour {
        public static void Init() {
            // The marker file is checked once, at Init, so creating it later has no effect until
            // the next launch.
            if (File.Exists(Path.Combine(SasukeVisual.Assets, "RUN_SMOKE_TEST"))) {
                // Waiting for onLoad means the master and body catalogs are filled before Spawn
                // looks names up in them.
                RoR2Application.onLoad += () => { HenryPlugin.instance.StartCoroutine(Run()); };
            }
        }

        /// <summary>
        /// Instantiates a master prefab by name, sets its team and skin, and spawns it on the
        /// network. AI and state machines are switched off before SpawnBody, so the master never
        /// drives the body. The skin index is always recorded against YoungSasukeBody's body index,
        /// whichever master is spawned.
        /// </summary>
        static CharacterBody Spawn(string name, TeamIndex team, Vector3 p, uint skin = 0) {
            var m = UnityEngine.Object.Instantiate(MasterCatalog.FindMasterPrefab(name)).GetComponent<CharacterMaster>();
            m.teamIndex = team;
            m.loadout.bodyLoadoutManager.SetSkinIndex(BodyCatalog.FindBodyIndex("YoungSasukeBody"), skin);
            // NetworkServer.Spawn needs an active server, so Spawn is only called after Run has
            // hosted a session.
            NetworkServer.Spawn(m.gameObject);
            foreach (var ai in m.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;
            foreach (var sm in m.GetComponents<EntityStateMachine>()) sm.enabled = false;
            return m.SpawnBody(p, Quaternion.identity);
        }

        /// <summary>
        /// Turns a body into a dummy: motors off, velocity zero, AI and state machines off, no
        /// regen and no crit. With regen and crit both zero, later damage readings (100000 minus
        /// health) stay repeatable.
        /// </summary>
        static void Freeze(CharacterBody b) {
            b.characterMotor.enabled = false;
            ((KinematicCharacterController.BaseCharacterController)b.characterMotor).Motor.enabled = false;
            b.characterMotor.velocity = Vector3.zero;
            foreach (var ai in b.master.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;
            foreach (var sm in b.master.GetComponents<EntityStateMachine>()) sm.enabled = false;
            b.baseRegen = 0;
            b.baseMaxHealth = 100000;
            b.baseCrit = 0;
            b.RecalculateStats();
            // Health is assigned after RecalculateStats, so the new 100000 maximum is already in
            // place when it is filled.
            b.healthComponent.health = 100000;
            // Only the state machine named "Body" is reset to Idle; others on the body keep their
            // state.
            foreach (var sm in b.GetComponents<EntityStateMachine>()) if (sm.customName == "Body") sm.SetNextState(new EntityStates.Idle());
        }

        /// <summary>
        /// Teleports through the kinematic motor with interpolation bypassed and also sets the
        /// transform, so this works even while Freeze has the motor disabled.
        /// </summary>
        static void Move(CharacterBody b, Vector3 p) {
            ((KinematicCharacterController.BaseCharacterController)b.characterMotor).Motor.SetPosition(p, true);
            b.transform.position = p;
            // Pushes the new transforms to physics at once, so overlap and grounding checks in the
            // same frame see the moved body.
            Physics.SyncTransforms();
        }

        static IEnumerator Run() {
            // The fixed 12-second delay lets the title screen settle before the host command is
            // sent.
            yield return new WaitForSeconds(12f);
            Log.Info("P03_BEGIN");
            RoR2.Console.instance.SubmitCmd(null, "host 1");
            // Polls once a second for up to 60 seconds for the lobby; if it never appears, the
            // next line ends the coroutine without P03_END.
            for (int i = 0; i < 60 && !PreGameController.instance; i++) yield return new WaitForSeconds(1f);
            if (!PreGameController.instance) yield break;
            yield return new WaitForSeconds(3f);
            ScreenCapture.CaptureScreenshot(Path.Combine(SasukeVisual.Assets, "P03_Selection.png"));
            PreGameController.instance.StartRun();
            // Polls up to 60 seconds for both the run and the stage scene info, then waits 6 more
            // seconds for the stage to finish spawning.
            for (int i = 0; i < 60 && (!RoR2.Run.instance || !SceneInfo.instance); i++) yield return new WaitForSeconds(1f);
            yield return new WaitForSeconds(6f);
            Log.Info("P03_CLIENT=" + NetworkClient.active + " server=" + NetworkServer.active);
            var nodes = SceneInfo.instance.groundNodes.GetActiveNodesForHullMask(RoR2.HullMask.Human);
            // Picks the middle active human ground node; with 200 nodes this is index 100. The
            // start point is then raised 12 units above it.
            SceneInfo.instance.groundNodes.GetNodePosition(nodes[nodes.Count / 2], out var start);
            start += Vector3.up * 12f;
            // A 100×100 cube on the world layer gives a flat floor. Its centre is 1.5 below start
            // and its height is 1, so its top sits 1 unit below the spawn point.
            var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.layer = RoR2.LayerIndex.world.intVal;
            floor.transform.position = start + Vector3.down * 1.5f;
            floor.transform.localScale = new Vector3(100, 1, 100);
            var body = Spawn("YoungSasukeMonsterMaster", TeamIndex.Player, start);
            yield return new WaitForSeconds(2f);
            // The body is teleported back to start after two seconds, so any drift during spawn is
            // undone before freezing.
            Move(body, start);
            Freeze(body);
            var visual = SasukeVisual.Find(body);
            var effects = body.GetComponent<SasukeEffects>();
            body.inputBank.aimDirection = Vector3.forward;
            // All attacks below are queued on the "Weapon" state machine; First throws if the body
            // has none.
            var state = body.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");
            // The DUST_ONLY marker runs just the dust-puff check, the same sequence that ends the
            // full routine, and then stops.
            if (File.Exists(Path.Combine(SasukeVisual.Assets, "DUST_ONLY"))) {
                // The floor is re-centred under the feet. Centre y is foot minus 0.51 and the
                // half-height is 0.5, so its top lies 0.01 below the feet.
                floor.transform.position = new Vector3(body.footPosition.x, body.footPosition.y - .51f, body.footPosition.z);
                Physics.SyncTransforms();
                state.SetNextState(new ChidoriCarry { charge = 1 });
                body.characterMotor.velocity = Vector3.forward * 20;
                int c = effects.DustPuffs;
                // Fifteen steps of 0.2 units move the body 3 units over about 0.75 seconds. The
                // puff counter is compared before and after.
                for (int i = 0; i < 15; i++) {
                    Move(body, body.transform.position + Vector3.forward * .2f);
                    yield return new WaitForSeconds(.05f);
                }
                string gates = "DUST_GATES state=" + state.state.GetType().Name + " ground=" + body.characterMotor.isGrounded
                    + " speed=" + body.characterMotor.velocity + " carry=" + body.HasBuff(SasukeKit.carry)
                    + " foot=" + body.footPosition + " floor=" + floor.transform.position;
                Log.Info(gates);
                Capture(body, "Dust", new Vector3(3, .5f, 3));
                Log.Info("P03_DUST_MOVING=" + (effects.DustPuffs - c));
                // Dust is then counted three ways: moving on the ground, standing still for 0.4
                // seconds, and airborne after the motor is re-enabled.
                body.characterMotor.velocity = Vector3.zero;
                c = effects.DustPuffs;
                yield return new WaitForSeconds(.4f);
                Log.Info("P03_DUST_STILL=" + (effects.DustPuffs - c));
                ((KinematicCharacterController.BaseCharacterController)body.characterMotor).Motor.enabled = true;
                // The motor is re-enabled here so that ForceUnground and the upward velocity take
                // effect. Afterwards the body is no longer frozen.
                body.characterMotor.enabled = true;
                ((KinematicCharacterController.BaseCharacterController)body.characterMotor).Motor.SetPosition(body.transform.position + Vector3.up * 12, true);
                ((KinematicCharacterController.BaseCharacterController)body.characterMotor).Motor.ForceUnground(.1f);
                body.characterMotor.velocity = Vector3.forward * 20 + Vector3.up * 3;
                c = effects.DustPuffs;
                yield return new WaitForSeconds(.35f);
                Log.Info("P03_DUST_AIR=" + (effects.DustPuffs - c));
                // ChidoriRecovery ends the carry state; the two-second wait gives it time to
                // finish before P03_END is logged.
                state.SetNextState(new ChidoriRecovery());
                yield return new WaitForSeconds(2f);
                Log.Info("P03_END");
                yield break;
            }
            Log.Info("P03_NAME=" + Language.GetString(body.baseNameToken));
            var skins = body.modelLocator.modelTransform.GetComponent<ModelSkinController>();
            // For each skin, the unlocked list prints True where that skin has no unlockableDef.
            Log.Info("P03_SKINS=" + skins.skins.Length + " unlocked=" + string.Join(",", skins.skins.Select(x => (x.unlockableDef == null).ToString())));
            // Only skins 0 and 1 are cycled. Each gets a normal capture, then a capture 2.2
            // seconds into a 2.8-second curse buff, so the buff is still active when the frame is
            // taken.
            for (uint k = 0; k < 2; k++) {
                skins.ApplySkin((int)k);
                yield return new WaitForSeconds(.2f);
                // Logs the distinct parent names of the visible skinned meshes, showing which mesh
                // set the skin switched on.
                Log.Info("P03_SKIN=" + k + " active=" + string.Join(",", visual.GetComponentsInChildren<UnityEngine.SkinnedMeshRenderer>().Select(x => x.transform.parent.name).Distinct()));
                Capture(body, "Skin" + k, new Vector3(2, .5f, -3));
                body.AddTimedBuff(SasukeKit.curse, 2.8f);
                yield return new WaitForSeconds(2.2f);
                Capture(body, "Curse" + k, new Vector3(2, .5f, 3));
                body.ClearTimedBuffs(SasukeKit.curse);
                yield return new WaitForSeconds(.4f);
            }
            // A second body spawned with skin 1 checks that a skin chosen in the loadout is
            // applied at spawn time. Both its master and its body are destroyed afterwards.
            var copy = Spawn("YoungSasukeMonsterMaster", TeamIndex.Player, start + Vector3.right * 3, 1);
            yield return new WaitForSeconds(.5f);
            Log.Info("P03_SPAWN_SKIN=" + copy.skinIndex + " active=" + string.Join(",", SasukeVisual.Find(copy).GetComponentsInChildren<UnityEngine.SkinnedMeshRenderer>().Select(x => x.transform.parent.name).Distinct()));
            UnityEngine.Object.Destroy(copy.master.gameObject);
            UnityEngine.Object.Destroy(copy.gameObject);
            skins.ApplySkin(0);
            float[] speeds = { 17.6f, 26.4f };
            for (int i = 0; i < speeds.Length; i++) {
                float speed = speeds[i];
                // The second argument is speed divided by 17.6, giving 1.0 for the first pass and
                // 1.5 for the second.
                visual.Play("Ninja_Run_Playable02", speed / 17.6f, 5, true);
                for (int k = 0; k < 24; k++) {
                    yield return new WaitForSeconds(.05f);
                    Capture(body, "BeforeSprint" + speed.ToString("F1") + "_" + k.ToString("D2"), new Vector3(2, .5f, 3));
                }
                // Setting lockUntil to 0 releases the forced clip, so the next phase can choose
                // animations normally.
                visual.lockUntil = 0;
            }
            speeds = null;
            speeds = new float[] { 17.6f, 26.4f };
            for (int i = 0; i < speeds.Length; i++) {
                float speed = speeds[i];
                // Each sprint pass captures 24 frames 0.05 seconds apart. Footsteps are counted
                // from the SprintFootsteps difference over that window.
                body.characterMotor.velocity = Vector3.forward * speed;
                body.isSprinting = true;
                int c = visual.SprintFootsteps;
                for (int k = 0; k < 24; k++) {
                    yield return new WaitForSeconds(.05f);
                    Capture(body, "Sprint" + speed.ToString("F1") + "_" + k.ToString("D2"), new Vector3(2, .5f, 3));
                }
                Log.Info("P03_SPRINT speed=" + speed + " clip=" + visual.current + " rate=" + visual.player["Ninja_Run"].speed
                    + " steps=" + (visual.SprintFootsteps - c));
            }
            speeds = null;
            body.characterMotor.velocity = Vector3.zero;
            // The falling pose is forced with velocity cleared, captured after 0.2 seconds, then
            // released.
            visual.Play("Falling", 1, 2, true);
            yield return new WaitForSeconds(.2f);
            Capture(body, "Falling", new Vector3(0, .4f, 3));
            visual.lockUntil = 0;

            // The punch combo is sampled in 15 frames 0.04 seconds apart, covering about 0.6
            // seconds.
            state.SetNextState(new LionCombo());
            for (int k = 0; k < 15; k++) {
                yield return new WaitForSeconds(.04f);
                Capture(body, "Punch_" + k.ToString("D2"), new Vector3(3, .5f, 0));
            }
            yield return new WaitForSeconds(.6f);

            var spawns = new List<CharacterBody>();
            // Three Lemurians spawn 15 units ahead, one unit apart. Freezing waits half a second
            // so their bodies exist.
            for (int i = 0; i < 3; i++) spawns.Add(Spawn("LemurianMaster", TeamIndex.Monster, body.corePosition + Vector3.forward * 15 + Vector3.right * i));
            yield return new WaitForSeconds(.5f);
            foreach (var b in spawns) Freeze(b);
            // Fireball runs twice, without and then with the curse buff, so the two damage lines
            // can be compared.
            bool[] fireCurses = { false, true };
            for (int i = 0; i < fireCurses.Length; i++) {
                bool curse = fireCurses[i];
                if (curse) body.AddTimedBuff(SasukeKit.curse, 10f);
                for (int k = 0; k < 3; k++) {
                    // Dummies are placed 18 units ahead at x offsets -1, 0 and 1, and healed to
                    // 100000 so the logged damage covers only this cast.
                    Move(spawns[k], body.corePosition + Vector3.forward * 18 + Vector3.right * (k - 1));
                    spawns[k].healthComponent.health = 100000;
                }
                state.SetNextState(new Fireball());
                yield return new WaitForSeconds(1.35f);
                for (int k = 0; k < 14; k++) {
                    // A wide camera at (9,3,12), aimed 12 units ahead, keeps the projectile path
                    // in frame.
                    Capture(body, "Fire" + curse + "_" + k.ToString("D2"), new Vector3(9, 3, 12), new Vector3(0, 0, 12));
                    // Every owned projectile is logged on each of the 14 frames, so one projectile
                    // can appear many times.
                    foreach (var projectile in UnityEngine.Object.FindObjectsOfType<RoR2.Projectile.ProjectileController>())
                        if (projectile.owner == body.gameObject) Log.Info("P03_PROJECTILE=" + projectile.name + " ghost=" + (projectile.ghost ? projectile.ghost.name : "none"));
                    yield return new WaitForSeconds(.04f);
                }
                yield return new WaitForSeconds(.4f);
                // Damage is 100000 minus remaining health with two decimals; a dummy taking 1234.5
                // logs 1234.50.
                Log.Info("P03_FIRE=" + curse + " damage=" + string.Join(",", spawns.Select(x => (100000 - x.healthComponent.health).ToString("F2"))));
                body.ClearTimedBuffs(SasukeKit.curse);
            }
            fireCurses = null;
            fireCurses = new bool[] { false, true };
            for (int i = 0; i < fireCurses.Length; i++) {
                bool curse = fireCurses[i];
                // Four strikes in total: charges 0.5 and 1, each without and with curse. The curse
                // is cleared after every strike.
                float[] blastCharges = { .5f, 1 };
                for (int k = 0; k < blastCharges.Length; k++) {
                    float blastCharge = blastCharges[k];
                    if (curse) body.AddTimedBuff(SasukeKit.curse, 4f);
                    for (int spawn = 0; spawn < 3; spawn++) {
                        // Dummies stand 2 ahead at x 0, 3.5 and 7, so the damage list shows how
                        // far the impact reaches compared with the logged ImpactRadius.
                        Move(spawns[spawn], body.corePosition + Vector3.forward * 2 + Vector3.right * (spawn * 3.5f));
                        spawns[spawn].healthComponent.health = 100000;
                    }
                    yield return new WaitForSeconds(.2f);
                    // The strike is aimed at the first dummy's core position, so it is always the
                    // centre of the impact.
                    state.SetNextState(new ChidoriStrike { charge = blastCharge, point = spawns[0].corePosition, hasPoint = true });
                    yield return new WaitForSeconds(.16f);
                    Capture(body, "Impact" + curse + blastCharge, new Vector3(8, 3, 6), new Vector3(3, 0, 2));
                    yield return new WaitForSeconds(1.3f);
                    Log.Info("P03_CHIDORI curse=" + curse + " charge=" + blastCharge + " radius=" + ChidoriStrike.ImpactRadius(blastCharge, curse)
                        + " damage=" + string.Join(",", spawns.Select(x => (100000 - x.healthComponent.health).ToString("F2"))));
                    body.ClearTimedBuffs(SasukeKit.curse);
                }
            }
            // The dummies are moved 40 units to the side so they cannot block or be hit by the
            // final dust run.
            foreach (var b in spawns) Move(b, body.corePosition + Vector3.right * 40);
            floor.transform.position = new Vector3(body.footPosition.x, body.footPosition.y - .51f, body.footPosition.z);
            Physics.SyncTransforms();

            state.SetNextState(new ChidoriCarry { charge = 1 });
            body.characterMotor.velocity = Vector3.forward * 20;
            int airDust = effects.DustPuffs;
            for (int i = 0; i < 15; i++) {
                Move(body, body.transform.position + Vector3.forward * .2f);
                yield return new WaitForSeconds(.05f);
            }
            Capture(body, "Dust", new Vector3(3, .5f, 3));
            Log.Info("P03_DUST_MOVING=" + (effects.DustPuffs - airDust));
            body.characterMotor.velocity = Vector3.zero;
            airDust = effects.DustPuffs;
            yield return new WaitForSeconds(.4f);
            Log.Info("P03_DUST_STILL=" + (effects.DustPuffs - airDust));
            ((KinematicCharacterController.BaseCharacterController)body.characterMotor).Motor.enabled = true;
            body.characterMotor.enabled = true;
            ((KinematicCharacterController.BaseCharacterController)body.characterMotor).Motor.SetPosition(body.transform.position + Vector3.up * 12, true);
            ((KinematicCharacterController.BaseCharacterController)body.characterMotor).Motor.ForceUnground(.1f);
            body.characterMotor.velocity = Vector3.forward * 20 + Vector3.up * 3;
            airDust = effects.DustPuffs;
            yield return new WaitForSeconds(.35f);
            Log.Info("P03_DUST_AIR=" + (effects.DustPuffs - airDust));
            state.SetNextState(new ChidoriRecovery());
            yield return new WaitForSeconds(2f);
            Log.Info("P03_END");
        }

        /// <summary>
        /// Renders the body from position plus offset, toward position plus focus (0.1 up by
        /// default), into a 900×900 texture and saves it as P02_ plus the name. Nothing is written
        /// if the body has no visual.
        /// </summary>
        static void Capture(CharacterBody b, string name, Vector3 offset, Vector3? focus = null) {
            var visual = SasukeVisual.Find(b);
            if (!visual) return;
            var renderer = visual.GetComponentInParent<CharacterModel>();
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
            // An inactive observer carrying a CameraRigController is handed to UpdateForCamera,
            // with fading disabled, so the model is drawn fully visible for this off-screen
            // camera.
            var observer = new GameObject("Observer");
            observer.SetActive(false);
            var rig = observer.AddComponent<CameraRigController>();
            // targetTeamIndex is set through its compiler-generated backing field, because the rig
            // is never activated to set it itself.
            typeof(CameraRigController).GetField("<targetTeamIndex>k__BackingField", flags).SetValue(rig, TeamIndex.Player);
            typeof(CharacterModel).GetField("disableFade", flags).SetValue(renderer, true);
            typeof(CharacterModel).GetMethod("UpdateForCamera", flags).Invoke(renderer, new object[] { rig });
            var camera = new GameObject("Diagnostic camera").AddComponent<Camera>();
            camera.transform.position = b.transform.position + offset;
            camera.transform.LookAt(b.transform.position + (focus ?? Vector3.up * .1f));
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(.12f, .15f, .2f);
            var light = new GameObject("Light").AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1.4f;
            // The directional light points along the negative offset, from the camera side toward
            // the body, so the visible face is lit.
            light.transform.rotation = Quaternion.LookRotation(-offset.normalized);
            var texture = new RenderTexture(900, 900, 24);
            camera.targetTexture = texture;
            camera.Render();
            // ReadPixels copies from the active render texture, so the texture must be made active
            // before the read and cleared afterwards.
            RenderTexture.active = texture;
            var image = new Texture2D(900, 900, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, 900, 900), 0, 0);
            image.Apply();
            File.WriteAllBytes(Path.Combine(SasukeVisual.Assets, "P02_" + name + ".png"), image.EncodeToPNG());
            RenderTexture.active = null;
            // Every object this capture created is destroyed, so hundreds of captures leave no
            // cameras, lights or textures behind.
            UnityEngine.Object.Destroy(texture);
            UnityEngine.Object.Destroy(image);
            UnityEngine.Object.Destroy(camera.gameObject);
            UnityEngine.Object.Destroy(light.gameObject);
            UnityEngine.Object.Destroy(observer);
        }
    }
}

/*
 * Stages the fighter on a large floor it creates high above its spawn point, then runs a fixed
 * sequence of jump, fall, dash, combo and voice segments. Each segment is filmed through
 * SasukeStormTest.Record, and its results are written as tagged log lines. Each segment starts
 * from a shared anchor point through Place. Input-driven segments attach a SasukeSprintProbe, set
 * its flags, and destroy it afterwards. The weapon state machine is forced into each skill state
 * and returned to main before the next segment, so segments do not overlap. Marker files can send
 * the run to another test routine, and the normal run ends by stopping audio capture and quitting.
 */
using System.Collections;
using System.IO;
using EntityStates;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace EvriNia
{
    public static class SasukeAnimation02Test
    {
        /// <summary>
        /// Yields the nested coroutine so the caller resumes only after the recording has finished,
        /// and sets "side" as the default camera view for this test.
        /// </summary>
        static IEnumerator Record(string n, float t, CharacterBody b, string view = "side")
        {
            yield return SasukeStormTest.Record(n, t, b, view);
        }

        /// <summary>
        /// Moves the body without interpolation, clears its velocity so earlier momentum does not
        /// carry into the next segment, and aims it forward so every segment faces the same way.
        /// </summary>
        static void Place(CharacterBody b, Vector3 p)
        {
            b.characterMotor.Motor.SetPosition(p, true);
            b.characterMotor.velocity = Vector3.zero;
            b.inputBank.aimDirection = Vector3.forward;
        }

        public static IEnumerator Run(CharacterBody b, EntityStateMachine weapon)
        {
            string folder = Path.Combine(SasukeVisual.Assets, "Animation02Evidence");
            Directory.CreateDirectory(folder);
            SasukeVisual visual = SasukeVisual.Find(b);
            SasukeEffects fx = b.GetComponent<SasukeEffects>();
            // The floor cube is 1 unit thick and centred 0.55 below the anchor, so its top is 0.05
            // below the anchor and the body settles almost where it was placed.
            Vector3 anchor = b.footPosition + Vector3.up * 16f;
            GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube); floor.layer = LayerIndex.world.intVal;
            floor.transform.position = anchor - Vector3.up * 0.55f; floor.transform.localScale = new Vector3(200.0f, 1.0f, 200.0f); floor.GetComponent<Renderer>().material.color = new Color(0.21f, 0.24f, 0.28f);
            // After the body settles, the anchor is re-read from its real foot position, so all
            // later offsets are measured from where it rests on the floor.
            Place(b, anchor); yield return new WaitForSeconds(0.3f); anchor = b.footPosition;
            // RUN_POLISH_TEST must exist, because it is read before any other check. The checks
            // run in order and the first match wins: EFFECT_RETEST comes before FINAL_POLISH, then
            // the audio marker file, then CONTACT_ONLY.
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("EFFECT_RETEST")) { yield return SasukeFinalEffectsTest.Run(b, weapon, anchor); yield break; }
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("FINAL_POLISH")) { yield return SasukeFinalPolishTest.Run(b, weapon, anchor); yield break; }
            if (File.Exists(Path.Combine(SasukeVisual.Assets, "RUN_JP_AUDIO_TEST"))) { yield return SasukeJapaneseAudioTest.Run(b, weapon); yield break; }
            if (File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("CONTACT_ONLY")) { yield return SasukeContact02Test.Run(b, weapon, anchor); yield break; }
            Log.Info("U02_ENV difficulty=" + RoR2.Run.instance.selectedDifficulty + " bodyLevel=" + b.level + " damage=" + b.damage + " items=" + b.inventory.itemAcquisitionOrder.Count + " soloHost=true");

            // Fractions of the body's jumpPower: 0.45 launches at 45% of the full jump speed, and
            // 1.0 at the full speed.
            float[] jumpPowers = { 0.45f, 1.0f };
            for (int it = 0; it < jumpPowers.Length; it++)
            {
                float p = jumpPowers[it]; Place(b, anchor); yield return new WaitForSeconds(0.1f);
                // Ungrounding for 0.1 s keeps the motor from snapping back to the floor before the
                // upward velocity takes effect.
                b.characterMotor.Motor.ForceUnground(0.1f); b.characterMotor.velocity = Vector3.up * b.jumpPower * p;
                yield return Record("Jump" + p, 2.3f, b);
                Log.Info("U02_JUMP power=" + p + " final=" + visual.current + " grounded=" + b.characterMotor.isGrounded);
            }
            // No velocity is set here, so this is a plain drop from 14 units above the floor.
            Place(b, anchor + Vector3.up * 14.0f); b.characterMotor.Motor.ForceUnground(0.1f);
            yield return Record("LongFall", 2.1f, b);

            // The body starts 4 units up and already falling at 9, then 0.1 s later its velocity
            // is replaced by a full upward jump while the visual is flipped.
            Place(b, anchor + Vector3.up * 4.0f); b.characterMotor.Motor.ForceUnground(0.1f); b.characterMotor.velocity = Vector3.down * 9.0f;
            yield return new WaitForSeconds(0.1f);
            b.characterMotor.velocity = Vector3.up * b.jumpPower; visual.Flip();
            yield return Record("ExtraJump", 2.2f, b);

            Place(b, anchor); yield return new WaitForSeconds(0.3f);
            // The probe goes on before the 0.7 s recording, which gives a run-up before the carry
            // state is forced.
            SasukeSprintProbe sprintProbe = b.gameObject.AddComponent<SasukeSprintProbe>(); sprintProbe.body = b;
            yield return Record("RunIntoCarry", 0.7f, b);
            weapon.SetNextState(new ChidoriCarry { charge = 1.0f });
            yield return Record("GroundCarry", 1.1f, b);
            // handHeight is the height of the left hand bone above the feet, measured while the
            // ground carry is running.
            Log.Info("U02_CARRY clip=" + visual.current + " dust=" + fx.DustPuffs + " handHeight=" + (visual.Bone("hand.L").position.y - b.footPosition.y));
            sprintProbe.sprint = false;
            yield return Record("CarryStop", 0.5f, b);
            Object.Destroy(sprintProbe); weapon.SetNextState(new ChidoriRecovery());
            yield return Record("CarryCancel", 0.7f, b);

            Place(b, anchor + Vector3.up * 8.0f); b.characterMotor.Motor.ForceUnground(0.1f);
            // The dust count is taken just before the carry starts, so the logged delta counts
            // only puffs made while airborne.
            weapon.SetNextState(new ChidoriCarry { charge = 1.0f }); int dustBefore = fx.DustPuffs;
            yield return Record("AirCarry", 0.65f, b);
            Log.Info("U02_AIR_CARRY dustDelta=" + (fx.DustPuffs - dustBefore) + " clip=" + visual.current);
            weapon.SetNextStateToMain();

            GameObject ramp = GameObject.CreatePrimitive(PrimitiveType.Cube); ramp.layer = LayerIndex.world.intVal;
            // The ramp is centred 3 units ahead and 0.7 up, and tilted 12 degrees about the x axis
            // to make a slope in the carry's path.
            ramp.transform.position = anchor + Vector3.forward * 3.0f + Vector3.up * 0.7f; ramp.transform.localScale = new Vector3(6.0f, 0.5f, 8.0f); ramp.transform.rotation = Quaternion.Euler(-12.0f, 0.0f, 0.0f);
            // The 0.4 s wait lets the body drop the 1.2 units and land before the carry begins.
            Place(b, anchor + Vector3.up * 1.2f); yield return new WaitForSeconds(0.4f);
            sprintProbe = b.gameObject.AddComponent<SasukeSprintProbe>(); sprintProbe.body = b;
            weapon.SetNextState(new ChidoriCarry { charge = 1.0f }); dustBefore = fx.DustPuffs;
            yield return Record("SlopeCarry", 0.8f, b);
            Log.Info("U02_SLOPE dustDelta=" + (fx.DustPuffs - dustBefore) + " grounded=" + b.characterMotor.isGrounded);
            // The ramp is removed so later segments run on the flat floor again.
            Object.Destroy(sprintProbe); weapon.SetNextStateToMain(); Object.Destroy(ramp);
            yield return new WaitForSeconds(0.2f);

            Place(b, anchor);
            CharacterMaster contactMaster = new MasterSummon
            {
                masterPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/LemurianMaster"),
                position = anchor + Vector3.forward * 1.25f,
                rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true
            }.Perform();
            yield return new WaitForSeconds(0.3f);
            CharacterBody contactBody = contactMaster.GetBody();
            // With its AI off and 100000 health, no regen and a recalculated maximum, the target
            // neither acts nor dies. Each logged loss is then just the health before an attack
            // minus the health after it.
            foreach (BaseAI ai in contactMaster.GetComponents<BaseAI>()) ai.enabled = false;
            contactBody.baseMaxHealth = 100000.0f; contactBody.baseRegen = 0.0f; contactBody.RecalculateStats(); contactBody.healthComponent.health = 100000.0f;
            // The pin is given the same point the target was summoned at, 1.25 units ahead of the
            // anchor.
            SasukeStormTest.StormTargetPin contactPin = contactBody.gameObject.AddComponent<SasukeStormTest.StormTargetPin>();
            contactPin.body = contactBody; contactPin.point = anchor + Vector3.forward * 1.25f;
            Log.Info("U02_TARGET level=" + contactBody.level + " armor=" + contactBody.armor + " species=Lemurian position=1.25m forward controlled=true");

            float[] speeds = { 1.0f, 1.5f };
            for (int sp = 0; sp < speeds.Length; sp++)
            {
                // Attack speed is changed through baseAttackSpeed, and RecalculateStats is needed
                // for it to take effect.
                float speed = speeds[sp]; b.baseAttackSpeed = speed; b.RecalculateStats(); int[] steps = { 0, 1, 2 };
                for (int q = 0; q < steps.Length; q++)
                {
                    int step = steps[q]; Place(b, anchor); yield return new WaitForSeconds(0.15f);
                    float hp = contactBody.healthComponent.health; weapon.SetNextState(new LionCombo { step = step });
                    // The wait shrinks with speed: 0.8 s at 1.0, and about 0.53 s at 1.5.
                    yield return new WaitForSeconds(0.8f / speed);
                    Log.Info("U02_CONTACT speed=" + speed + " step=" + (step + 1) + " loss=" + (hp - contactBody.healthComponent.health));
                }
                // This time the whole combo runs with the primary button held, recorded for
                // 1.41/speed seconds: 1.41 s at speed 1.0 and 0.94 s at 1.5.
                Place(b, anchor); sprintProbe = b.gameObject.AddComponent<SasukeSprintProbe>(); sprintProbe.body = b; sprintProbe.sprint = false; sprintProbe.holdPrimary = true;
                float contactHp = contactBody.healthComponent.health; weapon.SetNextState(new LionCombo());
                yield return Record("ComboSpeed" + speed, 1.41f / speed, b, "wide");
                // The skill1 button state is pushed up explicitly, so the input bank is not left
                // holding it once the probe is gone.
                sprintProbe.holdPrimary = false; b.inputBank.skill1.PushState(false); Object.Destroy(sprintProbe); weapon.SetNextStateToMain();
                Log.Info("U02_COMBO speed=" + speed + " loss=" + (contactHp - contactBody.healthComponent.health));
            }
            b.baseAttackSpeed = 1.0f; b.RecalculateStats();

            // Starts 0.8 up with a small upward velocity of 3, so the combo begins in the air.
            Place(b, anchor + Vector3.up * 0.8f); b.characterMotor.Motor.ForceUnground(0.1f); b.characterMotor.velocity = Vector3.up * 3.0f;
            sprintProbe = b.gameObject.AddComponent<SasukeSprintProbe>(); sprintProbe.body = b; sprintProbe.sprint = false; sprintProbe.holdPrimary = true;
            float airHp = contactBody.healthComponent.health; weapon.SetNextState(new LionCombo());
            yield return Record("AirCombo", 1.41f, b, "wide");
            sprintProbe.holdPrimary = false; b.inputBank.skill1.PushState(false); Object.Destroy(sprintProbe); weapon.SetNextStateToMain();
            Log.Info("U02_AIR_COMBO loss=" + (airHp - contactBody.healthComponent.health));

            // The pin is removed and the AI switched back on, so this last combo is measured
            // against a target that can move. The logged distance shows where it ends up.
            Object.Destroy(contactPin);
            foreach (BaseAI ai in contactMaster.GetComponents<BaseAI>()) ai.enabled = true;
            Place(b, anchor); contactBody.characterMotor.Motor.SetPosition(anchor + Vector3.forward * 1.25f, true);
            sprintProbe = b.gameObject.AddComponent<SasukeSprintProbe>(); sprintProbe.body = b; sprintProbe.sprint = false; sprintProbe.holdPrimary = true;
            float normalHp = contactBody.healthComponent.health; weapon.SetNextState(new LionCombo());
            yield return Record("NormalEnemyCombo", 1.41f, b, "wide");
            sprintProbe.holdPrimary = false; b.inputBank.skill1.PushState(false); Object.Destroy(sprintProbe); weapon.SetNextStateToMain();
            Log.Info("U02_NORMAL_ENEMY loss=" + (normalHp - contactBody.healthComponent.health) + " distance=" + Vector3.Distance(contactBody.corePosition, b.corePosition));

            // Both the master and its body are destroyed, so the voice segments run with no target
            // present.
            Object.Destroy(contactMaster.gameObject); Object.Destroy(contactBody.gameObject);
            Place(b, anchor);
            // One capture file covers every segment up to StopOutputCapture, which includes both
            // Fireball casts and the Chidori casts.
            AkSoundEngine.StartOutputCapture(Path.Combine(folder, "JapaneseCastCheck.wav"));
            for (int sp = 0; sp < speeds.Length; sp++)
            {
                // The loop leaves attack speed at 1.5, so the Chidori segments below run at that
                // speed.
                float speed = speeds[sp]; b.baseAttackSpeed = speed; b.RecalculateStats();
                weapon.SetNextState(new Fireball());
                yield return Record("FireVoice" + speed, 3.7f, b, "front");
            }
            // Holding the utility button keeps the charge going. It is cast, recovered, and cast
            // again to record the recast.
            sprintProbe = b.gameObject.AddComponent<SasukeSprintProbe>(); sprintProbe.body = b; sprintProbe.sprint = false; sprintProbe.holdUtility = true;
            weapon.SetNextState(new ChidoriCharge()); yield return Record("ChidoriVoice", 2.0f, b, "front");
            weapon.SetNextState(new ChidoriRecovery()); yield return new WaitForSeconds(0.3f);
            weapon.SetNextState(new ChidoriCharge()); yield return Record("ChidoriRecast", 1.2f, b, "front");
            // The 0.8 s wait after recovery falls inside the capture, so sound played in that
            // window ends up in the file.
            sprintProbe.holdUtility = false; b.inputBank.skill3.PushState(false); Object.Destroy(sprintProbe); weapon.SetNextState(new ChidoriRecovery()); yield return new WaitForSeconds(0.8f);
            AkSoundEngine.StopOutputCapture();
            // U02_END marks the end of the normal run in the log, and the game closes right after.
            Log.Info("U02_END"); Application.Quit();
        }
    }
}

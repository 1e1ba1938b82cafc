/*
 * Drives a scripted melee check against a pinned training dummy, and logs measurements rather than
 * asserting them. A Lemurian master is summoned 1.25 units ahead, its AI is switched off, its
 * health is raised and a StormTargetPin holds it in place. Each LionCombo step is then fired alone
 * at two attack speeds, with and without a SasukeSprintProbe, logging the contact point's distance
 * to the target and the health lost. Held-primary full combos follow on the ground, in the air and
 * against the dummy with its AI back on, then a ChidoriCarry and a ChidoriRecovery, and
 * Application.Quit ends the run.
 */
using EntityStates;
using RoR2;
using System.Collections;
using UnityEngine;

namespace EvriNia {
    public static class SasukeContact02Test {
        public static IEnumerator Run(CharacterBody b, EntityStateMachine weapon, Vector3 origin) {
            // Zero base crit keeps hit damage from varying by critical strikes, so the logged
            // health losses compare across steps and speeds.
            b.baseCrit = 0f;
            b.RecalculateStats();
            var vis = SasukeVisual.Find(b);
            var dummyObject = new MasterSummon {
                masterPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/LemurianMaster"),
                position = origin + Vector3.forward * 1.25f, rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true
            }.Perform();
            yield return new WaitForSeconds(0.3f);
            var target = dummyObject.GetBody();
            foreach (var ai in dummyObject.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;
            // A very large pool with no regeneration means no hit can kill the dummy, and every
            // drop in health comes from the combo.
            target.baseMaxHealth = 100000f;
            target.baseRegen = 0f;
            target.RecalculateStats();
            target.healthComponent.health = 100000f;
            var pin = target.gameObject.AddComponent<SasukeStormTest.StormTargetPin>();
            pin.body = target;
            pin.point = origin + Vector3.forward * 1.25f;

            // The outer pass runs once without and once with a SasukeSprintProbe that has sprint
            // set to false, and the flag is logged as controlled.
            var air = new[] { false, true };
            for (var m = 0; m < air.Length; m++) {
                var controlled = air[m];
                var probe = controlled ? b.gameObject.AddComponent<SasukeSprintProbe>() : null;
                if (probe) {
                    probe.body = b;
                    probe.sprint = false;
                }
                var speeds = new[] { 1f, 1.5f };
                for (var s = 0; s < speeds.Length; s++) {
                    var speed = speeds[s];
                    var steps = new[] { 0, 1, 2 };
                    for (var i = 0; i < steps.Length; i++) {
                        var step = steps[i];
                        b.baseAttackSpeed = speed;
                        b.RecalculateStats();
                        // Position, velocity and aim are reset before each step, so every swing
                        // starts from the same spot facing the dummy.
                        b.characterMotor.Motor.SetPosition(origin, true);
                        b.characterMotor.velocity = Vector3.zero;
                        b.inputBank.aimDirection = Vector3.forward;
                        yield return new WaitForSeconds(0.15f);
                        var start = target.healthComponent.health;
                        weapon.SetNextState(new LionCombo { step = step });
                        // Waits the step's 5, 11 or 8 divided by 30 and by attack speed; for
                        // example, step 1 at speed 1.5 waits 11/30/1.5 ≈ 0.24 s. ContactPoint
                        // below gets the same fraction without the speed division.
                        yield return new WaitForSeconds((step == 0 ? 5f : step == 1 ? 11f : 8f) / 30f / speed);
                        var contactName = step == 0 ? "LionsBarrage_01_Punch" : step == 1
                            ? "LionsBarrage_02_RisingKick" : "LionsBarrage_03_Heel_Ground";
                        // Each step's contact point comes from its clip name, a bone and that time
                        // fraction: the right hand for step 0, the right foot for step 1 and the
                        // left foot for step 2.
                        var contact = vis.ContactPoint(contactName,
                            step == 0 ? "hand.R" : step == 1 ? "foot.R" : "foot.L",
                            (step == 0 ? 5f : step == 1 ? 11f : 8f) / 30f);
                        Log.Info("U02_GEOMETRY controlled=" + controlled + " speed=" + speed
                            + " step=" + (step + 1) + " aim=" + b.inputBank.aimDirection
                            + " point=" + contact + " target=" + target.corePosition
                            + " separation=" + Vector3.Distance(contact, target.corePosition));
                        // Health is read only after 0.8/speed seconds (0.8 s at speed 1, about
                        // 0.53 s at 1.5), so the loss covers the whole step.
                        yield return new WaitForSeconds(0.8f / speed);
                        Log.Info("U02_RETEST controlled=" + controlled + " speed=" + speed
                            + " step=" + (step + 1) + " loss="
                            + (start - target.healthComponent.health));
                    }
                }
                // The probe exists only in the controlled pass and is removed before the next pass
                // starts.
                if (probe) Object.Destroy(probe);
                yield return null;
            }

            // This probe stays on the body for the full-combo and normal-enemy runs, and its
            // holdPrimary flag is switched on and off around each recorded combo.
            var probe2 = b.gameObject.AddComponent<SasukeSprintProbe>();
            probe2.body = b;
            probe2.sprint = false;
            b.baseAttackSpeed = 1f;
            b.RecalculateStats();

            var contacts = new[] { false, true };
            for (var m = 0; m < contacts.Length; m++) {
                var controlled = contacts[m];
                // The controlled run starts 0.8 units up, is forced off the ground and is given an
                // upward speed of 3, so the combo begins airborne.
                b.characterMotor.Motor.SetPosition(origin + (controlled ? Vector3.up * 0.8f : Vector3.zero), true);
                b.characterMotor.velocity = Vector3.zero;
                if (controlled) {
                    b.characterMotor.Motor.ForceUnground(0.1f);
                    b.characterMotor.velocity = Vector3.up * 3f;
                }
                var start = target.healthComponent.health;
                probe2.holdPrimary = true;
                weapon.SetNextState(new LionCombo());
                yield return SasukeStormTest.Record("FinalCombo" + (controlled ? "Air" : "Ground"),
                    1.41f, b, "wide");
                probe2.holdPrimary = false;
                // Once holding stops, skill1 is pushed up and the weapon machine is returned to
                // main, so the next combo begins from idle.
                b.inputBank.skill1.PushState(false);
                weapon.SetNextStateToMain();
                Log.Info("U02_FINAL_COMBO air=" + controlled + " loss=" + (start - target.healthComponent.health));
                yield return new WaitForSeconds(0.2f);
            }
            // Removing the pin and re-enabling the AI lets the dummy act as a normal enemy for the
            // last combo, and both bodies are first set back to their starting spacing.
            Object.Destroy(pin);
            foreach (var ai in dummyObject.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = true;
            b.characterMotor.Motor.SetPosition(origin, true);
            target.characterMotor.Motor.SetPosition(origin + Vector3.forward * 1.25f, true);
            b.characterMotor.velocity = Vector3.zero;

            // Holds health from before this combo; the logged loss is this value minus health
            // afterwards.
            var previousLoss = target.healthComponent.health;
            probe2.holdPrimary = true;
            weapon.SetNextState(new LionCombo());
            yield return SasukeStormTest.Record("FinalNormalEnemy", 1.41f, b, "wide");
            probe2.holdPrimary = false;
            b.inputBank.skill1.PushState(false);
            weapon.SetNextStateToMain();
            Log.Info("U02_FINAL_NORMAL loss=" + (previousLoss - target.healthComponent.health));
            Object.Destroy(probe2);
            Object.Destroy(dummyObject.gameObject);
            Object.Destroy(target.gameObject);
            b.characterMotor.Motor.SetPosition(origin, true);
            yield return new WaitForSeconds(0.3f);

            // A new probe is added because the previous one was destroyed; sprint and holdPrimary
            // are left unset this time.
            probe2 = b.gameObject.AddComponent<SasukeSprintProbe>();
            probe2.body = b;
            weapon.SetNextState(new ChidoriCarry { charge = 1f });
            yield return SasukeStormTest.Record("FinalCarry", 1.1f, b, "side");
            // Hand height is the left hand bone's height above the foot position, and
            // SasukeEffects must exist on the body or reading DustPuffs throws.
            Log.Info("U02_FINAL_CARRY handHeight=" + (vis.Bone("hand.L").position.y - b.footPosition.y)
                + " dust=" + b.GetComponent<SasukeEffects>().DustPuffs);
            Object.Destroy(probe2);
            weapon.SetNextState(new ChidoriRecovery());
            yield return new WaitForSeconds(0.7f);
            Log.Info("U02_RETEST_END");
            // Quit ends the process, so nothing placed after this routine runs.
            Application.Quit();
        }
    }
}

/*
 * Checks the curse mark on skin index 1. The special slot is switched to the CurseActivate variant
 * and fired, and the curse skin and eyes must then turn on. They must clear when a 0.2 s timed
 * curse runs out, and again when the body dies with the buff on. Each phase is clipped from
 * whole-body, leg and hand views under a temporary point light, and results are logged as PASS or
 * FAIL lines instead of thrown.
 */
using RoR2;
using RoR2.Skills;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace EvriNia {
    public static class SasukeCurseCorrectionTest {
        private static void Check(string n, bool ok) {
            Log.Info("CURSE_CORRECTION " + n + " " + (ok ? "PASS" : "FAIL"));
        }
        /// <summary>
        /// Records three 0.4 s clips around the body, with offsets built from the facing f and its
        /// horizontal right r so they follow the body's heading. Positions are passed as lambdas,
        /// so the bone position at the time Clip reads them is used.
        /// </summary>
        private static IEnumerator View(CharacterBody b, string phase) {
            var v = SasukeVisual.Find(b);
            var f = b.characterDirection.forward;
            var r = Vector3.Cross(Vector3.up, f);
            yield return SasukeFirePolishTest.Clip("Black" + phase + "Whole", .4f,
                () => b.footPosition + Vector3.up * .85f, f * 2.5f - r * 1.4f + Vector3.up * .35f);
            yield return SasukeFirePolishTest.Clip("Black" + phase + "Leg", .4f,
                () => (v.Bone("foot.L").position + v.Bone("shin.L").position) * .5f + Vector3.up * .08f,
                f * 1.2f - r * .35f + Vector3.up * .15f);
            yield return SasukeFirePolishTest.Clip("Black" + phase + "Hand", .4f,
                () => v.Bone("hand.L").position + Vector3.up * .06f, f * .65f - r * .28f + Vector3.up * .15f);
        }
        public static IEnumerator Run(CharacterBody b) {
            var v = SasukeVisual.Find(b);
            b.skinIndex = 1;
            b.modelLocator.modelTransform.GetComponent<ModelSkinController>().ApplySkin(1);
            yield return new WaitForSeconds(.2f);
            var light = new GameObject("Temporary black outfit inspection fill").AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 15;
            light.intensity = 2.4f;
            light.transform.position = b.corePosition + b.characterDirection.forward * 3 + Vector3.up * 2;
            yield return View(b, "Before");
            var slot = b.skillLocator.special;
            // First throws if the family has no CurseActivate variant, and stock is set to 1 so
            // the slot has a charge to spend.
            slot.SetBaseSkill(slot.skillFamily.variants.First(x => x.skillDef.activationState.stateType == typeof(CurseActivate)).skillDef);
            slot.stock = 1;
            var accepted = slot.ExecuteIfReady();
            yield return new WaitForSeconds(.3f);
            // Activation also requires CML2Controller to be inactive, the same condition
            // SasukeCurseSkin.Refresh uses to show the mark.
            Check("Activation", accepted && v.GetComponent<SasukeCurseSkin>().Active && v.EyesActive && !CML2Controller.Active(b));
            yield return View(b, "Active");
            yield return SasukeFirePolishTest.Clip("BlackActiveFace", .4f,
                () => v.Bone("head").position, b.characterDirection.forward * .75f
                - Vector3.Cross(Vector3.up, b.characterDirection.forward) * .15f + Vector3.up * .07f);
            // Clearing first replaces whatever duration activation gave with 0.2 s, and the 0.35 s
            // wait leaves a margin past expiry.
            b.ClearTimedBuffs(SasukeKit.curse);
            b.AddTimedBuff(SasukeKit.curse, .2f);
            yield return new WaitForSeconds(.35f);
            Check("TimedExpiry", !v.GetComponent<SasukeCurseSkin>().Active && !v.EyesActive);
            yield return View(b, "After");
            b.AddTimedBuff(SasukeKit.curse, 3);
            yield return new WaitForSeconds(.15f);
            b.healthComponent.Suicide(null, null, default(DamageTypeCombo));
            yield return new WaitForSeconds(.15f);
            // Also passes if the visual itself is gone, because the body may already be torn down
            // after death.
            Check("DeathCleanup", !v || (!v.GetComponent<SasukeCurseSkin>().Active && !v.EyesActive));
            Object.Destroy(light.gameObject);
            Log.Info("CURSE_CORRECTION_END");
        }
    }
}

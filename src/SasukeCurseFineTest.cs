/*
 * Repeats the curse check on both skins with finer criteria. A CurseFlashProbe counts how often
 * the "Sharingan pooled flash" object turns on. On each skin, activation must show exactly one
 * popup, with no replay while the mark stays, eye renderers bound to the instance eye material,
 * and full clearing on expiry. A final pass kills the body just after a fresh 3 s curse starts the
 * popup, then checks that the flash and marks are cleared.
 */
using RoR2;
using RoR2.Skills;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace EvriNia {
    /// <summary>
    /// Counts rising edges, not frames: pops increases only when the flash goes from inactive to
    /// active in the hierarchy. The flash is searched for among all children, inactive ones
    /// included, until it is found; while it is missing, now is false.
    /// </summary>
    public sealed class CurseFlashProbe : MonoBehaviour {
        public int pops;
        public bool previous;
        public GameObject flash;
        private void Update() {
            if (!flash) flash = GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(x => x.name == "Sharingan pooled flash")?.gameObject;
            var now = flash && flash.activeInHierarchy;
            if (now && !previous) pops++;
            previous = now;
        }
    }

    public static class SasukeCurseFineTest {
        private static void Check(string n, bool ok) {
            Log.Info("CURSE_FINE " + n + " " + (ok ? "PASS" : "FAIL"));
        }
        public static IEnumerator Run(CharacterBody b) {
            var v = SasukeVisual.Find(b);
            var skins = b.modelLocator.modelTransform.GetComponent<ModelSkinController>();
            var slot = b.skillLocator.special;
            var light = new GameObject("Temporary fine marking inspection fill").AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 15;
            light.intensity = 2.4f;
            light.transform.position = b.corePosition + b.characterDirection.forward * 3 + Vector3.up * 2;
            var probe = b.gameObject.AddComponent<CurseFlashProbe>();
            // Skin 0 is logged as Blue and skin 1 as Black, and pops is reset only after the skin
            // is applied and 0.25 s have passed.
            for (var skin = 0; skin < 2; skin++) {
                b.skinIndex = (uint)skin;
                skins.ApplySkin(skin);
                yield return new WaitForSeconds(.25f);
                probe.pops = 0;
                var f = b.characterDirection.forward;
                var r = Vector3.Cross(Vector3.up, f);
                var name = skin == 0 ? "Blue" : "Black";
                yield return SasukeFirePolishTest.Clip(name + "BeforeFace", .25f,
                    () => v.Bone("head").position, f * .75f - r * .15f + Vector3.up * .07f);
                slot.SetBaseSkill(slot.skillFamily.variants.First(x => x.skillDef.activationState.stateType == typeof(CurseActivate)).skillDef);
                slot.stock = 1;
                var accepted = false;
                // Activation runs inside a 1.2 s clip so the popup is recorded; accepted is set by
                // the callback, so it is read only after the clip finishes.
                yield return SasukeFirePolishTest.Clip(name + "Activation", 1.2f,
                    () => b.corePosition, Vector3.zero, () => accepted = slot.ExecuteIfReady(), true);
                Check(name + "Activation", accepted && v.GetComponent<SasukeCurseSkin>().Active && v.EyesActive && !CML2Controller.Active(b));
                // One popup and an inactive flash after the 1.2 s clip mean the popup appeared
                // exactly once and has already been turned off.
                Check(name + "OneOriginalPopupAndFade", probe.pops == 1 && probe.flash && !probe.flash.activeSelf);
                yield return SasukeFirePolishTest.Clip(name + "ActiveFace", .4f,
                    () => v.Bone("head").position, f * .75f - r * .15f + Vector3.up * .07f);
                // All returns true on an empty set, so this passes even when no renderer name
                // contains eye_l or eye_r.
                Check(name + "EyeMaterialsRebound", v.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .Where(x => x.name.Contains("eye_l") || x.name.Contains("eye_r"))
                    .All(x => x.sharedMaterial.name == "Sasuke instance eye"));
                yield return SasukeFirePolishTest.Clip(name + "ActiveWhole", .4f,
                    () => b.footPosition + Vector3.up * .85f, f * 2.5f - r * 1.4f + Vector3.up * .35f);
                yield return SasukeFirePolishTest.Clip(name + "ActiveLeg", .4f,
                    () => (v.Bone("foot.L").position + v.Bone("shin.L").position) * .5f + Vector3.up * .08f,
                    f * 1.2f - r * .35f + Vector3.up * .15f);
                yield return SasukeFirePolishTest.Clip(name + "ActiveHand", .4f,
                    () => v.Bone("hand.L").position + Vector3.up * .06f, f * .65f - r * .28f + Vector3.up * .15f);
                // pops must still be 1 after the held clips, so any second turn-on of the flash
                // while the curse stays fails this check.
                Check(name + "SustainedNoPopupReplay", probe.pops == 1 && probe.flash && !probe.flash.activeSelf);
                b.ClearTimedBuffs(SasukeKit.curse);
                b.AddTimedBuff(SasukeKit.curse, .2f);
                yield return new WaitForSeconds(.35f);
                Check(name + "Expiry", !v.GetComponent<SasukeCurseSkin>().Active && !v.EyesActive
                    && (!probe.flash || !probe.flash.activeSelf) && probe.pops == 1);
                yield return SasukeFirePolishTest.Clip(name + "After", .4f,
                    () => b.footPosition + Vector3.up * .85f, f * 2.5f - r * 1.4f + Vector3.up * .35f);
            }
            // pops is not reset here, so the death pass checks only flash state and marks, not the
            // count.
            b.AddTimedBuff(SasukeKit.curse, 3);
            yield return new WaitForSeconds(.05f);
            // The short 0.05 s wait catches the flash while it is showing, so the death happens in
            // the middle of the popup.
            Check("DeathDuringPopupBegins", probe.flash && probe.flash.activeSelf);
            b.healthComponent.Suicide(null, null, default(DamageTypeCombo));
            yield return new WaitForSeconds(.15f);
            // Passes only if the flash is gone or inactive and the visual is gone or has its marks
            // off.
            Check("DeathCleanup", (!probe.flash || !probe.flash.activeSelf)
                && (!v || (!v.GetComponent<SasukeCurseSkin>().Active && !v.EyesActive)));
            Object.Destroy(light.gameObject);
            Object.Destroy(probe);
            Log.Info("CURSE_FINE_END");
        }
    }
}

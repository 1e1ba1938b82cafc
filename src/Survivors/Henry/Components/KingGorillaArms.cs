/*
 * Shows a temporary glowing-arm mode while the body has the gorillaOverdrive buff. Update polls
 * the buff every frame and calls Toggle only when it changes. Toggle hides the gun model, adds
 * flickering red lights to the forearm and hand bones, and swaps the primary skill to
 * punchSkillDef. GuardWeight then fades an animator override layer in while the mode is on, and
 * out again whenever another override layer is playing a real state.
 */
using UnityEngine;
using RoR2;
using RoR2.Skills;

namespace EvriNia.Survivors.Henry.Components
{
    public class KingGorillaArms : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance and must be assigned before the mode turns on; while it is null
        /// the primary skill is never overridden.
        /// </summary>
        public static SkillDef punchSkillDef;
        public int punchIndex;

        private CharacterBody body;
        private ChildLocator locator;
        private bool active;
        private Light[] lights;
        private Animator anim;
        private int fullLayer, leftLayer, gestureLayer;
        /// <summary>
        /// -2 means the layer has not been looked up yet. GetLayerIndex returns -1 for a missing
        /// layer, so a model without the layer stays at -1 and GuardWeight exits early from then
        /// on.
        /// </summary>
        private int guardLayer = -2;
        private float guardW;
        private static readonly int Empty = Animator.StringToHash("BufferEmpty");

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void Update() // per-frame: the arms follow the buff
        {
            if (!body) return;
            bool on = body.HasBuff(KingBuffs.gorillaOverdrive);
            // The toggle runs on a change only, so lights are created and destroyed once per
            // activation, not every frame.
            if (on != active)
            {
                active = on;
                Toggle(on);
            }
            if (active && lights != null)
            {
                // PerlinNoise gives roughly 0 to 1, so intensity wanders between about 5.25 and 7.
                // The factor 18 sets how fast it flickers.
                float flick = 0.75f + 0.25f * Mathf.PerlinNoise(Time.time * 18f, 0f);
                foreach (Light l in lights)
                    if (l) l.intensity = 7f * flick;
            }
            GuardWeight();
        }

        private void GuardWeight()
        {
            if (guardLayer == -2) // first frame the animator exists
            {
                if (!body.modelLocator || !body.modelLocator.modelTransform) return;
                anim = body.modelLocator.modelTransform.GetComponent<Animator>();
                if (!anim) return;
                guardLayer = anim.GetLayerIndex("GorillaArms, Override");
                fullLayer = anim.GetLayerIndex("FullBody, Override");
                leftLayer = anim.GetLayerIndex("LeftArm, Override");
                gestureLayer = anim.GetLayerIndex("Gesture, Override");
            }
            if (guardLayer < 0 || !anim) return;
            // Break guard down while a real action plays — gorilla arms showing through mid-animation looks wrong
            bool busy = Busy(fullLayer) || Busy(leftLayer) || Busy(gestureLayer);
            float target = active && !busy ? 1f : 0f;
            // The layer rises at 5 per second, reaching full weight in 0.2 s, and drops at 8 per
            // second, clearing in 0.125 s, so it gives way to an action faster than it returns.
            guardW = Mathf.MoveTowards(guardW, target, Time.deltaTime * (target > guardW ? 5f : 8f));
            anim.SetLayerWeight(guardLayer, guardW);
        }

        /// <summary>
        /// A layer counts as busy when the state it is in, or the state it is blending toward, is
        /// anything but BufferEmpty. Checking the next state makes the guard start fading as soon
        /// as an action begins blending in.
        /// </summary>
        private bool Busy(int layer)
        {
            if (layer < 0) return false;
            if (anim.IsInTransition(layer))
                return anim.GetNextAnimatorStateInfo(layer).shortNameHash != Empty;
            return anim.GetCurrentAnimatorStateInfo(layer).shortNameHash != Empty;
        }

        private void Toggle(bool on)
        {
            if (!locator && body.modelLocator && body.modelLocator.modelTransform)
                locator = body.modelLocator.modelTransform.GetComponent<ChildLocator>();
            if (locator)
            {
                GameObject gun = locator.FindChildGameObject("GunModel");
                if (gun) gun.SetActive(!on);
            }
            if (on)
            {
                // punchIndex restarts at 0 each time the mode turns on.
                punchIndex = 0;
                if (locator)
                {
                    // Any bone that is not found leaves a null slot. Update's per-light check
                    // skips those slots.
                    lights = new Light[4];
                    string[] bones = { "LowerArmL", "LowerArmR", "HandL", "HandR" };
                    for (int i = 0; i < 4; i++)
                    {
                        Transform t = locator.FindChild(bones[i]);
                        if (!t) continue;
                        GameObject go = new GameObject("KingGorillaLight");
                        go.transform.SetParent(t, false);
                        Light li = go.AddComponent<Light>();
                        li.type = LightType.Point;
                        li.color = new Color(1f, 0.08f, 0.05f);
                        li.range = 3.5f;
                        li.intensity = 7f;
                        lights[i] = li;
                    }
                }
                // Only the instance with authority over the body changes the skill, and removal
                // uses the same source and priority so it cancels exactly this override.
                if (body.hasEffectiveAuthority && punchSkillDef && body.skillLocator && body.skillLocator.primary)
                    body.skillLocator.primary.SetSkillOverride(this, punchSkillDef, GenericSkill.SkillOverridePriority.Contextual);
            }
            else
            {
                if (lights != null)
                    foreach (Light l in lights)
                        if (l) Destroy(l.gameObject);
                lights = null;
                KingAssets.Sound("Play_loader_R_expire", gameObject, 2.5f);
                if (body.hasEffectiveAuthority && punchSkillDef && body.skillLocator && body.skillLocator.primary)
                    body.skillLocator.primary.UnsetSkillOverride(this, punchSkillDef, GenericSkill.SkillOverridePriority.Contextual);
            }
        }
    }
}

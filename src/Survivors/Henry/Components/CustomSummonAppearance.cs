/*
 * Swaps a summon body prefab's visible model for a rigged mesh loaded from an asset bundle, with a
 * flag choosing the giant or the small variant. TryApply loads the mesh prefab, albedo and
 * calibration asset, instantiates the mesh under the CharacterModel, gives it a material from
 * CreateMaterial and configures a SummonAnimationRetargeter from the calibration. It then points
 * the CharacterModel's renderer list and skins at the new mesh, hides the old renderers and
 * reparents effect or hand anchors onto its joints. An exception destroys the retargeter and
 * visual and returns false. SummonGroundContact copies the motor's grounded flag into the
 * retargeter each frame.
 */
using System;
using System.Collections.Generic;
using EvriNia.Modules;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Rendering;

namespace EvriNia.Survivors.Henry.Components
{
    internal static class CustomSummonAppearance
    {
        /// <summary>
        /// The flag picks the asset name prefix and a size; giant uses scale 3.8, small uses 1.35.
        /// Returns true only when every step below completes.
        /// </summary>
        public static bool TryApply(GameObject bodyPrefab, AssetBundle bundle, bool giant)
        {
            string name = giant ? "OssuaryRegent" : "Cinderling";
            GameObject visual = null;
            SummonAnimationRetargeter rig = null;
            try
            {
                GameObject prefab = bundle.LoadAsset<GameObject>(name + "Rigged");
                Texture2D albedo = bundle.LoadAsset<Texture2D>("tex" + name + "Albedo");
                TextAsset calibration = bundle.LoadAsset<TextAsset>(name + "Calibration");
                CharacterModel model = bodyPrefab.GetComponentInChildren<CharacterModel>(true);
                // These checks throw before anything is instantiated, so the catch block has
                // nothing to destroy yet.
                if (!prefab || !albedo || !calibration || !model) throw new InvalidOperationException("Missing summon model, texture, calibration, or CharacterModel");

                List<Renderer> originals = new List<Renderer>();
                // The old renderers are collected before baseRendererInfos is replaced, because
                // afterwards they can no longer be reached through the model and must still be
                // hidden.
                foreach (CharacterModel.RendererInfo info in model.baseRendererInfos) if (info.renderer) originals.Add(info.renderer);
                visual = UnityEngine.Object.Instantiate(prefab, model.transform);
                visual.name = name + "Visual";
                Animator bundleAnimator = visual.GetComponent<Animator>();
                // The bundled Animator is removed at once rather than at end of frame; the
                // visual's pose is set up through the retargeter configured below.
                if (bundleAnimator) UnityEngine.Object.DestroyImmediate(bundleAnimator);
                SkinnedMeshRenderer skin = visual.GetComponentInChildren<SkinnedMeshRenderer>(true);
                // The fitted mesh must have exactly 16 bones; any other count throws, and the
                // catch destroys the visual.
                if (!skin || !skin.sharedMesh || skin.bones.Length != 16)
                {
                    throw new InvalidOperationException("Invalid fitted skin for " + name);
                }
                Material material = CreateMaterial(albedo, name);
                skin.sharedMaterial = material;
                skin.updateWhenOffscreen = true;
                skin.quality = SkinQuality.Bone4;
                float scale = giant ? 3.8f : 1.35f;
                // Bounds scale with the variant. For giant, the centre is 1.9 up and the size
                // 9.88; for small, the centre is 0.675 up and the size 3.51.
                skin.localBounds = new Bounds(Vector3.up * scale * 0.5f, Vector3.one * scale * 2.6f);
                // Stored in the outer variable so the catch can destroy it if a later step throws.
                rig = SummonAnimationRetargeter.Configure(model.transform, visual.transform, calibration);
                SummonGroundContact grounding = bodyPrefab.AddComponent<SummonGroundContact>();
                grounding.motor = bodyPrefab.GetComponent<CharacterMotor>();
                grounding.rig = rig;

                ModelSkinController controller = model.GetComponent<ModelSkinController>();
                if (!controller) throw new InvalidOperationException("Missing summon animation/skin loader");
                Animator modelAnimator = model.GetComponent<Animator>();
                // The original renderers are hidden below, so a renderer-based culling mode could
                // stop this animator; AlwaysAnimate keeps it updating.
                if (modelAnimator) modelAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // The new skin becomes the only base renderer, hidden on death and still receiving
                // overlays.
                model.baseRendererInfos = new[]
                {
                    new CharacterModel.RendererInfo
                    {
                        renderer = skin,
                        defaultMaterial = material,
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        hideOnDeath = true
                    }
                };
                model.mainSkinnedMeshRenderer = skin;
                controller.skins = InvokerMonsoonSkin.SummonSkins(bundle, name, model, skin);
                rig.HideOriginalRenderers(originals.ToArray());

                if (giant)
                {
                    // The offsets are in the visual's local space. For the giant, MuzzleLaser sits
                    // 3.8 × 0.867 ≈ 3.29 up and 0.247 forward.
                    MoveEffectAnchor(model.transform, visual.transform, "MuzzleLaser", "summon_head",
                        new Vector3(0f, scale * 0.867f, scale * 0.065f));
                    MoveEffectAnchor(model.transform, visual.transform, "Eye", "summon_head",
                        new Vector3(0f, scale * 0.867f, scale * 0.06f));
                    Transform eye = Find(visual.transform, "Eye");
                    if (eye) InvokerRegentEye.Configure(eye.gameObject);
                }
                else
                {
                    MoveHandAnchor(model.transform, visual.transform, "HandL", "summon_hand.l");
                    MoveHandAnchor(model.transform, visual.transform, "HandR", "summon_hand.r");
                }

                Texture2D portrait = bundle.LoadAsset<Texture2D>("tex" + name + "Portrait");
                CharacterBody body = bodyPrefab.GetComponent<CharacterBody>();
                // Without a portrait asset or CharacterBody, the donor portrait stays and only a
                // warning is logged.
                if (portrait && body) body.portraitIcon = portrait;
                else Log.Warning(name + " custom portrait unavailable; keeping the donor portrait.");

                Log.Info(name + " custom summon installed: " + skin.sharedMesh.vertexCount + " vertices, " + skin.bones.Length + " bones.");
                return true;
            }
            catch (Exception exception)
            {
                // The anchors and renderer list may already have been changed by this point; only
                // the retargeter and the visual are removed.
                if (rig) UnityEngine.Object.DestroyImmediate(rig);
                if (visual) UnityEngine.Object.DestroyImmediate(visual);
                Log.Error(name + " visual setup failed; keeping the original summon: " + exception);
                return false;
            }
        }

        /// <summary>
        /// Prefers Materials.hotpoo, then the HGStandard shader from legacy resources, and throws
        /// if neither loads so TryApply fails. InvokerMaterialTuning runs last, so any values it
        /// writes override those set here.
        /// </summary>
        private static Material CreateMaterial(Texture2D albedo, string name)
        {
            Shader shader = Materials.hotpoo;
            if (!shader) shader = LegacyResourcesAPI.Load<Shader>("Shaders/Deferred/HGStandard");
            if (!shader) throw new InvalidOperationException("HGStandard shader unavailable");
            Material material = new Material(shader);
            material.name = "mat" + name;
            material.SetColor("_Color", Color.white);
            material.SetTexture("_MainTex", albedo);
            material.SetFloat("_SpecularStrength", 0.1f);
            material.SetFloat("_SpecularExponent", 2f);
            material.SetFloat("_NormalStrength", 0f);
            material.SetFloat("_Cull", (float)CullMode.Back);
            material.SetFloat("_Cutoff", 0f);
            material.SetFloat("_EmPower", 0f);
            material.DisableKeyword("DITHER");
            InvokerMaterialTuning.Apply(material, true);
            return material;
        }

        private static Transform Find(Transform root, string name)
        {
            // Searches the whole subtree, including inactive objects and the root, and returns the
            // first name match, or null.
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true)) if (child.name == name) return child;
            return null;
        }
        /// <summary>
        /// If either the anchor or the joint is missing, nothing changes. The anchor keeps its
        /// world pose while reparented, then gets a position converted from the visual's local
        /// space and the model root's rotation.
        /// </summary>
        private static void MoveEffectAnchor(Transform model, Transform visible, string anchorName, string jointName, Vector3 position)
        {
            Transform anchor = Find(model, anchorName);
            Transform joint = Find(visible, jointName);
            if (!anchor || !joint) return;
            anchor.SetParent(joint, true);
            anchor.position = visible.TransformPoint(position);
            anchor.rotation = model.rotation;
        }

        private static void MoveHandAnchor(Transform model, Transform visible, string anchorName, string jointName)
        {
            Transform anchor = Find(model, anchorName);
            Transform joint = Find(visible, jointName);
            if (!anchor || !joint) return;
            // The anchor snaps to the joint's origin with no offset or rotation.
            anchor.SetParent(joint, false);
            anchor.localPosition = Vector3.zero;
            anchor.localRotation = Quaternion.identity;
        }
    }

    public sealed class SummonGroundContact : MonoBehaviour
    {
        public CharacterMotor motor;
        public SummonAnimationRetargeter rig;
        /// <summary>
        /// With no motor, the rig is told it is grounded.
        /// </summary>
        private void Update() { if (rig) rig.IsGrounded = !motor || motor.isGrounded; }
    }
}

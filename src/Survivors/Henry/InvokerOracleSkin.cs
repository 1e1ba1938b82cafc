/*
 * Builds the Ashen Oracle replacement skins for the player and its two summons from a separate
 * asset bundle. Initialize must run first: it stores the bundle and loads every rigged model,
 * calibration file and texture, throwing on the first one missing. Summon must then create the
 * Cinderling and regent skins before Player, which links them as minion skin replacements.
 * Configure attaches or reuses a rig on each renderer and points the sockets component at it.
 * Material builds one cached, textured material per model name.
 */
using EvriNia.Modules;
using EvriNia.Survivors.Henry.Components;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EvriNia.Survivors.Henry
{
    internal static class InvokerOracleSkin
    {
        /// <summary>
        /// Set by Initialize; until then Require throws for every name.
        /// </summary>
        private static AssetBundle models;
        private static readonly Dictionary<string, Material> MaterialsByModel =
            new Dictionary<string, Material>();
        /// <summary>
        /// Shared accent pink, also used by the effect recolor for sparks and lights.
        /// </summary>
        internal static readonly Color Pink = new Color(1f, .035f, .4f);
        internal static SkinDef CinderlingSkin;
        internal static SkinDef RegentSkin;
        internal static Sprite Icon { get { return InvokerOutfitIcons.Oracle; } }
        internal static void Initialize(AssetBundle bundle)
        {
            if (!bundle) { throw new InvalidOperationException("Missing invokeroracle asset bundle."); }
            models = bundle;
            // Because every asset is loaded here, a missing one throws during Initialize rather
            // than later during skin creation.
            foreach (var prefix in new[] { "Invoker", "Cinderling", "OssuaryRegent" })
            {
                Require<GameObject>(prefix + "OracleRigged");
                Require<TextAsset>(prefix + "OracleCalibration");
                foreach (var suffix in new[] { "Albedo", "Emission", "Normal", "Portrait" })
                {
                    Texture(prefix + suffix);
                }
            }
        }
        private static T Require<T>(string name) where T : UnityEngine.Object
        {
            // A null bundle is treated the same as a missing asset.
            var asset = models ? models.LoadAsset<T>(name) : default(T);
            if (!asset) { throw new InvalidOperationException("Missing Oracle model asset: " + name); }
            return asset;
        }
        internal static Texture2D Texture(string name) { return Require<Texture2D>("texOracle" + name); }
        /// <summary>
        /// Reuses a rig already on the renderer instead of building another. The regent flags and
        /// socket links are still set on every call.
        /// </summary>
        private static InvokerOracleRig Configure(string name, SkinnedMeshRenderer renderer, Transform space)
        {
            var rig = renderer.GetComponent<InvokerOracleRig>();
            if (!rig)
            {
                rig = InvokerOracleRig.Configure(renderer, space,
                    Require<GameObject>(name + "OracleRigged"), Require<TextAsset>(name + "OracleCalibration"));
            }
            // Only the OssuaryRegent model gets regent arms and regent sockets.
            rig.regentArms = name == "OssuaryRegent";
            var sockets = space.GetComponent<InvokerOracleSockets>();
            if (!sockets) { sockets = space.gameObject.AddComponent<InvokerOracleSockets>(); }
            sockets.rig = rig;
            sockets.regent = name == "OssuaryRegent";
            return rig;
        }
        /// <summary>
        /// Throws unless Summon has already created both summon skins.
        /// </summary>
        internal static SkinDef Player(AssetBundle bundle, CharacterModel model, GameObject display, SkinnedMeshRenderer renderer)
        {
            var rig = Configure("Invoker", renderer, model.transform);
            var material = Material("Invoker");
            const string bodyStatistic = "MELVEMEX_HENRY_ORACLE_SKIN_NAME";
            // With the oracle test-access config on, the skin gets no unlockable def; otherwise it
            // gets the oracle unlockable.
            var skin = Modules.Skins.CreateSkinDef(bodyStatistic, Icon,
                model.baseRendererInfos, model.gameObject,
                HenryConfig.oracleTestAccess.Value ? null : HenryUnlockables.oracleUnlockableDef);
            skin.skinDefParams.meshReplacements = new[]
            {
                new SkinDefParams.MeshReplacement { renderer = renderer, mesh = rig.oracleMesh }
            };
            // Only the first renderer info gets the oracle material.
            skin.skinDefParams.rendererInfos[0].defaultMaterial = material;
            if (!CinderlingSkin || !RegentSkin)
            {
                throw new InvalidOperationException("Oracle summon skins must be registered before the player.");
            }
            skin.skinDefParams.minionSkinReplacements = new[]
            {
                new SkinDefParams.MinionSkinReplacement
                {
                    minionBodyPrefab = HenryAssets.thrallBodyPrefab,
                    minionSkin = CinderlingSkin
                },
                new SkinDefParams.MinionSkinReplacement
                {
                    minionBodyPrefab = HenryAssets.colossusBodyPrefab,
                    minionSkin = RegentSkin
                }
            };
            // Visible-mesh keepers in both the model and the display prefab get a rig configured
            // against their nearest parent Animator, or the root if there is none. They also take
            // the player rig's mesh and material.
            foreach (var root in new[] { model.gameObject, display })
            {
                foreach (var keeper in root.GetComponentsInChildren<InvokerVisibleMeshKeeper>(true))
                {
                    var keeperRenderer = keeper.GetComponent<SkinnedMeshRenderer>();
                    var animator = keeperRenderer.GetComponentInParent<Animator>(true);
                    Configure("Invoker", keeperRenderer, animator ? animator.transform : root.transform);
                    keeper.oracleMesh = rig.oracleMesh;
                    keeper.oracleMaterials = new[] { material };
                }
            }
            Log.Info("Ashen Oracle replacement models registered. Test access: "
                + HenryConfig.oracleTestAccess.Value);
            return skin;
        }
        /// <summary>
        /// Assets are loaded by name, so name must be one of the prefixes Initialize checked. Any
        /// name other than "Cinderling" is stored as RegentSkin.
        /// </summary>
        internal static SkinDef Summon(AssetBundle bundle, string name, CharacterModel model, SkinnedMeshRenderer renderer)
        {
            var rig = Configure(name, renderer, model.transform);
            var retarget = model.GetComponent<SummonAnimationRetargeter>();
            // The retargeter, when present, also receives the oracle mesh.
            if (retarget) { retarget.externalVisualMesh = rig.oracleMesh; }
            var skin = Modules.Skins.CreateSkinDef(name + "OracleSkin", null,
                model.baseRendererInfos, model.gameObject, null);
            skin.skinDefParams.meshReplacements = new[]
            {
                new SkinDefParams.MeshReplacement { renderer = renderer, mesh = rig.oracleMesh }
            };
            skin.skinDefParams.rendererInfos[0].defaultMaterial = Material(name);
            if (name == "Cinderling") { CinderlingSkin = skin; } else { RegentSkin = skin; }
            // The model must carry an InvokerSummonSkinPortrait, which gets the model's Portrait
            // texture.
            model.GetComponent<InvokerSummonSkinPortrait>().oraclePortrait
                = Texture(name + "Portrait");
            return skin;
        }
        /// <summary>
        /// Cached per model name, so the player skin and its keepers share one instance.
        /// </summary>
        internal static Material Material(string name)
        {
            if (MaterialsByModel.TryGetValue(name, out var cached)) { return cached; }
            // Uses Materials.hotpoo when it is set, and otherwise loads the HGStandard shader.
            var material = new Material(Materials.hotpoo ? Materials.hotpoo
                : RoR2.LegacyResourcesAPI.Load<Shader>("Shaders/Deferred/HGStandard"))
            { name = "matOracleReplacement" + name };
            material.SetTexture("_MainTex", Texture(name + "Albedo"));
            material.SetColor("_Color", Color.white);
            material.SetColor("_MainColor", Color.white);
            material.SetTexture("_NormalTex", Texture(name + "Normal"));
            material.SetFloat("_NormalStrength", .3f);
            material.SetFloat("_SpecularStrength", .1f);
            material.SetFloat("_SpecularExponent", 8f);
            material.SetTexture("_EmTex", Texture(name + "Emission"));
            material.SetColor("_EmColor", Pink);
            // Emission power is 0 for the player model and 9 for the summons.
            material.SetFloat("_EmPower", name == "Invoker" ? 0f : 9f);
            material.SetFloat("_Cutoff", 0f);
            material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Back);
            material.DisableKeyword("DITHER");
            MaterialsByModel.Add(name, material);
            return material;
        }
    }
}

/*
 * Builds the Soulbound skin for the player and two summons from PNGs embedded in the assembly and
 * from meshes in a bundle. Texture loads and caches images by name, and Material builds a material
 * from a name's Albedo and Emission images with green emission. Summon must run for "Cinderling"
 * and for the other summon before Player, because Player throws unless both summon skins are set.
 * Player also hands its mesh and three materials to every InvokerVisibleMeshKeeper under the model
 * and the display.
 */
using System.Collections.Generic;
using System.IO;
using EvriNia.Modules;
using EvriNia.Survivors.Henry.Components;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry
{
    internal static class InvokerSoulboundSkin
    {
        /// <summary>
        /// Keyed by the bare name, without resource prefix or extension; entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        internal static SkinDef CinderlingSkin;
        internal static SkinDef RegentSkin;

        internal static Sprite Icon => InvokerOutfitIcons.Soulbound;

        /// <summary>
        /// Reads resource "Invoker.Soulbound." + name + ".png" and throws if it is absent or fails
        /// to decode. A failed texture is destroyed and never cached.
        /// </summary>
        internal static Texture2D Texture(string name)
        {
            if (Textures.TryGetValue(name, out Texture2D existing)) return existing;
            using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Invoker.Soulbound." + name + ".png"))
            using (MemoryStream memory = new MemoryStream())
            {
                if (stream == null) throw new FileNotFoundException("Missing Soulbound texture: " + name);
                stream.CopyTo(memory);
                // The 2x2 size is replaced when LoadImage decodes the PNG. Names ending in
                // "Portrait" get no mipmaps.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, !name.EndsWith("Portrait")) { name = "texSoulbound" + name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                if (!ImageConversion.LoadImage(texture, memory.ToArray(), true)) { Object.Destroy(texture); throw new InvalidDataException(name); }
                Textures.Add(name, texture); return texture;
            }
        }
        internal static SkinDef Player(AssetBundle bundle, CharacterModel model, GameObject display, SkinnedMeshRenderer renderer)
        {
            // Copies the shared mesh so renaming it leaves the base mesh untouched.
            Mesh mesh = Object.Instantiate(renderer.sharedMesh); mesh.name = "meshInvokerSoulboundClassic";
            Material armor = Material("Invoker");
            // Jewels and face are copies of armor with power 0 emission, each with its own mask.
            Material jewels = new Material(armor) { name = "matSoulboundInvokerJewels" }; Emit(jewels, Texture2D.whiteTexture, 0f);
            Material face = new Material(armor) { name = "matSoulboundInvokerFace" };
            Emit(face, bundle.LoadAsset<Texture2D>("texInvokerFaceSlitEmission"), 0f);
            Material[] finished = { armor, jewels, face };
            // With test access on, no unlockable is passed instead of the Soulbound one.
            SkinDef definition = Skins.CreateSkinDef("MELVEMEX_HENRY_SOULBOUND_SKIN_NAME", Icon, model.baseRendererInfos, model.gameObject, HenryConfig.soulboundTestAccess.Value ? null : HenryUnlockables.soulboundUnlockableDef);
            definition.skinDefParams.meshReplacements = new[] { new SkinDefParams.MeshReplacement { renderer = renderer, mesh = mesh } };
            // Only slot 0 gets a material here; jewels and face reach the model only through the
            // keepers.
            definition.skinDefParams.rendererInfos[0].defaultMaterial = armor;
            // Requires Summon to have run for both summons first.
            if (!CinderlingSkin || !RegentSkin) throw new System.InvalidOperationException("Soulbound summon skins were not registered.");
            definition.skinDefParams.minionSkinReplacements = new[] {
                new SkinDefParams.MinionSkinReplacement { minionBodyPrefab = HenryAssets.thrallBodyPrefab, minionSkin = CinderlingSkin },
                new SkinDefParams.MinionSkinReplacement { minionBodyPrefab = HenryAssets.colossusBodyPrefab, minionSkin = RegentSkin } };
            foreach (GameObject root in new[] { model.gameObject, display })
                foreach (InvokerVisibleMeshKeeper keeper in root.GetComponentsInChildren<InvokerVisibleMeshKeeper>(true)) { keeper.soulboundMesh = mesh; keeper.soulboundMaterials = finished; }
            EvriNia.Modules.Log.Info("Soulbound registered at skin index 2; matching summons and Monsoon mastery unlock. Test access: " + HenryConfig.soulboundTestAccess.Value);
            return definition;
        }
        internal static SkinDef Summon(AssetBundle bundle, string name, CharacterModel model, SkinnedMeshRenderer renderer)
        {
            SkinDef definition = Skins.CreateSkinDef(name + "SoulboundSkin", null, model.baseRendererInfos, model.gameObject, null);
            definition.skinDefParams.meshReplacements = new[] { new SkinDefParams.MeshReplacement { renderer = renderer, mesh = bundle.LoadAsset<Mesh>("mesh" + name + "Monsoon") } };
            definition.skinDefParams.rendererInfos[0].defaultMaterial = Material(name);
            // Any name other than "Cinderling" is stored as the Regent skin.
            if (name == "Cinderling") CinderlingSkin = definition; else RegentSkin = definition;
            // The model must carry InvokerSummonSkinPortrait, or this line throws a null
            // reference.
            model.GetComponent<InvokerSummonSkinPortrait>().soulboundPortrait = Texture(name + "Portrait");
            return definition;
        }
        /// <summary>
        /// Uses the Materials.hotpoo shader when it is set, otherwise loads HGStandard. Emission
        /// power is 7 for "Invoker" and 12 for the summons.
        /// </summary>
        private static Material Material(string name) { Material m = new Material(Materials.hotpoo ? Materials.hotpoo : LegacyResourcesAPI.Load<Shader>("Shaders/Deferred/HGStandard")) { name = "matSoulbound" + name }; m.SetTexture("_MainTex", Texture(name + "Albedo")); m.SetColor("_Color", Color.white); m.SetColor("_MainColor", Color.white); m.SetFloat("_NormalStrength", 0f); m.SetFloat("_SpecularStrength", .14f); m.SetFloat("_SpecularExponent", 8f); m.SetFloat("_Cutoff", 0f); m.SetFloat("_Cull", 2f); m.DisableKeyword("DITHER"); Emit(m, Texture(name + "Emission"), name == "Invoker" ? 7f : 12f); return m; }
        /// <summary>
        /// The emission color is fixed green; the mask decides where it shows and the power scales
        /// it.
        /// </summary>
        private static void Emit(Material material, Texture mask, float power) { material.SetTexture("_EmTex", mask); material.SetColor("_EmColor", new Color(.025f, 1f, .1f)); material.SetFloat("_EmPower", power); }
    }
}

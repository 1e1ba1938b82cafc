// The mod's files and assets: the plug-in's folder, its asset bundles, mod files, host templates and materials.
using System.Collections.Generic;
using System.IO;
using R2API;
using RoR2;
using UnityEngine;

namespace EvriNia.Modules
{
    public static class Asset
    {
        // The folder that holds EvriNia.dll (and, beside it, AssetBundles/, Assets/, Sounds/, Images/...).
        public static string ModFolder
        {
            get
            {
                return Path.GetDirectoryName(HenryPlugin.instance.Info.Location);
            }
        }

        // Loads <ModFolder>/AssetBundles/<name>.
        public static AssetBundle LoadAssetBundle(string bundleName)
        {
            string path = Path.Combine(ModFolder, "AssetBundles", bundleName);
            if (!File.Exists(path))
            {
                Log.Error("Asset bundle not found: " + bundleName + " (looked in " + Path.Combine(ModFolder, "AssetBundles") + ")");
                return null;
            }
            AssetBundle bundle = AssetBundle.LoadFromFile(path);
            if (!bundle) Log.Error("Asset bundle could not be loaded: " + path);
            return bundle;
        }

        // <ModFolder>/<folder>/<file>, else <ModFolder>/Assets/<folder>/<file>; null when neither exists.
        public static string FindModFile(string folder, string fileName)
        {
            string direct = Path.Combine(ModFolder, folder, fileName);
            if (File.Exists(direct)) return direct;
            string underAssets = Path.Combine(ModFolder, "Assets", folder, fileName);
            if (File.Exists(underAssets)) return underAssets;
            return null;
        }

        public static GameObject LoadCrosshair(string crosshairName)
        {
            GameObject crosshair = LegacyResourcesAPI.Load<GameObject>("Prefabs/Crosshair/" + crosshairName + "Crosshair");
            if (!crosshair) Log.Error("Could not load crosshair with the name " + crosshairName);
            return crosshair;
        }

        // A registered (networked) copy of a host projectile, e.g. "CommandoGrenadeProjectile".
        public static GameObject CloneProjectilePrefab(string prefabName, string newPrefabName)
        {
            GameObject template = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/" + prefabName);
            if (!template)
            {
                Log.Error("Could not load host projectile " + prefabName);
                return null;
            }
            return PrefabAPI.InstantiateClone(template, newPrefabName);
        }
    }

    public static class Materials
    {
        private static readonly List<Material> cachedMaterials = new List<Material>();

        private static Shader hotpooShader;

        // The host's standard deferred shader.
        public static Shader hotpoo
        {
            get
            {
                if (!hotpooShader) hotpooShader = LegacyResourcesAPI.Load<Shader>("Shaders/Deferred/HGStandard");
                return hotpooShader;
            }
        }

        // The bundle's material, converted to the host's shader; null (logged) when the bundle has none of that name.
        public static Material LoadMaterial(AssetBundle assetBundle, string materialName)
        {
            Material cached = cachedMaterials.Find(m => m && m.name == materialName);
            if (cached) return cached;

            Material material = assetBundle ? assetBundle.LoadAsset<Material>(materialName) : null;
            if (!material)
            {
                Log.Error("Failed to load material: " + materialName + " - check to see that the material in your Unity project matches this name");
                return null;
            }
            material = ConvertDefaultShaderToHopoo(material);
            cachedMaterials.Add(material);
            return material;
        }

        // A material still on Unity's default shader is moved to the host's shader, keeping its values.
        public static Material ConvertDefaultShaderToHopoo(Material material)
        {
            if (!material) return material;
            string shaderName = material.shader ? material.shader.name : "";
            if (shaderName == "" || shaderName.StartsWith("Standard") || shaderName == "Autodesk Interactive")
            {
                Shader target = hotpoo;
                if (target) material.shader = target;
            }
            return material;
        }

        // A copy owned by the caller, so changing it leaves the original alone.
        public static Material MakeUnique(Material material)
        {
            if (!material) return material;
            Material copy = new Material(material);
            copy.name = material.name;
            return copy;
        }
    }
}

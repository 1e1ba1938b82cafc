/*
 * Loads three spell icons and prebuilds the spell effects and area-zone projectiles for four
 * palettes. InitEffects fills one table of effects by kind and palette, and a second of rift and
 * storm zones by palette. Each entry is cloned from an inactive template, then registered. Effect
 * and Spawn index the effect table, so they return null until InitEffects has run; their bool
 * overloads map true to Nightfall and false to Classic. InvokerSpellSkills adds three alternate
 * skills, locked behind the mastery skin unlock unless spell test access is on.
 */
using System;
using System.IO;
using System.Reflection;
using EntityStates;
using EvriNia.Modules;
using EvriNia.Survivors.Henry.Components;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;

namespace EvriNia.Survivors.Henry
{
    internal static class InvokerSpellAssets
    {
        internal static Sprite LanceIcon, RiftIcon, StormIcon;
        internal static Material PinkMaterial, BlueMaterial, GreenMaterial, CoreMaterial;
        /// <summary>
        /// First index is the InvokerSpellEffectKind value, 0 to 8; second is the palette number, 0
        /// to 3 as looped in InitEffects. Any other value throws in Effect.
        /// </summary>
        private static readonly GameObject[,] effects = new GameObject[9, 4];
        /// <summary>
        /// Row 0 holds the rift zones and row 1 the storm zones.
        /// </summary>
        private static readonly GameObject[,] zones = new GameObject[2, 4];

        internal static void Init()
        {
            LanceIcon = LoadIcon("soul-lance");
            RiftIcon = LoadIcon("rift-detonation");
            StormIcon = LoadIcon("soulstorm");
            InitEffects();
        }
        internal static void InitEffects()
        {
            // All four materials are null if the hover ring material is missing; the effects are
            // built anyway.
            PinkMaterial = Material(new Color(1f, .28f, .65f, 1f), "InvokerSpellPink");
            BlueMaterial = Material(new Color(.2f, .58f, 1f, 1f), "InvokerSpellBlue");
            GreenMaterial = Material(new Color(.12f, 1f, .3f, 1f), "InvokerSpellGreen");
            CoreMaterial = Material(new Color(.88f, .91f, 1f, 1f), "InvokerSpellCore");
            for (int palette = 0; palette < 4; palette++)
            {
                for (int kind = 0; kind < effects.GetLength(0); kind++)
                    effects[kind, palette] = CreateEffect((InvokerSpellEffectKind)kind, palette);
                zones[0, palette] = CreateZone(false, palette); zones[1, palette] = CreateZone(true, palette);
            }
        }
        internal static GameObject Effect(InvokerSpellEffectKind kind, bool nightfall) { return Effect(kind, nightfall ? InvokerPalette.Nightfall : InvokerPalette.Classic); }
        internal static GameObject Effect(InvokerSpellEffectKind kind, int palette) { return effects[(int)kind, palette]; }
        internal static void Spawn(InvokerSpellEffectKind kind, bool nightfall, Vector3 position, Quaternion rotation, float radius = 1f, uint pulse = 0)
        { Spawn(kind, nightfall ? InvokerPalette.Nightfall : InvokerPalette.Classic, position, rotation, radius, pulse); }
        internal static void Spawn(InvokerSpellEffectKind kind, int palette, Vector3 position, Quaternion rotation, float radius = 1f, uint pulse = 0)
        {
            // The radius travels as scale and the pulse number as genericUInt. The final true also
            // sends the effect over the network.
            EffectManager.SpawnEffect(Effect(kind, palette), new EffectData
            {
                origin = position, rotation = rotation, scale = radius, genericUInt = pulse, forceUnpooled = true
            }, true);
        }

        private static Material Material(Color tint, string name)
        {
            // Returns null when the base material is missing.
            if (!HenryAssets.hoverRingMaterial) return null;
            Material material = new Material(HenryAssets.hoverRingMaterial) { name = name };
            material.SetColor("_TintColor", tint);
            return material;
        }
        private static Sprite LoadIcon(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Invoker.Spells." + name + ".png"))
            using (MemoryStream memory = new MemoryStream())
            {
                if (stream == null) throw new FileNotFoundException("Missing Invoker spell icon: " + name);
                stream.CopyTo(memory);
                // No mipmaps; the sprite's pivot is the center.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp };
                if (!ImageConversion.LoadImage(texture, memory.ToArray(), true))
                    throw new InvalidDataException("Invalid Invoker icon: " + name);
                return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
            }
        }
        private static GameObject CreateEffect(InvokerSpellEffectKind kind, int palette)
        {
            // Kept inactive so added components do not wake on the template. It is destroyed after
            // cloning and the clone is activated.
            GameObject root = new GameObject("InvokerSpellEffectTemplate"); root.SetActive(false);
            // applyScale false stops EffectData.scale from resizing the transform.
            EffectComponent effect = root.AddComponent<EffectComponent>(); effect.applyScale = false; effect.soundName = "";
            root.AddComponent<InvokerSpellAudio>().kind = kind;
            VFXAttributes attributes = root.AddComponent<VFXAttributes>();
            attributes.vfxPriority = VFXAttributes.VFXPriority.Always; attributes.vfxIntensity = VFXAttributes.VFXIntensity.Low; attributes.DoNotPool = true;
            InvokerSpellVisual visual = root.AddComponent<InvokerSpellVisual>();
            // A Classic palette leaves all three flags false.
            visual.kind = kind; visual.nightfall = (palette == InvokerPalette.Nightfall); visual.soulbound = (palette == InvokerPalette.Soulbound); visual.oracle = (palette == InvokerPalette.Oracle);
            // Named "Invoker" + kind name + palette name.
            GameObject clone = PrefabAPI.InstantiateClone(root, "Invoker" + kind + (palette == InvokerPalette.Oracle ? "Oracle" : palette == InvokerPalette.Soulbound ? "Soulbound" : palette == InvokerPalette.Nightfall ? "Nightfall" : "Classic"), false);
            UnityEngine.Object.DestroyImmediate(root); clone.SetActive(true);
            Content.CreateAndAddEffectDef(clone);
            return clone;
        }
        private static GameObject CreateZone(bool storm, int palette)
        {
            GameObject root = new GameObject("InvokerSpellZoneTemplate"); root.SetActive(false);
            // Gives the spawning client authority over the zone.
            root.AddComponent<UnityEngine.Networking.NetworkIdentity>().localPlayerAuthority = true;
            root.AddComponent<TeamFilter>();
            Rigidbody body = root.AddComponent<Rigidbody>(); body.useGravity = false; body.isKinematic = true;
            // Storm uses proc coefficient 0.4, the same value as StormProcCoefficient; rift uses
            // 1.
            ProjectileController controller = root.AddComponent<ProjectileController>(); controller.allowPrediction = false; controller.cannotBeDeleted = true; controller.procCoefficient = storm ? .4f : 1f; controller.startSound = "";
            root.AddComponent<ProjectileDamage>();
            InvokerSpellZone zone = root.AddComponent<InvokerSpellZone>();
            zone.storm = storm; zone.nightfall = palette == InvokerPalette.Nightfall; zone.soulbound = palette == InvokerPalette.Soulbound; zone.oracle = palette == InvokerPalette.Oracle;
            // Passes true to register the zone for networking, unlike the effect clones.
            GameObject clone = PrefabAPI.InstantiateClone(root, (storm ? "InvokerSoulstorm" : "InvokerRiftDetonation") + (palette == InvokerPalette.Oracle ? "Oracle" : palette == InvokerPalette.Soulbound ? "Soulbound" : palette == InvokerPalette.Nightfall ? "Nightfall" : "Classic"), true);
            UnityEngine.Object.DestroyImmediate(root); clone.SetActive(true);
            Content.AddProjectilePrefab(clone);
            return clone;
        }
    }
    internal static class InvokerSpellSkills
    {
        /// <summary>
        /// The body needs a SkillLocator with primary, secondary and special skills set.
        /// </summary>
        internal static void AddAlternates(GameObject body)
        {
            SkillLocator locator = body.GetComponent<SkillLocator>();
            // A null gift is passed when spell test access is on.
            UnlockableDef gift = HenryConfig.spellTestAccess.Value ? null : HenryUnlockables.masterySkinUnlockableDef;
            SkillDef lance = Skills.CreateSkillDef(new SkillDefInfo("InvokerSoulLance", "MELVEMEX_HENRY_SOUL_LANCE_NAME", "MELVEMEX_HENRY_SOUL_LANCE_DESCRIPTION", InvokerSpellAssets.LanceIcon, new SerializableEntityStateType(typeof(SkillStates.SoulLance)), "Weapon", true));
            Skills.AddSkillToFamily(locator.primary.skillFamily, lance, gift);
            // The 9 and 14 second cooldowns repeat RiftCooldown and StormCooldown as literals, so
            // a change must touch both places.
            AddArea(locator.secondary.skillFamily, "RIFT_DETONATION", "InvokerRiftDetonation", typeof(SkillStates.RiftDetonation), InvokerSpellAssets.RiftIcon, 9f, gift);
            AddArea(locator.special.skillFamily, "SOULSTORM", "InvokerSoulstorm", typeof(SkillStates.Soulstorm), InvokerSpellAssets.StormIcon, 14f, gift);
        }
        private static void AddArea(SkillFamily family, string token, string name, Type state, Sprite icon, float cooldown, UnlockableDef unlockable)
        {
            // Both area skills run on the "Weapon2" machine with one stock, need a fresh key press
            // and never interrupt sprinting.
            SkillDef skill = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = name, skillNameToken = "MELVEMEX_HENRY_" + token + "_NAME", skillDescriptionToken = "MELVEMEX_HENRY_" + token + "_DESCRIPTION", skillIcon = icon,
                activationState = new SerializableEntityStateType(state), activationStateMachineName = "Weapon2", interruptPriority = InterruptPriority.Skill,
                baseMaxStock = 1, baseRechargeInterval = cooldown, rechargeStock = 1, requiredStock = 1, stockToConsume = 1, mustKeyPress = true,
                canceledFromSprinting = false, cancelSprintingOnActivation = false, keywordTokens = new[] { "KEYWORD_AGILE" }
            });
            Skills.AddSkillToFamily(family, skill, unlockable);
        }
    }
}

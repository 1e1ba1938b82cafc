/*
 * Builds recolored copies of the base effects and projectiles for each non-classic palette, then
 * picks the right copy for a body at runtime. Init clones four effects and two projectiles for
 * Nightfall, Soulbound and Oracle, plus three selection flames. Each copy is stored in that
 * palette's dictionary, keyed by the source prefab. Projectile also clones the ghost and routes
 * impact and explosion effects through Effect, so those land in the same dictionary. ForBody maps
 * the body's skin index to a palette and looks the source up there, so it returns only originals
 * until Init has run.
 */
using System.Collections.Generic;
using EvriNia.Survivors.Henry.Components;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace EvriNia.Survivors.Henry
{
    /// <summary>Palette-scoped copies of base Henry effects and projectiles.</summary>
    internal static class InvokerSkinEffects
    {
        /// <summary>
        /// Maps a source prefab to its Nightfall copy. It is also the fallback for any palette
        /// other than Oracle or Soulbound, Classic included, though ForBody never reads it for
        /// Classic.
        /// </summary>
        private static readonly Dictionary<GameObject, GameObject> Variants = new Dictionary<GameObject, GameObject>();
        private static readonly Dictionary<GameObject, GameObject> GreenVariants = new Dictionary<GameObject, GameObject>();
        private static readonly Dictionary<GameObject, GameObject> OracleVariants = new Dictionary<GameObject, GameObject>();

        /// <summary>
        /// Set only in Init, and only when the base selection flame exists; otherwise stays null.
        /// </summary>
        internal static GameObject NightfallSelectionFlame { get; private set; }
        internal static GameObject SoulboundSelectionFlame { get; private set; }
        internal static GameObject OracleSelectionFlame { get; private set; }

        /// <summary>
        /// Any palette other than Oracle or Soulbound, Classic included, shares the Nightfall
        /// dictionary.
        /// </summary>
        private static Dictionary<GameObject, GameObject> VariantsFor(int palette)
        {
            return palette == InvokerPalette.Oracle ? OracleVariants :
                palette == InvokerPalette.Soulbound ? GreenVariants : Variants;
        }

        /// <summary>
        /// Has the same fallback as VariantsFor, so a Classic clone would also be named with
        /// "Nightfall".
        /// </summary>
        private static string Suffix(int palette)
        {
            return palette == InvokerPalette.Oracle ? "Oracle" :
                palette == InvokerPalette.Soulbound ? "Soulbound" : "Nightfall";
        }
        internal static bool IsNightfall(CharacterBody body) { return body && body.skinIndex == InvokerSkins.NightfallIndex; }
        /// <summary>
        /// Oracle and Soulbound are checked first. A null body fails every check and yields
        /// Classic.
        /// </summary>
        internal static int PaletteIndex(CharacterBody body)
        {
            if (body && body.skinIndex == InvokerSkins.OracleIndex) return InvokerPalette.Oracle;
            if (body && body.skinIndex == InvokerSkins.SoulboundIndex) return InvokerPalette.Soulbound;
            return IsNightfall(body) ? InvokerPalette.Nightfall : InvokerPalette.Classic;
        }
        internal static GameObject ForBody(GameObject original, CharacterBody body)
        {
            int palette = PaletteIndex(body);
            Dictionary<GameObject, GameObject> variants = VariantsFor(palette);
            // Classic always gets the original. So does a null original, or one never passed
            // through Effect or Projectile for that palette.
            return palette != InvokerPalette.Classic && original && variants.TryGetValue(original, out GameObject variant) ? variant : original;
        }
        /// <summary>
        /// Each palette gets the same six sources; the Nightfall calls rely on the default palette
        /// argument. Repeat calls hit the cache, so an impact effect a projectile shares with a
        /// listed source is cloned only once per palette.
        /// </summary>
        internal static void Init()
        {
            Effect(HenryAssets.pinkMuzzleEffect);
            Effect(HenryAssets.eldritchMuzzleEffect);
            Effect(HenryAssets.summonBurstEffect);
            Effect(HenryAssets.voidStepEffect);
            Projectile(HenryAssets.arcaneBoltProjectilePrefab);
            Projectile(HenryAssets.eldritchBlastProjectilePrefab);
            Effect(HenryAssets.pinkMuzzleEffect, true, InvokerPalette.Soulbound);
            Effect(HenryAssets.eldritchMuzzleEffect, true, InvokerPalette.Soulbound);
            Effect(HenryAssets.summonBurstEffect, true, InvokerPalette.Soulbound);
            Effect(HenryAssets.voidStepEffect, true, InvokerPalette.Soulbound);
            Projectile(HenryAssets.arcaneBoltProjectilePrefab, InvokerPalette.Soulbound);
            Projectile(HenryAssets.eldritchBlastProjectilePrefab, InvokerPalette.Soulbound);
            Effect(HenryAssets.pinkMuzzleEffect, true, InvokerPalette.Oracle);
            Effect(HenryAssets.eldritchMuzzleEffect, true, InvokerPalette.Oracle);
            Effect(HenryAssets.summonBurstEffect, true, InvokerPalette.Oracle);
            Effect(HenryAssets.voidStepEffect, true, InvokerPalette.Oracle);
            Projectile(HenryAssets.arcaneBoltProjectilePrefab, InvokerPalette.Oracle);
            Projectile(HenryAssets.eldritchBlastProjectilePrefab, InvokerPalette.Oracle);
            if (HenryAssets.selectionFlame)
            {
                NightfallSelectionFlame = PrefabAPI.InstantiateClone(HenryAssets.selectionFlame, "InvokerNightfallSelectionFlame", false);
                // Recolor's default palette is Nightfall, so the first flame needs no palette
                // argument. The flames are not registered as effect defs.
                Recolor(NightfallSelectionFlame); SoulboundSelectionFlame = PrefabAPI.InstantiateClone(HenryAssets.selectionFlame, "InvokerSoulboundSelectionFlame", false);
                Recolor(SoulboundSelectionFlame, InvokerPalette.Soulbound); OracleSelectionFlame = PrefabAPI.InstantiateClone(HenryAssets.selectionFlame, "InvokerOracleSelectionFlame", false);
                Recolor(OracleSelectionFlame, InvokerPalette.Oracle);
            }
        }
        /// <summary>
        /// Dispatches to the palette's recolor, then sets the tint on every summon and teleport
        /// ring, inactive children included. Oracle rings get white. muzzle is forwarded only to
        /// the Oracle recolor.
        /// </summary>
        private static void Recolor(GameObject clone, int palette = InvokerPalette.Nightfall, bool muzzle = false)
        {
            if (palette == InvokerPalette.Oracle) InvokerOracleEffects.Recolor(clone, muzzle);
            else if (palette == InvokerPalette.Soulbound) EldritchFireVisuals.RecolorSoulbound(clone);
            else EldritchFireVisuals.RecolorNightfall(clone);
            Color tint = palette == InvokerPalette.Oracle ? Color.white : (palette == InvokerPalette.Soulbound ? InvokerPalette.SoulboundGreen : InvokerPalette.NightfallBlue);
            foreach (InvokerSummonRing ring in clone.GetComponentsInChildren<InvokerSummonRing>(true)) ring.tint = tint;
            foreach (InvokerTeleportRing fall in clone.GetComponentsInChildren<InvokerTeleportRing>(true)) fall.tint = tint;
        }
        /// <summary>
        /// Returns the cached copy when one exists, so a second call neither clones nor registers
        /// again. A null original returns null, which lets Projectile pass unset impact fields
        /// straight through.
        /// </summary>
        internal static GameObject Effect(GameObject original, bool register = true, int palette = InvokerPalette.Nightfall)
        {
            if (!original) return null;
            Dictionary<GameObject, GameObject> variants = VariantsFor(palette);
            if (variants.TryGetValue(original, out GameObject existing)) return existing;
            // The false flag skips network registration for effect clones; projectile clones pass
            // true.
            GameObject clone = PrefabAPI.InstantiateClone(original, original.name + Suffix(palette), false);
            Recolor(clone, palette, original == HenryAssets.pinkMuzzleEffect || original == HenryAssets.eldritchMuzzleEffect);
            // Only the Oracle burst and step effects get the ritual ink, at scale 0.65 for the
            // step and 1 for the burst.
            if (palette == InvokerPalette.Oracle && (original == HenryAssets.summonBurstEffect || original == HenryAssets.voidStepEffect))
                InvokerOracleInk.Attach(clone, InvokerOracleInk.Shape.Ritual, original == HenryAssets.voidStepEffect ? 0.65f : 1f);
            // Cached even when register is false, so a later registering call for the same source
            // returns this clone without registering it.
            variants.Add(original, clone);
            if (register) EvriNia.Modules.Content.CreateAndAddEffectDef(clone);
            return clone;
        }
        /// <summary>
        /// Unlike Effect, returns nothing and skips a null or already copied source.
        /// </summary>
        private static void Projectile(GameObject original, int palette = InvokerPalette.Nightfall)
        {
            Dictionary<GameObject, GameObject> variants = VariantsFor(palette);
            string suffix = Suffix(palette);
            if (!original || variants.ContainsKey(original)) return;
            GameObject clone = PrefabAPI.InstantiateClone(original, original.name + suffix, true);
            Recolor(clone, palette);
            ProjectileController controller = clone.GetComponent<ProjectileController>();
            if (controller && controller.ghostPrefab)
            {
                // Clones the ghost so the shared base ghost is not recolored. The recolor and
                // Oracle shaping below act on whatever controller.ghostPrefab holds after
                // SetGhost.
                InvokerProjectileVisuals.SetGhost(controller, PrefabAPI.InstantiateClone(controller.ghostPrefab, original.name + suffix + "Ghost", false));
                Recolor(controller.ghostPrefab, palette);
                if (palette == InvokerPalette.Oracle)
                {
                    InvokerOracleEffects.ShapeProjectile(controller.ghostPrefab);
                    // Eldritch blast ink uses scale 1.15, arcane bolt 0.6.
                    InvokerOracleInk.Attach(controller.ghostPrefab, InvokerOracleInk.Shape.Projectile,
                        original == HenryAssets.eldritchBlastProjectilePrefab ? 1.15f : .6f);
                }
            }
            ProjectileSingleTargetImpact impact = clone.GetComponent<ProjectileSingleTargetImpact>();
            // Swaps in this palette's registered copy; a null field stays null.
            if (impact) impact.impactEffect = Effect(impact.impactEffect, true, palette);
            ProjectileImpactExplosion explosion = clone.GetComponent<ProjectileImpactExplosion>();
            if (explosion)
            {
                explosion.impactEffect = Effect(explosion.impactEffect, true, palette);
                explosion.explosionEffect = Effect(explosion.explosionEffect, true, palette);
            }
            // Cached last, after all sub-effects are swapped, then added to the mod's projectile
            // content once per source and palette.
            variants.Add(original, clone);
            EvriNia.Modules.Content.AddProjectilePrefab(clone);
        }
    }
}

/*
 * Gives the Golem laser attack palette-specific visuals when the attacker's body index matches
 * HenryAssets.colossusBodyPrefab. Init loads five Golem effect prefabs and has
 * InvokerSkinEffects.Effect build variants with palette indices 1–3; each laser variant is tagged
 * with InvokerNightfallBeam, which records its palette. IL hooks on ChargeLaser.OnEnter and
 * FireLaser.OnEnter route every matching static prefab read through Select, which substitutes the
 * variant for the attacker's palette. An On hook on ChargeLaser.OnEnter removes a laser effect
 * whose palette tag does not match the current attacker before the original method runs.
 */
using EntityStates;
using EntityStates.GolemMonster;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace EvriNia.Survivors.Henry
{
    internal static class InvokerRegentEffects
    {
        internal static void Init()
        {
            string[] assetNames = { "ChargeGolem", "LaserGolem", "MuzzleflashGolem", "TracerGolem", "ExplosionGolem" };
            foreach (string assetName in assetNames)
            {
                GameObject effect = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Golem/" + assetName + ".prefab").WaitForCompletion();
                // A missing asset throws and stops Init, so none of the hooks below are
                // registered.
                if (!effect) throw new InvalidOperationException("Missing Regent effect: " + assetName);
                // GetComponent yields null when the component is absent, which converts to false;
                // this records whether the prefab carries an EffectComponent.
                bool pooled = effect.GetComponent<EffectComponent>();
                GameObject nightfall = InvokerSkinEffects.Effect(effect, pooled, 1);
                // The Nightfall beam keeps the tag's default palette index, 1.
                if (assetName == "LaserGolem") nightfall.AddComponent<InvokerNightfallBeam>();
                GameObject soulbound = InvokerSkinEffects.Effect(effect, pooled, 2);
                if (assetName == "LaserGolem") soulbound.AddComponent<InvokerNightfallBeam>().paletteIndex = 2;
                GameObject oracle = InvokerSkinEffects.Effect(effect, pooled, 3);
                if (assetName == "LaserGolem") oracle.AddComponent<InvokerNightfallBeam>().paletteIndex = 3;
            }
            IL.EntityStates.GolemMonster.ChargeLaser.OnEnter += Patch;
            IL.EntityStates.GolemMonster.FireLaser.OnEnter += Patch;
            On.EntityStates.GolemMonster.ChargeLaser.OnEnter += EnterCharge;
        }

        internal static bool IsNightfallRegent(CharacterBody body)
        {
            GameObject prefab = HenryAssets.colossusBodyPrefab;
            // Both the Nightfall check and a body index match against the prefab's CharacterBody
            // are required; a missing prefab gives false.
            return InvokerSkinEffects.IsNightfall(body) && prefab && body.bodyIndex == prefab.GetComponent<CharacterBody>().bodyIndex;
        }

        internal static GameObject Select(GameObject original, EntityState state)
        {
            // Palette 0 hands back the original prefab untouched, so other bodies and the
            // unskinned palette keep the default visuals.
            if (RegentPalette(state.characterBody) == 0) return original;
            GameObject effect = InvokerSkinEffects.ForBody(original, state.characterBody);
            return effect;
        }
        internal static int RegentPalette(CharacterBody body)
        {
            GameObject prefab = HenryAssets.colossusBodyPrefab;
            // Returns 0 when the body or prefab is missing, or when the body index differs.
            return body && prefab && body.bodyIndex == prefab.GetComponent<CharacterBody>().bodyIndex ? InvokerSkinEffects.PaletteIndex(body) : 0;
        }
        static void EnterCharge(On.EntityStates.GolemMonster.ChargeLaser.orig_OnEnter orig, ChargeLaser self)
        {
            // A laser effect without the tag counts as palette 0. Example: an effect tagged 2 on
            // an attacker whose palette is 0 mismatches, so it is destroyed and cleared before
            // orig runs.
            InvokerNightfallBeam beam = self.laserEffect ? self.laserEffect.GetComponent<InvokerNightfallBeam>() : null;
            if (self.laserEffect && (beam ? beam.paletteIndex : 0) != RegentPalette(self.characterBody))
            {
                UnityEngine.Object.Destroy(self.laserEffect);
                self.laserEffect = null;
            }
            orig(self);
        }

        internal static bool IsVisualRead(Instruction instruction)
        {
            var field = instruction.Operand as Mono.Cecil.FieldReference;
            // Only ldsfld instructions that load a GameObject-typed static field qualify; the name
            // lists below restrict them to the laser states' effect fields.
            if (instruction.OpCode != OpCodes.Ldsfld || field == null || field.FieldType.FullName != "UnityEngine.GameObject") return false;
            return (field.DeclaringType.FullName == "EntityStates.GolemMonster.ChargeLaser" && (field.Name == "effectPrefab" || field.Name == "laserPrefab"))
                || (field.DeclaringType.FullName == "EntityStates.GolemMonster.FireLaser" && (field.Name == "effectPrefab" || field.Name == "tracerEffectPrefab" || field.Name == "hitEffectPrefab"));
        }

        internal static void Patch(ILContext il)
        {
            var cursor = new ILCursor(il);
            int count = 0;
            // MoveType.After places the cursor right after the load, with the prefab on the stack.
            // Ldarg_0 pushes the state, and Select consumes both and leaves the chosen prefab in
            // its place. The search then continues past the emitted code.
            while (cursor.TryGotoNext(MoveType.After,
                x => IsVisualRead(x)))
            {
                cursor.Emit(OpCodes.Ldarg_0);
                cursor.EmitDelegate<Func<GameObject, EntityState, GameObject>>(Select);
                count++;
            }
            // No match is logged rather than thrown, so the method keeps its unpatched behavior.
            if (count == 0) Log.Error("Regent Nightfall effect hook found no visual reads: " + il.Method.FullName);
            else Log.Info("Regent Nightfall visual routing: " + il.Method.Name + " (" + count + " prefab reads).");
        }
    }

    /// <summary>
    /// Records which palette a laser effect variant belongs to; the default of 1 marks the
    /// Nightfall variant.
    /// </summary>
    public sealed class InvokerNightfallBeam : MonoBehaviour { public int paletteIndex = 1; }
}

/*
 * Holds the visual pieces of the Invoker's skins. One static class reroutes the stock Imp effect
 * prefabs through a per-skin lookup by rewriting Imp entity-state IL, so summoned Cinderlings on
 * skins 2 and 3 spawn skinned effects. A MonoBehaviour draws and animates a procedural pulsing
 * ground ring under a hovering body. A skin builder creates Classic and Nightfall SkinDefs for the
 * player and both summons from asset-bundle meshes and textures, then appends Soulbound and Oracle
 * skins. The summon skins must be built before the player skins, because the player's Nightfall
 * skin links to them. A small helper applies the shared Nightfall blue emission to materials.
 */
using System;
using System.Linq;
using RoR2;
using EvriNia.Modules;
using UnityEngine;
using MonoMod.Cil;
using UnityEngine.AddressableAssets;

namespace EvriNia.Survivors.Henry
{
    internal static class InvokerCinderlingEffects
    {
        /// <summary>
        /// Registers skinned variants of each Imp effect for skin indices 2 and 3, then hooks the
        /// Imp states that read those effects. Prefabs that fail to load are logged and skipped,
        /// but the hooks are installed regardless.
        /// </summary>
        internal static void Init()
        {
            string[] effects = {
                "ImpactImpSwipe",
                "ImpSwipeEffect",
                "ImpBlinkEffect",
                "ImpBossBlinkDestination",
                "ImpDeathEffect",
                "SpurtImpBlood"
            };
            foreach (var effect in effects) {
                // WaitForCompletion blocks until the Addressables load finishes, so Init stalls
                // for every prefab in turn.
                var prefab = Addressables.LoadAssetAsync<GameObject>($"RoR2/Base/Imp/{effect}.prefab").WaitForCompletion();
                if (!prefab) { Log.Warning($"Soulbound Cinderling effect unavailable: {effect}"); continue; }
                // Whether the prefab has an EffectComponent is passed in as a flag for the
                // registration, once per skin index.
                InvokerSkinEffects.Effect(prefab, (bool)prefab.GetComponent<EffectComponent>(), 2);
                InvokerSkinEffects.Effect(prefab, (bool)prefab.GetComponent<EffectComponent>(), 3);
            }

            // Each hook runs Patch over one method. Patch only touches static GameObject field
            // reads matched by IsVisualRead, so a method with no match is left as it is.
            IL.EntityStates.ImpMonster.DoubleSlash.OnEnter += Patch;
            IL.EntityStates.ImpMonster.DoubleSlash.HandleSlash += Patch;
            IL.EntityStates.ImpMonster.BlinkState.CreateBlinkEffect += Patch;
            IL.EntityStates.ImpMonster.SpawnState.OnEnter += Patch;
            IL.EntityStates.ImpMonster.DeathState.OnEnter += Patch;
            IL.EntityStates.ImpMonster.DeathState.FixedUpdate += Patch;
        }

        /// <summary>
        /// Receives the prefab the Imp state just read and the state itself. It returns a
        /// replacement only for a thrall body wearing skin 2 or 3; anything else, including a
        /// missing body or thrall prefab, keeps the original. A thrall on skin 1, for example, gets
        /// the stock effect.
        /// </summary>
        internal static GameObject Select(GameObject original, EntityStates.EntityState state) {
            var body = state.characterBody;
            var thrall = HenryAssets.thrallBodyPrefab;
            if (!body || (body.skinIndex != 2u && body.skinIndex != 3u) || !thrall ||
                body.bodyIndex != thrall.GetComponent<RoR2.CharacterBody>().bodyIndex) return original;
            return InvokerSkinEffects.ForBody(original, body);
        }

        /// <summary>
        /// Matches only ldsfld instructions that load a static field typed UnityEngine.GameObject.
        /// That field must be one of the named effect fields on the four Imp state types. Instance
        /// field loads and other types never match.
        /// </summary>
        internal static bool IsVisualRead(Mono.Cecil.Cil.Instruction instruction)
        {
            var field = instruction.Operand as Mono.Cecil.FieldReference;
            if (instruction.OpCode != Mono.Cecil.Cil.OpCodes.Ldsfld || field == null || field.FieldType.FullName != "UnityEngine.GameObject") {
                return false;
            }
            switch (field.DeclaringType.FullName) {
                case "EntityStates.ImpMonster.DoubleSlash":
                    return field.Name == "hitEffectPrefab" || field.Name == "swipeEffectPrefab";
                case "EntityStates.ImpMonster.BlinkState":
                    return field.Name == "blinkPrefab";
                case "EntityStates.ImpMonster.SpawnState":
                    return field.Name == "spawnEffectPrefab";
                case "EntityStates.ImpMonster.DeathState":
                    return field.Name == "initialEffect" || field.Name == "deathEffect";
                default:
                    return false;
            }
        }

        /// <summary>
        /// After each matched field load, the prefab is on the stack. Patch pushes the state and
        /// calls Select, which consumes both values and leaves the chosen prefab in place. The rest
        /// of the method therefore sees the replacement wherever it used the field.
        /// </summary>
        internal static void Patch(MonoMod.Cil.ILContext il)
        {
            var cursor = new ILCursor(il);
            while (cursor.TryGotoNext(MoveType.After, IsVisualRead)) {
                // Ldarg_0 is the state instance, because every hooked method is an instance method
                // of an EntityState subclass.
                cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);
                cursor.EmitDelegate<Func<GameObject, EntityStates.EntityState, GameObject>>(Select);
            }
        }
    }

    // Cosmetic pulsing ring drawn on the ground beneath a hovering body.
    public sealed class InvokerHoverRingVisual : MonoBehaviour
    {
        /// <summary>
        /// The tint goes through this shader property ID in a MaterialPropertyBlock, so the shared
        /// material asset is never modified per ring.
        /// </summary>
        static readonly int Tint = Shader.PropertyToID("_TintColor");
        /// <summary>
        /// Each 3.2-second cycle spends 2.15 seconds pulsing and about 1.05 seconds fully hidden.
        /// Opacity peaks at 0.13, and the radius grows from 0.28 to 0.49 units within a pulse.
        /// </summary>
        public const float Period = 3.2f, PulseDuration = 2.15f, PeakOpacity = .13f;
        public const float StartRadius = .28f, EndRadius = .49f;
        public Color tint = new Color(1f, .36f, .64f, 1f);
        Mesh mesh;
        MeshRenderer ring;
        MaterialPropertyBlock properties;
        public bool Visible => ring && ring.enabled;
        public float Opacity { get; private set; }
        public float Radius { get; private set; }

        /// <summary>
        /// Creates the mesh and renderer once; later calls, or a null material, do nothing. The
        /// renderer starts disabled, so nothing draws until Evaluate computes a visible opacity.
        /// Evaluate is a no-op until this has run.
        /// </summary>
        public void Initialize(Material material)
        {
            if (ring || !material) return;
            mesh = CreateMesh();
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            ring = gameObject.AddComponent<MeshRenderer>();
            ring.sharedMaterial = material;
            ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ring.receiveShadows = false;
            ring.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            ring.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            properties = new MaterialPropertyBlock();
            ring.enabled = false;
        }

        /// <summary>
        /// Driven by the caller's clock rather than Update. For example, age 1.075 gives phase
        /// 1.075, which is half the pulse. The sin² term is then 1, so opacity is 0.13 times
        /// visibility. SmoothStep of 0.5 gives a radius of 0.385. Negative ages count as 0, and
        /// visibility is clamped to 0–1.
        /// </summary>
        public void Evaluate(float age, float visibility, Vector3 groundPoint, Vector3 normal)
        {
            if (!ring) return;
            float phase = Mathf.Repeat(Mathf.Max(0f, age), Period);
            float isolated = phase < PulseDuration ? Mathf.Pow(Mathf.Sin(phase / PulseDuration * Mathf.PI), 2f) : 0f;
            Opacity = PeakOpacity * isolated * Mathf.Clamp01(visibility);
            Radius = Mathf.Lerp(StartRadius, EndRadius, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(phase / PulseDuration)));
            // Lifts the ring 0.035 units along the normal so it sits just above the surface,
            // rotated so the mesh's up axis follows the normal.
            transform.SetPositionAndRotation(groundPoint + normal * .035f, Quaternion.FromToRotation(Vector3.up, normal));
            Vector3 parent = transform.parent ? transform.parent.lossyScale : Vector3.one;
            // The mesh's unit radius is divided by the parent's world scale so the ring's world
            // radius equals Radius. The absolute value and the 0.001 floor avoid negative or zero
            // divisors.
            transform.localScale = new Vector3(Radius / Mathf.Max(.001f, Mathf.Abs(parent.x)), Radius / Mathf.Max(.001f, Mathf.Abs(parent.y)), Radius / Mathf.Max(.001f, Mathf.Abs(parent.z)));
            Color color = tint; color.a = Opacity;
            properties.SetColor(Tint, color);
            ring.SetPropertyBlock(properties);
            // The renderer is switched off whenever opacity is effectively zero, including the
            // idle part of each cycle, so Visible also reads false then.
            ring.enabled = Opacity > .0001f;
        }

        public void SetMaterial(Material material)
        {
            // Swaps materials only after Initialize, and only when the new one differs; a null
            // material is ignored.
            if (ring && material && ring.sharedMaterial != material) ring.sharedMaterial = material;
        }

        /// <summary>
        /// Zeroing Opacity here keeps the reported values consistent with the hidden renderer until
        /// Evaluate runs again.
        /// </summary>
        void OnDisable() { if (ring) ring.enabled = false; Opacity = 0f; }
        void OnDestroy()
        {
            if (mesh)
            {
                // The mesh was created at runtime by this component, so it is destroyed here.
                // Outside play mode Destroy cannot be used, so DestroyImmediate is called instead.
                if (Application.isPlaying) Destroy(mesh);
                else DestroyImmediate(mesh);
            }
        }

        /// <summary>
        /// Builds a flat band around a unit circle: 65 columns of 4 vertices, or 260 vertices,
        /// where column 64 repeats column 0's angle to close the loop. There are 64 × 3 × 2 = 384
        /// triangles, or 1152 indices. Vertex alpha is 0 at the inner and outer edge and 1 on the
        /// middle two rings.
        /// </summary>
        static Mesh CreateMesh()
        {
            const int segments = 64, rings = 4;
            float[] radii = { .94f, .98f, 1.02f, 1.06f }, alpha = { 0f, 1f, 1f, 0f };
            var vertices = new Vector3[(segments + 1) * rings];
            var colors = new Color[vertices.Length];
            var triangles = new int[segments * 3 * 2 * 3];
            for (int segment = 0; segment <= segments; segment++) {
                float angle = Mathf.PI * 2f * segment / segments;
                for (int j = 0; j < rings; j++) {
                    int i = segment * rings + j;
                    vertices[i] = new Vector3(Mathf.Cos(angle) * radii[j], 0f, Mathf.Sin(angle) * radii[j]);
                    colors[i] = new Color(1f, 1f, 1f, alpha[j]);
                }
            }
            int cursor = 0;
            for (int segment = 0; segment < segments; segment++) for (int band = 0; band < rings - 1; band++) {
                // Vertex a is at this segment and band, b is the same band one segment further
                // round, and a + 1 is one ring further out. Together they form two triangles per
                // quad.
                int a = segment * rings + band, b = a + rings; triangles[cursor++] = a; triangles[cursor++] = b; triangles[cursor++] = a + 1; triangles[cursor++] = a + 1; triangles[cursor++] = b; triangles[cursor++] = b + 1;
            }
            var output = new Mesh();
            output.name = "InvokerSoftHoverRing";
            output.vertices = vertices; output.colors = colors; output.triangles = triangles;
            output.RecalculateBounds();
            return output;
        }
    }

    internal static class InvokerMonsoonSkin
    {
        /// <summary>
        /// Set by SummonSkins and read by PlayerSkins. PlayerSkins throws if either is still null.
        /// </summary>
        internal static SkinDef CinderlingSkin;
        internal static SkinDef RegentSkin;

        /// <summary>
        /// Builds the player's four skins in the order Classic, Nightfall, Soulbound, Oracle.
        /// Classic keeps the renderer's current mesh. Nightfall swaps in a bundle mesh and three
        /// materials, and links both summons' Nightfall skins. The model must contain an
        /// InvokerVisibleMeshKeeper with a SkinnedMeshRenderer beside it.
        /// </summary>
        internal static SkinDef[] PlayerSkins(AssetBundle bundle, CharacterModel model, GameObject display)
        {
            var renderer =
                model.GetComponentInChildren<Components.InvokerVisibleMeshKeeper>(true).GetComponent<SkinnedMeshRenderer>();
            var classic = Modules.Skins.CreateSkinDef(
                "MELVEMEX_HENRY_CLASSIC_SKIN_NAME", InvokerOutfitIcons.Classic,
                model.baseRendererInfos, model.gameObject, null) as SkinDef;
            classic.skinDefParams.meshReplacements = Replacement(renderer, renderer.sharedMesh);

            var mesh = bundle.LoadAsset<Mesh>("meshInvokerNightfallClassic");
            // The replacement mesh has to share the renderer's rig, so its bindpose count must
            // equal the bone count. It also needs exactly three submeshes, matching the three
            // materials from CreatePlayerMaterials.
            if (!mesh || mesh.bindposes.Length != renderer.bones.Length || mesh.subMeshCount != 3) {
                throw new InvalidOperationException("Missing Classic-based Nightfall mesh.");
            }
            var materials = CreatePlayerMaterials(bundle);
            // With test access enabled, the Nightfall skin is created without an unlockable, so it
            // is available immediately.
            bool testAccess = HenryConfig.nightfallTestAccess.Value;
            var monsoon = Modules.Skins.CreateSkinDef(
                "MELVEMEX_HENRY_MASTERY_SKIN_NAME", InvokerOutfitIcons.Nightfall,
                model.baseRendererInfos, model.gameObject,
                testAccess ? null : HenryUnlockables.nightfallUnlockableDef) as SkinDef;
            monsoon.skinDefParams.meshReplacements = Replacement(renderer, mesh);
            // Only the first renderer info gets the Nightfall body material. The jewel and slit
            // materials reach the mesh through the keepers below.
            monsoon.skinDefParams.rendererInfos[0].defaultMaterial = materials[0];
            if (!CinderlingSkin || !RegentSkin) {
                throw new InvalidOperationException("Matching Nightfall summon skins are missing.");
            }
            // Both summons switch to their matching Nightfall skin together with the player.
            monsoon.skinDefParams.minionSkinReplacements =
                new[] {
                    new SkinDefParams.MinionSkinReplacement { minionBodyPrefab = HenryAssets.thrallBodyPrefab, minionSkin = CinderlingSkin },
                    new SkinDefParams.MinionSkinReplacement { minionBodyPrefab = HenryAssets.colossusBodyPrefab, minionSkin = RegentSkin },
                };

            // The character model and the display prefab are given the same alternate mesh and
            // materials, including keepers on inactive children.
            foreach (var owner in new[] { model.gameObject, display }) {
                foreach (var keeper in owner.GetComponentsInChildren<Components.InvokerVisibleMeshKeeper>(true)) {
                    keeper.alternateMesh = mesh;
                    keeper.alternateMaterials = materials;
                }
            }
            Log.Info("Nightfall Silent Command reward registered with both matching summons.");
            Log.Info($"Nightfall uses Classic's original rig and engraved textures. Test access: {testAccess}");
            // The array order is the order the skins are registered in.
            return new[] {
                classic,
                monsoon,
                InvokerSoulboundSkin.Player(bundle, model, display, renderer),
                InvokerOracleSkin.Player(bundle, model, display, renderer),
            };
        }

        /// <summary>
        /// Builds a summon's default, Nightfall, Soulbound and Oracle skins in that order. The
        /// default skin keeps the current mesh, and the Nightfall skin swaps in a bundle mesh and a
        /// freshly built material. It must run for both summons before PlayerSkins.
        /// </summary>
        internal static SkinDef[] SummonSkins(
            AssetBundle bundle,
            string name,
            CharacterModel model,
            SkinnedMeshRenderer renderer)
        {
            // Register the unmodified original first without modifying its default material.
            var defaultSkin = Modules.Skins.CreateSkinDef($"{name}DefaultSkin", null,
                                                          model.baseRendererInfos, model.gameObject, null) as SkinDef;
            defaultSkin.skinDefParams.meshReplacements = Replacement(renderer, renderer.sharedMesh);

            var night = Modules.Skins.CreateSkinDef($"{name}NightfallSkin", null,
                                                    model.baseRendererInfos, model.gameObject, null) as SkinDef;
            night.skinDefParams.meshReplacements = Replacement(renderer, RequireMesh(bundle, name, renderer));
            night.skinDefParams.rendererInfos[0].defaultMaterial = CreateMaterial(bundle, name);
            // Any name other than "Cinderling" is stored as the Regent skin.
            if (name == "Cinderling") CinderlingSkin = night; else RegentSkin = night;

            // Each call adds a new portrait component to the model.
            model.gameObject.AddComponent<Components.InvokerSummonSkinPortrait>().nightPortrait =
                bundle.LoadAsset<Texture2D>($"tex{name}MonsoonPortrait");
            return new[] { defaultSkin, night,
                           InvokerSoulboundSkin.Summon(bundle, name, model, renderer),
                           InvokerOracleSkin.Summon(bundle, name, model, renderer) };
        }

        static SkinDefParams.MeshReplacement[] Replacement(Renderer renderer, Mesh mesh) => new[] {
            new SkinDefParams.MeshReplacement { renderer = renderer, mesh = mesh } };

        /// <summary>
        /// Checks only that the bindpose count matches the renderer's bones. It throws rather than
        /// returning null, so a bad bundle fails skin setup outright.
        /// </summary>
        static Mesh RequireMesh(AssetBundle bundle, string name, SkinnedMeshRenderer renderer) {
            var mesh = bundle.LoadAsset<Mesh>($"mesh{name}Monsoon");
            if (!mesh || mesh.bindposes.Length != renderer.bones.Length) throw new InvalidOperationException($"Missing or incompatible Nightfall mesh: {name}");
            return mesh;
        }

        /// <summary>
        /// Builds the summon's Nightfall material from bundle textures, with emission power 12.
        /// Only albedo and emission are required; a missing normal texture is passed through as
        /// null.
        /// </summary>
        static Material CreateMaterial(AssetBundle bundle, string name) {
            var albedo = bundle.LoadAsset<Texture2D>($"tex{name}MonsoonAlbedo");
            var emission = bundle.LoadAsset<Texture2D>($"tex{name}MonsoonEmission");
            if (!albedo || !emission) throw new InvalidOperationException($"Missing Nightfall textures: {name}");
            // The shader held in Materials.hotpoo is used when it exists; otherwise the HGStandard
            // shader is loaded from legacy resources.
            var material = new Material(Materials.hotpoo ? Materials.hotpoo : LegacyResourcesAPI.Load<Shader>("Shaders/Deferred/HGStandard"));
            material.name = $"mat{name}Nightfall";
            material.SetTexture("_MainTex", albedo);
            material.SetColor("_Color", Color.white);
            material.SetFloat("_SpecularStrength", .16f);
            material.SetFloat("_SpecularExponent", 8f);
            material.SetTexture("_NormalTex", bundle.LoadAsset<Texture2D>($"tex{name}MonsoonNormal"));
            material.SetFloat("_NormalStrength", .35f);
            InvokerNightfallEmission.Apply(material, emission, 12f);
            material.SetFloat("_Cutoff", 0f);
            material.SetFloat("_Cull", 2f); // Back-face culling; keeps the mesh geometrically single-sided.
            material.DisableKeyword("DITHER");
            return material;
        }

        /// <summary>
        /// Returns the body, jewel and slit materials in submesh order. Both emissive materials are
        /// clones of the body, so they share its texture and specular settings, and differ only in
        /// emission mask and name. All three start with emission power 0.
        /// </summary>
        static Material[] CreatePlayerMaterials(AssetBundle bundle)
        {
            var albedo = bundle.LoadAsset<Texture2D>("texInvokerNightfallClassicAlbedo");
            var slit = bundle.LoadAsset<Texture2D>("texInvokerFaceSlitEmission");
            if (!albedo || !slit) throw new InvalidOperationException("Missing engraved Nightfall textures.");
            var source = LegacyResourcesAPI.Load<Shader>("Shaders/Deferred/HGStandard");
            var body = new Material(Materials.hotpoo ? Materials.hotpoo : source);
            body.name = "matInvokerNightfallClassic";
            body.SetTexture("_MainTex", albedo);
            body.SetColor("_Color", Color.white);
            body.SetColor("_MainColor", Color.white);
            body.SetFloat("_NormalStrength", 0f);
            body.SetFloat("_SpecularStrength", .12f);
            body.SetFloat("_SpecularExponent", 8f);
            body.SetFloat("_EmPower", 0f);
            body.SetFloat("_Cutoff", 0f);
            body.SetFloat("_Cull", 2f);
            body.DisableKeyword("DITHER");
            // Copies the body material, so the body's emission power of 0 and other settings carry
            // over before the emission is applied.
            var jewels = new Material(body);
            jewels.name = "matInvokerNightfallClassicJewels";
            InvokerNightfallEmission.Apply(jewels, Texture2D.whiteTexture, 0f);
            var slitMaterial = new Material(body);
            slitMaterial.name = "matInvokerNightfallClassicSlit";
            InvokerNightfallEmission.Apply(slitMaterial, slit, 0f);
            return new[] { body, jewels, slitMaterial };
        }
    }

    /// <summary>
    /// Writes one mask, the shared blue colour and a power level into the _EmTex, _EmColor and
    /// _EmPower slots of the given material.
    /// </summary>
    internal static class InvokerNightfallEmission
    {
        internal static readonly Color GlowBlue = new Color(0.025f, 0.24f, 1f, 1f);
        /// <summary>
        /// Emission power levels; Summons equals the 12 used in CreateMaterial.
        /// </summary>
        internal const float Jewels = 10f, Face = 9f, Summons = 12f;

        internal static void Apply(Material material, Texture mask, float power)
        {
            material.SetTexture("_EmTex", mask);
            material.SetColor("_EmColor", GlowBlue);
            material.SetFloat("_EmPower", power);
        }
    }
}

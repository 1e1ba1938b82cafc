/*
 * Sets up the skinned mesh named "meshHenry" on survivor prefabs and on live model objects. It
 * disables renderers whose names mention a sword or gun and destroys leftover objects named
 * InvokerVisibleMesh. It then binds the mesh's bones to the "Armature" hierarchy, builds
 * replacement materials and registers the mesh as the CharacterModel's only renderer. The
 * materials come from an albedo texture in the survivor's asset bundle when that texture loads;
 * otherwise they are solid colours picked from each existing material's name. An
 * InvokerVisibleMeshKeeper on the mesh object holds the built materials, and a keeper with a
 * nonzero PaletteIndex makes later passes skip the rebuild.
 */
using EvriNia.Modules.Characters;
using RoR2;
using RoR2.CharacterAI;
using RoR2.HudOverlay;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace EvriNia.Survivors.Henry.Components
{
    internal static class InvokerAppearance
    {
        /// <summary>
        /// Any transform with this exact name anywhere under a root, including inactive ones, is
        /// destroyed by DestroyOverlays on every Apply or EnsureVisible pass.
        /// </summary>
        public const string VisibleMeshName = "InvokerVisibleMesh";

        /// <summary>
        /// ColorForExisting indexes this table by material name: 0 cloak, 1 body or trim, 2 boot, 3
        /// face, 4 glow. Unmatched names use the slot index modulo 5, so slot 6 gets colour 1.
        /// </summary>
        private static readonly Color[] SlotColors =
        {
            new Color(0.72f, 0.28f, 0.08f),
            new Color(0.18f, 0.10f, 0.42f),
            new Color(0.05f, 0.04f, 0.05f),
            new Color(0.02f, 0.015f, 0.02f),
            new Color(1f, 0.55f, 0.12f)
        };

        /// <summary>
        /// Both prefabs must go through Apply first, because RemapDisplayRendererInfos reads the
        /// display mesh's sharedMaterials back and should see the newly built set rather than the
        /// authored one.
        /// </summary>
        public static void ApplyCharacterVisuals(GameObject bodyPrefab, GameObject displayPrefab)
        {
            Apply(bodyPrefab);
            Apply(displayPrefab);
            RemapDisplayRendererInfos(bodyPrefab, displayPrefab);
            InvokerPresentationLighting.Apply(displayPrefab);
        }

        /// <summary>
        /// Null or destroyed roots are ignored. Apply repeats weapon hiding and overlay removal
        /// itself, so a second pass changes nothing that was already handled.
        /// </summary>
        public static void EnsureVisible(GameObject root)
        {
            if (!root)
            {
                return;
            }

            HideWeapons(root);
            DestroyOverlays(root);
            Apply(root);
        }

        public static void HideWeapons(GameObject root)
        {
            if (!root)
            {
                return;
            }

            // The true argument includes inactive children, so weapons under disabled objects are
            // hidden before they are ever switched on.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!renderer)
                {
                    continue;
                }

                // The match is a case-insensitive substring test, so names like "SwordMesh" or
                // "GunBarrel" both qualify; their renderers are only disabled, not destroyed.
                string n = renderer.gameObject.name.ToLowerInvariant();
                if (n.Contains("sword") || n.Contains("gun"))
                {
                    renderer.enabled = false;
                }
            }
        }

        public static void Apply(GameObject root)
        {
            if (!root)
            {
                return;
            }

            HideWeapons(root);
            DestroyOverlays(root);

            // Without a "meshHenry" renderer, Apply does nothing beyond hiding weapons and
            // removing overlays.
            SkinnedMeshRenderer body = FindBodyMesh(root);
            if (body)
            {
                PrepareBodyMesh(body, root);
            }
        }

        private static void DestroyOverlays(GameObject root)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t && t.name == VisibleMeshName)
                {
                    // Object.Destroy removes the object at the end of the frame, so a search later
                    // in the same frame can still find it.
                    Object.Destroy(t.gameObject);
                }
            }
        }

        /// <summary>
        /// Each bone slot is rebound to the first transform of the same name found depth-first
        /// under "Armature". Slots with null bones or unmatched names keep their original
        /// transform, which keeps the array length and order aligned with the mesh's bindposes. If
        /// there is no Armature, the bones are left untouched.
        /// </summary>
        private static void RemapBonesToArmature(SkinnedMeshRenderer smr, GameObject root)
        {
            Transform armature = FindNamed(root.transform, "Armature");
            if (!armature || smr.bones == null)
            {
                return;
            }

            Transform[] orig = smr.bones;
            Transform[] mapped = new Transform[orig.Length];
            for (int i = 0; i < orig.Length; i++)
            {
                string n = orig[i] ? orig[i].name : null;
                Transform match = !string.IsNullOrEmpty(n) ? FindNamed(armature, n) : null;
                mapped[i] = match ? match : orig[i];
            }

            // SkinnedMeshRenderer.bones hands out a copy, so the rebound array has to be assigned
            // back before the renderer uses it.
            smr.bones = mapped;
            Transform rootBone = FindNamed(armature, "ROOT");
            if (rootBone)
            {
                smr.rootBone = rootBone;
            }
        }

        /// <summary>
        /// The Animator on the root is preferred; otherwise the first one among the children,
        /// including inactive ones, is used. An old InvokerLocomotionFix is disabled before its
        /// deferred Destroy so that it stops acting this frame. AlwaysAnimate keeps bones moving
        /// while the model is offscreen.
        /// </summary>
        public static void EnsureLocomotion(GameObject root)
        {
            if (!root)
            {
                return;
            }

            Animator animator = root.GetComponent<Animator>();
            if (!animator)
            {
                animator = root.GetComponentInChildren<Animator>(true);
            }

            if (!animator)
            {
                return;
            }

            InvokerLocomotionFix legacy = animator.GetComponent<InvokerLocomotionFix>();
            if (legacy)
            {
                legacy.enabled = false;
                Object.Destroy(legacy);
            }

            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }

        /// <summary>
        /// A null root is not handled here; any root containing a "meshHenry" skinned renderer,
        /// even an inactive one, counts.
        /// </summary>
        internal static bool IsInvokerModel(GameObject root)
        {
            return FindBodyMesh(root) != null;
        }

        /// <summary>
        /// Returns the first renderer whose name matches exactly and case-sensitively, or null when
        /// there is none.
        /// </summary>
        private static SkinnedMeshRenderer FindBodyMesh(GameObject root)
        {
            SkinnedMeshRenderer[] renderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i].name == "meshHenry")
                {
                    return renderers[i];
                }
            }

            return null;
        }

        private static void PrepareBodyMesh(SkinnedMeshRenderer smr, GameObject root)
        {
            InvokerVisibleMeshKeeper keeper = smr.GetComponent<InvokerVisibleMeshKeeper>();
            // Once a keeper carries a nonzero palette, its materials are left in place: only the
            // keeper's Apply and the animator setup run, and no new materials are built.
            if (keeper && keeper.PaletteIndex != 0)
            {
                keeper.Apply();
                EnsureLocomotion(root);
                return;
            }

            smr.gameObject.SetActive(true);
            smr.enabled = true;
            // Updating offscreen together with fixed local bounds keeps the mesh from being culled
            // on stale bounds. The bounds are centred 0.95 up with size 2 x 2.4 x 2, so they span
            // local y from -0.25 to 2.15.
            smr.updateWhenOffscreen = true;
            smr.quality = SkinQuality.Bone4;
            smr.forceRenderingOff = false;
            smr.localBounds = new Bounds(new Vector3(0f, 0.95f, 0f), new Vector3(2f, 2.4f, 2f));

            // Bones are rebound before materials are built, so the renderer deforms with the
            // Armature hierarchy that the Animator drives.
            RemapBonesToArmature(smr, root);

            Animator animator = root.GetComponentInChildren<Animator>(true);
            if (animator)
            {
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }

            Mesh mesh = smr.sharedMesh;
            Material[] mats = CreateAlbedoOrSlotMaterials(smr);

            int subs = mesh ? mesh.subMeshCount : 0;
            // Short arrays are filled by cycling: one albedo material on a 3-submesh mesh gives
            // [base, base, base], and two materials on five submeshes give indices 0,1,0,1,0.
            // Longer arrays are kept as they are, and a missing mesh counts as zero submeshes.
            if (mats.Length < subs)
            {
                Material[] padded = new Material[subs];
                for (int i = 0; i < padded.Length; i++)
                {
                    padded[i] = mats[i % mats.Length];
                }

                mats = padded;
            }

            smr.sharedMaterials = mats;

            InvokerVisibleMeshKeeper keepVisible = smr.GetComponent<InvokerVisibleMeshKeeper>();
            if (!keepVisible)
            {
                keepVisible = smr.gameObject.AddComponent<InvokerVisibleMeshKeeper>();
            }

            // The keeper receives the same array that was assigned to the renderer, so both hold
            // matching materials.
            keepVisible.materials = mats;
            keepVisible.Apply();

            // A second call is made on the found Animator's own object, which covers an Animator
            // that sits below the root rather than on it.
            EnsureLocomotion(root);
            if (animator)
            {
                EnsureLocomotion(animator.gameObject);
            }

            // When the mesh is null, the null-conditional values format as empty text instead of
            // throwing.
            Log.Info(string.Format("Invoker skinned mesh verts={0} subMeshes={1} bindposes={2}",
                mesh?.vertexCount, subs, mesh?.bindposes?.Length));

            // GetComponentsInChildren also returns the root's own CharacterModel, so the root
            // model is assigned twice with the same single entry.
            CharacterModel[] models = root.GetComponentsInChildren<CharacterModel>(true);
            CharacterModel root_m = root.GetComponent<CharacterModel>();
            if (root_m)
            {
                AssignRenderer(root_m, smr, mats);
            }

            for (int i = 0; i < models.Length; i++)
            {
                AssignRenderer(models[i], smr, mats);
            }
        }

        /// <summary>
        /// Replaces baseRendererInfos with a single entry, so any renderer previously listed is
        /// dropped. The default material is the first of mats, or the renderer's own shared
        /// material when mats is null or empty. Overlays are ignored and the mesh stays visible on
        /// death.
        /// </summary>
        private static void AssignRenderer(CharacterModel model, Renderer renderer, Material[] mats)
        {
            if (!model)
            {
                return;
            }

            Material defaultMat = mats != null && mats.Length > 0 ? mats[0] : renderer.sharedMaterial;
            model.baseRendererInfos = new[]
            {
                new CharacterModel.RendererInfo
                {
                    renderer = renderer,
                    defaultMaterial = defaultMat,
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = true,
                    hideOnDeath = false
                }
            };
        }

        /// <summary>
        /// Only the CharacterModel on the display prefab's root is updated, using whatever
        /// materials the mesh now carries.
        /// </summary>
        private static void RemapDisplayRendererInfos(GameObject bodyPrefab, GameObject displayPrefab)
        {
            if (!displayPrefab)
            {
                return;
            }

            CharacterModel model = displayPrefab.GetComponent<CharacterModel>();
            SkinnedMeshRenderer smr = FindBodyMesh(displayPrefab);
            if (!model || !smr)
            {
                return;
            }

            AssignRenderer(model, smr, smr.sharedMaterials);
        }

        /// <summary>
        /// A pre-order depth-first search: the root itself is checked first, then each child
        /// subtree in order, and the first exact match wins. It returns null when nothing matches.
        /// </summary>
        private static Transform FindNamed(Transform root, string name)
        {
            if (root.name == name)
            {
                return root;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindNamed(root.GetChild(i), name);
                if (found)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// There are three outcomes. An albedo with three or more submeshes gives [base, jewel,
        /// face]; an albedo with fewer submeshes gives [base]; no albedo gives one solid material
        /// per existing slot. The jewel and face materials get emission colours but an emission
        /// power of 0 here.
        /// </summary>
        private static Material[] CreateAlbedoOrSlotMaterials(SkinnedMeshRenderer smr)
        {
            Texture2D albedo = null;
            if (CharacterBase<HenrySurvivor>.instance != null && CharacterBase<HenrySurvivor>.instance.assetBundle)
            {
                albedo = CharacterBase<HenrySurvivor>.instance.assetBundle
                    .LoadAsset<Texture2D>("texInvokerNewSkinAlbedo");
            }

            if (albedo)
            {
                Material baseMat = CreateHopooMaterial("matInvokerNewSkinBase", Color.white, albedo, false);
                baseMat.SetColor("_Color", Color.white);
                baseMat.SetColor("_MainColor", Color.white);
                baseMat.color = Color.white;
                baseMat.SetFloat("_SpecularStrength", 0.12f);

                if (smr.sharedMesh && smr.sharedMesh.subMeshCount >= 3)
                {
                    Material gemMat = CreateHopooMaterial("matInvokerNewSkinJewelGlow", Color.white, albedo, false);
                    gemMat.SetColor("_Color", Color.white);
                    gemMat.SetColor("_MainColor", Color.white);
                    gemMat.color = Color.white;
                    gemMat.SetFloat("_SpecularStrength", 0.08f);
                    gemMat.SetTexture("_EmTex", Texture2D.whiteTexture);
                    gemMat.SetColor("_EmColor", new Color(1f, 0.55f, 0.12f, 1f));
                    gemMat.SetFloat("_EmPower", 0f);

                    Material faceMat = CreateHopooMaterial("matInvokerNewSkinFaceGlow", Color.white, albedo, false);
                    faceMat.SetColor("_Color", Color.white);
                    faceMat.SetColor("_MainColor", Color.white);
                    faceMat.color = Color.white;
                    faceMat.SetFloat("_SpecularStrength", 0.05f);
                    Texture2D faceEmission = CharacterBase<HenrySurvivor>.instance.assetBundle
                        .LoadAsset<Texture2D>("texInvokerFaceSlitEmission");
                    // The face falls back to a black emission texture when its mask is absent,
                    // while the jewel always uses white.
                    faceMat.SetTexture("_EmTex", faceEmission ? faceEmission : Texture2D.blackTexture);
                    faceMat.SetColor("_EmColor", new Color(1f, 0.48f, 0.1f, 1f));
                    faceMat.SetFloat("_EmPower", 0f);
                    Log.Info("Invoker new-skin using separated geometry jewel/face glow");

                    return new[] { baseMat, gemMat, faceMat };
                }

                Log.Info("Invoker new-skin using authored albedo texture");
                return new[] { baseMat };
            }

            return CreateSolidHopooMaterials(smr.sharedMaterials);
        }

        /// <summary>
        /// Copies "matHenry" through MakeUnique when the bundle provides it. Otherwise it builds a
        /// new material on the hotpoo shader, then on HGStandard, then on Unity's Standard shader.
        /// Every result gets cutoff 0 and has DITHER disabled; glow sets emission to the colour at
        /// power 1.2, otherwise black at 0.
        /// </summary>
        private static Material CreateHopooMaterial(string name, Color color, Texture mainTex, bool glow)
        {
            Material template = null;
            if (CharacterBase<HenrySurvivor>.instance != null && CharacterBase<HenrySurvivor>.instance.assetBundle)
            {
                template = Modules.Materials.LoadMaterial(CharacterBase<HenrySurvivor>.instance.assetBundle, "matHenry");
            }

            Shader hg = Modules.Materials.hotpoo ? Modules.Materials.hotpoo : LegacyResourcesAPI.Load<Shader>("Shaders/Deferred/HGStandard");

            Material mat;
            if (template)
            {
                mat = Modules.Materials.MakeUnique(template);
            }
            else
            {
                mat = hg ? new Material(hg) : new Material(Shader.Find("Standard"));
            }

            mat.name = name;
            mat.SetColor("_Color", color);
            mat.SetColor("_MainColor", color);
            mat.color = color;
            mat.SetTexture("_MainTex", mainTex ? mainTex : Texture2D.whiteTexture);
            mat.SetTexture("_EmTex", null);
            mat.SetFloat("_SpecularStrength", 0.12f);
            mat.SetFloat("_Cutoff", 0f);
            mat.DisableKeyword("DITHER");
            if (glow)
            {
                mat.SetColor("_EmColor", color);
                mat.SetFloat("_EmPower", 1.2f);
            }
            else
            {
                mat.SetColor("_EmColor", Color.black);
                mat.SetFloat("_EmPower", 0f);
            }

            return mat;
        }

        /// <summary>
        /// Makes one material per existing slot, or five when there are none, named matInvokerSlot0
        /// onward. For example, existing ["Cloak", "BodyTrim", "Glow"] gives colours 0, 1 and 4,
        /// and only the third slot emits.
        /// </summary>
        private static Material[] CreateSolidHopooMaterials(Material[] existing)
        {
            int count = existing != null && existing.Length > 0 ? existing.Length : SlotColors.Length;
            Material[] result = new Material[count];

            Material template = null;
            if (CharacterBase<HenrySurvivor>.instance != null && CharacterBase<HenrySurvivor>.instance.assetBundle)
            {
                template = Modules.Materials.LoadMaterial(CharacterBase<HenrySurvivor>.instance.assetBundle, "matHenry");
            }

            Shader hg = Modules.Materials.hotpoo ? Modules.Materials.hotpoo : LegacyResourcesAPI.Load<Shader>("Shaders/Deferred/HGStandard");

            for (int i = 0; i < count; i++)
            {
                Material mat;
                if (template)
                {
                    mat = Modules.Materials.MakeUnique(template);
                }
                else
                {
                    // With no template and no HG shader, the existing slot material itself is
                    // copied as the base.
                    mat = hg ? new Material(hg) : new Material(existing[i]);
                }

                mat.name = "matInvokerSlot" + i;
                Color c = ColorForExisting(existing, i);
                mat.SetColor("_Color", c);
                mat.SetColor("_MainColor", c);
                mat.color = c;
                mat.SetTexture("_MainTex", Texture2D.whiteTexture);
                mat.SetTexture("_EmTex", null);
                mat.SetFloat("_SpecularStrength", 0.12f);
                mat.SetFloat("_Cutoff", 0f);
                mat.DisableKeyword("DITHER");

                if (NameContains(existing, i, "glow"))
                {
                    mat.SetColor("_EmColor", c);
                    mat.SetFloat("_EmPower", 1.2f);
                }
                else
                {
                    mat.SetColor("_EmColor", Color.black);
                    mat.SetFloat("_EmPower", 0f);
                }

                result[i] = mat;
            }

            return result;
        }

        /// <summary>
        /// The checks run in a fixed order, and the first match wins. A material named "BodyGlow"
        /// takes the body colour because "body" is tested before "glow", while NameContains still
        /// turns on its emission in that colour.
        /// </summary>
        private static Color ColorForExisting(Material[] existing, int index)
        {
            string n = "";
            if (existing != null && index < existing.Length && existing[index])
            {
                n = existing[index].name.ToLowerInvariant();
            }

            if (n.Contains("boot"))
            {
                return SlotColors[2];
            }

            if (n.Contains("cloak"))
            {
                return SlotColors[0];
            }

            if (n.Contains("body") || n.Contains("trim"))
            {
                return SlotColors[1];
            }

            if (n.Contains("glow"))
            {
                return SlotColors[4];
            }

            if (n.Contains("face"))
            {
                return SlotColors[3];
            }

            return SlotColors[index % SlotColors.Length];
        }

        /// <summary>
        /// Null arrays, out-of-range indices and destroyed materials all give false.
        /// </summary>
        private static bool NameContains(Material[] existing, int index, string token)
        {
            return existing != null && index < existing.Length && existing[index] &&
                   existing[index].name.ToLowerInvariant().Contains(token);
        }
    }
}

/*
 * Loads four costume models from JSON files in the plugin's Assets folder and builds each one as a
 * skinned, double-sided mesh under a new root attached to the game's character model. It registers
 * two skins and bakes every named clip once into shared legacy animation clips, with curves for
 * every costume that has that clip. At runtime, Update picks a clip from the character's motor,
 * health, wall-run and flight state, using the shared fields current, lockUntil and flipStart.
 * LateUpdate runs after the clips have been sampled: it swaps eye textures, plays footsteps and
 * overrides the root transform and selected bones. Build must run before any instance's Start,
 * because Start reads the static model data that Build loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using KinematicCharacterController;
using R2API;
using RoR2;
using R2API.Utils;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;

namespace EvriNia
{
    /// <summary>
    /// Sits on the ApprovedSasuke root that Build creates. Update and LateUpdate do nothing
    /// body-driven until a CharacterBody is found, either in a parent or through
    /// CharacterModel.body.
    /// </summary>
    public class SasukeVisual : MonoBehaviour
    {
        /// <summary>
        /// Legacy Animation on the root holding every baked clip, addressed by clip name.
        /// </summary>
        public Animation player;
        /// <summary>
        /// Transforms of the first costume, in the same order as original.bones.
        /// </summary>
        public Transform[] bones;

        public CharacterBody body;
        /// <summary>
        /// Name of the clip last cross-faded, after any CML2_ prefix was added. Update, LateUpdate
        /// and Flip compare against it to decide state.
        /// </summary>
        public string current;
        /// <summary>
        /// Play sets this to Time.time plus hold. Update and Flip refuse to switch clips before
        /// this time, except for landings and the cases Flip allows.
        /// </summary>
        public float lockUntil;
        /// <summary>
        /// Time of the last Flip. The value -10 means no flip is active, so the 0.6 second airborne
        /// flip window is already over from the start.
        /// </summary>
        float flipStart = -10f;
        /// <summary>
        /// Starts true, so the first airborne frame counts as leaving the ground.
        /// </summary>
        bool wasGrounded = true, dead, deathLanded, fastFalling;
        float deathTime;
        /// <summary>
        /// -1 means footstep counting has just restarted. The next computed step is only recorded,
        /// not sounded.
        /// </summary>
        int lastStep = -1;
        public int SprintFootsteps;
        /// <summary>
        /// One transform array per entry of models, each indexed like that model's bones.
        /// </summary>
        Transform[][] costumeBoneSets;
        /// <summary>
        /// Goes from 0 to 1 and scales how far wing bones are pulled toward the flight pose.
        /// </summary>
        float wingBlend;
        Vector3 flightTilt;
        EntityStateMachine flightWeapon;
        float sprintDwell;
        bool sprintTravel;
        /// <summary>
        /// Indices into the awakened model's bones for the names in SprintBodyBones. They are
        /// resolved once, on first use.
        /// </summary>
        int[] sprintBodyIndices;
        ClipData sprintPose;
        ClipData chargedSprintPose;
        public float SprintPoseWeight { get; private set; }
        public float SprintTravelRatio { get; private set; }
        Animator legacyAnimator;
        FootstepHandler footsteps;
        Texture sharingan;
        bool eyesActive;
        /// <summary>
        /// Static and shared by every instance. Build loads them only if original is still null.
        /// </summary>
        static ModelData original, chunin, awakeBlue, awakeBlack;
        static ModelData[] models;
        bool eyeInstancesReady;
        CharacterModel eyeCharacterModel;
        readonly List<SkinnedMeshRenderer> eyeRenderers = new List<SkinnedMeshRenderer>();
        readonly List<Texture> normalEyes = new List<Texture>();
        readonly List<Material> eyeMaterials = new List<Material>();
        /// <summary>
        /// Keyed by texture file name, so costumes that share an image decode it only once.
        /// </summary>
        static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Filled once. Each clip carries curves for every costume that has a clip of that name.
        /// </summary>
        static Dictionary<string, AnimationClip> clips = new Dictionary<string, AnimationClip>();
        /// <summary>
        /// Body bones that the sprint body pose may rotate. UpdateSprintBody rejects the list if
        /// any name resolves to a wing bone or to index 0 or 1.
        /// </summary>
        static readonly string[] SprintBodyBones = new[] {
            "pelvis","storm_00t0_spine","chest","neck","head",
            "storm_00t0_l_clavicle","upper_arm.L","forearm.L","hand.L",
            "storm_00t0_r_clavicle","upper_arm.R","forearm.R","hand.R",
            "thigh.L","shin.L","foot.L","thigh.R","shin.R","foot.R" };

        public bool EyesActive => eyesActive;
        /// <summary>
        /// The Assets folder next to the plugin's own assembly file.
        /// </summary>
        public static string Assets => Path.Combine(Path.GetDirectoryName(HenryPlugin.instance.Info.Location), "Assets");

        /// <summary>
        /// Deserializes one ModelData with DataContractJsonSerializer. A missing file or bad JSON
        /// throws out of Build.
        /// </summary>
        static ModelData ReadModel(string file)
        {
            using (var stream = File.OpenRead(Path.Combine(Assets, file)))
                return (ModelData)new DataContractJsonSerializer(typeof(ModelData)).ReadObject(stream);
        }
        /// <summary>
        /// Reads the first three floats as x, y, z.
        /// </summary>
        public static Vector3 Vec(float[] a) => new Vector3(a[0], a[1], a[2]);
        /// <summary>
        /// Expects the order x, y, z, w, which is the order Unity's Quaternion constructor takes.
        /// </summary>
        public static Quaternion Rot(float[] a) => new Quaternion(a[0], a[1], a[2], a[3]);
        /// <summary>
        /// Returns null when the body, its locator or its model transform is missing. Otherwise it
        /// searches the model, including inactive children.
        /// </summary>
        public static SasukeVisual Find(CharacterBody body)
        {
            if (!body || !body.modelLocator || !body.modelLocator.modelTransform) return null;
            return body.modelLocator.modelTransform.GetComponentInChildren<SasukeVisual>(true);
        }
        /// <summary>
        /// Hides the game model's own renderers and builds all four costumes under a 1.25 scaled
        /// root. Costume 0 is the only one left active. Clips are baked on first use and added to
        /// this instance's Animation.
        /// </summary>
        public static SasukeVisual Build(GameObject model, bool display = false)
        {
            Log.Info("Sasuke model build: " + (model ? model.name : "NULL"));
            // Static load, done only once per process. Later builds reuse the parsed data.
            if (original == null)
            {
                original = ReadModel("Original.json");
                chunin = ReadModel("Chunin.json");
                awakeBlue = ReadModel("AwakenedBlue.json");
                awakeBlack = ReadModel("AwakenedBlack.json");
                models = new[] { original, chunin, awakeBlue, awakeBlack };
            }
            Log.Info("Sasuke parsed bones: " + (original.bones == null ? -1 : original.bones.Length));
            // Runs before the new costume parts exist, so only the model's existing renderers are
            // disabled.
            foreach (var hidden in model.GetComponentsInChildren<Renderer>(true)) hidden.enabled = false;
            var root = new GameObject("ApprovedSasuke");
            root.layer = 0;
            root.transform.SetParent(model.transform, false);
            // ContactPoint multiplies by the same 1.25, so the two values must stay equal.
            root.transform.localScale = Vector3.one * 1.25f;
            if (display) root.AddComponent<SasukeDisplaySkin>();
            var visual = root.AddComponent<SasukeVisual>();
            Log.Info("Sasuke component " + (visual != null));
            visual.bones = new Transform[original.bones.Length];
            visual.player = root.AddComponent<Animation>();
            // Keeps the clips evaluating when the character is off screen.
            visual.player.cullingType = AnimationCullingType.AlwaysAnimate;
            var rendererInfos = new List<CharacterModel.RendererInfo>();
            var costumes = new List<GameObject>();
            var boneSets = new List<Transform[]>();
            foreach (var data in models)
            {
                // These names must match costumeNames in Start and the path prefixes used when
                // baking clips. Otherwise the curves and bone lookups find nothing.
                var costume = new GameObject(data == original ? "OriginalCostume" : data == chunin ? "ChuninCostume"
                    : data == awakeBlue ? "AwakenedBlueCostume" : "AwakenedBlackCostume");
                costume.transform.SetParent(root.transform, false);
                costumes.Add(costume);
                var nodes = new Transform[data.bones.Length];
                // Every node is created before any is parented, so a bone's parent index may point
                // to a bone later in the array.
                for (int i = 0; i < nodes.Length; i++) nodes[i] = new GameObject(data.bones[i].name).transform;
                for (int i = 0; i < nodes.Length; i++)
                {
                    var bone = data.bones[i];
                    // A negative parent index marks a root bone of the costume.
                    nodes[i].SetParent(bone.parent < 0 ? costume.transform : nodes[bone.parent], false);
                    nodes[i].localPosition = Vec(bone.rest.p);
                    nodes[i].localRotation = Rot(bone.rest.q);
                    nodes[i].localScale = Vec(bone.rest.s);
                }
                boneSets.Add(nodes);
                if (data == original) visual.bones = nodes;
                foreach (var meshData in data.meshes)
                {
                    var part = new GameObject(meshData.name) { layer = 0 };
                    part.transform.SetParent(costume.transform, false);
                    var skinned = part.AddComponent<SkinnedMeshRenderer>();
                    var mesh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                    // The arrays are flat. v and n hold 3 floats per vertex, uv holds 2, and bi
                    // and bw hold 4. For example, 300 floats in v make 100 vertices, so uv needs
                    // 200 and bi and bw need 400 each.
                    int count = meshData.v.Length / 3;
                    var vertices = new Vector3[count];
                    var normals = new Vector3[count];
                    var uvs = new Vector2[count];
                    var weights = new BoneWeight[count];
                    for (int i = 0; i < count; i++)
                    {
                        vertices[i] = new Vector3(meshData.v[i * 3], meshData.v[i * 3 + 1], meshData.v[i * 3 + 2]);
                        normals[i] = new Vector3(meshData.n[i * 3], meshData.n[i * 3 + 1], meshData.n[i * 3 + 2]);
                        uvs[i] = new Vector2(meshData.uv[i * 2], meshData.uv[i * 2 + 1]);
                        // Up to four bone influences per vertex, with indices into this costume's
                        // nodes.
                        weights[i] = new BoneWeight
                        {
                            boneIndex0 = meshData.bi[i * 4], boneIndex1 = meshData.bi[i * 4 + 1],
                            boneIndex2 = meshData.bi[i * 4 + 2], boneIndex3 = meshData.bi[i * 4 + 3],
                            weight0 = meshData.bw[i * 4], weight1 = meshData.bw[i * 4 + 1],
                            weight2 = meshData.bw[i * 4 + 2], weight3 = meshData.bw[i * 4 + 3]
                        };
                    }
                    mesh.vertices = vertices;
                    mesh.normals = normals;
                    mesh.uv = uvs;
                    // Both windings, so the surface renders from either side.
                    var flipped = (int[])meshData.tri.Clone();
                    // Swapping the second and third index reverses the winding, so (0,1,2) becomes
                    // (0,2,1).
                    for (int i = 0; i < flipped.Length; i += 3)
                    {
                        int swap = flipped[i + 1];
                        flipped[i + 1] = flipped[i + 2];
                        flipped[i + 2] = swap;
                    }
                    // The reversed copy comes first and the original triangles after it, so the
                    // index count doubles.
                    mesh.triangles = flipped.Concat(meshData.tri).ToArray();
                    mesh.boneWeights = weights;
                    // Taken while the nodes still sit at their rest pose. Each bind pose maps root
                    // space into the bone's space, so the vertex data is treated as root-space
                    // coordinates.
                    mesh.bindposes = nodes.Select(b => b.worldToLocalMatrix * root.transform.localToWorldMatrix).ToArray();
                    // Bounds come from the rest vertices. updateWhenOffscreen then recomputes them
                    // from the bones while the mesh animates.
                    mesh.RecalculateBounds();
                    skinned.sharedMesh = mesh;
                    skinned.bones = nodes;
                    skinned.rootBone = nodes[0];
                    skinned.updateWhenOffscreen = true;
                    // Falls back to Unity's Standard shader when the game's deferred shader cannot
                    // be found.
                    var material = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
                    // A _Cull value of 0 turns face culling off, in addition to the doubled
                    // triangles.
                    if (material.HasProperty("_Cull")) material.SetInt("_Cull", 0);
                    material.color = new Color(meshData.color[0], meshData.color[1], meshData.color[2], 1f);
                    if (material.HasProperty("_Color")) material.SetColor("_Color", material.color);
                    if (material.HasProperty("_SpecularStrength")) material.SetFloat("_SpecularStrength", 0f);
                    if (!string.IsNullOrEmpty(meshData.texture))
                    {
                        if (!textures.TryGetValue(meshData.texture, out var texture))
                        {
                            // The 2x2 size is a placeholder. LoadImage replaces it with the
                            // image's real size.
                            texture = new Texture2D(2, 2);
                            texture.LoadImage(File.ReadAllBytes(Path.Combine(Assets, meshData.texture)));
                            textures[meshData.texture] = texture;
                        }
                        material.mainTexture = texture;
                        // Reuses the diffuse texture as emission at power 0.16, so textured parts
                        // glow faintly when the shader supports it.
                        if (material.HasProperty("_EmTex"))
                        {
                            material.SetTexture("_EmTex", texture);
                            material.SetColor("_EmColor", Color.white);
                            material.SetFloat("_EmPower", .16f);
                        }
                    }
                    skinned.sharedMaterial = material;
                    // Eye meshes are matched by name substring across all four costumes. InitEyes
                    // later rebuilds this list for each instance.
                    if (meshData.name.Contains("eye_l") || meshData.name.Contains("eye_r"))
                    {
                        visual.eyeRenderers.Add(skinned);
                        visual.normalEyes.Add(material.mainTexture);
                    }
                    // Every mesh of every costume goes into one list, costume by costume. The same
                    // list feeds the model's base renderers and both skins.
                    rendererInfos.Add(new CharacterModel.RendererInfo
                    {
                        renderer = skinned,
                        defaultMaterial = material,
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false
                    });
                }
            }
            var characterModel = model.GetComponent<CharacterModel>();
            // Without a CharacterModel, the renderer list is still used for the skins but is not
            // set on the model.
            if (characterModel) characterModel.baseRendererInfos = rendererInfos.ToArray();
            var skinController = model.GetComponent<ModelSkinController>(); if (!skinController) skinController = model.AddComponent<ModelSkinController>();
            var skins = new SkinDef[2];
            // Skin 0 activates only costume 0 and skin 1 only costume 1. Costumes 2 and 3 are
            // listed with shouldActivate false in both skins.
            for (int j = 0; j < 2; j++)
            {
                var skin = Modules.Skins.CreateSkinDef(j == 0 ? "SASUKE_ORIGINAL_SKIN" : "SASUKE_CHUNIN_SKIN",
                    SasukeIcons.Get(j == 0 ? "skin_blue_white" : "skin_chunin_black"), rendererInfos.ToArray(), model, null);
                // Neither skin needs an unlock.
                skin.unlockableDef = null;
                skin.gameObjectActivations = costumes.Select((go, k) =>
                    new SkinDef.GameObjectActivation { gameObject = go, shouldActivate = k == j }).ToArray();
                skins[j] = skin;
            }
            visual.costumeBoneSets = boneSets.ToArray();
            skinController.skins = skins;
            // Costume 0 is the only one active until a skin is applied.
            for (int index = 1; index < costumes.Count; index++) costumes[index].SetActive(false);
            foreach (var skinDef in skins) CML2Setup.FixSkin(skinDef);
            LanguageAPI.Add("SASUKE_ORIGINAL_SKIN", "Original — Blue & White");
            LanguageAPI.Add("SASUKE_CHUNIN_SKIN", "Chunin Exams — Black");
            // Clips are static, so later Builds only add the cached clips to their own Animation.
            if (clips.Count == 0)
            {
                // Takes the union of clip names from the original and awakened-blue models,
                // keeping the first entry of each name. Names ending in _BodyPose are skipped,
                // because UpdateSprintBody samples those from the raw data instead.
                var unique = original.clips.Concat(awakeBlue.clips).Where(x => !x.name.EndsWith("_BodyPose"))
                    .GroupBy(x => x.name).Select(g => g.First());
                foreach (var c in unique)
                {
                    // Looping clips repeat. Others use ClampForever and hold their last frame.
                    var clip = new AnimationClip { legacy = true, frameRate = 30f, wrapMode = c.loop ? WrapMode.Loop : WrapMode.ClampForever };
                    // For each model that has a clip of this name, curves are added under that
                    // costume's path prefix. One clip therefore drives whichever costume is
                    // visible.
                    for (int m = 0; m < 4; m++)
                    {
                        var data = models[m];
                        var source = data.clips.FirstOrDefault(x => x.name == c.name);
                        if (source == null) continue;
                        string prefix = m == 0 ? "OriginalCostume/" : m == 1 ? "ChuninCostume/"
                            : m == 2 ? "AwakenedBlueCostume/" : "AwakenedBlackCostume/";
                        for (int b = 0; b < data.bones.Length; b++)
                        {
                            // The path is built by walking up the parents. A bone b whose parent
                            // is a, with a at the root, becomes OriginalCostume/a/b in the first
                            // model.
                            string path = data.bones[b].name;
                            for (int parent = data.bones[b].parent; parent >= 0; parent = data.bones[parent].parent)
                                path = data.bones[parent].name + "/" + path;
                            path = prefix + path;
                            // Channels 0 to 2 are position, 3 to 6 are rotation and 7 to 9 are
                            // scale. For example, channel 5 maps to localRotation.z.
                            for (int channel = 0; channel < 10; channel++)
                            {
                                string property = channel < 3 ? "localPosition." + "xyz"[channel]
                                    : channel < 7 ? "localRotation." + "xyzw"[channel - 3] : "localScale." + "xyz"[channel - 7];
                                var keys = new Keyframe[source.frames.Length];
                                for (int k = 0; k < keys.Length; k++)
                                {
                                    var pose = source.frames[k].bones[b];
                                    float value = channel < 3 ? pose.p[channel] : channel < 7 ? pose.q[channel - 3] : pose.s[channel - 7];
                                    // Keys are spaced evenly over the duration. With 31 frames and
                                    // a 1 second duration, key 15 lands at 0.5 seconds.
                                    keys[k] = new Keyframe(k * source.duration / (keys.Length - 1), value);
                                }
                                // Only the listed clips get linear tangents. All other clips keep
                                // the default curve smoothing.
                                if (c.name.StartsWith("CML2_") || c.name.StartsWith("LionsBarrage") || c.name == "DemonWind_Throw"
                                    || c.name == "Takeoff" || c.name == "Airborne" || c.name == "Falling" || c.name == "Landing"
                                    || c.name == "DoubleJump_Flip" || c.name.StartsWith("Chidori_") || c.name == "Fireball_AirCast")
                                {
                                    // Linear tangents, so fast actions don't overshoot between samples.
                                    for (int k = 0; k < keys.Length; k++)
                                    {
                                        // Each tangent is the slope to the neighbouring key, and
                                        // the end keys get 0. Values 0 and 1 at times 0 and 1/30
                                        // give a slope of 30.
                                        keys[k].inTangent = k > 0 ? (keys[k].value - keys[k - 1].value) / (keys[k].time - keys[k - 1].time) : 0f;
                                        keys[k].outTangent = k + 1 < keys.Length ? (keys[k + 1].value - keys[k].value) / (keys[k + 1].time - keys[k].time) : 0f;
                                    }
                                }
                                clip.SetCurve(path, typeof(Transform), property, new AnimationCurve(keys));
                            }
                        }
                    }
                    // Flips quaternion key signs where needed, so interpolation between
                    // neighbouring keys takes the short way round.
                    clip.EnsureQuaternionContinuity();
                    clips[c.name] = clip;
                }
            }
            // Loaded on every Build, separately from the texture cache.
            var sharinganTexture = new Texture2D(2, 2);
            sharinganTexture.LoadImage(File.ReadAllBytes(Path.Combine(Assets, "Storm_Sharingan.png")));
            visual.sharingan = sharinganTexture;
            foreach (var entry in clips) visual.player.AddClip(entry.Value, entry.Key);
            // Selection_Idle is the starting clip. Start replays it, or Combat_Idle when a body is
            // found.
            visual.Play("Selection_Idle");
            return visual;
        }
        /// <summary>
        /// Re-resolves each costume's bones by name inside this object's own hierarchy, so the
        /// arrays point at this instance's transforms. It also finds the body and wires foot
        /// transforms into the ChildLocator.
        /// </summary>
        void Start()
        {
            bool cached = costumeBoneSets != null;
            var costumeNames = new[] { "OriginalCostume", "ChuninCostume", "AwakenedBlueCostume", "AwakenedBlackCostume" };
            // Reads the static models, so Build must already have run in this process.
            costumeBoneSets = new Transform[models.Length][];
            for (int i = 0; i < models.Length; i++)
            {
                // First throws if any model bone name is missing from its costume subtree.
                var nodes = transform.Find(costumeNames[i]).GetComponentsInChildren<Transform>(true);
                costumeBoneSets[i] = models[i].bones.Select(b => nodes.First(n => n.name == b.name)).ToArray();
            }
            // Diagnostic logging that only runs when a marker file exists in Assets.
            if (File.Exists(Path.Combine(Assets, "RUN_POLISH_TEST")))
                Log.Info("REV01_INSTANCE_RIG cacheBefore=" + cached + " rigBones=" + string.Join(",", costumeBoneSets.Select(r => r.Length))
                    + " instance=" + GetInstanceID());
            body = GetComponentInParent<CharacterBody>();
            var model = GetComponentInParent<CharacterModel>();
            // The CharacterModel's body takes priority over any CharacterBody found among the
            // parents.
            if (model && model.body) body = model.body;
            player = GetComponent<Animation>();
            // Fallback when bones is empty: every child transform whose name appears in the
            // original model, in hierarchy order, from active children only.
            if (bones == null || bones.Length == 0)
                bones = GetComponentsInChildren<Transform>().Where(t => original.bones.Any(b => b.name == t.name)).ToArray();
            // Restarts the clip from time 0.
            Play(body ? "Combat_Idle" : "Selection_Idle", 1, 0, true);
            legacyAnimator = GetComponentInParent<Animator>();
            footsteps = GetComponentInParent<FootstepHandler>();
            // Adds SasukeFootL and SasukeFootR, so footsteps.Footstep can resolve them by name.
            // Bone returns the first active match, which is the visible costume's foot.
            var locator = GetComponentInParent<ChildLocator>();
            if (locator)
            {
                var pairs = locator.transformPairs.ToList();
                pairs.Add(new ChildLocator.NameTransformPair { name = "SasukeFootL", transform = Bone("foot.L") });
                pairs.Add(new ChildLocator.NameTransformPair { name = "SasukeFootR", transform = Bone("foot.R") });
                locator.transformPairs = pairs.ToArray();
            }
        }
        /// <summary>
        /// Runs once per instance. It rebuilds the eye lists from this object's own renderers and
        /// gives each eye its own material copy, so changing textures here leaves the shared
        /// materials of other instances untouched. It also points the model's matching renderer
        /// infos at the copies.
        /// </summary>
        void InitEyes()
        {
            if (eyeInstancesReady) return;
            eyeInstancesReady = true;
            eyeRenderers.Clear();
            normalEyes.Clear();
            eyeMaterials.Clear();
            var model = GetComponentInParent<CharacterModel>();
            eyeCharacterModel = model;
            foreach (var eye in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!eye.name.Contains("eye_l") && !eye.name.Contains("eye_r")) continue;
                var material = new Material(eye.sharedMaterial) { name = "Sasuke instance eye" };
                eye.sharedMaterial = material;
                eyeMaterials.Add(material);
                eyeRenderers.Add(eye);
                normalEyes.Add(material.mainTexture);
                // Only renderer infos whose renderer is this eye are rewritten.
                if (model)
                    for (int i = 0; i < model.baseRendererInfos.Length; i++)
                        if (model.baseRendererInfos[i].renderer == eye) model.baseRendererInfos[i].defaultMaterial = material;
            }
            var texture = new Texture2D(2, 2);
            texture.LoadImage(File.ReadAllBytes(Path.Combine(Assets, "Storm_Sharingan.png")));
            sharingan = texture;
        }
        /// <summary>
        /// Each frame it reasserts the instance material on every eye and in the model's renderer
        /// infos. It then picks the cursed or normal texture for both the main and emission slots.
        /// </summary>
        void UpdateEyes()
        {
            InitEyes();
            // Active only while the body is alive and carries the curse buff. A missing body or
            // health component reads as inactive.
            eyesActive = body && body.healthComponent && body.healthComponent.alive && body.HasBuff(SasukeKit.curse);
            for (int i = 0; i < eyeRenderers.Count; i++)
            {
                var eye = eyeRenderers[i];
                if (!eye) continue;
                eye.sharedMaterial = eyeMaterials[i];
                if (eyeCharacterModel)
                    for (int r = 0; r < eyeCharacterModel.baseRendererInfos.Length; r++)
                        if (eyeCharacterModel.baseRendererInfos[r].renderer == eye)
                            eyeCharacterModel.baseRendererInfos[r].defaultMaterial = eyeMaterials[i];
                // normalEyes and eyeMaterials are filled in the same order as eyeRenderers, so
                // index i refers to the same eye in all three lists.
                var texture = eyesActive ? sharingan : normalEyes[i];
                eyeMaterials[i].mainTexture = texture;
                if (eyeMaterials[i].HasProperty("_EmTex")) eyeMaterials[i].SetTexture("_EmTex", texture);
            }
        }

        /// <summary>
        /// Unity samples legacy Animation between Update and LateUpdate. Bone and root changes made
        /// here therefore override this frame's clip pose.
        /// </summary>
        void LateUpdate()
        {
            UpdateEyes();
            var curse = GetComponent<SasukeCurseSkin>();
            // SasukeCurseSkin is added the first time it is needed.
            if (!curse) curse = gameObject.AddComponent<SasukeCurseSkin>();
            curse.Refresh(body);
            UpdateFlightWings();
            UpdateSprintBody();
            bool running = current == "Ninja_Run" || current == "CML2_Ninja_Run";
            // Mutes the Animator's animation events while the run clips play and this method
            // produces the footsteps.
            if (legacyAnimator) legacyAnimator.fireEvents = !running;
            if (body && body.healthComponent.alive && running && body.characterMotor.isGrounded && Time.time >= lockUntil)
            {
                // Counts 0.2 second steps of clip time after a 0.067 second offset. A clip time of
                // 0.5 gives floor(0.433 / 0.2) = 2.
                int step = Mathf.FloorToInt((player[current].time - .067f) / .2f);
                if (step != lastStep)
                {
                    // After a reset, the first step change is only recorded. Even steps sound the
                    // left foot and odd steps the right.
                    if (lastStep >= 0 && footsteps)
                    {
                        footsteps.Footstep(step % 2 == 0 ? "SasukeFootL" : "SasukeFootR", null);
                        SprintFootsteps++;
                    }
                    lastStep = step;
                }
            }
            else lastStep = -1;
            // Clears any offset each frame. Flight tilt or wall running may then set the rotation
            // again.
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            if (body && CML2Controller.Flying(body) && !body.characterMotor.isGrounded && current == "CML2_Flight")
            {
                Vector3 lookDir = body.inputBank.aimDirection;
                Vector3 groundRight = Vector3.Cross(Vector3.up, Vector3.ProjectOnPlane(lookDir, Vector3.up).normalized);
                Vector3 input = body.inputBank.moveVector;
                // Tilt in degrees. Pitch is -aim.y * 12 * input strength, and roll is -9 times the
                // sideways input. Looking up with aim.y 0.5 at full input gives -6 pitch, and a
                // full right strafe gives -9 roll.
                Vector3 target = new Vector3(-lookDir.y * 12f * input.magnitude, 0f, -Vector3.Dot(input, groundRight) * 9f);
                // Smoothing that does not depend on frame rate. At dt 0.016 the lerp factor is
                // about 0.092.
                flightTilt = Vector3.Lerp(flightTilt, target, 1f - Mathf.Exp(-Time.deltaTime * 6f));
                transform.localRotation = Quaternion.Euler(flightTilt);
            }
            else flightTilt = Vector3.zero;
            var wall = body ? body.GetComponent<WallRun>() : null;
            if (wall && wall.Running)
            {
                // While wall running, the root faces the travel direction with the wall normal as
                // its up axis.
                transform.rotation = Quaternion.LookRotation(wall.TravelDirection, wall.Normal);
                return;
            }
        }
        /// <summary>
        /// Pulls only the wing bones toward a CML2_Flight pose sampled from the raw data. This
        /// happens while airborne with the controller active, when neither the flight clip nor a
        /// primary clip is already playing.
        /// </summary>
        void UpdateFlightWings()
        {
            bool active = body && body.characterMotor && !body.characterMotor.isGrounded && CML2Controller.Active(body)
                && body.healthComponent.alive && !current.StartsWith("CML2_Primary") && current != "CML2_Flight";
            // Moves at 7 per second, so a full blend in or out takes about 0.14 seconds.
            wingBlend = Mathf.MoveTowards(wingBlend, active ? 1 : 0, Time.deltaTime * 7f);
            if (!active || costumeBoneSets == null) return;
            // Skin 1 uses the black awakened model and costume 3. Any other skin uses the blue one
            // and costume 2.
            var data = body.skinIndex == 1 ? awakeBlack : awakeBlue;
            var nodes = costumeBoneSets[body.skinIndex == 1 ? 3 : 2];
            var flight = data.clips.First(c => c.name == "CML2_Flight");
            // Converts world time into a fractional frame index. With a 2 second duration, 31
            // frames and Time.time 5.5, the result is 1.5 / 2 * 30 = 22.5, blending frames 22 and
            // 23 at 0.5. next wraps to frame 0 after the last frame.
            float sample = Time.time % flight.duration / flight.duration * (flight.frames.Length - 1);
            int frame = Mathf.FloorToInt(sample), next = (frame + 1) % flight.frames.Length;
            for (int i = 0; i < data.bones.Length; i++)
            {
                string n = data.bones[i].name;
                if (!(n.Contains("_warm") || n.Contains("_whand") || n.Contains("_wfinger"))) continue;
                var q = Quaternion.Slerp(Rot(flight.frames[frame].bones[i].q), Rot(flight.frames[next].bones[i].q), sample - frame);
                // Blends from the rotation the clip just set toward the sampled pose by wingBlend.
                nodes[i].localRotation = Quaternion.Slerp(nodes[i].localRotation, q, wingBlend);
            }
        }
        /// <summary>
        /// While flying and airborne in the idle flight or Chidori carry state, it rotates the
        /// listed body bones toward a sprint body pose. Its weight rises only after sustained fast
        /// forward travel.
        /// </summary>
        void UpdateSprintBody()
        {
            if (!body || !body.characterMotor || !body.healthComponent || !body.healthComponent.alive
                || !CML2Controller.Flying(body) || body.characterMotor.isGrounded)
            {
                // Leaving flight resets everything, including the public travel ratio.
                SprintPoseWeight = 0f;
                sprintDwell = 0f;
                sprintTravel = false;
                SprintTravelRatio = 0f;
                return;
            }
            if (!flightWeapon) flightWeapon = EntityStateMachine.FindByCustomName(
                body.gameObject, "Weapon");
            bool charged = flightWeapon && flightWeapon.state is ChidoriCarry
                && current == "CML2_Chidori_AirCarry";
            bool normal = flightWeapon && flightWeapon.state is EntityStates.Idle
                && current == "CML2_Flight";
            // In any other weapon state the weight drops straight to 0. SprintTravelRatio keeps
            // its last value.
            if (!charged && !normal)
            {
                SprintPoseWeight = 0f;
                sprintDwell = 0f;
                sprintTravel = false;
                return;
            }
            var input = body.inputBank;
            Vector3 facing = Vector3.ProjectOnPlane(input.aimDirection, Vector3.up).normalized;
            // When looking nearly straight up or down, the body's facing direction is used
            // instead.
            if (facing.sqrMagnitude < .001f) facing = body.characterDirection.forward;
            float forwardness = Vector3.Dot(input.moveVector, facing);
            // Speed as a fraction of moveSpeed, with the divisor floored at 0.1.
            SprintTravelRatio = body.characterMotor.velocity.magnitude / Mathf.Max(.1f, body.moveSpeed);
            // Travel needs all of these: sprinting, forward input above 0.35, velocity along the
            // aim above a quarter of moveSpeed, and a ratio of at least 0.45.
            bool travel = body.isSprinting && forwardness > .35f && Vector3.Dot(
                body.characterMotor.velocity, input.aimDirection.normalized) > body.moveSpeed * .25f
                && SprintTravelRatio >= .45f;
            // Entering travel needs a ratio of at least 0.65 held for 0.1 seconds. Once entered,
            // travel lasts as long as the looser test above holds.
            if (!travel) { sprintTravel=false; sprintDwell=0f; }
            else if (!sprintTravel)
            {
                if (SprintTravelRatio >= .65f) sprintDwell += Time.deltaTime; else sprintDwell = 0f;
                if (sprintDwell >= .1f) sprintTravel = true;
            }
            // The weight rises from 0 to 1 in 0.18 seconds and falls in 0.15 seconds.
            SprintPoseWeight = Mathf.MoveTowards(SprintPoseWeight, sprintTravel ? 1 : 0,
                Time.deltaTime / (sprintTravel ? .18f : .15f));
            if (SprintPoseWeight <= 0 || costumeBoneSets == null) return;
            var data = body.skinIndex == 1 ? awakeBlack : awakeBlue;
            var nodes = costumeBoneSets[body.skinIndex == 1 ? 3 : 2];
            // Resolved on first use, from whichever awakened model the current skin selects. It
            // throws for a missing name (-1), for index 0 or 1, or for any name containing _w.
            if (sprintBodyIndices == null)
            {
                sprintBodyIndices = SprintBodyBones.Select(n => Array.FindIndex(data.bones, b => b.name == n)).ToArray();
                if (sprintBodyIndices.Any(i => i < 2) || sprintBodyIndices.Any(i => data.bones[i].name.Contains("_w")))
                    throw new InvalidDataException("Invalid CML2 body rotation allowlist");
                sprintPose = data.clips.First(c => c.name == "CML2_SprintFlight_BodyPose");
                chargedSprintPose = data.clips.First(c => c.name == "CML2_Chidori_SprintFlight_BodyPose");
            }
            var clip = charged ? chargedSprintPose : sprintPose;
            var flight = data.clips.First(c => c.name == "CML2_Flight");
            // The charged pose runs on world time, while the normal pose follows the flight clip's
            // own time. Both are normalized by the flight clip's duration before sampling.
            float seconds = (charged ? Time.time : player["CML2_Flight"].time);
            float sample = seconds / flight.duration;
            foreach (int bone in sprintBodyIndices) nodes[bone].localRotation = Quaternion.Slerp(
                nodes[bone].localRotation, CML2Revision02BodySampler.SampleRotation(clip, bone, sample), SprintPoseWeight);
        }
        /// <summary>
        /// Cross-fades to a clip, uses the CML2_ variant when the controller is active and that
        /// variant exists, and sets the lock. It does not check lockUntil itself, so callers must
        /// do that.
        /// </summary>
        public void Play(string name, float speed = 1, float hold = 0, bool restart = false)
        {
            if (!name.StartsWith("CML2_") && CML2Controller.Active(body) && player
                && (bool)player["CML2_" + name]) name = "CML2_" + name;
            // Returns without touching state when there is no Animation or no clip of that name.
            if (!player || !(bool)player[name]) return;
            // A timed action is a commitment. Release any wall-flip rotation immediately so
            // nothing can sample the actor's up-axis against animation-owned vertical motion.
            if (hold > 0 && name != "Takeoff" && name != "Landing") CancelFlip();
            // Speed is applied on every call, even when the clip keeps playing.
            player[name].speed = speed;
            if (current != name || restart)
            {
                if (restart) player[name].time = 0;
                // LionsBarrage clips fade in 0.025 seconds and everything else in 0.07 seconds.
                player.CrossFade(name, name.StartsWith("LionsBarrage") ? .025f : .07f);
                current = name;
            }
            // Even with hold 0 this runs, which moves lockUntil to now and ends any earlier lock.
            lockUntil = Time.time + hold;
        }
        /// <summary>
        /// Marks death and clears the lock and flip, so Update's death branch can play the next
        /// clip.
        /// </summary>
        public void BeginDeath()
        {
            dead = true;
            lockUntil = 0;
            flipStart = -10f;
            deathLanded = false;
        }
        /// <summary>
        /// Searches the whole subtree on every call and returns the first active transform with
        /// that name, or null.
        /// </summary>
        public UnityEngine.Transform Bone(string name) => GetComponentsInChildren<UnityEngine.Transform>(true).FirstOrDefault(b => b.name == name && b.gameObject.activeInHierarchy);

        /// <summary>
        /// Checks states in priority order: death, wall run, transform opening, flight, touchdown,
        /// flip window, lock, takeoff, airborne, then ground movement. Each branch returns once it
        /// has chosen a clip.
        /// </summary>
        void Update()
        {
            if (!body)
            {
                var model = GetComponentInParent<RoR2.CharacterModel>();
                if (model) body = model.body;
            }
            if (!body) return;
            var motor = body.characterMotor;
            if (!motor) return;
            if (dead || !body.healthComponent.alive)
            {
                if (!dead) BeginDeath();
                // While dead and airborne it plays Falling at half speed. On the first grounded
                // frame it plays Death_Collapse with a 999 second hold.
                if (motor.isGrounded && !deathLanded)
                {
                    deathLanded = true;
                    deathTime = Time.time;
                    Play("Death_Collapse", 1, 999, true);
                }
                else if (!deathLanded) Play("Falling", .5f);
                // After 1.3 seconds the collapse clip is frozen at 1.3 seconds.
                if (deathLanded && Time.time - deathTime > 1.3f)
                {
                    player["Death_Collapse"].time = 1.3f;
                    player["Death_Collapse"].speed = 0;
                }
                return;
            }
            var wall = body.GetComponent<WallRun>();
            if (wall && wall.Running)
            {
                CancelFlip();
                // The run rate is speed / 9.2, clamped to 0.35 to 3.4. A speed of 9.2 plays at
                // rate 1.
                Play("Ninja_Run", Mathf.Clamp(motor.velocity.magnitude / 9.2f, .35f, 3.4f));
                return;
            }
            var cml = body.GetComponent<CML2Controller>();
            if (cml && cml.Opening) { Play("CML2_Transform"); return; }
            if (cml && cml.ActiveFlight && cml.Transformed && !motor.isGrounded)
            {
                // wasGrounded is still true on the first flight frame, so only that frame plays
                // CML2_Takeoff.
                bool startedAirborne = wasGrounded;
                wasGrounded = false;
                CancelFlip();
                if (Time.time < lockUntil) return;
                if (startedAirborne)
                    Play("CML2_Takeoff", 1, .22f, true);
                else
                    Play("CML2_Flight", Mathf.Clamp(.7f + motor.velocity.magnitude / Mathf.Max(1, body.moveSpeed) * .5f, .7f, 1.3f));
                return;
            }
            // Strips the CML2_ prefix, so the state checks below match both variants.
            string clip = current?.StartsWith("CML2_") == true ? current.Substring(5) : current;
            bool grounded = motor.isGrounded;
            bool left = wasGrounded && !grounded;
            bool landed = !wasGrounded & grounded;
            wasGrounded = grounded;
            if (grounded) CancelFlip();
            // A touchdown out of any air clip plays Landing at once, ignoring any lock still
            // running.
            if (landed && clip is "Takeoff" or "Airborne" or "Falling" or "DoubleJump_Flip")
            {
                // Touchdown is a committed visual action, even if a previous wind-up timer
                // has not expired in the same frame. The vertical motor state is authority.
                lockUntil = 0;
                Play("Landing", 1, .2f, true);
                return;
            }
            // Keeps the flip clip for 0.6 seconds while airborne.
            if (!grounded && Time.time - flipStart < .6f) return;
            if (Time.time < lockUntil) return;
            // Only leaving the ground with upward speed above 0.5 counts as a takeoff.
            if (left && motor.velocity.y > .5f)
            {
                Play("Takeoff", 1, .2f, true);
                return;
            }
            if (!grounded)
            {
                float vy = motor.velocity.y;
                // Hysteresis between two configured speeds: falling starts below FallEnter and
                // stops above FallExit.
                if (fastFalling) { if (vy > SasukeTuning.FallExit.Value) fastFalling = false; }
                else if (vy < SasukeTuning.FallEnter.Value) fastFalling = true;
                if (fastFalling)
                    Play("Falling");
                else if (!(vy > .5f && clip == "Takeoff" && player[current].time < .333333f))
                    Play("Airborne");
                return;
            }
            fastFalling = false;
            if (landed)
            {
                Play("Landing", 1, .2f, true);
                return;
            }
            float speed = motor.velocity.magnitude;
            // Above speed 1 the choice is Ninja_Run when sprinting, else Walk. Walk plays at speed
            // / 8, clamped to 0.5 to 2.5.
            string moving = speed > 1 ? body.isSprinting ? "Ninja_Run" : "Walk" : "Combat_Idle";
            Play(moving, moving == "Ninja_Run" ? Mathf.Clamp(speed / 9.2f, .85f, 3.4f)
                : moving == "Walk" ? Mathf.Clamp(speed / 8, .5f, 2.5f) : 1);
        }
        /// <summary>
        /// Ignored during a lock unless the current clip is a takeoff or landing. Otherwise it
        /// stops everything and snaps to DoubleJump_Flip from time 0, with no cross-fade.
        /// </summary>
        public void Flip()
        {
            if (Time.time < lockUntil && current != "Takeoff" && current != "Landing"
                && current != "CML2_Takeoff" && current != "CML2_Landing") return;
            lockUntil = 0;
            flipStart = Time.time;
            player.Stop();
            Play("DoubleJump_Flip", 1, 0, true);
            player.Play(current);
        }
        /// <summary>
        /// Ends the flip window and clears any root rotation or offset.
        /// </summary>
        public void CancelFlip()
        {
            flipStart = -10;
            transform.localRotation = Quaternion.identity;
            transform.localPosition = Vector3.zero;
        }
        /// <summary>
        /// Computes where a bone sits at a given clip time from the raw frames, not the live
        /// transforms. The point is placed around the actor using the horizontal aim direction.
        /// CML2_ clips read the blue awakened model and all others read the original model.
        /// </summary>
        public Vector3 ContactPoint(string clipName, string boneName, float time)
        {
            ModelData data = clipName.StartsWith("CML2_") ? awakeBlue : original;
            ClipData clip = data.clips.First(c => c.name == clipName);
            int boneIndex = Array.FindIndex(data.bones, b => b.name == boneName);
            // The fractional frame index is clamped to the clip. With 31 frames and 1 second, time
            // 0.5 gives 15, and any time past the end gives 30.
            float sample = Mathf.Clamp(time / clip.duration * (clip.frames.Length - 1), 0, clip.frames.Length - 1);
            int frame = Mathf.FloorToInt(sample);
            int next = Mathf.Min(frame + 1, clip.frames.Length - 1);
            float phase = sample - frame;
            Matrix4x4 local = Matrix4x4.identity;
            // Walks from the bone to the root, putting each parent's transform on the left. Bone
            // scale is ignored.
            while (boneIndex >= 0)
            {
                var a = clip.frames[frame].bones[boneIndex];
                var b = clip.frames[next].bones[boneIndex];
                local = Matrix4x4.TRS(Vector3.Lerp(Vec(a.p), Vec(b.p), phase),
                    Quaternion.Slerp(Rot(a.q), Rot(b.q), phase), Vector3.one) * local;
                boneIndex = data.bones[boneIndex].parent;
            }
            var dir = body.inputBank.aimDirection;
            dir.y = 0;
            // Falls back to the body's facing when the aim is nearly vertical.
            if (dir.sqrMagnitude < .01f) dir = body.characterDirection.forward;
            Vector3 point = local.MultiplyPoint3x4(Vector3.zero);
            // The 1.25 matches the root scale set in Build.
            return transform.position + Quaternion.LookRotation(dir.normalized) * point * 1.25f;
        }
    }

}

/*
 * Builds and registers the Deadman Danny survivor when Initialize runs. It binds a jetpack volume
 * setting, registers the jetpack soundbank with R2API and again with the sound engine on game
 * load, loads two asset bundles, and checks that a fixed set of animation clips exists. It then
 * clones the model, adds hose materials, a child locator and hurtboxes, and builds the body
 * prefab, state machines, skills, skins and lobby display. Last, it registers the survivor and a
 * doppelganger master. Initialize throws InvalidOperationException when the main bundle, the
 * model, a required clip, a locator bone or a skin renderer path is missing.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using EvriNia.Modules;
using EvriNia.Modules.Characters;
using UnityEngine;
using Language = EvriNia.Modules.Language;

namespace EvriNia.Survivors.Danny
{
    public sealed class DannySurvivor
    {
        /// <summary>
        /// Every language token here starts with this prefix, so "NAME" becomes "DEV_DANNY_NAME".
        /// The same prefix is passed to Content.CreateSurvivor.
        /// </summary>
        public const string Prefix = "DEV_DANNY_";
        /// <summary>
        /// Holds the clips from the deadmandanny bundle plus any from the jetpack bundle. Both
        /// DannyAnimationRig instances receive this same array.
        /// </summary>
        internal static AnimationClip[] Clips;
        /// <summary>
        /// The body prefab built in Initialize; it stays null until Initialize has reached that
        /// step.
        /// </summary>
        internal static GameObject Body;

        /// <summary>
        /// Order matters here: DannyJetpack.Assets is assigned before the clip merge, the portrait
        /// lookup and ConfigureSkills, which all read it.
        /// </summary>
        public void Initialize()
        {
            // The setting goes under section "Jetpack" with default 0.9, and the
            // AcceptableValueRange keeps it between 0 and 1.
            DannyJetpack.SoundVolume = HenryPlugin.instance.Config.Bind("Jetpack", "JetpackSfxVolume", 0.9f,
                new ConfigDescription("Original jetpack sound gain; also follows the game master and SFX volumes.", new AcceptableValueRange<float>(0f, 1f)));
            // The bank path is resolved next to the plugin DLL, as <plugin
            // folder>/Soundbanks/DannyJetpack.bnk.
            var bankPath = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(HenryPlugin.instance.Info.Location), "Soundbanks",
                "DannyJetpack.bnk");
            // A missing bank only logs a warning, and initialization carries on without it.
            if (System.IO.File.Exists(bankPath))
            {
                var bankId = R2API.SoundAPI.SoundBanks.Add(bankPath);
                Log.Message("DANNY_NATIVE_BANK_REGISTERED: " + bankId);
            }
            else
            {
                Log.Warning("Danny original soundbank missing: " + bankPath);
            }
            // This handler is added even when the bank file was missing. The bank's folder must be
            // added as a base path before LoadBank, because LoadBank is given only the file name.
            // The handler logs the engine result code and the bank id.
            RoR2.RoR2Application.onLoad += () =>
            {
                AkSoundEngine.AddBasePath(System.IO.Path.GetDirectoryName(bankPath));
                var result = AkSoundEngine.LoadBank("DannyJetpack.bnk", out var bankId);
                Log.Message("DANNY_NATIVE_BANK_ENGINE: " + result + ", bank=" + bankId);
            };
            // The jetpack bundle is optional here and is checked for truthiness before its clips
            // are merged, unlike the main bundle below.
            DannyJetpack.Assets = Asset.LoadAssetBundle("dannyjetpack");
            var bundle = Asset.LoadAssetBundle("deadmandanny");
            if (!bundle) throw new InvalidOperationException("Danny bundle not found next to the plugin: AssetBundles/deadmandanny");

            Clips = bundle.LoadAllAssets<AnimationClip>();
            // A Unity object that failed to load tests false, so in that case Clips holds only the
            // main bundle's clips.
            if (DannyJetpack.Assets) Clips = Clips.Concat(DannyJetpack.Assets.LoadAllAssets<AnimationClip>()).ToArray();
            // These subsystems initialize before ConfigureSkills, which reads DannySalvo.Icon and
            // DannyFuel.Icon. DannySlamRecovery receives the plugin's config file.
            DannyOriginalEffects.Initialize();
            DannyRocketProjectile.Initialize();
            DannySalvo.Initialize();
            DannyFuel.Initialize();
            DannyUltimate.Initialize();
            DannySlamRecovery.Initialize(HenryPlugin.instance.Config);
            // Each name must equal a clip's name exactly; the comparison is case-sensitive.
            string[] required =
            {
                "weapon_idle", "weapon_run_n", "weapon_run_s", "weapon_run_e", "weapon_run_w",
                "in_air_loop_apex", "shoot_in_air", "reload_in_air", "dash_air_forward",
                "slide_start", "slide_loop", "slide_getup", "reload_slide",
                "ability_strix_salvo", "shoot_flamethrower_intro",
                "shoot_flamethrower_loop", "shoot_flamethrower_end_knockba"
            };
            // This runs after the merge, so a clip from either bundle satisfies the check. The
            // first missing name aborts initialization.
            foreach (var name in required)
                if (!Clips.Any(c => c.name == name)) throw new InvalidOperationException("Missing Danny clip: " + name);

            var model = bundle.LoadAsset<GameObject>("mdlDanny");
            if (!model) throw new InvalidOperationException("mdlDanny is missing from Danny bundle.");
            // A runtime clone is edited instead of the bundle asset. It is scaled to 0.72 before
            // renderer preparation and locator setup, so the hurtbox offsets below inherit that
            // scale.
            var displayModel = PrefabAPI.InstantiateClone(model, "mdlDannyRuntime", false);
            displayModel.transform.localScale = Vector3.one * 0.72f;
            MelriTro.Runtime.MelriTroelLayout.PrepareRenderers(displayModel);
            ConfigureHose(displayModel);
            ConfigureLocator(displayModel);

            // Uses the jetpack card texture if the lookup returns one, and otherwise the
            // DannyPortrait texture from the main bundle.
            var portrait = DannyJetpack.Assets.LoadAsset<Texture2D>("deadpack_card_psd")
                ?? bundle.LoadAsset<Texture2D>("DannyPortrait");
            Body = Prefabs.CreateBodyPrefab(displayModel, new BodyInfo
            {
                bodyName = "DeadmanDannyBody",
                bodyNameToken = Prefix + "NAME",
                subtitleNameToken = Prefix + "SUBTITLE",
                maxHealth = 130f,
                healthRegen = 1.5f,
                armor = 0f,
                moveSpeed = 7f,
                jumpCount = 1,
                bodyColor = new Color(0.95f, 0.67f, 0.12f),
                characterPortrait = portrait,
                crosshair = Asset.LoadCrosshair("Standard"),
                modelBasePosition = new Vector3(0f, -0.92f, 0f),
                aimOriginPosition = new Vector3(0f, 1.3f, 0f),
                cameraPivotPosition = new Vector3(0f, 0.8f, 0f),
                cameraParamsVerticalOffset = 1.1f,
                cameraParamsDepth = -9f
            });
            // This assigns the flags rather than combining them, so ResistantToAOE is the only
            // flag left on the body.
            Body.GetComponent<CharacterBody>().bodyFlags = CharacterBody.BodyFlags.ResistantToAOE;

            // Each skinned renderer is named by its own object name, which matches the pair
            // ConfigureLocator adds for it. Renderers whose material name contains "glass" get
            // dontHotpoo and ignoreOverlays set.
            var renderers = displayModel.GetComponentsInChildren<SkinnedMeshRenderer>()
                .Select(r => new CustomRendererInfo { childName = r.name, dontHotpoo = IsGlass(r.sharedMaterial), ignoreOverlays = IsGlass(r.sharedMaterial) }).ToArray();
            var characterModel = Prefabs.SetupCharacterModel(Body, renderers);
            // A fresh, empty rule set, so no item displays appear on the model.
            characterModel.itemDisplayRuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            characterModel.itemDisplayRuleSet.name = "idrsDeadmanDanny";

            // The imported Unity AnimationClips own the pose. Remove generic
            // locomotion/look motion so custom weapon timing cannot fight it.
            foreach (var aim in displayModel.GetComponents<AimAnimator>()) GameObject.DestroyImmediate(aim);
            foreach (var footstep in displayModel.GetComponents<FootstepHandler>()) GameObject.DestroyImmediate(footstep);
            // Both the in-game model and the lobby model are driven by this rig from the shared
            // Clips array.
            displayModel.AddComponent<MelriTro.Runtime.DannyAnimationRig>().clips =
                Clips;
            // The driver and jetpack components go on the body prefab, not on the model.
            Body.AddComponent<DannyBodyDriver>();
            Body.AddComponent<DannyJetpack>();

            // Existing machines are cleared first. Body uses GenericCharacterMain and
            // DannyZiplineSpawn, and Weapon runs separately so firing doesn't replace the body
            // state.
            Prefabs.ClearEntityStateMachines(Body);
            Prefabs.AddMainEntityStateMachine(Body, "Body", typeof(EntityStates.GenericCharacterMain), typeof(DannyZiplineSpawn));
            Prefabs.AddEntityStateMachine(Body, "Weapon", null, null, true, true);
            // Sets DannyDeath as the death state. The registrations below cover every state type
            // the body's machines and skills can enter.
            Body.GetComponent<CharacterDeathBehavior>().deathState = new SerializableEntityStateType(typeof(DannyDeath));
            Content.AddEntityState(typeof(DannyDeath));
            Content.AddEntityState(typeof(DannyZiplineSpawn));
            Content.AddEntityState(typeof(DannyUltimateAim));
            Content.AddEntityState(typeof(DannyUltimateWeaponLock));
            Content.AddEntityState(typeof(DannyCloseTheDeal));
            Content.AddEntityState(typeof(DannyFuelChannel));
            Content.AddEntityState(typeof(DannyFuelBurst));
            Content.AddEntityState(typeof(DannySalvoAim));
            Content.AddEntityState(typeof(DannySalvoFire));
            Content.AddEntityState(typeof(DannyShoot));
            Content.AddEntityState(typeof(DannyFire));
            Content.AddEntityState(typeof(DannyReload));
            Content.AddEntityState(typeof(DannyDash));
            Content.AddEntityState(typeof(DannyJetDive));
            Content.AddEntityState(typeof(DannyRocketSlide));
            // The name "Salvo" must match the salvo skill's activationStateMachineName. This gives
            // the salvo its own machine beside Weapon.
            Prefabs.AddEntityStateMachine(Body, "Salvo", null, null, true, true);
            ConfigureSkills(Body, portrait);
            // The skin icon uses deadpack_mm_psd, or the portrait if that lookup returns null. The
            // sprite spans the whole texture with a centered pivot.
            var portraitTexture = DannyJetpack.Assets.LoadAsset<Texture2D>("deadpack_mm_psd") ?? portrait;
            var portraitSprite = Sprite.Create(portraitTexture, new Rect(0, 0, portraitTexture.width, portraitTexture.height), new Vector2(.5f, .5f));
            // The in-game skin uses the renderer infos that SetupCharacterModel produced.
            var mainSkin = CreateDannySkin("DEV_DANNY_DEFAULT_SKIN", portraitSprite, characterModel.baseRendererInfos, displayModel);
            displayModel.AddComponent<ModelSkinController>().skins = new[] { mainSkin };

            // The lobby display is a clone of DannyDisplay with the same 0.72 scale and hose
            // materials. It gets no ChildLocator or hurtboxes.
            var lobby = PrefabAPI.InstantiateClone(bundle.LoadAsset<GameObject>("DannyDisplay"), "DannyDisplayRuntime", false);
            lobby.AddComponent<DannyLobbyVoice>();
            lobby.transform.localScale = Vector3.one * 0.72f;
            MelriTro.Runtime.MelriTroelLayout.PrepareRenderers(lobby);
            ConfigureHose(lobby);
            var lobbyModel = lobby.AddComponent<CharacterModel>();
            // The lobby renderer infos are built by hand. Glass keeps its own material, every
            // other material goes through ConvertDefaultShaderToHopoo, and shadows stay on.
            lobbyModel.baseRendererInfos = lobby.GetComponentsInChildren<SkinnedMeshRenderer>().Select(r => new CharacterModel.RendererInfo
            {
                renderer = r,
                defaultMaterial = IsGlass(r.sharedMaterial) ? r.sharedMaterial : Materials.ConvertDefaultShaderToHopoo(r.sharedMaterial),
                ignoreOverlays = IsGlass(r.sharedMaterial),
                defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
            }).ToArray();
            lobby.AddComponent<MelriTro.Runtime.DannyAnimationRig>().clips =
                Clips;
            var lobbySkin = CreateDannySkin("DEV_DANNY_DISPLAY_SKIN", portraitSprite, lobbyModel.baseRendererInfos, lobby);
            lobby.AddComponent<ModelSkinController>().skins = new[] { lobbySkin };
            // Tokens are added before the survivor is created, which uses the same prefix.
            AddTokens();

            // The survivor color repeats the body's bodyColor.
            Content.CreateSurvivor(Body, lobby, new Color(0.95f, 0.67f, 0.12f), Prefix, null, 101f);
            // Clones a doppelganger master named DeadmanDannyMonsterMaster, passing "Commando" as
            // the source name.
            Prefabs.CloneDopplegangerMaster(Body, "DeadmanDannyMonsterMaster", "Commando");
            Log.Message("DANNY_READY: original hover, charged gun, Strix Salvo, Jettison Fuel and height-scaled dive and Close the Deal registered.");
            // Checks after the game has finished loading, once its catalogs are built.
            RoR2.RoR2Application.onLoad += VerifyCatalog;
        }

        /// <summary>
        /// Looks up the body by the same string given as bodyName in BodyInfo; renaming one without
        /// the other triggers the error log.
        /// </summary>
        static void VerifyCatalog()
        {
            var index = RoR2.BodyCatalog.FindBodyIndex("DeadmanDannyBody");
            if (index == RoR2.BodyIndex.None) Log.Error("Danny body was not added to the game catalog.");
            else Log.Message("DANNY_CATALOG_OK: body index " + index);
        }

        /// <summary>
        /// Walks every skinned renderer, inactive ones included. Each material slot whose name
        /// contains "deadpack_vertcolor", in any letter case, gets an opaque near-black copy; other
        /// slots are kept. The array is written back because sharedMaterials returns a copy, so
        /// editing it alone has no effect.
        /// </summary>
        static void ConfigureHose(GameObject model)
        {
            foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; ++i)
                {
                    var source = materials[i];
                    // Empty slots are skipped, and so are slots without the marker name.
                    if (!source || source.name.IndexOf("deadpack_vertcolor", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // Copying the material leaves the bundle's original untouched for other
                    // renderers that share it.
                    var material = new Material(source);
                    material.name = "DannyHoseOpaqueBlack";
                    // White texture times color 0.025 gives a flat near-black, e.g. a texel of 1.0
                    // renders as 0.025.
                    material.mainTexture = Texture2D.whiteTexture;
                    material.color = new Color(.025f, .025f, .025f, 1f);
                    if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
                    // These set standard-shader opaque mode, blend One/Zero and depth writes on.
                    // Each property is set only if the shader has it, but the alpha keywords are
                    // disabled either way.
                    if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 0f);
                    if (material.HasProperty("_SrcBlend")) material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                    if (material.HasProperty("_DstBlend")) material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
                    if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 1);
                    material.DisableKeyword("_ALPHATEST_ON");
                    material.DisableKeyword("_ALPHABLEND_ON");
                    material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;
                    materials[i] = material;
                }
                renderer.sharedMaterials = materials;
            }
        }

        /// <summary>
        /// Matches "glass" anywhere in the name, in any letter case, so "Visor_Glass" is true. A
        /// null material gives false.
        /// </summary>
        static bool IsGlass(Material material) => material != null && material.name.IndexOf("glass", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Wraps Skins.CreateSkinDef and attaches a SkinDefParams with the same renderer infos.
        /// Every other replacement list is an empty array.
        /// </summary>
        static SkinDef CreateDannySkin(string name, Sprite icon, CharacterModel.RendererInfo[] renderers, GameObject root)
        {
            var skin = Skins.CreateSkinDef(name, icon, renderers, root);
            var parameters = ScriptableObject.CreateInstance<SkinDefParams>();
            parameters.name = name + "_PARAMS";
            parameters.rendererInfos = renderers;
            parameters.gameObjectActivations = Array.Empty<SkinDefParams.GameObjectActivation>();
            parameters.meshReplacements = Array.Empty<SkinDefParams.MeshReplacement>();
            parameters.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>();
            parameters.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>();
            parameters.lightReplacements = Array.Empty<CharacterModel.LightInfo>();
            skin.skinDefParams = parameters;
            // Transform.Find with a plain name searches only direct children. A renderer nested
            // deeper, or hidden by an earlier sibling with the same name, fails the identity check
            // and throws.
            foreach (var info in renderers)
                if (root.transform.Find(info.renderer.name) != info.renderer.transform)
                    throw new InvalidOperationException("Danny skin renderer cannot be resolved: " + info.renderer.name);
            return skin;
        }

        /// <summary>
        /// Builds the ChildLocator: one entry per skinned renderer under its own name, then Muzzle,
        /// Chest, Head, MainHurtbox and HeadHurtbox. Each First call throws
        /// InvalidOperationException if its bone is absent. GetComponentsInChildren skips inactive
        /// transforms here.
        /// </summary>
        static void ConfigureLocator(GameObject model)
        {
            var transforms = model.GetComponentsInChildren<Transform>();
            var pairs = new List<ChildLocator.NameTransformPair>();
            foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>())
                pairs.Add(new ChildLocator.NameTransformPair { name = renderer.name, transform = renderer.transform });

            // Dedicated original muzzle; not a spine proxy.
            var originalMuzzle = transforms.First(t => t.name == "muzzle_fx_attach");
            pairs.Add(new ChildLocator.NameTransformPair { name = "Muzzle", transform = originalMuzzle });
            pairs.Add(new ChildLocator.NameTransformPair { name = "Chest", transform = transforms.First(t => t.name == "spine_2") });
            pairs.Add(new ChildLocator.NameTransformPair { name = "Head", transform = transforms.First(t => t.name == "head") });

            // The trigger capsule sits under the 0.72-scaled model. Its world height is 2.2 × 0.72
            // ≈ 1.58 and its radius 0.45 × 0.72 ≈ 0.32, centered about 1.12 above the model root.
            var hurtbox = new GameObject("MainHurtbox");
            hurtbox.transform.SetParent(model.transform, false);
            hurtbox.transform.localPosition = new Vector3(0f, 1.55f, 0f);
            var collider = hurtbox.AddComponent<CapsuleCollider>();
            collider.height = 2.2f;
            collider.radius = .45f;
            collider.isTrigger = true;
            pairs.Add(new ChildLocator.NameTransformPair { name = "MainHurtbox", transform = hurtbox.transform });

            // Parented to the head bone with local scale 0.01, so the sphere's effective radius is
            // 0.2 × 0.01 times whatever world scale the head bone carries.
            var head = new GameObject("HeadHurtbox");
            head.transform.SetParent(transforms.First(t => t.name == "head"), false);
            head.transform.localScale = Vector3.one * .01f;
            var headCollider = head.AddComponent<SphereCollider>();
            headCollider.radius = .2f;
            headCollider.isTrigger = true;
            pairs.Add(new ChildLocator.NameTransformPair { name = "HeadHurtbox", transform = head.transform });

            // Renderer childName values in the body's renderer infos resolve through these pairs.
            model.AddComponent<ChildLocator>().transformPairs = pairs.ToArray();
        }

        /// <summary>
        /// Resets the generic skills and skill families, sets the passive, then creates the gun,
        /// salvo, fuel and special skills in the primary, secondary, utility and special slots.
        /// </summary>
        static void ConfigureSkills(GameObject body, Texture2D portrait)
        {
            Skills.ClearGenericSkills(body);
            Skills.CreateSkillFamilies(body);
            // The overview sprite exists only when a portrait was found. The passive uses
            // deadpack_flight_psd when available and falls back to that sprite otherwise.
            var overviewIcon = portrait ? Sprite.Create(portrait, new Rect(0, 0, portrait.width, portrait.height), new Vector2(.5f, .5f)) : null;
            var flightTexture = DannyJetpack.Assets ? DannyJetpack.Assets.LoadAsset<Texture2D>("deadpack_flight_psd") : null;
            var passiveIcon = flightTexture ? Sprite.Create(flightTexture, new Rect(0, 0, flightTexture.width, flightTexture.height), new Vector2(.5f, .5f)) : overviewIcon;
            body.GetComponent<SkillLocator>().passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = Prefix + "PASSIVE_NAME",
                skillDescriptionToken = Prefix + "PASSIVE_DESC",
                icon = passiveIcon
            };
            // The primary starts DannyShoot on the Weapon machine and uses the deadpack_gun_psd
            // icon.
            var gun = Skills.CreateSkillDef(new SkillDefInfo("DannyGun", Prefix + "GUN_NAME", Prefix + "GUN_DESC",
                Icon("deadpack_gun_psd"), new SerializableEntityStateType(typeof(DannyShoot)), "Weapon", true));
            Skills.AddPrimarySkills(body, gun);
            // The salvo runs on its own Salvo machine, and its cooldown starts only when the skill
            // ends.
            var salvoSkill = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "DannyStrixSalvo",
                skillNameToken = Prefix + "SALVO_NAME",
                skillDescriptionToken = Prefix + "SALVO_DESC",
                skillIcon = DannySalvo.Icon,
                activationState = new SerializableEntityStateType(typeof(DannySalvoAim)),
                activationStateMachineName = "Salvo",
                interruptPriority = EntityStates.InterruptPriority.Skill,
                baseRechargeInterval = DannySalvoTuning.Cooldown,
                beginSkillCooldownOnSkillEnd = true,
                isCombatSkill = true,
                cancelSprintingOnActivation = false,
                mustKeyPress = true
            });
            Skills.AddSecondarySkills(body, salvoSkill);
            // Fuel shares the Weapon machine with the gun, at PrioritySkill interrupt priority.
            var fuel = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "DannyJettisonFuel",
                skillNameToken = Prefix + "FUEL_NAME",
                skillDescriptionToken = Prefix + "FUEL_DESC",
                skillIcon = DannyFuel.Icon,
                activationState = new SerializableEntityStateType(typeof(DannyFuelChannel)),
                activationStateMachineName = "Weapon",
                interruptPriority = EntityStates.InterruptPriority.PrioritySkill,
                baseRechargeInterval = DannyFuelTuning.Cooldown,
                beginSkillCooldownOnSkillEnd = true,
                isCombatSkill = true,
                cancelSprintingOnActivation = false,
                mustKeyPress = true
            });
            Skills.AddUtilitySkills(body, fuel);
            // The special enters DannyUltimateAim on the Body machine, replacing the body's
            // current state while it runs. It holds one stock.
            var special = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "DannyCloseTheDeal",
                skillNameToken = Prefix + "SPECIAL_NAME",
                skillDescriptionToken = Prefix + "SPECIAL_DESC",
                skillIcon = Icon("deadpack_chimera_psd"),
                activationState = new SerializableEntityStateType(typeof(DannyUltimateAim)),
                activationStateMachineName = "Body",
                interruptPriority = EntityStates.InterruptPriority.PrioritySkill,
                requiredStock = 1,
                stockToConsume = 1,
                baseMaxStock = 1,
                baseRechargeInterval = DannyUltimate.Cooldown,
                beginSkillCooldownOnSkillEnd = true,
                isCombatSkill = true,
                cancelSprintingOnActivation = false,
                mustKeyPress = true
            });
            Skills.AddSpecialSkills(body, special);
            // This loop runs after all four skills are created. It clears both sprint flags and
            // makes KEYWORD_AGILE each skill's only keyword, replacing any keywords set earlier.
            foreach (var skill in new[] { gun, salvoSkill, fuel, special })
            {
                skill.cancelSprintingOnActivation = false;
                skill.canceledFromSprinting = false;
                skill.keywordTokens = new[] { "KEYWORD_AGILE" };
            }
        }

        /// <summary>
        /// Builds a full-texture, center-pivot sprite from a jetpack-bundle texture.
        /// </summary>
        static Sprite Icon(string name)
        {
            var t = DannyJetpack.Assets.LoadAsset<Texture2D>(name);
            return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(.5f, .5f));
        }

        /// <summary>
        /// Descriptions embed tuning values as percentages when this method runs, e.g. a damage
        /// coefficient of 2.5 prints as "250%". Later changes to those values do not update the
        /// text.
        /// </summary>
        static void AddTokens()
        {
            Language.Add(Prefix + "NAME", "Deadman Danny");
            Language.Add(Prefix + "SUBTITLE", "Jetpack Revenant");
            Language.Add(Prefix + "PASSIVE_NAME", "Chimera Mk1");
            // The dive range runs from DiveBaseDamage to DiveBaseDamage plus DiveHeatBonus, each
            // shown times 100.
            Language.Add(Prefix + "PASSIVE_DESC", "<style=cIsUtility>Jetpack:</style> Hold Jump to fly. Release to cool; overheating forces a dive.\n<style=cIsUtility>Dive:</style> Sprint while flying to slam for " + (DannyTuning.DiveBaseDamage*100f) + "% to " + ((DannyTuning.DiveBaseDamage+DannyTuning.DiveHeatBonus)*100f) + "% damage. Heat increases damage; height increases radius.\n<style=cIsUtility>Momentum Slide:</style> After a rocket jump, land while sprinting in your travel direction to slide. Jump to exit.");
            Language.Add(Prefix + "DESCRIPTION", "A mobile explosive survivor. Charge rockets to launch yourself, carry momentum into slides, and combine marking mines with armor-stripping fire.");
            Language.Add(Prefix + "OUTRO_FLAVOR", "..and so he left, still refusing to stay buried.");
            Language.Add(Prefix + "OUTRO_FAILURE", "..and so he vanished into the smoke.");
            Language.Add(Prefix + "DEFAULT_SKIN", "Default");
            Language.Add(Prefix + "FUEL_NAME", "Jettison Fuel");
            Language.Add(Prefix + "FUEL_DESC", "Press to spray flames for up to " + DannyFuelTuning.Duration + "s, dealing <style=cIsDamage>" + (DannyFuelTuning.Dps*100f) + "% damage/s</style> and stripping " + DannyFuelTuning.Armor + " armor. Press again to backblast for " + (DannyFuelTuning.BurstDamage*100f) + "% damage and propel yourself away. Vents heat.");
            Language.Add(Prefix + "SALVO_NAME", "Strix Salvo");
            Language.Add(Prefix + "SALVO_DESC", "Aim and release 3 proximity missiles, each dealing <style=cIsDamage>" + (DannySalvoTuning.Damage*100f) + "% damage</style> and marking enemies. A fully charged rocket consumes the mark for " + (DannySalvoTuning.MarkDamage*100f) + "% bonus damage and a 40% slow.");
            Language.Add(Prefix + "GUN_NAME", "Peacebringer");
            Language.Add(Prefix + "GUN_DESC", "Charge and release an explosive round for <style=cIsDamage>" + (DannyTuning.NormalDamage*100f) + "% to " + (DannyTuning.ChargedDamage*100f) + "% damage</style>. Explosions launch you without self-damage. Full charge uses 2 rounds. Reloads when empty or after 2 seconds without firing.");
            Language.Add(Prefix + "RELOAD_NAME", "Reload");
            Language.Add(Prefix + "RELOAD_DESC", "Refill the " + DannyTuning.MagazineSize + "-round magazine. Empty magazines automatically reload.");
            Language.Add(Prefix + "DASH_NAME", "Jetpack Dash");
            Language.Add(Prefix + "DASH_DESC", "Boost in your movement direction. Does not grant invulnerability. Prototype test action.");
            Language.Add(Prefix + "SPECIAL_NAME", "Close the Deal");
            // The bonus prints as (Bonus − 1) × 100, so a multiplier of 1.5 reads "50%".
            Language.Add(Prefix + "SPECIAL_DESC", "Hold to aim; release to grab up to " + DannyUltimate.Capacity + " enemies, prioritizing large targets. Rise and slam for <style=cIsDamage>" + (DannyUltimate.Damage*100f) + "% damage</style>, plus " + ((DannyUltimate.Bonus - 1f)*100f) + "% against targets below half health. <style=cIsDamage>Execute below 30% health</style>. Bounce away; Jump or land to recover.");
        }
    }
}

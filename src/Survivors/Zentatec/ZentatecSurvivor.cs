/*
 * Builds a new playable survivor by cloning an already registered body prefab and its
 * select-screen display, then swapping the body mesh and material for an avatar loaded from the
 * bundle. Init runs the steps in a fixed order: it checks the source body and the avatar, adds
 * language tokens, clones and re-skins the body, builds a single default skin, rebuilds the skill
 * slots, attaches the guard and dash components and registers the body. It then builds the display
 * and finally creates the survivor and its AI master. The static prefab and skill-def fields are
 * written only by Init and its helpers, so an early return leaves any later ones unset.
 */
using EntityStates;
using EvriNia.Modules;
using EvriNia.Modules.Characters;
using EvriNia.Survivors.Henry;
using EvriNia.Survivors.Henry.Components;
using R2API;
using RoR2;
using RoR2.Skills;
using System.Collections.Generic;
using UnityEngine;

namespace EvriNia.Survivors.Zentatec
{
    // Zentatec is built on a clone of the dalvanix body (reusing its guard,
    // dash and domain), with the zenronix avatar mesh swapped in.
    public static class ZentatecSurvivor
    {
        public const string BodyName = "ZentatecBody";
        public const string MasterName = "ZentatecMonsterMaster";
        public const string DisplayName = "ZentatecDisplay";

        public const string AvatarName = "zenronix";

        /// <summary>
        /// Passed to CreateSurvivor; every token added in AddTokens starts with this prefix.
        /// </summary>
        public const string PREFIX = "DALVANIX_ZENTATEC_";

        // Punch combo cooldown (seconds).
        public const float ComboCooldown = 1.6f;

        // Body prefab for the registered survivor.
        public static GameObject bodyPrefab;
        /// <summary>
        /// Assigned in InitDisplay. It stays null when the source has no display prefab, and
        /// CreateSurvivor then receives that null.
        /// </summary>
        public static GameObject displayPrefab;
        /// <summary>
        /// Assigned in InitSkills and set there to four steps.
        /// </summary>
        public static SteppedSkillDef punchSkillDef;

        /// <summary>
        /// Language code used for the third text in Add.
        /// </summary>
        private const string KO = "ko";

        /// <summary>
        /// Needs the source survivor's instance and body prefab to already exist. If either one or
        /// the avatar asset is missing, Init logs and returns before cloning anything.
        /// </summary>
        public static void Init()
        {
            HenrySurvivor r6 = CharacterBase<HenrySurvivor>.instance;
            if (r6 == null || !r6.bodyPrefab)
            {
                Log.Error("[Zentatec] dalvanix 본체가 없어서 zenronix 를 만들 수 없음");
                return;
            }

            // Load the avatar mesh/material from the bundle.
            if (!R6AllyAppearance.TryGet(AvatarName, out Mesh mesh, out Material mat))
            {
                Log.Error("[Zentatec] 번들에 meshAllyR_zenronix / matAlly_zenronix 가 없음");
                return;
            }

            // Tokens are added before the clone, so they are registered even if a later check
            // returns early.
            AddTokens();

            // Based on the R6 body.
            bodyPrefab = PrefabAPI.InstantiateClone(r6.bodyPrefab, BodyName, true);

            // Zentatec keeps dalvanix's full built character, so the R6 ally
            // re-skin would immediately undo the avatar - remove it.
            R6AllyAppearance ally = bodyPrefab.GetComponent<R6AllyAppearance>();
            if (ally)
            {
                // DestroyImmediate removes the component at once, so it is gone before this prefab
                // is registered and copied from. Destroy would only take effect at the end of the
                // frame.
                Object.DestroyImmediate(ally);
            }

            CharacterBody body = bodyPrefab.GetComponent<CharacterBody>();
            body.baseNameToken = "DALVANIX_ZENTATEC_NAME";
            body.subtitleNameToken = "DALVANIX_ZENTATEC_SUBTITLE";
            // The same color is later passed to CreateSurvivor.
            body.bodyColor = new Color(0.85f, 0.25f, 0.2f);

            ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
            // A missing ModelLocator and a missing model transform both end up as null here and
            // are caught by the check below.
            Transform model = modelLocator ? modelLocator.modelTransform : null;
            if (!model)
            {
                Log.Error("[Zentatec] 복제한 본체에 모델이 없음");
                return;
            }

            CharacterModel characterModel = model.GetComponent<CharacterModel>();
            SkinnedMeshRenderer bodyRenderer = FindBodyRenderer(model);
            // The original mesh is saved before the swap so InitDisplay can recognise display
            // renderers that still use it. It is null when no body renderer was found.
            Mesh r6Mesh = bodyRenderer ? bodyRenderer.sharedMesh : null;

            // Swap the avatar onto the body mesh.
            if (bodyRenderer)
            {
                bodyRenderer.sharedMesh = mesh;
                bodyRenderer.sharedMaterial = mat;
            }
            if (characterModel && characterModel.baseRendererInfos != null)
            {
                for (int i = 0; i < characterModel.baseRendererInfos.Length; i++)
                {
                    // Only the entry that points at the swapped renderer gets the avatar material;
                    // the other renderer entries keep their own defaults.
                    if (characterModel.baseRendererInfos[i].renderer == bodyRenderer)
                    {
                        characterModel.baseRendererInfos[i].defaultMaterial = mat;
                    }
                }
            }

            ModelSkinController controller = model.GetComponent<ModelSkinController>();
            SkinDef defaultSkin = null;
            // Without both a skin controller and a CharacterModel no skin is built, and the
            // controller, if present, keeps the skins it was cloned with.
            if (controller && characterModel)
            {
                // This runs after the renderer-info loop, so the infos passed in already hold the
                // avatar material.
                defaultSkin = Modules.Skins.CreateSkinDef(
                    "DALVANIX_ZENTATEC_DEFAULT_SKIN_NAME",
                    r6.assetBundle.LoadAsset<Sprite>("texMainSkin"),
                    characterModel.baseRendererInfos,
                    model.gameObject,
                    null);
                if (bodyRenderer)
                {
                    // Records the avatar mesh as the body renderer's replacement, so applying this
                    // skin sets the same mesh that was swapped in above.
                    defaultSkin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                        new SkinDef.MeshReplacement { renderer = bodyRenderer, mesh = mesh }
                    };
                }
                // Replaces the whole cloned skin list, leaving exactly one skin.
                controller.skins = new SkinDef[] { defaultSkin };
            }

            // Skills: his own primary (punch combo), everything else R6's.
            InitSkills(r6);

            // Guard key.
            ZentatecGuardKey.InitConfig();
            // The entity state is registered before the component that uses it is added to the
            // prefab.
            Modules.Content.AddEntityState(typeof(ZentatecGuardState));
            bodyPrefab.AddComponent<ZentatecGuardKey>();

            // Dash on the equipment key replaces the equipment itself.
            ZentatecNoEquipment.Init();
            Modules.Content.AddEntityState(typeof(ZentatecFrontDashState));
            Modules.Content.AddEntityState(typeof(ZentatecSideDashState));
            bodyPrefab.AddComponent<ZentatecQDash>();

            // The body is registered before the display is built and before CreateSurvivor, both
            // of which take this prefab.
            Modules.Content.AddCharacterBodyPrefab(bodyPrefab);

            InitDisplay(r6, r6Mesh, mesh, mat, characterModel);

            // Register the survivor (after the body prefab is set up).
            Modules.Content.CreateSurvivor(bodyPrefab, displayPrefab, body.bodyColor, PREFIX,
                HenryUnlockables.zentatecUnlockableDef, 101f);
            // Runs last, after the survivor entry exists, using the fully set-up body prefab.
            Prefabs.CloneDopplegangerMaster(bodyPrefab, MasterName, "Merc");

            Log.Info("[Zentatec] zenronix 서바이버 생성 완료");
        }

        /// <summary>
        /// Prefers the SkinnedMeshRenderer on the child that the ChildLocator names "Model". If
        /// there is no locator, no such child or no renderer on it, it falls back to the first
        /// SkinnedMeshRenderer under the model, inactive ones included. It returns null only if
        /// neither is found.
        /// </summary>
        private static SkinnedMeshRenderer FindBodyRenderer(Transform model)
        {
            ChildLocator locator = model.GetComponent<ChildLocator>();
            Transform bodyTransform = locator ? locator.FindChild("Model") : null;
            SkinnedMeshRenderer renderer = bodyTransform ? bodyTransform.GetComponent<SkinnedMeshRenderer>() : null;
            return renderer ? renderer : model.GetComponentInChildren<SkinnedMeshRenderer>(true);
        }

        private static void InitSkills(HenrySurvivor r6)
        {
            // Read from the source body rather than the clone, because the clone's slots are
            // rebuilt below and the borrowed dash and domain defs are looked up in the source's
            // families.
            SkillLocator skillLocator = r6.bodyPrefab.GetComponent<SkillLocator>();

            Skills.ClearGenericSkills(bodyPrefab);

            // Primary: 4-hit punch combo.
            Modules.Content.AddEntityState(typeof(ZentatecPunchCombo));

            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Primary);
            // With requiredStock 1 and stockToConsume 0, activating needs one charge but does not
            // spend it. baseRechargeInterval is set to ComboCooldown (1.6 s).
            punchSkillDef = Skills.CreateSkillDef<SteppedSkillDef>(new SkillDefInfo
            {
                skillName = "ZentatecPunchCombo",
                skillNameToken = "DALVANIX_ZENTATEC_PRIMARY_PUNCH_NAME",
                skillDescriptionToken = "DALVANIX_ZENTATEC_PRIMARY_PUNCH_DESCRIPTION",
                skillIcon = r6.assetBundle.LoadAsset<Sprite>("texR6PunchIcon"),
                activationState = new SerializableEntityStateType(typeof(ZentatecPunchCombo)),
                activationStateMachineName = "Weapon",
                interruptPriority = InterruptPriority.Any,
                baseRechargeInterval = ComboCooldown,
                baseMaxStock = 1,
                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 0,
                resetCooldownTimerOnUse = false,
                fullRestockOnAssign = true,
                dontAllowPastMaxStocks = false,
                mustKeyPress = false,
                beginSkillCooldownOnSkillEnd = false,
                isCombatSkill = true,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = true,
                forceSprintDuringState = false
            });
            // Four steps match the 4-hit combo. The 1.0 s grace is how long the next step stays
            // available after a hit before the step index starts over.
            punchSkillDef.stepCount = 4;
            punchSkillDef.stepGraceDuration = 1.0f;
            Skills.AddPrimarySkills(bodyPrefab, punchSkillDef);

            // Secondary: R6 guard.
            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Secondary);
            // If the guard def is missing, the secondary slot is still created but no skill is
            // added to it.
            if (HenrySurvivor.guardSkillDef)
            {
                Skills.AddSecondarySkills(bodyPrefab, HenrySurvivor.guardSkillDef);
            }

            // Utility: borrowed R6 dash.
            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Utility);
            // Looked up by the exact skillName among the source's utility variants. A null result
            // leaves this slot without a skill.
            SkillDef dashSkill = FindSkill(skillLocator ? skillLocator.utility : null, "R6Dash");
            if (dashSkill)
            {
                Skills.AddUtilitySkills(bodyPrefab, dashSkill);
            }

            // Special: borrowed R6 domain.
            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Special);
            SkillDef domainSkill = FindSkill(skillLocator ? skillLocator.special : null, "R6Domain");
            if (domainSkill)
            {
                Skills.AddSpecialSkills(bodyPrefab, domainSkill);
            }

            // Zentatec is a regular character: no bomb-jump passive.
            bodyPrefab.GetComponent<SkillLocator>().passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = false
            };
        }

        /// <summary>
        /// Returns the first variant whose skillDef.skillName matches exactly. A null slot or
        /// family returns null without logging, while a family with no match logs a warning first.
        /// </summary>
        private static SkillDef FindSkill(GenericSkill slot, string skillName)
        {
            if (!slot || !slot.skillFamily)
            {
                return null;
            }
            foreach (SkillFamily.Variant variant in slot.skillFamily.variants)
            {
                if (variant.skillDef && variant.skillDef.skillName == skillName)
                {
                    return variant.skillDef;
                }
            }
            Log.Warning("[Zentatec] 임시 스킬을 못 찾음: " + skillName);
            return null;
        }

        private static void InitDisplay(HenrySurvivor r6, Mesh r6Mesh, Mesh mesh, Material mat,
            CharacterModel bodyModel)
        {
            if (!r6.displayPrefab)
            {
                Log.Warning("[Zentatec] dalvanix 선택 화면 모델이 없음");
                return;
            }

            // The third argument false skips network registration for this clone, unlike the body
            // clone above.
            displayPrefab = PrefabAPI.InstantiateClone(r6.displayPrefab, DisplayName, false);

            // Swap any body renderer still using the R6 mesh - other renderers
            // keep their own meshes.
            foreach (SkinnedMeshRenderer renderer in displayPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // A renderer is skipped only when the original mesh is known, the renderer uses a
                // different mesh and its object is not named "Model". If r6Mesh is null, every
                // skinned renderer in the display is swapped.
                if (r6Mesh && renderer.sharedMesh != r6Mesh && renderer.gameObject.name != "Model")
                {
                    continue;
                }
                renderer.sharedMesh = mesh;
                renderer.sharedMaterial = mat;
            }

            // Copy the body's renderer infos onto the display's renderers, matched by name.
            CharacterModel displayModel = displayPrefab.GetComponent<CharacterModel>();
            if (displayModel && bodyModel && bodyModel.baseRendererInfos != null)
            {
                // Keyed by GameObject name, and the first renderer found keeps a name when several
                // share it.
                Dictionary<string, Renderer> lookup = new Dictionary<string, Renderer>();
                foreach (Renderer renderer in displayPrefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (!lookup.ContainsKey(renderer.gameObject.name))
                    {
                        lookup[renderer.gameObject.name] = renderer;
                    }
                }
                List<CharacterModel.RendererInfo> infos = new List<CharacterModel.RendererInfo>();
                foreach (CharacterModel.RendererInfo info in bodyModel.baseRendererInfos)
                {
                    // Body entries with no same-named display renderer are dropped, so the display
                    // can end up with fewer renderer infos than the body.
                    if (info.renderer && lookup.TryGetValue(info.renderer.gameObject.name, out Renderer found))
                    {
                        CharacterModel.RendererInfo copy = info;
                        copy.renderer = found;
                        infos.Add(copy);
                    }
                }
                displayModel.baseRendererInfos = infos.ToArray();
            }

            // Clear the R6 skin set carried by the display prefab.
            ModelSkinController displayController = displayPrefab.GetComponentInChildren<ModelSkinController>(true);
            if (displayController)
            {
                // An empty array rather than null, so the controller has no R6 skins to apply.
                displayController.skins = new SkinDef[0];
            }

            // The select screen must spawn Zentatec, not R6.
            CharacterSelectSurvivorPreviewDisplayController previewController =
                displayPrefab.GetComponent<CharacterSelectSurvivorPreviewDisplayController>();
            if (previewController)
            {
                // Points the preview at the new body so the select screen spawns it.
                previewController.bodyPrefab = bodyPrefab;
            }
        }

        // Language helpers - en + ko.
        private static void Add(string token, string en, string ko)
        {
            // English text is registered both with no language and under "en"; the Korean text is
            // registered only under KO.
            Modules.Language.Add(token, en);
            Modules.Language.Add(token, en, "en");
            Modules.Language.Add(token, ko, KO);
        }

        private static void AddTokens()
        {
            // Uses the platform line separator, so line breaks in the description follow the OS
            // the game runs on.
            string nl = System.Environment.NewLine;

            // The avatar name is used unchanged as the display name in both languages.
            Add("DALVANIX_ZENTATEC_NAME", AvatarName, AvatarName);
            Add("DALVANIX_ZENTATEC_SUBTITLE", "Roblox R6", "로블록스 R6");

            Add("DALVANIX_ZENTATEC_DESCRIPTION",
                "zenronix is a brawler found sleeping on the moon." + nl + nl
                + "< ! > Primary is a 4-hit punch combo. After the 4th hit it goes on a short cooldown." + nl
                + "< ! > Hold F to guard. Guard right as you get hit to parry." + nl
                + "< ! > Cannot use equipment. The equipment key (Q) dashes instead: forward slides in and punches (6s), sideways/back quick-steps (2s)." + nl
                + "< ! > Other skills are temporary for now.",
                "zenronix 는 달에서 잠들어 있다가 깨어난 격투가입니다." + nl + nl
                + "< ! > 좌클릭은 4타 주먹 콤보. 4타를 치면 잠깐 쿨타임이 돕니다." + nl
                + "< ! > F 키를 누르고 있으면 가드. 맞기 직전에 올리면 패링." + nl
                + "< ! > 장비를 사용할 수 없습니다. 대신 장비 키(Q)는 대시: 앞(또는 제자리)은 미끄러지며 펀치(6초), 옆/뒤는 퀵스텝(2초)." + nl
                + "< ! > 나머지 스킬은 아직 임시입니다.");
            Add("DALVANIX_ZENTATEC_LORE",
                "It was lying near the escape ship. Nobody knows how long.",
                "구출선 근처에 누워 있었다. 얼마나 오래였는지는 아무도 모른다.");
            Add("DALVANIX_ZENTATEC_OUTRO_FLAVOR",
                "..and so it left, wide awake.",
                "..그렇게 그는 떠났다. 완전히 깨어난 채로.");
            Add("DALVANIX_ZENTATEC_OUTRO_FAILURE",
                "..and so it fell asleep again.",
                "..그렇게 그는 다시 잠들었다.");

            Add("DALVANIX_ZENTATEC_DEFAULT_SKIN_NAME", "Default", "기본");
            Add("DALVANIX_ZENTATEC_PRIMARY_PUNCH_NAME", "Punch Combo", "주먹 콤보");
            // The jab and straight figures are fixed literals (100 and 250, shown as "100%" and
            // "250%"). The cooldown comes from ComboCooldown with format "0.#", so 1.6 shows as
            // "1.6s" and a value of 2 would show as "2s".
            Add("DALVANIX_ZENTATEC_PRIMARY_PUNCH_DESCRIPTION",
                string.Format("Jab for <style=cIsDamage>{0:0}% damage</style> three times, then lunge with a straight for " +
                              "<style=cIsDamage>{1:0}% damage</style>. ", 100f, 250f) +
                string.Format("After the 4th hit, wait <style=cIsUtility>{0:0.#}s</style>.", ComboCooldown),
                string.Format("<style=cIsDamage>피해 {0:0}%</style>로 3번 잽을 친 뒤, 앞으로 뛰어들며 스트레이트로 " +
                              "<style=cIsDamage>피해 {1:0}%</style>. ", 100f, 250f) +
                string.Format("4타 뒤 <style=cIsUtility>{0:0.#}초</style> 쿨타임.", ComboCooldown));
        }
    }
}

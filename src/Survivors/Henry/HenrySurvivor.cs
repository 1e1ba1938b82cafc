using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using EntityStates;
using RoR2;
using RoR2.Skills;
using EvriNia.Modules;
using EvriNia.Modules.Characters;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using static EvriNia.Modules.Skills;
using EvriNia.Survivors.Henry.Achievements;
using EvriNia.Survivors.Henry.Components;
using R2API;

namespace EvriNia.Survivors.Henry
{
    public class HenrySurvivor : SurvivorBase<HenrySurvivor>
    {
        //used when registering your survivor's language tokens
        public const string HENRY_PREFIX = "DALVANIX_HENRY_";

        //Defines the SkillDef for the Classic Sword, needed for the R6Punch overriding system
        public static SteppedSkillDef classicSwordSkillDef;

        public static SkillDef guardSkillDef;

        //used to load the assetbundle for this character. must be unique
        public override string assetBundleName => "r6avatarbundle";

        //the name of the prefab we will create. conventionally ending in "Body". must be unique
        public override string bodyName => "R6AvatarBody";

        //name of the ai master for vengeance and goobo. must be unique
        public override string masterName => "R6AvatarMonsterMaster";

        //the names of the prefabs you set up in unity that we will use to build your character
        public override string modelPrefabName => "mdlR6";
        public override string displayPrefabName => "R6Display";

        //the key you will use to identify this  in the R2API asset store
        public override string survivorTokenPrefix => HENRY_PREFIX;
        
        public override BodyInfo bodyInfo => new BodyInfo
        {
            bodyName = bodyName,
            bodyNameToken = HENRY_PREFIX + "NAME",
            subtitleNameToken = HENRY_PREFIX + "SUBTITLE",

            characterPortrait = assetBundle.LoadAsset<Texture>("texR6Icon"),
            bodyColor = Color.white,
            sortPosition = 100,
            crosshair = Asset.LoadCrosshair("Standard"),

            podPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/SurvivorPod"),

            maxHealth = 110f,
            healthRegen = 1.5f,
            armor = 0f,

            jumpCount = 1
        };

        public override CustomRendererInfo[] customRendererInfos => new CustomRendererInfo[]
        {
            new CustomRendererInfo
            {
                childName = "Model",
                material = Materials.LoadMaterial(assetBundle, "matR6Avatar"),
            },
            new CustomRendererInfo
            {
                childName = "GearRifle",
                material = Materials.LoadMaterial(assetBundle, "matR6Gears"),
            },
            new CustomRendererInfo
            {
                childName = "GearPistol",
                material = Materials.LoadMaterial(assetBundle, "matR6Gears"),
            },
            new CustomRendererInfo
            {
                childName = "GearSlingshot",
                material = Materials.LoadMaterial(assetBundle, "matR6Gears"),
            },
            new CustomRendererInfo
            {
                childName = "GearShotgun",
                material = Materials.LoadMaterial(assetBundle, "matR6Gears"),
            },
            new CustomRendererInfo
            {
                childName = "GearBomb",
                material = Materials.LoadMaterial(assetBundle, "matR6Gears"),
            },
            new CustomRendererInfo
            {
                childName = "GearSword",
                material = Materials.LoadMaterial(assetBundle, "matR6Gears"),
            },
        };

        public override UnlockableDef characterUnlockableDef => HenryUnlockables.characterUnlockableDef;

        public override ItemDisplaysBase itemDisplays => null;
 
        //set in base classes
        public override AssetBundle assetBundle { get ; protected set; }

        public override GameObject bodyPrefab { get ; protected set; }
        public override CharacterBody prefabCharacterBody { get; protected set; }
        public override GameObject characterModelObject { get; protected set; }
        public override CharacterModel prefabCharacterModel { get; protected set; }
        public override GameObject displayPrefab { get; protected set; }

        public override void Initialize()
        {
            base.Initialize();
        }

        public override void InitializeCharacter()
        {           
            //need the character unlockable before you initialize the survivordef
            HenryUnlockables.Init();           

            base.InitializeCharacter();

            HenryConfig.Init();
            R6Progress.Init();
            R6FirstPerson.InitConfig();
            R6VRHand.InitConfig();
            if (Chainloader.PluginInfos.ContainsKey("com.DrBibop.VRAPI"))
            {
                R6VRCompat.Init();
            }
            HenryStates.Init();
            HenryTokens.Init();

            HenryAssets.Init(assetBundle);
            R6ParryFX.Init();
            HenryBuffs.Init(assetBundle);
            R6AllyAppearance.Init(assetBundle);

            R6ClassicSwordItem.Init(assetBundle, characterModelObject);

            InitializeEntityStateMachines();
            InitializeSkills();
            InitializeSkins();
            InitializeCharacterMaster();
            AdditionalBodySetup();

            AddHooks();
        }

        private void AdditionalBodySetup()
        {
            AddHitboxes();

            bodyPrefab.AddComponent<HenryWeaponComponent>();
            bodyPrefab.AddComponent<R6GearController>();
            bodyPrefab.AddComponent<R6ItemOrbit>();
            bodyPrefab.AddComponent<R6FirstPerson>();
            bodyPrefab.AddComponent<R6FallGuard>();
            bodyPrefab.AddComponent<R6BombFlip>();
            bodyPrefab.AddComponent<R6Reassemble>();
            bodyPrefab.AddComponent<R6AllyAppearance>();
            bodyPrefab.AddComponent<R6Guard>();
            bodyPrefab.AddComponent<R6PipeHolder>();
            bodyPrefab.AddComponent<R6UnstoppableAura>();
            bodyPrefab.AddComponent<R6GrappleGun>();

            CharacterDeathBehavior deathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (deathBehavior)
            {
                deathBehavior.deathState = new SerializableEntityStateType(typeof(SkillStates.R6.R6DeathState));
            }

            SfxLocator sfxLocator = bodyPrefab.GetComponent<SfxLocator>();
            if (sfxLocator)
            {
                // Cancels the base-class death sound.
                sfxLocator.deathSound = "";
            }
        }

        public void AddHitboxes()
        {

            Prefabs.SetupHitBoxGroup(characterModelObject, "SwordGroup", "SwordHitbox");

            //punch
            Prefabs.SetupHitBoxGroup(characterModelObject, "PunchGroup", "PunchHitbox");

            //classic sword
            Prefabs.SetupHitBoxGroup(characterModelObject, "ClassicSwordGroup", "ClassicSwordHitbox");
        }

        //set up all of your custom entitystatemachines here
        //if you have multiple characters and they don't share animations, make sure you set up the survivor's animator in here otherwise it won't work (huntress and mage for example)
        public override void InitializeEntityStateMachines()
        {
            //clear the prefab's existing state machines
            //do not clear the components if you are using the same component for your survivor as huntress since this will inadvertently break their attacks.
            Prefabs.ClearEntityStateMachines(bodyPrefab);

            //the main "Body" state machine has some special properties
            Prefabs.AddMainEntityStateMachine(bodyPrefab, "Body", typeof(GenericCharacterMain), typeof(SpawnTeleporterState));
            //if you set up a custom main characterstate, set it up here
            //don't forget to register custom entitystates in your HenryStates.cs

            Prefabs.AddEntityStateMachine(bodyPrefab, "Weapon");
            // Additional machine for the secondary's skills.
            Prefabs.AddEntityStateMachine(bodyPrefab, "Weapon2");
            // Dedicated machine for the guard.
            Prefabs.AddEntityStateMachine(bodyPrefab, "Guard");

        }

        //add the skills you want to use here
        public override void InitializeSkills()
        {
            //remove generic base skills
            Skills.ClearGenericSkills(bodyPrefab);

            AddPassiveSkill();
            AddPrimarySkills();
            AddSecondarySkills();
            AddUtiitySkills();
            AddSpecialSkills();
        }

        private void AddPassiveSkill()
        {
            // R6 "Unstoppable" aerial passive.
            bodyPrefab.GetComponent<SkillLocator>().passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = HENRY_PREFIX + "PASSIVE_NAME",
                skillDescriptionToken = HENRY_PREFIX + "PASSIVE_DESCRIPTION",
                icon = assetBundle.LoadAsset<Sprite>("texR6PassiveIcon"),
            };

        }

        private SkillDef MakeSkill(string name, string tokenKey, string icon,
            Type state, string machine, float cooldown,
            InterruptPriority priority, bool mustKeyPress,
            bool combat, bool cancelSprint, bool beginCooldownOnEnd)
        {
            return Modules.Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = name,
                skillNameToken = HENRY_PREFIX + tokenKey + "_NAME",
                skillDescriptionToken = HENRY_PREFIX + tokenKey + "_DESCRIPTION",
                skillIcon = assetBundle.LoadAsset<Sprite>(icon),

                activationState = new SerializableEntityStateType(state),
                activationStateMachineName = machine,
                interruptPriority = priority,
                baseRechargeInterval = cooldown,
                baseMaxStock = 1,
                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,

                resetCooldownTimerOnUse = false,
                fullRestockOnAssign = true,
                dontAllowPastMaxStocks = false,
                mustKeyPress = mustKeyPress,
                beginSkillCooldownOnSkillEnd = beginCooldownOnEnd,
                isCombatSkill = combat,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = cancelSprint,
                forceSprintDuringState = false,
            });
        }

        private void AddPrimarySkills()
        {
            Modules.Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Primary);

            // Base slap.
            SkillDef punchBase = MakeSkill("R6Punch", "PRIMARY_PUNCH", "texR6PunchIcon",
                typeof(SkillStates.R6.ChargePunch), "Weapon", 0f,
                InterruptPriority.Any, false, true, true, false);
            Modules.Skills.AddPrimarySkills(bodyPrefab, punchBase);

            // Rapid Punch — unlockable.
            SkillDef rapidPunch = MakeSkill("R6RapidPunch", "PRIMARY_RAPID", "texR6PunchIcon",
                typeof(SkillStates.R6.RapidPunch), "Weapon", 0.05f,
                InterruptPriority.Any, false, true, true, false);
            Modules.Skills.AddSkillToFamily(bodyPrefab.GetComponent<SkillLocator>().primary.skillFamily,
                rapidPunch, HenryUnlockables.rapidPunchUnlockableDef);

            // Full Power Punch — unlockable.
            SkillDef fullPower = MakeSkill("R6FullPowerPunch", "PRIMARY_FULLPOWER", "texR6PunchIcon",
                typeof(SkillStates.R6.FullPowerPunch), "Weapon", 4.5f,
                InterruptPriority.Any, false, true, true, true);
            Modules.Skills.AddSkillToFamily(bodyPrefab.GetComponent<SkillLocator>().primary.skillFamily,
                fullPower, HenryUnlockables.fullPowerPunchUnlockableDef);

            // Classic Sword — unlockable, 4-hit combo.
            classicSwordSkillDef = Modules.Skills.CreateSkillDef<SteppedSkillDef>(new SkillDefInfo
            {
                skillName = "R6ClassicSword",
                skillNameToken = HENRY_PREFIX + "PRIMARY_SWORD_NAME",
                skillDescriptionToken = HENRY_PREFIX + "PRIMARY_SWORD_DESCRIPTION",
                skillIcon = assetBundle.LoadAsset<Sprite>("texR6ClassicSwordIcon"),

                activationState = new SerializableEntityStateType(typeof(SkillStates.R6.ClassicSwordSwing)),
                activationStateMachineName = "Weapon",
                interruptPriority = InterruptPriority.Any,
                baseRechargeInterval = 2f,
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
                forceSprintDuringState = false,
            });
            classicSwordSkillDef.stepCount = 4;
            classicSwordSkillDef.stepGraceDuration = 1f;

            Modules.Skills.AddSkillToFamily(bodyPrefab.GetComponent<SkillLocator>().primary.skillFamily,
                classicSwordSkillDef, HenryUnlockables.classicSwordUnlockableDef);

            // Pipe melee — unlockable, 2-step combo.
            SteppedSkillDef pipeSkillDef = Modules.Skills.CreateSkillDef<SteppedSkillDef>(new SkillDefInfo
            {
                skillName = "R6Pipe",
                skillNameToken = HENRY_PREFIX + "PRIMARY_PIPE_NAME",
                skillDescriptionToken = HENRY_PREFIX + "PRIMARY_PIPE_DESCRIPTION",
                skillIcon = assetBundle.LoadAsset<Sprite>("texR6PipeIcon"),

                activationState = new SerializableEntityStateType(typeof(SkillStates.R6.R6PipeSwing)),
                activationStateMachineName = "Weapon",
                interruptPriority = InterruptPriority.Any,
                baseRechargeInterval = SkillStates.R6.R6PipeSwing.pipeCooldown,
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
                forceSprintDuringState = false,
            });
            pipeSkillDef.stepCount = 2;
            pipeSkillDef.stepGraceDuration = 1f;
            R6PipeHolder.pipeSkillDef = pipeSkillDef;

            Modules.Skills.AddSkillToFamily(bodyPrefab.GetComponent<SkillLocator>().primary.skillFamily,
                pipeSkillDef, HenryUnlockables.pipeUnlockableDef);
        }

        private void AddSecondarySkills()
        {
            Modules.Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Secondary);

            // Held-gun fire skills, one per gear, each with its magazine size.
            SkillDef rifleFire = MakeGunSkill("R6GearRifle", "SECONDARY_RIFLE", "texR6RifleIcon", typeof(SkillStates.R6.GearGun), 20);
            SkillDef pistolFire = MakeGunSkill("R6GearPistol", "SECONDARY_PISTOL", "texR6PistolIcon", typeof(SkillStates.R6.GearGun), 7);
            SkillDef slingshotFire = MakeGunSkill("R6GearSlingshot", "SECONDARY_SLING", "texR6SlingshotIcon", typeof(SkillStates.R6.GearGun), 1);
            SkillDef shotgunFire = MakeGunSkill("R6GearShotgun", "SECONDARY_SHOTGUN", "texR6ShotgunIcon", typeof(SkillStates.R6.GearGun), 6);

            R6GearController.Gears[0].skillDef = rifleFire;
            R6GearController.Gears[1].skillDef = pistolFire;
            R6GearController.Gears[2].skillDef = slingshotFire;
            R6GearController.Gears[3].skillDef = shotgunFire;

            // Default fire key.
            SkillDef fireKey = MakeGunSkill("R6Gear", "SECONDARY_HOLD", "texR6RifleIcon", typeof(SkillStates.R6.GearGun), 20);
            Modules.Skills.AddSecondarySkills(bodyPrefab, fireKey);

            // Guard — unlockable alternative in the secondary family.
            guardSkillDef = MakeSkill("R6Guard", "SECONDARY_GUARD", "texR6GuardIcon",
                typeof(SkillStates.R6.R6GuardState), "Guard", 1f,
                InterruptPriority.Skill, false, true, true, true);
            Modules.Skills.AddSkillToFamily(bodyPrefab.GetComponent<SkillLocator>().secondary.skillFamily,
                guardSkillDef, HenryUnlockables.guardUnlockableDef);

            AddGearChoiceSkills();
        }

        // Gear-as-skill selections for the two gear loadout slots.
        private void AddGearChoiceSkills()
        {
            SkillDef choiceRifle = MakeChoiceSkill("R6ChoiceRifle", "SECONDARY_RIFLE", "texR6RifleIcon");
            SkillDef choicePistol = MakeChoiceSkill("R6ChoicePistol", "SECONDARY_PISTOL", "texR6PistolIcon");
            SkillDef choiceSlingshot = MakeChoiceSkill("R6ChoiceSlingshot", "SECONDARY_SLING", "texR6SlingshotIcon");
            SkillDef choiceShotgun = MakeChoiceSkill("R6ChoiceShotgun", "SECONDARY_SHOTGUN", "texR6ShotgunIcon");
            R6GearController.choiceSkillDefs = new SkillDef[R6GearController.Gears.Length];
            // Indexed to match R6GearController.Gears: 0=Rifle, 1=Pistol, 2=Slingshot, 3=Shotgun.
            R6GearController.choiceSkillDefs[0] = choiceRifle;
            R6GearController.choiceSkillDefs[1] = choicePistol;
            R6GearController.choiceSkillDefs[2] = choiceSlingshot;
            R6GearController.choiceSkillDefs[3] = choiceShotgun;

            // Rifle/Pistol choices on both gear slots, Slingshot and Shotgun unlockable.
            GenericSkill gear1Slot = Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, "R6Gear1");
            gear1Slot.skillName = "R6Gear1";
            gear1Slot.loadoutTitleToken = HENRY_PREFIX + "GEAR_SLOT1";
            Skills.AddSkillsToFamily(gear1Slot.skillFamily, choiceRifle, choicePistol);
            Skills.AddSkillToFamily(gear1Slot.skillFamily, choiceSlingshot, HenryUnlockables.slingshotUnlockableDef);
            Skills.AddSkillToFamily(gear1Slot.skillFamily, choiceShotgun, HenryUnlockables.shotgunUnlockableDef);

            GenericSkill gear2Slot = Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, "R6Gear2");
            gear2Slot.skillName = "R6Gear2";
            gear2Slot.loadoutTitleToken = HENRY_PREFIX + "GEAR_SLOT2";
            Skills.AddSkillsToFamily(gear2Slot.skillFamily, choicePistol, choiceRifle);
            Skills.AddSkillToFamily(gear2Slot.skillFamily, choiceSlingshot, HenryUnlockables.slingshotUnlockableDef);
            Skills.AddSkillToFamily(gear2Slot.skillFamily, choiceShotgun, HenryUnlockables.shotgunUnlockableDef);
        }

        // Like MakeGunSkill but with no recharge — purely a "pick this gun" selection.
        private SkillDef MakeChoiceSkill(string name, string tokenKey, string icon)
        {
            return Modules.Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = name,
                skillNameToken = HENRY_PREFIX + tokenKey + "_NAME",
                skillDescriptionToken = HENRY_PREFIX + tokenKey + "_DESCRIPTION",
                skillIcon = assetBundle.LoadAsset<Sprite>(icon),

                activationState = new SerializableEntityStateType(typeof(EntityStates.Idle)),
                activationStateMachineName = "Weapon2",
                interruptPriority = InterruptPriority.Any,
                baseRechargeInterval = 0f,
                baseMaxStock = 1,
                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,

                resetCooldownTimerOnUse = false,
                fullRestockOnAssign = true,
                dontAllowPastMaxStocks = false,
                mustKeyPress = false,
                beginSkillCooldownOnSkillEnd = false,
                isCombatSkill = false,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
                forceSprintDuringState = false,
            });
        }
        private SkillDef MakeGunSkill(string name, string tokenKey, string icon, Type state, int magazine)
        {
            SkillDef def = MakeSkill(name, tokenKey, icon, state, "Weapon",
                0f, // gun cooldown: 0
                InterruptPriority.Skill,
                false,           // mustKeyPress: false
                true,            // combat skill
                true, // cancel sprint
                false);

            def.baseMaxStock = magazine;
            def.rechargeStock = 0;        // manual reload; no auto-recharge
            def.requiredStock = 0;        // 0 cost to activate
            def.stockToConsume = 0;       // no stock consumed on activation
            def.fullRestockOnAssign = true;
            return def;
        }

        // Dash — utility slot, recharge 3s. Bomb Jump and Grapple are unlockable alternatives.
        private void AddUtiitySkills()
        {
            Modules.Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Utility);

            // Dash — forces sprinting during the state. Recharge 3s.
            SkillDef dash = MakeSkill("R6Dash", "UTILITY_DASH", "texR6DashIcon",
                typeof(SkillStates.R6.R6Dash), "Body", 3f,
                InterruptPriority.PrioritySkill, false, false,
                false, false);
            dash.forceSprintDuringState = true;
            Modules.Skills.AddUtilitySkills(bodyPrefab, dash);

            SkillDef bombJump = MakeSkill("R6BombJump", "UTILITY_BOMBJUMP", "texR6BombJumpIcon",
                typeof(SkillStates.R6.R6BombJump), "Body", 6f,
                InterruptPriority.PrioritySkill, true, true,
                false, false);
            Modules.Skills.AddSkillToFamily(bodyPrefab.GetComponent<SkillLocator>().utility.skillFamily,
                bombJump, HenryUnlockables.bombJumpUnlockableDef);

            SkillDef grapple = MakeSkill("R6Grapple", "UTILITY_GRAPPLE", "texR6GrappleIcon",
                typeof(SkillStates.R6.R6Grapple), "Body", SkillStates.R6.R6Grapple.missCooldown,
                InterruptPriority.PrioritySkill, true, true,
                false, false);
            Modules.Skills.AddSkillToFamily(bodyPrefab.GetComponent<SkillLocator>().utility.skillFamily,
                grapple, HenryUnlockables.grappleUnlockableDef);
        }

        // Gear swap — default special. Summon (recharge 35s), Domain (recharge 35s)
        // and Unstoppable are unlockable alternatives.
        private void AddSpecialSkills()
        {
            Modules.Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Special);

            SkillDef swap = MakeSkill("R6SwapGear", "SPECIAL_SWAP", "texR6SwapIcon",
                typeof(SkillStates.R6.SwapGear), "Weapon2", 0.3f,
                InterruptPriority.Any, true, false,
                false, false);
            Modules.Skills.AddSpecialSkills(bodyPrefab, swap);

            SkillDef summon = MakeSkill("R6Summon", "SPECIAL_SUMMON", "texR6SummonIcon",
                typeof(SkillStates.R6.SummonAllies), "Weapon2", 35f,
                InterruptPriority.Skill, true, false,
                false, false);
            Modules.Skills.AddSkillToFamily(bodyPrefab.GetComponent<SkillLocator>().special.skillFamily,
                summon, HenryUnlockables.summonUnlockableDef);

            SkillDef domain = MakeSkill("R6Domain", "SPECIAL_DOMAIN", "texR6PunchIcon",
                typeof(SkillStates.R6.R6DomainExpansion), "Body", 35f,
                InterruptPriority.Skill, true, true,
                true, false);
            Modules.Skills.AddSkillToFamily(bodyPrefab.GetComponent<SkillLocator>().special.skillFamily,
                domain, HenryUnlockables.domainUnlockableDef);

            SkillDef unstoppable = MakeSkill("R6Unstoppable", "SPECIAL_UNSTOPPABLE", "texR6UnstoppableIcon",
                typeof(SkillStates.R6.R6Unstoppable), "Body", SkillStates.R6.R6Unstoppable.unstoppableCooldown,
                InterruptPriority.PrioritySkill, true, true,
                true, false);
            Modules.Skills.AddSkillToFamily(bodyPrefab.GetComponent<SkillLocator>().special.skillFamily,
                unstoppable, HenryUnlockables.unstoppableUnlockableDef);
        }

        // Set up the R6's skin properties via ModelSkinController and SkinDefs
        public override void InitializeSkins()
        {

            //creating a new skindef as we did not recieve one from the asset bundle. the skin controller prefab comes with one built in normally
            ModelSkinController skinController = prefabCharacterModel.gameObject.AddComponent<ModelSkinController>();
            ChildLocator childLocator = prefabCharacterModel.GetComponent<ChildLocator>();
            
            //this creates a SkinDef with all default fields
            SkinDef defaultSkin = Modules.Skins.CreateSkinDef(HENRY_PREFIX + "DEFAULT_SKIN_NAME",
                assetBundle.LoadAsset<Sprite>("texMainSkin"),
                prefabCharacterModel.baseRendererInfos,
                prefabCharacterModel.gameObject);
            
            //add new skindef to our list of skindefs. this is what we'll be passing to the SkinController
            List<SkinDef> skins = new List<SkinDef> { defaultSkin };


            skinController.skins = skins.ToArray();
        }

        //Character Master is what governs the brain of your character, 
        //it decides what items it can and should be using when left on its own, as well as 
        //what it should be doing with those items
        public override void InitializeCharacterMaster()
        {
            //if you're lost, read the comments in HenryAI.cs
            //the new master is ready to be used after running the Init method
            HenryAI.Init(bodyPrefab, masterName);
            HenryAI.InitSummon(bodyPrefab, masterName);
        }

        private void AddHooks() {
            RecalculateStatsAPI.GetStatCoefficients += RecalculateStatsAPI_GetStatCoefficients;
            // Respawn handling.
            R6Respawn.Init();

            // R6 Guard hooks.
            R6Guard.Init();
            R6PipeHolder.Init();
            SkillStates.R6.R6Unstoppable.Init();
            R6RescueNpc.Init();
        }

        private void RecalculateStatsAPI_GetStatCoefficients(CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args) {
            if (sender.HasBuff(HenryBuffs.armorBuff)) {
                args.armorAdd += 300;
            }
            // Unstoppable — move speed and damage bonus while the buff is active.
            if (HenryBuffs.unstoppableBuff && sender.HasBuff(HenryBuffs.unstoppableBuff)) {
                args.moveSpeedMultAdd += SkillStates.R6.R6Unstoppable.unstoppableMoveBonus;
                args.damageMultAdd    += SkillStates.R6.R6Unstoppable.unstoppableDamageBonus;
            }
            // R6 Guard — heavy move-slow while actively guarding.
            R6Guard guard = sender.GetComponent<R6Guard>();
            if (guard && guard.guarding) {
                args.moveSpeedReductionMultAdd += 0.40f;
            }
            // Reduced summons are weakened.
            if (SkillStates.R6.R6SummonedAlly.IsReducedSummon(sender)) {
                args.healthMultAdd -= 0.5f;
                args.damageMultAdd -= 0.5f;
            }
        }
    }
}

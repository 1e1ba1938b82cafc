// The mod's skill helpers: generic skills with their families on a body, skill defs (every one registered), variants.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace EvriNia.Modules
{
    public static class Skills
    {
        #region genericskills
        /// <summary>
        /// Expects a SkillLocator on the prefab and fills its four slots in the order primary,
        /// secondary, utility, special. Each call adds four more GenericSkill components, so
        /// running it twice leaves duplicates, with the locator pointing only at the newest.
        /// </summary>
        public static void CreateSkillFamilies(GameObject targetPrefab)
        {
            SkillLocator skillLocator = targetPrefab.GetComponent<SkillLocator>();

            skillLocator.primary = CreateGenericSkillWithSkillFamily(targetPrefab, "Primary");
            skillLocator.secondary = CreateGenericSkillWithSkillFamily(targetPrefab, "Secondary");
            skillLocator.utility = CreateGenericSkillWithSkillFamily(targetPrefab, "Utility");
            skillLocator.special = CreateGenericSkillWithSkillFamily(targetPrefab, "Special");
        }

        /// <summary>
        /// Adds a skill and family for one slot and also stores it in the matching locator field.
        /// Any slot outside the four handled cases is logged and returns null without touching the
        /// prefab.
        /// </summary>
        public static GenericSkill CreateGenericSkillWithSkillFamily(GameObject targetPrefab, SkillSlot skillSlot)
        {
            SkillLocator skillLocator = targetPrefab.GetComponent<SkillLocator>();
            switch (skillSlot)
            {
                case SkillSlot.Primary:
                    return skillLocator.primary = CreateGenericSkillWithSkillFamily(targetPrefab, "Primary");
                case SkillSlot.Secondary:
                    return skillLocator.secondary = CreateGenericSkillWithSkillFamily(targetPrefab, "Secondary");
                case SkillSlot.Utility:
                    return skillLocator.utility = CreateGenericSkillWithSkillFamily(targetPrefab, "Utility");
                case SkillSlot.Special:
                    return skillLocator.special = CreateGenericSkillWithSkillFamily(targetPrefab, "Special");
                default:
                    Log.Error("Skills: no generic skill slot for " + skillSlot);
                    return null;
            }
        }

        /// <summary>
        /// Adds a GenericSkill to the prefab and gives it a fresh, empty family. The family is
        /// named from the prefab and slot: a prefab named YoungSasukeBody with "Primary" gives
        /// YoungSasukeBodyPrimaryFamily.
        /// </summary>
        public static GenericSkill CreateGenericSkillWithSkillFamily(GameObject targetPrefab, string familyName)
        {
            GenericSkill skill = targetPrefab.AddComponent<GenericSkill>();
            skill.skillName = familyName;

            SkillFamily newFamily = ScriptableObject.CreateInstance<SkillFamily>();
            newFamily.name = targetPrefab.name + familyName + "Family";
            // Starts with zero variants so AddSkillToFamily can append to it later.
            newFamily.variants = new SkillFamily.Variant[0];

            // The backing field is set directly, which ties this family to the skill before the
            // family is registered with the content pack.
            skill._skillFamily = newFamily;

            Content.AddSkillFamily(newFamily);
            return skill;
        }

        // Removes the generic skills the body was cloned with (and the locator's slots pointing at them).
        public static void ClearGenericSkills(GameObject targetPrefab)
        {
            // DestroyImmediate removes the components at once, so code that runs later in the same
            // setup step no longer finds them; Destroy would wait until the end of the frame.
            foreach (GenericSkill obj in targetPrefab.GetComponentsInChildren<GenericSkill>())
            {
                UnityEngine.Object.DestroyImmediate(obj);
            }
            SkillLocator skillLocator = targetPrefab.GetComponent<SkillLocator>();
            // A prefab without a SkillLocator still loses its generic skills; only the slot reset
            // is skipped.
            if (skillLocator)
            {
                skillLocator.primary = null;
                skillLocator.secondary = null;
                skillLocator.utility = null;
                skillLocator.special = null;
            }
        }
        #endregion

        #region skillfamilies
        /// <summary>
        /// Appends in argument order, so the first def passed ends up ahead of the later ones. An
        /// empty call adds nothing.
        /// </summary>
        public static void AddSkillsToFamily(SkillFamily skillFamily, params SkillDef[] skillDefs)
        {
            foreach (SkillDef skillDef in skillDefs)
            {
                AddSkillToFamily(skillFamily, skillDef);
            }
        }

        // Appends the variant at the end of the family, so callers may rely on the variant order.
        public static void AddSkillToFamily(SkillFamily skillFamily, SkillDef skillDef, UnlockableDef unlockableDef = null)
        {
            // A family whose variants are null is treated as empty, so its first added skill lands
            // at index 0.
            SkillFamily.Variant[] variants = skillFamily.variants ?? new SkillFamily.Variant[0];
            // Resize allocates a new array and copies the old entries, for example from 2 to 3
            // with the new variant at index 2. The write-back below is what makes the family see
            // it. The same def can be added twice, since duplicates are not checked.
            Array.Resize(ref variants, variants.Length + 1);
            variants[variants.Length - 1] = new SkillFamily.Variant
            {
                skillDef = skillDef,
                unlockableDef = unlockableDef
            };
            skillFamily.variants = variants;
        }

        public static void AddPrimarySkills(GameObject targetPrefab, params SkillDef[] skillDefs)
        {
            // The locator's primary slot must already hold a GenericSkill, for example from
            // CreateSkillFamilies; otherwise there is no family to add to. The three methods below
            // follow the same rule for their slots.
            AddSkillsToFamily(targetPrefab.GetComponent<SkillLocator>().primary.skillFamily, skillDefs);
        }

        public static void AddSecondarySkills(GameObject targetPrefab, params SkillDef[] skillDefs)
        {
            AddSkillsToFamily(targetPrefab.GetComponent<SkillLocator>().secondary.skillFamily, skillDefs);
        }

        public static void AddUtilitySkills(GameObject targetPrefab, params SkillDef[] skillDefs)
        {
            AddSkillsToFamily(targetPrefab.GetComponent<SkillLocator>().utility.skillFamily, skillDefs);
        }

        public static void AddSpecialSkills(GameObject targetPrefab, params SkillDef[] skillDefs)
        {
            AddSkillsToFamily(targetPrefab.GetComponent<SkillLocator>().special.skillFamily, skillDefs);
        }
        #endregion

        #region skilldefs
        public static SkillDef CreateSkillDef(SkillDefInfo skillDefInfo)
        {
            // Shorthand for the generic overload with plain SkillDef as the type.
            return CreateSkillDef<SkillDef>(skillDefInfo);
        }

        // Every skill def made here is registered, including those that are in no family.
        public static T CreateSkillDef<T>(SkillDefInfo skillDefInfo) where T : SkillDef
        {
            // T lets callers build SkillDef subclasses while every shared field is still copied
            // from the same info object.
            T skillDef = ScriptableObject.CreateInstance<T>();

            skillDef.skillName = skillDefInfo.skillName;
            // The object name repeats skillName, so the def can be found by that name.
            skillDef.name = skillDefInfo.skillName;
            skillDef.skillNameToken = skillDefInfo.skillNameToken;
            skillDef.skillDescriptionToken = skillDefInfo.skillDescriptionToken;
            skillDef.icon = skillDefInfo.skillIcon;

            skillDef.activationState = skillDefInfo.activationState;
            skillDef.activationStateMachineName = skillDefInfo.activationStateMachineName;
            skillDef.interruptPriority = skillDefInfo.interruptPriority;

            skillDef.baseMaxStock = skillDefInfo.baseMaxStock;
            skillDef.baseRechargeInterval = skillDefInfo.baseRechargeInterval;
            skillDef.rechargeStock = skillDefInfo.rechargeStock;
            skillDef.requiredStock = skillDefInfo.requiredStock;
            skillDef.stockToConsume = skillDefInfo.stockToConsume;

            skillDef.dontAllowPastMaxStocks = skillDefInfo.dontAllowPastMaxStocks;
            skillDef.beginSkillCooldownOnSkillEnd = skillDefInfo.beginSkillCooldownOnSkillEnd;
            skillDef.canceledFromSprinting = skillDefInfo.canceledFromSprinting;
            skillDef.forceSprintDuringState = skillDefInfo.forceSprintDuringState;
            skillDef.fullRestockOnAssign = skillDefInfo.fullRestockOnAssign;
            skillDef.resetCooldownTimerOnUse = skillDefInfo.resetCooldownTimerOnUse;
            skillDef.isCombatSkill = skillDefInfo.isCombatSkill;
            skillDef.mustKeyPress = skillDefInfo.mustKeyPress;
            skillDef.cancelSprintingOnActivation = skillDefInfo.cancelSprintingOnActivation;
            // A null keywordTokens leaves the def's own default in place rather than overwriting
            // it with null.
            if (skillDefInfo.keywordTokens != null) skillDef.keywordTokens = skillDefInfo.keywordTokens;

            Content.AddSkillDef(skillDef);
            return skillDef;
        }
        #endregion
    }

    // What a skill def is made from (Skills.CreateSkillDef).
    public class SkillDefInfo
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite skillIcon;
        public string[] keywordTokens;

        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        /// <summary>
        /// Any is the default, so a skill made with these settings can be interrupted by any other
        /// state unless the caller raises this.
        /// </summary>
        public InterruptPriority interruptPriority = InterruptPriority.Any;

        /// <summary>
        /// Left at zero unless the caller sets it, meaning no recharge interval.
        /// </summary>
        public float baseRechargeInterval;
        /// <summary>
        /// These four default to 1, so a skill holds one charge, regains one per recharge, and
        /// needs and spends one per use.
        /// </summary>
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;

        public bool resetCooldownTimerOnUse = false;
        /// <summary>
        /// On by default, so stocks are refilled whenever the skill is assigned.
        /// </summary>
        public bool fullRestockOnAssign = true;
        public bool dontAllowPastMaxStocks = false;
        public bool beginSkillCooldownOnSkillEnd = false;
        public bool mustKeyPress = false;

        /// <summary>
        /// Defaults to a combat skill that cancels sprinting when activated but is not itself
        /// cancelled by sprinting.
        /// </summary>
        public bool isCombatSkill = true;
        public bool canceledFromSprinting = false;
        public bool cancelSprintingOnActivation = true;
        public bool forceSprintDuringState = false;
    }
}

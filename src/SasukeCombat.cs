/*
 * Registers the combo as the body's primary skill and supplies the server-side hit test that every
 * melee step uses. Target checks accept living enemies on another, non-neutral team, plus neutral
 * vulture eggs. Hit overlaps a sphere and filters what it finds through those checks, a per-attack
 * victim set and a wall linecast. It then applies damage and raises the on-hit events. The skill
 * def class swaps name and description tokens while CML2 is active, and refuses activation during
 * the opening or any Chidori state.
 */
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using EvriNia.Modules;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia
{
    public static class SasukeCombat
    {
        /// <summary>Sets up the primary Lion's Barrage skill.</summary>
        public static void Setup(GameObject prefab, Sprite icon)
        {
            // The state type is registered before the skill def refers to it. Generic skills are
            // cleared and their families rebuilt before the primary is added.
            Content.AddEntityState(typeof(LionCombo));
            Skills.ClearGenericSkills(prefab);
            Skills.CreateSkillFamilies(prefab);
            var primary = ScriptableObject.CreateInstance<SasukeAttackSkillDef>();
            primary.skillName = "SasukeLionsBarrage";
            primary.skillNameToken = "SASUKE_PRIMARY";
            primary.skillDescriptionToken = "SASUKE_PRIMARY_DESC";
            primary.icon = icon;
            primary.activationState = new SerializableEntityStateType(typeof(LionCombo));
            primary.activationStateMachineName = "Weapon";
            primary.baseMaxStock = primary.rechargeStock = 1;
            primary.requiredStock = 1;
            // One stock is required but none is consumed, and there is no recharge. Stock
            // therefore never runs out, and since mustKeyPress is false the skill keeps firing
            // while the button is held.
            primary.stockToConsume = 0;
            primary.baseRechargeInterval = 0;
            primary.interruptPriority = InterruptPriority.Skill;
            primary.isCombatSkill = true;
            primary.mustKeyPress = false;
            primary.cancelSprintingOnActivation = false;
            primary.canceledFromSprinting = false;
            primary.name = primary.skillName;
            Content.AddSkillDef(primary);
            Skills.AddPrimarySkills(prefab, primary);
            LanguageAPI.Add("SASUKE_PRIMARY", "Lion’s Barrage");
            LanguageAPI.Add("SASUKE_PRIMARY_DESC", SasukeText.Primary);
        }

        /// <summary>
        /// Returns true only for a living hurt box on a team that is neither the attacker's nor
        /// Neutral.
        /// </summary>
        public static bool Enemy(HurtBox h, CharacterBody b) => h && h.healthComponent && h.healthComponent.alive &&
            h.teamIndex != b.teamComponent.teamIndex && h.teamIndex != TeamIndex.Neutral;

        static BodyIndex eggIndex = BodyIndex.None;

        public static bool AttackTarget(HurtBox h, CharacterBody b)
        {
            // Missing components, dead targets, the attacker itself and its own team are rejected
            // before any other rule.
            if (!b || !b.teamComponent || !h || !h.healthComponent || !h.healthComponent.alive ||
                h.healthComponent == b.healthComponent || h.teamIndex == b.teamComponent.teamIndex)
                return false;
            if (Enemy(h, b)) return true;
            // Neutral vulture eggs are valid targets too.
            if (eggIndex == BodyIndex.None) eggIndex = BodyCatalog.FindBodyIndex("VultureEggBody");
            var target = h.healthComponent.body;
            // An egg qualifies only when both its body and its hurt box are on the Neutral team.
            // The index lookup above is kept after it succeeds, and it is retried on each call
            // while it is still None.
            return eggIndex != BodyIndex.None && target && target.bodyIndex == eggIndex &&
                target.teamComponent && target.teamComponent.teamIndex == TeamIndex.Neutral &&
                h.teamIndex == TeamIndex.Neutral;
        }

        /// <summary>
        /// Runs only on the server and returns whether at least one new target was damaged. victims
        /// persists across calls, so a caller sweeping many points of one swing damages each health
        /// component only once. Setting one stops the loop after the first hit.
        /// </summary>
        public static bool Hit(CharacterBody body, Vector3 center, float radius, float coefficient, float proc, HashSet<HealthComponent> victims, bool one = false)
        {
            if (!NetworkServer.active) return false;
            bool hit = false;
            // Several colliders of one body can overlap the sphere, and the victims check skips
            // all but the first.
            foreach (var col in Physics.OverlapSphere(center, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var h = col.GetComponent<HurtBox>();
                if (!AttackTarget(h, body) || victims.Contains(h.healthComponent) ||
                    Physics.Linecast(body.corePosition, h.transform.position, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                victims.Add(h.healthComponent);
                // Damage is base damage times the coefficient before crit, for example 12 × 2.4 =
                // 28.8. No knockback force is applied.
                var d = new DamageInfo { attacker = body.gameObject, inflictor = body.gameObject, damage = body.damage * coefficient,
                    crit = body.RollCrit(), position = h.transform.position, force = Vector3.zero, procCoefficient = proc, damageType = DamageType.Generic };
                float before = h.healthComponent.health;
                h.healthComponent.TakeDamage(d);
                if (System.IO.File.Exists(System.IO.Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")))
                    Log.Info("U02_IMMEDIATE coefficient=" + coefficient + " raw=" + d.damage + " crit=" + d.crit + " healthLoss=" + (before - h.healthComponent.health) + " targetRegen=" + (h.healthComponent.body ? h.healthComponent.body.regen : 0f));
                // The hit events receive the same DamageInfo after damage has been applied.
                GlobalEventManager.instance.OnHitEnemy(d, h.healthComponent.gameObject);
                GlobalEventManager.instance.OnHitAll(d, h.healthComponent.gameObject);
                hit = true;
                if (one) break;
            }
            return hit;
        }
    }

    /// <summary>Selects CML2 skill text and blocks use during the opening and Chidori states.</summary>
    public class SasukeAttackSkillDef : SkillDef
    {
        /// <summary>
        /// While CML2 is active, skills named SasukeSecondary or SasukeUtility show CML2 tokens.
        /// Every other skill, and every skill outside CML2, keeps its base token.
        /// </summary>
        public override string GetCurrentNameToken(GenericSkill slot) => CML2Controller.Active(slot.characterBody) ? (skillName == "SasukeSecondary" ? "CML2_FIRE_NAME" : (skillName == "SasukeUtility" ? "CML2_CHIDORI_NAME" : base.GetCurrentNameToken(slot))) : base.GetCurrentNameToken(slot);
        public override string GetCurrentDescriptionToken(GenericSkill slot) => CML2Controller.Active(slot.characterBody) ? (skillName == "SasukeSecondary" ? "CML2_FIRE_DESC" : (skillName == "SasukeUtility" ? "CML2_CHIDORI_DESC" : base.GetCurrentDescriptionToken(slot))) : base.GetCurrentDescriptionToken(slot);

        public override bool CanExecute(GenericSkill slot)
        {
            var wire = slot.GetComponent<CML2Controller>();
            // Activation is blocked during the CML2 opening and while any state machine on the
            // object is in a Chidori charge, carry, strike or recovery state. Otherwise the base
            // stock and state checks decide.
            if (wire && wire.Opening) return false;
            foreach (var machine in slot.GetComponents<EntityStateMachine>())
                if (machine.state is ChidoriCharge || machine.state is ChidoriCarry || machine.state is ChidoriStrike || machine.state is ChidoriRecovery)
                    return false;
            return base.CanExecute(slot);
        }
    }
}

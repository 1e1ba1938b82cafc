/*
 * Registers the move kit on a character body prefab. It adds the entity states, two buffs with
 * their stat bonuses, three skill definitions and two fireball projectile prefabs, and it attaches
 * the helper components that the states look up at run time. Setup adds everything to the content
 * lists through Content and subscribes a stat hook, so each call registers all of it again.
 * Projectile is called twice, once for the normal fireball and once for the empowered one.
 */
using System;
using System.Reflection;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using RoR2.Projectile;
using RoR2.Networking;
using System.Runtime.CompilerServices;
using System.Reflection.Emit;

using EvriNia.Modules;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia {
    public static class SasukeKit {
        public static BuffDef curse, carry;
        public static GameObject fire, largeFire;

        public static void Setup(GameObject body, Sprite icon) {
            foreach (var t in new[] { typeof(SasukeDeath), typeof(Fireball), typeof(ChidoriCharge), typeof(ChidoriCarry), typeof(ChidoriStrike), typeof(ChidoriRecovery), typeof(CurseActivate) })
                Content.AddEntityState(t);
            curse = Content.CreateAndAddBuff("SasukeCurseMark1", SasukeIcons.Get("special"), Color.white, false, false);
            carry = Content.CreateAndAddBuff("SasukeChidoriCarry", icon, Color.cyan, false, false);
            // The hook adds to the multiplier sums on every stat recalculation, so each bonus
            // applies only while its buff is present. With both the curse buff and the carry buff
            // active, the two speed bonuses add together.
            RecalculateStatsAPI.GetStatCoefficients += (b, g) => {
                if (b.HasBuff(curse)) {
                    g.damageMultAdd += SasukeTuning.CurseDamage.Value;
                    g.moveSpeedMultAdd += SasukeTuning.CurseSpeed.Value;
                }
                if (b.HasBuff(carry)) {
                    g.moveSpeedMultAdd += SasukeTuning.ChidoriSpeed.Value;
                }
            };
            Add(body, SkillSlot.Secondary, "Fire Style: Fireball Jutsu", SasukeText.Secondary, typeof(Fireball), SasukeTuning.FireCooldown.Value, icon);
            Add(body, SkillSlot.Utility, "Chidori", SasukeText.Utility, typeof(ChidoriCharge), SasukeTuning.ChidoriCooldown.Value, SasukeIcons.Get("utility"));
            Add(body, SkillSlot.Special, "Curse Mark: Sharingan", SasukeText.Special, typeof(CurseActivate), SasukeTuning.CurseCooldown.Value, SasukeIcons.Get("special"), "Weapon2");
            SasukeText.Refresh();
            SasukeEffects.PrepareAssets();
            SasukeVfx.Prepare();
            // The prefabs are built after SasukeVfx.Prepare because Projectile reads
            // SasukeVfx.fireImpact.
            fire = Projectile(false); largeFire = Projectile(true);
            body.AddComponent<WallRun>();
            body.AddComponent<SasukeEffects>();
            body.AddComponent<SasukeAudio>();
            body.AddComponent<SasukeCurseTimer>();
            CML2Setup.Build(body);
            DemonWindShuriken.Setup(body);
        }

        /// <summary>
        /// Builds one skill definition and adds it to the family of the given slot. Names derive
        /// from the slot: Utility gives the skill name "SasukeUtility" and the tokens
        /// "SasukeUtility_NAME" and "SasukeUtility_DESC". Special gets a plain SkillDef and, as its
        /// caller passes it, runs on the machine named Weapon2 rather than Weapon.
        /// </summary>
        static void Add(GameObject b, SkillSlot slot, string name, string desc, Type state, float cooldown, Sprite icon, string machine = "Weapon") {
            var d = slot == SkillSlot.Special
                ? ScriptableObject.CreateInstance<SkillDef>()
                : ScriptableObject.CreateInstance<SasukeAttackSkillDef>();
            d.skillName = "Sasuke" + slot; d.skillNameToken = d.skillName + "_NAME"; d.skillDescriptionToken = d.skillName + "_DESC";
            d.icon = icon; d.activationState = new SerializableEntityStateType(state); d.activationStateMachineName = machine;
            d.baseMaxStock = 1; d.requiredStock = 1; d.stockToConsume = 1; d.rechargeStock = 1;
            d.baseRechargeInterval = cooldown;
            // Only the utility can start its cooldown at the end of the skill, and only when the
            // config asks for it. In that case SasukeState also holds the recharge stopwatch at
            // zero through every Chidori state.
            d.beginSkillCooldownOnSkillEnd = slot == SkillSlot.Utility && SasukeTuning.CooldownAtEnd.Value;
            d.interruptPriority = InterruptPriority.PrioritySkill; d.mustKeyPress = true; d.isCombatSkill = true; d.cancelSprintingOnActivation = false; d.canceledFromSprinting = false;
            d.name = d.skillName; Content.AddSkillDef(d); LanguageAPI.Add(d.skillNameToken, name); LanguageAPI.Add(d.skillDescriptionToken, desc);
            Modules.Skills.AddSkillToFamily(b.GetComponent<SkillLocator>().GetSkill(slot).skillFamily, d, null);
        }

        /// <summary>
        /// Turns a cloned grenade projectile into a straight-flying fireball. Torque and gravity
        /// are removed, and speed and lifetime come from config. Hitting an enemy or the world
        /// explodes with no falloff. The empowered version multiplies the blast radius, the ghost
        /// scale and the collider radius by the curse settings; for example, a size of 1.5 gives a
        /// ghost scale of 3.564.
        /// </summary>
        internal static GameObject Projectile(bool empowered) {
            var p = Asset.CloneProjectilePrefab("CommandoGrenadeProjectile", empowered ? "SasukeCurseFireball" : "SasukeFireball");
            var spin = p.GetComponent<ApplyTorqueOnStart>(); if (spin) UnityEngine.Object.DestroyImmediate(spin);
            p.GetComponent<Rigidbody>().useGravity = false;
            var move = p.GetComponent<ProjectileSimple>(); if (!move) move = p.AddComponent<ProjectileSimple>();
            move.desiredForwardSpeed = SasukeTuning.FireSpeed.Value; move.lifetime = SasukeTuning.FireLifetime.Value;
            var impact = p.GetComponent<ProjectileImpactExplosion>();
            impact.impactEffect = null;
            impact.explosionEffect = SasukeVfx.fireImpact;
            impact.blastRadius = SasukeTuning.FireRadius.Value * (empowered ? SasukeTuning.CurseFireRadius.Value : 1);
            impact.blastDamageCoefficient = 1; impact.blastProcCoefficient = 1;
            impact.blastAttackerFiltering = AttackerFiltering.NeverHitSelf;
            impact.bonusBlastForce = Vector3.zero;
            impact.falloffModel = BlastAttack.FalloffModel.None;
            impact.destroyOnEnemy = true; impact.destroyOnWorld = true; impact.timerAfterImpact = false; impact.lifetime = SasukeTuning.FireLifetime.Value;
            // The ghost is built on a temporary object, which is cloned into a prefab and then
            // destroyed. The projectile's own renderers are disabled afterwards, so only the ghost
            // is drawn.
            var ghost = new GameObject("Source Fireball visual") { transform = { localScale = Vector3.one * 2.376f * (empowered ? SasukeTuning.CurseFireSize.Value : 1f) } };
            SasukeStormFire.BuildProjectile(ghost);
            ghost.AddComponent<ProjectileGhostController>();
            var light = ghost.AddComponent<Light>(); light.color = new Color(1, .3f, .05f); light.range = 5; light.intensity = 2;
            var ghostP = PrefabAPI.InstantiateClone(ghost, empowered ? "CurseFireballGhost" : "FireballGhost", false);
            UnityEngine.Object.Destroy(ghost);
            p.GetComponent<ProjectileController>().ghostPrefab = ghostP;
            // The field is cleared by reflection when it exists, which leaves only the direct
            // ghostPrefab reference set.
            typeof(ProjectileController).GetField("ghostPrefabAddress", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.SetValue(p.GetComponent<ProjectileController>(), null);
            foreach (var r in p.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            p.GetComponent<ProjectileController>().procCoefficient = SasukeTuning.FireProc.Value;
            var single = p.GetComponent<ProjectileSingleTargetImpact>();
            if (single) UnityEngine.Object.DestroyImmediate(single);
            var col = p.GetComponent<SphereCollider>(); if (col) col.radius = .55f * (empowered ? SasukeTuning.CurseFireSize.Value : 1);
            Content.AddProjectilePrefab(p);
            return p;
        }

    }
}

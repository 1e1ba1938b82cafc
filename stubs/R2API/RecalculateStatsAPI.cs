// Small working replacement for R2API's RecalculateStatsAPI: handlers' coefficients are applied inside the game's CharacterBody.RecalculateStats.
using System;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        public class StatHookEventArgs : EventArgs
        {
            public float baseHealthAdd, healthMultAdd, levelHealthAdd;
            public float baseShieldAdd, shieldMultAdd, levelShieldAdd;
            public float baseRegenAdd, regenMultAdd, levelRegenAdd;
            public float baseMoveSpeedAdd, moveSpeedMultAdd, moveSpeedReductionMultAdd, levelMoveSpeedAdd;
            public int moveSpeedRootCount;
            public float baseJumpPowerAdd, jumpPowerMultAdd, levelJumpPowerAdd;
            public float baseDamageAdd, damageMultAdd, levelDamageAdd;
            public float baseAttackSpeedAdd, attackSpeedMultAdd, attackSpeedReductionMultAdd, levelAttackSpeedAdd;
            public float critAdd, levelCritAdd, critDamageMultAdd;
            public float armorAdd, levelArmorAdd, armorMultAdd;
            public float baseCurseAdd;
            public float sprintSpeedAdd;
        }

        public static event StatHookEventHandler GetStatCoefficients;

        static RecalculateStatsAPI()
        {
            CharacterBody.onRecalculateStatsModifiers += Apply;
        }

        // Called (through the game's event) with the body's stats computed from base, level, items and buffs; adds the handlers' coefficients.
        public static void Apply(CharacterBody body)
        {
            var handlers = GetStatCoefficients;
            if (handlers == null || !body) return;
            var a = new StatHookEventArgs();
            foreach (StatHookEventHandler h in handlers.GetInvocationList())
            {
                try { h(body, a); }
                catch (Exception e) { EngineLoop.LogException(e); }
            }
            float lv = Mathf.Max(0f, body.level - 1f);

            // Unlike R2API, which patches these terms into the game's own formula (healthMultAdd,
            // for one, is added to the game's multiplier), this stub applies them to the finished
            // values. So (1 + mult) here also scales item and buff bonuses.
            body.maxHealth = (body.maxHealth + a.baseHealthAdd + a.levelHealthAdd * lv) * Mathf.Max(0f, 1f + a.healthMultAdd);
            body.maxShield = (body.maxShield + a.baseShieldAdd + a.levelShieldAdd * lv) * Mathf.Max(0f, 1f + a.shieldMultAdd);
            body.regen = (body.regen + (a.baseRegenAdd + a.levelRegenAdd * lv) * (1f + 0.2f * lv)) * (1f + a.regenMultAdd);

            float move = (body.moveSpeed + a.baseMoveSpeedAdd + a.levelMoveSpeedAdd * lv) * Mathf.Max(0f, 1f + a.moveSpeedMultAdd)
                / (1f + Mathf.Max(0f, a.moveSpeedReductionMultAdd));
            if (body.isSprinting && a.sprintSpeedAdd != 0f) move *= 1f + a.sprintSpeedAdd / Mathf.Max(0.01f, body.sprintingSpeedMultiplier);
            body.moveSpeed = a.moveSpeedRootCount > 0 ? 0f : move;

            body.jumpPower = (body.jumpPower + a.baseJumpPowerAdd + a.levelJumpPowerAdd * lv) * Mathf.Max(0f, 1f + a.jumpPowerMultAdd);
            body.damage = (body.damage + a.baseDamageAdd + a.levelDamageAdd * lv) * Mathf.Max(0f, 1f + a.damageMultAdd);
            body.attackSpeed = (body.attackSpeed + a.baseAttackSpeedAdd + a.levelAttackSpeedAdd * lv) * Mathf.Max(0f, 1f + a.attackSpeedMultAdd)
                / (1f + Mathf.Max(0f, a.attackSpeedReductionMultAdd));
            body.crit = body.crit + a.critAdd + a.levelCritAdd * lv;
            body.critMultiplier = body.critMultiplier + a.critDamageMultAdd;
            body.armor = (body.armor + a.armorAdd + a.levelArmorAdd * lv) * (1f + a.armorMultAdd);
            body.cursePenalty = body.cursePenalty + a.baseCurseAdd;
        }
    }
}

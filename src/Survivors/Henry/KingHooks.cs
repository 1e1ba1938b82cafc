/*
 * Wires the character's gameplay hooks in one Init call. On the server, primary hits spawn chain
 * lightning. A damage hook turns one killing blow into survival, and a stat hook turns the buffs
 * into stat changes. Sound banks load at startup and whenever the character spawns. Every hook
 * identifies the character by its name token, so other bodies pass through unchanged.
 */
using EvriNia.Survivors.Henry.Components;
using R2API;
using RoR2;
using RoR2.Orbs;
using System.Collections.Generic;
using UnityEngine;

namespace EvriNia.Survivors.Henry
{
    public static class KingHooks
    {
        public static void Init()
        {
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            RoR2Application.onLoad += KingAssets.LoadBanks;
            CharacterBody.onBodyStartGlobal += delegate (CharacterBody body)
            {
                if (IsKing(body)) { KingAssets.LoadBanks(); }
            };
            On.RoR2.HealthComponent.TakeDamageProcess += SecondHeart;
            RecalculateStatsAPI.GetStatCoefficients += Stats;
            KingSlowMo.Init();
            KingTimeStop.Init();
        }

        public static bool IsKing(CharacterBody body)
        {
            return body && body.baseNameToken == "GARTERIO_KING_NAME";
        }

        /// <summary>
        /// If the heart component is still available, the hit is flagged NonLethal before the
        /// original damage runs, so it can bring health down to 1 but cannot kill. Afterwards the
        /// flag is removed again. The heart is spent only when health was above 1.01 and ended at
        /// or below it. Example: at 50 health, an 80-damage hit leaves 1 health, so the heart is
        /// used and grants 0.5 s of invincibility. At 80 health, a 30-damage hit leaves 50, and the
        /// heart stays available.
        /// </summary>
        private static void SecondHeart(On.RoR2.HealthComponent.orig_TakeDamageProcess orig, HealthComponent self, DamageInfo info)
        {
            KingSecondHeart heart = null;
            bool suppressKill = false;
            if (self && self.body && IsKing(self.body) && info != null && self.alive)
            {
                heart = self.GetComponent<KingSecondHeart>();
                // Hits that already carry NonLethal are left alone, so the removal below never
                // strips a flag the attacker set.
                bool alreadyNonLethal = (info.damageType.damageType & DamageType.NonLethal) != 0;
                if (heart && heart.available && !alreadyNonLethal)
                {
                    suppressKill = true;
                    info.damageType.damageType |= DamageType.NonLethal;
                }
            }
            // Health before the hit is needed to tell whether this particular hit is the one that
            // brought the body to 1.
            float before = self ? self.health : 0f;
            orig(self, info);
            if (!suppressKill)
            {
                return;
            }
            info.damageType.damageType &= ~DamageType.NonLethal;
            if (self.alive && self.health <= 1.01f && before > 1.01f)
            {
                heart.available = false;
                self.body.AddTimedBuff(KingBuffs.secondHeartTrigger, 1f);
                self.body.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 0.5f);
            }
        }

        /// <summary>
        /// Bonuses add together: sandevistan plus cyberpsycho give +0.80 attack speed and +0.65
        /// move speed. In R2API, reductions divide, so timeSlow's 2.0 divides move and attack speed
        /// by 1 + 2.0, leaving a third. Cyberpsycho's regen scales with max health; for example,
        /// 400 max health adds 20.
        /// </summary>
        private static void Stats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (body.HasBuff(KingBuffs.sandevistan))
            {
                args.attackSpeedMultAdd += 0.40f;
                args.moveSpeedMultAdd += 0.30f;
            }
            if (body.HasBuff(KingBuffs.timeSlow))
            {
                args.moveSpeedReductionMultAdd += 2.0f;
                args.attackSpeedReductionMultAdd += 2.0f;
            }
            if (body.HasBuff(KingBuffs.cyberpsycho))
            {
                args.moveSpeedMultAdd += 0.35f;
                args.attackSpeedMultAdd += 0.40f;
                args.damageMultAdd += 0.50f;
                args.armorAdd += 75f;
                args.baseRegenAdd += 0.05f * body.maxHealth;
            }
            if (body.HasBuff(KingBuffs.secondHeartArmor))
            {
                args.armorAdd += 100f;
            }
            if (body.HasBuff(KingBuffs.gorillaOverdrive))
            {
                args.armorAdd += 30f;
            }
        }

        /// <summary>
        /// On primary hits with a proc coefficient above zero, fires up to two lightning orbs, each
        /// dealing 40% of the hit's damage, at different enemies within 14 units. The shared hopped
        /// list starts with the victim and grows with each pick, so the second pick skips both the
        /// victim and the first target. The loop stops early when no target is found. Example: a
        /// 100-damage crit sends two 40-damage crit orbs with a proc coefficient of 0.2 and no
        /// further bounces.
        /// </summary>
        private static void OnServerDamageDealt(DamageReport report)
        {
            DamageInfo info = report.damageInfo;
            if (info == null || !IsKing(report.attackerBody) || !report.victim)
            {
                return;
            }
            if (info.damageType.damageSource != DamageSource.Primary || info.procCoefficient <= 0f)
            {
                return;
            }
            List<HealthComponent> hopped = new List<HealthComponent> { report.victim };
            for (int i = 0; i < 2; i++)
            {
                LightningOrb orb = new LightningOrb
                {
                    origin = info.position,
                    damageValue = info.damage * 0.4f,
                    isCrit = info.crit,
                    bouncesRemaining = 0,
                    teamIndex = report.attackerTeamIndex,
                    attacker = report.attacker,
                    procCoefficient = 0.2f,
                    lightningType = LightningOrb.LightningType.Loader,
                    damageColorIndex = DamageColorIndex.Default,
                    range = 14f,
                    bouncedObjects = hopped
                };
                HurtBox hit = orb.PickNextTarget(info.position);
                if (!hit)
                {
                    break;
                }
                orb.target = hit;
                hopped.Add(hit.healthComponent);
                OrbManager.instance.AddOrb(orb);
            }
        }
    }
}

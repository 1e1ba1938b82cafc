/*
 * Tracks one teleporter boss encounter on the server for a player on the Henry body, and grants
 * the achievement only when that player's thrall killed a boss and the player never damaged one.
 * Charging the teleporter resets state and captures the teleporter, its boss squad and the owner's
 * master. Damage and death events on squad members then set two flags. Defeat of the matching boss
 * group sets a pending mark, and the next fixed update checks the flags, clears all state and may
 * grant.
 */
using System;
using BepInEx.Bootstrap;
using EvriNia.Modules.Characters;
using EvriNia.Survivors.Henry.Components;
using RoR2;
using RoR2.Achievements;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Henry.Achievements
{
    /// <summary>
    /// Grants on the server in the fixed update after the teleporter boss encounter is defeated, only if the owner
    /// dealt no damage to any boss and the owner's thrall killed at least one boss.
    /// </summary>
    public sealed class InvokerOracleServerAchievement : BaseServerAchievement
    {
        /// <summary>
        /// Set only in Begin; while these are null, every other handler does nothing until the next
        /// charge.
        /// </summary>
        private TeleporterInteraction teleporter; private CombatSquad squad; private CharacterMaster owner;
        private bool personallyDamagedBoss, summonKilledBoss, pendingDefeat;

        public override void OnInstall()
        {
            base.OnInstall();
            TeleporterInteraction.onTeleporterBeginChargingGlobal += Begin;
            GlobalEventManager.onServerDamageDealt += Damage;
            GlobalEventManager.onCharacterDeathGlobal += Death;
            BossGroup.onBossGroupDefeatedServer += Defeated;
            RoR2Application.onFixedUpdate += Complete;
        }

        public override void OnUninstall()
        {
            TeleporterInteraction.onTeleporterBeginChargingGlobal -= Begin;
            GlobalEventManager.onServerDamageDealt -= Damage;
            GlobalEventManager.onCharacterDeathGlobal -= Death;
            BossGroup.onBossGroupDefeatedServer -= Defeated;
            RoR2Application.onFixedUpdate -= Complete;
            Reset();
            base.OnUninstall();
        }

        /// <summary>Clears the tracked encounter state.</summary>
        void Reset()
        {
            teleporter = null; squad = null; owner = null;
            personallyDamagedBoss = summonKilledBoss = pendingDefeat = false;
        }

        void Begin(TeleporterInteraction next)
        {
            // Resets first, so a charge by another survivor still discards any earlier encounter.
            Reset();
            CharacterBody body = GetCurrentBody();
            if (!NetworkServer.active || !next || !body || !body.master ||
                body.bodyIndex != BodyCatalog.FindBodyIndex(CharacterBase<HenrySurvivor>.instance.bodyName)) { return; }
            teleporter = next; owner = body.master;
            // Prefers the boss group's squad and falls back to the boss director's; a null squad
            // makes IsEncounterDamage reject every report.
            squad = next.bossGroup ? next.bossGroup.combatSquad : next.bossDirector ? next.bossDirector.combatSquad : null;
        }

        bool IsEncounterDamage(DamageReport report)
        {
            // Past membership is also checked by netId, so bosses already removed from the squad
            // still count.
            return NetworkServer.active && teleporter && teleporter == TeleporterInteraction.instance && squad && owner &&
                   report != null && report.victimMaster &&
                   (squad.ContainsMember(report.victimMaster) || squad.HasContainedMember(report.victimMaster.netId));
        }

        void Damage(DamageReport report)
        {
            // Hits that deal zero damage or are rejected do not count as personal damage.
            if (!IsEncounterDamage(report) || report.damageDealt <= 0f || report.damageInfo.rejected) { return; }
            if (report.attackerMaster == owner) { personallyDamagedBoss = true; }
        }

        void Death(DamageReport report)
        {
            if (!IsEncounterDamage(report)) { return; }
            // Runs the damage check as well, so the owner's own killing blow marks personal
            // damage.
            Damage(report);
            // Credits a kill only when the killer's thrall behaviour points to a body whose master
            // is the tracked owner.
            ThrallMinionBehaviour minion = report.attackerMaster ? report.attackerMaster.GetComponent<ThrallMinionBehaviour>() : null;
            CharacterBody attacker = minion && minion.owner ? minion.owner.GetComponent<CharacterBody>() : null;
            if (attacker && attacker.master == owner) { summonKilledBoss = true; }
        }

        void Defeated(BossGroup group)
        {
            if (teleporter && group && group.combatSquad == squad) { pendingDefeat = true; }
        }

        void Complete()
        {
            if (!pendingDefeat) { return; }
            bool grant = NetworkServer.active && teleporter && teleporter == TeleporterInteraction.instance &&
                owner && summonKilledBoss && !personallyDamagedBoss;
            // Cleared before granting, so one defeat grants at most once.
            Reset();
            if (grant) { Grant(); }
        }
    }
}

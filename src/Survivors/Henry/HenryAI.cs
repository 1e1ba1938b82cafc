using EvriNia.Modules;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace EvriNia.Survivors.Henry
{
    // The survivor's AI masters: the monster master (vengeance, doppelganger) and the summon master used by
    // Reinforcements, the Classic Sword item and the rescued companion. Summoned masters are told apart by name:
    // every instance of the summon master (and of its "Zentatec" copy) starts with SummonMasterName(masterName).
    public static class HenryAI
    {
        public static GameObject masterPrefab;
        public static GameObject summonMasterPrefab;

        // "R6AvatarMonsterMaster" -> "R6AvatarSummonMaster"; never a prefix of the monster master's name.
        public static string SummonMasterName(string masterName)
        {
            if (masterName.Contains("MonsterMaster"))
            {
                return masterName.Replace("MonsterMaster", "SummonMaster");
            }
            return masterName + "Summon";
        }

        public static void Init(GameObject bodyPrefab, string masterName)
        {
            masterPrefab = Prefabs.CloneDopplegangerMaster(bodyPrefab, masterName, "Merc");
            if (!masterPrefab)
            {
                return;
            }

            ClearSkillDrivers(masterPrefab);
            AddCombatDrivers(masterPrefab);
            AddChaseDrivers(masterPrefab);
        }

        public static void InitSummon(GameObject bodyPrefab, string masterName)
        {
            summonMasterPrefab = Prefabs.CloneDopplegangerMaster(bodyPrefab, SummonMasterName(masterName), "Merc");
            if (!summonMasterPrefab)
            {
                return;
            }

            CharacterMaster master = summonMasterPrefab.GetComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Player;

            ClearSkillDrivers(summonMasterPrefab);

            // Far from the leader: run back to them before anything else.
            AISkillDriver returnDriver = summonMasterPrefab.AddComponent<AISkillDriver>();
            returnDriver.customName = "ReturnToLeader";
            returnDriver.skillSlot = SkillSlot.None;
            returnDriver.moveTargetType = AISkillDriver.TargetType.CurrentLeader;
            returnDriver.minDistance = 60f;
            returnDriver.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            returnDriver.aimType = AISkillDriver.AimType.AtMoveTarget;
            returnDriver.shouldSprint = true;
            returnDriver.resetCurrentEnemyOnNextDriverSelection = true;

            AddCombatDrivers(summonMasterPrefab);

            // No enemy in reach: stay close to the leader.
            AISkillDriver followDriver = summonMasterPrefab.AddComponent<AISkillDriver>();
            followDriver.customName = "FollowLeader";
            followDriver.skillSlot = SkillSlot.None;
            followDriver.moveTargetType = AISkillDriver.TargetType.CurrentLeader;
            followDriver.minDistance = 8f;
            followDriver.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            followDriver.aimType = AISkillDriver.AimType.AtMoveTarget;
            followDriver.shouldSprint = true;

            AISkillDriver idleDriver = summonMasterPrefab.AddComponent<AISkillDriver>();
            idleDriver.customName = "IdleNearLeader";
            idleDriver.skillSlot = SkillSlot.None;
            idleDriver.moveTargetType = AISkillDriver.TargetType.CurrentLeader;
            idleDriver.movementType = AISkillDriver.MovementType.Stop;
            idleDriver.aimType = AISkillDriver.AimType.AtCurrentEnemy;
        }

        private static void ClearSkillDrivers(GameObject master)
        {
            foreach (AISkillDriver driver in master.GetComponents<AISkillDriver>())
            {
                Object.DestroyImmediate(driver);
            }
        }

        // Punch up close, shoot the held gear at mid range, dash in from afar.
        private static void AddCombatDrivers(GameObject master)
        {
            AISkillDriver primaryDriver = master.AddComponent<AISkillDriver>();
            primaryDriver.customName = "Punch";
            primaryDriver.skillSlot = SkillSlot.Primary;
            primaryDriver.requireSkillReady = true;
            primaryDriver.minDistance = 0f;
            primaryDriver.maxDistance = 6f;
            primaryDriver.selectionRequiresTargetLoS = false;
            primaryDriver.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            primaryDriver.activationRequiresAimConfirmation = true;
            primaryDriver.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            primaryDriver.moveInputScale = 1f;
            primaryDriver.aimType = AISkillDriver.AimType.AtCurrentEnemy;
            primaryDriver.buttonPressType = AISkillDriver.ButtonPressType.TapContinuous;

            AISkillDriver secondaryDriver = master.AddComponent<AISkillDriver>();
            secondaryDriver.customName = "ShootGear";
            secondaryDriver.skillSlot = SkillSlot.Secondary;
            secondaryDriver.minDistance = 6f;
            secondaryDriver.maxDistance = 40f;
            secondaryDriver.selectionRequiresTargetLoS = true;
            secondaryDriver.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            secondaryDriver.movementType = AISkillDriver.MovementType.StrafeMovetarget;
            secondaryDriver.aimType = AISkillDriver.AimType.AtCurrentEnemy;
            secondaryDriver.buttonPressType = AISkillDriver.ButtonPressType.Hold;

            AISkillDriver utilityDriver = master.AddComponent<AISkillDriver>();
            utilityDriver.customName = "DashIn";
            utilityDriver.skillSlot = SkillSlot.Utility;
            utilityDriver.requireSkillReady = true;
            utilityDriver.minDistance = 12f;
            utilityDriver.maxDistance = 50f;
            utilityDriver.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            utilityDriver.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            utilityDriver.aimType = AISkillDriver.AimType.AtCurrentEnemy;
            utilityDriver.shouldSprint = true;
        }

        private static void AddChaseDrivers(GameObject master)
        {
            AISkillDriver chaseDriver = master.AddComponent<AISkillDriver>();
            chaseDriver.customName = "Chase";
            chaseDriver.skillSlot = SkillSlot.None;
            chaseDriver.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            chaseDriver.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            chaseDriver.aimType = AISkillDriver.AimType.AtCurrentEnemy;
            chaseDriver.shouldSprint = true;

            AISkillDriver wanderDriver = master.AddComponent<AISkillDriver>();
            wanderDriver.customName = "Wander";
            wanderDriver.skillSlot = SkillSlot.None;
            wanderDriver.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            wanderDriver.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            wanderDriver.aimType = AISkillDriver.AimType.MoveDirection;
        }
    }
}

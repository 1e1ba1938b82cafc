using EvriNia.Modules;
using RoR2;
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
        }

        public static void InitSummon(GameObject bodyPrefab, string masterName)
        {
            summonMasterPrefab = Prefabs.CloneDopplegangerMaster(bodyPrefab, SummonMasterName(masterName), "Merc");
            CharacterMaster master = summonMasterPrefab.GetComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Player;
        }
    }
}

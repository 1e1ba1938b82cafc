// Stand-in for VRMod (the VR device host): the hand, muzzle and swing components of a VR hand prefab, holding what is set on them.
using RoR2;
using UnityEngine;

namespace VRMod
{
    public enum HandType { Dominant, NonDominant }

    public class Hand : MonoBehaviour
    {
        public HandType handType;
        public string bodyName;
        public bool useRay;
        public Muzzle[] muzzles;
        public CharacterModel.RendererInfo[] rendererInfos;
    }

    public class Muzzle : MonoBehaviour
    {
        public string[] entriesToReplaceIfDominant;
        public string[] entriesToReplaceIfNonDominant;
    }

    public class MeleeSkill : MonoBehaviour
    {
        public Transform weaponTip;
        public float speedThreshold;
        public string[] activatedSkills;
        public float activationTime;
    }
}

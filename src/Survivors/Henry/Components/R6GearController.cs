/*
 * Tracks which of four held gears a survivor carries, how much ammo is left in each, and which
 * models are shown. ResolvePair reads two loadout slots into a pair of gear indexes. Cycle steps
 * through that pair, and SetGear puts a skill override on the secondary and copies the gear's ammo
 * into the secondary's stock. Ammo is kept per gear, so swapping away keeps the count. ShowGear,
 * HideAll and LateUpdate toggle child objects found through the model's ChildLocator, showing the
 * sword and holding its pose while no gear is out; with the guard skill on the secondary, gear
 * changes leave the skill and stock alone.
 */
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    public class R6GearController : MonoBehaviour
    {
        /// <summary>
        /// Indexes into Gears and ammo, so their order must match Gears.
        /// </summary>
        public const int Rifle = 0;
        public const int Pistol = 1;
        public const int Slingshot = 2;
        public const int Shotgun = 3;

        public const string Slot1Name = "R6Gear1";
        public const string Slot2Name = "R6Gear2";

        /// <summary>
        /// IndexOfChoice returns a position in this array, and that position is used as a gear
        /// index.
        /// </summary>
        public static SkillDef[] choiceSkillDefs;

        /// <summary>
        /// These magazine sizes fill ammo in Awake and Reload.
        /// </summary>
        public static readonly GearInfo[] Gears = new GearInfo[]
        {
            new GearInfo { childName = "GearRifle", magazine = 20 },
            new GearInfo { childName = "GearPistol", magazine = 7 },
            new GearInfo { childName = "GearSlingshot", magazine = 1 },
            new GearInfo { childName = "GearShotgun", magazine = 6 }
        };

        public int gearIndex;
        public int[] ammo;
        /// <summary>
        /// Stays rifle and pistol until ResolvePair runs in Start.
        /// </summary>
        public int[] pair = new int[] { 0, 1 };
        public int punchHand = 1;

        private SkillLocator skillLocator;
        private CharacterBody body;
        private ChildLocator childLocator;
        private SkillDef overrideDef;
        private bool shown;
        private bool swordEquipped;
        private bool guardEquipped;

        public const string SwordChild = "GearSword";
        /// <summary>
        /// When set, HeldChild reports the bomb ahead of any gear or sword.
        /// </summary>
        public bool bombHeld;

        private Animator modelAnimator;
        /// <summary>
        /// Stays -1 when there is no animator or no such layer, which turns KeepSwordHoldPose off.
        /// </summary>
        private int gestureLayer = -1;
        private const string GestureLayerName = "Gesture, Override";
        private const string SwordHoldAnim = "GearHold";

        public int[] Pair
        {
            get { return pair; }
        }

        public string HeldChild
        {
            // Checks in order: the bomb, then the shown gear, then the sword if equipped; returns
            // null when nothing is held.
            get
            {
                if (bombHeld)
                    return "GearBomb";
                if (shown)
                    return Gears[gearIndex].childName;
                if (swordEquipped)
                    return SwordChild;
                return null;
            }
        }

        private void Awake()
        {
            skillLocator = GetComponent<SkillLocator>();
            body = GetComponent<CharacterBody>();
            // Every gear starts with a full magazine.
            ammo = new int[Gears.Length];
            for (int index = 0; index < Gears.Length; index++)
                ammo[index] = Gears[index].magazine;
        }

        private void Start()
        {
            ResolvePair();
            // Starts on the first slot's gear.
            gearIndex = pair[0];

            ModelLocator modelLocator = GetComponent<ModelLocator>();
            if (modelLocator && modelLocator.modelTransform)
            {
                childLocator = modelLocator.modelTransform.GetComponent<ChildLocator>();
                modelAnimator = modelLocator.modelTransform.GetComponent<Animator>();
                if (modelAnimator)
                    gestureLayer = modelAnimator.GetLayerIndex(GestureLayerName);
            }

            // Both flags compare base skills, so they reflect the loadout rather than any
            // override.
            swordEquipped = skillLocator && skillLocator.primary && HenrySurvivor.classicSwordSkillDef
                && skillLocator.primary.baseSkill == HenrySurvivor.classicSwordSkillDef;
            guardEquipped = skillLocator && skillLocator.secondary && HenrySurvivor.guardSkillDef
                && skillLocator.secondary.baseSkill == HenrySurvivor.guardSkillDef;

            // Hides every model including the sword; LateUpdate turns the sword back on when it is
            // equipped.
            HideAll();
            SyncStock();
        }

        // 로드아웃 슬롯 두 개에서 고른 장비 한 쌍을 정한다. 같은 장비면 두 번째를 다른 것으로 바꾼다.
        private void ResolvePair()
        {
            int first = 0;
            int second = 1;
            // Only skills named after the two slots and holding a known choice count, so a slot
            // that isn't found keeps its default.
            foreach (GenericSkill skill in GetComponents<GenericSkill>())
            {
                int choice = IndexOfChoice(skill.baseSkill);
                if (choice < 0)
                    continue;
                if (skill.skillName == Slot1Name)
                    first = choice;
                else if (skill.skillName == Slot2Name)
                    second = choice;
            }

            // When both slots hold the same gear, the second becomes the lowest other index: both
            // 2 gives {2, 0}, and both 0 gives {0, 1}.
            if (second == first)
            {
                for (int index = 0; index < Gears.Length; index++)
                {
                    if (index != first)
                    {
                        second = index;
                        break;
                    }
                }
            }

            pair = new int[] { first, second };
        }

        private static int IndexOfChoice(SkillDef def)
        {
            // Returns -1 for no skill, no table, or a skill that isn't in the table.
            if (!def || choiceSkillDefs == null)
                return -1;
            for (int index = 0; index < choiceSkillDefs.Length; index++)
            {
                if (choiceSkillDefs[index] == def)
                    return index;
            }
            return -1;
        }

        public bool IsAvailable(int index)
        {
            // True only for the two gears in the pair.
            return System.Array.IndexOf(Pair, index) >= 0;
        }

        public int CurrentAmmo
        {
            get { return ammo[gearIndex]; }
        }

        public int CurrentMagazine
        {
            get { return Gears[gearIndex].magazine; }
        }

        public bool TryConsumeAmmo()
        {
            // At zero nothing is consumed, and false tells the caller the shot can't be taken.
            if (ammo[gearIndex] <= 0)
                return false;
            ammo[gearIndex]--;
            SyncStock();
            return true;
        }

        public bool TryConsumeAmmoOf(int index)
        {
            if (index < 0 || index >= ammo.Length || ammo[index] <= 0)
                return false;
            ammo[index]--;
            // The stock mirrors only the current gear, so spending another gear's ammo leaves it
            // unchanged.
            if (index == gearIndex)
                SyncStock();
            return true;
        }

        public void Reload()
        {
            // Refills only the current gear.
            ammo[gearIndex] = Gears[gearIndex].magazine;
            SyncStock();
        }

        public void Cycle()
        {
            // Steps forward from the current gear with wraparound and takes the first gear in the
            // pair. With pair {0, 3} on gear 0, it skips 1 and 2 and picks 3; at step Gears.Length
            // it lands back on the current gear.
            for (int step = 1; step <= Gears.Length; step++)
            {
                int next = (gearIndex + step) % Gears.Length;
                if (IsAvailable(next))
                {
                    SetGear(next);
                    break;
                }
            }
            Log.Info(string.Format("[R6] gear -> {0}, skill={1}, ammo={2}", gearIndex, skillLocator?.secondary?.skillDef?.skillName, ammo[gearIndex]));
        }

        private void SetGear(int index)
        {
            // With guard on the secondary, or no secondary, only the index and shown model change;
            // the skill and stock stay untouched.
            if (guardEquipped || !skillLocator || !skillLocator.secondary)
            {
                gearIndex = index;
                if (shown)
                    ShowGear(gearIndex, true);
                return;
            }

            GenericSkill secondary = skillLocator.secondary;
            // The old override is removed before gearIndex changes, so overrides set by this
            // component never stack.
            if (overrideDef)
                secondary.UnsetSkillOverride(this, overrideDef, GenericSkill.SkillOverridePriority.Contextual);
            overrideDef = null;

            gearIndex = index;
            SkillDef gearSkill = Gears[index].skillDef;
            // No override is set when the gear has no skill or its skill already is the base,
            // which leaves the base skill active.
            if (gearSkill && gearSkill != secondary.baseSkill)
            {
                secondary.SetSkillOverride(this, gearSkill, GenericSkill.SkillOverridePriority.Contextual);
                overrideDef = gearSkill;
            }

            // The stock is written after the override is set, so the secondary shows the new
            // gear's remaining ammo.
            SyncStock();
            if (shown)
                ShowGear(gearIndex, true);
        }

        private void SyncStock()
        {
            // With guard on the secondary, the stock is left to the guard skill.
            if (guardEquipped)
                return;
            if (skillLocator && skillLocator.secondary)
                skillLocator.secondary.stock = ammo[gearIndex];
        }

        public void ShowGear(int index, bool show)
        {
            // shown is recorded even without a ChildLocator, so HeldChild and LateUpdate still
            // follow it.
            shown = show;
            HideAll();
            if (!childLocator)
                return;

            if (!show)
            {
                // Putting a gear away brings the sword back if it is equipped.
                ShowSword(swordEquipped);
                return;
            }

            GameObject gear = childLocator.FindChildGameObject(Gears[index].childName);
            if (gear)
                gear.SetActive(true);
        }

        private void HideAll()
        {
            if (!childLocator)
                return;
            foreach (GearInfo info in Gears)
            {
                GameObject gear = childLocator.FindChildGameObject(info.childName);
                if (gear)
                    gear.SetActive(false);
            }
            // The sword is hidden too, so ShowGear starts with nothing visible.
            ShowSword(false);
        }

        public void ShowSword(bool show)
        {
            if (!childLocator)
                return;
            GameObject sword = childLocator.FindChildGameObject(SwordChild);
            if (sword)
                sword.SetActive(show);
        }

        private void LateUpdate()
        {
            // Runs only while the sword is equipped and no gear is out.
            if (!swordEquipped || shown || !childLocator)
                return;

            GameObject sword = childLocator.FindChildGameObject(SwordChild);
            // For the local player the sword stays hidden while R6VRHand is active; otherwise it
            // is turned back on whenever it has been disabled.
            bool vrHandActive = R6VRHand.Active && body && body.hasEffectiveAuthority && body.isPlayerControlled;
            if (sword && !sword.activeSelf && !vrHandActive)
                sword.SetActive(true);
            if (sword)
                KeepSwordHoldPose();
        }

        private void KeepSwordHoldPose()
        {
            if (!modelAnimator || gestureLayer < 0 || !modelAnimator.isActiveAndEnabled)
                return;
            // Waits until the gesture layer is idle in BufferEmpty and not blending, so other
            // gesture animations aren't cut off, then cross-fades into the hold pose over 0.15 s.
            if (modelAnimator.IsInTransition(gestureLayer))
                return;
            if (!modelAnimator.GetCurrentAnimatorStateInfo(gestureLayer).IsName("BufferEmpty"))
                return;
            modelAnimator.CrossFadeInFixedTime(SwordHoldAnim, 0.15f, gestureLayer);
        }

        /// <summary>
        /// childName names the model child that ShowGear toggles, magazine is the full ammo count,
        /// and skillDef, when set, becomes the secondary override in SetGear.
        /// </summary>
        public class GearInfo
        {
            public string childName;
            public int magazine;
            public SkillDef skillDef;
        }
    }
}

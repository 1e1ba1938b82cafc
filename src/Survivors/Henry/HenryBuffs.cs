using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry
{
    // The survivor's buffs. Their effects live in the stat hook (HenrySurvivor.RecalculateStatsAPI_GetStatCoefficients):
    // armorBuff gives +300 armour after a dash, unstoppableBuff the Unstoppable move speed and damage bonus.
    public static class HenryBuffs
    {
        // The armour buff the dash (Roll) leaves behind.
        public static BuffDef armorBuff;

        // Active while the Unstoppable special runs (R6Unstoppable, R6UnstoppableAura).
        public static BuffDef unstoppableBuff;

        public static void Init(AssetBundle assetBundle)
        {
            armorBuff = Modules.Content.CreateAndAddBuff("R6ArmorBuff",
                LegacyResourcesAPI.Load<BuffDef>("BuffDefs/ArmorBoost").iconSprite,
                Color.white,
                false,
                false);

            unstoppableBuff = Modules.Content.CreateAndAddBuff("R6UnstoppableBuff",
                assetBundle.LoadAsset<Sprite>("texR6UnstoppableIcon"),
                new Color(1f, 0.35f, 0.2f),
                false,
                false);
        }
    }
}

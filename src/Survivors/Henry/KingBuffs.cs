/*
 * Creates and registers the character's seven buff definitions, taking icon sprites from existing
 * game buffs and falling back to another sprite when one fails to load. The static fields are read
 * later by the stat hook, the second-heart hook and the slow bubble, so Init must run before any
 * of those read them.
 */
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry
{
    public static class KingBuffs
    {
        public static BuffDef sandevistan;
        public static BuffDef gorillaOverdrive;
        public static BuffDef secondHeartTrigger;
        public static BuffDef secondHeartArmor;
        public static BuffDef timeSlow;
        public static BuffDef cyberpsycho;
        public static BuffDef gashMark;

        public static void Init()
        {
            // Each lookup loads the buff twice: once to test that it exists and once to take its
            // icon. Cyan and red fall back to null, so buffs using them may show no icon.
            Sprite cyan = LegacyResourcesAPI.Load<BuffDef>("BuffDefs/CloakSpeed") ? LegacyResourcesAPI.Load<BuffDef>("BuffDefs/CloakSpeed").iconSprite : null;
            Sprite red = LegacyResourcesAPI.Load<BuffDef>("BuffDefs/ArmorBoost") ? LegacyResourcesAPI.Load<BuffDef>("BuffDefs/ArmorBoost").iconSprite : null;
            // Orange falls back to the red icon, and later sprites fall back in a chain: icy to
            // cyan and mark to orange.
            Sprite orange = LegacyResourcesAPI.Load<BuffDef>("BuffDefs/PowerBuff") ? LegacyResourcesAPI.Load<BuffDef>("BuffDefs/PowerBuff").iconSprite : red;

            sandevistan = Modules.Content.CreateAndAddBuff("KingSandevistan", cyan, new Color(0.30f, 1f, 0.75f), false, false);
            gorillaOverdrive = Modules.Content.CreateAndAddBuff("KingGorillaOverdrive", orange, new Color(1f, 0.2f, 0.15f), false, false);
            // Hidden marker with no icon. The second-heart hook adds it for one second when it
            // absorbs a lethal hit.
            secondHeartTrigger = Modules.Content.CreateAndAddBuff("KingSecondHeartTrigger", null, Color.red, false, false);
            secondHeartTrigger.isHidden = true;
            Sprite icy = LegacyResourcesAPI.Load<BuffDef>("BuffDefs/Slow50") ? LegacyResourcesAPI.Load<BuffDef>("BuffDefs/Slow50").iconSprite : cyan;
            // timeSlow and gashMark are the only buffs created with the final flag set to true.
            timeSlow = Modules.Content.CreateAndAddBuff("KingTimeSlow", icy, new Color(0.45f, 1f, 0.70f), false, true);
            cyberpsycho = Modules.Content.CreateAndAddBuff("KingCyberpsycho", orange, new Color(1f, 0.05f, 0.1f), false, false);
            Sprite mark = LegacyResourcesAPI.Load<BuffDef>("BuffDefs/DeathMark") ? LegacyResourcesAPI.Load<BuffDef>("BuffDefs/DeathMark").iconSprite : orange;
            gashMark = Modules.Content.CreateAndAddBuff("KingGashMark", mark, new Color(1f, 0.15f, 0.1f), false, true);
            secondHeartArmor = Modules.Content.CreateAndAddBuff("KingSecondHeartArmor", red, new Color(1f, 0.25f, 0.25f), false, false);
        }
    }
}

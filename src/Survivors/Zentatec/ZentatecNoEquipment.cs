/*
 * Stops the body named "ZentatecBody" from firing equipment by hooking
 * EquipmentSlot.ExecuteIfReady once. It returns false for that body and calls the original method
 * for every other body. If the check throws, it logs a warning and falls through to the original
 * method.
 */
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Zentatec
{
    // 다스톤은 장비 없이 싸운다 — EquipmentSlot.ExecuteIfReady를 훅해 ZentatecBody의 장비 발동을 막는다.
    public static class ZentatecNoEquipment
    {
        private static bool hooked;

        public static void Init()
        {
            // Prevents a second subscription, which would run the hook twice per call.
            if (hooked) return;
            hooked = true;
            On.RoR2.EquipmentSlot.ExecuteIfReady += EquipmentSlot_ExecuteIfReady;
        }

        private static bool EquipmentSlot_ExecuteIfReady(On.RoR2.EquipmentSlot.orig_ExecuteIfReady orig, EquipmentSlot self)
        {
            try
            {
                var body = self ? self.characterBody : null;
                // FindBodyIndex gives None when no such body exists, so the None check stops a
                // body with no index from matching.
                if (body && body.bodyIndex != BodyIndex.None
                         && body.bodyIndex == BodyCatalog.FindBodyIndex("ZentatecBody")) return false;
            }
            catch (System.Exception e)
            {
                Log.Warning("[Zentatec] 장비 막기 실패: " + e.Message);
            }
            return orig(self);
        }
    }
}

/*
 * Registers the character's VR hands only when both VR and motion controls are on. It marks the
 * custom hand active, adds vignette to two movement states and defers prefab building until the
 * game finishes loading.
 */
using UnityEngine;
using VRAPI;
using EvriNia.Survivors.Henry.SkillStates.R6;

namespace EvriNia.Survivors.Henry.Components
{
    static class R6VRCompat
    {
        internal static void Init()
        {
            if (!VR.enabled || !MotionControls.enabled)
            {
                Log.Info("[R6][VR] VRAPI 있음, VR 모드 또는 모션 컨트롤 꺼짐 → VR 손 등록 안 함");
                return;
            }
            R6VRHand.Active = true;
            VR.AddVignetteState(typeof(R6Dash));
            VR.AddVignetteState(typeof(R6BombJump));
            RoR2.RoR2Application.onLoad += OnLoad;
        }

        private static void OnLoad()
        {
            try
            {
                foreach (var prefab in R6VRHand.BuildPrefabs(RoR2.BodyCatalog.FindBodyPrefab("R6AvatarBody")))
                    MotionControls.AddHandPrefab(prefab);
                Log.Info("[R6][VR] R6 전용 VR 손 등록 완료 (주 손: 주먹+기어, 보조 손: 주먹)");
            }
            catch (System.Exception e) { Log.Error("[R6][VR] VR 손 만들기 실패 → VR 모드 자동 손 사용: " + e); }
        }
    }
}

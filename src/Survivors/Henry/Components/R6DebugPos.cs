/*
 * Debug helper that writes the local player's foot position and facing to the log and to chat when
 * the key is pressed. Tick polls Input.GetKeyDown, so it reacts only if a caller runs it every
 * frame, and count numbers the entries across presses.
 */
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    // 배치 좌표 추출용 디버그: 단축키를 누르면 현재 플레이어 발 위치와
    // 바라보는 방향(yaw, aim)을 로그+채팅에 남김.
    public static class R6DebugPos
    {
        /// <summary>
        /// Public static, so changing it at run time changes which key Tick reacts to.
        /// </summary>
        public static KeyCode key = KeyCode.F8;
        private static int count;

        public static void Tick()
        {
            if (!Input.GetKeyDown(key)) return;
            LocalUser lu = LocalUserManager.GetFirstLocalUser();
            CharacterBody body = lu?.cachedBody;
            if (body == null)
            {
                Log.Info("[R6][POS] 캐릭터 없음");
                return;
            }
            SceneDef scene = SceneCatalog.mostRecentSceneDef;
            string sceneName = scene != null ? scene.cachedName : "?";
            Vector3 foot = body.footPosition;
            Vector3 aim = body.inputBank != null ? body.inputBank.aimDirection : body.transform.forward;
            Vector3 flat = new Vector3(aim.x, 0f, aim.z);
            // Yaw comes only from the horizontal part of the aim: aim (1, 0, 0) gives 90, and a
            // near-vertical aim with no horizontal part falls back to 0.
            float yaw = flat.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(flat).eulerAngles.y : 0f;
            count++;
            string line = string.Format(
                "[R6][POS] #{0} scene={1} foot=({2:F2}, {3:F2}, {4:F2}) yaw={5:F1} aim=({6:F3}, {7:F3}, {8:F3})",
                count,
                sceneName,
                foot.x, foot.y, foot.z,
                yaw,
                aim.x, aim.y, aim.z);
            Log.Info(line);
            Chat.AddMessage(line);
        }
    }
}

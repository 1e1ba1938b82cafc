/*
 * Gives the character one revive per stage. A hook on master body death decides on the server
 * whether the passive applies, records the master and starts a coroutine. After three seconds the
 * coroutine respawns the body where it died, gives brief invincibility and caps its health at
 * half. The respawn call and the health write both use reflection, so they adapt to whichever
 * members the game exposes. The used set is cleared at every stage start and run start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace EvriNia.Survivors.Henry.Components
{
    public static class R6Respawn
    {
        /// <summary>
        /// Keyed by master, so each player gets at most one revive until the next clear.
        /// </summary>
        private static readonly HashSet<CharacterMaster> usedThisStage = new();
        private static MethodInfo respawnMethod;
        /// <summary>
        /// Ensures the method scan runs only once, even when it finds nothing.
        /// </summary>
        private static bool respawnSearched;

        /// <summary>
        /// Call once; a second call would add the hook and both handlers again.
        /// </summary>
        public static void Init()
        {
            On.RoR2.CharacterMaster.OnBodyDeath += CharacterMaster_OnBodyDeath;
            Stage.onServerStageBegin += (_) => usedThisStage.Clear();
            Run.onRunStartGlobal += (_) => usedThisStage.Clear();
        }

        public static bool HasRespawnPassive(CharacterBody body)
        {
            var def = HenryUnlockables.respawnUnlockableDef;
            // Requires the unlockable def, a master and a network user, so masters without a
            // player controller always return false.
            if (!body || !def || !body.master) return false;
            var pcmc = body.master.playerCharacterMasterController;
            var user = pcmc ? pcmc.networkUser : null;
            if (!user) return false;
            return user.unlockables.Contains(def);
        }

        // 다른 강생 아이템(로켓)이 이미 목숨 역할을 하는데 패시브까지 켜면 두 번 발동함
        private static bool HasOtherExtraLife(CharacterMaster master)
        {
            var inv = master.inventory;
            if (!inv) return false;
            if (inv.GetItemCount(RoR2Content.Items.ExtraLife.itemIndex) > 0) return true;
            // The void variant's def is null-checked before its index is read.
            if (DLC1Content.Items.ExtraLifeVoid
                && inv.GetItemCount(DLC1Content.Items.ExtraLifeVoid.itemIndex) > 0) return true;
            return false;
        }

        private static void CharacterMaster_OnBodyDeath(On.RoR2.CharacterMaster.orig_OnBodyDeath orig,
            CharacterMaster self, CharacterBody body)
        {
            // Evaluated before orig runs, together with the foot position and facing, so every
            // check sees the body as it was at death.
            bool shatter = NetworkServer.active && self && body
                           && body.bodyIndex == BodyCatalog.FindBodyIndex(Modules.Characters.CharacterBase<HenrySurvivor>.instance.bodyName)
                           && HasRespawnPassive(body)
                           && !usedThisStage.Contains(self)
                           && !HasOtherExtraLife(self);
            // 죽은 자리와 방향을 기억해 두고 잠시 후 그 자리에서 부활
            var foot = body ? body.footPosition : Vector3.zero;
            // Falls back to identity facing when the body has no direction component.
            var rot = body && body.characterDirection ? Quaternion.LookRotation(body.characterDirection.forward) : Quaternion.identity;
            orig(self, body);
            if (!shatter) return;
            usedThisStage.Add(self);
            self.preventGameOver = true;
            // The coroutine runs on the master, so it stops if the master object is destroyed.
            self.StartCoroutine(RespawnLater(self, foot, rot));
        }

        private static IEnumerator RespawnLater(CharacterMaster master, Vector3 foot, Quaternion rot)
        {
            yield return new WaitForSeconds(3f);
            // Master and server state are checked again because either can change during the
            // three-second wait.
            if (!master || !NetworkServer.active) yield break;

            var body = CallRespawn(master, foot, rot);
            if (!body)
            {
                Log.Warning("[R6] 리스폰 실패 (Respawn 호출 결과 없음)");
                yield break;
            }

            body.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 2f);
            yield return new WaitForSeconds(0.1f);
            // The body and its health component are checked again after the short
            // realtime-independent delay, since either may be gone by then.
            if (body && body.healthComponent) SetHealthFraction(body.healthComponent, 0.5f);
        }

        // Respawn 의 선택 인자(현재체력, 무적시간 등) 는 버전/유물에 따라 개수가 달라서
        // 존재하는 오버로드에 맞춰 인자를 채워 호출함
        private static CharacterBody CallRespawn(CharacterMaster master, Vector3 foot, Quaternion rot)
        {
            if (!respawnSearched)
            {
                respawnSearched = true;
                foreach (var m in typeof(CharacterMaster).GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (m.Name != "Respawn") continue;
                    var ps = m.GetParameters();
                    if (ps.Length < 2) continue;
                    if (ps[0].ParameterType != typeof(Vector3) || ps[1].ParameterType != typeof(Quaternion)) continue;
                    // Among Respawn overloads that start with (Vector3, Quaternion), keeps the one
                    // with the most parameters; on a tie the first one found stays. With 2- and
                    // 4-parameter overloads, the 4-parameter one is used.
                    if (respawnMethod == null || ps.Length > respawnMethod.GetParameters().Length) respawnMethod = m;
                }
                if (respawnMethod == null) Log.Error("[R6] CharacterMaster.Respawn(Vector3, Quaternion, ...) 를 못 찾음");
            }
            if (respawnMethod == null) return null;

            var pars = respawnMethod.GetParameters();
            var args = new object[pars.Length];
            args[0] = foot;
            args[1] = rot;
            // Every extra bool gets true, other parameters get their declared default, and the
            // rest get a zero value or null. For example, (Vector3, Quaternion, bool, float = 0)
            // receives true and 0.
            for (int i = 2; i < pars.Length; i++)
            {
                if (pars[i].ParameterType == typeof(bool)) args[i] = true;
                else if (pars[i].HasDefaultValue) args[i] = pars[i].DefaultValue;
                else args[i] = pars[i].ParameterType.IsValueType ? Activator.CreateInstance(pars[i].ParameterType) : null;
            }
            // A result that is not a CharacterBody becomes null, which RespawnLater logs as a
            // failure.
            return respawnMethod.Invoke(master, args) as CharacterBody;
        }

        private static void SetHealthFraction(HealthComponent hc, float fraction)
        {
            // 체력이 목표치보다 높을 때만 50% 로 낮춤
            float target = hc.fullHealth * fraction;
            // Health is only ever lowered. With fullHealth 200 the target is 100: health 200
            // becomes 100, and health 80 stays 80.
            if (hc.health <= target) return;
            // Tries the Networkhealth property first, then the raw health field; if neither is
            // found, the body keeps the health it spawned with.
            var prop = typeof(HealthComponent).GetProperty("Networkhealth", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (prop != null && prop.CanWrite) { prop.SetValue(hc, target, null); return; }
            var field = typeof(HealthComponent).GetField("health", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null) { field.SetValue(hc, target); return; }
            Log.Warning("[R6] 리스폰 체력 조정 실패 (health 필드 없음) → 체력 100%로 부활");
        }
    }
}

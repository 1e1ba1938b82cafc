/*
 * Shares the curse's remaining time with clients. The server stores the moment the longest curse
 * timer will end and syncs it, and clients subtract the current server time from it. Init hooks
 * buff icon updates so that each curse icon gets one SasukeBuffCountdown.
 */
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia {
    public class SasukeCurseTimer : NetworkBehaviour {
        CharacterBody body;
        float serverEnd;
        public static void Init() {
            On.RoR2.UI.BuffIcon.UpdateIcon += (orig, self) => {
                orig(self);
                if (self.buffDef == SasukeKit.curse && !self.GetComponent<SasukeBuffCountdown>())
                    self.gameObject.AddComponent<SasukeBuffCountdown>();
            };
        }
        void Awake() { body = GetComponent<CharacterBody>(); }
        public float Remaining {
            get {
                if (!body || !body.HasBuff(SasukeKit.curse)) return 0;
                if (NetworkServer.active) return Actual();
                // Clients clamp at 0, so an end time already past the current server time reads as
                // no time left.
                return Mathf.Max(0, serverEnd - ((NetworkManagerSystem)NetworkManager.singleton).serverFixedTime);
            }
        }
        /// <summary>
        /// Returns the longest timer among the body's curse entries, or 0 when there are none.
        /// </summary>
        float Actual() {
            var best = 0f;
            if (body && body.HasBuff(SasukeKit.curse))
                foreach (var timed in body.timedBuffs)
                    if (timed.buffIndex == SasukeKit.curse.buffIndex)
                        best = Mathf.Max(best, timed.timer);
            return best;
        }
        void FixedUpdate() {
            if (!NetworkServer.active) return;
            var actual = Actual();
            // For example, 3 s left at server time 10 gives an end of 13; a tick later, at 10.02
            // with 2.98 s left, the end is still 13, so nothing is resent.
            var next = actual > 0 ? ((NetworkManagerSystem)NetworkManager.singleton).serverFixedTime + actual : 0;
            // A sync happens only when the end moves by more than 0.05 s, such as on a refresh or
            // an expiry, not on every tick.
            if (Mathf.Abs(next - serverEnd) > .05f) { serverEnd = next; SetDirtyBit(1); }
        }
        public override bool OnSerialize(NetworkWriter writer, bool initialState) {
            writer.Write(serverEnd);
            return true;
        }
        public override void OnDeserialize(NetworkReader reader, bool initialState) {
            serverEnd = reader.ReadSingle();
        }
    }
}

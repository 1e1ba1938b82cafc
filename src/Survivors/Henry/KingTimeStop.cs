/*
 * Holds back Special-sourced hits dealt by an attacker with the sandevistan buff, then replays
 * them on the server once the buff ends. The TakeDamage hook swallows each qualifying hit into an
 * entry for that attacker and victim. MarkFling records launch settings on the same entries. Each
 * fixed update, the entries of attackers whose buff has ended or whose body is gone get staggered
 * release times. Due entries re-apply their hits, spawn effects and sounds, and launch the victim.
 * The releasing flag keeps the replayed hits from being caught by the hook again.
 */
using System.Collections.Generic;
using EvriNia.Survivors.Henry.Components;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Henry
{
    // While the King's sandevistan is out, time stops for the enemies he hits. Every hit whose
    // damage source is DamageSource.Special is swallowed instead of landing and goes into a
    // ledger. When the effect ends the ledger is cast back over the victims in order, the
    // pent-up hits landing in a short staggered burst.
    public static class KingTimeStop
    {
        /// <summary>
        /// One victim's held hits from one attacker, plus the launch settings used when they are
        /// released.
        /// </summary>
        class Entry
        {
            public CharacterBody  owner;
            public HealthComponent victim;
            public Vector3 dir;
            public float scale, splash;
            public bool crit, fling;
            public readonly List<DamageInfo> hits = new List<DamageInfo>();
            /// <summary>
            /// MarkFling only raises this with Max, so an entry never ends up with an upward factor
            /// below 1.
            /// </summary>
            public float up = 1f;
        }

        /// <summary>
        /// Keyed by attacker, then by victim, so repeated hits on one victim collect in one entry
        /// and a whole attacker's batch can be released together.
        /// </summary>
        static readonly Dictionary<CharacterBody, Dictionary<HealthComponent, Entry>> ledger = new();
        /// <summary>
        /// Each entry is paired with the Time.fixedTime at which it is released.
        /// </summary>
        static readonly List<KeyValuePair<float, Entry>> pending = new();
        /// <summary>
        /// Keys to remove are gathered here first, because ledger can't be changed while it is
        /// being enumerated.
        /// </summary>
        static readonly List<CharacterBody> scratch = new();
        /// <summary>
        /// True only while Release re-applies stored hits, so Hold passes them straight through
        /// instead of storing them again.
        /// </summary>
        static bool releasing;

        public static void Init()
        {
            On.RoR2.HealthComponent.TakeDamage += Hold;
            RoR2Application.onFixedUpdate += Tick;
            Run.onRunDestroyGlobal += _ => { ledger.Clear(); pending.Clear(); };
        }

        public static bool Holding(CharacterBody king) =>
            king && king.HasBuff(KingBuffs.sandevistan);

        static Entry Get(CharacterBody owner, HealthComponent victim)
        {
            if (!ledger.TryGetValue(owner, out var onBody)) onBody = ledger[owner] = new();
            // Both levels are created on demand, and a new entry starts with Entry's defaults,
            // including up = 1.
            if (!onBody.TryGetValue(victim, out var e)) onBody[victim] = e = new() { owner = owner, victim = victim };
            return e;
        }

        static void Hold(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo info)
        {
            // Hits go through as normal unless they are live Special-sourced hits with an
            // attacker, taken on the server and outside a release.
            if (releasing || !NetworkServer.active || !self || !self.alive || info == null || !info.attacker
                || info.damageType.damageSource != DamageSource.Special)
            { orig(self, info); return; }

            var king = info.attacker.GetComponent<CharacterBody>();
            // Self-hits, attackers without the buff and attackers that KingHooks.IsKing rejects
            // also go through.
            if (!king || king == self.body || !Holding(king) || !KingHooks.IsKing(king))
            { orig(self, info); return; }

            var e = Get(king, self);
            // Sparks mark only the first held hit on a victim, not every one.
            if (e.hits.Count == 0 && self.body)
                EffectManager.SpawnEffect(KingAssets.redSparks, new EffectData
                {
                    origin = self.body.corePosition, scale = 0.8f,
                }, true);
            // orig is not called, so the hit does no damage now and waits for Release.
            e.hits.Add(info);
            // Without a fling, the direction follows the latest hit, flattened to horizontal from
            // attacker to victim. Once MarkFling has set a direction, later hits leave it alone.
            if (!e.fling)
            {
                var pull = self.transform.position - king.transform.position; pull.y = 0f;
                e.dir = pull;
            }
        }

        // A punch during the time stop adds its launch onto the entry.
        public static void MarkFling(CharacterBody king, CharacterBody victim, Vector3 dir,
            float scale, float up, float splash = 0f, bool crit = false)
        {
            if (!NetworkServer.active || !king || !victim || !victim.healthComponent) return;
            var e = Get(king, victim.healthComponent);
            e.fling = true; e.dir = dir;
            // Several punches merge by taking the largest scale, upward factor and splash, and
            // crit sticks once any punch crits. The direction comes from the latest punch.
            e.scale = Mathf.Max(e.scale, scale);
            e.up = Mathf.Max(e.up, up);
            e.splash = Mathf.Max(e.splash, splash);
            e.crit |= crit;
        }

        static void Tick()
        {
            if (!NetworkServer.active) return;

            scratch.Clear();
            // A batch is released once its attacker's buff is gone or its body has been destroyed.
            foreach (var kv in ledger)
                if (!kv.Key || !Holding(kv.Key)) scratch.Add(kv.Key);
            foreach (var king in scratch)
            {
                int n = 0;
                // Each victim's delay is 0.02 s, plus 0.035 s for each step of n as it cycles
                // through 0 to 4, plus up to 0.03 s at random. The fifth victim lands 0.16 to 0.19
                // s out. The sixth (n = 5) shares the first slot, 0.02 to 0.05 s out.
                foreach (var e in ledger[king].Values)
                    pending.Add(new(Time.fixedTime + 0.02f + 0.035f * (n++ % 5) + Random.Range(0f, 0.03f), e));
                ledger.Remove(king);
            }

            // Going backwards lets RemoveAt drop fired entries without skipping the next one.
            for (int i = pending.Count - 1; i >= 0; i--)
                if (pending[i].Key <= Time.fixedTime) { var e = pending[i].Value; pending.RemoveAt(i); Release(e); }
        }

        static void Release(Entry e)
        {
            var victim = e.victim;
            // A victim destroyed in the meantime gets no burst at all.
            if (!victim || !victim.body) return;
            var body = victim.body;
            // Every stored hit lands at the victim's position at release time.
            var pos = body.corePosition;
            int n = e.hits.Count;

            if (n > 0 && victim.alive)
            {
                releasing = true;
                // The loop stops once the victim dies, so any leftover hits are dropped.
                try { foreach (var d in e.hits) { if (!victim.alive) break; d.position = pos; victim.TakeDamage(d); } }
                finally { releasing = false; }
            }

            // Effect size grows by a quarter per stored hit and caps at 3, so 4 hits give 2 and 8
            // or more give 3. An entry made only by MarkFling has n = 0 and still gets the scale-1
            // effects.
            float scale = Mathf.Min(3f, 1f + 0.25f * n);
            if (KingAssets.fistImpact) EffectManager.SpawnEffect(KingAssets.fistImpact, new EffectData
            {
                origin = pos, scale = 1.2f * scale,
                rotation = Quaternion.LookRotation(e.dir.sqrMagnitude > 0.01f ? e.dir : Vector3.forward),
            }, true);
            if (KingAssets.redNova) EffectManager.SpawnEffect(KingAssets.redNova, new EffectData
            {
                origin = pos, scale = 0.6f * scale,
            }, true);
            // Volume also grows per hit, with a cap: 3 hits give 0.96 here and 1.06 on the body
            // sound.
            KingAudio.PlayAt(KingAudio.HitFace,   pos, Mathf.Min(1.3f, 0.6f + 0.12f * n), Random.Range(0.9f, 1.05f));
            KingAudio.PlayAt(KingAudio.BodyHeavy, pos, Mathf.Min(1.4f, 0.7f + 0.12f * n), 0.6f, 0.01f);
            if (e.owner) KingAssets.Shake(pos, 0.8f + 0.25f * n, 0.15f, 30f);

            // A victim killed by the burst is always launched, at a strength of at least 0.8 and
            // with splash. A survivor is launched only if a punch marked it, at 60 % of the marked
            // scale and with no splash.
            if (!victim.alive)
                KingFling.Launch(body, e.dir, Mathf.Max(0.8f, e.fling ? e.scale : 0.6f), e.owner ? e.owner.gameObject : null,
                    0f, e.splash, e.crit, e.up);
            else if (e.fling)
                KingFling.Launch(body, e.dir, e.scale * 0.6f, e.owner ? e.owner.gameObject : null,
                    0f, 0f, e.crit, e.up);
        }
    }
}

/*
 * Tracks the thralls and the single colossus summoned for one character body. Thralls are capped
 * at MaxThralls, and the oldest is killed to make room for a new one. A thrall reported lost
 * through NotifyThrallLost refunds a special stock, but only while the special skill is
 * "InvokerRaiseThrall". A colossus summon takes two steps: TrySummonColossus starts a windup,
 * FixedUpdate counts it down on the server, and CompleteColossusSummon spawns the colossus,
 * killing any previous one. A separate mark window is opened by ArmMarkOnNextHit and closed by the
 * first TryConsumeMarkHit inside it.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using EvriNia.Survivors.Henry.SkillStates;

namespace EvriNia.Survivors.Henry.Components
{
    public class InvokerConjurerController : MonoBehaviour
    {
        public const int MaxThralls = 3;

        private readonly List<CharacterMaster> thralls = new List<CharacterMaster>();
        private CharacterMaster colossus;
        /// <summary>
        /// Holds a Time.time deadline; -1 means the window is closed.
        /// </summary>
        private float markWindowEnd = -1f;
        /// <summary>
        /// Holds the seconds left before the colossus spawns; any negative value means no summon is
        /// pending.
        /// </summary>
        private float summonWindup = -1f;
        private CharacterBody body;

        private void FixedUpdate()
        {
            if (summonWindup < 0f) return;
            // Losing server authority, or the caster dying, cancels the pending summon without
            // spawning anything.
            if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive)
            {
                summonWindup = -1f;
                return;
            }
            summonWindup -= Time.fixedDeltaTime;
            if (summonWindup <= 0f)
            {
                summonWindup = -1f;
                CompleteColossusSummon();
            }
        }

        private void OnDisable()
        {
            summonWindup = -1f;
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        public void ArmMarkOnNextHit(float duration)
        {
            markWindowEnd = Time.time + duration;
        }

        public bool TryConsumeMarkHit()
        {
            // Example: armed at time 10 with duration 2, a hit at 11.5 returns true and closes the
            // window, and any later call returns false because Time.time exceeds -1.
            if (Time.time > markWindowEnd) return false;
            markWindowEnd = -1f;
            return true;
        }

        public void RegisterThrall(CharacterMaster master)
        {
            // Pruning first stops dead thralls from counting toward the cap.
            CleanupDeadThralls();
            if (master == null)
            {
                return;
            }
            // With three live thralls, registering a fourth removes index 0 and kills its body if
            // it still has one, leaving room for the new entry.
            while (thralls.Count >= MaxThralls)
            {
                CharacterMaster oldest = thralls[0];
                thralls.RemoveAt(0);
                if (oldest && oldest.hasBody) oldest.TrueKill();
            }
            if (!thralls.Contains(master))
            {
                thralls.Add(master);
            }
        }

        public void NotifyThrallLost(CharacterMaster master)
        {
            // Masters already pruned by CleanupDeadThralls or evicted at the cap are no longer in
            // the list, so they give no refund.
            if (thralls.Remove(master))
            {
                RefundSpecialStock();
            }
        }

        public bool TrySummonColossus()
        {
            // Calls made while a windup is already pending return false, so a second summon cannot
            // begin until the first one completes or is cancelled.
            if (!NetworkServer.active || !body || !HenryAssets.colossusMasterPrefab || summonWindup >= 0f) return false;
            // Attack speed is floored at 0.1 so the division stays bounded. For a base duration of
            // 1 second at attack speed 2, duration is 0.5 and the windup is 0.175 seconds.
            float duration = RaiseThrall.baseDuration / Mathf.Max(0.1f, body.attackSpeed);
            summonWindup = duration * 0.35f;
            if (HenryAssets.summonGestureEffect)
            {
                // The full duration travels in genericFloat, and the networked reference ties the
                // gesture effect to the caster's object.
                EffectData data = new EffectData { origin = body.corePosition, genericFloat = duration, forceUnpooled = true };
                data.SetNetworkedObjectReference(body.gameObject);
                EffectManager.SpawnEffect(HenryAssets.summonGestureEffect, data, true);
            }
            return true;
        }

        private bool CompleteColossusSummon()
        {
            if (!NetworkServer.active || body == null || HenryAssets.colossusMasterPrefab == null) return false;
            // Killing the previous colossus first keeps at most one alive at a time.
            if (colossus != null && colossus.hasBody) colossus.TrueKill();

            Vector3 forward = body.characterDirection ? body.characterDirection.forward : body.transform.forward;
            // The fallback anchor is 5 m ahead of and 2 m above the feet. A 1 m sphere cast starts
            // 10 m above the point 5 m ahead of the core and sweeps 20 m down against world
            // geometry; on a hit, the anchor becomes 1.6 m above the hit point.
            Vector3 anchor = body.footPosition + forward * 5f + Vector3.up * 2f;
            RaycastHit hit;
            if (Physics.SphereCast(body.corePosition + forward * 5f + Vector3.up * 10f, 1f, Vector3.down,
                    out hit, 20f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                anchor = hit.point + Vector3.up * 1.6f;
            }

            CharacterMaster spawned = new MasterSummon
            {
                masterPrefab = HenryAssets.colossusMasterPrefab,
                position = anchor,
                rotation = Quaternion.LookRotation(forward),
                summonerBodyObject = body.gameObject,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = true
            }.Perform();
            if (spawned == null) return false;
            colossus = spawned;
            // The added behaviour points back to this controller and has special refunds turned
            // off for the colossus.
            ThrallMinionBehaviour behaviour = spawned.gameObject.AddComponent<ThrallMinionBehaviour>();
            behaviour.owner = this;
            behaviour.refundSpecialOnLost = false;
            behaviour.isColossus = true;
            CharacterBody war = spawned.GetBody();
            if (war)
            {
                // After spawning, the body is moved onto the computed anchor explicitly.
                TeleportHelper.TeleportBody(war, anchor);
                ThrallVisuals.ApplyUndeadLook(war.gameObject);
                if (HenryAssets.summonBurstEffect)
                {
                    EffectManager.SpawnEffect(InvokerSkinEffects.ForBody(HenryAssets.summonBurstEffect, body),
                        new EffectData { origin = anchor, scale = 1.5f }, true);
                }
            }
            return true;
        }

        public void NotifyColossusLost(CharacterMaster master)
        {
            if (colossus == master) colossus = null;
        }

        /// <summary>
        /// Reading this property prunes dead thralls, so it changes the list as a side effect.
        /// </summary>
        public int ThrallCount
        {
            get
            {
                CleanupDeadThralls();
                return thralls.Count;
            }
        }

        private void CleanupDeadThralls()
        {
            for (int i = thralls.Count - 1; i >= 0; i--)
            {
                CharacterMaster master = thralls[i];
                if (master == null || !master.hasBody) thralls.RemoveAt(i);
            }
        }

        private void RefundSpecialStock()
        {
            if (body == null || body.skillLocator == null || body.skillLocator.special == null) return;
            GenericSkill special = body.skillLocator.special;
            if (!special.skillDef || special.skillDef.skillName != "InvokerRaiseThrall") return;
            // Stock only rises while it is below maxStock, so a refund never goes over the cap.
            if (special.stock < special.maxStock) special.stock++;
        }
    }
}

/*
 * Runs the time-slow bubble. Apply records the owner, end time and radius and slows the enemies
 * already inside. A server fixed-update scan then keeps tagging enemies and projectiles that
 * enter, until the bubble ends. Bodies with timeSlow have their state machines and AI advanced on
 * about one fixed step in three, their animators played at a third of their speed, and a titan's
 * laser lock cleared. The bubble state is static and shared, so each Apply replaces the previous
 * bubble. Init must run once to attach the hooks.
 */
using EvriNia.Survivors.Henry.Components;
using RoR2;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Henry
{
    public static class KingSlowMo
    {
        /// <summary>
        /// The single shared bubble. It stays until replaced, and it ends once Time.fixedTime
        /// reaches bubbleUntil.
        /// </summary>
        private static CharacterBody bubbleOwner;
        private static float bubbleUntil;
        private static float bubbleRadius;
        private static float scanTimer;

        /// <summary>
        /// Stores each slowed animator's speed from before slowing, so that speed can be restored
        /// when the buff ends.
        /// </summary>
        private static readonly Dictionary<Animator, float> slowed = new Dictionary<Animator, float>();
        private static readonly List<Animator> scratch = new List<Animator>();
        /// <summary>
        /// Private field found by reflection. If the field is not found, this is null and the laser
        /// hook skips its extra step.
        /// </summary>
        private static readonly FieldInfo lockField = typeof(EntityStates.TitanMonster.FireMegaLaser)
            .GetField("lockedOnHurtBox", BindingFlags.Instance | BindingFlags.NonPublic);

        public static void Init()
        {
            RoR2.RoR2Application.onUpdate += UpdateAnimators;
            RoR2.RoR2Application.onFixedUpdate += SlowProjectiles;
            // When Tick returns false, orig is skipped and the state does not update that frame.
            // The dt passed on is still one frame's length, so slowed states advance at about a
            // third of their normal rate.
            On.RoR2.EntityStateMachine.ManagedFixedUpdate += delegate (On.RoR2.EntityStateMachine.orig_ManagedFixedUpdate orig, RoR2.EntityStateMachine self, float dt)
            {
                CharacterBody b = self && self.commonComponents.characterBody ? self.commonComponents.characterBody : null;
                if (b && Slowed(b) && !Tick(self))
                {
                    return;
                }
                orig(self, dt);
            };
            On.RoR2.CharacterAI.BaseAI.ManagedFixedUpdate += delegate (On.RoR2.CharacterAI.BaseAI.orig_ManagedFixedUpdate orig, RoR2.CharacterAI.BaseAI self, float dt)
            {
                if (self && self.body && Slowed(self.body) && !Tick(self))
                {
                    return;
                }
                orig(self, dt);
            };
            On.EntityStates.TitanMonster.FireMegaLaser.FixedUpdate += delegate (On.EntityStates.TitanMonster.FireMegaLaser.orig_FixedUpdate orig, EntityStates.TitanMonster.FireMegaLaser self)
            {
                // Runs after the laser's own update: on a slowed titan, the locked hurt box is set
                // to null again every frame.
                orig(self);
                CharacterBody b = self.outer ? self.outer.commonComponents.characterBody : null;
                if (b && Slowed(b) && lockField != null)
                {
                    lockField.SetValue(self, null);
                }
            };
        }

        private static bool Slowed(CharacterBody b)
        {
            return KingBuffs.timeSlow && b.HasBuff(KingBuffs.timeSlow);
        }

        private static readonly Dictionary<object, float> acc = new Dictionary<object, float>();

        /// <summary>
        /// Per-object accumulator that steps about once every 3.03 calls. Each call adds 0.33 and
        /// returns true on reaching 1. Example from zero: 0.33, 0.66 and 0.99 return false, then
        /// 1.32 returns true and keeps 0.32. After that, 0.65 and 0.98 return false and 1.31
        /// returns true.
        /// </summary>
        private static bool Tick(object who)
        {
            acc.TryGetValue(who, out float v);
            v += 0.33f;
            bool step = v >= 1f;
            if (step)
            {
                v -= 1f;
            }
            acc[who] = v;
            // Keys are never removed one at a time, so the table is cleared once it passes 512
            // entries. Every object then restarts its count from zero.
            if (acc.Count > 512)
            {
                acc.Clear();
            }
            return step;
        }

        /// <summary>
        /// On the server, while the bubble lasts, this scans every 0.1 s of fixed time. It walks
        /// every team from Neutral up to Count, skipping the owner's team and None. Live enemies
        /// inside the radius that lack timeSlow get the buff. Then every projectile in the scene is
        /// checked, and those inside the radius get a slowing component. Own-team projectiles are
        /// skipped unless they carry KingGashDevice.
        /// </summary>
        private static void SlowProjectiles()
        {
            if (!NetworkServer.active || !bubbleOwner || Time.fixedTime >= bubbleUntil)
            {
                return;
            }
            scanTimer -= Time.fixedDeltaTime;
            if (scanTimer > 0f)
            {
                return;
            }
            scanTimer = 0.1f;
            RoR2.TeamIndex own = bubbleOwner.teamComponent ? bubbleOwner.teamComponent.teamIndex : RoR2.TeamIndex.Player;
            Vector3 center = bubbleOwner.corePosition;
            float r2 = bubbleRadius * bubbleRadius;
            for (RoR2.TeamIndex team = RoR2.TeamIndex.Neutral; team < RoR2.TeamIndex.Count; team++)
            {
                if (team == own || team == RoR2.TeamIndex.None)
                {
                    continue;
                }
                foreach (TeamComponent tc in TeamComponent.GetTeamMembers(team))
                {
                    if (!tc || !tc.body || tc.body.HasBuff(KingBuffs.timeSlow) || !tc.body.healthComponent || !tc.body.healthComponent.alive)
                    {
                        continue;
                    }
                    if ((tc.body.corePosition - center).sqrMagnitude > r2)
                    {
                        continue;
                    }
                    // The duration is the time remaining, so enemies that enter late lose the buff
                    // when the bubble ends.
                    tc.body.AddTimedBuff(KingBuffs.timeSlow, bubbleUntil - Time.fixedTime);
                }
            }
            foreach (RoR2.Projectile.ProjectileController pc in UnityEngine.Object.FindObjectsOfType<RoR2.Projectile.ProjectileController>())
            {
                if (!pc || (pc.teamFilter && pc.teamFilter.teamIndex == own && !pc.GetComponent<KingGashDevice>()))
                {
                    continue;
                }
                if ((pc.transform.position - center).sqrMagnitude > r2)
                {
                    continue;
                }
                KingSlowedProjectile slow = pc.GetComponent<KingSlowedProjectile>();
                if (!slow)
                {
                    slow = pc.gameObject.AddComponent<KingSlowedProjectile>();
                }
                // Begin is called on every scan, even for projectiles already tagged, with 0.33
                // and the bubble's end time.
                slow.Begin(0.33f, bubbleUntil);
            }
        }

        /// <summary>
        /// Starts or replaces the bubble and slows enemies inside it at once, without waiting for
        /// the first scan. Distances are compared squared; for example, radius 20 is compared
        /// against 400. Does nothing if king or its team component is missing.
        /// </summary>
        public static void Apply(CharacterBody king, float duration, float radius)
        {
            if (!king || !king.teamComponent)
            {
                return;
            }
            bubbleOwner = king;
            bubbleUntil = Time.fixedTime + duration;
            bubbleRadius = radius;
            RoR2.TeamIndex own = king.teamComponent.teamIndex;
            float r2 = radius * radius;
            for (RoR2.TeamIndex team = RoR2.TeamIndex.Neutral; team < RoR2.TeamIndex.Count; team++)
            {
                if (team == own || team == RoR2.TeamIndex.None)
                {
                    continue;
                }
                foreach (TeamComponent tc in TeamComponent.GetTeamMembers(team))
                {
                    if (!tc || !tc.body || !tc.body.healthComponent || !tc.body.healthComponent.alive)
                    {
                        continue;
                    }
                    if ((tc.body.corePosition - king.corePosition).sqrMagnitude > r2)
                    {
                        continue;
                    }
                    tc.body.AddTimedBuff(KingBuffs.timeSlow, duration);
                }
            }
        }

        /// <summary>
        /// Runs every frame. A slowed body's animator speed is saved only the first time it is
        /// seen, so setting it to a third each frame never compounds; for example, a saved speed of
        /// 1 stays at 0.33. Saved animators whose body no longer has timeSlow, or whose model has
        /// no body, get their saved speed back. Destroyed animators are dropped. Removals are
        /// collected in scratch first because a dictionary cannot change while it is being
        /// enumerated.
        /// </summary>
        private static void UpdateAnimators()
        {
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || !body.HasBuff(KingBuffs.timeSlow) || !body.modelLocator || !body.modelLocator.modelTransform)
                {
                    continue;
                }
                Animator anim = body.modelLocator.modelTransform.GetComponent<Animator>();
                if (!anim)
                {
                    continue;
                }
                if (!slowed.ContainsKey(anim))
                {
                    slowed[anim] = anim.speed;
                }
                anim.speed = slowed[anim] * 0.33f;
            }
            scratch.Clear();
            foreach (KeyValuePair<Animator, float> kv in slowed)
            {
                Animator a = kv.Key;
                if (!a)
                {
                    scratch.Add(a);
                    continue;
                }
                CharacterModel m = a.GetComponent<CharacterModel>();
                CharacterBody b = m ? m.body : null;
                if (!b || !b.HasBuff(KingBuffs.timeSlow))
                {
                    a.speed = kv.Value;
                    scratch.Add(a);
                }
            }
            foreach (Animator a in scratch)
            {
                slowed.Remove(a);
            }
        }
    }
}

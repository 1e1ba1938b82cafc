/*
 * Skill states for a pistol primary, a hold-to-charge special, its charged shot, and a thrown
 * grenade. A tap runs CoronationShot. Holding the key when that shot ends moves into
 * CoronationCharge. Letting go there fires CoronationChargedFire once at least one pulse has
 * played, or a plain shot if released before the first pulse. Both shots build a BulletAttack on
 * the authority. While KingTimeStop.Holding is true, they hand it to KingFrozenBullet.Spawn with a
 * start and end point instead of firing it. FragGrenade shows a grenade in the left hand, blinks
 * faster until the throw point, then fires a projectile from that hand.
 */
using EntityStates;
using EvriNia.Survivors.Henry.Components;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Henry.SkillStates
{
    // ---- primary: coronation, single round -------------------------------------------------

    public class CoronationShot : BaseSkillState
    {
        /// <summary>
        /// This is divided by attack speed in OnEnter, so at attack speed 2 a shot lasts 0.275 s.
        /// </summary>
        public static float baseDuration = 0.55f;
        // Fraction of the shot at which the slide has racked back.
        public static float recockPercent = 0.45f;

        float duration;
        bool recocked;
        Transform muzzle;
        KingAimIK ik;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;

            // Aim mode keeps the body facing the aim ray for 2 s, and FixedUpdate renews it every
            // tick.
            StartAimMode(GetAimRay(), 2f, false);
            ik = KingAimIK.For(characterBody);
            muzzle = FindModelChild("Muzzle");
            PlayAnimation("Gesture, Override", "CoronationShot", "Shoot.playbackRate", duration, 0f);

            // Cancels a slide close queued by an earlier shot's OnExit, so it doesn't play over
            // this shot.
            KingAudio.CancelClose(gameObject);
            KingAudio.Play(KingAudio.Fire, gameObject, 0.85f, UnityEngine.Random.Range(0.97f, 1.03f));
            // A quieter, lower-pitched copy of the fire sound is layered under the first.
            KingAudio.Play(KingAudio.Fire, gameObject, 0.35f, 0.62f);
            if (characterBody.HasBuff(KingBuffs.cyberpsycho) && muzzle)
                KingAssets.Local(KingAssets.redSparks, muzzle.position,
                    Quaternion.LookRotation(GetAimRay().direction), 0.8f);
            EffectManager.SimpleMuzzleFlash(KingAssets.shotMuzzleFlash, gameObject, "Muzzle", false);
            EffectManager.SimpleMuzzleFlash(KingAssets.shotMuzzleFlashHeavy, gameObject, "Muzzle", false);
            KingAssets.Shake(transform.position, 1.6f, 0.18f, 25f);
            if (muzzle)
            {
                var gold = new Color(1f, 0.82f, 0.2f);
                KingMuzzleRing.Burst(muzzle, inputBank, 0f,   0.1f, 0.1f,  0.34f, 0.14f, gold);
                KingMuzzleRing.Burst(muzzle, inputBank, 0.03f, 0.3f, 0.07f, 0.26f, 0.12f, gold);
                KingMuzzleRing.Burst(muzzle, inputBank, 0.06f, 0.5f, 0.05f, 0.18f, 0.1f,  gold);
            }

            // Only the authority fires the bullet. The sounds, flashes and rings above run on
            // every client that enters the state.
            if (isAuthority) Fire();
        }

        void Fire()
        {
            var aim = GetAimRay();
            characterBody.AddSpreadBloom(1.2f);
            AddRecoil(-3.2f, -4.2f, -0.6f, 0.6f);
            // The round deals 2.8 times the damage stat with Buckshot falloff out to 300 m. Its
            // stopper mask is the bullet mask, so it stops where it hits, unlike the charged shot.
            var shot = new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = aim.origin,
                aimVector = aim.direction,
                muzzleName = "Muzzle",
                bulletCount = 1,
                minSpread = 0f,
                maxSpread = characterBody.spreadBloomAngle * 0.4f,
                damage = 2.8f * damageStat,
                damageType = DamageTypeCombo.GenericPrimary,
                damageColorIndex = DamageColorIndex.Default,
                procCoefficient = 1f,
                force = 900f,
                isCrit = RollCrit(),
                falloffModel = BulletAttack.FalloffModel.Buckshot,
                maxDistance = 300f,
                radius = 0.6f,
                smartCollision = true,
                hitMask = LayerIndex.CommonMasks.bullet,
                stopperMask = LayerIndex.CommonMasks.bullet,
                tracerEffectPrefab = KingAssets.shotTracer,
                hitEffectPrefab = KingAssets.shotImpact,
            };
            // During the time stop the bullet is not fired here. It goes to
            // KingFrozenBullet.Spawn, starting at the muzzle and ending at AimPoint.
            if (KingTimeStop.Holding(characterBody))
                KingFrozenBullet.Spawn(characterBody, shot, MuzzlePos(aim), AimPoint(aim),
                    false, new Color(1f, 0.82f, 0.3f), 0.09f);
            else
                shot.Fire();
        }

        Vector3 MuzzlePos(Ray aim)
        {
            var m = FindModelChild("Muzzle");
            // Falls back to 1.2 m along the aim when the model has no Muzzle child.
            return m ? m.position : aim.origin + aim.direction * 1.2f;
        }

        // Where the streak of a held shot ends.
        static Vector3 AimPoint(Ray aim)
        {
            // Triggers are ignored. If nothing is hit within 300 m, the point 300 m along the aim
            // is used, matching the bullet's maxDistance.
            if (!Physics.Raycast(aim, out var hit, 300f, LayerIndex.CommonMasks.bullet,
                QueryTriggerInteraction.Ignore))
                return aim.GetPoint(300f);
            return hit.point;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            StartAimMode(GetAimRay(), 2f, false);
            float f = fixedAge / duration;
            // f is the fraction of the shot elapsed. ik.Hold is not called before f passes 0.06,
            // and it gets true only while f is between 0.1 and 0.22 or above 0.88. At a 0.55 s
            // duration, that first window is 0.055 to 0.121 s.
            if (ik && f > 0.06f) ik.Hold(f is > 0.1f and < 0.22f or > 0.88f, 0.2f);

            if (!recocked && fixedAge >= duration * recockPercent) recocked = true;
            if (fixedAge >= duration && isAuthority)
            {
                // Holding the key as the shot ends starts a charge. Letting go returns to the main
                // state.
                if (IsKeyDownAuthority())
                    outer.SetNextState(new CoronationCharge { activatorSkillSlot = activatorSkillSlot });
                else
                    outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            // The slide's close is queued unless another shot or charge follows, whose start
            // cancels it.
            if (!outer.destroying && outer.nextState is not (CoronationShot or CoronationCharge))
                KingAudio.QueueClose(gameObject, 0.18f, 0.5f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    // ---- special: coronation imperator -----------------------------------------------------

    public class CoronationCharge : BaseSkillState
    {
        /// <summary>
        /// This is divided by attack speed, so at attack speed 1.5 a full charge takes 0.8 s.
        /// </summary>
        public static float baseChargeDuration = 1.2f;
        /// <summary>
        /// The charge is split into this many equal pulses, and the last one plays the ready sound.
        /// </summary>
        public static int pulseCount = 3;

        float chargeDuration;
        int pulsesPlayed;
        KingMuzzleRing ring;
        KingAimIK ik;
        int loopSound;

        /// <summary>
        /// The fraction of charge time elapsed, clamped to 0..1, which is handed to
        /// CoronationChargedFire.
        /// </summary>
        public float Charge => Mathf.Clamp01(fixedAge / chargeDuration);

        public override void OnEnter()
        {
            base.OnEnter();
            chargeDuration = baseChargeDuration / attackSpeedStat;

            PlayCrossfade("Gesture, Override", "CoronationChargeLoop", 0.1f);
            ik = KingAimIK.For(characterBody);
            KingAudio.CancelClose(gameObject);
            // The looping sound's handle is kept so OnExit can stop it.
            loopSound = KingAudio.Play(KingAudio.ChargeLoop, gameObject, 0.6f, 1f, true);
            var muzzle = FindModelChild("Muzzle");
            if (muzzle) ring = KingMuzzleRing.Held(muzzle, inputBank);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            StartAimMode(GetAimRay(), 2f, false);
            if (ik) ik.Hold(true, 0.2f);
            // Sprinting is forced off every tick while charging.
            characterBody.isSprinting = false;

            // With chargeDuration 1.2 s and 3 pulses, one pulse is due at 0.4 s, two at 0.8 s and
            // three from 1.2 s on. The while loop catches up if one tick passes more than one
            // threshold.
            int due = Mathf.Min(pulseCount, Mathf.FloorToInt(fixedAge / (chargeDuration / pulseCount)));
            while (pulsesPlayed < due)
            {
                pulsesPlayed++;
                if (pulsesPlayed == pulseCount)
                    KingAudio.Play(KingAudio.ChargeReady, gameObject, 0.75f);
                // Each pulse shakes harder than the last: 0.35, then 0.7, then 1.05.
                KingAssets.Shake(transform.position, 0.35f * pulsesPlayed, 0.12f, 25f);
            }

            if (isAuthority && !IsKeyDownAuthority())
            {
                // Letting go before the first pulse, under a third of the charge time, fires a
                // plain shot. Otherwise the charged shot gets the current Charge, so its damage
                // also scales between pulses.
                if (pulsesPlayed == 0)
                    outer.SetNextState(new CoronationShot { activatorSkillSlot = activatorSkillSlot });
                else
                    outer.SetNextState(new CoronationChargedFire
                    {
                        charge = Charge,
                        activatorSkillSlot = activatorSkillSlot,
                    });
            }
        }

        public override void Update()
        {
            base.Update();
            // The ring is driven by frame-time age in Update, while the pulses above use fixedAge.
            if (ring) ring.charge = Mathf.Clamp01(age / chargeDuration);
        }

        public override void OnExit()
        {
            if (ring) Destroy(ring.gameObject);
            KingAudio.Stop(loopSound, 0.05f);
            // BufferEmpty clears the charge gesture only when neither shot follows, since both
            // play their own animation on this layer.
            if (!outer.destroying && outer.nextState is not CoronationChargedFire
                && outer.nextState is not CoronationShot)
                PlayCrossfade("Gesture, Override", "BufferEmpty", 0.15f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    public class CoronationChargedFire : BaseSkillState
    {
        public static float baseDuration = 0.6f;

        /// <summary>
        /// Set by CoronationCharge and sent through OnSerialize, so non-authority clients get the
        /// same shake strength.
        /// </summary>
        public float charge;

        float duration;
        KingAimIK ik;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            StartAimMode(GetAimRay(), 2f, false);
            ik = KingAimIK.For(characterBody);
            if (ik) ik.Hold(false, 0.2f);
            PlayAnimation("Gesture, Override", "CoronationChargedFire", "Shoot.playbackRate", duration);

            KingAudio.Play(KingAudio.Fire, gameObject, 1.05f, 0.84f);
            KingAudio.Play(KingAudio.Fire, gameObject, 0.5f, 0.55f);
            KingAudio.Play(KingAudio.SlamHeavy, gameObject, 0.45f, 1.2f, false, 0.02f);
            KingAssets.Sound("Play_railgunner_R_fire", gameObject, 2.5f);
            KingAssets.Sound("Play_mage_R_lightningBlast", gameObject, 2.5f);
            // The charged shot queues its own slide close, and the next shot or charge cancels it
            // on entry.
            KingAudio.QueueClose(gameObject, 0.32f, 0.65f);
            EffectManager.SimpleMuzzleFlash(KingAssets.chargedMuzzleFlash, gameObject, "Muzzle", false);
            EffectManager.SimpleMuzzleFlash(KingAssets.shotMuzzleFlashHeavy, gameObject, "Muzzle", false);
            // The shake grows with charge, from 3.5 at none to 5.5 at full.
            KingAssets.Shake(transform.position, 3.5f + 2f * charge, 0.35f, 25f);
            var muzzle = FindModelChild("Muzzle");
            if (muzzle)
            {
                var hot = new Color(1f, 0.97f, 0.8f);
                KingMuzzleRing.Burst(muzzle, inputBank, 0f,    0.15f, 0.2f,  0.75f, 0.22f, hot);
                KingMuzzleRing.Burst(muzzle, inputBank, 0.04f, 0.55f, 0.14f, 0.55f, 0.2f,  hot);
            }

            if (isAuthority) Fire();
        }

        void Fire()
        {
            var aim = GetAimRay();
            AddRecoil(-6f, -8f, -1f, 1f);
            characterBody.AddSpreadBloom(3f);
            // The damage coefficient runs from 5 to 12 with charge. The lowest charge
            // CoronationCharge can hand over, 1/3, gives about 7.33.
            float damage = Mathf.Lerp(5f, 12f, charge);
            // The beam has no spread or falloff and reaches 1000 m. With stopperMask 0 it keeps
            // going through every body it hits.
            var shot = new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = aim.origin,
                aimVector = aim.direction,
                muzzleName = "Muzzle",
                bulletCount = 1,
                minSpread = 0f,
                maxSpread = 0f,
                damage = damage * damageStat,
                damageType = DamageTypeCombo.GenericPrimary,
                damageColorIndex = DamageColorIndex.Default,
                procCoefficient = 1f,
                force = 3000f,
                isCrit = RollCrit(),
                falloffModel = BulletAttack.FalloffModel.None,
                maxDistance = 1000f,
                radius = 1f,
                smartCollision = true,
                hitMask = LayerIndex.entityPrecise.mask, // walls stop ordinary bullets, not the cut
                stopperMask = 0,
                tracerEffectPrefab = KingAssets.chargedTracer,
                hitEffectPrefab = KingAssets.chargedImpact,
            };
            // Every body the beam passes through gets a burst out of its back.
            shot.hitCallback = (BulletAttack ba, ref BulletAttack.BulletHit hit) =>
            {
                // The default handling applies the hit, and its result is passed back unchanged,
                // so the callback only adds the effect.
                bool real = BulletAttack.DefaultHitCallbackImplementation(ba, ref hit);
                // Only hits on hurtboxes get the burst, placed 1.6 m past the hit point along the
                // aim and facing down the beam.
                if (hit.hitHurtBox && KingAssets.chargedBurstBehind)
                    EffectManager.SpawnEffect(KingAssets.chargedBurstBehind, new EffectData
                    {
                        origin = hit.point + ba.aimVector * 1.6f,
                        rotation = Quaternion.LookRotation(ba.aimVector),
                        scale = 2.5f,
                    }, true);
                return real;
            };
            if (KingTimeStop.Holding(characterBody))
            {
                var muzzle = FindModelChild("Muzzle");
                var from = muzzle ? muzzle.position : aim.origin + aim.direction * 1.2f;
                Vector3 to;
                // Unlike AimPoint, this uses only the world mask, so the held streak runs past
                // enemies to the first wall or 300 m out.
                if (Physics.Raycast(aim, out var hit, 300f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    to = hit.point;
                else
                    to = aim.GetPoint(300f);
                KingFrozenBullet.Spawn(characterBody, shot, from, to, true, new Color(0.85f, 0.95f, 1f), 0.22f);
            }
            else
                shot.Fire();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // ik.Hold(false) is renewed only until 85 % of the state, then no longer called.
            if (ik && fixedAge < duration * 0.85f) ik.Hold(false, 0.2f);
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Must stay paired with OnDeserialize: one float, written after the base data and read
            // back in the same order.
            writer.Write(charge);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            charge = reader.ReadSingle();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    // ---- secondary: the grenade he carries in his hand -------------------------------------

    public class FragGrenade : BaseSkillState
    {
        /// <summary>
        /// At attack speed 1 the pin step comes at 0.15 s and the throw at 0.42 s of the 0.75 s
        /// state.
        /// </summary>
        public static float baseDuration = 0.75f;
        public static float pinPercent = 0.2f;
        public static float throwPercent = 0.56f;

        float duration;
        bool pinned, thrown;
        GameObject handGrenade;
        KingBlinker blink;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            StartAimMode(GetAimRay(), 2f, false);
            // The animation is stretched over 97 % of the state's length.
            PlayAnimation("LeftArm, Override", "GrenadeToss", "Throw.playbackRate", duration * 0.97f);
            // The hand grenade is only a model on the left hand; the projectile is fired
            // separately in Throw.
            handGrenade = KingHandGrenade.Make(FindModelChild("HandL"));
            if (handGrenade) blink = handGrenade.GetComponentInChildren<KingBlinker>();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!pinned && fixedAge >= duration * pinPercent)
            {
                pinned = true;
                KingAssets.Sound("Play_bandit2_m1_reload_bullet", gameObject, 2.5f);
                KingAssets.Sound("Play_commando_M2_grenade_beep", gameObject, 0.35f);
            }
            // Blinking speeds up from 4 to 16 by the throw point. Lerp clamps the fraction, so the
            // rate holds at 16 after that.
            if (blink) blink.rate = Mathf.Lerp(4f, 16f, fixedAge / (duration * throwPercent));
            // The thrown flag is set inside Throw, so it runs once per client that runs this
            // state.
            if (!thrown && fixedAge >= duration * throwPercent) Throw();
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        void Throw()
        {
            thrown = true;
            if (handGrenade) Destroy(handGrenade);
            KingAssets.Sound("Play_commando_M2_grenade_throw", gameObject, 2.5f);
            KingLightFade.Flash(FindModelChild("Head"), new Vector3(0f, 0.08f, -0.12f), new Color(1f, 0.15f, 0.1f),
                6f, 2.5f, 0.3f);
            // Removing the hand model, the sound and the head flash run on every client. Only the
            // authority fires the projectile.
            if (!isAuthority) return;

            var aim = GetAimRay();
            // The throw is tilted slightly upward by adding 0.06 of up to the aim direction before
            // normalising.
            var dir = (aim.direction + Vector3.up * 0.06f).normalized;
            var hand = FindModelChild("HandL");
            // The projectile deals 7 times the damage stat. It starts at the hand, or at the aim
            // origin if the model has no HandL child.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = KingAssets.fragProjectile,
                position = hand ? hand.position : aim.origin,
                rotation = RoR2.Util.QuaternionSafeLookRotation(dir),
                owner = gameObject,
                damage = 7f * damageStat,
                force = 2200f,
                crit = RollCrit(),
                damageTypeOverride = DamageTypeCombo.GenericSecondary,
            });
            AddRecoil(-1f, -1.5f, -0.5f, 0.5f);
        }

        public override void OnExit()
        {
            // Removes the hand model if the state ends before the throw, for example when
            // interrupted.
            if (handGrenade) Destroy(handGrenade);
            base.OnExit();
        }

        /// <summary>
        /// Before the throw, only PrioritySkill or higher can interrupt. After it anything can, so
        /// the rest of the animation can be cancelled.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() =>
            thrown ? InterruptPriority.Any : InterruptPriority.PrioritySkill;
    }
}

/*
 * Runs a three-way special attack whose mode depends on what the gear controller reports as held.
 * The sword gives a fan of travelling slashes, any other held gear except the bomb gives rapid
 * gunfire from that gear, and empty hands or the bomb give a forward explosion wave. OnEnter fixes
 * the mode and timeline, grants timed hidden invincibility on the server and may shorten the
 * lead-in through a cutscene. On the authority, FixedUpdate starts the attack once, then advances
 * attackAge and the mode's tick each fixed step until attackEnd returns to the main state. Damage
 * comes from bullets or from small blasts placed on targets found by sphere searches.
 */
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;
using RoR2;
using RoR2.Audio;
using System.Collections.Generic;
using EvriNia.Modules;
using EvriNia.Survivors.Henry.Components;

namespace EvriNia.Survivors.Henry.SkillStates.R6
{
    /// <summary>영역전개: 시전 중 무적 + 도메인 전개. 착검이면 베기, 맨손이면 정면 폭발 파도, 총이면 총을 꺼내 연사</summary>
    public class R6DomainExpansion : BaseSkillState
    {
        /// <summary>
        /// The mode is chosen once in OnEnter and fixes the attack for the whole state.
        /// </summary>
        public enum Mode { Fist, Sword, Gun }
        private Mode mode;
        private bool showedGun;
        private R6GearController gear;
        /// <summary>
        /// Stays -1 unless the mode is Gun; it then holds the gear index that is shown and used for
        /// the muzzle name.
        /// </summary>
        private int gunIndex = -1;

        /// <summary>
        /// Both are measured on fixedAge: the attack begins at attackStart and the state ends at
        /// attackEnd.
        /// </summary>
        private float attackStart;
        private float attackEnd;
        private bool started;
        /// <summary>
        /// Time since the attack began; every mode's schedule is measured against it.
        /// </summary>
        private float attackAge;

        /// <summary>
        /// The next attackAge at which a slash or shot is due; starting at 0 makes the first one
        /// fire on the first attack tick.
        /// </summary>
        private float nextTick;
        private int ticks;

        private bool waveStarted;
        private Vector3 waveOrigin;
        private Vector3 waveDir;
        private float waveFront;
        private float nextWaveEffect;
        private static GameObject bigExplosion;
        /// <summary>
        /// Each health component is hit at most once per wave.
        /// </summary>
        private readonly HashSet<HealthComponent> waveHit = new HashSet<HealthComponent>();

        private readonly List<Slash> slashes = new List<Slash>();
        /// <summary>
        /// Each slash keeps its own hit set, so one enemy can be hit by several slashes but only
        /// once by each.
        /// </summary>
        private class Slash { public Vector3 pos; public Vector3 dir; public float travelled; public float nextEffect; public HashSet<HealthComponent> hit = new HashSet<HealthComponent>(); }

        /// <summary>
        /// One gesture animation serves every mode and is reset to BufferEmpty on exit.
        /// </summary>
        public const string UnifiedAnim = "PunchGuard";

        public override void OnEnter()
        {
            base.OnEnter();
            gear = GetComponent<R6GearController>();
            string held = gear ? gear.HeldChild : null;
            // The sword child selects Sword, any other held child except the bomb selects Gun, and
            // nothing held or the bomb falls back to Fist.
            if (held == "GearSword") mode = Mode.Sword;
            else if (held != null && held != "GearBomb" && gear) { mode = Mode.Gun; gunIndex = gear.gearIndex; }
            else mode = Mode.Fist;

            float attackDuration = AttackDuration(mode);
            // Added only where NetworkServer.active. The duration, 1.6 + attack time + 0.5, covers
            // the longer lead-in plus a margin, for example 4.49 s for Sword.
            if (NetworkServer.active && characterBody)
                characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 1.6f + attackDuration + 0.5f);

            if (isAuthority && characterMotor)
            {
                // Stops existing momentum and movement so the cast starts in place.
                characterMotor.velocity = Vector3.zero;
                characterMotor.moveDirection = Vector3.zero;
            }
            PlayCrossfade("Gesture, Override", UnifiedAnim, 0.1f);

            bool cutscene = false;
            // Only a player-controlled authority can play the cutscene; if it returns true, the
            // attack starts at 0.1 s instead of 1.6 s. For example, Fist without it runs from 1.6
            // to 2.8 s.
            if (isAuthority && characterBody && characterBody.isPlayerControlled)
                cutscene = R6DomainCutscene.Play();
            attackStart = cutscene ? 0.1f : 1.6f;
            attackEnd = attackStart + attackDuration;

            // Gears is indexed only in Gun mode, where gunIndex has been set.
            Log.Info($"[R6] 영역전개: {mode}{(mode == Mode.Gun ? " (" + R6GearController.Gears[gunIndex].childName + ")" : "")}, 멈춤={cutscene}");
        }

        private static float AttackDuration(Mode m)
        {
            switch (m)
            {
                case Mode.Sword: return 2.39f;
                case Mode.Gun: return 2.3f;
                default: return 1.2f;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Runs on every client; everything below is authority only.
            if (characterBody) characterBody.SetAimTimer(1f);
            if (!isAuthority) return;
            // Cleared every step so that movement input can't move the body during the cast.
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;

            // Starts once; the tick runs in the same step, so the first slash or shot comes
            // immediately.
            if (!started && fixedAge >= attackStart)
            {
                started = true;
                BeginAttack();
            }
            if (started)
            {
                attackAge += Time.fixedDeltaTime;
                TickAttack(Time.fixedDeltaTime);
            }
            // Checked after the tick, so the last step's attack work still runs.
            if (fixedAge >= attackEnd) outer.SetNextStateToMain();
        }

        /// <summary>머리 방향(없으면 조준 방향). flat이면 수평으로 눕힌다</summary>
        private Vector3 Forward(bool flat)
        {
            Vector3 dir;
            // Prefers the VR head direction when TryGetHeadForward succeeds, otherwise the aim
            // ray.
            if (!R6VRHand.TryGetHeadForward(characterBody, out dir))
                dir = GetAimRay().direction;
            if (flat) dir.y = 0f;
            // A near-zero vector, such as a flattened straight-up look, falls back to the body's
            // facing.
            if (dir.sqrMagnitude < 1e-4f)
                dir = characterDirection ? characterDirection.forward : transform.forward;
            return dir.normalized;
        }

        private Vector3 Center => characterBody ? characterBody.corePosition : transform.position;

        private void Face(Vector3 dir)
        {
            // Only the yaw is applied; a near-vertical direction leaves the facing unchanged.
            dir.y = 0f;
            if (characterDirection && dir.sqrMagnitude > 1e-4f)
                characterDirection.moveVector = dir.normalized;
        }

        private void BeginAttack()
        {
            // Only Gun mode needs setup: the chosen gear is shown and remembered so that OnExit
            // can hide it.
            if (mode == Mode.Gun && gear)
            {
                gear.ShowGear(gunIndex, true);
                showedGun = true;
            }
        }

        private void TickAttack(float dt)
        {
            switch (mode)
            {
                case Mode.Sword:
                    // Spawns up to 12 slashes, one every 0.12 s, with the last at 1.32 s of attack
                    // time.
                    if (ticks < 12 && attackAge >= nextTick)
                    {
                        nextTick += 0.12f;
                        SpawnSlash();
                        ticks++;
                    }
                    // Slashes keep moving and hitting after spawning stops, until each one reaches
                    // its range.
                    UpdateSlashes(dt);
                    break;

                case Mode.Gun:
                    Face(Forward(true));
                    // Fires one shot per 0.05 s, at most one per step, for the first 2 s: about 40
                    // shots.
                    if (attackAge <= 2f && attackAge >= nextTick)
                    {
                        nextTick += 1f / 20f;
                        GunShot();
                    }
                    break;

                default:  // 맨손
                    // The body turns with the view for 0.5 s, then the wave starts with its
                    // direction and origin fixed.
                    if (!waveStarted)
                    {
                        Face(Forward(true));
                        if (attackAge >= 0.5f) StartWave();
                    }
                    else UpdateWave(dt);
                    break;
            }
        }

        // ---------------------------------------------------------------- 총 전개

        private bool TwoHanded => gunIndex == 0 || gunIndex == 3;

        /// <summary>한발 — 전투 조준 사격과 같은 조준선·총구, 원거리 보정은 풀어서</summary>
        private void GunShot()
        {
            // The muzzle child name is the gear's child name plus "Muzzle".
            string muzzle = gunIndex >= 0 ? R6GearController.Gears[gunIndex].childName + "Muzzle" : "Muzzle";
            Ray aimRay = GetAimRay();
            // The bullet starts at the aim ray origin but travels along the head or aim direction.
            Vector3 dir = Forward(false);
            Util.PlaySound("HenryShootPistol", gameObject);
            EffectManager.SimpleMuzzleFlash(EntityStates.Commando.CommandoWeapon.FirePistol2.muzzleEffectPrefab,
                gameObject, muzzle, false);
            new BulletAttack
            {
                // Each shot deals 0.8 × damage with no falloff out to 200 m, with spread up to 4
                // degrees, and is stopped by world geometry.
                bulletCount = 1,
                aimVector = dir,
                origin = aimRay.origin,
                tracerEffectPrefab = Shoot.tracerEffectPrefab,
                hitEffectPrefab = EntityStates.Commando.CommandoWeapon.FirePistol2.hitEffectPrefab,
                damage = 0.8f * damageStat,
                procCoefficient = 0.5f,
                radius = 0.4f,
                force = 200f * 1f,
                falloffModel = BulletAttack.FalloffModel.None,
                maxDistance = 200f,
                hitMask = LayerIndex.CommonMasks.bullet,
                stopperMask = LayerIndex.world.mask,
                owner = gameObject,
                weapon = null,
                muzzleName = muzzle,
                minSpread = 0f,
                maxSpread = 4f,
                spreadPitchScale = 0.6f,
                spreadYawScale = 1f,
                sniper = false,
                smartCollision = true,
                procChainMask = default(ProcChainMask),
                queryTriggerInteraction = QueryTriggerInteraction.UseGlobal,
                isCrit = RollCrit(),
                damageColorIndex = DamageColorIndex.Default,
                damageType = DamageTypeCombo.GenericSpecial,
            }.Fire();
        }

        // ---------------------------------------------------------------- 베기 전개 ("무르!!!")

        /// <summary>틱마다 호가 좁게 퍼지는 베기 하나</summary>
        private void SpawnSlash()
        {
            Util.PlaySound("HenrySwordSwing", gameObject);
            Vector3 forward = Forward(false);
            Face(forward);
            float halfAngle = 15f;
            // Yaw alternates sides and widens in thirds of 15°: ticks 0 to 7 give 0, −5, +5, −10,
            // +10, −15, +15, −5, so the pattern repeats every six ticks after the first.
            float yaw = ticks == 0 ? 0f : ((ticks % 2 == 0 ? 1f : -1f) * halfAngle * ((ticks - 1) / 2 % 3 + 1) / 3f);
            Vector3 dir = (Quaternion.AngleAxis(yaw, Vector3.up) * forward).normalized;
            // Spawns 1.5 m ahead along the unrotated forward; only the travel direction is turned.
            slashes.Add(new Slash { pos = Center + forward * 1.5f, dir = dir });
        }

        private void UpdateSlashes(float dt)
        {
            // Walks the list backwards so that RemoveAt doesn't skip the next slash.
            for (int i = slashes.Count - 1; i >= 0; i--)
            {
                Slash s = slashes[i];
                // Slashes move at 60 m/s; with the 45 m limit below, each one lives 0.75 s.
                float step = 60f * dt;
                s.pos += s.dir * step;
                s.travelled += step;
                // Spawns an effect every 4 m of travel, starting at 0. The roll i × 47 mod 180
                // varies the look, for example 47° for index 1.
                if (s.travelled >= s.nextEffect && HenryAssets.swordSwingEffect)
                {
                    s.nextEffect += 4f;
                    EffectManager.SpawnEffect(HenryAssets.swordSwingEffect,
                        new EffectData { origin = s.pos, rotation = Util.QuaternionSafeLookRotation(s.dir) * Quaternion.Euler(0f, 0f, i * 47f % 180f), scale = 3.0f }, true);
                }
                // Enemies within 3.5 m of the slash take a 2.5 × damage blast pushed 400 along the
                // slash.
                foreach (HurtBox hurtBox in FindTargets(s.pos, 3.5f))
                {
                    HealthComponent healthComponent = hurtBox.healthComponent;
                    if (!s.hit.Contains(healthComponent))
                    {
                        s.hit.Add(healthComponent);
                        HitAt(hurtBox.transform.position, 2.5f, 400f * s.dir, 0.7f, HenryAssets.swordHitImpactEffect);
                    }
                }
                if (s.travelled >= 45f) slashes.RemoveAt(i);
            }
        }

        // ---------------------------------------------------------------- 맨손 전개 (MUDA!!!)

        /// <summary>정면으로 퍼지는 폭발 파도 시작</summary>
        private void StartWave()
        {
            waveStarted = true;
            waveDir = Forward(true);
            waveOrigin = Center;
            waveFront = 0f;
            nextWaveEffect = 0f;
            Face(waveDir);
            Util.PlaySound("Play_commando_M2_grenade_explo", gameObject);
            if (HenryAssets.fistSwingEffect)
                EffectManager.SimpleMuzzleFlash(HenryAssets.fistSwingEffect, gameObject, "SwingCenter", false);
        }

        private void UpdateWave(float dt)
        {
            const float maxRange = 60f;
            // The front advances at 200 m/s up to 60 m, so the wave finishes in 0.3 s and then
            // does nothing.
            if (waveFront >= maxRange) return;
            float previous = waveFront;
            waveFront = Mathf.Min(maxRange, waveFront + 200f * dt);

            // 거대 폭발이 파도 앞쪽을 따라 일정 간격으로 이어짐
            if (!bigExplosion)
                bigExplosion = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OmniEffect/OmniExplosionVFX");
            // The effect is loaded once and shared by all instances. Explosions are placed every
            // 7.2 m from the origin up to the front, nine in all over 60 m (0 to 57.6).
            while (nextWaveEffect <= waveFront)
            {
                if (bigExplosion)
                    EffectManager.SpawnEffect(bigExplosion, new EffectData { origin = waveOrigin + waveDir * nextWaveEffect, scale = 6f }, true);
                nextWaveEffect += 6f * 1.2f;
            }

            // 새 구간 [previous, waveFront] 에 든 적 타격
            Vector3 center = waveOrigin + waveDir * ((previous + waveFront) * 0.5f);
            // The sphere covers the new segment with 8 m to spare: a 4 m advance gives radius 2 +
            // 6 + 2 = 10.
            float radius = (waveFront - previous) * 0.5f + 6f + 2f;
            foreach (HurtBox hurtBox in FindTargets(center, radius))
            {
                HealthComponent healthComponent = hurtBox.healthComponent;
                if (waveHit.Contains(healthComponent)) continue;
                Vector3 offset = hurtBox.transform.position - waveOrigin;
                float depth = Vector3.Dot(offset, waveDir);
                // Keeps targets from 2 m behind the origin up to the front and within 6 m of the
                // centre line. Height counts half, so targets up to 12 m above or below still
                // qualify.
                if (depth < -2f || depth > waveFront) continue;
                Vector3 sideways = offset - waveDir * depth;
                sideways.y *= 0.5f;
                if (sideways.magnitude > 6f) continue;
                waveHit.Add(healthComponent);
                // Each hit deals 30 × damage with a push of 3000 along the wave plus 1000 up.
                HitAt(hurtBox.transform.position, 30f, waveDir * 20f * 150f + Vector3.up * 1000f, 1f, HenryAssets.fistHitImpactEffect);
            }
        }

        // ---------------------------------------------------------------- 공용

        private void HitAt(Vector3 pos, float coefficient, Vector3 force, float proc, GameObject impact)
        {
            // The impact effect faces against the force. The blast has a 1 m radius with no
            // falloff and uses only bonusForce, so it may also catch enemies beside the target,
            // but never the caster.
            if (impact) EffectManager.SimpleImpactEffect(impact, pos, -force, true);
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                baseDamage = coefficient * damageStat,
                baseForce = 0f,
                bonusForce = force,
                position = pos,
                radius = 1f,
                falloffModel = BlastAttack.FalloffModel.None,
                crit = RollCrit(),
                damageColorIndex = DamageColorIndex.Default,
                damageType = DamageTypeCombo.GenericSpecial,
                procCoefficient = proc,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
            }.Fire();
        }

        /// <summary>
        /// Sphere-searches precise hurt boxes, keeping one hurt box per enemy-team entity and only
        /// those whose health component is alive.
        /// </summary>
        private List<HurtBox> FindTargets(Vector3 center, float radius)
        {
            List<HurtBox> result = new List<HurtBox>();
            SphereSearch search = new SphereSearch();
            search.origin = center;
            search.radius = radius;
            search.mask = LayerIndex.entityPrecise.mask;
            search.queryTriggerInteraction = QueryTriggerInteraction.UseGlobal;
            foreach (HurtBox hurtBox in search.RefreshCandidates().FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(GetTeam())).FilterCandidatesByDistinctHurtBoxEntities().GetHurtBoxes())
            {
                if (hurtBox && hurtBox.healthComponent && hurtBox.healthComponent.alive) result.Add(hurtBox);
            }
            return result;
        }

        public override void OnExit()
        {
            if (showedGun && gear)
            {
                // The gear stays shown if the Weapon state machine is already in GearGun;
                // otherwise ShowGear(0, false) is called.
                EntityStateMachine weaponStates = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
                if (!weaponStates || !(weaponStates.state is GearGun))
                    gear.ShowGear(0, false);
            }
            // Resets the shared gesture layer however the state ends.
            PlayCrossfade("Gesture, Override", "BufferEmpty", 0.2f);
            base.OnExit();
        }

        /// <summary>
        /// Only death can interrupt the cast.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}

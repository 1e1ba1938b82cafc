/*
 * Runs a grappling-hook skill. On entry the authority picks an enemy, a wall point or a miss along
 * the aim ray, and that choice (mode plus hookPoint) is serialized so every peer draws the same
 * rope. FixedUpdate waits out the hook's flight, then the authority pulls the body toward the
 * target each tick until it is close enough or the time cap runs out; arriving on an enemy ends
 * with a punch. A hit refunds part of the cooldown. Through R6GrappleChain, an enemy arrival opens
 * a window to fire again, and a non-enemy result resets that chain. Update animates a rope
 * cylinder and hook sphere, and OnExit destroys them.
 */
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;
using RoR2;
using EvriNia.Survivors.Henry.Components;
using System.Collections.Generic;

namespace EvriNia.Survivors.Henry.SkillStates.R6
{
    // 그래플 건 — 발사하면 갈고리가 날아가 벽이나 적에 박히고 그 방향으로 빠르게 끌려감.
    // 적에 박히면 도착할 때 펀치를 휘두르고 연타 윈도우를 지급. 명중하면 쿨다운이 짧아짐.
    public class R6Grapple : BaseSkillState
    {
        /// <summary>
        /// Maximum length, in world units, of both the enemy sphere cast and the wall raycast; a
        /// miss puts hookPoint exactly this far along the aim ray.
        /// </summary>
        public static float range = 60f;
        // 갈고리가 날아가는 시간
        public static float shootTime = 0.12f;
        /// <summary>
        /// Set on the motor every pull tick, replacing the current velocity rather than adding to
        /// it; at 45 units/s a still point 60 units away is reached in about 1.33 s, inside
        /// maxPullTime.
        /// </summary>
        public static float pullSpeed = 45f;

        // 끌려가는 최대 시간 — 멀어도 이 시간 안에 도착 처리
        public static float maxPullTime = 1.6f;
        /// <summary>
        /// Arrival distances are measured from corePosition; for enemies the target's radius is
        /// added, so a body of radius 1 counts as reached at 3.2 units.
        /// </summary>
        public static float worldArriveDist = 1.6f;
        public static float enemyArriveDist = 2.2f;
        // 도착할 때 잡힌 몹 자리에 휘두르는 강한 펀치
        public static float punchDamage = 3f;

        /// <summary>
        /// Modes are bytes because OnSerialize writes mode to the network as a single byte.
        /// </summary>
        private const byte ModeMiss = 0;
        private const byte ModeWorld = 1;
        private const byte ModeEnemy = 2;

        /// <summary>
        /// Only the ratio of the two cooldowns matters: a hit advances the recharge by 1 -
        /// hitCooldown / missCooldown of the slot's interval, which is one third with 6 and 9.
        /// </summary>
        public static float missCooldown = 9f;
        public static float hitCooldown = 6f;        // 명중 시 쿨다운
        public static float aimAssistRadius = 0.8f;

        // 연타 윈도우(적에 박혔을 때 지급)
        public static float chainWindow = 1.5f;
        /// <summary>
        /// Read by R6GrappleChain.Grant: after this many grants in one chain, the next enemy hit
        /// resets the chain instead of granting another stock.
        /// </summary>
        public static int maxChain = 3;

        public static Color ropeColor = new Color(0.55f, 0.4f, 0.24f);
        public static Color hookColor = new Color(0.3f, 0.3f, 0.33f);
        public static float ropeThickness = 0.07f;

        /// <summary>
        /// mode and hookPoint are the only state sent to other peers; targetBody is set only on the
        /// authority, so remote ropes aim at the fixed hookPoint.
        /// </summary>
        private byte mode;
        private Vector3 hookPoint;
        private CharacterBody targetBody;
        /// <summary>
        /// pulling flips once the hook's flight time has passed; arrived is set in Arrive and
        /// switches FixedUpdate to its short wind-down branch.
        /// </summary>
        private bool pulling;
        private bool arrived;
        private float arriveTime;
        private float pullStart;
        private bool punched;
        private Transform hand;
        private GameObject hookObj;

        private bool playedHitSound;
        /// <summary>
        /// Sounds and materials are static, so each is built once and shared by every use of this
        /// state on any character.
        /// </summary>
        private static R6WavSound fireSound;
        private static R6WavSound hitSound;
        /// <summary>
        /// Created on the first punch attempt and reused on later frames, so damage and crit are
        /// fixed at that first call; hits is a scratch list cleared before each Fire.
        /// </summary>
        private OverlapAttack attack;
        private readonly List<HurtBox> hits = new List<HurtBox>();
        private GameObject ropeObj;
        private static Material ropeMat;
        private static Material hookMat;

        public override void OnEnter()
        {
            base.OnEnter();
            // 그래플 건 꺼내기
            R6GrappleGun mine = R6GrappleGun.Get(gameObject);
            // Shows the grapple gun model for the state's lifetime; OnExit hides it again.
            if (mine) mine.SetOut(true);
            // 발사구. 없으면 손 본, 그래도 없으면 Muzzle.
            hand = FindModelChild("GearGrappleMuzzle");
            if (!hand) hand = FindModelChild("HandR");
            if (!hand) hand = FindModelChild("Muzzle");

            if (isAuthority)
            {
                // NoteUse closes any open chain window first, because this firing is what uses the
                // granted stock; the chain can only be kept or reset once the new target is known.
                R6GrappleChain chain = R6GrappleChain.Get(gameObject);
                chain.NoteUse();
                FindTarget();
                // 적에 박힐 때만 연타가 이어짐 — 아니면 끊김.
                if (mode != ModeEnemy) chain.ResetChain();
            }
            PlayCrossfade("Gesture, Override", "GearHold", 0.05f);
            PlayWav(ref fireSound, "grapple_fire.wav");
            // 조준 모드(1초)
            StartAimMode(1f, false);

            // 명중했으면 쿨다운을 6초로 — 나머지 쿨을 미리 채움
            if (isAuthority && mode != ModeMiss)
            {
                // Runs on any hit, enemy or wall. Example: with a 9 s interval the recharge jumps
                // by 9 × (1 − 6/9) = 3 s, leaving 6 s; the missCooldown check keeps the division
                // from being by zero.
                GenericSkill slot = activatorSkillSlot;
                if (slot && missCooldown > 0f)
                    slot.RunRecharge(slot.finalRechargeInterval * (1f - hitCooldown / missCooldown));
            }

            // Failures while building the rope are logged and swallowed, so the grapple still
            // works without its visuals.
            try
            {
                CreateVisuals();
            }
            catch (System.Exception ex)
            {
                Log.Warning("[R6] 그래플 줄 만들기 실패: " + ex.Message);
            }
        }

        // 선택 기준: 시선 방향 구체 캐스트에서 가장 가까운 적(자기·같은 팀 제외).
        // 적이 벽/바닥보다 앞(0.5유닛 여유)에 있으면 적, 아니면 벽/바닥, 둘 다 없으면 빗나감.
        private void FindTarget()
        {
            Ray r = GetAimRay();
            TeamIndex team = GetTeam();
            float bestDist = float.MaxValue;
            CharacterBody best = null;
            Vector3 bestPoint = Vector3.zero;

            // Collide includes trigger colliders in the cast, so trigger hurtboxes are found too;
            // dead, self and same-team bodies are skipped, and the nearest remaining hit wins.
            foreach (RaycastHit h in Physics.SphereCastAll(r, aimAssistRadius, range, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox hb = h.collider ? h.collider.GetComponent<HurtBox>() : null;
                if (!hb || !hb.healthComponent || !hb.healthComponent.alive) continue;
                CharacterBody body = hb.healthComponent.body;
                if (!body || body == characterBody) continue;
                if (body.teamComponent && body.teamComponent.teamIndex == team) continue;
                if (h.distance < bestDist)
                {
                    bestDist = h.distance;
                    best = body;
                    // A sphere cast that already overlaps at its start reports distance 0 and no
                    // usable point, so the body's core position is used instead.
                    bestPoint = h.distance > 0f ? h.point : body.corePosition;
                }
            }

            // Only world geometry is tested, ignoring triggers, to find the nearest wall or floor
            // along the same ray.
            bool hasWall = Physics.Raycast(r, out RaycastHit wallHit, range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            // The enemy wins if it is no more than 0.5 units behind the wall: an enemy at 20 with
            // a wall at 19.7 gives 20 <= 20.2, so the hook goes to the enemy.
            if (best && (!hasWall || bestDist <= wallHit.distance + 0.5f))
            {
                mode = ModeEnemy; targetBody = best; hookPoint = bestPoint; return;
            }
            if (hasWall)
            {
                mode = ModeWorld; hookPoint = wallHit.point; return;
            }
            // A miss still needs a hookPoint so the rope can fly out to full range and come back.
            mode = ModeMiss; hookPoint = r.origin + r.direction * range;
        }

        // 줄·갈고리의 시작점(발사구). 없으면 몸통, 그래도 없으면 캐릭터 위치.
        private Vector3 HandPos
        {
            get
            {
                // Falls back to the body center, then to the transform, when no muzzle child was
                // found.
                if (!hand) return characterBody ? characterBody.corePosition : transform.position;
                return hand.position;
            }
        }

        // 목표점 — 적에 박혔으면 그 몸 중심을 매 프레임 따라감.
        private Vector3 HookTarget
        {
            get
            {
                // Follows the moving enemy on each read; once the target dies, FixedUpdate
                // switches mode to ModeWorld and this returns the frozen hookPoint.
                if (mode == ModeEnemy && targetBody) return targetBody.corePosition;
                return hookPoint;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterBody) characterBody.SetAimTimer(1f);

            // 빗나감 — 갈고리가 돌아오면 끝
            if (mode == ModeMiss)
            {
                // 2.2 × shootTime matches the miss animation in UpdateVisuals (1 unit out plus
                // returnSpan 1.2 back), which is 0.264 s with shootTime 0.12.
                if (isAuthority && fixedAge >= shootTime * 2.2f)
                    outer.SetNextStateToMain();
                return;
            }

            if (!pulling)
            {
                if (fixedAge < shootTime) return; // 갈고리가 날아가는 동안 대기
                // Runs once on every peer: the fall guard is armed on non-authority copies as
                // well, while the unground call runs only on the authority.
                pulling = true;
                pullStart = fixedAge;
                R6FallGuard fg = GetComponent<R6FallGuard>();
                if (fg) fg.Arm(); // 갈고리를 쏜 뒤에만 낙하 피해 면제
                // 바닥에 서 있으면 땅에서 떼어 공중으로 끌림
                if (isAuthority && characterMotor && characterMotor.isGrounded && characterMotor.Motor)
                    characterMotor.Motor.ForceUnground(0.1f);
            }

            // Everything below moves the body, so only the peer with authority runs it.
            if (!isAuthority) return;

            if (arrived)
            {
                // Velocity is halved on every tick after arrival, on top of the 0.2 factor applied
                // in Arrive, so the body comes to a quick stop.
                if (characterMotor) characterMotor.velocity *= 0.5f; // 도착하면 감속
                // 적을 잡았으면 펀치로 마무리. 벽/바닥은 바로 끝.
                if (mode == ModeEnemy && fixedAge - arriveTime < 0.15f) TryPunchHit();
                if (fixedAge - arriveTime >= (mode == ModeEnemy ? 0.3f : 0.05f))
                    outer.SetNextStateToMain();
                return;
            }

            // 목표가 죽었으면 그 자리로 마무리.
            if (mode == ModeEnemy && (!targetBody || !targetBody.healthComponent || !targetBody.healthComponent.alive))
            {
                // A dead or missing target becomes a world grapple toward its last known center,
                // so the pull still finishes instead of chasing a null body.
                if (targetBody) hookPoint = targetBody.corePosition;
                targetBody = null;
                mode = ModeWorld;
            }

            // Jump cancels the pull: downward speed is raised to zero before adding 8, so a
            // falling player still gets an upward kick.
            if ((bool)inputBank && inputBank.jump.justPressed)
            {
                if ((bool)characterMotor) characterMotor.velocity.y = Mathf.Max(characterMotor.velocity.y, 0f) + 8f;
                outer.SetNextStateToMain();
                return;
            }

            Vector3 from = characterBody ? characterBody.corePosition : transform.position;
            Vector3 to = (HookTarget - from);
            float arriveDist = (mode == ModeEnemy ? enemyArriveDist + (targetBody ? targetBody.radius : 0f) : worldArriveDist);
            // Arrival is forced once the pull has lasted maxPullTime, even if the target is still
            // far away or moving off.
            if (to.magnitude <= arriveDist || fixedAge - pullStart >= maxPullTime)
            {
                Arrive(to);
                return;
            }

            // 끌려가는 동안 몸이 목표를 향함.
            Vector3 dir = to.normalized;
            // Velocity is overwritten every tick, so gravity and movement input do not bend the
            // pull path.
            if (characterMotor) characterMotor.velocity = dir * pullSpeed;
            if (characterDirection)
            {
                Vector3 moveDir = new Vector3(dir.x, 0f, dir.z);
                // Only the horizontal part sets the facing; a nearly vertical pull keeps the
                // previous facing.
                if (moveDir.sqrMagnitude > 0.01f) characterDirection.forward = moveDir.normalized;
            }
        }

        private void Arrive(Vector3 toTarget)
        {
            // Arrive runs once, on the authority; every later tick takes the arrived branch in
            // FixedUpdate.
            arrived = true;
            arriveTime = fixedAge;
            if (characterMotor) characterMotor.velocity *= 0.2f;

            if (mode == ModeEnemy)
            {
                Vector3 flat = new Vector3(toTarget.x, 0f, toTarget.z);
                // 잡은 적 쪽을 보고 펀치
                if (characterDirection && flat.sqrMagnitude > 0.01f) characterDirection.forward = flat.normalized;
                punched = true;
                // The chain grant happens only on enemy arrival, so walls and misses never open a
                // refire window.
                R6GrappleChain.Get(gameObject).Grant(activatorSkillSlot); // 명중 → 연타 지급
                PlayCrossfade("Gesture, Override", "PunchJabR", "Punch.playbackRate", 0.35f, 0.04f);
                Util.PlaySound("HenrySwordSwing", gameObject);
                if (HenryAssets.fistSwingEffect)
                    EffectManager.SimpleMuzzleFlash(HenryAssets.fistSwingEffect, gameObject, "SwingCenter", false);
                // The first punch attempt lands on the arrival tick; FixedUpdate retries it for
                // the next 0.15 s.
                TryPunchHit();
            }
        }

        // 잡힌 적에게 주먹 한 번 — PunchGroup 히트박스로 피해
        private void TryPunchHit()
        {
            // If the model has no PunchGroup hitbox group, the punch is skipped without error.
            HitBoxGroup g = FindHitBoxGroup("PunchGroup");
            if (!g) return;
            // Built once per state so the same OverlapAttack, with its record of targets already
            // struck, is used for every retry frame.
            if (attack == null)
            {
                attack = new OverlapAttack
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    teamIndex = GetTeam(),
                    damage = damageStat * punchDamage,
                    procCoefficient = 1f,
                    hitBoxGroup = g,
                    isCrit = RollCrit(),
                    damageType = DamageTypeCombo.GenericUtility,
                    hitEffectPrefab = HenryAssets.fistHitImpactEffect,
                    impactSound = HenryAssets.swordHitSoundEvent.index,
                    pushAwayForce = 600f
                };
            }
            hits.Clear();
            attack.Fire(hits);
        }

        // 번들에서 읽어온 머티리얼을 색만 바꾼 새 머티리얼로
        private static Material MakeTinted(Color c)
        {
            Material src = null;
            // Any exception while loading is swallowed; a null result leaves the primitive's
            // default material in place.
            try { src = Modules.Materials.LoadMaterial(Modules.Characters.CharacterBase<HenrySurvivor>.instance.assetBundle, "matR6Gears"); }
            catch { }
            if (!src) return null;
            // The copy drops the texture and takes a flat color, leaving the bundle's material
            // itself unchanged.
            return new Material(src) { mainTexture = null, color = c };
        }

        private void CreateVisuals()
        {
            // Tinted materials are cached in static fields; a failed load leaves them null, so
            // loading is tried again on the next use.
            if (!ropeMat) ropeMat = MakeTinted(ropeColor);
            if (!hookMat) hookMat = MakeTinted(hookColor);

            // 줄
            ropeObj = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            ropeObj.name = "R6GrappleRope";
            // Colliders are removed so the rope and hook never block or collide with anything.
            Collider rc = ropeObj.GetComponent<Collider>();
            if (rc) Destroy(rc);
            MeshRenderer rr = ropeObj.GetComponent<MeshRenderer>();
            if (rr)
            {
                if (ropeMat) rr.sharedMaterial = ropeMat;
                rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            // 갈고리(끝에 둥글게)
            hookObj = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            hookObj.name = "R6GrappleHook";
            Collider hc = hookObj.GetComponent<Collider>();
            if (hc) Destroy(hc);
            hookObj.transform.localScale = new Vector3(0.22f, 0.22f, 0.32f);
            MeshRenderer hr = hookObj.GetComponent<MeshRenderer>();
            if (hr && hookMat) hr.sharedMaterial = hookMat;

            UpdateVisuals();
        }

        public override void Update()
        {
            base.Update();
            UpdateVisuals();
            // 명중 시 갈고리가 박히는 소리
            if (!playedHitSound && mode != ModeMiss && age >= shootTime)
            {
                playedHitSound = true;
                PlayWav(ref hitSound, "grapple_hit.wav");
            }
        }

        // 그래플 WAV를 캐릭터 위치에서 재생
        private void PlayWav(ref R6WavSound snd, string file)
        {
            try
            {
                // The sound object is created on first use and stored through ref into the static
                // field, so later grapples reuse it.
                if (snd == null) snd = new R6WavSound(file);
                Vector3 pos = characterBody ? characterBody.corePosition : transform.position;
                // Bodies that R6AllyAppearance treats as allies play at half volume.
                float vol = (characterBody && R6AllyAppearance.IsAllyBody(characterBody)) ? 0.5f : 1f;
                snd.Play(pos, vol);
            }
            catch (System.Exception ex)
            {
                Log.Warning("[R6] 그래플 소리 실패: " + ex.Message);
            }
        }

        // 줄이 발사구에서 뻗어나가고, 빗나가면 같은 길로 돌아옴.
        private void UpdateVisuals()
        {
            if (!ropeObj || !hookObj) return;
            Vector3 from = HandPos;
            // Non-authority peers use the synced hookPoint, which for an enemy is the impact point
            // rather than the live body center.
            Vector3 target = isAuthority ? HookTarget : hookPoint;
            Vector3 tip;
            const float returnSpan = 1.2f;
            if (mode == ModeMiss)
            {
                // 나갔다가 같은 경로를 되짚어 돌아옴(진행 0→1→0)
                float tm = age / shootTime;
                // For a miss, t rises to 1 over shootTime, then falls back to 0 over returnSpan ×
                // shootTime; at tm = 1.6, t = 1 − 0.6/1.2 = 0.5.
                float t = tm <= 1f ? tm : Mathf.Max(0f, 1f - (tm - 1f) / returnSpan);
                tip = Vector3.Lerp(from, target, t);
            }
            else
            {
                // Hits extend the rope over shootTime, and it then stays pinned to the target.
                tip = Vector3.Lerp(from, target, Mathf.Clamp01(age / shootTime));
            }
            Vector3 d = tip - from;
            float len = d.magnitude;
            ropeObj.transform.position = (from + tip) * 0.5f;
            ropeObj.transform.rotation = len > 0.0001f ? Quaternion.FromToRotation(Vector3.up, d / len) : Quaternion.identity;
            // Unity's cylinder primitive is 2 units tall along Y, so a Y scale of len/2 makes it
            // span muzzle to tip once rotated onto d and centered at the midpoint.
            ropeObj.transform.localScale = new Vector3(ropeThickness, len * 0.5f, ropeThickness);
            hookObj.transform.position = tip;
            if (len > 0.0001f) hookObj.transform.rotation = Quaternion.LookRotation(d / len);
        }

        public override void OnExit()
        {
            // The rope and hook are separate scene objects that are never parented to the
            // character, so each peer destroys its own here.
            if (ropeObj) Destroy(ropeObj);
            if (hookObj) Destroy(hookObj);
            R6GrappleGun mine = R6GrappleGun.Get(gameObject);
            if (mine) mine.SetOut(false);
            if (!punched)
                PlayCrossfade("Gesture, Override", "BufferEmpty", 0.15f); // 펀치 없이 끝나면만 팔 자세 복귀(적중 시엔 펀치 도중 유지)
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The order must match OnDeserialize: one byte of mode, then the hook point.
            writer.Write(mode);
            writer.Write(hookPoint);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            mode = reader.ReadByte();
            hookPoint = reader.ReadVector3();
        }
    }
}

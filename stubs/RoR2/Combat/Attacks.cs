// Stand-in for the host game's attacks and searches: bullets, blasts, hit-box overlaps, sphere/bullseye searches over the hurt boxes in reach.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => (LayerMask)(intVal >= 0 ? 1 << intVal : 0);

        LayerIndex(int value) { intVal = value; }

        /// <summary>
        /// Layer numbers are fixed constants here, whereas the real struct looks each layer up by
        /// its name when the class is first used.
        /// </summary>
        public static readonly LayerIndex invalidLayer = new LayerIndex(-1);
        public static readonly LayerIndex defaultLayer = new LayerIndex(0);
        public static readonly LayerIndex transparentFX = new LayerIndex(1);
        public static readonly LayerIndex ignoreRaycast = new LayerIndex(2);
        public static readonly LayerIndex water = new LayerIndex(4);
        public static readonly LayerIndex ui = new LayerIndex(5);
        public static readonly LayerIndex fakeActor = new LayerIndex(6);
        public static readonly LayerIndex noCollision = new LayerIndex(7);
        public static readonly LayerIndex pickups = new LayerIndex(8);
        public static readonly LayerIndex world = new LayerIndex(11);
        public static readonly LayerIndex entityPrecise = new LayerIndex(12);
        public static readonly LayerIndex debris = new LayerIndex(13);
        public static readonly LayerIndex projectile = new LayerIndex(14);
        public static readonly LayerIndex manualRender = new LayerIndex(15);
        public static readonly LayerIndex background = new LayerIndex(16);
        public static readonly LayerIndex ragdoll = new LayerIndex(17);
        public static readonly LayerIndex noDraw = new LayerIndex(18);
        public static readonly LayerIndex prefabBrush = new LayerIndex(19);
        public static readonly LayerIndex postProcess = new LayerIndex(20);
        public static readonly LayerIndex uiWorldSpace = new LayerIndex(21);
        public static readonly LayerIndex playerBody = new LayerIndex(9);
        public static readonly LayerIndex enemyBody = new LayerIndex(10);
        public static readonly LayerIndex collideWithCharacterHullOnly = new LayerIndex(22);
        public static readonly LayerIndex projectileWorldOnly = new LayerIndex(23);

        public static class CommonMasks
        {
            public static readonly LayerMask bullet = (LayerMask)(world.mask.value | entityPrecise.mask.value);
            public static readonly LayerMask laser = world.mask;
            public static readonly LayerMask characterBodiesOrDefault = (LayerMask)((1 << 0) | (1 << 9) | (1 << 10));
            public static readonly LayerMask interactable = (LayerMask)(1 << 0);
        }
    }

    public struct TeamMask
    {
        public byte a;

        public static readonly TeamMask none = default;
        public static readonly TeamMask all = new TeamMask { a = 0xFF };
        public static readonly TeamMask allButNeutral = AllExcept(TeamIndex.Neutral);

        public bool HasTeam(TeamIndex teamIndex) => teamIndex >= 0 && (int)teamIndex < 8 && (a & (1 << (int)teamIndex)) != 0;

        public void AddTeam(TeamIndex teamIndex)
        {
            if (teamIndex >= 0 && (int)teamIndex < 8) a |= (byte)(1 << (int)teamIndex);
        }

        public void RemoveTeam(TeamIndex teamIndex)
        {
            if (teamIndex >= 0 && (int)teamIndex < 8) a &= (byte)~(1 << (int)teamIndex);
        }

        public static TeamMask AllExcept(TeamIndex teamIndex)
        {
            var mask = all;
            mask.RemoveTeam(teamIndex);
            return mask;
        }

        public static TeamMask GetEnemyTeams(TeamIndex teamIndex)
        {
            var mask = none;
            for (var t = (TeamIndex)0; t < TeamIndex.Count; t++)
                if (t != teamIndex) mask.AddTeam(t);
            return mask;
        }
    }

    public struct ProcChainMask
    {
        public uint mask;

        public override string ToString() => mask.ToString();
    }

    public enum AttackerFiltering
    {
        Default,
        AlwaysHit,
        NeverHitSelf,
        AlwaysHitSelf
    }

    static class AttackUtil
    {
        internal static HurtBox HurtBoxOf(Collider c) => c ? c.GetComponent<HurtBox>() : null;

        internal static TeamIndex TeamOf(GameObject go)
        {
            if (!go) return TeamIndex.None;
            var tc = go.GetComponent<TeamComponent>();
            return tc ? tc.teamIndex : TeamIndex.None;
        }

        /// <summary>
        /// FriendlyFireManager.friendlyFireMode is never read here, so a hurt box on the attacker's
        /// own team is always refused even when friendly fire is on; the host game's attacks
        /// consult the friendly fire setting and let such hits through.
        /// </summary>
        internal static bool CanHit(TeamIndex attackerTeam, HurtBox hurtBox)
        {
            if (!hurtBox || !hurtBox.healthComponent) return false;
            var victimTeam = hurtBox.teamIndex;
            if (attackerTeam == TeamIndex.None) return true;
            return victimTeam != attackerTeam;
        }

        internal static void Deliver(DamageInfo damageInfo, HurtBox hurtBox)
        {
            var health = hurtBox.healthComponent;
            if (!health) return;
            health.TakeDamage(damageInfo);
            var gem = GlobalEventManager.instance;
            if (gem)
            {
                gem.OnHitEnemy(damageInfo, health.gameObject);
                gem.OnHitAll(damageInfo, health.gameObject);
            }
        }

        internal static bool InMask(GameObject go, LayerMask mask) => go && (mask.value & (1 << go.layer)) != 0;
    }

    public class BulletAttack
    {
        public enum FalloffModel
        {
            None,
            DefaultBullet,
            Buckshot
        }

        public struct BulletHit
        {
            public Vector3 direction;
            public Vector3 point;
            public Vector3 surfaceNormal;
            public float distance;
            public Collider collider;
            public HurtBox hitHurtBox;
            public GameObject entityObject;
            public bool isSniperHit;
            public float damageModifier;
        }

        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);
        public delegate void ModifyOutgoingDamageCallback(BulletAttack bulletAttack, ref BulletHit hitInfo, DamageInfo damageInfo);
        public delegate bool FilterCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);

        public GameObject owner;
        public GameObject weapon;
        public Vector3 origin;
        public Vector3 aimVector = Vector3.forward;
        public float minSpread;
        public float maxSpread;
        public float spreadPitchScale = 1f;
        public float spreadYawScale = 1f;
        public uint bulletCount = 1;
        public float damage = 1f;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public float maxDistance = 200f;
        public float force;
        public LayerMask hitMask = LayerIndex.CommonMasks.bullet;
        public LayerMask stopperMask = LayerIndex.CommonMasks.bullet;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public float radius;
        public bool sniper;
        public bool isCrit;
        public bool smartCollision;
        public bool allowTrajectoryAimAssist;
        public GameObject tracerEffectPrefab;
        public string muzzleName = "";
        public GameObject hitEffectPrefab;
        public QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal;
        public HitCallback hitCallback;
        public ModifyOutgoingDamageCallback modifyOutgoingDamageCallback;
        public FilterCallback filterCallback;
        public float multiBulletOdds;

        public BulletAttack()
        {
            hitCallback = DefaultHitCallbackImplementation;
        }

        public static readonly HitCallback defaultHitCallback = DefaultHitCallbackImplementation;

        public static bool DefaultHitCallbackImplementation(BulletAttack bulletAttack, ref BulletHit hitInfo)
        {
            if (!hitInfo.hitHurtBox)
            {
                if (bulletAttack.hitEffectPrefab)
                    EffectManager.SimpleImpactEffect(bulletAttack.hitEffectPrefab, hitInfo.point, hitInfo.surfaceNormal, true);
                return false;
            }
            var hurtBox = hitInfo.hitHurtBox;
            if (bulletAttack.hitEffectPrefab)
                EffectManager.SimpleImpactEffect(bulletAttack.hitEffectPrefab, hitInfo.point, -hitInfo.direction, true);
            float mult = bulletAttack.CalcFalloffFactor(hitInfo.distance);
            var damageInfo = new DamageInfo
            {
                damage = bulletAttack.damage * mult,
                crit = bulletAttack.isCrit,
                attacker = bulletAttack.owner,
                inflictor = bulletAttack.weapon ? bulletAttack.weapon : bulletAttack.owner,
                position = hitInfo.point,
                force = hitInfo.direction * bulletAttack.force * mult,
                procChainMask = bulletAttack.procChainMask,
                procCoefficient = bulletAttack.procCoefficient,
                damageType = bulletAttack.damageType,
                damageColorIndex = bulletAttack.damageColorIndex
            };
            bulletAttack.modifyOutgoingDamageCallback?.Invoke(bulletAttack, ref hitInfo, damageInfo);
            if (NetworkServer.active) AttackUtil.Deliver(damageInfo, hurtBox);
            return true;
        }

        float CalcFalloffFactor(float distance)
        {
            switch (falloffModel)
            {
                case FalloffModel.DefaultBullet: return 0.5f + Mathf.Clamp01(Mathf.InverseLerp(60f, 25f, distance)) * 0.5f;
                case FalloffModel.Buckshot: return 0.25f + Mathf.Clamp01(Mathf.InverseLerp(25f, 7f, distance)) * 0.75f;
                default: return 1f;
            }
        }

        public void Fire()
        {
            var team = AttackUtil.TeamOf(owner);
            var start = origin;
            var muzzlePos = origin;
            if (owner && !string.IsNullOrEmpty(muzzleName))
            {
                var body = owner.GetComponent<CharacterBody>();
                var ml = owner.GetComponent<ModelLocator>();
                var cl = ml && ml.modelTransform ? ml.modelTransform.GetComponent<ChildLocator>() : null;
                var muzzle = cl ? cl.FindChild(muzzleName) : null;
                if (muzzle) muzzlePos = muzzle.position;
            }
            for (uint i = 0; i < Math.Max(1u, bulletCount); i++)
            {
                var dir = Util.ApplySpread(aimVector.normalized, minSpread, maxSpread, spreadYawScale, spreadPitchScale);
                FireSingle(start, dir, team, muzzlePos);
            }
        }

        void FireSingle(Vector3 start, Vector3 dir, TeamIndex team, Vector3 muzzlePos)
        {
            // The cast runs against every layer and collides with triggers whatever
            // queryTriggerInteraction says, and hitMask and stopperMask are only checked
            // afterwards, whereas the real bullet passes its masks and trigger setting to the
            // physics query itself.
            RaycastHit[] hits = radius > 0f
                ? Physics.SphereCastAll(start, radius, dir, maxDistance, ~0, QueryTriggerInteraction.Collide)
                : Physics.RaycastAll(start, dir, maxDistance, ~0, QueryTriggerInteraction.Collide);
            var sorted = hits.OrderBy(h => h.distance).ToList();
            var hitEntities = new HashSet<HealthComponent>();
            var end = start + dir * maxDistance;
            foreach (var h in sorted)
            {
                var col = h.collider;
                var hurtBox = AttackUtil.HurtBoxOf(col);
                if (hurtBox)
                {
                    if (!hurtBox.healthComponent || hurtBox.healthComponent.gameObject == owner) continue;
                    if (!AttackUtil.CanHit(team, hurtBox)) continue;
                    if (!hitEntities.Add(hurtBox.healthComponent)) continue;
                }
                else if (col && col.isTrigger) continue;
                else if (col && col.attachedRigidbody && col.attachedRigidbody.gameObject == owner) continue;
                else if (col && owner && col.transform.IsChildOf(owner.transform)) continue;
                else if (col && col.GetComponentInParent<CharacterBody>()) continue;
                else if (col && col.gameObject.layer != 0 && !AttackUtil.InMask(col.gameObject, (LayerMask)(hitMask.value | stopperMask.value))) continue;
                else if (!col && ((hitMask.value | stopperMask.value) & Physics.groundMask) == 0) continue;
                var point = h.point == Vector3.zero && h.distance == 0f ? start : h.point;
                var bh = new BulletHit
                {
                    direction = dir,
                    point = point,
                    surfaceNormal = h.normal,
                    distance = h.distance,
                    collider = col,
                    hitHurtBox = hurtBox,
                    entityObject = hurtBox ? hurtBox.healthComponent.gameObject : col ? col.gameObject : null,
                    damageModifier = 1f
                };
                if (filterCallback != null && !filterCallback(this, ref bh)) continue;
                bool stop = (hitCallback ?? DefaultHitCallbackImplementation)(this, ref bh);
                if (!hurtBox)
                {
                    end = point;
                    break;
                }
                if (stop && (stopperMask.value & LayerIndex.entityPrecise.mask.value) != 0)
                {
                    end = point;
                    break;
                }
            }
            if (tracerEffectPrefab)
            {
                var data = new EffectData { origin = end, start = muzzlePos };
                data.SetChildLocatorTransformReference(weapon ? weapon : owner, 0);
                EffectManager.SpawnEffect(tracerEffectPrefab, data, true);
            }
        }
    }

    public class BlastAttack
    {
        public enum FalloffModel
        {
            None,
            Linear,
            SweetSpot
        }

        public enum LoSType
        {
            None,
            NearestHit
        }

        public struct HitPoint
        {
            public HurtBox hurtBox;
            public Vector3 hitPosition;
            public Vector3 hitNormal;
            public float distanceSqr;
        }

        public struct Result
        {
            public int hitCount;
            public HitPoint[] hitPoints;
        }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public AttackerFiltering attackerFiltering;
        public Vector3 position;
        public float radius;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public float baseDamage;
        public float baseForce;
        public Vector3 bonusForce;
        public bool crit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public LoSType losType;
        public EffectIndex impactEffect = EffectIndex.Invalid;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        /// <summary>
        /// canRejectForce is read nowhere in this stub, while the real blast copies it into the
        /// damage it deals.
        /// </summary>
        public bool canRejectForce = true;

        public Result Fire()
        {
            var points = CollectHits();
            if (NetworkServer.active)
            {
                foreach (var hp in points)
                {
                    float dist = Mathf.Sqrt(hp.distanceSqr);
                    float mult = 1f;
                    if (falloffModel == FalloffModel.Linear) mult = 1f - Mathf.Clamp01(dist / Mathf.Max(radius, 0.0001f)) * 0.75f;
                    else if (falloffModel == FalloffModel.SweetSpot) mult = 1f - (dist > radius / 2f ? 0.75f : 0f);
                    var dir = (hp.hitPosition - position);
                    dir = dir.sqrMagnitude > 0f ? dir.normalized : Vector3.up;
                    var damageInfo = new DamageInfo
                    {
                        attacker = attacker,
                        inflictor = inflictor,
                        damage = baseDamage * mult,
                        crit = crit,
                        force = dir * baseForce * mult + bonusForce,
                        position = hp.hitPosition,
                        procChainMask = procChainMask,
                        procCoefficient = procCoefficient,
                        damageType = damageType,
                        damageColorIndex = damageColorIndex
                    };
                    if (impactEffect != EffectIndex.Invalid)
                        EffectManager.SpawnEffect(impactEffect, new EffectData { origin = hp.hitPosition, rotation = Util.QuaternionSafeLookRotation(dir) }, true);
                    AttackUtil.Deliver(damageInfo, hp.hurtBox);
                }
            }
            return new Result { hitCount = points.Length, hitPoints = points };
        }

        HitPoint[] CollectHits()
        {
            var best = new Dictionary<HealthComponent, HitPoint>();
            foreach (var col in Physics.OverlapSphere(position, radius, ~0, QueryTriggerInteraction.Collide))
            {
                var hurtBox = AttackUtil.HurtBoxOf(col);
                if (!hurtBox || !hurtBox.healthComponent) continue;
                var hc = hurtBox.healthComponent;
                bool isSelf = attacker && hc.gameObject == attacker;
                if (isSelf && attackerFiltering == AttackerFiltering.NeverHitSelf) continue;
                if (!isSelf || attackerFiltering != AttackerFiltering.AlwaysHitSelf)
                    if (attackerFiltering != AttackerFiltering.AlwaysHit && hurtBox.teamIndex == teamIndex && teamIndex != TeamIndex.None) continue;
                var closest = col.ClosestPoint(position);
                var d2 = (closest - position).sqrMagnitude;
                if (losType == LoSType.NearestHit)
                {
                    var toward = closest - position;
                    if (toward.sqrMagnitude > 0.0001f && Physics.Raycast(position, toward.normalized, toward.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                }
                if (!best.TryGetValue(hc, out var existing) || d2 < existing.distanceSqr)
                    best[hc] = new HitPoint { hurtBox = hurtBox, hitPosition = closest, hitNormal = (closest - position).normalized, distanceSqr = d2 };
            }
            return best.Values.OrderBy(h => h.distanceSqr).ToArray();
        }
    }

    public class HitBox : MonoBehaviour
    {
    }

    public class HitBoxGroup : MonoBehaviour
    {
        public string groupName = "";
        public HitBox[] hitBoxes = Array.Empty<HitBox>();
    }

    public class OverlapAttack
    {
        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public AttackerFiltering attackerFiltering = AttackerFiltering.NeverHitSelf;
        public Vector3 forceVector;
        public float pushAwayForce;
        public float damage = 1f;
        public bool isCrit;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public HitBoxGroup hitBoxGroup;
        public GameObject hitEffectPrefab;
        public NetworkSoundEventIndex impactSound = NetworkSoundEventIndex.Invalid;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public int maximumOverlapTargets = 100;
        public float retriggerTimeout;
        public Action<OverlapAttack, List<HurtBox>> modifyOverlapAttackCallback;
        private readonly List<HealthComponent> ignoredHealthComponentList = new List<HealthComponent>();
        readonly Dictionary<HealthComponent, float> retriggerTimes = new Dictionary<HealthComponent, float>();

        public bool Fire(List<HurtBox> hitResults = null)
        {
            if (!hitBoxGroup) return false;
            var candidates = new List<HurtBox>();
            foreach (var hitBox in hitBoxGroup.hitBoxes)
            {
                if (!hitBox || !hitBox.gameObject.activeInHierarchy) continue;
                var t = hitBox.transform;
                var half = t.lossyScale * 0.5f;
                half = new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z));
                foreach (var col in Physics.OverlapBox(t.position, half, t.rotation, ~0, QueryTriggerInteraction.Collide))
                {
                    var hurtBox = AttackUtil.HurtBoxOf(col);
                    if (!hurtBox || !hurtBox.healthComponent) continue;
                    var hc = hurtBox.healthComponent;
                    if (attacker && hc.gameObject == attacker && attackerFiltering != AttackerFiltering.AlwaysHitSelf && attackerFiltering != AttackerFiltering.AlwaysHit) continue;
                    if (hurtBox.teamIndex == teamIndex && teamIndex != TeamIndex.None && attackerFiltering != AttackerFiltering.AlwaysHit) continue;
                    if (ignoredHealthComponentList.Contains(hc)) continue;
                    if (candidates.Exists(c => c.healthComponent == hc)) continue;
                    candidates.Add(hurtBox);
                }
            }
            modifyOverlapAttackCallback?.Invoke(this, candidates);
            int count = 0;
            foreach (var hurtBox in candidates)
            {
                if (count >= maximumOverlapTargets) break;
                var hc = hurtBox.healthComponent;
                ignoredHealthComponentList.Add(hc);
                if (retriggerTimeout > 0f) retriggerTimes[hc] = Time.fixedTime + retriggerTimeout;
                hitResults?.Add(hurtBox);
                count++;
                var pos = hurtBox.transform.position;
                if (hitEffectPrefab) EffectManager.SimpleImpactEffect(hitEffectPrefab, pos, Vector3.up, true);
                if (impactSound != NetworkSoundEventIndex.Invalid) EffectManager.SimpleSoundEffect(impactSound, pos, true);
                // A client deals no damage here and its hits are dropped, whereas the real overlap
                // attack sends a client's hits to the server to be applied there.
                if (!NetworkServer.active) continue;
                var push = Vector3.zero;
                if (pushAwayForce != 0f && attacker)
                {
                    var away = hc.transform.position - attacker.transform.position;
                    push = (away.sqrMagnitude > 0f ? away.normalized : Vector3.forward) * pushAwayForce;
                }
                var damageInfo = new DamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    damage = damage,
                    crit = isCrit,
                    force = forceVector + push,
                    position = pos,
                    procChainMask = procChainMask,
                    procCoefficient = procCoefficient,
                    damageType = damageType,
                    damageColorIndex = damageColorIndex
                };
                AttackUtil.Deliver(damageInfo, hurtBox);
            }
            if (retriggerTimeout > 0f)
            {
                foreach (var pair in retriggerTimes.ToList())
                    if (Time.fixedTime >= pair.Value) { ignoredHealthComponentList.Remove(pair.Key); retriggerTimes.Remove(pair.Key); }
            }
            return count > 0;
        }
    }

    public class SphereSearch
    {
        public Vector3 origin;
        public float radius;
        public LayerMask mask;
        public QueryTriggerInteraction queryTriggerInteraction;
        List<HurtBox> candidates = new List<HurtBox>();

        public SphereSearch RefreshCandidates()
        {
            candidates.Clear();
            // mask and queryTriggerInteraction are ignored here, so every layer and every trigger
            // collider is searched, while the real search passes both to its overlap query.
            foreach (var col in Physics.OverlapSphere(origin, radius, ~0, QueryTriggerInteraction.Collide))
            {
                var hb = AttackUtil.HurtBoxOf(col);
                if (hb) candidates.Add(hb);
            }
            return this;
        }

        public SphereSearch FilterCandidatesByHurtBoxTeam(TeamMask teamMask)
        {
            candidates.RemoveAll(h => !h || !teamMask.HasTeam(h.teamIndex));
            return this;
        }

        public SphereSearch FilterCandidatesByDistinctHurtBoxEntities()
        {
            var seen = new HashSet<HealthComponent>();
            candidates.RemoveAll(h => !h || !h.healthComponent || !seen.Add(h.healthComponent));
            return this;
        }

        public HurtBox[] GetHurtBoxes() => candidates.ToArray();
    }

    public class BullseyeSearch
    {
        public enum SortMode
        {
            None,
            Distance,
            Angle,
            DistanceAndAngle
        }

        public CharacterBody viewer;
        public Vector3 searchOrigin;
        public Vector3 searchDirection = Vector3.forward;
        public float minDistanceFilter;
        public float maxDistanceFilter = float.PositiveInfinity;
        public float minAngleFilter;
        public float maxAngleFilter = 180f;
        public TeamMask teamMaskFilter = TeamMask.all;
        public bool filterByLoS = true;
        public bool filterByDistinctEntity;
        public QueryTriggerInteraction queryTriggerInteraction;
        public SortMode sortMode = SortMode.Distance;
        List<HurtBox> results = new List<HurtBox>();

        public void RefreshCandidates()
        {
            results.Clear();
            var seen = new HashSet<HealthComponent>();
            var dir = searchDirection.sqrMagnitude > 0f ? searchDirection.normalized : Vector3.forward;
            var candidates = new List<(HurtBox hb, float d, float a)>();
            // Every active HurtBox in the scene is a candidate here, and isBullseye is never
            // checked, whereas the real search walks only the list of bullseye hurt boxes.
            foreach (var hb in UnityEngine.Object.FindObjectsOfType<HurtBox>())
            {
                if (!hb || !hb.healthComponent || !hb.gameObject.activeInHierarchy) continue;
                if (!teamMaskFilter.HasTeam(hb.teamIndex)) continue;
                var to = hb.transform.position - searchOrigin;
                float d = to.magnitude;
                if (d < minDistanceFilter || d > maxDistanceFilter) continue;
                float a = d > 0f ? Vector3.Angle(dir, to) : 0f;
                if (a < minAngleFilter || a > maxAngleFilter) continue;
                if (filterByLoS && d > 0.01f && Physics.Raycast(searchOrigin, to / d, d - 0.01f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;   // the ground under the hurt box does not hide it
                candidates.Add((hb, d, a));
            }
            IEnumerable<(HurtBox hb, float d, float a)> ordered = candidates;
            switch (sortMode)
            {
                case SortMode.Distance: ordered = candidates.OrderBy(c => c.d); break;
                case SortMode.Angle: ordered = candidates.OrderBy(c => c.a); break;
                case SortMode.DistanceAndAngle: ordered = candidates.OrderBy(c => c.d * c.a); break;
            }
            foreach (var c in ordered)
            {
                if (filterByDistinctEntity && !seen.Add(c.hb.healthComponent)) continue;
                results.Add(c.hb);
            }
        }

        public void FilterOutGameObject(GameObject gameObject)
        {
            results.RemoveAll(h => h.healthComponent && h.healthComponent.gameObject == gameObject);
        }

        public IEnumerable<HurtBox> GetResults() => results;
    }
}

// Stand-in for the host game's projectiles: ProjectileManager firing prefabs, controllers that fly, detect impacts and explode.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public GameObject target;
        public bool useSpeedOverride;
        public float _speedOverride;
        public bool useFuseOverride;
        public float _fuseOverride;
        public float damage;
        public float force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public DamageTypeCombo? damageTypeOverride;

        public float speedOverride
        {
            get => _speedOverride;
            set { useSpeedOverride = value != -1f; _speedOverride = value; }
        }

        public float fuseOverride
        {
            get => _fuseOverride;
            set { useFuseOverride = value != -1f; _fuseOverride = value; }
        }
    }

    public struct ProjectileImpactInfo
    {
        public Collider collider;
        public Vector3 estimatedPointOfImpact;
        public Vector3 estimatedImpactNormal;
    }

    public interface IProjectileImpactBehavior
    {
        void OnProjectileImpact(ProjectileImpactInfo impactInfo);
    }

    public class ProjectileManager : MonoBehaviour
    {
        static ProjectileManager _instance;
        /// <summary>
        /// Each fired prefab's name is appended here and nothing in this file clears the list; the
        /// game's ProjectileManager keeps no such list.
        /// </summary>
        public static readonly List<string> firedProjectileNames = new List<string>();

        public static ProjectileManager instance
        {
            // This stub creates a persistent manager on first use. In the game, the instance is a
            // networked scene object that registers itself when enabled, and the property does not
            // create one.
            get
            {
                if (!_instance)
                {
                    var go = new GameObject("ProjectileManager");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<ProjectileManager>();
                }
                return _instance;
            }
        }

        public void FireProjectile(GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage, float force = 0f, bool crit = false, DamageColorIndex damageColorIndex = DamageColorIndex.Default, GameObject target = null, float speedOverride = -1f, DamageTypeCombo? damageType = null)
        {
            FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = prefab,
                position = position,
                rotation = rotation,
                owner = owner,
                damage = damage,
                force = force,
                crit = crit,
                damageColorIndex = damageColorIndex,
                target = target,
                speedOverride = speedOverride,
                fuseOverride = -1f,
                damageTypeOverride = damageType
            });
        }

        public void FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            // This stub always takes the server path, even when no server is active. In the game,
            // a client's call is sent to the server and may spawn a predicted local copy instead.
            FireProjectileServer(fireProjectileInfo);
        }

        public GameObject FireProjectileServer(FireProjectileInfo info)
        {
            if (!info.projectilePrefab) return null;
            firedProjectileNames.Add(info.projectilePrefab.name);
            var go = Instantiate(info.projectilePrefab, info.position, info.rotation);
            var controller = go.GetComponent<ProjectileController>();
            if (controller)
            {
                controller.owner = info.owner;
                controller.procChainMask = info.procChainMask;
            }
            var teamFilter = go.GetComponent<TeamFilter>();
            if (teamFilter) teamFilter.teamIndex = AttackUtil.TeamOf(info.owner);
            var target = go.GetComponent<ProjectileTargetComponent>();
            if (target && info.target) target.target = info.target.transform;
            var pd = go.GetComponent<ProjectileDamage>();
            if (pd)
            {
                pd.damage = info.damage;
                pd.force = info.force;
                pd.crit = info.crit;
                pd.damageColorIndex = info.damageColorIndex;
                if (info.damageTypeOverride.HasValue) pd.damageType = info.damageTypeOverride.Value;
            }
            if (info.useSpeedOverride)
            {
                var simple = go.GetComponent<ProjectileSimple>();
                if (simple) simple.desiredForwardSpeed = info.speedOverride;
            }
            if (info.useFuseOverride)
            {
                var pie = go.GetComponent<ProjectileImpactExplosion>();
                if (pie) pie.lifetime = info.fuseOverride;
            }
            NetworkServer.Spawn(go);
            return go;
        }
    }

    public class ProjectileController : MonoBehaviour
    {
        public class AssetOrDirectReference
        {
            public GameObject directRef { get; set; }
            public object address;
        }

        public int catalogIndex = -1;
        public GameObject ghostPrefab;
        public object ghostPrefabAddress;
        public object ghostPrefabReference;
        AssetOrDirectReference ghostAssetOrDirectReference = new AssetOrDirectReference();
        public Transform ghostTransformAnchor;
        public string startSound = "";
        public bool cannotBeDeleted;
        public float procCoefficient = 1f;
        public bool allowPrediction = true;
        public bool canImpactOnTrigger;
        public bool isPrediction;
        public ushort predictionId;
        [NonSerialized] public ProcChainMask procChainMask;
        [NonSerialized] public TeamFilter teamFilter;
        [NonSerialized] public ProjectileGhostController ghost;
        [NonSerialized] GameObject _owner;
        [NonSerialized] readonly HashSet<Collider> reported = new HashSet<Collider>();
        [NonSerialized] Vector3 lastPosition;
        [NonSerialized] bool groundReported;
        public float impactRadius = -1f;

        public event Action<ProjectileController> onInitialized;

        public GameObject owner
        {
            get => _owner;
            set => _owner = value;
        }

        void Awake()
        {
            teamFilter = GetComponent<TeamFilter>();
            lastPosition = transform.position;
        }

        void Start()
        {
            var ghostSource = ghostPrefab ? ghostPrefab : ghostAssetOrDirectReference?.directRef;
            if (ghostSource)
            {
                var g = Instantiate(ghostSource, transform.position, transform.rotation);
                ghost = g.GetComponent<ProjectileGhostController>() ?? g.AddComponent<ProjectileGhostController>();
                ghost.projectileTransform = transform;
                ghost.authorityTransform = transform;
            }
            if (!string.IsNullOrEmpty(startSound)) Util.PlaySound(startSound, gameObject);
            onInitialized?.Invoke(this);
        }

        float DetectRadius()
        {
            if (impactRadius > 0f) return impactRadius;
            var sphere = GetComponent<SphereCollider>();
            if (sphere) return Mathf.Max(0.05f, sphere.radius * Mathf.Abs(transform.lossyScale.x));
            return 0.25f;
        }

        /// <summary>
        /// This stub finds impacts itself, and only while a server is active. It sweeps a sphere
        /// from the last position to the current one and also checks an overlap at the current
        /// position. The game's controller reports impacts from Unity's collision and trigger
        /// callbacks instead.
        /// </summary>
        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            var pos = transform.position;
            float radius = DetectRadius();
            var delta = pos - lastPosition;
            var candidates = new List<(Collider col, Vector3 point, Vector3 normal)>();
            if (delta.sqrMagnitude > 1e-8f)
            {
                foreach (var h in Physics.SphereCastAll(lastPosition, radius, delta.normalized, delta.magnitude, ~0, QueryTriggerInteraction.Collide))
                    candidates.Add((h.collider, h.point, h.normal));
            }
            foreach (var c in Physics.OverlapSphere(pos, radius, ~0, QueryTriggerInteraction.Collide))
                candidates.Add((c, c.ClosestPoint(pos), (pos - c.ClosestPoint(pos)).normalized));
            lastPosition = pos;
            foreach (var (col, point, normal) in candidates)
            {
                if (!this) return;
                if (col == null)
                {
                    if (groundReported) continue;
                    groundReported = true;
                    DispatchImpact(new ProjectileImpactInfo { collider = null, estimatedPointOfImpact = point, estimatedImpactNormal = Vector3.up });
                    continue;
                }
                // Each collider is reported at most once for the projectile's whole life, because
                // the set is never cleared. The game's collision callbacks can report the same
                // collider again on a later contact.
                if (!ShouldImpact(col) || !reported.Add(col)) continue;
                DispatchImpact(new ProjectileImpactInfo { collider = col, estimatedPointOfImpact = point, estimatedImpactNormal = normal });
            }
        }

        bool ShouldImpact(Collider col)
        {
            if (col.transform.IsChildOf(transform)) return false;
            if (col.isTrigger && !canImpactOnTrigger && !col.GetComponent<HurtBox>()) return false;
            if (_owner && col.transform.IsChildOf(_owner.transform)) return false;
            var hurtBox = col.GetComponent<HurtBox>();
            if (hurtBox)
            {
                if (!hurtBox.healthComponent) return false;
                if (_owner && hurtBox.healthComponent.gameObject == _owner) return false;
                var team = teamFilter ? teamFilter.teamIndex : AttackUtil.TeamOf(_owner);
                if (team != TeamIndex.None && hurtBox.teamIndex == team) return false;
                return true;
            }
            if (col.GetComponent<ProjectileController>()) return false;
            var body = col.GetComponentInParent<CharacterBody>();
            if (body) return false;
            return true;
        }

        public void DispatchImpact(ProjectileImpactInfo impactInfo)
        {
            foreach (var behaviour in GetComponents<MonoBehaviour>())
            {
                if (!this) return;
                if (behaviour is IProjectileImpactBehavior impact && behaviour.enabled)
                {
                    try { impact.OnProjectileImpact(impactInfo); }
                    catch (Exception e) { EngineLoop.LogException(e); }
                }
            }
        }

        void OnDestroy()
        {
            if (ghost) Destroy(ghost.gameObject);
        }
    }

    public class ProjectileGhostController : MonoBehaviour
    {
        [NonSerialized] public Transform projectileTransform;
        [NonSerialized] public Transform authorityTransform;
        [NonSerialized] public Transform predictionTransform;
        public bool inheritScaleFromProjectile;
        bool hadProjectile;

        void Update() => Follow();
        void LateUpdate() => Follow();

        void Follow()
        {
            if (projectileTransform)
            {
                hadProjectile = true;
                transform.position = projectileTransform.position;
                transform.rotation = projectileTransform.rotation;
                if (inheritScaleFromProjectile) transform.localScale = projectileTransform.localScale;
            }
            else if (hadProjectile) Destroy(gameObject);
        }
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public bool crit;
        public float force;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public bool useDotMaxStacksFromAttacker;
    }

    public class ProjectileTargetComponent : MonoBehaviour
    {
        public Transform target;
    }

    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed;
        public float lifetime = 5f;
        public bool updateAfterFiring;
        public bool enableVelocityOverLifetime;
        public AnimationCurve velocityOverLifetime;
        public bool oscillate;
        public float oscillateMagnitude = 20f;
        public float oscillateSpeed;
        public GameObject lifetimeExpiredEffect;
        public float stopwatch;
        Rigidbody body;
        float oscillationStopwatch;
        float deltaHeight;

        void Awake()
        {
            body = GetComponent<Rigidbody>();
        }

        void Start()
        {
            SetForwardSpeed(desiredForwardSpeed);
        }

        void OnEnable()
        {
            SetForwardSpeed(desiredForwardSpeed);
        }

        public void SetForwardSpeed(float speed)
        {
            if (body && !body.isKinematic)
            {
                var v = transform.forward * speed;
                if (oscillate) v += transform.right * Mathf.Sin(oscillationStopwatch * oscillateSpeed) * oscillateMagnitude;
                body.velocity = v;
            }
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            stopwatch += dt;
            oscillationStopwatch += dt;
            float speed = desiredForwardSpeed;
            if (enableVelocityOverLifetime && velocityOverLifetime != null) speed *= velocityOverLifetime.Evaluate(stopwatch / Mathf.Max(lifetime, 0.0001f));
            if (body && !body.isKinematic)
            {
                if (updateAfterFiring || enableVelocityOverLifetime || oscillate) SetForwardSpeed(speed);
            }
            else if (!body || body.isKinematic)
            {
                var stick = GetComponent<ProjectileStickOnImpact>();
                if (!(stick && stick.stuck)) transform.position += transform.forward * speed * dt;
            }
            if (stopwatch > lifetime)
            {
                if (lifetimeExpiredEffect && NetworkServer.active)
                    EffectManager.SpawnEffect(lifetimeExpiredEffect, new EffectData { origin = transform.position, rotation = transform.rotation }, true);
                Destroy(gameObject);
            }
        }
    }

    public class ProjectileExplosion : MonoBehaviour
    {
        public BlastAttack.FalloffModel falloffModel = BlastAttack.FalloffModel.Linear;
        public float blastRadius;
        public float blastDamageCoefficient = 1f;
        public float blastProcCoefficient = 1f;
        public AttackerFiltering blastAttackerFiltering;
        public Vector3 bonusBlastForce;
        public bool canRejectForce = true;
        public HealthComponent projectileHealthComponent;
        public GameObject explosionEffect;
        public bool fireChildren;
        public GameObject childrenProjectilePrefab;
        public int childrenCount;
        public float childrenDamageCoefficient;
        public Vector3 minAngleOffset;
        public Vector3 maxAngleOffset;
        public bool useLocalSpaceForChildren;
        public bool applyDot;
        public float dotDuration;
        public float dotDamageMultiplier;
        protected ProjectileController projectileController;
        protected ProjectileDamage projectileDamage;
        protected bool alive = true;

        public event Action<BlastAttack, BlastAttack.Result> OnProjectileExplosion;

        protected virtual void Awake()
        {
            projectileController = GetComponent<ProjectileController>();
            projectileDamage = GetComponent<ProjectileDamage>();
        }

        public void DetonateServer()
        {
            if (explosionEffect)
                EffectManager.SpawnEffect(explosionEffect, new EffectData { origin = transform.position, scale = blastRadius }, true);
            if (projectileDamage)
            {
                var attack = new BlastAttack
                {
                    position = transform.position,
                    baseDamage = projectileDamage.damage * blastDamageCoefficient,
                    baseForce = projectileDamage.force * blastDamageCoefficient,
                    radius = blastRadius,
                    attacker = projectileController ? projectileController.owner : null,
                    inflictor = gameObject,
                    teamIndex = projectileController && projectileController.teamFilter ? projectileController.teamFilter.teamIndex : AttackUtil.TeamOf(projectileController ? projectileController.owner : null),
                    crit = projectileDamage.crit,
                    procChainMask = projectileController ? projectileController.procChainMask : default,
                    procCoefficient = (projectileController ? projectileController.procCoefficient : 1f) * blastProcCoefficient,
                    bonusForce = bonusBlastForce,
                    falloffModel = falloffModel,
                    damageColorIndex = projectileDamage.damageColorIndex,
                    damageType = projectileDamage.damageType,
                    attackerFiltering = blastAttackerFiltering,
                    canRejectForce = canRejectForce
                };
                var result = attack.Fire();
                OnBlastAttackResult(attack, result);
                OnProjectileExplosion?.Invoke(attack, result);
            }
            if (fireChildren && childrenProjectilePrefab && childrenCount > 0) FireChildren();
        }

        protected virtual void OnBlastAttackResult(BlastAttack blastAttack, BlastAttack.Result result) { }

        protected void FireChildren()
        {
            for (int i = 0; i < childrenCount; i++)
            {
                var offset = new Vector3(UnityEngine.Random.Range(minAngleOffset.x, maxAngleOffset.x), UnityEngine.Random.Range(minAngleOffset.y, maxAngleOffset.y), UnityEngine.Random.Range(minAngleOffset.z, maxAngleOffset.z));
                var dir = useLocalSpaceForChildren ? transform.forward + transform.rotation * offset : transform.forward + offset;
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                {
                    projectilePrefab = childrenProjectilePrefab,
                    position = transform.position + Vector3.up * 0.1f,
                    rotation = Util.QuaternionSafeLookRotation(dir),
                    owner = projectileController ? projectileController.owner : null,
                    damage = projectileDamage ? projectileDamage.damage * childrenDamageCoefficient : 0f,
                    crit = projectileDamage && projectileDamage.crit,
                    force = projectileDamage ? projectileDamage.force : 0f,
                    damageColorIndex = projectileDamage ? projectileDamage.damageColorIndex : default,
                    speedOverride = -1f,
                    fuseOverride = -1f
                });
            }
        }
    }

    public class ProjectileImpactExplosion : ProjectileExplosion, IProjectileImpactBehavior
    {
        static readonly MethodInfo detonateMethod = typeof(ProjectileImpactExplosion).GetMethod("Detonate", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);

        public GameObject impactEffect;
        public NetworkSoundEventDef lifetimeExpiredSound;
        public float offsetForLifetimeExpiredSound;
        public bool destroyOnEnemy = true;
        public bool detonateOnEnemy;
        public bool destroyOnWorld;
        public bool impactOnWorld = true;
        public bool destroyOnDistance;
        public float maxDistance;
        public bool timerAfterImpact;
        public float lifetime;
        public float lifetimeAfterImpact;
        public float lifetimeRandomOffset;
        public bool explodeOnLifeTimeExpiration;
        float stopwatch;
        float stopwatchAfterImpact;
        bool hasImpact;
        bool hasPlayedLifetimeExpiredSound;
        Vector3 impactNormal = Vector3.up;

        protected override void Awake()
        {
            base.Awake();
            lifetime += UnityEngine.Random.Range(0f, lifetimeRandomOffset);
        }

        void FixedUpdate()
        {
            stopwatch += Time.fixedDeltaTime;
            if (!NetworkServer.active) return;
            if (hasImpact) stopwatchAfterImpact += Time.fixedDeltaTime;
            if (lifetimeExpiredSound && !hasPlayedLifetimeExpiredSound && stopwatch > lifetime - offsetForLifetimeExpiredSound)
            {
                hasPlayedLifetimeExpiredSound = true;
                EffectManager.SimpleSoundEffect(lifetimeExpiredSound.index, transform.position, true);
            }
            bool timeUp = lifetime > 0f && stopwatch >= lifetime;
            bool impactTimeUp = timerAfterImpact && hasImpact && stopwatchAfterImpact > lifetimeAfterImpact;
            if (alive && (timeUp || impactTimeUp)) alive = false;
            if (!alive)
            {
                alive = true;
                Detonate();
                alive = false;
                Destroy(gameObject);
            }
        }

        public void Detonate() => MonoMod.RuntimeDetour.Hook.Invoke(detonateMethod, (Action<ProjectileImpactExplosion>)(s => s.DetonateCore()), this);

        void DetonateCore()
        {
            if (NetworkServer.active) DetonateServer();
            alive = false;
        }

        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            if (!alive) return;
            var col = impactInfo.collider;
            impactNormal = impactInfo.estimatedImpactNormal;
            if (col)
            {
                var hurtBox = col.GetComponent<HurtBox>();
                if (hurtBox)
                {
                    if (destroyOnEnemy || detonateOnEnemy) alive = false;
                }
                else if (destroyOnWorld) alive = false;
            }
            else if (destroyOnWorld) alive = false;
            if (!hasImpact && (col ? (col.GetComponent<HurtBox>() || impactOnWorld) : impactOnWorld))
            {
                hasImpact = true;
                if (impactEffect && NetworkServer.active)
                    EffectManager.SimpleImpactEffect(impactEffect, impactInfo.estimatedPointOfImpact, impactNormal, true);
            }
        }
    }

    public class ProjectileSingleTargetImpact : MonoBehaviour, IProjectileImpactBehavior
    {
        public bool destroyWhenNotAlive = true;
        public bool destroyOnWorld;
        public GameObject impactEffect;
        public string hitSoundString = "";
        public string enemyHitSoundString = "";
        ProjectileController projectileController;
        ProjectileDamage projectileDamage;
        bool alive = true;

        void Awake()
        {
            projectileController = GetComponent<ProjectileController>();
            projectileDamage = GetComponent<ProjectileDamage>();
        }

        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            if (!alive) return;
            var col = impactInfo.collider;
            var hurtBox = col ? col.GetComponent<HurtBox>() : null;
            if (hurtBox && hurtBox.healthComponent)
            {
                if (NetworkServer.active && projectileDamage)
                {
                    var damageInfo = new DamageInfo
                    {
                        damage = projectileDamage.damage,
                        crit = projectileDamage.crit,
                        attacker = projectileController ? projectileController.owner : null,
                        inflictor = gameObject,
                        position = impactInfo.estimatedPointOfImpact,
                        force = projectileDamage.force * transform.forward,
                        procChainMask = projectileController ? projectileController.procChainMask : default,
                        procCoefficient = projectileController ? projectileController.procCoefficient : 1f,
                        damageColorIndex = projectileDamage.damageColorIndex,
                        damageType = projectileDamage.damageType
                    };
                    AttackUtil.Deliver(damageInfo, hurtBox);
                }
                alive = false;
                if (!string.IsNullOrEmpty(enemyHitSoundString)) Util.PlaySound(enemyHitSoundString, gameObject);
            }
            else if (destroyOnWorld)
            {
                alive = false;
                if (!string.IsNullOrEmpty(hitSoundString)) Util.PlaySound(hitSoundString, gameObject);
            }
            if (!alive)
            {
                if (impactEffect) EffectManager.SimpleImpactEffect(impactEffect, impactInfo.estimatedPointOfImpact, impactInfo.estimatedImpactNormal, true);
                if (destroyWhenNotAlive) Destroy(gameObject);
            }
        }
    }

    public class ProjectileStickOnImpact : MonoBehaviour, IProjectileImpactBehavior
    {
        public string stickSoundString = "";
        public ParticleSystem[] stickParticleSystem = Array.Empty<ParticleSystem>();
        public bool ignoreCharacters;
        public bool ignoreWorld;
        public bool alignNormals = true;
        [NonSerialized] public GameObject victim;
        [NonSerialized] public bool stuck;
        Rigidbody body;
        Vector3 localPosition;
        Transform stuckTransform;

        void Awake()
        {
            body = GetComponent<Rigidbody>();
        }

        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            if (stuck) return;
            var col = impactInfo.collider;
            var hurtBox = col ? col.GetComponent<HurtBox>() : null;
            if (hurtBox ? ignoreCharacters : ignoreWorld) return;
            if (!hurtBox && col && col.GetComponentInParent<CharacterBody>() && ignoreCharacters) return;
            stuck = true;
            victim = hurtBox && hurtBox.healthComponent ? hurtBox.healthComponent.gameObject : col ? col.gameObject : null;
            stuckTransform = col ? col.transform : null;
            transform.position = impactInfo.estimatedPointOfImpact;
            if (alignNormals && impactInfo.estimatedImpactNormal != Vector3.zero) transform.rotation = Util.QuaternionSafeLookRotation(impactInfo.estimatedImpactNormal, transform.up);
            if (stuckTransform) localPosition = stuckTransform.InverseTransformPoint(transform.position);
            if (body)
            {
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.isKinematic = true;
                body.detectCollisions = false;
            }
            var simple = GetComponent<ProjectileSimple>();
            if (simple) simple.enabled = false;
            if (!string.IsNullOrEmpty(stickSoundString)) Util.PlaySound(stickSoundString, gameObject);
        }

        void FixedUpdate()
        {
            if (stuck && stuckTransform) transform.position = stuckTransform.TransformPoint(localPosition);
        }
    }
}

// Stand-in for the character movement of the host game: KinematicCharacterController's motor (moves by velocity, stops at world colliders, grounds on the flat ground plane or a world collider below), RoR2's CharacterMotor (walk toward moveDirection, gravity, jumps, forces), CharacterDirection (turns the model) and RigidbodyMotor (flying bodies moved through their rigidbody).
using System;
using RoR2;
using UnityEngine;

namespace KinematicCharacterController
{
    public struct CharacterGroundingReport
    {
        public bool FoundAnyGround;
        public bool IsStableOnGround;
        public bool SnappingPrevented;
        public Vector3 GroundNormal;
        public Vector3 InnerGroundNormal;
        public Vector3 OuterGroundNormal;
        public Collider GroundCollider;
        public Vector3 GroundPoint;
    }

    public struct CharacterTransientGroundingReport
    {
        public bool FoundAnyGround;
        public bool IsStableOnGround;
        public bool SnappingPrevented;
        public Vector3 GroundNormal;
        public Vector3 InnerGroundNormal;
        public Vector3 OuterGroundNormal;
    }

    public struct HitStabilityReport
    {
        public bool IsStable;
        public bool FoundInnerNormal;
        public Vector3 InnerNormal;
        public bool FoundOuterNormal;
        public Vector3 OuterNormal;
        public bool LedgeDetected;
    }

    public interface ICharacterController
    {
        void UpdateRotation(ref Quaternion currentRotation, float deltaTime);
        void UpdateVelocity(ref Vector3 currentVelocity, float deltaTime);
        void BeforeCharacterUpdate(float deltaTime);
        void PostGroundingUpdate(float deltaTime);
        void AfterCharacterUpdate(float deltaTime);
        bool IsColliderValidForCollisions(Collider coll);
        void OnGroundHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport);
    }

    public abstract class BaseCharacterController : MonoBehaviour, ICharacterController
    {
        [SerializeField] KinematicCharacterMotor motor;

        public KinematicCharacterMotor Motor
        {
            get => motor;
            private set => motor = value;
        }

        public void SetupCharacterMotor(KinematicCharacterMotor motor)
        {
            Motor = motor;
            if (motor) motor.CharacterController = this;
        }

        public virtual void UpdateRotation(ref Quaternion currentRotation, float deltaTime) { }
        public virtual void UpdateVelocity(ref Vector3 currentVelocity, float deltaTime) { }
        public virtual void BeforeCharacterUpdate(float deltaTime) { }
        public virtual void PostGroundingUpdate(float deltaTime) { }
        public virtual void AfterCharacterUpdate(float deltaTime) { }
        public virtual bool IsColliderValidForCollisions(Collider coll) => true;
        public virtual void OnGroundHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport) { }
    }

    public class KinematicCharacterMotor : MonoBehaviour
    {
        public CapsuleCollider Capsule;
        public float CapsuleRadius = 0.5f;
        public float CapsuleHeight = 2f;
        public float CapsuleYOffset = 1f;
        public float GroundDetectionExtraDistance;
        /// <summary>
        /// This stub never reads MaxStableSlopeAngle: any ground found counts as stable, and
        /// SetGrounded always reports an upward normal. KinematicCharacterController instead
        /// compares the ground slope with this angle to decide whether the character is stable on
        /// it.
        /// </summary>
        public float MaxStableSlopeAngle = 60f;
        public float MaxStepHeight = 0.5f;
        public bool InteractiveRigidbodyHandling = true;
        public bool SafeMovement = true;
        public bool playerCharacter;
        [NonSerialized] public CharacterGroundingReport GroundingStatus;
        [NonSerialized] public CharacterTransientGroundingReport LastGroundingStatus;
        [NonSerialized] public Vector3 BaseVelocity;
        [NonSerialized] public Vector3 InitialSimulationPosition;
        [NonSerialized] public Quaternion InitialSimulationRotation = Quaternion.identity;
        [NonSerialized] public Vector3 InitialTickPosition;
        [NonSerialized] public Quaternion InitialTickRotation = Quaternion.identity;
        [NonSerialized] public bool LastMovementIterationFoundAnyGround;
        [NonSerialized] public Rigidbody AttachedRigidbody;
        [NonSerialized] public Vector3 AttachedRigidbodyVelocity;
        public ICharacterController CharacterController;
        Vector3 transientPosition;
        Quaternion transientRotation = Quaternion.identity;
        bool hasTransient;
        float mustUngroundTimer;
        bool mustUnground;

        void Awake()
        {
            if (!Capsule) Capsule = GetComponent<CapsuleCollider>();
            if (CharacterController == null)
            {
                var c = GetComponent<BaseCharacterController>();
                if (c) c.SetupCharacterMotor(this);
            }
        }

        internal float FootOffset()
        {
            if (!Capsule) Capsule = GetComponent<CapsuleCollider>();
            if (Capsule) return Mathf.Max(0f, Capsule.height * 0.5f - Capsule.center.y);
            return 0f;
        }

        /// <summary>
        /// bypassInterpolation is ignored in this stub, which always resets InitialTickPosition. In
        /// KinematicCharacterController, that reset happens only when bypassInterpolation is true.
        /// </summary>
        public void SetPosition(Vector3 position, bool bypassInterpolation = true)
        {
            transform.position = position;
            transientPosition = position;
            InitialSimulationPosition = position;
            InitialTickPosition = position;
            hasTransient = true;
        }

        public void ForceUnground(float time = 0.1f)
        {
            mustUnground = true;
            mustUngroundTimer = time;
            GroundingStatus.IsStableOnGround = false;
            GroundingStatus.FoundAnyGround = false;
        }

        // The ground under the feet: the higher of the flat plane and the first world collider a ray cast down from the feet
        // plus the step height meets.
        float GroundHeightBelow(Vector3 position)
        {
            float plane = Physics.groundEnabled ? Physics.groundHeight : float.NegativeInfinity;
            Vector3 from = position + Vector3.up * (MaxStepHeight - FootOffset());
            if (Physics.Raycast(from, Vector3.down, out var hit, float.PositiveInfinity, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return Mathf.Max(plane, hit.point.y);
            return plane;
        }

        // World colliders stop the move: the capsule above the step height is swept along the horizontal move, halts short of
        // the first world collider it meets and keeps only the part of the move and velocity along that collider (swept again).
        Vector3 StopAtWorld(Vector3 pos, Vector3 move, int depth = 0)
        {
            Vector3 flat = new Vector3(move.x, 0f, move.z);
            if (!Capsule || !Capsule.enabled || flat.sqrMagnitude < 1e-10f) return pos + move;
            const float skin = 0.02f;
            float r = Capsule.radius, bottom = pos.y + Capsule.center.y - Capsule.height * 0.5f;
            Vector3 low = new Vector3(pos.x, bottom + MaxStepHeight + r, pos.z);
            Vector3 high = new Vector3(pos.x, Mathf.Max(low.y, bottom + Capsule.height - r), pos.z);
            float length = flat.magnitude;
            RaycastHit? first = null;
            foreach (var h in Physics.CapsuleCastAll(low, high, r, flat / length, length + skin, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                if (h.distance > 1e-4f && (first == null || h.distance < first.Value.distance)) first = h;
            if (first == null) return pos + move;
            Vector3 n = new Vector3(first.Value.normal.x, 0f, first.Value.normal.z).normalized;
            Vector3 stop = flat / length * Mathf.Max(0f, first.Value.distance - skin);
            Vector3 slide = Vector3.ProjectOnPlane(flat - stop, n);
            if (Vector3.Dot(BaseVelocity, n) < 0f) BaseVelocity -= n * Vector3.Dot(BaseVelocity, n);
            return depth < 2 ? StopAtWorld(pos + stop, slide + Vector3.up * move.y, depth + 1) : pos + stop + Vector3.up * move.y;
        }

        /// <summary>
        /// Each motor simulates itself in its own FixedUpdate in this stub. In
        /// KinematicCharacterController, motors are stepped centrally by KinematicCharacterSystem.
        /// </summary>
        void FixedUpdate() => Simulate(Time.fixedDeltaTime);

        // Characters block each other: a capsule moved into another one is pushed back out sideways.
        static readonly System.Collections.Generic.List<KinematicCharacterMotor> enabledMotors = new System.Collections.Generic.List<KinematicCharacterMotor>();
        void OnEnable() => enabledMotors.Add(this);
        void OnDisable() => enabledMotors.Remove(this);

        Vector3 PushOutOfCharacters(Vector3 pos)
        {
            if (!Capsule || !Capsule.enabled) return pos;
            foreach (var other in enabledMotors)
            {
                var oc = other.Capsule;
                if (other == this || !oc || !oc.enabled || !other.gameObject.activeInHierarchy) continue;
                if (CharacterController != null && !CharacterController.IsColliderValidForCollisions(oc)) continue;
                Vector3 o = other.transform.position;
                float bottom = pos.y + Capsule.center.y - Capsule.height * 0.5f, top = bottom + Capsule.height;
                float oBottom = o.y + oc.center.y - oc.height * 0.5f, oTop = oBottom + oc.height;
                if (top <= oBottom || oTop <= bottom) continue;
                Vector3 away = new Vector3(pos.x - o.x, 0f, pos.z - o.z);
                float reach = Capsule.radius + oc.radius;
                if (away.sqrMagnitude >= reach * reach) continue;
                if (away.sqrMagnitude < 1e-6f) away = new Vector3(-BaseVelocity.x, 0f, -BaseVelocity.z).sqrMagnitude > 1e-6f ? new Vector3(-BaseVelocity.x, 0f, -BaseVelocity.z) : Vector3.back;
                Vector3 outside = away.normalized * reach;
                pos.x = o.x + outside.x;
                pos.z = o.z + outside.z;
            }
            return pos;
        }

        public void Simulate(float deltaTime)
        {
            if (deltaTime <= 0f) return;
            Vector3 pos = transform.position;
            Quaternion rot = transform.rotation;
            InitialSimulationPosition = pos;
            InitialSimulationRotation = rot;
            CharacterController?.BeforeCharacterUpdate(deltaTime);
            pos = transform.position;

            float foot = FootOffset();
            float ground = GroundHeightBelow(pos);
            bool wasGrounded = GroundingStatus.IsStableOnGround;
            LastGroundingStatus = new CharacterTransientGroundingReport
            {
                FoundAnyGround = GroundingStatus.FoundAnyGround,
                IsStableOnGround = GroundingStatus.IsStableOnGround,
                SnappingPrevented = GroundingStatus.SnappingPrevented,
                GroundNormal = GroundingStatus.GroundNormal,
                InnerGroundNormal = GroundingStatus.InnerGroundNormal,
                OuterGroundNormal = GroundingStatus.OuterGroundNormal
            };

            if (mustUngroundTimer > 0f) mustUngroundTimer -= deltaTime;
            bool ungroundLocked = mustUnground || mustUngroundTimer > 0f;
            mustUnground = false;

            // grounding probe before the move
            bool onGround = !ungroundLocked && pos.y - foot <= ground + 0.05f && BaseVelocity.y <= 0.01f;
            SetGrounded(onGround, ground, pos);

            var v = BaseVelocity;
            CharacterController?.UpdateVelocity(ref v, deltaTime);
            BaseVelocity = v;
            CharacterController?.UpdateRotation(ref rot, deltaTime);

            pos = PushOutOfCharacters(StopAtWorld(pos, BaseVelocity * deltaTime));
            bool landed = false;
            if (pos.y - foot < ground)
            {
                pos.y = ground + foot;
                if (BaseVelocity.y < 0f) BaseVelocity.y = 0f;
                landed = !ungroundLocked;
            }
            else if (GroundingStatus.IsStableOnGround && !ungroundLocked && BaseVelocity.y <= 0.01f && pos.y - foot <= ground + 0.3f)
            {
                pos.y = ground + foot;
                landed = true;
            }
            SetGrounded(landed, ground, pos);

            transientPosition = pos;
            transientRotation = rot;
            hasTransient = true;
            transform.position = pos;
            transform.rotation = rot;

            if (!wasGrounded && GroundingStatus.IsStableOnGround)
            {
                var report = new HitStabilityReport { IsStable = true };
                CharacterController?.OnGroundHit(null, Vector3.up, new Vector3(pos.x, ground, pos.z), ref report);
            }
            CharacterController?.PostGroundingUpdate(deltaTime);
            CharacterController?.AfterCharacterUpdate(deltaTime);
        }

        void SetGrounded(bool grounded, float ground, Vector3 pos)
        {
            GroundingStatus.FoundAnyGround = grounded;
            GroundingStatus.IsStableOnGround = grounded;
            GroundingStatus.SnappingPrevented = false;
            GroundingStatus.GroundNormal = Vector3.up;
            GroundingStatus.InnerGroundNormal = Vector3.up;
            GroundingStatus.OuterGroundNormal = Vector3.up;
            GroundingStatus.GroundPoint = new Vector3(pos.x, ground, pos.z);
            LastMovementIterationFoundAnyGround = grounded;
        }
    }
}

namespace RoR2
{
    using KinematicCharacterController;

    public struct CharacterGravityParameters
    {
        public int environmentalAntiGravityGranterCount;
        public int antiGravityNeutralizerCount;
        public int channeledAntiGravityGranterCount;

        public bool CheckShouldUseGravity()
        {
            bool antiGravity = environmentalAntiGravityGranterCount > 0 && antiGravityNeutralizerCount <= 0;
            return !antiGravity && channeledAntiGravityGranterCount <= 0;
        }
    }

    public struct CharacterFlightParameters
    {
        public int channeledFlightGranterCount;
        public bool CheckShouldUseFlight() => channeledFlightGranterCount > 0;
    }

    public class CharacterMotor : BaseCharacterController
    {
        public struct HitGroundInfo
        {
            public Vector3 velocity;
            public Vector3 position;
            public bool isValidForEffect;
            public GameObject ownerBodyObject;
        }

        public delegate void HitGroundDelegate(ref HitGroundInfo hitGroundInfo);

        public float walkSpeedPenaltyCoefficient = 1f;
        public CharacterDirection characterDirection;
        public bool muteWalkMotion;
        public float mass = 100f;
        public float airControl = 0.25f;
        public bool disableAirControlUntilCollision;
        public bool generateParametersOnAwake = true;
        public bool alwaysUseGravityOverride;
        [NonSerialized] public Vector3 velocity;
        [NonSerialized] public Vector3 moveDirection;
        [NonSerialized] public Vector3 rootMotion;
        [NonSerialized] public Vector3 lastVelocity;
        [NonSerialized] public int jumpCount;
        [NonSerialized] public bool netIsGrounded;
        [NonSerialized] public Vector3 netGroundNormal = Vector3.up;
        [NonSerialized] public float lastGroundedTime = float.NegativeInfinity;
        [NonSerialized] public bool isAirControlForced;
        [NonSerialized] public float gravityScale = 1f;
        [NonSerialized] public bool canWalk = true;
        CharacterGravityParameters _gravityParameters;
        CharacterFlightParameters _flightParameters;
        bool useGravityOverride = true;
        bool flyingOverride;
        CharacterBody cachedBody;
        Vector3 lastPositionForTracking;

        public event HitGroundDelegate onHitGroundServer;
        public event HitGroundDelegate onHitGroundAuthority;

        public CharacterBody body
        {
            get { if (!cachedBody) cachedBody = GetComponent<CharacterBody>(); return cachedBody; }
        }

        /// <summary>
        /// This is always true in this stub, so every instance acts as the authority. In RoR2 the
        /// value depends on network authority over the object.
        /// </summary>
        public bool hasEffectiveAuthority => true;
        public bool isGrounded => Motor ? Motor.GroundingStatus.IsStableOnGround : netIsGrounded;
        public float walkSpeed => (body ? body.moveSpeed : 7f) * walkSpeedPenaltyCoefficient;
        public float acceleration => body ? body.acceleration : 80f;

        public CharacterGravityParameters gravityParameters
        {
            get => _gravityParameters;
            set => _gravityParameters = value;
        }

        public bool useGravity
        {
            get => useGravityOverride && _gravityParameters.CheckShouldUseGravity();
        }

        public bool isFlying
        {
            get => flyingOverride || _flightParameters.CheckShouldUseFlight();
        }

        void Awake()
        {
            cachedBody = GetComponent<CharacterBody>();
            if (!characterDirection) characterDirection = GetComponent<CharacterDirection>();
            var m = Motor ? Motor : GetComponent<KinematicCharacterMotor>();
            if (!m) m = gameObject.AddComponent<KinematicCharacterMotor>();
            SetupCharacterMotor(m);
        }

        void Start()
        {
            if (Motor && Motor.CharacterController == null) Motor.CharacterController = this;
            lastPositionForTracking = transform.position;
        }

        void OnEnable()
        {
            if (Motor) Motor.enabled = true;
        }

        void OnDisable()
        {
            if (Motor) Motor.enabled = false;
        }

        public void PreMove(float deltaTime) =>
            On.RoR2.CharacterMotor.Invoke_PreMove((s, dt) => s.PreMoveCore(dt), this, deltaTime);

        void PreMoveCore(float deltaTime)
        {
            bool grounded = isGrounded;
            float accel = acceleration;
            if (!grounded && !isFlying)
            {
                accel *= disableAirControlUntilCollision ? 0f : airControl;
            }
            if (isFlying)
            {
                Vector3 target = moveDirection * walkSpeed;
                velocity = Vector3.MoveTowards(velocity, target, accel * deltaTime);
            }
            else
            {
                Vector3 target = moveDirection;
                target.y = 0f;
                target *= walkSpeed;
                Vector3 horizontal = new Vector3(velocity.x, 0f, velocity.z);
                horizontal = Vector3.MoveTowards(horizontal, target, accel * deltaTime);
                velocity.x = horizontal.x;
                velocity.z = horizontal.z;
                if (useGravity && !grounded) velocity += Physics.gravity * gravityScale * deltaTime;
                else if (grounded && velocity.y < 0f) velocity.y = 0f;
            }
        }

        public override void BeforeCharacterUpdate(float deltaTime)
        {
            lastPositionForTracking = transform.position;
        }

        public override void UpdateVelocity(ref Vector3 currentVelocity, float deltaTime)
        {
            lastVelocity = velocity;
            PreMove(deltaTime);
            currentVelocity = velocity + (deltaTime > 0f ? rootMotion / deltaTime : Vector3.zero);
            rootMotion = Vector3.zero;
        }

        public override void UpdateRotation(ref Quaternion currentRotation, float deltaTime) { }

        public override void OnGroundHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport)
        {
            var info = new HitGroundInfo
            {
                velocity = lastVelocity,
                position = hitPoint,
                isValidForEffect = true,
                ownerBodyObject = gameObject
            };
            disableAirControlUntilCollision = false;
            jumpCount = 0;
            try { onHitGroundAuthority?.Invoke(ref info); } catch (Exception e) { EngineLoop.LogException(e); }
            try { onHitGroundServer?.Invoke(ref info); } catch (Exception e) { EngineLoop.LogException(e); }
            if (body && (body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) == 0 && info.velocity.y < -38f && body.healthComponent)
            {
                float dmg = Mathf.Max(0f, (-info.velocity.y - 38f) / 23f) * body.maxHealth * 0.6f;
                if (dmg > 0f)
                    body.healthComponent.TakeDamage(new DamageInfo { damage = dmg, position = hitPoint, damageType = DamageType.NonLethal | DamageType.FallDamage, procCoefficient = 0f });
            }
        }

        public override void PostGroundingUpdate(float deltaTime)
        {
            netIsGrounded = isGrounded;
            if (netIsGrounded) lastGroundedTime = Time.fixedTime;
        }

        public override void AfterCharacterUpdate(float deltaTime)
        {
            if (Motor && Motor.GroundingStatus.IsStableOnGround && velocity.y < 0f) velocity.y = 0f;
        }

        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (mass <= 0f) return;
            Vector3 dv = force / mass;
            if (isGrounded && dv.y > 0f && Motor) Motor.ForceUnground(0.1f);
            if (!alwaysApply && isGrounded && dv.y <= 0f && dv.sqrMagnitude < 1f) return;
            velocity += dv;
            if (disableAirControlUntilCollision) this.disableAirControlUntilCollision = true;
        }

        public void Jump(float horizontalMultiplier, float verticalMultiplier, bool vault = false)
        {
            var b = body;
            if (!b) return;
            float power = b.jumpPower * verticalMultiplier;
            Vector3 dir = moveDirection;
            dir.y = 0f;
            velocity = new Vector3(dir.x * b.moveSpeed * horizontalMultiplier, power, dir.z * b.moveSpeed * horizontalMultiplier);
            if (Motor) Motor.ForceUnground(0.1f);
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public Animator modelAnimator;
        public float turnSpeed = 360f;
        public bool driveFromRootRotation;
        public float driveFromRootRotationMultiplier = 1f;
        [NonSerialized] public Vector3 moveVector;
        [SerializeField] float _yaw;
        float targetYaw;

        public float yaw
        {
            get => _yaw;
            set
            {
                _yaw = value;
                targetYaw = value;
                Apply();
            }
        }

        public Vector3 forward
        {
            get => Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude < 1e-6f) return;
                float y = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg;
                moveVector = value.normalized;
                yaw = y;
            }
        }

        void Start()
        {
            if (targetTransform) _yaw = targetTransform.eulerAngles.y;
            else _yaw = transform.eulerAngles.y;
            targetYaw = _yaw;
        }

        void FixedUpdate() => Simulate(Time.fixedDeltaTime);

        public void Simulate(float deltaTime)
        {
            Vector3 mv = moveVector;
            mv.y = 0f;
            if (mv.sqrMagnitude > 1e-6f) targetYaw = Mathf.Atan2(mv.x, mv.z) * Mathf.Rad2Deg;
            _yaw = Mathf.MoveTowardsAngle(_yaw, targetYaw, turnSpeed * deltaTime);
            Apply();
        }

        void Apply()
        {
            if (targetTransform) targetTransform.rotation = Quaternion.Euler(0f, _yaw, 0f);
        }
    }

    public class RigidbodyMotor : MonoBehaviour
    {
        public Rigidbody rigid;
        public Vector3 centerOfMassOffset;
        public string animatorForward = "forwardSpeed";
        public string animatorRight = "rightSpeed";
        public string animatorUp = "upSpeed";
        public bool enableOverrideMoveVectorInLocalSpace;
        public bool canTakeImpactDamage = true;
        public Vector3 overrideMoveVectorInLocalSpace;
        [NonSerialized] public Vector3 moveVector;
        [NonSerialized] public float mass = 1f;
        CharacterBody body;

        void Awake()
        {
            if (!rigid) rigid = GetComponent<Rigidbody>();
            body = GetComponent<CharacterBody>();
            if (rigid) mass = rigid.mass;
        }

        void FixedUpdate()
        {
            if (!rigid || !body) return;
            Vector3 target = moveVector * body.moveSpeed;
            rigid.velocity = Vector3.MoveTowards(rigid.velocity, target, body.acceleration * Time.fixedDeltaTime);
        }

        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (rigid) rigid.AddForce(force, ForceMode.Impulse);
        }
    }
}

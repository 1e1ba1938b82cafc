/*
 * Drives the bounce and tumble that follow a slam. The authority computes a launch velocity, lifts
 * the body off the ground, and starts a tumble that shows the rig tumbling with stun stars
 * overhead. The tumble ends on landing after take-off, on death, at a time limit, or on sliding,
 * attacking or jump input. Each start and end is mirrored to other peers through
 * DannySlamRecoveryMessage, which a client sends to the server and the server applies and relays
 * once to all clients. Initialize binds the three config values and registers the message type.
 */
namespace EvriNia.Survivors.Danny
{
    using BepInEx.Configuration;
    using EntityStates;
    using KinematicCharacterController;
    using R2API.Networking;
    using R2API.Networking.Interfaces;
    using RoR2;
    using UnityEngine;
    using UnityEngine.Networking;

    /// <summary>
    /// Execution order 1100 makes this FixedUpdate run after components with default order in the
    /// same tick.
    /// </summary>
    [DefaultExecutionOrder(1100)]
    public sealed class DannySlamRecovery : MonoBehaviour
    {
        static ConfigEntry<float> speed, lift, duration;
        /// <summary>
        /// Static count of launches across all instances; only Launch increments it.
        /// </summary>
        public static int Launches;
        CharacterBody body;
        CharacterMotor motor;
        InputBankTest input;
        DannyBodyDriver driver;
        GameObject stars;
        float age;
        /// <summary>
        /// Time until which a recent jump press still cancels. It is recorded even while inactive,
        /// so a press just before a launch counts.
        /// </summary>
        float jumpCancelUntil;
        /// <summary>
        /// Becomes true once the motor leaves the ground after Begin, and only then does landing
        /// end the tumble.
        /// </summary>
        bool airborne;
        public bool Active { get; private set; }
        public Vector3 LastLaunch { get; private set; }

        public static void Initialize(ConfigFile config)
        {
            speed = config.Bind("CloseTheDeal", "RecoveryHorizontalSpeed", 36f,
                new ConfigDescription("Minimum horizontal speed of the post-slam bounce.",
                new AcceptableValueRange<float>(10f, 90f)));
            lift = config.Bind("CloseTheDeal", "RecoveryUpwardSpeed", 18f,
                new ConfigDescription("Minimum upward speed of the post-slam bounce.",
                new AcceptableValueRange<float>(8f, 40f)));
            duration = config.Bind("CloseTheDeal", "RecoveryTumbleLimit", 3f,
                new ConfigDescription("Visual-only tumble safety limit; landing, Jump, a slide or another attack cancels sooner.",
                new AcceptableValueRange<float>(.5f, 6f)));
            NetworkingAPI.RegisterMessageType<DannySlamRecoveryMessage>();
        }

        /// <summary>
        /// Horizontal direction comes from aim, then from fallback, then from world forward,
        /// whenever the one before is nearly vertical. Speed is the larger of the configured
        /// minimum and 95% of the incoming horizontal speed. Upward speed grows with aim pitch and
        /// is clamped to 8..max(35, lift). With defaults, aim (0.8, 0.6, 0) and incoming horizontal
        /// speed 20 give strength max(36, 19) = 36, upward clamp(max(18, 21.6), 8, 35) = 21.6, and
        /// a result of (36, 21.6, 0). Aiming downward leaves upward at 18.
        /// </summary>
        public static Vector3 BounceVelocity(Vector3 aim, Vector3 fallback, Vector3 incoming)
        {
            Vector3 horizontal = Vector3.ProjectOnPlane(aim, Vector3.up);
            if (horizontal.sqrMagnitude < .001f) horizontal = Vector3.ProjectOnPlane(fallback, Vector3.up);
            if (horizontal.sqrMagnitude < .001f) horizontal = Vector3.forward;
            float strength = Mathf.Max(speed?.Value ?? 36f, Vector3.ProjectOnPlane(incoming, Vector3.up).magnitude * .95f);
            float upward = Mathf.Clamp(Mathf.Max(lift?.Value ?? 18f, Mathf.Max(0f, aim.y) * strength), 8f, Mathf.Max(35f, lift?.Value ?? 18f));
            return horizontal.normalized * strength + Vector3.up * upward;
        }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            input = GetComponent<InputBankTest>();
            driver = GetComponent<DannyBodyDriver>();
        }

        /// <summary>
        /// Authority only. Ungrounding for 0.2 s lets the body leave the floor, and the driver
        /// receives the difference between the target and current velocity rather than the target
        /// itself.
        /// </summary>
        public void Launch(Vector3 velocity)
        {
            if (!body || !body.hasEffectiveAuthority) return;
            ((BaseCharacterController)motor).Motor.ForceUnground(.2f);
            driver.ApplyExternalImpulse(velocity - motor.velocity);
            driver.LastExternalImpulse = velocity;
            DannySlideController slide = GetComponent<DannySlideController>();
            if (slide) slide.ArmLaunch();
            LastLaunch = velocity;
            Launches++;
            Begin();
            Send(true, velocity);
        }

        public void Begin()
        {
            // Repeated starts are ignored, so a relayed start for a body already tumbling spawns
            // no second star effect.
            if (Active) return;
            Active = true;
            age = 0f;
            airborne = false;
            if (driver && driver.Rig) driver.Rig.Tumble(true);
            if (StunState.stunVfxPrefab)
            {
                stars = Object.Instantiate(StunState.stunVfxPrefab, body.transform);
                stars.transform.position = body.corePosition + Vector3.up * 2f;
                ScaleParticleSystemDuration stretch = stars.GetComponent<ScaleParticleSystemDuration>();
                if (stretch)
                {
                    // Stretches the star particles to last as long as the tumble limit.
                    stretch.newDuration = duration?.Value ?? 3f;
                    stretch.UpdateDuration();
                }
            }
        }

        public void Cancel(bool broadcast = true)
        {
            if (!Active) return;
            Active = false;
            if (driver && driver.Rig) driver.Rig.Tumble(false);
            if (stars) Destroy(stars);
            stars = null;
            // Only the authority broadcasts an end, and message handlers pass false so a received
            // cancel is not echoed back.
            if (broadcast && body && body.hasEffectiveAuthority) Send(false, Vector3.zero);
        }

        void Send(bool start, Vector3 velocity)
        {
            if (!NetworkServer.active && !NetworkClient.active) return;
            NetworkIdentity identity = GetComponent<NetworkIdentity>();
            if (!identity) return;
            // The server sends straight to clients, marked as relayed. A client sends to the
            // server, which applies the message and forwards it.
            new DannySlamRecoveryMessage
            {
                Owner = identity.netId,
                Start = start,
                Velocity = velocity,
                Relayed = NetworkServer.active
            }.Send(NetworkServer.active ? NetworkDestination.Clients : NetworkDestination.Server);
        }

        void FixedUpdate()
        {
            if ((bool)body && body.hasEffectiveAuthority && (bool)input && input.jump.justPressed)
                jumpCancelUntil = Time.time + .15f;
            if (!Active) return;
            age += Time.fixedDeltaTime;
            // The server receives the bounce in its own FixedUpdate often before the
            // client has left the old ground contact. Require a real take-off first.
            if (motor && !motor.isGrounded) airborne = true;
            // On non-authority copies, Ultimating or Charging only cancels after the first 0.25 s
            // of the tumble; the authority cancels on them at once.
            bool cancel = !body || !body.healthComponent.alive || age > (duration?.Value ?? 3f) ||
                (airborne && motor.isGrounded) ||
                (driver && (driver.Sliding ||
                ((driver.Ultimating || driver.Charging) && (body.hasEffectiveAuthority || age > .25f))));
            // Input cancels come only from the authority: holding jump, a jump press within the
            // last 0.15 s, or a press of any of the four skills.
            if (body && body.hasEffectiveAuthority && input)
                cancel |= input.jump.down || Time.time < jumpCancelUntil || input.skill1.justPressed || input.skill2.justPressed ||
                    input.skill3.justPressed || input.skill4.justPressed;
            if (cancel) Cancel();
        }

        void LateUpdate()
        {
            // Each frame puts the stars back 2 m above corePosition, where Begin placed them.
            if (stars && body) stars.transform.position = body.corePosition + Vector3.up * 2f;
        }

        /// <summary>
        /// Disabling ends the tumble and, on the authority, tells the other peers.
        /// </summary>
        void OnDisable() { Cancel(); }
    }

    public sealed class DannySlamRecoveryMessage : INetMessage, ISerializableObject
    {
        public NetworkInstanceId Owner;
        public bool Start, Relayed;
        public Vector3 Velocity;
        /// <summary>
        /// The field order must match Deserialize.
        /// </summary>
        public void Serialize(NetworkWriter writer) { writer.Write(Owner); writer.Write(Start); writer.Write(Relayed); writer.Write(Velocity); }
        public void Deserialize(NetworkReader reader) { Owner = reader.ReadNetworkId(); Start = reader.ReadBoolean(); Relayed = reader.ReadBoolean(); Velocity = reader.ReadVector3(); }
        public void OnReceived()
        {
            // The lookup uses the server's object table when the server is active, and the client
            // scene otherwise. An unknown id skips the local effect, but the server still relays.
            GameObject owner = NetworkServer.active ? NetworkServer.FindLocalObject(Owner) : ClientScene.FindLocalObject(Owner);
            if (owner)
            {
                DannySlamRecovery recovery = owner.GetComponent<DannySlamRecovery>();
                if (recovery)
                {
                    if (Start) recovery.Begin();
                    else recovery.Cancel(false);
                }
            }
            // Relayed marks a message as already forwarded, so the server forwards each client
            // message once.
            if (NetworkServer.active && !Relayed)
            {
                Relayed = true;
                this.Send(NetworkDestination.Clients);
            }
        }
    }
}

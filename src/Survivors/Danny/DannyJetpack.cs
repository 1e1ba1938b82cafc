/*
 * Runs Danny's jetpack. On the authority instance it feeds held jump input into a heat controller
 * and, while flying, cancels gravity and sets vertical velocity. It starts a dive state when
 * sprint is pressed in flight or when the heat controller asks for one. For the local player it
 * plays Wwise cues and loops on a child emitter and shows a landing preview marker. It also loads
 * the meter textures and adds the HUD if it is missing. Gravity ownership is tracked so the saved
 * scale is written back once, after thrust stops, a dive begins, a zipline spawn runs or the
 * component is disabled. DannyJetDive and DannyHud read its heat state and call its dive and sound
 * methods.
 */
using RoR2;
using System.Linq;
using BepInEx.Configuration;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Danny {
    /// <summary>
    /// Continuous original jetpack flight and overheat state for Danny.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public sealed class DannyJetpack : MonoBehaviour {
        /// <summary>
        /// When Assets is null, no textures load and no audio emitter is made, so every sound post
        /// returns 0.
        /// </summary>
        internal static AssetBundle Assets;
        internal static ConfigEntry<float> SoundVolume;
        /// <summary>
        /// Heat holds the flight, overheat, cooling and dive state; only the authority steps it.
        /// </summary>
        public readonly DannyHeatController Heat = new DannyHeatController();
        private CharacterBody body;
        private CharacterMotor motor;
        private InputBankTest input;
        private DannyBodyDriver driver;
        private EntityStateMachine bodyMachine;
        /// <summary>
        /// Wwise playing IDs of the active loops; 0 means not playing.
        /// </summary>
        private uint flightAudio, warningAudio, coolingAudio;
        private GameObject audioEmitter;
        private bool audioLogged;
        private DannyDiveMarker marker;
        /// <summary>
        /// After a failed loop post, further loop attempts wait 2 s of unscaled time.
        /// </summary>
        private float audioRetryAt;
        private bool previousThrust;
        /// <summary>
        /// takeoffUntil ends the 0.18 s window of guaranteed takeoff speed; jumpHeldTime counts
        /// continuous jump holding.
        /// </summary>
        private float takeoffUntil, jumpHeldTime;
        private float savedGravity;
        /// <summary>
        /// True while gravityScale has been zeroed here and savedGravity holds the value to put
        /// back.
        /// </summary>
        private bool ownsGravity;
        private bool previousFlight, previousWarning, previousCooling;
        private Texture2D fill, scanlines;
        internal Texture2D MeterFill => fill;
        internal Texture2D MeterScanlines => scanlines;

        private void Start() {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            input = GetComponent<InputBankTest>();
            driver = GetComponent<DannyBodyDriver>();
            // Dives are started through the state machine named "Body"; without it no dive can
            // begin.
            bodyMachine = GetComponents<EntityStateMachine>()
                .FirstOrDefault(s => s.customName == "Body");
            if (Assets) {
                fill = Assets.LoadAsset<Texture2D>("deadpack_fuel_fill_png");
                scanlines = Assets.LoadAsset<Texture2D>(
                    "deadpack_texture_scanlines_png");
                audioEmitter = new GameObject("Danny Jetpack Native Audio");
                audioEmitter.transform.SetParent(transform, false);
                audioEmitter.AddComponent<AkGameObj>();
            }
            if (!GetComponent<DannyHud>()) gameObject.AddComponent<DannyHud>();
            Log.Message("DANNY_JETPACK_READY: native sound emitter=" + (audioEmitter != null)
                + ", meter art=" + (fill != null));
        }

        /// <summary>
        /// The authority (or a missing body) trusts the heat controller; remote copies infer flight
        /// from being alive, airborne and holding the replicated jump input.
        /// </summary>
        public bool IsFlying => !body || body.hasEffectiveAuthority ? Heat.Flying
            : body.healthComponent && body.healthComponent.alive
                && motor && !motor.isGrounded && input && input.jump.down;
        public bool IsDiving => Heat.Diving;
        public bool IsLocal => body && LocalUserManager.readOnlyLocalUsersList
            .Any(u => u.cachedBody == body);

        private void FixedUpdate() {
            if (!body || !motor || !input || !body.hasEffectiveAuthority) return;
            // While a zipline spawn state runs, the hold timer resets and gravity is handed back
            // without stepping heat.
            if (bodyMachine && bodyMachine.state is DannyZiplineSpawn) {
                jumpHeldTime = 0f;
                RestoreGravity();
                return;
            }
            bool alive = body.healthComponent && body.healthComponent.alive;
            bool held = alive && body.isPlayerControlled && input.jump.down;
            jumpHeldTime = held ? jumpHeldTime + Time.fixedDeltaTime : 0f;
            // Thrust needs jump held for 0.22 s, so a quick tap stays a normal jump; at a 0.02 s
            // fixed step that is 11 ticks.
            bool active = held && jumpHeldTime >= .22f
                && (!driver || !driver.Ultimating);
            Heat.Step(Time.fixedDeltaTime, active, motor.isGrounded, alive);
            bool dive = Heat.Flying && !motor.isGrounded && input.sprint.justPressed;
            // A dive request that arrives while grounded goes through an immediate begin/end pair
            // instead of launching a dive state.
            if (Heat.DiveRequested && motor.isGrounded) {
                Heat.BeginDive();
                Heat.EndDive();
            }
            if (alive && !Heat.Diving && (!driver || !driver.Ultimating)
                && bodyMachine && (dive || Heat.DiveRequested)) {
                Vector3 target, direction;
                bool found = DannyDiveRules.FindLanding(body, input.aimDirection,
                    out target, out direction);
                // Only a requested dive falls back to searching straight down when the aimed
                // search finds nothing.
                if (!found && Heat.DiveRequested)
                    found = DannyDiveRules.FindLanding(body, Vector3.down,
                        out target, out direction);
                if (found) {
                    // StartHeight is clamped to zero when the target lies above the feet.
                    bodyMachine.SetNextState(new DannyJetDive {
                        Target = target,
                        InitialHeat = Heat.Heat,
                        StartHeight = Mathf.Max(0f, body.footPosition.y - target.y)
                    });
                    Heat.BeginDive();
                }
            }
            // While a recent upward external impulse already has the body rising faster than jet
            // ascent speed, thrust stands aside instead of easing that speed back down.
            bool ascentOwned = driver && Time.time < driver.ExternalImpulseUntil
                && driver.LastExternalImpulse.y > 0f
                && motor.velocity.y > DannyTuning.JetAscentSpeed;
            bool thrust = Heat.Flying && !Heat.Diving
                && (!driver || !driver.Dashing) && !ascentOwned;
            if (thrust) {
                if (!ownsGravity) { savedGravity = motor.gravityScale; ownsGravity = true; }
                motor.gravityScale = 0f;
                Vector3 velocity = motor.velocity;
                // On leaving the ground or on the first thrust tick, the motor is forced off the
                // ground for 0.18 s and upward speed is raised to at least takeoff speed.
                if (motor.isGrounded || !previousThrust) {
                    motor.Motor.ForceUnground(.18f);
                    takeoffUntil = Time.time + .18f;
                    velocity.y = Mathf.Max(velocity.y, DannyTuning.JetTakeoffSpeed);
                }
                // During the takeoff window upward speed stays at least at takeoff speed;
                // afterwards it moves toward ascent speed by at most JetAcceleration per second.
                if (Time.time < takeoffUntil)
                    velocity.y = Mathf.Max(velocity.y, DannyTuning.JetTakeoffSpeed);
                else velocity.y = Mathf.MoveTowards(velocity.y, DannyTuning.JetAscentSpeed,
                    DannyTuning.JetAcceleration * Time.fixedDeltaTime);
                motor.velocity = velocity;
            } else RestoreGravity();
            previousThrust = thrust;
        }

        /// <summary>
        /// The saved value is only written back if gravity is still zero, so a scale changed
        /// elsewhere meanwhile is left alone.
        /// </summary>
        private void RestoreGravity() {
            if (ownsGravity && motor) {
                if (motor.gravityScale == 0f) motor.gravityScale = savedGravity;
                ownsGravity = false;
            }
        }

        private void Update() {
            if (!body || !motor) return;
            // A paused game (timeScale 0) counts as not alive, which stops the loops and hides the
            // marker.
            bool alive = body.healthComponent && body.healthComponent.alive
                && Time.timeScale > 0f;
            bool flying = alive && (body.hasEffectiveAuthority ? Heat.Flying
                : !motor.isGrounded && input && input.jump.down);
            bool warning = alive && body.hasEffectiveAuthority
                && Heat.Warning && !Heat.Cooling;
            bool cooling = alive && body.hasEffectiveAuthority && Heat.Cooling;
            // One-shots fire only on changes compared with the previous frame's flags.
            if (alive && IsLocal && flying != previousFlight)
                PlayOneShot(flying
                    ? "deadpack_rocketeer_launching_start_01"
                    : "deadpack_rocketeer_launching_stop_01");
            if (IsLocal && warning && !previousWarning)
                PlayOneShot("deadpack_overheat_warning_01");
            if (IsLocal && previousCooling && !cooling && alive)
                PlayOneShot("deadpack_chimera_cooldown_end_01");
            float volume = SoundVolume == null ? .9f : SoundVolume.Value;
            DannyVoice voice = GetComponent<DannyVoice>();
            // The bus volume drops to 65% while the voice is speaking, e.g. 0.9 becomes 0.585.
            if (audioEmitter) AkSoundEngine.SetGameObjectOutputBusVolume(audioEmitter,
                null, volume * (voice && voice.IsSpeaking ? .65f : 1f));
            SetLoop(ref flightAudio, flying && IsLocal,
                "deadpack_rocketeer_launching_lp_01");
            SetLoop(ref warningAudio, warning && IsLocal, "deadpack_overheating_lp_01");
            SetLoop(ref coolingAudio, cooling && IsLocal, "deadpack_chimera_cooldown_lp_01");
            UpdateMarker(alive);
            previousFlight = flying;
            previousWarning = warning;
            previousCooling = cooling;
        }

        private void SetLoop(ref uint playing, bool active, string name) {
            // Starts the loop when it becomes active and not already playing, unless a recent
            // failure is still backing off.
            if (active && playing == 0 && Time.unscaledTime >= audioRetryAt) {
                playing = Post(name);
                if (playing == 0) audioRetryAt = Time.unscaledTime + 2f;
            }
            if (!active && playing != 0) {
                // Stops with a 180 ms fade.
                AkSoundEngine.StopPlayingID(playing, 180);
                playing = 0;
            }
        }

        /// <summary>
        /// Returns 0 without an emitter or for a non-local body; the event name gets a
        /// "Play_Danny_" prefix, and only the first post is logged.
        /// </summary>
        private uint Post(string name) {
            if (!audioEmitter || !IsLocal) return 0;
            uint playingID = AkSoundEngine.PostEvent("Play_Danny_" + name, audioEmitter);
            if (!audioLogged) {
                Log.Message("DANNY_NATIVE_AUDIO_POST: playingID=" + playingID + ", event=" + name);
                audioLogged = true;
            }
            return playingID;
        }

        public void PlayOneShot(string name) => Post(name);
        public uint PlayCue(string name) => Post(name);
        public void StopCue(uint id) {
            if (id != 0) AkSoundEngine.StopPlayingID(id, 80);
        }

        /// <summary>
        /// The preview shows while the local body is airborne, not diving or in its ultimate,
        /// flying or overheating, and a landing point is found. Its radius uses the same height
        /// rule as the dive itself.
        /// </summary>
        private void UpdateMarker(bool alive) {
            Vector3 point, normal;
            bool showing = alive && (!driver || !driver.Ultimating) && IsLocal && !motor.isGrounded
                && !Heat.Diving && (IsFlying || Heat.OverheatRemaining >= 0f)
                && DannyDiveRules.FindLanding(body, input.aimDirection, out point, out normal);
            if (showing) {
                DannyDiveRules.FindLanding(body, input.aimDirection, out point, out normal);
                // The marker is created on first use and destroyed whenever the preview hides.
                if (!marker) {
                    GameObject go = new GameObject("Danny Dive Preview");
                    marker = go.AddComponent<DannyDiveMarker>();
                    marker.Initialize(true, 0f);
                }
                marker.SetRadius(DannyDiveRules.RadiusForHeight(
                    Mathf.Max(0f, body.footPosition.y - point.y)));
                marker.Place(point, normal, Heat.Heat);
            } else if (marker) {
                Object.Destroy(marker.gameObject);
                marker = null;
            }
        }

        public void BeginDive() {
            Heat.BeginDive();
            RestoreGravity();
            PlayOneShot("deadpack_chimera_boost_start_01");
        }

        public void SuspendForUltimate() {
            RestoreGravity();
            // Advances heat by 1 ms with no thrust, airborne and alive.
            Heat.Step(.001f, false, false, true);
        }

        public void EndDive() {
            Heat.EndDive();
            RestoreGravity();
        }

        /// <summary>
        /// Resets heat, timers, loops, marker and edge flags, so a re-enabled component starts
        /// grounded and silent.
        /// </summary>
        private void OnDisable() {
            RestoreGravity();
            Heat.Reset();
            previousThrust = false;
            jumpHeldTime = takeoffUntil = 0f;
            foreach (uint id in new[] { flightAudio, warningAudio, coolingAudio })
                if (id != 0) AkSoundEngine.StopPlayingID(id, 80);
            flightAudio = warningAudio = coolingAudio = 0;
            if (marker) {
                Object.Destroy(marker.gameObject);
                marker = null;
            }
            if (audioEmitter) AkSoundEngine.StopAll(audioEmitter);
            previousFlight = previousWarning = previousCooling = false;
        }

        private void OnDestroy() {
            // The emitter is a separate child object, so it is destroyed explicitly.
            if (audioEmitter) Object.Destroy(audioEmitter);
        }
    }
}

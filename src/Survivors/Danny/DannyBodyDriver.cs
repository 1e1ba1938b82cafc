/*
 * Central per-body component. Start caches components, finds and initializes the model's animation
 * rig, adds helper components, and attaches thruster visuals, logging instead of failing if that
 * setup throws. Update copies motion, jetpack and skill flags into the rig and thruster visual
 * each frame and completes a timed reload. FixedUpdate on the authority queues a reload once the
 * magazine is not full and the weapon has stayed idle long enough. ApplyExternalImpulse pushes the
 * motor and arms DannyAirMomentum with the resulting velocity.
 */
using System.Linq;
using EntityStates;
using EvriNia.Survivors.Danny;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Danny;

public class DannyBodyDriver : MonoBehaviour
{
    public static int MagazineSize => DannyTuning.MagazineSize;
    /// <summary>
    /// The starting 14 is replaced by MagazineSize in Start.
    /// </summary>
    public int Ammunition = 14;
    public float LastShotAt { get; private set; }
    public float ChargeFraction;
    public bool Charging, Dashing, Sliding, Ultimating, UltimateDescending;
    public float ExternalImpulseUntil;
    public Vector3 LastExternalImpulse;
    public Vector3 LastRocketImpulse;
    public int RocketImpulseCount;
    public MelriTro.Runtime.DannyAnimationRig Rig => rig;

    private CharacterBody body;
    private CharacterMotor motor;
    private InputBankTest input;
    private MelriTro.Runtime.DannyAnimationRig rig;
    private float restoreAt;
    private EntityStateMachine weapon;
    private Vector3 previousSlideDirection;
    private DannySlideController slideController;
    private MelriTro.Runtime.DannyThrusterVisual thrusters;
    private DannyDiveTrail diveTrail;
    private DannyJetpack jetpack;

    private void Start()
    {
        body = GetComponent<CharacterBody>();
        motor = GetComponent<CharacterMotor>();
        input = GetComponent<InputBankTest>();
        // Expects a ModelLocator whose model carries the rig; the rig is initialized before any of
        // its state is read.
        rig = GetComponent<ModelLocator>().modelTransform.GetComponent<MelriTro.Runtime.DannyAnimationRig>();
        rig.Initialize();
        Ammunition = MagazineSize;
        LastShotAt = Time.time;
        weapon = GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == "Weapon");
        gameObject.AddComponent<DannyOriginalEffects>();
        gameObject.AddComponent<DannyVoice>();
        slideController = gameObject.AddComponent<DannySlideController>();
        gameObject.AddComponent<DannySlamRecovery>();
        jetpack = GetComponent<DannyJetpack>();
        diveTrail = gameObject.AddComponent<DannyDiveTrail>();
        // A throw here still leaves thrusters as an added component with no jets, so the spawn log
        // reports jets=0.
        try
        {
            thrusters = rig.gameObject.AddComponent<MelriTro.Runtime.DannyThrusterVisual>();
            thrusters.Initialize(DannyJetpack.Assets.LoadAsset<Material>("DannyJetFlame"));
        }
        catch (System.Exception e)
        {
            Log.Warning("Danny jet visual unavailable; body animation remains active: " + e.Message);
        }
        Log.Message("DANNY_BODY_SPAWN_OK: animation rig ready=" + rig.Ready + ", renderers=" + rig.GetComponentsInChildren<SkinnedMeshRenderer>().Length + ", jets=" + (thrusters ? thrusters.NozzleCount : 0));
        StartCoroutine(ReportRendering());
    }

    /// <summary>
    /// One second after spawn, logs renderer counts including inactive ones.
    /// </summary>
    private System.Collections.IEnumerator ReportRendering()
    {
        yield return new WaitForSeconds(1f);
        if (!rig) yield break;
        var renderers = rig.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        Log.Message("DANNY_RENDER_READY: total=" + renderers.Length
            + ", enabled=" + renderers.Count(r => r.enabled)
            + ", active=" + renderers.Count(r => r.gameObject.activeInHierarchy)
            + ", meshes=" + renderers.Count(r => r.sharedMesh != null));
    }

    private void Update()
    {
        if (!rig || !motor || !input || !body) return;
        var flatVelocity = Vector3.ProjectOnPlane(motor.velocity, Vector3.up);
        // Velocity is expressed in rig space relative to move speed (at least 1), so 1 means full
        // speed: 7 forward at moveSpeed 7 gives (0, 1).
        var local = rig.transform.InverseTransformDirection(flatVelocity) / Mathf.Max(1f, body.moveSpeed);
        rig.localMovement = new Vector2(local.x, local.z);
        rig.airborne = !motor.isGrounded;
        rig.poweredFlight = jetpack && jetpack.IsFlying;
        rig.diving = jetpack && jetpack.IsDiving;
        rig.verticalSpeed = motor.velocity.y;
        if (rig.diving && motor.velocity.sqrMagnitude > 1f) rig.diveDirection = motor.velocity.normalized;
        rig.sliding = Sliding;
        // Below flat speed 1 the last direction is kept so the lean does not jump.
        var currentSlideDirection = flatVelocity.sqrMagnitude > 1f ? flatVelocity.normalized : previousSlideDirection;
        // Lean is yaw rate in degrees per second divided by 7; turning 90°/s gives about 12.9.
        rig.slideLean = Sliding && previousSlideDirection.sqrMagnitude > .1f
            ? Vector3.SignedAngle(previousSlideDirection, currentSlideDirection, Vector3.up) / Mathf.Max(.001f, Time.deltaTime) / 7f
            : 0f;
        previousSlideDirection = currentSlideDirection;
        rig.sprinting = body.isSprinting;
        rig.dashing = Dashing;
        // Pitch in degrees, positive when aiming down; aim y of 0.5 gives −30.
        rig.aimPitch = -Mathf.Asin(Mathf.Clamp(input.aimDirection.y, -1f, 1f)) * Mathf.Rad2Deg;
        // restoreAt of zero means no reload is pending.
        if (restoreAt > 0f && Time.time >= restoreAt)
        {
            Ammunition = MagazineSize;
            restoreAt = 0f;
        }
        if (thrusters)
        {
            // Ultimate descent 2.6, ultimate 1.8, dive 2, otherwise .8 rising to 1.5 as vertical
            // speed reaches 18.
            thrusters.Intensity = UltimateDescending ? 2.6f : Ultimating ? 1.8f
                : jetpack && jetpack.IsDiving ? 2f : Mathf.Lerp(.8f, 1.5f, Mathf.Clamp01(Mathf.Abs(motor.velocity.y) / 18f));
            thrusters.Powered = jetpack && (jetpack.IsFlying || jetpack.IsDiving) || Dashing || Ultimating;
            thrusters.Diving = (jetpack && jetpack.IsDiving) || UltimateDescending;
            thrusters.DiveDirection = UltimateDescending ? Vector3.down : rig.diveDirection;
        }
    }

    private void FixedUpdate()
    {
        // Queues DannyReload only for a live authority body with a Weapon machine in Idle, no
        // reload pending, magazine not full, not charging or ultimating, primary not held, and the
        // idle delay since the last shot passed.
        if (!body || !body.hasEffectiveAuthority || !body.healthComponent.alive || !weapon || restoreAt != 0f || Ammunition >= MagazineSize || Charging || Ultimating || input.skill1.down || Time.time - LastShotAt < DannyTuning.IdleReloadSeconds || weapon.state is not Idle) return;
        weapon.SetNextState(new DannyReload());
    }

    public void RecordShot()
    {
        LastShotAt = Time.time;
    }

    public void ApplyExternalImpulse(Vector3 impulse)
    {
        if (!motor) motor = GetComponent<CharacterMotor>();
        if (!motor) return;
        // Ungrounds for .15 s so the motor leaves the ground and the impulse is not lost to ground
        // contact.
        motor.Motor.ForceUnground(.15f);
        motor.velocity += impulse;
        ExternalImpulseUntil = Time.time + 1.1f;
        LastExternalImpulse = impulse;
        var momentum = GetComponent<DannyAirMomentum>();
        // Added on first use; Arm resets its state with the post-impulse velocity.
        if (!momentum) momentum = gameObject.AddComponent<DannyAirMomentum>();
        momentum.Arm(motor.velocity);
    }

    public void ApplyRocketImpulse(Vector3 impulse)
    {
        ApplyExternalImpulse(impulse);
        LastRocketImpulse = impulse;
        RocketImpulseCount++;
        if (slideController) slideController.ArmLaunch();
    }
    public void BeginReload(float duration)
    {
        if (rig) rig.Reload(duration);
        // Update refills the magazine once this time passes unless FinishReload or CancelReload
        // clears it first.
        restoreAt = Time.time + duration;
    }
    public void FinishReload()
    {
        Ammunition = MagazineSize;
        restoreAt = 0f;
    }
    public void CancelReload() { restoreAt = 0f; }
}

/*
 * Runs Danny's arrival as an entity state. He rides a drawn cable from a computed entry point down
 * to two units above his body, is released, and then returns to the main state. FindEntry samples
 * 24 directions around the body and scores them. The result is an offset relative to the body, and
 * the animation rig's presentation offset follows it over time. While the state runs, it overrides
 * every camera aimed at the body through a DannyArrivalCamera component. That component also
 * redraws the cable each LateUpdate. OnExit releases the cameras and destroys the component, cable
 * and material the state made.
 */
using System.Collections.Generic;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;
using MelriTro.Runtime;
using RoR2;

namespace EvriNia.Survivors.Danny
{
    public sealed class DannyZiplineSpawn : BaseState
    {
        public static int Entries, CameraFrames; public static float LastRouteLength; public const float ReleaseSeconds = .65f;
        private DannyAnimationRig rig; private LineRenderer cable; private Material material; private Vector3 start, heading; private bool spoke, released; private float rideDuration; public DannyArrivalCamera CameraProvider { get; private set; }
        private readonly List<CameraRigController> cameras = new List<CameraRigController>();
        /// <summary>
        /// start is an offset from the body's core, so its length is the route length.
        /// </summary>
        public float RouteLength => start.magnitude; public Vector3 VisibleOffset => rig ? rig.presentationOffset : Vector3.zero; public bool Released => released;
        public static Vector3 FindEntry(Vector3 destination, Vector3 forward)
        {
            // Forward is flattened to the horizontal. A near-vertical input falls back to world
            // forward.
            forward = Vector3.ProjectOnPlane(forward, Vector3.up).normalized; if (forward.sqrMagnitude < .1f) forward = Vector3.forward;
            Vector3 best = Vector3.up * 2; float score = 0; int mask = (int)LayerIndex.world.mask;
            foreach (float yaw in new[]{0f,45,-45,90,-90,135,-135,180}) foreach (float height in new[]{12f,22,32})
            {
                Vector3 target = Quaternion.AngleAxis(yaw, Vector3.up) * (-forward * 100) + Vector3.up * height;
                // Each candidate points 100 units behind the facing direction, rotated by a yaw,
                // and raised 12, 22 or 32 units. A sphere cast from two units above the
                // destination trims the route to 2 units short of any wall it hits.
                Vector3 from = destination + Vector3.up*2, to = destination + target - from; float distance = to.magnitude;
                if (Physics.SphereCast(from, 1.2f, to.normalized, out var hit, distance, mask, QueryTriggerInteraction.Ignore)) distance = Mathf.Max(0, hit.distance - 2);
                Vector3 route = Vector3.up*2 + to.normalized * distance; bool enclosed = Physics.Raycast(destination + route + Vector3.up*10, Vector3.down, 180, mask, QueryTriggerInteraction.Ignore);
                // A route gets a 15-point bonus when ground lies below its end within 180 units.
                // It is penalised by yaw × 0.025 and height × 0.03. For example, a clear yaw 0,
                // height 12 route is about 100.5 long and scores about 115.1 with ground below. If
                // no candidate scores above zero, the entry is two units up.
                float value = distance + (enclosed ? 15 : 0) - Mathf.Abs(yaw)*.025f - height*.03f; if (value > score) { score = value; best = route; }
            }
            return best;
        }
        public override void OnEnter()
        {
            base.OnEnter(); Entries++; rig = modelLocator.modelTransform.GetComponent<DannyAnimationRig>();
            start = FindEntry(characterBody.corePosition, characterDirection.forward); LastRouteLength = RouteLength;
            // Heading faces horizontally from the entry point toward the body.
            heading = Vector3.ProjectOnPlane(-start, Vector3.up).normalized; if (heading.sqrMagnitude < .1f) heading = characterDirection.forward;
            // The ride lasts about 1 s per 29 units of route, clamped to 1–3.6 s. For example, a
            // 58-unit route takes 2 s.
            rideDuration = Mathf.Clamp(Vector3.Distance(start, Vector3.up*2)/29, 1, 3.6f);
            if (rig) { rig.presentationOffset = start; rig.Presentation("zipline_attached_loop", true, true); }
            material = new Material(DannyJetpack.Assets.LoadAsset<Material>("DannyJetFlame")); material.mainTexture = Texture2D.whiteTexture; material.SetColor("_TintColor", new Color(.06f,.32f,.8f,.8f));
            var cord = new GameObject("Danny blue arrival zipline"); cable = cord.AddComponent<LineRenderer>(); cable.sharedMaterial = material;
            cable.widthMultiplier = .065f; cable.positionCount = 2; cable.numCapVertices = 4; cable.startColor = cable.endColor = new Color(.3f,.85f,1,.9f);
            // coreToPose offsets the cable to the rig's grip point. Both cable ends are extended 5
            // units along the route so the cable overshoots the rider.
            Vector3 coreToPose = rig ? rig.ZiplineGrip - characterBody.corePosition - start : Vector3.up*2;
            Vector3 targetAtEnd = (Vector3.up*2 - start).normalized;
            cable.SetPosition(0, characterBody.corePosition + start + coreToPose - targetAtEnd*5);
            cable.SetPosition(1, characterBody.corePosition + Vector3.up*2 + coreToPose + targetAtEnd*5);
            // Invincibility covers the ride, the release and a 0.3 s margin. It is added only on
            // the server.
            if (NetworkServer.active) characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, rideDuration + ReleaseSeconds + .3f);
            CameraProvider = gameObject.AddComponent<DannyArrivalCamera>(); CameraProvider.State = this;
            BindCameras();
            Log.Message($"DANNY_ARRIVAL: route={RouteLength}, duration={rideDuration}");
        }
        public void UpdateCable()
        {
            if (!cable || !rig || released) return;
            Vector3 coreToPose = rig.ZiplineGrip - characterBody.corePosition - rig.presentationOffset, target = (Vector3.up*2 - start).normalized;
            cable.SetPosition(0, characterBody.corePosition + start + coreToPose - target*5);
            cable.SetPosition(1, characterBody.corePosition + Vector3.up*2 + coreToPose + target*5);
        }
        private void BindCameras()
        {
            // Takes over each camera targeting this body that has no override yet. Update repeats
            // this so that cameras created later are also caught.
            foreach (var camera in CameraRigController.readOnlyInstancesList)
                if (camera && camera.target == gameObject && !cameras.Contains(camera) && !camera.hasOverride)
                { cameras.Add(camera); camera.SetOverrideCam(CameraProvider, 0); }
        }
        public override void Update() { base.Update(); BindCameras(); }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterDirection) characterDirection.forward = heading;
            float t = Mathf.Clamp01(fixedAge / rideDuration);
            if (!released && rig) rig.presentationOffset = Vector3.Lerp(start, Vector3.up*2, t);
            // The voice line plays once, after 0.4 s.
            if (!spoke && fixedAge > .4f) { spoke = true; DannyVoice.Action(gameObject, 5); }
            if (!released && fixedAge >= rideDuration)
            {
                released = true; if (rig) rig.Presentation("in_air_loop_apex", true, false);
            }
            if (released)
            {
                float release = Mathf.Clamp01((fixedAge - rideDuration)/ReleaseSeconds);
                // After release, the offset eases from two units up to zero along a SmoothStep
                // curve. The cable fades out by the halfway point of the release.
                if (rig) rig.presentationOffset = Vector3.up*2*(1-Mathf.SmoothStep(0,1,release));
                if (cable) { var color = cable.startColor; color.a = Mathf.Clamp01(1-release*2); cable.startColor = cable.endColor = color; }
            }
            // Only the authority moves to the main state, once the ride plus release time has
            // passed.
            if (isAuthority && fixedAge >= rideDuration + ReleaseSeconds) outer.SetNextStateToMain();
        }
        public void GetCameraState(CameraRigController camera, ref CameraState state)
        {
            CameraFrames++; Vector3 focus = rig ? rig.VisualCenter : characterBody.corePosition + VisibleOffset;
            // The camera sits 7 units behind, 2 to the side and 2.3 up. A sphere cast pulls it to
            // 0.25 units short of any wall, but no closer than 0.5 units.
            Vector3 desired = -heading*7 + Vector3.Cross(Vector3.up, heading)*2 + Vector3.up*2.3f;
            if (Physics.SphereCast(focus, .3f, desired.normalized, out var hit, desired.magnitude, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) desired = desired.normalized * Mathf.Max(.5f, hit.distance - .25f);
            state.position = focus + desired; state.rotation = Util.QuaternionSafeLookRotation(focus - state.position); state.fov = 65;
        }
        public bool IsUserLookAllowed(CameraRigController camera) => false;
        public bool IsUserControlAllowed(CameraRigController camera) => false;
        public bool IsHudAllowed(CameraRigController camera) => true;
        public override void OnExit()
        {
            // Only cameras still using this provider are released, with a 0.55 s blend back.
            foreach (var camera in cameras) if (camera && camera.IsOverrideCam(CameraProvider)) camera.SetOverrideCam(null, .55f);
            if (CameraProvider) UnityEngine.Object.Destroy(CameraProvider);
            if (rig) { rig.presentationOffset = Vector3.zero; rig.Presentation(null, false, false); }
            if (cable) UnityEngine.Object.Destroy(cable.gameObject);
            if (material) UnityEngine.Object.Destroy(material);
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => (InterruptPriority)9;
    }

    /// <summary>
    /// Order 250 makes this LateUpdate run after components at the default order, so the cable
    /// follows the rig's final pose for the frame.
    /// </summary>
    [DefaultExecutionOrder(250)]
    public sealed class DannyArrivalCamera : MonoBehaviour, RoR2.ICameraStateProvider
    {
        public DannyZiplineSpawn State;
        /// <summary>
        /// When State is null, the camera state passes through unchanged.
        /// </summary>
        public void GetCameraState(CameraRigController camera, ref CameraState state) => State?.GetCameraState(camera,ref state);
        public bool IsUserLookAllowed(CameraRigController camera) => false; public bool IsUserControlAllowed(CameraRigController camera) => false; public bool IsHudAllowed(CameraRigController camera) => true;
        private void LateUpdate() => State?.UpdateCable();
    }
}

/*
 * Switches the local player's camera between third and first person with a configurable key.
 * Update decides whether the mode is on, and SetActive installs or removes a camera-parameter
 * override. While the mode is on, LateUpdate moves the camera pivot to the head, hides the head
 * and zeroes the rig's distance fade every frame. The scene camera is moved to the eye only for
 * rendering: a pre-cull hook saves its local transform and applies the eye position plus any spin
 * taken from R6BombFlip, and a post-render hook puts it back. Leaving first person restores the
 * values saved when each change was first made.
 */
using BepInEx.Configuration;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    public class R6FirstPerson : MonoBehaviour
    {
        public const float EyeUp = 0.2f;
        public const float EyeForward = 0.1f;
        public const float BlendTime = 0f;
        public const float CameraSpinStrength = 1f;
        /// <summary>
        /// Degrees per second at which the camera spin returns to upright once the flip stops.
        /// </summary>
        public const float CameraReturnSpeed = 540f;

        public static ConfigEntry<KeyCode> toggleKey;
        /// <summary>
        /// Static, so the chosen mode is shared by every instance and survives respawns.
        /// </summary>
        private static bool wantFirstPerson;

        private CharacterBody body;
        private CameraTargetParams cameraTargetParams;
        /// <summary>
        /// Valid only while first person is active; SetActive removes it and resets it to default.
        /// </summary>
        private CameraTargetParams.CameraParamsOverrideHandle handle;
        private Transform pivot;
        private Vector3 pivotDefaultLocal;
        private Transform head;
        private Vector3 headDefaultScale = Vector3.one;
        private Transform model;
        private CharacterModel characterModel;
        private R6BombFlip flip;
        private CameraRigController rig;
        private float rigFadeStart;
        private float rigFadeEnd;
        /// <summary>
        /// Fade distances are captured once per rig, so the zeroed values written each frame are
        /// never saved as the originals.
        /// </summary>
        private bool rigFadeSaved;
        private bool active;
        /// <summary>
        /// Current camera roll in degrees around camAxis; zero means no spin.
        /// </summary>
        private float camAngle;
        private Vector3 camAxis = Vector3.right;
        /// <summary>
        /// The camera whose transform was changed for the current render and must be restored; null
        /// when nothing is pending.
        /// </summary>
        private Camera modifiedCam;
        private Vector3 savedLocalPos;
        private Quaternion savedLocalRot;

        public static void InitConfig()
        {
            // Until this runs, Update falls back to V.
            toggleKey = HenryPlugin.instance.Config.Bind<KeyCode>("Controls", "FirstPersonToggleKey", KeyCode.V, "1인칭/3인칭 전환 키 (First/third person toggle key)");
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            cameraTargetParams = GetComponent<CameraTargetParams>();
            flip = GetComponent<R6BombFlip>();
        }

        private void Start()
        {
            if (cameraTargetParams && cameraTargetParams.cameraPivotTransform)
            {
                pivot = cameraTargetParams.cameraPivotTransform;
                pivotDefaultLocal = pivot.localPosition;
            }

            ModelLocator modelLocator = GetComponent<ModelLocator>();
            if (modelLocator && modelLocator.modelTransform)
            {
                foreach (Transform child in modelLocator.modelTransform.GetComponentsInChildren<Transform>(true))
                {
                    // Takes the first Transform named Head that has no Renderer of its own.
                    if (child.name == "Head" && !child.GetComponent<Renderer>())
                    {
                        head = child;
                        break;
                    }
                }
                if (head)
                    headDefaultScale = head.localScale;
                characterModel = modelLocator.modelTransform.GetComponent<CharacterModel>();
                model = modelLocator.modelTransform;
            }

            // These static hooks fire for every camera, so the handlers filter down to this
            // player's scene camera.
            Camera.onPreCull += OnCameraPreCull;
            Camera.onPostRender += OnCameraPostRender;
        }

        private void OnDestroy()
        {
            // Unsubscribing keeps the static events from calling into a destroyed component, and
            // any pending camera change is undone.
            Camera.onPreCull -= OnCameraPreCull;
            Camera.onPostRender -= OnCameraPostRender;
            RestoreCamera();
        }

        private bool IsLocalPlayer
        {
            // Only the locally controlled player body uses first person; for any other body,
            // Update keeps the mode off.
            get { return body && body.hasEffectiveAuthority && body.isPlayerControlled; }
        }

        private void Update()
        {
            if (!IsLocalPlayer)
            {
                SetActive(false);
                return;
            }

            // The key is ignored while a text field has focus.
            if (UnityEngine.Input.GetKeyDown(toggleKey != null ? toggleKey.Value : KeyCode.V) && !IsTyping())
                wantFirstPerson = !wantFirstPerson;

            bool alive = body.healthComponent && body.healthComponent.alive;
            // Dying drops back to third person, but wantFirstPerson keeps the choice, so first
            // person resumes once the body is alive again.
            SetActive(wantFirstPerson && alive);
        }

        private static bool IsTyping()
        {
            UnityEngine.EventSystems.EventSystem eventSystem = UnityEngine.EventSystems.EventSystem.current;
            GameObject selected = eventSystem ? eventSystem.currentSelectedGameObject : null;
            // Checks both Unity UI and TextMeshPro input fields.
            return selected && (selected.GetComponent<UnityEngine.UI.InputField>() || selected.GetComponent<TMPro.TMP_InputField>());
        }

        private CameraRigController FindRig()
        {
            foreach (LocalUser localUser in LocalUserManager.readOnlyLocalUsersList)
            {
                // Matches the local user whose cached body is this body.
                if (localUser != null && localUser.cachedBody == body && localUser.cameraRigController)
                    return localUser.cameraRigController;
            }
            return null;
        }

        private void LateUpdate()
        {
            if (!active)
            {
                // Clearing the spin keeps a stale angle from applying when first person turns on
                // again.
                camAngle = 0f;
                return;
            }

            if (!rig)
            {
                rig = FindRig();
                // A newly found rig needs its own fade distances captured.
                rigFadeSaved = false;
            }
            if (rig && !rigFadeSaved)
            {
                rigFadeStart = rig.fadeStartDistance;
                rigFadeEnd = rig.fadeEndDistance;
                rigFadeSaved = true;
            }
            if (rig)
            {
                // Zero fade distances keep the rig from fading the model while the camera sits
                // inside it.
                rig.fadeStartDistance = 0f;
                rig.fadeEndDistance = 0f;
            }

            if (characterModel)
            {
                // Held at full opacity on every frame while first person is active.
                characterModel.fade = 1f;
                characterModel.firstPersonFade = 1f;
            }

            // Puts the pivot 0.2 units along the head's up axis and 0.1 along the body's forward,
            // so camera logic aims from eye height.
            if (pivot && head)
                pivot.position = head.position + head.up * EyeUp + body.transform.forward * EyeForward;
            if (head)
                head.localScale = Vector3.zero;

            UpdateCameraSpin(Time.deltaTime);
        }

        private void UpdateCameraSpin(float deltaTime)
        {
            // While the flip spins, the camera follows its total angle and axis directly.
            if (flip && flip.Spinning && flip.Axis != Vector3.zero)
            {
                camAngle = flip.TotalAngle * CameraSpinStrength;
                camAxis = flip.Axis;
                return;
            }

            if (camAngle == 0f)
                return;

            // Returns to the nearest full turn instead of unwinding. 300° heads to 360° in 60 /
            // 540 ≈ 0.11 s, while 150° heads back to 0°; reaching the target snaps the angle to 0,
            // which is the same orientation.
            float target = Mathf.Round(camAngle / 360f) * 360f;
            camAngle = Mathf.MoveTowards(camAngle, target, CameraReturnSpeed * deltaTime);
            if (Mathf.Approximately(camAngle, target))
                camAngle = 0f;
        }

        private void OnCameraPreCull(Camera cam)
        {
            if (!active || !rig || cam != rig.sceneCam || !head || !model)
                return;

            // Undoes any change left from an earlier camera, so the saved values always come from
            // the rig's own transform.
            RestoreCamera();
            modifiedCam = cam;
            savedLocalPos = cam.transform.localPosition;
            savedLocalRot = cam.transform.localRotation;

            // The eye offset is built in model space and then turned by the flip rotation, so the
            // viewpoint follows the head through the flip.
            Vector3 eyeOffset = (flip ? flip.CurrentRotation : Quaternion.identity) * (model.rotation * new Vector3(0f, EyeUp, EyeForward));
            cam.transform.position = head.position + eyeOffset;
            if (camAngle != 0f)
                cam.transform.rotation = Quaternion.AngleAxis(camAngle, camAxis) * cam.transform.rotation;
        }

        private void OnCameraPostRender(Camera cam)
        {
            // Restoring after render means the rig's next update sees its own position and
            // rotation rather than the eye pose.
            if (cam == modifiedCam)
                RestoreCamera();
        }

        private void RestoreCamera()
        {
            // A destroyed camera tests false, so the reference is cleared without writing to its
            // transform.
            if (!modifiedCam)
            {
                modifiedCam = null;
                return;
            }
            modifiedCam.transform.localPosition = savedLocalPos;
            modifiedCam.transform.localRotation = savedLocalRot;
            modifiedCam = null;
        }

        private void SetActive(bool on)
        {
            // A call with the current state does nothing, so Update can call this every frame.
            if (on == active)
                return;
            active = on;

            // Without CameraTargetParams only the flag changes, and LateUpdate still moves the
            // pivot and hides the head.
            if (!cameraTargetParams)
                return;

            if (on)
            {
                // Copies the current camera data and zeroes the offsets, so the camera sits on the
                // pivot that LateUpdate keeps at the head.
                CharacterCameraParamsData data = cameraTargetParams.cameraParams.data;
                data.idealLocalCameraPos = Vector3.zero;
                data.pivotVerticalOffset = 0f;
                data.isFirstPerson = false;
                handle = cameraTargetParams.AddParamsOverride(new CameraTargetParams.CameraParamsOverrideRequest
                {
                    cameraParamsData = data,
                    priority = 1f
                }, BlendTime);
                return;
            }

            RestoreCamera();
            camAngle = 0f;
            // A BlendTime of 0 makes the switch instant in both directions.
            if (handle.isValid)
                cameraTargetParams.RemoveParamsOverride(handle, BlendTime);
            handle = default(CameraTargetParams.CameraParamsOverrideHandle);

            // Puts back every value saved in Start and LateUpdate, then forgets the rig so the
            // next activation captures fresh fade distances.
            if (pivot)
                pivot.localPosition = pivotDefaultLocal;
            if (head)
                head.localScale = headDefaultScale;

            if (rig && rigFadeSaved)
            {
                rig.fadeStartDistance = rigFadeStart;
                rig.fadeEndDistance = rigFadeEnd;
            }
            rig = null;
            rigFadeSaved = false;

            if (characterModel)
            {
                characterModel.fade = 1f;
                characterModel.firstPersonFade = 1f;
            }
        }

        private void OnDisable()
        {
            // Disabling the component leaves first person, so no override or hidden head remains.
            SetActive(false);
        }
    }
}

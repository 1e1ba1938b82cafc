/*
 * Draws a ground ring beneath a grounded character and drives a hover sound for the local player
 * who owns the body. Start disables the component without a graphics device, without the ring
 * material, or without a body, motor or model. Otherwise it creates a child object holding the
 * ring visual, oracle wisps and audio. Each LateUpdate fades visibility toward 1 while a short
 * ground raycast hits and toward 0 otherwise. It then picks the material and tint from the skin
 * palette and feeds the ring, the wisps and the audio.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Henry.Components
{
    public sealed class InvokerHoverAura : MonoBehaviour
    {
        private CharacterBody body;
        private CharacterMotor motor;
        private CharacterModel model;
        private InvokerHoverRingVisual visual;
        private InvokerOracleInk oracleWisps;
        private InvokerHoverAudio audio;
        private float age;
        private float visibility;
        private Vector3 point;
        private Vector3 normal = Vector3.up;

        private void Start()
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null ||
                !HenryAssets.hoverRingMaterial)
            {
                enabled = false;
                return;
            }
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            ModelLocator locator = GetComponent<ModelLocator>();
            if (locator && locator.modelTransform) model = locator.modelTransform.GetComponent<CharacterModel>();
            if (!body || !motor || !model)
            {
                enabled = false;
                return;
            }

            audio = new InvokerHoverAudio(gameObject);
            GameObject child = new GameObject("InvokerHoverAura");
            // The child takes the model's layer, so the ring is sorted and culled under the same
            // layer rules as the model.
            child.layer = model.gameObject.layer;
            child.transform.SetParent(transform, false);
            visual = child.AddComponent<InvokerHoverRingVisual>();
            visual.Initialize(HenryAssets.hoverRingMaterial);
            oracleWisps = InvokerOracleInk.Attach(child, InvokerOracleInk.Shape.Hover, 1f);
            // The wisps stay disabled and are driven entirely by the Evaluate calls that Tick
            // makes.
            oracleWisps.enabled = false;
        }

        private void LateUpdate()
        {
            Tick(Time.deltaTime);
        }

        private void Tick(float deltaTime)
        {
            if (!visual) return;
            age += deltaTime;
            bool alive = body.healthComponent && body.healthComponent.alive && model &&
                         model.isActiveAndEnabled && InvokerVisibility.IsVisible(model);
            bool grounded = false;
            // The ray starts 0.5 m above the feet and runs 1.25 m down, so ground must lie within
            // 0.75 m below the feet. The last hit point and normal are kept for frames in which it
            // misses.
            if (alive && motor.isGrounded && Physics.Raycast(body.footPosition + Vector3.up * 0.5f,
                    Vector3.down, out RaycastHit hit, 1.25f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                point = hit.point;
                normal = hit.normal;
                grounded = true;
            }

            // A full fade takes 0.18 seconds; at 60 fps each frame moves about 0.093. Death or a
            // hidden model drops visibility to 0 at once.
            visibility = alive ? Mathf.MoveTowards(visibility, grounded ? 1f : 0f, deltaTime / 0.18f) : 0f;
            int palette = InvokerSkinEffects.PaletteIndex(body);
            // Palette 3 switches to the soft material with a white tint and shows the wisps.
            // Palette 2 uses green, and other palettes use Nightfall blue or a default pink.
            bool soulbound = palette == 3;
            visual.SetMaterial(soulbound ? InvokerOracleEffects.SoftMaterial : HenryAssets.hoverRingMaterial);
            visual.tint = soulbound ? Color.white :
                palette == 2 ? InvokerPalette.SoulboundGreen :
                InvokerSkinEffects.IsNightfall(body) ? InvokerPalette.NightfallBlue : new Color(1f, 0.36f, 0.64f);
            visual.Evaluate(age, visibility, point, normal);
            oracleWisps.visibility = soulbound && visual.Visible ? visibility : 0f;
            oracleWisps.Evaluate(age);

            // Audio is enabled only when one of this machine's local users has this body as their
            // cached body.
            bool owner = false;
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
            {
                if (user.cachedBody == body) { owner = true; break; }
            }
            // Sound is suppressed while paused, since time scale is then 0.
            audio.Tick(age, deltaTime, alive && owner && Time.timeScale > 0f, visibility,
                HenryConfig.hoverSoundVolume.Value);
        }

        private void OnEnable()
        {
            age = 0f;
            visibility = 0f;
        }

        private void OnDisable()
        {
            // Evaluating with zero visibility hides the ring and wisps immediately instead of
            // leaving the last frame's state on screen.
            visibility = 0f;
            audio?.Stop();
            if (visual) visual.Evaluate(0f, 0f, point, normal);
            if (oracleWisps)
            {
                oracleWisps.visibility = 0f;
                oracleWisps.Evaluate(0f);
            }
        }

        private void OnDestroy()
        {
            audio?.Dispose();
        }
    }
}

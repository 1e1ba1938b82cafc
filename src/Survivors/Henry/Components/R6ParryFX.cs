/*
 * Plays the parry flash. Init builds and registers an effect prefab carrying this component, and
 * Spawn emits it with the parrying body as rootObject. On each instance, Start finds that body,
 * adds two point lights, plays the sound, the local screen flash and the counter motion, and
 * schedules destruction. Update keeps the flash on the body and fades both lights.
 */
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    // 패링 연출: 몸 중심 따뜻한 섬광(두 점광원이 Duration 동안 감쇠) + 효과음 + 로컬 화면 섬광 + 반격 모션.
    //   EffectData의 rootObject로 주인을 찾아 따라간다.
    public class R6ParryFX : MonoBehaviour
    {
        public static GameObject prefab;
        static R6WavSound sound;

        public const float Duration = 0.45f;
        public static readonly Color GlowColor = new Color(1f, 0.85f, 0.45f);
        public const float CoreIntensity = 30f;     // 중심부
        public const float CoreRange = 6f;
        public const float WideIntensity = 10f;     // 주변부
        public const float WideRange = 18f;
        public const string CounterAnim = "GuardCounter";
        public const string FallbackAnim = "PunchJabR";

        Transform follow;
        CharacterBody body;
        Light core, wide;
        float age;

        /// <summary>효과음을 불러오고 섬광 이펙트 프리팹을 만들어 등록.</summary>
        public static void Init()
        {
            sound = new R6WavSound("parry.wav");
            prefab = R2API.PrefabAPI.InstantiateClone(new GameObject("R6ParryFlash"), "R6ParryFlash", false);
            var fx = prefab.AddComponent<RoR2.EffectComponent>();
            fx.applyScale = false;
            fx.parentToReferencedTransform = false;
            fx.positionAtReferencedTransform = false;
            var att = prefab.AddComponent<RoR2.VFXAttributes>();
            att.vfxPriority = RoR2.VFXAttributes.VFXPriority.Always;
            att.vfxIntensity = RoR2.VFXAttributes.VFXIntensity.Low;
            prefab.AddComponent<R6ParryFX>();
            EvriNia.Modules.Content.CreateAndAddEffectDef(prefab);
        }

        public static void Spawn(GameObject body, Vector3 position)
        {
            // Init must run first; until it does, prefab is null and nothing spawns.
            if (!prefab) return;
            // The effect is transmitted, so each client spawns its own instance and runs Start,
            // including the counter motion on its copy of the body.
            RoR2.EffectManager.SpawnEffect(prefab, new RoR2.EffectData { origin = position, rootObject = body }, true);
        }

        void Start()
        {
            var eff = GetComponent<EffectComponent>();
            GameObject owner = null;
            // If the owner can't be resolved, the flash stays at the spawn origin and gets no
            // screen flash or counter motion.
            try { owner = eff && eff.effectData != null ? eff.effectData.ResolveNetworkedObjectReference() : null; }
            catch { owner = null; }
            body = owner ? owner.GetComponent<CharacterBody>() : null;
            follow = owner ? owner.transform : null;
            if (body) transform.position = body.corePosition;

            core = MakeLight(CoreRange, CoreIntensity);
            wide = MakeLight(WideRange, WideIntensity);
            // Allied bodies play the sound at half volume.
            if (sound != null) sound.Play(transform.position, body && R6AllyAppearance.IsAllyBody(body) ? 0.5f : 1f);
            // Only the client that controls the parrying player gets the screen flash.
            if (body && body.hasEffectiveAuthority && body.isPlayerControlled)
                R6ScreenFlash.Play(RoR2.RoR2Application.isInSinglePlayer);
            PlayCounterAnimation();

            // The object is destroyed 0.1 s after both lights have faded to zero.
            Destroy(gameObject, Duration + 0.1f);
        }

        Light MakeLight(float range, float intensity)
        {
            var go = new GameObject("R6ParryLight");
            go.transform.SetParent(transform, false);
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = GlowColor;
            l.range = range;
            l.intensity = intensity;
            l.shadows = LightShadows.None;
            return l;
        }

        /// <summary>Gesture 레이어에서 반격 모션 재생(없으면 잽).</summary>
        void PlayCounterAnimation()
        {
            if (!body) return;
            var modelLocator = body.GetComponent<ModelLocator>();
            var anim = modelLocator && modelLocator.modelTransform
                ? modelLocator.modelTransform.GetComponent<Animator>() : null;
            if (!anim)
                return;
            int layer = anim.GetLayerIndex("Gesture, Override");
            if (layer < 0)
                return;
            // Falls back to the jab when the override layer lacks the counter state.
            string state = anim.HasState(layer, UnityEngine.Animator.StringToHash(CounterAnim))
                ? CounterAnim : FallbackAnim;
            anim.SetFloat("Punch.playbackRate", 1f);
            anim.CrossFadeInFixedTime(state, 0.03f, layer);
        }

        void Update()
        {
            age += Time.deltaTime;
            if (body) transform.position = body.corePosition;
            else if (follow) transform.position = follow.position;

            // The fade is quadratic: at age 0.225 s k is 0.5² = 0.25, so the core light is at 7.5.
            // From 0.45 s on, both lights are at 0.
            float k = Mathf.Clamp01(1f - age / Duration);
            k *= k;
            if (core) core.intensity = CoreIntensity * k;
            if (wide) wide.intensity = WideIntensity * k;
        }
    }
}

// Stand-in for UnityEngine.Rendering.PostProcessing (volumes, profiles, layers, effect settings and parameters): plain holders, no image effects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering.PostProcessing
{
    public abstract class ParameterOverride
    {
        public bool overrideState;
        internal abstract void SetValueObject(object v);
    }

    [Serializable]
    public class ParameterOverride<T> : ParameterOverride
    {
        public T value;

        public ParameterOverride() : this(default, false) { }
        public ParameterOverride(T value) : this(value, false) { }
        public ParameterOverride(T value, bool overrideState) { this.value = value; this.overrideState = overrideState; }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }

        public virtual void Interp(T from, T to, float t) => value = t > 0f ? to : from;
        internal override void SetValueObject(object v) => value = (T)v;
        public static implicit operator T(ParameterOverride<T> prop) => prop.value;
    }

    [Serializable] public sealed class FloatParameter : ParameterOverride<float> { public override void Interp(float from, float to, float t) => value = from + (to - from) * t; }
    [Serializable] public sealed class IntParameter : ParameterOverride<int> { }
    [Serializable] public sealed class BoolParameter : ParameterOverride<bool> { }
    [Serializable] public sealed class ColorParameter : ParameterOverride<Color> { public override void Interp(Color from, Color to, float t) => value = Color.LerpUnclamped(from, to, t); }
    [Serializable] public sealed class Vector2Parameter : ParameterOverride<Vector2> { }
    [Serializable] public sealed class Vector3Parameter : ParameterOverride<Vector3> { }
    [Serializable] public sealed class Vector4Parameter : ParameterOverride<Vector4> { }
    [Serializable] public sealed class TextureParameter : ParameterOverride<Texture> { }
    [Serializable] public sealed class SplineParameter : ParameterOverride<Spline> { }

    [Serializable]
    public sealed class Spline
    {
        public AnimationCurve curve;
        public Spline(AnimationCurve curve, float zeroValue, bool loop, Vector2 bounds) { this.curve = curve; }
        public float Evaluate(float t) => curve?.Evaluate(t) ?? 0f;
    }

    public enum GradingMode { LowDefinitionRange = 0, HighDefinitionRange = 1, External = 2 }
    public enum Tonemapper { None = 0, Neutral = 1, ACES = 2, Custom = 3 }
    public enum VignetteMode { Classic = 0, Masked = 1 }
    public enum AmbientOcclusionMode { ScalableAmbientObscurance = 0, MultiScaleVolumetricObscurance = 1 }
    public enum KernelSize { Small = 0, Medium = 1, Large = 2, VeryLarge = 3 }
    public enum EyeAdaptation { Progressive = 0, Fixed = 1 }

    [Serializable] public sealed class GradingModeParameter : ParameterOverride<GradingMode> { }
    [Serializable] public sealed class TonemapperParameter : ParameterOverride<Tonemapper> { }
    [Serializable] public sealed class VignetteModeParameter : ParameterOverride<VignetteMode> { }
    [Serializable] public sealed class AmbientOcclusionModeParameter : ParameterOverride<AmbientOcclusionMode> { }
    [Serializable] public sealed class KernelSizeParameter : ParameterOverride<KernelSize> { }
    [Serializable] public sealed class EyeAdaptationParameter : ParameterOverride<EyeAdaptation> { }

    [Serializable]
    public class PostProcessEffectSettings : ScriptableObject
    {
        public bool active = true;
        public BoolParameter enabled = new BoolParameter { value = false };

        public IEnumerable<ParameterOverride> parameters => GetType().GetFields().Where(f => typeof(ParameterOverride).IsAssignableFrom(f.FieldType)).Select(f => (ParameterOverride)f.GetValue(this));

        public void SetAllOverridesTo(bool state, bool excludeEnabled = true)
        {
            foreach (var p in parameters)
            {
                if (excludeEnabled && p == enabled) continue;
                p.overrideState = state;
            }
        }

        public virtual bool IsEnabledAndSupported(PostProcessRenderContext context) => enabled.value;
    }

    public class PostProcessRenderContext
    {
        public Camera camera { get; set; }
    }

    public sealed class Bloom : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter();
        public FloatParameter threshold = new FloatParameter { value = 1f };
        public FloatParameter softKnee = new FloatParameter { value = 0.5f };
        public FloatParameter clamp = new FloatParameter { value = 65472f };
        public FloatParameter diffusion = new FloatParameter { value = 7f };
        public FloatParameter anamorphicRatio = new FloatParameter();
        public ColorParameter color = new ColorParameter { value = Color.white };
        public BoolParameter fastMode = new BoolParameter();
        public TextureParameter dirtTexture = new TextureParameter();
        public FloatParameter dirtIntensity = new FloatParameter();
    }

    public sealed class Vignette : PostProcessEffectSettings
    {
        public VignetteModeParameter mode = new VignetteModeParameter();
        public ColorParameter color = new ColorParameter { value = new Color(0f, 0f, 0f, 1f) };
        public Vector2Parameter center = new Vector2Parameter { value = new Vector2(0.5f, 0.5f) };
        public FloatParameter intensity = new FloatParameter();
        public FloatParameter smoothness = new FloatParameter { value = 0.2f };
        public FloatParameter roundness = new FloatParameter { value = 1f };
        public BoolParameter rounded = new BoolParameter();
        public TextureParameter mask = new TextureParameter();
        public FloatParameter opacity = new FloatParameter { value = 1f };
    }

    public sealed class ChromaticAberration : PostProcessEffectSettings
    {
        public TextureParameter spectralLut = new TextureParameter();
        public FloatParameter intensity = new FloatParameter();
        public BoolParameter fastMode = new BoolParameter();
    }

    public sealed class LensDistortion : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter();
        public FloatParameter intensityX = new FloatParameter { value = 1f };
        public FloatParameter intensityY = new FloatParameter { value = 1f };
        public FloatParameter centerX = new FloatParameter();
        public FloatParameter centerY = new FloatParameter();
        public FloatParameter scale = new FloatParameter { value = 1f };
    }

    public sealed class Grain : PostProcessEffectSettings
    {
        public BoolParameter colored = new BoolParameter { value = true };
        public FloatParameter intensity = new FloatParameter();
        public FloatParameter size = new FloatParameter { value = 1f };
        public FloatParameter lumContrib = new FloatParameter { value = 0.8f };
    }

    public sealed class ColorGrading : PostProcessEffectSettings
    {
        public GradingModeParameter gradingMode = new GradingModeParameter { value = GradingMode.HighDefinitionRange };
        public TextureParameter externalLut = new TextureParameter();
        public TonemapperParameter tonemapper = new TonemapperParameter();
        public FloatParameter toneCurveToeStrength = new FloatParameter();
        public FloatParameter toneCurveToeLength = new FloatParameter { value = 0.5f };
        public FloatParameter toneCurveShoulderStrength = new FloatParameter();
        public FloatParameter toneCurveShoulderLength = new FloatParameter { value = 0.5f };
        public FloatParameter toneCurveShoulderAngle = new FloatParameter();
        public FloatParameter toneCurveGamma = new FloatParameter { value = 1f };
        public TextureParameter ldrLut = new TextureParameter();
        public FloatParameter ldrLutContribution = new FloatParameter { value = 1f };
        public FloatParameter temperature = new FloatParameter();
        public FloatParameter tint = new FloatParameter();
        public ColorParameter colorFilter = new ColorParameter { value = Color.white };
        public FloatParameter hueShift = new FloatParameter();
        public FloatParameter saturation = new FloatParameter();
        public FloatParameter brightness = new FloatParameter();
        public FloatParameter postExposure = new FloatParameter();
        public FloatParameter contrast = new FloatParameter();
        public FloatParameter mixerRedOutRedIn = new FloatParameter { value = 100f };
        public FloatParameter mixerGreenOutGreenIn = new FloatParameter { value = 100f };
        public FloatParameter mixerBlueOutBlueIn = new FloatParameter { value = 100f };
        public Vector4Parameter lift = new Vector4Parameter { value = new Vector4(1f, 1f, 1f, 0f) };
        public Vector4Parameter gamma = new Vector4Parameter { value = new Vector4(1f, 1f, 1f, 0f) };
        public Vector4Parameter gain = new Vector4Parameter { value = new Vector4(1f, 1f, 1f, 0f) };
    }

    public sealed class DepthOfField : PostProcessEffectSettings
    {
        public FloatParameter focusDistance = new FloatParameter { value = 10f };
        public FloatParameter aperture = new FloatParameter { value = 5.6f };
        public FloatParameter focalLength = new FloatParameter { value = 50f };
        public KernelSizeParameter kernelSize = new KernelSizeParameter { value = KernelSize.Medium };
    }

    public sealed class MotionBlur : PostProcessEffectSettings
    {
        public FloatParameter shutterAngle = new FloatParameter { value = 270f };
        public IntParameter sampleCount = new IntParameter { value = 10 };
    }

    public sealed class AutoExposure : PostProcessEffectSettings
    {
        public Vector2Parameter filtering = new Vector2Parameter { value = new Vector2(50f, 95f) };
        public FloatParameter minLuminance = new FloatParameter();
        public FloatParameter maxLuminance = new FloatParameter();
        public FloatParameter keyValue = new FloatParameter { value = 1f };
        public EyeAdaptationParameter eyeAdaptation = new EyeAdaptationParameter();
        public FloatParameter speedUp = new FloatParameter { value = 2f };
        public FloatParameter speedDown = new FloatParameter { value = 1f };
    }

    public sealed class AmbientOcclusion : PostProcessEffectSettings
    {
        public AmbientOcclusionModeParameter mode = new AmbientOcclusionModeParameter { value = AmbientOcclusionMode.MultiScaleVolumetricObscurance };
        public FloatParameter intensity = new FloatParameter();
        public ColorParameter color = new ColorParameter { value = Color.black };
        public FloatParameter radius = new FloatParameter { value = 0.25f };
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();
        public bool isDirty = true;

        public T AddSettings<T>() where T : PostProcessEffectSettings => (T)AddSettings(typeof(T));

        public PostProcessEffectSettings AddSettings(Type type)
        {
            if (HasSettings(type)) throw new InvalidOperationException("Effect already exists in the stack");
            var s = (PostProcessEffectSettings)CreateInstance(type);
            s.name = type.Name;
            settings.Add(s);
            isDirty = true;
            return s;
        }

        public PostProcessEffectSettings AddSettings(PostProcessEffectSettings effect)
        {
            if (HasSettings(effect.GetType())) throw new InvalidOperationException("Effect already exists in the stack");
            settings.Add(effect);
            isDirty = true;
            return effect;
        }

        public void RemoveSettings<T>() where T : PostProcessEffectSettings => RemoveSettings(typeof(T));
        public void RemoveSettings(Type type) { settings.RemoveAll(s => s != null && s.GetType() == type); isDirty = true; }
        public bool HasSettings<T>() where T : PostProcessEffectSettings => HasSettings(typeof(T));
        public bool HasSettings(Type type) => settings.Any(s => s != null && s.GetType() == type);
        public T GetSetting<T>() where T : PostProcessEffectSettings => (T)settings.FirstOrDefault(s => s is T);

        public bool TryGetSettings<T>(out T outSetting) where T : PostProcessEffectSettings
        {
            outSetting = GetSetting<T>();
            return outSetting != null;
        }
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        public static List<PostProcessVolume> localVolumes = new List<PostProcessVolume>();

        public PostProcessProfile sharedProfile;
        public bool isGlobal;
        public float blendDistance;
        public float weight = 1f;
        public float priority;
        private PostProcessProfile instanceProfile;

        public PostProcessProfile profile
        {
            get
            {
                if (instanceProfile == null && sharedProfile != null)
                {
                    instanceProfile = ScriptableObject.CreateInstance<PostProcessProfile>();
                    foreach (var s in sharedProfile.settings) instanceProfile.settings.Add(Instantiate(s));
                }
                return instanceProfile ?? sharedProfile;
            }
            set => instanceProfile = value;
        }

        public bool HasInstantiatedProfile() => instanceProfile != null;

        private void OnEnable()
        {
            if (!localVolumes.Contains(this)) localVolumes.Add(this);
            PostProcessManager.instance.Register(this);
        }

        private void OnDisable()
        {
            localVolumes.Remove(this);
            PostProcessManager.instance.Unregister(this);
        }
    }

    public sealed class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntialiasing = 2, TemporalAntialiasing = 3 }

        public Transform volumeTrigger;
        public LayerMask volumeLayer;
        public bool stopNaNPropagation = true;
        public bool finalBlitToCameraTarget;
        public Antialiasing antialiasingMode;
        public int dirtyCount;

        public void OnLocalVolumesDirty() => dirtyCount++;
        public void ResetHistory() { }
        public bool HasOpaqueOnlyEffects(PostProcessRenderContext context) => false;
    }

    public sealed class PostProcessManager
    {
        private static PostProcessManager inst;
        public static PostProcessManager instance => inst ??= new PostProcessManager();

        private readonly List<PostProcessVolume> volumes = new List<PostProcessVolume>();

        internal void Register(PostProcessVolume v) { if (!volumes.Contains(v)) volumes.Add(v); }
        internal void Unregister(PostProcessVolume v) => volumes.Remove(v);

        public List<PostProcessVolume> GetActiveVolumes(PostProcessLayer layer, bool skipDisabled = true, bool skipZeroWeight = true)
        {
            volumes.RemoveAll(v => v == null);
            return volumes.Where(v => (!skipDisabled || v.isActiveAndEnabled) && (!skipZeroWeight || v.weight > 0f)).ToList();
        }

        public PostProcessVolume GetHighestPriorityVolume(LayerMask mask) => volumes.Where(v => v != null).OrderByDescending(v => v.priority).FirstOrDefault();

        public PostProcessVolume QuickVolume(int layer, float priority, params PostProcessEffectSettings[] settings)
        {
            var go = new GameObject("Quick Volume") { layer = layer, hideFlags = HideFlags.HideAndDontSave };
            var v = go.AddComponent<PostProcessVolume>();
            v.priority = priority;
            v.isGlobal = true;
            var p = v.profile = ScriptableObject.CreateInstance<PostProcessProfile>();
            foreach (var s in settings) p.AddSettings(s);
            return v;
        }
    }
}

// Stand-in for UnityEngine.Rendering.PostProcessing (volumes, profiles, layers, effect settings and parameters): plain holders, no image effects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering.PostProcessing
{
    public abstract class ParameterOverride
    {
        public bool overrideState;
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
        public static implicit operator T(ParameterOverride<T> prop) => prop.value;
    }

    [Serializable] public sealed class FloatParameter : ParameterOverride<float> { }
    [Serializable] public sealed class BoolParameter : ParameterOverride<bool> { }
    [Serializable] public sealed class ColorParameter : ParameterOverride<Color> { }
    [Serializable] public sealed class Vector2Parameter : ParameterOverride<Vector2> { }
    [Serializable] public sealed class Vector4Parameter : ParameterOverride<Vector4> { }
    [Serializable] public sealed class TextureParameter : ParameterOverride<Texture> { }
    public enum VignetteMode { Classic = 0, Masked = 1 }
    [Serializable] public sealed class VignetteModeParameter : ParameterOverride<VignetteMode> { }

    [Serializable]
    public class PostProcessEffectSettings : ScriptableObject
    {
        public bool active = true;
        public BoolParameter enabled = new BoolParameter { value = false };

        public IEnumerable<ParameterOverride> parameters => GetType().GetFields().Where(f => typeof(ParameterOverride).IsAssignableFrom(f.FieldType)).Select(f => (ParameterOverride)f.GetValue(this));
    }

    public sealed class Vignette : PostProcessEffectSettings
    {
        public VignetteModeParameter mode = new VignetteModeParameter();
        public ColorParameter color = new ColorParameter { value = new Color(0f, 0f, 0f, 1f) };
        public Vector2Parameter center = new Vector2Parameter { value = new Vector2(0.5f, 0.5f) };
        public FloatParameter intensity = new FloatParameter();
        public FloatParameter smoothness = new FloatParameter { value = 0.2f };
        public BoolParameter rounded = new BoolParameter();
        public TextureParameter mask = new TextureParameter();
        public FloatParameter opacity = new FloatParameter { value = 1f };
    }

    public sealed class ChromaticAberration : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter();
    }

    public sealed class LensDistortion : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter();
        public FloatParameter scale = new FloatParameter { value = 1f };
    }

    public sealed class Grain : PostProcessEffectSettings
    {
        public BoolParameter colored = new BoolParameter { value = true };
        public FloatParameter intensity = new FloatParameter();
        public FloatParameter size = new FloatParameter { value = 1f };
    }

    public sealed class ColorGrading : PostProcessEffectSettings
    {
        public FloatParameter tint = new FloatParameter();
        public ColorParameter colorFilter = new ColorParameter { value = Color.white };
        public FloatParameter saturation = new FloatParameter();
        public FloatParameter brightness = new FloatParameter();
        public FloatParameter postExposure = new FloatParameter();
        public FloatParameter contrast = new FloatParameter();
        public Vector4Parameter lift = new Vector4Parameter { value = new Vector4(1f, 1f, 1f, 0f) };
        public Vector4Parameter gamma = new Vector4Parameter { value = new Vector4(1f, 1f, 1f, 0f) };
        public Vector4Parameter gain = new Vector4Parameter { value = new Vector4(1f, 1f, 1f, 0f) };
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();
        public bool isDirty = true;

        public PostProcessEffectSettings AddSettings(PostProcessEffectSettings effect)
        {
            if (HasSettings(effect.GetType())) throw new InvalidOperationException("Effect already exists in the stack");
            settings.Add(effect);
            isDirty = true;
            return effect;
        }
        public bool HasSettings(Type type) => settings.Any(s => s != null && s.GetType() == type);
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        public static List<PostProcessVolume> localVolumes = new List<PostProcessVolume>();

        public PostProcessProfile sharedProfile;
        public bool isGlobal;
        public float weight = 1f;
        public float priority;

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
        public int dirtyCount;

        public void OnLocalVolumesDirty() => dirtyCount++;
    }

    public sealed class PostProcessManager
    {
        private static PostProcessManager inst;
        public static PostProcessManager instance => inst ??= new PostProcessManager();

        private readonly List<PostProcessVolume> volumes = new List<PostProcessVolume>();

        /// <summary>
        /// The manager here only keeps enabled volumes in a list. It never sorts them by priority
        /// or blends their profiles by weight into a PostProcessLayer, which the library's manager
        /// does.
        /// </summary>
        internal void Register(PostProcessVolume v) { if (!volumes.Contains(v)) volumes.Add(v); }
        internal void Unregister(PostProcessVolume v) => volumes.Remove(v);
    }
}

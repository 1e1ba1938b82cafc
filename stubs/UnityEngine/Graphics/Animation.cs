// Stand-in for UnityEngine's Animator, Animation, AnimationClip, controllers, avatars and state infos: hold parameters and the current state per layer, advance time; the legacy Animation's clips pose the transforms their curves name (the Animator poses nothing).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Playables;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }
    public enum AnimationCullingType { AlwaysAnimate = 0, BasedOnRenderers = 1 }

    public struct AnimatorStateInfo
    {
        internal int fullHash, shortHash, tag;
        internal float normTime, len;
        internal bool looping;
        public int shortNameHash => shortHash;
        [Obsolete] public int nameHash => shortHash;
        public float normalizedTime => normTime;
        public float length => len;
        public bool IsName(string name)
        {
            int h = Animator.StringToHash(name);
            return h == fullHash || h == shortHash;
        }
    }

    public struct AnimatorTransitionInfo
    {
        internal int full, user, nameH;
        internal float norm, dur;
        internal bool any;
        public int nameHash => nameH;
        public float normalizedTime => norm;
        public float duration => dur;
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; } = AnimatorControllerParameterType.Float;
    }

    public class RuntimeAnimatorController : Object
    {
        internal AnimationClip[] clips = new AnimationClip[0];
        public string[] layerNames = { "Base Layer" };
        public Dictionary<string, string[]> statesByLayer = new Dictionary<string, string[]>();
        public List<AnimatorControllerParameter> parameterList = new List<AnimatorControllerParameter>();
        public HashSet<string> loopingStates = new HashSet<string>();

        /// <summary>
        /// Settable here, while Unity's animationClips is read-only; a null value becomes an empty
        /// array.
        /// </summary>
        public virtual AnimationClip[] animationClips { get => (AnimationClip[])clips.Clone(); set => clips = value ?? new AnimationClip[0]; }
    }

    public sealed class AvatarMask : Object
    {
        private readonly List<string> paths = new List<string>();
        private readonly List<bool> active = new List<bool>();

        public int transformCount
        {
            get => paths.Count;
            set
            {
                while (paths.Count < value) { paths.Add(""); active.Add(true); }
                while (paths.Count > value) { paths.RemoveAt(paths.Count - 1); active.RemoveAt(active.Count - 1); }
            }
        }

        public void SetTransformPath(int index, string path) { transformCount = Math.Max(transformCount, index + 1); paths[index] = path; }
        public void SetTransformActive(int index, bool value) { transformCount = Math.Max(transformCount, index + 1); active[index] = value; }
    }

    public sealed class AnimationEvent
    {
        public string stringParameter { get; set; } = "";
        public Object objectReferenceParameter { get; set; }
        public string functionName { get; set; } = "";
        public float time { get; set; }
    }

    public sealed class AnimationClip : Object
    {
        internal readonly Dictionary<string, AnimationCurve> curves = new Dictionary<string, AnimationCurve>();
        private float explicitLength = -1f;

        public AnimationClip() { }

        public float length
        {
            get
            {
                if (explicitLength >= 0f) return explicitLength;
                float l = 0f;
                foreach (var c in curves.Values) if (c.length > 0) l = Math.Max(l, c[c.length - 1].time);
                return l > 0f ? l : 1f;
            }
            // Settable here, unlike Unity, whose length is read-only; any value of zero or more
            // then overrides the length taken from the last curve key.
            set => explicitLength = value;
        }

        public float frameRate { get; set; } = 60f;
        public bool legacy { get; set; }
        public WrapMode wrapMode { get; set; }
        public bool empty => curves.Count == 0;

        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            string key = relativePath + "|" + type?.Name + "|" + propertyName;
            if (curve == null) curves.Remove(key);
            else curves[key] = curve;
        }
        /// <summary>
        /// Does nothing in this stub, while Unity rewrites the rotation curves so that neighbouring
        /// keys take the shorter path.
        /// </summary>
        public void EnsureQuaternionContinuity() { }
        /// <summary>
        /// Only Transform localPosition, localRotation and localScale curves are applied, through
        /// Bind and Pose, unlike Unity, which samples every animated property of the clip.
        /// </summary>
        public void SampleAnimation(GameObject go, float time) { if (go != null) Animation.Pose(Animation.Bind(go.transform, this), time, 1f); }
    }

    [Serializable]   // copied per instance by Instantiate, as the engine gives each Animation its own states
    public sealed class AnimationState
    {
        public AnimationClip clip { get; internal set; }
        public string name { get; set; } = "";
        public bool enabled { get; set; }
        public float weight { get; set; }
        public WrapMode wrapMode { get; set; }
        public float time { get; set; }
        public float speed { get; set; } = 1f;
        public float length => clip != null ? clip.length : 0f;

        public static implicit operator bool(AnimationState state) => state != null;
    }

    // The live instances of an animation component type, stepped once a frame from the engine loop.
    internal static class Stepped<T> where T : Behaviour
    {
        private static readonly List<T> all = new List<T>();
        private static Action<T> step;

        internal static void Add(T item, Action<T> stepper)
        {
            if (step == null)
            {
                step = stepper;
                EngineLoop.onUpdate += StepAll;
            }
            all.Add(item);
        }

        private static void StepAll()
        {
            all.RemoveAll(a => Object.IsNull(a));
            foreach (var a in all.ToArray())
            {
                if (a.isActiveAndEnabled && a.gameObject.Live) step(a);
            }
        }
    }

    public sealed class Animation : Behaviour, IEnumerable<AnimationState>
    {
        internal List<AnimationState> states = new List<AnimationState>();
        private readonly Dictionary<AnimationClip, Binding[]> bindings = new Dictionary<AnimationClip, Binding[]>();

        // One transform property (localPosition, localRotation or localScale) and the clip's curves for its components.
        internal sealed class Binding
        {
            public Transform target;
            public string property;
            public AnimationCurve[] curves;
        }

        public Animation() => Stepped<Animation>.Add(this, a => a.Step());

        // Each frame the playing states advance by their speed and pose the bound transforms; a Once (or Default) state
        // stops at its end and rewinds, as the engine's.
        private void Step()
        {
            foreach (var s in states.Where(s => s.enabled).ToArray())
            {
                s.time += s.speed * Time.deltaTime;
                if (Mode(s) != WrapMode.Once || s.time < s.length) continue;
                Pose(Bound(s.clip), s.length, s.weight);
                s.enabled = false;
                s.time = 0f;
            }
            Sample();
        }

        private WrapMode Mode(AnimationState s) => s.wrapMode != WrapMode.Default ? s.wrapMode : wrapMode != WrapMode.Default ? wrapMode : WrapMode.Once;

        private Binding[] Bound(AnimationClip c)
        {
            if (c == null) return new Binding[0];
            if (!bindings.TryGetValue(c, out var b) || b.Any(x => IsNull(x.target))) bindings[c] = b = Bind(transform, c);
            return b;
        }

        // The clip's curves ("path|Type|property.component") grouped per transform property, paths relative to root.
        internal static Binding[] Bind(Transform root, AnimationClip clip)
        {
            var list = new List<Binding>();
            foreach (var g in clip.curves.Where(kv => kv.Key.LastIndexOf('.') > kv.Key.LastIndexOf('|')).GroupBy(kv => kv.Key.Substring(0, kv.Key.LastIndexOf('.'))))
            {
                var parts = g.Key.Split('|');
                var target = parts[0].Length == 0 ? root : root.Find(parts[0]);
                if (target == null || parts[1] != nameof(Transform)) continue;
                var b = new Binding { target = target, property = parts[2], curves = new AnimationCurve[parts[2] == "localRotation" ? 4 : 3] };
                foreach (var kv in g)
                {
                    int i = "xyzw".IndexOf(kv.Key[kv.Key.Length - 1]);
                    if (i >= 0 && i < b.curves.Length) b.curves[i] = kv.Value;
                }
                list.Add(b);
            }
            return list.ToArray();
        }

        // Sets each bound property to its curves' values at the time, blended in by the weight.
        internal static void Pose(Binding[] bound, float time, float weight)
        {
            foreach (var b in bound)
            {
                if (IsNull(b.target)) continue;
                if (b.property == "localRotation")
                {
                    var q = b.target.localRotation;
                    var v = new Quaternion(Value(b, 0, time, q.x), Value(b, 1, time, q.y), Value(b, 2, time, q.z), Value(b, 3, time, q.w));
                    b.target.localRotation = Quaternion.Slerp(q, Quaternion.Normalize(v), weight);
                    continue;
                }
                var current = b.property == "localPosition" ? b.target.localPosition : b.target.localScale;
                var value = Vector3.Lerp(current, new Vector3(Value(b, 0, time, current.x), Value(b, 1, time, current.y), Value(b, 2, time, current.z)), weight);
                if (b.property == "localPosition") b.target.localPosition = value;
                else if (b.property == "localScale") b.target.localScale = value;
            }
        }

        private static float Value(Binding b, int i, float time, float current) => b.curves[i] != null ? b.curves[i].Evaluate(time) : current;

        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public WrapMode wrapMode { get; set; }
        public AnimationCullingType cullingType { get; set; }

        public AnimationState this[string name] => states.FirstOrDefault(s => s.name == name);

        public void AddClip(AnimationClip clip, string newName)
        {
            RemoveClip(newName);
            states.Add(new AnimationState { clip = clip, name = newName, wrapMode = clip != null ? clip.wrapMode : WrapMode.Default });
        }
        public void RemoveClip(string clipName) => states.RemoveAll(s => s.name == clipName);

        private AnimationState Ensure(string name)
        {
            var s = this[name];
            if (s == null && clip != null && clip.name == name)
            {
                AddClip(clip, name);
                s = this[name];
            }
            return s;
        }

        public bool Play() => clip != null && Play(clip.name);
        public bool Play(PlayMode mode) => Play();
        public bool Play(string animation) => Play(animation, PlayMode.StopSameLayer);

        public bool Play(string animation, PlayMode mode)
        {
            var s = Ensure(animation);
            if (s == null) return false;
            foreach (var o in states) if (o != s) o.enabled = false;
            s.enabled = true;
            s.weight = 1f;
            s.time = 0f;
            return true;
        }
        /// <summary>
        /// The fade length is ignored and the state jumps straight in at full weight, unlike Unity,
        /// which blends over fadeLength.
        /// </summary>
        public void CrossFade(string animation, float fadeLength) => Play(animation);
        public void Stop() { foreach (var s in states) { s.enabled = false; s.time = 0f; } }
        public void Stop(string name) { var s = this[name]; if (s != null) { s.enabled = false; s.time = 0f; } }
        public bool IsPlaying(string name) => this[name]?.enabled ?? false;
        // Poses the bound transforms from every playing state at its time, wrapped by its wrap mode.
        public void Sample()
        {
            foreach (var s in states.Where(s => s.enabled && s.weight > 0f && s.clip != null).ToArray())
            {
                var mode = Mode(s);
                float t = s.length <= 0f ? 0f : mode == WrapMode.Loop ? Mathf.Repeat(s.time, s.length) : mode == WrapMode.PingPong ? Mathf.PingPong(s.time, s.length) : Mathf.Clamp(s.time, 0f, s.length);
                Pose(Bound(s.clip), t, s.weight);
            }
        }

        public IEnumerator<AnimationState> GetEnumerator() => states.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => states.GetEnumerator();
    }

    public class Animator : Behaviour
    {
        private class LayerState
        {
            public int state;
            public float time;
            public int next;
            public float nextTime;
            public float fade;
            public float fadeElapsed;
            public bool inTransition;
            public float weight;
        }

        // Until given a controller, an Animator has the host's usual layer set (host templates and bundle placeholders carry none).
        internal static readonly RuntimeAnimatorController hostLayers = new RuntimeAnimatorController
        {
            name = "HostLayers",
            layerNames = new[] { "Body", "Gesture, Additive", "Gesture, Override", "FullBody, Override", "Impact", "LeftArm, Override", "UpperBody, Override" }
        };
        /// <summary>
        /// Starts with the seven host layer names, so layerCount is 7 before any controller is
        /// given, where Unity reports 0 for an Animator with no controller.
        /// </summary>
        internal RuntimeAnimatorController controller = hostLayers;
        internal Dictionary<int, float> floats = new Dictionary<int, float>();
        internal Dictionary<int, int> ints = new Dictionary<int, int>();
        internal Dictionary<int, bool> bools = new Dictionary<int, bool>();
        internal HashSet<int> triggers = new HashSet<int>();
        private readonly Dictionary<int, LayerState> layers = new Dictionary<int, LayerState>();

        public Animator() => Stepped<Animator>.Add(this, a =>
        {
            if (a.controller != null) a.Advance(a.updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime);
        });

        public static int StringToHash(string name)
        {
            if (name == null) return 0;
            uint c = 0xFFFFFFFFu;
            foreach (char ch in name)
            {
                c ^= (byte)ch;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }
            return (int)(c ^ 0xFFFFFFFFu);
        }

        /// <summary>
        /// Read-only here, while Unity also lets runtimeAnimatorController be set.
        /// </summary>
        public RuntimeAnimatorController runtimeAnimatorController => controller;
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public bool fireEvents { get; set; } = true;
        public bool logWarnings { get; set; } = true;
        public PlayableGraph playableGraph { get; internal set; }
        public int layerCount => controller != null ? controller.layerNames.Length : 0;
        public AnimatorControllerParameter[] parameters => controller != null ? controller.parameterList.ToArray() : new AnimatorControllerParameter[0];

        private LayerState Layer(int i)
        {
            // A layer of -1, the default used by Play, always means layer 0 here, while Unity
            // searches the layers for the first one holding the state.
            if (i < 0) i = 0;
            if (!layers.TryGetValue(i, out var l))
            {
                layers[i] = l = new LayerState { weight = i == 0 ? 1f : 0f };
                if (i > 0) l.state = Remember(i, EmptyState);
            }
            return l;
        }

        // Host convention: extra layers rest in an empty state and one-shot states fall back to it when they end.
        internal const string EmptyState = "BufferEmpty";
        private readonly Dictionary<int, string> shortNames = new Dictionary<int, string>();

        private float StateLength(int full)
        {
            if (controller != null && shortNames.TryGetValue(full, out var n))
            {
                foreach (var c in controller.animationClips)
                    if (c != null && c.name == n) return Math.Max(1e-3f, c.length);
            }
            return 1f;
        }

        public void Update(float deltaTime) => Advance(deltaTime);

        internal void Advance(float dt)
        {
            dt *= speed;
            foreach (var kv in layers)
            {
                var l = kv.Value;
                l.time += dt;
                // Once a non-looping state on a layer above 0 has run its clip length, the layer
                // drops back to EmptyState; Unity's Animator leaves a state only through the
                // controller's transitions.
                if (kv.Key > 0 && !l.inTransition && l.state != 0 && shortNames.TryGetValue(l.state, out var sn) && sn != EmptyState
                    && (controller == null || !controller.loopingStates.Contains(sn)) && l.time >= StateLength(l.state))
                {
                    l.state = Remember(kv.Key, EmptyState);
                    l.time = 0f;
                }
                if (l.inTransition)
                {
                    l.nextTime += dt;
                    l.fadeElapsed += dt;
                    if (l.fadeElapsed >= l.fade)
                    {
                        l.state = l.next;
                        l.time = l.nextTime;
                        l.inTransition = false;
                        l.next = 0;
                    }
                }
            }
        }

        public int GetLayerIndex(string layerName)
        {
            if (controller == null) return -1;
            return Array.IndexOf(controller.layerNames, layerName);
        }

        public string GetLayerName(int layerIndex) => controller != null && layerIndex >= 0 && layerIndex < controller.layerNames.Length ? controller.layerNames[layerIndex] : null;
        public float GetLayerWeight(int layerIndex) => layerIndex < 0 ? 0f : Layer(layerIndex).weight;
        public void SetLayerWeight(int layerIndex, float weight) { if (layerIndex >= 0) Layer(layerIndex).weight = weight; }

        private int FullHash(int layer, string stateName)
        {
            if (stateName.Contains(".")) return StringToHash(stateName);
            string ln = GetLayerName(layer < 0 ? 0 : layer) ?? "Base Layer";
            return StringToHash(ln + "." + stateName);
        }

        private int ShortOf(int layer, int fullHash)
        {
            if (controller != null)
            {
                string ln = GetLayerName(layer < 0 ? 0 : layer) ?? "Base Layer";
                if (controller.statesByLayer.TryGetValue(ln, out var states))
                    foreach (var s in states)
                        if (StringToHash(ln + "." + s) == fullHash) return StringToHash(s);
            }
            return names.TryGetValue(fullHash, out var sh) ? sh : fullHash;
        }

        private readonly Dictionary<int, int> names = new Dictionary<int, int>();

        private int Remember(int layer, string stateName)
        {
            int full = FullHash(layer, stateName);
            string shortName = stateName.Contains(".") ? stateName.Substring(stateName.LastIndexOf('.') + 1) : stateName;
            names[full] = StringToHash(shortName);
            shortNames[full] = shortName;
            return full;
        }

        private int ResolveHash(int layer, int hash)
        {
            if (names.ContainsKey(hash)) return hash;
            foreach (var kv in names) if (kv.Value == hash) return kv.Key;
            if (controller != null)
            {
                string ln = GetLayerName(layer < 0 ? 0 : layer) ?? "Base Layer";
                if (controller.statesByLayer.TryGetValue(ln, out var states))
                    foreach (var s in states)
                        if (StringToHash(s) == hash || StringToHash(ln + "." + s) == hash) return Remember(layer, s);
            }
            names[hash] = hash;
            return hash;
        }

        public bool HasState(int layerIndex, int stateID)
        {
            if (controller == null) return false;
            string ln = GetLayerName(layerIndex);
            if (ln == null || !controller.statesByLayer.TryGetValue(ln, out var states)) return false;
            return states.Any(s => StringToHash(s) == stateID || StringToHash(ln + "." + s) == stateID);
        }

        public void Play(string stateName) => Play(stateName, -1, float.NegativeInfinity);
        public void Play(string stateName, int layer) => Play(stateName, layer, float.NegativeInfinity);
        public void Play(string stateName, int layer, float normalizedTime) => PlayHash(Remember(layer, stateName), layer, normalizedTime);
        public void Play(int stateNameHash) => Play(stateNameHash, -1, float.NegativeInfinity);
        public void Play(int stateNameHash, int layer) => Play(stateNameHash, layer, float.NegativeInfinity);
        public void Play(int stateNameHash, int layer, float normalizedTime) => PlayHash(ResolveHash(layer, stateNameHash), layer, normalizedTime);

        private void PlayHash(int full, int layer, float normalizedTime)
        {
            var l = Layer(layer);
            l.state = full;
            // Negative infinity always restarts the state at time 0 here, while Unity keeps the
            // current time if that state is already playing.
            l.time = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime * StateLength(full);
            l.inTransition = false;
            l.next = 0;
        }
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer) => CrossFadeInFixedTime(stateName, fixedTransitionDuration, layer, 0f, 0f);
        /// <summary>
        /// normalizedTransitionTime is ignored here, unlike Unity, where it starts the transition
        /// part-way through; a duration of zero or less switches at once through PlayHash.
        /// </summary>
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer, float fixedTimeOffset, float normalizedTransitionTime) => Fade(Remember(layer, stateName), fixedTransitionDuration, layer, fixedTimeOffset);

        private void Fade(int full, float duration, int layer, float offset)
        {
            var l = Layer(layer);
            if (duration <= 0f)
            {
                PlayHash(full, layer, float.IsNegativeInfinity(offset) ? 0f : offset);
                return;
            }
            l.next = full;
            l.nextTime = float.IsNegativeInfinity(offset) ? 0f : offset;
            l.fade = duration;
            l.fadeElapsed = 0f;
            l.inTransition = true;
        }

        private AnimatorStateInfo Info(int layer, int full, float time) => new AnimatorStateInfo
        {
            fullHash = full,
            shortHash = full == 0 ? 0 : ShortOf(layer, full),
            normTime = time / StateLength(full),
            len = StateLength(full)
        };

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            var l = Layer(layerIndex);
            return Info(layerIndex, l.state, l.time);
        }

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex)
        {
            var l = Layer(layerIndex);
            return l.inTransition ? Info(layerIndex, l.next, l.nextTime) : default;
        }

        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex)
        {
            var l = Layer(layerIndex);
            if (!l.inTransition) return default;
            return new AnimatorTransitionInfo { full = l.next, nameH = l.next, norm = l.fade > 0f ? l.fadeElapsed / l.fade : 1f, dur = l.fade };
        }

        public bool IsInTransition(int layerIndex) => Layer(layerIndex).inTransition;
        /// <summary>
        /// Stores any name without checking it against the controller's parameters, while Unity
        /// warns when the parameter does not exist.
        /// </summary>
        public void SetFloat(string name, float value) => floats[StringToHash(name)] = value;
        public bool GetBool(int id) => bools.TryGetValue(id, out var v) && v;

        private static Transform Find(Transform t, string name)
        {
            if (t == null) return null;
            if (string.Equals(t.name, name, StringComparison.OrdinalIgnoreCase)) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var r = Find(t.GetChild(i), name);
                if (r != null) return r;
            }
            return null;
        }
    }
}

// Stand-in for UnityEngine.Playables and UnityEngine.Animations playables: a graph that keeps nodes, inputs, weights and times; Evaluate only advances time.
using System;
using System.Collections.Generic;
using UnityEngine.Animations;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }
    public enum PlayState { Paused = 0, Playing = 1, Delayed = 2 }
    public enum DirectorWrapMode { Hold = 0, Loop = 1, None = 2 }

    internal sealed class GraphData
    {
        public string name;
        public bool valid = true;
        public bool playing;
        public DirectorUpdateMode mode = DirectorUpdateMode.GameTime;
        public readonly List<PlayableNode> nodes = new List<PlayableNode>();
        public readonly List<PlayableOutputNode> outputs = new List<PlayableOutputNode>();
    }

    internal sealed class PlayableNode
    {
        public GraphData graph;
        public bool valid = true;
        public object payload;
        public double time;
        public double speed = 1;
        public double duration = double.MaxValue;
        public bool done;
        public PlayState state = PlayState.Playing;
        public readonly List<PlayableNode> inputs = new List<PlayableNode>();
        public readonly List<float> weights = new List<float>();
        public readonly List<PlayableNode> outputs = new List<PlayableNode>();
        public readonly Dictionary<int, bool> additive = new Dictionary<int, bool>();
        public readonly Dictionary<int, AvatarMask> masks = new Dictionary<int, AvatarMask>();

        public void SetInputCount(int n)
        {
            while (inputs.Count < n) { inputs.Add(null); weights.Add(0f); }
            while (inputs.Count > n) { inputs.RemoveAt(inputs.Count - 1); weights.RemoveAt(weights.Count - 1); }
        }
    }

    internal sealed class PlayableOutputNode
    {
        public GraphData graph;
        public string name;
        public Object target;
        public PlayableNode source;
        public int sourcePort;
        public float weight = 1f;
        public bool valid = true;
    }

    public struct PlayableHandle : IEquatable<PlayableHandle>
    {
        internal PlayableNode node;
        internal PlayableHandle(PlayableNode node) { this.node = node; }
        public static PlayableHandle Null => default;
        public bool IsValid() => node != null && node.valid && node.graph.valid;
        public bool Equals(PlayableHandle other) => node == other.node;
        public override bool Equals(object obj) => obj is PlayableHandle h && Equals(h);
        public override int GetHashCode() => node?.GetHashCode() ?? 0;
        public static bool operator ==(PlayableHandle a, PlayableHandle b) => a.node == b.node;
        public static bool operator !=(PlayableHandle a, PlayableHandle b) => a.node != b.node;
    }

    public interface IPlayable
    {
        PlayableHandle GetHandle();
    }

    public interface IPlayableOutput
    {
        PlayableOutputHandle GetHandle();
    }

    public struct PlayableOutputHandle
    {
        internal PlayableOutputNode node;
        internal PlayableOutputHandle(PlayableOutputNode node) { this.node = node; }
        public bool IsValid() => node != null && node.valid && node.graph.valid;
    }

    public struct Playable : IPlayable, IEquatable<Playable>
    {
        internal PlayableHandle handle;
        internal Playable(PlayableHandle handle) { this.handle = handle; }
        public static Playable Null => default;
        public PlayableHandle GetHandle() => handle;
        public static Playable Create(PlayableGraph graph, int inputCount = 0) => new Playable(graph.NewNode(inputCount, null));
        public bool Equals(Playable other) => handle == other.handle;
        public override bool Equals(object obj) => obj is Playable p && Equals(p);
        public override int GetHashCode() => handle.GetHashCode();
    }

    public struct PlayableOutput : IPlayableOutput
    {
        internal PlayableOutputHandle handle;
        internal PlayableOutput(PlayableOutputHandle handle) { this.handle = handle; }
        public static PlayableOutput Null => default;
        public PlayableOutputHandle GetHandle() => handle;
        public bool IsOutputValid() => handle.IsValid();
        public bool IsOutputNull() => handle.node == null;
    }

    public struct PlayableGraph
    {
        internal GraphData data;

        public static PlayableGraph Create() => Create(null);
        public static PlayableGraph Create(string name) => new PlayableGraph { data = new GraphData { name = name ?? "" } };

        internal PlayableHandle NewNode(int inputCount, object payload)
        {
            var n = new PlayableNode { graph = data, payload = payload };
            n.SetInputCount(inputCount);
            data.nodes.Add(n);
            return new PlayableHandle(n);
        }

        internal PlayableOutputHandle NewOutput(string name, Object target)
        {
            var o = new PlayableOutputNode { graph = data, name = name, target = target };
            data.outputs.Add(o);
            return new PlayableOutputHandle(o);
        }

        public bool IsValid() => data != null && data.valid;
        public bool IsPlaying() => IsValid() && data.playing;
        public bool IsDone() => false;
        public string GetEditorName() => data?.name ?? "";
        public void Play() { if (IsValid()) data.playing = true; }
        public void Stop() { if (IsValid()) data.playing = false; }
        public void Destroy() { if (data != null) { data.valid = false; data.nodes.Clear(); data.outputs.Clear(); } }
        public DirectorUpdateMode GetTimeUpdateMode() => data?.mode ?? DirectorUpdateMode.GameTime;
        public void SetTimeUpdateMode(DirectorUpdateMode value) { if (data != null) data.mode = value; }
        public int GetPlayableCount() => data?.nodes.Count ?? 0;
        public int GetRootPlayableCount() => data == null ? 0 : data.nodes.FindAll(n => n.outputs.Count == 0).Count;
        public Playable GetRootPlayable(int index) => new Playable(new PlayableHandle(data.nodes.FindAll(n => n.outputs.Count == 0)[index]));
        public int GetOutputCount() => data?.outputs.Count ?? 0;
        public PlayableOutput GetOutput(int index) => new PlayableOutput(new PlayableOutputHandle(data.outputs[index]));
        public IExposedPropertyTable GetResolver() => null;

        public void Evaluate() => Evaluate(0f);

        public void Evaluate(float deltaTime)
        {
            if (!IsValid()) return;
            foreach (var n in data.nodes)
                if (n.state == PlayState.Playing) n.time += deltaTime * n.speed;
        }

        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort) where U : struct, IPlayable where V : struct, IPlayable
        {
            var s = source.GetHandle().node;
            var d = destination.GetHandle().node;
            if (s == null || d == null) return false;
            if (destinationInputPort >= d.inputs.Count) d.SetInputCount(destinationInputPort + 1);
            d.inputs[destinationInputPort] = s;
            if (!s.outputs.Contains(d)) s.outputs.Add(d);
            return true;
        }

        public void Disconnect<U>(U input, int inputPort) where U : struct, IPlayable
        {
            var d = input.GetHandle().node;
            if (d == null || inputPort >= d.inputs.Count) return;
            d.inputs[inputPort]?.outputs.Remove(d);
            d.inputs[inputPort] = null;
        }

        public void DestroyPlayable<U>(U playable) where U : struct, IPlayable
        {
            var n = playable.GetHandle().node;
            if (n == null) return;
            n.valid = false;
            data?.nodes.Remove(n);
        }

        public void DestroySubgraph<U>(U playable) where U : struct, IPlayable
        {
            var n = playable.GetHandle().node;
            if (n == null) return;
            foreach (var i in n.inputs) if (i != null) DestroySubgraph(new Playable(new PlayableHandle(i)));
            DestroyPlayable(playable);
        }

        public void DestroyOutput<U>(U output) where U : struct, IPlayableOutput
        {
            var o = output.GetHandle().node;
            if (o == null) return;
            o.valid = false;
            data?.outputs.Remove(o);
        }
    }

    public interface IExposedPropertyTable
    {
    }

    public static class PlayableExtensions
    {
        private static PlayableNode N<U>(U p) where U : struct, IPlayable => p.GetHandle().node;

        public static bool IsNull<U>(this U playable) where U : struct, IPlayable => N(playable) == null;
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().IsValid();
        public static void Destroy<U>(this U playable) where U : struct, IPlayable { var n = N(playable); if (n != null) { n.valid = false; n.graph.nodes.Remove(n); } }
        public static PlayableGraph GetGraph<U>(this U playable) where U : struct, IPlayable => new PlayableGraph { data = N(playable)?.graph };
        public static void SetPlayState<U>(this U playable, PlayState value) where U : struct, IPlayable { var n = N(playable); if (n != null) n.state = value; }
        public static PlayState GetPlayState<U>(this U playable) where U : struct, IPlayable => N(playable)?.state ?? PlayState.Paused;
        public static void Play<U>(this U playable) where U : struct, IPlayable => SetPlayState(playable, PlayState.Playing);
        public static void Pause<U>(this U playable) where U : struct, IPlayable => SetPlayState(playable, PlayState.Paused);
        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable { var n = N(playable); if (n != null) n.speed = value; }
        public static double GetSpeed<U>(this U playable) where U : struct, IPlayable => N(playable)?.speed ?? 0;
        public static void SetDuration<U>(this U playable, double value) where U : struct, IPlayable { var n = N(playable); if (n != null) n.duration = value; }
        public static double GetDuration<U>(this U playable) where U : struct, IPlayable => N(playable)?.duration ?? 0;
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable { var n = N(playable); if (n != null) n.time = value; }
        public static double GetTime<U>(this U playable) where U : struct, IPlayable => N(playable)?.time ?? 0;
        public static double GetPreviousTime<U>(this U playable) where U : struct, IPlayable => N(playable)?.time ?? 0;
        public static void SetDone<U>(this U playable, bool value) where U : struct, IPlayable { var n = N(playable); if (n != null) n.done = value; }
        public static bool IsDone<U>(this U playable) where U : struct, IPlayable => N(playable)?.done ?? false;
        public static void SetPropagateSetTime<U>(this U playable, bool value) where U : struct, IPlayable { }
        public static int GetInputCount<U>(this U playable) where U : struct, IPlayable => N(playable)?.inputs.Count ?? 0;
        public static void SetInputCount<U>(this U playable, int value) where U : struct, IPlayable => N(playable)?.SetInputCount(value);
        public static int GetOutputCount<U>(this U playable) where U : struct, IPlayable => N(playable)?.outputs.Count ?? 0;
        public static void SetOutputCount<U>(this U playable, int value) where U : struct, IPlayable { }
        public static Playable GetInput<U>(this U playable, int inputPort) where U : struct, IPlayable { var n = N(playable); return n != null && inputPort < n.inputs.Count && n.inputs[inputPort] != null ? new Playable(new PlayableHandle(n.inputs[inputPort])) : Playable.Null; }
        public static Playable GetOutput<U>(this U playable, int outputPort) where U : struct, IPlayable { var n = N(playable); return n != null && outputPort < n.outputs.Count ? new Playable(new PlayableHandle(n.outputs[outputPort])) : Playable.Null; }

        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable
        {
            var n = N(playable);
            if (n == null || inputIndex < 0) return;
            if (inputIndex >= n.inputs.Count) n.SetInputCount(inputIndex + 1);
            n.weights[inputIndex] = weight;
        }

        public static void SetInputWeight<U, V>(this U playable, V input, float weight) where U : struct, IPlayable where V : struct, IPlayable
        {
            var n = N(playable);
            int i = n == null ? -1 : n.inputs.IndexOf(input.GetHandle().node);
            if (i >= 0) n.weights[i] = weight;
        }

        public static float GetInputWeight<U>(this U playable, int inputIndex) where U : struct, IPlayable
        {
            var n = N(playable);
            return n != null && inputIndex >= 0 && inputIndex < n.weights.Count ? n.weights[inputIndex] : 0f;
        }

        public static void ConnectInput<U, V>(this U playable, int inputIndex, V sourcePlayable, int sourceOutputIndex) where U : struct, IPlayable where V : struct, IPlayable
            => playable.GetGraph().Connect(sourcePlayable, sourceOutputIndex, playable, inputIndex);

        public static void ConnectInput<U, V>(this U playable, int inputIndex, V sourcePlayable, int sourceOutputIndex, float weight) where U : struct, IPlayable where V : struct, IPlayable
        {
            ConnectInput(playable, inputIndex, sourcePlayable, sourceOutputIndex);
            SetInputWeight(playable, inputIndex, weight);
        }

        public static int AddInput<U, V>(this U playable, V sourcePlayable, int sourceOutputIndex, float weight = 0f) where U : struct, IPlayable where V : struct, IPlayable
        {
            int i = GetInputCount(playable);
            SetInputCount(playable, i + 1);
            ConnectInput(playable, i, sourcePlayable, sourceOutputIndex, weight);
            return i;
        }

        public static void DisconnectInput<U>(this U playable, int inputPort) where U : struct, IPlayable => playable.GetGraph().Disconnect(playable, inputPort);
    }

    public static class PlayableOutputExtensions
    {
        private static PlayableOutputNode N<U>(U o) where U : struct, IPlayableOutput => o.GetHandle().node;

        public static bool IsOutputNull<U>(this U output) where U : struct, IPlayableOutput => N(output) == null;
        public static bool IsOutputValid<U>(this U output) where U : struct, IPlayableOutput => output.GetHandle().IsValid();
        public static Object GetReferenceObject<U>(this U output) where U : struct, IPlayableOutput => N(output)?.target;
        public static void SetReferenceObject<U>(this U output, Object value) where U : struct, IPlayableOutput { var n = N(output); if (n != null) n.target = value; }
        public static Object GetUserData<U>(this U output) where U : struct, IPlayableOutput => null;
        public static void SetUserData<U>(this U output, Object value) where U : struct, IPlayableOutput { }
        public static Playable GetSourcePlayable<U>(this U output) where U : struct, IPlayableOutput { var n = N(output); return n?.source != null ? new Playable(new PlayableHandle(n.source)) : Playable.Null; }
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable => SetSourcePlayable(output, value, 0);
        public static void SetSourcePlayable<U, V>(this U output, V value, int port) where U : struct, IPlayableOutput where V : struct, IPlayable { var n = N(output); if (n != null) { n.source = value.GetHandle().node; n.sourcePort = port; } }
        public static int GetSourceOutputPort<U>(this U output) where U : struct, IPlayableOutput => N(output)?.sourcePort ?? 0;
        public static float GetWeight<U>(this U output) where U : struct, IPlayableOutput => N(output)?.weight ?? 0f;
        public static void SetWeight<U>(this U output, float value) where U : struct, IPlayableOutput { var n = N(output); if (n != null) n.weight = value; }
    }

    public abstract class PlayableAsset : ScriptableObject
    {
        public virtual double duration => 0;
        public abstract Playable CreatePlayable(PlayableGraph graph, GameObject owner);
    }

    public class PlayableDirector : Behaviour
    {
        public PlayableAsset playableAsset { get; set; }
        public PlayableGraph playableGraph { get; private set; }
        public double time { get; set; }
        public double duration => playableAsset != null ? playableAsset.duration : 0;
        public DirectorWrapMode extrapolationMode { get; set; }
        public DirectorUpdateMode timeUpdateMode { get; set; } = DirectorUpdateMode.GameTime;
        public bool playOnAwake { get; set; } = true;
        public PlayState state { get; private set; }
        public event Action<PlayableDirector> played;
        public event Action<PlayableDirector> paused;
        public event Action<PlayableDirector> stopped;
        public void Play() { state = PlayState.Playing; played?.Invoke(this); }
        public void Play(PlayableAsset asset) { playableAsset = asset; Play(); }
        public void Pause() { state = PlayState.Paused; paused?.Invoke(this); }
        public void Resume() => state = PlayState.Playing;
        public void Stop() { state = PlayState.Paused; time = 0; stopped?.Invoke(this); }
        public void Evaluate() { }
        public void RebuildGraph() { }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable : IPlayable
    {
        internal PlayableHandle handle;
        public PlayableHandle GetHandle() => handle;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            var h = graph.NewNode(0, clip);
            if (clip != null) h.node.duration = clip.length;
            return new AnimationClipPlayable { handle = h };
        }

        public AnimationClip GetAnimationClip() => handle.node?.payload as AnimationClip;
        public bool GetApplyFootIK() => false;
        public void SetApplyFootIK(bool value) { }
        public bool GetApplyPlayableIK() => false;
        public void SetApplyPlayableIK(bool value) { }

        public static implicit operator Playable(AnimationClipPlayable p) => new Playable(p.handle);
        public static explicit operator AnimationClipPlayable(Playable p) => new AnimationClipPlayable { handle = p.GetHandle() };
    }

    public struct AnimationMixerPlayable : IPlayable
    {
        internal PlayableHandle handle;
        public static AnimationMixerPlayable Null => default;
        public PlayableHandle GetHandle() => handle;
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0) => new AnimationMixerPlayable { handle = graph.NewNode(inputCount, null) };
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount, bool normalizeWeights) => Create(graph, inputCount);
        public static implicit operator Playable(AnimationMixerPlayable p) => new Playable(p.handle);
        public static explicit operator AnimationMixerPlayable(Playable p) => new AnimationMixerPlayable { handle = p.GetHandle() };
    }

    public struct AnimationLayerMixerPlayable : IPlayable
    {
        internal PlayableHandle handle;
        public static AnimationLayerMixerPlayable Null => default;
        public PlayableHandle GetHandle() => handle;
        public static AnimationLayerMixerPlayable Create(PlayableGraph graph, int inputCount = 0) => new AnimationLayerMixerPlayable { handle = graph.NewNode(inputCount, null) };
        public static AnimationLayerMixerPlayable Create(PlayableGraph graph, int inputCount, bool singleLayerOptimization) => Create(graph, inputCount);

        public bool IsLayerAdditive(uint layerIndex) => handle.node != null && handle.node.additive.TryGetValue((int)layerIndex, out var a) && a;
        public void SetLayerAdditive(uint layerIndex, bool value) { if (handle.node != null) handle.node.additive[(int)layerIndex] = value; }
        public void SetLayerMaskFromAvatarMask(uint layerIndex, AvatarMask mask) { if (handle.node != null) handle.node.masks[(int)layerIndex] = mask; }

        public static implicit operator Playable(AnimationLayerMixerPlayable p) => new Playable(p.handle);
        public static explicit operator AnimationLayerMixerPlayable(Playable p) => new AnimationLayerMixerPlayable { handle = p.GetHandle() };
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        internal PlayableOutputHandle handle;
        public static AnimationPlayableOutput Null => default;
        public PlayableOutputHandle GetHandle() => handle;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            var o = new AnimationPlayableOutput { handle = graph.NewOutput(name, target) };
            if (target != null) target.playableGraph = graph;
            return o;
        }

        public Animator GetTarget() => handle.node?.target as Animator;
        public void SetTarget(Animator value) { if (handle.node != null) handle.node.target = value; }
        public static implicit operator PlayableOutput(AnimationPlayableOutput o) => new PlayableOutput(o.handle);
        public static explicit operator AnimationPlayableOutput(PlayableOutput o) => new AnimationPlayableOutput { handle = o.GetHandle() };
    }

    public static class AnimationPlayableUtilities
    {
        public static AnimationClipPlayable PlayClip(Animator animator, AnimationClip clip, out PlayableGraph graph)
        {
            graph = PlayableGraph.Create();
            var p = AnimationClipPlayable.Create(graph, clip);
            var o = AnimationPlayableOutput.Create(graph, "AnimationClip", animator);
            o.SetSourcePlayable(p);
            graph.Play();
            return p;
        }

        public static void Play(Animator animator, Playable playable, PlayableGraph graph)
        {
            var o = AnimationPlayableOutput.Create(graph, "AnimationClip", animator);
            o.SetSourcePlayable(playable);
            graph.Play();
        }
    }
}

// Stand-in for UnityEngine.Playables and UnityEngine.Animations playables: a graph that keeps nodes, inputs, weights and times; Evaluate only advances time.
using System;
using System.Collections.Generic;
using UnityEngine.Animations;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }
    public enum PlayState { Paused = 0, Playing = 1, Delayed = 2 }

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
        /// <summary>
        /// Only sets a flag, so nothing here advances the graph each frame. In Unity, Play makes
        /// the graph update on its own according to its time update mode. Here node time moves only
        /// when Evaluate is called.
        /// </summary>
        public void Play() { if (IsValid()) data.playing = true; }
        public void Stop() { if (IsValid()) data.playing = false; }
        public void Destroy() { if (data != null) { data.valid = false; data.nodes.Clear(); data.outputs.Clear(); } }
        public void SetTimeUpdateMode(DirectorUpdateMode value) { if (data != null) data.mode = value; }

        /// <summary>
        /// Unity's Evaluate processes the graph and writes the result to its outputs. This stub
        /// only adds deltaTime times speed to the time of each node in the Playing state, so no
        /// animation reaches any target. For example, a node at time 1 with speed 2 reaches time
        /// 1.2 after Evaluate(0.1f).
        /// </summary>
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
            // Grows the destination's input list to reach the port and replaces whatever was
            // connected there. Unity does not create input ports when connecting and needs the
            // port to exist already.
            if (destinationInputPort >= d.inputs.Count) d.SetInputCount(destinationInputPort + 1);
            d.inputs[destinationInputPort] = s;
            if (!s.outputs.Contains(d)) s.outputs.Add(d);
            return true;
        }
    }

    public static class PlayableExtensions
    {
        private static PlayableNode N<U>(U p) where U : struct, IPlayable => p.GetHandle().node;
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().IsValid();
        public static void SetPlayState<U>(this U playable, PlayState value) where U : struct, IPlayable { var n = N(playable); if (n != null) n.state = value; }
        public static void Play<U>(this U playable) where U : struct, IPlayable => SetPlayState(playable, PlayState.Playing);
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable { var n = N(playable); if (n != null) n.time = value; }

        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable
        {
            var n = N(playable);
            if (n == null || inputIndex < 0) return;
            // An index past the input count adds inputs here, while Unity does not add inputs when
            // a weight is set.
            if (inputIndex >= n.inputs.Count) n.SetInputCount(inputIndex + 1);
            n.weights[inputIndex] = weight;
        }

        public static float GetInputWeight<U>(this U playable, int inputIndex) where U : struct, IPlayable
        {
            var n = N(playable);
            return n != null && inputIndex >= 0 && inputIndex < n.weights.Count ? n.weights[inputIndex] : 0f;
        }
    }

    public static class PlayableOutputExtensions
    {
        private static PlayableOutputNode N<U>(U o) where U : struct, IPlayableOutput => o.GetHandle().node;
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable => SetSourcePlayable(output, value, 0);
        public static void SetSourcePlayable<U, V>(this U output, V value, int port) where U : struct, IPlayableOutput where V : struct, IPlayable { var n = N(output); if (n != null) { n.source = value.GetHandle().node; n.sourcePort = port; } }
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

        public static implicit operator Playable(AnimationClipPlayable p) => new Playable(p.handle);
        public static explicit operator AnimationClipPlayable(Playable p) => new AnimationClipPlayable { handle = p.GetHandle() };
    }

    public struct AnimationMixerPlayable : IPlayable
    {
        internal PlayableHandle handle;
        public static AnimationMixerPlayable Null => default;
        public PlayableHandle GetHandle() => handle;
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0) => new AnimationMixerPlayable { handle = graph.NewNode(inputCount, null) };
        /// <summary>
        /// normalizeWeights is ignored, so weights stay exactly as set, unlike Unity, which can
        /// normalize them.
        /// </summary>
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
        public static implicit operator PlayableOutput(AnimationPlayableOutput o) => new PlayableOutput(o.handle);
        public static explicit operator AnimationPlayableOutput(PlayableOutput o) => new AnimationPlayableOutput { handle = o.GetHandle() };
    }
}

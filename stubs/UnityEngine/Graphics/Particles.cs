// Stand-in for UnityEngine.ParticleSystem and ParticleSystemRenderer: holds settings, emits, ages and moves plain particle records; draws nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Every ParticleSystem adds itself to a shared static list when constructed, and the first one
    /// hooks UpdateAll onto EngineLoop.onUpdate. Each update, UpdateAll drops dead systems and, for
    /// every system whose GameObject is live, playing and not paused, calls Advance with delta time
    /// scaled by simulation speed. Advance turns the rate-over-time, rate-over-distance and burst
    /// settings into SpawnOne calls, then ages, moves and removes particles, and runs the stop
    /// action once emission has ended and no particles remain. EnsureFresh runs before most
    /// operations and, when the instance id has changed, resets playback to the playOnAwake state.
    /// Play, Stop and Clear reach child systems through Family.
    /// </summary>
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemShapeType { Sphere = 0, SphereShell = 1, Hemisphere = 2, HemisphereShell = 3, Cone = 4, Box = 5, Mesh = 6, ConeShell = 7, ConeVolume = 8, ConeVolumeShell = 9, Circle = 10, CircleEdge = 11, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }
    public enum ParticleSystemAnimationMode { Grid = 0, Sprites = 1 }
    public enum ParticleSystemAnimationType { WholeSheet = 0, SingleRow = 1 }
    public enum ParticleSystemAnimationRowMode { Custom = 0, Random = 1, MeshIndex = 2 }
    public enum ParticleSystemTrailMode { PerParticle = 0, Ribbon = 1 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin;
            public float constantMax;
            public AnimationCurve curveMin;
            public AnimationCurve curveMax;
            public float curveMultiplier;

            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = 0f; constantMax = constant; curveMin = null; curveMax = null; curveMultiplier = 0f; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMin = null; curveMax = null; curveMultiplier = 0f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { mode = ParticleSystemCurveMode.Curve; constantMin = 0f; constantMax = 0f; curveMin = null; curveMax = curve; curveMultiplier = multiplier; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) { mode = ParticleSystemCurveMode.TwoCurves; constantMin = 0f; constantMax = 0f; curveMin = min; curveMax = max; curveMultiplier = multiplier; }

            public float constant { get => constantMax; set => constantMax = value; }
            public float Evaluate(float time) => Evaluate(time, 1f);

            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return constantMax;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return (curveMax?.Evaluate(time) ?? 0f) * curveMultiplier;
                    default: return Mathf.Lerp(curveMin?.Evaluate(time) ?? 0f, curveMax?.Evaluate(time) ?? 0f, lerpFactor) * curveMultiplier;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Gradient gradientMin;
            public Gradient gradientMax;
            public Color colorMin;
            public Color colorMax;

            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; gradientMin = null; gradientMax = null; colorMin = Color.black; colorMax = color; }
            public MinMaxGradient(Gradient gradient) { mode = ParticleSystemGradientMode.Gradient; gradientMin = null; gradientMax = gradient; colorMin = Color.black; colorMax = Color.black; }
            public MinMaxGradient(Color min, Color max) { mode = ParticleSystemGradientMode.TwoColors; gradientMin = null; gradientMax = null; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient min, Gradient max) { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; colorMin = Color.black; colorMax = Color.black; }

            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }

            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Color: return colorMax;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient: return gradientMax?.Evaluate(time) ?? Color.white;
                    case ParticleSystemGradientMode.RandomColor: return gradientMax?.Evaluate(lerpFactor) ?? Color.white;
                    default: return Color.Lerp(gradientMin?.Evaluate(time) ?? Color.white, gradientMax?.Evaluate(time) ?? Color.white, lerpFactor);
                }
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public int cycleCount;
            public float repeatInterval;
            public float probability;

            public Burst(float _time, short _count) : this(_time, new MinMaxCurve(_count), 1, 0.01f) { }
            public Burst(float _time, short _minCount, short _maxCount) : this(_time, new MinMaxCurve(_minCount, _maxCount), 1, 0.01f) { }
            public Burst(float _time, short _minCount, short _maxCount, int _cycleCount, float _repeatInterval) : this(_time, new MinMaxCurve(_minCount, _maxCount), _cycleCount, _repeatInterval) { }
            public Burst(float _time, MinMaxCurve _count) : this(_time, _count, 1, 0.01f) { }

            public Burst(float _time, MinMaxCurve _count, int _cycleCount, float _repeatInterval)
            {
                time = _time;
                count = _count;
                cycleCount = _cycleCount;
                repeatInterval = _repeatInterval;
                probability = 1f;
            }
        }

        public struct Particle
        {
            public Vector3 position;
            public Vector3 velocity;
            public Vector3 animatedVelocity;
            public float remainingLifetime;
            public float startLifetime;
            public Color32 startColor;
            public uint randomSeed;
            public Vector3 axisOfRotation;
            public Vector3 startSize3D;
            public Vector3 rotation3D;
            public Vector3 angularVelocity3D;
            public float startSize { get => startSize3D.x; set => startSize3D = new Vector3(value, value, value); }
            public float rotation { get => rotation3D.z; set => rotation3D = new Vector3(0f, 0f, value); }
            public float angularVelocity { get => angularVelocity3D.z; set => angularVelocity3D = new Vector3(0f, 0f, value); }
            [Obsolete] public float size { get => startSize; set => startSize = value; }

            private float Age01 => startLifetime > 0f ? 1f - remainingLifetime / startLifetime : 1f;

            public float GetCurrentSize(ParticleSystem system)
            {
                float s = startSize;
                // Only the size-over-lifetime curve is applied, evaluated with a fixed lerp factor
                // of 1 rather than the particle's random seed, so a two-constant or two-curve size
                // always gives its maximum. Unity picks a per-particle value between the two and
                // also counts other size modules.
                if (system != null && system.sizeLifeD.enabled) s *= system.sizeLifeD.size.Evaluate(Age01);
                return s;
            }
        }

        public struct EmitParams
        {
            internal Particle p;
            internal bool hasPosition, hasVelocity, hasLifetime, hasSize, hasSize3D, hasColor, hasRotation, hasRotation3D, hasAngular, hasAngular3D, hasSeed, hasAxis;

            public Vector3 position { get => p.position; set { p.position = value; hasPosition = true; } }
            public bool applyShapeToPosition { get; set; }
            public Vector3 velocity { get => p.velocity; set { p.velocity = value; hasVelocity = true; } }
            public float startLifetime { get => p.startLifetime; set { p.startLifetime = value; hasLifetime = true; } }
            public float startSize { get => p.startSize; set { p.startSize = value; hasSize = true; } }
            public float rotation { get => p.rotation; set { p.rotation = value; hasRotation = true; } }
            public Color32 startColor { get => p.startColor; set { p.startColor = value; hasColor = true; } }
        }

        public partial struct EmissionModule
        {
            public void SetBursts(Burst[] bursts) => SetBursts(bursts, bursts.Length);

            public void SetBursts(Burst[] bursts, int size)
            {
                ps.bursts.Clear();
                for (int i = 0; i < size && i < bursts.Length; i++) ps.bursts.Add(bursts[i]);
            }
        }

        public partial struct MainModule
        {
        }

        public partial struct ShapeModule
        {
            public Vector3 box { get => scale; set => scale = value; }
        }

        public partial struct TextureSheetAnimationModule
        {
        }

        internal List<Burst> bursts = new List<Burst>();
        internal List<Particle> particles = new List<Particle>();
        internal bool playing;
        internal bool emittingFlag;
        internal bool paused;
        internal float playTime;
        internal float emitAccumulator;
        internal float distanceAccumulator;
        internal Vector3 lastPosition;
        internal int seenId;
        internal int burstFired;

        private static readonly List<ParticleSystem> all = new List<ParticleSystem>();
        private static bool hooked;
        /// <summary>
        /// All systems share one generator with a fixed seed, so runs repeat the same values. Unity
        /// seeds each system randomly unless its automatic random seed is turned off. Shape
        /// directions come from UnityEngine.Random, which this generator does not seed.
        /// </summary>
        private static readonly System.Random rng = new System.Random(12345);

        public ParticleSystem()
        {
            playing = true;
            emittingFlag = true;
            seenId = GetInstanceID();
            all.Add(this);
            if (!hooked)
            {
                hooked = true;
                EngineLoop.onUpdate += UpdateAll;
            }
        }
        public int particleCount => particles.Count;
        public float time { get => playTime; set => playTime = value; }
        [Obsolete] public float duration => mainD.duration;

        private void EnsureFresh()
        {
            if (seenId == GetInstanceID()) return;
            seenId = GetInstanceID();
            lastPosition = transform != null ? transform.position : Vector3.zero;
            {
                particles.Clear();
                playTime = 0f;
                emitAccumulator = 0f;
                burstFired = 0;
                playing = mainD.playOnAwake;
                emittingFlag = playing;
                paused = false;
            }
        }

        private IEnumerable<ParticleSystem> Family(bool withChildren)
        {
            if (!withChildren || gameObject == null)
            {
                yield return this;
                yield break;
            }
            foreach (var p in gameObject.GetComponentsInChildren<ParticleSystem>(true)) yield return p;
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (var p in Family(withChildren)) p.PlaySelf();
        }

        private void PlaySelf()
        {
            EnsureFresh();
            if (paused)
            {
                paused = false;
                return;
            }
            if (!playing)
            {
                playTime = 0f;
                burstFired = 0;
                emitAccumulator = 0f;
            }
            playing = true;
            emittingFlag = true;
            lastPosition = transform != null ? transform.position : Vector3.zero;
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var p in Family(withChildren))
            {
                p.EnsureFresh();
                p.emittingFlag = false;
                p.paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    p.particles.Clear();
                    p.playing = false;
                }
                else if (p.particles.Count == 0)
                {
                    p.playing = false;
                }
            }
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
            foreach (var p in Family(withChildren)) p.particles.Clear();
        }

        public void Emit(int count)
        {
            EnsureFresh();
            for (int i = 0; i < count; i++) SpawnOne(null);
        }

        public void Emit(EmitParams emitParams, int count)
        {
            EnsureFresh();
            for (int i = 0; i < count; i++) SpawnOne(emitParams);
        }

        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length, 0);

        public int GetParticles(Particle[] dest, int size, int offset)
        {
            int n = Math.Max(0, Math.Min(Math.Min(size, dest.Length), particles.Count - offset));
            for (int i = 0; i < n; i++) dest[i] = particles[offset + i];
            return n;
        }
        public void SetParticles(Particle[] src, int size) => SetParticles(src, size, 0);

        public void SetParticles(Particle[] src, int size, int offset)
        {
            int n = Math.Min(size, src.Length);
            if (offset == 0 && particles.Count > n) particles.RemoveRange(n, particles.Count - n);
            while (particles.Count < offset + n) particles.Add(default);
            for (int i = 0; i < n; i++) particles[offset + i] = src[i];
            particles.RemoveAll(p => p.remainingLifetime <= 0f);
        }

        private float Rand() => (float)rng.NextDouble();

        private void SpawnOne(EmitParams? ep)
        {
            if (particles.Count >= Math.Max(0, mainD.maxParticles)) return;
            float t = mainD.duration > 0f ? (playTime % mainD.duration) / mainD.duration : 0f;
            var p = new Particle();
            p.randomSeed = (uint)rng.Next();
            p.startLifetime = mainD.startLifetime.Evaluate(t, Rand()) * mainD.startLifetimeMultiplier;
            p.startSize = mainD.startSize.Evaluate(t, Rand());
            p.startColor = mainD.startColor.Evaluate(t, Rand());
            p.rotation = mainD.startRotation.Evaluate(t, Rand()) * Mathf.Rad2Deg;
            Vector3 dir = Vector3.forward;
            Vector3 pos = Vector3.zero;
            if (shapeD.enabled)
            {
                switch (shapeD.shapeType)
                {
                    case ParticleSystemShapeType.Sphere:
                    case ParticleSystemShapeType.SphereShell:
                        dir = Random.onUnitSphere;
                        pos = dir * shapeD.radius * (shapeD.shapeType == ParticleSystemShapeType.SphereShell ? 1f : Rand());
                        break;
                    case ParticleSystemShapeType.Hemisphere:
                    case ParticleSystemShapeType.HemisphereShell:
                        dir = Random.onUnitSphere;
                        if (dir.z < 0f) dir.z = -dir.z;
                        // The shell variant is also scaled by a random factor here, so it fills
                        // the hemisphere instead of placing particles on its surface as Unity
                        // does.
                        pos = dir * shapeD.radius * Rand();
                        break;
                    case ParticleSystemShapeType.Circle:
                    case ParticleSystemShapeType.CircleEdge:
                        Vector2 c = Random.insideUnitCircle.normalized;
                        dir = new Vector3(c.x, c.y, 0f);
                        pos = dir * shapeD.radius * (shapeD.shapeType == ParticleSystemShapeType.CircleEdge ? 1f : Rand());
                        break;
                    case ParticleSystemShapeType.Box:
                        pos = new Vector3(Rand() - 0.5f, Rand() - 0.5f, Rand() - 0.5f);
                        pos = Vector3.Scale(pos, shapeD.scale);
                        break;
                    // Every shape type not handled above, such as Cone, Mesh, Donut, Rectangle or
                    // the edge types, falls back to a cone emitting from a disc of the shape
                    // radius. Unity gives each type its own geometry.
                    default:
                        Vector2 d = Random.insideUnitCircle * shapeD.radius;
                        pos = new Vector3(d.x, d.y, 0f);
                        float spread = (float)Math.Tan(shapeD.angle * Mathf.Deg2Rad);
                        dir = new Vector3(d.x * spread / Math.Max(shapeD.radius, 1e-4f), d.y * spread / Math.Max(shapeD.radius, 1e-4f), 1f).normalized;
                        break;
                }
                Quaternion sr = Quaternion.Euler(shapeD.rotation);
                pos = sr * pos + shapeD.position;
                dir = sr * dir;
            }
            Vector3 vel = dir * mainD.startSpeed.Evaluate(t, Rand()) * mainD.startSpeedMultiplier;
            if (mainD.simulationSpace == ParticleSystemSimulationSpace.World && transform != null)
            {
                pos = transform.TransformPoint(pos);
                vel = transform.rotation * vel;
            }
            p.position = pos;
            p.velocity = vel;
            if (ep.HasValue)
            {
                var e = ep.Value;
                if (e.hasPosition) p.position = e.applyShapeToPosition ? p.position + e.p.position : e.p.position;
                if (e.hasVelocity) p.velocity = e.p.velocity;
                if (e.hasLifetime) p.startLifetime = e.p.startLifetime;
                if (e.hasSize) p.startSize = e.p.startSize;
                if (e.hasSize3D) p.startSize3D = e.p.startSize3D;
                if (e.hasColor) p.startColor = e.p.startColor;
                if (e.hasRotation) p.rotation = e.p.rotation;
                if (e.hasRotation3D) p.rotation3D = e.p.rotation3D;
                if (e.hasAngular) p.angularVelocity = e.p.angularVelocity;
                if (e.hasAngular3D) p.angularVelocity3D = e.p.angularVelocity3D;
                if (e.hasSeed) p.randomSeed = e.p.randomSeed;
                if (e.hasAxis) p.axisOfRotation = e.p.axisOfRotation;
            }
            p.remainingLifetime = p.startLifetime;
            particles.Add(p);
        }

        private static void UpdateAll()
        {
            all.RemoveAll(p => IsNull(p));
            float dt = Time.deltaTime;
            foreach (var p in all.ToArray())
            {
                if (IsNull(p) || p.gameObject == null || !p.gameObject.Live) continue;
                p.EnsureFresh();
                if (!p.playing || p.paused) continue;
                p.Advance(dt * p.mainD.simulationSpeed);
            }
        }

        internal void Advance(float dt)
        {
            if (dt <= 0f) return;
            float prevTime = playTime;
            playTime += dt;
            float duration = Math.Max(1e-4f, mainD.duration);
            // Only the constant part of start delay is read. A two-constant delay therefore always
            // waits its maximum, and a curve delay waits 0, whereas Unity picks a delay between
            // the two values.
            if (emittingFlag && emissionD.enabled && playTime >= mainD.startDelay.constant)
            {
                if (!mainD.loop && prevTime >= duration)
                {
                    emittingFlag = false;
                }
                else
                {
                    float t = (playTime % duration) / duration;
                    emitAccumulator += emissionD.rateOverTime.Evaluate(t, Rand()) * emissionD.rateOverTimeMultiplier * dt;
                    if (transform != null)
                    {
                        Vector3 pos = transform.position;
                        distanceAccumulator += (pos - lastPosition).magnitude * emissionD.rateOverDistance.Evaluate(t, Rand()) * emissionD.rateOverDistanceMultiplier;
                        lastPosition = pos;
                    }
                    int n = (int)emitAccumulator;
                    emitAccumulator -= n;
                    int m = (int)distanceAccumulator;
                    distanceAccumulator -= m;
                    for (int i = 0; i < n + m; i++) SpawnOne(null);
                    float cycleStart = mainD.loop ? (float)Math.Floor(prevTime / duration) * duration : 0f;
                    float localPrev = prevTime - cycleStart, localNow = playTime - cycleStart;
                    foreach (var b in bursts)
                    {
                        // A cycle count of 0 fires once here, but in Unity it repeats the burst
                        // without end.
                        int cycles = Math.Max(1, b.cycleCount);
                        for (int c = 0; c < cycles; c++)
                        {
                            float bt = b.time + c * b.repeatInterval;
                            if (bt >= localPrev && bt < localNow && Rand() <= b.probability)
                            {
                                int count = (int)Math.Round(b.count.Evaluate(0f, Rand()));
                                for (int i = 0; i < count; i++) SpawnOne(null);
                            }
                        }
                    }
                    if (!mainD.loop && playTime >= duration) emittingFlag = false;
                }
            }
            // The gravity modifier is evaluated once per step at time 0 with a lerp factor of 0.5.
            // A two-constant range from 0 to 2 therefore gives every particle 1, where Unity draws
            // a random value for each particle.
            Vector3 gravity = Physics.gravity * mainD.gravityModifier.Evaluate(0f, 0.5f) * mainD.gravityModifierMultiplier;
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                var p = particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f)
                {
                    particles.RemoveAt(i);
                    continue;
                }
                p.velocity += gravity * dt;
                if (limitD.enabled && limitD.dampen > 0f)
                {
                    // The speed limit is read at time 0 of its curve for every particle, not over
                    // the particle's lifetime as in Unity, and its random range is ignored.
                    float lim = limitD.limit.Evaluate(0f) * limitD.limitMultiplier;
                    float sp = p.velocity.magnitude;
                    if (sp > lim) p.velocity = p.velocity * Mathf.Lerp(sp, lim, limitD.dampen) / sp;
                }
                Vector3 extra = Vector3.zero;
                if (velocityD.enabled)
                {
                    float a = p.startLifetime > 0f ? 1f - p.remainingLifetime / p.startLifetime : 0f;
                    extra = new Vector3(velocityD.x.Evaluate(a) * velocityD.xMultiplier, velocityD.y.Evaluate(a) * velocityD.yMultiplier, velocityD.z.Evaluate(a) * velocityD.zMultiplier);
                }
                p.animatedVelocity = extra;
                p.position += (p.velocity + extra) * dt;
                p.rotation3D += p.angularVelocity3D * dt;
                particles[i] = p;
            }
            if (!emittingFlag && particles.Count == 0 && playing)
            {
                playing = false;
                switch (mainD.stopAction)
                {
                    case ParticleSystemStopAction.Destroy:
                        if (gameObject != null) Destroy(gameObject);
                        break;
                    case ParticleSystemStopAction.Disable:
                        if (gameObject != null) gameObject.SetActive(false);
                        break;
                    case ParticleSystemStopAction.Callback:
                        gameObject?.SendMessage("OnParticleSystemStopped", SendMessageOptions.DontRequireReceiver);
                        break;
                }
            }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        private readonly List<Mesh> meshes = new List<Mesh>();

        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float normalDirection { get; set; } = 1f;
        public float maxParticleSize { get; set; } = 0.5f;
        public bool allowRoll { get; set; } = true;
        public bool enableGPUInstancing { get; set; } = true;
        public bool applyActiveColorSpace { get; set; } = true;

        public Mesh mesh
        {
            set
            {
                meshes.Clear();
                if (value != null) meshes.Add(value);
            }
        }
    }
}

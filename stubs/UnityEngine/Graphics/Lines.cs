// Stand-in for UnityEngine's LineRenderer and TrailRenderer: hold positions, widths and colours; trails record their path while emitting.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Line and trail renderers share a width curve, a width multiplier and a colour gradient, all
    /// copied on get and set. Lines hold a resizable point array. Trails sample the transform on
    /// each engine update and drop points older than time.
    /// </summary>
    public enum LineAlignment { View = 0, Local = 1, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3, Static = 4 }

    // The width and colour settings that line and trail renderers share.
    public abstract class LineRendererBase : Renderer
    {
        internal AnimationCurve widthCurveValue = AnimationCurve.Constant(0f, 1f, 1f);
        internal Gradient gradientValue = new Gradient();
        internal float widthMul = 1f;

        public float widthMultiplier { get => widthMul; set => widthMul = value; }
        public AnimationCurve widthCurve { get => new AnimationCurve(widthCurveValue.keys); set => widthCurveValue = value == null ? AnimationCurve.Constant(0f, 1f, 1f) : new AnimationCurve(value.keys); }

        /// <summary>
        /// This property can only be set here, while Unity's startWidth and endWidth can also be
        /// read.
        /// </summary>
        public float startWidth
        {
            set => SetWidthKey(true, value);
        }

        public float endWidth
        {
            set => SetWidthKey(false, value);
        }

        private void SetWidthKey(bool start, float value)
        {
            float mul = widthMul == 0f ? 1f : widthMul;
            float s = start ? value / mul : (widthCurveValue.length > 0 ? widthCurveValue[0].value : 1f);
            float e = start ? (widthCurveValue.length > 0 ? widthCurveValue[widthCurveValue.length - 1].value : 1f) : value / mul;
            if (widthMul == 0f) { widthMul = 1f; }
            widthCurveValue = AnimationCurve.Linear(0f, s, 1f, e);
        }

        public Gradient colorGradient
        {
            get { var g = new Gradient { mode = gradientValue.mode }; g.SetKeys(gradientValue.colorKeys, gradientValue.alphaKeys); return g; }
            set { gradientValue = new Gradient { mode = value?.mode ?? GradientMode.Blend }; if (value != null) gradientValue.SetKeys(value.colorKeys, value.alphaKeys); }
        }

        /// <summary>
        /// This property can only be set here, while Unity's startColor and endColor can also be
        /// read.
        /// </summary>
        public Color startColor
        {
            set => SetColorKey(true, value);
        }

        public Color endColor
        {
            set => SetColorKey(false, value);
        }

        private void SetColorKey(bool start, Color value)
        {
            Color s = start ? value : gradientValue.Evaluate(0f);
            Color e = start ? gradientValue.Evaluate(1f) : value;
            var g = new Gradient { mode = gradientValue.mode };
            g.SetKeys(new[] { new GradientColorKey(s, 0f), new GradientColorKey(e, 1f) }, new[] { new GradientAlphaKey(s.a, 0f), new GradientAlphaKey(e.a, 1f) });
            gradientValue = g;
        }
    }

    public class LineRenderer : LineRendererBase
    {
        internal Vector3[] points = { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public int positionCount
        {
            get => points.Length;
            set
            {
                int n = Math.Max(0, value);
                if (n == points.Length) return;
                var np = new Vector3[n];
                Array.Copy(points, np, Math.Min(n, points.Length));
                points = np;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= points.Length) throw new ArgumentOutOfRangeException(nameof(index));
            points[index] = position;
        }

        public Vector3 GetPosition(int index) => index >= 0 && index < points.Length ? points[index] : Vector3.zero;

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public Vector2 textureScale { get; set; } = Vector2.one;
    }

    public class TrailRenderer : LineRendererBase
    {
        internal readonly List<Vector3> trail = new List<Vector3>();
        internal readonly List<float> trailTimes = new List<float>();
        private static readonly List<TrailRenderer> live = new List<TrailRenderer>();
        private static bool hooked;

        public TrailRenderer()
        {
            live.Add(this);
            if (!hooked)
            {
                hooked = true;
                EngineLoop.onUpdate += UpdateAll;
            }
        }

        private static void UpdateAll()
        {
            live.RemoveAll(t => IsNull(t));
            foreach (var t in live.ToArray()) t.Tick();
        }

        private void Tick()
        {
            if (gameObject == null || !gameObject.Live || !enabled) return;
            float now = Time.time;
            while (trailTimes.Count > 0 && now - trailTimes[0] > time)
            {
                trail.RemoveAt(0);
                trailTimes.RemoveAt(0);
            }
            if (!emitting) return;
            Vector3 p = transform.position;
            if (trail.Count == 0 || (trail[trail.Count - 1] - p).magnitude >= minVertexDistance)
            {
                trail.Add(p);
                trailTimes.Add(now);
            }
        }

        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        public float minVertexDistance { get; set; } = 0.1f;
        public LineTextureMode textureMode { get; set; }
        public Vector2 textureScale { get; set; } = Vector2.one;

    }
}

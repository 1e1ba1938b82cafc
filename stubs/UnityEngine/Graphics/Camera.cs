// Stand-in for UnityEngine's Camera and Light: plain holders; cameras do real point projection maths and "render" a blank frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Cameras add themselves to a static list when built. main returns the first enabled, live
    /// camera tagged MainCamera. Render wraps a fake draw in the static callbacks and sets current
    /// while it runs.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightmapBakeType { Realtime = 4, Baked = 2, Mixed = 1 }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        private static readonly List<Camera> cameras = new List<Camera>();

        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        public Camera()
        {
            cameras.Add(this);
        }

        private static bool Live(Camera c) => !IsNull(c) && c.enabled && c.gameObject != null && c.gameObject.Live;

        private static List<Camera> Cameras()
        {
            cameras.RemoveAll(c => IsNull(c));
            return cameras;
        }

        public static Camera main => Cameras().FirstOrDefault(c => Live(c) && c.gameObject.tag == "MainCamera");
        public static Camera current { get; private set; }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        /// <summary>
        /// This is always Forward for UsePlayerSettings here, whereas Unity resolves that setting
        /// from the project's graphics settings.
        /// </summary>
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;
        public DepthTextureMode depthTextureMode { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public float stereoSeparation { get; set; } = 0.022f;
        public float[] layerCullDistances { get; set; } = new float[32];
        public int renderedCount { get; private set; }

        private readonly List<(CameraEvent, CommandBuffer)> buffers = new List<(CameraEvent, CommandBuffer)>();

        /// <summary>
        /// Unity draws the scene, but here Render only fills targetTexture with one colour, then
        /// counts the call. That colour is backgroundColor under SolidColor and black for any other
        /// clear flag. Without a target texture nothing is written.
        /// </summary>
        public void Render()
        {
            current = this;
            onPreCull?.Invoke(this);
            onPreRender?.Invoke(this);
            var rt = targetTexture;
            if (rt != null)
            {
                Color bg = clearFlags == CameraClearFlags.SolidColor ? backgroundColor : Color.black;
                var c = new Color[rt.width * rt.height];
                for (int i = 0; i < c.Length; i++) c[i] = bg;
                rt.contents = c;
            }
            renderedCount++;
            onPostRender?.Invoke(this);
            current = null;
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public int cullingMask { get; set; } = -1;
        public LightmapBakeType lightmapBakeType { get; set; } = LightmapBakeType.Realtime;
        public float cookieSize { get; set; } = 10f;
        public float colorTemperature { get; set; } = 6570f;
        public int renderingLayerMask { get; set; } = 1;
        public Vector2 areaSize { get; set; } = Vector2.one;
    }
}

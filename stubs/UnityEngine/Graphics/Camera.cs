// Stand-in for UnityEngine's Camera and Light: plain holders; cameras do real point projection maths and "render" a blank frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }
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
        public static Camera[] allCameras => Cameras().Where(Live).ToArray();
        public static int allCamerasCount => Cameras().Count(Live);
        public static int GetAllCameras(Camera[] cams)
        {
            var live = allCameras;
            int n = Math.Min(live.Length, cams.Length);
            Array.Copy(live, cams, n);
            return n;
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }
        public int targetDisplay { get; set; }
        public float depth { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;
        public DepthTextureMode depthTextureMode { get; set; }
        public OpaqueSortMode opaqueSortMode { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public float stereoSeparation { get; set; } = 0.022f;
        public bool stereoEnabled => false;
        public float[] layerCullDistances { get; set; } = new float[32];
        public bool layerCullSpherical { get; set; }
        public Matrix4x4 projectionMatrix { get; set; }
        public Matrix4x4 worldToCameraMatrix { get; set; }
        public Matrix4x4 cameraToWorldMatrix => transform.localToWorldMatrix * Matrix4x4.Scale(new Vector3(1f, 1f, -1f));
        public int renderedCount { get; private set; }

        private float? aspectOverride;
        public float aspect { get => aspectOverride ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => aspectOverride = value; }
        public void ResetAspect() => aspectOverride = null;
        public void ResetProjectionMatrix() { }
        public void ResetWorldToCameraMatrix() { }
        public void ResetReplacementShader() { }
        public void SetReplacementShader(Shader shader, string replacementTag) { }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Math.Max(1, (int)(Screen.width * rect.width));
        public int pixelHeight => targetTexture != null ? targetTexture.height : Math.Max(1, (int)(Screen.height * rect.height));
        public int scaledPixelWidth => pixelWidth;
        public int scaledPixelHeight => pixelHeight;
        public Rect pixelRect { get => new Rect(0f, 0f, pixelWidth, pixelHeight); set { } }
        public float velocity => 0f;

        private readonly List<(CameraEvent, CommandBuffer)> buffers = new List<(CameraEvent, CommandBuffer)>();
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.Add((evt, buffer));
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.Remove((evt, buffer));
        public void RemoveCommandBuffers(CameraEvent evt) => buffers.RemoveAll(b => b.Item1 == evt);
        public void RemoveAllCommandBuffers() => buffers.Clear();
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => buffers.Where(b => b.Item1 == evt).Select(b => b.Item2).ToArray();
        public int commandBufferCount => buffers.Count;

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            cullingMask = other.cullingMask; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture; depth = other.depth; orthographic = other.orthographic;
            orthographicSize = other.orthographicSize; allowHDR = other.allowHDR; allowMSAA = other.allowMSAA;
            renderingPath = other.renderingPath; depthTextureMode = other.depthTextureMode; rect = other.rect;
            aspectOverride = other.aspectOverride;
            if (transform != null && other.transform != null)
            {
                transform.position = other.transform.position;
                transform.rotation = other.transform.rotation;
            }
        }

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

        public void RenderWithShader(Shader shader, string replacementTag) => Render();
        public bool RenderToCubemap(Cubemap cubemap) => true;

        private Vector3 ToLocal(Vector3 world)
        {
            var t = transform;
            return Quaternion.Inverse(t.rotation) * (world - t.position);
        }

        private Vector3 FromLocal(Vector3 local)
        {
            var t = transform;
            return t.position + t.rotation * local;
        }

        private float TanHalf => (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 l = ToLocal(position);
            float hx, hy;
            if (orthographic)
            {
                hy = orthographicSize;
                hx = hy * aspect;
                return new Vector3(l.x / hx * 0.5f + 0.5f, l.y / hy * 0.5f + 0.5f, l.z);
            }
            float z = Math.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
            hy = z * TanHalf;
            hx = hy * aspect;
            return new Vector3(l.x / hx * 0.5f + 0.5f, l.y / hy * 0.5f + 0.5f, l.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float z = position.z;
            float hy = orthographic ? orthographicSize : z * TanHalf;
            float hx = hy * aspect;
            return FromLocal(new Vector3((position.x * 2f - 1f) * hx, (position.y * 2f - 1f) * hy, z));
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));
        public Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);
        public Vector3 ViewportToScreenPoint(Vector3 position) => new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z);

        public Ray ViewportPointToRay(Vector3 pos)
        {
            if (orthographic)
            {
                Vector3 o = ViewportToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
                return new Ray(o, transform.forward);
            }
            Vector3 near = ViewportToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            return new Ray(near, near - transform.position);
        }

        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(ScreenToViewportPoint(pos));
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
        public LightRenderMode renderMode { get; set; }
        public LightmapBakeType lightmapBakeType { get; set; } = LightmapBakeType.Realtime;
        public Texture cookie { get; set; }
        public float cookieSize { get; set; } = 10f;
        public Flare flare { get; set; }
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public int renderingLayerMask { get; set; } = 1;
        public Vector2 areaSize { get; set; } = Vector2.one;
    }

    public sealed class Flare : Object
    {
    }
}

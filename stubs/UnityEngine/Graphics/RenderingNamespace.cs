// Stand-in for UnityEngine.Rendering: the enums, settings and command buffer the mod names; no GPU work.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum BlendOp { Add = 0, Subtract = 1, ReverseSubtract = 2, Min = 3, Max = 4 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    [Flags] public enum ColorWriteMask { Alpha = 1, Blue = 2, Green = 4, Red = 8, All = 15 }
    public enum StencilOp { Keep = 0, Zero = 1, Replace = 2, IncrementSaturate = 3, DecrementSaturate = 4, Invert = 5, IncrementWrap = 6, DecrementWrap = 7 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum OpaqueSortMode { Default = 0, FrontToBack = 1, NoDistanceSort = 2 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum DefaultReflectionMode { Skybox = 0, Custom = 1 }
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
    public enum CameraEvent { BeforeDepthTexture, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer, BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque, BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha, BeforeImageEffects, AfterImageEffects, AfterEverything, BeforeReflections, AfterReflections, BeforeHaloAndLensFlares, AfterHaloAndLensFlares }
    public enum BuiltinRenderTextureType { None = 0, CurrentActive = 1, CameraTarget = 2, Depth = 3, DepthNormals = 4, ResolvedDepth = 5, GBuffer0 = 10, GBuffer1 = 11, GBuffer2 = 12, GBuffer3 = 13, Reflections = 14, MotionVectors = 15 }
    public enum GraphicsDeviceType { OpenGL2 = 0, Direct3D9 = 1, Direct3D11 = 2, PlayStation3 = 3, Null = 4, Xbox360 = 6, OpenGLES2 = 8, OpenGLES3 = 11, PlayStationVita = 12, PlayStation4 = 13, XboxOne = 14, PlayStationMobile = 15, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, N3DS = 19, Vulkan = 21, Switch = 22, XboxOneD3D12 = 23 }
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4 }

    public struct RenderTargetIdentifier
    {
        public int nameID;
        public Texture texture;
        public BuiltinRenderTextureType type;
        public RenderTargetIdentifier(int nameID) { this.nameID = nameID; texture = null; type = BuiltinRenderTextureType.None; }
        public RenderTargetIdentifier(string name) : this(Shader.PropertyToID(name)) { }
        public RenderTargetIdentifier(Texture tex) { nameID = 0; texture = tex; type = BuiltinRenderTextureType.None; }
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { nameID = 0; texture = null; this.type = type; }
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(string name) => new RenderTargetIdentifier(name);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
    }

    public class CommandBuffer : IDisposable
    {
        public string name { get; set; } = "";
        public readonly List<string> commands = new List<string>();
        public int sizeInBytes => commands.Count;
        public void Clear() => commands.Clear();
        public void Release() => commands.Clear();
        public void Dispose() => commands.Clear();
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => commands.Add("Blit");
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) => commands.Add("Blit");
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) => commands.Add("Blit");
        public void Blit(Texture source, RenderTargetIdentifier dest) => commands.Add("Blit");
        public void Blit(Texture source, RenderTargetIdentifier dest, Material mat) => commands.Add("Blit");
        public void SetRenderTarget(RenderTargetIdentifier rt) => commands.Add("SetRenderTarget");
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => commands.Add("ClearRenderTarget");
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) => commands.Add("DrawMesh");
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex) => commands.Add("DrawMesh");
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) => commands.Add("DrawMesh");
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties) => commands.Add("DrawMesh");
        public void DrawRenderer(Renderer renderer, Material material) => commands.Add("DrawRenderer");
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex) => commands.Add("DrawRenderer");
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) => commands.Add("DrawRenderer");
        public void GetTemporaryRT(int nameID, int width, int height) => commands.Add("GetTemporaryRT");
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer) => commands.Add("GetTemporaryRT");
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter) => commands.Add("GetTemporaryRT");
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) => commands.Add("GetTemporaryRT");
        public void ReleaseTemporaryRT(int nameID) => commands.Add("ReleaseTemporaryRT");
        public void SetGlobalFloat(string name, float value) => commands.Add("SetGlobalFloat");
        public void SetGlobalFloat(int id, float value) => commands.Add("SetGlobalFloat");
        public void SetGlobalColor(string name, Color value) => commands.Add("SetGlobalColor");
        public void SetGlobalVector(string name, Vector4 value) => commands.Add("SetGlobalVector");
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) => commands.Add("SetGlobalTexture");
        public void SetGlobalTexture(int id, RenderTargetIdentifier value) => commands.Add("SetGlobalTexture");
    }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset renderPipelineAsset { get; set; }
        public static RenderPipelineAsset currentRenderPipeline => renderPipelineAsset;
        public static bool useScriptableRenderPipelineBatching { get; set; }
        public static bool lightsUseLinearIntensity { get; set; }
    }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public abstract class RenderPipeline
    {
    }

    public class SortingGroup : Behaviour
    {
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
    }
}

// Stand-in for UnityEngine's canvas types (Canvas, CanvasGroup, CanvasRenderer), fonts and text enums: plain holders, nothing drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    [Flags]
    public enum AdditionalCanvasShaderChannels
    {
        None = 0,
        TexCoord1 = 1,
        TexCoord2 = 2,
        TexCoord3 = 4,
        Normal = 8,
        Tangent = 16
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public enum HorizontalWrapMode
    {
        Wrap,
        Overflow
    }

    public enum VerticalWrapMode
    {
        Truncate,
        Overflow
    }

    public enum TextClipping
    {
        Overflow,
        Clip
    }

    public enum ImagePosition
    {
        ImageLeft,
        ImageAbove,
        ImageOnly,
        TextOnly
    }

    public enum ScaleMode
    {
        StretchToFill,
        ScaleAndCrop,
        ScaleToFit
    }

    [DisallowMultipleComponent]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        public static event WillRenderCanvases willRenderCanvases;

        public RenderMode renderMode { get; set; }

        public int sortingOrder { get; set; }

        public bool overrideSorting { get; set; }

        public string sortingLayerName { get; set; } = "Default";

        public int sortingLayerID { get; set; }

        public int renderOrder => sortingOrder;

        public Camera worldCamera { get; set; }

        public float planeDistance { get; set; } = 100f;

        public float scaleFactor { get; set; } = 1f;

        public float referencePixelsPerUnit { get; set; } = 100f;

        public bool pixelPerfect { get; set; }

        public bool overridePixelPerfect { get; set; }

        public int targetDisplay { get; set; }

        public float normalizedSortingGridSize { get; set; } = 0.1f;

        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }

        public bool isRootCanvas
        {
            get
            {
                var p = transform.parent;
                return p == null || p.GetComponentInParent<Canvas>() == null;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c) root = c;
                }
                return root;
            }
        }

        public Rect pixelRect => new Rect(0f, 0f, Screen.width, Screen.height);

        public static void ForceUpdateCanvases() => willRenderCanvases?.Invoke();

        public static Material GetDefaultCanvasMaterial() => null;

        public static Material GetETC1SupportedCanvasMaterial() => null;
    }

    [DisallowMultipleComponent]
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;

        public bool ignoreParentGroups { get; set; }

        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => blocksRaycasts;
    }

    [DisallowMultipleComponent]
    public sealed class CanvasRenderer : Component
    {
        Color color = Color.white;
        float alpha = 1f;
        readonly List<Material> materials = new List<Material>();
        Texture texture;

        public bool cull { get; set; }

        public bool cullTransparentMesh { get; set; }

        public bool hasMoved => false;

        public bool hasPopInstruction { get; set; }

        public bool hasRectClipping { get; private set; }

        public int absoluteDepth => 0;

        public int relativeDepth => 0;

        public int materialCount
        {
            get => materials.Count;
            set
            {
                while (materials.Count < value) materials.Add(null);
                while (materials.Count > value) materials.RemoveAt(materials.Count - 1);
            }
        }

        public int popMaterialCount { get; set; }

        public void SetColor(Color c) => color = c;

        public Color GetColor() => color;

        public void SetAlpha(float a) => alpha = a;

        public float GetAlpha() => alpha;

        public float GetInheritedAlpha() => alpha;

        public void SetMaterial(Material material, int index)
        {
            materialCount = Mathf.Max(materialCount, index + 1);
            materials[index] = material;
        }

        public void SetMaterial(Material material, Texture texture)
        {
            SetMaterial(material, 0);
            this.texture = texture;
        }

        public Material GetMaterial() => materials.Count > 0 ? materials[0] : null;

        public Material GetMaterial(int index) => index < materials.Count ? materials[index] : null;

        public void SetTexture(Texture texture) => this.texture = texture;

        public void SetAlphaTexture(Texture texture)
        {
        }

        public void SetMesh(Mesh mesh)
        {
        }

        public void Clear()
        {
            materials.Clear();
            texture = null;
        }

        public void EnableRectClipping(Rect rect) => hasRectClipping = true;

        public void DisableRectClipping() => hasRectClipping = false;
    }

    public class Font : Object
    {
        public delegate void FontTextureRebuildCallback();

        public static event Action<Font> textureRebuilt;

        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }

        public Material material { get; set; }

        public string[] fontNames { get; set; } = new string[0];

        public bool dynamic { get; set; } = true;

        public int ascent { get; set; } = 16;

        public int fontSize { get; set; } = 16;

        public int lineHeight { get; set; } = 18;

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size, fontNames = new[] { fontname } };

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Arial") { fontSize = size, fontNames = fontnames ?? new string[0] };

        public static string[] GetOSInstalledFontNames() => new[] { "Arial" };

        public static string[] GetPathsToOSFonts() => new string[0];

        public bool HasCharacter(char c) => true;

        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal)
        {
        }

        internal static void RaiseRebuilt(Font f) => textureRebuilt?.Invoke(f);

        public static int GetMaxVertsForString(string str) => (str?.Length ?? 0) * 4 + 4;
    }
}

// Stand-in for UnityEngine's canvas types (Canvas, CanvasGroup), fonts and text enums: plain holders, nothing drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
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

        /// <summary>
        /// Never raised in this stub. Unity raises it just before canvases render, so handlers
        /// added here never run.
        /// </summary>
        public static event WillRenderCanvases willRenderCanvases;

        public string sortingLayerName { get; set; } = "Default";

        public float planeDistance { get; set; } = 100f;

        public float scaleFactor { get; set; } = 1f;

        public float referencePixelsPerUnit { get; set; } = 100f;

        public float normalizedSortingGridSize { get; set; } = 0.1f;
    }

    [DisallowMultipleComponent]
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;

        public bool ignoreParentGroups { get; set; }
    }

    public class Font : Object
    {
        /// <summary>
        /// Never raised here, unlike Unity, which raises it when a dynamic font's texture is
        /// rebuilt.
        /// </summary>
        public static event Action<Font> textureRebuilt;

        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }

        public string[] fontNames { get; set; } = new string[0];

        public bool dynamic { get; set; } = true;

        public int ascent { get; set; } = 16;

        public int fontSize { get; set; } = 16;

        public int lineHeight { get; set; } = 18;
    }
}

// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUISkin, GUIUtility): state holders; controls answer defaults and draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int horizontal => left + right;

        public int vertical => top + bottom;

        public Rect Add(Rect rect) => new Rect(rect.x - left, rect.y - top, rect.width + horizontal, rect.height + vertical);

        public override string ToString() => "RectOffset (l:" + left + " r:" + right + " t:" + top + " b:" + bottom + ")";
    }

    [Serializable]
    public sealed class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
        public Texture2D[] scaledBackgrounds = new Texture2D[0];

        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background, scaledBackgrounds = (Texture2D[])scaledBackgrounds.Clone() };
    }

    [Serializable]
    public sealed class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            imagePosition = other.imagePosition;
            contentOffset = other.contentOffset;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth;
            stretchHeight = other.stretchHeight;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            onHover = other.onHover.Copy();
            onActive = other.onActive.Copy();
            onFocused = other.onFocused.Copy();
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            overflow = new RectOffset(other.overflow.left, other.overflow.right, other.overflow.top, other.overflow.bottom);
        }

        /// <summary>
        /// Returns a new style on each call, unlike Unity, which hands back one shared instance, so
        /// changes made to GUIStyle.none are not kept.
        /// </summary>
        public static GUIStyle none => new GUIStyle { name = "none" };

        public string name { get; set; } = "";

        public Font font { get; set; }

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; }

        public TextAnchor alignment { get; set; }

        public bool wordWrap { get; set; }

        public bool richText { get; set; } = true;

        public TextClipping clipping { get; set; }

        public ImagePosition imagePosition { get; set; }

        public Vector2 contentOffset { get; set; }

        public float fixedWidth { get; set; }

        public float fixedHeight { get; set; }

        public bool stretchWidth { get; set; } = true;

        public bool stretchHeight { get; set; }

        public GUIStyleState normal { get; set; } = new GUIStyleState();

        public GUIStyleState hover { get; set; } = new GUIStyleState();

        public GUIStyleState active { get; set; } = new GUIStyleState();

        public GUIStyleState focused { get; set; } = new GUIStyleState();

        public GUIStyleState onNormal { get; set; } = new GUIStyleState();

        public GUIStyleState onHover { get; set; } = new GUIStyleState();

        public GUIStyleState onActive { get; set; } = new GUIStyleState();

        public GUIStyleState onFocused { get; set; } = new GUIStyleState();

        public RectOffset border { get; set; } = new RectOffset();

        public RectOffset margin { get; set; } = new RectOffset();

        public RectOffset padding { get; set; } = new RectOffset();

        public RectOffset overflow { get; set; } = new RectOffset();

        float Size => fontSize > 0 ? fontSize : 13;

        public static implicit operator GUIStyle(string str) => GUI.skin.GetStyle(str);

        public override string ToString() => "GUIStyle '" + name + "'";
    }

    [Serializable]
    public sealed class GUISettings
    {
        public bool doubleClickSelectsWord { get; set; } = true;

        public bool tripleClickSelectsLine { get; set; } = true;

        public Color cursorColor { get; set; } = Color.white;

        public float cursorFlashSpeed { get; set; } = -1f;

        public Color selectionColor { get; set; } = new Color(0.5f, 0.5f, 1f);
    }

    [Serializable]
    public sealed class GUISkin : ScriptableObject
    {
        readonly Dictionary<string, GUIStyle> styles = new Dictionary<string, GUIStyle>(StringComparer.OrdinalIgnoreCase);

        public GUISkin()
        {
            box = Style("box", TextAnchor.UpperCenter, false);
            label = Style("label", TextAnchor.UpperLeft, true);
            textField = Style("textfield", TextAnchor.UpperLeft, false);
            textArea = Style("textarea", TextAnchor.UpperLeft, true);
            button = Style("button", TextAnchor.MiddleCenter, false);
            toggle = Style("toggle", TextAnchor.UpperLeft, false);
            window = Style("window", TextAnchor.UpperCenter, false);
            horizontalSlider = Style("horizontalslider", TextAnchor.UpperLeft, false);
            horizontalSliderThumb = Style("horizontalsliderthumb", TextAnchor.UpperLeft, false);
            verticalSlider = Style("verticalslider", TextAnchor.UpperLeft, false);
            verticalSliderThumb = Style("verticalsliderthumb", TextAnchor.UpperLeft, false);
            horizontalScrollbar = Style("horizontalscrollbar", TextAnchor.UpperLeft, false);
            horizontalScrollbarThumb = Style("horizontalscrollbarthumb", TextAnchor.UpperLeft, false);
            horizontalScrollbarLeftButton = Style("horizontalscrollbarleftbutton", TextAnchor.UpperLeft, false);
            horizontalScrollbarRightButton = Style("horizontalscrollbarrightbutton", TextAnchor.UpperLeft, false);
            verticalScrollbar = Style("verticalscrollbar", TextAnchor.UpperLeft, false);
            verticalScrollbarThumb = Style("verticalscrollbarthumb", TextAnchor.UpperLeft, false);
            verticalScrollbarUpButton = Style("verticalscrollbarupbutton", TextAnchor.UpperLeft, false);
            verticalScrollbarDownButton = Style("verticalscrollbardownbutton", TextAnchor.UpperLeft, false);
            scrollView = Style("scrollview", TextAnchor.UpperLeft, false);
            label.normal.textColor = Color.white;
            button.normal.textColor = Color.white;
            box.normal.textColor = Color.white;
        }

        GUIStyle Style(string n, TextAnchor a, bool wrap)
        {
            var s = new GUIStyle { name = n, alignment = a, wordWrap = wrap };
            styles[n] = s;
            return s;
        }

        public GUIStyle box { get; set; }

        public GUIStyle label { get; set; }

        public GUIStyle textField { get; set; }

        public GUIStyle textArea { get; set; }

        public GUIStyle button { get; set; }

        public GUIStyle toggle { get; set; }

        public GUIStyle window { get; set; }

        public GUIStyle horizontalSlider { get; set; }

        public GUIStyle horizontalSliderThumb { get; set; }

        public GUIStyle verticalSlider { get; set; }

        public GUIStyle verticalSliderThumb { get; set; }

        public GUIStyle horizontalScrollbar { get; set; }

        public GUIStyle horizontalScrollbarThumb { get; set; }

        public GUIStyle horizontalScrollbarLeftButton { get; set; }

        public GUIStyle horizontalScrollbarRightButton { get; set; }

        public GUIStyle verticalScrollbar { get; set; }

        public GUIStyle verticalScrollbarThumb { get; set; }

        public GUIStyle verticalScrollbarUpButton { get; set; }

        public GUIStyle verticalScrollbarDownButton { get; set; }

        public GUIStyle scrollView { get; set; }

        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];

        public GUISettings settings { get; } = new GUISettings();

        /// <summary>
        /// Name lookups go to the styles the constructor registered, so assigning another style to
        /// a property such as button does not change what FindStyle("button") returns. Unity's
        /// GUISkin rebuilds its lookup when a style is assigned.
        /// </summary>
        public GUIStyle FindStyle(string styleName)
        {
            if (styleName == null) return null;
            if (styles.TryGetValue(styleName, out var s)) return s;
            foreach (var c in customStyles)
            {
                if (c != null && string.Equals(c.name, styleName, StringComparison.OrdinalIgnoreCase)) return c;
            }
            return null;
        }

        /// <summary>
        /// An unknown name yields a blank style here with no warning, while Unity logs a warning
        /// and returns its error style.
        /// </summary>
        public GUIStyle GetStyle(string styleName) => FindStyle(styleName) ?? GUIStyle.none;
    }

    public class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            // The pivot is used as given, without the clip-space conversion Unity applies first.
            // Translating by minus the pivot, rotating by angle degrees about z and translating
            // back keeps the pivot fixed: angle 90 about (10,0) sends (20,0) to (10,10).
            Matrix4x4 m = Matrix4x4.TRS(new Vector3(pivotPoint.x, pivotPoint.y, 0f), Quaternion.Euler(0f, 0f, angle), Vector3.one);
            Matrix4x4 back = Matrix4x4.TRS(new Vector3(-pivotPoint.x, -pivotPoint.y, 0f), Quaternion.identity, Vector3.one);
            GUI.matrix = m * back * GUI.matrix;
        }
    }

    public class GUI
    {
        static GUISkin s_Skin;

        public static GUISkin skin
        {
            get
            {
                // This works outside OnGUI and lazily builds a skin from the GUISkin constructor's
                // styles, whereas Unity's getter must be called from OnGUI.
                if (s_Skin == null) s_Skin = ScriptableObject.CreateInstance<GUISkin>();
                return s_Skin;
            }
            set => s_Skin = value;
        }

        public static Color color { get; set; } = Color.white;

        public static Color backgroundColor { get; set; } = Color.white;

        public static Color contentColor { get; set; } = Color.white;

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static bool enabled { get; set; } = true;

        public static string tooltip { get; set; } = "";

        // Every Label/Button text drawn, for tests that check what an OnGUI would show; cleared by ClearDrawn.
        public static readonly List<string> drawnText = new List<string>();

        public static int drawTextureCount { get; private set; }

        internal static void Record(string text)
        {
            if (drawnText.Count > 10000) drawnText.RemoveAt(0);
            drawnText.Add(text ?? "");
        }

        /// <summary>
        /// Draws nothing and ignores position and style, whereas Unity's GUI.Label renders the
        /// text.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record(text);

        /// <summary>
        /// Only counts calls and draws nothing, unlike Unity.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) => drawTextureCount++;

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => drawTextureCount++;
    }
}

// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent, GUISkin, GUIUtility, Event): state holders; controls answer defaults and draw nothing.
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

        public Rect Remove(Rect rect) => new Rect(rect.x + left, rect.y + top, rect.width - horizontal, rect.height - vertical);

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

        public float lineHeight => (fontSize > 0 ? fontSize : 13) * 1.2f;

        public bool isHeightDependantOnWidth => wordWrap && fixedHeight == 0f;

        float Size => fontSize > 0 ? fontSize : 13;

        public Vector2 CalcSize(GUIContent content)
        {
            string t = content?.text ?? "";
            float w = fixedWidth > 0f ? fixedWidth : t.Length * Size * 0.55f + padding.horizontal;
            float h = fixedHeight > 0f ? fixedHeight : lineHeight + padding.vertical;
            return new Vector2(w, h);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            float oneLine = CalcSize(content).x;
            int lines = wordWrap && width > 0f ? Mathf.Max(1, Mathf.CeilToInt(oneLine / width)) : 1;
            return lines * lineHeight + padding.vertical;
        }

        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth)
        {
            minWidth = maxWidth = CalcSize(content).x;
        }

        public Vector2 CalcScreenSize(Vector2 contentSize) => contentSize + new Vector2(padding.horizontal, padding.vertical);

        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
        }

        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
        }

        public void Draw(Rect position, GUIContent content, int controlID, bool on = false)
        {
        }

        public static implicit operator GUIStyle(string str) => GUI.skin.GetStyle(str);

        public override string ToString() => "GUIStyle '" + name + "'";
    }

    [Serializable]
    public class GUIContent
    {
        public static GUIContent none => new GUIContent("");

        public string text { get; set; } = "";

        public Texture image { get; set; }

        public string tooltip { get; set; } = "";

        public GUIContent()
        {
        }

        public GUIContent(string text)
        {
            this.text = text ?? "";
        }

        public GUIContent(Texture image)
        {
            this.image = image;
        }

        public GUIContent(string text, Texture image)
        {
            this.text = text ?? "";
            this.image = image;
        }

        public GUIContent(string text, string tooltip)
        {
            this.text = text ?? "";
            this.tooltip = tooltip ?? "";
        }

        public GUIContent(Texture image, string tooltip)
        {
            this.image = image;
            this.tooltip = tooltip ?? "";
        }

        public GUIContent(string text, Texture image, string tooltip)
        {
            this.text = text ?? "";
            this.image = image;
            this.tooltip = tooltip ?? "";
        }

        public GUIContent(GUIContent src)
        {
            text = src.text;
            image = src.image;
            tooltip = src.tooltip;
        }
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

        public Font font { get; set; }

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

        public GUIStyle GetStyle(string styleName) => FindStyle(styleName) ?? GUIStyle.none;
    }

    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        DragUpdated = 9,
        DragPerform = 10,
        DragExited = 15,
        Ignore = 11,
        Used = 12,
        ValidateCommand = 13,
        ExecuteCommand = 14,
        ContextClick = 16,
        MouseEnterWindow = 20,
        MouseLeaveWindow = 21
    }

    [Flags]
    public enum EventModifiers
    {
        None = 0,
        Shift = 1,
        Control = 2,
        Alt = 4,
        Command = 8,
        Numeric = 16,
        CapsLock = 32,
        FunctionKey = 64
    }

    public sealed class Event
    {
        static Event s_Current;

        public static Event current
        {
            get => s_Current ??= new Event { type = EventType.Repaint };
            set => s_Current = value;
        }

        public Event()
        {
        }

        public Event(Event other)
        {
            type = other.type;
            keyCode = other.keyCode;
            character = other.character;
            mousePosition = other.mousePosition;
            delta = other.delta;
            button = other.button;
            modifiers = other.modifiers;
            clickCount = other.clickCount;
            commandName = other.commandName;
        }

        public EventType type { get; set; }

        public EventType rawType => type;

        public KeyCode keyCode { get; set; }

        public char character { get; set; }

        public Vector2 mousePosition { get; set; }

        public Vector2 delta { get; set; }

        public int button { get; set; }

        public int clickCount { get; set; }

        public string commandName { get; set; } = "";

        public EventModifiers modifiers { get; set; }

        public bool shift => (modifiers & EventModifiers.Shift) != 0;

        public bool control => (modifiers & EventModifiers.Control) != 0;

        public bool alt => (modifiers & EventModifiers.Alt) != 0;

        public bool command => (modifiers & EventModifiers.Command) != 0;

        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;

        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;

        public void Use() => type = EventType.Used;

        public EventType GetTypeForControl(int controlID) => type;

        public static Event KeyboardEvent(string key) => new Event { type = EventType.KeyDown };
    }

    public class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly object value;

        internal GUILayoutOption(string kind, object value)
        {
            this.kind = kind;
            this.value = value;
        }
    }

    public class GUIUtility
    {
        public static int hotControl { get; set; }

        public static int keyboardControl { get; set; }

        public static string systemCopyBuffer { get; set; } = "";

        public static bool hasModalWindow => false;

        static int s_NextControlId = 1;

        public static int GetControlID(FocusType focus) => s_NextControlId++;

        public static int GetControlID(int hint, FocusType focus) => s_NextControlId++;

        public static int GetControlID(FocusType focus, Rect position) => s_NextControlId++;

        public static int GetControlID(int hint, FocusType focus, Rect position) => s_NextControlId++;

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Matrix4x4 m = Matrix4x4.TRS(new Vector3(pivotPoint.x, pivotPoint.y, 0f), Quaternion.Euler(0f, 0f, angle), Vector3.one);
            Matrix4x4 back = Matrix4x4.TRS(new Vector3(-pivotPoint.x, -pivotPoint.y, 0f), Quaternion.identity, Vector3.one);
            GUI.matrix = m * back * GUI.matrix;
        }

        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
        {
            Matrix4x4 m = Matrix4x4.TRS(new Vector3(pivotPoint.x, pivotPoint.y, 0f), Quaternion.identity, new Vector3(scale.x, scale.y, 1f));
            Matrix4x4 back = Matrix4x4.TRS(new Vector3(-pivotPoint.x, -pivotPoint.y, 0f), Quaternion.identity, Vector3.one);
            GUI.matrix = m * back * GUI.matrix;
        }

        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => guiPoint;

        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => screenPoint;

        public static Rect GUIToScreenRect(Rect guiRect) => guiRect;

        public static Rect ScreenToGUIRect(Rect screenRect) => screenRect;

        public static void ExitGUI()
        {
        }
    }

    public enum FocusType
    {
        Native,
        Keyboard,
        Passive
    }

    public class GUI
    {
        static GUISkin s_Skin;

        public delegate void WindowFunction(int id);

        public static GUISkin skin
        {
            get
            {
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

        public static bool changed { get; set; }

        public static int depth { get; set; }

        public static string tooltip { get; set; } = "";

        // Every Label/Box/Button text drawn, for tests that check what an OnGUI would show; cleared by ClearDrawn.
        public static readonly List<string> drawnText = new List<string>();

        public static int drawTextureCount { get; private set; }

        public static void ClearDrawn()
        {
            drawnText.Clear();
            drawTextureCount = 0;
        }

        internal static void Record(string text)
        {
            if (drawnText.Count > 10000) drawnText.RemoveAt(0);
            drawnText.Add(text ?? "");
        }

        internal static void Record(GUIContent content) => Record(content?.text);

        public static void Label(Rect position, string text) => Record(text);

        public static void Label(Rect position, Texture image) => Record("");

        public static void Label(Rect position, GUIContent content) => Record(content);

        public static void Label(Rect position, string text, GUIStyle style) => Record(text);

        public static void Label(Rect position, Texture image, GUIStyle style) => Record("");

        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record(content);

        public static void Box(Rect position, string text) => Record(text);

        public static void Box(Rect position, Texture image) => Record("");

        public static void Box(Rect position, GUIContent content) => Record(content);

        public static void Box(Rect position, string text, GUIStyle style) => Record(text);

        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record(content);

        public static bool Button(Rect position, string text)
        {
            Record(text);
            return false;
        }

        public static bool Button(Rect position, Texture image) => false;

        public static bool Button(Rect position, GUIContent content)
        {
            Record(content);
            return false;
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record(text);
            return false;
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Record(content);
            return false;
        }

        public static bool RepeatButton(Rect position, string text) => false;

        public static bool RepeatButton(Rect position, string text, GUIStyle style) => false;

        public static bool Toggle(Rect position, bool value, string text) => value;

        public static bool Toggle(Rect position, bool value, GUIContent content) => value;

        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => value;

        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style) => value;

        public static int Toolbar(Rect position, int selected, string[] texts) => selected;

        public static int Toolbar(Rect position, int selected, string[] texts, GUIStyle style) => selected;

        public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount) => selected;

        public static string TextField(Rect position, string text) => text;

        public static string TextField(Rect position, string text, int maxLength) => text;

        public static string TextField(Rect position, string text, GUIStyle style) => text;

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => text;

        public static string TextArea(Rect position, string text) => text;

        public static string TextArea(Rect position, string text, GUIStyle style) => text;

        public static string PasswordField(Rect position, string password, char maskChar) => password;

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => value;

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb) => value;

        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue) => value;

        public static float HorizontalScrollbar(Rect position, float value, float size, float leftValue, float rightValue) => value;

        public static float VerticalScrollbar(Rect position, float value, float size, float topValue, float bottomValue) => value;

        public static void DrawTexture(Rect position, Texture image) => drawTextureCount++;

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => drawTextureCount++;

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => drawTextureCount++;

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) => drawTextureCount++;

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) => drawTextureCount++;

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => drawTextureCount++;

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) => drawTextureCount++;

        public static void BeginGroup(Rect position)
        {
        }

        public static void BeginGroup(Rect position, string text)
        {
        }

        public static void BeginGroup(Rect position, GUIStyle style)
        {
        }

        public static void EndGroup()
        {
        }

        public static void BeginClip(Rect position)
        {
        }

        public static void EndClip()
        {
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) => scrollPosition;

        public static void EndScrollView()
        {
        }

        public static void EndScrollView(bool handleScrollWheel)
        {
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => clientRect;

        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) => clientRect;

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => clientRect;

        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text) => clientRect;

        public static void DragWindow()
        {
        }

        public static void DragWindow(Rect position)
        {
        }

        public static void FocusWindow(int windowID)
        {
        }

        public static void BringWindowToFront(int windowID)
        {
        }

        public static void SetNextControlName(string name)
        {
        }

        public static string GetNameOfFocusedControl() => "";

        public static void FocusControl(string name)
        {
        }

        public static void UnfocusWindow()
        {
        }
    }

    public class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);

        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);

        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption("MinWidth", minWidth);

        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption("MaxWidth", maxWidth);

        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption("MinHeight", minHeight);

        public static GUILayoutOption MaxHeight(float maxHeight) => new GUILayoutOption("MaxHeight", maxHeight);

        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand);

        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("ExpandHeight", expand);

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Record(text);

        public static void Label(Texture image, params GUILayoutOption[] options) => GUI.Record("");

        public static void Label(GUIContent content, params GUILayoutOption[] options) => GUI.Record(content);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record(text);

        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Record(content);

        public static void Box(string text, params GUILayoutOption[] options) => GUI.Record(text);

        public static void Box(GUIContent content, params GUILayoutOption[] options) => GUI.Record(content);

        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record(text);

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Record(text);
            return false;
        }

        public static bool Button(Texture image, params GUILayoutOption[] options) => false;

        public static bool Button(GUIContent content, params GUILayoutOption[] options)
        {
            GUI.Record(content);
            return false;
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Record(text);
            return false;
        }

        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Record(content);
            return false;
        }

        public static bool RepeatButton(string text, params GUILayoutOption[] options) => false;

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => value;

        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) => value;

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => value;

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => selected;

        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) => selected;

        public static string TextField(string text, params GUILayoutOption[] options) => text;

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => text;

        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => text;

        public static string TextArea(string text, params GUILayoutOption[] options) => text;

        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) => text;

        public static string PasswordField(string password, char maskChar, params GUILayoutOption[] options) => password;

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;

        public static float VerticalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;

        public static float HorizontalScrollbar(float value, float size, float leftValue, float rightValue, params GUILayoutOption[] options) => value;

        public static void Space(float pixels)
        {
        }

        public static void FlexibleSpace()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void BeginHorizontal(string text, GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static void BeginVertical(params GUILayoutOption[] options)
        {
        }

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        public static void BeginArea(Rect screenRect)
        {
        }

        public static void BeginArea(Rect screenRect, string text)
        {
        }

        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
        }

        public static void BeginArea(Rect screenRect, string text, GUIStyle style)
        {
        }

        public static void EndArea()
        {
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => scrollPosition;

        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView()
        {
        }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) => screenRect;

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, params GUILayoutOption[] options) => screenRect;

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options) => screenRect;
    }

    public class GUILayoutUtility
    {
        public static Rect GetLastRect() => new Rect(0f, 0f, 1f, 1f);

        public static Rect GetRect(float width, float height) => new Rect(0f, 0f, width, height);

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);

        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            var s = (style ?? GUIStyle.none).CalcSize(content);
            return new Rect(0f, 0f, s.x, s.y);
        }
    }
}

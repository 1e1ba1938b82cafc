// Stand-in for TextMesh Pro (TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_FontAsset, TMP_InputField and enums): holders of text, font, size, colour and alignment.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        TopJustified = 264,
        TopFlush = 272,
        TopGeoAligned = 288,
        Left = 513,
        Center = 514,
        Right = 516,
        Justified = 520,
        Flush = 528,
        CenterGeoAligned = 544,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028,
        BottomJustified = 1032,
        BottomFlush = 1040,
        BottomGeoAligned = 1056,
        BaselineLeft = 2049,
        Baseline = 2050,
        BaselineRight = 2052,
        BaselineJustified = 2056,
        BaselineFlush = 2064,
        BaselineGeoAligned = 2080,
        MidlineLeft = 4097,
        Midline = 4098,
        MidlineRight = 4100,
        MidlineJustified = 4104,
        MidlineFlush = 4112,
        MidlineGeoAligned = 4128,
        CaplineLeft = 8193,
        Capline = 8194,
        CaplineRight = 8196,
        CaplineJustified = 8200,
        CaplineFlush = 8208,
        CaplineGeoAligned = 8224,
        Converted = 65535
    }

    public enum HorizontalAlignmentOptions
    {
        Left = 1,
        Center = 2,
        Right = 4,
        Justified = 8,
        Flush = 16,
        Geometry = 32
    }

    public enum VerticalAlignmentOptions
    {
        Top = 256,
        Middle = 512,
        Bottom = 1024,
        Baseline = 2048,
        Geometry = 4096,
        Capline = 8192
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32,
        Strikethrough = 64,
        Superscript = 128,
        Subscript = 256,
        Highlight = 512
    }

    public enum FontWeight
    {
        Thin = 100,
        ExtraLight = 200,
        Light = 300,
        Regular = 400,
        Medium = 500,
        SemiBold = 600,
        Bold = 700,
        Heavy = 800,
        Black = 900
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
        Masking,
        Truncate,
        ScrollRect,
        Page,
        Linked
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal,
        PreserveWhitespace,
        PreserveWhitespaceNoWrap
    }

    public enum TextureMappingOptions
    {
        Character,
        Line,
        Paragraph,
        MatchAspect
    }

    public enum VertexSortingOrder
    {
        Normal,
        Reverse
    }

    public class TMP_Asset : ScriptableObject
    {
        public int hashCode;
        public Material material;
        public int materialHashCode;
    }

    [Serializable]
    public class FaceInfo
    {
        public string familyName = "";
        public string styleName = "";
        public float pointSize = 90f;
        public float scale = 1f;
        public float lineHeight = 100f;
        public float ascentLine = 80f;
        public float descentLine = -20f;
        public float baseline;
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public Font sourceFontFile;
        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();
        public FaceInfo faceInfo = new FaceInfo();
        public float normalStyle;
        public float boldStyle = 0.75f;
        public float italicStyle = 35f;
        public bool isMultiAtlasTexturesEnabled;
        public Texture2D atlasTexture;

        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            var asset = CreateInstance<TMP_FontAsset>();
            asset.sourceFontFile = font;
            asset.name = font ? font.name + " SDF" : "SDF";
            asset.faceInfo.familyName = font ? font.name : "";
            return asset;
        }

        public bool HasCharacter(char character) => true;

        public bool HasCharacter(int character) => true;

        public bool HasCharacters(string text) => true;

        public bool TryAddCharacters(string characters) => true;

        public void ReadFontAssetDefinition()
        {
        }
    }

    public class TMP_SpriteAsset : TMP_Asset
    {
        public Texture spriteSheet;
        public List<TMP_SpriteAsset> fallbackSpriteAssets = new List<TMP_SpriteAsset>();
    }

    public class TMP_ColorGradient : ScriptableObject
    {
        public Color topLeft = Color.white;
        public Color topRight = Color.white;
        public Color bottomLeft = Color.white;
        public Color bottomRight = Color.white;
    }

    public struct VertexGradient
    {
        public Color topLeft;
        public Color topRight;
        public Color bottomLeft;
        public Color bottomRight;

        public VertexGradient(Color color)
        {
            topLeft = topRight = bottomLeft = bottomRight = color;
        }

        public VertexGradient(Color color0, Color color1, Color color2, Color color3)
        {
            topLeft = color0;
            topRight = color1;
            bottomLeft = color2;
            bottomRight = color3;
        }
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public bool isVisible;
        public Vector3 bottomLeft;
        public Vector3 topRight;
    }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public int spriteCount;
        public int spaceCount;
        public int wordCount;
        public int linkCount;
        public int lineCount;
        public int pageCount;
        public int materialCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];

        public TMP_TextInfo()
        {
        }

        public TMP_TextInfo(TMP_Text textComponent)
        {
            this.textComponent = textComponent;
        }

        public void Clear()
        {
            characterCount = spriteCount = spaceCount = wordCount = linkCount = lineCount = pageCount = 0;
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_sharedMaterial;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected FontStyles m_fontStyle;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected bool m_enableWordWrapping = true;
        [SerializeField] protected TextOverflowModes m_overflowMode;
        [SerializeField] protected bool m_isRichText = true;
        [SerializeField] protected Color32 m_outlineColor = new Color32(0, 0, 0, 255);
        [SerializeField] protected float m_outlineWidth;
        protected TMP_TextInfo m_textInfo;

        public virtual string text
        {
            get => m_text;
            set
            {
                if (m_text == value) return;
                m_text = value ?? "";
                havePropertiesChanged = true;
            }
        }

        public TMP_FontAsset font
        {
            get => m_fontAsset;
            set
            {
                m_fontAsset = value;
                if (value) m_sharedMaterial = value.material;
            }
        }

        public virtual Material fontSharedMaterial
        {
            get => m_sharedMaterial;
            set => m_sharedMaterial = value;
        }

        public virtual Material[] fontSharedMaterials
        {
            get => new[] { m_sharedMaterial };
            set => m_sharedMaterial = value != null && value.Length > 0 ? value[0] : null;
        }

        public Material fontMaterial
        {
            get => m_sharedMaterial;
            set => m_sharedMaterial = value;
        }

        public virtual Material[] fontMaterials
        {
            get => new[] { m_sharedMaterial };
            set => m_sharedMaterial = value != null && value.Length > 0 ? value[0] : null;
        }

        public TMP_SpriteAsset spriteAsset { get; set; }

        public float fontSize
        {
            get => m_fontSize;
            set => m_fontSize = value;
        }

        public float fontScale => 1f;

        public FontWeight fontWeight { get; set; } = FontWeight.Regular;

        public float fontSizeMin { get; set; }

        public float fontSizeMax { get; set; }

        public bool enableAutoSizing { get; set; }

        public FontStyles fontStyle
        {
            get => m_fontStyle;
            set => m_fontStyle = value;
        }

        public bool isUsingBold => (m_fontStyle & FontStyles.Bold) != 0;

        public TextAlignmentOptions alignment
        {
            get => m_textAlignment;
            set => m_textAlignment = value;
        }

        public HorizontalAlignmentOptions horizontalAlignment
        {
            get => (HorizontalAlignmentOptions)((int)m_textAlignment & 0xFF);
            set => m_textAlignment = (TextAlignmentOptions)(((int)m_textAlignment & 0xFF00) | (int)value);
        }

        public VerticalAlignmentOptions verticalAlignment
        {
            get => (VerticalAlignmentOptions)((int)m_textAlignment & 0xFF00);
            set => m_textAlignment = (TextAlignmentOptions)(((int)m_textAlignment & 0xFF) | (int)value);
        }

        public bool enableWordWrapping
        {
            get => m_enableWordWrapping;
            set => m_enableWordWrapping = value;
        }

        public TextWrappingModes textWrappingMode
        {
            get => m_enableWordWrapping ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            set => m_enableWordWrapping = value == TextWrappingModes.Normal || value == TextWrappingModes.PreserveWhitespace;
        }

        public TextOverflowModes overflowMode
        {
            get => m_overflowMode;
            set => m_overflowMode = value;
        }

        public bool isTextOverflowing => false;

        public bool isTextTruncated => false;

        public bool richText
        {
            get => m_isRichText;
            set => m_isRichText = value;
        }

        public bool parseCtrlCharacters { get; set; } = true;

        public bool isRightToLeftText { get; set; }

        public bool isOverlay { get; set; }

        public bool isOrthographic { get; set; }

        public bool enableKerning { get; set; } = true;

        public bool extraPadding { get; set; }

        public bool autoSizeTextContainer { get; set; }

        public bool havePropertiesChanged { get; set; }

        public bool enableVertexGradient { get; set; }

        public VertexGradient colorGradient { get; set; } = new VertexGradient(Color.white);

        public TMP_ColorGradient colorGradientPreset { get; set; }

        public bool overrideColorTags { get; set; }

        public Color32 faceColor { get; set; } = new Color32(255, 255, 255, 255);

        public Color32 outlineColor
        {
            get => m_outlineColor;
            set => m_outlineColor = value;
        }

        public float outlineWidth
        {
            get => m_outlineWidth;
            set => m_outlineWidth = value;
        }

        public float alpha
        {
            get => color.a;
            set
            {
                var c = color;
                c.a = value;
                color = c;
            }
        }

        public float characterSpacing { get; set; }

        public float wordSpacing { get; set; }

        public float lineSpacing { get; set; }

        public float lineSpacingAdjustment { get; set; }

        public float paragraphSpacing { get; set; }

        public float characterWidthAdjustment { get; set; }

        public Vector4 margin { get; set; }

        public int maxVisibleCharacters { get; set; } = 99999;

        public int maxVisibleWords { get; set; } = 99999;

        public int maxVisibleLines { get; set; } = 99999;

        public int firstVisibleCharacter { get; set; }

        public int pageToDisplay { get; set; } = 1;

        public bool useMaxVisibleDescender { get; set; } = true;

        public TextureMappingOptions horizontalMapping { get; set; }

        public TextureMappingOptions verticalMapping { get; set; }

        public VertexSortingOrder geometrySortingOrder { get; set; }

        public bool isVolumetricText { get; set; }

        public TMP_TextInfo textInfo
        {
            get
            {
                if (m_textInfo == null) m_textInfo = new TMP_TextInfo(this);
                return m_textInfo;
            }
        }

        public virtual float preferredWidth => GetPreferredValues().x;

        public virtual float preferredHeight => GetPreferredValues().y;

        public virtual float renderedWidth => preferredWidth;

        public virtual float renderedHeight => preferredHeight;

        public virtual float flexibleWidth => -1f;

        public virtual float flexibleHeight => -1f;

        public virtual float minWidth => 0f;

        public virtual float minHeight => 0f;

        public virtual float maxWidth => 10000f;

        public virtual float maxHeight => 10000f;

        public virtual int layoutPriority => 0;

        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(preferredWidth, preferredHeight, 0f));

        public Bounds textBounds => bounds;

        public Vector2 GetPreferredValues() => GetPreferredValues(m_text, 0f, 0f);

        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string[] lines = (text ?? "").Split('\n');
            int longest = 0;
            foreach (var l in lines) longest = Mathf.Max(longest, l.Length);
            return new Vector2(longest * m_fontSize * 0.55f, lines.Length * m_fontSize * 1.2f);
        }

        public Vector2 GetRenderedValues() => GetPreferredValues();

        public Vector2 GetRenderedValues(bool onlyVisibleCharacters) => GetPreferredValues();

        public TMP_TextInfo GetTextInfo(string text)
        {
            var info = new TMP_TextInfo(this);
            Fill(info, text);
            return info;
        }

        static void Fill(TMP_TextInfo info, string text)
        {
            text ??= "";
            info.characterCount = text.Length;
            info.lineCount = text.Split('\n').Length;
            info.wordCount = text.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
            info.spaceCount = text.Split(' ').Length - 1;
            info.pageCount = 1;
            info.characterInfo = new TMP_CharacterInfo[text.Length];
            for (int i = 0; i < text.Length; i++) info.characterInfo[i] = new TMP_CharacterInfo { character = text[i], index = i, isVisible = !char.IsWhiteSpace(text[i]) };
        }

        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            Fill(textInfo, m_text);
            havePropertiesChanged = false;
        }

        public virtual void UpdateMeshPadding()
        {
        }

        public virtual void UpdateVertexData()
        {
        }

        public virtual void ClearMesh()
        {
        }

        public virtual void ComputeMarginSize()
        {
        }

        public void SetText(string sourceText) => text = sourceText;

        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;

        public void SetText(string sourceText, float arg0) => text = Format(sourceText, arg0);

        public void SetText(string sourceText, float arg0, float arg1) => text = Format(sourceText, arg0, arg1);

        public void SetText(string sourceText, float arg0, float arg1, float arg2) => text = Format(sourceText, arg0, arg1, arg2);

        public void SetText(System.Text.StringBuilder sourceText) => text = sourceText?.ToString() ?? "";

        public void SetText(char[] sourceText) => text = sourceText == null ? "" : new string(sourceText);

        public void SetText(char[] sourceText, int start, int length) => text = sourceText == null ? "" : new string(sourceText, start, length);

        public void SetCharArray(char[] sourceText) => SetText(sourceText);

        public void SetCharArray(char[] sourceText, int start, int length) => SetText(sourceText, start, length);

        // TMP's SetText formats {0}, {0:2} (two decimals) and so on with the float arguments.
        static string Format(string source, params float[] args)
        {
            if (source == null) return "";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                if (c == '{')
                {
                    int end = source.IndexOf('}', i);
                    if (end > i)
                    {
                        string inner = source.Substring(i + 1, end - i - 1);
                        string[] parts = inner.Split(':');
                        if (int.TryParse(parts[0], out int index) && index >= 0 && index < args.Length)
                        {
                            int decimals = parts.Length > 1 && int.TryParse(parts[1], out int d) ? d : -1;
                            sb.Append(decimals >= 0 ? args[index].ToString("F" + decimals, CultureInfo.InvariantCulture) : args[index].ToString(CultureInfo.InvariantCulture));
                            i = end;
                            continue;
                        }
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        public string GetParsedText() => m_text;

        public virtual void CalculateLayoutInputHorizontal()
        {
        }

        public virtual void CalculateLayoutInputVertical()
        {
        }
    }

    public class TextMeshProUGUI : TMP_Text, ILayoutElement
    {
        public override Material materialForRendering => fontSharedMaterial;

        public Bounds GetTextBounds() => bounds;
    }

    public class TextMeshPro : TMP_Text, ILayoutElement
    {
        public int sortingOrder { get; set; }

        public int sortingLayerID { get; set; }

        public Renderer renderer => GetComponent<Renderer>();

        public MeshFilter meshFilter => GetComponent<MeshFilter>();

        public Mesh mesh { get; } = new Mesh();

        public void SetMask(int type, Vector4 maskCoords)
        {
        }
    }

    public class TMP_SubMeshUI : MaskableGraphic
    {
        public TMP_FontAsset fontAsset { get; set; }

        public TMP_SpriteAsset spriteAsset { get; set; }

        public Material sharedMaterial { get; set; }
    }

    public class TMP_InputField : Selectable, ISubmitHandler, IPointerClickHandler
    {
        public enum ContentType
        {
            Standard,
            Autocorrected,
            IntegerNumber,
            DecimalNumber,
            Alphanumeric,
            Name,
            EmailAddress,
            Password,
            Pin,
            Custom
        }

        public enum InputType
        {
            Standard,
            AutoCorrect,
            Password
        }

        public enum CharacterValidation
        {
            None,
            Digit,
            Integer,
            Decimal,
            Alphanumeric,
            Name,
            Regex,
            EmailAddress,
            CustomValidator
        }

        public enum LineType
        {
            SingleLine,
            MultiLineSubmit,
            MultiLineNewline
        }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class SelectionEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class TextSelectionEvent : UnityEvent<string, int, int>
        {
        }

        [Serializable]
        public class TouchScreenKeyboardEvent : UnityEvent<TouchScreenKeyboardStatus>
        {
        }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [SerializeField] protected string m_Text = "";
        bool m_Focused;

        public TMP_Text textComponent { get; set; }

        public RectTransform textViewport { get; set; }

        public Graphic placeholder { get; set; }

        public TMP_FontAsset fontAsset { get; set; }

        public float pointSize { get; set; } = 14f;

        public int characterLimit { get; set; }

        public ContentType contentType { get; set; }

        public InputType inputType { get; set; }

        public LineType lineType { get; set; }

        public CharacterValidation characterValidation { get; set; }

        public bool readOnly { get; set; }

        public bool richText { get; set; } = true;

        public bool multiLine => lineType != LineType.SingleLine;

        public bool isRichTextEditingAllowed { get; set; }

        public bool resetOnDeActivation { get; set; } = true;

        public bool restoreOriginalTextOnEscape { get; set; } = true;

        public bool onFocusSelectAll { get; set; } = true;

        public int caretPosition { get; set; }

        public int stringPosition { get; set; }

        public int selectionAnchorPosition { get; set; }

        public int selectionFocusPosition { get; set; }

        public int selectionStringAnchorPosition { get; set; }

        public int selectionStringFocusPosition { get; set; }

        public OnValidateInput onValidateInput { get; set; }

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();

        public SelectionEvent onSelect { get; set; } = new SelectionEvent();

        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();

        public TextSelectionEvent onTextSelection { get; set; } = new TextSelectionEvent();

        public TextSelectionEvent onEndTextSelection { get; set; } = new TextSelectionEvent();

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public TouchScreenKeyboardEvent onTouchScreenKeyboardStatusChanged { get; set; } = new TouchScreenKeyboardEvent();

        public bool isFocused => m_Focused;

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        protected void SetText(string value, bool sendCallback)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (m_Text == value) return;
            m_Text = value;
            if (textComponent) textComponent.text = value;
            if (sendCallback) onValueChanged.Invoke(value);
        }

        public void ActivateInputField()
        {
            if (m_Focused) return;
            m_Focused = true;
            onSelect.Invoke(m_Text);
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_Focused) return;
            m_Focused = false;
            onEndEdit.Invoke(m_Text);
            onDeselect.Invoke(m_Text);
        }

        public void ForceLabelUpdate()
        {
        }

        public void MoveTextEnd(bool shift) => caretPosition = m_Text.Length;

        public void MoveTextStart(bool shift) => caretPosition = 0;

        public void MoveToEndOfLine(bool shift, bool ctrl) => caretPosition = m_Text.Length;

        public void MoveToStartOfLine(bool shift, bool ctrl) => caretPosition = 0;

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            onSubmit.Invoke(m_Text);
        }

        public virtual void OnPointerClick(PointerEventData eventData) => ActivateInputField();

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }
    }

    public enum TouchScreenKeyboardStatus
    {
        Visible,
        Done,
        Canceled,
        LostFocus
    }

    public class TMP_Settings : ScriptableObject
    {
        static TMP_Settings s_Instance;

        public static TMP_Settings instance => s_Instance ??= CreateInstance<TMP_Settings>();

        public static TMP_FontAsset defaultFontAsset { get; set; }

        public static List<TMP_FontAsset> fallbackFontAssets { get; set; } = new List<TMP_FontAsset>();

        public static bool enableWordWrapping { get; set; } = true;

        public static bool enableKerning { get; set; } = true;

        public static float defaultFontSize { get; set; } = 36f;
    }
}

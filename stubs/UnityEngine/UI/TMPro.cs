// Stand-in for TextMesh Pro (TMP_Text, TextMeshProUGUI, TMP_FontAsset, TMP_InputField and enums): holders of text, font, size, colour and alignment.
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

    public class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset
    {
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

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_sharedMaterial;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected FontStyles m_fontStyle;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected Color32 m_outlineColor = new Color32(0, 0, 0, 255);
        [SerializeField] protected float m_outlineWidth;

        public virtual string text
        {
            get => m_text;
            set
            {
                // A null value is stored as an empty string, and the change is only flagged in
                // havePropertiesChanged. Unlike TMP, nothing marks vertices or layout dirty, so no
                // mesh is rebuilt.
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

        /// <summary>
        /// Set-only here, as are fontStyle, alignment, outlineColor and outlineWidth below, whereas
        /// TMP_Text lets each be read back. Values go only into the serialized fields.
        /// </summary>
        public float fontSize
        {
            set => m_fontSize = value;
        }

        public FontWeight fontWeight { get; set; } = FontWeight.Regular;

        public FontStyles fontStyle
        {
            set => m_fontStyle = value;
        }

        public TextAlignmentOptions alignment
        {
            set => m_textAlignment = value;
        }

        public bool parseCtrlCharacters { get; set; } = true;

        public bool enableKerning { get; set; } = true;

        public bool havePropertiesChanged { get; set; }

        public VertexGradient colorGradient { get; set; } = new VertexGradient(Color.white);

        public Color32 faceColor { get; set; } = new Color32(255, 255, 255, 255);

        public Color32 outlineColor
        {
            set => m_outlineColor = value;
        }

        public float outlineWidth
        {
            set => m_outlineWidth = value;
        }

        public int maxVisibleCharacters { get; set; } = 99999;

        public int maxVisibleWords { get; set; } = 99999;

        public int maxVisibleLines { get; set; } = 99999;

        public int pageToDisplay { get; set; } = 1;

        public bool useMaxVisibleDescender { get; set; } = true;

    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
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

        [SerializeField] protected string m_Text = "";

        public TMP_Text textComponent { get; set; }

        public float pointSize { get; set; } = 14f;

        public int characterLimit { get; set; }

        public bool richText { get; set; } = true;

        public bool resetOnDeActivation { get; set; } = true;

        public bool restoreOriginalTextOnEscape { get; set; } = true;

        public bool onFocusSelectAll { get; set; } = true;

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();

        public SelectionEvent onSelect { get; set; } = new SelectionEvent();

        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();

        public TextSelectionEvent onTextSelection { get; set; } = new TextSelectionEvent();

        public TextSelectionEvent onEndTextSelection { get; set; } = new TextSelectionEvent();

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public TouchScreenKeyboardEvent onTouchScreenKeyboardStatusChanged { get; set; } = new TouchScreenKeyboardEvent();

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        protected void SetText(string value, bool sendCallback)
        {
            value ??= "";
            // Text longer than a positive characterLimit is cut before the equality check, so a
            // limit of 3 turns "hello" into "hel", and setting "help" afterwards raises no event.
            // Only the text component's text is updated, with none of the caret or selection
            // handling TMP_InputField does.
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (m_Text == value) return;
            m_Text = value;
            if (textComponent) textComponent.text = value;
            if (sendCallback) onValueChanged.Invoke(value);
        }
    }

    public enum TouchScreenKeyboardStatus
    {
        Visible,
        Done,
        Canceled,
        LostFocus
    }
}

// Stand-in for TextMesh Pro (TMPro: TMP_Text, TextMeshProUGUI, TMP_FontAsset, TMP_InputField and their enums),
// for building and running WeatherOverhaul off the engine. Texts keep what they are told and draw nothing; their
// preferred size is worked out plainly from the characters (half the font size across, 1.2 times it down).
// An input field is typed into by setting text while it has focus; leaving it (DeactivateInputField, a new
// selection in the event system) fires onEndEdit, and OnSubmit on a focused field fires onSubmit then onEndEdit.
using System;
using System.Text.RegularExpressions;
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
        Left = 513,
        Center = 514,
        Right = 516,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1,
        PreserveWhitespace = 2,
        PreserveWhitespaceNoWrap = 3
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
        Masking = 2,
        Truncate = 3,
        ScrollRect = 4,
        Page = 5,
        Linked = 6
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
        Strikethrough = 64
    }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public static class TMP_Settings
    {
        /// <summary>
        /// Null until something sets it here; TMP reads it from its settings asset.
        /// </summary>
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public static class ShaderUtilities
    {
        public static int ID_UnderlayColor = Shader.PropertyToID("_UnderlayColor");
        public static int ID_UnderlayOffsetX = Shader.PropertyToID("_UnderlayOffsetX");
        public static int ID_UnderlayOffsetY = Shader.PropertyToID("_UnderlayOffsetY");
        public static int ID_UnderlayDilate = Shader.PropertyToID("_UnderlayDilate");
        public static int ID_UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        /// <summary>
        /// Strips anything between angle brackets, while TMP removes only the tags it recognises
        /// and shows any others as written.
        /// </summary>
        static readonly Regex Tags = new Regex("<[^>]*>");

        string m_Text = "";
        TMP_FontAsset m_Font;

        public virtual string text
        {
            get => m_Text;
            set
            {
                if (m_Text == value) return;
                m_Text = value ?? "";
                SetVerticesDirty();
            }
        }

        // A new font brings its own material.
        public TMP_FontAsset font
        {
            get => m_Font;
            set
            {
                m_Font = value;
                if (value != null) fontSharedMaterial = value.material;
                SetVerticesDirty();
            }
        }

        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public FontStyles fontStyle { get; set; } = FontStyles.Normal;
        public bool richText { get; set; } = true;
        public bool parseCtrlCharacters { get; set; } = true;
        public float characterSpacing { get; set; }
        // Left, top, right, bottom.
        public Vector4 margin { get; set; }

        public float alpha
        {
            get => color.a;
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        public float preferredWidth => GetPreferredValues(m_Text).x;
        public float preferredHeight => GetPreferredValues(m_Text).y;

        // The widest line across, the lines (wrapped to the rectangle's width where the text wraps) down, plus margins.
        public Vector2 GetPreferredValues(string text)
        {
            string shown = richText ? Tags.Replace(text ?? "", "") : text ?? "";
            float advance = fontSize * (0.5f + characterSpacing / 100f), line = fontSize * 1.2f;
            float room = rectTransform != null ? rectTransform.rect.width - margin.x - margin.z : 0f;
            bool wraps = textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
            float widest = 0f;
            int lines = 0;
            foreach (string part in shown.Split('\n'))
            {
                float width = part.Length * advance;
                widest = Mathf.Max(widest, width);
                // Line counts come from width over room, rounded up, with no breaks at word
                // boundaries as TMP makes: 20 characters at size 36 span 360 across, so a 100-wide
                // room counts 4 lines.
                lines += wraps && room > 0f && width > room ? Mathf.CeilToInt(width / room) : 1;
            }
            return new Vector2(widest + margin.x + margin.z, lines * line + margin.y + margin.w);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable, ISubmitHandler
    {
        public enum LineType
        {
            SingleLine = 0,
            MultiLineSubmit = 1,
            MultiLineNewline = 2
        }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        public class SelectionEvent : UnityEvent<string>
        {
        }

        string m_Text = "";
        TMP_Text m_TextComponent;
        Graphic m_Placeholder;
        TMP_FontAsset m_FontAsset;
        float m_PointSize;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();

        public RectTransform textViewport { get; set; }
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 255f / 255f, 192f / 255f);
        /// <summary>
        /// Stored but never read here; in TMP it decides whether Enter submits the field or starts
        /// a new line.
        /// </summary>
        public LineType lineType { get; set; } = LineType.SingleLine;
        public bool isFocused { get; private set; }

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        // The text shows in the text component; the placeholder shows while there is none.
        void SetText(string value, bool notify)
        {
            value ??= "";
            if (m_Text == value) return;
            m_Text = value;
            Show();
            if (notify) onValueChanged.Invoke(m_Text);
        }

        void Show()
        {
            if (m_TextComponent != null) m_TextComponent.text = m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = m_Text.Length == 0;
        }

        public TMP_Text textComponent
        {
            get => m_TextComponent;
            set
            {
                m_TextComponent = value;
                Show();
            }
        }

        public Graphic placeholder
        {
            get => m_Placeholder;
            set
            {
                m_Placeholder = value;
                Show();
            }
        }

        // The field's font goes to its text and to a text placeholder.
        public TMP_FontAsset fontAsset
        {
            get => m_FontAsset;
            set
            {
                m_FontAsset = value;
                if (m_TextComponent != null) m_TextComponent.font = value;
                if (m_Placeholder is TMP_Text hint) hint.font = value;
            }
        }

        public float pointSize
        {
            get => m_PointSize;
            set
            {
                m_PointSize = value;
                if (m_TextComponent != null) m_TextComponent.fontSize = value;
                if (m_Placeholder is TMP_Text hint) hint.fontSize = value;
            }
        }

        // Takes the focus, and the event system's selection with it.
        public void ActivateInputField()
        {
            if (m_TextComponent == null || !IsActive() || !IsInteractable() || isFocused) return;
            // Focus comes at once here, whereas TMP waits until its next LateUpdate before the
            // field is focused.
            isFocused = true;
            EventSystem events = EventSystem.current;
            if (events != null && !events.alreadySelecting && events.currentSelectedGameObject != gameObject)
            {
                events.SetSelectedGameObject(gameObject);
            }
        }

        // Gives up the focus; the edit ends with the text as it stands.
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused) return;
            isFocused = false;
            Show();
            onEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            onSelect.Invoke(m_Text);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            onDeselect.Invoke(m_Text);
            base.OnDeselect(eventData);
        }

        // Enter: a field without focus takes it; a focused one submits and ends the edit.
        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (!isFocused)
            {
                ActivateInputField();
                return;
            }
            onSubmit.Invoke(m_Text);
            DeactivateInputField();
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }
    }
}

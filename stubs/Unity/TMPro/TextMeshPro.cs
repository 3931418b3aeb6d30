// Stand-in for TextMeshPro (Unity.TextMeshPro): text components hold their text and style and estimate their
// size from the character count; the input field holds its text, focus and events; the dropdown its options.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_SpriteAsset : UnityEngine.Object { }

    public class TMP_Text : MaskableGraphic
    {
        private static readonly Regex Tags = new Regex("<[^>]*>");

        [SerializeField] private string m_Text = string.Empty;
        [SerializeField] private TextAlignmentOptions m_Alignment = TextAlignmentOptions.TopLeft;
        [SerializeField] private bool m_EnableAutoSizing;
        [SerializeField] private TMP_FontAsset m_FontAsset;
        [SerializeField] private Material m_SharedMaterial;
        [SerializeField] private float m_FontSize = 36f;
        [SerializeField] private float m_FontSizeMin = 18f;
        [SerializeField] private float m_FontSizeMax = 72f;
        [SerializeField] private FontStyles m_FontStyle;
        [SerializeField] private float m_OutlineWidth;
        [SerializeField] private TextOverflowModes m_OverflowMode;
        [SerializeField] private bool m_RichText = true;
        [SerializeField] private TMP_SpriteAsset m_SpriteAsset;
        [SerializeField] private TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;

        public string text { get => m_Text; set => m_Text = value ?? string.Empty; }
        /// <summary>
        /// Several properties here, such as alignment and fontStyle, have setters only, while
        /// TMP_Text gives them getters too.
        /// </summary>
        public TextAlignmentOptions alignment { set => m_Alignment = value; }
        public float alpha { set { var c = color; c.a = value; color = c; } }
        public bool enableAutoSizing { get => m_EnableAutoSizing; set => m_EnableAutoSizing = value; }
        public TMP_FontAsset font { get => m_FontAsset; set => m_FontAsset = value; }
        public Material fontSharedMaterial { get => m_SharedMaterial; set => m_SharedMaterial = value; }
        public float fontSize { get => m_FontSize; set => m_FontSize = value; }
        public float fontSizeMax { get => m_FontSizeMax; set => m_FontSizeMax = value; }
        public float fontSizeMin { set => m_FontSizeMin = value; }
        public FontStyles fontStyle { set => m_FontStyle = value; }
        public float outlineWidth { get => m_OutlineWidth; set => m_OutlineWidth = value; }
        public TextOverflowModes overflowMode { set => m_OverflowMode = value; }
        public bool richText { set => m_RichText = value; }
        public TMP_SpriteAsset spriteAsset { get => m_SpriteAsset; set => m_SpriteAsset = value; }
        public TextWrappingModes textWrappingMode { set => m_TextWrappingMode = value; }

        public float preferredHeight => PreferredSize(1);

        /// <summary>
        /// Does nothing here; TMP rebuilds the text mesh and text info.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing) { }

        // Estimated: a character is half the font size wide, a line 1.2 font sizes high; wrapping uses the width.
        internal override float PreferredSize(int axis)
        {
            string plain = m_RichText ? Tags.Replace(m_Text, string.Empty) : m_Text;
            if (plain.Length == 0) return 0f;
            float charWidth = m_FontSize * 0.5f;
            var lines = plain.Split('\n');
            if (axis == 0)
            {
                int longest = 0;
                foreach (var line in lines) longest = Math.Max(longest, line.Length);
                return longest * charWidth;
            }
            float width = rectTransform != null ? rectTransform.rect.width : 0f;
            int count = 0;
            foreach (var line in lines)
            {
                count += m_TextWrappingMode == TextWrappingModes.Normal && width > charWidth
                    ? Math.Max(1, (int)Math.Ceiling(line.Length * charWidth / width))
                    : 1;
            }
            return count * m_FontSize * 1.2f;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable, IPointerClickHandler, ISubmitHandler, ISelectHandler, IDeselectHandler
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }

        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }

        public class OnChangeEvent : UnityEvent<string> { }

        public class SubmitEvent : UnityEvent<string> { }

        public class SelectionEvent : UnityEvent<string> { }

        [SerializeField] private RectTransform m_TextViewport;
        [SerializeField] private TMP_Text m_TextComponent;
        [SerializeField] private Graphic m_Placeholder;
        [SerializeField] private string m_Text = string.Empty;
        [SerializeField] private int m_CharacterLimit;
        [SerializeField] private ContentType m_ContentType;
        [SerializeField] private LineType m_LineType;
        [SerializeField] private bool m_ReadOnly;
        [SerializeField] private bool m_RichText = true;
        [SerializeField] private bool m_OnFocusSelectAll = true;
        [SerializeField] private bool m_ShouldActivateOnSelect = true;
        [SerializeField] private float m_GlobalPointSize = 14f;
        [SerializeField] private Color m_CaretColor;
        [SerializeField] private bool m_CustomCaretColor;
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] private SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] private SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] private SelectionEvent m_OnSelect = new SelectionEvent();
        [SerializeField] private SelectionEvent m_OnDeselect = new SelectionEvent();
        private bool _focused;

        public RectTransform textViewport => m_TextViewport;
        public TMP_Text textComponent => m_TextComponent;
        public Graphic placeholder { get => m_Placeholder; set => m_Placeholder = value; }
        public int characterLimit { set => m_CharacterLimit = value; }
        /// <summary>
        /// Content type, line type, read-only and the caret settings are only stored: no typing is
        /// processed, so the text changes only through text and SetTextWithoutNotify.
        /// </summary>
        public ContentType contentType { set => m_ContentType = value; }
        public LineType lineType { set => m_LineType = value; }
        public bool readOnly { get => m_ReadOnly; set => m_ReadOnly = value; }
        public bool richText { set => m_RichText = value; }
        public bool onFocusSelectAll { set => m_OnFocusSelectAll = value; }
        public bool shouldActivateOnSelect { set => m_ShouldActivateOnSelect = value; }
        public float pointSize { set => m_GlobalPointSize = value; }
        public Color caretColor { set => m_CaretColor = value; }
        public bool customCaretColor { set => m_CustomCaretColor = value; }
        public bool isFocused => _focused;

        public OnChangeEvent onValueChanged => m_OnValueChanged;
        public SubmitEvent onEndEdit => m_OnEndEdit;
        public SubmitEvent onSubmit => m_OnSubmit;
        public SelectionEvent onSelect => m_OnSelect;
        public SelectionEvent onDeselect => m_OnDeselect;

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        private void SetText(string value, bool notify)
        {
            value = value ?? string.Empty;
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            if (m_Text == value) return;
            m_Text = value;
            ForceLabelUpdate();
            if (notify) m_OnValueChanged.Invoke(value);
        }

        public void ForceLabelUpdate()
        {
            if (m_TextComponent != null) m_TextComponent.text = m_Text;
        }

        public void ActivateInputField()
        {
            if (_focused || !IsActive() || !IsInteractable()) return;
            // Focus is set at once and nothing else happens; TMP defers activation to its next
            // update and then selects the text when onFocusSelectAll is set.
            _focused = true;
        }

        public void DeactivateInputField(bool clearSelection)
        {
            if (!_focused) return;
            _focused = false;
            m_OnEndEdit.Invoke(m_Text);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField();
        }

        public void OnSubmit(BaseEventData eventData) => ActivateInputField();

        public void OnSelect(BaseEventData eventData)
        {
            m_OnSelect.Invoke(m_Text);
            if (m_ShouldActivateOnSelect) ActivateInputField();
        }

        public void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField(false);
            m_OnDeselect.Invoke(m_Text);
        }
    }

    /// <summary>
    /// Clicking or submitting opens no option list and there is no value property; TMP_Dropdown
    /// shows its template list on click.
    /// </summary>
    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] private string m_Text;

            /// <summary>
            /// These constructors are internal and there is no image; TMP's OptionData has public
            /// constructors and an image.
            /// </summary>
            internal OptionData() { }

            internal OptionData(string text) { m_Text = text; }

            public string text => m_Text;
        }

        public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] private RectTransform m_Template;
        [SerializeField] private TMP_Text m_CaptionText;
        [SerializeField] private TMP_Text m_ItemText;
        [SerializeField] private List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] private int m_Value;
        [SerializeField] private DropdownEvent m_OnValueChanged = new DropdownEvent();

        public RectTransform template => m_Template;
        public TMP_Text captionText => m_CaptionText;
        public TMP_Text itemText => m_ItemText;
        public List<OptionData> options => m_Options;
        public DropdownEvent onValueChanged => m_OnValueChanged;

        public void AddOptions(List<string> options)
        {
            foreach (var option in options) m_Options.Add(new OptionData(option));
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }

        public void SetValueWithoutNotify(int input)
        {
            m_Value = m_Options.Count == 0 ? 0 : Mathf.Clamp(input, 0, m_Options.Count - 1);
            RefreshShownValue();
        }

        public void RefreshShownValue()
        {
            if (m_CaptionText != null) m_CaptionText.text = m_Value < m_Options.Count ? m_Options[m_Value].text : string.Empty;
        }
    }
}

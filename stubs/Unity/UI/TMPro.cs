// Stand-in for the Unity engine's TextMesh Pro: text, input field and dropdown as property holders; sizes are plain estimates.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight,
        MidlineLeft, MidlineRight, CaplineLeft, BaselineRight
    }

    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace }

    [System.Flags]
    public enum FontStyles { Normal = 0 }

    public enum FontWeight { Regular = 400, Bold = 700 }

    public interface ITextPreprocessor
    {
        string PreprocessText(string text);
    }

    public class TMP_FontAsset : Object
    {
        public Material material;
    }

    public static class TMP_Settings
    {
        private static TMP_FontAsset _default;

        /// <summary>
        /// Unlike TextMesh Pro, which takes the default font from its settings asset, this stub
        /// makes one empty font asset with no material on first read and returns that same one
        /// afterwards.
        /// </summary>
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (_default == null) _default = new TMP_FontAsset { name = "LiberationSans SDF" };
                return _default;
            }
        }
    }

    public abstract class TMP_InputValidator : Object { }

    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        private static readonly Regex Tags = new Regex("<[^>]*>");
        private string _text = "";

        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public float fontSizeMin, fontSizeMax = 72f;
        public bool enableAutoSizing;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public FontStyles fontStyle;
        public FontWeight fontWeight = FontWeight.Regular;
        public float characterSpacing;
        public Vector4 margin;
        public bool richText = true, parseCtrlCharacters = true;
        public float characterWidthAdjustment;
        public int maxVisibleLines = 99999;
        public float outlineWidth;
        public Color32 outlineColor = new Color32(0, 0, 0, 255);
        public ITextPreprocessor textPreprocessor;

        public virtual string text
        {
            get { return _text; }
            set
            {
                string v = value ?? "";
                if (v == _text) return;
                _text = v;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public bool enableWordWrapping
        {
            get { return textWrappingMode != TextWrappingModes.NoWrap; }
            set { textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        }

        private float Width { get { RectTransform r = rectTransform; return r == null ? 0f : r.rect.width - margin.x - margin.z; } }

        public float preferredWidth { get { return GetPreferredValues(_text, 0f, 0f).x; } }
        public float preferredHeight { get { return GetPreferredValues(_text, Width, 0f).y; } }
        public float minWidth { get { return 0f; } }
        public float minHeight { get { return 0f; } }
        public float flexibleWidth { get { return -1f; } }
        public float flexibleHeight { get { return -1f; } }
        public int layoutPriority { get { return 0; } }

        public Vector2 GetPreferredValues() { return GetPreferredValues(_text, Width, 0f); }
        public Vector2 GetPreferredValues(string text) { return GetPreferredValues(text, 0f, 0f); }

        /// An estimate: each character is half the font size wide, each line 1.2 font sizes high;
        /// with wrapping on, a line longer than the width (when one is given) breaks.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string shown = text ?? "";
            if (textPreprocessor != null) shown = textPreprocessor.PreprocessText(shown);
            if (richText) shown = Tags.Replace(shown, "");
            if (shown.Length == 0) return new Vector2(margin.x + margin.z, margin.y + margin.w);
            float glyph = fontSize * 0.5f + characterSpacing * fontSize * 0.01f;
            bool wrap = textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
            float widest = 0f;
            int lines = 0;
            foreach (string line in shown.Split('\n'))
            {
                float w = line.Length * glyph;
                if (wrap && width > 0f && w > width)
                {
                    lines += Mathf.CeilToInt(w / width);
                    w = width;
                }
                else lines += 1;
                widest = Mathf.Max(widest, w);
            }
            lines = Mathf.Min(lines, maxVisibleLines);
            return new Vector2(widest + margin.x + margin.z, lines * fontSize * 1.2f + margin.y + margin.w);
        }

        /// The text's box inside the rectangle, placed by the alignment.
        public Bounds textBounds
        {
            get
            {
                if (_text.Length == 0 || rectTransform == null) return new Bounds(Vector3.zero, Vector3.zero);
                Rect r = rectTransform.rect;
                Vector2 size = GetPreferredValues(_text, Width, 0f);
                size.x = Mathf.Min(size.x, r.width);
                string a = alignment.ToString();
                float x = a.EndsWith("Left") ? r.xMin + size.x * 0.5f : a.EndsWith("Right") ? r.xMax - size.x * 0.5f : r.center.x;
                float y = a.StartsWith("Top") ? r.yMax - size.y * 0.5f : a.StartsWith("Bottom") ? r.yMin + size.y * 0.5f : r.center.y;
                return new Bounds(new Vector3(x, y, 0f), new Vector3(size.x, size.y, 0f));
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable, IPointerClickHandler, ISubmitHandler, ILayoutElement
    {
        public enum ContentType { Password = 7 }
        public enum LineType { SingleLine }
        public enum CharacterValidation { }
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }

        private string _text = "";

        public TMP_Text textComponent;
        public Graphic placeholder;
        public RectTransform textViewport;
        public TMP_FontAsset fontAsset;
        public float pointSize;
        public ContentType contentType;
        public LineType lineType;
        public CharacterValidation characterValidation;
        public TMP_InputValidator inputValidator;
        public int characterLimit;
        public char asteriskChar = '*';
        public bool readOnly, richText = true, customCaretColor;
        public int caretWidth = 1;
        public Color caretColor = Color.white;
        public Color selectionColor = new Color(0.66f, 0.8f, 1f, 0.75f);
        public int selectionStringAnchorPosition, selectionStringFocusPosition;
        public bool shouldActivateOnSelect = true;

        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();
        public SubmitEvent onSubmit = new SubmitEvent();
        public SelectionEvent onSelect = new SelectionEvent();
        public SelectionEvent onDeselect = new SelectionEvent();

        public bool isFocused { get; private set; }

        public string text
        {
            get { return _text; }
            set { Set(value, true); }
        }

        public void SetTextWithoutNotify(string input) { Set(input, false); }

        private void Set(string value, bool notify)
        {
            string v = value ?? "";
            if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
            if (v == _text) return;
            _text = v;
            ForceLabelUpdate();
            if (notify) onValueChanged.Invoke(v);
        }

        // The label shows the value (masked for passwords); the placeholder shows only when it is empty.
        public void ForceLabelUpdate()
        {
            if (textComponent != null)
                textComponent.text = contentType == ContentType.Password ? new string(asteriskChar, _text.Length) : _text;
            if (placeholder != null) placeholder.enabled = _text.Length == 0;
        }

        /// <summary>
        /// Focus is set at once here. In TextMesh Pro the field activates only on its next
        /// LateUpdate and also needs a text component with a font, so isFocused stays false until
        /// then.
        /// </summary>
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable() || isFocused) return;
            isFocused = true;
            selectionStringAnchorPosition = 0;
            selectionStringFocusPosition = _text.Length;
        }

        private void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(_text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            onSelect.Invoke(_text);
            if (shouldActivateOnSelect) ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            onDeselect.Invoke(_text);
            base.OnDeselect(eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField();
        }

        // A focused field hands its value to onSubmit and stops editing; an idle one starts.
        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (!isFocused) { ActivateInputField(); return; }
            onSubmit.Invoke(_text);
            DeactivateInputField();
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }

        public virtual float minWidth { get { return 0f; } }
        public virtual float preferredWidth { get { return textComponent == null ? 0f : textComponent.preferredWidth; } }
        public virtual float flexibleWidth { get { return -1f; } }
        public virtual float minHeight { get { return 0f; } }
        public virtual float preferredHeight { get { return textComponent == null ? 0f : textComponent.preferredHeight; } }
        public virtual float flexibleHeight { get { return -1f; } }
        public virtual int layoutPriority { get { return 1; } }
    }

    public class TMP_Dropdown : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class OptionData
        {
            public string text;
        }

        public class DropdownEvent : UnityEvent<int> { }

        private int _value;

        public RectTransform template;
        public List<OptionData> options = new List<OptionData>();
        public DropdownEvent onValueChanged = new DropdownEvent();
        private GameObject _list;

        public int value
        {
            get { return _value; }
            set { Set(value, true); }
        }

        private void Set(int input, bool notify)
        {
            int v = options.Count == 0 ? 0 : Mathf.Clamp(input, 0, options.Count - 1);
            if (v == _value) return;
            _value = v;
            if (notify) onValueChanged.Invoke(v);
        }

        // Opens the list: a copy of the template named "Dropdown List" under the dropdown.
        public void Show()
        {
            if (!IsActive() || !IsInteractable() || template == null || _list != null) return;
            _list = Object.Instantiate(template.gameObject, transform, false);
            _list.name = "Dropdown List";
            _list.SetActive(true);
        }

        protected override void OnDisable()
        {
            if (_list != null) Object.Destroy(_list);
            _list = null;
            base.OnDisable();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Show();
        }

        public virtual void OnSubmit(BaseEventData eventData) { Show(); }
    }
}

using TMPro;
using UnityEngine;
using UnityEngine.UI;
using CyriBex.Core;

namespace CyriBex.UI
{
    /// <summary>A labelled group: a caption, an optional count or hint on the right, and a hairline.</summary>
    public sealed class KitSection : MonoBehaviour
    {
        private TextMeshProUGUI _label;
        private TextMeshProUGUI _meta;
        private Image _line;
        private bool _rule;
        private TextRole? _labelRole;

        public RectTransform Rect { get { return transform as RectTransform; } }

        internal static KitSection Create(Transform parent, string label, string meta, bool rule)
        {
            RectTransform rect = Parts.Rect("CyriBex.Section", parent);
            KitSection section = rect.gameObject.AddComponent<KitSection>();
            section._rule = rule;
            Parts.Size(rect.gameObject, 0f, 18f);

            section._label = Text.Create(rect, "Label", SectionMath.Caption(label));
            section._label.alignment = TextAlignmentOptions.MidlineLeft;
            section._label.textWrappingMode = TextWrappingModes.Normal;
            section._meta = Text.Create(rect, "Meta", meta ?? "");
            section._meta.alignment = TextAlignmentOptions.MidlineRight;

            section._line = Parts.Flat("Rule", rect);
            section.Restyle();
            return section;
        }

        /// <summary>The caption's text role; Section when unset.</summary>
        public TextRole? LabelRole
        {
            get { return _labelRole; }
            set { if (_labelRole == value) return; _labelRole = value; Restyle(); }
        }

        public string Label { get { return _label.text; } set { _label.text = SectionMath.Caption(value); Place(); } }

        public void SetMeta(string meta) { meta = meta ?? ""; if (_meta.text != meta) _meta.text = meta; Place(); }

        private void OnEnable() { Theme.Changed += Restyle; Restyle(); }

        private void OnDisable() { Theme.Changed -= Restyle; }

        // The hairline and the right-hand hint depend on how wide the column is.
        private void OnRectTransformDimensionsChange() { if (_label != null) Place(); }

        private void Restyle()
        {
            if (_label == null) return;
            TextRole labelRole = _labelRole ?? TextRole.Section;
            Theme.StyleText(_label, labelRole);
            Theme.StyleText(_meta, labelRole);
            _label.color = Theme.TextDim;
            _meta.color = Theme.Faint;
            _line.color = Theme.Line;
            Place();
        }

        // The caption sits on the left, the hint on the right, and the
        // hairline fills what is left between the two.
        private void Place()
        {
            float label = Parts.Width(_label);
            float meta = Parts.Width(_meta);
            float width = Rect.rect.width;
            // Before the first layout the width is 0; Place runs again when the size changes.
            if (width <= 0f) return;

            // The caption takes the width the hint leaves it; the section grows
            // to the caption's preferred height, never below one line.
            const float LineHeight = 18f;
            // With width 200, hint 30 and caption 250, the caption gets min(252, 160) = 160 and
            // wraps; the floor of 1 keeps it positive when the hint fills the row.
            float labelWidth = Mathf.Min(label + 2f,
                Mathf.Max(1f, width - (meta > 0f ? meta + SectionMath.Gap : 0f)));
            float height = Mathf.Max(LineHeight, _label.GetPreferredValues(
                _label.text, labelWidth, 0f).y);
            var elem = GetComponent<LayoutElement>();
            // Writing only on a real change avoids a layout pass whose resize would call Place
            // again.
            if (!Mathf.Approximately(elem.preferredHeight, height))
                elem.preferredHeight = height;

            Parts.Left(_label.rectTransform, 0f, labelWidth, height);
            Parts.Right(_meta.rectTransform, 0f, meta > 0f ? meta + 2f : 0f, height);

            float ruleStart, ruleEnd;
            bool ruleOn = _rule && SectionMath.Rule(width, label, meta, out ruleStart, out ruleEnd);
            RebuildSafe.SetEnabled(_line, ruleOn);
            if (!ruleOn) return;

            RectTransform line = _line.rectTransform;
            line.anchorMin = new Vector2(0f, 0.5f);
            line.anchorMax = new Vector2(1f, 0.5f);
            // The hairline starts 10 past the caption's unwrapped width and ends 10 before the
            // hint; the half-unit offsets make it 1 tall at mid-height.
            line.offsetMin = new Vector2(label > 0f ? label + SectionMath.Gap : 0f, -0.5f);
            line.offsetMax = new Vector2(-(meta > 0f ? meta + SectionMath.Gap : 0f), 0.5f);
        }
    }
}

/*
 * Builds a small bordered plate that floats over a parent and shows a countdown string, with a
 * warning colour option. Create builds the stretch slot, the rounded box and the text. Set and
 * resize events call Place, which sizes the plate from the measured text and hides it when the
 * text is empty. Restyle reapplies theme colours and fonts whenever Theme.Changed fires.
 */
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.UI
{
    // Floating bordered countdown.
    // Width hugs text and cannot exceed the parent inset.
    public sealed class KitCountdownBadge : MonoBehaviour
    {
        private const float Inset = 2f;
        private const float Padding = 6f;
        private const float Height = 16f;
        private RectTransform _plate;
        private RoundedBox _box;
        private TMP_Text _text;
        private bool _warning;

        /// <summary>
        /// The slot stretches over the parent and is ignored by layout, so the plate can sit at the
        /// top-left corner, Inset units in.
        /// </summary>
        internal static KitCountdownBadge Create(Transform parent)
        {
            RectTransform slot = Parts.Rect("CyriBex.Countdown", parent);
            KitCountdownBadge badge = slot.gameObject.AddComponent<KitCountdownBadge>();
            slot.anchorMin = Vector2.zero;
            slot.anchorMax = Vector2.one;
            slot.offsetMax = slot.offsetMin = Vector2.zero;
            slot.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;

            RectTransform plate = badge._plate = Parts.Rect("Badge", slot);
            plate.anchorMin = plate.anchorMax = plate.pivot = new Vector2(0f, 1f);
            plate.anchoredPosition = new Vector2(Inset, -Inset);
            badge._box = RoundedBox.Attach(plate.gameObject);
            badge._box.Fill.raycastTarget = false;
            TextMeshProUGUI text = Text.Create(plate, "Time", "");
            badge._text = text;
            text.alignment = TextAlignmentOptions.Center;
            text.overflowMode = TextOverflowModes.Ellipsis;
            // The text fills the plate minus 3 units on each side.
            RoundedBox.Inset(text.rectTransform, 0f);
            text.rectTransform.offsetMin = new Vector2(3f, 0f);
            text.rectTransform.offsetMax = new Vector2(-3f, 0f);
            badge.Restyle();
            plate.gameObject.SetActive(false);
            return badge;
        }

        public void Set(string value, bool warning = false)
        {
            // Unchanged input skips the text measurement in Place.
            if (_text.text == value && _warning == warning)
            {
                return;
            }
            _text.text = value;
            _warning = warning;
            Place();
        }

        /// <summary>
        /// For example, a slot of 50 and text of 60 give min(46, 66) = 46, and a slot under 4 wide
        /// gives 0.
        /// </summary>
        internal static float Width(float slotWidth, float textWidth)
        {
            return System.Math.Max(0f, System.Math.Min(slotWidth - Inset * 2f, textWidth + Padding));
        }

        private void OnEnable()
        {
            // If this runs before Create has set the fields, Restyle's null check makes it a
            // no-op, and Create calls Restyle itself.
            Theme.Changed += Restyle;
            Restyle();
        }

        private void OnDisable()
        {
            Theme.Changed -= Restyle;
        }

        private void OnRectTransformDimensionsChange()
        {
            // Resizing the parent changes the slot width, which caps the plate.
            if (_text != null)
            {
                Place();
            }
        }

        private void Restyle()
        {
            if (_text == null)
            {
                return;
            }
            Theme.StyleText(_text, TextRole.Count);
            // Auto size lets the text shrink from the theme size down to 10.
            _text.enableAutoSizing = true;
            _text.fontSizeMin = 10f;
            _text.fontSizeMax = Theme.TextSize(TextRole.Count);
            _box.RadiusOverride = Theme.RadiusSmall;
            _box.BorderOverride = 1f;
            _box.Fill.color = Theme.PanelSolid;
            _box.Border.color = Theme.Line;
            _box.Refresh();
            Place();
        }

        private void Place()
        {
            float width = Width(((RectTransform)transform).rect.width, _text.GetPreferredValues(_text.text).x);
            _plate.sizeDelta = new Vector2(width, Height);
            _text.color = _warning ? Theme.Bad : Theme.Text;
            // An empty string hides the plate.
            _plate.gameObject.SetActive(!string.IsNullOrEmpty(_text.text));
        }
    }
}

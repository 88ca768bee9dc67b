using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.UI
{
    /// Building blocks of tips and cards: layout stacks, sizes, labels and rounded frames.
    public static class TipParts
    {
        // A row or a column laid out from its children's own sizes.
        public static RectTransform Stack(Transform parent, string name, bool horizontal, float gap = 0f, RectOffset pad = null)
        {
            RectTransform rect = Parts.Rect(name, parent);
            if (horizontal)
            {
                // A row leaves widths to its children.
                var row = rect.gameObject.AddComponent<HorizontalLayoutGroup>();
                row.spacing = gap; row.padding = pad ?? new RectOffset(); row.childAlignment = TextAnchor.MiddleLeft;
                row.childControlWidth = row.childControlHeight = true;
                row.childForceExpandWidth = row.childForceExpandHeight = false;
            }
            else
            {
                // A column gives its rows the full width.
                var column = rect.gameObject.AddComponent<VerticalLayoutGroup>();
                column.spacing = gap; column.padding = pad ?? new RectOffset(); column.childAlignment = TextAnchor.UpperLeft;
                column.childControlWidth = column.childControlHeight = true;
                column.childForceExpandWidth = true; column.childForceExpandHeight = false;
            }
            return rect;
        }

        /// <summary>
        /// Flexible width, then preferred width and height; a width or height of 0 or less leaves
        /// that axis as it was. A height is also the minimum.
        /// </summary>
        public static LayoutElement Size(Component part, float flexible, float width, float height)
        {
            var le = part.GetComponent<LayoutElement>() ?? part.gameObject.AddComponent<LayoutElement>();
            le.flexibleWidth = flexible;
            if (width > 0f) le.preferredWidth = width;
            if (height > 0f) le.minHeight = le.preferredHeight = height;
            return le;
        }

        public static void Gap(Transform parent, float height)
        {
            Size(Parts.Rect("Gap", parent), 1f, 0f, height);
        }

        public static TextMeshProUGUI Label(Transform parent, string name, string value, float size, Color color,
            bool bold, bool heading, bool wrap, TextAlignmentOptions align)
        {
            TextMeshProUGUI text = Text.Create(parent, name, value);
            if (heading) text.font = Theme.HeadingFont;
            text.fontSize = size;
            text.color = color;
            if (bold) text.fontWeight = FontWeight.Bold;
            text.alignment = align;
            text.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            return text;
        }

        // A padded column on a rounded fill with an outline.
        public static RectTransform Box(Transform parent, string name, Color fill, Color border, float radius, float width, RectOffset pad)
        {
            RectTransform box = Stack(parent, name, false, 0f, pad);
            HudShell.Box(box, fill, border, radius, width);
            return box;
        }

        // A fixed-width tip card: a padded column on the tip fill.
        public static RectTransform Card(Transform parent, string name, float width)
        {
            RectTransform card = Stack(parent, name, false, 0f, new RectOffset(16, 16, 14, 14));
            Size(card, 0f, width, 0f);
            Frame(card, Theme.Tip, Theme.Border, Theme.RadiusTip, 1f);
            return card;
        }

        // Rounds the host's own image and gives it an outline child, reusing both when present.
        public static void Frame(Transform host, Color fill, Color border, float radius, float width)
        {
            Image image = host.GetComponent<Image>();
            if (image == null) image = host.gameObject.AddComponent<Image>();
            image.material = null;
            image.sprite = Shapes.Fill(radius);
            image.type = Image.Type.Sliced;
            image.pixelsPerUnitMultiplier = 1f;
            image.color = fill;
            Transform found = host.Find(PanelLook.OutlineName);
            Image ring = found != null ? found.GetComponent<Image>() : null;
            if (ring == null) ring = RoundedBox.Ring(host, PanelLook.OutlineName);
            ring.sprite = Shapes.Ring(radius, width);
            ring.color = border;
        }
    }
}

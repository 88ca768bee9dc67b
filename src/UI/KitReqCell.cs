/*
 * Builds and drives a requirement tile. Create assembles a rounded frame holding a 30-pixel icon
 * box, a two-text stack (name over the need/have line) and a check glyph. Set then fills those
 * parts from the need, bag and chest counts and records whether the requirement is met. Paint
 * turns that met flag into colours and the tick's visibility. Restyle reapplies theme fonts and
 * text roles before repainting, and it runs again on every theme change while the cell is enabled.
 * LateUpdate grows the cell past its 46-pixel floor when the wrapped texts need more height.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.UI
{
    // One shared requirement tile: icon and need/have text have one fixed home.
    // Both states read by colour.
    public sealed class KitReqCell : MonoBehaviour
    {
        RoundedBox _box;
        RoundedBox _iconBox;
        Image _icon;
        Image _tick;
        TextMeshProUGUI _name;
        TextMeshProUGUI _sub;
        LookStamp _look;
        /// <summary>
        /// Starts true, so a cell painted before its first Set shows the tick and the normal
        /// border.
        /// </summary>
        bool _met = true;

        // When requirements and chest cover are separate, the cell's `have`
        // means "in the bag" — say it. False keeps the shared phrase.
        public bool ShowSourceCounts { get; set; }

        public bool Met => _met;
        /// <summary>
        /// Joins need and bag in the text ReqMath builds when ShowSourceCounts is false; the split
        /// bag/chest phrases do not use it.
        /// </summary>
        public string HaveWord = "have";

        internal static KitReqCell Create(Transform parent)
        {
            var root = Parts.Rect("CyriBex.Req", parent);
            var cell = root.gameObject.AddComponent<KitReqCell>();

            cell._box = RoundedBox.Attach(root.gameObject);
            cell._box.BorderOverride = 1f;
            cell._box.Fill.raycastTarget = false;
            Parts.Size(root.gameObject, 0, 46).flexibleWidth = 1;

            var row = Parts.Row(root.gameObject, 9, TextAnchor.MiddleLeft);
            row.padding = new RectOffset(10, 10, 0, 0);

            var box = Parts.Rect("IconBox", root);
            Parts.Size(box.gameObject, 30, 30);
            cell._iconBox = RoundedBox.Attach(box.gameObject);
            cell._iconBox.RadiusOverride = 4f;
            cell._iconBox.Fill.raycastTarget = false;
            cell._icon = Parts.Flat("Icon", box);
            cell._icon.preserveAspect = true;
            cell._icon.rectTransform.sizeDelta = new Vector2(24, 24);

            var texts = Parts.Rect("Texts", root);
            var stack = texts.gameObject.AddComponent<VerticalLayoutGroup>();
            stack.childAlignment = TextAnchor.MiddleLeft;
            stack.childControlWidth = stack.childControlHeight = true;
            stack.childForceExpandWidth = true;
            stack.childForceExpandHeight = false;
            var sizes = texts.gameObject.AddComponent<LayoutElement>();
            // Zero min and preferred width with flexible width 1 let the text column take only the
            // leftover row width, so long names wrap instead of pushing the tick out.
            sizes.minWidth = sizes.preferredWidth = 0;
            sizes.flexibleWidth = 1;
            cell._name = Text.Create(texts, "Name", "");
            cell._name.alignment = TextAlignmentOptions.MidlineLeft;
            Kit.WrapText(cell._name);
            cell._sub = Text.Create(texts, "Have", "");
            cell._sub.alignment = TextAlignmentOptions.MidlineLeft;
            Kit.WrapText(cell._sub);

            cell._tick = Parts.Flat("Tick", root);
            cell._tick.sprite = Glyphs.Get("check");
            Parts.Size(cell._tick.gameObject, 16, 16);

            // By now _box is set, so this is the first Restyle that actually styles; the one run
            // from OnEnable during AddComponent returned early.
            cell.Restyle();
            return cell;
        }

        // Only the caller knows the language of the have: stored resource or output.
        public void Set(Sprite icon, string name, int need, int bag, int chests = 0)
        {
            _icon.sprite = icon;
            // A null icon hides the Image rather than letting it draw a blank rectangle.
            _icon.enabled = icon != null;
            _name.text = name ?? "";
            // With ShowSourceCounts the bag and chests are reported apart: need 5, bag 2, chests 4
            // fills the chest template as "2/5 in bag · 4 in chests", and chests 0 drops the chest
            // part.
            _sub.text = ShowSourceCounts
                ? (chests > 0
                    ? Core.Lang.T("core.requirement_chests", "{0}/{1} in bag · {2} in chests", bag, need, chests)
                    : Core.Lang.T("core.requirement_bag", "{0}/{1} in bag", bag, need))
                : ReqMath.Text(need, bag, chests, HaveWord);
            // Met is decided from need, bag and chests together, whichever phrasing the text took.
            _met = ReqMath.Met(need, bag, chests);
            Paint();
        }

        void OnEnable()
        {
            Core.Theme.Changed += Restyle;
            // Catches theme changes that happened while the cell was disabled and unsubscribed.
            if (_look.Stale(Core.Theme.Version)) Restyle();
        }

        void OnDisable() => Core.Theme.Changed -= Restyle;

        void LateUpdate()
        {
            // The texts decide the cell height.
            var texts = (RectTransform)_name.transform.parent;
            var layout = GetComponent<LayoutElement>();
            // Adds 12 pixels around the texts and never drops below 46: texts preferring 30 give
            // 46, texts preferring 50 give 62.
            float wanted = Mathf.Max(46, LayoutUtility.GetPreferredHeight(texts) + 12);
            // Writes only on a real change, so a settled cell stops re-dirtying layout every
            // frame.
            if (!Mathf.Approximately(layout.preferredHeight, wanted))
                layout.preferredHeight = wanted;
        }

        void Restyle()
        {
            if (_box == null) return; // Create runs in AddComponent's Awake - too early for styles.
            _name.font = _sub.font = Core.Theme.BodyFont;
            Core.Theme.StyleText(_name, Core.TextRole.List);
            Core.Theme.StyleText(_sub, Core.TextRole.Meta);
            Paint();
            _box.Refresh();
            _iconBox.Refresh();
            _look.Mark(Core.Theme.Version);
        }

        void Paint()
        {
            if (_box == null) return;
            _box.Fill.color = Core.Theme.Raised;
            // An unmet requirement gets a half-strength Bad border and Bad sub text and loses the
            // tick; a met one gets the plain border, dim text and the tick.
            _box.Border.color = _met ? Core.Theme.Border : Core.Theme.Soft(Core.Theme.Bad, 0.5f);
            _iconBox.Fill.color = Core.Theme.Slot;
            _iconBox.Border.color = new Color(0, 0, 0, 0);
            _name.color = Core.Theme.Text;
            _sub.color = _met ? Core.Theme.TextDim : Core.Theme.Bad;
            _tick.gameObject.SetActive(_met);
            _tick.color = Core.Theme.Good;
        }
    }
}

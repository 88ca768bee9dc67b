/*
 * Shows a small notice card with optional icon that holds, fades out and then destroys itself.
 * Create builds a horizontal row sized by a ContentSizeFitter around the icon and text. Update
 * advances an unscaled age and lets ToastMath give the alpha and the end of life. Show replaces
 * the text and restarts the timer. Restyle follows theme changes while the toast is enabled.
 */
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.UI
{
    /// <summary>
    /// A short notice sized to its text so it reads as a card rather than a banner.
    /// </summary>
    public sealed class KitToast : MonoBehaviour
    {
        private RoundedBox _box;
        private Image _glyph;
        private TextMeshProUGUI _text;
        private CanvasGroup _group;

        /// <summary>
        /// Seconds at full opacity before the fade starts; it defaults to ToastMath.Hold.
        /// </summary>
        private float _hold = ToastMath.Hold;
        /// <summary>
        /// Seconds since Create or the last Show; Update adds unscaled time to it.
        /// </summary>
        private float _age;

        public RectTransform Rect { get { return (RectTransform)transform; } }

        public float Hold
        {
            get { return _hold; }
            // A negative hold is clamped to 0, so the fade starts at once.
            set { _hold = Mathf.Max(0f, value); }
        }

        internal static KitToast Create(Transform parent, string text, string glyph)
        {
            RectTransform rt = Parts.Rect("CyriBex.Toast", parent);
            KitToast toast = rt.gameObject.AddComponent<KitToast>();

            // The fade lives on the group so the rounded body, icon, and text leave together.
            toast._group = toast.gameObject.AddComponent<CanvasGroup>();
            // The toast passes clicks through to whatever lies beneath it.
            toast._group.blocksRaycasts = false;
            toast._group.interactable = false;

            toast._box = RoundedBox.Attach(toast.gameObject);
            toast._box.Panel = true;
            toast._box.Hud = true;
            toast._box.BorderOverride = 1f;
            toast._box.Fill.raycastTarget = false;

            GameObject go = toast.gameObject;
            // Width 0 is a starting size; the fitter below resizes the card to its content, with
            // the height from ToastMath.
            Parts.Size(go, 0f, ToastMath.Height);
            // 12 units of padding on each side of the icon and text row.
            Parts.Row(go, ToastMath.Gap, TextAnchor.MiddleLeft).padding = new RectOffset(12, 12, 0, 0);
            ContentSizeFitter fit = go.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // The glyph is optional, and Restyle checks for null before colouring it.
            if (!string.IsNullOrEmpty(glyph))
            {
                toast._glyph = Parts.Flat("Glyph", rt);
                toast._glyph.sprite = Glyphs.Get(glyph);
                Parts.Size(toast._glyph.gameObject, 16f, 16f);
            }

            toast._text = Text.Create(rt, "Text", text ?? "");
            toast.Restyle();
            return toast;
        }

        public void Show(string text)
        {
            _text.text = text ?? "";
            _age = 0f;
            // Restarts the life of a toast that is still alive, so it becomes fully opaque and
            // holds again.
            _group.alpha = 1f;
        }

        private void Update()
        {
            // Unscaled, so it still counts down while something else has paused time.
            _age += Time.unscaledDeltaTime;
            _group.alpha = ToastMath.Alpha(_age, _hold, ToastMath.Fade);
            // Once ToastMath reports the hold and fade are over, the whole object is destroyed.
            if (ToastMath.Done(_age, _hold, ToastMath.Fade)) { Destroy(gameObject); }
        }

        private void OnEnable()
        {
            Theme.Changed += Restyle;
            Restyle();
        }

        private void OnDisable() { Theme.Changed -= Restyle; }

        private void Restyle()
        {
            // Returns early until Create has attached the box, since OnEnable may run first.
            if (_box == null) { return; }
            _box.RadiusOverride = Theme.RadiusTip;
            _text.font = Theme.BodyFont;
            Theme.StyleText(_text, TextRole.Body);
            _text.color = Theme.Text;
            if (_glyph != null) { _glyph.color = Theme.Good; }
            _box.Fill.color = Theme.PanelHud;
            _box.Border.color = Theme.Border;
            _box.Refresh();
        }
    }
}

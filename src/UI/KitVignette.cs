using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.UI
{
    /// <summary>
    /// A darkening over the sides and the bottom of its parent, each band drawn as VignetteMath's
    /// strips fading toward the middle. Where bands cross, the strips stack like the shading they
    /// stand for. It takes no pointer.
    /// </summary>
    public sealed class KitVignette : MonoBehaviour
    {
        internal static KitVignette Create(Transform parent)
        {
            RectTransform rect = Parts.Rect("CyriBex.Vignette", parent);
            Parts.Stretch(rect);
            Parts.Ignore(rect.gameObject);
            KitVignette vignette = rect.gameObject.AddComponent<KitVignette>();
            float side = VignetteMath.SideShare / VignetteMath.Strips;
            float bottom = VignetteMath.BottomShare / VignetteMath.Strips;
            for (int i = 0; i < VignetteMath.Strips; i++)
            {
                // Each strip is shaded for the middle of its step across the band.
                float fade = VignetteMath.Fade((i + 0.5f) / VignetteMath.Strips);
                Strip(rect, "Left", new Vector2(i * side, 0f), new Vector2((i + 1) * side, 1f), VignetteMath.SideAlpha * fade);
                Strip(rect, "Right", new Vector2(1f - (i + 1) * side, 0f), new Vector2(1f - i * side, 1f), VignetteMath.SideAlpha * fade);
                Strip(rect, "Bottom", new Vector2(0f, i * bottom), new Vector2(1f, (i + 1) * bottom), VignetteMath.BottomAlpha * fade);
            }
            return vignette;
        }

        static void Strip(Transform parent, string name, Vector2 min, Vector2 max, float alpha)
        {
            Image strip = Parts.Flat(name, parent);
            RectTransform rect = strip.rectTransform;
            rect.anchorMin = min;
            rect.anchorMax = max;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            strip.color = new Color(0f, 0f, 0f, alpha);
        }
    }
}

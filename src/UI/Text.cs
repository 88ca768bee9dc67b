using CyriBex.Core;
using TMPro;
using UnityEngine;

namespace CyriBex.UI
{
    /// The kit's text: a fresh TMP label in the theme's body style that does not catch the pointer.
    public static class Text
    {
        public static TextMeshProUGUI Create(Transform parent, string name, string value = "")
        {
            var text = Parts.Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            text.raycastTarget = false;
            Theme.StyleText(text, TextRole.Body);
            text.text = value ?? "";
            return text;
        }
    }
}

using System;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using CyriBex.UI;

namespace CyriBex.Core
{
    /// <summary>
    /// The one place that decides how mod text gets its font. Fresh text gets CyriBex' own font stack;
    /// text we adopt only has its face and colour normalised.
    /// </summary>
    public static class HudText
    {
        /// <summary>Fresh text styled through the theme's HUD text role.</summary>
        public static TextMeshProUGUI Create(Transform parent, string name, string value, bool heading = false)
        {
            var t = CyriBex.UI.Text.Create(parent, name, value);
            Style(t, heading);
            return t;
        }

        /// <summary>
        /// Attaches an idempotent styling role to the text. With hudOnly the text keeps its own
        /// typography while the HUD is off. The returned action restores the captured state.
        /// </summary>
        public static Action Style(TMP_Text text, bool heading = false, bool hudOnly = false)
        {
            if (text == null) return delegate { };
            // A disabled role may be one Restore already scheduled for destruction, so a new one
            // is added instead.
            var role = text.GetComponent<HudRole>();
            if (role == null || !role.enabled) role = text.gameObject.AddComponent<HudRole>();
            role.Init(text, heading, hudOnly);
            return role.Restore;
        }

        /// <summary>Applies the idempotent role to every text component under a host without changing layout.</summary>
        public static void StyleChildren(Transform root, bool hudOnly = false, string headingName = null)
        {
            // The marker makes a second call on the same root a no-op, so text added later is not
            // styled by it.
            if (root.GetComponent<HudScope>() != null) return;
            root.gameObject.AddComponent<HudScope>();
            foreach (var text in root.GetComponentsInChildren<TMP_Text>(true))
            {
                var role = text.GetComponent<HudRole>();
                // Text that already carries a live role keeps its settings.
                if (role == null || !role.enabled) Style(text, text.name == headingName, hudOnly);
            }
        }

        private sealed class HudScope : MonoBehaviour {}

        private sealed class HudRole : MonoBehaviour
        {
            private TMP_Text _text;
            private TMP_FontAsset _font;
            private Material _material;
            private FontStyles _style;
            private FontWeight _weight;
            private float _spacing;
            private ITextPreprocessor _preprocessor;
            private bool _heading, _hudOnly;
            private int _version = -1;

            internal void Init(TMP_Text text, bool heading, bool hudOnly)
            {
                // Original state is captured only once, so later Init calls never record themed
                // values as the original.
                if (_text == null)
                {
                    _text = text; _font = text.font; _material = text.fontSharedMaterial;
                    _style = text.fontStyle; _weight = text.fontWeight; _spacing = text.characterSpacing;
                    _preprocessor = text.textPreprocessor;
                }
                // A flag change clears the version so the next Refresh restyles even if the theme
                // is unchanged.
                if (_heading != heading || _hudOnly != hudOnly) { _heading = heading; _hudOnly = hudOnly; _version = -1; }
                Refresh();
            }

            private void OnEnable()
            {
                Theme.Changed += Refresh; Theme.FontsResolved += Refresh; HudShell.EnabledChanged += HudChanged; Refresh();
            }
            private void OnDisable() { Theme.Changed -= Refresh; Theme.FontsResolved -= Refresh; HudShell.EnabledChanged -= HudChanged; }
            /// <summary>
            /// Only hud-only text depends on whether the HUD is on.
            /// </summary>
            private void HudChanged() { if (_hudOnly) { _version = -1; Refresh(); } }

            private void Refresh()
            {
                // A version of -1 never matches, which forces a restyle.
                if (_text == null || _version == Theme.Version) return;
                if (_hudOnly && !HudShell.Enabled) RestoreText();
                else Theme.StyleHudText(_text, _heading);
                _version = Theme.Version;
            }

            /// <summary>
            /// Disabling first unsubscribes, so no event restyles the text between restoring it and
            /// destroying the role.
            /// </summary>
            internal void Restore() { enabled = false; RestoreText(); _text = null; Destroy(this); }
            private void RestoreText()
            {
                if (_text == null) return;
                _text.font = _font; _text.fontSharedMaterial = _material;
                _text.fontStyle = _style; _text.fontWeight = _weight;
                _text.characterSpacing = _spacing; _text.textPreprocessor = _preprocessor;
            }
        }

        /// <summary>Adds no backing or shadow; the returned action has nothing to undo.</summary>
        public static Action Shadow(TMP_Text text) { return delegate { }; }
    }
}

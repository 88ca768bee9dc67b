/*
 * Restyles a native terminal's frame, output text and input field, and records an undo action for
 * each change in one list that Restore replays. Apply styles the three parts separately through
 * Part, which rolls back only the failing part's entries and warns once per part. After Apply,
 * PaintOutput recolours the output through the supplied function whenever it differs from what was
 * last drawn, and Focus tints the input border. Restore returns unpainted text when the game has
 * not replaced it, then undoes everything and clears state.
 */
using System;
using System.Collections.Generic;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Core
{
    /// <summary>Reskins the normal native terminal while active. The native window owns commands,
    /// history, tab completion and output lifetime; this layer only changes visual state and
    /// reverses every successful change on close.</summary>
    internal sealed class TerminalSkin
    {
        private const float PadX = 12f;
        private const float PadY = 8f;
        private const float FieldPad = 10f;
        private readonly string _name;
        private readonly List<Action> _undo = new List<Action>();
        private TMP_Text _output;
        private Image _inputBorder;
        private Func<string, string> _colours;
        private string _nativeText, _drawnText;

        internal TerminalSkin(string name) { _name = name; }

        /// <summary>
        /// The frame panel sits over the image at root/bkg if present, else the window's own image,
        /// else just the window transform. The output and input parts are skipped when the terminal
        /// lacks them.
        /// </summary>
        internal void Apply(Terminal terminal, Color fill, Func<string, string> colours)
        {
            var window = terminal.m_chatWindow;
            Part("frame", delegate
            {
                var root = window.Find("root/bkg");
                var source = root != null ? root.GetComponent<Image>() : window.GetComponent<Image>();
                Panel(source != null ? source.transform : window, source, fill, Theme.RadiusWindow);
            });
            var output = terminal.m_output;
            if (output != null) Part("lines", delegate
            {
                StyleText(output, Theme.Text);
                SkinJournal.Set(_undo, () => output.margin, delegate (Vector4 value)
                {
                    if (output != null) output.margin = value;
                }, OutputMargin(output.margin));
                _output = output; _colours = colours;
            });
            if (terminal.m_input != null) Part("input", delegate { StyleInput(terminal.m_input); });
        }

        /// <summary>
        /// Raises each margin (left, top, right, bottom) to at least the padding without shrinking
        /// larger ones: (4, 20, 4, 2) becomes (12, 20, 12, 8).
        /// </summary>
        internal static Vector4 OutputMargin(Vector4 margin)
        {
            return new Vector4(Math.Max(margin.x, PadX), Math.Max(margin.y, PadY), Math.Max(margin.z, PadX), Math.Max(margin.w, PadY));
        }

        /// <summary>
        /// The undo count taken first marks where this part's entries begin, so a throw undoes only
        /// them and leaves earlier parts applied.
        /// </summary>
        private void Part(string name, Action style)
        {
            int mark = _undo.Count;
            try { style(); }
            catch (Exception err)
            {
                SkinJournal.RestoreSince(_undo, mark);
                MwLog.WarnOnce(_name + "-" + name, _name + " " + name + " styling failed: " + err.Message);
            }
        }

        /// <summary>
        /// The viewport is inset by FieldPad on each side, and caret, selection and font are
        /// swapped only when a text component exists. The final Focus call matches the border to
        /// the field's current focus.
        /// </summary>
        private void StyleInput(GuiInputField input)
        {
            var border = Panel(input.transform, input.targetGraphic, Theme.Slot, Theme.Radius);
            TMP_FontAsset font = input.textComponent != null ? input.fontAsset : null;
            StyleText(input.textComponent, Theme.Text);
            StyleText(input.placeholder as TMP_Text, Theme.Faint);
            var view = input.textViewport;
            if (view != null)
            {
                Vector2 min = view.offsetMin, max = view.offsetMax;
                _undo.Add(() => { if (view != null) { view.offsetMin = min; view.offsetMax = max; } });
                view.offsetMin = new Vector2(min.x + FieldPad, min.y);
                view.offsetMax = new Vector2(max.x - FieldPad, max.y);
            }
            if (input.textComponent != null)
            {
                bool custom = input.customCaretColor; Color caret = input.caretColor, selection = input.selectionColor;
                _undo.Add(delegate
                {
                    if (input == null || input.textComponent == null) return;
                    input.customCaretColor = custom; input.caretColor = caret; input.selectionColor = selection; input.fontAsset = font;
                });
                input.customCaretColor = true; input.caretColor = Theme.Accent; input.selectionColor = Theme.AccentSoft;
                if (Theme.HudFont != null) input.fontAsset = Theme.HudFont;
            }
            _inputBorder = border;
            Focus(input.isFocused);
        }

        /// <summary>
        /// The panel is added as first sibling so it draws behind the native children, and it is
        /// ignored by layout. The native graphic keeps its colour but with alpha 0, and
        /// transparent-mesh culling is turned off; both changes are journalled for undo. The method
        /// returns the border image if one was created.
        /// </summary>
        private Image Panel(Transform parent, Graphic native, Color fill, float radius)
        {
            var rt = HudParts.Stretch("CyriBex.TerminalPanel", parent);
            GameObject go = rt.gameObject;
            // The panel is deactivated before Destroy because Destroy is deferred to the end of
            // the frame.
            _undo.Add(delegate { if (go != null) { go.SetActive(false); UnityEngine.Object.Destroy(go); } });
            rt.SetAsFirstSibling();
            go.AddComponent<LayoutElement>().ignoreLayout = true;
            HudParts.Box(rt, fill, Theme.Border, radius, 1f);
            if (native != null)
            {
                CanvasRenderer renderer = native.canvasRenderer; Color color = native.color; color.a = 0f;
                SkinJournal.Set(_undo, () => renderer.cullTransparentMesh, delegate (bool value)
                {
                    if (renderer != null) renderer.cullTransparentMesh = value;
                }, false);
                SkinJournal.Set(_undo, () => native.color, delegate (Color value)
                {
                    if (native != null) native.color = value;
                }, color);
            }
            Transform border = rt.Find("CyriBex.Border");
            return border != null ? border.GetComponent<Image>() : null;
        }

        /// <summary>
        /// The target colour is written last, after HudText.Style.
        /// </summary>
        private void StyleText(TMP_Text text, Color colour)
        {
            if (text == null) return;
            TMP_FontAsset font = text.font; Material material = text.fontSharedMaterial; Color old = text.color;
            _undo.Add(delegate
            {
                if (text == null) return;
                text.font = font; text.fontSharedMaterial = material; text.color = old;
            });
            _undo.Add(HudText.Style(text, false, false));
            text.color = colour;
        }

        internal void Focus(bool focused) { if (_inputBorder != null) _inputBorder.color = focused ? Theme.Accent : Theme.Border; }

        /// <summary>
        /// Matching the last painted string means nothing new arrived, so a write happens only when
        /// the game's text changes. If the colour function throws, painting stops until the next
        /// Apply.
        /// </summary>
        internal void PaintOutput()
        {
            if (_output == null || _colours == null || _output.text == _drawnText) return;
            try
            {
                string source = _output.text;       // the native text is the only source of truth
                string painted = _colours(source);
                _output.text = painted; _nativeText = source; _drawnText = painted;
            }
            catch (Exception err) { _colours = null; MwLog.WarnOnce(_name + "-output-colours", _name + " output coloring failed: " + err.Message); }
        }

        internal void Restore()
        {
            // Preserve the game's own text updates instead of writing the snapshot back over them.
            if (_output != null && _drawnText != null && _output.text == _drawnText) _output.text = _nativeText;
            // Clearing the references afterwards makes Focus and PaintOutput no-ops until the next
            // Apply.
            SkinJournal.Restore(_undo);
            _inputBorder = null; _output = null; _colours = null; _nativeText = _drawnText = null;
        }
    }
}

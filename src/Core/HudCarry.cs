using CyriBex.UI;
using TMPro;
using UnityEngine;

namespace CyriBex.Core
{
    /// <summary>Carry weight over its maximum, seated above the gear box or the ammo strip.</summary>
    internal static class HudCarry
    {
        private static Setting<bool> _hud;
        private static Panel _panel;
        private static RectTransform _gear, _ammo;
        private static bool _window;

        internal static void Init(Setting<bool> hud)
        {
            _hud = hud;
            Ledger.Add("carry panel", () => { _hud = null; _panel = null; _gear = _ammo = null; });
        }

        internal static void Attach(Transform hudRoot)
        {
            var panelGo = HudShell.Stretch("CyriBex.Carry", hudRoot).gameObject;
            MapHide.Register(panelGo);
            _panel = panelGo.AddComponent<Panel>();
        }

        // The gear box to stand on, or null when it is not shown.
        internal static void Place(RectTransform gearBox) { _gear = gearBox; }

        // The inventory shows its own weight, so the panel steps aside while it is open.
        internal static void Window(bool open) { _window = open; }

        // The ammo strip to stand on while there is no gear box.
        internal static void Ammo(RectTransform strip) { _ammo = strip; }

        [DefaultExecutionOrder(210)]
        private sealed class Panel : MonoBehaviour
        {
            private RectTransform _box;
            private TMP_Text _text;
            private readonly Vector3[] _corners = new Vector3[4];

            private void Awake()
            {
                _box = Parts.Rect("Box", transform);
                _box.anchorMin = _box.anchorMax = _box.pivot = Vector2.zero;
                _box.sizeDelta = new Vector2(150f, 34f);
                HudShell.PanelBox(_box);
                _text = HudText.Create(_box, "Weight", "");
                _text.fontSize = 20f;
                _text.alignment = TextAlignmentOptions.Center;
                Parts.Stretch(_text.rectTransform);
                _box.gameObject.SetActive(false);
            }

            private void OnDestroy()
            {
                if (HudCarry._panel == this) HudCarry._panel = null;
            }

            private void LateUpdate()
            {
                Player p = Player.m_localPlayer;
                bool show = p != null && HudInformationRules.CarryShown(_hud != null && _hud.Value, _window);
                if (_box.gameObject.activeSelf != show) _box.gameObject.SetActive(show);
                if (!show) return;
                float current = p.GetInventory().GetTotalWeight(), maximum = p.GetMaxCarryWeight();
                _text.text = HudInformationRules.WeightText(current, maximum);
                var tone = HudInformationRules.Weight(current, maximum);
                _text.color = tone == HudInformationRules.WeightTone.Over ? Theme.Bad
                    : tone == HudInformationRules.WeightTone.Warning ? Theme.Honey : Theme.HudText;
                RectTransform below = _gear != null ? _gear : _ammo;
                _box.anchoredPosition = new Vector2(30f, HudInformationRules.CarryBottom(below != null ? Top(below) : (float?)null));
            }

            // The top edge of another HUD box in this panel's space.
            private float Top(RectTransform other)
            {
                other.GetWorldCorners(_corners);
                return ((RectTransform)transform).InverseTransformPoint(_corners[1]).y - ((RectTransform)transform).rect.yMin;
            }
        }
    }
}

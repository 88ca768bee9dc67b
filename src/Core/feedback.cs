using HarmonyLib;
using CyriBex.UI;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Core
{
    /// <summary>Screen edge warnings: red pulsing while health is low, a flash when the Eitr bar empties. Tracked, UI toggle, default on.</summary>
    internal static class HudFeedback
    {
        static Setting<bool> _warn;
        static Driver _driver;

        internal static void Init(SettingsPage page)
        {
            // Personal setting, on by default.
            _warn = page.Toggle("low_health_pulse", "Screen edge warnings", true, SettingPolicy.Personal);

            var harmony = new Harmony("miteren.cyribex.core.hudfeedback");
            LedgerTrack.Patch(harmony, "HUD feedback");
            harmony.PatchAll(typeof(Patches));

            // Drops both static references, so the patch and LateUpdate see no driver and no
            // setting.
            Ledger.Add("HUD feedback", () => { _driver = null; _warn = null; });
        }

        /// <summary>Builds the edge layer under the parent, below every other sibling.</summary>
        internal static void Attach(Transform parent)
        {
            var root = HudShell.Stretch("CyriBex.Feedback", parent);
            // Made the first sibling so the edge layer draws beneath the rest of the HUD.
            root.SetAsFirstSibling();
            MapHide.Register(root.gameObject);

            _driver = root.gameObject.AddComponent<Driver>();
        }

        static class Patches
        {
            /// <summary>When the game flashes the empty Eitr bar, the screen edge flashes too.</summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Hud), nameof(Hud.EitrBarEmptyFlash))]
            static void EmptyEitr()
            {
                if (_warn != null && _warn.Value && _driver != null && Player.m_localPlayer != null && !Player.m_localPlayer.IsDead())
                    _driver.Flash();
            }
        }

        sealed class Driver : MonoBehaviour
        {
            KitEdge _healthEdge;
            KitEdge _eitrEdge;
            /// <summary>
            /// Negative infinity makes the flash age infinite, which EitrAlpha treats as silent.
            /// </summary>
            float _flashed = float.NegativeInfinity;
            float _previousEitr;
            Player _player;

            void Awake()
            {
                _healthEdge = Edge("Health");
                _eitrEdge = Edge("Eitr");
            }

            KitEdge Edge(string name)
            {
                var edge = HudShell.Stretch(name, transform).gameObject.AddComponent<KitEdge>();
                edge.raycastTarget = false;
                edge.color = Color.clear;
                return edge;
            }

            internal void Flash()
            {
                _flashed = Time.unscaledTime;
            }

            void LateUpdate()
            {
                var player = Player.m_localPlayer;
                // On a player change, the previous Eitr is taken from the new player so the swap
                // is not read as emptying.
                if (player != _player)
                {
                    _player = player;
                    _previousEitr = player != null ? player.GetEitr() : 0f;
                    _flashed = float.NegativeInfinity;
                }
                bool alive = player != null && !player.IsDead() && !Hud.IsUserHidden() && !WindowInput.Active;
                float eitr = player != null ? player.GetEitr() : 0f;
                bool enabled = _warn != null && _warn.Value;
                // alive implies player is not null here.
                if (alive && enabled && HudFeedbackRules.Depleted(_previousEitr, eitr, player.GetMaxEitr())) Flash();
                // Updated every frame even while disabled, so re-enabling never compares against a
                // stale value.
                _previousEitr = eitr;
                // Cancels any running flash while hidden, dead or disabled.
                if (!alive || !enabled) _flashed = float.NegativeInfinity;

                Paint(_healthEdge, Theme.Bad,
                    HudFeedbackRules.HealthAlpha(enabled, alive,
                        player != null ? player.GetHealth() : 0f,
                        player != null ? player.GetMaxHealth() : 0f,
                        Time.unscaledTime));
                Paint(_eitrEdge, Theme.Eitr, HudFeedbackRules.EitrAlpha(enabled, alive, Time.unscaledTime - _flashed));
            }

            static void Paint(KitEdge edge, Color color, float alpha)
            {
                // Opacity is carried by the canvas renderer. The colour stays opaque and is
                // assigned only when its hue changes, not every frame.
                color.a = 1f;
                if (edge.color != color) edge.color = color;
                edge.canvasRenderer.SetAlpha(alpha);
            }

            void OnDestroy()
            {
                if (_driver == this) _driver = null;
            }
        }
    }

    /// <summary>The warning decisions: testable without a hud.</summary>
    public static class HudFeedbackRules
    {
        /// <summary>The health warning begins at a quarter of the maximum.</summary>
        public const float LowHealthFraction = 0.25f;

        /// <summary>How long the Eitr flash takes to fade.</summary>
        public const float FlashDuration = 0.6f;

        /// <summary>The same deterministic low health pulse for Hud and the static preview. A disabled, dead, full or missing health state is silent.</summary>
        public static float HealthAlpha(bool enabled, bool alive, float health, float maximum, float time)
        {
            // The negated comparisons also reject NaN. Example: a maximum of 200 warns at 50 or
            // below.
            if (!enabled || !alive || !(health > 0f) || !(maximum > 0f) || health > maximum * LowHealthFraction) return 0f;

            // One calm beat every 1.2 seconds: 72 per minute.
            const float Period = 1.2f;
            // The pulse stays between 0.06 and 0.16 alpha.
            return 0.06f + 0.10f * (0.5f + 0.5f * Mathf.Sin(time * Mathf.PI * 2f / Period));
        }

        /// <summary>A real crossing into empty, not a cost larger than the bar before it fired.</summary>
        public static bool Depleted(float previous, float current, float maximum)
        {
            // Requiring the previous value above 0.1 stops an already empty bar from flashing
            // every frame. A negative current value does not count.
            return maximum > 0f && previous > 0.1f && current >= 0f && current <= 0.1f;
        }

        /// <summary>The Eitr flash: a quick fade, always fading, never urgent.</summary>
        public static float EitrAlpha(bool enabled, bool alive, float age)
        {
            if (!enabled || !alive || !(age >= 0f) || !(age < FlashDuration)) return 0f;
            // Example: age 0.3 gives 0.18 * 0.5 = 0.09.
            return 0.18f * (1f - age / FlashDuration);
        }
    }
}

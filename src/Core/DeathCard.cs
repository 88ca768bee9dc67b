/*
 * Builds a full-screen death card after the local player's OnDeath: a dark shade, a title, where
 * and by what the player died, rows for skills, grave offset, the Kept text and respawn, recent
 * hits, and a respawn countdown. A Harmony prefix reads whether the death lowers skills and passes
 * it to the postfix, which calls Show. Show hides native HUD parts through one shared
 * OverlayParts. A Driver on the card keeps those parts hidden each frame until respawn, timeout or
 * the game stops waiting. Close then destroys both objects and restores what was hidden; the
 * setting, the skin switch, HUD teardown and Ledger undo all end at Close.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using CyriBex.UI;
using Object = UnityEngine.Object;

namespace CyriBex.Core
{
    /// <summary>What killed the player, what the death cost, when the respawn comes, and
    /// the recent hits. The native HUD is hidden while the card is up; off leaves
    /// everything native.</summary>
    public static class DeathCard
    {
        /// <summary>Extra row text for what the death kept, set by the module that
        /// owns those rows; absent is nothing extra.</summary>
        public static Func<string> Kept;

        /// <summary>How long the card owns the screen.</summary>
        private const float RespawnSeconds = 10f;

        /// <summary>
        /// Null until Init; Show does nothing while it is null.
        /// </summary>
        private static Setting<bool> _on;

        /// <summary>
        /// The shade and the card are siblings under Root, so Close destroys each one separately.
        /// </summary>
        private static GameObject _root, _shade;
        /// <summary>
        /// One OverlayParts records every hidden native part, so the single Restore in Close brings
        /// all of them back.
        /// </summary>
        private static readonly OverlayParts Native = new OverlayParts();
        /// <summary>Whether a drawn card is up right now.</summary>
        public static bool Active { get { return _root != null; } }

        internal static void Init(SettingsPage page)
        {
            _on = page.Toggle("death_card", "Death card", true, SettingPolicy.Personal, true);
            // Turning it off mid-death restores the native dying note on the same
            // frame — never a window with neither the card nor the vanilla text.
            _on.Changed += Close;
            VanillaSkin.Switched += Close;
            Harmony harmony = new Harmony("miteren.cyribex.core.deathcard");
            // A partial PatchAll is undone before rethrowing, leaving no stray patch when Init
            // fails.
            try { harmony.PatchAll(typeof(Patches)); }
            catch { harmony.UnpatchSelf(); throw; }
            LedgerTrack.Patch(harmony, "death card");
            // Teardown unhooks both events, closes any open card and drops Kept.
            Ledger.Add("death card", () =>
            {
                _on.Changed -= Close; VanillaSkin.Switched -= Close;
                Close(); Kept = null;
            });
        }

        private static void Close()
        {
            // SetActive(false) hides the object at once, since Object.Destroy only takes effect at
            // the end of the frame; nulling the field makes Active false immediately.
            if (_root != null) { _root.SetActive(false); Object.Destroy(_root); }
            _root = null;
            if (_shade != null) { _shade.SetActive(false); Object.Destroy(_shade); }
            _shade = null;
            // Vanilla text goes back whichever ended the card — death,
            // respawn, a new death, or skin off — mirroring the suppression in
            // SuppressNative.
            Native.Restore();
        }

        // ----- presentation -----

        private static void Show(Player player, bool skillsLowered)
        {
            // A new death replaces any card still open, restoring native parts before they are
            // hidden again.
            Close();
            // Shows also receives the skin state and batch mode; when it declines, no card is
            // built and native parts stay visible.
            if (_on == null || !DeathRules.Shows(_on.Value, VanillaSkin.On, Application.isBatchMode)
                || Game.instance == null) return;

            PlayerProfile profile = Game.instance.GetPlayerProfile();
            Vector3 position = player.transform.position;
            bool custom = profile != null && profile.HaveCustomSpawnPoint();
            // Custom spawn point first, else the home point; with no profile the death position
            // itself is used, giving a zero offset. Died at x 120, z -40 with the bed at 100, -10:
            // Grave gets 20 and -30.
            Vector3 bed = custom ? profile.GetCustomSpawnPoint()
                : profile != null ? profile.GetHomePoint() : position;
            bool skillsReset = ZoneSystem.instance != null
                && ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathSkillsReset);

            Skills skills = player.GetSkills();
            // With no skills the factor is 0; otherwise the player's death factor is scaled by the
            // world's reduction rate.
            float factor = skills == null ? 0f : skills.m_DeathLowerFactor * Game.m_skillReductionRate;
            // Kept is read once per card and is null when no module has set it.
            string kept = Kept == null ? null : Kept.Invoke();

            _shade = HudShell.Stretch("CyriBex.DeathShade", Root.Transform).gameObject;
            Image shade = _shade.AddComponent<Image>();
            shade.color = new Color(8f / 255f, 5f / 255f, 4f / 255f, 0.78f);
            // Not a raycast target, so the shade blocks no clicks.
            shade.raycastTarget = false;

            GameObject root = new GameObject("CyriBex.DeathCard", typeof(RectTransform));
            root.transform.SetParent(Root.Transform, false);
            _root = root;
            RectTransform card = (RectTransform)root.transform;
            // Pivot and anchors at top centre, so the card hangs DeathRules.Top below the screen
            // top and grows downward.
            card.pivot = new Vector2(0.5f, 1f);
            card.anchorMin = card.anchorMax = new Vector2(0.5f, 1f);
            card.anchoredPosition = new Vector2(0f, -DeathRules.Top);

            CanvasGroup group = root.AddComponent<CanvasGroup>();
            // The card takes no input; it is display only.
            group.blocksRaycasts = false;
            group.interactable = false;
            VerticalLayoutGroup stack = root.AddComponent<VerticalLayoutGroup>();
            stack.spacing = 8f;
            stack.childAlignment = TextAnchor.MiddleCenter;
            stack.childControlWidth = stack.childControlHeight = true;
            stack.childForceExpandWidth = stack.childForceExpandHeight = false;
            ContentSizeFitter fit = root.AddComponent<ContentSizeFitter>();
            // Both axes fit the preferred size, so the card's size follows its rows.
            fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            TMP_Text title = OverlayParts.Title(root.transform, "Title",
                Lang.T("core.you_died", "You died"), DeathRules.TitleSize);
            HudText.Style(title, true);
            title.color = Theme.Heading;
            title.alignment = TextAlignmentOptions.Center;

            Character killer = player.m_lastHit == null ? null : player.m_lastHit.GetAttacker();
            // No EnvMan gives day 0, biome None gives an empty name, and no attacker gives a null
            // name with level 1. Biome Meadows is looked up as $biome_meadows.
            TMP_Text cause = Kit.Label(root.transform, "Where", DeathRules.Where(
                EnvMan.instance == null ? 0 : EnvMan.instance.GetDay(),
                player.GetCurrentBiome() == Heightmap.Biome.None ? "" : Localization.instance.Localize(
                    "$biome_" + player.GetCurrentBiome().ToString().ToLowerInvariant()),
                killer == null ? null : killer.GetHoverName(),
                killer == null ? 1 : killer.GetLevel()));
            cause.color = Theme.TextDim;
            cause.fontSize = Theme.TextSize(TextRole.List);
            cause.alignment = TextAlignmentOptions.Center;
            Parts.Size(Parts.Rect("Gap", root.transform).gameObject, 0f, 14f);

            KitPanel panel = Kit.Panel(root.transform, null, DeathRules.CardWidth);
            panel.BodySpacing = 16f;
            RectTransform rows = Parts.Rect("Rows", panel.Content);
            VerticalLayoutGroup list = rows.gameObject.AddComponent<VerticalLayoutGroup>();
            list.childControlWidth = list.childControlHeight = true;
            list.childForceExpandWidth = true;
            list.childForceExpandHeight = false;
            // skillsLost only decides whether the Skills row gets the Down tone.
            bool skillsLost = DeathRules.SkillsLost(skillsReset, skillsLowered, factor);
            foreach (KeyValuePair<string, string> row in DeathRules.Rows(
                DeathRules.Skills(skillsReset, skillsLowered, factor),
                DeathRules.Grave(position.x - bed.x, position.z - bed.z, true),
                kept, DeathRules.Respawn(custom)))
            {
                KitStat stat = Kit.Stat(rows, DeathRules.RowText(row.Key), row.Value);
                if (row.Key == "Skills" && skillsLost) stat.Set(row.Value, null, StatMath.Tone.Down);
            }
            // The recent hits block is added only when DeathRecap holds at least one hit.
            if (DeathRecap.Hits.Count > 0)
            {
                TMP_Text recent = Kit.Label(rows, "Hits", Lang.T("core.recent_hits", "Recent hits"));
                recent.color = Theme.TextDim;
                recent.fontSize = Theme.TextSize(TextRole.List);
                recent.alignment = TextAlignmentOptions.Center;
                for (int index = 0; index < DeathRecap.Hits.Count; index++)
                {
                    TMP_Text line = Kit.Label(rows, "Hit", DeathRecap.Hits.Line(index));
                    line.color = Theme.Text;
                    line.fontSize = Theme.TextSize(TextRole.List);
                    line.alignment = TextAlignmentOptions.Center;
                }
            }

            GameObject wait = new GameObject("Respawn", typeof(RectTransform));
            wait.transform.SetParent(panel.Content, false);
            HorizontalLayoutGroup handoff = wait.AddComponent<HorizontalLayoutGroup>();
            handoff.spacing = RespawnSeconds;
            handoff.childAlignment = TextAnchor.MiddleLeft;
            handoff.childControlWidth = handoff.childControlHeight = true;
            handoff.childForceExpandWidth = handoff.childForceExpandHeight = false;
            TMP_Text left = Kit.Label(wait.transform, "Label", "Respawning");
            left.color = Theme.TextDim;
            left.fontSize = Theme.TextSize(TextRole.List);
            KitProgress bar = Kit.Progress(wait.transform, KitProgress.Kind.Thin);
            // A flexible width of 1 lets the bar take the space between the label and the
            // countdown.
            LayoutElement grow = bar.GetComponent<LayoutElement>() ?? bar.gameObject
                .AddComponent<LayoutElement>();
            grow.flexibleWidth = 1f;
            TMP_Text countdown = Kit.Label(wait.transform, "Left", "");
            countdown.color = Theme.TextDim;
            countdown.fontSize = Theme.TextSize(TextRole.List);

            // The Driver lives on the card root, so destroying the root in Close stops its
            // updates.
            Driver driver = root.AddComponent<Driver>();
            driver.Bar = bar;
            driver.Left = countdown;
            driver.Dead = player;

            HudText.StyleChildren(root.transform);
            // Native parts are hidden last, after the whole card is built.
            SuppressNative();
        }

        /// <summary>Hides the native HUD, messages, enemy bars and damage text while
        /// the card owns the screen.</summary>
        private static void SuppressNative()
        {
            if (Hud.instance != null) Native.Hide(Hud.instance.transform);
            if (MessageHud.instance != null) Native.Hide(MessageHud.instance.transform);
            if (EnemyHud.instance != null) Native.Hide(EnemyHud.instance.transform);
            if (DamageText.instance != null) Native.Hide(DamageText.instance.transform);
        }

        private sealed class Driver : MonoBehaviour
        {
            internal KitProgress Bar;
            internal TMP_Text Left;
            internal Player Dead;
            /// <summary>
            /// Time since the card appeared, advanced by frame time.
            /// </summary>
            private float _elapsed;
            private string _shown;

            // Vanilla may reshow its parts later in the frame; holding them
            // down last keeps them off.
            private void LateUpdate() { SuppressNative(); }

            private void Update()
            {
                // The card owns the screen until respawn and yields at once
                // when the new body exists or the game stops waiting.
                _elapsed += Time.deltaTime;
                SuppressNative();
                Bar.Set(DeathRules.Fraction(_elapsed, RespawnSeconds));
                string left = DeathRules.Countdown(_elapsed, RespawnSeconds);
                // The countdown label is rewritten only when its text changes, not every frame.
                if (left != _shown)
                {
                    _shown = left;
                    Left.text = left;
                }
                Player live = Player.m_localPlayer;
                // Reborn means a local player exists that is not the dead body and is alive.
                bool reborn = live != null && live != Dead && !live.IsDead();
                // Closes on the rule's timeout or rebirth, or at once if the game is gone or no
                // longer waiting for a respawn.
                if (DeathRules.Done(_elapsed, RespawnSeconds, reborn)
                    || Game.instance == null || !Game.instance.WaitingForRespawn())
                    Close();
            }
        }

        // ----- launch -----

        [HarmonyPatch]
        private static class Patches
        {
            /// <summary>Whether this death lowers skills, read before OnDeath runs.</summary>
            [HarmonyPrefix, HarmonyPatch(typeof(Player), "OnDeath")]
            private static void Before(Player __instance, out bool __state)
            {
                // Stays false when the read fails or the player is not local, so the postfix then
                // sees no skill loss.
                __state = false;
                try
                {
                    // HardDeath is private, so it is reached through Traverse, and it is read
                    // before OnDeath changes anything.
                    __state = __instance == Player.m_localPlayer
                        && Traverse.Create(__instance).Method("HardDeath").GetValue<bool>();
                }
                // Throwing here would take OnDeath down with it.
                catch (Exception)
                {
                }
            }

            /// <summary>After OnDeath, for the local player only.</summary>
            [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnDeath")]
            private static void After(Player __instance, bool __state)
            {
                // Deaths of other players get no card.
                if (__instance != Player.m_localPlayer) return;
                try { Show(__instance, __state); }
                catch (Exception exception)
                {
                    // A half-built card is closed so native parts come back.
                    Close();
                    MwLog.WarnOnce("death-card", "Death card unavailable: " + exception.Message);
                }
            }

            /// <summary>Scene teardown: the card goes before the HUD it hides parts of.</summary>
            [HarmonyPrefix, HarmonyPatch(typeof(Hud), "OnDestroy")]
            private static void DestroyHud() { Close(); }
        }
    }
}

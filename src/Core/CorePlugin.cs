/*
 * Entry point loaded by BepInEx: Awake brings modules up in a fixed order and ends with
 * ModuleLife.CoreUp, while the per-frame callbacks drive the modules' Pump methods. Many inits run
 * through Isolated, which takes a Ledger mark first. If that init throws, whatever it registered
 * with Ledger since the mark is undone and, in the page form, the settings it added are hidden,
 * while the rest of Awake continues. One core settings page is shared by many inits, with Group
 * and ShowOn calls placed between them. OnDestroy removes the quit hook and shuts the core down.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using CyriBex.UI;

namespace CyriBex.Core
{
    [BepInPlugin("miteren.cyribex.core", "Cyribex: Core", "1.0.1")]
    public class CorePlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            // Subscribed here and removed in OnDestroy, so a destroyed plugin leaves no handler on
            // the static quitting event.
            Application.quitting += Ledger.BeginQuit;
            SafeRegister.Warning = m => MwLog.Warn(m);
            LangLoader.Init();
            // The session test is evaluated on each call, reading ZNet.instance at that moment.
            ModuleLife.InSession = () => ZNet.instance != null;
            Isolated("RoutedRpcGuard-init", "Routed sender guard", RoutedRpcGuard.Init);
            VanillaItemCatalog.Init();
            RuntimePrefabs.Init();
            Isolated("MissingPrefabLog-init", "Missing prefab log", MissingPrefabLog.Init);
            Isolated("PackWorn-init", "Pack worn presentation", PackWorn.Init);
            IconBake.Init();
            Isolated("StableObjectId-init", "Saved object identity", StableObjectId.Init);
            // Both persistence inits share one isolation: if the second throws, the Ledger entries
            // added by the first are undone too.
            Isolated("InventoryPersistence-init", "Inventory overflow persistence", () =>
            {
                PlayerInventoryPersistence.Init();
                InventoryPersistence.Init();
            });
            Isolated("ContainerWorldProjection-init", "Container world projection",
                ContainerWorldProjection.Init);
            Theme.Init(m => MwLog.Warn(m));
            Ledger.Add("overlay hides", OverlayParts.Teardown);
            Ledger.Add("waiting switches", RebuildSafe.Clear);
            Keys.Init(m => MwLog.Warn(m));
            MeadGlass.Init();
            KitSearch.Init();
            WindowInput.Init("miteren.cyribex.core");
            SettingsWindow.Register();
            PauseMenuSettings.Init();
            JoinRefusalDialog.Init();
            PlacementGuard.Init();
            Afflictions.Init();
            StaminaCosts.Init();
            VanillaText.Init();
            SettingsSync.Init();
            Isolated("AdminRoster-init", "Admin roster", AdminRoster.Init);
            BulkTables.Init();
            MapData.Init();
            PinTeleport.Init();

            // corePage is created once and handed to the inits that add core settings; each Group
            // or ShowOn call comes before the inits that follow it, so moving an init past one
            // changes which call precedes it.
            var corePage = Settings.Page(Config, "core", "Core");
            Isolated(corePage, "SavedExtraData-init", "Saved objects extra data",
                () => SavedExtraData.Init(corePage));
            corePage.ShowOn("general");
            corePage.Group("Menus");
            MainMenuMods.Init();
            corePage.Group("Game windows");
            VanillaSkin.Init(corePage);
            PlayerCursor.Init(corePage);
            Isolated("CompactItemTips-init", "Compact item tips", CompactItemTips.Init);
            Isolated("TooltipScroll-init", "Tooltip scroll", TooltipScroll.Init);
            corePage.Group("Menus");
            Isolated(corePage, "TitleMenu-init", "Title menu", () => TitleMenu.Init(corePage));
            Isolated(corePage, "TitleParty-init", "Title party", () => TitleParty.Init(corePage));
            Isolated(corePage, "CharacterSelect-init", "Character selection",
                () => CharacterSelect.Init(corePage));
            Isolated(corePage, "LoadingOverlay-init", "Loading overlay",
                () => LoadingOverlay.Init(corePage));
            Isolated(corePage, "RespawnWatch-init", "Respawn watch", RespawnWatch.Init);
            Isolated("NativeLogNoise-init", "Log noise filter", NativeLogNoise.Init);
            Isolated(corePage, "WhatsNew-init", "What's new", () => WhatsNew.Init(corePage));
            corePage.Group("Game windows");
            ItemOrigin.Init();
            Isolated("DeathRecap-init", "Death recap", DeathRecap.Init);
            Isolated(corePage, "DeathCard-init", "Death card", () => DeathCard.Init(corePage));
            Isolated(corePage, "SmallSkins-init", "Text counter and trader prices", SmallSkins.Init);
            Isolated(corePage, "PasswordPromptSkin-init", "Password prompt", PasswordPromptSkin.Init);
            corePage.ShowOn("hud");
            corePage.Group("HUD");
            HudShell.Init(corePage);
            WeatherDisplay.Init();
            corePage.Group("Compass pins");
            CompassPins.Init(corePage);
            corePage.Group("HUD");
            HudDock.Init();
            HudPickup.Init(corePage);
            CyriBex.UI.KeyHints.Init(corePage);
            // Passing null to ShowOn and Group ends the HUD grouping before the remaining inits.
            corePage.ShowOn(null);
            corePage.Group(null);
            CompendiumBookTabs.Init();
            // These old key names are handed to DropRetired together with Config; the end-of-line
            // notes say what took each group's place.
            Settings.DropRetired(Config, "tooltip_mod", "MainMenuModList", // two menu lines → one
                "compass_pins_own", "compass_pins_portal", "compass_pins_boss", "compass_pins_players",
                "compass_pins_grave", "compass_pins", "compass_pin_distance", // one pin toggle
                "hud_gear", "eitr_flash", "hud_size", "hud_wind");           // informational HUD hidden; presentation kept
            // Reached only if no init outside Isolated has thrown above.
            ModuleLife.CoreUp();
        }

        /// <summary>Runs one module's init; a failure undoes what it registered and
        /// hides the settings it added.</summary>
        private static void Isolated(SettingsPage page, string key, string name, Action init)
        {
            int mark = Ledger.Mark();
            // Example: the page holds 12 settings and the init adds 3, then throws; indices 12 to
            // 14 are hidden and the first 12 stay as they were.
            int count = page.Settings.Count;
            try { init(); }
            catch (Exception exception)
            {
                // Hooks and live teardown hung off the catcher go with this
                // module, not after it — they would keep firing into things
                // that were never brought up.
                Ledger.UndoSince(mark, m => MwLog.Warn(m));
                // Settings created afterwards are the break.
                for (int index = count; index < page.Settings.Count; index++)
                    page.Hide(page.Settings[index]);
                MwLog.WarnOnce(key, name + " unavailable: " + exception.Message);
            }
        }

        /// <summary>Init-time work outside the settings page. Caught by name so the
        /// log says which one broke.</summary>
        private static void Isolated(string key, string name, Action init)
        {
            // Same Ledger rollback as the page form, for inits that add no settings.
            int mark = Ledger.Mark();
            try { init(); }
            catch (Exception exception)
            {
                Ledger.UndoSince(mark, m => MwLog.Warn(m));
                MwLog.WarnOnce(key, name + " unavailable: " + exception.Message);
            }
        }

        private void Start()
        {
            // The first pumps run here as well, before the first Update.
            ModuleSetParity.Refresh();
            RuntimePrefabs.Pump();
            ModuleSetParity.Pump();
            // Order: core first, then the rest by title.
            string[] loaded = Settings.All.OrderBy(p => p.Module == "core" ? 0 : 1)
                .ThenBy(p => p.Title).Select(p => p.Title).ToArray();
            MwLog.Info("CyriBex 1.0.1: " + loaded.Length + " modules loaded (" + string.Join(", ", loaded) + ")");
        }

        private void Update()
        {
            RuntimePrefabs.Pump();
            ModuleSetParity.Pump();
            ModuleLife.Pump();
            Player local = Player.m_localPlayer;
            // A player still loading counts as no player, so RestoreLiveValues gets null until
            // loading ends.
            Settings.RestoreLiveValues(local != null && !local.m_isLoading ? local : null);
            SessionWatch.Pump();
            BulkTables.Pump();
            LangLoader.Pump();
            Theme.Pump();
            Keys.Pump();
            Keys.PumpFarmingPlanting();
            IconBake.Pump();
        }

        private void LateUpdate()
        {
            // Each pump has its own try and WarnOnce key, so one failing pump does not stop the
            // pumps after it in the same frame.
            try { RebuildSafe.Pump(); }
            catch (Exception exception) { MwLog.WarnOnce("pump.rebuild", "UI rebuild failed: " + LedgerRules.Reason(exception)); }
            // Host switches follow their overlay before input uses the frame's owner.
            try { KitHostStrip.Pump(); }
            catch (Exception exception) { MwLog.WarnOnce("pump.hosttabs", "Host tabs failed: " + LedgerRules.Reason(exception)); }
            // Input after every owner has adopted its current host state.
            try { WindowInput.Pump(); }
            catch (Exception exception) { MwLog.WarnOnce("pump.input", "Window input failed: " + LedgerRules.Reason(exception)); }
            try { CyriBex.UI.KeyHints.Pump(); }
            catch (Exception exception) { MwLog.WarnOnce("pump.hints", "Key hints failed: " + LedgerRules.Reason(exception)); }
            try { HudChat.Pump(); }
            catch (Exception exception) { MwLog.WarnOnce("pump.chat", "Chat presentation failed: " + LedgerRules.Reason(exception)); }
        }

        private void OnDestroy()
        {
            Application.quitting -= Ledger.BeginQuit;
            // Container contents are captured before CoreDown runs.
            ContainerWorldProjection.CaptureBeforeSuspend();
            ModuleLife.CoreDown();
            // Once-only warning keys and recorded listener failures are cleared last.
            MwLog.ClearOnce();
            Setting.ClearListenerFailures();
        }
    }
}

/*
 * Builds one module's list of settings, each bound to a key in the config file's "Settings"
 * section. The factory methods create the entry and setting, then hand it to Add, which stamps the
 * module, key, label, policy and the current group, view and fold. Group, Fold and ShowOn set
 * sticky state that applies to every row added afterwards until changed again, so call order
 * shapes the screen layout. Add also passes each row to SettingsSync.Seed, raises the global
 * change event and checks page rules, warning at most once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using Splatform;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;
using CyriBex.UI;

namespace CyriBex.Core
{
    // <summary>Declares a module's settings, bound to its own config section.</summary>
    public sealed class SettingsPage
    {
        private readonly ConfigFile _config;
        public string Module { get; private set; }
        public string Title { get; private set; }
        private readonly List<Setting> _settings = new List<Setting>();
        public IList<Setting> Settings { get { return _settings.AsReadOnly(); } }
        private readonly List<LiveToggleSetting> _live = new List<LiveToggleSetting>();
        /// <summary>
        /// Set after the first rule warning, so later issues on this page are not logged.
        /// </summary>
        private bool _warned;
        /// <summary>
        /// Current group, view and fold; Add copies each into every setting it registers.
        /// </summary>
        private string _section;
        private string _view;
        private string _fold;
        private const string Section = "Settings";

        internal SettingsPage(ConfigFile config, string module, string title)
        {
            _config = config;
            Module = module;
            Title = title;
        }

        public Setting<bool> Toggle(string key, string label, bool value,
            SettingPolicy policy = SettingPolicy.Personal, bool advanced = false)
        {
            var entry = _config.Bind(Section, key, value, label);
            return Add(new Setting<bool>(entry, SettingKind.Toggle,
                SettingText.ParseBool, SettingText.FormatBool), key, label, policy, advanced);
        }

        /// <summary>
        /// Uses min as the shown minimum.
        /// </summary>
        public Setting<float> Slider(string key, string label, float value,
            float min, float max, float step,
            SettingPolicy policy = SettingPolicy.Personal, bool advanced = false)
        { return Slider(key, label, value, min, max, step, min, policy, advanced); }

        public Setting<float> Slider(string key, string label, float value,
            float min, float max, float step, float shownMin,
            SettingPolicy policy = SettingPolicy.Personal, bool advanced = false)
        {
            var entry = _config.Bind(Section, key, value,
                new ConfigDescription(label, new AcceptableValueRange<float>(min, max)));
            // Out-of-range text is rejected before snapping: with min 0 and max 10, "11" throws
            // FormatException, while "3.3" is passed to SliderMath.Snap.
            Func<string, float> parse = t => {
                var v = SettingText.ParseFloat(t);
                if (v < min || v > max) throw new FormatException();
                return SliderMath.Snap(v, min, max, step);
            };
            var s = new Setting<float>(entry, SettingKind.Slider, parse,
                v => SliderMath.Format(v, step)) { Min = shownMin, Max = max, Step = step };
            return Add(s, key, label, policy, advanced);
        }

        // <summary>Labels the value 0 recedes into, for a slider that means off.</summary>
        public Setting<float> LabelZero(Setting<float> slider, string label)
        {
            if (slider == null) throw new ArgumentNullException("slider");
            // The check reads Min, the shown minimum, so the displayed range must include 0.
            if (slider.Kind != SettingKind.Slider || slider.Min > 0 || slider.Max < 0)
                throw new ArgumentException("setting '" + slider.Id + "' is not a slider that reaches 0");
            // An empty label clears any earlier zero label.
            slider.ZeroLabel = string.IsNullOrEmpty(label) ? null : label;
            return slider;
        }

        public Setting<string> Choice(string key, string label, string value, string[] options,
            SettingPolicy policy = SettingPolicy.Personal, bool advanced = false)
        {
            var entry = _config.Bind(Section, key, value,
                new ConfigDescription(label, new AcceptableValueList<string>(options)));
            Func<string, string> parse = t => {
                // Matching ignores case and surrounding spaces but returns the option's own
                // spelling, so " high " stores "High" when the options contain "High".
                var m = options.FirstOrDefault(o => string.Equals(o, t.Trim(),
                    StringComparison.OrdinalIgnoreCase));
                if (m == null) throw new FormatException();
                return m;
            };
            var s = new Setting<string>(entry, SettingKind.Choice, parse, v => v) { Options = options };
            return Add(s, key, label, policy, advanced);
        }

        public Setting<string> Text(string key, string label, string value,
            SettingPolicy policy = SettingPolicy.Personal, bool advanced = false)
        {
            var entry = _config.Bind(Section, key, value, label);
            // Null text is stored as empty.
            return Add(new Setting<string>(entry, SettingKind.Text, t => t ?? "", v => v),
                key, label, policy, advanced);
        }

        public KeySetting Key(string key, string keyId, string label, bool advanced = false)
        {
            // No config entry is bound here, and key settings are always personal.
            return Add(new KeySetting { KeyId = keyId }, key, label,
                SettingPolicy.Personal, advanced);
        }

        // <summary>An action for the settings screen; no config value behind it.</summary>
        public ButtonSetting Button(string key, string label, string buttonLabel,
            Action onClick, bool advanced = false)
        { return Button(key, label, buttonLabel, onClick, null, advanced); }

        public ButtonSetting Button(string key, string label, string buttonLabel,
            Action onClick, Func<bool> canEdit, bool advanced = false)
        {
            return Add(new ButtonSetting(buttonLabel, onClick, canEdit), key, label,
                SettingPolicy.Personal, advanced);
        }

        // <summary>Hides a setting from the settings screen.</summary>
        public void Hide(Setting setting) { if (setting != null) setting.Hidden = true; }

        // <summary>A toggle that applies the moment it is flipped, mid-game too.</summary>
        public Setting LiveToggle(string key, string label, Func<bool> read,
            Action<bool> write, Func<bool> canEdit, bool keepOnReset = false, bool persist = true)
        {
            // With persist false nothing is bound and the entry is null; otherwise the saved
            // default is false.
            var entry = persist ? _config.Bind(Section, key, false, label) : null;
            var s = new LiveToggleSetting(read, write, canEdit, keepOnReset, entry);
            Add(s, key, label, SettingPolicy.Personal, false);
            // Listing it here is what lets RestoreLiveValues reapply it later.
            _live.Add(s);
            return s;
        }

        // <summary>Re-applies each toggle's saved state to the character the player has now.</summary>
        internal void RestoreLiveValues(object player)
        {
            foreach (var l in _live)
            {
                // A failing toggle is logged once per id and does not stop the rest.
                try { l.Restore(player); }
                catch (Exception e) { MwLog.WarnOnce("setting.restore." + l.Id,
                    "could not restore " + l.Id + ": " + e.Message); }
            }
        }

        // <summary>Titles the rows that follow; a dividing line carrying its own header.</summary>
        public void Group(string name) { _section = name; }

        // <summary>Nests the rows that follow inside a collapsible branch.</summary>
        public void Fold(string name) { _fold = string.IsNullOrEmpty(name) ? null : name; }

        // <summary>Shows the rows that follow only on the named view.</summary>
        public void ShowOn(string view) { _view = view; }

        /// <summary>
        /// Sets only Needs; a NeedsValue set earlier stays.
        /// </summary>
        public void Depends(Setting setting, Setting on)
        { if (setting != null) setting.Needs = on; }

        public void Depends(Setting setting, Setting on, string value)
        {
            if (setting == null) return;
            setting.Needs = on;
            setting.NeedsValue = value;
        }

        // <summary>Adds a row built and bound by the page itself; for UI the setting kinds do not
        // describe.</summary>
        internal void AddRaw(Setting s)
        {
            // Skips Add, so this row gets no module, key or layout stamping, no sync seeding, no
            // change event and no rule check.
            _settings.Add(s);
        }

        // <summary>A farming shortcut shows and applies only while its farming mode is
        // active.</summary>
        public FarmingShortcutSetting Key(string key, string label,
            KeyboardShortcut value, Func<bool> planting, Action pressed)
        {
            // Only the module named "farming" may create these; any other throws.
            if (Module != "farming")
                throw new InvalidOperationException("planting shortcuts belong to Farming");
            var entry = _config.Bind(Section, key, value, label);
            var setting = new FarmingShortcutSetting(entry);
            // The registry id joins module and key, e.g. "farming.plant"; registration happens
            // before Add, and the row is always personal and advanced.
            setting.Register(Module + "." + key, planting, pressed);
            return Add(setting, key, label, SettingPolicy.Personal, true);
        }

        private T Add<T>(T s, string key, string label, SettingPolicy policy, bool advanced)
            where T : Setting
        {
            s.Module = Module;
            s.Key = key;
            s.Label = label;
            s.Policy = policy;
            s.Advanced = advanced;
            s.Category = _section;
            s.View = _view;
            s.Fold = _fold;
            // Seeding runs before the row joins the list and before the change event fires.
            SettingsSync.Seed(s);
            _settings.Add(s);
            CyriBex.Core.Settings.RaiseAnyChanged();
            // Every row so far is checked again on each add, each flagged when it is advanced or
            // shown on a different view from the new row.
            var issues = SettingRules.CheckPage(Module, _settings.Select(
                x => new KeyValuePair<string, bool>(x.Key, x.Advanced || x.View != s.View)));
            if (issues.Count > 0 && !_warned)
            {
                _warned = true;
                foreach (var issue in issues) MwLog.Warn("settings: " + issue);
            }
            return s;
        }
    }
}

/*
 * Builds, caches and tracks one settings page per foreign plugin config. Pages builds the list
 * lazily from Chainloader plugins plus any entries added through AddForTests. Make turns each
 * config entry into a ForeignSetting, and each config file gets a SettingChanged handler that
 * notifies the matching setting. Invalidate detaches those handlers and drops the cache so the
 * next read rebuilds it, and ForeignKeyOwner searches the cached pages for a key binding already
 * in use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using CyriBex.UI;

namespace CyriBex.Core
{
    // Adapts every OTHER BepInEx plugin's config file into `Setting`s so grafted pages render without a
    // second config UI. Conventions are the de-facto standard: BepInEx.ConfigurationManager's
    // [Browsable]/[DispName]/[Category]/[IsAdvanced]/[Order]/[ReadOnly] tags and ranged/list acceptable
    // values. Enumeration is direct from Chainloader.PluginInfos.
    public static class OtherMods
    {
        /// <summary>
        /// Plugins whose GUID starts with this prefix, compared ignoring case, are left out, so the
        /// suite's own configs get no page here.
        /// </summary>
        private const string OwnPrefix = "miteren.cyribex";
        /// <summary>
        /// Each config file paired with the handler attached to it, kept so Invalidate can remove
        /// exactly those handlers.
        /// </summary>
        private static readonly List<KeyValuePair<ConfigFile, EventHandler<SettingChangedEventArgs>>> Hooks = new List<KeyValuePair<ConfigFile, EventHandler<SettingChangedEventArgs>>>();
        private static readonly List<KeyValuePair<string, KeyValuePair<string, ConfigFile>>> Extra = new List<KeyValuePair<string, KeyValuePair<string, ConfigFile>>>();
        private static List<SettingsPage> _pages;
        /// <summary>
        /// Set once the cleanup callback is registered, so Build registers it only once until that
        /// callback runs and clears the flag again.
        /// </summary>
        private static bool _ledgered;

        /// <summary>
        /// A null cache triggers a full rebuild first. The result is a read-only view.
        /// </summary>
        public static IList<SettingsPage> Pages { get { if (_pages == null) Build(); return _pages.AsReadOnly(); } }

        internal static void AddForTests(string guid, string name, ConfigFile config)
        {
            Extra.Add(new KeyValuePair<string, KeyValuePair<string, ConfigFile>>(guid, new KeyValuePair<string, ConfigFile>(name, config)));
            Invalidate();
        }

        // After any config-driven reload, so normalized values show instead of stale key text.
        public static void Invalidate()
        {
            foreach (var hook in Hooks) hook.Key.SettingChanged -= hook.Value;
            Hooks.Clear();
            _pages = null;
        }

        public static string KeyClash(string combo, Setting except)
        {
            return Keys.CheckForeign(combo, c => ForeignKeyOwner(c.ToString(), except));
        }

        public static string ForeignKeyOwner(string combo, Setting except = null)
        {
            // Null and None mean no binding and never clash. Otherwise the first Key setting other
            // than except whose LocalText equals combo wins. For example, F5 bound on page Foo
            // under label Toggle returns Foo (Toggle).
            if (combo == null || combo == "None") return null;
            foreach (var page in Pages)
                foreach (var s in page.Settings)
                    if (!ReferenceEquals(s, except) && s.Kind == SettingKind.Key && s.LocalText == combo)
                        return page.Title + " (" + s.Label + ")";
            return null;
        }

        private static void Build()
        {
            // The cleanup callback drops the cache, the test entries and this flag, so a later
            // Build starts fresh and registers the callback again.
            if (!_ledgered) { _ledgered = true; Ledger.AddShared("other mods", () => { Invalidate(); Extra.Clear(); _ledgered = false; }); }
            _pages = new List<SettingsPage>();
            var all = new List<KeyValuePair<string, KeyValuePair<string, ConfigFile>>>();
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                if (info == null || info.Instance == null || info.Metadata == null) continue;
                if (info.Metadata.GUID.StartsWith(OwnPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                all.Add(new KeyValuePair<string, KeyValuePair<string, ConfigFile>>(info.Metadata.GUID, new KeyValuePair<string, ConfigFile>(info.Metadata.Name, info.Instance.Config)));
            }
            all.AddRange(Extra);
            // Test entries are merged in before sorting, and pages are ordered by mod name
            // ignoring case.
            foreach (var p in all.OrderBy(x => x.Value.Key, StringComparer.OrdinalIgnoreCase))
            {
                var config = p.Value.Value;
                if (config == null) continue;
                var page = new SettingsPage(config, p.Key, p.Value.Key);
                var ours = new List<ForeignSetting>();
                foreach (var e in config.ToList())
                {
                    var s = Make(e.Value, p.Key, p.Value.Key);
                    if (s != null) ours.Add(s);
                }
                // A file with no visible entries gets neither a page nor a handler.
                if (ours.Count == 0) continue;
                // Within a page, settings sort by category, then higher Order first, then label.
                foreach (var s in ours.OrderBy(x => x.Category, StringComparer.OrdinalIgnoreCase).ThenByDescending(x => x.Order).ThenBy(x => x.Label, StringComparer.OrdinalIgnoreCase))
                    page.AddRaw(s);
                _pages.Add(page);
                var byEntry = ours.ToDictionary(x => x.Entry);
                // Strong reference with explicit detach: no weak event invoker to invalidate.
                EventHandler<SettingChangedEventArgs> handler = (o, e) => { if (e != null && e.ChangedSetting != null && byEntry.TryGetValue(e.ChangedSetting, out var setting)) setting.NotifyChanged(); };
                config.SettingChanged += handler;
                Hooks.Add(new KeyValuePair<ConfigFile, EventHandler<SettingChangedEventArgs>>(config, handler));
            }
        }

        private static ForeignSetting Make(ConfigEntryBase e, string guid, string modName)
        {
            // Tags are matched by type name rather than by type, so a
            // ConfigurationManagerAttributes class from any assembly counts.
            var tags = (e.Description.Tags ?? new object[0]).Where(t => t != null && t.GetType().Name == "ConfigurationManagerAttributes").ToArray();
            // Only an explicit false hides the entry. A missing Browsable value reads as null and
            // keeps the entry.
            if (Attr<bool>(tags, "Browsable") == false) return null;
            var type = e.SettingType;
            SettingKind kind; float min = 0f, max = 0f, step = 0f; string[] options = null;
            var acceptable = e.Description.AcceptableValues;
            // The first matching rule picks the kind. An enum with an AcceptableValueList
            // therefore becomes a choice of the list's values converted to TOML text, not of all
            // enum names. A Flags enum falls through to text.
            if (type == typeof(bool)) kind = SettingKind.Toggle;
            else if (type == typeof(KeyboardShortcut)) kind = SettingKind.Key;
            else if (acceptable != null && IsGeneric(acceptable, typeof(AcceptableValueList<>)))
            {
                kind = SettingKind.Choice;
                options = ((System.Array)acceptable.GetType().GetProperty("AcceptableValues").GetValue(acceptable, null)).Cast<object>().Select(v => TomlTypeConverter.ConvertToString(v, type)).ToArray();
            }
            else if (type.IsEnum && !type.IsDefined(typeof(FlagsAttribute), false))
            {
                kind = SettingKind.Choice;
                options = Enum.GetNames(type);
            }
            else if (acceptable != null && IsGeneric(acceptable, typeof(AcceptableValueRange<>)) && IsNumber(type))
            {
                kind = SettingKind.Slider;
                min = Convert.ToSingle(acceptable.GetType().GetProperty("MinValue").GetValue(acceptable, null));
                max = Convert.ToSingle(acceptable.GetType().GetProperty("MaxValue").GetValue(acceptable, null));
                // Floating and decimal types slide freely with step 0, and integer types step by
                // 1. For example, AcceptableValueRange<int>(1, 10) gives min 1, max 10, step 1.
                step = type == typeof(float) || type == typeof(double) || type == typeof(decimal) ? 0f : 1f;
            }
            else kind = SettingKind.Text;
            var name = AttrText(tags, "DispName");
            var category = AttrText(tags, "Category");
            // ReadOnly is read through a lambda each time it is asked for, not once here. Key is
            // built as Section.Key.
            var s = new ForeignSetting(e, kind, () => Attr<bool>(tags, "ReadOnly") ?? false) { Module = guid, Key = e.Definition.Section + "." + e.Definition.Key };
            // A missing display name falls back to the entry key, and a missing category falls
            // back to the section.
            s.Label = string.IsNullOrEmpty(name) ? e.Definition.Key : name;
            s.Advanced = Attr<bool>(tags, "IsAdvanced") ?? false;
            s.Category = string.IsNullOrEmpty(category) ? e.Definition.Section : category;
            s.Order = Attr<int>(tags, "Order") ?? 0;
            s.ModName = modName;
            s.Min = min; s.Max = max; s.Step = step; s.Options = options;
            return s;
        }

        /// <summary>
        /// Returns the value from the first tag whose member holds a T, or null when none does,
        /// which is how absent tags end up as defaults.
        /// </summary>
        private static T? Attr<T>(object[] tags, string name) where T : struct { foreach (var t in tags) { var v = Read(t, name); if (v is T) return (T)v; } return null; }
        private static string AttrText(object[] tags, string name) { foreach (var t in tags) { var v = Read(t, name) as string; if (v != null) return v; } return null; }
        // Check fields first, then readable properties.
        private static object Read(object o, string name)
        {
            var f = o.GetType().GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (f != null) return f.GetValue(o);
            var p = o.GetType().GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            return p != null && p.CanRead ? p.GetValue(o, null) : null;
        }
        /// <summary>
        /// Walks the base types, so subclasses of the generic definition also match.
        /// </summary>
        private static bool IsGeneric(object o, Type def) { for (var t = o.GetType(); t != null; t = t.BaseType) if (t.IsGenericType && t.GetGenericTypeDefinition() == def) return true; return false; }
        private static bool IsNumber(Type t) { return t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte) || t == typeof(float) || t == typeof(double) || t == typeof(decimal) || t == typeof(uint) || t == typeof(ulong); }
    }
}

/*
 * Holds the pure rules and the shared registry behind one settings menu. The SettingRowRules,
 * SettingSearchRules and SettingRules predicates decide how a row resets, what its tooltip says,
 * whether it matches a search, which value layer wins (local or server-pushed), who may edit it
 * and when a lock shows. Settings keeps the list of module pages, ties their cleanup to Ledger and
 * edits BepInEx config files. SettingPermissions resolves each setting's Admins/Everyone
 * permission and parses permission files. SettingPermissionStore keeps configured overrides in
 * memory and saves every change to a text file, replacing the old file only after the new one is
 * written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using CyriBex.UI;

namespace CyriBex.Core
{
    /// <summary>
    /// Per-row decisions that take plain flags and actions, so callers settle ownership and
    /// editability before asking.
    /// </summary>
    public static class SettingRowRules
    {
        // Only editable values can differ from defaults.
        public static bool Differs(bool button, string value, string defaultValue)
        {
            // Action rows (button) never count as changed; the compare is ordinal, so "True"
            // against a default of "true" counts as different.
            return !button && !string.Equals(value, defaultValue, StringComparison.Ordinal);
        }

        // Editability and verified ownership are already settled before this
        // runs.
        public static bool Reset(bool resettable, bool locked, bool server,
            Action setServer, Action resetLocal)
        {
            // A row that cannot be reset, or is locked, returns false and neither action runs.
            if (!resettable || locked) return false;
            // Exactly one action runs: the server setter when the server owns the value, otherwise
            // the local reset.
            if (server) setServer();
            else resetLocal();
            return true;
        }

        // Explanations lead; actions need none and values carry their default
        // on a second line so the real text stays readable.
        public static string Tip(string description, string defaultValue,
            bool button)
        {
            // A null description becomes empty and surrounding whitespace is dropped.
            string tip = (description ?? "").Trim();
            if (button) return tip;
            // An empty or null default is shown as a localised "(empty)" marker rather than a
            // blank after the label.
            string shown = string.IsNullOrEmpty(defaultValue)
                ? Lang.T("core.empty", "(empty)") : defaultValue;
            // With description "Speed" and default "2" this yields "Speed\nDefault: 2"; with no
            // description only the default line remains, without a leading newline.
            return (tip.Length > 0 ? tip + "\n" : "")
                + Lang.T("core.default_value", "Default: {0}", shown);
        }
    }

    /// <summary>
    /// Search decisions for the settings tab; counting and highlighting both go through Hit so they
    /// cannot drift apart.
    /// </summary>
    public static class SettingSearchRules
    {
        // One dependency for both decisions so counts and visible rows cannot
        // disagree.
        public static bool Hit(string label, string query, string tip = null)
        {
            // An inactive query never matches. The label and tip are joined with a space and
            // searched together, and a null tip adds nothing.
            return SearchRules.Active(query)
                && SearchRules.Matches(label + " " + tip, query);
        }

        public static List<KeyValuePair<string, int>> Counts(
            IEnumerable<Row> rows, string query)
        {
            // Holds one page name per matching row; RowMath.GroupCounts turns that list into
            // page/count pairs. Null rows give the result for an empty list.
            var hits = new List<string>();
            if (rows != null)
                foreach (Row row in rows)
                    if (Hit(row.Label, query, row.Tip)) hits.Add(row.Page);
            return RowMath.GroupCounts(hits);
        }

        public static int Total(IEnumerable<Row> rows, string query)
        {
            int total = 0;
            // Sums the same pairs the per-page counts come from, so the total always equals their
            // sum.
            foreach (KeyValuePair<string, int> item in Counts(rows, query))
                total += item.Value;
            return total;
        }

        public static string ResultsTitle(int hits)
        {
            // Only exactly one hit uses the singular text; negative counts are clamped, so -3
            // reads as "0 results".
            return hits == 1 ? Lang.T("core.one_result", "1 result")
                : Lang.T("core.results", "{0} results", Math.Max(0, hits));
        }

        // Leave bounds alone when folding and indexes cannot stay aligned.
        public static string Mark(string label, string query, string open, string close)
        {
            // A null label comes back as "", never null.
            if (string.IsNullOrEmpty(label)) return label ?? "";
            // An empty normalised query leaves the label untouched.
            string needle = SearchRules.Normalise(query);
            if (needle.Length == 0) return label;
            string folded = label.ToLowerInvariant();
            // Match positions are found in the lowercased copy and applied to the original; if
            // lowercasing changed the length, those positions would not line up, so nothing is
            // marked.
            if (folded.Length != label.Length) return label;

            var marked = new bool[label.Length];
            foreach (string term in needle.Split(' '))
            {
                int found = folded.IndexOf(term, StringComparison.Ordinal);
                while (found >= 0)
                {
                    for (int i = found; i < found + term.Length; i++) marked[i] = true;
                    // Searching again from found + 1 also catches overlaps: "aa" in "aaa" is found
                    // at 0 and at 1, marking all three characters.
                    found = folded.IndexOf(term, found + 1, StringComparison.Ordinal);
                }
            }

            // The extra 32 is only an initial capacity for the inserted markers.
            var text = new StringBuilder(label.Length + 32);
            for (int i = 0; i < label.Length; i++)
            {
                // Markers wrap whole runs of marked characters. With positions 0 to 2 marked, open
                // goes before character 0 and close after character 2, and touching matches from
                // two terms share one pair.
                if (marked[i] && (i == 0 || !marked[i - 1])) text.Append(open);
                text.Append(label[i]);
                if (marked[i] && (i == label.Length - 1 || !marked[i + 1])) text.Append(close);
            }
            return text.ToString();
        }

        /// <summary>
        /// One searchable row: the page it belongs to, its label and an optional tip.
        /// </summary>
        public struct Row
        {
            public string Page, Label, Tip;
            public Row(string page, string label, string tip = null)
            {
                Page = page;
                Label = label;
                Tip = tip;
            }
        }
    }

    /// <summary>
    /// Rules for layering, authority and page layout, shared by rendering, applying, resetting and
    /// searching.
    /// </summary>
    public static class SettingRules
    {
        // The most main-page settings any module may have before finer
        // options must move behind a collapsed advanced section.
        public const int MainPageLimit = 20;

        // Binding conditions compare the current value as text, ignoring case.
        public static bool DependencyVisible(string actual, String required)
        {
            // A null requirement means the binding has no condition, so the row is always visible.
            return required == null
                || string.Equals(actual, required, StringComparison.OrdinalIgnoreCase);
        }

        // A catalogue row can be sent by any client. Only an actual server or
        // a real admin may enter the server's SettingsWindow.Apply path.
        public static bool HasAuthority(bool hasNetwork, bool isServer,
            bool nativeAdmin, bool currentAdminList)
        {
            // Offline play always has authority. Online, a non-server needs both flags: being on
            // the current admin list without native admin gives false.
            return !hasNetwork || isServer || (currentAdminList && nativeAdmin);
        }

        // A remote client's local layer is a cache.
        public static bool OwnValues(bool remoteClient, bool plainServer)
        {
            // Only a remote client that is not a plain server treats its local values as not its
            // own.
            return !remoteClient || plainServer;
        }

        public static bool WaitsForServerValue(SettingPolicy policy, bool ownValues, bool serverHasValue)
        {
            // Only ServerControlled rows wait, and only on a client without its own values that
            // has no pushed value yet.
            return policy == SettingPolicy.ServerControlled && !ownValues && !serverHasValue;
        }

        public static bool CanEdit(SettingPolicy policy, bool authority, bool layerEditable)
        {
            // Authority can edit anything. Otherwise ServerControlled and PlayerCheat rows are
            // never editable, and any other policy follows layerEditable.
            return authority || (policy != SettingPolicy.ServerControlled
                && policy != SettingPolicy.PlayerCheat && layerEditable);
        }

        // One decision for value, page reset and search filter. A pushed lock
        // while authorised must not edit in one path and hide in another.
        public static bool ServerWins(SettingPolicy policy, bool serverHasValue, bool serverLocked)
        {
            // With no pushed value the local value wins under every policy, locked or not.
            if (!serverHasValue) return false;
            switch (policy)
            {
                // A pushed ServerControlled value always wins; a ServerLockable one wins only
                // while locked; every other policy keeps the local value.
                case SettingPolicy.ServerControlled: return true;
                case SettingPolicy.ServerLockable: return serverLocked;
                default: return false;
            }
        }

        public static T Effective<T>(SettingPolicy policy, T local, bool serverHasValue,
            T server, bool serverLocked)
        {
            return ServerWins(policy, serverHasValue, serverLocked) ? server : local;
        }

        public static bool Editable(SettingPolicy policy, bool serverHasValue, bool serverLocked)
        {
            // This is the local layer's editability, not the caller's right to edit; CanEdit
            // covers that.
            return !ServerWins(policy, serverHasValue, serverLocked);
        }

        public static T ResetLocalValue<T>(SettingPolicy policy, T current, T defaultValue,
            bool serverHasValue, bool serverLocked)
        {
            // A reset under a winning server value leaves the current local value as it was rather
            // than writing the default underneath.
            return Editable(policy, serverHasValue, serverLocked) ? defaultValue : current;
        }

        // Admin edits to controlled rows become commands. Lockable rows route
        // only while their pushed override is live; otherwise the player's
        // private default remains editable and owns the setting as usual.
        public static bool AdminRoutesToServer(bool canAdmin, bool isServerSide,
            SettingPolicy policy, bool serverHasValue, bool serverLocked)
        {
            // Requires an admin on the client side and a policy other than Free. ServerControlled
            // rows route even before any value is pushed; a ServerLockable row with a pushed but
            // unlocked value returns false and stays local.
            return canAdmin && !isServerSide && policy != SettingPolicy.Free
                && (policy == SettingPolicy.ServerControlled
                    || ServerWins(policy, serverHasValue, serverLocked));
        }

        public static bool AdminCanLock(SettingPolicy policy)
        {
            return policy == SettingPolicy.ServerLockable;
        }

        public static bool ShowsLockControl(bool canAdmin, bool hasNetwork,
            bool singlePlayer, SettingPolicy policy, bool hasOtherPlayers = true)
        {
            // All conditions must hold, so a single-player or empty session shows no lock control;
            // hasOtherPlayers defaults to true when the caller does not know.
            return canAdmin && hasNetwork && !singlePlayer && hasOtherPlayers
                && AdminCanLock(policy);
        }

        public static bool ShowsLock(SettingPolicy policy, bool authority,
            bool serverHasValue, bool serverLocked)
        {
            // Authorised users never see the lock, since they may edit through it.
            return !authority && ServerWins(policy, serverHasValue, serverLocked);
        }

        // The scroll snaps to the top whenever the page changes; rows rebuilt
        // on the same page keep the view where it was.
        public static bool ShouldResetScroll(string currentPage, string newPage)
        {
            // Ordinal compare: two null page names count as the same page.
            return !string.Equals(currentPage, newPage, StringComparison.Ordinal);
        }

        public static bool ShouldResetScroll(SettingsPage current, SettingsPage next)
        {
            // The same instance keeps the scroll, a change to or from no page resets it, and two
            // page objects of the same module keep it.
            if (ReferenceEquals(current, next)) return false;
            if (current == null || next == null) return true;
            return ShouldResetScroll(current.Module, next.Module);
        }

        // Checks one page's keys against the main-page cap, duplicates and
        // empty keys.
        public static List<string> CheckPage(string module,
            IEnumerable<KeyValuePair<string, bool>> keysAndAdvanced)
        {
            // Each pair is a key and whether it is advanced; only pairs marked false count toward
            // the main page.
            var problems = new List<string>();
            var keys = keysAndAdvanced.ToList();
            int mainPage = keys.Count(k => !k.Value);
            // With 21 main-page keys one problem names 21 against the limit of 20.
            if (mainPage > MainPageLimit)
                problems.Add(module + " has " + mainPage
                    + " main-page settings; at most " + MainPageLimit
                    + ", mark the rest advanced");
            // Ordinal grouping, so keys differing only in case are not duplicates; a key given
            // three times is still reported once.
            foreach (var group in keys.GroupBy(k => k.Key, StringComparer.Ordinal)
                .Where(g => g.Count() > 1))
                problems.Add(module + " declares '" + group.Key + "' more than once");
            if (keys.Any(k => string.IsNullOrEmpty(k.Key)))
                problems.Add(module + " has a setting with an empty key");
            return problems;
        }
    }

    // One shared tab in the vanilla settings menu holding every module's options.
    public static class Settings
    {
        /// <summary>
        /// Delegates to SettingsSync so every caller sees the same admin answer.
        /// </summary>
        public static bool CanAdmin { get { return SettingsSync.CanAdmin; } }

        // Admin currently yields to the server list, so entered values are no
        // longer a request this client will send. One predicate for render,
        // apply, reset and paste.
        public static bool CanRunAdminAction
        {
            get { return CanAdmin && !AdminRoster.ReadOnly; }
        }

        public static bool CanRunAdminActionFrom(ZRpc rpc)
        {
            // A null connection is never allowed; otherwise AdminRoster decides for that sender.
            return rpc != null && AdminRoster.CanChangePermissions(ZNet.instance, rpc);
        }

        public static bool IsLockedOnServer(string id)
        {
            // An empty or null id is reported as unlocked without asking SettingsSync.
            return !string.IsNullOrEmpty(id) && SettingsSync.IsLockedOnServer(id);
        }

        /// <summary>
        /// Registration order is kept and used by Find and by the bulk walks below.
        /// </summary>
        private static readonly List<SettingsPage> Pages = new List<SettingsPage>();
        /// <summary>
        /// Callers get a read-only view; pages join and leave only through Page and Remove.
        /// </summary>
        public static IList<SettingsPage> All { get { return Pages.AsReadOnly(); } }

        // Fires whenever ANY module's setting changes (value or reset). Lets
        // other systems re-heal off a live setting change without each one
        // holding its own reference into this registry.
        public static event Action AnyChanged;
        internal static void RaiseAnyChanged()
        {
            // Copying the handler first means a listener removed between the check and the call
            // cannot cause a null invoke.
            Action h = AnyChanged;
            if (h != null) h();
        }

        /// <summary>
        /// Whether the shared cleanup is registered; the cleanup resets it so the next Page call
        /// registers again.
        /// </summary>
        private static bool _ledgered;

        // Creates one module's page; every page clears with the shared cleanup.
        public static SettingsPage Page(ConfigFile config, string module, string title)
        {
            if (!_ledgered)
            {
                _ledgered = true;
                // Clears every page at once without calling Remove, so no per-page refresh runs
                // from here.
                Ledger.AddShared("settings pages", () =>
                {
                    Pages.Clear();
                    _ledgered = false;
                });
            }
            // Module names are compared with ordinal equality; a second page for the same module
            // throws and nothing is added.
            if (Pages.Any(p => p.Module == module))
                throw new InvalidOperationException(
                    "settings page '" + module + "' already exists");
            var page = new SettingsPage(config, module, title);
            Pages.Add(page);
            // Each page also registers its own removal under its module name.
            Ledger.Add("settings page " + module, () => Remove(page));
            // Called after each change to the page list, here and in Remove.
            ModuleSetParity.Refresh();
            return page;
        }

        // Also the page's own cleanup.
        internal static void Remove(SettingsPage page)
        {
            // If the page is no longer listed, for instance after the shared cleanup cleared the
            // list, nothing more happens.
            if (!Pages.Remove(page)) return;
            ModuleSetParity.Refresh();
        }

        public static Setting Find(string id)
        {
            // Linear search in page order; the first matching id wins and null means none matched.
            foreach (SettingsPage page in Pages)
                foreach (Setting s in page.Settings)
                    if (s.Id == id) return s;
            return null;
        }

        internal static void RestoreLiveValues(object player)
        {
            // Passes the same player object to every page in registration order.
            foreach (SettingsPage page in Pages)
                page.RestoreLiveValues(player);
        }

        // A config key renamed between releases stays in the file as an
        // orphaned entry and is written back on every save unless it is cut
        // out. The OrphanedEntries map it edits is private, so reflection is
        // the only route.
        // `keys` may end in `*` to drop a whole retired family; declared keys
        // are never touched however close their names come.
        public static bool DropRetired(ConfigFile config, params string[] keys)
        {
            // Empty input does nothing. If the private property is missing or has another type,
            // reflection yields null and the method returns false without touching the file.
            if (config == null || keys == null || keys.Length == 0) return false;
            var prop = typeof(ConfigFile).GetProperty("OrphanedEntries",
                BindingFlags.Instance | BindingFlags.NonPublic);
            var entries = prop == null ? null
                : prop.GetValue(config, null) as Dictionary<ConfigDefinition, string>;
            if (entries == null) return false;
            bool changed = false;
            foreach (string key in keys)
            {
                // Only a key longer than one character ending in '*' is a family; a bare "*" falls
                // through and is removed as an exact key.
                if (key != null && key.Length > 1 && key[key.Length - 1] == '*')
                {
                    string prefix = key.Substring(0, key.Length - 1);
                    // Matches are collected first because removing from the dictionary while
                    // enumerating its keys would throw.
                    var stale = new List<ConfigDefinition>();
                    // Only orphans in the "Settings" section are considered; "old_*" drops "old_a"
                    // and "old_b" there but nothing elsewhere.
                    foreach (ConfigDefinition d in entries.Keys)
                        if (d.Section == "Settings" && d.Key.StartsWith(
                                prefix, StringComparison.Ordinal)) stale.Add(d);
                    foreach (ConfigDefinition d in stale)
                        changed |= entries.Remove(d);
                    continue;
                }
                if (string.IsNullOrEmpty(key)) continue;
                changed |= entries.Remove(new ConfigDefinition("Settings", key));
            }
            // The file is saved only when at least one entry was actually removed.
            if (changed) config.Save();
            return changed;
        }

        // Fresh state for a new server session: drop every server-pushed lock
        // and value so a locked client never keeps a stale setting once it
        // leaves that server.
        public static void ClearServerLayer()
        {
            // Walks every setting on every registered page; pages added later start without server
            // state anyway.
            foreach (SettingsPage page in Pages)
                foreach (Setting s in page.Settings)
                    s.ClearServer();
        }

    }

    /// <summary>
    /// Decides who may change each setting and how stored permission lines are read.
    /// </summary>
    public static class SettingPermissions
    {
        /// <summary>
        /// Ids whose permission always resolves to Admins, whatever is configured.
        /// </summary>
        static readonly HashSet<string> Protected = new HashSet<string>(StringComparer.Ordinal)
        {
            "crafting.forge_cap", "crafting.forge_max_quality",
            "cheats.delete_tool", "cheats.trash_anything", "cheats.unmarked",
            "cheats.unmarked_live",
            "cheats.unmarked_round_minutes",
            "cheats.unmarked_report_only",
            "cheats.unmarked_flag_impossible",
            "cheats.unmarked_remove_debug",
            "cheats.unmarked_extra_items",
            "cheats.unmarked_log_each",
            "cheats.unmarked_notify",
            "dungeons.chest_refill", "dungeons.chest_days",
            "dungeons.respawn_camps", "dungeons.respawn_camp_days",
            "dungeons.respawn_dungeons", "dungeons.respawn_dungeon_days",
            "dungeons.respawn_guard", "dungeons.reset_all",
            "inventory.backpacks", "inventory.bag_rows", "inventory.chest_columns",
            "inventory.chest_rows", "inventory.chest_share", "inventory.keep_on_death",
            "inventory.stack_multiplier", "inventory.utility_slots",
            "skills.food_slots",
            "world.disconnected_ownership", "world.player_cap",
            "world.sleep_percent", "world.unowned_beds",
        };
        /// <summary>
        /// The only farming ids that default to Everyone; every other farming id defaults to
        /// Admins.
        /// </summary>
        static readonly HashSet<string> FarmingEveryone = new HashSet<string>(StringComparer.Ordinal)
        {
            "farming.plant_grid", "farming.plant_snap", "farming.plant_replant",
            "farming.area_harvest", "farming.plant_rows", "farming.plant_columns",
            "farming.plant_replant_style",
        };

        public static bool AdminsAlways(string id) { return Protected.Contains(id); }

        public static SettingPermission Default(SettingPolicy policy, string id, bool localKey = false)
        {
            // Key-type settings are always open to everyone.
            if (localKey) return SettingPermission.Everyone;
            // The farming prefix is checked before policy, so "farming.plant_grid" gives Everyone
            // and any other farming id gives Admins under any policy.
            if (id.StartsWith("farming.", StringComparison.Ordinal))
                return FarmingEveryone.Contains(id)
                    ? SettingPermission.Everyone : SettingPermission.Admins;
            // These ids default to Admins under any policy but, unlike the protected set, can
            // still be reconfigured.
            if (id == "dungeons.reset_all" || id == "crafting.station_reach"
                || id == "equipment.warm_torch" || id == "equipment.warm_torch_freezing")
                return SettingPermission.Admins;
            // Free rows default to Everyone, ServerControlled and PlayerCheat to Admins, and any
            // other policy to Everyone.
            switch (policy)
            {
                case SettingPolicy.Free: return SettingPermission.Everyone;
                case SettingPolicy.ServerControlled:
                case SettingPolicy.PlayerCheat: return SettingPermission.Admins;
            }
            return SettingPermission.Everyone;
        }

        public static SettingPermission Resolve(SettingPolicy policy, string id,
            SettingPermission? configured, bool localKey = false)
        {
            // Order matters: key settings first, then the protected set, then a configured value,
            // then the default. A configured Everyone for "world.player_cap" still resolves to
            // Admins.
            if (localKey) return SettingPermission.Everyone;
            if (AdminsAlways(id)) return SettingPermission.Admins;
            return configured ?? Default(policy, id);
        }

        public static bool UsesServerValue(SettingPolicy policy, SettingPermission permission)
        {
            // PlayerCheat never uses a server value and ServerControlled always does; other
            // policies use one only when the permission is Admins.
            switch (policy)
            {
                case SettingPolicy.PlayerCheat: return false;
                case SettingPolicy.ServerControlled: return true;
                default: return permission == SettingPermission.Admins;
            }
        }

        public static bool CanChangeValue(SettingPermission permission, bool admin,
            bool adminsAlways = false, bool authenticated = false)
        {
            // Protected ids need an admin who is also authenticated, and authenticated defaults to
            // false, so callers must pass it explicitly; otherwise any admin, or anyone on an
            // Everyone row, may change it.
            return adminsAlways ? admin && authenticated
                : admin || permission == SettingPermission.Everyone;
        }

        public static bool CanChangePermission(bool admin, bool available, bool adminsAlways,
            bool authenticated = true)
        {
            // The permission of a protected id can never be changed, even by an authenticated
            // admin.
            return admin && authenticated && available && !adminsAlways;
        }

        public static bool CanChangeServerValue(SettingPolicy policy,
            SettingPermission permission, bool admin,
            bool adminsAlways = false, bool authenticated = false)
        {
            // True only when the row takes its value from the server and the sender may change it.
            return UsesServerValue(policy, permission)
                && CanChangeValue(permission, admin, adminsAlways, authenticated);
        }

        /// <summary>
        /// Sliding one-second window of at most 20 accepted attempts; refused attempts are not
        /// queued. With 20 entries from 0.0 to 0.5, a call at 0.9 is refused and a call at 1.0
        /// drops the 0.0 entry and succeeds. Times must not go backwards.
        /// </summary>
        internal static bool TakeAttempt(Queue<double> attempts, double now)
        {
            while (attempts.Count > 0 && now - attempts.Peek() >= 1.0) attempts.Dequeue();
            if (attempts.Count >= 20) return false;
            attempts.Enqueue(now);
            return true;
        }

        internal static Dictionary<string, SettingPermission> Load(
            IEnumerable<string> lines, bool legacy)
        {
            var loaded = new Dictionary<string, SettingPermission>(StringComparer.Ordinal);
            foreach (string raw in lines)
            {
                // Lines are trimmed first; blank lines and lines starting with '#' are skipped.
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                // The legacy format lists bare ids, each meaning Admins.
                if (legacy) { loaded[line] = SettingPermission.Admins; continue; }
                int tab = line.IndexOf('\t');
                // A line without a tab, or starting with one, has no id and is skipped.
                if (tab <= 0) continue;
                string id = line.Substring(0, tab);
                string name = line.Substring(tab + 1);
                // Only the exact names "Admins" and "Everyone" count; other names are ignored, and
                // a later line for the same id replaces an earlier one.
                if (name == "Admins") loaded[id] = SettingPermission.Admins;
                else if (name == "Everyone") loaded[id] = SettingPermission.Everyone;
            }
            return loaded;
        }
    }

    static class SettingPermissionStore
    {
        /// <summary>
        /// Replaced as a whole by TrySet and Load rather than edited after a successful save.
        /// </summary>
        static Dictionary<string, SettingPermission> _permissions =
            new Dictionary<string, SettingPermission>(StringComparer.Ordinal);
        internal static string PermissionsFile
        { get { return System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "cyribex.permissions.txt"); } }
        static string LocksFile
        { get { return System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "cyribex.locks.txt"); } }

        /// <summary>
        /// Combines a configured override, if any, with the fixed rules in Resolve; Key-kind
        /// settings always come out as Everyone.
        /// </summary>
        internal static SettingPermission Get(Setting setting)
        {
            SettingPermission configured;
            SettingPermission? value = _permissions.TryGetValue(setting.Id, out configured) ? (SettingPermission?)configured : null;
            return SettingPermissions.Resolve(setting.Policy, setting.Id, value,
                setting.Kind == SettingKind.Key);
        }

        internal static bool TrySet(Setting setting, SettingPermission permission)
        {
            // Asking for the permission the setting already resolves to succeeds without writing
            // the file.
            if (Get(setting) == permission) return true;
            // Works on a copy so a failed save leaves the in-memory permissions unchanged and
            // returns false.
            var candidate = new Dictionary<string, SettingPermission>(_permissions, StringComparer.Ordinal);
            candidate[setting.Id] = permission;
            if (!Save(candidate)) return false;
            _permissions = candidate;
            // Listeners are told only after the new map is saved and in place.
            setting.NotifyChanged();
            return true;
        }

        internal static void Load()
        {
            // Cleared first, so a failed read leaves no permissions configured rather than stale
            // ones.
            _permissions.Clear();
            try
            {
                // The legacy locks file is read only when the permissions file does not exist.
                if (System.IO.File.Exists(PermissionsFile))
                    _permissions = SettingPermissions.Load(System.IO.File.ReadLines(PermissionsFile), false);
                else if (System.IO.File.Exists(LocksFile))
                    _permissions = SettingPermissions.Load(System.IO.File.ReadLines(LocksFile), true);
            }
            catch (Exception ex) { MwLog.Warn("Could not load setting permissions: " + ex.GetType().Name); }
        }

        static bool Save(Dictionary<string, SettingPermission> candidate)
        {
            // Writes a sibling ".new" file and then swaps it in, so a failure partway through
            // leaves the old file intact.
            string file = PermissionsFile, temp = file + ".new";
            try
            {
                using (var fs = new System.IO.FileStream(temp,
                    System.IO.FileMode.Create, System.IO.FileAccess.Write,
                    System.IO.FileShare.None))
                using (var w = new System.IO.StreamWriter(fs, new UTF8Encoding(false),
                    1024, true))
                {
                    // The header starts with '#', so Load skips it.
                    w.WriteLine("# CyriBex setting permissions");
                    // Sorted by id with ordinal order so the same permissions always produce the
                    // same file; each line is "id<TAB>Admins" or "id<TAB>Everyone", the form Load
                    // reads.
                    foreach (var item in candidate.OrderBy(x => x.Key, StringComparer.Ordinal))
                        w.WriteLine(item.Key + "\t" + item.Value);
                    // The .new file is complete before it replaces the old one,
                    // and its bytes must exist too: a write that only reached
                    // the cache could vanish with the machine the next instant.
                    w.Flush();
                    fs.Flush(true);
                }
                // The writer and stream are closed by this point; an existing file is replaced
                // without keeping a backup, otherwise the temp file is simply renamed.
                if (System.IO.File.Exists(file)) System.IO.File.Replace(temp, file, null);
                else System.IO.File.Move(temp, file);
                return true;
            }
            catch (Exception ex) { MwLog.Warn("Could not save setting permissions: " + ex.GetType().Name); return false; }
        }
    }
}

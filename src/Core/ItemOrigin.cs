using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Core;

/// <summary>
/// Attributes database items to plugins by wrapping each plugin's own patch on ObjectDB.Awake and
/// CopyOtherDB. The item names are compared before and after that patch runs, and Jotunn's query is
/// consulted ahead of these records.
/// </summary>
public static class ItemOrigin {
    private static Harmony _harmony;

    // prefab name → BepInEx plugin name, for every item a plugin's database patch added. A name is recorded once; a later writer keeps the first write.
    private static readonly Dictionary<string, string> Owners = new Dictionary<string, string>();
    // Database-building patch methods already wrapped this session (each one exactly once).
    private static readonly HashSet<MethodInfo> Wrapped = new HashSet<MethodInfo>();
    // Every prefab each patch observed before the database changed, kept per thread so patches running on different threads never read one another's set.
    [ThreadStatic]
    private static Stack<HashSet<string>> _before;

    // shared data → prefab name built from the database, for recognising a hovered item when it has no drop prefab.
    private static readonly Dictionary<ItemDrop.ItemData.SharedData, string> ByShared = new Dictionary<ItemDrop.ItemData.SharedData, string>();
    // Which database and which size the shared-data index was built from; rebuilt when either changes (a second database is copied while the first still holds the index).
    private static ObjectDB _indexed;
    private static int _indexedCount;

    // Jotunn's prefab → mod query. It holds most custom prefabs, so it is checked first.
    private static MethodInfo _jotunnGetPrefab;
    /// <summary>
    /// Set after the first search whether or not Jotunn was found. A missing Jotunn stays as a null
    /// method, so later lookups return at once until the reset callback clears the flag.
    /// </summary>
    private static bool _jotunnLooked;

    public static void Init() {
        // WrapPatches skips any patch whose owner id starts with "miteren.cyribex.core". This
        // id must keep that prefix, or the library would wrap its own wrappers.
        _harmony = new Harmony("miteren.cyribex.core.itemorigin");
        _harmony.PatchAll(typeof(Patches));
        LedgerTrack.Patch(_harmony, "item origin");
        WrapPatches();
        // The reset empties ownership, the wrapped set, the shared-data index and the Jotunn
        // lookup together, so no cache outlives the data it was built from.
        Ledger.Add("item origin owners", delegate {
            Owners.Clear();
            Wrapped.Clear();
            ByShared.Clear();
            _indexed = null;
            _jotunnLooked = false;
            _jotunnGetPrefab = null;
        });
    }

    /// Name of the plugin that owns the database entry prefab_name; null for game content, mead's own prefabs and anything not known yet. Only answers once a world has loaded - the database is built during initialization.
    public static string Owner(string prefabName) {
        if (string.IsNullOrEmpty(prefabName)) {
            return null;
        }
        // When Jotunn knows the prefab, its answer wins over a name recorded here.
        string fromJotunn = JotunnOwner(prefabName);
        if (fromJotunn != null) {
            return fromJotunn;
        }
        string plugin;
        return Owners.TryGetValue(prefabName, out plugin) ? plugin : null;
    }

    /// Owner of an item: item.m_dropPrefab names the prefab it came from, and shared data is matched when that is missing.
    internal static string OwnerOf(ItemDrop.ItemData item) {
        // item must not be null. The tooltip patch checks this before calling.
        string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : PrefabName(item.m_shared);
        return Owner(prefab);
    }

    /// Forces one ownership answer without waiting for a world load; internal so tests drive the normal Owner path.
    internal static void SetForTests(string prefabName, string modName) {
        if (modName == null) {
            Owners.Remove(prefabName);
        } else {
            Owners[prefabName] = modName;
        }
    }

    /// Wraps every plugin patch on the database-building methods once - runs at startup and again on the menu's Awake for patches a plugin added later.
    internal static void WrapPatches() {
        // AccessTools.Method gives null when the game has no such method, and that method is then
        // skipped.
        foreach (MethodInfo method in new[] { AccessTools.Method(typeof(ObjectDB), "Awake", null, null), AccessTools.Method(typeof(ObjectDB), "CopyOtherDB", null, null) }) {
            if (method == null) {
                continue;
            }
            HarmonyLib.Patches info = Harmony.GetPatchInfo(method);
            if (info == null) {
                continue;
            }
            foreach (Patch patch in info.Prefixes.Concat(info.Postfixes)) {
                MethodInfo patchMethod = patch.PatchMethod;
                // patch.owner is the Harmony id, so one ordinal prefix test excludes every
                // instance this library creates. Wrapped is keyed by patch method, so a method
                // patching both Awake and CopyOtherDB is wrapped once.
                if (patchMethod == null || Wrapped.Contains(patchMethod) || patch.owner.StartsWith("miteren.cyribex.core", StringComparison.Ordinal)) {
                    continue;   // ours, or already wrapped
                }
                // Only methods with a known plugin owner are watched: a patch with no plugin behind it would attribute game content already in the database to nobody in particular.
                if (PluginName(patchMethod.DeclaringType.Assembly) == null) {
                    continue;
                }
                try {
                    // The plugin's patch method is wrapped, not the game method. The snapshot then
                    // brackets only that plugin's code, and items added by other patches on the
                    // same method are not credited to it.
                    _harmony.Patch(patchMethod, prefix: new HarmonyMethod(typeof(ItemOrigin), nameof(BeforePatch)), finalizer: new HarmonyMethod(typeof(ItemOrigin), nameof(AfterPatch)));
                    Wrapped.Add(patchMethod);
                } catch (Exception ex) {
                    MwLog.Warn("item origin can't wrap " + patchMethod.DeclaringType.FullName + "." + patchMethod.Name + ": " + ex.Message);
                }
            }
        }
    }

    // Just before a patch on the database-building method runs: list what the database holds now.
    private static void BeforePatch(object[] __args) {
        // A stack rather than one slot: if a wrapped patch runs another wrapped patch, each
        // finalizer pops the snapshot its own prefix pushed.
        _before ??= new Stack<HashSet<string>>();
        _before.Push(Names(Dbs(__args)));
    }

    // Just after it: everything new is recorded for the plugin that patched it, unless a mod that built it first already claimed the same prefab name.
    private static Exception AfterPatch(MethodBase __originalMethod, object[] __args, Exception __exception) {
        // Does nothing when no snapshot was pushed for this call on this thread.
        if (_before != null && _before.Count > 0) {
            HashSet<string> previous = _before.Pop();
            // __originalMethod is the wrapped plugin patch here, so its declaring assembly names
            // the plugin.
            string plugin = __originalMethod != null && __originalMethod.DeclaringType != null ? PluginName(__originalMethod.DeclaringType.Assembly) : null;
            if (plugin != null) {
                foreach (string name in Names(Dbs(__args))) {
                    // previous holds every name present before this patch ran, so only names the
                    // patch itself added are credited.
                    if (!previous.Contains(name) && !Owners.ContainsKey(name)) {
                        Owners[name] = plugin;
                    }
                }
            }
        }
        return __exception;
    }

    /// The databases a patch ran against: the one it was passed (CopyOtherDB's source) and the one it leaves behind - deduplicated, because on the menu both are the same object.
    private static List<ObjectDB> Dbs(object[] args) {
        List<ObjectDB> dbs = new List<ObjectDB>();
        if (args != null) {
            foreach (object arg in args) {
                ObjectDB db = arg as ObjectDB;
                if (db != null && !dbs.Contains(db)) {
                    dbs.Add(db);
                }
            }
        }
        // An Awake patch receives no ObjectDB argument, so the live instance is always included as
        // the database being built.
        if (ObjectDB.instance != null && !dbs.Contains(ObjectDB.instance)) {
            dbs.Add(ObjectDB.instance);
        }
        return dbs;
    }

    /// Prefab names in the databases' item lists: two databases can share a prefab name, so it is how they are compared before and after.
    private static HashSet<string> Names(List<ObjectDB> dbs) {
        HashSet<string> names = new HashSet<string>();
        foreach (ObjectDB db in dbs) {
            if (db == null || db.m_items == null) {
                continue;
            }
            foreach (GameObject go in db.m_items) {
                if (go != null) {
                    names.Add(go.name);
                }
            }
        }
        return names;
    }

    /// The prefab an item was built from when only its shared data is known: matched against the items in the database, first match wins, and the index is cached.
    private static string PrefabName(ItemDrop.ItemData.SharedData shared) {
        ObjectDB db = ObjectDB.instance;
        if (shared == null || db == null || db.m_items == null) {
            return null;
        }
        // The index belongs to one database at one size. Comparing the sizes is not enough: a second database can be copied in while the first still holds the index, leaving both at the same size, and a run of lookups would then go on answering from the other one.
        if (db != _indexed || db.m_items.Count != _indexedCount) {
            ByShared.Clear();
            foreach (GameObject go in db.m_items) {
                ItemDrop drop = go == null ? null : go.GetComponent<ItemDrop>();
                // When two prefabs share one SharedData object, the first in list order keeps the
                // entry.
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null && !ByShared.ContainsKey(drop.m_itemData.m_shared)) {
                    ByShared[drop.m_itemData.m_shared] = go.name;
                }
            }
            _indexed = db;
            _indexedCount = db.m_items.Count;
        }
        string name;
        return ByShared.TryGetValue(shared, out name) ? name : null;
    }

    private static string PluginName(Assembly asm) {
        // Matched by the assembly of the plugin instance. When one assembly holds several plugins,
        // the first found names it. An assembly with no loaded plugin gives null.
        foreach (PluginInfo info in Chainloader.PluginInfos.Values) {
            if (info != null && info.Instance != null && info.Instance.GetType().Assembly == asm) {
                return info.Metadata.Name;
            }
        }
        return null;
    }

    /// Jotunn's mod query for the prefab, null when Jotunn is absent or the prefab is unknown. The two-parameter GetPrefab overload returns the mod's own prefab, not the game's object - the single-parameter one is what carries SourceMod.
    private static string JotunnOwner(string prefabName) {
        if (!_jotunnLooked) {
            _jotunnLooked = true;
            Assembly jotunn = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Jotunn");
            Type query = jotunn == null ? null : jotunn.GetType("Jotunn.Utils.ModQuery");
            _jotunnGetPrefab = query == null ? null : AccessTools.Method(query, "GetPrefab", new[] { typeof(string) });
        }
        if (_jotunnGetPrefab == null) {
            return null;
        }
        try {
            object info = _jotunnGetPrefab.Invoke(null, new object[] { prefabName });
            BepInPlugin mod = info == null ? null : info.GetType().GetProperty("SourceMod")?.GetValue(info, null) as BepInPlugin;
            return mod == null ? null : mod.Name;
        } catch (Exception) {
            return null;
        }
    }

    private static class Patches {
        [HarmonyPatch(typeof(FejdStartup), "Awake"), HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void Menu() {
            // First, before the menu builds its database, so patches plugins added since startup are wrapped in time.
            WrapPatches();
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) }), HarmonyPostfix]
        private static void Tooltip(ItemDrop.ItemData item, bool appending, ref string __result) {
            // Label last, so the game's own standard cannot appear beneath plugin's marker; only the top-level call, so item-in-item panels are not labelled.
            if (ItemTips.ReadingNativeDetails(item)) {
                return;   // The native speaker is taking its own text apart; labelling here would leave a skeleton for it to parse.
            }
            // Cheated items are marked before the appending test, so nested panels carry the mark
            // as well.
            if (item != null && item.m_cheated && Localization.instance != null) {
                // The stock designation, stock styling: the row itself is the game's, only the colour walks with this mod's theme like every other mod-owned row.
                __result = CheatedTipRules.Mark(__result, Localization.instance.Localize("$achievements_cheated_item_inventory"), ColorUtility.ToHtmlStringRGB(Theme.Danger));
            }
            if (appending || item == null) {
                return;
            }
            string plugin = OwnerOf(item);
            if (plugin == null) {
                return;
            }
            // A blank line separates the owner's name from the stock text, and it is tinted with
            // Theme.Accent.
            __result = __result + "\n\n<color=#" + ColorUtility.ToHtmlStringRGB(Theme.Accent) + ">" + plugin + "</color>";
        }
    }
}

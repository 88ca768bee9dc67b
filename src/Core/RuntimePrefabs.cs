/*
 * Registers game prefabs that are built at runtime from code, under names starting with MW_, into
 * the game's object database and network scene, and removes them again by owner. Callers declare a
 * build delegate by name, either directly or through a disposable scope. A pending flag makes the
 * next refresh build each missing prefab under one inactive holder and add it to every tracked
 * table. Refreshes run from Harmony patches on database and scene startup, on the scene's object
 * pass, or from a lookup. Names whose hash is already used by a prefab not built here are refused.
 * A second part copies only the saved objects' extra data during a world save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Core
{
    /// <summary>
    /// Pure rules with no Unity state, shared by the registry below for naming, hashing, ordering,
    /// rebuild waves and list cleanup.
    /// </summary>
    public static class RuntimePrefabRules
    {
        /// <summary>
        /// Mixed into the fingerprint, so changing it changes every fingerprint even when the
        /// declared names stay the same.
        /// </summary>
        public const string FingerprintVersion = "runtime-prefabs-v2";
        /// <summary>
        /// Owners are compared exactly, so owner strings that differ only in case are different
        /// owners.
        /// </summary>
        public static bool SameOwner(string existing, string incoming) =>
            string.Equals(existing, incoming, StringComparison.Ordinal);

        /// <summary>
        /// Clearing is refused only on a server while a scene exists. A client always may clear,
        /// and so may a server with no scene loaded.
        /// </summary>
        public static bool MayClear(bool isServer, bool worldLoaded) =>
            !isServer || !worldLoaded;

        /// <summary>
        /// Accepts 4 to 128 ASCII letters, digits or underscores after the case-sensitive MW_
        /// prefix. For example, MW_Sword passes, while MW_ (too short) and MW_Sword-2 (hyphen)
        /// fail.
        /// </summary>
        public static bool ValidName(string name)
        {
            return !string.IsNullOrEmpty(name) &&
                   name.StartsWith("MW_", StringComparison.Ordinal) &&
                   name.Length > 3 && name.Length <= 128 &&
                   name.All(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') ||
                                 (c >= '0' && c <= '9') || c == '_');
        }

        /// <summary>
        /// Two interleaved multiply-by-33-and-xor lanes: even-index characters feed a, odd-index
        /// characters feed b, and both start at 5381. A NUL character ends the string early.
        /// Arithmetic wraps in the default unchecked context.
        /// </summary>
        public static int Hash(string name)
        {
            int a = 5381, b = a;
            for (int i = 0; i < name.Length && name[i] != '\0'; i += 2)
            {
                a = ((a << 5) + a) ^ name[i];
                // Stops after an odd-length string's last character, so b never reads past the
                // end. For "abc", a takes 'a' and 'c', and b takes only 'b'.
                if (i == name.Length - 1 || name[i + 1] == '\0') break;
                b = ((b << 5) + b) ^ name[i + 1];
            }
            // Combines the lanes into the value used as the scene's named-prefab key and for
            // collision checks.
            return a + (b * 1566083941);
        }

        /// <summary>
        /// Returns the names in ordinal order, and throws as soon as one is invalid or shares a
        /// hash with an earlier one. A duplicated name therefore also throws, because it hashes the
        /// same.
        /// </summary>
        public static string[] Ordered(IEnumerable<string> names)
        {
            string[] ordered = names.OrderBy(n => n, StringComparer.Ordinal).ToArray();
            var hashes = new HashSet<int>();
            foreach (string name in ordered)
                if (!ValidName(name) || !hashes.Add(Hash(name)))
                    throw new ArgumentException("Invalid or colliding runtime prefab: " + name);
            return ordered;
        }

        /// <summary>
        /// Hashes every distinct item that is not in the owned set. Here, those are prefabs in the
        /// game tables that this registry did not build.
        /// </summary>
        public static HashSet<int> ForeignHashes<T>(IEnumerable<T> items, IEnumerable<T> owned,
                                                    Func<T, int> hash)
        {
            var ours = new HashSet<T>(owned);
            return new HashSet<int>(items.Distinct().Where(item => !ours.Contains(item)).Select(hash));
        }

        /// <summary>
        /// Repeats build passes until one builds nothing and the name set did not grow during it,
        /// with a 2048-pass ceiling. For example, pass 0 builds three prefabs and returns true;
        /// pass 1 builds none with the count unchanged, so the loop stops.
        /// </summary>
        public static void BuildUntilStable(IEnumerable<string> names, Func<string, bool> build)
        {
            for (int wave = 0; wave < 2048; wave++)
            {
                // The names are re-read each pass, so a definition added by a builder during one
                // pass is included in the next. Ordered also re-validates them.
                string[] ordered = Ordered(names);
                bool built = false;
                // Uses |= rather than || so that every name is built in each pass instead of
                // stopping at the first success.
                foreach (string name in ordered) built |= build(name);
                if (!built && names.Count() == ordered.Length) break;
            }
        }

        /// <summary>
        /// Strips every owned element from each list, matching with the set's equality.
        /// </summary>
        public static void RemoveOwned<T>(IEnumerable<List<T>> lists, IEnumerable<T> owned)
        {
            var ours = new HashSet<T>(owned);
            foreach (List<T> list in lists) list.RemoveAll(ours.Contains);
        }

        /// <summary>
        /// Returns the lists still alive and drops dead weak references from the tracking list as a
        /// side effect.
        /// </summary>
        public static List<T>[] LiveLists<T>(List<WeakReference> references)
        {
            List<T>[] lists = references.Select(reference => reference.Target as List<T>)
                .Where(list => list != null).ToArray();
            references.RemoveAll(reference => reference.Target == null);
            return lists;
        }

        /// <summary>
        /// A SHA-256 of the version tag followed by the newline-joined sorted names, in Base64. It
        /// covers the declared names, not whether their prefabs were built, and throws for invalid
        /// or colliding names.
        /// </summary>
        public static string Fingerprint(IEnumerable<string> declared)
        {
            using (SHA256 sha = SHA256.Create())
            {
                string material = FingerprintVersion + "\n" + string.Join("\n", Ordered(declared));
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(material)));
            }
        }
    }

    /// <summary>
    /// Runtime state and Harmony hooks. Definitions own prefabs under a shared inactive holder, and
    /// the static sets remember every database, scene and list the prefabs were added to, so
    /// removal can reach them all.
    /// </summary>
    public static class RuntimePrefabs
    {
        /// <summary>
        /// Keyed by exact prefab name; each name has one owner, recorded in Ownership.
        /// </summary>
        static readonly Dictionary<string, Definition> Definitions = new Dictionary<string, Definition>(StringComparer.Ordinal);
        static readonly RuntimePrefabOwnership Ownership = new RuntimePrefabOwnership();
        /// <summary>
        /// Every database and scene that a refresh has seen. Destroyed entries are pruned at the
        /// start of each refresh.
        /// </summary>
        static readonly HashSet<ObjectDB> Databases = new HashSet<ObjectDB>();
        static readonly HashSet<ZNetScene> Scenes = new HashSet<ZNetScene>();
        /// <summary>
        /// Weak references, so tracking a prefab list does not keep it alive after its database or
        /// scene goes away.
        /// </summary>
        static readonly List<WeakReference> Lists = new List<WeakReference>();
        /// <summary>
        /// Scope owners whose removal waits until MayClearNow allows it.
        /// </summary>
        static readonly List<string> DeferredOwners = new List<string>();
        /// <summary>
        /// One declared prefab: its builder, its built object, its owner string, and where it has
        /// been registered.
        /// </summary>
        sealed class Definition
        {
            public Func<Transform, GameObject> Build;
            public GameObject Prefab;
            public string Owner;
            /// <summary>
            /// Set once the name's hash is found on a foreign prefab. A refused definition is never
            /// built or returned again until it is removed.
            /// </summary>
            public bool Refused;
            /// <summary>
            /// Maps each database to the item list instance the prefab was checked against. A
            /// database whose list object has been replaced is handled again.
            /// </summary>
            public readonly Dictionary<ObjectDB, List<GameObject>> Databases = new Dictionary<ObjectDB, List<GameObject>>();
            public readonly HashSet<ZNetScene> Scenes = new HashSet<ZNetScene>();
        }
        /// <summary>
        /// Inactive and kept across scene loads. Children built under it stay inactive in the
        /// hierarchy even after SetActive(true).
        /// </summary>
        static GameObject holder;
        /// <summary>
        /// Set by Add and cleared when a refresh starts.
        /// </summary>
        static bool pending;
        /// <summary>
        /// Guards against re-entrant refreshes, and blocks removal while one runs.
        /// </summary>
        static bool refreshing;

        /// <summary>
        /// Must run before any refresh, because Refresh and Clone do nothing or throw without the
        /// holder. The Ledger runtime entry later runs Cleanup.
        /// </summary>
        internal static void Init()
        {
            holder = new GameObject("CyriBex.RuntimePrefabs");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            var harmony = new Harmony("miteren.cyribex.core.runtimeprefabs");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "runtime prefabs");
            Ledger.AddRuntime("runtime prefab registrations", Cleanup);
        }

        /// <summary>
        /// Uses the delegate's declaring assembly as the owner, so every Define call from one
        /// assembly shares an owner. Redefining an existing name from the same assembly keeps the
        /// first builder.
        /// </summary>
        public static void Define(string name, Func<Transform, GameObject> build)
        {
            if (build == null) throw new ArgumentNullException("build");
            Add(name, build, build.Method.DeclaringType?.Assembly.FullName
                             ?? build.Method.Module.Assembly.FullName);
        }

        public static RuntimePrefabScope CreateScope(string name)
        {
            // The owner string becomes "scope:" plus a counter plus this name, so two scopes with
            // the same name still differ.
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Scope name required", "name");
            return new RuntimePrefabScope(name);
        }

        internal static void Add(string name, Func<Transform, GameObject> build, string owner)
        {
            if (build == null) throw new ArgumentNullException("build");
            // The Ownership check decides first. Only an unlisted result, meaning a new name
            // accepted for this owner, falls through to the insert below.
            switch (Ownership.TryAdd(name, owner))
            {
                case RuntimePrefabOwnership.Result.AlreadyOwned:
                    return;
                case RuntimePrefabOwnership.Result.OtherOwner:
                    string message = "Runtime prefab definition belongs to another module: " + name;
                    // Warned once per name, but thrown on every attempt.
                    MwLog.WarnOnce("RuntimePrefabs.owner." + name, message);
                    throw new InvalidOperationException(message);
                case RuntimePrefabOwnership.Result.Full:
                    throw new InvalidOperationException("Runtime prefab definition limit reached");
                case RuntimePrefabOwnership.Result.Invalid:
                    throw new ArgumentException("Invalid or colliding runtime prefab: " + name);
            }
            Definitions.Add(name, new Definition { Build = build, Owner = owner });
            // Building waits for the next refresh or the next Get call.
            pending = true;
        }

        /// <summary>
        /// The server flag is false when ZNet is absent, and the world counts as loaded whenever a
        /// ZNetScene instance exists.
        /// </summary>
        internal static bool MayClearNow() =>
            RuntimePrefabRules.MayClear(ZNet.instance != null && ZNet.instance.IsServer(),
                                        ZNetScene.instance != null);

        internal static void DeferRemoval(string owner)
        {
            if (!DeferredOwners.Contains(owner)) DeferredOwners.Add(owner);
        }

        /// <summary>
        /// Drops every definition of one owner, unregisters their built prefabs from all tracked
        /// tables, and destroys them. It returns the removed names, and an empty array when the
        /// owner had none.
        /// </summary>
        internal static string[] RemoveOwner(string owner)
        {
            // Removal during a refresh would change Definitions while the build passes look
            // entries up by name.
            if (refreshing) throw new InvalidOperationException("Runtime prefabs cannot be removed during a refresh");
            if (!MayClearNow()) throw new InvalidOperationException("Runtime prefabs cannot be removed while a server world is loaded");
            string[] removed = Ownership.RemoveOwner(owner);
            if (removed.Length == 0) return removed;
            var owned = new HashSet<GameObject>();
            foreach (string name in removed)
                if (Definitions.TryGetValue(name, out Definition definition))
                {
                    // Unbuilt or already destroyed prefabs have nothing to unregister, so only
                    // live ones are collected.
                    if (definition.Prefab != null) owned.Add(definition.Prefab);
                    Definitions.Remove(name);
                }
            if (owned.Count > 0)
            {
                // Unregistered before destruction, so the tables never hold the prefabs as
                // destroyed objects.
                RemoveRegistrations(owned);
                foreach (GameObject prefab in owned) UnityEngine.Object.Destroy(prefab);
            }
            MwLog.Info("Runtime prefabs: removed " + removed.Length + " scoped definitions.");
            ModuleSetParity.Refresh();
            return removed;
        }

        /// <summary>
        /// Copies a donor under the holder for use inside a build delegate. The donor's item data
        /// is detached so that edits to the copy do not reach the donor.
        /// </summary>
        public static GameObject Clone(GameObject donor, Transform parent)
        {
            if (donor == null) return null;
            // Only the holder's transform is accepted, matching Refresh's rule that a built
            // prefab's parent must be the holder.
            if (holder == null || parent != holder.transform)
                throw new ArgumentException("Use the runtime prefab holder");
            GameObject prefab = UnityEngine.Object.Instantiate(donor, parent);
            ItemDrop item = prefab.GetComponent<ItemDrop>();
            if (item != null)
            {
                item.m_itemData = item.m_itemData.Clone();
                // SharedData is copied through reflection to MemberwiseClone, which is protected
                // on object. The result is a new shared object whose fields start equal to the
                // donor's.
                item.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)
                    AccessTools.Method(typeof(object), "MemberwiseClone")
                               .Invoke(item.m_itemData.m_shared, null);
                ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
                // These fields would otherwise still reference the donor's attack objects,
                // modifier list and icon array, so each is replaced with a copy.
                shared.m_attack = shared.m_attack?.Clone();
                shared.m_secondaryAttack = shared.m_secondaryAttack?.Clone();
                shared.m_damageModifiers = new List<HitData.DamageModPair>(shared.m_damageModifiers);
                shared.m_icons = shared.m_icons == null ? null : (Sprite[])shared.m_icons.Clone();
                // The copy drops itself instead of the donor.
                item.m_itemData.m_dropPrefab = prefab;
            }
            // Remains inactive in the hierarchy while it sits under the inactive holder.
            prefab.SetActive(true);
            return prefab;
        }

        public static bool Defined(string name) => name != null && Definitions.ContainsKey(name);

        /// <summary>
        /// A lookup right after a definition is added builds it on the spot, unless a refresh is
        /// already running. It returns null for unknown, refused or not-yet-built names.
        /// </summary>
        public static GameObject Get(string name)
        {
            if (pending && !refreshing) Pump();
            return name != null && Definitions.TryGetValue(name, out Definition definition) && !definition.Refused
                ? definition.Prefab : null;
        }

        /// <summary>
        /// Derived from every declared name, including refused and unbuilt ones.
        /// </summary>
        public static string Fingerprint => RuntimePrefabRules.Fingerprint(Definitions.Keys);

        /// <summary>
        /// Returns null without a scene. Otherwise it refreshes first and asks the health rules to
        /// compare the declarations with what the scene actually holds.
        /// </summary>
        internal static string[] Health()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return null;
            Pump();
            return RuntimePrefabHealthRules.Problems(
                true,
                Definitions.Select(kv => new RuntimePrefabHealthRules.Declared<GameObject>
                {
                    Name = kv.Key, Prefab = kv.Value.Prefab != null ? kv.Value.Prefab : null,
                    Refused = kv.Value.Refused
                }).ToArray(),
                p => p.name,
                hash => scene.m_namedPrefabs.TryGetValue(hash, out GameObject registered) && registered != null ? registered : null,
                scene.m_prefabs.Concat(scene.m_nonNetViewPrefabs).Where(p => p != null));
        }

        internal static void Pump()
        {
            if (pending) Refresh(ObjectDB.instance, ZNetScene.instance);
        }

        /// <summary>
        /// Compares by reference, so each list instance is tracked once however many refreshes see
        /// it.
        /// </summary>
        static void TrackList(List<GameObject> list)
        {
            if (!RuntimePrefabRules.LiveLists<GameObject>(Lists).Contains(list))
                Lists.Add(new WeakReference(list));
        }

        /// <summary>
        /// Builds and registers every pending definition for the given database and scene, either
        /// of which may be null. The flags are reset in finally, so an exception still leaves the
        /// next refresh able to run.
        /// </summary>
        static void Refresh(ObjectDB db, ZNetScene scene)
        {
            if (holder == null || refreshing) return;
            refreshing = true;
            // Cleared before building, so a definition added during the passes does not leave
            // pending set after this refresh.
            pending = false;
            try
            {
                Databases.RemoveWhere(d => d == null);
                Scenes.RemoveWhere(s => s == null);
                if (db != null)
                {
                    Databases.Add(db); TrackList(db.m_items);
                }
                if (scene != null)
                {
                    Scenes.Add(scene); TrackList(scene.m_prefabs); TrackList(scene.m_nonNetViewPrefabs);
                }
                // Every prefab currently in the database items and in both scene lists, nulls
                // excluded.
                IEnumerable<GameObject> all = (db == null ? Enumerable.Empty<GameObject>() : db.m_items)
                    .Concat(scene == null ? Enumerable.Empty<GameObject>()
                        : scene.m_prefabs.Concat(scene.m_nonNetViewPrefabs)).Where(p => p != null);
                HashSet<GameObject> owned = new HashSet<GameObject>(
                    Definitions.Values.Select(d => d.Prefab).Where(p => p != null));
                // Hashes of names used by prefabs this registry did not build. The set is computed
                // once, so prefabs built during this refresh are not added to it.
                HashSet<int> foreign = RuntimePrefabRules.ForeignHashes(
                    all, owned,
                    p => RuntimePrefabRules.Hash(p.name));
                // Also counts hash keys already taken in the named map by any other object, even
                // one whose name differs.
                if (scene != null)
                    foreach (KeyValuePair<int, GameObject> entry in scene.m_namedPrefabs)
                        if (!owned.Contains(entry.Value)) foreign.Add(entry.Key);
                int builtCount = 0;
                RuntimePrefabRules.BuildUntilStable(Definitions.Keys, name =>
                {
                    bool built = false;
                    Definition def = Definitions[name];
                    // Forgets destroyed databases and scenes for this definition before checking
                    // where it still needs to go.
                    foreach (ObjectDB d in def.Databases.Keys.Where(d => d == null).ToArray())
                        def.Databases.Remove(d);
                    def.Scenes.RemoveWhere(s => s == null);
                    if (def.Refused) return false;
                    // For example, if another component already registered a prefab named MW_Axe,
                    // the definition MW_Axe is refused, its own prefab is unregistered, and Get
                    // returns null for it.
                    if (foreign.Contains(RuntimePrefabRules.Hash(name)))
                    {
                        def.Refused = true;
                        if (def.Prefab != null) RemoveRegistrations(new HashSet<GameObject> { def.Prefab });
                        MwLog.WarnOnce("RuntimePrefabs.collision." + name, "Runtime prefab name/hash is already owned: " + name);
                        return false;
                    }
                    // Exceptions from one definition are caught and warned once per name, so the
                    // other definitions still build.
                    SafeRegister.Run("RuntimePrefabs." + name, () =>
                    {
                        if (def.Prefab == null)
                        {
                            // The holder's children are snapshotted so that anything extra the
                            // builder leaves behind can be destroyed afterwards.
                            Transform[] before = holder.transform.Cast<Transform>().ToArray();
                            try
                            {
                                GameObject prefab = def.Build(holder.transform);
                                // A null result leaves Prefab unset, so a later refresh tries the
                                // builder again.
                                if (prefab == null) return;
                                if (prefab.transform.parent != holder.transform)
                                    throw new InvalidOperationException("Prefab must be built under the inactive holder");
                                // The name is forced to the definition name so the hash checks and
                                // the named map line up with the declaration.
                                prefab.name = name;
                                prefab.SetActive(true);
                                def.Prefab = prefab;
                                built = true; builtCount++;
                            }
                            finally
                            {
                                // Destroys every new holder child except the kept prefab. This
                                // covers builds that threw, returned null or produced leftovers.
                                foreach (Transform child in holder.transform.Cast<Transform>().ToArray())
                                    if (!before.Contains(child) && child.gameObject != def.Prefab)
                                        UnityEngine.Object.Destroy(child.gameObject);
                            }
                        }
                        if (def.Prefab == null) return;
                        // Runs when this database is new to the definition or its item list object
                        // was replaced.
                        if (db != null && (!def.Databases.TryGetValue(db, out List<GameObject> items) || !ReferenceEquals(items, db.m_items)))
                        {
                            // Only prefabs carrying an ItemDrop go into the item list, but the
                            // database is recorded either way so it is not checked again.
                            if (def.Prefab.GetComponent<ItemDrop>() != null && !db.m_items.Contains(def.Prefab))
                                db.m_items.Add(def.Prefab);
                            def.Databases[db] = db.m_items;
                        }
                        // Runs once per scene. Set.Add returns false for a scene already handled.
                        if (scene != null && def.Scenes.Add(scene))
                        {
                            scene.m_namedPrefabs[RuntimePrefabRules.Hash(name)] = def.Prefab;
                            // A prefab with a ZNetView goes into the networked list, and any other
                            // prefab goes into the list for objects without one.
                            List<GameObject> list = def.Prefab.GetComponent<ZNetView>() != null
                                ? scene.m_prefabs : scene.m_nonNetViewPrefabs;
                            if (!list.Contains(def.Prefab)) list.Add(def.Prefab);
                        }
                    });
                    return built;
                });
                // Asks the database to rebuild its registers from m_items after any additions.
                if (db != null) db.UpdateRegisters();
                if (builtCount > 0)
                    MwLog.Info("Runtime prefabs: refresh complete; built " + builtCount
                        + ", defined " + Definitions.Count + ".");
            }
            finally { pending = false; refreshing = false; ModuleSetParity.Refresh(); }
        }

        /// <summary>
        /// Removes the given prefabs from every tracked live list, every known database, and every
        /// known scene's lists and named map.
        /// </summary>
        static void RemoveRegistrations(HashSet<GameObject> owned)
        {
            RuntimePrefabRules.RemoveOwned(RuntimePrefabRules.LiveLists<GameObject>(Lists), owned);
            foreach (ObjectDB live in Databases)
                if (live != null)
                {
                    live.m_items.RemoveAll(owned.Contains);
                    // The rebuild reports its own failure through the warning hook instead of
                    // throwing.
                    SafeRegister.UpdateRegisters(live, "runtime prefabs");
                }
            foreach (ZNetScene live in Scenes)
                if (live != null)
                {
                    live.m_prefabs.RemoveAll(owned.Contains);
                    live.m_nonNetViewPrefabs.RemoveAll(owned.Contains);
                    // Keys are collected first because a dictionary cannot be changed while it is
                    // being enumerated.
                    foreach (int key in live.m_namedPrefabs
                        .Where(kv => owned.Contains(kv.Value)).Select(kv => kv.Key).ToArray())
                        live.m_namedPrefabs.Remove(key);
                }
        }

        /// <summary>
        /// Teardown in three steps handed to the ledger rules under one label: unregister all built
        /// prefabs, destroy the holder together with its children, then reset all static state.
        /// </summary>
        static void Cleanup()
        {
            LedgerRules.Steps("runtime prefab registrations", SafeRegister.Warning,
                () => RemoveRegistrations(new HashSet<GameObject>(
                    Definitions.Values.Select(d => d.Prefab).Where(p => p != null))),
                () => { if (holder != null) UnityEngine.Object.Destroy(holder); },
                () => { holder = null; pending = false; refreshing = false;
                        Definitions.Clear();
                        Ownership.Clear();
                        Databases.Clear(); Scenes.Clear(); Lists.Clear(); DeferredOwners.Clear(); });
        }

        static void RunDeferredRemovals()
        {
            // Waits while clearing is not allowed, leaving the queue intact for a later call.
            if (DeferredOwners.Count == 0 || !MayClearNow()) return;
            string[] owners = DeferredOwners.ToArray();
            // Cleared before running, so a failing owner is logged once and not retried.
            DeferredOwners.Clear();
            foreach (string owner in owners)
                try { RemoveOwner(owner); }
                catch (Exception ex)
                { MwLog.Warn("Runtime prefabs: deferred scope removal failed: " + ex.Message); }
        }

        /// <summary>
        /// Refresh triggers. Prefabs are added when a database or scene wakes or a database copies
        /// another, and pending work is flushed before the scene's object pass.
        /// </summary>
        static class Patches
        {
            [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects"), HarmonyPrefix, HarmonyPriority(800)]
            static void BeforeCreateDestroy()
            {
                // A failed pump sets pending again, so the next object pass retries.
                try { Pump(); }
                catch (Exception ex)
                {
                    pending = true;
                    MwLog.WarnOnce("RuntimePrefabs.pump", "Runtime prefab refresh failed; retrying: " + ex.Message);
                }
            }

            [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix]
            static void Awake(ObjectDB __instance) => Refresh(__instance, ZNetScene.instance);

            [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB"), HarmonyPostfix]
            static void Copy(ObjectDB __instance) => Refresh(__instance, ZNetScene.instance);

            [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix]
            static void Scene(ZNetScene __instance) => Refresh(ObjectDB.instance, __instance);

            /// <summary>
            /// A scene going away is the point where a loaded world may end, so queued scope
            /// removals get a chance to run.
            /// </summary>
            [HarmonyPatch(typeof(ZNetScene), "OnDestroy"), HarmonyPostfix]
            static void SceneGone() => RunDeferredRemovals();
        }
    }

    /// <summary>
    /// A named group of definitions that can be removed together. The owner is unique per instance.
    /// </summary>
    public sealed class RuntimePrefabScope : IDisposable
    {
        /// <summary>
        /// Shared by all scopes. For example, two scopes named Weapons get the owners
        /// scope:1:Weapons and scope:2:Weapons.
        /// </summary>
        static int next;
        readonly string owner;
        public string Name { get; }
        public bool IsDisposed { get; private set; }

        internal RuntimePrefabScope(string name)
        {
            Name = name;
            owner = "scope:" + ++next + ":" + name;
        }

        public void Define(string name, Func<Transform, GameObject> build)
        {
            if (IsDisposed) throw new ObjectDisposedException("RuntimePrefabScope");
            RuntimePrefabs.Add(name, build, owner);
        }

        /// <summary>
        /// Throws during a refresh or while a server world is loaded; Dispose avoids both by
        /// deferring.
        /// </summary>
        public string[] Clear() => RuntimePrefabs.RemoveOwner(owner);

        /// <summary>
        /// Idempotent. When clearing is not allowed now, removal is queued until a scene is
        /// destroyed and clearing is allowed.
        /// </summary>
        public void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            if (RuntimePrefabs.MayClearNow()) Clear();
            else RuntimePrefabs.DeferRemoval(owner);
        }
    }

    /// <summary>
    /// Helpers that keep registration failures from escaping. Each failure is reported through an
    /// optional warning hook instead.
    /// </summary>
    public static class SafeRegister
    {
        /// <summary>
        /// Sites that have already warned, so each site warns at most once for the process
        /// lifetime.
        /// </summary>
        static readonly HashSet<string> Warned = new HashSet<string>();
        public static Action<string> Warning;

        /// <summary>
        /// Skips nulls and values whose name already appears among non-null entries.
        /// </summary>
        public static void Add<T>(List<T> list, T value) where T : UnityEngine.Object
        {
            if (value == null || list == null) return;
            if (!list.Exists(entry => entry != null && entry.name == value.name)) list.Add(value);
        }

        /// <summary>
        /// Removes destroyed or null entries and returns how many were removed; a null list counts
        /// as zero.
        /// </summary>
        public static int Prune<T>(List<T> list) where T : UnityEngine.Object
            => list == null ? 0 : list.RemoveAll(entry => entry == null);

        /// <summary>
        /// Returns false without doing anything while quitting, when either game instance is
        /// missing, or when any table is null.
        /// </summary>
        public static bool UpdateRegisters(ObjectDB db, string label)
        {
            if (Ledger.Quitting || db == null || ObjectDB.instance == null || ZNetScene.instance == null) return false;
            if (db.m_items == null || db.m_terrainOps == null || db.m_terrainOpsByHash == null) return false;
            // Pruning first keeps destroyed entries out of the rebuild.
            try { Prune(db.m_items); Prune(db.m_terrainOps); db.UpdateRegisters(); return true; }
            catch (Exception ex) { Warning?.Invoke("CyriBex " + label + ": item tables not rebuilt: " + LedgerRules.Reason(ex)); return false; }
        }

        public static void Run(string site, Action register)
        {
            try { register(); }
            catch (Exception ex)
            {
                if (Warned.Add(site)) Warning?.Invoke("CyriBex registration " + site + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// A world save copies the extra data of only the objects it saves, instead of the game's copy
    /// of every object's. Any doubt (another patcher on the copy, a missing or repeated copy call,
    /// an unreadable save membership) falls back to the game's full copy.
    /// </summary>
    public static class SavedExtraData
    {
        /// <summary>
        /// The toggle, read before each save; null until Init and after teardown.
        /// </summary>
        static Setting<bool> _on;
        /// <summary>
        /// _capturing is true only between the save-prepare prefix and postfix of a save that uses
        /// the reduced copy.
        /// </summary>
        static bool _installed, _capturing;
        /// <summary>
        /// Counts how many times the game's copy was entered during one save prepare.
        /// </summary>
        static int _calls;

        public static void Init(SettingsPage page)
        {
            // Off by default, so a save uses the game's full copy unless the setting is turned on.
            _on = page.Toggle("saved_objects_extra_data", "Saved objects extra data", false, SettingPolicy.Local, true);
            var harmony = new Harmony("miteren.cyribex.core.savedextradata");
            LedgerTrack.Patch(harmony, "saved extra data");
            harmony.PatchAll(typeof(Patches));
            _installed = true;
            // Teardown disables capture so later saves use the full copy.
            Ledger.Add("saved extra data", () => { _installed = _capturing = false; _on = null; });
        }

        /// <summary>
        /// Replaces each save table with copies holding only the given object ids' entries.
        /// </summary>
        static void Capture(HashSet<ZDOID> ids)
        {
            ZDOExtraData.s_saveFloats = Keep(ZDOExtraData.s_floats, ids);
            ZDOExtraData.s_saveVec3s = Keep(ZDOExtraData.s_vec3, ids);
            ZDOExtraData.s_saveQuats = Keep(ZDOExtraData.s_quats, ids);
            ZDOExtraData.s_saveInts = Keep(ZDOExtraData.s_ints, ids);
            ZDOExtraData.s_saveLongs = Keep(ZDOExtraData.s_longs, ids);
            ZDOExtraData.s_saveStrings = Keep(ZDOExtraData.s_strings, ids);
            ZDOExtraData.s_saveByteArrays = Keep(ZDOExtraData.s_byteArrays, ids);
            // Connection values are passed through as they are, not copied.
            ZDOExtraData.s_saveConnections = SavedExtraDataRules.CopySelected(ZDOExtraData.s_connectionsHashData, ids, c => c);
        }

        /// <summary>
        /// Each kept object gets a fresh dictionary, so later changes to the live data do not reach
        /// the save copy.
        /// </summary>
        static Dictionary<ZDOID, BinarySearchDictionary<int, T>> Keep<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> live, HashSet<ZDOID> ids) =>
            SavedExtraDataRules.CopySelected(live, ids, values =>
            {
                var copy = new BinarySearchDictionary<int, T>();
                foreach (KeyValuePair<int, T> value in values) copy[value.Key] = value.Value;
                return copy;
            });

        [HarmonyPatch]
        static class Patches
        {
            // Decided before the save starts: only a server with the setting on, and only while no
            // other plug-in patches the game's copy.
            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.PrepareSave)), HarmonyPrefix, HarmonyPriority(Priority.First)]
            static void Preparing()
            {
                _calls = 0;
                bool on = _on != null && _on.Value;
                // Any patch owner on the game's copy method besides this one counts as foreign and
                // disables capture.
                var owners = Harmony.GetPatchInfo(AccessTools.Method(typeof(ZDOExtraData), nameof(ZDOExtraData.PrepareSave)))?.Owners;
                _capturing = SavedExtraDataRules.CanReduce(on, ZNet.instance != null && ZNet.instance.IsServer(), true)
                    && SavedExtraDataRules.CaptureLive(on, _installed, !SavedExtraDataRules.HasForeignOwner(owners));
            }

            [HarmonyPatch(typeof(ZDOExtraData), nameof(ZDOExtraData.PrepareSave)), HarmonyPrefix]
            static bool Copying()
            {
                // The count lets the postfix detect a copy that ran zero times or more than once.
                _calls++;
                // Returning false skips the game's full copy while capturing.
                return !_capturing;
            }

            // Runs first, so every later postfix reads the save tables already filled.
            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.PrepareSave)), HarmonyPostfix, HarmonyPriority(Priority.First)]
            static void Prepared(ZDOMan __instance)
            {
                if (!_capturing) return;
                // Cleared first, so the fallback call below passes through the copy prefix and
                // runs the game's full copy.
                _capturing = false;
                // A null status means the copy conditions held. Otherwise the status names the
                // reason for falling back.
                string status = SavedExtraDataRules.CaptureStatus(true, _installed, true, _calls);
                HashSet<ZDOID> ids = null;
                // Builds the id set from each saved chunk's objects and excludes empty ids. It
                // fails when the membership cannot be read.
                if (status == null && SavedExtraDataRules.TryMembership(
                        __instance.m_saveData?.m_objectsByChunk?.Select(chunk => chunk.Item2?.Select(zdo => zdo.m_uid)),
                        id => !id.IsNone(), out ids))
                {
                    Capture(ids);
                    return;
                }
                MwLog.WarnOnce("saved-extra-data", "Saved objects extra data: " + (status ?? "save membership unreadable") + "; the full copy is used.");
                // The fallback runs the game's own full copy so that the save still gets its extra
                // data.
                ZDOExtraData.PrepareSave();
            }
        }
    }
}

/*
 * Lets a server push chosen settings of other loaded plugins to its clients. Clients apply those
 * settings in memory only, and only while they are connected without authority. On the server,
 * Publish snapshots the selected entries, broadcasts them through a routed RPC, and subscribes to
 * those config files so that later edits republish. On a client, Receive keeps the last payload
 * from the server peer and ApplyReceived overlays its valid values, recording each entry's prior
 * value. While a file holds overridden entries, its auto-save is switched off and Save is skipped;
 * when the session ends, the recorded values are written back.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace CyriBex.Core
{
    internal static class ForeignConfigSync
    {
        /// <summary>
        /// RPC name; its stable hash is also the key removed from m_functions before re-registering
        /// and at teardown.
        /// </summary>
        const string Rpc = "CyriBex_ForeignConfig";
        /// <summary>
        /// Byte cap on the UTF-8 payload. When publishing, an oversized payload is replaced by
        /// empty text; when receiving, oversized text is dropped.
        /// </summary>
        const int Limit = 65536;
        /// <summary>
        /// Server-side list of "GUID/Section/Key" entries to share; editing it republishes at once
        /// when hosting.
        /// </summary>
        static ConfigEntry<string> selection;
        /// <summary>
        /// applying is set while this class writes entries, so Changed and LocalChanged ignore
        /// those writes and RestoreEntry defers ReleaseSaves. published records whether the last
        /// broadcast carried data, so an emptied selection is still sent once to clear clients.
        /// overridden is the ShouldOverride result at the last apply.
        /// </summary>
        static bool applying, published, overridden;
        /// <summary>
        /// Unscaled time before which the authority poll in the Update postfix does nothing.
        /// </summary>
        static float nextAuthorityCheck;
        /// <summary>
        /// Last accepted payload, kept so it can be reapplied when authority changes; null means
        /// there is nothing to reapply.
        /// </summary>
        static string received;
        /// <summary>
        /// Pre-override value of each entry that currently holds a server value; membership here is
        /// what makes an entry locked.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<ConfigEntryBase, object> originals = new System.Collections.Generic.Dictionary<ConfigEntryBase, object>();
        /// <summary>
        /// Auto-save flag each touched file had before its first override, put back by
        /// ReleaseSaves; while a file is a key here, the Save prefix skips saving it.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<ConfigFile, bool> saves = new System.Collections.Generic.Dictionary<ConfigFile, bool>();
        /// <summary>
        /// Files with local edits to non-overridden entries made while saving was suppressed,
        /// waiting to be written.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<ConfigFile> dirty = new System.Collections.Generic.HashSet<ConfigFile>();
        static readonly System.Collections.Generic.HashSet<ConfigFile> watched = new System.Collections.Generic.HashSet<ConfigFile>();
        /// <summary>
        /// An entry is locked only while this peer is a client without authority and the entry
        /// holds a server value.
        /// </summary>
        internal static bool Locked(ConfigEntryBase entry) => ShouldOverride && originals.ContainsKey(entry);

        /// <summary>
        /// Examples: a host gives false, a connected client with admin gives false, a connected
        /// client without admin gives true, and no ZNet gives false.
        /// </summary>
        static bool ShouldOverride => ForeignOverrideRules.ShouldOverride(ZNet.instance != null, ZNet.instance != null && ZNet.instance.IsServer(), SettingsSync.CanAdmin);

        internal static void Init()
        {
            selection = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, "cyribex.foreign-sync.cfg"), true)
                .Bind("Server", "Entries", "", "Comma-separated plugin GUID/Section/Key entries shared with clients.");
            selection.SettingChanged += Changed;
            var harmony = new Harmony("miteren.cyribex.core.foreignsync");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "foreign config sync");
            // ZRoutedRpc may not exist yet, in which case nothing is registered here; the
            // ZNet.Awake postfix registers again.
            RegisterRpc();
            // Teardown restores overrides, detaches every handler, removes the RPC handler and
            // clears the session state.
            Ledger.Add("foreign config sync", () => { Restore(); selection.SettingChanged -= Changed; Unwatch(); if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.m_functions.Remove(Rpc.GetStableHashCode()); received = null; published = false; overridden = false; });
        }

        static void Changed(object sender, System.EventArgs args)
        {
            if (!applying)
                Publish();
        }

        /// <summary>
        /// Plugins whose GUID starts with this prefix (case-insensitive) are never published or
        /// overridden.
        /// </summary>
        static bool Own(string guid) => guid.StartsWith("miteren.cyribex", System.StringComparison.OrdinalIgnoreCase);

        static void Unwatch()
        {
            foreach (var cfg in watched)
                cfg.SettingChanged -= Changed;
            watched.Clear();
        }

        /// <summary>
        /// First, each file that no longer holds any overridden entry gets its LocalChanged handler
        /// removed and its auto-save flag restored. Then each dirty file that is no longer
        /// suppressed is saved. A file whose save throws stays dirty and is retried on the next
        /// call.
        /// </summary>
        static void ReleaseSaves()
        {
            foreach (var cfg in saves.Keys.ToArray())
                if (!originals.Keys.Any(e => e.ConfigFile == cfg))
                {
                    cfg.SettingChanged -= LocalChanged;
                    cfg.SaveOnConfigSet = saves[cfg];
                    saves.Remove(cfg);
                }
            foreach (var cfg in dirty.ToArray())
                if (!saves.ContainsKey(cfg))
                {
                    try { cfg.Save(); dirty.Remove(cfg); }
                    catch (System.Exception) { MwLog.Warn("could not save local changes to other mods' settings"); }
                }
        }

        /// <summary>
        /// Only edits made by someone else to entries without a server value are recorded, so they
        /// can be saved once suppression ends.
        /// </summary>
        static void LocalChanged(object sender, SettingChangedEventArgs args)
        {
            var entry = args.ChangedSetting;
            if (!applying && !originals.ContainsKey(entry))
                dirty.Add(entry.ConfigFile);
        }

        /// <summary>
        /// On the first touch of a file, stores its auto-save flag and hooks LocalChanged.
        /// Auto-save is then disabled so the server value is not written to disk. The original is
        /// recorded only once, so repeated overrides keep the true local value.
        /// </summary>
        static void Set(ConfigEntryBase entry, object value)
        {
            var cfg = entry.ConfigFile;
            if (!saves.ContainsKey(cfg))
            {
                saves[cfg] = cfg.SaveOnConfigSet;
                cfg.SettingChanged += LocalChanged;
            }
            cfg.SaveOnConfigSet = false;
            if (!originals.ContainsKey(entry))
                originals[entry] = entry.BoxedValue;
            entry.BoxedValue = value;
        }

        /// <summary>
        /// When no override applies or text is null, any held value is restored and true is
        /// returned. Otherwise the text is converted and checked against AcceptableValues. A
        /// failure returns "invalid server value" and leaves the entry unchanged.
        /// </summary>
        internal static bool TrySet(ConfigEntryBase entry, string text, out string error)
        {
            error = null;
            if (!ShouldOverride || text == null)
            {
                RestoreEntry(entry);
                return true;
            }
            if (!ForeignConfigRules.TryConvert(text, entry.SettingType, out object value)
                || entry.Description.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(value))
            { error = "invalid server value"; return false; }
            applying = true;
            try { Set(entry, value); return true; }
            catch (System.Exception e) { error = e.Message; return false; }
            finally { applying = false; }
        }

        /// <summary>
        /// Does nothing for entries without a stored original. If the write throws, the original
        /// stays recorded and the entry stays locked. Batch callers set applying and run
        /// ReleaseSaves themselves in their finally block.
        /// </summary>
        internal static void RestoreEntry(ConfigEntryBase entry)
        {
            if (!originals.TryGetValue(entry, out object value)) return;
            try { entry.BoxedValue = value; originals.Remove(entry); }
            catch (System.Exception e) { MwLog.Warn("config restore failed: " + e.Message); }
            if (!applying)
                ReleaseSaves();
        }

        /// <summary>
        /// ReleaseSaves sits in finally, so suppression is lifted even if a restore throws partway
        /// through.
        /// </summary>
        static void Restore()
        {
            applying = true;
            try
            {
                foreach (var entry in originals.Keys.ToArray())
                    RestoreEntry(entry);
            }
            finally
            {
                ReleaseSaves();
                applying = false;
            }
        }

        /// <summary>
        /// Runs only on a server with routed RPC. It takes distinct GUIDs from the selection (the
        /// text before the first '/'), skips its own plugins and plugins that are not loaded, and
        /// snapshots the rest. Watched files are then brought in line with the live set.
        /// </summary>
        static void Publish()
        {
            var net = ZNet.instance;
            if (net == null || !net.IsServer() || ZRoutedRpc.instance == null) return;
            var entries = new System.Collections.Generic.List<ServerEntry>();
            var live = new System.Collections.Generic.HashSet<ConfigFile>();
            var selected = ForeignConfigRules.SelectedEntries(selection.Value);
            foreach (var guid in selected.Select(entry => entry.Substring(0, entry.IndexOf('/'))).Distinct())
                if (!Own(guid) && Chainloader.PluginInfos.TryGetValue(guid, out var info) && info != null && info.Instance != null
                    && info.Instance.Config is var cfg && cfg != null)
                {
                    live.Add(cfg);
                    entries.AddRange(SnapshotEntries(cfg, guid, selected));
                }
            foreach (var cfg in watched.Except(live).ToArray())
            {
                cfg.SettingChanged -= Changed;
                watched.Remove(cfg);
            }
            foreach (var cfg in live.Except(watched).ToArray())
            {
                watched.Add(cfg);
                cfg.SettingChanged += Changed;
            }
            // Nothing selected and nothing sent before means there is no need to broadcast; after
            // a non-empty send, an empty list still goes out once.
            if (entries.Count == 0 && !published)
                return;
            var text = ServerLayer.Encode(entries);
            // An oversized payload is replaced by empty text, which is still broadcast, and
            // published becomes false.
            if (System.Text.Encoding.UTF8.GetByteCount(text) > Limit) { MwLog.Warn("foreign config payload exceeds 65536 bytes"); text = ""; }
            published = text.Length != 0;
            // Target 0L addresses every peer, so each publish (including one triggered by a join)
            // reaches all clients.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, text);
        }

        /// <summary>
        /// Yields the entries of the file whose "guid/Section/Key" is selected and that pass
        /// CanShare and CanShareValue. A value that throws while serializing is logged and skipped.
        /// Being an iterator, it runs when the caller enumerates it.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<ServerEntry> SnapshotEntries(ConfigFile file, string guid, System.Collections.Generic.ISet<string> selected)
        {
            foreach (var pair in file)
            {
                var key = pair.Key;
                if (!selected.Contains(guid + "/" + key.Section + "/" + key.Key) || !ForeignConfigRules.CanShare(key)) continue;
                string value;
                try { value = pair.Value.GetSerializedValue(); }
                catch (System.Exception) { MwLog.Warn("foreign config encode failed"); continue; }
                if (ForeignConfigRules.CanShareValue(value))
                    yield return new ServerEntry(Key(guid, key), value, true, null);
            }
        }

        /// <summary>
        /// Wire id joining GUID, section and key with U+001F; Publish and ApplyReceived must build
        /// it the same way to match.
        /// </summary>
        static string Key(string guid, ConfigDefinition key) => guid + '\u001F' + key.Section + '\u001F' + key.Key;

        /// <summary>
        /// Drops the payload unless this peer is a networked client, the sender is the nonzero
        /// server peer id, and the text fits the limit.
        /// </summary>
        static void Receive(long sender, string text)
        {
            var peers = ZRoutedRpc.instance;
            if (peers == null || !ForeignOverrideRules.AcceptSender(ZNet.instance != null, ZNet.instance != null && ZNet.instance.IsServer(), sender, peers.GetServerPeerID()) || text == null || System.Text.Encoding.UTF8.GetByteCount(text) > Limit) return;
            received = text;
            ApplyReceived();
        }

        /// <summary>
        /// If no override applies, for example after admin is granted, everything held is restored.
        /// Otherwise, for every non-own plugin entry, it gathers current values, converted and
        /// validated server values (the last duplicate id wins), and held originals. Example: local
        /// 5, server 7 → Set to 7 with original 5; a later payload without the entry → rewound to 5
        /// and released.
        /// </summary>
        static void ApplyReceived()
        {
            overridden = ShouldOverride;
            if (!overridden) { Restore(); return; }
            var current = new System.Collections.Generic.Dictionary<string, object>();
            var server = new System.Collections.Generic.Dictionary<string, object>();
            var originalValues = new System.Collections.Generic.Dictionary<string, object>();
            var targets = new System.Collections.Generic.Dictionary<string, ConfigEntryBase>();
            var incoming = ServerLayer.Decode(received).GroupBy(x => x.Id).ToDictionary(x => x.Key, x => x.Last().Value);
            foreach (var plugin in Chainloader.PluginInfos)
                if (!Own(plugin.Key) && plugin.Value != null && plugin.Value.Instance != null && plugin.Value.Instance.Config is var cfg && cfg != null)
                    foreach (var pair in cfg)
                    {
                        var key = Key(plugin.Key, pair.Key);
                        targets[key] = pair.Value;
                        current[key] = pair.Value.BoxedValue;
                        if (originals.TryGetValue(pair.Value, out var original)) originalValues[key] = original;
                        if (incoming.TryGetValue(key, out var serialized) && serialized != null
                            && ForeignConfigRules.TryConvert(serialized, pair.Value.SettingType, out object value)
                            && (pair.Value.Description.AcceptableValues == null || pair.Value.Description.AcceptableValues.IsValid(value)))
                            server[key] = value;
                    }
            // Transition rewrites originalValues in place, so afterwards it holds exactly the keys
            // that stay overridden.
            var next = ForeignOverrideRules.Transition(current, server, originalValues);
            applying = true;
            try
            {
                foreach (var pair in next)
                {
                    // Every key in next comes from current, which was filled alongside targets, so
                    // this lookup always finds an entry.
                    var entry = targets[pair.Key];
                    try
                    {
                        if (originalValues.ContainsKey(pair.Key)) Set(entry, pair.Value);
                        else RestoreEntry(entry);
                    }
                    catch (System.Exception e) { MwLog.Warn("foreign config apply failed: " + e.Message); }
                }
                // Held entries whose plugin is no longer enumerated above get their local value
                // back.
                foreach (var entry in originals.Keys.Except(targets.Values).ToArray())
                    RestoreEntry(entry);
            }
            finally
            {
                ReleaseSaves();
                applying = false;
            }
            // Lets the settings window redraw lock state after the change.
            SettingsWindow.RefreshAdminState();
        }

        /// <summary>
        /// Removing any handler under the same hash first lets this run again on each ZNet.Awake
        /// without a duplicate registration.
        /// </summary>
        static void RegisterRpc()
        {
            var routed = ZRoutedRpc.instance;
            if (routed == null) return;
            routed.m_functions.Remove(Rpc.GetStableHashCode());
            routed.Register<string>(Rpc, Receive);
        }

        static void EndSession()
        {
            // Clearing the payload first stops the Update poll from reapplying it during teardown.
            received = null;
            Restore();
            Unwatch();
            published = false;
            overridden = false;
        }

        [HarmonyPatch]
        static class Patches
        {
            [HarmonyPostfix, HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
            static void Start() { received = null; published = false; nextAuthorityCheck = 0; RegisterRpc(); Publish(); }

            [HarmonyPostfix, HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
            static void Joined() => Publish();

            [HarmonyPostfix, HarmonyPatch(typeof(ZNet), nameof(ZNet.Update))]
            static void AuthorityChanged()
            {
                // Polls once per second of unscaled time and reapplies the last payload when the
                // override decision changes, such as admin rights being granted or revoked.
                if (UnityEngine.Time.unscaledTime < nextAuthorityCheck) return;
                nextAuthorityCheck = UnityEngine.Time.unscaledTime + 1f;
                if (received != null && overridden != ShouldOverride) ApplyReceived();
            }

            [HarmonyPrefix, HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
            static void Left() => EndSession();

            [HarmonyPrefix, HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
            static void Disconnected(ZNetPeer peer)
            {
                // Only a client losing its server peer ends the session; a server dropping a
                // client changes nothing.
                if (ZNet.instance != null && !ZNet.instance.IsServer() && peer != null && peer.m_server)
                    EndSession();
            }

            [HarmonyPrefix, HarmonyPatch(typeof(ZNet), nameof(ZNet.StopAll))]
            static void Stopped() => EndSession();

            [HarmonyPrefix, HarmonyPatch(typeof(ConfigFile), nameof(ConfigFile.Save))]
            static bool Save(ConfigFile __instance, bool __runOriginal = true) => __runOriginal && !saves.ContainsKey(__instance);
        }
    }
}

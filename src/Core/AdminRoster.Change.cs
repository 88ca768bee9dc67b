/*
 * Applies one admin grant or revoke to the server's synced admin list, and keeps a name cache for
 * listed accounts. Change finds the target either as a connected player or as a saved entry, gets
 * the verdict from AdminRosterRules, and works out the new list. It saves that list, replies to
 * the caller, and only then publishes. Remember loads the name cache from NamesPath on first use
 * and writes it back only when some name changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace CyriBex.Core;

internal static partial class AdminRoster
{
    // One grant or revoke, already authorized and rate limited: decided, saved, answered and published.
    private static void Change(ZNet net, ZRpc rpc, ZNetPeer sender, long peer, string offlineId, bool on)
    {
        SyncedList list = net.m_adminList;
        string[] previous = list.GetList().ToArray();
        // Only a positive handle is looked up among connected players; any other handle gives no
        // target.
        PeerPlayer target = peer > 0 ? Connected(net).FirstOrDefault(p => p.Handle == peer) : null;
        // self is true only when the sender's own registered handle equals the target handle.
        bool self = sender != null && Handles.TryGetValue(sender.m_rpc, out long own) && own == peer;
        AdminResult result = AdminRosterRules.Decide(on, target != null,
            peer == 0 && previous.Contains(offlineId), peer == HostHandle, self);
        string[] aliases = target?.Ids ?? (peer == 0 ? AdminAccountIds.FromSavedEntry(offlineId) : Array.Empty<string>());
        // A Saved verdict is turned into Invalid when no account id is known, since there would be
        // nothing to add or remove.
        if (result == AdminResult.Saved && aliases.Length == 0) result = AdminResult.Invalid;
        if (result != AdminResult.Saved)
        {
            Reply(rpc, result);
            return;
        }
        // A grant adds only the first alias, and only when no alias is listed yet: previous [a]
        // with aliases [b, c] gives [a, b], while aliases [a, b] leave [a] unchanged.
        string[] next = on
            ? aliases.Any(previous.Contains) ? previous : previous.Append(aliases[0]).ToArray()
            : AdminRosterRules.Revoke(previous, aliases);
        if (!Save(list, previous, next))
        {
            Reply(rpc, AdminResult.SaveFailed);
            return;
        }
        MwLog.Info("Admin roster: " + (target?.Name ?? offlineId) + (on ? " granted" : " revoked"));
        Reply(rpc, AdminResult.Saved);
        Publish(net);
    }

    // Listed players' names are kept by account id, so offline admins keep a readable row.
    private static void Remember(IEnumerable<string> admins, PeerPlayer[] players)
    {
        if (_names == null)
        {
            try
            {
                if (File.Exists(NamesPath))
                    _names = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(NamesPath));
            }
            catch (Exception exception)
            {
                MwLog.Warn("Could not read admin names: " + exception.GetType().Name);
            }
            // Copying into an ordinal dictionary means a missing file, a failed read or null JSON
            // all start from an empty map; from then on _names is set and the file is not read
            // again.
            _names = new Dictionary<string, string>(_names ?? new(), StringComparer.Ordinal);
        }
        HashSet<string> listed = new(admins, StringComparer.Ordinal);
        bool changed = false;
        // Only named players who share at least one id with the roster are recorded, and they are
        // recorded under every one of their ids.
        foreach (PeerPlayer player in players.Where(p => p.Name.Length > 0 && p.Ids.Any(listed.Contains)))
            foreach (string id in player.Ids)
            {
                if (_names.TryGetValue(id, out string name) && name == player.Name) continue;
                _names[id] = player.Name;
                changed = true;
            }
        // Nothing is written unless some id gained a name or changed its name.
        if (!changed) return;
        try { File.WriteAllText(NamesPath, JsonConvert.SerializeObject(_names, Formatting.Indented)); }
        catch (Exception exception)
        {
            MwLog.Warn("Could not save admin names: " + exception.GetType().Name);
        }
    }
}

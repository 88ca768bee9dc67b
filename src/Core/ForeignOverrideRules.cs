/*
 * Pure decisions for the client overlay: whether to override, which sender to trust, and how a
 * payload turns current values into next values. Transition first rewinds held keys to their
 * originals, then applies server values of matching runtime type. It rewrites the caller's
 * originals dictionary to the pre-overlay value of each such key, and ForeignConfigSync reads that
 * mutated dictionary to learn which keys stay overridden.
 */
using System.Collections.Generic;

namespace CyriBex.Core
{
    /// <summary>Pure policy and transition helpers for temporary foreign setting overrides.</summary>
    public static class ForeignOverrideRules
    {
        public static bool ShouldOverride(bool hasNetwork, bool isServer, bool authority)
        {
            return hasNetwork && !isServer && !authority;
        }

        /// <summary>
        /// A sender of 0 is rejected even when the server id is also 0.
        /// </summary>
        public static bool AcceptSender(bool hasNetwork, bool isServer, long sender, long server) => hasNetwork && !isServer && sender != 0 && sender == server;

        public static Dictionary<string, object> Transition(IDictionary<string, object> current, IDictionary<string, object> server, IDictionary<string, object> originals)
        {
            var next = new Dictionary<string, object>(current);
            foreach (var pair in Restore(originals))
                next[pair.Key] = pair.Value;
            var result = Apply(next, server);
            // The caller's dictionary is cleared and refilled, not replaced.
            originals.Clear();
            foreach (var pair in server)
                if (next.TryGetValue(pair.Key, out object before) && before != null && pair.Value != null && before.GetType() == pair.Value.GetType())
                    originals[pair.Key] = before;
            return result;
        }

        public static object Original(bool overridden, object original, object current) => overridden ? original : current;

        /// <summary>Returns client values after applying matching server values without persisting either layer.</summary>
        public static Dictionary<string, object> Apply(IDictionary<string, object> client, IDictionary<string, object> server)
        {
            // A server value applies only to a key the client has, with both values non-null and
            // of the same runtime type; for example a string "7" against an int is ignored.
            var result = new Dictionary<string, object>(client);
            foreach (var pair in server)
                if (client.TryGetValue(pair.Key, out object current) && current != null && pair.Value != null && current.GetType() == pair.Value.GetType())
                    result[pair.Key] = pair.Value;
            return result;
        }

        /// <summary>Returns the client values captured before a server overlay.</summary>
        public static Dictionary<string, object> Restore(IDictionary<string, object> originals)
        {
            return new Dictionary<string, object>(originals);
        }
    }
}

/*
 * Tracks each joining peer, by key, through the welcome handshake. OnPeerInfo either lets the
 * host's first package pass or holds it with a deadline, and OnReady records a client's readiness.
 * Validate and ValidatePeer compare versions and tables, then send every verdict through Decide,
 * which applies ModuleSetRules.ServerAdmission and returns any held package as the release to
 * send. A refused key stays in the rejected set, so later calls for it answer Drop or Refuse,
 * until DrainRejected, Forget or Clear removes it. Expired and Held list the keys left for the
 * caller to revisit.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    /// <summary>Per-key join state behind the welcome handshake. The gate decides what it can; a kept handshake awaits the caller's <see cref="Validate"/>.</summary>
    public sealed class LoginGate<TKey>
    {
        /// <summary>
        /// Pass means the package is not kept. Hold keeps it until a verdict releases it. Drop
        /// answers a key that is refused or already holding a package.
        /// </summary>
        public enum Entry { Pass, Hold, Drop }

        private readonly HashSet<TKey> ready = new HashSet<TKey>();
        /// <summary>
        /// Keys refused; each entry point short-circuits on them.
        /// </summary>
        private readonly HashSet<TKey> rejected = new HashSet<TKey>();
        /// <summary>
        /// Keys admitted with the Late verdict; a later Admit clears the mark.
        /// </summary>
        private readonly HashSet<TKey> late = new HashSet<TKey>();
        /// <summary>
        /// Keys with no entry read as double.MaxValue in Deadline, so they never expire.
        /// </summary>
        private readonly Dictionary<TKey, double> deadlines = new Dictionary<TKey, double>();
        /// <summary>
        /// The host's first package per key, returned as the release on Admit or Late and discarded
        /// on Refuse.
        /// </summary>
        private readonly Dictionary<TKey, object> held = new Dictionary<TKey, object>();

        /// <summary>The host's first word to a client; <paramref name="tablePending"/> keeps it until the host's own table validated.</summary>
        public Entry OnPeerInfo(TKey key, object package, bool waits, double now, bool tablePending = false)
        {
            // A second PeerInfo for a held key is dropped, so the first package is kept and the
            // deadline is not pushed back.
            if (rejected.Contains(key) || held.ContainsKey(key)) return Entry.Drop;
            // tablePending holds even a ready or non-waiting peer until the host's own table has
            // validated.
            if (!tablePending && (!waits || ready.Contains(key))) return Entry.Pass;
            held[key] = package;
            // For example, now 100 gives a deadline of 100 plus ServerReadyTimeout, and Expired
            // reports the key once now reaches it.
            deadlines[key] = now + ModuleSetRules.ServerReadyTimeout;
            return Entry.Hold;
        }

        /// <summary>A client's word that it is ready; false once refusal is pending.</summary>
        public bool OnReady(TKey key, double now)
        {
            if (rejected.Contains(key)) return false;
            // Readiness may arrive before the hold; a ready key then passes OnPeerInfo at once
            // unless tablePending is set.
            ready.Add(key);
            return true;
        }

        /// <summary>What the seam does with a peer: admit, late join, or refuse.</summary>
        public ModuleSetRules.Admission Decide(TKey key, bool waits, string refusal, double now, out object release)
        {
            release = null;
            // A refusal is final for the key, so the verdict is not computed again.
            if (rejected.Contains(key)) return ModuleSetRules.Admission.Refuse;
            ModuleSetRules.Admission admission = ModuleSetRules.ServerAdmission(
                waits, ready.Contains(key), refusal, now, Deadline(key));
            // Defer and any other verdict leave the state untouched and the release null.
            switch (admission)
            {
                case ModuleSetRules.Admission.Admit:
                    deadlines.Remove(key);
                    late.Remove(key);
                    if (held.TryGetValue(key, out release)) held.Remove(key);
                    break;
                case ModuleSetRules.Admission.Late:
                    release = AdmitLate(key);
                    break;
                case ModuleSetRules.Admission.Refuse:
                    // Refuse removes every other trace, leaving the key only in rejected.
                    held.Remove(key);
                    deadlines.Remove(key);
                    ready.Remove(key);
                    late.Remove(key);
                    rejected.Add(key);
                    break;
            }
            return admission;
        }

        /// <summary>The admission verdict once a <i>kept</i> handshake's table is compared.</summary>
        public ModuleSetRules.Admission Validate(TKey key, string table, string local, bool waits,
            double now, Func<string, bool> deferred, out object release, out string refusal,
            bool localPending = false)
        {
            release = null;
            refusal = null;
            if (rejected.Contains(key)) return ModuleSetRules.Admission.Refuse;
            if (local == null)
            {
                // The local table is not built yet: wait out the deadline, then refuse.
                if (localPending)
                {
                    if (now < Deadline(key)) return ModuleSetRules.Admission.Defer;
                    refusal = ModuleSetRules.StillStartingMessage;
                    return Decide(key, waits, refusal, now, out release);
                }
                // A table that did arrive waits for the local one until the deadline. With no
                // deadline recorded, Deadline gives double.MaxValue, so this keeps deferring.
                if (table != null && now < Deadline(key)) return ModuleSetRules.Admission.Defer;
                refusal = table == null
                    ? ModuleSetRules.MissingTableMessage
                    : ModuleSetRules.ServerBuildFailedMessage;
                return Decide(key, waits, refusal, now, out release);
            }
            refusal = ModuleSetRules.Refusal(false, table, local, null, true,
                waits && !ready.Contains(key) ? deferred : null);
            return Decide(key, waits, refusal, now, out release);
        }

        /// <summary>
        /// <see cref="Validate"/> with the version verdict first: a peer whose versions do not
        /// match is refused with that reason, so the client says what to install.
        /// </summary>
        public ModuleSetRules.Admission ValidatePeer(TKey key, bool handshakeSeen,
            IEnumerable<string> versionFailures, string table, string local, bool waits, double now,
            Func<string, bool> deferred, out object release, out string refusal,
            bool localPending = false)
        {
            release = null;
            refusal = null;
            if (rejected.Contains(key)) return ModuleSetRules.Admission.Refuse;
            // A null result means the versions match, and the table check decides.
            string compatibility = ModuleSetRules.VersionRefusal(handshakeSeen, versionFailures);
            if (compatibility == null) return Validate(key, table, local, waits, now, deferred, out release, out refusal, localPending);
            refusal = compatibility;
            // waits is forced true, so ServerAdmission judges the version refusal as it would for
            // a waiting peer.
            return Decide(key, true, compatibility, now, out release);
        }

        private object AdmitLate(TKey key)
        {
            deadlines.Remove(key);
            late.Add(key);
            object release;
            // A late key with no held package has nothing to release, so the result is null.
            if (!held.TryGetValue(key, out release)) return null;
            held.Remove(key);
            return release;
        }

        public TKey[] Held()
        {
            // A copy, so the caller can act on keys while the gate changes.
            if (held.Count == 0) return Array.Empty<TKey>();
            TKey[] keys = new TKey[held.Count];
            held.Keys.CopyTo(keys, 0);
            return keys;
        }

        internal bool HasHeld { get { return held.Count > 0; } }

        public bool IsReady(TKey key) { return ready.Contains(key); }
        public bool IsRejected(TKey key) { return rejected.Contains(key); }
        public bool IsHeld(TKey key) { return held.ContainsKey(key); }
        public bool IsLate(TKey key) { return late.Contains(key); }

        private double Deadline(TKey key)
        {
            double value;
            return deadlines.TryGetValue(key, out value) ? value : double.MaxValue;
        }

        public TKey[] Expired(double now)
        {
            if (deadlines.Count == 0) return Array.Empty<TKey>();
            int count = 0;
            // Two passes, one to count and one to fill. Expired keys are reported but not removed.
            foreach (KeyValuePair<TKey, double> pair in deadlines) if (now >= pair.Value) count++;
            if (count == 0) return Array.Empty<TKey>();
            TKey[] result = new TKey[count];
            int index = 0;
            foreach (KeyValuePair<TKey, double> pair in deadlines)
                if (now >= pair.Value) result[index++] = pair.Key;
            return result;
        }

        public TKey[] DrainRejected()
        {
            if (rejected.Count == 0) return Array.Empty<TKey>();
            TKey[] keys = new TKey[rejected.Count];
            rejected.CopyTo(keys);
            // Once drained, the key is no longer rejected, so a new PeerInfo for it is judged
            // afresh.
            rejected.Clear();
            return keys;
        }

        /// <summary>
        /// Removes the key from all five collections, as if it had never joined.
        /// </summary>
        public void Forget(TKey key)
        {
            ready.Remove(key);
            rejected.Remove(key);
            deadlines.Remove(key);
            held.Remove(key);
            late.Remove(key);
        }

        public void Clear()
        {
            ready.Clear();
            rejected.Clear();
            deadlines.Clear();
            held.Clear();
            late.Clear();
        }
    }
}

/*
 * Tracks, per peer, the version pair the peer claimed and whether it ever claimed two different
 * ones. Handshake and Signal both go through Claim. Signal first needs a challenge from Issue and
 * spends it whether or not it matches. A first claim is checked with VersionRules.TrySatisfies. A
 * later claim with different strings marks the peer as conflicted until Forget or Clear.
 */
using System.Collections.Generic;

namespace CyriBex.Core
{
    public sealed class VersionClaims<TPeer> where TPeer : class
    {
        public enum Verdict { Validated, Failed, Kept, Conflict, Dropped }

        private sealed class Entry
        {
            public string Minimum;
            public string Current;
            public bool Claimed;
            public bool Conflicted;
        }

        private readonly Dictionary<TPeer, Entry> entries = new Dictionary<TPeer, Entry>();
        /// <summary>
        /// Each peer has at most one outstanding challenge; a new Issue replaces the old one.
        /// </summary>
        private readonly Dictionary<TPeer, long> challenges = new Dictionary<TPeer, long>();
        private readonly HashSet<TPeer> warned = new HashSet<TPeer>();

        /// <summary>
        /// True only the first time for a given peer, until Forget or Clear.
        /// </summary>
        public bool TakeWarning(TPeer peer) => warned.Add(peer);

        public void Issue(TPeer peer, long challenge)
        {
            challenges[peer] = challenge;
        }

        public Verdict Handshake(TPeer peer, string current, string minimum,
            string receivedCurrent, string receivedMinimum)
            => Claim(peer, current, minimum, receivedCurrent, receivedMinimum, false);

        public Verdict Signal(TPeer peer, long challenge, string current, string minimum,
            string receivedCurrent, string receivedMinimum)
        {
            long expected;
            if (!challenges.TryGetValue(peer, out expected))
                return Verdict.Dropped;
            // The challenge is removed before comparing, so a wrong value also spends it and a
            // retry needs a new Issue.
            challenges.Remove(peer);
            return expected == challenge
                ? Claim(peer, current, minimum, receivedCurrent, receivedMinimum, true)
                : Verdict.Dropped;
        }

        public bool Conflicted(TPeer peer) => entries.TryGetValue(peer, out var entry) && entry.Conflicted;

        public void Forget(TPeer peer)
        {
            entries.Remove(peer);
            challenges.Remove(peer);
            warned.Remove(peer);
        }

        public void Clear()
        {
            entries.Clear();
            challenges.Clear();
            warned.Clear();
        }

        private Verdict Claim(TPeer peer, string current, string minimum,
            string receivedCurrent, string receivedMinimum, bool signal)
        {
            Entry entry;
            if (!entries.TryGetValue(peer, out entry))
                entries[peer] = entry = new Entry();
            // Once conflicted, every later claim from this peer returns Conflict.
            if (entry.Conflicted)
                return Verdict.Conflict;
            if (entry.Claimed && (entry.Minimum != receivedMinimum || entry.Current != receivedCurrent))
            {
                entry.Conflicted = true;
                return Verdict.Conflict;
            }
            // A signal repeating an identical claim returns Kept without validating again, whereas
            // a repeated handshake runs validation again.
            if (entry.Claimed && signal)
                return Verdict.Kept;

            // The received strings are stored even when validation fails, so any later different
            // claim counts as a conflict.
            entry.Claimed = true;
            entry.Minimum = receivedMinimum;
            entry.Current = receivedCurrent;
            return VersionRules.TrySatisfies(current, minimum, receivedCurrent, receivedMinimum)
                ? Verdict.Validated : Verdict.Failed;
        }
    }
}

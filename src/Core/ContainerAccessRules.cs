namespace CyriBex.Core
{
    /// <summary>The decisions of the chest hand-over, free of game objects.</summary>
    public static class ContainerAccessRules
    {
        /// <summary>Seconds after a take-all during which the chest counts as busy.</summary>
        public const float TakeAllWindow = 2f;

        /// <summary>
        /// A grant is ready once this peer owns the chest at or past the granted ownership revision
        /// and its data has caught up with the granted data revision. Both compare with wraparound.
        /// </summary>
        public static bool GrantReady(bool owner, ushort ownership, ushort grantOwnership, uint data, uint grantData)
            => owner && (short)(ownership - grantOwnership) >= 0 && (int)(data - grantData) >= 0;

        /// <summary>The owner refuses another peer's native request while it has the chest open.</summary>
        public static bool RefuseNative(bool ownerOpen, bool self) => ownerOpen && !self;

        public static bool SendsRefusal(HandOverRefusal refusal) => refusal != HandOverRefusal.None;

        /// <summary>A reply counts only from the peer asked, for the revision asked, with a known reason.</summary>
        public static bool MatchesReply(long owner, int revision, long sender, int replyRevision, int reason)
            => sender == owner && replyRevision == revision
               && reason >= (int)HandOverRefusal.None && reason <= (int)HandOverRefusal.TakeAll;

        /// <summary>The owner knows its own use; elsewhere the synced flag counts while its owner is present.</summary>
        public static bool InUse(bool ownerOpen, bool owner, bool ownerPresent, bool syncedOpen)
            => owner ? ownerOpen : OpenElsewhere(false, ownerPresent, syncedOpen);

        public static bool OpenElsewhere(bool owner, bool ownerPresent, bool syncedOpen)
            => !owner && ownerPresent && syncedOpen;

        public static bool OwnerPresent(bool hasOwner, bool owner, bool listed) => hasOwner && (owner || listed);

        /// <summary>A local open with no window of its own showing is left over.</summary>
        public static bool StaleLocal(bool owner, bool localOpen, bool showsWindow, bool transferClosed)
            => owner && localOpen && !showsWindow && !transferClosed;

        /// <summary>A synced open flag with no local open behind it is left over.</summary>
        public static bool StaleOpen(bool owner, bool localOpen, bool syncedOpen) => owner && !localOpen && syncedOpen;

        /// <summary>The server claims an ownerless chest that nobody uses.</summary>
        public static bool MayClaim(bool hasOwner, bool inUse, bool loading, bool allowed)
            => allowed && !hasOwner && !inUse && !loading;

        /// <summary>next is the time stored at the last ask.</summary>
        public static bool MayAsk(float now, float next) => now >= next;

        /// <summary>A claim is used from the frame after it was made.</summary>
        public static bool ClaimSettled(int claimedAt, int frame) => frame > claimedAt;

        /// <summary>The owner's answer to a hand-over ask, the first reason that applies.</summary>
        public static HandOverRefusal Refusal(bool owner, bool sameRevision, bool open, bool loading, bool takeAll, bool permitted)
        {
            if (!owner) return HandOverRefusal.NotOwner;
            if (!sameRevision) return HandOverRefusal.Stale;
            if (!permitted) return HandOverRefusal.NotAllowed;
            if (open) return HandOverRefusal.InUse;
            if (loading) return HandOverRefusal.Loading;
            return takeAll ? HandOverRefusal.TakeAll : HandOverRefusal.None;
        }

        /// <summary>A time of 0 means no take-all yet.</summary>
        public static bool TakeAllGranted(float lastTakeAll, float now)
            => lastTakeAll > 0f && now >= lastTakeAll && now - lastTakeAll < TakeAllWindow;

        /// <summary>At most once per window after the last logged time.</summary>
        public static bool MayLog(float now, float last, bool logged, float window) => !logged || now - last >= window;

        /// <summary>The local copy was current before the flag write, and the write moved the revision.</summary>
        public static bool OnlyOpenFlagChanged(uint last, uint before, uint after) => last == before && after != before;

        /// <summary>Turning a chest on loads a newer saved revision first.</summary>
        public static bool LoadBeforeUse(bool turningOn, bool inUse, bool owner, bool current)
            => turningOn && !inUse && !current;
    }
}

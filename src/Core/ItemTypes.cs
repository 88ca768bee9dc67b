namespace CyriBex.Core
{
    public enum HandRole { Native, Main, Off }

    public enum EquipFailure { None, Rejected, Exception }

    public enum HandFitUse { }

    public enum HarvestToolKind { None = 0, Scythe, Shovel }

    // Sent as an int in chest hand-over replies.
    public enum HandOverRefusal { None = 0, NotOwner, Stale, NotAllowed, InUse, Loading, TakeAll }

    // Sent as an int in grave receipt answers.
    public enum ReceiptState { Unknown = 0, Retired, Present, Absent }

    public enum OverflowDestination { Wait, Owner, Source, ClaimSource }

    // Ranked: restored in this order.
    public enum PlayerRestorePhase { Pack = 0, Slotted = 1, ExtraRows = 2, BaseRows = 3 }

    public enum CharacterSaveBoundary { Normal }

    public enum NativeRpc { }
}

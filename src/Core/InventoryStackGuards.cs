/*
 * Stops items whose custom data differ from merging into one stack, both in inventories and among
 * loose drops on the ground. Init installs Harmony prefixes, a postfix, finalizers and transpilers
 * that route the game's stack searches, space checks, splits, drops and auto-stacking through
 * InventoryStackRules. InventoryStackRules compares name, quality, world level, variant, drop
 * prefab, durability and custom data, and skips placement keys. A thread-static field carries the
 * item being added from the AddItem prefixes into FindFreeStackItem and FindFreeStackSpace, so
 * those searches compare against the real incoming item. ItemGems and ItemGemRules count socket
 * entries in custom data and decide, through delegates set from outside, whether held gems can be
 * given back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace CyriBex.Core;

public static class InventoryStackGuards
{
    /// <summary>
    /// Hashed key of the chest-drop marker. A drop whose ZDO holds a non-empty string under it
    /// counts as a chest drop and never auto-stacks.
    /// </summary>
    private static readonly int DropSource = StringExtensionMethods.GetStableHashCode(InventoryStackRules.ChestDropSource);
    /// <summary>
    /// Item currently passing through AddItem on this thread. The prefixes set it and the
    /// finalizers restore the previous value from __state, so nested AddItem calls leave the outer
    /// item in place.
    /// </summary>
    [ThreadStatic]
    private static ItemData _incoming;

    /// <summary>
    /// The registered ledger callback clears the thread-static item and the bypass delegate. With
    /// the delegate null, PreserveCheatFlag treats bypass as off.
    /// </summary>
    internal static void Init()
    {
        Harmony harmony = new("miteren.cyribex.core.stackguards");
        LedgerTrack.Patch(harmony, "inventory metadata stack guards");
        harmony.PatchAll(typeof(Patches));
        InventoryStackRules.BypassCheatChecks = () => PlayerProfile.s_bypassCheatChecks;
        Ledger.Add("inventory stack guard state", delegate
        {
            _incoming = null;
            InventoryStackRules.BypassCheatChecks = null;
        });
    }

    /// <summary>
    /// CanMerge treats LootMultiplierMark as placement data and ignores it. Loose drops must also
    /// agree on whether that mark is present, so a marked drop never absorbs an unmarked one.
    /// </summary>
    internal static bool CanAutoStack(ItemData source, ItemData target)
    {
        return InventoryStackRules.CanMerge(source, target)
            && InventoryStackRules.Marked(source.m_customData, InventoryStackRules.LootMultiplierMark) == InventoryStackRules.Marked(target.m_customData, InventoryStackRules.LootMultiplierMark);
    }

    private static bool IsChestDrop(ItemDrop drop)
    {
        return drop.m_nview != null && drop.m_nview.IsValid() && drop.m_nview.GetZDO().GetString(DropSource, "") != "";
    }

    /// <summary>
    /// Filters the OverlapSphere result and removes null colliders, colliders without a rigidbody
    /// or ItemDrop, chest drops and unmergeable items. The target's own drop shares the same
    /// ItemData reference, so CanMerge's source != target check removes it too.
    /// </summary>
    private static Collider[] StackableNeighbors(Collider[] colliders, ItemDrop target)
    {
        return colliders.Where(delegate(Collider collider)
        {
            Rigidbody rigidbody = collider == null ? null : collider.attachedRigidbody;
            ItemDrop drop = rigidbody == null ? null : rigidbody.GetComponent<ItemDrop>();
            return drop != null && !IsChestDrop(drop) && CanAutoStack(drop.m_itemData, target.m_itemData);
        }).ToArray();
    }

    /// <summary>
    /// Replaces each m_shared.m_maxStackSize read in AutoStackItems. The NativeMaximum delegate
    /// takes precedence when set.
    /// </summary>
    private static int LooseMaximum(ItemData item) => InventoryPersistence.NativeMaximum?.Invoke(item) ?? item.m_shared.m_maxStackSize;

    /// <summary>
    /// Stands in for ZNetView.Destroy in AutoStackItems. The view is already on the stack and the
    /// transpiler pushes this as target. The absorbed drop's cheated flag passes to the target
    /// before the view is destroyed.
    /// </summary>
    private static void DestroyMergedDrop(ZNetView view, ItemDrop target)
    {
        InventoryStackRules.PreserveCheatFlag(target.m_itemData, view.GetComponent<ItemDrop>().m_itemData);
        view.Destroy();
    }

    /// <summary>
    /// Stands in for the first stfld m_stack. The stack holds (target, count) and the transpiler
    /// adds the incoming item. The cheated flag is only copied when the count grows, meaning items
    /// were actually merged in.
    /// </summary>
    private static void SetMergedStack(ItemData target, int count, ItemData source)
    {
        if (count > target.m_stack)
            InventoryStackRules.PreserveCheatFlag(target, source);
        target.m_stack = count;
    }

    /// <summary>
    /// True only for a partial add. Example: before 50, after 20, not added gives true. An after of
    /// 0 or 50 gives false.
    /// </summary>
    internal static bool HasPickupRemainder(bool added, int before, int after) => !added && after > 0 && after < before;

    /// <summary>
    /// Replaces inventory.AddItem(item) inside Humanoid.Pickup, with go taken from Pickup's first
    /// argument. When only part of the stack fits, the drop on the ground is saved with its reduced
    /// count.
    /// </summary>
    private static bool AddPickup(Inventory inventory, ItemData item, GameObject go)
    {
        int before = item.m_stack;
        bool added = inventory.AddItem(item);
        if (HasPickupRemainder(added, before, item.m_stack) && go != null && go.GetComponent<ItemDrop>() is { } drop)
            drop.Save();
        return added;
    }

    private static class Patches
    {
        /// <summary>
        /// Requires exactly one AddItem(ItemData) call and throws otherwise, so the patch fails
        /// instead of rewriting an unexpected site. Labels and blocks move to the inserted ldarg_1,
        /// so jumps to the call now land before the extra argument.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> PickupRemainder(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            var add = AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemData) });
            if (code.Count(instruction => instruction.Calls(add)) != 1)
                throw new InvalidOperationException("Ground pickup item add changed");
            int index = code.FindIndex(instruction => instruction.Calls(add));
            CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_1).MoveLabelsFrom(code[index]).MoveBlocksFrom(code[index]);
            code[index] = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(InventoryStackGuards), nameof(AddPickup)));
            code.Insert(index, load);
            return code;
        }

        /// <summary>
        /// Remembers the outer incoming item in __state before publishing this one.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemData) })]
        [HarmonyPrefix]
        private static void Adding(ItemData item, out ItemData __state)
        {
            __state = _incoming;
            _incoming = item;
        }

        /// <summary>
        /// A finalizer runs even when AddItem throws, so _incoming is always restored. Returning
        /// __exception rethrows it unchanged.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemData) })]
        [HarmonyFinalizer]
        private static Exception Added(ItemData __state, Exception __exception)
        {
            _incoming = __state;
            return __exception;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemData), typeof(Vector2i) })]
        [HarmonyPrefix]
        private static void AddingAtPosition(ItemData item, out ItemData __state) => Adding(item, out __state);

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemData), typeof(Vector2i) })]
        [HarmonyFinalizer]
        private static Exception AddedAtPosition(ItemData __state, Exception __exception) => Added(__state, __exception);

        /// <summary>
        /// Fully replaces the search and skips it when an earlier prefix already cancelled the
        /// original. With an incoming item known, candidates must pass CanMerge against it.
        /// Otherwise each candidate only needs MayStack.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindFreeStackItem))]
        [HarmonyPrefix]
        private static bool FindStack(Inventory __instance, string name, int quality, float worldLevel, ref ItemData __result, bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            __result = __instance.GetAllItems().FirstOrDefault(item => item.m_shared.m_name == name && item.m_quality == quality && item.m_worldLevel == worldLevel && item.m_stack < item.m_shared.m_maxStackSize
                && (_incoming != null ? InventoryStackRules.CanMerge(_incoming, item) : InventoryStackRules.MayStack(item)));
            return false;
        }

        /// <summary>
        /// Uses FreeStackSpace only when the incoming item matches the requested name and world
        /// level. Otherwise it sums room in stackable items: stacks of 30 and 45 with a maximum of
        /// 50 give 20 + 5 = 25.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindFreeStackSpace))]
        [HarmonyPrefix]
        private static bool StackSpace(Inventory __instance, string name, float worldLevel, ref int __result, bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            __result = _incoming != null && _incoming.m_shared.m_name == name && _incoming.m_worldLevel == worldLevel
                ? InventoryStackRules.FreeStackSpace(__instance, _incoming)
                : __instance.GetAllItems().Where(item => item.m_shared.m_name == name && item.m_worldLevel == worldLevel && item.m_stack < item.m_shared.m_maxStackSize && InventoryStackRules.MayStack(item)).Sum(item => item.m_shared.m_maxStackSize - item.m_stack);
            return false;
        }

        /// <summary>
        /// A stackable item may spread over every empty slot. An unstackable one needs just one
        /// empty slot, so freeCells is 1 or 0.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new[] { typeof(ItemData), typeof(int) })]
        [HarmonyPrefix]
        private static bool CanAdd(Inventory __instance, ItemData item, int stack, ref bool __result, bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            int freeCells = InventoryStackRules.MayStack(item) ? __instance.GetEmptySlots() : __instance.FindEmptySlot(__instance.TopFirst(item)).x < 0 ? 0 : 1;
            __result = InventoryStackRules.Fits(__instance, item, stack, freeCells);
            return false;
        }

        /// <summary>
        /// For an occupied cell the two items must pass CanMerge. For an empty cell, CanMove lets
        /// stackable items move any amount, but an unstackable item only its whole, non-empty
        /// stack. Returning true lets the original run. Otherwise the add fails.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
        [HarmonyPrefix]
        private static bool Positioned(Inventory __instance, ItemData item, int amount, int x, int y, ref bool __result, bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            ItemData target = __instance.GetItemAt(x, y);
            bool placed = target != null ? InventoryStackRules.CanMerge(item, target) : InventoryStackRules.CanMove(InventoryStackRules.MayStack(item), true, false, item.m_stack, amount);
            if (placed) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// This overload is expected to contain four m_stack stores. Only the first is rewritten.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> PositionedStackWrite(IEnumerable<CodeInstruction> instructions)
            => RewriteStackWrite(instructions, 4);

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemData), typeof(Vector2i) })]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> CoordinateStackWrite(IEnumerable<CodeInstruction> instructions)
            => RewriteStackWrite(instructions, 2);

        /// <summary>
        /// Counts stfld m_stack against the expected total and throws on mismatch. It then swaps
        /// the first store for SetMergedStack, pushing AddItem's first argument as the source item.
        /// </summary>
        private static IEnumerable<CodeInstruction> RewriteStackWrite(IEnumerable<CodeInstruction> instructions, int expected)
        {
            List<CodeInstruction> code = instructions.ToList();
            var count = AccessTools.Field(typeof(ItemData), nameof(ItemData.m_stack));
            if (code.Count(instruction => instruction.StoresField(count)) != expected)
                throw new InvalidOperationException("Positioned inventory stack writes changed");
            int index = code.FindIndex(instruction => instruction.StoresField(count));
            CodeInstruction source = new CodeInstruction(OpCodes.Ldarg_1).MoveLabelsFrom(code[index]).MoveBlocksFrom(code[index]);
            code[index] = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(InventoryStackGuards), nameof(SetMergedStack)));
            code.Insert(index, source);
            return code;
        }

        /// <summary>
        /// Can only narrow the original answer: a false result is never turned into true.
        /// </summary>
        [HarmonyPatch(typeof(ItemData), nameof(ItemData.IsSameType))]
        [HarmonyPostfix]
        private static void SameType(ItemData __instance, ItemData other, ref bool __result)
        {
            if (__result) __result = InventoryStackRules.SameKind(__instance, other);
        }

        /// <summary>
        /// Suppresses the split dialog for items that may not stack.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.ShowSplitDialog))]
        [HarmonyPrefix]
        private static bool Split(ItemData item, bool __runOriginal = true) => __runOriginal && InventoryStackRules.MayStack(item);

        /// <summary>
        /// An unstackable item may only be dropped as a whole stack. A partial amount returns false
        /// and skips the original.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
        [HarmonyPrefix]
        private static bool Drop(ItemData item, int amount, ref bool __result, bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            if (InventoryStackRules.MayStack(item) || amount >= item.m_stack) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Loose drops that may not stack, and chest drops, never start an auto-stack pass.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.AutoStackItems))]
        [HarmonyPrefix]
        private static bool AutoStack(ItemDrop __instance, bool __runOriginal = true) => __runOriginal && InventoryStackRules.MayStack(__instance.m_itemData) && !IsChestDrop(__instance);

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.AutoStackItems))]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> AutoStackCandidates(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            var overlap = AccessTools.Method(typeof(Physics), nameof(Physics.OverlapSphere), new[] { typeof(Vector3), typeof(float), typeof(int) });
            var destroy = AccessTools.Method(typeof(ZNetView), nameof(ZNetView.Destroy), Type.EmptyTypes);
            var shared = AccessTools.Field(typeof(ItemData), nameof(ItemData.m_shared));
            var maximum = AccessTools.Field(typeof(ItemData.SharedData), nameof(ItemData.SharedData.m_maxStackSize));
            // Finds each adjacent pair ldfld m_shared followed by ldfld m_maxStackSize. The range
            // stops one short of the end so index + 1 is valid.
            int[] maximumSites = Enumerable.Range(0, code.Count - 1)
                .Where(index => code[index].LoadsField(shared) && code[index + 1].LoadsField(maximum))
                .ToArray();
            if (code.Count(instruction => instruction.Calls(overlap)) != 1
                || code.Count(instruction => instruction.Calls(destroy)) != 1
                || maximumSites.Length != 3)
                throw new InvalidOperationException("Loose stack hooks changed");

            for (int index = 0; index < code.Count; index++)
            {
                CodeInstruction instruction = code[index];
                // The pair becomes one LooseMaximum call that consumes the ItemData already on the
                // stack. ++index skips the second load after moving its labels and blocks onto the
                // call.
                if (maximumSites.Contains(index))
                {
                    CodeInstruction helper = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(InventoryStackGuards), nameof(LooseMaximum))).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                    yield return helper.MoveLabelsFrom(code[++index]).MoveBlocksFrom(code[index]);
                }
                else if (instruction.Calls(destroy))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(InventoryStackGuards), nameof(DestroyMergedDrop)));
                }
                else
                {
                    yield return instruction;
                    // The collider array is on the stack. Pushing this and calling
                    // StackableNeighbors replaces it with the filtered array.
                    if (instruction.Calls(overlap))
                    {
                        yield return new CodeInstruction(OpCodes.Ldarg_0);
                        yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(InventoryStackGuards), nameof(StackableNeighbors)));
                    }
                }
            }
        }
    }
}

/// <summary>
/// Pure comparison rules shared by the patches. Placement keys such as the slot mark, the legacy
/// lock and hand markers never block a merge.
/// </summary>
public static class InventoryStackRules
{
    public const string SlotMark = "mw.inventory.slot";
    public const string LegacyLock = "mw.inventory.locked";
    public const string LootMultiplierMark = "cyribex.cheats.nomult";
    public const string ChestDropSource = "mw_chest_drop";
    public const string EquipmentEnvelopePrefix = "cyribex.equipment.envelope.";
    /// <summary>
    /// When null, bypass counts as off.
    /// </summary>
    internal static Func<bool> BypassCheatChecks;

    /// <summary>
    /// Stackable sources may go to an empty cell or onto a stackable occupant. Anything else only
    /// moves its whole stack into an empty cell. Example: unstackable, empty, count 5, amount 3
    /// gives false.
    /// </summary>
    public static bool CanMove(bool sourceMayMerge, bool targetMayMerge, bool occupied, int count, int amount)
        => sourceMayMerge && (!occupied || targetMayMerge) || (!occupied && count > 0 && amount == count);

    /// <summary>
    /// Null counts as stackable. The item-data delegate wins over the record delegate. Without
    /// either, any custom-data key that starts with the equipment-envelope prefix blocks stacking.
    /// </summary>
    public static bool MayStack(ItemData item)
    {
        if (item == null) return true;
        if (PlayerInventoryPersistence.CanMergeItemData is { } canMergeItem)
            return canMergeItem(item);
        if (PlayerInventoryPersistence.CanMergeItems is { } canMerge)
            return canMerge(InventoryItemRecords.Record(item, "stack-guard", item.m_shared.m_maxStackSize));
        return item.m_customData == null || !item.m_customData.Keys.Any(key => key.StartsWith(EquipmentEnvelopePrefix, StringComparison.Ordinal));
    }

    public static bool SameKind(ItemData a, ItemData b) => SameKind(a, b, false);

    /// <summary>
    /// Drop prefabs match when they are the same reference, either is null, or their prefab names
    /// agree. Durability only matters when either side has a maximum stack of 1 or less.
    /// </summary>
    private static bool SameKind(ItemData a, ItemData b, bool ignoreOnlySlotMark)
    {
        return a?.m_shared != null && b?.m_shared != null
            && a.m_shared.m_name == b.m_shared.m_name
            && a.m_quality == b.m_quality
            && a.m_worldLevel == b.m_worldLevel
            && a.m_variant == b.m_variant
            && (ReferenceEquals(a.m_dropPrefab, b.m_dropPrefab) || a.m_dropPrefab is null || b.m_dropPrefab is null || Utils.GetPrefabName(a.m_dropPrefab) == Utils.GetPrefabName(b.m_dropPrefab))
            && (a.m_shared.m_maxStackSize > 1 && b.m_shared.m_maxStackSize > 1 || a.m_durability.Equals(b.m_durability))
            && MayStack(a) && MayStack(b)
            && SameCustomData(a.m_customData, b.m_customData, ignoreOnlySlotMark);
    }

    public static bool CanMerge(ItemData source, ItemData target) => CanMerge(source, target, false);

    /// <summary>
    /// The same reference is never merged with itself. A null item or shared data lifts to null,
    /// and null &gt; 1 is false.
    /// </summary>
    public static bool CanMerge(ItemData source, ItemData target, bool ignoreOnlySlotMark)
        => source != target && source?.m_shared?.m_maxStackSize > 1 && target?.m_shared?.m_maxStackSize > 1 && SameKind(source, target, ignoreOnlySlotMark);

    /// <summary>
    /// Counts only room in stacks that CanMerge accepts. This excludes the incoming item itself if
    /// it already sits in the inventory.
    /// </summary>
    public static int FreeStackSpace(Inventory inventory, ItemData incoming)
    {
        int result = 0;
        foreach (var item in inventory.GetAllItems())
            if (item.m_stack < item.m_shared.m_maxStackSize && CanMerge(incoming, item))
                result += item.m_shared.m_maxStackSize - item.m_stack;
        return result;
    }

    /// <summary>
    /// A count of zero or less means the whole stack. Long arithmetic keeps freeCells × maximum
    /// from overflowing. Example: space 25, 2 free cells, maximum 50, count 120 gives 125 ≥ 120, so
    /// true.
    /// </summary>
    public static bool Fits(Inventory inventory, ItemData item, int count, int freeCells)
    {
        if (count <= 0) count = item.m_stack;
        return MayStack(item)
            ? FreeStackSpace(inventory, item) + (long)freeCells * item.m_shared.m_maxStackSize >= count
            : freeCells > 0 && count == item.m_stack;
    }

    /// <summary>
    /// Only ever raises the flag and never clears it. An active bypass leaves the target untouched.
    /// </summary>
    public static void PreserveCheatFlag(ItemData target, ItemData source)
    {
        if (source.m_cheated && !target.m_cheated && !(BypassCheatChecks?.Invoke() ?? false)) target.m_cheated = true;
    }

    public static bool SameCustomData(IDictionary<string, string> a, IDictionary<string, string> b) => SameCustomData(a, b, false);

    /// <summary>
    /// Equality is containment in both directions, so an extra non-placement key on either side
    /// fails.
    /// </summary>
    private static bool SameCustomData(IDictionary<string, string> a, IDictionary<string, string> b, bool ignoreOnlySlotMark)
        => Contains(a, b, ignoreOnlySlotMark) && Contains(b, a, ignoreOnlySlotMark);

    /// <summary>
    /// A null source holds nothing and passes. With ignoreOnlySlotMark, only SlotMark is skipped
    /// instead of every placement key. Each remaining pair must exist in b with an equal value.
    /// </summary>
    private static bool Contains(IDictionary<string, string> a, IDictionary<string, string> b, bool ignoreOnlySlotMark)
    {
        if (a == null) return true;
        foreach (var pair in a)
            if (!(ignoreOnlySlotMark ? pair.Key == SlotMark : PlacementData(pair.Key)) && (b == null || !b.TryGetValue(pair.Key, out string other) || other != pair.Value)) return false;
        return true;
    }

    private static bool PlacementData(string key)
        => key == SlotMark || key == LegacyLock || key == LootMultiplierMark || key == "mw.equipment.hand" || key == "mw.equipment.offhand";

    /// <summary>
    /// Each field is length-prefixed, so "ab","c" encodes as 2:ab1:c and "a","bc" as 1:a2:bc, and
    /// the two never collide. Ordinal key order makes the result independent of dictionary order. A
    /// leading 0 or 1 separates null values from empty ones.
    /// </summary>
    public static string StackIdentity(ItemData item)
    {
        StringBuilder key = new();
        Add(item.m_dropPrefab is null ? item.m_shared.m_name : Utils.GetPrefabName(item.m_dropPrefab));
        Add(item.m_shared.m_name);
        Add(item.m_quality.ToString(CultureInfo.InvariantCulture));
        Add(item.m_worldLevel.ToString(CultureInfo.InvariantCulture));
        Add(item.m_variant.ToString(CultureInfo.InvariantCulture));
        if (item.m_customData != null)
            foreach (var pair in item.m_customData.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                if (!PlacementData(pair.Key)) { Add(pair.Key); Add(pair.Value == null ? "0" : "1" + pair.Value); }
        return key.ToString();

        // A null value is encoded as an empty string, giving "0:".
        void Add(string value)
        {
            string text = value ?? "";
            key.Append(text.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(text);
        }
    }

    internal static bool Marked(IDictionary<string, string> data, string key) => data != null && data.ContainsKey(key);
}

/// <summary>
/// Held and Return are filled from outside. A null delegate means no provider, so no gems are
/// counted or returned.
/// </summary>
public static class ItemGems
{
    public static Func<ItemData, int> Held;
    public static Func<Player, ItemData, bool> Return;

    /// <summary>
    /// A null provider or item counts as 0, and negative reports are clamped to 0.
    /// </summary>
    public static int In(ItemData item) => ItemGemRules.Count(Held == null || item == null ? 0 : Held(item));

    public static bool CanGiveBackAll(ItemData item, int recoverable)
        => ItemGemRules.CanReturnAll(item?.m_customData, recoverable, Return != null);

    /// <summary>
    /// Return is copied once, so the registration check and the later call use the same delegate.
    /// With requireAll, the saved sockets must match the held gems first. Nothing to give, or no
    /// provider, counts as success.
    /// </summary>
    public static bool GiveBack(Player player, ItemData item, bool requireAll = false)
    {
        Func<Player, ItemData, bool> give = Return;
        int gems = In(item);
        return (!requireAll || ItemGemRules.CanReturnAll(item?.m_customData, gems, give != null)) && ItemGemRules.GiveBack(gems, give != null, () => give(player, item));
    }
}

public static class ItemGemRules
{
    public const string SocketPrefix = "cyribex.sockets.";

    /// <summary>
    /// Registered: the saved socket count must equal recoverable. Unregistered: no sockets may be
    /// saved. Example: two filled sockets and recoverable 2 gives true.
    /// </summary>
    internal static bool CanReturnAll(IDictionary<string, string> data, int recoverable, bool registered)
        => SavedCount(data) == (registered ? recoverable : 0);

    /// <summary>
    /// Counts entries like cyribex.sockets.3 that have a non-empty value. NumberStyles.None rejects
    /// suffixes with signs, spaces or letters.
    /// </summary>
    private static int SavedCount(IDictionary<string, string> data)
    {
        if (data == null) return 0;
        int result = 0;
        foreach (var pair in data)
            if (!string.IsNullOrEmpty(pair.Value) && pair.Key.StartsWith(SocketPrefix, StringComparison.Ordinal)
                && int.TryParse(pair.Key.Substring(SocketPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out _)) result++;
        return result;
    }

    public static int Count(int reported) => Math.Max(0, reported);

    /// <summary>
    /// Short-circuits, so give only runs when there are gems and a provider is registered.
    /// </summary>
    public static bool GiveBack(int gems, bool registered, Func<bool> give) => gems <= 0 || !registered || give();
}

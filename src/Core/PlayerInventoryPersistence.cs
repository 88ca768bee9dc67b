/*
 * Changes how a player's inventory is written to and read from the save, using Harmony patches on
 * Player.Save, Inventory.Save and Player.Load. During Player.Save the player is published in
 * Saving, so the Inventory.Save prefix can recognise that player's own inventory and hand the
 * package to InventoryPersistence.SavePlayer instead of the original writer. Before Load, the
 * custom data is passed to RestoreCharacter with an empty dictionary and Loading is set;
 * InventoryPersistence.LoadPlayer runs afterwards. Both paths snapshot the custom data first and
 * put it back if the patched method throws.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Core;

public static class PlayerInventoryPersistence
{
  public static Player Saving { get; private set; }
  internal static Player Loading { get; private set; }
  /// <summary>
  /// These are optional hooks, all reset to null by the ledger cleanup registered in Init.
  /// </summary>
  public static System.Func<List<OverflowRules.Record>, List<OverflowRules.Record>> ProjectItems;
  public static System.Func<List<OverflowRules.Record>, List<OverflowRules.Record>> RestoreItems;
  public static System.Func<OverflowRules.Record, bool> CanMergeItems;
  public static System.Func<ItemDrop.ItemData, bool> CanMergeItemData;

  internal static void Init()
  {
    var harmony = new Harmony("miteren.cyribex.core.playerinventory");
    LedgerTrack.Patch(harmony, "player inventory persistence");
    harmony.PatchAll(typeof(Patches));
    InventoryStackGuards.Init();
    Ledger.Add("player inventory persistence state", () =>
    {
      RestoreItems = null;
      ProjectItems = null;
      CanMergeItems = null;
      CanMergeItemData = null;
      Loading = null;
      Saving = null;
    });
  }

  private static class Patches
  {
    [HarmonyPatch(typeof(Player), nameof(Player.Save))]
    [HarmonyPrefix]
    private static void SavingPlayer(Player __instance, out Dictionary<string, string> __state)
    {
      // Harmony passes __state from this prefix to the finalizer, so the snapshot is still
      // available for rollback.
      __state = PlayerInventoryRules.CaptureCharacter(__instance.m_customData);
      Saving = __instance;
      if (InventoryPersistence.Enabled) KeepRowsKey(__instance);
    }

    private static void KeepRowsKey(Player player)
    {
      // A missing key counts as null, and the key is rewritten only when RowsValue returns
      // something different.
      string current = player.TryGetUniqueKeyValue(PlainSaveRules.RowsKey, out string value) ? value : null;
      string safe = PlainSaveRules.RowsValue(current);
      if (safe != current) player.AddUniqueKeyValue(PlainSaveRules.RowsKey, safe);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Save))]
    [HarmonyFinalizer]
    private static Exception Saved(Player __instance, Dictionary<string, string> __state, Exception __exception)
    {
      // Saving is cleared even when the save fails. Returning __exception rethrows it rather than
      // swallowing it.
      Saving = null;
      if (__exception != null) PlayerInventoryRules.RestoreCharacter(__instance.m_customData, __state);
      return __exception;
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.Save))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool SaveInventory(Inventory __instance, ZPackage pkg, bool __runOriginal = true)
    {
      // If an earlier prefix already skipped the original, this one keeps it skipped.
      if (!__runOriginal) return false;
      // An inventory other than the saving player's, or a case that ShouldWrite rejects, goes
      // through the original Inventory.Save.
      if (!InventoryPersistence.ShouldWrite(Saving != null && Saving.GetInventory() == __instance)) return true;
      if (!OverflowLedgerRules.OwnerKnown(Saving.GetPlayerID())) return true;
      InventoryPersistence.SavePlayer(Saving, pkg);
      // Returning false stops the original writer from also writing to pkg.
      return false;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void BeginLoading(Player __instance, out Dictionary<string, string> __state)
    {
      __state = PlayerInventoryRules.CaptureCharacter(__instance.m_customData);
      // With persistence off, the custom data is left untouched and Loading stays null.
      if (!InventoryPersistence.Enabled) return;
      PlayerInventoryRules.RestoreCharacter(__instance.m_customData, new Dictionary<string, string>());
      InventoryPersistence.ForgetPlayer(__instance);
      Loading = __instance;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Loaded(Player __instance)
    {
      if (InventoryPersistence.Enabled) InventoryPersistence.LoadPlayer(__instance);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    [HarmonyFinalizer]
    private static Exception LoadFinished(Player __instance, Dictionary<string, string> __state, Exception __exception)
    {
      Loading = null;
      if (__exception != null && __state != null)
        PlayerInventoryRules.RestoreCharacter(__instance.m_customData, __state);
      return __exception;
    }

    [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.LoadPlayerData))]
    [HarmonyPostfix]
    private static void ProfileLoaded(PlayerProfile __instance, Player player)
    {
      // This runs on every profile load, whatever Enabled is set to.
      InventoryPersistence.LoadPreview(player, __instance.GetPlayerID());
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnDestroy))]
    [HarmonyPrefix]
    private static void Destroyed(Player __instance)
    {
      // Calls ForgetPlayer as the Player object is destroyed, just as BeginLoading does before a
      // load.
      InventoryPersistence.ForgetPlayer(__instance);
    }
  }
}

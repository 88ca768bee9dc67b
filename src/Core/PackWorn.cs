using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Core;

/// <summary>Which pack gear player appearance shows right now, for the owner and every viewer.</summary>
public static class PackWorn
{
    /// <summary>
    /// Replicated string; Set writes an empty string for no pack, and readers turn anything unknown
    /// into null.
    /// </summary>
    public const string ZdoKey = "mw.pack.worn";

    /// <summary>
    /// Anything that is not one of the three packs, including null and empty, becomes null.
    /// </summary>
    public static string Normalize(string prefab)
        => PackRules.Is(prefab) ? prefab : null;

    internal sealed class State
    {
        internal string Prefab;
        internal bool Seen;

        /// <summary>
        /// Seen separates "no pack" from "never set", so the first value, even null, always counts
        /// as new; force also counts as new.
        /// </summary>
        internal bool Apply(string value, bool force)
        {
            value = Normalize(value);
            if (!force && Seen && Prefab == value) return false;
            Seen = true;
            Prefab = value;
            return true;
        }
    }

    private static class Runtime
    {
        /// <summary>
        /// Held in its own class so the ledger reset can swap the whole table at once.
        /// </summary>
        internal static ConditionalWeakTable<Player, State> States = new();
    }

    /// <summary>
    /// Whatever this player last showed, or nothing before the first refresh.
    /// Falls back to the authored ZDO value so status reloading before the
    /// visual gear exists still names the right pack.
    /// </summary>
    public static string Current(Player player)
    {
        if (player == null) return null;
        if (Runtime.States.TryGetValue(player, out var state) && state.Seen)
            return state.Prefab;
        var zdo = player.m_nview?.GetZDO();
        return Normalize(zdo?.GetString(ZdoKey, ""));
    }

    /// <summary>
    /// The pack player <paramref name="prefab"/> approved to show: one of the
    /// three, or nothing. Only the owner writes it; the value replicates.
    /// </summary>
    public static void Set(Player player, string prefab, bool force = false)
    {
        // Only the owner writes; on any other client this does nothing.
        if (player == null || player.m_nview == null || !player.m_nview.IsOwner()) return;
        prefab = Normalize(prefab);
        player.m_nview.GetZDO()?.Set(ZdoKey, prefab ?? "");
        Notify(player, prefab, force);
    }

    /// <summary>Fires once for a genuinely new value, which may be nothing at all.</summary>
    public static event Action<Player, string> Changed;

    internal static void Init()
    {
        // The ledger reset also drops every Changed listener.
        var harmony = new Harmony("miteren.cyribex.core.pack-worn");
        LedgerTrack.Patch(harmony, "pack worn presentation");
        harmony.PatchAll(typeof(Patches));
        Ledger.Add("pack worn presentation state",
            () => { Runtime.States = new(); Changed = null; });
    }

    private static class Patches
    {
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        [HarmonyPrefix, HarmonyPriority(Priority.Last)]
        static bool NativePack(ItemDrop.ItemData item, ref bool __result, bool __runOriginal = true)
        {
            // Respects an earlier prefix that already skipped the original.
            if (!__runOriginal) return false;
            if (item?.m_dropPrefab == null || !PackRules.Is(item.m_dropPrefab.name)) return true;
            // Packs never reach native equipping; for them EquipItem reports false and does
            // nothing.
            __result = false;
            return false;
        }

        // Players this client does not own follow the replicated value.
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        [HarmonyPostfix]
        static void Observe(Player __instance)
        {
            // The owner's state comes from Set, so only remote players poll the replicated value.
            if (__instance.m_nview == null || __instance.m_nview.IsOwner()) return;
            var zdo = __instance.m_nview.GetZDO();
            if (zdo != null)
                Notify(__instance, Normalize(zdo.GetString(ZdoKey, "")), false);
        }

        // Native spawn refresh, so a loaded character wears what it returns to the world with.
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        [HarmonyPostfix]
        static void Spawned(Player __instance)
            => Notify(__instance, Current(__instance), true);

        [HarmonyPatch(typeof(Player), nameof(Player.OnDestroy))]
        [HarmonyPrefix]
        static void Destroyed(Player __instance)
        {
            // Forced so listeners see the pack removed before the state is dropped.
            Notify(__instance, null, true);
            Runtime.States.Remove(__instance);
        }
    }

    private static void Notify(Player player, string prefab, bool force)
    {
        var state = Runtime.States.GetOrCreateValue(player);
        if (!state.Apply(prefab, force)) return;
        prefab = state.Prefab;
        // A snapshot, so each listener is called on its own; one that throws does not stop the
        // rest, and each exception type is warned once.
        var listeners = Changed;
        if (listeners == null) return;
        foreach (var listener in listeners.GetInvocationList())
        {
            try { ((Action<Player, string>)listener)(player, prefab); }
            catch (Exception error)
            {
                MwLog.WarnOnce("pack:changed:" + error.GetType().Name,
                    "Pack appearance refresh failed (" + error.GetType().Name + ")");
            }
        }
    }
}

/*
 * Replaces Minimap.GetMapData with a faster builder and checks it against the game's own result.
 * Init resets the comparison state and applies the Harmony patches. The Fast prefix builds the
 * data with Build and, while ShouldCheck allows it, also runs the unpatched method through Vanilla
 * and compares the bytes. A mismatch or exception sets _matches to false, after which the prefix
 * lets the original run for the rest of the run. Vanilla prefers the reverse patch and falls back
 * to reflection, setting _bypass so the prefix passes that nested call through.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Core {
  public static class MapData {
    /// <summary>
    /// Null until a comparison has run, true after a match, false once the fast path is off.
    /// </summary>
    static bool? _matches;
    static bool _checkedWithPin;
    static bool _bypass;

    /// <summary>
    /// Compare when nothing was compared yet, or once more when the earlier match had no saved pin
    /// and one exists now; a known mismatch never rechecks. Example: matches true, checkedWithPin
    /// false, hasSavedPin true gives true.
    /// </summary>
    public static bool ShouldCheck(bool? matches, bool checkedWithPin,
        bool hasSavedPin) =>
      matches != false && (!matches.HasValue || (!checkedWithPin && hasSavedPin));

    public static byte[] Vanilla(Minimap map) {
      try { return Patches.Original(map); }
      catch (System.NotImplementedException) {
        _bypass = true;
        try {
          return (byte[])AccessTools.Method(typeof(Minimap), "GetMapData")
            .Invoke(map, null);
        }
        finally { _bypass = false; }
      }
    }

    // A difference from vanilla turns the fast path off for the run; reset on restart.
    public static void Init() {
      _matches = null;
      _checkedWithPin = false;
      var h = new Harmony("miteren.cyribex.core.mapdata");
      h.PatchAll(typeof(Patches));
      LedgerTrack.Patch(h, "map data");
    }

    static bool HasSavedPin(Minimap map) {
      var pins = map != null ? map.m_pins : null;
      if (pins == null) return false;
      foreach (var pin in pins)
        if (pin != null && pin.m_save) return true;
      return false;
    }

    public static byte[] Build(Minimap map) {
      var t = Traverse.Create(map);
      var explored = t.Field("m_explored").GetValue<BitArray>();
      var others = t.Field("m_exploredOthers").GetValue<BitArray>();
      var pins = t.Field("m_pins").GetValue<List<Minimap.PinData>>();

      // The explored texture is one allocation: bool[w*h] is contiguous bytes.
      var data = new ZPackage();
      data.Write(map.m_textureSize);
      var stream = Traverse.Create(data).Field("m_stream").GetValue<System.IO.MemoryStream>();
      // One bool buffer and one byte buffer are reused for both explored layers, each copied to
      // bytes and written straight into the package stream, explored first and others second.
      var buffer = new bool[explored.Length];
      var bytes = new byte[explored.Length];
      explored.CopyTo(buffer, 0);
      System.Buffer.BlockCopy(buffer, 0, bytes, 0, bytes.Length);
      stream.Write(bytes, 0, bytes.Length);
      others.CopyTo(buffer, 0);
      System.Buffer.BlockCopy(buffer, 0, bytes, 0, bytes.Length);
      stream.Write(bytes, 0, bytes.Length);

      // Saved pins are counted first because the count is written before their entries.
      int n = 0;
      foreach (var p in pins) if (p.m_save) n++;
      data.Write(n);
      foreach (var p in pins) {
        if (!p.m_save) continue;
        data.Write(p.m_name);
        data.Write(p.m_pos);
        data.Write((int)p.m_type);
        data.Write(p.m_checked);
        data.Write(p.m_ownerID);
        data.Write(Traverse.Create(p).Field("m_author").GetValue().ToString());
      }
      data.Write(ZNet.instance.IsReferencePositionPublic());

      var outer = new ZPackage();
      // The leading 8 and the compressed payload must equal what the game writes byte for byte, or
      // the comparison in Fast turns the fast path off.
      outer.Write(8);
      outer.WriteCompressed(data);
      return outer.GetArray();
    }

    static class Patches {
      [HarmonyReversePatch]
      [HarmonyPatch(typeof(Minimap), "GetMapData")]
      internal static byte[] Original(Minimap instance) =>
        throw new System.NotImplementedException();

      [HarmonyPatch(typeof(Minimap), "GetMapData")]
      [HarmonyPrefix]
      static bool Fast(Minimap __instance, ref byte[] __result,
          bool __runOriginal = true) {
        // A prior prefix has already skipped the original, so this one leaves the result alone.
        if (!__runOriginal) return false;
        if (_bypass || _matches == false) return true;
        try {
          var fast = Build(__instance);
          var hasPin = HasSavedPin(__instance);
          // The fast bytes are built first so both arrays exist for SequenceEqual; a match seen
          // without saved pins is rechecked once when a saved pin appears.
          if (MapData.ShouldCheck(_matches, _checkedWithPin, hasPin)) {
            var vanilla = Vanilla(__instance);
            _matches = vanilla.SequenceEqual(fast);
            if (hasPin) _checkedWithPin = true;
            MwLog.Debug("map data bulk copy " + (_matches.Value
              ? "matches vanilla" : "differs from vanilla, off"));
            // On mismatch this call returns the game's bytes; later calls see _matches false and
            // run the original.
            if (_matches == false) {
              __result = vanilla;
              return false;
            }
          }
          __result = fast;
          return false;
        }
        catch (System.Exception e) {
          // Any exception in building or comparing disables the fast path and lets the original
          // produce this result.
          _matches = false;
          MwLog.Warn("map data bulk copy off: " + e.Message);
          return true;
        }
      }
    }
  }
}

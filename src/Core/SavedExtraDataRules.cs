/*
 * Stateless decision helpers for capturing saved extra data and combining it with published data.
 * Most take flags and return a flag, a status string or a WriterAction, so each rule can be tested
 * without the game. The generic helpers validate membership chunks and copy, merge or preserve
 * dictionary entries by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace CyriBex.Core {
  public static class SavedExtraDataRules {
    public static bool CaptureLive(bool enabled, bool installed, bool replaced) =>
      enabled && installed && replaced;

    /// <summary>
    /// Null only when capture is live and exactly one call was seen; 0 or several calls read as
    /// missing, and a null count as failed inspection.
    /// </summary>
    public static string CaptureStatus(bool enabled, bool installed, bool replaced, int? calls) =>
      !CaptureLive(enabled, installed, replaced)
        ? "capture unavailable"
        : calls is 1 ? null : calls.HasValue ? "capture call missing" : "capture inspection failed";

    public static bool WriterLogs(bool bypassed, bool captured) => bypassed || captured;

    public enum WriterAction {
      None,
      KeepFallback,
      MergeCapture,
      Compare
    }

    /// <summary>
    /// Priority: no capture gives None, then a fallback is kept, then matching data is compared,
    /// otherwise the capture is merged.
    /// </summary>
    public static WriterAction AtWriter(bool captured, bool fellBack, bool matches) =>
      !captured ? WriterAction.None : fellBack ? WriterAction.KeepFallback :
        matches ? WriterAction.Compare : WriterAction.MergeCapture;

    public static Dictionary<TKey, TValue> MergeCaptured<TKey, TValue>(
        Dictionary<TKey, TValue> capture, Dictionary<TKey, TValue> published,
        HashSet<TKey> captured) {
      // Starts from a copy of capture so neither input is changed, then overwrites or removes each
      // captured key from published.
      var result = new Dictionary<TKey, TValue>(capture);
      PreserveCaptured(result, published, captured);
      return result;
    }

    public static bool CanReduce(bool enabled, bool server, bool validMembership) =>
      enabled && server && validMembership;

    /// <summary>
    /// A null owner counts as foreign; an owner passes only if it equals the suite id or starts
    /// with it plus a dot, so a lookalike prefix without the dot is foreign.
    /// </summary>
    public static bool HasForeignOwner(IEnumerable<string> owners) =>
      owners != null && owners.Any(
        owner => owner == null || owner != "miteren.cyribex" &&
          !owner.StartsWith("miteren.cyribex.", StringComparison.Ordinal));

    /// <summary>
    /// An unknown parity (null) does not force the fallback; only a known false does.
    /// </summary>
    public static bool MustFallback(
        bool captureComplete, bool membershipMatches, bool? parity) =>
      !captureComplete || !membershipMatches || parity == false;

    public static bool TryMembership<TKey>(
        IEnumerable<IEnumerable<TKey>> chunks,
        Func<TKey, bool> valid, out HashSet<TKey> ids) {
      ids = new HashSet<TKey>();
      if (chunks == null) return false;
      foreach (var chunk in chunks) {
        if (chunk == null) return false;
        foreach (var id in chunk)
          if (!valid(id) || !ids.Add(id)) return false;
      }
      return true;
    }

    public static bool MembershipMatches<TKey>(
        IEnumerable<IEnumerable<TKey>> chunks, HashSet<TKey> captured) {
      if (chunks == null || captured == null) return false;
      int seen = 0;
      foreach (var chunk in chunks) {
        if (chunk == null) return false;
        foreach (var id in chunk)
          if (!captured.Contains(id) || ++seen > captured.Count) return false;
      }
      return seen == captured.Count && captured.SetEquals(chunks.SelectMany(chunk => chunk));
    }

    // Captured identities win; untouched entries stay.
    public static void PreserveCaptured<TKey, TValue>(Dictionary<TKey, TValue> fallback,
        Dictionary<TKey, TValue> published, HashSet<TKey> captured) {
      foreach (var id in captured) {
        // A captured key absent from published is removed, so a deletion in the capture also wins.
        if (published.TryGetValue(id, out var value)) fallback[id] = value;
        else fallback.Remove(id);
      }
    }

    // Build exactly one snapshot's saved membership.
    public static Dictionary<TKey, TValue> CopySelected<TKey, TValue>(
        Dictionary<TKey, TValue> source, HashSet<TKey> saved,
        Func<TValue, TValue> clone) {
      var result = new Dictionary<TKey, TValue>();
      foreach (var id in saved)
        if (source.TryGetValue(id, out var value)) result.Add(id, clone(value));
      return result;
    }
  }
}

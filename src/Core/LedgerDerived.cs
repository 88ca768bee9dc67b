/*
 * Detects when the networked session ends and closes that session's windows, and turns admin
 * account ids into the string forms used to match them. SessionWatch.Pump feeds the current ZNet
 * instance id into SessionRules.Step, which keeps the last id in a State and reports the previous
 * one whenever it changes. A nonzero result goes to KitBackdrop.CloseSession, and a failure there
 * is only logged. AdminAccountIds parses ids through PlatformUserID and returns the exact form,
 * the bare user id for Steam, and the filtered form, dropping invalid or repeated strings.
 */
using System;
using System.Linq;
using UnityEngine;
using Splatform;

namespace CyriBex.Core {
  internal static class SessionRules {
    internal struct State {
      public int Identity;
    }

    // Never closes before a session has existed: a fresh client's first ZNet is no edge.
    // Returns the ended identity, or 0 when nothing ended.
    internal static int Step(ref State state, int identity) {
      // An unchanged identity is no edge. Example: from state 0, identity 5 returns 0 because no
      // session existed yet, and a later identity 0 returns 5.
      if (identity == state.Identity) return 0;
      int ended = state.Identity;
      state.Identity = identity;
      return ended;
    }

    /// <summary>
    /// The 0 guard matters because Step returns 0 when nothing ended, so without it a window tagged
    /// 0 would close on every call.
    /// </summary>
    internal static bool ClosesWith(int windowIdentity, int endedIdentity) =>
      endedIdentity != 0 && windowIdentity == endedIdentity;
  }

  public static class SessionWatch {
    static SessionRules.State _state;

    internal static int Live {
      get { return Identity(); }
    }

    internal static void Pump() {
      int ended = SessionRules.Step(ref _state, Identity());
      if (ended == 0) return;
      try { CyriBex.UI.KitBackdrop.CloseSession(ended); }
      catch (System.Exception e) {
        MwLog.Warn("Windows of the ended session were not all closed: "
          + LedgerRules.Reason(e));
      }
    }

    /// <summary>
    /// An assignable Func read by both Live and Pump; 0 means no ZNet instance, the same value Step
    /// treats as no session.
    /// </summary>
    internal static Func<int> Identity = () =>
      ZNet.instance != null ? ZNet.instance.GetInstanceID() : 0;
  }

  internal static class AdminAccountIds {
    internal const int MaxLength = 256;

    static readonly Platform Steam = new Platform("Steam");

    internal static bool Valid(string id) => !string.IsNullOrEmpty(id)
      && id.Length <= MaxLength && !id.StartsWith("//", System.StringComparison.Ordinal)
      && !id.Any(char.IsControl);

    internal static string[] FromSocket(string id) =>
      Valid(id) ? FromUser(Parse(id)) : System.Array.Empty<string>();

    internal static string[] FromUser(PlatformUserID user) {
      string exact = user.ToString();
      if (!Valid(exact)) return System.Array.Empty<string>();
      var filter = PlatformUserID.FilterPlatformUserID(user);
      return new[] { exact,
        user.m_platform == Steam ? user.m_userID : null, filter.ToString()
      }.Where(Valid).Distinct(System.StringComparer.Ordinal).ToArray();
    }

    internal static string[] FromSavedEntry(string entry) {
      // An invalid saved entry comes back unchanged as the only form.
      if (!Valid(entry)) return new[] { entry };
      var user = Parse(entry);
      // An entry with '_' at index 1 that does not round-trip through Parse is handled as a
      // filtered id: its numeric user id is multiplied by the constant when
      // IsPlatformUserIDNumberFiltered says so, rebuilt, and kept only if filtering it again gives
      // the exact entry; any failure returns just the entry.
      if (entry.IndexOf('_') == 1 && user.ToString() != entry) {
        if (!ulong.TryParse(user.m_userID,
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var raw))
          return new[] { entry };
        ulong restored = PlatformUserID.IsPlatformUserIDNumberFiltered(user)
          ? raw * 17428512612931826493UL : raw;
        user = new PlatformUserID(user.m_platform, restored, false);
        if (PlatformUserID.FilterPlatformUserID(user).ToString() != entry)
          return new[] { entry };
      }
      // The entry itself is appended so the saved text is always among the forms, with duplicates
      // removed by ordinal comparison.
      return FromUser(user).Concat(new[] { entry })
        .Distinct(System.StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Anything TryParse rejects is treated as a raw Steam user id.
    /// </summary>
    static PlatformUserID Parse(string id) => PlatformUserID.TryParse(id, out var parsed)
      ? parsed : new PlatformUserID(Steam, id);
  }
}

using Splatform;

namespace CyriBex.Core {
  public sealed class ServerPresenceState {
    public ServerPresence Current { get; private set; }

    /// <summary>
    /// Reset always returns to Unknown and reports true only if the state changed.
    /// </summary>
    public bool Reset() => Set(ServerPresence.Unknown, true);

    public bool Confirm() => Set(ServerPresence.CyriBex, false);

    // Keep a reached conclusion stable.
    public bool DecidePlain() => Set(ServerPresence.Plain, false);

    bool Set(ServerPresence next, bool always) {
      // Unless forced, the state moves only out of Unknown, so Confirm after DecidePlain, or the
      // reverse, changes nothing.
      if (Current == next || (!always && Current != ServerPresence.Unknown)) return false;
      Current = next;
      return true;
    }
  }

  public static class ServerPresenceRules {
    /// <summary>
    /// A missing handshake is refused only when the mod is required and not optional on the server.
    /// </summary>
    public static bool MissingServerHandshakeAccepted(bool modRequired, bool optionalOnServer) =>
      !modRequired || optionalOnServer;

    /// <summary>
    /// Only a connected client can conclude the server lacks CyriBex. A server or offline game
    /// never does.
    /// </summary>
    public static bool ServerLacksCyriBex(
        bool hasNet, bool isServer, bool handshakeSeen) =>
      hasNet && !isServer && !handshakeSeen;

    public static bool AdminAuthority(bool canAdmin, bool serverLacksCyriBex) =>
      canAdmin && !serverLacksCyriBex;

    public static string SyncRole(
        bool sourceOfTruth, bool serverLacksCyriBex) =>
      serverLacksCyriBex ? "local" : sourceOfTruth ? "server" : "client";

    public static bool ClientMaySend(
        bool hasNet, bool isServer, ServerPresence presence) =>
      !hasNet || isServer || presence == ServerPresence.CyriBex;

    public static bool ServerProven(
        ServerPresence presence, bool versionHandshake) =>
      presence == ServerPresence.CyriBex || versionHandshake;

    /// <summary>
    /// Offline, presence is Unknown. A server counts itself as CyriBex.
    /// </summary>
    public static ServerPresence Effective(
        bool hasNet, bool isServer, ServerPresence presence) =>
      !hasNet ? ServerPresence.Unknown :
        isServer ? ServerPresence.CyriBex : presence;
  }
}

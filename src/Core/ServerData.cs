/*
 * Provides named string blobs that the authoritative side publishes through SuiteSession.
 * ServerBlobs.Register validates names, the byte bound and the total package cost, then creates a
 * ServerBlobChannel that registers itself on the session and is tracked by its blob identifier.
 * The channel forwards received values and source-of-truth changes to its events with each handler
 * isolated, and TrySet publishes only while it is the authority and the text fits its bound.
 * Dispose unhooks the channel and removes it from the registry, and the Ledger entry added in Init
 * disposes all channels and drops the session.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace CyriBex.Core {
  // Pure server-side blob policy: part names, writer authority and the byte bound.
  public static class ServerBlobRules {
    public const int MaxBound = 1048576;

    public static bool ValidPart(string part) {
      // Parts hold 1 to 64 characters from lowercase ASCII letters, digits, '-' and '_', so no
      // part can contain the '/' that Identifier uses as separator.
      if (string.IsNullOrEmpty(part) || part.Length > 64) return false;
      foreach (char c in part)
        if (!(c >= 'a' && c <= 'z') && !(c >= '0' && c <= '9') && c != '-' &&
            c != '_') return false;
      return true;
    }

    public static string Identifier(string module, string name) =>
      "blob/" + module + "/" + name;

    /// <summary>
    /// Bounds run from 1 byte to MaxBound, 1 MiB.
    /// </summary>
    public static bool ValidBound(int maxBytes) => maxBytes > 0 && maxBytes <= MaxBound;

    // A UTF-16 reject is exact: every char has at least one byte.
    public static bool WithinBound(string value, int maxBytes) =>
      value != null && value.Length <= maxBytes &&
        Encoding.UTF8.GetByteCount(value) <= maxBytes;

    // The authoritative writer accepts none of the view pushes relayed to it.
    public static bool AcceptInbound(bool isServer) => !isServer;
    public static bool MayBroadcast(bool isServer) => isServer;

    /// <summary>
    /// Needs the source-of-truth flag plus either no network or being the server; a connected
    /// client never qualifies.
    /// </summary>
    public static bool IsAuthority(bool hasNet, bool isServer, bool sourceOfTruth) =>
      sourceOfTruth && (!hasNet || isServer);
  }

  public sealed class ServerBlobChannel : System.IDisposable {
    SuiteSession.Channel channel;
    SuiteSession sync;
    /// <summary>
    /// Last source-of-truth value seen, so SourceOfTruthChanged fires only on a real change.
    /// </summary>
    bool wasAuthority;
    public string Module { get; }
    public string Name { get; }
    public int MaxBytes { get; }
    public event System.Action<string> Received;
    public event System.Action<bool> SourceOfTruthChanged;

    internal ServerBlobChannel(SuiteSession sync, string module, string name,
        int maxBytes) {
      this.sync = sync;
      Module = module;
      Name = name;
      MaxBytes = maxBytes;
      // The session key comes from SuiteWire.BlobKey; Identifier keys only the ServerBlobs
      // registry.
      channel = sync.Register(SuiteWire.BlobKey(module, name), maxBytes, null);
      channel.Received += Changed;
      wasAuthority = sync.IsSourceOfTruth;
      sync.AuthorityChanged += TruthChanged;
    }

    /// <summary>
    /// Empty string once disposed.
    /// </summary>
    public string Value => channel?.Value ?? "";
    public bool IsDisposed => channel == null;

    // Only meaningful while inbound. On the writer this would be its own echo.
    public bool FromServer => sync != null && !sync.IsSourceOfTruth;

    public bool IsAuthority {
      get {
        var n = ZNet.instance;
        return sync != null && ServerBlobRules.IsAuthority(n != null, n != null && n.IsServer(),
          sync.IsSourceOfTruth);
      }
    }

    // False for not-yet-serving, a bound violation, or a send rejected by the transport.
    public bool TrySet(string text) {
      if (channel == null || !IsAuthority || !ServerBlobRules.WithinBound(text, MaxBytes))
        return false;
      return sync.Publish(channel, text);
    }

    void Changed(string text) => Raise(Received, text, "received");

    void TruthChanged() {
      var current = sync.IsSourceOfTruth;
      if (current == wasAuthority) return;
      wasAuthority = current;
      Raise(SourceOfTruthChanged, current, "source");
    }

    void Raise<T>(System.Action<T> handler, T arg, string what) {
      if (handler == null) return;
      // Snapshot in case a handler disposes or subscribes; one failure is isolated.
      foreach (var d in handler.GetInvocationList())
        try { ((System.Action<T>)d)(arg); } catch (System.Exception e) {
          MwLog.Warn("Server blob " + Module + "/" + Name + " " + what
            + " handler failed: " + e.Message);
        }
    }

    public void Dispose() {
      // Dispose is idempotent, because channel is null after the first call.
      if (channel == null) return;
      // Detaches both session handlers, unregisters, then leaves the registry; clearing the events
      // drops subscriber references.
      channel.Received -= Changed;
      sync.AuthorityChanged -= TruthChanged;
      sync.Unregister(channel);
      ServerBlobs.Forget(this);
      channel = null;
      sync = null;
      Received = null;
      SourceOfTruthChanged = null;
    }
  }

  public static class ServerBlobs {
    /// <summary>
    /// Keyed by Identifier with ordinal comparison, one channel per module and name.
    /// </summary>
    static readonly Dictionary<string, ServerBlobChannel> Channels =
      new Dictionary<string, ServerBlobChannel>(System.StringComparer.Ordinal);
    static SuiteSession sync;

    internal static void Init(SuiteSession session) {
      sync = session;
      Ledger.Add("server blob channels", () => {
        // Iterates a copy because each Dispose calls Forget, which removes entries from Channels.
        foreach (var c in new List<ServerBlobChannel>(Channels.Values)) c.Dispose();
        Channels.Clear();
        sync = null;
      });
    }

    public static ServerBlobChannel Register(string module, string name, int maxBytes) {
      if (sync == null) throw new System.InvalidOperationException(
        "Core settings sync is not ready");
      if (!ServerBlobRules.ValidPart(module) || !ServerBlobRules.ValidPart(name))
        throw new System.ArgumentException("Invalid server blob name: " + module + "/" + name);
      if (!ServerBlobRules.ValidBound(maxBytes))
        throw new System.ArgumentOutOfRangeException("maxBytes");
      var id = ServerBlobRules.Identifier(module, name);
      if (Channels.ContainsKey(id))
        throw new System.InvalidOperationException("Server blob already registered: " + id);
      // Sums the cost of channels already registered so FitsChannel can judge whether the new
      // bound still fits the settings package.
      long bytes = 0;
      foreach (var c in Channels.Values) bytes += SuitePackageRules.ChannelCost(c.MaxBytes);
      if (!SuitePackageRules.FitsChannel(bytes, maxBytes))
        throw new System.ArgumentOutOfRangeException("maxBytes",
          "Server blob channels exceed the settings package bound");
      var channel = new ServerBlobChannel(sync, module, name, maxBytes);
      Channels.Add(id, channel);
      return channel;
    }

    internal static void Forget(ServerBlobChannel channel) {
      var id = ServerBlobRules.Identifier(channel.Module, channel.Name);
      // Removes only when the stored entry is this exact channel, so another instance under the
      // same id stays.
      if (Channels.TryGetValue(id, out var current) && current == channel)
        Channels.Remove(id);
    }
  }
}

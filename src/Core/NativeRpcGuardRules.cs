namespace CyriBex.Core
{
    /// <summary>
    /// Admission for the native RPCs narrowed to declared notification singletons.
    /// </summary>
    public static class NativeRpcGuardRules
    {
        /// <summary>
        /// A server never accepts them; a client accepts them only from the server peer.
        /// </summary>
        public static bool Allow(NativeRpc method, bool localIsServer, bool senderIsServerPeer, bool senderAdmitted)
            => !localIsServer && senderIsServerPeer;
    }
}

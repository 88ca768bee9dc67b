/*
 * RoutedSender.cs — reads a routed package's method and claimed sender
 * without consuming it, and finds the peer a connection belongs to.
 */

using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    public static class RoutedSender
    {
        public static bool TryPeek(ZPackage pkg, out int methodHash, out long claimedSender)
        {
            // A null method set matches any method.
            return TryPeek(pkg, null, out methodHash, out claimedSender);
        }

        public static bool TryPeek(ZPackage pkg, ISet<int> methods, out int methodHash, out long claimedSender)
        {
            methodHash = 0;
            claimedSender = 0L;
            if (pkg == null) return false;
            // A read failure reports no match instead of throwing into the network handler.
            try
            {
                return RoutedSenderRules.TryPeek(pkg.m_reader, methods, out methodHash, out claimedSender);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // 0 when the connection belongs to no known peer.
        public static long ArrivalPeer(ZRoutedRpc routed, ZRpc rpc)
        {
            if (routed == null || rpc == null) return 0L;
            // A linear search over the peers. The first peer whose connection is rpc wins.
            foreach (ZNetPeer peer in routed.m_peers)
            {
                if (peer != null && peer.m_rpc == rpc)
                    return peer.m_uid;
            }
            return 0L;
        }
    }
}

/*
 * RoutedSenderRules.cs — sender checks for routed messages, pure logic.
 */

using System.Collections.Generic;
using System.IO;

namespace CyriBex.Core
{
    /// <summary>
    /// Pure checks on sender ids, peer ids and protocol numbers. Zero stands for "no peer" or "no
    /// protocol" throughout, so an unknown arrival or protocol never matches.
    /// </summary>
    public static class RoutedSenderRules
    {
        public const int Revoked = 0;

        // The sender id sits 8 bytes in, the method hash 36 bytes in. The
        // stream position is always left where it was.
        public static bool TryPeek(BinaryReader reader, ISet<int> methods, out int method, out long sender)
        {
            method = 0;
            sender = 0L;
            if (reader == null) return false;
            Stream stream = reader.BaseStream;
            long start = stream.Position;
            // Reading the 4-byte hash at offset 36 needs at least 40 bytes after the current
            // position. Anything shorter fails without reading.
            if (stream.Length - start < 40L) return false;
            try
            {
                stream.Position = start + 36L;
                int hash = reader.ReadInt32();
                // The hash is read first. When it is not in the filter, the method returns false
                // without reading the sender, and both out values stay 0.
                if (methods != null && !methods.Contains(hash)) return false;
                stream.Position = start + 8L;
                long claimed = reader.ReadInt64();
                method = hash;
                sender = claimed;
                return true;
            }
            finally
            {
                // This finally runs on success, on a filter miss and on a read exception alike.
                // The caller's reader therefore continues from the same position as before the
                // peek.
                stream.Position = start;
            }
        }

        public static string Name(string baseName, int protocol)
        {
            // For example, ("Sync", 2) gives "Sync.2".
            return baseName + "." + protocol;
        }

        public static bool Authentic(bool guarded, long claimed, long actual)
        {
            // Unguarded methods pass. A guarded method passes with claimed 42 and actual 42, but
            // fails when actual is 0, even if claimed is also 0.
            return !guarded || (actual != 0L && claimed == actual);
        }

        public static bool ArrivedFrom(long claimed, long arrival)
        {
            return arrival != 0L && claimed == arrival;
        }

        public static bool AdminRequestAllowed(bool overConnection, long arrivalPeer, bool arrivalIsAdmin)
        {
            // Requests that did not come over a connection are allowed. Requests over a connection
            // need a known peer that is an admin.
            return !overConnection || (arrivalPeer != 0L && arrivalIsAdmin);
        }

        public static bool FromServer(long sender, long serverPeer)
        {
            return serverPeer != 0L && sender == serverPeer;
        }

        public static long AdminRequester(bool overConnection, long arrivalPeer, long localId)
        {
            // Over a connection, the requester is the arrival peer, which may be 0 when unknown.
            // Otherwise it is the local id.
            return overConnection ? arrivalPeer : localId;
        }

        public static bool Trusted(bool isServer, int vouched, int protocol)
        {
            // The server passes. Any other peer needs a nonzero protocol equal to the vouched one.
            return isServer || (protocol != 0 && vouched == protocol);
        }
    }
}

/*
 * Keeps persistent ZDOs parked at LocationProxyPage.Anchor as numbered pages whose byte-array
 * payloads together hold container records. Load reads the pages once and unpacks them into
 * Pending. Payload-bearing pages must run 1, 2, 3 without a gap. Load then empties each payload
 * and keeps only the unbroken run of pages for reuse. Reserve later pairs each page id, reused or
 * newly made, with the bytes to write, and Clear resets everything so Load reads again.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CyriBex.Core
{
    /// <summary>Saved ZDO boundary and pages for routed container contents.</summary>
    internal sealed class ContainerWorldStore
    {
        internal static readonly int MarkerHash =
            StringExtensionMethods.GetStableHashCode("miteren.cyribex.unload.store.match");
        internal static readonly int PayloadHash =
            StringExtensionMethods.GetStableHashCode("miteren.cyribex.unload.store.payload");
        /// <summary>
        /// The int stored under this hash is a page's 1-based index; zero means the object is not a
        /// page.
        /// </summary>
        private static readonly int PageHash =
            StringExtensionMethods.GetStableHashCode("miteren.cyribex.unload.store.page");
        private readonly List<ZDO> _pages = new List<ZDO>();
        private readonly HashSet<ZDOID> _pageIds = new HashSet<ZDOID>();
        /// <summary>
        /// Load sets _invalid at its start and clears it only at its end, so after a failed read
        /// later calls return false without reading again until Clear.
        /// </summary>
        private bool _loaded, _invalid;

        internal bool HasPages { get { return _pageIds.Count != 0; } }
        internal Dictionary<long, ContainerStoreRules.Record> Pending { get; private set; }
            = new Dictionary<long, ContainerStoreRules.Record>();
        internal bool IsPageId(ZDO zdo) { return _pageIds.Contains(zdo.m_uid); }

        internal void Clear()
        {
            _pages.Clear(); _pageIds.Clear(); Pending.Clear();
            _loaded = _invalid = false;
        }

        internal bool Load(ZDOMan manager)
        {
            if (_loaded) return !_invalid;
            _loaded = true; _invalid = true;
            SortedDictionary<int, ZDO> pages = new SortedDictionary<int, ZDO>();
            try
            {
                foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.Int, PageHash))
                {
                    ZDO zdo = manager.GetZDO(id);
                    if (!IsPage(zdo)) continue;
                    _pageIds.Add(id);
                    int index = zdo.GetInt(PageHash, 0);
                    // An index above 0xFFFE, or one shared by two objects, aborts the whole load.
                    if (index > 0xFFFE || pages.ContainsKey(index))
                        throw new InvalidDataException("Invalid container store page index");
                    pages.Add(index, zdo);
                }
                List<byte[]> payloads = new List<byte[]>();
                foreach (KeyValuePair<int, ZDO> item in pages)
                {
                    byte[] payload = item.Value.GetByteArray(PayloadHash);
                    // Empty pages are skipped, so pages 1 and 3 carrying data with an empty page 2
                    // throw: key 3 is checked against one payload read plus one, which is 2.
                    if (payload == null || payload.Length == 0) continue;
                    if (item.Key != payloads.Count + 1)
                        throw new InvalidDataException("Missing container store page");
                    payloads.Add(payload);
                }
                // Unpacking runs before any payload is emptied, so a throw here leaves the stored
                // bytes intact.
                Pending = ContainerStoreRules.Unpack(payloads);
                foreach (KeyValuePair<int, ZDO> item in pages)
                {
                    ZDO zdo = item.Value;
                    byte[] payload = zdo.GetByteArray(PayloadHash);
                    // The records now live in Pending, so the stored bytes are emptied in place.
                    if (payload != null && payload.Length != 0)
                        ZDOExtraData.Set(zdo.m_uid, PayloadHash, Array.Empty<byte>());
                    // Only an unbroken run from 1 is kept for reuse: pages 1, 2 and 5 keep 1 and
                    // 2. Any other page loses its index and is no longer read as a page.
                    if (item.Key == _pages.Count + 1) _pages.Add(zdo);
                    else zdo.Set(PageHash, 0);
                }
                _invalid = false;
                return true;
            }
            catch (Exception exception) when (exception is IOException || exception is InvalidDataException)
            {
                MwLog.WarnOnce("container-store:load", exception.Message + ". World save deferred.");
                return false;
            }
        }

        internal List<KeyValuePair<ZDOID, byte[]>> Reserve(ZDOMan manager, List<byte[]> payloads)
        {
            if (payloads.Count == 0 && _pages.Count == 0)
                return new List<KeyValuePair<ZDOID, byte[]>>();
            int prefab; ZNetView view;
            if (!LocationProxyPage.TryGetPrefab(out prefab, out view)) return null;
            // The larger count also clears stale pages: three pages and one payload give three
            // writes, the last two with empty arrays.
            int count = Math.Max(_pages.Count, payloads.Count);
            List<KeyValuePair<ZDOID, byte[]>> writes =
                new List<KeyValuePair<ZDOID, byte[]>>(count);
            for (int index = 0; index < count; index++)
            {
                ZDO zdo = index < _pages.Count ? _pages[index] : null;
                // A page is recreated when the manager no longer maps its id to this same object
                // or its stored index no longer matches its slot.
                if (zdo == null || manager.GetZDO(zdo.m_uid) != zdo ||
                    zdo.GetInt(PageHash) != index + 1)
                {
                    zdo = LocationProxyPage.Create(manager, prefab, view, LocationProxyPage.Anchor);
                    zdo.Set(PageHash, index + 1);
                    _pageIds.Add(zdo.m_uid);
                    if (index == _pages.Count) _pages.Add(zdo);
                    else _pages[index] = zdo;
                }
                manager.SetDirtySector(zdo);
                writes.Add(new KeyValuePair<ZDOID, byte[]>(
                    zdo.m_uid,
                    index < payloads.Count ? payloads[index] : Array.Empty<byte>()));
            }
            return writes;
        }

        private static bool IsPage(ZDO zdo)
        {
            // Persistent, not distant, a positive index, no location value, and exactly at the
            // shared anchor position.
            return zdo != null && zdo.Persistent && !zdo.Distant &&
                zdo.GetInt(PageHash) > 0 && zdo.GetInt(ZDOVars.s_location) == 0 &&
                zdo.GetPosition() == LocationProxyPage.Anchor;
        }
    }
}

using UnityEngine;

namespace CyriBex.Core
{
    /// <summary>
    /// Creation of location proxy ZDOs from the game's own location proxy prefab.
    /// </summary>
    internal static class LocationProxyPage
    {
        internal const int MaxBytes = 32768;
        internal static readonly Vector3 Anchor = new Vector3(4096f, 0f, 4096f);

        /// <summary>
        /// The location proxy prefab's stable hash and its <c>ZNetView</c>; false unless the
        /// prefab has both a <c>ZNetView</c> and a <c>LocationProxy</c> and the scene knows it
        /// under that hash.
        /// </summary>
        internal static bool TryGetPrefab(out int hash, out ZNetView view)
        {
            hash = 0;
            view = null;
            // The hash is written before every check is done, so it only means something when this
            // returns true.
            GameObject p = ZoneSystem.instance?.m_locationProxyPrefab;
            if (p == null || ZNetScene.instance == null) return false;
            hash = p.name.GetStableHashCode();
            view = p.GetComponent<ZNetView>();
            // The scene must map the hash back to this same object, not just to some prefab.
            return view != null && p.GetComponent<LocationProxy>() != null
                && ZNetScene.instance.GetPrefab(hash) == p;
        }

        /// <summary>
        /// Expects the hash and view from a true TryGetPrefab; a null view throws at SetType.
        /// </summary>
        internal static ZDO Create(ZDOMan manager, int hash, ZNetView view, Vector3 position)
        {
            ZDO z = manager.CreateNewZDO(position, hash);
            z.Persistent = true;
            z.SetPrefab(hash);
            z.SetType(view.m_type);
            z.SetDistant(false);
            z.SetRotation(Quaternion.identity);
            z.Set(ZDOVars.s_location, 0, false);
            // Marks the sector only after every field is set.
            manager.SetDirtySector(z);
            return z;
        }
    }
}

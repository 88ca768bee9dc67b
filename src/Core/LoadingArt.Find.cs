using System.Collections;
using Object = UnityEngine.Object;

namespace CyriBex.Core;

internal static partial class LoadingArt
{
    // The engine's own art, read from whichever loaded bundle holds the path; null when the
    // bundle module or the asset is absent.
    internal static T Find<T>(string assetPath) where T : Object
    {
        if (All == null || Contains == null || Load == null || All.Invoke(null, null) is not IEnumerable bundles) return null;
        foreach (object bundle in bundles)
            if (bundle != null && (bool)Contains.Invoke(bundle, [assetPath]))
                return Load.Invoke(bundle, [assetPath, typeof(T)]) as T;
        return null;
    }
}

/*
 * Lazily passes each item to a callback and yields a null marker after any item that leaves the
 * exhausted check true.
 */
using System;
using System.Collections.Generic;
namespace CyriBex.Core
{
    internal static class CompendiumBuildRules
    {
        internal static IEnumerable<object> Budget<T>(IEnumerable<T> source, Action<T> accept, Func<bool> exhausted)
        {
            // A null source yields nothing and calls neither delegate.
            if (source == null)
            {
                yield break;
            }

            foreach (var item in source)
            {
                accept(item);
                // Items keep flowing after a marker; stopping is the caller's choice.
                if (exhausted())
                {
                    yield return null;
                }
            }
        }
    }
}

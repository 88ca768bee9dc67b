/*
 * OverlayRules.cs — build an overlay, and tear it down again if building
 * throws. Both failures are reported, teardown's first.
 */

using System;

namespace CyriBex.Core
{
    public static class OverlayRules
    {
        public static bool TryBuild(Action build, Action teardown, Action<Exception> failed)
        {
            try
            {
                build();
                return true;
            }
            catch (Exception buildError)
            {
                // Teardown runs only when build throws. Its own failure is reported before the
                // build error, and false is returned either way. failed may be null.
                try
                {
                    teardown();
                }
                catch (Exception teardownError)
                {
                    if (failed != null) failed(teardownError);
                }
                if (failed != null) failed(buildError);
                return false;
            }
        }
    }
}

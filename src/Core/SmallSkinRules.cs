namespace CyriBex.Core
{
    // Pure rules for the skin restyle; nothing in this file touches Unity.
    public static class SmallSkinRules
    {
        /// <summary>
        /// Whether the restyle applies at all, from the mod's setting.
        /// </summary>
        public static bool Applies(bool restyle)
        {
            // The setting passes through unchanged; nothing else decides.
            return restyle;
        }
    }
}

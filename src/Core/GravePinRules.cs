using System.Globalization;

namespace CyriBex.Core
{
    /// <summary>
    /// The local character's claim on its death pin: stored under a key made from the world and the
    /// death point, holding the stable id of the grave it belongs to.
    /// </summary>
    public static class GravePinRules
    {
        public const string Prefix = "cyribex.core.grave-pin.";

        // Round-trip floats, so the point read back from the grave gives the same key.
        public static string CharacterKey(long world, float x, float y, float z)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return Prefix + world.ToString(c) + ":" + x.ToString("R", c) + "," + y.ToString("R", c) + "," + z.ToString("R", c);
        }

        public static string Token(long objectId) => objectId.ToString(CultureInfo.InvariantCulture);

        /// <summary>A grave without a stable id (0) links to no claim.</summary>
        public static bool Linked(string claim, long objectId) => objectId != 0L && claim == Token(objectId);
    }
}

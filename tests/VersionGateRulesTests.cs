using CyriBex.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyriBex.Tests
{
    public class VersionGateRulesTests
    {
        [Fact]
        public void PeersMustRunTheSameVersionAndMeetEachOthersMinimum()
        {
            Assert.True(VersionRules.TrySatisfies("1.0.1", "1.0.0", "1.0.1", "1.0.0"));
            // The check is ordinal: the same version written differently differs.
            Assert.False(VersionRules.TrySatisfies("1.0.1", "1.0.0", "1.0.1.0", "1.0.0"));
            Assert.False(VersionRules.TrySatisfies("1.0.1", "1.0.0", "1.0.1", "1.0.2"));
            // Free-form or oversized text from the wire refuses instead of throwing.
            Assert.False(VersionRules.TrySatisfies("1.0.1", "1.0.0", "1.0.1", "not a version"));
            Assert.False(VersionRules.TrySatisfies("1.0.1", "1.0.0", null, "1.0.0"));
            Assert.False(VersionRules.TrySatisfies("1.0.1", "1.0.0", "1.0.1", new string('1', 40)));
        }
    }
}

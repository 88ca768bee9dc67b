using System.Diagnostics;
using System.IO;
using Xunit;

namespace CyriBex.Tests
{
    /// <summary>Job 1 and the start: the host program boots the plug-in as the loader does.</summary>
    public class StartTests
    {
        [Fact]
        public void HostBootsEveryModuleAndShowsTheTitleScreen()
        {
            string folder = Path.Combine(Path.GetTempPath(), "cyribex-start-" + Path.GetRandomFileName());
            var start = new ProcessStartInfo("dotnet", new[] { typeof(Host.Host).Assembly.Location, folder, "60" })
            { RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process host = Process.Start(start))
            {
                string output = host.StandardOutput.ReadToEnd() + host.StandardError.ReadToEnd();
                Assert.True(host.WaitForExit(120000));
                Assert.Equal(0, host.ExitCode);
                Assert.Matches(@"CyriBex 1\.0\.1: [1-9]\d* modules loaded \(Core", output);
                Assert.DoesNotContain("unavailable", output);
                Assert.DoesNotContain("Exception", output);
                Assert.Contains("Text: Mods", output);
            }
            Assert.True(File.Exists(Path.Combine(folder, "BepInEx", "config", "miteren.cyribex.core.cfg")));
        }
    }
}

/*
 * Runs the Host program under dotnet against a fresh plug-in folder into which this test assembly
 * is copied, so TablesSibling loads next to the real modules. The test then checks the combined
 * output, the exit code and the config files left behind. The sibling registers its table in
 * Awake, which is why the tables file is expected.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BepInEx;
using CyriBex.Core;
using Xunit;

namespace CyriBex.Tests
{
    /// <summary>A sibling plug-in (this assembly, put in the plug-in folder) that registers a table in its own Awake.</summary>
    [BepInPlugin("test.tables", "Tables", "1.0.0")]
    public class TablesSibling : BaseUnityPlugin
    {
        /// <summary>
        /// The row callback accepts any fields without producing a row or a problem. The test later
        /// expects this registration to have written tables/fish.json.
        /// </summary>
        private void Awake() => BulkTables.Register("tables", "fish",
            (Dictionary<string, object> fields, out string row, out string problem) => { row = null; problem = null; return true; }, example: "[]");
    }

    /// <summary>Job 1 and the start: the host program boots the plug-in as the loader does.</summary>
    public class StartTests
    {
        [Fact]
        public void HostBootsEveryModuleAndShowsTheTitleScreen()
        {
            // A random folder name keeps separate runs from sharing state.
            string folder = Path.Combine(Path.GetTempPath(), "cyribex-start-" + Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "plugins"));
            File.Copy(typeof(TablesSibling).Assembly.Location, Path.Combine(folder, "BepInEx", "plugins", "sibling.dll"));
            var start = new ProcessStartInfo("dotnet", new[] { typeof(Host.Host).Assembly.Location, folder, "60" })
            { RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process host = Process.Start(start))
            {
                string output = host.StandardOutput.ReadToEnd() + host.StandardError.ReadToEnd();
                // The host gets 120000 ms, two minutes, to exit, and must exit with code 0.
                Assert.True(host.WaitForExit(120000));
                Assert.Equal(0, host.ExitCode);
                // The module count must be a positive number without a leading zero.
                Assert.Matches(@"CyriBex 1\.0\.1: [1-9]\d* modules loaded \(Core", output);
                Assert.DoesNotContain("unavailable", output);
                Assert.DoesNotContain("Exception", output);
                Assert.Contains("Text: Mods", output);
            }
            // Both the core config file and the sibling's table file must exist after the run.
            Assert.True(File.Exists(Path.Combine(folder, "BepInEx", "config", "miteren.cyribex.core.cfg")));
            Assert.True(File.Exists(Path.Combine(folder, "BepInEx", "config", "CyriBex", "tables", "fish.json")));
        }
    }
}

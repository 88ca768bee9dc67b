/*
 * Runs end-to-end multiplayer checks by launching two host processes, a server and a client, each
 * in its own temporary folder with the sibling plug-in copied in, then asserting on their captured
 * output and on files the server writes. NewSide builds a side's folder and the sibling's config.
 * Start launches the host with dotnet and collects both output streams into that side's log under
 * a lock. Run starts the server, polls its log for the listening port, then starts the client with
 * that address put in. SiblingPlugin runs inside those processes and logs the markers the tests
 * search for, while the last test drives an in-process world through Play instead.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using CyriBex.Core;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Xunit;

namespace CyriBex.Tests
{
    /// <summary>A sibling plug-in (this assembly, put in each side's plug-in folder): its "Shared" entry is shared
    /// by the server's foreign-sync list; it says when it sees the compass locked on the server; on a client it may
    /// define content the server lacks, or forge the sender of a routed call, as a tampered mod would.</summary>
    [BepInPlugin("test.sibling", "Sibling", "1.0.0")]
    public class SiblingPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Read every frame; when true, this client sends one routed call whose sender field names
        /// the server.
        /// </summary>
        private ConfigEntry<bool> _forge;
        /// <summary>
        /// _forged makes the forged call go out once per process, and _sawLock makes the lock
        /// message log once.
        /// </summary>
        private bool _forged, _sawLock;

        private void Awake()
        {
            ConfigEntry<string> shared = Config.Bind("General", "Shared", "default", "shared entry");
            // This logs only on a change, so the line appears on the client when a value synced
            // from the server replaces the local one; the foreign-sync test searches for it.
            shared.SettingChanged += (s, e) => Debug.Log("test.sibling Shared = " + shared.Value);
            _forge = Config.Bind("Test", "Forge", false, "send a routed call claiming the server as sender");
            // Extra is read once, at Awake; when set, this side defines a runtime prefab the other
            // side lacks, which the server then reports as a content mismatch.
            if (Config.Bind("Test", "Extra", false, "define a runtime prefab").Value)
                RuntimePrefabs.Define("MW_SiblingOnlyThing", parent =>
                {
                    var thing = new GameObject("MW_SiblingOnlyThing");
                    thing.transform.SetParent(parent, false);
                    return thing;
                });
        }

        private void Update()
        {
            // The assignment inside the condition records the first frame the lock is seen, so the
            // message is logged at most once; after that, the short-circuit skips the query.
            if (!_sawLock && (_sawLock = CyriBex.Core.Settings.IsLockedOnServer("core.compass"))) Debug.Log("test.sibling sees core.compass locked on the server");
            ZNetPeer server = ZNet.instance?.GetServerPeer();
            // Waits until a server peer exists and is ready, so the forged packet has a connection
            // to go over.
            if (!_forge.Value || _forged || server == null || !server.IsReady()) return;
            _forged = true;
            // The sender id is the server's uid even though the packet leaves from this client,
            // and that mismatch is what the server must catch; the method hash names the
            // foreign-config call and the target is everybody.
            var data = new ZRoutedRpc.RoutedRPCData { m_msgID = 1, m_senderPeerID = server.m_uid, m_targetPeerID = ZRoutedRpc.Everybody, m_methodHash = "CyriBex_ForeignConfig".GetStableHashCode() };
            data.m_parameters.Write("forged");
            var pkg = new ZPackage();
            data.Serialize(pkg);
            // The serialized routed data is sent directly over the server peer's rpc under the
            // RoutedRPC name, not through ZRoutedRpc.
            server.m_rpc.Invoke("RoutedRPC", pkg);
            Debug.Log("test.sibling forged a routed call from " + server.m_uid);
        }
    }

    public class JobsMultiplayerTests
    {
        /// <summary>
        /// One host's sandbox: a temporary folder with its config and saves directories, plus the
        /// log of everything that process printed.
        /// </summary>
        private sealed class Side
        {
            public string Folder;
            public readonly StringBuilder Log = new StringBuilder();
            /// <summary>
            /// Log is appended from the process's output threads, so reads take the same lock.
            /// </summary>
            public string Output { get { lock (Log) return Log.ToString(); } }
            public string Config => Path.Combine(Folder, "BepInEx", "config");
            public string Saves => Path.Combine(Folder, "saves");
            /// <summary>
            /// Writes into the config folder, which must already exist; NewSide creates it.
            /// </summary>
            public void Write(string file, string text) => File.WriteAllText(Path.Combine(Config, file), text);
        }

        private static Side NewSide(string sibling = "", string shared = "local")
        {
            // A random folder name per side keeps repeated and parallel runs from sharing files.
            var side = new Side { Folder = Path.Combine(Path.GetTempPath(), "cyribex-mp-" + Path.GetRandomFileName()) };
            string plugins = Path.Combine(side.Folder, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            Directory.CreateDirectory(side.Config);
            // The test assembly itself contains SiblingPlugin, so copying it installs the sibling
            // in this host's plug-in folder.
            File.Copy(typeof(SiblingPlugin).Assembly.Location, Path.Combine(plugins, "sibling.dll"));
            // The sibling text is appended under [Test], so callers pass lines such as "Extra =
            // true\n" to switch on that side's behaviour; shared lets the server hold a value the
            // client doesn't.
            side.Write("test.sibling.cfg", "[General]\nShared = " + shared + "\n[Test]\n" + sibling);
            return side;
        }

        private static Process Start(Side side, string user, string args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(typeof(CyriBex.Host.Host).Assembly.Location);
            info.ArgumentList.Add(side.Folder);
            // Splits on whitespace but keeps a double-quoted run whole and strips its quotes, so a
            // step list passes as one argument. Example: serve --joined "press F8; click HUD"
            // gives serve, --joined and press F8; click HUD.
            foreach (Match a in Regex.Matches(args, "\"[^\"]*\"|\\S+")) info.ArgumentList.Add(a.Value.Trim('"'));
            info.Environment["CYRIBEX_USER_ID"] = user;
            // Run assumes no fixed port; it reads the one the server logs.
            info.Environment["CYRIBEX_SERVER_PORT"] = "0";
            var process = new Process { StartInfo = info };
            // Both streams feed one handler, and the null Data that marks the end of a stream is
            // skipped.
            DataReceivedEventHandler log = (s, e) => { if (e.Data != null) lock (side.Log) side.Log.AppendLine(e.Data); };
            process.OutputDataReceived += log;
            process.ErrorDataReceived += log;
            process.Start();
            // Asynchronous reading starts after Start and drains both pipes, so the child can't
            // stall on a full output buffer.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>A server host and, once it logs its port, a client host joining it by typed address; both
        /// run to their end (bounded) and are killed if still running.</summary>
        private static void Run(Side server, string serverSteps, Side client, string clientArgs)
        {
            // The two hosts get different user ids, so the server sees the client as a separate
            // player.
            Process host = Start(server, "76561190000000001", "serve " + serverSteps), guest = null;
            try
            {
                string port = null;
                var clock = Stopwatch.StartNew();
                // Polls every 100 ms for up to 90 s and stops early if the server exits, so a
                // crashed server fails the assert below with its output shown instead of hanging.
                while (port == null && clock.Elapsed.TotalSeconds < 90 && !host.HasExited)
                {
                    Thread.Sleep(100);
                    port = Regex.Match(server.Output, @"Server listening on 127\.0\.0\.1:(\d+)").Groups[1].Value;
                    // An unmatched regex gives an empty group value, which is turned back into
                    // null so the loop keeps waiting.
                    if (port == "") port = null;
                }
                Assert.True(port != null, "no port: " + server.Output);
                // The client can only start now, because its address is known only once the server
                // has logged its port.
                guest = Start(client, "76561190000000002", clientArgs.Replace("<address>", "127.0.0.1:" + port));
                // Timeouts don't fail here: any process still running is killed in finally, and
                // each test's assertions then judge the captured output.
                guest.WaitForExit(120000);
                host.WaitForExit(60000);
            }
            finally
            {
                // guest is still null if the port never appeared, so it is skipped; Kill(true)
                // also ends the process's children.
                foreach (Process p in new[] { guest, host })
                    if (p != null && !p.HasExited) p.Kill(true);
                // WaitForExit with no timeout also waits for the asynchronous output handlers, so
                // Output is complete when the caller reads it.
                host.WaitForExit();
                guest?.WaitForExit();
            }
        }

        [Fact]
        public void MatchingClientJoinsAndAMismatchedOneIsRefusedWithTheCodeOnItsTitleScreen()
        {
            Side server = NewSide(), client = NewSide();
            Run(server, "", client, "120 join <address>");
            Assert.Contains("(Guest) joined", server.Output);
            Assert.Contains("(Hoster) joined", client.Output);
            Assert.Contains("hudroot", client.Output);

            // This client defines the extra runtime prefab, so its content differs from the
            // server's.
            Side server2 = NewSide(), stranger = NewSide("Extra = true\n");
            Run(server2, "", stranger, "join <address>");
            // The server logs the mismatch together with a code, and the client must show the same
            // code inside a colour tag on its title screen.
            string code = Regex.Match(server2.Output, @"content mismatch: core/runtime-prefabs.*Code: (\w+)").Groups[1].Value;
            Assert.NotEqual("", code);
            Assert.Contains("Cannot join", stranger.Output);
            Assert.Contains("Code: <color=#FFA500>" + code, stranger.Output);
        }

        [Fact]
        public void ASettingTheServerAdminLocksArrivesOnTheClientAndThePermissionIsSaved()
        {
            Side server = NewSide(), client = NewSide();
            // These steps run in the server process after the client joins: open the menu with F8,
            // lock the compass row, then flip its toggle.
            Run(server, "--joined \"press F8; click HUD; click Setting compass/Slot/Authority/CyriBex.LockButton; click Setting compass/Slot/Control/CyriBex.Toggle\"",
                client, "600 join <address>");
            // The lock is saved as a tab-separated row naming the setting and Admins.
            Assert.Contains("core.compass\tAdmins", File.ReadAllText(Path.Combine(server.Config, "cyribex.permissions.txt")));
            Assert.Contains("test.sibling sees core.compass locked on the server", client.Output);
            // Only the text after the screen-dump marker is checked, so earlier log lines don't
            // count; if the marker is missing, Substring throws and the test fails.
            string screen = client.Output.Substring(client.Output.IndexOf("--- screen ---"));
            Assert.Contains("CyriBex.Hud", screen);
            Assert.DoesNotContain("CompassGlass", screen);
        }

        [Fact]
        public void AnAdminToggledOnTheServerPageReachesTheAdminListAndTheNamesFile()
        {
            Side server = NewSide(), client = NewSide();
            Run(server, "--joined \"press F8; click Server; wait 1; click Guest > Slot/CyriBex.Toggle\"", client, "600 join <address>");
            // Granting admin writes the guest's Steam-prefixed id into the save folder's admin
            // list and maps that id to its display name in the names file.
            Assert.Contains("Steam_76561190000000002", File.ReadAllLines(Path.Combine(server.Saves, "adminlist.txt")));
            Assert.Contains("\"Steam_76561190000000002\": \"Guest\"", File.ReadAllText(Path.Combine(server.Config, "cyribex.admin-names.json")));
        }

        [Fact]
        public void AClientTheServerListsAsAdminLocksARowAndRevokesAnOfflineAdminWhileAnUnlistedOneIsRefused()
        {
            // Runs twice: with the client listed as admin, both the lock and the revoke must land;
            // unlisted, neither may.
            foreach (bool listed in new[] { true, false })
            {
                Side server = NewSide(), client = NewSide();
                Directory.CreateDirectory(server.Saves);
                // A second, offline id is always listed, so the revoke has a target in both runs.
                File.WriteAllLines(Path.Combine(server.Saves, "adminlist.txt"), listed ? new[] { "Steam_76561190000000002", "Steam_76561190000000003" } : new[] { "Steam_76561190000000003" });
                // Here the client drives the menu, so the server decides, from the client's admin
                // status, whether the lock and the revoke take effect.
                Run(server, "", client, "600 join <address> --joined \"press F8; click HUD; click Setting compass/Slot/Authority/CyriBex.LockButton; "
                    + "click Server; wait 1; click Steam_76561190000000003 > Slot/CyriBex.Toggle; wait 1\"");
                string permissions = Path.Combine(server.Config, "cyribex.permissions.txt");
                // When the lock is refused, the permissions file may not exist at all, hence the
                // Exists check.
                Assert.Equal(listed, File.Exists(permissions) && File.ReadAllText(permissions).Contains("core.compass\tAdmins"));
                Assert.Equal(listed, !File.ReadAllLines(Path.Combine(server.Saves, "adminlist.txt")).Contains("Steam_76561190000000003"));
            }
        }

        [Fact]
        public void AnotherPluginsEntryListedForSharingArrivesOnTheClient()
        {
            Side server = NewSide(shared: "from-server"), client = NewSide();
            // The server lists the sibling's General/Shared entry for sharing, so its value
            // from-server must replace the client's local value.
            server.Write("cyribex.foreign-sync.cfg", "[Server]\nEntries = test.sibling/General/Shared\n");
            Run(server, "", client, "120 join <address>");
            Assert.Contains("test.sibling Shared = from-server", client.Output);
        }

        [Fact]
        public void ARoutedCallWithAForgedSenderIsDroppedByTheServer()
        {
            Side server = NewSide(), client = NewSide("Forge = true\n");
            Run(server, "", client, "120 join <address>");
            Assert.Contains("test.sibling forged a routed call", client.Output);
            // The server catches the forgery by comparing the claimed sender with the connection
            // the packet came in on.
            Assert.Contains("routed packet dropped: its sender is not the connection it arrived on", server.Output);
        }

        [Fact]
        public void AChestsABedsAndAPortalsStableIdentitiesOutliveAWorldSaveAndANewProcess()
        {
            // Runs in this process through Play, not through host processes.
            Player player = Play.World();
            string[] pieces = { "piece_chest_wood", "bed", "portal_wood" };
            GameObject[] placed = pieces.Select((name, i) => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(name),
                player.transform.position + new Vector3(4f, 0f, 2f * i), Quaternion.identity)).ToArray();
            Play.Frames();
            // Each piece's ZDO is given a token, and none of the tokens may be zero.
            long[] tokens = placed.Select(piece => StableObjectId.Ensure(piece.GetComponent<ZNetView>().GetZDO())).ToArray();
            Assert.DoesNotContain(0L, tokens);
            Play.Restart();
            // After the restart, each token must resolve to an object with the same prefab hash,
            // in the same order; a token that resolves to nothing gives null and fails the
            // comparison.
            Assert.Equal(pieces.Select(name => (int?)name.GetStableHashCode()), tokens.Select(token => StableObjectId.Resolve(token)?.GetPrefab()));
            // Returning to the title leaves the shared game state ready for the next test.
            Play.Title();
        }
    }
}

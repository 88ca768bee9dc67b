using System;
using System.Globalization;
using UnityEngine.InputSystem;

namespace CyriBex.Host
{
    public static class Program
    {
        /// <summary>host &lt;folder&gt; [frames] [serve | join &lt;address&gt;] [--joined "press F8; click A/B"]:
        /// boots the plug-in over the game stand-in; alone it pumps the frames, as a server it starts a world
        /// and runs until its clients have come and gone, as a client it joins, stays the frames and logs out.
        /// --joined: a player's input once a client is in. Then quits and prints the screen as it stood before
        /// (a client's: before it logged out).</summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                System.Console.Error.WriteLine("usage: host <folder> [frames] [serve | join <address>] [--joined \"<steps>\"]");
                return 2;
            }
            int frames = args.Length > 1 && int.TryParse(args[1], out int given) ? given : 120;
            string mode = Array.Find(args, a => a == "serve" || a == "join");
            int joined = Array.IndexOf(args, "--joined");
            string screen = null;
            Host.Boot(args[0]);
            Host.Frames(10);
            if (mode == "serve")
            {
                int Peers() => ZNet.instance?.GetPeers().Count ?? 0;
                int Ready() => ZNet.instance?.GetPeerConnections() ?? 0;
                Host.Serve();
                Host.RunUntil(() => Peers() > 0, 120);
                if (Host.RunUntil(() => Peers() == 0 || Ready() > 0, 30) && Ready() > 0)
                    Steps(joined, args);
                Host.RunUntil(() => Peers() == 0, 120);
            }
            else if (mode == "join")
            {
                Host.Join(args[Array.IndexOf(args, "join") + 1]);
                Host.RunUntil(() => ZNet.instance != null, 30);
                if (Host.RunUntil(() => ZNet.instance?.GetServerPeer()?.IsReady() == true || FejdStartup.instance != null, 60)
                    && FejdStartup.instance == null)
                {
                    Steps(joined, args);
                    Host.RunUntil(() => --frames < 0 || FejdStartup.instance != null, 120);
                    screen = Host.Screen();
                    Game.instance?.Logout();
                    Host.RunUntil(() => FejdStartup.instance != null, 30);
                }
                Host.Frames(10);
            }
            else
                Host.Frames(frames);
            screen ??= Host.Screen();
            Host.Quit();
            System.Console.WriteLine("--- screen ---");
            System.Console.Write(screen);
            return 0;
        }

        // A player's input, steps separated by ';': "press <Key>", "click <path>" or "wait <seconds>".
        private static void Steps(int option, string[] args)
        {
            if (option < 0) return;
            foreach (string step in args[option + 1].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string what = step.Substring(step.IndexOf(' ') + 1);
                bool done = step.StartsWith("press ") ? Press(Enum.Parse<Key>(what))
                    : step.StartsWith("wait ") ? Host.RunUntil(() => false, double.Parse(what, CultureInfo.InvariantCulture)) || true
                    : Host.Click(what);
                System.Console.WriteLine((done ? "did: " : "could not: ") + step);
            }
        }

        private static bool Press(Key key) { Host.Press(key); return true; }
    }
}

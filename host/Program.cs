using System;

namespace CyriBex.Host
{
    public static class Program
    {
        /// <summary>host &lt;folder&gt; [frames]: boots the plug-in over the game stand-in, pumps frames, quits,
        /// then prints the screen as it stood before the quit.</summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                System.Console.Error.WriteLine("usage: host <folder> [frames]");
                return 2;
            }
            Host.Boot(args[0]);
            Host.Frames(args.Length > 1 ? int.Parse(args[1]) : 120);
            string screen = Host.Screen();
            Host.Quit();
            System.Console.WriteLine("--- screen ---");
            System.Console.Write(screen);
            return 0;
        }
    }
}

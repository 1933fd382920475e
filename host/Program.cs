// Starts the game with the plugin installed under the game root (the first argument, else ./game)
// and reads commands from standard input, one a line.
using System;

namespace SafeHarborHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var host = new GameHost(args.Length > 0 ? args[0] : "game");
            Console.WriteLine("Game root: " + host.GameRoot);
            host.Start();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!host.Execute(line)) return 0;
            }
            host.Stop();
            return 0;
        }
    }
}

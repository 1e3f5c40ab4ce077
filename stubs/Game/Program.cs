// The stand-in game's start: builds the world, loads the plug-in and reads the player's actions
// from standard input, one a line, running a frame after each.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace StandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string folder = Environment.CurrentDirectory;
            bool batch = false;
            int width = 1920, height = 1080;
            var others = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-batchmode") batch = true;
                else if (args[i] == "--plugin") others.Add(args[++i]);
                else if (args[i] == "--screen")
                {
                    string[] wh = args[++i].Split('x');
                    width = int.Parse(wh[0], CultureInfo.InvariantCulture);
                    height = int.Parse(wh[1], CultureInfo.InvariantCulture);
                }
                else folder = args[i];
            }
            var world = World.Start(folder, batch, others, width, height);
            Console.Write(world.News());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit") break;
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                Console.WriteLine("> " + line.Trim());
                try { Console.Write(Actions.Do(world, line)); }
                catch (Exception e) { Console.WriteLine("That did not work: " + (e.InnerException ?? e).Message); }
            }
            return 0;
        }
    }
}

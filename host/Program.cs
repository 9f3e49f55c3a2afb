// Command line: dotnet run --project host -- [--dir FOLDER] [--host PORT | --join PORT], then one command a line.
using System;
using System.Globalization;

namespace ThreatComputerHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string dir = "game";
            int hostPort = 0, joinPort = 0;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--dir") dir = args[i + 1];
                else if (args[i] == "--host") hostPort = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                else if (args[i] == "--join") joinPort = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                else { Console.Error.WriteLine("usage: host [--dir FOLDER] [--host PORT | --join PORT]"); return 2; }
            }
            GameHost host = new GameHost(dir, hostPort, joinPort);
            host.Start();
            Console.WriteLine("ready: BepInEx folder " + host.BepInExRoot);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit") break;
                try { Console.WriteLine(host.Execute(line)); }
                catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            }
            host.Quit();
            return 0;
        }
    }
}

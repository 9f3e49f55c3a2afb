// Command line: dotnet run --project host -- [--dir FOLDER] [--host PORT | --join PORT], then one command a line.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;

namespace ThreatComputerHost
{
    public static class Program
    {
        /// <summary>
        /// Arguments come in flag and value pairs, and an odd trailing argument is ignored. If both
        /// --host and --join are given, joining wins, because GameHost checks the join port first.
        /// </summary>
        public static int Main(string[] args)
        {
            string dir = "game";
            int hostPort = 0, joinPort = 0;
            // An unknown flag prints the usage line and exits with 2; a failed start exits with 1.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--dir") dir = args[i + 1];
                else if (args[i] == "--host") hostPort = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                else if (args[i] == "--join") joinPort = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                else { Console.Error.WriteLine("usage: host [--dir FOLDER] [--host PORT | --join PORT]"); return 2; }
            }
            GameHost host = new GameHost(dir, hostPort, joinPort);
            if (!host.Start())
            {
                Console.Error.WriteLine(joinPort > 0 ? "no host on port " + joinPort : "cannot listen on port " + hostPort);
                host.Quit();
                return 1;
            }
            Console.WriteLine("ready: BepInEx folder " + host.BepInExRoot);
            // Lines are read on their own thread, so a client waiting for one still notices its host leaving.
            BlockingCollection<string> lines = new BlockingCollection<string>();
            // This is a background thread, so it never keeps the process alive. End of input
            // completes the collection, which ends the loop below.
            new Thread(() => { string read; while ((read = Console.ReadLine()) != null) lines.Add(read); lines.CompleteAdding(); }) { IsBackground = true }.Start();
            while (!lines.IsCompleted)
            {
                // No frames run while waiting for input. The world only advances through commands
                // such as run and stall, and through this single frame when the host has gone.
                if (host.HostGone()) { Console.WriteLine("host left: quitting"); break; }
                // The wait is at most 200 ms, so the host check repeats at least that often while
                // idle.
                if (!lines.TryTake(out string line, 200)) continue;
                if (line.Trim() == "quit") break;
                // A failing command prints its message, and the loop keeps reading.
                try { Console.WriteLine(host.Execute(line)); }
                catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            }
            host.Quit();
            return 0;
        }
    }
}

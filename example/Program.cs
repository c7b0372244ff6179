using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace QuotaRevive.Example
{
    /// <summary>
    /// The start: does the host program's part for the plug-in. It loads the plug-in, starts the
    /// network, then runs frames in real time and reads one command a line from standard input.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || (args[0] != "host" && args[0] != "join") || (args[0] == "join" && args.Length < 3))
            {
                Console.Error.WriteLine("usage: host PORT [--lethalconfig] | join PORT NAME [--no-mod] [--lethalconfig]");
                return 2;
            }
            var world = World.Start(args);
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            var clock = Stopwatch.StartNew();
            double last = 0, waitUntil = 0;
            while (true)
            {
                double now = clock.Elapsed.TotalSeconds;
                EngineLoop.Step((float)(now - last));
                last = now;
                // One command a frame, so each command sees the frame that the one before caused.
                if (now >= waitUntil && lines.TryTake(out var command))
                {
                    double wait = world.Run(command);
                    if (wait < 0) break;
                    waitUntil = now + wait;
                }
                else if (lines.IsCompleted && now >= waitUntil) break;
                Thread.Sleep(15);
            }
            world.Net.Shutdown();
            return 0;
        }
    }
}

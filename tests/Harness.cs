/*
 * Runs the example world in this process for the tests, and as a separate dotnet process where a
 * test needs another player. Host captures all console output, starts the world as host with any
 * extra flags, and turns each command's returned wait into fixed frames of EngineLoop.Step. Client
 * reaches its process only through standard input and output, so tests poll both logs with Until.
 * Disposing a Host undoes the static state the plug-in leaves behind, and the next test relies on
 * that.
 */
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using QuotaRevive.Example;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

// The plug-in keeps static state, so tests that load it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuotaRevive.Tests
{
    /// <summary>The example's host world in this process, stepped in fixed frames.</summary>
    internal sealed class Host : IDisposable
    {
        private const float Step = 0.05f;
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter console = Console.Out;
        public readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "quotarevive-" + Guid.NewGuid().ToString("N"));
        public readonly World World;

        public Host(params string[] flags)
        {
            // Set before World.Start so that each host writes its config file into its own fresh
            // folder.
            Paths.ConfigPath = ConfigDir;
            Console.SetOut(TextWriter.Synchronized(output));
            World = World.Start(new[] { "host", "0" }.Concat(flags).ToArray());
        }

        public string Log => output.ToString();
        public PlayerControllerB P(string name) => World.Player(name);

        /// <summary>Each command, then its wait or one frame, as the example does.</summary>
        public Host Run(params string[] lines)
        {
            foreach (var line in lines)
            {
                double wait = World.Run(line);
                // At least one frame always runs, because the bound is never under half a step. A
                // wait of 0 runs one 0.05 s frame, and a wait of 2.7 runs 54 frames, ending at t =
                // 2.70 after the last one.
                for (double t = 0; t < Math.Max(wait, Step / 2); t += Step) EngineLoop.Step(Step);
            }
            return this;
        }

        /// <summary>The log written while the commands ran.</summary>
        public string During(params string[] lines)
        {
            int mark = Log.Length;
            Run(lines);
            return Log.Substring(mark);
        }

        /// <summary>Runs frames in real time until the condition holds, for work in other processes.</summary>
        public void Until(Func<bool> condition, Action poll = null)
        {
            // Wall-clock bound of 30 s, with each pass running four frames about 25 ms apart and
            // calling poll first, so a client can be asked to print its screen again.
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed.TotalSeconds < 30, "timed out; host log:\n" + Log);
                poll?.Invoke();
                for (int i = 0; i < 4; i++) { EngineLoop.Step(Step); Thread.Sleep(25); }
            }
        }

        public void Dispose()
        {
            World.Net.Shutdown();
            EngineLoop.Reset();
            new Harmony("Renravio.QuotaRevive").UnpatchAll("Renravio.QuotaRevive");
            DeathTracker.Clear();
            DeathTracker.LandedSeconds = DeathTracker.LandedHours = 0;
            VanillaReviveGatePatch.LastWasPartial = false;
            Console.SetOut(console);
        }
    }

    /// <summary>The example started as a client process: join PORT NAME.</summary>
    internal sealed class Client : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public Client(int port, string name, params string[] flags)
        {
            // Each client runs in its own empty temporary working directory, and it receives the
            // example assembly's path followed by join, the port, the name and any flags.
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "quotarevive-" + Guid.NewGuid().ToString("N"))).FullName;
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
            foreach (var a in new[] { typeof(World).Assembly.Location, "join", port.ToString(), name }.Concat(flags)) start.ArgumentList.Add(a);
            process = Process.Start(start);
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
        }

        public string Log { get { lock (output) return output.ToString(); } }

        public void Send(params string[] lines)
        {
            foreach (var line in lines) process.StandardInput.WriteLine(line);
        }

        public void Dispose()
        {
            // Asks the process to quit. Sending may throw IOException if the process has already
            // exited, and a process still running after five seconds is killed.
            try { Send("quit"); } catch (IOException) { }
            if (!process.WaitForExit(5000)) process.Kill();
        }
    }
}

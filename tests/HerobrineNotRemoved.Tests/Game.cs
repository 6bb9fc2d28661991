// Starts the game once for the whole test run, the way the start program does (in a new game folder, the loader,
// the main menu), and keeps everything it printed, so that each test can read the log and type console lines.
using System;
using System.IO;
using System.Text;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Game
{
    static readonly StringBuilder log = new StringBuilder();
    static readonly object gate = new object();
    static bool booted;

    public static string Root { get; private set; }

    /// <summary>All that the game and the plug-in printed since the start.</summary>
    public static string Log { get { lock (log) return log.ToString(); } }

    public static void Boot()
    {
        lock (gate)
        {
            if (booted) return;
            booted = true;
            Console.SetOut(new Tee(Console.Out, log));
            // The loader reuses the copy of the plug-in that this test assembly references.
            _ = typeof(HerobrineNotRemoved.Plugin).Assembly;
            // a new folder, so that nothing an earlier run saved is found
            Root = Directory.CreateTempSubdirectory("hnr-tests-").FullName;
            Host.Lay(Root);
            Host.Boot(Root);
        }
    }

    /// <summary>Types one line into the game's console, runs a frame, and returns what was printed meanwhile.</summary>
    public static string Type(string line)
    {
        Boot();
        int from;
        lock (log) from = log.Length;
        CommandConsole.Submit(line);
        EngineHost.Run(1);
        lock (log) return log.ToString(from, log.Length - from);
    }

    /// <summary>Runs frames and returns what was printed meanwhile.</summary>
    public static string Run(int frames)
    {
        Boot();
        int from;
        lock (log) from = log.Length;
        EngineHost.Run(frames);
        lock (log) return log.ToString(from, log.Length - from);
    }

    sealed class Tee : TextWriter
    {
        readonly TextWriter inner;
        readonly StringBuilder copy;
        public Tee(TextWriter inner, StringBuilder copy) { this.inner = inner; this.copy = copy; }
        public override Encoding Encoding => inner.Encoding;
        public override void Write(char value) { lock (copy) copy.Append(value); inner.Write(value); }
        public override void Write(string value) { lock (copy) copy.Append(value); inner.Write(value); }
        public override void WriteLine(string value) { Write(value + Environment.NewLine); }
    }
}

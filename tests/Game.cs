// Boots the game's stand-in and loads the plug-in once per test process, as the start does, with
// a fresh game folder whose config file already holds two settings. Everything the console gets
// is kept for the tests to read.
using System;
using System.IO;
using System.Text;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JetCheatMod.Tests
{
    internal static class Game
    {
        internal static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "testgame");
        private static readonly StringBuilder Output = new StringBuilder();
        internal static readonly bool Landed;

        static Game()
        {
            Console.SetOut(new Tee(Console.Out));
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", "JetCheat.cfg"),
                "[Menu]\nOpenKeys = jk\n\n[Jet]\nVolume = 5\n");
            GameBoot.Boot(Folder);
            Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "JetCheat.dll"));
            Landed = GameBoot.HostAndLand(300f);
        }

        /// <summary>What the console got since the boot.</summary>
        internal static string Log
        {
            get { lock (Output) return Output.ToString(); }
        }

        /// <summary>Runs frames until the console gets the text, for at most the given game time.</summary>
        internal static bool WaitForLog(string text, float seconds)
        {
            int from = Log.Length;
            return Engine.RunUntil(() => Log.IndexOf(text, from, StringComparison.Ordinal) >= 0, seconds);
        }

        private sealed class Tee : TextWriter
        {
            private readonly TextWriter console;

            internal Tee(TextWriter console)
            {
                this.console = console;
            }

            public override Encoding Encoding
            {
                get { return console.Encoding; }
            }

            public override void Write(char value)
            {
                lock (Output) Output.Append(value);
                console.Write(value);
            }

            public override void Write(string value)
            {
                lock (Output) Output.Append(value);
                console.Write(value);
            }
        }
    }
}

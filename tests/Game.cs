// Boots the game's stand-in and loads the plug-in once per test process, as the start does, with
// a fresh game folder whose config file already holds two settings. Everything the console gets
// is kept for the tests to read.
using System;
using System.IO;
using System.Text;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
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
            // One seed, so the bots and the self-test fly the same way on every run.
            UnityEngine.Random.InitState(1);
            GameBoot.Boot(Folder);
            Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "JetCheat.dll"));
            GameBoot.Intro();
            Landed = GameBoot.HostAndLand(300f);
            Home = Player.transform.position;
        }

        /// <summary>Where the local player stood after landing.</summary>
        internal static readonly Vector3 Home;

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

        internal static PlayerControllerB Player
        {
            get { return GameNetworkManager.Instance.localPlayerController; }
        }

        /// <summary>Keys down for one frame, then up for one.</summary>
        internal static void Press(params Key[] keys)
        {
            foreach (Key key in keys) Keyboard.current.Set(key, true);
            Engine.Frame();
            foreach (Key key in keys) Keyboard.current.Set(key, false);
            Engine.Frame();
        }

        /// <summary>Opens the keypad with the configured keys (J+K here) and types the digits.</summary>
        internal static void Code(string digits)
        {
            if (!CheatMenu.IsOpen) Press(Key.J, Key.K);
            foreach (char digit in digits) Press(digit == '0' ? Key.Digit0 : Key.Digit1 + (digit - '1'));
        }

        /// <summary>Types 123 and runs frames until the take-off is over, for at most the given game time.</summary>
        internal static bool TakeOff(float seconds)
        {
            Code("123");
            return Engine.RunUntil(() => JetFlight.Flying && !JetFlight.Instance.Launching, seconds);
        }

        /// <summary>Whether the last frame's GUI drew a label or button holding the text.</summary>
        internal static bool Shows(string text)
        {
            return GUI.Drawn.Any(drawn => drawn.text.Contains(text));
        }

        /// <summary>Back to a player on foot on the landed moon, no jet, no box, no keys held.</summary>
        internal static void Reset()
        {
            foreach (Key key in Enum.GetValues<Key>()) if (key != Key.None) Keyboard.current.Set(key, false);
            Mouse.current.SetButton(0, false);
            Mouse.current.SetButton(1, false);
            JetFlight flight = JetFlight.Instance;
            flight.TestControl = flight.TestFire = false;
            flight.TestTurn = Vector2.zero;
            flight.TestRoll = 0f;
            flight.TestThrottle = flight.TestChuteGlide = 0;
            flight.TestReset();
            if (CheatMenu.IsOpen) Press(Key.J, Key.K);
            Player.Revive();
            Player.TeleportPlayer(Home, false, 0f, false, true);
            Engine.RunUntil(() => Player.thisController.isGrounded, 3f);
            Engine.Frames(2);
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

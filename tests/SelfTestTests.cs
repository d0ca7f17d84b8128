// The self-test's and auto-test's jobs: code 999 flies the whole script on the tests' landed moon and writes
// selftest/report.txt in the plug-in's folder; the auto-test and the look check need the game's command line, which
// this process cannot set, so they run the start as a child process: the tests reference example/Example.csproj, so
// Example.dll is built beside the tests and runs as `dotnet Example.dll --game <temp folder> -jetcheat-...` (its
// plug-in folder is this one). The full self-test takes about four minutes of game time, some 15 s of wall time,
// here and again in the auto-test's child.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace JetCheatMod.Tests
{
    /// <summary>
    /// The in-process tests share the landed moon with the other test classes and put the player
    /// back by the ship; the start tests each run in a temporary game folder they delete when they
    /// end.
    /// </summary>
    public class SelfTestTests
    {
        /// <summary>
        /// Log lines beginning with this prefix are the self-test's notes; the prefix is cut off
        /// and each remaining note must also appear in the report.
        /// </summary>
        private const string NoteLine = "[Info   :Company Jets] Self-test ";

        [Fact]
        public void Code999FliesTheWholeScriptAndWritesTheReport()
        {
            Game.Reset();
            // The start position is kept so the player can be put back by the ship after the
            // eject.
            Vector3 home = Game.Player.transform.position;
            int from = Game.Log.Length;
            Game.Code("999");
            Assert.True(SelfTest.Running);
            Assert.False(CheatMenu.IsOpen);
            Assert.True(Game.Shows("SELF-TEST: HANDS OFF"));
            // Errors the game logs meanwhile go into the report, the first 40 of them written out.
            for (int i = 0; i < 45; i++) UnityEngine.Debug.LogError("selftest probe " + i);
            // The wait for the climb step's log line makes sure the script is past take-off before
            // the codes below are tried during the run.
            Assert.True(Game.WaitForLog("02_takeoff_climb", 10f));
            Game.Code("999");
            Assert.True(Game.Shows("SELF-TEST ALREADY RUNNING"));
            Game.Code("123");
            Assert.True(Game.Shows("SELF-TEST RUNNING"));
            // J+K closes the box that the refused codes left open.
            Game.Press(Key.J, Key.K);

            // The 400 s limit leaves room beyond the script's roughly four minutes of game time.
            Assert.True(Engine.RunUntil(() => !SelfTest.Running, 400f));
            // The script ends with the player wherever the eject put them; the other tests start by the ship.
            Game.Player.TeleportPlayer(home);
            string report = File.ReadAllText(Path.Combine(Plugin.Folder, "selftest", "report.txt"));
            string[] notes = Game.Log.Substring(from).Split('\n').Where(l => l.StartsWith(NoteLine))
                .Select(l => l.Substring(NoteLine.Length).TrimEnd('\r')).ToArray();
            Assert.All(notes, note => Assert.Contains(note, report));
            foreach (string step in new[] { "03b_takeoff_swoop:", "Throttle lever:", "14_space_horizon_cockpit:",
                "Target shot down", "19_moon_0_", "Jump skipped: only tested on the auto-test's own save.",
                "29_parked_from_outside:", "30_boarded_takeoff:", "20_crash_explosion:", "35_shot_down:", "40_bot_down:",
                "Squad fight", "Eject: down from 220 m" })
            {
                Assert.Contains(step, report);
            }
            // Report lines such as "[12.3] 03b_takeoff_swoop: ..." name a picture: two digits, an
            // optional letter and a word; every such name must have a PNG of the same name in the
            // selftest folder, and every PNG must have a line.
            var shots = new HashSet<string>(Regex.Matches(report, @"^\[[\d.]+\] (\d\d[a-z]?_\w+): ", RegexOptions.Multiline)
                .Select(m => m.Groups[1].Value));
            var pngs = Directory.GetFiles(Path.Combine(Plugin.Folder, "selftest"), "*.png").Select(Path.GetFileNameWithoutExtension);
            Assert.True(shots.Count > 40);
            Assert.True(shots.SetEquals(pngs));
            // Of the 45 probes, 0–39 are the 40 written into the report; 40–44 are only counted,
            // so the total is 45, which also shows no other errors were logged.
            Assert.Contains("  [Error] selftest probe 39", report);
            Assert.DoesNotContain("selftest probe 40", report);
            Assert.Contains("Done. Errors logged by the game meanwhile: 45", report);
        }

        [Fact]
        public void WhileFlyingCode999AsksToLandFirst()
        {
            Game.Reset();
            Game.Code("123");
            Assert.True(JetFlight.Flying);
            Game.Code("999");
            Assert.True(Game.Shows("LAND FIRST (EJECT)"));
            Assert.False(SelfTest.Running);
        }

        [Fact]
        public void AJetThatWillNotStartEndsTheRunWithItsReason()
        {
            Game.Reset();
            // This flag makes the jet refuse to start, which is the failure under test.
            Game.Player.inSpecialInteractAnimation = true;
            try
            {
                // Begin returns null, so the run has started; the refusal comes from the jet
                // afterwards, ends the run and is written into the report.
                Assert.Null(SelfTest.Instance.Begin());
                Assert.True(Engine.RunUntil(() => !SelfTest.Running, 5f));
            }
            finally
            {
                // The flag is cleared even when the run never ended, so the player can move in
                // later tests.
                Game.Player.inSpecialInteractAnimation = false;
            }
            string report = File.ReadAllText(Path.Combine(Plugin.Folder, "selftest", "report.txt"));
            Assert.Contains("Could not start the jet: BUSY - TRY AGAIN", report);
            Assert.Contains("Done. Errors logged by the game meanwhile: 0", report);
            Assert.False(JetFlight.Flying);
        }

        [Fact]
        public void AutoTestHostsLandsRunsTheSelfTestAndQuits()
        {
            string game = NewGame();
            // The auto-test drives the whole game from the command line: LAN, hosting on its own
            // save, the self-test, then quitting with exit code 0.
            var (exit, output) = Start(game, "", "-jetcheat-autotest");
            Assert.Equal(0, exit);
            Assert.Contains("Auto-test: choosing LAN (scene InitSceneLaunchOptions)", output);
            Assert.Contains("Auto-test: hosting on save LCSaveFile_JetCheatTest (scene MainMenu)", output);
            Assert.Contains("Auto-test: running the self-test", output);
            Assert.Matches(@"Jump to .+ done\.", output);
            Assert.Contains("Eject: down from 220 m", output);
            Assert.Matches(@"Auto-test finished: done\. Closing the game\.\r?\nGame closed\.", output);
            // The auto-test's save does not remain in the game folder after the run.
            Assert.False(File.Exists(Path.Combine(game, "save", "LCSaveFile_JetCheatTest")));
            string report = File.ReadAllText(Path.Combine(Plugin.Folder, "selftest", "report.txt"));
            Assert.Matches(@"Jump took \d+ s real time\r?\n", report);
            Directory.Delete(game, true);
        }

        [Fact]
        public void LookCheckLogsTheLookPatchesAndTwelveSamples()
        {
            string game = NewGame();
            var (exit, output) = Start(game, "", "-jetcheat-lookcheck");
            Assert.Equal(0, exit);
            Assert.Contains("Look prefix: JetCheat JetCheatMod.Patches.WhileLooking", output);
            // Group 2 holds each sample's lookCalls count; there must be 12 samples, and the count
            // must grow from the first to the last.
            var calls = Regex.Matches(output, @"Look check (\d+): .* lookCalls (\d+) ").Select(m => int.Parse(m.Groups[2].Value)).ToList();
            Assert.Equal(12, calls.Count);
            Assert.True(calls.Last() > calls.First());
            Assert.DoesNotContain("landing on", output);
            Assert.Contains("Auto-test finished: look check done. Closing the game.", output);
            Directory.Delete(game, true);
        }

        [Fact]
        public void SettingsAreCopiedAsideForATestRunAndPutBackAtTheNextStart()
        {
            string game = NewGame();
            string live = Path.Combine(game, "save", "LCGeneralSaveData");
            // A test run left its own settings and the copy of yours; the next test run plays with yours and copies them aside again.
            File.WriteAllText(live, "lookSensitivity=3\nplayerHasFinishedSetup=True\n");
            File.WriteAllText(live + ".jetcheat-backup", "lookSensitivity=7\nplayerHasFinishedSetup=True\n");
            var (exit, output) = Start(game, "", "-jetcheat-lookcheck");
            Assert.Equal(0, exit);
            // All 12 samples read sensitivity 7, so the user's settings were put back before the
            // run, and they were copied aside again unchanged.
            Assert.Equal(12, Regex.Matches(output, @"Look check \d+: .* sens 7 ").Count);
            Assert.Equal("lookSensitivity=7\nplayerHasFinishedSetup=True\n", File.ReadAllText(live + ".jetcheat-backup"));
            File.WriteAllText(live, "lookSensitivity=3\n");
            (exit, output) = Start(game, "quit\n");
            Assert.Equal(0, exit);
            Assert.Contains("Restored your game settings from before the last auto-test.", output);
            Assert.Equal("lookSensitivity=7\nplayerHasFinishedSetup=True\n", File.ReadAllText(live));
            Assert.False(File.Exists(live + ".jetcheat-backup"));
            Directory.Delete(game, true);
        }

        [Fact]
        public void AutoTestStopsWhenTheSettingsNeverLoad()
        {
            string game = NewGame();
            // With playerHasFinishedSetup false, the auto-test treats the settings as never loaded
            // and stops before hosting, leaving the file as it was.
            File.WriteAllText(Path.Combine(game, "save", "LCGeneralSaveData"), "playerHasFinishedSetup=False\n");
            var (exit, output) = Start(game, "", "-jetcheat-autotest");
            Assert.Equal(0, exit);
            Assert.Contains("Auto-test finished: the game's settings never loaded, stopping so they are not overwritten.", output);
            Assert.DoesNotContain("hosting on save", output);
            Directory.Delete(game, true);
        }

        private static string NewGame()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call gets a new folder
            // name.
            string game = Path.Combine(Path.GetTempPath(), "jetcheat-selftest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(game, "save"));
            return game;
        }

        // Runs the start built beside the tests on its own game folder, feeds it the input and waits for it to end.
        private static (int exit, string output) Start(string game, string input, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            // ArgumentList passes each entry as one argument, so folder paths with spaces are not
            // split.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            info.ArgumentList.Add("--game");
            info.ArgumentList.Add(game);
            foreach (string arg in args) info.ArgumentList.Add(arg);
            using Process start = Process.Start(info);
            // Both output streams are read asynchronously before the input is written and the exit
            // is awaited, so a full pipe cannot stall the child while the test waits for it.
            var output = start.StandardOutput.ReadToEndAsync();
            var error = start.StandardError.ReadToEndAsync();
            start.StandardInput.Write(input);
            // Closing standard input tells the child that no more commands will come.
            start.StandardInput.Close();
            // The limit is 180000 ms, three minutes; a child still running after that is killed
            // and the test fails.
            if (!start.WaitForExit(180000))
            {
                start.Kill();
                Assert.Fail("The start did not end.");
            }
            // Standard output and standard error are joined, so the assertions search both.
            return (start.ExitCode, output.Result + error.Result);
        }
    }
}

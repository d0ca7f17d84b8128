// The high sky and the jump issue's jobs: the cloud sea, space and the moons as the jet climbs, the
// sky without the ShipWindows bundle, the host's jump to the moon in the crosshair (and back home,
// so the other tests find the first moon, landed, on foot), what refuses a jump, a trip that fails,
// and a joined client following the host's jump (two starts, as a user would run them).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace JetCheatMod.Tests
{
    /// <summary>
    /// Most tests fly from the first moon and hand back to it through End, which jumps home if
    /// needed and turns the clouds back on, because the other test classes expect that moon,
    /// landed, with the player on foot.
    /// </summary>
    public class SkyTests
    {
        private static JetFlight Jet
        {
            get { return JetFlight.Instance; }
        }

        [Fact]
        public void ClimbingBringsCloudsSpaceAndMoons()
        {
            int from = Game.Log.Length;
            // The log offset taken before the take-off keeps the sky's set-up line from an earlier
            // flight out of the check.
            Fly(true);
            Assert.Contains("High sky: clouds on, 4 moons.", Game.Log.Substring(from));
            // 60 m below CloudHeight the cloud sea is hidden, space has not begun and no moon
            // shows; 60 m above, the sea shows.
            Pose(Plugin.CloudHeight.Value - 60f, Vector3.forward);
            Assert.Contains("cloud sea hidden, space 0.00", Jet.Describe());
            Assert.Contains("moons shown 0/4", Jet.Describe());
            Pose(Plugin.CloudHeight.Value + 60f, Vector3.forward);
            Assert.Contains("cloud sea shown", Jet.Describe());
            // Space is half in 100 m above SpaceHeight, and the other moons show.
            Pose(Plugin.SpaceHeight.Value + 100f, Vector3.forward);
            // Space is parsed from the description with two decimals, so the band from 0.45 to
            // 0.55 allows for rounding around half.
            Assert.InRange(Space(), 0.45f, 0.55f);
            // At this height three of the four moons show; the fourth, the home globe, shows only
            // above PlanetHeight.
            Assert.Contains("moons shown 3/4", Jet.Describe());
            // Above PlanetHeight the clouds clear and the home moon hangs below, shrinking.
            Pose(Plugin.PlanetHeight.Value + 100f, Vector3.forward);
            Assert.Contains("cloud sea hidden, space 1.00", Jet.Describe());
            Assert.Contains("moons shown 4/4", Jet.Describe());
            Transform globe = Globe();
            Vector3 eye = Game.Player.gameplayCamera.transform.position;
            Assert.True(globe.position.y < eye.y - 100f);
            // The globe follows the eye sideways: its x matches the eye's to 2 decimal places.
            Assert.Equal(eye.x, globe.position.x, 2);
            float low = globe.localScale.x, lowAbove = Above(eye);
            Pose(Plugin.PlanetHeight.Value + 400f, Vector3.forward);
            float highAbove = Above(Game.Player.gameplayCamera.transform.position);
            float shrink = Plugin.PlanetShrink.Value;
            // The globe's scale goes as 1 / (1.08 + above × shrink), so the ratio of the high
            // scale to the low one is (1.08 + lowAbove × shrink) / (1.08 + highAbove × shrink);
            // for example, were shrink 0.001 with 100 and 400 above, that is 1.18 / 1.48 ≈ 0.797.
            Assert.Equal((1.08f + lowAbove * shrink) / (1.08f + highAbove * shrink), globe.localScale.x / low, 3);
            Game.Reset();
        }

        [Fact]
        public void CloudsOffAndMaxMoonsShapeTheSky()
        {
            int maxMoons = Plugin.MaxMoons.Value;
            try
            {
                Plugin.MaxMoons.Value = 1;
                int from = Game.Log.Length;
                Fly(false);
                // With MaxMoons 1 the log counts 2 moons, and at this height one of them shows, as
                // three of four did in the climb test.
                Assert.Contains("High sky: clouds off, 2 moons.", Game.Log.Substring(from));
                Pose(Plugin.SpaceHeight.Value + 300f, Vector3.forward);
                Assert.Contains("cloud sea off, space 1.00", Jet.Describe());
                Assert.Contains("moons shown 1/2", Jet.Describe());
            }
            finally
            {
                Plugin.MaxMoons.Value = maxMoons;
                End(StartOfRound.Instance.currentLevel);
            }
        }

        [Fact]
        public void WithoutTheShipWindowsBundleTheRestOfTheSkyWorks()
        {
            Game.Reset();
            string junk = Path.Combine(Game.Folder, "ship_window");
            File.WriteAllText(junk, "not a bundle");
            bool clouds = Plugin.Clouds.Value;
            Camera camera = Game.Player.gameplayCamera;
            Vector3 space = Game.Player.transform.position + Vector3.up * (Plugin.SpaceHeight.Value + 300f);
            int from = Game.Log.Length;
            try
            {
                // No bundle anywhere (SpaceBundle empty), then a SpaceBundle file that is no bundle.
                Plugin.Clouds.Value = false;
                foreach (string bundle in new[] { "", junk })
                {
                    Plugin.SpaceBundle.Value = bundle;
                    // The private static searched field is reset before each HighSky is built, so
                    // the two bundle cases do not share what the first left in it.
                    typeof(HighSky).GetField("searched", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
                    HighSky sky = new HighSky(Game.Player.transform.position.y, camera);
                    sky.Update(space, camera.farClipPlane);
                    // An empty setting and a file that is no bundle end in the same sky: no space
                    // sky, with everything else still working.
                    Assert.Equal("cloud sea off, space 1.00 (no ShipWindows sky), moons shown 3/4", sky.Describe());
                    sky.Destroy();
                }
                Assert.Contains("ShipWindows (ship_window) not found, so there is no space sky.", Game.Log.Substring(from));
                Assert.Contains("Space sky bundle: " + junk, Game.Log.Substring(from));
            }
            finally
            {
                // The finally block puts the bundle setting and the clouds back as the other tests
                // expect them.
                Plugin.SpaceBundle.Value = "";
                Plugin.Clouds.Value = clouds;
            }
        }

        [Fact]
        public void HostJumpsToTheMoonInTheCrosshairAndBotsGo()
        {
            SelectableLevel home = StartOfRound.Instance.currentLevel;
            try
            {
                Game.Reset();
                // Code 147 brings one bot, which the jump is expected to take away.
                Game.Code("147");
                Assert.Equal(1, Bot.Instance.AliveCount);
                Fly(false);
                string name = AimAt(level => !level.lockedForDemo);
                // The HUD shows the aimed moon in capitals, three spaces, and the jump prompt.
                Assert.True(Game.Shows(name.ToUpperInvariant() + "   [R] JUMP"));

                Game.Press(Key.R);
                Assert.True(Jump.Active);
                Assert.True(Game.Shows("JUMPING TO " + name.ToUpperInvariant()));
                Assert.True(Game.Shows(Jump.Status));
                // The bots are gone as soon as the jump starts, not when it ends.
                Assert.Equal(0, Bot.Instance.AliveCount);
                Assert.True(Engine.RunUntil(() => !Jump.Active, 30f));

                StartOfRound round = StartOfRound.Instance;
                Assert.Equal(name, round.currentLevel.PlanetName);
                Assert.True(round.shipHasLanded);
                Assert.Contains("Jump to " + name + " done.", Game.Log);
                Engine.Frame();
                Assert.True(Game.Shows("ARRIVED"));
                // Slot 0: over the ship, 120 m up (and a few frames on).
                Vector3 from = Jet.JetTransform.position - round.elevatorTransform.position;
                Assert.InRange(from.y, 119f, 121f);
                Assert.InRange(new Vector2(from.x, from.z).magnitude, 0f, 5f);
            }
            finally
            {
                End(home);
            }
        }

        [Fact]
        public void NothingJumpsAtTheCurrentOrALockedMoon()
        {
            SelectableLevel home = StartOfRound.Instance.currentLevel;
            try
            {
                Fly(false);
                // Looking mostly down from above PlanetHeight puts the home moon in the crosshair,
                // which gets its name but no jump prompt.
                Pose(Plugin.PlanetHeight.Value + 100f, new Vector3(0f, -1f, 0.2f));
                Assert.True(Game.Shows(home.PlanetName.ToUpperInvariant()));
                Assert.False(Game.Shows("[R] JUMP"));
                Game.Press(Key.R);
                Assert.False(Jump.Active);

                string locked = AimAt(level => level.lockedForDemo);
                Assert.True(Game.Shows(locked.ToUpperInvariant() + "   LOCKED"));
                Game.Press(Key.R);
                Assert.False(Jump.Active);
                Assert.True(Game.Shows("MOON LOCKED"));
                // Assert.Same shows the level object itself is unchanged, so no jump started even
                // briefly.
                Assert.Same(home, StartOfRound.Instance.currentLevel);
            }
            finally
            {
                End(home);
            }
        }

        [Fact]
        public void BlockedNamesWhyAJumpCannotStart()
        {
            Game.Reset();
            StartOfRound round = StartOfRound.Instance;
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            // A level missing from the terminal's catalogue has no route, and Blocked names that
            // reason.
            SelectableLevel hidden = round.levels.First(level => !terminal.moonsCatalogueList.Contains(level));
            SelectableLevel open = round.levels.First(level => level != round.currentLevel && !level.lockedForDemo
                && terminal.moonsCatalogueList.Contains(level));
            // Blocked returns null when the jump may start, and otherwise the reason shown on
            // screen.
            Assert.Null(Jump.Blocked(open));
            Assert.Equal("ALREADY HERE", Jump.Blocked(round.currentLevel));
            Assert.Equal("NO ROUTE THERE", Jump.Blocked(hidden));
            Assert.Equal("MOON LOCKED", Jump.Blocked(round.levels.First(level => level.lockedForDemo)));
            Assert.Equal("NO MOON THERE", Jump.Blocked(null));
            // Request returns the same reason and starts nothing when the target is null.
            Assert.Equal("NO MOON THERE", Jump.Instance.Request(null));
            Assert.False(Jump.Active);
        }

        [Fact]
        public void ATripThatFailsIsCancelled()
        {
            StartOfRound round = StartOfRound.Instance;
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            SelectableLevel[] listed = terminal.moonsCatalogueList;
            // A moon the terminal offers but the ship has no route to: the travel never starts.
            SelectableLevel nowhere = ScriptableObject.CreateInstance<SelectableLevel>();
            nowhere.PlanetName = "99 Nowhere";
            nowhere.levelID = 99;
            try
            {
                // The made-up level is added to the catalogue only for this test, so it passes the
                // route check while the ship never arrives.
                terminal.moonsCatalogueList = listed.Append(nowhere).ToArray();
                Fly(false);
                // Request returns null because the trip was accepted and the warp began; the
                // failure comes later and cancels it.
                Assert.Null(Jump.Instance.Request(nowhere));
                Assert.True(Jet.Warping);
                Assert.True(Engine.RunUntil(() => !Jump.Active, 60f));
                Assert.Contains("Jump to 99 Nowhere stopped: THE SHIP DID NOT GET THERE", Game.Log);
                Assert.False(Jet.Warping);
                Assert.True(JetFlight.Flying);
                Assert.True(Game.Shows("JUMP STOPPED"));
                // After the failed trip the ship is left in orbit, so every jump now waits for a
                // landing.
                Assert.Equal("LAND ON A MOON FIRST", Jump.Blocked(listed[1]));
            }
            finally
            {
                // The catalogue and the made-up level are cleaned up before the round starts
                // again, so the other tests see the game's own moons.
                terminal.moonsCatalogueList = listed;
                UnityEngine.Object.Destroy(nowhere);
                Game.Reset();
                // The ship waits in orbit: it lands again, with the player on the ground.
                round.StartGameServerRpc();
                Engine.RunUntil(() => round.shipHasLanded, 10f);
                End(round.currentLevel);
            }
        }

        [Fact]
        public void AJoinedClientSeesHostCanJumpAndItsJetFollows()
        {
            Game.Reset();
            string folder = AppContext.BaseDirectory;
            // Binding to port 0 on loopback lets the system choose a free port, which is read and
            // released for the host to use.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string port = ((IPEndPoint)free.LocalEndpoint).Port.ToString();
            free.Stop();
            using Start host = new Start(folder, "host", "--port " + port);
            using Start client = new Start(folder, "client", "--join " + port);

            client.Climb();
            // An empty string means the sweep never found the text; the client sees the moon
            // marked as host-only.
            Assert.NotEqual("", client.Sweep("(HOST CAN JUMP)"));
            Assert.Contains("HOST ONLY", client.Run("press R", "screen"));
            host.Climb();
            string aimed = host.Sweep("[R] JUMP");
            Assert.NotEqual("", aimed);
            // The found line looks like "[...] NAME   [R] JUMP"; the part before the three spaces,
            // after "] ", is the moon's name in capitals.
            aimed = aimed.Split("   ")[0].Split("] ")[1];
            // The capitalised name is matched back to its level so the log and note checks use the
            // game's own spelling.
            string target = StartOfRound.Instance.levels.First(level => level.PlanetName.ToUpperInvariant() == aimed).PlanetName;
            host.Run("press R");
            string hostSaw = "", clientSaw = "";
            // Each pass waits one second on both starts, up to 30 passes, and stops once the
            // client's screen shows ARRIVED.
            for (int second = 0; second < 30 && !clientSaw.Contains("ARRIVED"); second++)
            {
                hostSaw += host.Run("wait 1");
                clientSaw += client.Run("wait 1", "screen");
            }
            Assert.Contains("Jump to " + target + " done.", hostSaw);
            Assert.Contains("FOLLOWING THE HOST", clientSaw);
            Assert.Contains("ARRIVED", clientSaw);
            // The client's own ship followed the host's, and its jet came out over the new moon.
            Assert.Contains("Screenshot saved", client.Run("press LeftCtrl P"));
            // The child's plug-in folder is the tests' own folder, so the client's screenshot note
            // lands in its screenshots folder.
            string note = File.ReadLines(Path.Combine(folder, "screenshots", "notes.txt")).Last();
            // Only the leading digit 1 of the height is checked.
            Assert.Contains("moon " + target + ", height 1", note);
        }

        // A jet in the air, launched and levelled off. The clouds take seconds to paint here, so the
        // tests that need no clouds fly without them (End puts them back).
        private static void Fly(bool clouds)
        {
            Game.Reset();
            Plugin.Clouds.Value = clouds;
            // TakeOff must get the jet into the air within its 10 s limit, or the test fails here.
            Assert.True(Game.TakeOff(10f));
        }

        // The jet this high over its take-off ground, looking that way, slow; the sky follows.
        private static void Pose(float height, Vector3 look)
        {
            // The pose is set at the minimum speed, and two frames let the sky catch up before the
            // description is read.
            Jet.TestPose(Jet.GroundStart + Vector3.up * height, Quaternion.LookRotation(look), Plugin.MinSpeed.Value);
            Engine.Frames(2);
        }

        // High in space, aimed at the first other moon that fits; its name.
        private static string AimAt(Func<SelectableLevel, bool> fits)
        {
            // TestMoon gives each shown moon's direction and name by index, and returns false when
            // there are no more.
            for (int index = 0; Jet.TestMoon(index, out Vector3 direction, out string name); index++)
            {
                if (fits(StartOfRound.Instance.levels.First(level => level.PlanetName == name)))
                {
                    Pose(Plugin.SpaceHeight.Value + 300f, direction);
                    return name;
                }
            }
            // Reaching this line means no moon in the sky fits, which fails the calling test.
            throw new InvalidOperationException("no such moon in the sky");
        }

        private static float Space()
        {
            string text = Jet.Describe();
            // For a description such as "cloud sea shown, space 0.50, ..." the value starts 6
            // characters after "space ", and its 4 characters "0.50" parse with the invariant
            // culture, so "." is the decimal point on any machine.
            int at = text.IndexOf("space ", StringComparison.Ordinal) + 6;
            return float.Parse(text.Substring(at, 4), System.Globalization.CultureInfo.InvariantCulture);
        }

        private static float Above(Vector3 eye)
        {
            // The height is measured from PlanetHeight over the take-off ground; an eye 100 m
            // above that gives 100.
            return eye.y - (Jet.GroundStart.y + Plugin.PlanetHeight.Value);
        }

        private static Transform Globe()
        {
            string name = "Moon " + StartOfRound.Instance.currentLevel.PlanetName;
            // The globe is found by its object name; First throws if the current moon has none.
            return UnityEngine.Object.FindObjectsOfType<Transform>().First(part => part.name == name);
        }

        // Back to the home moon (jumping if need be), on foot, clouds on as the fixture has them.
        private static void End(SelectableLevel home)
        {
            Game.Reset();
            // Request returns null only when the jump was accepted, and only then is there a trip
            // to wait for.
            if (StartOfRound.Instance.currentLevel != home && Jump.Instance.Request(home) == null)
            {
                Engine.RunUntil(() => !Jump.Active, 30f);
            }
            Plugin.Clouds.Value = true;
            Game.Reset();
        }

        // One run of the start, fed a command at a time; each answer ends at the marker it echoes back.
        private sealed class Start : IDisposable
        {
            /// <summary>
            /// The child's standard input and output stay open for the life of this object, and
            /// Dispose closes them.
            /// </summary>
            private readonly Process process;
            /// <summary>
            /// The count makes each marker unique: the first is mark0, then mark1, and so on.
            /// </summary>
            private int marks;

            internal Start(string folder, string name, string options)
            {
                // A new game folder whose config leaves the clouds out, which the jump does not need.
                string game = Path.Combine(Game.Folder, "start-" + name);
                // A folder left by an earlier run is deleted, so every start begins with only the
                // config written below.
                if (Directory.Exists(game)) Directory.Delete(game, true);
                Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
                File.WriteAllText(Path.Combine(game, "BepInEx", "config", "JetCheat.cfg"), "[Sky]\nClouds = false\n");
                process = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(folder, "Example.dll") + "\" --game \""
                    + game + "\" " + options)
                { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false });
                string line;
                // Standard output is read until the ship has landed, so no command is sent before
                // the game is ready; a null line means the child ended first, and the assertion
                // then fails.
                while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("Ship landed on ")) { }
                Assert.NotNull(line);
            }

            internal string Run(params string[] commands)
            {
                string heard = "";
                foreach (string command in commands)
                {
                    string mark = "mark" + marks++;
                    // The start does not know the marker, so it answers "Unknown command: markN"
                    // after the command's own output, and that line ends the answer.
                    process.StandardInput.WriteLine(command + "\n" + mark);
                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null && line != "Unknown command: " + mark)
                    {
                        heard += line + "\n";
                    }
                }
                return heard;
            }

            // Take-off (OpenKeys is Y+U+I in a new game folder), a steep climb into space, then level.
            internal void Climb()
            {
                // The chord opens the box, and the digits type code 123, which starts the jet.
                Run("hold Y U I", "release Y U I", "press Digit1", "press Digit2", "press Digit3", "wait 6", "hold W");
                // Twelve moves of 40 pitch the jet up for the climb; eighteen moves of -25, 450 in
                // all against 480, bring it back near level.
                for (int i = 0; i < 12; i++) Run("mouse 0 40");
                Run("wait 8");
                for (int i = 0; i < 18; i++) Run("mouse 0 -25");
                Run("frames 30", "release W");
            }

            // Turns right a few degrees at a time, looking 12 degrees up, until the screen shows the text.
            internal string Sweep(string text)
            {
                // Each step turns by 25, looks up with four moves of 25 (100 in all), reads the
                // screen, then looks back down by the same 100; 130 steps make 3250 of turning.
                for (int step = 0; step < 130; step++)
                {
                    Run("mouse 25 0", "frames 20", "mouse 0 25", "mouse 0 25", "mouse 0 25", "mouse 0 25", "frames 20");
                    string screen = Run("screen");
                    if (screen.Contains(text))
                    {
                        // The answer is the first screen line holding the text, and an empty
                        // string after the last step.
                        return screen.Split('\n').First(line => line.Contains(text));
                    }
                    Run("mouse 0 -25", "mouse 0 -25", "mouse 0 -25", "mouse 0 -25", "frames 20");
                }
                return "";
            }

            public void Dispose()
            {
                if (!process.HasExited)
                {
                    // The start is asked to quit first, and killed only if it is still running
                    // after 10 s.
                    process.StandardInput.WriteLine("quit");
                    if (!process.WaitForExit(10000)) process.Kill();
                }
                process.Dispose();
            }
        }
    }
}

// The bot issue's jobs: codes 147 and 148 and their refusals, the bots' flight, fire and removal, the
// player's hits downing them, the dummy target, and the dogfight HUD (kill feed, edge markers).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using UnityEngine;

namespace JetCheatMod.Tests
{
    /// <summary>
    /// Each test runs inside Run, which resets the game, seeds the random draws and afterwards puts
    /// back the four hit and shot settings, so a test may change those settings freely.
    /// </summary>
    public class BotTests
    {
        /// <summary>
        /// Id of the first bot's jet: the helpers take the bots to hold consecutive ids from here,
        /// so a squadron of five is 999980 to 999984.
        /// </summary>
        private const ulong FirstBot = 999980;

        [Fact]
        public void Code147SpawnsOneBotTakingBotHitsToShootDown()
        {
            Run(() =>
            {
                Game.Code("147");
                Engine.Frame();
                Assert.False(CheatMenu.IsOpen);
                Assert.Contains("1 bot jet spawned.", Game.Log);
                Assert.Contains("Dogfight: BOT INCOMING", Game.Log);
                Assert.True(Game.Shows("BOT INCOMING"));
                Assert.Equal(1, Bot.Instance.AliveCount);
                // HitsToDown registers hits until the jet's local health goes negative, so 30 is
                // the hit count the settings in force give a lone bot, and the feed line checked
                // next comes from the last of those hits.
                Assert.Equal(30, HitsToDown(FirstBot));
                Assert.Equal("YOU SHOT DOWN THE BOT", Dogfight.Instance.LastFeed);
            });
        }

        [Fact]
        public void Code148SpawnsFiveBotsEachTakingTwoThirds()
        {
            Run(() =>
            {
                Game.Code("147");
                // 148 is entered while the lone bot from 147 is still alive, so the five counted
                // below prove the squadron does not add to it.
                Game.Code("148");
                Engine.Frame();
                // The squadron takes the place of the lone bot.
                Assert.Equal(5, Bot.Instance.AliveCount);
                Assert.Contains("5 bot jets spawned.", Game.Log);
                Assert.True(Game.Shows("5 BOTS INCOMING"));
                // A squadron bot takes two thirds of the lone bot's hits: 30 * 2 / 3 = 20 each.
                for (ulong id = FirstBot; id < FirstBot + 5; id++) Assert.Equal(20, HitsToDown(id));
            });
        }

        [Fact]
        public void SpawnIsRefusedWithTheCodesReasons()
        {
            Run(() =>
            {
                Game.Player.isInsideFactory = true;
                Game.Code("147");
                Assert.True(Game.Shows("GO OUTSIDE FIRST"));
                // J with K toggles the cheat menu; it is pressed here while the refused code's
                // reason is still showing, and the remaining cases call Spawn directly.
                Game.Press(UnityEngine.InputSystem.Key.J, UnityEngine.InputSystem.Key.K);
                Game.Player.isInsideFactory = false;
                Game.Player.isPlayerDead = true;
                // Spawn returns the refusal as a string, the same text the code shows on screen.
                Assert.Equal("YOU ARE DEAD", Bot.Instance.Spawn(5));
                Game.Player.Revive();
                var network = GameNetworkManager.Instance;
                var me = network.localPlayerController;
                // With no local player controller the game counts as not joined; the finally
                // restores it even when the assert fails, so later tests and Run's cleanup still
                // have a player.
                network.localPlayerController = null;
                try { Assert.Equal("JOIN A GAME FIRST", Bot.Instance.Spawn(1)); }
                finally { network.localPlayerController = me; }
                // No refused attempt may leave a bot behind.
                Assert.Equal(0, Bot.Instance.AliveCount);
            });
        }

        [Fact]
        public void BotsFlyAtYourJetApartAndHighAndTheirHitsWearItDown()
        {
            Run(() =>
            {
                JetFlight jet = Fly(new Vector3(0f, 150f, 0f));
                Game.Code("148");
                Transform body = jet.JetTransform;
                // Measured before any frame moves the bots: they must spawn over 400 m away and
                // then close to under 150 m.
                float start = Bots().Min(bot => Vector3.Distance(bot.position, body.position));
                float nearest = start, low = float.MaxValue;
                // Frames each pair has been within 20 m of each other, and the longest such spell.
                var close = new int[Bot.MaxBots, Bot.MaxBots];
                int together = 0;
                // 12 * 60 = 720 frames; every count below is in frames.
                for (int frame = 0; frame < 12 * 60; frame++)
                {
                    Engine.Frame();
                    List<Transform> bots = Bots();
                    for (int i = 0; i < bots.Count; i++)
                    {
                        nearest = Mathf.Min(nearest, Vector3.Distance(bots[i].position, body.position));
                        low = Mathf.Min(low, bots[i].position.y);
                        for (int j = i + 1; j < bots.Count; j++)
                        {
                            // A pair's counter drops back to 0 the moment they part, so close
                            // holds the current unbroken spell and together the longest spell of
                            // any pair; i and j follow the order of Bots(), which lists only live
                            // bots.
                            close[i, j] = Vector3.Distance(bots[i].position, bots[j].position) < 20f ? close[i, j] + 1 : 0;
                            together = Math.Max(together, close[i, j]);
                        }
                    }
                }
                Assert.True(start > 400f && nearest < 150f, "closest " + nearest);
                // They may cross, but never fly on together.
                Assert.True(together < 60, "frames together " + together);
                // The jet flies at 150 m and no bot may dip to 60 m or below.
                Assert.True(low > 60f, "lowest " + low);
                // A squadron's bolt takes 150 / (1.5 * 40) = 2.5 hits' worth, rounded to even: 2 of 150.
                Assert.True(Bot.Instance.HitsOnYou > 0);
                // Health is a fraction of 1: each bolt costs 2/150, so after 3 hits it is 1 -
                // 6/150 = 0.96, compared to 3 decimals.
                Assert.Equal(1f - Bot.Instance.HitsOnYou * 2f / 150f, jet.Health, 3);
            });
        }

        [Fact]
        public void ALoneBotDownsYourJetInBotHitsToShootYouDown()
        {
            Run(() =>
            {
                Plugin.BotHitsToShootYouDown.Value = 3;
                Fly(new Vector3(0f, 150f, 0f));
                Game.Code("147");
                // RunUntil gives false once 60 s pass, failing the test rather than hanging it.
                Assert.True(Engine.RunUntil(() => !JetFlight.Flying, 60f));
                // With BotHitsToShootYouDown at 3 the flight ends on exactly the third hit, not
                // later.
                Assert.Equal(3, Bot.Instance.HitsOnYou);
                Assert.Contains("Dogfight: THE BOT SHOT YOU DOWN", Game.Log);
                Assert.Contains("Jet shot down.", Game.Log);
            });
        }

        [Fact]
        public void OnFootABotKillsYouInBotShotsToKillYou()
        {
            Run(() =>
            {
                Plugin.BotShotsToKillYou.Value = 2;
                Game.Code("147");
                var seen = new HashSet<int>();
                // Every health value seen in any frame is gathered; with 2 shots to kill they must
                // be exactly 100, 50 and 0, so any other step shows up as an extra value.
                Assert.True(Engine.RunUntil(() => { seen.Add(Game.Player.health); return Game.Player.isPlayerDead; }, 90f));
                Assert.Equal(new[] { 0, 50, 100 }, seen.OrderBy(h => h));
            });
        }

        [Fact]
        public void YourHitsDownEachBotThenAllBotsDown()
        {
            Run(() =>
            {
                // Three hits for a lone bot make two for each squadron bot (3 * 2 / 3), so downing
                // all five takes 10.
                Plugin.BotHitsToShootDown.Value = 3;
                JetFlight jet = Fly(new Vector3(0f, 150f, 0f));
                Game.Code("148");
                int hits = Dogfight.Instance.HitsLanded;
                // Only log text written after this point is searched below.
                int from = Game.Log.Length;
                // The target is always the first live bot, so the bots fall in id order; the chase
                // ends with true once Bots() is empty.
                Assert.True(Chase(jet, () => Bots().FirstOrDefault(), 40f));
                Engine.Frames(2);
                string log = Game.Log.Substring(from);
                Assert.Equal(10, Dogfight.Instance.HitsLanded - hits);
                for (int i = 1; i <= 5; i++)
                {
                    Assert.Contains("BOT " + i + " destroyed.", log);
                    Assert.Contains("Dogfight: YOU SHOT DOWN BOT " + i, log);
                }
                // ALL BOTS DOWN must come after the last destroyed line, not before it.
                Assert.True(log.IndexOf("Dogfight: ALL BOTS DOWN") > log.LastIndexOf(" destroyed."));
                Assert.True(Game.Shows("ALL BOTS DOWN"));
                Assert.False(Bot.Instance.Alive);
            });
        }

        [Fact]
        public void BotsGoWhenTheShipLeavesOrAJumpStarts()
        {
            Run(() =>
            {
                var round = StartOfRound.Instance;
                SelectableLevel home = round.currentLevel;
                Game.Code("147");
                round.EndGameServerRpc(0);
                // The game ends and the ship takes off; once it is in the ship phase the bot's jet
                // must be gone, which LocalHealth reports as -1.
                Assert.True(Engine.RunUntil(() => round.inShipPhase, 10f));
                Engine.Frame();
                Assert.Equal(-1f, RemoteJets.Instance.LocalHealth(FirstBot));
                Game.Code("147");
                // In orbit the code is refused.
                Assert.True(Game.Shows("LAND ON A MOON FIRST"));
                Game.Press(UnityEngine.InputSystem.Key.J, UnityEngine.InputSystem.Key.K);
                round.StartGameServerRpc();
                // Straight after StartGameServerRpc, before the ship has landed, Spawn is still
                // refused.
                Assert.Equal("LAND ON A MOON FIRST", Bot.Instance.Spawn(1));
                Assert.True(Engine.RunUntil(() => round.shipHasLanded, 10f));

                Game.Code("147");
                // Request gives null when the jump is accepted; the first level that Jump.Blocked
                // lets through is chosen.
                Assert.Null(Jump.Instance.Request(round.levels.First(level => Jump.Blocked(level) == null)));
                Engine.Frame();
                Assert.True(round.shipHasLanded);
                // One frame after the jump starts the ship is still landed, yet the bot is already
                // gone.
                Assert.Equal(0, Bot.Instance.AliveCount);
                Assert.Equal(-1f, RemoteJets.Instance.LocalHealth(FirstBot));
                // Back to the moon the other tests expect.
                Assert.True(Engine.RunUntil(() => !Jump.Active, 30f));
                // Home is requested only once the first jump has ended.
                Assert.Null(Jump.Instance.Request(home));
                Assert.True(Engine.RunUntil(() => !Jump.Active && round.currentLevel == home, 30f));
            });
        }

        [Fact]
        public void DummyTargetFliesFiresWhenToldAndIsShotDown()
        {
            Run(() =>
            {
                Plugin.JetHitsToShootDown.Value = 40;
                JetFlight jet = Fly(new Vector3(0f, 150f, 0f));
                var jets = RemoteJets.Instance;
                // The dummy starts 300 m ahead and 50 m above the jet, moving at 40 m/s along +z.
                jets.SpawnDummy(new Vector3(0f, 200f, 300f), Quaternion.identity, new Vector3(0f, 0f, 40f));
                Engine.Frame();
                // The dummy's jet is found as the root of its first muzzle.
                Transform dummy = jets.MuzzleOf(RemoteJets.DummyId, 0).root;
                Engine.Wait(1f);
                // One second at 40 m/s takes it from 300 m to about 340 m along z.
                Assert.InRange(dummy.position.z, 330f, 341f);
                jets.SetDummyFiring(true);
                Engine.Wait(0.5f);
                Assert.InRange(Tracers(), 6, 8);
                jets.SetDummyFiring(false);
                Engine.Wait(2.5f);
                // 2.5 s after it stops firing, no tracer is still active.
                Assert.Equal(0, Tracers());

                int hits = Dogfight.Instance.HitsLanded;
                var health = new List<float>();
                Assert.True(Chase(jet, () =>
                {
                    // Health is recorded only when it changes: the starting 1 and the value after
                    // each of the first 39 hits, 40 values in all; the 40th hit drops it below
                    // zero, which is not recorded and makes the target null, ending the chase.
                    if (jets.DummyHealth >= 0f && (health.Count == 0 || health[^1] != jets.DummyHealth))
                        health.Add(jets.DummyHealth);
                    return jets.DummyHealth < 0f ? null : dummy;
                }, 20f));
                // Each hit takes 1/40 of its health, and the 40th downs it.
                Assert.Equal(40, Dogfight.Instance.HitsLanded - hits);
                Assert.Equal(40, health.Count);
                // The last value recorded is 1 - 39/40 = 0.025.
                Assert.Equal(0.025f, health[^1], 3);
                Assert.Contains("Dummy jet shot down.", Game.Log);
                Assert.Equal("YOU SHOT DOWN TARGET", Dogfight.Instance.LastFeed);
            });
        }

        [Fact]
        public void FeedLinesAndEdgeMarkersShowOnScreen()
        {
            Run(() =>
            {
                Fly(new Vector3(0f, 150f, 0f));
                var jets = RemoteJets.Instance;
                // Behind the jet: a marker at the screen's edge; ahead: the name over the jet.
                jets.SpawnDummy(new Vector3(0f, 150f, -300f), Quaternion.identity, Vector3.zero);
                Engine.Frame();
                // The edge marker reads like TARGET 300M: one space and a capital M.
                Assert.Contains(GUI.Drawn, drawn => Regex.IsMatch(drawn.text, @"^TARGET \d+M$"));
                jets.SpawnDummy(new Vector3(0f, 150f, 300f), Quaternion.identity, Vector3.zero);
                Engine.Frame();
                // The name over a jet ahead has two spaces and a small m, and no edge marker may
                // remain.
                Assert.Contains(GUI.Drawn, drawn => Regex.IsMatch(drawn.text, @"^TARGET  \d+ m$"));
                Assert.DoesNotContain(GUI.Drawn, drawn => Regex.IsMatch(drawn.text, @"^TARGET \d+M$"));

                // The feed keeps its last five lines, oldest on top, for five seconds.
                for (int i = 1; i <= 6; i++) Dogfight.Instance.Feed("LINE " + i, i % 2 == 0);
                Engine.Frame();
                var lines = GUI.Drawn.Where(drawn => drawn.text.StartsWith("LINE ")).ToList();
                Assert.Equal(new[] { "LINE 2", "LINE 3", "LINE 4", "LINE 5", "LINE 6" }, lines.Select(l => l.text));
                // Each line must sit lower on screen than the one before it.
                Assert.True(lines.Zip(lines.Skip(1), (a, b) => a.rect.y < b.rect.y).All(down => down));
                // 5.1 s is just past the five seconds a line is kept.
                Engine.Wait(5.1f);
                Assert.False(Game.Shows("LINE "));
                // On foot no jet is marked.
                JetFlight.Instance.TestReset();
                Engine.Frame();
                Assert.False(Game.Shows("TARGET"));
            });
        }

        // Each test from the player on foot by the ship, with the same random draws; after it the
        // bots and the dummy go and the settings it changed come back.
        private static void Run(Action test)
        {
            Game.Reset();
            Game.Player.Revive();
            Game.Player.TeleportPlayer(StartOfRound.Instance.elevatorTransform.position + new Vector3(-3f, 0f, -9f));
            UnityEngine.Random.InitState(2);
            // Saved before the test so the finally can put back whatever it changed, even when an
            // assert throws.
            int[] settings = { Plugin.BotHitsToShootDown.Value, Plugin.BotHitsToShootYouDown.Value,
                Plugin.BotShotsToKillYou.Value, Plugin.JetHitsToShootDown.Value };
            try
            {
                test();
            }
            finally
            {
                JetFlight jet = JetFlight.Instance;
                // Takes the jet off console control so no throttle or fire carries into the next
                // test.
                jet.TestControl = jet.TestFire = false;
                jet.TestThrottle = 0;
                // Removes any bots still alive whatever the test left, and the dummy after them.
                Bot.Instance.Despawn(false);
                RemoteJets.Instance.RemoveDummy();
                Plugin.BotHitsToShootDown.Value = settings[0];
                Plugin.BotHitsToShootYouDown.Value = settings[1];
                Plugin.BotShotsToKillYou.Value = settings[2];
                Plugin.JetHitsToShootDown.Value = settings[3];
                // The game is reset again after the cleanup so the next test starts from the same
                // state.
                Game.Reset();
                Game.Player.Revive();
            }
        }

        // Takes off (123), then flies level and slow from the given point under console control.
        private static JetFlight Fly(Vector3 at)
        {
            Assert.True(Game.TakeOff(10f));
            JetFlight jet = JetFlight.Instance;
            jet.TestControl = true;
            jet.TestThrottle = -1;
            // Placed at the given point, level, at 30 m/s.
            jet.TestPose(at, Quaternion.identity, 30f);
            return jet;
        }

        // The live bots' jets.
        private static List<Transform> Bots()
        {
            var bots = new List<Transform>();
            for (ulong id = FirstBot; id < FirstBot + Bot.MaxBots; id++)
                if (RemoteJets.Instance.LocalHealth(id) >= 0f) bots.Add(RemoteJets.Instance.MuzzleOf(id, 0).root);
            return bots;
        }

        // Hits registered on a bot until its jet is gone.
        private static int HitsToDown(ulong id)
        {
            int hits = 0;
            // The 1000 cap ends the loop if the jet never goes, so the count comes back as 1000
            // and the calling assert fails rather than hangs.
            while (RemoteJets.Instance.LocalHealth(id) >= 0f && hits < 1000)
            {
                Dogfight.Instance.RegisterHit(id);
                hits++;
            }
            return hits;
        }

        // Keeps the jet 60 m behind the target, firing, until there is no target left.
        private static bool Chase(JetFlight jet, Func<Transform> target, float seconds)
        {
            return Engine.RunUntil(() =>
            {
                Transform at = target();
                // No target left ends the chase with true.
                if (at == null) return true;
                // Posed again every frame 60 m behind the target along its forward and facing the
                // same way at 40 m/s, so the guns keep pointing at it.
                jet.TestPose(at.position - at.forward * 60f, at.rotation, 40f);
                jet.TestFire = true;
                return false;
            }, seconds);
        }

        // The other jets' tracers in flight.
        private static int Tracers()
        {
            // The tracers' parent is found by name among every Transform; when there is none, the
            // count is 0.
            Transform root = UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == "JetCheat remote tracers");
            int count = 0;
            // Only active children count, so tracers that finished but remain under the parent are
            // left out.
            if (root != null) foreach (Transform tracer in root) if (tracer.gameObject.activeSelf) count++;
            return count;
        }
    }
}

// The co-op issue's jobs: other players' jets, hits and shoot-downs, the walkie-talkie and trees over the network.
// The test process is the host, booted with no socket (GameBoot.Port = 0). Rather than hand bytes straight to the
// CustomMessagingManager (which would skip the sender ids and leave nothing to read back), each test re-hosts the same
// NetworkManager on a free loopback port and joins it with bare TCP clients speaking the stand-in's wire format and
// the mod's own message layouts: the far side goes through Net's real handlers, relays and sender checks, and what
// the host sends out is read off the sockets. Then it hosts with no socket again. DrawTexture and PlayOneShot leave
// no trace the tests may read, so Harmony records what the mod passes them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace JetCheatMod.Tests
{
    public class CoopTests
    {
        private static readonly List<(Rect rect, Color color)> Textures = new List<(Rect rect, Color color)>();
        private static readonly List<AudioClip> Shots = new List<AudioClip>();

        static CoopTests()
        {
            var harmony = new Harmony("JetCheat.Tests.Coop");
            harmony.Patch(AccessTools.Method(typeof(GUI), nameof(GUI.DrawTexture)),
                prefix: new HarmonyMethod(typeof(CoopTests), nameof(OnDrawTexture)));
            harmony.Patch(AccessTools.Method(typeof(AudioSource), nameof(AudioSource.PlayOneShot)),
                prefix: new HarmonyMethod(typeof(CoopTests), nameof(OnPlayOneShot)));
        }

        private static void OnDrawTexture(Rect position) => Textures.Add((position, GUI.color));

        private static void OnPlayOneShot(AudioClip clip) => Shots.Add(clip);

        [Fact]
        public void JetStatesGoBothWaysAndTheJetGoesAfterGoodbyes()
        {
            using var far = Far.Join(1);
            Fly();
            // The host's own jet reaches the client 15 times a second; once it is gone, five goodbyes follow.
            Thread.Sleep(50);
            far[0].Received.Clear();
            Engine.Wait(2f);
            var states = far[0].Take("JetCheat.State", 1).Select(State).ToList();
            Assert.InRange(states.Count, 29, 31);
            Assert.All(states, s => Assert.Equal(0ul, s.Client));
            Assert.True(Vector3.Distance(states.Last().Position, JetFlight.Instance.JetTransform.position) < 10f);
            JetFlight.Instance.TestReset();
            Engine.Wait(1f);
            Assert.Equal(5, far[0].Take("JetCheat.State", 5).Count(data => !State(data).Flying));

            // The client's jet: its pose is followed, parked shows parked, the goodbyes take it away.
            int from = Game.Log.Length;
            var rotation = Quaternion.Euler(0f, 90f, 0f);
            far[0].Send("JetCheat.State", State(1, 1, new Vector3(300f, 120f, 0f), rotation));
            Assert.True(Until(() => Game.Log.IndexOf("Player 1 is flying a jet.", from) >= 0));
            Assert.True(RemoteJets.Instance.IsPiloting(1));
            for (int i = 1; i <= 15; i++)
            {
                far[0].Send("JetCheat.State", State(1, 1, new Vector3(300f + 4f * i, 120f, 0f), rotation));
                Until(() => false, 4);
            }
            Engine.Wait(0.5f);
            Assert.True(Vector3.Distance(Jet(1).position, new Vector3(360f, 120f, 0f)) < 1f);
            Assert.True(Quaternion.Angle(Jet(1).rotation, rotation) < 1f);
            far[0].Send("JetCheat.State", State(1, 1 | 8, new Vector3(360f, 0.5f, 0f), rotation));
            Assert.True(Until(() => !RemoteJets.Instance.IsPiloting(1)));
            Assert.Contains(1ul, RemoteJets.Instance.Flying());
            for (int i = 0; i < 5; i++) far[0].Send("JetCheat.State", State(1, 0, Vector3.zero, Quaternion.identity));
            Assert.True(Until(() => Game.Log.IndexOf("Player 1 left their jet.", from) >= 0));
            Assert.DoesNotContain(1ul, RemoteJets.Instance.Flying());
        }

        [Fact]
        public void LabelAndLeadMarkerAreDrawnOverTheOthersJet()
        {
            using var far = Far.Join(1);
            Fly();
            JetFlight.Instance.TestSetView(true);
            Vector3 at = JetFlight.Instance.JetTransform.position + new Vector3(0f, 0f, 400f);
            // Two states 0.1 s apart: the jet is seen moving to the right.
            far[0].Send("JetCheat.State", State(1, 1, at, Quaternion.identity));
            Until(() => RemoteJets.Instance.IsPiloting(1));
            Engine.Wait(0.1f);
            at += new Vector3(10f, 0f, 0f);
            far[0].Send("JetCheat.State", State(1, 1, at, Quaternion.identity));
            Until(() => false, 3);
            Engine.Wait(0.5f);
            Textures.Clear();
            Engine.Frame();
            Assert.True(Game.Shows("Player #1  "));
            // Five strokes of the lead marker, its centre ahead of the jet along its way.
            Vector3 jet = Game.Player.gameplayCamera.WorldToViewportPoint(Jet(1).position);
            var marks = Textures.Where(t => Mathf.Abs(t.color.g - 0.85f) < 0.01f && Mathf.Abs(t.color.b - 0.3f) < 0.01f).ToList();
            Assert.Equal(5, marks.Count);
            Assert.InRange(marks[4].rect.center.x - jet.x * Screen.width, 5f, 400f);
            Assert.InRange(marks[4].rect.center.y - (1f - jet.y) * Screen.height, -20f, 20f);
            Plugin.LeadMarker.Value = false;
            Textures.Clear();
            Engine.Frame();
            Plugin.LeadMarker.Value = true;
            Assert.True(Game.Shows("Player #1  "));
            Assert.DoesNotContain(Textures, t => Mathf.Abs(t.color.g - 0.85f) < 0.01f && Mathf.Abs(t.color.b - 0.3f) < 0.01f);
        }

        [Fact]
        public void HitsWearDownTheVictimAndBothFeedsSayWhoDownedWhom()
        {
            using var far = Far.Join(2);
            Fly();
            // The host fires at client 1's jet: the hits go out to it, and client 2 hears client 1's report.
            Vector3 ahead = JetFlight.Instance.JetTransform.position + JetFlight.Instance.JetTransform.forward * 80f;
            far[0].Send("JetCheat.State", State(1, 1, ahead, JetFlight.Instance.JetTransform.rotation));
            Until(() => RemoteJets.Instance.IsPiloting(1));
            int landed = Dogfight.Instance.HitsLanded;
            JetFlight.Instance.TestFire = true;
            Engine.Wait(0.5f);
            JetFlight.Instance.TestFire = false;
            Until(() => false, 30);
            var hits = far[0].Take("JetCheat.Hit", 2).Select(Hit).ToList();
            Assert.True(Dogfight.Instance.HitsLanded > landed);
            Assert.All(hits, h => Assert.Equal((1ul, 0ul), (h.Item1, h.Item2)));
            Assert.Equal(Dogfight.Instance.HitsLanded - landed, hits.Sum(h => h.Item3));
            far[0].Send("JetCheat.Down", Pair(1, 0));
            Assert.True(Until(() => Dogfight.Instance.LastFeed == "YOU SHOT DOWN PLAYER #1"));
            Assert.Equal((1ul, 0ul), Pair(far[1].Take("JetCheat.Down", 1).Single()));

            // Client 1 fires at the host: each hit takes 1/JetHitsToShootDown, the last one shoots it down.
            int full = Plugin.JetHitsToShootDown.Value;
            far[0].Send("JetCheat.Hit", HitBytes(0, 1, full / 2));
            Assert.True(Until(() => JetFlight.Instance.Health < 0.9f));
            Assert.Equal(1f - (full / 2) / (float)full, JetFlight.Instance.Health, 3);
            int from = Game.Log.Length;
            far[0].Send("JetCheat.Hit", HitBytes(0, 1, full));
            Assert.True(Until(() => Game.Log.IndexOf("Jet shot down.", from) >= 0));
            Assert.True(JetFlight.Parachuting);
            Assert.Equal("PLAYER #1 SHOT YOU DOWN", Dogfight.Instance.LastFeed);
            Assert.Equal((0ul, 1ul), Pair(far[0].Take("JetCheat.Down", 1).Single()));
            Assert.Equal((0ul, 1ul), Pair(far[1].Take("JetCheat.Down", 1).Single()));
        }

        [Fact]
        public void HitsBetweenClientsAreRelayedAndSpoofsAreDropped()
        {
            using var far = Far.Join(2);
            Fly();
            // A hit, a shoot-down or a talk that names anyone but its sender's connection goes no further.
            far[0].Send("JetCheat.Hit", HitBytes(0, 2, Plugin.JetHitsToShootDown.Value));
            far[0].Send("JetCheat.Hit", HitBytes(2, 0, 5));
            far[0].Send("JetCheat.Down", Pair(2, 1));
            far[0].Send("JetCheat.Talk", Talk(2, true));
            // Then the real ones: relayed to the victim with the shooter who fired, the report to everyone.
            far[0].Send("JetCheat.Hit", HitBytes(2, 1, 3));
            Assert.Equal((2ul, 1ul, 3), Hit(far[1].Take("JetCheat.Hit", 1).Single()));
            far[1].Send("JetCheat.Down", Pair(2, 1));
            Assert.Equal((2ul, 1ul), Pair(far[0].Take("JetCheat.Down", 1).Single()));
            Assert.True(Until(() => Dogfight.Instance.LastFeed == "PLAYER #1 SHOT DOWN PLAYER #2"));
            Assert.Equal(1f, JetFlight.Instance.Health);
            Assert.DoesNotContain(far[1].Received, m => m.Name != "JetCheat.State" && m.Name != "JetCheat.Hit");
            Assert.False(Player(2).speakingToWalkieTalkie);
        }

        [Fact]
        public void WalkieTalkieMarksTheTalkerAndClicksForAWalkieHolder()
        {
            using var far = Far.Join(2);
            Fly();
            // Client 1 talks: the host marks it speaking, clicks (it holds the radio while flying) and tells client 2.
            Shots.Clear();
            far[0].Send("JetCheat.Talk", Talk(1, true));
            Assert.True(Until(() => Player(1).speakingToWalkieTalkie));
            Assert.True(Game.Player.holdingWalkieTalkie);
            Assert.Contains(Shots, clip => clip.name == "WalkieTalkieOn");
            Assert.Equal(Talk(1, true), far[1].Take("JetCheat.Talk", 1).Single());
            far[0].Send("JetCheat.Talk", Talk(1, false));
            Assert.True(Until(() => !Player(1).speakingToWalkieTalkie));

            // The host holding F while flying is heard by the clients.
            int from = Game.Log.Length;
            Keyboard.current.Set(Key.F, true);
            Engine.Frames(2);
            Assert.True(Game.Log.IndexOf("Walkie-talkie: talking.", from) >= 0);
            Assert.Equal(Talk(0, true), far[0].Take("JetCheat.Talk", 1).Single());
            Keyboard.current.Set(Key.F, false);
            Engine.Frames(2);
            Assert.Equal(Talk(0, false), far[1].Take("JetCheat.Talk", 3).Last());

            // On foot without a walkie-talkie nobody's click is heard.
            JetFlight.Instance.TestReset();
            Engine.Frames(2);
            Shots.Clear();
            far[0].Send("JetCheat.Talk", Talk(1, true));
            Assert.True(Until(() => Player(1).speakingToWalkieTalkie));
            Assert.DoesNotContain(Shots, clip => clip.name == "WalkieTalkieOn");
            far[0].Send("JetCheat.Talk", Talk(1, false));
            Until(() => !Player(1).speakingToWalkieTalkie);
        }

        [Fact]
        public void TreesBrokenOnOneSideFallOnTheOthers()
        {
            using var far = Far.Join(2);
            Fly();
            GameObject mine = Tree(new Vector3(600f, 0f, 600f)), theirs = Tree(new Vector3(-600f, 0f, 600f));
            // The host's bullets break a tree: it falls here and the clients are told where.
            Vector3 hit = mine.transform.position + Vector3.up;
            JetFlight.Instance.TestBlast(hit);
            Engine.Frame();
            Assert.True(mine == null);
            var told = new BinaryReader(new MemoryStream(far[0].Take("JetCheat.Trees", 1).Single()));
            Assert.Equal(hit, new Vector3(told.ReadSingle(), told.ReadSingle(), told.ReadSingle()));
            // A client's broken tree falls on the host and is relayed to the other client.
            var bytes = Trees(theirs.transform.position + Vector3.up, 3f);
            far[0].Send("JetCheat.Trees", bytes);
            Assert.True(Until(() => theirs == null));
            Assert.Equal(bytes, far[1].Take("JetCheat.Trees", 2).Last());
        }

        [Fact]
        public void ShortOrMalformedMessagesAreDroppedOrWarnedAndPlayGoesOn()
        {
            using var far = Far.Join(1);
            int from = Game.Log.Length;
            byte[] state = State(1, 1, new Vector3(0f, 100f, 300f), Quaternion.identity);
            far[0].Send("JetCheat.State", state.Take(5).ToArray());
            far[0].Send("JetCheat.Talk", new byte[] { 1 });
            far[0].Send("JetCheat.Hit", new byte[] { 1, 2, 3 });
            far[0].Send("JetCheat.Trees", new byte[] { 0, 0 });
            far[0].Send("JetCheat.Down", new byte[] { 5 });
            Assert.True(Until(() => Game.Log.IndexOf("Bad shot-down message: ", from) >= 0));
            string log = Game.Log.Substring(from);
            Assert.Contains("Bad hit message: ", log);
            Assert.Contains("Bad trees message: ", log);
            Assert.DoesNotContain(1ul, RemoteJets.Instance.Flying());
            // A state cut before its health byte is still a jet, at full health.
            far[0].Send("JetCheat.State", state.Take(37).ToArray());
            Assert.True(Until(() => RemoteJets.Instance.IsPiloting(1)));
            Assert.Equal(1f, RemoteJets.Instance.LocalHealth(1));
            Assert.DoesNotContain("[Error", Game.Log.Substring(from));
        }

        // ---- helpers ----

        /// <summary>Takes off, then holds the jet level 150 m up, facing +z at 60 m/s.</summary>
        private static void Fly()
        {
            Assert.True(Game.Landed);
            JetFlight jet = JetFlight.Instance;
            Assert.Null(jet.Toggle());
            Assert.True(Engine.RunUntil(() => !jet.Launching, 10f));
            jet.TestControl = true;
            jet.TestTurn = Vector2.zero;
            jet.TestRoll = 0f;
            jet.TestPose(new Vector3(0f, 150f, 0f), Quaternion.identity, 60f);
            Engine.Frames(2);
        }

        /// <summary>Frames until done, with a little wall time each so the sockets keep up.</summary>
        private static bool Until(Func<bool> done, int frames = 300)
        {
            for (int i = 0; i < frames; i++)
            {
                if (done()) return true;
                Thread.Sleep(2);
                Engine.Frame();
            }
            return done();
        }

        private static GameNetcodeStuff.PlayerControllerB Player(ulong client) =>
            StartOfRound.Instance.allPlayerScripts.First(p => p.isPlayerControlled && p.actualClientId == client);

        /// <summary>The other jet's model: the one at the contact RemoteJets gives for the client.</summary>
        private static Transform Jet(ulong client)
        {
            var contacts = new List<RemoteJets.Contact>();
            RemoteJets.Instance.Contacts(contacts);
            Vector3 at = contacts.Single(c => c.Label == "Player #" + client).Position;
            return UnityEngine.Object.FindObjectsOfType<Transform>().Single(t => t.name == "CheatJet" && t.position == at);
        }

        private static GameObject Tree(Vector3 at)
        {
            var tree = new GameObject("test tree") { layer = JetCheatMod.Trees.Layer };
            tree.transform.position = at;
            tree.AddComponent<CapsuleCollider>().height = 10f;
            return tree;
        }

        // The mod's message layouts (Net.cs): state 38 bytes, hit 18, shot-down 16, talk 9, trees 16.
        private static byte[] State(ulong client, byte flags, Vector3 p, Quaternion r)
        {
            return Bytes(w =>
            {
                w.Write(client); w.Write(flags);
                w.Write(p.x); w.Write(p.y); w.Write(p.z);
                w.Write(r.x); w.Write(r.y); w.Write(r.z); w.Write(r.w);
                w.Write((byte)255);
            });
        }

        private static Net.JetState State(byte[] data)
        {
            var r = new BinaryReader(new MemoryStream(data));
            var state = new Net.JetState { Client = r.ReadUInt64(), Flying = (r.ReadByte() & 1) != 0 };
            state.Position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            return state;
        }

        private static byte[] HitBytes(ulong victim, ulong shooter, int hits) => Bytes(w => { w.Write(victim); w.Write(shooter); w.Write((ushort)hits); });

        private static (ulong, ulong, int) Hit(byte[] data) => (BitConverter.ToUInt64(data, 0), BitConverter.ToUInt64(data, 8), BitConverter.ToUInt16(data, 16));

        private static byte[] Pair(ulong victim, ulong killer) => Bytes(w => { w.Write(victim); w.Write(killer); });

        private static (ulong, ulong) Pair(byte[] data) => (BitConverter.ToUInt64(data, 0), BitConverter.ToUInt64(data, 8));

        private static byte[] Talk(ulong client, bool on) => Bytes(w => { w.Write(client); w.Write((byte)(on ? 1 : 0)); });

        private static byte[] Trees(Vector3 p, float radius) => Bytes(w => { w.Write(p.x); w.Write(p.y); w.Write(p.z); w.Write(radius); });

        private static byte[] Bytes(Action<BinaryWriter> write)
        {
            var stream = new MemoryStream();
            write(new BinaryWriter(stream));
            return stream.ToArray();
        }

        /// <summary>The far side: the host re-hosted on a free port and bare clients joined to it.</summary>
        private sealed class Far : List<Client>, IDisposable
        {
            internal static Far Join(int count)
            {
                Game.Reset();
                NetworkManager network = NetworkManager.Singleton;
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                network.Shutdown();
                Assert.True(network.StartHost(port));
                Engine.Frames(2);
                var far = new Far();
                for (int i = 0; i < count; i++)
                {
                    far.Add(new Client(port));
                    ulong id = (ulong)i + 1;
                    Assert.True(Until(() => StartOfRound.Instance.allPlayerScripts.Any(p => p.isPlayerControlled && p.actualClientId == id)));
                }
                return far;
            }

            public void Dispose()
            {
                foreach (Client client in this) client.Close();
                NetworkManager.Singleton.Shutdown();
                NetworkManager.Singleton.StartHost(0);
                for (int i = 1; i <= Count; i++) RemoteJets.Instance.RemoveLocal((ulong)i);
                Game.Reset();
            }
        }

        /// <summary>A bare client on the stand-in's wire format; the messages it hears are kept in order.</summary>
        private sealed class Client
        {
            internal readonly ConcurrentQueue<(string Name, byte[] Data)> Received = new ConcurrentQueue<(string Name, byte[] Data)>();
            private readonly TcpClient socket;
            private readonly BinaryWriter writer;

            internal Client(int port)
            {
                socket = new TcpClient { NoDelay = true };
                socket.Connect(IPAddress.Loopback, port);
                var reader = new BinaryReader(socket.GetStream());
                reader.ReadInt32();
                Assert.Equal(1, reader.ReadByte());
                reader.ReadUInt64();
                writer = new BinaryWriter(socket.GetStream());
                new Thread(() => Read(reader)) { IsBackground = true }.Start();
            }

            private void Read(BinaryReader reader)
            {
                try
                {
                    while (true)
                    {
                        byte[] frame = reader.ReadBytes(reader.ReadInt32());
                        var body = new BinaryReader(new MemoryStream(frame));
                        if (body.ReadByte() != 3) continue;
                        string name = body.ReadString();
                        Received.Enqueue((name, body.ReadBytes(frame.Length - (int)body.BaseStream.Position)));
                    }
                }
                catch (Exception)
                {
                }
            }

            internal void Send(string name, byte[] payload)
            {
                var frame = Bytes(w => { w.Write((byte)3); w.Write(name); w.Write(payload); });
                writer.Write(frame.Length);
                writer.Write(frame);
                writer.Flush();
            }

            /// <summary>Runs frames until this many messages of the name came (or time is up) and hands them over.</summary>
            internal List<byte[]> Take(string name, int count)
            {
                Until(() => Received.Count(m => m.Name == name) >= count);
                Thread.Sleep(50);
                var all = new List<(string Name, byte[] Data)>();
                while (Received.TryDequeue(out var message)) all.Add(message);
                foreach (var other in all.Where(m => m.Name != name)) Received.Enqueue(other);
                return all.Where(m => m.Name == name).Select(m => m.Data).ToList();
            }

            internal void Close() => socket.Close();
        }
    }
}

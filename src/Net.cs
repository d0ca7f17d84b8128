/*
 * Carries jet multiplayer traffic over Netcode named messages, with the host relaying for every
 * client. Update registers the six handlers whenever the CustomMessagingManager instance changes.
 * It then packs the local jet into a JetState at a fixed rate and sends it, from a host to
 * everyone else and from a client to client id 0. Each On handler decodes its bytes and lets the
 * host relay them to the other clients, after a sender check where one exists. It then hands the
 * result to RemoteJets, Dogfight, Walkie, Trees or Jump. The public Send methods feed these same
 * paths from gameplay code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Netcode;
using UnityEngine;

namespace JetCheatMod
{
    internal sealed class Net : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake, so the most recently awakened component is the one other code reaches.
        /// </summary>
        internal static Net Instance;
        /// <summary>
        /// The manager the handlers were registered on. It is reset to null while disconnected, so
        /// the next session registers again even if it reuses the same object.
        /// </summary>
        private CustomMessagingManager registered;
        /// <summary>
        /// Seconds until the next state send. It counts down in unscaled time, so a changed
        /// timeScale does not change the send rate.
        /// </summary>
        private float sendTimer;
        /// <summary>
        /// Sends left after the jet is gone. Refilled to 5 while a jet is flying or parked, so five
        /// states with Flying false still go out afterwards, which matters on an unreliable channel
        /// where one may be lost.
        /// </summary>
        private int goodbyes;
        private const string StateMessage = "JetCheat.State";
        private const string JumpMessage = "JetCheat.Jump";
        /// <summary>
        /// 15 state sends per second, about 66.7 ms apart.
        /// </summary>
        private const float SendInterval = 1f / 15f;
        private const string HitMessage = "JetCheat.Hit";
        private const string DownMessage = "JetCheat.Down";
        private const string TalkMessage = "JetCheat.Talk";
        private const string TreeMessage = "JetCheat.Trees";
        /// <summary>
        /// Kinds carried in the first byte of a jump message. OnJump treats any value other than
        /// JumpStart or JumpEnd like JumpCancel.
        /// </summary>
        internal const byte JumpStart = 1;
        internal const byte JumpEnd = 2;
        internal const byte JumpCancel = 3;
        /// <summary>
        /// One jet snapshot as carried by the state message. Pack writes it as 8 + 1 + 12 + 16 + 1
        /// = 38 bytes.
        /// </summary>
        internal struct JetState
        {
            public ulong Client;
            public bool Flying;
            public bool Boost;
            public bool Firing;
            public bool Parked;
            public Vector3 Position;
            public Quaternion Rotation;
            /// <summary>
            /// Health scaled to 0..255. Unpack assumes 255 when a message stops before this byte.
            /// </summary>
            public byte Health;
        }

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Every Send method checks this, or IsHost, which includes it, before touching the
        /// messaging manager.
        /// </summary>
        internal static bool Connected
        {
            get
            {
                NetworkManager network = NetworkManager.Singleton;
                return network != null && network.IsListening && network.CustomMessagingManager != null;
            }
        }

        internal static bool IsHost { get { return Connected && NetworkManager.Singleton.IsServer; } }
        /// <summary>
        /// Returns 0 when disconnected, which is also the id these methods use to address the host.
        /// </summary>
        internal static ulong LocalId { get { return Connected ? NetworkManager.Singleton.LocalClientId : 0ul; } }

        private void Update()
        {
            // Dropping the reference makes the first connected frame register the handlers again.
            if (!Connected)
            {
                registered = null;
                return;
            }

            NetworkManager network = NetworkManager.Singleton;
            if (registered != network.CustomMessagingManager)
            {
                // A new session: the old handlers died with the old network.
                registered = network.CustomMessagingManager;
                registered.RegisterNamedMessageHandler(StateMessage, OnState);
                registered.RegisterNamedMessageHandler(JumpMessage, OnJump);
                registered.RegisterNamedMessageHandler(HitMessage, OnHit);
                registered.RegisterNamedMessageHandler(DownMessage, OnDown);
                registered.RegisterNamedMessageHandler(TreeMessage, OnTrees);
                registered.RegisterNamedMessageHandler(TalkMessage, OnTalk);
                string role = network.IsServer ? "host" : "client";
                Plugin.Log.LogInfo("JetCheat network messages ready (" + role + ").");
            }

            // Adding the interval rather than resetting the timer keeps the average at 15 sends
            // per second on uneven frames. After a long frame the timer stays negative, so a send
            // happens each frame until it catches up.
            sendTimer -= Time.unscaledDeltaTime;
            if (sendTimer > 0f)
            {
                return;
            }
            sendTimer += SendInterval;

            JetFlight flight = JetFlight.Instance;
            bool flying = flight != null && JetFlight.Flying && flight.JetTransform != null;
            // A parked jet is sent too, so the others still see it standing.
            Transform parked = flight != null && !flying ? flight.ParkedTransform : null;
            // While a jet exists the countdown is refilled. Afterwards five more states go out
            // with Flying false, then sending stops until a jet appears again.
            if (flying || parked != null)
            {
                goodbyes = 5;
            }
            else if (goodbyes > 0)
            {
                goodbyes--;
            }
            else
            {
                return;
            }

            JetState state = new JetState();
            state.Client = network.LocalClientId;
            // A parked jet also sets Flying, with Parked telling the two apart. Boost, Firing and
            // Health stay 0 for it.
            state.Flying = flying || parked != null;
            state.Parked = parked != null;
            if (flying)
            {
                state.Boost = flight.Boosting;
                state.Firing = flight.Firing;
                state.Position = flight.JetTransform.position;
                state.Rotation = flight.JetTransform.rotation;
                // Clamps health to 0..1 and scales it, for example 0.5 gives RoundToInt(127.5) =
                // 128.
                state.Health = (byte)Mathf.RoundToInt(Mathf.Clamp01(flight.Health) * 255f);
            }
            else if (parked != null)
            {
                state.Position = parked.position;
                state.Rotation = parked.rotation;
            }

            byte[] data = Pack(state);
            // A client can only reach the host, id 0, and the host forwards its state in OnState.
            if (network.IsServer)
            {
                SendToOthers(StateMessage, data, network.LocalClientId, NetworkDelivery.UnreliableSequenced);
            }
            else
            {
                Send(StateMessage, data, 0ul, NetworkDelivery.UnreliableSequenced);
            }
        }

        private void OnState(ulong sender, FastBufferReader reader)
        {
            // A buffer too short to decode makes Unpack throw, and such a message is dropped
            // without a log.
            byte[] data = Read(reader);
            JetState state;
            try
            {
                state = Unpack(data);
            }
            catch (Exception)
            {
                return;
            }

            NetworkManager network = NetworkManager.Singleton;
            if (network.IsServer)
            {
                // The host is the star: everyone's ship is relayed to everyone
                // else, so no client has to connect to another client.
                SendToOthers(StateMessage, data, sender, NetworkDelivery.UnreliableSequenced);
            }

            // Uses the Client field inside the payload, not sender. On a copy relayed by the host,
            // sender is 0 but Client still names the jet's owner, and the local player's own jet
            // is skipped.
            if (state.Client != network.LocalClientId && RemoteJets.Instance != null)
            {
                RemoteJets.Instance.Apply(state);
            }
        }

        private static byte[] Pack(JetState state)
        {
            // Capacity 48 covers the 38 bytes with no regrowth.
            MemoryStream stream = new MemoryStream(48);
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(state.Client);
            // Packs the four flags into one byte, for example flying and firing gives 1 | 4 = 5.
            writer.Write((byte)((state.Flying ? 1 : 0) | (state.Boost ? 2 : 0) | (state.Firing ? 4 : 0) | (state.Parked ? 8 : 0)));
            writer.Write(state.Position.x); writer.Write(state.Position.y); writer.Write(state.Position.z);
            writer.Write(state.Rotation.x); writer.Write(state.Rotation.y); writer.Write(state.Rotation.z); writer.Write(state.Rotation.w);
            writer.Write(state.Health);
            return stream.ToArray();
        }

        private static JetState Unpack(byte[] data)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(data));
            JetState state = new JetState();
            state.Client = reader.ReadUInt64();
            byte flags = reader.ReadByte();
            state.Flying = (flags & 1) != 0;
            state.Boost = (flags & 2) != 0;
            state.Firing = (flags & 4) != 0;
            state.Parked = (flags & 8) != 0;
            state.Position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            state.Rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            // A 37-byte message without the health byte reads as full health, 255.
            state.Health = reader.BaseStream.Position < reader.BaseStream.Length ? reader.ReadByte() : (byte)255;
            return state;
        }

        // A hit is handled by whoever owns the struck ship: tell them who
        // fired and how many bullets hit. A client hands it to the host,
        // which relays it.
        internal void SendHit(ulong victim, int hits)
        {
            if (!Connected)
            {
                return;
            }
            NetworkManager network = NetworkManager.Singleton;
            // Payload is victim, shooter and hit count, with the local player as shooter.
            byte[] data = PackHit(victim, network.LocalClientId, hits);
            if (network.IsServer)
            {
                if (victim == network.LocalClientId)
                {
                    // The local player's own ship was hit: handle it directly.
                    Dogfight.Instance.OnHit(network.LocalClientId, hits);
                }
                else
                {
                    Send(HitMessage, data, victim, NetworkDelivery.Reliable);
                }
            }
            else
            {
                // The host relays it to whoever owns the victim ship.
                Send(HitMessage, data, 0ul, NetworkDelivery.Reliable);
            }
        }

        /// <summary>
        /// On the host, a message whose stated shooter is not its sender is dropped. The host then
        /// applies the hit itself or forwards it to the victim. A client applies a hit only when it
        /// is the victim.
        /// </summary>
        private void OnHit(ulong sender, FastBufferReader reader)
        {
            try
            {
                BinaryReader r = new BinaryReader(new MemoryStream(Read(reader)));
                ulong victim = r.ReadUInt64();
                ulong shooter = r.ReadUInt64();
                // Hit count travels as an unsigned 16-bit value, so PackHit clamps it to 0..65535
                // first, for example 70000 becomes 65535.
                int hits = r.ReadUInt16();
                NetworkManager network = NetworkManager.Singleton;
                if (network.IsServer && shooter != sender)
                {
                    return;
                }
                if (victim == network.LocalClientId)
                {
                    Dogfight.Instance.OnHit(shooter, hits);
                }
                else if (network.IsServer)
                {
                    // Repacks the decoded values, which yields the same 18 bytes the shooter sent.
                    Send(HitMessage, PackHit(victim, shooter, hits), victim, NetworkDelivery.Reliable);
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Bad hit message: " + exception.Message);
            }
        }

        private static byte[] PackHit(ulong victim, ulong shooter, int hits)
        {
            // Payload is 8 + 8 + 2 = 18 bytes.
            MemoryStream s = new MemoryStream(20);
            BinaryWriter w = new BinaryWriter(s);
            w.Write(victim);
            w.Write(shooter);
            w.Write((ushort)Mathf.Clamp(hits, 0, 65535));
            return s.ToArray();
        }

        // Everyone has to hear a radio that only one of the players owns.
        internal void SendTalk(ulong client, bool on)
        {
            if (!Connected)
            {
                return;
            }
            NetworkManager network = NetworkManager.Singleton;
            // Nine bytes: the client id as written by BitConverter, then 1 for on or 0 for off.
            // OnTalk reads them back with BitConverter in the same layout.
            byte[] data = new byte[9];
            BitConverter.GetBytes(client).CopyTo(data, 0);
            data[8] = (byte)(on ? 1 : 0);
            if (network.IsServer)
            {
                SendToOthers(TalkMessage, data, network.LocalClientId, NetworkDelivery.Reliable);
            }
            else
            {
                Send(TalkMessage, data, 0ul, NetworkDelivery.Reliable);
            }
        }

        private void OnTalk(ulong sender, FastBufferReader reader)
        {
            try
            {
                byte[] data = Read(reader);
                // Shorter payloads cannot hold the id and flag and are ignored.
                if (data.Length < 9)
                {
                    return;
                }
                ulong who = BitConverter.ToUInt64(data, 0);
                NetworkManager network = NetworkManager.Singleton;
                if (network.IsServer)
                {
                    // The host relays a talk state only from the client it names.
                    if (who != sender)
                    {
                        return;
                    }
                    SendToOthers(TalkMessage, data, sender, NetworkDelivery.Reliable);
                }
                if (Walkie.Instance != null)
                {
                    // Runs on the host after relaying and on each client that receives the relayed
                    // copy.
                    Walkie.Instance.OnTalk(who, data[8] != 0);
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Bad talk message: " + exception.Message);
            }
        }

        // Broken trees are relayed through the host, so every other player
        // breaks the same ones.
        internal void SendTrees(Vector3 point, float radius)
        {
            if (!Connected)
            {
                return;
            }
            NetworkManager network = NetworkManager.Singleton;
            // Payload is four floats: point x, y, z and radius, 16 bytes.
            MemoryStream s = new MemoryStream(16);
            BinaryWriter w = new BinaryWriter(s);
            w.Write(point.x); w.Write(point.y); w.Write(point.z); w.Write(radius);
            byte[] data = s.ToArray();
            if (network.IsServer)
            {
                SendToOthers(TreeMessage, data, network.LocalClientId, NetworkDelivery.Reliable);
            }
            else
            {
                Send(TreeMessage, data, 0ul, NetworkDelivery.Reliable);
            }
        }

        private void OnTrees(ulong sender, FastBufferReader reader)
        {
            try
            {
                byte[] data = Read(reader);
                BinaryReader r = new BinaryReader(new MemoryStream(data));
                Vector3 point = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                // The radius is clamped on receipt, so 100 becomes 20. The host relays the
                // original bytes, and each receiver clamps again.
                float radius = Mathf.Clamp(r.ReadSingle(), 0.5f, 20f);
                if (NetworkManager.Singleton.IsServer)
                {
                    // Every client except the sender gets the copy, then the host breaks the trees
                    // locally as well.
                    SendToOthers(TreeMessage, data, sender, NetworkDelivery.Reliable);
                }
                Trees.Break(point, radius);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Bad trees message: " + exception.Message);
            }
        }

        // Shot down: the victim reports who went down and who shot them, and
        // the host passes it on to everyone else.
        internal void SendDown(ulong victim, ulong killer)
        {
            if (!Connected)
            {
                return;
            }
            NetworkManager network = NetworkManager.Singleton;
            // Payload is victim then killer, 16 bytes.
            MemoryStream s = new MemoryStream(16);
            BinaryWriter w = new BinaryWriter(s);
            w.Write(victim);
            w.Write(killer);
            byte[] data = s.ToArray();
            if (network.IsServer)
            {
                SendToOthers(DownMessage, data, network.LocalClientId, NetworkDelivery.Reliable);
            }
            else
            {
                Send(DownMessage, data, 0ul, NetworkDelivery.Reliable);
            }
        }

        private void OnDown(ulong sender, FastBufferReader reader)
        {
            try
            {
                byte[] data = Read(reader);
                BinaryReader r = new BinaryReader(new MemoryStream(data));
                ulong victim = r.ReadUInt64();
                ulong killer = r.ReadUInt64();
                NetworkManager network = NetworkManager.Singleton;
                if (network.IsServer)
                {
                    // The host accepts a shot-down report only from the victim's own client.
                    if (victim != sender)
                    {
                        return;
                    }
                    SendToOthers(DownMessage, data, sender, NetworkDelivery.Reliable);
                }
                // Both the host and each client applies the report. The reporting client is left
                // out of the relay.
                Dogfight.Instance.OnDown(victim, killer);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Bad shot-down message: " + exception.Message);
            }
        }

        // Jump over the same named-message path the state uses. kind is
        // JumpStart/JumpEnd/JumpCancel; target and the slot map only matter
        // on JumpStart.
        internal void SendJump(byte kind, string target, Dictionary<ulong, int> slots)
        {
            // Only the host may start or end a jump. A client calling this sends nothing.
            if (!IsHost)
            {
                return;
            }
            // Layout is the kind byte, a length-prefixed string, an int32 count, then count pairs
            // of ulong client and int32 slot.
            MemoryStream s = new MemoryStream();
            BinaryWriter w = new BinaryWriter(s);
            w.Write(kind);
            w.Write(target ?? "");
            w.Write(slots == null ? 0 : slots.Count);
            if (slots != null)
            {
                foreach (KeyValuePair<ulong, int> entry in slots)
                {
                    w.Write(entry.Key);
                    w.Write(entry.Value);
                }
            }
            // Broadcasts to the other clients only: the host already knows
            // its own jump.
            SendToOthers(JumpMessage, s.ToArray(), NetworkManager.Singleton.LocalClientId, NetworkDelivery.ReliableSequenced);
        }

        private void OnJump(ulong sender, FastBufferReader reader)
        {
            // sender 0 is the host: a client only follows the host's jump.
            NetworkManager network = NetworkManager.Singleton;
            // Ignored on the host, from anyone but the host, or when there is no Jump to drive.
            if (network.IsServer || sender != 0ul || Jump.Instance == null)
            {
                return;
            }
            try
            {
                BinaryReader r = new BinaryReader(new MemoryStream(Read(reader)));
                byte kind = r.ReadByte();
                string target = r.ReadString();
                int count = r.ReadInt32();
                // Stays 0 when the local client is not in the slot map.
                int homeSlot = 0;
                for (int i = 0; i < count; i++)
                {
                    ulong client = r.ReadUInt64();
                    int slot = r.ReadInt32();
                    // Every pair is read so the stream stays aligned, but only this client's slot
                    // is kept.
                    if (client == network.LocalClientId)
                    {
                        homeSlot = slot;
                    }
                }
                if (kind == JumpStart)
                {
                    Jump.Instance.OnStart(target, homeSlot);
                }
                else if (kind == JumpEnd)
                {
                    Jump.Instance.OnEnd();
                }
                else
                {
                    Jump.Instance.OnCancel();
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Bad jump message: " + exception.Message);
            }
        }

        private static byte[] Read(FastBufferReader reader)
        {
            // Copies everything from the reader's current position to its end.
            byte[] bytes = new byte[reader.Length - reader.Position];
            reader.ReadBytesSafe(ref bytes, bytes.Length);
            return bytes;
        }

        private static void Send(string name, byte[] data, ulong target, NetworkDelivery delivery)
        {
            try
            {
                // The writer is sized with 16 bytes to spare beyond the payload. The using block
                // disposes it after the send.
                using (FastBufferWriter writer = new FastBufferWriter(data.Length + 16, Unity.Collections.Allocator.Temp))
                {
                    writer.WriteBytesSafe(data);
                    NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(name, target, writer, delivery);
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Sending " + name + " failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Reads ConnectedClientsIds, and every caller reaches it only on the host. The sender
        /// named by except and the host itself are skipped, so no message echoes back.
        /// </summary>
        private static void SendToOthers(string name, byte[] data, ulong except, NetworkDelivery delivery)
        {
            NetworkManager network = NetworkManager.Singleton;
            List<ulong> targets = new List<ulong>();
            foreach (ulong client in network.ConnectedClientsIds)
            {
                if (client != except && client != network.LocalClientId)
                {
                    targets.Add(client);
                }
            }
            // Nothing goes out when no other client remains, for example a host alone or with only
            // the original sender connected.
            if (targets.Count == 0)
            {
                return;
            }
            try
            {
                using (FastBufferWriter writer = new FastBufferWriter(data.Length + 16, Unity.Collections.Allocator.Temp))
                {
                    writer.WriteBytesSafe(data);
                    network.CustomMessagingManager.SendNamedMessage(name, targets, writer, delivery);
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Sending " + name + " failed: " + exception.Message);
            }
        }
    }
}

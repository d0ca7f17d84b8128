// Stand-in for Unity Netcode's NetworkManager (Netcode and its transport cannot be had here): hosts or joins
// a session over TCP on 127.0.0.1 and pumps received messages in its Update. Client ids: 0 for the host,
// then 1, 2, ... in order of joining, never reused within a session.
//
// Wire format, one frame per message on the TCP stream (BinaryWriter, little-endian):
//   int32 length of what follows | byte kind | body
//   kind 1 Welcome: ulong id        host -> a new client, its first frame: the id the host gave it
//   kind 2 Clients: int32 n, n ulong  host -> every client after each join or leave: ConnectedClientsIds
//   kind 3 Message: string name (7-bit length + UTF-8), then the payload to the end of the frame
// A client sends only to the host, which knows the sender by the connection (ids in frames are not
// trusted); a client hears every message as sender 0. The host relays nothing by itself.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode;

public class NetworkManager : MonoBehaviour
{
    private const byte Welcome = 1, Clients = 2, Message = 3, Joined = 100, Left = 101;
    private const int MaxFrame = 16 << 20;

    private sealed class Connection
    {
        public ulong Id;
        public TcpClient Socket;
        public NetworkStream Stream;
    }

    // What a socket thread saw, handled on the main thread in Update; From null means this manager itself.
    private sealed class Incoming
    {
        public int Session;
        public Connection From;
        public byte Kind;
        public string Name;
        public byte[] Data;
        public ulong[] Ids;
    }

    public static NetworkManager Singleton { get; private set; }

    public bool IsServer { get; private set; }
    public bool IsHost { get; private set; }
    public bool IsClient { get; private set; }
    public bool IsListening { get; private set; }
    public ulong LocalClientId { get; private set; }
    public IReadOnlyList<ulong> ConnectedClientsIds => clientIds;
    public CustomMessagingManager CustomMessagingManager { get; private set; }

    public event Action<ulong> OnClientConnectedCallback;
    public event Action<ulong> OnClientDisconnectCallback;

    // Replaced, never changed in place, so a caller may send while it walks the list.
    private IReadOnlyList<ulong> clientIds = new ulong[0];
    private readonly ConcurrentQueue<Incoming> inbox = new ConcurrentQueue<Incoming>();
    // Main thread only: the host's clients by id, or a client's one connection (id 0, the host).
    private readonly Dictionary<ulong, Connection> connections = new Dictionary<ulong, Connection>();
    // Every open socket of this session (also those accepted but not yet handled), to close them on Shutdown.
    private readonly List<Connection> open = new List<Connection>();
    private TcpListener listener;
    private int session;

    internal override void OnAdded()
    {
        if (Singleton == null)
        {
            Singleton = this;
        }
    }

    internal override void OnDestroyed()
    {
        Shutdown();
        if (ReferenceEquals(Singleton, this))
        {
            Singleton = null;
        }
    }

    public bool StartHost(int port)
    {
        if (IsListening)
        {
            return false;
        }
        TcpListener server = null;
        if (port != 0)
        {
            try
            {
                server = new TcpListener(IPAddress.Loopback, port);
                server.Start();
            }
            catch (SocketException)
            {
                return false;
            }
        }
        int current = Begin(true, 0);
        listener = server;
        clientIds = new ulong[] { 0 };
        if (server != null)
        {
            Run(() => AcceptLoop(server, current));
        }
        inbox.Enqueue(new Incoming { Session = current, Kind = Joined });
        return true;
    }

    public bool StartClient(int port)
    {
        if (IsListening)
        {
            return false;
        }
        TcpClient socket = new TcpClient();
        try
        {
            socket.NoDelay = true;
            socket.Connect(IPAddress.Loopback, port);
            socket.ReceiveTimeout = 5000;
            Connection host = new Connection { Id = 0, Socket = socket, Stream = socket.GetStream() };
            Incoming welcome = Parse(ReadFrame(host.Stream));
            if (welcome.Kind != Welcome)
            {
                throw new IOException("no welcome from the host");
            }
            socket.ReceiveTimeout = 0;
            int current = Begin(false, welcome.Ids[0]);
            clientIds = new ulong[] { 0, LocalClientId };
            lock (open)
            {
                open.Add(host);
            }
            connections[0] = host;
            Run(() => ReadLoop(host, current));
            inbox.Enqueue(new Incoming { Session = current, Kind = Joined });
            return true;
        }
        catch (Exception)
        {
            socket.Close();
            return false;
        }
    }

    public void Shutdown()
    {
        lock (open)
        {
            session++;
            foreach (Connection connection in open)
            {
                connection.Socket.Close();
            }
            open.Clear();
        }
        listener?.Stop();
        listener = null;
        connections.Clear();
        IsListening = IsServer = IsHost = IsClient = false;
        LocalClientId = 0;
        clientIds = new ulong[0];
        CustomMessagingManager = null;
    }

    private int Begin(bool host, ulong id)
    {
        IsListening = IsClient = true;
        IsServer = IsHost = host;
        LocalClientId = id;
        CustomMessagingManager = new CustomMessagingManager(this);
        lock (open)
        {
            return ++session;
        }
    }

    private void Update()
    {
        // Only what is queued now: a handler that sends to itself is heard next frame.
        for (int n = inbox.Count; n > 0; n--)
        {
            Incoming e;
            if (!inbox.TryDequeue(out e))
            {
                break;
            }
            if (e.Session != session || !IsListening)
            {
                continue;
            }
            try
            {
                Handle(e);
            }
            catch (Exception exception)
            {
                Engine.LogException(exception);
            }
        }
    }

    private void Handle(Incoming e)
    {
        if (e.Kind == Message)
        {
            ulong sender = e.From == null ? LocalClientId : IsServer ? e.From.Id : 0;
            CustomMessagingManager.Deliver(e.Name, sender, e.Data);
        }
        else if (e.Kind == Joined)
        {
            if (e.From != null)
            {
                connections[e.From.Id] = e.From;
                SetClients(clientIds.Append(e.From.Id).ToArray());
            }
            OnClientConnectedCallback?.Invoke(e.From == null ? LocalClientId : e.From.Id);
        }
        else if (e.Kind == Left)
        {
            if (!IsServer)
            {
                ulong self = LocalClientId;
                Shutdown();
                OnClientDisconnectCallback?.Invoke(self);
            }
            else if (connections.Remove(e.From.Id))
            {
                SetClients(clientIds.Where(id => id != e.From.Id).ToArray());
                OnClientDisconnectCallback?.Invoke(e.From.Id);
            }
        }
        else if (e.Kind == Clients && !IsServer)
        {
            clientIds = e.Ids;
        }
    }

    private void SetClients(ulong[] ids)
    {
        clientIds = ids;
        byte[] frame = Frame(Clients, w =>
        {
            w.Write(ids.Length);
            foreach (ulong id in ids)
            {
                w.Write(id);
            }
        });
        foreach (Connection connection in connections.Values)
        {
            Write(connection, frame);
        }
    }

    // Called by CustomMessagingManager: to one id; nobody, an unknown id, or a client's send to anyone but the
    // host does nothing. One's own id is delivered locally in the next Update.
    internal void Send(string name, ulong target, byte[] payload)
    {
        if (!IsListening)
        {
            return;
        }
        if (target == LocalClientId)
        {
            inbox.Enqueue(new Incoming { Session = session, Kind = Message, Name = name, Data = payload });
            return;
        }
        Connection connection;
        if ((IsServer || target == 0) && connections.TryGetValue(target, out connection))
        {
            Write(connection, Frame(Message, w =>
            {
                w.Write(name);
                w.Write(payload);
            }));
        }
    }

    private static void Run(ThreadStart loop)
    {
        new Thread(loop) { IsBackground = true, Name = "Netcode stand-in" }.Start();
    }

    private void AcceptLoop(TcpListener server, int current)
    {
        ulong next = 1;
        while (true)
        {
            TcpClient socket;
            try
            {
                socket = server.AcceptTcpClient();
            }
            catch (Exception)
            {
                return;
            }
            Connection client = new Connection { Id = next++, Socket = socket };
            lock (open)
            {
                if (current != session)
                {
                    socket.Close();
                    return;
                }
                open.Add(client);
            }
            try
            {
                socket.NoDelay = true;
                client.Stream = socket.GetStream();
                Write(client, Frame(Welcome, w => w.Write(client.Id)));
            }
            catch (Exception)
            {
                socket.Close();
                continue;
            }
            inbox.Enqueue(new Incoming { Session = current, From = client, Kind = Joined });
            Run(() => ReadLoop(client, current));
        }
    }

    private void ReadLoop(Connection connection, int current)
    {
        try
        {
            while (true)
            {
                Incoming e = Parse(ReadFrame(connection.Stream));
                e.Session = current;
                e.From = connection;
                inbox.Enqueue(e);
            }
        }
        catch (Exception)
        {
            // Closed by either side, or a frame that makes no sense: the connection is over.
            connection.Socket.Close();
        }
        inbox.Enqueue(new Incoming { Session = current, From = connection, Kind = Left });
    }

    private static byte[] ReadFrame(NetworkStream stream)
    {
        byte[] header = new byte[4];
        stream.ReadExactly(header);
        int length = BitConverter.ToInt32(header, 0);
        if (length < 1 || length > MaxFrame)
        {
            throw new InvalidDataException("bad frame length " + length);
        }
        byte[] frame = new byte[length];
        stream.ReadExactly(frame);
        return frame;
    }

    private static Incoming Parse(byte[] frame)
    {
        BinaryReader reader = new BinaryReader(new MemoryStream(frame));
        Incoming e = new Incoming { Kind = reader.ReadByte() };
        if (e.Kind == Welcome)
        {
            e.Ids = new[] { reader.ReadUInt64() };
        }
        else if (e.Kind == Clients)
        {
            e.Ids = new ulong[reader.ReadInt32()];
            for (int i = 0; i < e.Ids.Length; i++)
            {
                e.Ids[i] = reader.ReadUInt64();
            }
        }
        else if (e.Kind == Message)
        {
            e.Name = reader.ReadString();
            e.Data = reader.ReadBytes(frame.Length - (int)reader.BaseStream.Position);
        }
        else
        {
            throw new InvalidDataException("unknown frame kind " + e.Kind);
        }
        return e;
    }

    private static byte[] Frame(byte kind, Action<BinaryWriter> body)
    {
        MemoryStream stream = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(stream);
        writer.Write(0);
        writer.Write(kind);
        body(writer);
        writer.Flush();
        byte[] frame = stream.ToArray();
        BitConverter.GetBytes(frame.Length - 4).CopyTo(frame, 0);
        return frame;
    }

    private static void Write(Connection connection, byte[] frame)
    {
        try
        {
            lock (connection)
            {
                connection.Stream.Write(frame, 0, frame.Length);
            }
        }
        catch (Exception)
        {
            // The reader side notices the closed socket and reports the client gone.
            connection.Socket.Close();
        }
    }
}

// Stand-in for Unity Netcode's CustomMessagingManager (Netcode cannot be had here): named messages to one
// client id or a list of them, over the stand-in NetworkManager's connections. The host relays nothing
// by itself; a client can only send to the server (id 0); a message to one's own id is delivered locally.
using System.Collections.Generic;

namespace Unity.Netcode;

public class CustomMessagingManager
{
    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    private readonly NetworkManager network;
    private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

    internal CustomMessagingManager(NetworkManager network)
    {
        this.network = network;
    }

    public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
    {
        handlers[name] = callback;
    }

    public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
    {
        network.Send(messageName, clientId, messageStream.ToArray());
    }

    public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
    {
        if (clientIds == null)
        {
            return;
        }
        byte[] payload = messageStream.ToArray();
        foreach (ulong id in clientIds)
        {
            network.Send(messageName, id, payload);
        }
    }

    // Called by NetworkManager.Update for each received message; a message without a handler is dropped.
    internal void Deliver(string name, ulong sender, byte[] payload)
    {
        HandleNamedMessageDelegate handler;
        if (handlers.TryGetValue(name, out handler))
        {
            FastBufferReader reader = new FastBufferReader(payload);
            try
            {
                handler(sender, reader);
            }
            finally
            {
                reader.Dispose();
            }
        }
    }
}

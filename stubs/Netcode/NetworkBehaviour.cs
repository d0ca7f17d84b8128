// Stand-in for Unity Netcode's NetworkBehaviour and NetworkDelivery (Netcode cannot be had here): a
// MonoBehaviour that knows whether the local player owns it; delivery kinds are tags (TCP delivers all in order).
using UnityEngine;

namespace Unity.Netcode;

public class NetworkBehaviour : MonoBehaviour
{
    public bool IsOwner { get; internal set; }
}

public enum NetworkDelivery
{
    UnreliableSequenced,
    Reliable,
    ReliableSequenced
}

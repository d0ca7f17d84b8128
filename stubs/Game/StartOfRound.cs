// Stand-in for the game's round controller StartOfRound (the game cannot be had here): the ship in orbit of the
// current moon, its four player slots, and the three ship moves, each on a coroutine in scaled time:
// StartGameServerRpc (3 s of descent, then the moon scene and shipHasLanded), EndGameServerRpc (2 s of shipIsLeaving,
// then the moon unloads and the ship is in orbit) and ChangeLevelServerRpc (3 s of travel in orbit, then the new
// moon and credits). As the game's ClientRpcs do, the host tells each move it makes to its clients, which make
// the same moves in order, each once the one before is over. Players join their slots as clients connect.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    internal const float DescentSeconds = 3f, LeaveSeconds = 2f, TravelSeconds = 3f;
    private const string ShipMoves = "StartOfRound.ShipMove";
    private const byte LandMove = 1, LeaveMove = 2, TravelMove = 3;

    public AllItemsList allItemsList;
    public PlayerControllerB[] allPlayerScripts;
    public SelectableLevel[] levels;
    public SelectableLevel currentLevel;
    public Transform elevatorTransform, playersContainer;
    public Transform[] playerSpawnPositions;
    public GameObject explosionPrefab;
    public AudioClip playerHitGroundHard, playerHitGroundSoft;
    public int playersMask;
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving, travellingToNewLevel, newGameIsLoading;

    internal Scene shipScene;
    private Scene moonScene;
    private NetworkManager network;
    // A client's moves heard from the host and not made yet.
    private readonly Queue<byte[]> moves = new Queue<byte[]>();

    private void Awake()
    {
        Instance = this;
    }

    public void StartGameServerRpc()
    {
        if (!inShipPhase || travellingToNewLevel || currentLevel == null)
        {
            return;
        }
        inShipPhase = false;
        newGameIsLoading = true;
        StartCoroutine(Land());
        Tell(LandMove, 0, 0);
    }

    private IEnumerator Land()
    {
        yield return new WaitForSeconds(DescentSeconds);
        moonScene = World.LoadMoon(currentLevel);
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            PlayerControllerB player = allPlayerScripts[i];
            if (player.isPlayerControlled && !player.isPlayerDead)
            {
                player.TeleportPlayer(Spot(i, true));
                player.ResetFallGravity();
            }
        }
        newGameIsLoading = false;
        shipHasLanded = true;
    }

    public void EndGameServerRpc(int playerClientId)
    {
        if (!shipHasLanded || shipIsLeaving)
        {
            return;
        }
        shipIsLeaving = true;
        StartCoroutine(Leave());
        Tell(LeaveMove, 0, 0);
    }

    private IEnumerator Leave()
    {
        yield return new WaitForSeconds(LeaveSeconds);
        SceneManager.SetActiveScene(shipScene);
        SceneManager.UnloadScene(moonScene);
        shipHasLanded = false;
        shipIsLeaving = false;
        inShipPhase = true;
        // Everyone is back aboard and alive, and the day is over.
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            if (allPlayerScripts[i].isPlayerControlled)
            {
                allPlayerScripts[i].Revive();
                allPlayerScripts[i].TeleportPlayer(Spot(i, false));
            }
        }
        if (TimeOfDay.Instance != null)
        {
            TimeOfDay.Instance.EndDay();
        }
    }

    public void ChangeLevelServerRpc(int levelID, int newGroupCreditsAmount)
    {
        if (!inShipPhase || travellingToNewLevel || levels == null || levelID < 0 || levelID >= levels.Length)
        {
            return;
        }
        travellingToNewLevel = true;
        StartCoroutine(Travel(levelID, newGroupCreditsAmount));
        Tell(TravelMove, levelID, newGroupCreditsAmount);
    }

    private IEnumerator Travel(int levelID, int credits)
    {
        yield return new WaitForSeconds(TravelSeconds);
        currentLevel = levels[levelID];
        Terminal terminal = FindObjectOfType<Terminal>();
        if (terminal != null)
        {
            terminal.groupCredits = credits;
        }
        travellingToNewLevel = false;
    }

    // The host's move, to every client.
    private void Tell(byte move, int levelID, int credits)
    {
        if (network == null || !network.IsServer)
        {
            return;
        }
        MemoryStream stream = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(stream);
        writer.Write(move);
        writer.Write(levelID);
        writer.Write(credits);
        foreach (ulong id in network.ConnectedClientsIds)
        {
            if (id != network.LocalClientId)
            {
                network.Send(ShipMoves, id, stream.ToArray());
            }
        }
    }

    private void OnShipMove(ulong sender, FastBufferReader reader)
    {
        byte[] move = null;
        reader.ReadBytesSafe(ref move, reader.Length);
        moves.Enqueue(move);
    }

    private void MakeMove(byte[] move)
    {
        BinaryReader reader = new BinaryReader(new MemoryStream(move));
        byte kind = reader.ReadByte();
        int levelID = reader.ReadInt32(), credits = reader.ReadInt32();
        if (kind == LandMove)
        {
            StartGameServerRpc();
        }
        else if (kind == LeaveMove)
        {
            EndGameServerRpc(0);
        }
        else if (kind == TravelMove)
        {
            ChangeLevelServerRpc(levelID, credits);
        }
    }

    // A slot's place: its spawn point in the ship, or the ground in front of the landed ship.
    private Vector3 Spot(int slot, bool ground)
    {
        return ground ? elevatorTransform.position + new Vector3(-3f + 2f * slot, 0f, -9f) : playerSpawnPositions[slot].position;
    }

    // Called once the ship scene is built: the host takes slot 0 at once, a client its own slot once connected.
    internal void Connect(NetworkManager manager)
    {
        network = manager;
        if (network == null)
        {
            return;
        }
        network.OnClientConnectedCallback += OnClientConnected;
        network.OnClientDisconnectCallback += OnClientDisconnected;
        if (network.IsServer)
        {
            OnClientConnected(0ul);
        }
    }

    // Keeps the slots in step with the session's client list (a client hears of others only through it).
    private void Update()
    {
        if (network == null || !network.IsListening)
        {
            return;
        }
        if (moves.Count > 0 && !shipIsLeaving && !travellingToNewLevel && !newGameIsLoading)
        {
            MakeMove(moves.Dequeue());
        }
        IReadOnlyList<ulong> ids = network.ConnectedClientsIds;
        foreach (ulong id in ids)
        {
            if (SlotOf(id) < 0)
            {
                OnClientConnected(id);
            }
        }
        foreach (PlayerControllerB player in allPlayerScripts)
        {
            if (player.isPlayerControlled && !player.IsOwner && !Contains(ids, player.actualClientId))
            {
                OnClientDisconnected(player.actualClientId);
            }
        }
    }

    // The slot a client plays, or -1.
    private int SlotOf(ulong id)
    {
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            if (allPlayerScripts[i].isPlayerControlled && allPlayerScripts[i].actualClientId == id)
            {
                return i;
            }
        }
        return -1;
    }

    private static bool Contains(IReadOnlyList<ulong> ids, ulong id)
    {
        foreach (ulong each in ids)
        {
            if (each == id)
            {
                return true;
            }
        }
        return false;
    }

    private void OnClientConnected(ulong id)
    {
        bool local = id == network.LocalClientId;
        if (local && !network.IsServer)
        {
            Control(0, 0ul);
        }
        int slot = Control(SlotFor(id), id);
        if (local && !network.IsServer)
        {
            network.CustomMessagingManager.RegisterNamedMessageHandler(ShipMoves, OnShipMove);
        }
        if (local && slot >= 0)
        {
            PlayerControllerB player = allPlayerScripts[slot];
            player.IsOwner = true;
            player.gameplayCamera.enabled = true;
            player.ListenToInput();
            if (GameNetworkManager.Instance != null)
            {
                GameNetworkManager.Instance.localPlayerController = player;
            }
        }
    }

    private void OnClientDisconnected(ulong id)
    {
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            PlayerControllerB player = allPlayerScripts[i];
            if (player.isPlayerControlled && player.actualClientId == id && !player.IsOwner)
            {
                player.isPlayerControlled = false;
                player.TeleportPlayer(World.Away(i));
            }
        }
    }

    // The slot a client already has, else the one matching its id, else the first free one.
    private int SlotFor(ulong id)
    {
        if (SlotOf(id) >= 0)
        {
            return SlotOf(id);
        }
        if (id < (ulong)allPlayerScripts.Length && !allPlayerScripts[id].isPlayerControlled)
        {
            return (int)id;
        }
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            if (!allPlayerScripts[i].isPlayerControlled)
            {
                return i;
            }
        }
        return -1;
    }

    private int Control(int slot, ulong id)
    {
        if (slot < 0)
        {
            return -1;
        }
        PlayerControllerB player = allPlayerScripts[slot];
        if (!player.isPlayerControlled)
        {
            player.isPlayerControlled = true;
            player.Revive();
            player.TeleportPlayer(Spot(slot, shipHasLanded));
        }
        player.actualClientId = id;
        player.playerClientId = (ulong)slot;
        return slot;
    }

    private void OnDestroy()
    {
        if (network != null)
        {
            network.OnClientConnectedCallback -= OnClientConnected;
            network.OnClientDisconnectCallback -= OnClientDisconnected;
        }
        if (Instance == this)
        {
            Instance = null;
        }
    }
}

public class Terminal : MonoBehaviour
{
    public int groupCredits = 60;
    // The moons the terminal lists; a level left out of it is hidden.
    public SelectableLevel[] moonsCatalogueList;
}

// Stand-in for the game's start-up and menu classes (the game cannot be had here): the intro scene's launch
// choice, the player settings read from the general settings file, the main menu and the network manager that
// hosts or joins and loads the ship scene.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

public class PreInitSceneScript : MonoBehaviour
{
    // Online or LAN alike: the main menu with its network manager.
    public void ChooseLaunchOption(bool online)
    {
        SceneManager.LoadScene("MainMenu");
        new GameObject("MenuManager").AddComponent<MenuManager>();
        if (GameNetworkManager.Instance == null)
        {
            GameObject network = new GameObject("GameNetworkManager");
            DontDestroyOnLoad(network);
            network.AddComponent<GameNetworkManager>();
        }
    }
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance;
    public Settings settings;
    public PlayerInput playerInput;
    internal const string FileName = "LCGeneralSaveData";

    public class Settings
    {
        public int lookSensitivity = 10;
        public bool playerHasFinishedSetup;
    }

    private void Awake()
    {
        Instance = this;
        playerInput = gameObject.AddComponent<PlayerInput>();
        playerInput.actions = InputActionAsset.CreateDefault();
        settings = Load(Path.Combine(Application.persistentDataPath, FileName));
    }

    // The file is plain "key=value" lines; a missing or unreadable one gives the defaults, set up.
    private static Settings Load(string path)
    {
        Settings loaded = new Settings { playerHasFinishedSetup = true };
        if (!File.Exists(path))
        {
            return loaded;
        }
        foreach (string line in File.ReadAllLines(path))
        {
            string[] pair = line.Split('=', 2);
            if (pair.Length == 2 && pair[0].Trim() == "lookSensitivity" &&
                int.TryParse(pair[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                loaded.lookSensitivity = value;
            }
            else if (pair.Length == 2 && pair[0].Trim() == "playerHasFinishedSetup" && bool.TryParse(pair[1].Trim(), out bool done))
            {
                loaded.playerHasFinishedSetup = done;
            }
        }
        return loaded;
    }

    internal static void WriteDefaultsIfMissing()
    {
        string path = Path.Combine(Application.persistentDataPath, FileName);
        if (!File.Exists(path))
        {
            File.WriteAllLines(path, new[] { "lookSensitivity=10", "playerHasFinishedSetup=True" });
        }
    }
}

public class MenuManager : MonoBehaviour
{
    internal bool lanLocal;

    public void LAN_HostSetLocal()
    {
        lanLocal = true;
    }
}

public class HostSettings
{
    public string lobbyName, lobbyTag;
    public bool isLobbyPublic;

    public HostSettings(string name, bool isPublic, string setTag = "")
    {
        lobbyName = name;
        isLobbyPublic = isPublic;
        lobbyTag = setTag;
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public string currentSaveFileName = "LCSaveFile1";
    public int saveFileNum;
    public HostSettings lobbyHostSettings;
    public PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }

    // Hosts on GameBoot.Port, writes the save file and goes to the ship in orbit.
    public void StartHost()
    {
        if (!Network().StartHost(GameBoot.Port))
        {
            Debug.LogError("Could not host on port " + GameBoot.Port);
            return;
        }
        File.WriteAllLines(Path.Combine(Application.persistentDataPath, currentSaveFileName), new List<string>
        {
            "saveFileNum=" + saveFileNum,
            "lobbyName=" + (lobbyHostSettings != null ? lobbyHostSettings.lobbyName : ""),
            "lobbyPublic=" + (lobbyHostSettings != null && lobbyHostSettings.isLobbyPublic),
            "lobbyTag=" + (lobbyHostSettings != null ? lobbyHostSettings.lobbyTag : ""),
        });
        World.LoadShip();
    }

    // Joins the host at GameBoot.JoinPort; the ship is there first so the connection is heard.
    internal void StartClient()
    {
        NetworkManager network = Network();
        World.LoadShip();
        if (!network.StartClient(GameBoot.JoinPort))
        {
            Debug.LogError("Could not join port " + GameBoot.JoinPort);
        }
    }

    private static NetworkManager Network()
    {
        if (NetworkManager.Singleton != null)
        {
            return NetworkManager.Singleton;
        }
        GameObject holder = new GameObject("NetworkManager");
        DontDestroyOnLoad(holder);
        return holder.AddComponent<NetworkManager>();
    }
}

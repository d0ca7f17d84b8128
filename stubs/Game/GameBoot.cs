// Stand-in for starting the game (the game cannot be had here): the start's and the tests' one entry. Boot sets up
// the game folder, Intro (after the plug-ins are loaded, as BepInEx loads them before the game's first scene) the intro
// scene and the settings; HostAndLand goes through the menu to host (or join) and lands on the current moon, running
// frames through the Engine.
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class GameBoot
{
    // The port to host on (0: a host with no socket) and the one to join (0: not joining).
    public static int Port;
    public static int JoinPort;

    public static void Boot(string gameFolder)
    {
        string root = Path.GetFullPath(gameFolder);
        string save = Path.Combine(root, "save");
        Directory.CreateDirectory(save);
        Application.persistentDataPath = save;
        Paths.SetGameRoot(root);
        IngamePlayerSettings.WriteDefaultsIfMissing();
    }

    public static void Intro()
    {
        SceneManager.LoadScene("InitSceneLaunchOptions");
        new GameObject("LaunchOptions").AddComponent<PreInitSceneScript>();
        if (IngamePlayerSettings.Instance == null)
        {
            GameObject settings = new GameObject("IngamePlayerSettings");
            Object.DontDestroyOnLoad(settings);
            settings.AddComponent<IngamePlayerSettings>();
        }
    }

    // False when a step did not finish within maxSeconds in all.
    public static bool HostAndLand(float maxSeconds)
    {
        float until = Time.realtimeSinceStartup + maxSeconds;
        if (GameNetworkManager.Instance == null)
        {
            if (!Engine.RunUntil(() => Object.FindObjectOfType<PreInitSceneScript>() != null && IngamePlayerSettings.Instance != null
                && IngamePlayerSettings.Instance.settings.playerHasFinishedSetup, Left(until)))
            {
                return false;
            }
            Object.FindObjectOfType<PreInitSceneScript>().ChooseLaunchOption(false);
        }
        if (StartOfRound.Instance == null)
        {
            MenuManager menu = Object.FindObjectOfType<MenuManager>();
            if (JoinPort != 0)
            {
                GameNetworkManager.Instance.StartClient();
            }
            else
            {
                if (menu != null)
                {
                    menu.LAN_HostSetLocal();
                }
                GameNetworkManager.Instance.StartHost();
            }
            if (StartOfRound.Instance == null)
            {
                return false;
            }
        }
        if (!Engine.RunUntil(() => StartOfRound.Instance != null && GameNetworkManager.Instance.localPlayerController != null
            && (StartOfRound.Instance.shipHasLanded || StartOfRound.Instance.inShipPhase && !StartOfRound.Instance.travellingToNewLevel), Left(until)))
        {
            return false;
        }
        StartOfRound round = StartOfRound.Instance;
        round.StartGameServerRpc();
        return Engine.RunUntil(() => round.shipHasLanded && !round.inShipPhase, Left(until));
    }

    private static float Left(float until)
    {
        return Mathf.Max(0f, until - Time.realtimeSinceStartup);
    }
}

using System.Collections;
using System.IO;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace JetCheatMod;

/// <summary>
/// Runs the whole test unattended when the game is started with -jetcheat-autotest:
/// skip the intro, host a LAN game, open the self-test, run it, close the game.
/// Only for testing, does nothing in normal play.
/// </summary>
internal sealed class AutoTest : MonoBehaviour
{
    internal static bool Enabled;
    internal static bool LookCheck;
    // only the throwaway save the test uses, so a normal save is never touched
    internal const string TestSave = "LCSaveFile_JetCheatTest";
    /// <summary>
    /// Seconds of real time counted from the start of Run, so menu loading and landing use up part
    /// of it. It is only checked in the final wait for the self-test.
    /// </summary>
    private const float GiveUpAfter = 600f;
    private const string Settings = "LCGeneralSaveData";
    private const string SettingsBackup = "LCGeneralSaveData.jetcheat-backup";

    /// <summary>
    /// Keeps the real game settings safe while the game is open.
    /// We copy your settings away before a test run, and copy them back
    /// on the next start. A crash cannot lose them.
    /// </summary>
    internal static void ProtectSettings()
    {
        // Any file error is only logged as a warning, so starting the game never fails here.
        try
        {
            string folder = Application.persistentDataPath;
            string live = Path.Combine(folder, Settings);
            string copy = Path.Combine(folder, SettingsBackup);

            // was the last game opened by the test
            bool testRun = false;
            // Enabled is only set in Awake, so this reads the command line itself.
            foreach (string arg in System.Environment.GetCommandLineArgs())
                if (arg == "-jetcheat-autotest" || arg == "-jetcheat-lookcheck") testRun = true;

            // if a previous test left the copy behind, your real settings are still in it
            if (File.Exists(copy))
            {
                // Restoring comes before backing up. A copy left by a crashed test is put back
                // first, so the new copy is taken from the real settings and not from ones a test
                // run changed. If the copy fails, the delete is skipped and the copy is kept for
                // the next start.
                File.Copy(copy, live, true);
                File.Delete(copy);
                Plugin.Log.LogInfo("Restored your game settings from before the last auto-test.");
            }

            // before a test run starts, keep a copy of the real settings
            if (testRun && File.Exists(live))
                File.Copy(live, copy, true);
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning("Could not back up or restore the game settings: " + ex.Message);
        }
    }

    private void Awake()
    {
        foreach (string arg in System.Environment.GetCommandLineArgs())
        {
            if (arg == "-jetcheat-autotest") Enabled = true;
            // The look check also sets Enabled, so it goes through the same hosting steps and
            // stops before landing.
            if (arg == "-jetcheat-lookcheck") { Enabled = true; LookCheck = true; }
        }
        if (Enabled)
        {
            Plugin.Log.LogInfo("Auto-test: starting.");
            StartCoroutine(Run());
        }
    }

    /// <summary>What the mouse look handling sees.</summary>
    private static string LookState()
    {
        GameNetcodeStuff.PlayerControllerB p = GameNetworkManager.Instance.localPlayerController;
        if (p == null) return "no player";
        string look = "?";
        try
        {
            InputAction action = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Look");
            look = action == null ? "no action" : action.ReadValue<Vector2>() + (action.enabled ? "" : " DISABLED");
        }
        catch (System.Exception ex) { look = "error " + ex.Message; }
        Mouse mouse = Mouse.current;
        return "yaw " + p.transform.eulerAngles.y.ToString("0.0")
            + " camX " + p.gameplayCamera.transform.localEulerAngles.x.ToString("0.0")
            + " lookCalls " + Patches.LookCalls + " blocked " + Patches.LookBlocked
            + " action " + look
            + " mouseDelta " + (mouse != null ? mouse.delta.ReadValue().ToString() : "none")
            + " cursor " + Cursor.lockState + " focus " + Application.isFocused
            + " disableLook " + p.disableLookInput
            + " quickMenu " + (p.quickMenuManager != null && p.quickMenuManager.isMenuOpen)
            + " terminal " + p.inTerminalMenu + " chat " + p.isTypingChat
            + " specialAnim " + p.inSpecialInteractAnimation + " controlled " + p.isPlayerControlled
            + " jetMenu " + CheatMenu.IsOpen + " flying " + JetFlight.Flying
            + " sens " + IngamePlayerSettings.Instance.settings.lookSensitivity
            + " newGameLoading " + StartOfRound.Instance.newGameIsLoading
            + " specialMenu " + p.inSpecialMenu + " freeCam " + p.isFreeCamera
            + " inspecting " + p.IsInspectingItem
            + " owner " + p.IsOwner + " dead " + p.isPlayerDead + " host " + p.isHostPlayerObject;
    }

    /// <summary>Which other mods change mouse look.</summary>
    private static void LogLookPatches()
    {
        System.Reflection.MethodInfo original = AccessTools.Method(typeof(PlayerControllerB), "PlayerLookInput");
        HarmonyLib.Patches info = Harmony.GetPatchInfo(original);
        if (info == null) { Plugin.Log.LogInfo("Look patches: none"); return; }
        foreach (Patch p in info.Prefixes)
            Plugin.Log.LogInfo("Look prefix: " + p.owner + " " + p.PatchMethod.DeclaringType + "." + p.PatchMethod.Name);
        foreach (Patch p in info.Postfixes)
            Plugin.Log.LogInfo("Look postfix: " + p.owner + " " + p.PatchMethod.DeclaringType + "." + p.PatchMethod.Name);
        foreach (Patch p in info.Transpilers)
            Plugin.Log.LogInfo("Look transpiler: " + p.owner + " " + p.PatchMethod.DeclaringType + "." + p.PatchMethod.Name);
    }

    /// <summary>
    /// This never reports a timeout. It simply returns, so every caller has to check the condition
    /// again. The limit counts 0.25 s polls of real time (60 s is 240 polls), so a changed
    /// Time.timeScale does not stretch it.
    /// </summary>
    private static IEnumerator Until(System.Func<bool> ready, float seconds)
    {
        float waited = 0f;
        while (!SafeCheck(ready) && waited < seconds)
        {
            waited += 0.25f;
            yield return new WaitForSecondsRealtime(0.25f);
        }
    }

    /// <summary>A check that reads game data can throw while the game is still loading.
    /// That must not stop the test, so a throw counts as not ready yet.</summary>
    private static bool SafeCheck(System.Func<bool> ready)
    {
        try { return ready(); }
        catch (System.Exception) { return false; }
    }

    /// <summary>Log what the test is doing and which scene it is in.</summary>
    private static void Step(string text)
    {
        Plugin.Log.LogInfo("Auto-test: " + text + " (scene " + SceneManager.GetActiveScene().name + ")");
    }

    /// <summary>True only when this game was hosted for the auto-test, on its throwaway save.</summary>
    internal static bool OnTestSave
    {
        get
        {
            // Enabled is part of the check, so a normal game that happens to use a save with this
            // name never counts as the test save.
            return Enabled && GameNetworkManager.Instance != null &&
                   GameNetworkManager.Instance.currentSaveFileName == TestSave;
        }
    }

    private static void Quit(string reason)
    {
        Plugin.Log.LogInfo("Auto-test finished: " + reason + ". Closing the game.");
        // Time is set back to normal speed before the game closes.
        Time.timeScale = 1f;
        // remove the throwaway save so it is not mistaken for a real game later
        try
        {
            string saveFile = Path.Combine(Application.persistentDataPath, TestSave);
            // Only the throwaway save is deleted. A missing file is not an error.
            if (File.Exists(saveFile)) File.Delete(saveFile);
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning("Auto-test: could not remove the test save: " + ex.Message); }
        Application.Quit();
    }

    private IEnumerator Run()
    {
        // the whole run is time limited
        float started = Time.realtimeSinceStartup;

        // wait for the intro (or the menu) to load
        yield return Until(() =>
        {
            return Object.FindObjectOfType<PreInitSceneScript>() != null ||
                   Object.FindObjectOfType<MenuManager>() != null;
        }, 60f);
        // The intro is looked up again because Until only waits. If only the menu was found, the
        // intro was skipped and there is no launch option to choose.
        PreInitSceneScript intro = Object.FindObjectOfType<PreInitSceneScript>();
        if (intro != null)
        {
            // wait until the game's settings have loaded
            yield return Until(() =>
            {
                IngamePlayerSettings settings = IngamePlayerSettings.Instance;
                return settings != null && settings.settings != null && settings.settings.playerHasFinishedSetup;
            }, 20f);
            yield return new WaitForSecondsRealtime(2f);
            // if the game's settings never finished loading this run would save defaults
            // over the owner's real settings when it quits, so stop while still safe
            IngamePlayerSettings check = IngamePlayerSettings.Instance;
            if (check == null || check.settings == null || !check.settings.playerHasFinishedSetup)
            {
                Quit("the game's settings never loaded, stopping so they are not overwritten");
                yield break;
            }
            Step("choosing LAN");
            intro.ChooseLaunchOption(false); // false = LAN
        }

        // wait for the main menu
        yield return Until(() =>
        {
            return SceneManager.GetActiveScene().name == "MainMenu" &&
                   Object.FindObjectOfType<MenuManager>() != null &&
                   GameNetworkManager.Instance != null;
        }, 90f);
        yield return new WaitForSecondsRealtime(2f);

        // host a LAN game on a save that no one plays
        MenuManager menu = Object.FindObjectOfType<MenuManager>();
        if (menu == null || GameNetworkManager.Instance == null) { Quit("no main menu"); yield break; }
        Step("hosting on save " + TestSave);
        bool hosting = false;
        try
        {
            try
            {
                // A failure here is only a warning. Hosting still goes ahead with the values set
                // below.
                menu.LAN_HostSetLocal();
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Auto-test: LAN local: " + ex.Message);
            }
            // The save name is set before StartHost so the host loads the throwaway save.
            // OnTestSave checks it again after the ship is reached.
            GameNetworkManager.Instance.currentSaveFileName = TestSave;
            GameNetworkManager.Instance.saveFileNum = 3;
            GameNetworkManager.Instance.lobbyHostSettings = new HostSettings("JetCheat test", false, "");
            GameNetworkManager.Instance.StartHost();
            hosting = true;
        }
        catch (System.Exception ex) { Plugin.Log.LogError("Auto-test: hosting failed: " + ex); }
        // Any exception before StartHost returns leaves hosting false, so the run stops.
        if (!hosting) { Quit("could not host"); yield break; }
        yield return Until(() =>
        {
            StartOfRound r = StartOfRound.Instance;
            return r != null && GameNetworkManager.Instance.localPlayerController != null &&
                   r.inShipPhase && !r.travellingToNewLevel;
        }, 120f);

        StartOfRound round = StartOfRound.Instance;
        if (round == null) { Quit("never reached the ship"); yield break; }
        // the test save is what protects the owner's own games from the test
        if (!OnTestSave) { Quit("not on the test save (" + GameNetworkManager.Instance.currentSaveFileName + "), stopping to protect your saves"); yield break; }
        if (LookCheck)
        {
            Step("look check: move the mouse now");
            try { LogLookPatches(); }
            catch (System.Exception lex) { Plugin.Log.LogInfo("Look patches: " + lex.Message); }
            // Twelve samples one second apart give about 12 s for the mouse to be moved.
            for (int n = 0; n < 12; n++)
            {
                Plugin.Log.LogInfo("Look check " + n + ": " + LookState());
                yield return new WaitForSecondsRealtime(1f);
            }
            Quit("look check done");
            yield break;
        }
        yield return new WaitForSecondsRealtime(4f);

        Step("landing on " + (round.currentLevel != null ? round.currentLevel.PlanetName : "?"));
        round.StartGameServerRpc();
        // Up to 180 s. Until does not say whether it timed out, so shipHasLanded is checked again
        // below.
        yield return Until(() => round.shipHasLanded && !round.inShipPhase, 180f);
        if (!round.shipHasLanded) { Quit("the ship never landed"); yield break; }
        yield return new WaitForSecondsRealtime(5f);

        Step("running the self-test");
        // If a self-test is already running, Begin is skipped and the loop below just waits for it
        // to end.
        if (!SelfTest.Running)
        {
            // a jet started by hand would stop the self-test from taking it over, or leave the test jet flying
            if (JetFlight.Flying || JetFlight.Instance.ParkedTransform != null)
            {
                Step("clearing a jet that was started by hand");
                JetFlight.Instance.TestReset();
                yield return new WaitForSecondsRealtime(1f);
            }
            // Begin returns null when the test started, otherwise the reason it would not start.
            string problem = SelfTest.Instance.Begin();
            if (problem != null) { Quit("self-test would not start: " + problem); yield break; }
        }
        yield return new WaitForSecondsRealtime(1f);
        while (SelfTest.Running && Time.realtimeSinceStartup - started < GiveUpAfter)
            yield return new WaitForSecondsRealtime(0.5f);

        // If the self-test is still running at this point, the time limit ran out.
        Quit(SelfTest.Running ? ("gave up after " + GiveUpAfter + " s") : "done");
    }
}

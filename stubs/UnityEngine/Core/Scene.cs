// Stand-in for Unity's Scene and SceneManager (the engine cannot be had here): scenes are named groups of root
// game objects; loading one (single mode) destroys the objects of the others except the DontDestroyOnLoad scene.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement;

public struct Scene
{
    internal int handle;

    internal Scene(int handle)
    {
        this.handle = handle;
    }

    public string name => SceneManager.NameOf(handle);

    public bool IsValid() => SceneManager.IsLoaded(handle);
}

public static class SceneManager
{
    private static readonly Dictionary<int, (string name, bool loaded)> scenes = new Dictionary<int, (string name, bool loaded)>();
    private static int lastHandle;
    private static int active;
    private static int dontDestroy;

    internal static int ActiveHandle
    {
        get
        {
            if (active == 0)
            {
                active = New("");
            }
            return active;
        }
    }

    internal static int DontDestroyHandle
    {
        get
        {
            if (dontDestroy == 0)
            {
                dontDestroy = New("DontDestroyOnLoad");
            }
            return dontDestroy;
        }
    }

    private static int New(string name)
    {
        scenes[++lastHandle] = (name, true);
        return lastHandle;
    }

    internal static string NameOf(int handle) => scenes.TryGetValue(handle, out var s) ? s.name : null;

    internal static bool IsLoaded(int handle) => scenes.TryGetValue(handle, out var s) && s.loaded;

    public static Scene GetActiveScene() => new Scene(ActiveHandle);

    // Single mode: every game object outside the DontDestroyOnLoad scene is destroyed (OnDestroy runs), and a new
    // empty scene of that name becomes the active one.
    internal static Scene LoadScene(string name)
    {
        foreach (int handle in new List<int>(scenes.Keys))
        {
            if (handle != dontDestroy && scenes[handle].loaded)
            {
                UnloadScene(new Scene(handle));
            }
        }
        active = New(name);
        return new Scene(active);
    }

    internal static Scene CreateScene(string name) => new Scene(New(name));

    internal static void SetActiveScene(Scene scene)
    {
        if (scene.IsValid() && scene.handle != dontDestroy)
        {
            active = scene.handle;
        }
    }

    internal static void UnloadScene(Scene scene)
    {
        if (!scene.IsValid())
        {
            return;
        }
        foreach (GameObject go in Object.AllLive<GameObject>())
        {
            if (go.transform.parent == null && go.sceneHandle == scene.handle)
            {
                Object.DestroyNow(go);
            }
        }
        scenes[scene.handle] = (scenes[scene.handle].name, false);
        if (active == scene.handle)
        {
            active = 0;
            foreach (var s in scenes)
            {
                if (s.Value.loaded && s.Key != dontDestroy)
                {
                    active = s.Key;
                    break;
                }
            }
        }
    }
}

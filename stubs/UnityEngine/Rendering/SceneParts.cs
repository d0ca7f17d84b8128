// Stand-in for Unity's Light, Canvas and AssetBundle (the engine cannot be had here; no rendering is done): a light and
// a canvas keep their settings; no Unity asset bundle can be read here, so none ever loads.
using System.Collections.Generic;

namespace UnityEngine;

public sealed class Light : Behaviour
{
    public float range { get; set; } = 10f;
}

public class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
    public int sortingOrder { get; set; }
    public Camera worldCamera { get; set; }

    // Root when no canvas sits on any parent.
    public bool isRootCanvas
    {
        get
        {
            for (Transform up = transform.parent; up != null; up = up.parent)
                if (up.GetComponent<Canvas>() != null) return false;
            return true;
        }
    }
}

public enum RenderMode
{
    ScreenSpaceOverlay = 0
}

public sealed class AssetBundle : Object
{
    private AssetBundle() { }

    // The bundle format is the engine's own; a file is never read, so nothing is loaded.
    public static AssetBundle LoadFromFile(string path) => null;

    public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => new AssetBundle[0];

    public string[] GetAllAssetNames() => new string[0];

    public T LoadAsset<T>(string name) where T : Object => null;
}

// Stand-in for Unity's LayerMask (the engine cannot be had here): layer names come from the one table in the
// game's stand-in (Layers.Names); an unnamed or unknown layer gives -1 / "".
using System;

namespace UnityEngine;

public struct LayerMask
{
    public static int GetMask(params string[] layerNames)
    {
        int result = 0;
        foreach (string name in layerNames)
        {
            int layer = NameToLayer(name);
            if (layer >= 0) result |= 1 << layer;
        }
        return result;
    }

    public static int NameToLayer(string layerName)
        => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(global::Layers.Names, layerName);

    public static string LayerToName(int layer)
        => layer >= 0 && layer < global::Layers.Names.Length ? global::Layers.Names[layer] : "";
}

// Stand-in for BepInEx 5's chainloader (the mod loader cannot be had here): loads one plug-in dll, finds
// its [BepInPlugin] class and adds it to a new GameObject that survives scene loads.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    private static readonly ManualLogSource log = new ManualLogSource("BepInEx");

    public static BaseUnityPlugin LoadPlugin(string dllPath)
    {
        string full = Path.GetFullPath(dllPath);
        Type type;
        try
        {
            // An assembly of the same name already in the process (e.g. referenced by the start) is used as it is.
            string name = AssemblyName.GetAssemblyName(full).Name;
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                ?? Assembly.LoadFrom(full);
            type = assembly.GetTypes().FirstOrDefault(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)
                && t.GetCustomAttribute<BepInPlugin>() != null);
        }
        catch (Exception e)
        {
            log.LogError("Error loading " + full + ": " + e.Message);
            return null;
        }
        if (type == null)
        {
            log.LogWarning("No plug-in class in " + full);
            return null;
        }
        BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
        log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
        GameObject host = new GameObject(metadata.Name);
        UnityEngine.Object.DontDestroyOnLoad(host);
        BaseUnityPlugin.PendingLocation = full;
        try
        {
            return (BaseUnityPlugin)host.AddComponent(type);
        }
        finally
        {
            BaseUnityPlugin.PendingLocation = null;
        }
    }
}

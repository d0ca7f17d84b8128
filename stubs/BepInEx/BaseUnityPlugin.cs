// Stand-in for BepInEx 5's plug-in base, metadata and paths (the mod loader cannot be had here): a plug-in
// gets its Logger, its Config file and its Info from the [BepInPlugin] attribute of its own class.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }

    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        System.Version parsed;
        this.Version = System.Version.TryParse(Version, out parsed) ? parsed : null;
    }
}

public class PluginInfo
{
    public BepInPlugin Metadata { get; internal set; }
    public string Location { get; internal set; }
}

public static class Paths
{
    private static string root;

    public static string GameRootPath => root ??= Directory.GetCurrentDirectory();
    public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
    public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

    public static void SetGameRoot(string path)
    {
        root = Path.GetFullPath(path);
    }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    // Set by the chainloader around AddComponent, so the constructor knows which file the plug-in came from.
    internal static string PendingLocation;

    private readonly string location;
    private PluginInfo info;
    private ManualLogSource logger;
    private ConfigFile config;

    protected BaseUnityPlugin()
    {
        location = PendingLocation;
    }

    public PluginInfo Info
    {
        get
        {
            if (info == null)
            {
                BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
                if (metadata == null)
                {
                    throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it has no BepInPlugin attribute.");
                }
                info = new PluginInfo { Metadata = metadata, Location = location ?? GetType().Assembly.Location };
            }
            return info;
        }
    }

    protected ManualLogSource Logger => logger ??= new ManualLogSource(Info.Metadata.Name);

    public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), false, Info.Metadata);
}

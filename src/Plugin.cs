/*
 * The BepInEx entry point. On load it publishes the logger and plugin folder, binds config entries
 * into static fields, installs the Harmony patches, and creates one persistent, hidden host object
 * that carries the mod's components. Config is bound before any component is added, because Unity
 * runs each component's Awake inside AddComponent on an active object. The components are added in
 * a fixed order, which is also the order in which their Awake methods run.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace JetCheatMod
{
    /// <summary>
    /// The plugin id "JetCheat" is also used as the Harmony id below.
    /// </summary>
    [BepInPlugin("JetCheat", "Company Jets", "1.18.1")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Stays null until Awake runs.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<string> MenuKeys;
        internal static ConfigEntry<float> MouseSensitivity;
        internal static ConfigEntry<bool> InvertMouse;
        internal static ConfigEntry<float> MinSpeed;
        internal static ConfigEntry<float> MaxSpeed;
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<bool> GunsHurtEnemies;
        internal static ConfigEntry<float> BlastRadius;
        internal static ConfigEntry<int> PlayerShotsToKill;
        internal static ConfigEntry<int> JetHitsToShootDown;
        internal static ConfigEntry<bool> LeadMarker;
        internal static ConfigEntry<int> BotHitsToShootDown;
        internal static ConfigEntry<int> BotHitsToShootYouDown;
        internal static ConfigEntry<int> BotShotsToKillYou;
        internal static ConfigEntry<bool> BulletsBreakTrees;
        internal static ConfigEntry<float> SpaceHeight;
        internal static ConfigEntry<float> CloudHeight;
        internal static ConfigEntry<float> PlanetHeight;
        internal static ConfigEntry<float> PlanetShrink;
        internal static ConfigEntry<bool> Clouds;
        internal static ConfigEntry<float> MoonGlow;
        internal static ConfigEntry<float> ViewDistance;
        internal static ConfigEntry<int> MaxMoons;
        internal static ConfigEntry<string> SpaceBundle;
        internal static ConfigEntry<float> ModelLength;
        internal static ConfigEntry<float> ModelScale;
        internal static ConfigEntry<string> ModelRotationText;
        /// <summary>
        /// The directory that holds the plugin's assembly.
        /// </summary>
        internal static string Folder;

        private void Awake()
        {
            Log = Logger;
            Folder = Path.GetDirectoryName(Info.Location);
            AutoTest.ProtectSettings();
            // Bind returns the value already saved in the config file, and the default only fills
            // in when the entry is missing.
            MenuKeys = Config.Bind("Menu", "OpenKeys", "yui",
                "Letters pressed together to open or close the cheat menu.");
            // Values outside an AcceptableValueRange are clamped into it.
            MouseSensitivity = Config.Bind("Jet", "MouseSensitivity", .12f,
                new ConfigDescription("How fast the jet turns when you move the mouse.",
                new AcceptableValueRange<float>(.02f, .5f)));
            InvertMouse = Config.Bind("Jet", "InvertMouse", false,
                "True: moving the mouse up points the nose down, like a flight sim.");
            // MinSpeed and MaxSpeed have no range, so nothing here keeps the minimum below the
            // maximum.
            MinSpeed = Config.Bind("Jet", "MinSpeed", 15f,
                "Slowest speed in metres per second (S).");
            MaxSpeed = Config.Bind("Jet", "MaxSpeed", 110f,
                "Fastest speed in metres per second (W).");
            Volume = Config.Bind("Jet", "Volume", .6f,
                new ConfigDescription("Engine and gun volume.",
                new AcceptableValueRange<float>(0f, 1f)));
            GunsHurtEnemies = Config.Bind("Jet", "GunsHurtEnemies", true,
                "Bullets damage monsters in their blast.");
            BlastRadius = Config.Bind("Jet", "BlastRadius", 5f,
                new ConfigDescription(
                    "Each bullet bursts where it lands and hits everything within " +
                    "this many metres.",
                    new AcceptableValueRange<float>(.5f, 20f)));
            // 0 is within range and turns bullet damage to players on foot off.
            PlayerShotsToKill = Config.Bind("Jet", "PlayerShotsToKill", 50,
                new ConfigDescription(
                    "How many bullet blasts it takes to kill a player on foot. 0 = " +
                    "bullets don't hurt players. Pilots in a jet are never hurt by " +
                    "bullets; their jet is.",
                    new AcceptableValueRange<int>(0, 100)));
            JetHitsToShootDown = Config.Bind("Dogfight", "JetHitsToShootDown", 150,
                new ConfigDescription(
                    "How many hits a jet takes before it is shot down (the guns " +
                    "fire 14 bullets a second).",
                    new AcceptableValueRange<int>(1, 2000)));
            LeadMarker = Config.Bind("Dogfight", "LeadMarker", true,
                "Show where to aim in front of other jets.");
            BotHitsToShootDown = Config.Bind("Bot", "BotHitsToShootDown", 30,
                new ConfigDescription("Code 147 bot: how many of your hits it takes.",
                new AcceptableValueRange<int>(1, 2000)));
            BotHitsToShootYouDown = Config.Bind("Bot", "BotHitsToShootYouDown", 40,
                new ConfigDescription("Code 147 bot: how many of its hits shoot down " +
                "your jet.",
                new AcceptableValueRange<int>(1, 2000)));
            BotShotsToKillYou = Config.Bind("Bot", "BotShotsToKillYou", 25,
                new ConfigDescription("Code 147 bot: how many of its hits kill you on " +
                "foot.",
                new AcceptableValueRange<int>(1, 100)));
            BulletsBreakTrees = Config.Bind("Jet", "BulletsBreakTrees", true,
                "Bullet blasts knock down trees.");
            Clouds = Config.Bind("Sky", "Clouds", true,
                "Show the sea of clouds when you fly high.");
            MaxMoons = Config.Bind("Sky", "MaxMoons", 16,
                new ConfigDescription("How many other moons hang in space (moon " +
                "mods can add many).",
                new AcceptableValueRange<int>(0, 60)));
            ViewDistance = Config.Bind("Jet", "ViewDistance", 2500f,
                new ConfigDescription(
                    "How far you can see while flying (metres). Lower it on a " +
                    "slow PC.",
                    new AcceptableValueRange<float>(400f, 8000f)));
            MoonGlow = Config.Bind("Sky", "MoonGlow", .6f,
                new ConfigDescription(
                    "How brightly the moons in space light up by themselves.",
                    new AcceptableValueRange<float>(0f, 3f)));
            // The cloud, space and planet heights are separate entries, and nothing here enforces
            // their default order of 300 < 650 < 1300.
            CloudHeight = Config.Bind("Sky", "CloudLayerHeight", 300f,
                "Metres above where you took off where the cloud sea starts.");
            SpaceHeight = Config.Bind("Sky", "SpaceHeight", 650f,
                "Metres above where you took off at which space starts to fade " +
                "in (fully there 200 m higher).");
            PlanetHeight = Config.Bind("Sky", "PlanetHeight", 1300f,
                "Metres above where you took off at which the clouds clear and " +
                "your moon shows as a globe below.");
            PlanetShrink = Config.Bind("Sky", "PlanetShrink", .004f,
                new ConfigDescription(
                    "How fast your moon's globe shrinks as you keep climbing.",
                    new AcceptableValueRange<float>(.0005f, .05f)));
            SpaceBundle = Config.Bind("Sky", "SpaceBundle", "",
                "Full path to ShipWindows' ship_window file. Empty = look in the " +
                "mod manager profiles.");
            ModelLength = Config.Bind("Custom model", "ModelLength", 11f,
                "Your jet.obj is scaled so its longest side is this many metres.");
            // 0 means ModelLength decides the scale.
            ModelScale = Config.Bind("Custom model", "ModelScale", 0f,
                "Exact scale for jet.obj instead of ModelLength. 0 = use ModelLength.");
            // Stored as text, not as a vector.
            ModelRotationText = Config.Bind("Custom model", "ModelRotation", "0, 0, 0",
                "Turns jet.obj (degrees x, y, z) so its nose points forward. Try " +
                "\"0, 180, 0\" or \"-90, 0, 0\" if it flies sideways.");

            // The patches go in before any component exists.
            Patches.Apply(new Harmony("JetCheat"));
            GameObject host = new GameObject("JetCheat");
            // Hidden and marked DontDestroyOnLoad, the host survives scene loads and stays out of
            // the hierarchy.
            host.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<CustomAssets>();
            host.AddComponent<Effects>();
            host.AddComponent<CheatMenu>();
            host.AddComponent<SelfTest>();
            host.AddComponent<Snapshot>();
            host.AddComponent<Net>();
            host.AddComponent<RemoteJets>();
            host.AddComponent<Dogfight>();
            host.AddComponent<Bot>();
            host.AddComponent<Walkie>();
            host.AddComponent<Jump>();
            host.AddComponent<AutoTest>();
            host.AddComponent<JetFlight>();
            // The startup message names the menu keys as CheatMenu.KeysLabel formats them.
            Log.LogInfo("Company Jets ready. Press " +
                CheatMenu.KeysLabel() + " together in game to open the cheat menu.");
        }
    }
}

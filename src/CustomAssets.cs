/*
 * Reads optional replacement assets from the "assets" folder inside the plugin folder and
 * publishes them through static fields that other code reads. A null field or empty list means the
 * built-in version stays in use. Awake makes the folder and a README, takes the configured
 * rotation, then loads the jet model with its jet.txt settings, the cockpit with cockpit.txt, and
 * the parachute, all in that frame. Only then does it start a coroutine for the four sounds, so
 * the clip fields stay null until their requests finish. Each model loader catches its own
 * exceptions, logs a warning and clears its mesh, so a broken file leaves the others working.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace JetCheatMod;

// The jet model, the cockpit, the parachute and the flight sounds can all be replaced: put the files in the assets folder next to the
// plugin, they are read once on every game start. Anything left out keeps the built-in version, so an empty folder changes nothing.
internal sealed class CustomAssets : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; LoadImage and CockpitTexture combine paths with it, so they depend on Awake
    /// having run first.
    /// </summary>
    internal static string Folder;
    internal static Mesh JetMesh;
    internal static Texture2D JetTexture, JetNormal, JetMask;
    internal static Vector3 ModelRotation;
    internal static float ModelLength;       // metres, nose to tail, from jet.txt
    /// <summary>
    /// Replaced by the part list ObjLoader returns for jet.obj; it stays empty when there is no
    /// custom model.
    /// </summary>
    internal static List<string> JetParts = new List<string>();
    internal static Dictionary<string, ObjLoader.Material> JetMaterials = new Dictionary<string, ObjLoader.Material>();
    internal static List<Vector3> Engines = new List<Vector3>();     // model space engine positions
    internal static float FlameWidth;                                // metres, from jet.txt
    internal static AudioClip Engine, Afterburner, Wind, Gun;
    internal static Mesh CockpitMesh, CockpitStick, CockpitThrottle;
    internal static List<string> CockpitParts = new List<string>();
    internal static Vector3 StickPivot, ThrottlePivot;               // where the stick and the throttle pivot in model space
    /// <summary>
    /// Null unless cockpit.txt gives all three screens.
    /// </summary>
    internal static Vector3[][] CockpitScreens;                      // left, centre, right: three points each in model space
    /// <summary>
    /// Keyed "part_kind"; a missing file is stored as null so it is not looked up on disk again.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> cockpitTextures = new Dictionary<string, Texture2D>();
    internal static Mesh ParachuteMesh;
    internal static Texture2D ParachuteTexture, ParachuteNormal;

    private void Awake()
    {
        Folder = Path.Combine(Plugin.Folder, "assets");
        try
        {
            // Failure here is only logged; loading still runs, and the File.Exists checks below
            // then find nothing.
            if (!Directory.Exists(Folder)) Directory.CreateDirectory(Folder);
            var readme = Path.Combine(Folder, "README.txt");
            if (!File.Exists(readme)) File.WriteAllText(readme, Help);
        }
        catch (Exception e) { Plugin.Log.LogWarning("Could not make the assets folder: " + e.Message); }
        // The config rotation comes first; a "rotation" line in jet.txt, read later in LoadModel,
        // overrides it.
        ModelRotation = ParseVector(Plugin.ModelRotationText.Value);
        // Reset so that without a "length" line in jet.txt the length reads 0.
        ModelLength = 0f;
        LoadModel();
        LoadCockpit();
        LoadParachute();
        // Sounds come through UnityWebRequest, which has to be waited on across frames, so they
        // load in a coroutine.
        StartCoroutine(LoadSounds());
    }

    /// <summary>
    /// Reads up to three comma-separated floats with the invariant culture, so "1.5" parses in any
    /// locale. Null gives zero, and a missing or unparseable part stays 0: "0, 180" gives (0, 180,
    /// 0) and "x, 2, 3, 4" gives (0, 2, 3).
    /// </summary>
    private static Vector3 ParseVector(string text)
    {
        var parts = (text ?? "").Split(',');
        var vector = Vector3.zero;
        for (int i = 0; i < 3 && i < parts.Length; i++)
        {
            float value;
            if (float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) vector[i] = value;
        }
        return vector;
    }

    private static void LoadModel()
    {
        var file = Path.Combine(Folder, "jet.obj");
        if (!File.Exists(file)) return;
        try
        {
            string textureName;
            // Passing the static fields as out arguments replaces JetParts and JetMaterials with
            // the loader's results.
            JetMesh = ObjLoader.Load(file, out textureName, out JetParts, out JetMaterials);
            Plugin.Log.LogInfo("Custom jet model: " + JetMesh.vertexCount + " points, parts: " + string.Join(", ", JetParts.ToArray()));
            // Called only after the mesh loads, so jet.txt has no effect without jet.obj.
            ReadModelSettings();
            JetNormal = LoadImage("jet_normal.png", true);
            JetMask = LoadImage("jet_mask.png", true);
            // The texture named by the model comes first, then jet.png, then jet.jpg; the first
            // that decodes is used and the rest are not read.
            var candidates = new List<string>();
            if (!string.IsNullOrEmpty(textureName)) candidates.Add(Path.Combine(Folder, textureName));
            candidates.Add(Path.Combine(Folder, "jet.png"));
            candidates.Add(Path.Combine(Folder, "jet.jpg"));
            foreach (var path in candidates)
            {
                if (!File.Exists(path)) continue;
                // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded
                // image.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                if (texture.LoadImage(File.ReadAllBytes(path)))
                {
                    texture.filterMode = FilterMode.Trilinear;
                    texture.anisoLevel = 8;
                    // HideAndDontSave keeps the texture out of the hierarchy and stops Unity
                    // unloading it as unused, so it lives for the whole session.
                    texture.hideFlags = HideFlags.HideAndDontSave;
                    JetTexture = texture;
                    Plugin.Log.LogInfo("Custom jet texture: " + Path.GetFileName(path));
                    break;
                }
                // One that fails to decode is freed before the next is tried.
                UnityEngine.Object.Destroy(texture);
            }
        }
        catch (Exception e)
        {
            // Clearing the mesh puts the built-in jet back if loading threw partway.
            JetMesh = null;
            Plugin.Log.LogWarning("Could not load jet.obj: " + e.Message);
        }
    }

    // Optional jet.txt next to the model, lines like "rotation = 0, 180, 0", "length = 16", "flamewidth = 1.2" or one "engine = x, y, z"
    // per engine.
    private static void ReadModelSettings()
    {
        var file = Path.Combine(Folder, "jet.txt");
        if (!File.Exists(file)) return;
        foreach (var raw in File.ReadAllLines(file))
        {
            // Splits only at the first '=', so the value may hold further '='; lines without '='
            // and unknown keys are ignored. Keys are matched case-insensitively, and a later line
            // replaces an earlier one except "engine", which adds a point.
            var parts = raw.Split(new[] { '=' }, 2);
            if (parts.Length != 2) continue;
            var key = parts[0].Trim().ToLowerInvariant();
            if (key == "rotation") ModelRotation = ParseVector(parts[1]);
            else if (key == "engine") Engines.Add(ParseVector(parts[1]));   // one line per engine
            else if (key == "flamewidth")
            {
                float width;
                // A value that fails to parse leaves the earlier width unchanged.
                if (float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out width)) FlameWidth = width;
            }
            else if (key == "length")
            {
                float length;
                if (float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out length)) ModelLength = length;
            }
        }
        Plugin.Log.LogInfo("Model settings from jet.txt: rotation " + ModelRotation + ", length " + ModelLength + ", engines " + Engines.Count);
    }

    // An optional cockpit model: cockpit.obj in the assets folder, with optional cockpit_stick.obj and cockpit_throttle.obj, and
    // cockpit.txt giving the stick and throttle pivots and the three screen positions.
    private static void LoadCockpit()
    {
        var file = Path.Combine(Folder, "cockpit.obj");
        if (!File.Exists(file)) return;
        try
        {
            string textureName;
            Dictionary<string, ObjLoader.Material> materials;
            CockpitMesh = ObjLoader.Load(file, out textureName, out CockpitParts, out materials);
            // Bounded by both counts in case the part names and submeshes differ; emptying a
            // submesh hides it while keeping submesh indices matched to CockpitParts.
            for (int i = 0; i < CockpitParts.Count && i < CockpitMesh.subMeshCount; i++)
                if (CockpitParts[i].ToLowerInvariant().Contains("glass"))
                    CockpitMesh.SetTriangles(new int[0], i);   // glass parts are not drawn
            var stick = Path.Combine(Folder, "cockpit_stick.obj");
            var throttle = Path.Combine(Folder, "cockpit_throttle.obj");
            // An exception from either of these reaches the catch below and clears CockpitMesh as
            // well.
            if (File.Exists(stick)) CockpitStick = ObjLoader.Load(stick, out textureName);
            if (File.Exists(throttle)) CockpitThrottle = ObjLoader.Load(throttle, out textureName);
            var screens = new Vector3[3][];
            var settings = Path.Combine(Folder, "cockpit.txt");
            if (File.Exists(settings)) foreach (var raw in File.ReadAllLines(settings))
            {
                var parts = raw.Split(new[] { '=' }, 2);
                // A "#" line is skipped as a comment; lines without '=' are skipped anyway.
                if (parts.Length != 2 || raw.TrimStart().StartsWith("#")) continue;
                var key = parts[0].Trim().ToLowerInvariant();
                if (key == "stick") StickPivot = ParseVector(parts[1]);
                else if (key == "throttle") ThrottlePivot = ParseVector(parts[1]);
                else if (key.StartsWith("screen_"))
                {
                    var points = parts[1].Split('|');
                    // The value holds three points split by '|', as in "screen_left = 0,1,2 |
                    // 1,1,2 | 0,0,2". Any screen_ key other than left or center fills slot 2, and
                    // a value without exactly three points is ignored.
                    if (points.Length == 3) screens[key == "screen_left" ? 0 : key == "screen_center" ? 1 : 2] = new[] { ParseVector(points[0]), ParseVector(points[1]), ParseVector(points[2]) };
                }
            }
            // All or nothing: with any screen missing, no screen positions are published.
            CockpitScreens = screens[0] != null && screens[1] != null && screens[2] != null ? screens : null;
            Plugin.Log.LogInfo("Cockpit model: " + CockpitMesh.vertexCount + " points, parts: " + string.Join(", ", CockpitParts.ToArray()) + (CockpitScreens != null ? ", 3 screens" : ", no screen positions"));
        }
        catch (Exception e)
        {
            CockpitMesh = null;
            Plugin.Log.LogWarning("Could not load cockpit.obj: " + e.Message);
        }
    }

    // Cockpit part textures: cockpit_<part>_<kind>.jpg or .png, loaded once and cached, a missing one is cached as null. Albedo and
    // emissive load as colour, every other kind as linear data.
    internal static Texture2D CockpitTexture(string part, string kind)
    {
        // For ("panel", "albedo") this tries cockpit_panel_albedo.jpg and then .png, loading as
        // colour; a kind such as "normal" loads as linear data.
        var key = part + "_" + kind;
        Texture2D texture;
        // TryGetValue tells "never looked up" apart from a cached null, so missing files are not
        // checked again.
        if (!cockpitTextures.TryGetValue(key, out texture))
            cockpitTextures[key] = texture = LoadImage("cockpit_" + key + ".jpg", kind != "albedo" && kind != "emissive")
                                          ?? LoadImage("cockpit_" + key + ".png", kind != "albedo" && kind != "emissive");
        return texture;
    }

    // An optional parachute: parachute.obj in the assets folder plus optional parachute.png and parachute_normal.png.
    private static void LoadParachute()
    {
        var file = Path.Combine(Folder, "parachute.obj");
        if (!File.Exists(file)) return;
        try
        {
            string textureName;
            ParachuteMesh = ObjLoader.Load(file, out textureName);
            ParachuteTexture = LoadImage("parachute.png", false);
            // Loaded as linear data because it holds normals, while parachute.png loads as colour.
            ParachuteNormal = LoadImage("parachute_normal.png", true);
            Plugin.Log.LogInfo("Parachute model: " + ParachuteMesh.vertexCount + " points, " + ParachuteMesh.bounds.size.ToString("0.0"));
        }
        catch (Exception e)
        {
            ParachuteMesh = null;
            Plugin.Log.LogWarning("Could not load parachute.obj: " + e.Message);
        }
    }

    private static Texture2D LoadImage(string name, bool linear)
    {
        var path = Path.Combine(Folder, name);
        if (!File.Exists(path)) return null;
        // The last argument marks normal and mask data as linear, so sampling applies no sRGB
        // conversion; mipmaps are on for trilinear filtering.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
        // A file that fails to decode has its placeholder destroyed and gives null, the same as a
        // missing file.
        if (!texture.LoadImage(File.ReadAllBytes(path)))
        {
            UnityEngine.Object.Destroy(texture);
            return null;
        }
        texture.filterMode = FilterMode.Trilinear;
        texture.anisoLevel = 8;
        texture.hideFlags = HideFlags.HideAndDontSave;
        Plugin.Log.LogInfo("Custom jet texture: " + name);
        return texture;
    }

    private IEnumerator LoadSounds()
    {
        string[] names = { "engine", "afterburner", "wind", "gun" };
        foreach (var name in names)
        {
            string path = null;
            var type = AudioType.UNKNOWN;
            // Only one file per sound is used: the first extension found on disk.
            var formats = new Dictionary<string, AudioType> { { ".wav", AudioType.WAV }, { ".ogg", AudioType.OGGVORBIS }, { ".mp3", AudioType.MPEG } };
            foreach (var f in formats)
            {
                string candidate = Path.Combine(Folder, name + f.Key);
                if (File.Exists(candidate))
                {
                    path = candidate;
                    type = f.Value;
                    break;
                }
            }
            if (path == null) continue;
            // The local path is turned into a URI because UnityWebRequest takes a URI; the using
            // block disposes the request even when the loop continues.
            using (var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type))
            {
                // Waits until the file is read; a failed request logs and skips only that sound.
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogWarning("Could not load " + Path.GetFileName(path) + ": " + request.error);
                    continue;
                }
                var clip = DownloadHandlerAudioClip.GetContent(request);
                clip.name = name;
                switch (name)
                {
                    case "engine": Engine = clip; break;
                    case "afterburner": Afterburner = clip; break;
                    case "wind": Wind = clip; break;
                    // "gun" is the only name left to reach the default case.
                    default: Gun = clip; break;
                }
                Plugin.Log.LogInfo("Custom sound: " + Path.GetFileName(path));
            }
        }
    }

    /// <summary>
    /// Written only when README.txt is missing, so an edited README is left alone.
    /// </summary>
    private const string Help =
        "Put your own files here and restart the game. Anything missing uses the built-in version.\n\n" +
        "  jet.obj          the jet model (nose pointing forward, +Z; use ModelRotation in the config if it isn't)\n" +
        "  jet.png          its texture (or any .png/.jpg named in jet.mtl as map_Kd)\n" +
        "  engine.wav       engine loop            (.wav, .ogg or .mp3)\n" +
        "  afterburner.wav  afterburner loop, plays while holding W\n" +
        "  wind.wav         rushing air loop, louder with speed\n" +
        "  gun.wav          one shot of the guns\n" +
        "\nOnly use files you are allowed to use (for example CC0 from freesound.org, Poly Pizza, Quaternius).\n";
}

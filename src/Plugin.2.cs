/*
 * Synthesizes the jet's sounds, saves screenshots on Ctrl+P, breaks trees around a point, and
 * keeps walkie-talkie talking state while flying. Sfx makes each clip from seeded noise passed
 * through one-pole low-pass filters, subtracting two filters to get a band, and Finish crossfades
 * looping clips and scales them to a set peak. Snapshot polls the keyboard and runs a coroutine
 * that captures the screen, appends a line to notes.txt and shows a message only after the
 * capture. Trees finds tree-shaped colliders on one layer through a shared buffer and takes each
 * out of the puma's list before destroying it. Walkie polls the local player each frame, sends
 * state changes through Net, and keeps remote broadcasters flagged as speaking.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace JetCheatMod;

static class Sfx
{
    /// <summary>
    /// Sample rate for every clip and for each filter's coefficient, so 44100 samples make one
    /// second.
    /// </summary>
    const int Rate = 44100;

    /// <summary>
    /// Maps NextDouble's range of 0 to 1 onto -1 to 1.
    /// </summary>
    static float Noise(System.Random random) => (float)(random.NextDouble() * 2 - 1);

    internal static AudioClip Engine()
    {
        // Four seconds, 176400 samples, of which Finish trims 4410 to make the loop.
        const int length = Rate * 4;
        var data = new float[length];
        // A fixed seed makes the same clip on every run.
        var random = new System.Random(7);
        Low core = new Low(900), body = new Low(120), air = new Low(70), whine = new Low(5000), mids = new Low(1800);
        for (int i = 0; i < length; i++)
        {
            float t = i / (float)Rate, n = Noise(random);
            // Subtracting a lower low-pass from a higher one of the same noise leaves a rough
            // band, here what lies between the two cutoffs.
            float bodyLayer = core.Run(n) - body.Run(n);      // 120-900 Hz thrust
            float airLayer  = air.Run(n) * 3f;                // low air rush
            float highs     = whine.Run(n) - mids.Run(n);     // 1.8-5 kHz hiss
            // sin(πt) has a two-second period, so the tone's level swings between 0.92 and 1.08.
            float load      = 1f + 0.08f * Mathf.Sin(Mathf.PI * t);
            // These are angular frequencies; dividing by 2π gives hertz, so 2073.4512 is about 330
            // Hz and the others about 660, 1321 and 2643 Hz.
            float tone      = (Mathf.Sin(2073.4512f * t) * 0.05f
                            +  Mathf.Sin(4150.044f * t) * 0.035f
                            +  Mathf.Sin(8300.088f * t) * 0.02f
                            +  Mathf.Sin(16603.318f * t) * 0.01f) * load;
            // 257.6106 divided by 2π is about 41 Hz.
            float growl     = Mathf.Sin(257.6106f * t) * 0.12f;
            data[i] = bodyLayer * 2.2f + airLayer * 0.9f + highs * 0.25f + tone + growl;
        }
        return Finish(data, "JetEngine", loop: true, peak: 0.85f);
    }

    internal static AudioClip Afterburner()
    {
        const int length = Rate * 3;
        var data = new float[length];
        var random = new System.Random(19);
        var flame = new Low(450f);
        var drive = new Low(60f);
        var air = new Low(2500f);
        float crackle = 0f;
        for (int i = 0; i < length; i++)
        {
            float n = Noise(random);
            // At 0.0009 per sample a crackle starts about 40 times a second on average.
            if (random.NextDouble() < 0.0009) crackle = 1f;
            // Decaying by 0.9985 per sample halves the crackle in about 462 samples, roughly 10
            // ms.
            crackle *= 0.9985f;
            // The large gains only set the balance between layers, since Finish rescales the whole
            // clip afterwards.
            float bodyLayer = flame.Run(n) * 4f + drive.Run(n) * 5f;
            // The 2500 Hz layer sounds only while a crackle is still decaying.
            float airLayer  = air.Run(n) * crackle * 2.5f;
            data[i] = bodyLayer + airLayer;
        }
        return Finish(data, "JetAfterburner", loop: true, peak: 0.9f);
    }

    internal static AudioClip Wind()
    {
        const int length = Rate * 4;
        var data = new float[length];
        var random = new System.Random(23);
        Low body = new Low(1400f), hiss = new Low(250f);
        for (int i = 0; i < length; i++)
        {
            float t = i / (float)Rate, n = Noise(random);
            // Both sines fit whole cycles into four seconds, and their product lies between -1 and
            // 1, so gust moves between 0.5 and 1.0.
            float gust = 0.75f + 0.25f * Mathf.Sin(Mathf.PI * 0.5f * t) * Mathf.Sin(Mathf.PI * 1.5f * t);
            // Keeps the band between 250 and 1400 Hz.
            data[i] = (body.Run(n) - hiss.Run(n)) * 2.5f * gust;
        }
        return Finish(data, "JetWind", loop: true, peak: 0.8f);
    }

    internal static AudioClip Gun()
    {
        // 7055 samples is about 0.16 s, the same span the boom's pitch sweep uses.
        const int length = 7055;
        var data = new float[length];
        var random = new System.Random(3);
        var snap = new Low(1800);
        var body = new Low(220);
        for (int i = 0; i < length; i++)
        {
            float t = i / (float)Rate;
            float n = Noise(random);
            float low = snap.Run(n);
            // Noise minus its 1800 Hz low-pass leaves the part above that cutoff, which falls to
            // 1/e in about 6 ms.
            float bright = (n - low) * Mathf.Exp(-t * 160) * 1.2f;
            float fire = low * Mathf.Exp(-t * 32) * 2.2f;
            // The pitch slides from 95 Hz toward 45 Hz across the clip's 0.16 s.
            float boom = Mathf.Sin(2 * Mathf.PI * Mathf.Lerp(95, 45, t / 0.16f) * t) * Mathf.Exp(-t * 26) * 0.9f;
            float weight = body.Run(n) * Mathf.Exp(-t * 14) * 1.5f;
            data[i] = bright + fire + boom + weight;
        }
        return Finish(data, "JetGun", loop: false, peak: 0.95f);
    }

    static AudioClip Finish(float[] data, string name, bool loop, float peak)
    {
        // The last 4410 samples, 0.1 s, are faded into the first 4410 and dropped, so the new end
        // leads straight back into what was the old tail; the Engine clip shrinks from 176400 to
        // 171990 samples, and a clip must be longer than 4410 samples.
        if (loop)
        {
            const int blend = 4410;
            var blended = new float[data.Length - blend];
            for (int i = 0; i < blended.Length; i++)
                blended[i] = i < blend
                    ? Mathf.Lerp(data[data.Length - blend + i], data[i], i / (float)blend)
                    : data[i];
            data = blended;
        }
        // Starting above zero keeps a silent clip from dividing by zero.
        float limit = 0.0001f;
        foreach (var v in data) limit = Mathf.Max(limit, Mathf.Abs(v));
        // Scales so the loudest sample equals peak, for example 0.85 for the engine.
        for (int i = 0; i < data.Length; i++) data[i] = data[i] / limit * peak;
        // One channel at Rate, not streamed, filled in full by SetData.
        var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    // One-pole low-pass.
    sealed class Low
    {
        readonly float a;
        /// <summary>
        /// The filter's memory carries from one Run call to the next, so each instance serves one
        /// stream of samples.
        /// </summary>
        float y;
        /// <summary>
        /// The coefficient grows with cutoff: 900 Hz gives about 0.12, and 120 Hz about 0.017.
        /// </summary>
        public Low(float cutoff) { a = 1f - Mathf.Exp(-2f * Mathf.PI * cutoff / Rate); }
        /// <summary>
        /// Each sample moves the output a fraction a of the way toward the input.
        /// </summary>
        public float Run(float x) { y += a * (x - y); return y; }
    }
}

sealed class Snapshot : MonoBehaviour
{
    string message;
    float messageUntil;
    GUIStyle style;
    /// <summary>
    /// Set for the whole coroutine so a held key or a repeat press cannot start a second capture.
    /// </summary>
    bool busy;

    void Update()
    {
        var keys = Keyboard.current;
        // Keyboard.current is null when no keyboard is present.
        if (keys == null || busy) return;
        bool ctrl = keys.leftCtrlKey.isPressed || keys.rightCtrlKey.isPressed;
        // wasPressedThisFrame is true only on the frame the key goes down, so one press starts one
        // capture.
        if (ctrl && keys.pKey.wasPressedThisFrame) StartCoroutine(Take());
    }

    System.Collections.IEnumerator Take()
    {
        busy = true;
        var folder = Path.Combine(Plugin.Folder, "screenshots");
        // Local time to the second, which is why the loop below numbers duplicates.
        var stamp = "shot_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        var name = stamp + ".png";
        // A second shot within the same second gets a number instead of overwriting the first.
        for (int n = 2; File.Exists(Path.Combine(folder, name)); n++) name = stamp + "_" + n + ".png";
        try
        {
            Directory.CreateDirectory(folder);
            // Unity writes this capture at the end of the frame, which is why the message waits
            // two frames.
            ScreenCapture.CaptureScreenshot(Path.Combine(folder, name));
            var round = StartOfRound.Instance;
            var moon = round != null && round.currentLevel != null ? round.currentLevel.PlanetName : "?";
            File.AppendAllText(Path.Combine(folder, "notes.txt"),
                name + "  moon " + moon + ", " + (JetFlight.Instance != null ? JetFlight.Instance.Describe() : "") + Environment.NewLine);
            message = "SCREENSHOT SAVED";
            Plugin.Log.LogInfo("Screenshot saved: " + name);
        }
        catch (Exception e)
        {
            message = "SCREENSHOT FAILED";
            Plugin.Log.LogWarning("Screenshot failed: " + e.Message);
        }
        yield return null;
        yield return null;   // show the message only after the capture, so it stays out of the shot
        // The message was set earlier, but OnGUI hides it until messageUntil moves forward here;
        // unscaled time keeps the 1.5 s unaffected by time scale.
        messageUntil = Time.unscaledTime + 1.5f;
        busy = false;
    }

    void OnGUI()
    {
        // Draws only in the repaint pass and only until the message expires.
        if (Time.unscaledTime > messageUntil || Event.current.type != EventType.Repaint) return;
        // The style is built once and reused; only its size is updated each frame.
        if (style == null)
        {
            style = Pixel.Label();
            style.fontStyle = FontStyle.Bold;
            style.alignment = TextAnchor.UpperRight;
            style.normal.textColor = new Color(0.45f, 1f, 0.55f);
        }
        // 20 px at 1080 lines, scaled by height with a floor of 12; at 720 lines it is 13.
        style.fontSize = Mathf.Max(12, (int)(20f * Screen.height / 1080f));
        // Right-aligned in a box ending 20 px from the right edge, 44 px from the top.
        Pixel.Label(new Rect(0, 44, Screen.width - 20, 40), message, style);
    }
}

// Breaking trees, and keeping the puma's tree list in step with it.
static class Trees
{
    /// <summary>
    /// Physics layer searched, used as the mask 1 &lt;&lt; 25.
    /// </summary>
    internal const int Layer = 25;

    // A game tree is tall and narrow; surfaces and structures are wide and flat,
    // which is what rules them out.
    internal static bool IsTree(Collider collider)
    {
        if (collider is TerrainCollider) return false;
        if (collider.gameObject.CompareTag("Snowman")) return false;
        var size = collider.bounds.size;
        // A 10 m tall, 2 m wide collider counts; a 30 m wide rock or a 70 m tall tower does not.
        return size.y > 1.5f && size.y < 60 && Mathf.Max(size.x, size.z) < 25;
    }

    internal static bool AnyNear(Vector3 point, float radius)
    {
        // At most 32 colliders come back; any beyond the buffer are ignored.
        int count = Physics.OverlapSphereNonAlloc(point, radius, found, 1 << Layer, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
            if (found[i] != null && IsTree(found[i])) return true;
        return false;
    }

    // OverlapSphere allocates a fresh array every call; this one is reused.
    static readonly Collider[] found = new Collider[32];

    // Returns how many were removed.
    internal static int Break(Vector3 point, float radius)
    {
        var round = RoundManager.Instance;
        // Without a RoundManager nothing is broken and 0 is returned.
        if (round == null) return 0;
        int count = Physics.OverlapSphereNonAlloc(point, radius, found, 1 << Layer, QueryTriggerInteraction.Ignore);
        int removed = 0;
        // A tree with several colliders is removed and counted once.
        var seen = new HashSet<GameObject>();

        PumaAI puma = null; bool pumaLookedUp = false;
        for (int i = 0; i < count; i++)
        {
            var collider = found[i];
            if (collider == null || !IsTree(collider)) continue;
            var tree = collider.gameObject;
            if (!seen.Add(tree)) continue;

            var at = tree.transform.position;
            // FindObjectOfType runs at most once per call, and only when a tree is found.
            if (!pumaLookedUp) { puma = Object.FindObjectOfType<PumaAI>(); pumaLookedUp = true; }
            if (puma != null)
            {
                // Any error from RemoveTree is ignored so the tree is still destroyed.
                try { puma.RemoveTree(tree); } catch (Exception) { }
            }
            // Destroy takes effect at the end of the frame; the position was read beforehand.
            Object.Destroy(tree);
            removed++;

            // The same sound a hit tree makes when the game does it itself.
            if (round.breakTreePrefab != null)
            {
                var fx = Object.Instantiate(round.breakTreePrefab, at + Vector3.up, Quaternion.identity);
                var source = fx.GetComponent<AudioSource>();
                if (source != null)
                {
                    // Integer Random.Range excludes its maximum, so each clip has an even chance.
                    var clip = Random.Range(0, 2) == 0 ? round.breakTreeAudio1 : round.breakTreeAudio2;
                    if (clip != null) { source.clip = clip; source.Play(); }
                }
            }
        }
        // Number of distinct tree objects destroyed.
        return removed;
    }
}

// Plays the game's own walkie-talkie click and marks players as talking on the
// walkie-talkie while they fly and broadcast, in both directions.
sealed class Walkie : MonoBehaviour
{
    /// <summary>
    /// Set by Awake, so it points to the most recently created component.
    /// </summary>
    internal static Walkie Instance;
    bool transmitting;
    /// <summary>
    /// Records that holding the radio was forced here, so only that is undone later.
    /// </summary>
    bool forcedHolding;
    /// <summary>
    /// Client ids of remote players currently broadcasting, kept by OnTalk.
    /// </summary>
    readonly HashSet<ulong> talking = new HashSet<ulong>();
    AudioSource clicks;
    AudioClip[] startSounds, stopSounds;
    bool searched;
    GameObject walkiePrefab;     // the game's own model, used to dress the cockpit's

    internal bool Transmitting => transmitting;

    /// <summary>
    /// Transmits while flying without F being held.
    /// </summary>
    internal bool TestTalk { get; set; }

    // Anyone broadcasting on the walkie-talkies, for the cockpit display.
    internal int OthersTalking => talking.Count;

    void Awake()
    {
        Instance = this;
        clicks = gameObject.AddComponent<AudioSource>();
        // Zero spatial blend plays the clicks as 2D sound.
        clicks.spatialBlend = 0f;
        clicks.playOnAwake = false;
    }

    // The click sounds and the walkie-talkie model belong to the game's own item.
    void FindGameWalkie()
    {
        // Returns early only once the model is found, so until then every call searches again.
        if (searched && walkiePrefab != null) return;
        searched = true;
        foreach (var device in Resources.FindObjectsOfTypeAll<WalkieTalkie>())
        {
            if (device == null) continue;
            // Sounds come from the first device that has start sounds.
            if (startSounds == null && device.startTransmissionSFX != null && device.startTransmissionSFX.Length > 0)
            {
                startSounds = device.startTransmissionSFX;
                stopSounds = device.stopTransmissionSFX;
            }
            // A scene that is not valid means the object is the loaded asset.
            if (walkiePrefab == null && !device.gameObject.scene.IsValid())   // the asset itself, not a carried copy
                walkiePrefab = device.gameObject;
        }
        Plugin.Log.LogInfo("Walkie-talkie: sounds " + (startSounds != null)
            + ", model " + (walkiePrefab != null));
    }

    // The game's own walkie-talkie model for the cockpit.
    // Nothing on it animates, so duplicating the meshes is all that is needed.
    internal GameObject MakeCockpitWalkie(Transform parent)
    {
        FindGameWalkie();
        var group = new GameObject("CockpitWalkie");
        group.transform.SetParent(parent, false);

        if (walkiePrefab != null)
        {
            var root = walkiePrefab.transform;
            foreach (var renderer in walkiePrefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                var source = renderer.GetComponent<MeshFilter>();
                if (source == null || source.sharedMesh == null) continue;
                var piece = new GameObject(renderer.name);
                piece.transform.SetParent(group.transform, false);
                // The piece's transform relative to the prefab root; column 3 is its position,
                // columns 2 and 1 its forward and up axes, and column lengths its scale.
                var relative = root.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                piece.transform.localPosition = relative.GetColumn(3);
                piece.transform.localRotation = Quaternion.LookRotation(relative.GetColumn(2), relative.GetColumn(1));
                piece.transform.localScale = new Vector3(relative.GetColumn(0).magnitude,
                    relative.GetColumn(1).magnitude, relative.GetColumn(2).magnitude);
                piece.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
                var target = piece.AddComponent<MeshRenderer>();
                target.sharedMaterials = renderer.sharedMaterials;
                target.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // The prefab is authored at game scale; shrink it to a desk accessory
            // by its largest side.
            var bounds = new Bounds(group.transform.position, Vector3.zero);
            bool any = false;
            foreach (var r in group.GetComponentsInChildren<Renderer>())
            { if (!any) bounds = r.bounds; else bounds.Encapsulate(r.bounds); any = true; }
            float size = any ? Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)) : 0f;
            if (size > 0.001f) group.transform.localScale *= 0.2f / size;
        }
        else
        {
            // With no model found, a dark cube of about radio size stands in.
            var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // DestroyImmediate removes the collider at once rather than at the end of the frame.
            DestroyImmediate(body.GetComponent<Collider>());
            body.transform.SetParent(group.transform, false);
            body.transform.localScale = new Vector3(0.06f, 0.18f, 0.035f);
            body.GetComponent<Renderer>().sharedMaterial = Gfx.Solid(new Color(0.08f, 0.08f, 0.09f), 0.2f, 0.4f);
        }
        return group;
    }

    static PlayerControllerB Me()
    {
        var net = GameNetworkManager.Instance;
        return net != null ? net.localPlayerController : null;
    }

    void Update()
    {
        var me = Walkie.Me();
        // With no local player, remembered remote talkers are dropped.
        if (me == null) { talking.Clear(); return; }
        bool flying = JetFlight.Flying && !me.isPlayerDead;
        var keys = Keyboard.current;
        bool wants = keys != null
            && Application.isFocused && !CheatMenu.IsOpen && !me.isTypingChat
            && keys.fKey.isPressed;
        bool transmit = flying && (wants || TestTalk);

        // Click, network message and log run only when the state changes, not each frame.
        if (transmit != transmitting)
        {
            transmitting = transmit;
            Click(transmit);
            if (Net.Instance != null) Net.Instance.SendTalk(Net.LocalId, transmit);
            if (!transmit) me.speakingToWalkieTalkie = false;
            Plugin.Log.LogInfo(transmit ? "Walkie-talkie: talking." : "Walkie-talkie: stopped talking.");
        }
        // Set again every frame while transmitting.
        if (transmitting) me.speakingToWalkieTalkie = true;

        // Hold the radio while flying, and give it back as it was afterwards.
        if (flying && !me.holdingWalkieTalkie)
        {
            me.holdingWalkieTalkie = true;
            forcedHolding = true;
        }
        else if (!flying && forcedHolding)
        {
            forcedHolding = false;
            // After flight, holding is restored to whether an inventory walkie-talkie is in use.
            me.holdingWalkieTalkie = HasWalkieOn(me);
            if (!transmitting && !me.holdingWalkieTalkie) me.speakingToWalkieTalkie = false;
        }

        // Keep other players who are broadcasting marked as speaking.
        if (talking.Count > 0)
        {
            var round = StartOfRound.Instance;
            if (round != null && round.allPlayerScripts != null)
                foreach (var player in round.allPlayerScripts)
                    if (player != null && talking.Contains(player.actualClientId)) player.speakingToWalkieTalkie = true;
        }
    }

    static bool HasWalkieOn(PlayerControllerB me)
    {
        if (me.ItemSlots == null) return false;
        foreach (var item in me.ItemSlots)
            if (item is WalkieTalkie walkie && walkie != null && walkie.isBeingUsed) return true;
        return false;
    }

    // Another player's transmission, as relayed by the host.
    internal void OnTalk(ulong client, bool on)
    {
        var round = StartOfRound.Instance;
        PlayerControllerB who = null;
        if (round != null && round.allPlayerScripts != null)
            foreach (var player in round.allPlayerScripts)
                if (player != null && player.actualClientId == client) who = player;

        if (on) talking.Add(client);
        else
        {
            talking.Remove(client);
            // A player still holding a radio keeps the speaking flag.
            if (who != null && !who.holdingWalkieTalkie) who.speakingToWalkieTalkie = false;
        }

        // Only someone holding a walkie-talkie hears the click.
        var me = Walkie.Me();
        // Clicks are local only and play just when this player holds a radio.
        if (me != null && me.holdingWalkieTalkie) Click(on);
    }

    void Click(bool start)
    {
        FindGameWalkie();
        var clips = start ? startSounds : stopSounds;
        if (clips == null || clips.Length == 0) return;
        var clip = clips[Random.Range(0, clips.Length)];
        // Plays at 80% of the configured volume.
        if (clip != null) clicks.PlayOneShot(clip, Plugin.Volume.Value * 0.8f);
    }
}

// What the cockpit's instruments are drawn from.
struct CockpitState
{
    public float Speed, Speed01, Altitude, Pitch, Roll, Heading;
    public bool Boost, Firing, PullUp;
    public float Time;
    /// <summary>
    /// The lists are references, so copies of this struct share the same lists.
    /// </summary>
    public List<Vector2> Blips;
    public List<Vector3> Jets;
    public float RadarRange;
    public string Nearest;
    public float Health;
    public int Ammo, Magazine;
    public float Reload01;
    public bool Reloading;
}

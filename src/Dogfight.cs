/*
 * Counts the hits the local jet lands and shows each one at once with a tick sound, a crosshair
 * marker and a share of the victim's bar. It gathers the counts per victim in pending, and Update
 * sends them through Net in batches. Hits coming in go through OnHit to JetFlight.TakeHits, and a
 * confirmed hit sets off the thud and the red screen frame. Down messages and other events go into
 * a feed of at most five lines. OnGUI draws the marker, the health and ammo bars, the hurt frame
 * and the feed, and it counts the marker and hurt timers down.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GameNetcodeStuff;

namespace JetCheatMod
{
    // Dogfight: hit confirmation and the live combat readout. Counts the hits we land
    // and sends them in batches, so the crosshair has something true to show and the
    // kill feed names who went down.
    internal sealed class Dogfight : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the most recently woken component is the one other code reaches.
        /// </summary>
        internal static Dogfight Instance;

        /// <summary>
        /// After a send, the next batch waits at least this long, which gives at most about ten
        /// sends per second.
        /// </summary>
        private const float SendInterval = 0.1f;

        internal int HitsLanded => hitsLanded;

        /// <summary>
        /// markerTime and hurtTime are seconds left on the hit marker and the hurt frame. They
        /// count down only on repaint in OnGUITimed, while sendTimer counts down in Update.
        /// </summary>
        private float sendTimer;
        private float markerTime;
        private float hurtTime;

        /// <summary>
        /// Maps a victim id to hits not yet sent. The dummy target and bots never get an entry.
        /// </summary>
        private readonly Dictionary<ulong, int> pending = new Dictionary<ulong, int>();

        private int hitsLanded;
        private AudioSource audioSource;
        private AudioClip tick;
        private AudioClip thud;

        private void Awake()
        {
            Instance = this;
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.spatialBlend = 0f;
            audioSource.playOnAwake = false;
            // The 0.05 s tick comes to 2205 samples at 44100 Hz. The 0.12 s thud comes to 5292.
            tick = Tone("JetCheat hit", 0.05f, 2600f, 0.5f);
            thud = Tone("JetCheat hurt", 0.12f, 140f, 0.9f);
        }

        // A short decaying sine, as PCM. Loading a wav would cost a file nobody else
        // ships and earn nothing a tone doesn't.
        private static AudioClip Tone(string name, float seconds, float pitch, float loud)
        {
            const int rate = 44100;
            int n = (int)(rate * seconds);
            float[] s = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                // The envelope falls in a straight line from 1 toward 0 and is then squared, so
                // each tone fades away quickly instead of cutting off at full volume.
                float envelope = 1f - i / (float)n;
                s[i] = Mathf.Sin(2f * Mathf.PI * pitch * t) * envelope * envelope * loud;
            }
            // The clip is mono and not streamed, and SetData fills it from the sample buffer.
            AudioClip clip = AudioClip.Create(name, n, 1, rate, false);
            clip.SetData(s, 0);
            return clip;
        }

        internal void RegisterHit(ulong victim)
        {
            hitsLanded++;
            // This matches the 0.18 divisor OnGUITimed uses to fade the marker.
            markerTime = 0.18f;
            // A short tick per round landed, so you can tell a hit from a miss without
            // taking your eyes off the target.
            if (audioSource != null && tick != null)
                audioSource.PlayOneShot(tick, Plugin.Volume.Value * 0.6f);
            // One shot is a fraction of a kill, so the bar fills by its real share.
            float fraction = 1f / Mathf.Max(1, Plugin.JetHitsToShootDown.Value);
            // With JetHitsToShootDown at 20, each hit adds 0.05. Mathf.Max keeps a setting of zero
            // or less from dividing by zero.
            if (RemoteJets.Instance != null)
                RemoteJets.Instance.ShowHit(victim, fraction);
            // The dummy and bots get the local feedback only, and their hits are never queued for
            // the network.
            if (victim == RemoteJets.DummyId || Bot.IsBot(victim)) return;
            // For a victim not yet in pending, have stays 0, so the first hit stores 1.
            pending.TryGetValue(victim, out int have);
            pending[victim] = have + 1;
        }

        private void Update()
        {
            // Unscaled time keeps batches flowing even when the time scale is changed.
            sendTimer -= Time.unscaledDeltaTime;
            // While nothing is pending the timer keeps sinking below zero, so the first hit after
            // a quiet spell goes out on the next Update.
            if (sendTimer > 0f || pending.Count == 0) return;

            sendTimer = SendInterval;
            if (Net.Instance != null)
                foreach (KeyValuePair<ulong, int> kv in pending)
                    Net.Instance.SendHit(kv.Key, kv.Value);
            // Counts are cleared even if Net.Instance is null, so those hits are dropped rather
            // than kept for later.
            pending.Clear();
        }

        // ---- incoming hits, and the feed everyone shares ----

        internal void OnHit(ulong shooter, int hits)
        {
            JetFlight jet = JetFlight.Instance;
            // Hits that arrive while the local jet is not flying have no effect.
            if (jet == null || !JetFlight.Flying) return;
            // The thud and the red frame play only when TakeHits returns true.
            if (jet.TakeHits(shooter, hits))
            {
                hurtTime = 0.35f;
                if (audioSource != null && thud != null)
                    audioSource.PlayOneShot(thud, Plugin.Volume.Value * 0.8f);
            }
        }

        internal void OnDown(ulong victim, ulong killer)
        {
            ulong me = Net.LocalId;
            string text;
            // When the victim and the killer are both the local player, the loss is reported
            // without naming anyone.
            if (victim == me && killer == me) text = "YOUR JET WAS DESTROYED";
            else if (victim == me) text = $"{Name(killer)} SHOT YOU DOWN";
            else if (killer == me) text = $"YOU SHOT DOWN {Name(victim)}";
            else text = $"{Name(killer)} SHOT DOWN {Name(victim)}";

            // Down lines last six seconds. Mine marks lines about the local player so they are
            // drawn in amber.
            feed.Add(new FeedLine { Text = text, Until = Time.unscaledTime + 6f, Mine = victim == me || killer == me });
            // Only five lines are kept, and the oldest is dropped first.
            if (feed.Count > 5) feed.RemoveAt(0);
            Plugin.Log.LogInfo($"Dogfight: {text}");
        }

        internal void Feed(string text, bool mine)
        {
            // General messages last five seconds, a second less than down reports.
            feed.Add(new FeedLine { Text = text, Until = Time.unscaledTime + 5f, Mine = mine });
            if (feed.Count > 5) feed.RemoveAt(0);
            Plugin.Log.LogInfo($"Dogfight: {text}");
        }

        // a readable name for any participant, bot or human
        private static string Name(ulong client)
        {
            // Names are looked up in this order: the dummy target, then bots, then players by
            // client id, then a numbered fallback.
            if (client == RemoteJets.DummyId) return "TARGET";
            if (Bot.IsBot(client))
                return Bot.Labels.TryGetValue(client, out string label) && label != "BOT" ? label : "THE BOT";

            StartOfRound s = StartOfRound.Instance;
            if (s != null && s.allPlayerScripts != null)
                foreach (PlayerControllerB p in s.allPlayerScripts)
                    if (p != null && p.actualClientId == client && !string.IsNullOrEmpty(p.playerUsername))
                        return p.playerUsername.ToUpperInvariant();
            return $"PLAYER {client}";
        }

        /// <summary>
        /// Returns an empty string when the feed holds no lines.
        /// </summary>
        internal string LastFeed => feed.Count > 0 ? feed[feed.Count - 1].Text : "";

        // ---- HUD ----

        private Texture2D white;
        private GUIStyle feedStyle;
        private GUIStyle ammoStyle;
        private readonly List<FeedLine> feed = new List<FeedLine>();

        private sealed class FeedLine
        {
            public string Text;
            public float Until;
            public bool Mine;
        }

        private void OnGUI()
        {
            // Wraps the drawing so its cost is recorded under Perf.DogfightGui.
            long t = Perf.Now;
            OnGUITimed();
            Perf.Add(Perf.DogfightGui, t);
        }

        private void OnGUITimed()
        {
            // OnGUI runs for several event types each frame. Drawing and counting the timers down
            // only on Repaint does both once per frame.
            if (Event.current.type != EventType.Repaint) return;

            float dt = Time.unscaledDeltaTime;
            markerTime -= dt;
            hurtTime -= dt;

            if (white == null)
            {
                white = new Texture2D(1, 1);
                white.SetPixel(0, 0, Color.white);
                white.Apply();
            }
            // All sizes scale to a 1080-pixel-high screen. At 1440 pixels high, scale is about
            // 1.33.
            float scale = Screen.height / 1080f;
            JetFlight jet = JetFlight.Instance;
            bool flying = jet != null && JetFlight.Flying;

            // The hit ticks, around where the rounds are going.
            if (markerTime > 0f && flying)
            {
                Vector2 p = jet.CrosshairScreen;
                // The marker fades from full alpha to zero over the 0.18 s set in RegisterHit.
                float fade = Mathf.Clamp01(markerTime / 0.18f);
                Color c = new Color(1f, 1f, 1f, fade);
                // At 1080p, squares 3 px wide are drawn every 2.1 px from 14 to 26 px, which gives
                // six squares per diagonal.
                float near = 14f * scale, far = 26f * scale, s = Mathf.Max(2f, 3f * scale);
                for (int i = 0; i < 4; i++)
                {
                    // i from 0 to 3 gives (-1,-1), (1,-1), (-1,1) and (1,1), one streak toward
                    // each corner.
                    Vector2 off = new Vector2(i % 2 == 0 ? -1f : 1f, i < 2 ? -1f : 1f);
                    for (float d = near; d < far; d += s * 0.7f)
                        Fill(new Rect(p.x + off.x * d - s / 2f, p.y + off.y * d - s / 2f, s, s), c);
                }
            }

            // Health and the magazine.
            if (flying)
            {
                float hp = Mathf.Clamp01(jet.Health);
                float barW = 300f * scale, barH = 12f * scale;
                // The bar is centred across the screen and sits 46 scaled pixels above the bottom
                // edge.
                Rect bar = new Rect((Screen.width - barW) / 2f, Screen.height - 46f * scale, barW, barH);
                Fill(bar, new Color(0f, 0f, 0f, 0.55f));
                // The fill is inset by 2 px and shifts from red at zero health to green at full
                // health.
                Fill(new Rect(bar.x + 2f, bar.y + 2f, (bar.width - 4f) * hp, bar.height - 4f),
                     Color.Lerp(new Color(1f, 0.25f, 0.2f), new Color(0.35f, 1f, 0.45f), hp));

                // below it, because above is where the rounds are going
                Rect ammo = new Rect(bar.x, bar.y + bar.height + 5f * scale, barW, 6f * scale);
                Fill(ammo, new Color(0f, 0f, 0f, 0.55f));
                bool reloading = jet.Reloading;
                // While reloading, the bar shows reload progress. Otherwise it shows rounds left
                // out of the magazine, and Mathf.Max guards a zero magazine size.
                float load = reloading ? jet.Reload01 : jet.Ammo / (float)Mathf.Max(1, JetFlight.Magazine);
                Color loadCol = reloading ? new Color(1f, 0.7f, 0.2f) : new Color(1f, 0.9f, 0.55f);
                Fill(new Rect(ammo.x + 1f, ammo.y + 1f, (ammo.width - 2f) * load, ammo.height - 2f), loadCol);

                if (ammoStyle == null)
                {
                    ammoStyle = Pixel.Label();
                    ammoStyle.fontStyle = FontStyle.Bold;
                    ammoStyle.alignment = TextAnchor.MiddleLeft;
                }
                // Font size and colour are set again every frame because scale and reload state
                // can change.
                ammoStyle.fontSize = Mathf.Max(10, (int)(16f * scale));
                ammoStyle.normal.textColor = loadCol;
                Pixel.Label(new Rect(bar.xMax + 12f * scale, bar.y - 6f * scale, 260f * scale, 28f * scale),
                            reloading ? "RELOADING" : $"{jet.Ammo} / {JetFlight.Magazine}", ammoStyle);

                // A red frame flashes around the screen when you take hits.
                if (hurtTime > 0f)
                {
                    // The frame's alpha starts at 0.35 and fades to zero over the 0.35 s set in
                    // OnHit.
                    Color frame = new Color(1f, 0.1f, 0.05f, 0.35f * Mathf.Clamp01(hurtTime / 0.35f));
                    float t = 60f * scale;
                    Fill(new Rect(0f, 0f, Screen.width, t), frame);
                    Fill(new Rect(0f, Screen.height - t, Screen.width, t), frame);
                    // The side strips leave out the top and bottom bands so the corners are not
                    // covered twice.
                    Fill(new Rect(0f, t, t, Screen.height - 2f * t), frame);
                    Fill(new Rect(Screen.width - t, t, t, Screen.height - 2f * t), frame);
                }
            }

            // The feed runs whether or not you're flying.
            for (int i = feed.Count - 1; i >= 0; i--)
                if (feed[i].Until < Time.unscaledTime) feed.RemoveAt(i);
            // Expired lines were removed just above in a backwards pass, so RemoveAt skips no
            // entries. An empty feed returns before its style is built.
            if (feed.Count == 0) return;

            if (feedStyle == null)
            {
                feedStyle = Pixel.Label();
                feedStyle.fontStyle = FontStyle.Bold;
                feedStyle.alignment = TextAnchor.UpperRight;
            }
            feedStyle.fontSize = Mathf.Max(12, (int)(22f * scale));

            float y = 70f * scale;
            foreach (FeedLine line in feed)
            {
                feedStyle.normal.textColor = line.Mine
                    ? new Color(1f, 0.75f, 0.25f)
                    : new Color(0.45f, 1f, 0.55f);
                // The text is right-aligned in an 800-pixel box that ends 20 scaled pixels from
                // the right edge. The lines run down from 70 px, 32 px apart.
                Pixel.Label(new Rect(Screen.width - 820f * scale, y, 800f * scale, 34f * scale), line.Text, feedStyle);
                y += 32f * scale;
            }
        }

        private void Fill(Rect rect, Color color)
        {
            // GUI.color is restored afterwards so other GUI drawing is not tinted.
            Color prior = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, white);
            GUI.color = prior;
        }
    }
}

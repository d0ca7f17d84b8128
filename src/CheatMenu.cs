/*
 * Watches the keyboard each frame for a configurable chord of letter keys that opens or closes an
 * on-screen keypad drawn with IMGUI. Digits typed on either number row, or clicked on the keypad,
 * build a three-digit code; the third digit or OK looks the code up in a table filled in Awake and
 * runs its action. An action returns null to close the box or a message shown as an error status.
 * While open, the static IsOpen flag is set for other code, the cursor is freed every frame and in
 * OnGUI, and Close restores the saved cursor state. A credits page lists built-in lines plus an
 * optional text file, with '#' lines drawn as headings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace JetCheatMod
{
    //The keypad box. Opens with the keys from the settings, Y+U+I by default
    internal sealed class CheatMenu : MonoBehaviour
    {
        /// <summary>
        /// Digits needed before a code runs on its own; Shown draws this many slots.
        /// </summary>
        private const int CodeLength = 3;
        /// <summary>
        /// Static so other code can check whether the keypad is up without holding a reference to
        /// this component.
        /// </summary>
        internal static bool IsOpen;

        /// <summary>
        /// Code string to action; looked up only when a full code is entered or OK is pressed.
        /// </summary>
        private readonly Dictionary<string, Func<string>> codes = new Dictionary<string, Func<string>>();
        /// <summary>
        /// Digits typed so far, from zero up to CodeLength characters.
        /// </summary>
        private string code = "";
        private string status = "";
        /// <summary>
        /// Marks the status as an error; OnGUI tints it red for 2.5 s after statusTime.
        /// </summary>
        private bool statusBad;
        private float statusTime;
        /// <summary>
        /// The last pad label pressed by keyboard or mouse, drawn highlighted for 0.12 s after
        /// flashTime.
        /// </summary>
        private string flashKey;
        private float flashTime;
        /// <summary>
        /// Start of the 0.15 s slide-in animation in OnGUI, using unscaled time so a paused or
        /// slowed game still animates.
        /// </summary>
        private float openTime;
        /// <summary>
        /// Parsed chord, cached together with the settings text it came from so a changed setting
        /// is parsed again.
        /// </summary>
        private Key[] openKeys;
        private string openKeysText;
        /// <summary>
        /// Cursor state from before Open, put back by Close.
        /// </summary>
        private CursorLockMode oldLock;
        private bool oldVisible;

        //The codes and how to reach them. A code returns null when it worked and closed the box, or the
        //words to show when it did not
        private void Awake()
        {
            // Refuses with a message while SelfTest.Running is set; otherwise passes on whatever
            // Toggle returns.
            codes["123"] = delegate { return SelfTest.Running ? "SELF-TEST RUNNING" : JetFlight.Instance.Toggle(); };
            codes["999"] = delegate { return SelfTest.Instance.Begin(); };
            codes["147"] = delegate { return Bot.Instance.Spawn(1); };
            codes["148"] = delegate { return Bot.Instance.Spawn(5); };
        }

        private void Update()
        {
            // No keyboard means no chord, digits or closing checks this frame.
            Keyboard kb = Keyboard.current;
            if (kb == null) return;
            PlayerControllerB me = LocalPlayer();

            // Checked before IsOpen so the same chord both opens and closes; the return stops the
            // chord's own frame from being read as keypad input.
            if (OpenKeysTyped(kb))
            {
                if (IsOpen) Close(); else if (CanOpen(me)) Open();
                return;
            }
            if (!IsOpen) return;
            // The box closes by itself once the local player is gone, dead, typing in chat or
            // using the terminal.
            if (me == null || me.isPlayerDead || me.isTypingChat || me.inTerminalMenu) { Close(); return; }

            // Index i is the digit on both the number row and the numpad, so either key sends the
            // same string.
            for (int i = 0; i < 10; i++)
                if (kb[TopDigits[i]].wasPressedThisFrame || kb[PadDigits[i]].wasPressedThisFrame)
                    Press(i.ToString());
            // Backspace and Delete act as the C key and either Enter acts as OK, matching the
            // on-screen pad.
            if (kb.backspaceKey.wasPressedThisFrame || kb.deleteKey.wasPressedThisFrame) Press("C");
            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame) Press("OK");
        }

        private void LateUpdate()
        {
            //Somewhere later in the frame this could be locked again; hold it the way we want while the box is up
            if (IsOpen) FreeCursor();
        }

        private static PlayerControllerB LocalPlayer()
        {
            GameNetworkManager network = GameNetworkManager.Instance;
            // Null before the network manager or its local player exists; callers treat null as
            // "cannot use the box".
            return network == null ? null : network.localPlayerController;
        }

        private static bool CanOpen(PlayerControllerB player)
        {
            // Same conditions that close the box in Update, so it cannot open only to close again
            // at once.
            if (player == null || player.isPlayerDead || player.isTypingChat || player.inTerminalMenu) return false;
            // A missing quick menu manager counts as no menu open.
            return player.quickMenuManager == null || !player.quickMenuManager.isMenuOpen;
        }

        //Opens when every key of the set is held together and one of them went down this frame
        private bool OpenKeysTyped(Keyboard kb)
        {
            // Re-parses whenever the settings text differs from the cached copy, so a changed
            // setting takes effect without restarting.
            if (openKeys == null || openKeysText != Plugin.MenuKeys.Value) ReadOpenKeys();
            if (openKeys.Length == 0) return false;
            bool started = false;
            foreach (Key key in openKeys)
            {
                UnityEngine.InputSystem.Controls.KeyControl control = kb[key];
                // Any chord key not held fails at once.
                if (!control.isPressed) return false;
                if (control.wasPressedThisFrame) started = true;
            }
            // True only on the frame the last key of the chord goes down, e.g. holding Y and U
            // then pressing I, so holding the chord does not toggle every frame.
            return started;
        }

        //Letters only. Empty or no letters falls back to Y U I
        internal static string KeysLabel()
        {
            List<string> names = new List<string>();
            // Same filter as ReadOpenKeys, so the label matches the keys in use; "k, l" shows as
            // "K+L" and repeated letters are kept.
            string parts = (Plugin.MenuKeys.Value ?? "").ToUpperInvariant();
            foreach (char letter in parts)
                if (letter >= 'A' && letter <= 'Z') names.Add(letter.ToString());
            return names.Count > 0 ? string.Join("+", names.ToArray()) : "Y+U+I";
        }

        private void ReadOpenKeys()
        {
            openKeysText = Plugin.MenuKeys.Value;
            List<Key> parsed = new List<Key>();
            string parts = (openKeysText ?? "").ToUpperInvariant();
            foreach (char letter in parts)
                if (letter >= 'A' && letter <= 'Z') parsed.Add((Key) System.Enum.Parse(typeof(Key), letter.ToString()));
            // Empty text or text without letters still gives a working chord.
            if (parsed.Count == 0) parsed.AddRange(new Key[] { Key.Y, Key.U, Key.I });
            openKeys = parsed.ToArray();
        }

        private void Open()
        {
            // Resets the code and status each time, so a half-typed code from before never carries
            // over.
            IsOpen = true;
            showCredits = false;
            code = "";
            status = JetFlight.Flying ? "FLYING - 123 OR EJECT TO LAND" : "ENTER CODE";
            statusBad = false;
            openTime = Time.unscaledTime;
            // Saved before FreeCursor overwrites them.
            oldLock = Cursor.lockState;
            oldVisible = Cursor.visible;
            FreeCursor();
        }

        private void Close()
        {
            IsOpen = false;
            code = "";
            // A saved None is changed to Locked, so closing never leaves the cursor unlocked.
            Cursor.lockState = oldLock == CursorLockMode.None ? CursorLockMode.Locked : oldLock;
            Cursor.visible = oldVisible;
        }

        private static void FreeCursor()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void Press(string what)
        {
            // Recorded for every press, including C and OK, so the matching pad button flashes.
            flashKey = what; flashTime = Time.unscaledTime;
            // C deletes only the last digit and does nothing when the code is empty.
            if (what == "C") { if (code.Length > 0) code = code.Substring(0, code.Length - 1); return; }
            if (what == "OK") { Run(); return; }
            // A digit after a full code starts a new one rather than growing past CodeLength.
            if (code.Length >= CodeLength) code = "";
            code += what;
            //As soon as three are in, there is nothing left to wait for but the answer
            if (code.Length == CodeLength) Run();
        }

        private void Run()
        {
            // OK with no digits does nothing, without even an error status.
            if (code.Length == 0) return;
            Func<string> action;
            // An unknown code shows a red message and clears the input so the next digit starts
            // fresh.
            if (!codes.TryGetValue(code, out action)) { Say("UNKNOWN CODE " + code, true); code = ""; return; }
            string why = action();
            // Cleared before the result is handled, whether the action succeeded or not.
            code = "";
            // The null-or-message contract from Awake: null closes the box, anything else is shown
            // as an error.
            if (why != null) Say(why, true); else Close();
        }

        private void Say(string text, bool bad)
        {
            status = text; statusBad = bad; statusTime = Time.unscaledTime;
        }

        private void OnGUI()
        {
            if (!IsOpen) return;
            //Drawn in front of other GUI
            GUI.depth = -100;
            // Layout comes first in each IMGUI pass, so the cursor is freed before buttons are
            // hit-tested.
            if (Event.current.type == EventType.Layout) FreeCursor();

            // UI scale relative to a 1080-pixel-high screen, never below 0.5; at 2160 high k is 2
            // and the box is 760 by 1280.
            float k = Mathf.Max(0.5f, Screen.height / 1080f);
            MakeStyles(k);
            float width = 380 * k, height = 640 * k;
            // Grows from 0 to 1 over 0.15 s while the box slides up from 40*k below its final
            // place.
            float appear = Mathf.Clamp01((Time.unscaledTime - openTime) / 0.15f);
            Rect box = new Rect((Screen.width - width) / 2, (Screen.height - height) / 2 + (1 - appear) * 40 * k, width, height);
            // The border texture is drawn 3*k larger on every side, then the panel covers all but
            // that rim.
            GUI.DrawTexture(new Rect(box.x - 3 * k, box.y - 3 * k, box.width + 6 * k, box.height + 6 * k), border);
            GUI.DrawTexture(box, panel);

            float pad = 22 * k;
            float y = box.y + pad;
            Pixel.Label(new Rect(box.x, y, box.width, 40 * k), "COMPANY JETS", title);
            y += 48 * k;
            Rect screenRect = new Rect(box.x + pad, y, box.width - pad * 2, 74 * k);
            GUI.DrawTexture(screenRect, screen);
            Pixel.Label(screenRect, Shown(), display);
            y += 82 * k;

            // The credits page replaces the status, keypad and bottom buttons.
            if (showCredits) { CreditsView(box, y, pad, k); return; }

            Color saved = GUI.color;
            // The red tint lasts 2.5 s after Say; after that the same text shows in the normal
            // colour.
            if (statusBad && Time.unscaledTime - statusTime < 2.5f) GUI.color = new Color(1f, 0.45f, 0.4f);
            Pixel.Label(new Rect(box.x, y, box.width, 24 * k), status, small);
            GUI.color = saved;
            y += 32 * k;

            float gap = 12 * k;
            float cell = (box.width - pad * 2 - gap * 2) / 3;
            float cellHeight = 66 * k;
            for (int i = 0; i < Pad.Length; i++)
            {
                // Pad has 12 entries: i % 3 picks the column and i / 3 one of four rows.
                Rect r = new Rect(box.x + pad + (i % 3) * (cell + gap), y + (i / 3) * (cellHeight + gap), cell, cellHeight);
                bool down = flashKey == Pad[i] && Time.unscaledTime - flashTime < 0.12f;
                if (down) GUI.DrawTexture(r, keyDown);
                // Mouse clicks go through Press exactly like keyboard input.
                if (Pixel.Button(r, Pad[i], key)) Press(Pad[i]);
            }
            // Moves past the four keypad rows whatever was drawn.
            y += 4 * (cellHeight + gap) + 4 * k;

            if (JetFlight.Flying)
            {
                // Shown only while JetFlight.Flying is set; after toggling and closing, the return
                // skips the rest of the box.
                if (Pixel.Button(new Rect(box.x + pad, y, box.width - pad * 2, 50 * k), "EJECT", eject))
                {
                    JetFlight.Instance.Toggle(); Close(); return;
                }
                y += 58 * k;
            }
            //CLOSE and CREDITS side by side, CREDITS taking a third of the row
            float inner = box.width - pad * 2;
            // A third of the row after two gaps; CLOSE takes what is left minus one gap.
            float second = (inner - gap * 2) / 3;
            if (Pixel.Button(new Rect(box.x + pad, y, inner - second - gap, 40 * k), "CLOSE  (" + KeysLabel() + ")", close))
                Close();
            if (Pixel.Button(new Rect(box.x + pad + inner - second, y, second, 40 * k), "CREDITS", close))
            { showCredits = true; creditsScroll = Vector2.zero; }
            y += 48 * k;
            Pixel.Label(new Rect(box.x, y, box.width, 22 * k), "123 = FIGHTER JET", small);
        }

        //Only read when the credits are first opened
        private string[] ExtraCredits()
        {
            // Cached after the first call, including an empty result.
            if (extraCredits != null) return extraCredits;
            // Set before the read so a missing or unreadable file leaves an empty list and is not
            // retried.
            extraCredits = new string[0];
            try
            {
                string file = Path.Combine(Plugin.Folder, "assets", "CREDITS.txt");
                // Each line of the file becomes one credits entry, with lines starting with '#'
                // treated as headings.
                if (File.Exists(file)) extraCredits = File.ReadAllLines(file);
            }
            catch (System.Exception error) { Plugin.Log.LogWarning("Could not read CREDITS.txt: " + error.Message); }
            return extraCredits;
        }

        private void CreditsView(Rect box, float y, float pad, float s)
        {
            //Built as copies of the small style, again only when the scale changes
            if (creditHeading == null || !Mathf.Approximately(creditHeading.fontSize, (int) (18 * s)))
            {
                creditHeading = new GUIStyle(small);
                creditHeading.alignment = TextAnchor.UpperLeft;
                creditHeading.fontStyle = FontStyle.Bold;
                creditHeading.fontSize = (int) (18 * s);
                creditHeading.normal.textColor = new Color(0.35f, 1f, 0.5f);
                creditText = new GUIStyle(small);
                creditText.alignment = TextAnchor.UpperLeft;
                creditText.wordWrap = true;
                creditText.fontSize = (int) (15 * s);
            }
            Pixel.Label(new Rect(box.x, y, box.width, 24 * s), "CREDITS", small);
            y += 30 * s;
            List<string> all = new List<string>(BuiltInCredits);
            all.AddRange(ExtraCredits());
            float wrap = box.width - pad * 2 - 18 * s;
            float total = 0;
            // Adds up the same heights the drawing loop uses, headings with their extra 6*s, so
            // the scroll content matches what is drawn.
            foreach (string entry in all) total += (entry.StartsWith("#") ? creditHeading.CalcHeight(new GUIContent(entry), wrap) + 6 * s : creditText.CalcHeight(new GUIContent(entry), wrap)) + 4 * s;
            // Leaves 70*s at the bottom of the box for the BACK button.
            float viewHeight = box.y + box.height - y - 70 * s;
            creditsScroll = GUI.BeginScrollView(new Rect(box.x + pad, y, box.width - pad * 2, viewHeight), creditsScroll, new Rect(0, 0, wrap, total));
            float pos = 0;
            foreach (string entry in all)
            {
                bool heading = entry.StartsWith("#");
                // The '#' marker is removed before drawing.
                string text = heading ? entry.Substring(1).Trim() : entry;
                GUIStyle paragraph = heading ? creditHeading : creditText;
                if (heading) pos += 6 * s;
                float height = paragraph.CalcHeight(new GUIContent(text), wrap);
                Pixel.Label(new Rect(0, pos, wrap, height), text, paragraph);
                pos += height + 4 * s;
            }
            GUI.EndScrollView();
            if (Pixel.Button(new Rect(box.x + pad, box.y + box.height - 58 * s, box.width - pad * 2, 40 * s), "BACK", close)) showCredits = false;
        }

        private string Shown()
        {
            // Flips every 0.4 s, since the integer part of time*2.5 rises by one each 0.4 s.
            bool blink = (int) (Time.unscaledTime * 2.5f) % 2 == 0;
            string digits = "";
            for (int i = 0; i < CodeLength; i++)
            {
                // The slot after the last digit blinks between blank and underscore; with code "1"
                // it shows "1 _ _" or "1   _".
                if (i < code.Length) digits += code[i];
                else digits += (i == code.Length && blink) ? " " : "_";
                if (i < CodeLength - 1) digits += " ";
            }
            return digits;
        }

        //Styles and their plain textures, remade only when the screen scale changes
        private void MakeStyles(float s)
        {
            // The null check on title covers the first call; otherwise styles stay until the scale
            // changes.
            if (title != null && Mathf.Approximately(styleScale, s)) return;
            styleScale = s;
            // The plain textures do not depend on scale, so they are made once and reused across
            // rebuilds.
            if (panel == null)
            {
                panel = Gfx.Plain(new Color(0.05f, 0.06f, 0.08f, 0.96f));
                border = Gfx.Plain(new Color(0.25f, 0.95f, 0.45f, 1f));
                screen = Gfx.Plain(new Color(0.02f, 0.12f, 0.05f, 1f));
                keyNormal = Gfx.Plain(new Color(0.15f, 0.17f, 0.21f, 1f));
                keyHover = Gfx.Plain(new Color(0.22f, 0.26f, 0.32f, 1f));
                keyDown = Gfx.Plain(new Color(0.25f, 0.95f, 0.45f, 1f));
                red = Gfx.Plain(new Color(0.65f, 0.1f, 0.08f, 1f));
                redHover = Gfx.Plain(new Color(0.85f, 0.18f, 0.12f, 1f));
            }
            Color green = new Color(0.35f, 1f, 0.5f);
            title = Pixel.Label();
            title.alignment = TextAnchor.MiddleCenter;
            title.fontSize = (int) (32 * s);
            title.fontStyle = FontStyle.Bold;
            title.normal.textColor = green;
            // display and small start as copies of title, eject and close as copies of key, so
            // settings made before each copy carry over.
            display = new GUIStyle(title);
            display.fontSize = (int) (52 * s);
            small = new GUIStyle(title);
            small.fontSize = (int) (17 * s);
            small.fontStyle = FontStyle.Normal;
            small.normal.textColor = new Color(0.7f, 0.85f, 0.75f);
            key = Pixel.Button();
            key.fontSize = (int) (30 * s);
            key.fontStyle = FontStyle.Bold;
            key.normal.background = keyNormal;
            key.hover.background = keyHover;
            key.active.background = keyDown;
            key.normal.textColor = Color.white;
            key.hover.textColor = green;
            key.active.textColor = Color.black;
            // Zero border so the whole background texture fills the button.
            key.border = new RectOffset(0, 0, 0, 0);
            eject = new GUIStyle(key);
            eject.fontSize = (int) (24 * s);
            eject.normal.background = red;
            eject.hover.background = redHover;
            eject.hover.textColor = Color.white;
            eject.active.background = keyDown;
            close = new GUIStyle(key);
            close.fontSize = (int) (18 * s);
        }

        private bool showCredits;
        private Vector2 creditsScroll;
        private GUIStyle creditHeading, creditText;
        private string[] extraCredits;

        private GUIStyle title, display, small, key, eject, close;
        private Texture2D panel, border, screen, keyNormal, keyHover, keyDown, red, redHover;
        private float styleScale;

        /// <summary>
        /// Entries starting with '#' are headings; other entries are wrapped paragraphs.
        /// </summary>
        private static readonly string[] BuiltInCredits = new string[]
        {
            "#COMPANY JETS",
            "A cheat mod for Lethal Company: fighter jet, cockpit, guns, landing, fast travel and space.",
            "#GAME",
            "Lethal Company by SampleDev. The explosions, smoke, moons and planets in the jet's effects are the " +
            "game's own.",
            "#SPACE SKY",
            "From the ShipWindows mod by SampleModder (LGPL-3.0), loaded from your own install. " +
            "github.com/sample-modder/LethalCompany-ShipWindows",
            "#BUILT WITH",
            "BepInEx and Harmony. Sounds, cockpit screens and the built-in jet are made in code by the mod.",
        };

        /// <summary>
        /// Indexed by digit value, so entry i is the key for digit i.
        /// </summary>
        private static readonly Key[] TopDigits = new Key[] { Key.Digit0, Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5, Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9 };
        private static readonly Key[] PadDigits = new Key[] { Key.Numpad0, Key.Numpad1, Key.Numpad2, Key.Numpad3, Key.Numpad4, Key.Numpad5, Key.Numpad6, Key.Numpad7, Key.Numpad8, Key.Numpad9 };
        /// <summary>
        /// Pad labels in grid order, read left to right and top to bottom over three columns.
        /// </summary>
        private static readonly string[] Pad = new string[] { "7", "8", "9", "4", "5", "6", "1", "2", "3", "C", "0", "OK" };
    }
}

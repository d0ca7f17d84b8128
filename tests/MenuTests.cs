// The menu issue's jobs: the keypad box opened by the configured keys, typed on with the keyboard and clicked with
// the mouse, refusing to open over the game's own states, reaching its actions, showing the credits, blocking the
// player's input while up; and the Ctrl+P screenshot.
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace JetCheatMod.Tests
{
    public class MenuTests
    {
        /// <summary>
        /// Each test starts with Game.Reset, so a box, held key or player flag left by an earlier
        /// test does not carry into this one; the tests that change settings or player flags put
        /// them back in finally blocks for the same reason.
        /// </summary>
        [Fact]
        public void ConfiguredKeysOpenAndCloseTheBoxAndFreeTheCursor()
        {
            Game.Reset();
            // The cursor is locked and hidden first so the test can see that opening frees it and
            // closing puts back exactly this state.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            Game.Press(Key.Y, Key.U, Key.I);
            Assert.False(CheatMenu.IsOpen);
            Game.Press(Key.J, Key.K);
            Assert.True(CheatMenu.IsOpen);
            // The empty code slots appear a short time after opening, so RunUntil polls for up to
            // 1 s rather than checking on the next frame.
            Assert.True(Engine.RunUntil(() => Game.Shows("_ _ _"), 1f));
            Assert.True(Game.Shows("COMPANY JETS") && Game.Shows("ENTER CODE"));
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Cursor.visible);
            Assert.Contains("HUD font: 3270-Regular", Game.Log);

            // The same chord toggles the box, so a second J+K press closes it and puts back the
            // locked, hidden cursor.
            Game.Press(Key.J, Key.K);
            Assert.False(CheatMenu.IsOpen);
            Assert.False(Game.Shows("COMPANY JETS"));
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.False(Cursor.visible);

            // Open waits for the box to slide into place, so the CLOSE button's drawn rect is
            // where the queued click lands.
            Open();
            Click("CLOSE  (J+K)");
            Assert.False(CheatMenu.IsOpen);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        }

        [Fact]
        public void BoxStaysShutOverDeathChatTerminalAndQuickMenuAndClosesWhenTheyBegin()
        {
            Game.Reset();
            var player = Game.Player;
            try
            {
                // Chat, the terminal and the quick menu are each tried on their own, with the flag
                // cleared before the next, so each refusal is caused by that one state.
                player.isTypingChat = true;
                Game.Press(Key.J, Key.K);
                Assert.False(CheatMenu.IsOpen);
                player.isTypingChat = false;
                player.inTerminalMenu = true;
                Game.Press(Key.J, Key.K);
                Assert.False(CheatMenu.IsOpen);
                player.inTerminalMenu = false;
                player.quickMenuManager.isMenuOpen = true;
                Game.Press(Key.J, Key.K);
                Assert.False(CheatMenu.IsOpen);
                player.quickMenuManager.isMenuOpen = false;

                // Once the box is open, chat or the terminal starting closes it on the next frame,
                // without any key press.
                Open();
                player.isTypingChat = true;
                Engine.Frame();
                Assert.False(CheatMenu.IsOpen);
                player.isTypingChat = false;
                Open();
                player.inTerminalMenu = true;
                Engine.Frame();
                Assert.False(CheatMenu.IsOpen);
                player.inTerminalMenu = false;

                Open();
                // The 100 damage kills the player; the box closes on the next frame, and J+K is
                // then refused while the player is dead.
                player.DamagePlayer(100);
                Engine.Frame();
                Assert.False(CheatMenu.IsOpen);
                Game.Press(Key.J, Key.K);
                Assert.False(CheatMenu.IsOpen);
            }
            finally
            {
                // The chained assignment clears all three flags even when an assertion failed
                // partway, so the next Reset starts from a player who is free to open the box.
                player.isTypingChat = player.inTerminalMenu = player.quickMenuManager.isMenuOpen = false;
                Game.Reset();
            }
        }

        [Fact]
        public void DigitsClearAndOkFromKeysAndClicks()
        {
            Game.Reset();
            Open();
            Game.Press(Key.Digit4);
            // The digit row and the numpad both type digits, and a click on a keypad button does
            // the same.
            Assert.True(Engine.RunUntil(() => Game.Shows("4 _ _"), 1f));
            Game.Press(Key.Numpad5);
            Click("6");
            // The third digit fills the last slot, so the code is sent without OK and the slots
            // clear again afterwards.
            Assert.True(Game.Shows("UNKNOWN CODE 456"));
            Assert.True(Engine.RunUntil(() => Game.Shows("_ _ _"), 1f));

            Click("1");
            Game.Press(Key.Numpad2);
            // NumpadEnter sends a code shorter than three digits, here 12.
            Game.Press(Key.NumpadEnter);
            Assert.True(Game.Shows("UNKNOWN CODE 12"));
            Click("1");
            Click("OK");
            // The exact text match tells "UNKNOWN CODE 1" apart from the longer messages, which a
            // substring check would also match.
            Assert.Contains(GUI.Drawn, drawn => drawn.text == "UNKNOWN CODE 1");

            // C and Backspace take one digit off; on an empty code, C, Delete and OK change nothing.
            Game.Press(Key.Digit7);
            Game.Press(Key.Digit8);
            Click("C");
            Game.Press(Key.Backspace);
            Click("C");
            Game.Press(Key.Delete);
            Game.Press(Key.Enter);
            Assert.True(Engine.RunUntil(() => Game.Shows("_ _ _"), 1f));
            // The last message is still drawn because the empty C, Delete and Enter sent no code;
            // a sent empty code would have replaced it.
            Assert.Contains(GUI.Drawn, drawn => drawn.text == "UNKNOWN CODE 1");
        }

        [Fact]
        public void CodesCloseTheBoxWhenTheirActionStartsAndShowWhyNot()
        {
            Game.Reset();
            // Code 123 starts the jet and closes the box; code 999 while flying is refused, and
            // the box stays open to show why.
            Game.Code("123");
            Assert.False(CheatMenu.IsOpen);
            Assert.True(JetFlight.Flying);
            Game.Code("999");
            Assert.True(CheatMenu.IsOpen);
            Assert.True(Game.Shows("LAND FIRST (EJECT)"));
            Assert.False(SelfTest.Running);
            Game.Reset();

            var round = StartOfRound.Instance;
            // Ending the round sends the ship into its ship phase, where codes 147 and 148 are
            // refused with the same message.
            round.EndGameServerRpc(0);
            try
            {
                Assert.True(Engine.RunUntil(() => round.inShipPhase, 5f));
                Game.Code("147");
                Assert.True(CheatMenu.IsOpen);
                Assert.True(Game.Shows("LAND ON A MOON FIRST"));
                Game.Code("148");
                Assert.True(CheatMenu.IsOpen);
                Assert.True(Game.Shows("LAND ON A MOON FIRST"));
            }
            finally
            {
                Game.Reset();
                // The finally block starts the round again and waits for the ship to land, so
                // later tests find the ship on a moon.
                round.StartGameServerRpc();
                Assert.True(Engine.RunUntil(() => round.shipHasLanded, 10f));
            }
        }

        [Fact]
        public void CreditsShowBuiltInAndAssetLinesThenBackToTheKeypad()
        {
            Game.Reset();
            string file = Path.Combine(Plugin.Folder, "assets", "CREDITS.txt");
            // A credits file in the plug-in's assets folder supplies the extra lines; its "#" line
            // is checked below to show without the "#".
            File.WriteAllLines(file, new[] { "# My Pack", "Jet model by someone.", "Sounds by someone else." });
            try
            {
                Open();
                Click("CREDITS");
                Assert.True(Game.Shows("SPACE SKY") && Game.Shows("BepInEx and Harmony."));
                Assert.False(Game.Shows("ENTER CODE"));
                // The lines below the view are paged in with a click low in the scrollbar's track.
                Rect back = Drawn("BACK");
                // The click lands 5 px in from the BACK button's right edge and 20 px above its
                // top, which the existing note places low in the scrollbar's track.
                GUI.QueueClick(back.xMax - 5f, back.y - 20f);
                Engine.Frame();
                Assert.True(Game.Shows("Jet model by someone.") && Game.Shows("Sounds by someone else."));
                Assert.Contains(GUI.Drawn, drawn => drawn.text == "My Pack");
                Click("BACK");
                Assert.True(Game.Shows("ENTER CODE") && Game.Shows("OK"));
                Assert.False(Game.Shows("SPACE SKY"));
            }
            finally
            {
                // The credits file is deleted even when an assertion failed, so other tests see
                // only the built-in lines.
                File.Delete(file);
            }
        }

        [Fact]
        public void OpenBoxBlocksThePlayersLookAndActionsUntilClosed()
        {
            Game.Reset();
            var player = Game.Player;
            Open();
            // Rotation, crouch state and the three action counters are recorded before Act, so
            // each blocked action can be compared with what it did once the box is closed.
            Quaternion turned = player.transform.rotation;
            bool crouched = player.isCrouching;
            int interact = player.interactCount, item = player.activateItemCount, emote = player.emote1Count;
            Act();
            Assert.Equal(turned, player.transform.rotation);
            // A fall value of zero or less means the Space press started no jump while the box was
            // open.
            Assert.True(player.fallValue <= 0f);
            Assert.Equal(crouched, player.isCrouching);
            Assert.Equal((interact, item, emote), (player.interactCount, player.activateItemCount, player.emote1Count));

            Game.Press(Key.J, Key.K);
            Act();
            Assert.NotEqual(turned, player.transform.rotation);
            Assert.True(player.fallValue > 5f);
            Assert.NotEqual(crouched, player.isCrouching);
            // Once the box is closed, each of interact, item use and emote is counted exactly once
            // per Act.
            Assert.Equal((interact + 1, item + 1, emote + 1), (player.interactCount, player.activateItemCount, player.emote1Count));
            // Pressing C again stands the player back up, and the wait lets the jump land, so the
            // next test starts standing on the ground.
            Game.Press(Key.C);
            Engine.Wait(1f);
        }

        [Fact]
        public void CtrlPSavesTheScreenAndANoteThenSaysSo()
        {
            Game.Reset();
            // The log length is taken first so the regex below searches only the lines written
            // after the key press.
            int from = Game.Log.Length;
            Keyboard.current.Set(Key.LeftCtrl, true);
            Keyboard.current.Set(Key.P, true);
            Engine.Frame();
            Keyboard.current.Set(Key.LeftCtrl, false);
            Keyboard.current.Set(Key.P, false);
            // The file name holds the date and time and allows an optional numeric suffix before
            // .png.
            Match saved = Regex.Match(Game.Log.Substring(from), @"Screenshot saved: (shot_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d(?:_\d+)?\.png)");
            Assert.True(saved.Success);
            string folder = Path.Combine(Plugin.Folder, "screenshots");
            byte[] png = File.ReadAllBytes(Path.Combine(folder, saved.Groups[1].Value));
            // The saved file must start with these signature bytes.
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, png.Take(4));
            // Width and height are stored big-endian in bytes 16–19 and 20–23 of the PNG header;
            // only the low two bytes of each are read, which is enough here, since 1920 is 0x07 <<
            // 8 | 0x80.
            Assert.Equal((1920, 1080), (png[18] << 8 | png[19], png[22] << 8 | png[23]));
            // Each screenshot appends a note to notes.txt: the file name, two spaces, the moon's
            // name and the jet's description.
            Assert.Equal(saved.Groups[1].Value + "  moon " + StartOfRound.Instance.currentLevel.PlanetName + ", "
                + JetFlight.Instance.Describe(), File.ReadAllLines(Path.Combine(folder, "notes.txt")).Last());
            // The message is not on screen in the capture frame itself, but appears within half a
            // second.
            Assert.False(Game.Shows("SCREENSHOT SAVED"));
            Assert.True(Engine.RunUntil(() => Game.Shows("SCREENSHOT SAVED"), 0.5f));
        }

        [Fact]
        public void OpenKeysSettingAppliesAtOnceTogglesOncePerHoldAndFallsBackToYUI()
        {
            Game.Reset();
            Plugin.MenuKeys.Value = "1+2";
            try
            {
                Assert.Equal("Y+U+I", CheatMenu.KeysLabel());
                foreach (Key key in new[] { Key.Y, Key.U, Key.I }) Keyboard.current.Set(key, true);
                // Holding the chord for 10 frames still toggles only once, so the box is open and
                // not flickering closed again.
                Engine.Frames(10);
                Assert.True(CheatMenu.IsOpen);
                Assert.True(Game.Shows("CLOSE  (Y+U+I)"));
                foreach (Key key in new[] { Key.Y, Key.U, Key.I }) Keyboard.current.Set(key, false);
                Engine.Frame();
                // After the keys are released, a fresh press of the same chord closes the box.
                Game.Press(Key.Y, Key.U, Key.I);
                Assert.False(CheatMenu.IsOpen);
            }
            finally
            {
                // The finally block puts back the value the other tests rely on, whose chord is
                // J+K.
                Plugin.MenuKeys.Value = "jk";
                Game.Reset();
            }
        }

        // Opens the box and lets it slide into place, so drawn rects stay where clicks land.
        private static void Open()
        {
            // The IsOpen check keeps the toggle from closing a box that is already open.
            if (!CheatMenu.IsOpen) Game.Press(Key.J, Key.K);
            Engine.Wait(0.2f);
        }

        private static Rect Drawn(string text)
        {
            // First throws if no drawn item has exactly this text, which fails the calling test.
            return GUI.Drawn.First(drawn => drawn.text == text).rect;
        }

        private static void Click(string text)
        {
            Rect rect = Drawn(text);
            // The queued click at the rect's centre is handled during the next frame.
            GUI.QueueClick(rect.center.x, rect.center.y);
            Engine.Frame();
        }

        // Look, jump, crouch, interact, use item and emote, each as the player does them.
        private static void Act()
        {
            // A 300-unit horizontal mouse delta for one frame turns the player when input is not
            // blocked.
            Mouse.current.SetDelta(new Vector2(300f, 0f));
            Engine.Frame();
            Game.Press(Key.Space, Key.C, Key.E, Key.Digit1);
            // The left mouse button is held for one frame and then released, so one item use is
            // counted.
            Mouse.current.SetButton(0, true);
            Engine.Frame();
            Mouse.current.SetButton(0, false);
            Engine.Frame();
        }
    }
}

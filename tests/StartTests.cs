// The build issue's jobs: the plug-in loaded by the BepInEx stand-in, its settings file, its
// assets folder and its Harmony patches, and the game hosted and landed.
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace JetCheatMod.Tests
{
    /// <summary>
    /// Checks that the plug-in started correctly inside a game that has already been hosted and
    /// landed. Every test first asserts Game.Landed, so none of them can pass against a
    /// half-started game. They then read the shared Game log and folder, the Plugin settings,
    /// Harmony's patch records and the game's own objects.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void PluginIsReadyAndTheShipLands()
        {
            Assert.True(Game.Landed);
            Assert.Contains("Company Jets ready. Press J+K together in game to open the cheat menu.", Game.Log);
            Assert.True(StartOfRound.Instance.shipHasLanded);
        }

        [Fact]
        public void ConfigHoldsEverySettingAndClampsTheFile()
        {
            Assert.True(Game.Landed);
            string text = File.ReadAllText(Path.Combine(Game.Folder, "BepInEx", "config", "JetCheat.cfg"));
            // Multiline mode makes ^ match at every line start, so each "name = value" line counts
            // once and comment lines do not. A line such as "Volume = 1" is one match, and 27
            // settings must be written.
            Assert.Equal(27, Regex.Matches(text, @"^\w+ = ", RegexOptions.Multiline).Count);
            Assert.Contains("## Engine and gun volume.", text);
            Assert.Equal(1f, Plugin.Volume.Value);
            Assert.Equal("jk", Plugin.MenuKeys.Value);
        }

        [Fact]
        public void AssetsFolderIsMade()
        {
            Assert.True(Game.Landed);
            Assert.True(File.Exists(Path.Combine(Plugin.Folder, "assets", "README.txt")));
        }

        [Fact]
        public void AllEightPlayerMethodsArePatched()
        {
            Assert.True(Game.Landed);
            foreach (string name in new[] { "Update", "PlayerLookInput", "Interact_performed", "Jump_performed",
                "Crouch_performed", "ActivateItem_performed", "Emote1_performed", "Emote2_performed" })
            {
                // Fails if any name no longer resolves on PlayerControllerB, since the patch info
                // would then be missing.
                var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerControllerB), name));
                // Only prefixes registered under the "JetCheat" Harmony id count, so patches from
                // other mods cannot satisfy this check.
                Assert.Contains(info.Prefixes, p => p.owner == "JetCheat");
            }
            Assert.DoesNotContain("was not found; skipped", Game.Log);
        }

        [Fact]
        public void MoonStateAndSolidLayersComeFromTheGame()
        {
            Assert.True(Game.Landed);
            var levels = StartOfRound.Instance.levels;
            var listed = Object.FindObjectOfType<Terminal>().moonsCatalogueList;
            foreach (var level in levels)
            {
                // The out values must match the game's own data: locked mirrors lockedForDemo, and
                // hidden means the moon is absent from the terminal catalogue.
                MoonCompat.State(level, out bool hidden, out bool locked);
                Assert.Equal(level.lockedForDemo, locked);
                Assert.Equal(level.lockedForDemo, MoonCompat.Locked(level));
                Assert.Equal(!listed.Contains(level), hidden);
            }
            // Both kinds of moon must exist, or the loop above would never test the true branch.
            Assert.Contains(levels, level => level.lockedForDemo);
            Assert.Contains(levels, level => !listed.Contains(level));
            int mask = MoonCompat.SolidMask();
            // The mask must keep the Default or Terrain bits and drop the Player and Enemies bits.
            Assert.NotEqual(0, mask & LayerMask.GetMask("Default", "Terrain"));
            Assert.Equal(0, mask & LayerMask.GetMask("Player", "Enemies"));
        }
    }
}

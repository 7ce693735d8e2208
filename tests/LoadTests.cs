/*
 * Starts the host on a fresh data folder, or on one holding a version 1 config, and checks the
 * plug-in's startup log, the patches it applies and the config it leaves on disk. The upgrade
 * tests cover both outcomes: the play/pause and previous keys are swapped only when both still
 * hold their old defaults.
 */
using System.IO;
using Xunit;

namespace PlayerRadio.Tests
{
    /// <summary>J1: the host loads the plug-in; its config is written and upgraded.</summary>
    public class LoadTests
    {
        [Fact]
        public void LoadsBindsConfigAndAppliesEachPatch()
        {
            var data = Host.NewDataDir();
            var output = Host.Once(data, "wait 2", "quit");
            Assert.Contains("Player Radio 0.2.1 by Talrivio loading", output);
            // Each Harmony patch is logged by its class name once it has been applied.
            foreach (var patch in new[] { "Patch_CharacterAwake", "Patch_CharacterDie", "Patch_CharacterZombify", "Patch_CharacterInteractibleName", "Patch_PauseMenuMainPage" })
                Assert.Contains("Harmony patch applied: " + patch, output);
            Assert.Contains("Player Radio loaded. Music folder: " + Path.Combine(Path.GetFullPath(data), "BepInEx", "config", "PlayerRadio", "Music"), output);
            var cfg = File.ReadAllText(Path.Combine(data, "BepInEx", "config", "com.talrivio.playerradio.cfg"));
            // A fresh config holds the current defaults and ConfigVersion 2.
            Assert.Contains("PlayPause = <Keyboard>/f5", cfg);
            Assert.Contains("MyRadioVolume = 0.7", cfg);
            Assert.Contains("ConfigVersion = 2", cfg);
            Assert.Contains("DumpPauseMenuHierarchy = false", cfg);
        }

        static string V1Config(string data, string previous)
        {
            var path = Path.Combine(data, "BepInEx", "config", "com.talrivio.playerradio.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A v1 file: PlayPause on F6, Previous as given, plus Audio.Volume and
            // Hotkeys.TakeOver, the two settings the upgrade should drop as no longer existing.
            File.WriteAllText(path, "[Audio]\nVolume = 0.5\n\n[Hotkeys]\nPlayPause = <Keyboard>/f6\nPrevious = " + previous + "\nTakeOver = <Keyboard>/f3\n");
            return path;
        }

        [Fact]
        public void UpgradesV1ConfigWhenBothOldDefaultsRemain()
        {
            var data = Host.NewDataDir();
            // Both keys still hold their old defaults (F6 and F5), so they are swapped to F5 and
            // F6.
            var path = V1Config(data, "<Keyboard>/f5");
            var output = Host.Once(data, "quit");
            Assert.Contains("Config upgrade: play/pause is now F5 and previous is now F6", output);
            Assert.Contains("Config upgrade: removed 2 setting(s) that no longer exist.", output);
            var cfg = File.ReadAllText(path);
            Assert.Contains("PlayPause = <Keyboard>/f5", cfg);
            Assert.Contains("Previous = <Keyboard>/f6", cfg);
            Assert.DoesNotContain("Volume = 0.5", cfg);
            Assert.DoesNotContain("TakeOver", cfg);
            Assert.Contains("ConfigVersion = 2", cfg);
        }

        [Fact]
        public void KeepsBothKeysWhenOnlyOneIsAtItsOldDefault()
        {
            var data = Host.NewDataDir();
            // Previous was changed from its old default, so neither key is moved, though
            // ConfigVersion is still raised to 2.
            var path = V1Config(data, "<Keyboard>/numpad4");
            var output = Host.Once(data, "quit");
            Assert.Contains("Config upgrade: keeping your play/pause (<Keyboard>/f6) and previous (<Keyboard>/numpad4) keys.", output);
            var cfg = File.ReadAllText(path);
            Assert.Contains("PlayPause = <Keyboard>/f6", cfg);
            Assert.Contains("Previous = <Keyboard>/numpad4", cfg);
            Assert.Contains("ConfigVersion = 2", cfg);
        }
    }
}

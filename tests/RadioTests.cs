/*
 * Runs the example game alone with a folder of short WAV songs and a typed command script, then
 * reads the printed log, the "audio" dumps and the "hud" blocks. The checks cover play, next and
 * previous with wrap-around, auto-advance, volume steps and their clamps, muting other radios, HUD
 * visibility, and hotkey configuration. Host.Block picks the n-th block printed for a command, or
 * the last when no index is given.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace PlayerRadio.Tests
{
    /// <summary>J5-J9: my radio's keys, volume and mute, the HUD, hotkey paths and binding diagnostics.</summary>
    public class RadioTests
    {
        /// <summary>
        /// Tones of 440, 550 and 660 Hz give each file different bytes; bSeconds lets a test make B
        /// long.
        /// </summary>
        static string ThreeSongs(float bSeconds = 4f)
        {
            var data = Host.NewDataDir();
            var music = Path.Combine(data, "BepInEx", "config", "PlayerRadio", "Music");
            Host.Wav(Path.Combine(music, "A.wav"), 4f, 440f);
            Host.Wav(Path.Combine(music, "B.wav"), bSeconds, 550f);
            Host.Wav(Path.Combine(music, "C.wav"), 4f, 660f);
            return data;
        }

        /// <summary>
        /// Creates the config folder first, since a data folder without songs may not have one.
        /// </summary>
        static void Config(string data, string text)
        {
            var cfg = Path.Combine(data, "BepInEx", "config", "com.talrivio.playerradio.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            File.WriteAllText(cfg, text);
        }

        [Fact]
        public void TransportKeysPlayAdvanceWrapAndPause()
        {
            // A plays for 1.5 s and is dumped; 3.5 s later its 4 s have run out and B has
            // auto-advanced.
            var output = Host.Once(ThreeSongs(),
                "wait 2", "press f5", "wait 1.5", "audio", "hud", "wait 3.5", "audio",
                "press f7", "wait 0.3", "press f7", "wait 0.3", "press f6", "wait 0.3", "press f6", "wait 0.3",
                "press f7", "wait 3.2", "press f6", "wait 0.5", "press f5", "wait 0.5", "hud", "quit");
            Assert.Contains("My radio -> 'A' (play).", output);
            Assert.Contains("My radio playing (play).", output);
            var audio = Host.Block(output, "audio", 0);
            // After 1.5 s of play the clip time must read from 1.2 to 1.9, allowing for start-up
            // delay.
            Assert.Matches(@"PlayerRadio\.MyRadio: clip 'PlayerRadio:A\.wav' time 1\.[2-9]", audio);
            var hud = Host.Block(output, "hud", 0);
            Assert.Contains("Your radio > A", hud);
            Assert.Matches(@"0:0[12] / 0:04  -  on you", hud);
            Assert.Contains("Vol mine 70% / others 70%  -  solo (local)", hud);
            Assert.Contains("[F5] play/pause  [F6/F7] prev/next", hud);
            Assert.Contains("My radio -> 'B' (auto-advance).", output);
            Assert.Contains("clip 'PlayerRadio:B.wav'", Host.Block(output, "audio", 1));
            // B -> C -> A (wrap), A -> C (wrap back), C -> B early, B -> C; then C restarts after 3 s.
            Assert.Matches(@"'C' \(next\)[\s\S]*'A' \(next\)[\s\S]*'C' \(previous\)[\s\S]*'B' \(previous\)[\s\S]*'C' \(next\)[\s\S]*My radio paused", output);
            // The final F6 came 3.2 s into C, so it restarted C rather than going back to B; the
            // F5 half a second later paused it at 0:00.
            var last = Host.Block(output, "hud");
            Assert.Contains("Your radio || C", last);
            Assert.Contains("0:00 / 0:04", last);
        }

        [Fact]
        public void EmptyFolderBlockedInputAndARemovedFile()
        {
            // The pause menu blocks the radio keys, not the folder key.
            var empty = Host.Once(Host.NewDataDir(), "wait 1", "pause", "wait 0.2", "press f5", "press f4", "wait 0.2", "hud",
                "back", "wait 0.2", "press f5", "wait 0.2", "hud", "quit");
            // So the first HUD shows only the folder message; the no-songs prompt appears after
            // "back" lets F5 through.
            Assert.Contains("Opened Music folder", Host.Block(empty, "hud", 0));
            Assert.DoesNotContain("No songs yet", Host.Block(empty, "hud", 0));
            Assert.Contains("No songs yet - press [F4] to open your Music folder", Host.Block(empty, "hud", 1));

            // B's file goes away while A plays: B cannot be produced and is skipped.
            var data = ThreeSongs(bSeconds: 30f);
            // A Host kept open, unlike Once, so a file can be deleted while the process runs.
            using var host = new Host(data);
            host.Send("wait 2", "press f5", "wait 0.5");
            host.WaitFor("My radio -> 'A' (play).");
            // B is 30 s long and only follows A's 4 s, so it goes away before the radio reaches
            // it.
            File.Delete(Path.Combine(host.Music, "B.wav"));
            host.WaitFor("(track file removed).", 30);
            host.Run("quit");
        }

        [Fact]
        public void VolumeKeysStepClampSaveAndMuteOthers()
        {
            var data = ThreeSongs();
            Config(data, "[Audio]\nVolumeStep = 0.2\n");
            // With a 0.2 step from the default 70%, one F9 gives 50%. Three F10 presses give 70,
            // 90, then 100%, with 110 clamped. Six F9 presses give 80, 60, 40, 20, 0, 0, with the
            // last one clamped. F8 twice mutes and then unmutes other radios.
            var output = Host.Once(data, "wait 2", "press f5", "wait 0.5",
                "press f9", "wait 0.2", "hud", "audio",
                "press f10", "press f10", "press f10", "wait 0.2", "hud",
                "press f9", "press f9", "press f9", "press f9", "press f9", "press f9", "wait 0.2", "hud",
                "press f8", "wait 0.2", "hud", "press f8", "wait 0.2", "hud", "quit");
            Assert.Contains("Your radio volume 50% (as you hear it)", Host.Block(output, "hud", 0));
            // The HUD percentage is also the source volume, 0.50.
            Assert.Matches(@"MyRadio: .* volume 0\.50 ", Host.Block(output, "audio", 0));
            Assert.Contains("Your radio volume 100% (as you hear it)", Host.Block(output, "hud", 1));
            Assert.Contains("Your radio volume 0% (as you hear it)", Host.Block(output, "hud", 2));
            Assert.Contains("Vol mine 0% / others muted", Host.Block(output, "hud", 3));
            Assert.Contains("Other radios muted (only for you)", Host.Block(output, "hud", 3));
            Assert.Contains("Other radios unmuted", Host.Block(output, "hud", 4));
            Assert.Contains("MyRadioVolume = 0", File.ReadAllText(Path.Combine(data, "BepInEx", "config", "com.talrivio.playerradio.cfg")));
        }

        [Fact]
        public void HudFollowsSceneSettingsAndHintTime()
        {
            var data = ThreeSongs();
            using var host = new Host(data);
            // Title has no body, so the HUD stays empty until the radio plays; in Level, after 21
            // s the key hint is gone but the radio line stays.
            var output = host.Run("wait 2", "scene Title", "wait 0.3", "hud", "press f5", "wait 1", "hud",
                "scene Level", "wait 21", "hud", "quit");
            Assert.Equal("", Host.Block(output, "hud", 0).Trim());
            Assert.Contains("no body yet (plays for you only)", Host.Block(output, "hud", 1));
            Assert.DoesNotContain("play/pause", Host.Block(output, "hud", 2));
            Assert.Contains("Your radio > ", Host.Block(output, "hud", 2));

            Config(data, "[UI]\nShowHud = false\n");
            Assert.Equal("", Host.Block(Host.Once(data, "wait 1", "hud", "quit"), "hud").Trim());
        }

        [Fact]
        public void HotkeyPathsAreCheckedOnceAndFollowTheConfig()
        {
            var data = ThreeSongs();
            // f55 is no keyboard control, so the path cannot be resolved.
            Config(data, "[Hotkeys]\nPlayPause = <Keyboard>/f55\n");
            using var host = new Host(data);
            host.Send("wait 12", "press f5", "wait 0.5");
            host.WaitFor("Music scan done");
            System.Threading.Thread.Sleep(11000);   // two of the 5 s retries of an unresolved path
            var cfg = Path.Combine(data, "BepInEx", "config", "com.talrivio.playerradio.cfg");
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("PlayPause = <Keyboard>/f55", "PlayPause = <Mouse>/forwardButton"));
            var output = host.Run("wait 1", "press <Mouse>/forwardButton", "wait 0.5", "quit");
            // The not-found warning appears once across the 11 s of retries, and the edited path
            // plays the radio exactly once.
            Assert.Single(Regex.Matches(output, Regex.Escape("Hotkey PlayPause: control path '<Keyboard>/f55' not found")));
            Assert.Single(Regex.Matches(output, Regex.Escape("My radio playing (play).")));
            Assert.Contains("My radio playing (play).", output);
        }

        [Fact]
        public void BindingsAreListedAtStartAndSpawnWithClashes()
        {
            // Even with no songs the bindings are listed at start-up and again when the local
            // character spawns; F8, the other-radios toggle, clashes with the game's Player/Emote.
            var output = Host.Once(Host.NewDataDir(), "wait 1", "quit");
            Assert.Contains("[Bindings/startup] Game Input System bindings", output);
            Assert.Contains("[Bindings/local character spawned] Game Input System bindings", output);
            Assert.Contains("Player/Emote: <Keyboard>/f8", output);
            Assert.Contains("Hotkey ToggleOtherRadios (<Keyboard>/f8) is ALSO bound in the game to: Player/Emote.", output);
        }
    }
}

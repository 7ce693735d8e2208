/*
 * Runs the game host with one 20-second song and checks, through the levels printed by the "audio"
 * command, that playing your own radio lowers the game's music and leaves excluded sources alone.
 * After a pause, the music should come back only once a grace period has passed. Each test builds
 * a data folder, optionally writes a config file, runs one command script to the end with
 * Host.Once, and then reads the source levels from the numbered "audio" blocks of the output.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace PlayerRadio.Tests
{
    /// <summary>J15: the game's music is ducked while a radio is audible.</summary>
    public class DuckingTests
    {
        /// <summary>
        /// Takes the number after "level " on the first line that names the source. Parsing with
        /// the invariant culture keeps the dot as the decimal separator on any locale. If the
        /// source is not listed, the parse fails and the test with it.
        /// </summary>
        static float Level(string audio, string source) =>
            float.Parse(Regex.Match(audio, source + @": .* level ([0-9.]+)").Groups[1].Value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Allows 10% either way, so an expected 0.5 accepts anything from 0.45 to 0.55.
        /// </summary>
        static void Near(float expected, float actual) => Assert.InRange(actual, expected * 0.9f, expected * 1.1f);

        static string WithSong(string config = null)
        {
            var data = Host.NewDataDir();
            Host.Wav(Path.Combine(data, "BepInEx", "config", "PlayerRadio", "Music", "A.wav"), 20f);
            if (config != null) File.WriteAllText(Path.Combine(data, "BepInEx", "config", "com.talrivio.playerradio.cfg"), config);
            return data;
        }

        [Fact]
        public void MyRadioDucksTheMusicAndItComesBackAfterTheGrace()
        {
            // Audio blocks 0 to 3 are taken before play, after two seconds of play, two seconds
            // after pausing (inside the grace), and four seconds later, when the music should be
            // back.
            var output = Host.Once(WithSong(), "wait 2", "audio", "press f5", "wait 2", "audio",
                "press f5", "wait 2", "audio", "wait 4", "audio", "quit");
            float l = Level(Host.Block(output, "audio", 0), "MainMusic");
            float wind = Level(Host.Block(output, "audio", 0), "AmbienceLoop");
            Assert.True(l > 0.3f, "music plays at start: " + l);
            Assert.Contains("Game music ducking in 'Level': ducked 1 ['MainMusic' via AmbienceAudio.mainMusic (clip 'climb_music_beach')], skipped 1 ['AmbienceLoop' via mixer group 'Music' (clip 'Au_Wind_Loop'): name matches ExcludeFromDucking 'Ambience']", output);
            var ducked = Host.Block(output, "audio", 1);
            // Ducked means under 2% of the starting level, while the wind loop, excluded by name,
            // must stay within 10% of its own starting level.
            Assert.True(Level(ducked, "MainMusic") < 0.02f * l, ducked);
            Near(wind, Level(ducked, "AmbienceLoop"));
            Assert.True(Level(Host.Block(output, "audio", 2), "MainMusic") < 0.02f * l, "still ducked during the grace");
            Near(l, Level(Host.Block(output, "audio", 3), "MainMusic"));
        }

        [Fact]
        public void DepthSettingAndOffSwitch()
        {
            // A duck volume of 0.5 should leave the music at about half of the level measured
            // before play.
            var half = Host.Once(WithSong("[Audio]\nGameMusicDuckVolume = 0.5\n"), "wait 2", "audio", "press f5", "wait 2.5", "audio", "quit");
            float l = Level(Host.Block(half, "audio", 0), "MainMusic");
            Near(l / 2, Level(Host.Block(half, "audio", 1), "MainMusic"));

            var off = Host.Once(WithSong("[Audio]\nDuckGameMusic = false\n"), "wait 2", "press f5", "wait 2.5", "audio", "quit");
            // With ducking off, the music keeps the level of the first run, and no ducking summary
            // is logged at all.
            Near(l, Level(Host.Block(off, "audio"), "MainMusic"));
            Assert.DoesNotContain("Game music ducking in", off);
        }

        [Fact]
        public void ExclusionsComeFirstThenSoundEffectClips()
        {
            // The list holds empty entries, blanks and an upper-case 'MAIN'. The expected log
            // still names 'MAIN' as matching 'MainMusic', and the exclusion is reported instead of
            // the sound-effect rule. The wind loop is no longer excluded, so it falls through to
            // the Au_ clip rule.
            var output = Host.Once(WithSong("[Audio]\nExcludeFromDucking = ; nothing,  MAIN ;\n"), "wait 2", "press f5", "wait 2.5", "audio", "quit");
            Assert.Contains("'MainMusic' via AmbienceAudio.mainMusic (clip 'climb_music_beach'): name matches ExcludeFromDucking 'MAIN'", output);
            Assert.Contains("'AmbienceLoop' via mixer group 'Music' (clip 'Au_Wind_Loop'): sound-effect clip (Au_ prefix)", output);
            Assert.Contains("ducked 0", output);
            Assert.True(Level(Host.Block(output, "audio"), "MainMusic") > 0.3f);
        }
    }
}

/*
 * Tests the RADIO button and page that the plug-in adds to the game's pause menu, in two ways. The
 * first tests drive a running host with scripted commands such as pause, click, slider and page,
 * then read back the printed menu, the log and the config file. The later tests build small UI
 * columns in this process and call RadioPauseMenu's private static methods by reflection, checking
 * button placement and navigation links directly. The last test checks how RadioVolumeSetting's
 * tolerance decides when a BepInEx config entry is written and when the slider is told of a
 * change.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PlayerRadio.Tests
{
    /// <summary>J16: the pause menu's RADIO button and page.</summary>
    public class MenuTests
    {
        /// <summary>
        /// The main pause menu's labels, with the added RADIO button, in the order the page command
        /// prints them.
        /// </summary>
        static readonly string[] Main = { "RESUME", "SETTINGS", "RADIO", "QUIT" };

        /// <summary>Starts the game with this config and songs (4 s, then 30 s).</summary>
        static Host Start(string cfg, params string[] songs)
        {
            var data = Host.NewDataDir();
            var config = Directory.CreateDirectory(Path.Combine(data, "BepInEx", "config")).FullName;
            File.WriteAllText(Path.Combine(config, "com.talrivio.playerradio.cfg"), cfg);
            for (int i = 0; i < songs.Length; i++)
                Host.Wav(Path.Combine(config, "PlayerRadio", "Music", songs[i] + ".wav"), i == 0 ? 4f : 30f, 440f + 110f * i);
            return new Host(data);
        }

        /// <summary>
        /// This is a plain text replace: if the from string is not found, the file stays unchanged
        /// and nothing fails here.
        /// </summary>
        static void EditCfg(Host host, string from, string to) => File.WriteAllText(host.Cfg, File.ReadAllText(host.Cfg).Replace(from, to));

        /// <summary>Sends the commands, then `block`; returns the lines that prints.</summary>
        static string[] Lines(Host host, string block, params string[] commands)
        {
            // Marking the output length first makes Printed read the block produced by this send,
            // not an earlier one.
            int mark = host.Output.Length;
            host.Send(commands.Append(block).ToArray());
            // Splitting on both CR and LF and dropping empty entries gives one string per printed
            // line, whatever the newline style.
            return host.Printed(block, mark).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        static string[] Page(Host host, params string[] commands) => Lines(host, "page", commands);

        [Fact]
        public void RadioButtonOpensAPageThatRunsTheRadio()
        {
            using var host = Start("[Debug]\nDumpPauseMenuHierarchy = true\n", "A", "B", "C");
            host.WaitFor("My playlist: 3 track(s)", 30);
            host.Send("pause");
            host.WaitFor("Pause menu: RADIO button and page added (button at (0.00, -120.00), under 'Buttons').");
            // The column's navigation is explicit: the clone (automatic at first) is linked into it.
            host.WaitFor("(Player Radio page contents skipped)");
            // The placement at y -120 and the explicit navigation seen here are what PlaceButton
            // and LinkNavigation produce, checked on their own further down.
            Assert.Matches(@"PlayerRadio_RadioButton  pos=\(0\.00, -120\.00\).*nav=Explicit", host.Output);
            Assert.Equal(Main, Page(host));

            Assert.Equal(new[] { "PLAYER RADIO", "Your radio is off", "Press PLAY or pick a song below. Everyone near you hears it.",
                "PREV", "PLAY", "NEXT", "MY RADIO VOLUME", "OTHER RADIOS VOLUME", "MUTE OTHER RADIOS", "OPEN MUSIC FOLDER",
                "YOUR SONGS (3)", "1.  A   (0:04)", "2.  B   (0:30)", "3.  C   (0:30)", "BACK" }, Page(host, "click PlayerRadio_RadioButton"));
            // On the page, index 1 is the status line, 4 the play button and 8 the mute button;
            // the asserts below rely on these positions.
            var page = Page(host, "click PR_PlayPause");
            Assert.Equal(("Playing:  A", "PAUSE"), (page[1], page[4]));
            host.WaitFor("My radio playing (play).");

            // Next moves from A to B. Clicking Song2 then picks C, so the song buttons are
            // numbered from 0.
            page = Page(host, "click PR_Next", "click Song2");
            host.WaitFor("My radio -> 'B' (next).");
            host.WaitFor("My radio -> 'C' (picked).");
            Assert.Equal("Playing:  C", page[1]);
            host.WaitFor("loaded 'C.wav'");
            // A slider value of 0.4 shows as 40% on the HUD and is saved as MyRadioVolume = 0.4 in
            // the config.
            Assert.Contains("Vol mine 40% / others 70%  -  solo (local)", Lines(host, "hud", "slider PR_MY_RADIO_VOLUME 0.4"));
            Assert.Matches(@"PlayerRadio\.MyRadio: clip 'PlayerRadio:C\.wav' time [0-4]\.", string.Join("\n", Lines(host, "audio")));
            Assert.Matches(@"\nMyRadioVolume = 0\.4\n", File.ReadAllText(host.Cfg));

            page = Page(host, "click PR_MuteOthers", "click PR_OpenFolder");
            Assert.Equal("UNMUTE OTHER RADIOS", page[8]);
            host.WaitFor("Other players' radios muted (local only).");
            host.WaitFor("OpenURL: " + new Uri(Path.GetFullPath(host.Music) + Path.DirectorySeparatorChar).AbsoluteUri);

            Assert.Equal(Main, Page(host, "click PR_Back"));
            Assert.Equal(Main, Page(host, "click PlayerRadio_RadioButton", "back"));
            // Out of the menu, F9 works again; the page shows the new volume when it opens.
            Assert.Empty(Page(host, "back", "press f9"));
            int mark = host.Output.Length;
            host.Send("pause", "click PlayerRadio_RadioButton", "slider PR_MY_RADIO_VOLUME 0.5");
            // When the page reopens, the slider moves from 0.30 to 0.50, so the F9 press outside
            // the menu must have lowered the volume from 0.40 to 0.30.
            host.WaitFor("slider PR_MY_RADIO_VOLUME: 0.30 -> 0.50", 20, mark);

            // Once the game is resumed, F5 reaches the radio again and pauses it.
            Assert.Empty(Page(host, "back", "click RESUME", "press f5"));
            host.WaitFor("My radio paused (pause).");
            host.Run("quit");
        }

        [Fact]
        public void WithoutTheSettingsRowPlainSlidersSetTheVolumes()
        {
            // This environment setting makes the host build a menu without the game's settings
            // row, so the page has to fall back to plain sliders.
            using var host = new Host(env: "EXAMPLE_NO_SETTINGS_ROW=1");
            host.Send("pause", "click PlayerRadio_RadioButton");
            host.WaitFor("Pause menu: game settings row prefab not found; using plain sliders.");
            var page = Page(host, "slider PR_MY_RADIO_VOLUME 0.4", "slider PR_OTHER_RADIOS_VOLUME 0.25", "wait 0.6");
            Assert.Contains("MY RADIO VOLUME  40%", page);
            Assert.Contains("OTHER RADIOS VOLUME  25%", page);
            Assert.Matches(@"\nMyRadioVolume = 0\.4\n(.|\n)*\nOtherRadiosVolume = 0\.25\n", File.ReadAllText(host.Cfg));
            host.Run("quit");
        }

        [Fact]
        public void ButtonPositionSettingPinsTheButtonOrFallsBackWithAWarning()
        {
            // A valid x,y pins the button at exactly (12.5, -30).
            using var host = Start("[UI]\nPauseMenuButtonPosition = 12.5,-30\n");
            host.Send("pause");
            host.WaitFor("(button at (12.50, -30.00), under 'Buttons')");
            // An unparsable position gives a warning and automatic placement at (0, -120) in the
            // next level's menu.
            EditCfg(host, "= 12.5,-30", "= abc");
            // The config is re-read from disk; the next level's menu gets a new button.
            host.Send("wait 1.5", "scene Level", "pause");
            host.WaitFor("PauseMenuButtonPosition 'abc' is not x,y - placing the RADIO button automatically.");
            host.WaitFor("(button at (0.00, -120.00), under 'Buttons')");
            host.Run("quit");
        }

        [Fact]
        public void HierarchyIsDumpedOnceAndPauseMenuPageOffLeavesTheMenuAlone()
        {
            using var host = Start("[Debug]\nDumpPauseMenuHierarchy = true\n");
            host.Send("pause");
            host.WaitFor("Pause menu hierarchy (PlayerRadio 0.2.3; turn off Debug.DumpPauseMenuHierarchy to stop):");
            // Loading a level builds a new pause menu, so the button is added a second time, while
            // the hierarchy is dumped only once per run.
            Assert.Equal(Main, Page(host, "scene Level", "pause"));
            Assert.Equal(2, Regex.Matches(host.Output, "RADIO button and page added").Count);

            EditCfg(host, "PauseMenuPage = true", "PauseMenuPage = false");
            // With the page switched off, the next menu keeps its original three buttons, and
            // clicking the RADIO button finds nothing to click.
            Assert.Equal(new[] { "RESUME", "SETTINGS", "QUIT" }, Page(host, "wait 1.5", "scene Level", "pause", "click PlayerRadio_RadioButton"));
            Assert.Contains("no button to click: PlayerRadio_RadioButton", host.Output);
            var output = host.Run("quit");
            Assert.Equal(2, Regex.Matches(output, "RADIO button and page added").Count);
            Assert.Single(Regex.Matches(output, "Pause menu hierarchy"));
        }

        // The rules below run in this process, on the plug-in's own methods.

        static ConfigFile NewConfig() => new ConfigFile(Path.Combine(Host.NewDataDir(), "test.cfg"), false, null);

        /// <summary>
        /// Looks up a private static method of RadioPauseMenu by name and invokes it; the arguments
        /// must fit the method's parameters, or Invoke throws.
        /// </summary>
        static object Call(string method, params object[] args) =>
            typeof(RadioPauseMenu).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        /// <summary>
        /// Adds a 300 by 50 button to the column at the given anchored position, inactive when
        /// active is false.
        /// </summary>
        static Button NewButton(Transform column, float x = 0f, float y = 0f, bool active = true)
        {
            var go = new GameObject("B", typeof(RectTransform));
            go.transform.SetParent(column, false);
            ((RectTransform)go.transform).anchoredPosition = new Vector2(x, y);
            ((RectTransform)go.transform).sizeDelta = new Vector2(300f, 50f);
            go.SetActive(active);
            return go.AddComponent<Button>();
        }

        static Transform NewColumn() => new GameObject("Column", typeof(RectTransform)).transform;

        static Vector2 Pos(Button b) => ((RectTransform)b.transform).anchoredPosition;

        [Fact]
        public void PlaceButtonStepsByTheTightestGapElseBySettingsHeight()
        {
            // PlaceButton reads this setting; the empty value used here leaves the placement
            // automatic.
            Plugin.PauseMenuButtonPosition = NewConfig().Bind("UI", "PauseMenuButtonPosition", "", "");
            // Same-row twins, hidden buttons and buttons off the column do not count.
            var column = NewColumn();
            NewButton(column, 0f, 200f);
            NewButton(column, 0.5f, 120.5f);
            var settings = NewButton(column, 0f, 120f);
            var low = NewButton(column, 0f, 50f);
            NewButton(column, 0f, -10f, false);
            NewButton(column, 40f, -300f);
            var radio = NewButton(column);
            // Counted buttons sit at y 200, 120 and 50. The twin at y 120.5 is on the same row,
            // the one at -10 is hidden, and the one at x 40 is off the column. The gaps are 80 and
            // 70, so the step is 70 and the button goes 70 below the lowest one: 50 - 70 = -20.
            // The lowest button is returned.
            Assert.Same(low, Call("PlaceButton", radio, settings, column));
            Assert.Equal((0f, -20f), (Pos(radio).x, (float)Math.Round(Pos(radio).y, 3)));

            // Alone in its column: one step is 1.15 button heights plus 4.
            column = NewColumn();
            settings = NewButton(column, 10f);
            NewButton(column, 10f, -40f, false);
            radio = NewButton(column);
            Assert.Same(settings, Call("PlaceButton", radio, settings, column));
            // The hidden button does not count, so there are no gaps. The step is 1.15 x 50 + 4 =
            // 61.5, giving (10, -61.5) below settings, which is returned.
            Assert.Equal((10f, -61.5f), (Pos(radio).x, (float)Math.Round(Pos(radio).y, 3)));
        }

        /// <summary>
        /// Makes the navigation explicit, with the given buttons above and below.
        /// </summary>
        static void Nav(Button b, Button up, Button down) =>
            b.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = up, selectOnDown = down };

        [Fact]
        public void LinkNavigationSplicesTheButtonIntoAnExplicitChain()
        {
            var column = NewColumn();
            Button first = NewButton(column), last = NewButton(column), radio = NewButton(column);
            // A wrapping column: down from the last button leads back to the first.
            Nav(first, last, last);
            Nav(last, first, first);
            // Placing radio after last links it up to last and down to first, which wraps, and
            // points last's down and first's up at radio.
            Call("LinkNavigation", radio, last);
            Assert.Equal((Navigation.Mode.Explicit, last, first), (radio.navigation.mode, radio.navigation.selectOnUp, radio.navigation.selectOnDown));
            Assert.Same(radio, last.navigation.selectOnDown);
            Assert.Same(radio, first.navigation.selectOnUp);

            // A lower button whose up leads elsewhere keeps it.
            Button a = NewButton(column), b = NewButton(column), c = NewButton(column);
            Nav(a, null, b);
            Nav(b, c, null);
            Call("LinkNavigation", radio, a);
            // b's up leads to c, not a, so only a's down is pointed at radio, and radio sits
            // between a and b while b keeps c.
            Assert.Equal((a, b), (radio.navigation.selectOnUp, radio.navigation.selectOnDown));
            Assert.Same(radio, a.navigation.selectOnDown);
            Assert.Same(c, b.navigation.selectOnUp);

            // A column without explicit navigation leaves the button automatic.
            Call("LinkNavigation", radio, NewButton(column));
            Assert.Equal(Navigation.Mode.Automatic, radio.navigation.mode);
        }

        [Fact]
        public void RadioVolumeSettingIgnoresDifferencesWithinItsTolerance()
        {
            var entry = NewConfig().Bind("Audio", "MyRadioVolume", 0.7f, "");
            int saved = 0, external = 0;
            entry.SettingChanged += (s, e) => saved++;
            var setting = new RadioVolumeSetting(entry);
            setting.ChangedExternally += () => external++;

            // Float noise is neither written to the config nor pushed back to the slider.
            setting.SetValue(0.70005f);
            setting.SyncFromConfig();
            Assert.Equal((0, 0.7f, 0, 0.70005f), (saved, entry.Value, external, setting.Value));
            entry.Value = 0.3f;
            setting.SyncFromConfig();
            // A real change made in the config raises ChangedExternally once and is copied into
            // the setting.
            Assert.Equal((1, 1, 0.3f), (saved, external, setting.Value));
            setting.SetValue(1.5f);
            // 1.5 is saved as 1, so values above the top of the range are clamped to 1.
            Assert.Equal((2, 1f), (saved, entry.Value));
        }
    }
}

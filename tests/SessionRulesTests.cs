/*
 * Loads the Plugin component into the test process and advances it frame by frame through
 * Engine.Frame. This checks rules that depend on long times or exact values: Rev increments, the
 * four-hour limit for tracks of unknown length, the smoothstep fade of game music, and the duck
 * filter's per-buffer ramp. LoadedPlugin is an xUnit class fixture, so every SessionRulesTests
 * test shares one plug-in and its RadioSession. StateFormatTests need no plug-in.
 */
using System;
using System.IO;
using System.Threading;
using BepInEx;
using UnityEngine;
using Xunit;

namespace PlayerRadio.Tests
{
    /// <summary>
    /// The plug-in loaded in this test process (as the chain loader adds it), for rules that a run
    /// of the example can't reach in reasonable time: Rev, the 4-hour bound.
    /// </summary>
    public sealed class LoadedPlugin
    {
        public RadioSession Session { get; }

        public LoadedPlugin()
        {
            var data = Host.NewDataDir();
            var music = Path.Combine(data, "BepInEx", "config", "PlayerRadio", "Music");
            Host.Wav(Path.Combine(music, "A.wav"), 1f);
            Host.Wav(Path.Combine(music, "B.wav"), 1f, 550f);
            Host.Wav(Path.Combine(music, "C.wav"), 1f, 660f);
            // The game root must point at the new folder before the component is added, so the
            // plug-in scans these three songs.
            Paths.SetGameRoot(data);
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Session = RadioSession.Instance;
            Frames(() => Session.MyTracks.Count == 3);
        }

        public void Frames(Func<bool> until, int max = 1000)
        {
            // Up to max frames of 16 ms with 5 ms sleeps between them, then the condition is
            // asserted whether or not it became true.
            for (int i = 0; i < max && !until(); i++) { Engine.Frame(0.016f); Thread.Sleep(5); }
            Assert.True(until());
        }
    }

    public class SessionRulesTests : IClassFixture<LoadedPlugin>
    {
        readonly LoadedPlugin _p;
        public SessionRulesTests(LoadedPlugin p) { _p = p; }

        [Fact]
        public void EveryCommitRaisesRevByOne()
        {
            var mine = _p.Session.Mine;
            int rev = mine.State.Rev;
            // Each PlayPause is one commit and raises Rev by exactly one; two in a row leave the
            // radio paused.
            _p.Session.PlayPause();
            Assert.Equal(rev + 1, mine.State.Rev);
            _p.Session.PlayPause();
            Assert.Equal(rev + 2, mine.State.Rev);
            Assert.False(mine.State.Playing);
        }

        [Fact]
        public void TrackOfUnknownLengthEndsAfterFourHours()
        {
            var mine = _p.Session.Mine;
            // Each case uses a song whose clip was never loaded, so only the bound can end it.
            TrackMeta Unknown(int i) { var t = _p.Session.MyTracks[i]; return new TrackMeta { Hash = t.Hash, Title = t.Title, Size = t.Size, Ext = t.Ext }; }
            // Unknown copies a track without its Duration, so only the time limit can end it.
            var b = Unknown(1);
            mine.State = new RadioState { Rev = mine.State.Rev, Current = b, Playing = true, AnchorTime = RadioSession.Now - 3.9 * 3600 };
            Engine.Frame(0.016f);
            Assert.Same(b, mine.State.Current);
            // At 4.1 h the track at index 2, the last, gives way to index 0: the advance wraps
            // round and starts at position 0.
            mine.State = new RadioState { Rev = mine.State.Rev, Current = Unknown(2), Playing = true, AnchorTime = RadioSession.Now - 4.1 * 3600 };
            Engine.Frame(0.016f);
            Assert.Equal(_p.Session.MyTracks[0].Hex, mine.State.CurrentHex);
            Assert.Equal(0f, mine.State.AnchorPos);
        }

        [Fact]
        public void MusicFadesOutAlongASmoothstep()
        {
            GameMusicDucker.Instance.RestoreAll(null);
            _p.Session.PlayTrack(_p.Session.MyTracks[0]);
            var gains = new System.Collections.Generic.List<float>();
            // Gains are collected only once they drop below 1, so the first two steps of the fade
            // are recorded; 300 frames bound the loop.
            for (int i = 0; i < 300 && gains.Count < 2; i++)
            {
                Engine.Frame(0.1f);   // each frame moves the fade by 0.1 s of its 1.5 s
                if (GameMusicDucker.SharedGain < 1f) gains.Add(GameMusicDucker.SharedGain);
                Thread.Sleep(5);
            }
            float Smooth(float p) => p * p * (3 - 2 * p);
            // After n frames the fade's progress is n/15. Smooth(1/15) = 43/3375, about 0.0127, so
            // the first gain is about 0.9873.
            Assert.Equal(1f - Smooth(1f / 15), gains[0], 4);
            Assert.Equal(1f - Smooth(2f / 15), gains[1], 4);
        }

        [Fact]
        public void DuckFilterRampsAcrossABufferAndPassesThroughAtUnity()
        {
            var filter = new GameObject("music").AddComponent<MusicDuckFilter>();
            // OnAudioFilterRead is non-public, so it is reached by reflection.
            var read = typeof(MusicDuckFilter).GetMethod("OnAudioFilterRead", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            float[] Buffer(float gain, bool active)
            {
                GameMusicDucker.SharedGain = gain;
                filter.Active = active;
                var data = new float[] { 1, 1, 1, 1, 1, 1, 1, 1 };
                read.Invoke(filter, new object[] { data, 2 });
                return data;
            }
            // The 8 interleaved samples in 2 channels are 4 frames. The first buffer ramps from 1
            // to 0.5 in steps of 0.125 per frame, and the next holds at 0.5. Turning the filter
            // off ramps back to 1. Once at unity, an inactive filter leaves samples untouched
            // whatever SharedGain is.
            Assert.Equal(new[] { .875f, .875f, .75f, .75f, .625f, .625f, .5f, .5f }, Buffer(0.5f, true));
            Assert.Equal(new[] { .5f, .5f, .5f, .5f, .5f, .5f, .5f, .5f }, Buffer(0.5f, true));
            Assert.Equal(new[] { .625f, .625f, .75f, .75f, .875f, .875f, 1f, 1f }, Buffer(0.5f, false));
            Assert.Equal(new[] { 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f }, Buffer(0.2f, false));
            UnityEngine.Object.DestroyImmediate(filter.gameObject);
        }
    }

    /// <summary>The radio state's wire format and the small helpers it rests on.</summary>
    public class StateFormatTests
    {
        static TrackMeta Meta(byte fill, string ext = ".wav") =>
            new TrackMeta { Hash = new byte[32] { fill, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31 }, Title = "Song", Duration = 4f, Size = 100, Ext = ext };

        [Fact]
        public void StateRoundTripsAndRejectsAnotherFormat()
        {
            var s = new RadioState { Rev = 7, Playing = true, AnchorTime = 12.5, AnchorPos = 3f, Current = Meta(1), Next = Meta(2, ".exe") };
            var raw = s.Serialize();
            var back = RadioState.Deserialize(raw);
            Assert.Equal(7, back.Rev);
            Assert.True(back.Playing);
            Assert.Equal(12.5, back.AnchorTime);
            Assert.Equal(s.CurrentHex, back.CurrentHex);
            Assert.Equal(".mp3", back.Next.Ext);   // unknown extensions are sanitised on read
            Assert.Null(RadioState.Deserialize(new RadioState().Serialize()).Current);
            // With the first byte changed, Deserialize throws, so that byte marks the format.
            raw[0] = 1;
            Assert.Throws<InvalidDataException>(() => RadioState.Deserialize(raw));
        }

        [Fact]
        public void PositionFreezesOnABadAnchor()
        {
            var s = new RadioState { Playing = true, AnchorTime = 100, AnchorPos = 5f };
            // Playing from 5 s at time 100 gives 5 + (102 - 100) = 7 at time 102.
            Assert.Equal(7f, s.PositionAt(102));
            Assert.Equal(5f, s.PositionAt(99));            // clock behind the anchor
            Assert.Equal(5f, s.PositionAt(100 + 86401));   // more than a day
            s.Playing = false;
            Assert.Equal(5f, s.PositionAt(150));
        }

        [Fact]
        public void TimeAndHexHelpers()
        {
            // 125.9 s is truncated to 2 min 5 s.
            Assert.Equal("2:05", Util.Time(125.9f));
            Assert.Equal("0:00", Util.Time(-3f));
            Assert.Equal("0:00", Util.Time(float.NaN));
            // An odd trailing digit is dropped, so "ab01f" gives two bytes.
            Assert.Equal(new byte[] { 0xab, 0x01 }, Util.FromHex("ab01f"));
            Assert.Throws<FormatException>(() => Util.FromHex("zz"));
        }
    }
}

/*
 * Starts several example game processes that join one Photon room on a free port and drives each
 * with typed commands, checking what each one prints. The checks cover remote radios following
 * their owner's play state, 3D placement and volume, staying where their owner fell, and name
 * tags. The later tests add the test's own RelayClient instances to the room as peers. These peers
 * set the pr.ver, pr.r and pr.have player properties by hand and refuse every track request, which
 * pins version matching, Rev ordering and the order in which holders are asked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;
using Xunit;

namespace PlayerRadio.Tests
{
    /// <summary>J10-J13: radios in a Photon room, with example processes (Alice hosts the relay) and
    /// the test's own Photon clients as peers; then the rules they rest on.</summary>
    public class MultiplayerTests
    {
        /// <summary>
        /// Used where a line must end exactly there, so "look: Alice" is not also satisfied by
        /// "look: Alice [Radio]".
        /// </summary>
        static readonly string NL = Environment.NewLine;
        const string Verbose = "[Debug]\nVerboseLogging = true\n";

        /// <summary>A game folder with song X (the same bytes for everyone) and this config.</summary>
        static string Data(string cfg = "")
        {
            var data = Host.NewDataDir();
            var config = Path.Combine(data, "BepInEx", "config");
            Host.Wav(Path.Combine(config, "PlayerRadio", "Music", "X.wav"), 30f);
            Directory.CreateDirectory(config);
            // Always written, empty by default; settings the text leaves out keep the values J11
            // sees, such as volume 0.70 and group Music.
            File.WriteAllText(Path.Combine(config, "com.talrivio.playerradio.cfg"), cfg);
            return data;
        }

        /// <summary>
        /// Pulls the playback time out of an "audio" dump for one source. source is a regex
        /// fragment, which is why callers escape the dot as Radio\\.1. Parsing uses the invariant
        /// culture, so a comma-decimal locale does not break it. If no line matches, Groups[1] is
        /// empty and float.Parse throws.
        /// </summary>
        static float RadioTime(string audio, string source)
            => float.Parse(Regex.Match(audio, source + @": clip 'PlayerRadio:X\.wav' time ([0-9.]+)").Groups[1].Value, CultureInfo.InvariantCulture);

        [Fact]
        public void J10_RadiosFollowThePlayersInTheRoom()
        {
            int port = Host.FreePort();
            using var alice = Host.Join("Alice", port, Data());
            using var bob = Host.Join("Bob", port, Data());
            alice.Send("press f5");
            bob.WaitFor("Alice's radio -> 'X' (have it).");
            bob.WaitFor("Alice's radio playing (rev ");
            bob.WaitFor("[Alice's radio] loaded 'X.wav'");
            // Lets Bob's clip run after loading, so the comparison below checks that both
            // positions advance together rather than both sitting near zero.
            Thread.Sleep(1000);
            int a0 = alice.Output.Length, b0 = bob.Output.Length;
            alice.Send("audio"); bob.Send("audio");
            float mine = RadioTime(alice.Printed("audio", a0), "MyRadio");
            float heard = RadioTime(bob.Printed("audio", b0), "Radio\\.1");
            // Alice's own position and the one Bob hears must agree within 0.3 s.
            Assert.True(Math.Abs(mine - heard) < 0.3f, "Alice at " + mine + ", Bob hears " + heard);
            Assert.Contains("online (1 other radio)", bob.Until("hud", b => true));

            alice.Send("press f5");
            bob.WaitFor("Alice's radio paused (rev ");
            alice.Send("press f5");
            int mark = bob.Output.Length;
            // Carol runs with --no-mod, so Bob must log her join with has Player Radio: False and
            // never create a radio for her.
            using var carol = Host.Join("Carol", port, Data(), "--no-mod");
            bob.WaitFor("Player joined: Carol (actor 3, has Player Radio: False).", 30, mark);
            alice.Send("leave");
            bob.WaitFor("Player left: Alice (actor 1).", 10, mark);
            bob.WaitFor("Removed Alice's radio (left).", 10, mark);
            Assert.Contains("online (no other radios)", bob.Until("hud", b => b.Contains("online (no")));
            Assert.DoesNotContain("Carol's radio", bob.Output);

            // Alice's radio keeps playing through leaving, joining another room and going offline.
            mark = alice.Output.Length;
            alice.Send("join R2");
            alice.WaitFor("Joined room 'R2'", 10, mark);
            alice.Send("offline");
            alice.WaitFor("Radio context room:R2 -> offline.", 10, mark);
            Assert.Contains("PlayerRadio.MyRadio: clip 'PlayerRadio:X.wav'", alice.Until("audio", a => true));
            Assert.DoesNotContain("My radio paused", alice.Output.Substring(mark));
        }

        [Fact]
        public void J11_RadiosSoundFromTheirOwnersIn3D()
        {
            int port = Host.FreePort();
            using var alice = Host.Join("Alice", port, Data());
            // With MixerGroup = Nothing, Bob hears remote radios on group SFX, while Alice, on the
            // default config, hears her own on Music.
            using var bob = Host.Join("Bob", port, Data("[Audio]\nMixerGroup = Nothing\n"));
            alice.Send("press f5", "move 10 0 0");
            bob.WaitFor("[Alice's radio] loaded 'X.wav'");
            bob.Until("hud", b => b.Contains("Alice: X (10 m)"));
            var heard = bob.Until("audio", a => a.Contains("PlayerRadio.Radio.1:"));
            // A fully 3D source (spatialBlend 1) at volume 0.70, with 3 m and 60 m as its min and
            // max distance.
            Assert.Matches(@"PlayerRadio\.Radio\.1: clip 'PlayerRadio:X\.wav' time [0-9.]+ volume 0\.70 spatialBlend 1\.00 min 3\.0 max 60\.0 group SFX", heard);
            Assert.Matches(@"PlayerRadio\.MyRadio: .* spatialBlend 1\.00 min 3\.0 max 60\.0 group Music", alice.Until("audio", a => true));
            // Cinematic mode scales what Bob hears: 0.70 × 0.2 = 0.14, with the source still 3D.
            bob.Send("cinematic on");
            bob.Until("audio", a => a.Contains("PlayerRadio.Radio.1: clip 'PlayerRadio:X.wav'") && a.Contains("volume 0.14 spatialBlend 1.00"));
            alice.Send("move 100 0 0");
            bob.Until("hud", b => !b.Contains("Alice:"));
            // No body (the main menu): Alice hears her own radio 2D at 60%.
            alice.Send("scene Title");
            // 0.70 × 0.6 = 0.42, and spatialBlend 0 makes it plain 2D.
            alice.Until("audio", a => Regex.IsMatch(a, @"MyRadio: .* volume 0\.42 spatialBlend 0\.00"));
        }

        [Fact]
        public void J12_RadioStaysWhereItsOwnerFell()
        {
            int port = Host.FreePort();
            using var alice = Host.Join("Alice", port, Data());
            using var bob = Host.Join("Bob", port, Data());
            alice.Send("press f5", "move 10 0 0");
            bob.Until("hud", b => b.Contains("Alice: X (10 m)"));
            // Both ways of going down are checked alike; each pass ends with Alice revived and
            // Bob's HUD back at 10 m.
            foreach (var death in new[] { "die", "zombify" })
            {
                int a0 = alice.Output.Length, b0 = bob.Output.Length;
                alice.Send(death);
                alice.WaitFor("You died; your radio keeps playing at (10.00, 1.20, 0.00) until revived.", 10, a0);
                bob.WaitFor("Alice died; their radio keeps playing at (10.00, 1.20, 0.00) until revived.", 10, b0);
                Assert.Contains("where you fell", alice.Until("hud", b => true));
                // The owner moves to 50 m while down, yet Bob still hears the radio at the 10 m
                // where she fell.
                alice.Send("move 50 0 0");
                Thread.Sleep(800);
                Assert.Contains("Alice: X (10 m)", bob.Until("hud", b => true));
                alice.Send("revive");
                bob.WaitFor("Alice is back up: radio reattached.", 10, b0);
                bob.Until("hud", b => b.Contains("Alice: X (10 m)"));
            }
            // A death in the death void (< 200 m from the game's death position) is ignored.
            int mark = alice.Output.Length;
            alice.Send("move 0 -9850 0", "die");
            alice.Until("hud", b => true);
            Assert.DoesNotContain("You died", alice.Output.Substring(mark));
        }

        [Fact]
        public void J13_NameTagMarksPlayersWhoseRadioIsOn()
        {
            int port = Host.FreePort();
            using var alice = Host.Join("Alice", port, Data());
            using var bob = Host.Join("Bob", port, Data());
            int mark = bob.Output.Length;
            bob.Send("look Alice");
            bob.WaitFor("look: Alice" + NL, 10, mark);
            alice.Send("press f5");
            bob.WaitFor("Alice's radio playing (rev ");
            mark = bob.Output.Length;
            bob.Send("look Alice");
            bob.WaitFor("look: Alice [Radio]" + NL, 10, mark);
            File.WriteAllText(bob.Cfg, File.ReadAllText(bob.Cfg).Replace("MarkRadioCarrierName = true", "MarkRadioCarrierName = false"));
            Thread.Sleep(1500);   // the config file is read again within 0.5 s of an edit
            mark = bob.Output.Length;
            bob.Send("look Alice");
            bob.WaitFor("look: Alice" + NL, 10, mark);
        }

        // ---- the rules ----

        static byte[] State(TrackMeta song, int rev, bool playing)
            => new RadioState { Rev = rev, Current = song, Playing = playing, AnchorTime = RelayClient.RoomTime }.Serialize();

        /// <summary>
        /// Builds the metadata a peer publishes for a file: the track is identified by the SHA-256
        /// of its bytes, while Duration is fixed at 30 s and Ext at .wav.
        /// </summary>
        static TrackMeta Song(string path, string title)
        {
            var bytes = File.ReadAllBytes(path);
            return new TrackMeta { Hash = SHA256.HashData(bytes), Title = title, Duration = 30f, Size = bytes.Length, Ext = ".wav" };
        }

        [Fact]
        public void PeerRules_ProtocolRevHavesAndHolderOrder()
        {
            int port = Host.FreePort();
            using var alice = Host.Join("Alice", port, Data(Verbose));
            var x = Song(Path.Combine(alice.Music, "X.wav"), "X");
            var yPath = Path.Combine(Host.NewDataDir(), "Y.wav");   // a song only its peers hold
            Host.Wav(yPath, 3f, 300f);
            var y = Song(yPath, "Y");
            var y8 = y.Hash.Take(8).ToArray();
            var peers = new List<RelayClient>();
            var asked = new List<string>();   // peers asked for a track, in order
            // The test's own Photon client as a peer; it refuses every track request.
            RelayClient Add(string nick, string ver, string key, object value)
            {
                // A separate Photon client per peer; actor numbers follow join order, so with
                // Alice as actor 1 these become actors 2 to 8 in the order added.
                var c = new RelayClient(port, nick);
                // pr.ver is compared with Alice's 0.2.1; the second property is either a
                // serialized radio state (pr.r) or a have list (pr.have).
                c.LocalPlayer.SetCustomProperties(new Hashtable { { "pr.ver", ver }, { key, value } });
                c.EventReceived += ev =>
                {
                    // Only event 172 messages from actor 1 whose first byte is 1, a track request,
                    // are answered.
                    if (ev.Code != 172 || !(ev.CustomData is byte[] req) || req[0] != 1 || ev.Sender != 1) return;
                    asked.Add(nick);
                    // The refusal is 33 bytes: type 5, then the 32-byte hash copied from bytes
                    // 1..32 of the request, sent back to actor 1 only.
                    var err = new byte[33]; err[0] = 5; Buffer.BlockCopy(req, 1, err, 1, 32);
                    c.RaiseEvent(172, err, new[] { 1 });
                };
                peers.Add(c);
                c.Join("R");
                Assert.True(c.PumpUntil(() => c.InRoom, 10));
                return c;
            }
            try
            {
                // "0.2" and "0.2.7" count as 0.2.x and get radios. "0.20" does not, although its
                // text starts with "0.2", and neither does "0.3.0". So the match is on version
                // parts, not on a text prefix.
                var v02 = Add("V02", "0.2", "pr.r", State(x, 1, true));
                Add("V027", "0.2.7", "pr.r", State(x, 1, true));
                Add("V020", "0.20", "pr.have", y8);
                var v030 = Add("V030", "0.3.0", "pr.r", State(x, 1, true));
                alice.WaitFor("V02's radio -> 'X' (have it).");
                alice.WaitFor("V027's radio -> 'X' (have it).");
                alice.WaitFor("V020 (actor 4) runs Player Radio 0.20; this is 0.2.1. Radios only work between 0.2.x versions.");
                alice.WaitFor("V030 (actor 5) runs Player Radio 0.3.0;");
                // Only the two matching peers count as other radios; the mismatched one is listed
                // with the version it needs.
                Assert.Contains("V030 has Player Radio 0.3.0 (needs 0.2.x)", alice.Until("hud", b => b.Contains("online (2 other radios)")));
                // A newer state from V030; the single-match check at the end shows that its
                // version warning is not repeated and that it still gets no radio.
                v030.LocalPlayer.SetCustomProperties(new Hashtable { { "pr.ver", "0.3.0" }, { "pr.r", State(x, 2, false) } });

                // The same Rev again is skipped; the next Rev is applied.
                v02.LocalPlayer.SetCustomProperties(new Hashtable { { "pr.r", State(x, 1, false) } });
                v02.LocalPlayer.SetCustomProperties(new Hashtable { { "pr.r", State(x, 2, false) } });
                alice.WaitFor("V02's radio paused (rev 2).");
                Assert.DoesNotContain("V02's radio paused (rev 1)", alice.Output);

                // Holders of Y: its owner first, then the others by actor number; never V020.
                Add("H6", "0.2.1", "pr.have", new byte[8].Concat(y8).Concat(new byte[4]).ToArray());
                // H6's list above is 20 bytes: 8 zero bytes, Y's 8-byte prefix, then 4 stray
                // bytes. Alice reports 2 tracks for it, so only whole 8-byte entries count.
                Add("H7", "0.2.1", "pr.have", y8);
                alice.WaitFor("H6 can send 2 track(s).");
                // Owner plays Y, which Alice lacks, so she asks holders in turn; each refuses
                // until she logs "Nobody else can send".
                Add("Owner", "0.2.1", "pr.r", State(y, 1, true));
                var until = DateTime.UtcNow.AddSeconds(20);
                // The peers' refusals are only sent while their clients are pumped, so every peer
                // is pumped until that line appears or 20 s pass.
                while (!alice.Output.Contains("Nobody else can send") && DateTime.UtcNow < until)
                    foreach (var c in peers) c.Pump();
                string hex = Util.Hex(y.Hash).Substring(0, 12);
                int At(string who) => alice.Output.IndexOf("Requesting 'Y' (" + hex + ") from " + who + ", chunk 0", StringComparison.Ordinal);
                // Owner is asked first although it joined last (actor 8), then H6 and H7 by actor
                // number; V020 (actor 4) advertises Y but is never asked.
                Assert.True(0 <= At("Owner (actor 8)") && At("Owner (actor 8)") < At("H6 (actor 6)") && At("H6 (actor 6)") < At("H7 (actor 7)"), alice.Output);
                Assert.Equal(new[] { "Owner", "H6", "H7" }, asked);
                Assert.Single(Regex.Matches(alice.Output, "runs Player Radio 0.3.0"));
                Assert.DoesNotMatch("V0[23]0's radio", alice.Output);
            }
            finally { foreach (var c in peers) c.Dispose(); }
        }

        [Fact]
        public void CharactersMapToTheirOwnersAndRadiosDuckByLoudness()
        {
            int port = Host.FreePort();
            using var alice = Host.Join("Alice", port, Data(Verbose));
            using var bob = Host.Join("Bob", port, Data(Verbose));
            // Spawned before joining: the local actor stands in for the view's missing owner.
            alice.WaitFor("Character spawned: Character_Alice (actor -1, local=True)");
            alice.WaitFor("Character spawned: Character_Bob (actor 2, local=False)");
            int mark = alice.Output.Length;
            alice.Send("scene Level2");
            alice.WaitFor("Character spawned: Character_Alice (actor 1, local=True)", 10, mark);
            alice.WaitFor("Character spawned: Character_Bob (actor 2, local=False)", 10, mark);

            // At 10 m Alice ducks the game music fully for her own radio, while Bob ducks it by
            // only about 0.8 for hers.
            alice.Send("move 10 0 0", "wait 0.3", "press f5");
            alice.WaitFor("Game music: ducking (your radio, depth 1.00).");
            bob.WaitFor("Game music: ducking (Alice's radio, depth 0.8");
            // At 58 m Alice's radio is listed but too quiet (< 0.05) to duck anything.
            alice.Send("move 58 0 0");
            bob.WaitFor("Game music: restoring (no radio audible).");
            bob.Until("hud", b => b.Contains("Alice: X (58 m)"));
            // With DuckOnlyWhenInRange on, the same radio at 10 m ducks Bob's music at full depth
            // 1.00 instead of about 0.8.
            File.WriteAllText(bob.Cfg, File.ReadAllText(bob.Cfg).Replace("DuckOnlyWhenInRange = false", "DuckOnlyWhenInRange = true"));
            Thread.Sleep(1000);
            mark = bob.Output.Length;
            alice.Send("move 10 0 0");
            bob.WaitFor("Game music: ducking (Alice's radio, depth 1.00).", 10, mark);
        }
    }
}

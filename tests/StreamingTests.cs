/*
 * Streams songs between example processes in one room, and between one process and the test's own
 * Photon clients acting as peers. A receiver requests a track it lacks from a holder, and the
 * sender paces chunks at the lower of the two rates. The receiver keeps a .part file, verifies the
 * SHA-256 and stores the file in its cache under the hash name. Peer sends event 172 messages by
 * hand to feed bad headers and chunks, split download rates, refuse requests and fill a sender's
 * job limit. The answers are read back from the process log.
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
    /// <summary>J14: songs streamed between example processes (Alice hosts the relay), then the rules
    /// they rest on, some driven by the test's own Photon client speaking event 172 by hand.</summary>
    public class StreamingTests
    {
        /// <summary>
        /// Caps upload at 16 KB/s, a quarter of the 64 KB/s senders report with an empty config.
        /// </summary>
        const string Slow = "[Network]\nStreamRateKBps = 16\n";

        /// <summary>A game folder with this config and songs; "~X" puts X in the cache, not the Music folder.</summary>
        static string Data(string cfg, params string[] songs)
        {
            var data = Host.NewDataDir();
            // Both folders are made up front, since songs prefixed with ~ are moved into the cache
            // right after writing.
            var config = Directory.CreateDirectory(Path.Combine(data, "BepInEx", "config")).FullName;
            var cache = Directory.CreateDirectory(Path.Combine(data, "BepInEx", "cache", "PlayerRadio")).FullName;
            foreach (var s in songs)
            {
                // Seconds, Hz, sample rate: X and Z are 195 KB, Big 2 MB.
                var (sec, hz, rate) = s.TrimStart('~') switch { "X" => (12.5f, 440f, 8000), "Z" => (12.5f, 330f, 8000), "Y" => (3f, 300f, 8000), _ => (65f, 440f, 16000) };
                var f = Path.Combine(config, "PlayerRadio", "Music", s.TrimStart('~') + ".wav");
                Host.Wav(f, sec, hz, rate);
                // Named by the hex SHA-256 of its bytes plus .wav, the same name a receiver saves
                // a download under, so the song counts as already held.
                if (s[0] == '~') File.Move(f, Path.Combine(cache, Hex(File.ReadAllBytes(f)) + ".wav"));
            }
            File.WriteAllText(Path.Combine(config, "com.talrivio.playerradio.cfg"), cfg);
            return data;
        }

        static string Hex(byte[] bytes) => Util.Hex(SHA256.HashData(bytes));
        static byte[] Song(Host h, string name) => File.ReadAllBytes(Path.Combine(h.Music, name + ".wav"));
        static byte[] Cached(Host h, byte[] song) => File.ReadAllBytes(Path.Combine(h.Cache, Hex(song) + ".wav"));
        static float After(Host h, string text, string pattern)
        {
            // The returned position is where the text begins in the output, so the pattern is
            // matched from that line on.
            int i = h.WaitFor(text, 40);
            return float.Parse(Regex.Match(h.Output.Substring(i), pattern).Groups[1].Value, CultureInfo.InvariantCulture);
        }
        static float Seconds(Host h, string title, int actor)
            => After(h, "Downloaded '" + title + "'", @"^Downloaded '\w+' \(195 KB\) in ([0-9.]+)s from actor " + actor + ", SHA-256 verified");

        [Fact]
        public void BobGetsAlicesSongChecksItAndPlaysItInStep()
        {
            int port = Host.FreePort();
            using var alice = Host.Join("Alice", port, Data("", "X", "Y"));
            using var bob = Host.Join("Bob", port, Data(""));
            var x = Song(alice, "X");
            // Bob stores the download in his cache under its hash, not its title.
            string hex = Hex(x), dest = Path.Combine(bob.Cache, hex + ".wav");
            alice.Send("press f5");
            // Bob asks at 128 KB/s and Alice sends at up to 64 KB/s, the lower of the two.
            int asked = bob.WaitFor("Requesting 'X' (" + hex[..12] + ") from Alice (actor 1), chunk 0, 128 KB/s (sent=True).");
            alice.WaitFor("Sending 'X' to Bob (actor 2) from chunk 0 at <= 64 KB/s.");
            Assert.Matches(@"Downloading 'X' \d+% \(\d+ KB/s from Alice\)", bob.Until("hud", b => b.Contains("Downloading 'X'")));
            Seconds(bob, "X", 1);
            Assert.Contains("SHA-256 verified -> " + dest, bob.Output);
            Assert.Contains("Got 'X' (Alice's radio)", bob.Until("hud", b => b.Contains("Got")));
            Assert.Equal(x, Cached(bob, x));
            // The remote clip is loaded under the hash name.
            bob.WaitFor("[Alice's radio] loaded '" + hex + ".wav'");
            Thread.Sleep(1000);
            alice.Send("audio"); bob.Send("audio");
            float mine = After(alice, "PlayerRadio.MyRadio: clip 'PlayerRadio:X.wav'", @"time ([0-9.]+)");
            float heard = After(bob, "PlayerRadio.Radio.1: clip 'PlayerRadio:" + hex + ".wav'", @"time ([0-9.]+)");
            Assert.True(Math.Abs(mine - heard) < 0.3f, "Alice at " + mine + ", Bob hears " + heard);
            // Alice's next song, which Bob lacks too, is fetched after the current one.
            Assert.True(bob.WaitFor("Requesting (prefetch) 'Y'") > asked);
        }

        [Fact]
        public void UploadRateHoldsAgainstTheDefaultRate()
        {
            int port = Host.FreePort();
            // Each has the other's song in the cache, so neither asks for it; no one has a next song.
            using var alice = Host.Join("Alice", port, Data(Slow, "X", "~Z"));
            using var carol = Host.Join("Carol", port, Data("", "Z", "~X"));
            using var bob = Host.Join("Bob", port, Data(""));
            alice.Send("press f5"); carol.Send("press f5");
            // 195 KB at 16 KB/s is about 12.2 s and at 64 KB/s about 3 s, so X must take at least
            // 11 s and over 2.5 times as long as Z.
            float slow = Seconds(bob, "X", 1), fast = Seconds(bob, "Z", 2);
            Assert.True(slow >= 11f && slow / fast > 2.5f, "X took " + slow + "s at 16 KB/s, Z " + fast + "s at 64");
        }

        [Fact]
        public void SenderLeavesAndAnotherHolderResumesAtTheFirstMissingChunk()
        {
            int port = Host.FreePort();
            // Alice sends at 16 KB/s, so the transfer is still running when she leaves and Carol,
            // the second holder, takes over.
            using var alice = Host.Join("Alice", port, Data(Slow, "X"));
            using var carol = Host.Join("Carol", port, Data("", "X"));
            using var bob = Host.Join("Bob", port, Data(""));
            var x = Song(alice, "X");
            string h12 = Hex(x)[..12];
            alice.Send("press f5");
            bob.WaitFor("Requesting 'X' (" + h12 + ") from Alice (actor 1), chunk 0");
            carol.Send("press f5");
            // At least 10% must have arrived, so the resume point is past the first chunks.
            bob.Until("hud", b => Regex.IsMatch(b, @"Downloading 'X' [1-9]\d% "));
            alice.Send("leave");
            bob.WaitFor("Transfer of " + h12 + " from actor 1: sender left; trying another holder.");
            // A resume chunk from 3 to 24 shows Bob kept what Alice sent rather than starting
            // over.
            int from = (int)After(bob, "Requesting 'X' (" + h12 + ") from Carol (actor 2), chunk ", @"chunk (\d+), 128 KB/s \(sent=True\)\.");
            Assert.InRange(from, 3, 24);
            carol.WaitFor("Sending 'X' to Bob (actor 3) from chunk " + from + " at <= 64 KB/s.");
            Seconds(bob, "X", 2);
            // The file joined from two senders is byte-for-byte X.
            Assert.Equal(x, Cached(bob, x));
        }

        [Fact]
        public void RefusalsAndLimits()
        {
            int port = Host.FreePort();
            // Alice and Bob both have streaming off: Alice refuses to send, and Bob never requests
            // anything.
            using var alice = Host.Join("Alice", port, Data("[Network]\nEnableStreaming = false\n", "Big", "X", "Y"));
            using var carol = Host.Join("Carol", port, Data("", "X", "Y"));   // nobody asks Dave for Y
            using var bob = Host.Join("Bob", port, Data("[Network]\nEnableStreaming = false\n"));
            // Dave's cache is over 50 MB already; Y, which will be Alice's next song, is its oldest file.
            var daveData = Data("[Network]\nMaxStreamFileMB = 1\nCacheSizeMB = 50\n", "~Y");
            var cache = Path.Combine(daveData, "BepInEx", "cache", "PlayerRadio");
            // Adds three junk files of 20 MB plus i bytes, each named by the hash of its content,
            // so with Y the cache holds over 60 MB against a 50 MB limit.
            var files = Directory.GetFiles(cache).Concat(new[] { 1, 2, 3 }.Select(i => Path.Combine(cache, Hex(Junk((20 << 20) + i)) + ".wav"))).ToArray();
            for (int i = 1; i < 4; i++) File.WriteAllBytes(files[i], Junk((20 << 20) + i));
            var dave = Host.Join("Dave", port, daveData);
            try
            {
                dave.WaitFor("Music scan done: 0 track(s) in Music folder, 4 in cache.");
                // files[0], Y, gets the oldest access time, ten minutes back, and each later file
                // one minute newer, which fixes the deletion order.
                for (int i = 0; i < 4; i++) File.SetLastAccessTimeUtc(files[i], DateTime.UtcNow.AddMinutes(i - 10));
                alice.Send("press f5");   // Big
                // Big's 2.0 MB exceeds Dave's 1 MB limit; Bob, with streaming off, shows it as
                // missing instead.
                dave.WaitFor("Not downloading 'Big': 2.0 MB exceeds MaxStreamFileMB.");
                Assert.Matches("Alice: Big .* - Download failed, retrying soon", dave.Until("hud", b => b.Contains("Alice: Big")));
                Assert.Matches(@"Alice: Big .* - Missing track \(streaming disabled\)", bob.Until("hud", b => b.Contains("Alice: Big")));
                string x = Hex(Song(alice, "X"))[..12];
                // F7 moves Alice to X with Y next; Dave, actor 4, is refused X and turns to Carol.
                alice.Send("press f7");   // X, next Y
                alice.WaitFor("Refusing track request " + x + " from actor 4: streaming disabled.");
                dave.WaitFor("Transfer of " + x + " from actor 1: sender refused; trying another holder.");
                dave.WaitFor("Requesting 'X' (" + x + ") from Carol (actor 2), chunk 0");
                // Oldest first, never a song in use: Y stays, the next oldest goes, and then the cache fits.
                dave.WaitFor("Cache limit: deleted " + Path.GetFileName(files[1]), 30);
                Thread.Sleep(500);
                // Deleting files[1] leaves about 40 MB plus Y, under 50 MB, so the other three
                // files stay.
                Assert.True(File.Exists(files[0]) && File.Exists(files[2]) && File.Exists(files[3]));
                Assert.DoesNotContain("Requesting", bob.Output);
            }
            finally { dave.Dispose(); Thread.Sleep(200); Directory.Delete(daveData, true); }
        }

        /// <summary>The test's own Photon client as a Player Radio peer that speaks event 172 by hand.</summary>
        sealed class Peer : IDisposable
        {
            /// <summary>
            /// The underlying client, pumped directly by the tests.
            /// </summary>
            public readonly RelayClient C;
            /// <summary>
            /// Every event 172 payload received, in order; Rate and the refusal count read from it.
            /// </summary>
            public readonly List<byte[]> Got = new List<byte[]>();
            /// <summary>
            /// Given the 32-byte hash of each request (type 1); null leaves requests unanswered.
            /// </summary>
            public Action<byte[]> OnRequest;
            /// <summary>
            /// Counts up on each Play, so every published state has a higher Rev than the last.
            /// </summary>
            int _rev;

            public Peer(int port, string nick)
            {
                C = new RelayClient(port, nick);
                // A matching version, so the process treats this client as a radio peer.
                C.LocalPlayer.SetCustomProperties(new Hashtable { { "pr.ver", "0.2.1" } });
                C.EventReceived += ev =>
                {
                    if (ev.Code != 172 || !(ev.CustomData is byte[] m)) return;
                    Got.Add(m);
                    if (m[0] == 1) OnRequest?.Invoke(m[1..33]);
                };
                C.Join("R");
                Assert.True(C.PumpUntil(() => C.InRoom, 10));
            }

            /// <summary>
            /// Play(null) publishes a stopped state with no track, which makes a receiver drop the
            /// download as no longer needed.
            /// </summary>
            public void Play(TrackMeta t) => C.LocalPlayer.SetCustomProperties(new Hashtable
                { { "pr.r", new RadioState { Rev = ++_rev, Current = t, Playing = t != null, AnchorTime = RelayClient.RoomTime }.Serialize() } });

            // To actor 1: type, hash, then (request) from, KB/s; (header) long size, chunk size, count, ext; (chunk) index, bytes.
            public void Send(byte type, byte[] hash, params object[] fields)
            {
                // BinaryWriter writes ints and longs little-endian, strings with a length prefix
                // and byte arrays raw, with no length.
                var ms = new MemoryStream();
                using (var w = new BinaryWriter(ms))
                {
                    w.Write(type); w.Write(hash);
                    foreach (var f in fields) if (f is int i) w.Write(i); else if (f is long l) w.Write(l); else if (f is string s) w.Write(s); else w.Write((byte[])f);
                }
                // Sent only to actor 1, the process under test.
                C.RaiseEvent(172, ms.ToArray(), new[] { 1 });
            }

            public void SendFile(byte[] hash, byte[] data)
            {
                // Header first, then 8192-byte chunks with the count rounded up: 10,000 bytes give
                // (10000 + 8191) / 8192 = 2 chunks, the last of 1,808 bytes.
                Send(2, hash, (long)data.Length, 8192, (data.Length + 8191) / 8192, ".wav");
                for (int i = 0; i * 8192 < data.Length; i++) Send(3, hash, i, Part(data, i));
            }

            /// <summary>The KB/s of the last rate message it got.</summary>
            public int Rate() { Assert.True(C.PumpUntil(() => Got.Any(m => m[0] == 6), 10)); return BitConverter.ToInt32(Got.Last(m => m[0] == 6), 33); }
            public void Dispose() => C.Dispose();
        }

        /// <summary>Pumps the peers until the example's output holds text (for up to 20 s).</summary>
        static void Wait(Host h, string text, params Peer[] peers)
        {
            // 2000 rounds of 10 ms make the 20 s, with every peer pumped each round.
            for (int i = 0; i < 2000 && !h.Output.Contains(text); i++) { foreach (var p in peers) p.C.Pump(); Thread.Sleep(10); }
            Assert.Contains(text, h.Output);
        }

        /// <summary>
        /// Chunk i as SendFile cuts it; the last one may be shorter.
        /// </summary>
        static byte[] Part(byte[] data, int i) => data.Skip(i * 8192).Take(8192).ToArray();
        static byte[] Wav(float seconds, float hz) { var f = Path.Combine(Host.NewDataDir(), "s.wav"); Host.Wav(f, seconds, hz); return File.ReadAllBytes(f); }
        /// <summary>
        /// Seeded by its length, so the same n always gives the same bytes and hash.
        /// </summary>
        static byte[] Junk(int n) { var b = new byte[n]; new Random(n).NextBytes(b); return b; }
        static TrackMeta Meta(string title, byte[] bytes) => new TrackMeta { Hash = SHA256.HashData(bytes), Title = title, Duration = 3f, Size = bytes.Length, Ext = ".wav" };

        [Fact]
        public void ReceiverChecksWhatItGetsSharesItsRateAndCancelsWhatNobodyPlays()
        {
            int port = Host.FreePort();
            // The 12 KB/s download rate is what the rate split below is measured against.
            using var bob = Host.Join("Bob", port, Data("[Network]\nDownloadRateKBps = 12\n[Debug]\nVerboseLogging = true\n"));
            using var pat = new Peer(port, "Pat");
            using var quinn = new Peer(port, "Quinn");
            byte[] good = Wav(3f, 500f), bBytes = Wav(3f, 550f), cBytes = Junk(20 << 20);
            TrackMeta a = Meta("A", Junk(10000)), b = Meta("B", bBytes), c = Meta("C", cBytes), other = Meta("Other", Wav(3f, 600f));
            void Offer(TrackMeta t, Action<byte[]> answer, string expect)
            {
                // Pat answers only a request for t's hash, using the given answer.
                pat.OnRequest = h => { if (Util.Hex(h) == t.Hex) answer(h); };
                pat.Play(t);
                Wait(bob, expect, pat, quinn);
            }

            // The chunk size, the size (none, over MaxStreamFileMB) and the chunk count must agree.
            foreach (var (size, chunk, count) in new (long, int, int)[] { (10000, 4096, 3), (0, 8192, 0), (30L << 20, 8192, 3840), (10000, 8192, 3) })
                Offer(Meta("H", Junk(chunk + count)), h => pat.Send(2, h, size, chunk, count, ".wav"),
                    "Rejecting transfer header from 2 (size " + size + ", chunk " + chunk + ", count " + count + ").");

            // Chunks out of bounds, empty, too long or repeated are ignored.
            Offer(Meta("Good", good), h =>
            {
                // good is 46 KB, six 8192-byte chunks, indices 0 to 5.
                pat.Send(2, h, (long)good.Length, 8192, 6, ".wav");
                // Indices -1 and 6 are out of range, index 2 is empty, and 8193 bytes is over a
                // chunk. The real chunk 0 then arrives, and the junk chunk 0 after it must be
                // ignored, which the byte comparison below shows.
                foreach (var (i, bytes) in new[] { (-1, Junk(9)), (6, Junk(9)), (2, Junk(0)), (0, Junk(8193)), (0, Part(good, 0)), (0, Junk(8192)) }) pat.Send(3, h, i, bytes);
                for (int i = 1; i < 6; i++) pat.Send(3, h, i, Part(good, i));
            }, "Downloaded 'Good' (46 KB) in ");
            Assert.Equal(good, Cached(bob, good));

            // A whole file whose bytes do not hash to the song is discarded.
            Offer(other, h => pat.SendFile(h, good), "Downloaded track " + other.Hex[..12] + " failed SHA-256 check (got " + Hex(good) + "); discarding.");
            // A short wait before checking that no file under other's hash was kept.
            Thread.Sleep(300);
            Assert.Empty(Directory.GetFiles(bob.Cache, other.Hex + ".*"));
            // Stops Pat answering, so the requests below get no data.
            pat.OnRequest = null;

            // 12 KB/s for one download, half each for two but never under 8; each sender is told.
            pat.Play(a);
            Wait(bob, "Requesting 'A' (" + a.Hex[..12] + ") from Pat (actor 2), chunk 0, 12 KB/s (sent=True).", quinn, pat);
            quinn.Play(b);
            // Two downloads would get 6 KB/s each, raised to the 8 KB/s floor, and Pat is sent the
            // new rate.
            Wait(bob, "Requesting 'B' (" + b.Hex[..12] + ") from Quinn (actor 3), chunk 0, 8 KB/s (sent=True).", quinn, pat);
            Assert.Equal(8, pat.Rate());
            // Pat refuses A (type 5) and nobody else holds it, so Bob pauses it for 30 s and
            // Quinn's download gets the full 12 again.
            pat.Send(5, a.Hash);
            Wait(bob, "Nobody else can send " + a.Hex[..12] + " right now; will retry in 30s.", quinn, pat);
            Assert.Equal(12, quinn.Rate());

            // A download nobody plays any more is cancelled; its part file stays.
            quinn.Send(2, b.Hash, (long)bBytes.Length, 8192, 6, ".wav");
            quinn.Send(3, b.Hash, 0, Part(bBytes, 0));
            var part = Path.Combine(bob.Cache, b.Hex + ".part");
            Assert.True(quinn.C.PumpUntil(() => File.Exists(part), 10));
            quinn.Play(null);
            Wait(bob, "[v] Cancelling download " + b.Hex[..12] + " (no longer needed).", quinn, pat);
            Assert.True(File.Exists(part));

            // One that is being verified (20 MB takes a while to hash) when it stops being needed is finished anyway.
            quinn.OnRequest = h => { if (Util.Hex(h) == c.Hex) { quinn.SendFile(h, cBytes); quinn.Play(null); } };
            quinn.Play(c);
            Wait(bob, "Downloaded 'C' (" + cBytes.Length / 1024 + " KB) in ", quinn, pat);
            Assert.DoesNotContain("Cancelling download " + c.Hex[..12], bob.Output);
            File.Delete(Path.Combine(bob.Cache, c.Hex + ".wav"));
        }

        [Fact]
        public void SenderPacesEachRequestAndRefusesInOrder()
        {
            int port = Host.FreePort();
            // MaxStreamFileMB = 1 makes Big (2 MB) too large to send; P1 to P4 become actors 2 to
            // 5.
            using var alice = Host.Join("Alice", port, Data("[Network]\nMaxStreamFileMB = 1\n", "X", "Z", "Big"));
            var peers = new[] { "P1", "P2", "P3", "P4" }.Select(n => new Peer(port, n)).ToList();
            var (p1, p4) = (peers[0], peers[3]);
            Func<string, byte[]> held = n => SHA256.HashData(Song(alice, n));
            var (x, z, big, none) = (held("X"), held("Z"), held("Big"), Junk(32));
            void Expect(Peer p, byte[] hash, int from, int kBps, string text)
            {
                // The mark keeps earlier matching lines from counting.
                int mark = alice.Output.Length;
                p.Send(1, hash, from, kBps);
                alice.WaitFor(text, 10, mark);
            }
            string Refused(byte[] hash, string why) => "Refusing track request " + Util.Hex(hash)[..12] + " from actor 5: " + why + ".";
            try
            {
                // The receiver's rate, never above ours (64); 0 or less means ours; never under 8 KB/s.
                foreach (var (from, kBps, sent) in new[] { (-5, 0, "0 at <= 64"), (3, 16, "3 at <= 16"), (0, 1000, "0 at <= 64"), (0, 1, "0 at <= 8") })
                    Expect(p1, x, from, kBps, "Sending 'X' to P1 (actor 2) from chunk " + sent + " KB/s.");

                // Streaming off, then not found, then busy (6 jobs), then too large.
                Expect(p4, big, 0, 8, Refused(big, "file too large"));
                // Six jobs in all: P1's X from above plus Z, then X and Z for P2 and for P3.
                for (int i = 0; i < 3; i++)
                    foreach (var h in i == 0 ? new[] { z } : new[] { x, z }) Expect(peers[i], h, 0, 8, "to P" + (i + 1) + " (actor " + (i + 2) + ") from chunk 0");
                // With six jobs running, an unknown hash is still refused as not found, while X
                // and even Big are refused as busy.
                Expect(p4, none, 0, 8, Refused(none, "not found"));
                Expect(p4, x, 0, 8, Refused(x, "busy"));
                Expect(p4, big, 0, 8, Refused(big, "busy"));
                Expect(p1, x, 0, 8, "Sending 'X' to P1 (actor 2) from chunk 0 at <= 8 KB/s.");   // a repeat replaces its job
                File.WriteAllText(alice.Cfg, File.ReadAllText(alice.Cfg).Replace("EnableStreaming = true", "EnableStreaming = false"));
                Thread.Sleep(1500);
                Expect(p4, none, 0, 8, Refused(none, "streaming disabled"));
                // P4 got five refusals: too large, not found, busy, busy, and streaming disabled.
                Assert.True(p4.C.PumpUntil(() => p4.Got.Count(m => m[0] == 5) == 5, 10));
            }
            finally { foreach (var p in peers) p.Dispose(); }
        }
    }
}

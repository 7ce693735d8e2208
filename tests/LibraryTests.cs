/*
 * Builds data folders holding music files of several kinds, starts the host, and checks what the
 * library scan finds, the index it writes to the cache, the guide file kept in the Music folder,
 * and the F4 key that opens that folder. Most tests run a whole command script with Host.Once and
 * search its output afterwards. ScansDecodesIndexesAndFollowsChanges and
 * F4OpensTheMusicFolderOncePerSecond keep a live Host so they can change files or send commands
 * while it runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace PlayerRadio.Tests
{
    /// <summary>J2 music library, J3 guide file, J4 the Music folder key.</summary>
    public class LibraryTests
    {
        /// <summary>
        /// Sample audio files copied next to the test assembly under a data folder.
        /// </summary>
        static string DataFile(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

        /// <summary>
        /// Three playable tracks: A.wav of 2 s, B.mp3, and C.ogg in the Chill subfolder. The image,
        /// the text file and the fake broken.mp3 are there as noise, and D.wav sits inside a
        /// dot-folder.
        /// </summary>
        static string WithSongs()
        {
            var data = Host.NewDataDir();
            var music = Path.Combine(data, "BepInEx", "config", "PlayerRadio", "Music");
            Host.Wav(Path.Combine(music, "A.wav"), 2f);
            File.Copy(DataFile("tone.mp3"), Path.Combine(music, "B.mp3"));
            Directory.CreateDirectory(Path.Combine(music, "Chill"));
            File.Copy(DataFile("tone.ogg"), Path.Combine(music, "Chill", "C.ogg"));
            File.WriteAllText(Path.Combine(music, "cover.jpg"), "not an image");
            File.WriteAllText(Path.Combine(music, "notes.txt"), "hello");
            File.WriteAllText(Path.Combine(music, "broken.mp3"), "this is not audio at all");
            Host.Wav(Path.Combine(music, ".hidden", "D.wav"), 1f);
            return data;
        }

        [Fact]
        public void ScansDecodesIndexesAndFollowsChanges()
        {
            var data = WithSongs();
            using var host = new Host(data);
            // Three tracks: A, B and C. broken.mp3 must be reported as undecodable, and D in
            // .hidden must never be listed.
            host.WaitFor("Music scan done: 3 track(s) in Music folder, 0 in cache.");
            host.WaitFor("My playlist: 3 track(s)");
            Assert.Contains("Can't decode 'broken.mp3'", host.Output);
            Assert.DoesNotContain("'D'", host.Output);
            host.Send("hud");
            host.WaitFor("Your radio off - 3 songs");
            // Columns read below: 0 holds the path, 3 a 64-character hash, and 4 the length in
            // seconds.
            var rows = File.ReadAllLines(Path.Combine(host.Cache, "index.tsv"));
            var a = rows.Single(r => r.Contains("A.wav")).Split('\t');
            // With precision 2, both values are rounded to two decimals before comparing, so A.wav
            // must measure 2.00 s.
            Assert.Equal(2f, float.Parse(a[4], System.Globalization.CultureInfo.InvariantCulture), 2);
            Assert.Equal(64, a[3].Length);
            // C.ogg must have been measured, so its length must not start with 0.
            Assert.Contains(rows, r => r.Contains("C.ogg") && !r.Split('\t')[4].StartsWith("0"));

            // Searching only output written after this mark keeps WaitFor from matching the
            // earlier playlist lines, so the count must come from a rescan after E.wav appears.
            int mark = host.Output.Length;
            Host.Wav(Path.Combine(host.Music, "E.wav"), 1f);
            host.WaitFor("My playlist: 4 track(s)", 25, mark);
            mark = host.Output.Length;
            File.Delete(Path.Combine(host.Music, "A.wav"));
            host.WaitFor("My playlist: 3 track(s)", 25, mark);
            host.Run("quit");
        }

        [Fact]
        public void IndexRowsAreReusedOnlyWhileSizeAndTimeMatch()
        {
            var data = WithSongs();
            Host.Once(data, "wait 3", "quit");
            var cfg = Path.Combine(data, "BepInEx", "config", "com.talrivio.playerradio.cfg");
            // Verbose logging prints one line per track with a 12-digit hash prefix, its length as
            // m:ss and its title, which the matches below read.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("VerboseLogging = false", "VerboseLogging = true"));
            var index = Path.Combine(data, "BepInEx", "cache", "PlayerRadio", "index.tsv");
            // A length only the index knows: reused while the file is unchanged.
            File.WriteAllLines(index, File.ReadAllLines(index).Select(r =>
            {
                var p = r.Split('\t');
                // A length of 123.5 s prints as 2:03 only if the row is reused without measuring
                // the file again. B.mp3 is unchanged, so that is what must happen to it.
                if (p[0].EndsWith("A.wav") || p[0].EndsWith("B.mp3")) p[4] = "123.5";
                return string.Join('\t', p);
            }));
            // A replaced file (other size) is hashed and measured again.
            Host.Wav(Path.Combine(data, "BepInEx", "config", "PlayerRadio", "Music", "A.wav"), 3f);
            var output = Host.Once(data, "wait 3", "quit");
            Assert.Matches(@"\[v\]   [0-9a-f]{12} 2:03 B", output);
            // A.wav was rewritten as 3 s with a different size, so its edited 123.5 is discarded
            // and the file is measured again as 0:03.
            Assert.Matches(@"\[v\]   [0-9a-f]{12} 0:03 A", output);
        }

        [Fact]
        public void DropsCacheFilesRenamedByHand()
        {
            var data = Host.NewDataDir();
            var cache = Path.Combine(data, "BepInEx", "cache", "PlayerRadio");
            var renamed = Path.Combine(cache, "my favourite.wav");
            // A file in the cache folder that was not named by the cache itself is neither counted
            // nor kept; the scan deletes it.
            Host.Wav(renamed, 1f);
            var output = Host.Once(data, "wait 3", "quit");
            Assert.Contains("Music scan done: 0 track(s) in Music folder, 0 in cache.", output);
            Assert.False(File.Exists(renamed));
        }

        [Fact]
        public void MusicFolderSettingMovesTheLibrary()
        {
            var data = Host.NewDataDir();
            var elsewhere = Path.Combine(data, "Songs");
            Host.Wav(Path.Combine(elsewhere, "X.wav"), 1f);
            var cfg = Path.Combine(data, "BepInEx", "config", "com.talrivio.playerradio.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            // The path is written with blanks on both sides, so the setting must be trimmed for
            // the exact matches below.
            File.WriteAllText(cfg, "[Library]\nMusicFolder =  " + elsewhere + "  \n");
            var output = Host.Once(data, "wait 3", "quit");
            Assert.Contains("Player Radio loaded. Music folder: " + elsewhere, output);
            Assert.Contains("My playlist: 1 track(s) from " + elsewhere, output);
            // The guide is written into the configured folder as well, not only into the default
            // one.
            Assert.True(File.Exists(Path.Combine(elsewhere, "HOW TO ADD MUSIC.txt")));
        }

        /// <summary>
        /// Gives the first 8 hex digits, in lower case, of SHA-256 over the UTF-8 text with CRLF
        /// turned into LF, so a body hashes the same with either line ending. This builds guide
        /// headers the mod takes for its own unchanged text.
        /// </summary>
        static string Hash8(string body)
        {
            var h = SHA256.HashData(Encoding.UTF8.GetBytes(body.Replace("\r\n", "\n")));
            return Convert.ToHexString(h).Substring(0, 8).ToLowerInvariant();
        }

        [Fact]
        public void GuideIsWrittenUpdatedWhileUntouchedAndKeptOnceEdited()
        {
            var data = Host.NewDataDir();
            Host.Once(data, "quit");
            var music = Path.Combine(data, "BepInEx", "config", "PlayerRadio", "Music");
            var guide = Path.Combine(music, "HOW TO ADD MUSIC.txt");
            var text = File.ReadAllText(guide);
            // The header carries the title, guide version 3 and an 8-digit hash tag, and ends in
            // CRLF.
            Assert.Matches(@"^PLAYER RADIO - HOW TO ADD MUSIC   \[guide v3 #[0-9a-f]{8}\]\r\n", text);
            Assert.Contains("press F4 to open this folder", text);
            Assert.Contains("F5 play/pause, F7 next, F6 previous", text);

            // A stale guide this mod wrote, converted to LF by an editor, is still recognised.
            const string old = "\nold guide text\nsecond line\n";
            // The hash in this v2 header matches its body, so the file counts as untouched and
            // must be replaced with exactly the current v3 text.
            File.WriteAllText(guide, "PLAYER RADIO   [guide v2 #" + Hash8(old) + "]\n" + old);
            var output = Host.Once(data, "quit");
            Assert.Contains("Updated 'HOW TO ADD MUSIC.txt' (guide v2 -> v3).", output);
            Assert.Equal(text, File.ReadAllText(guide));

            // The extra line makes the body's hash differ from the header's tag, so the guide
            // counts as edited and must be left byte for byte as it is.
            var edited = "PLAYER RADIO   [guide v2 #" + Hash8(old) + "]\r\n" + old + "my own notes\r\n";
            File.WriteAllText(guide, edited);
            output = Host.Once(data, "quit");
            Assert.DoesNotContain("Updated 'HOW TO ADD MUSIC.txt'", output);
            Assert.Equal(edited, File.ReadAllText(guide));
        }

        [Fact]
        public void LegacyGuideIsRemovedOnlyWhileUntouched()
        {
            const string legacy = "Player Radio: drop .mp3, .wav or .ogg files in this folder. They are added to the shared lobby playlist.\n" +
                                  "Players who don't have a track get it streamed to them automatically (if EnableStreaming is on).\n";
            var data = Host.NewDataDir();
            var music = Path.Combine(data, "BepInEx", "config", "PlayerRadio", "Music");
            Directory.CreateDirectory(music);
            var path = Path.Combine(music, "_PUT_MP3_WAV_OGG_FILES_HERE.txt");
            File.WriteAllText(path, legacy);
            // A legacy file with exactly the old text is deleted and the removal is logged.
            Assert.Contains("Removed old '_PUT_MP3_WAV_OGG_FILES_HERE.txt'", Host.Once(data, "quit"));
            Assert.False(File.Exists(path));

            // One added line is enough to keep the legacy file.
            File.WriteAllText(path, legacy + "mine\n");
            Host.Once(data, "quit");
            Assert.True(File.Exists(path));
        }

        [Fact]
        public void F4OpensTheMusicFolderOncePerSecond()
        {
            var data = Host.NewDataDir();
            using var host = new Host(data);
            host.Send("wait 1");
            host.WaitFor("Player Radio loaded.");
            // Deleting the folder while the game runs checks that F4 creates it again, with the
            // guide, before opening it.
            Directory.Delete(host.Music, true);
            var output = host.Run("press f4", "press f4", "hud", "quit");
            var music = Path.Combine(Path.GetFullPath(data), "BepInEx", "config", "PlayerRadio", "Music");
            // The Unity stub's OpenURL prints the URL; here it is the folder's file URI ending in
            // a separator.
            Assert.Contains("OpenURL: " + new Uri(music + Path.DirectorySeparatorChar).AbsoluteUri, output);
            // The two presses come right after each other, so the folder must be opened only once;
            // the HUD then reports it.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "Opened Music folder: " + System.Text.RegularExpressions.Regex.Escape(music)));
            Assert.Contains("Opened Music folder", Host.Block(output, "hud"));
            Assert.True(File.Exists(Path.Combine(music, "HOW TO ADD MUSIC.txt")));
        }
    }
}

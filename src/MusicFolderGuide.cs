/*
 * Keeps one guide text file at the top of the music folder in step with the current guide text and
 * the player's key bindings. Ensure first removes the older guide file if it is unchanged. It then
 * builds the body with BuildBody and puts in front of it a header line carrying GuideVersion and
 * an eight-hex-digit hash of that body. An existing guide is rewritten only when its header's hash
 * still matches its own body, which means nobody edited it. Any other content is left in place,
 * and failures are logged as a warning instead of propagating.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;

namespace PlayerRadio
{
    /// <summary>
    /// Writes the static how-to guide to the top of the music folder.
    /// It never scans or renames the user's tracks -
    /// it only ever handles the one file this mod owns.
    /// </summary>
    public static class MusicFolderGuide
    {
        /// <summary>Sorts to the top, above every track.</summary>
        public const string FileName = "HOW TO ADD MUSIC.txt";

        /// <summary>Bump when the guide's content changes deliberately; triggers a one-time rewrite.</summary>
        private const int GuideVersion = 3;

        /// <summary>
        /// Matches the end of the header line: group 1 is the version number, and group 2 is the
        /// eight lowercase hex digits that Hash produces.
        /// </summary>
        private static readonly Regex Header = new Regex(@"\[guide v(\d+) #([0-9a-f]{8})\]\s*$");
        private const string LegacyFileName = "_PUT_MP3_WAV_OGG_FILES_HERE.txt";

        /// <summary>
        /// Exact content of the old guide file; RemoveLegacy deletes that file only while it still
        /// holds this text.
        /// </summary>
        private const string LegacyText =
            "Player Radio: drop .mp3, .wav or .ogg files in this folder. They are added to the shared lobby playlist.\r\n" +
            "Players who don't have a track get it streamed to them automatically (if EnableStreaming is on).\r\n";

        /// <summary>
        /// The body embeds the current hotkeys, so rebinding a key also changes the hash and gets
        /// an untouched guide rewritten, even when GuideVersion stays the same.
        /// </summary>
        public static void Ensure(string musicDir)
        {
            try
            {
                // Runs inside the try, so if the old file can't be read or deleted, the exception
                // skips writing the new guide for this call and only a warning is logged.
                RemoveLegacy(musicDir);
                string path = Path.Combine(musicDir, FileName);
                string body = BuildBody();
                // The hash covers only the body, so the version in the header can change (say v2
                // to v3) without affecting the untouched-file check.
                string full = "PLAYER RADIO - HOW TO ADD MUSIC   [guide v" + GuideVersion + " #" + Hash(body) + "]\r\n" + body;

                if (File.Exists(path))
                {
                    string current = File.ReadAllText(path);
                    // Already identical, so the file is not rewritten.
                    if (current == full) return;

                    // Update only files this mod wrote and the user hasn't
                    // touched: the exact stale guide, differing only in version.
                    int nl = current.IndexOf('\n');
                    // Splits at the first LF; a file with no LF at all is treated as a header with
                    // an empty body.
                    string firstLine = (nl < 0 ? current : current.Substring(0, nl)).TrimEnd('\r');
                    string rest = nl < 0 ? "" : current.Substring(nl + 1);
                    var m = Header.Match(firstLine);
                    // The stored hash is checked against the file's own remainder, not the new
                    // body, so a match shows the text is exactly what some guide version wrote,
                    // whatever its number.
                    if (m.Success && m.Groups[2].Value == Hash(rest))
                    {
                        File.WriteAllText(path, full);
                        Plugin.Log.LogInfo("Updated '" + FileName + "' (guide v" + m.Groups[1].Value + " -> v" + GuideVersion + ").");
                    }
                    else Plugin.Verbose("'" + FileName + "' was edited by the user; leaving it alone.");
                    // Returns whether or not a write happened, so an edited guide never falls
                    // through to the create path below.
                    return;
                }

                // Reached only when no guide exists, including after the user deletes it to get a
                // fresh copy.
                File.WriteAllText(path, full);
                Plugin.Log.LogInfo("Wrote '" + path + "'.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not write '" + FileName + "': " + e.Message);
            }
        }

        /// <summary>Deletes the old guide file, but only if it still has the original untouched content.</summary>
        private static void RemoveLegacy(string musicDir)
        {
            string path = Path.Combine(musicDir, LegacyFileName);
            if (!File.Exists(path)) return;
            // Line endings are normalized on both sides, so a CRLF-to-LF conversion still counts
            // as untouched, while any other change keeps the file.
            if (File.ReadAllText(path).Replace("\r\n", "\n") != LegacyText.Replace("\r\n", "\n")) return;
            File.Delete(path);
            Plugin.Log.LogInfo("Removed old '" + LegacyFileName + "' (replaced by '" + FileName + "').");
        }

        /// <summary>"F5" from a bound control path such as "&lt;Keyboard&gt;/f5"; "(unbound)" if there is no key.</summary>
        private static string Key(ConfigEntry<string> e)
        {
            // Example: "<Keyboard>/f5" has its last '/' at index 10, leaving "f5", which is shown
            // as "F5"; a null entry or a blank path gives "(unbound)".
            string p = e?.Value ?? "";
            int slash = p.LastIndexOf('/');
            string key = (slash >= 0 ? p.Substring(slash + 1) : p).Trim();
            return key.Length == 0 ? "(unbound)" : key.ToUpperInvariant();
        }

        /// <summary>Everything below the header line; the part that gets hashed for the "is this still mine?" check.</summary>
        private static string BuildBody()
        {
            var sb = new StringBuilder();
            // Every line ends in CRLF, and the leading empty line puts a blank line between the
            // header and the text.
            void L(string s = "") { sb.Append(s).Append("\r\n"); }

            L();
            L("1. Put your songs in THIS folder. Supported formats: .mp3, .wav and .ogg.");
            L("   Subfolders are fine (for example Music\\Chill\\song.mp3).");
            L("   Other files (like this .txt, cover images or playlists) are ignored.");
            L();
            L("2. New, changed or removed files are picked up automatically about every 10 seconds.");
            L("   No restart needed.");
            L();
            L("3. These are YOUR songs: they play from YOUR radio, which sits on your character.");
            L("   Every player has their own radio with their own songs. Everyone near you hears yours,");
            L("   you hear theirs (in 3D, so it gets quieter with distance). Several radios can play at once.");
            L("   If another player doesn't have your song, it is sent to them over the game's connection");
            L("   (rate-limited, checked, then cached). Turn that off with EnableStreaming = false in the config.");
            L();
            L("4. Other players need the Player Radio mod (same 0.2.x version) to hear your radio.");
            L();
            // Reads the bound config entries, so these only hold the user's keys once
            // Plugin.BindConfig has run.
            L("5. In game, press " + Key(Plugin.KeyOpenMusicFolder) + " to open this folder.");
            L(  "   Your radio: " + Key(Plugin.KeyPlayPause) + " play/pause, " + Key(Plugin.KeySkip) + " next, " + Key(Plugin.KeyPrevious) + " previous,");
            L(  "   " + Key(Plugin.KeyVolumeDown) + "/" + Key(Plugin.KeyVolumeUp) + " its volume (just for you).");
            L(  "   " + Key(Plugin.KeyMuteOthers) + " mutes/unmutes everyone else's radio, just for you.");
            L(  "   Change keys in BepInEx\\config\\com.talrivio.playerradio.cfg.");
            L();
            L("Mod manager users (r2modman / Gale): this folder is inside your PROFILE folder, at");
            L("   <your profile>\\BepInEx\\config\\PlayerRadio\\Music");
            L("Use the mod manager's option to open/browse the profile folder to get there.");
            L();
            L("(Delete this file to get a fresh copy. If you edit it, Player Radio will leave it alone.)");

            return sb.ToString();
        }

        private static string Hash(string s)
        {
            // Hashes the UTF-8 bytes after turning CRLF into LF, so an editor changing line
            // endings doesn't count as an edit; keeps the first 8 hex digits of the SHA-256,
            // lowercased to fit the header regex.
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s.Replace("\r\n", "\n")))).Replace("-", "").Substring(0, 8).ToLowerInvariant();
        }
    }
}

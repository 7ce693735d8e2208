/*
 * Keeps an in-memory map from content hash (hex) to one local audio file, built from the Music
 * folder tree and a flat cache folder. Tick polls every ten seconds using a signature of paths,
 * sizes and write times. When that signature changes, it starts the Scan coroutine, which hashes
 * files on a worker thread and reuses rows from a persisted tab-separated index when size and
 * write time match. Scan then measures missing durations on the main thread through AudioLoader
 * and swaps in the new map, incrementing Version. RegisterCached, SetDuration and
 * EnforceCacheLimit change the same two maps between scans and persist them through SaveIndex.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BepInEx;
using UnityEngine;

namespace PlayerRadio
{
    /// <summary>
    /// All locally available tracks: join Music folder + cache folder,
    /// compute a SHA-256 for every file, measure its duration, and keep
    /// everything indexed by 32-byte hash.
    ///
    /// The important property: every player who has the same file on disk
    /// sees the same track, even if it is named differently, and vice versa.
    /// Your "Cool Song.mp3" and mine "140_bpm_mix_v2.mp3" are the same track
    /// as long as the bytes match.
    /// </summary>
    public sealed class TrackLibrary
    {
        /// <summary>
        /// Scan skips empty files and files above 512 MiB (536,870,912 bytes) without hashing them.
        /// </summary>
        private const long MaxFileBytes = 512L * 1024 * 1024;

        public readonly string MusicDir;
        public readonly string CacheDir;

        private readonly string _indexPath;
        /// <summary>
        /// Keyed by full file path, ignoring case. Scan clears it and refills it from that scan's
        /// results, so between scans it holds the last scan's paths plus anything RegisterCached
        /// added.
        /// </summary>
        private readonly Dictionary<string, IndexRow> _index = new Dictionary<string, IndexRow>(StringComparer.OrdinalIgnoreCase);

        // hex → track. When both a Music copy and a cache copy exist, the Music copy wins.
        private Dictionary<string, LocalTrack> _byHex = new Dictionary<string, LocalTrack>();

        /// <summary>
        /// Starts null, and ComputeSignature always returns a string (at least empty), so the first
        /// check always starts a scan.
        /// </summary>
        private string _lastSignature;
        /// <summary>
        /// Starts at 0, so the first Tick checks the folders immediately.
        /// </summary>
        private float _nextCheck;

        /// <summary>
        /// Incremented when the set of tracks changes: at the end of a scan, on RegisterCached and
        /// for each cache file deleted. SetDuration leaves it alone.
        /// </summary>
        public int Version { get; private set; }
        public bool Scanning { get; private set; }
        public string ScanStatus { get; private set; } = "";

        /// <summary>
        /// Folder creation failures are only logged; the index is still loaded. No scan runs here,
        /// because the first Tick starts it.
        /// </summary>
        public TrackLibrary()
        {
            MusicDir = ResolveMusicDir();
            CacheDir = Path.Combine(Paths.CachePath, "PlayerRadio");
            _indexPath = Path.Combine(CacheDir, "index.tsv");

            try
            {
                Directory.CreateDirectory(MusicDir);
                Directory.CreateDirectory(CacheDir);
                MusicFolderGuide.Ensure(MusicDir);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not create Music/Cache folders: " + e.Message);
            }

            LoadIndex();

            Plugin.Log.LogInfo("Music folder: " + MusicDir);
            Plugin.Log.LogInfo("Cache folder: " + CacheDir);

        }

        /// <summary>
        /// A non-blank override, trimmed, wins; otherwise the folder is PlayerRadio/Music under the
        /// BepInEx config path.
        /// </summary>
        public static string ResolveMusicDir()
        {
            var over = Plugin.MusicFolderOverride?.Value;
            if (!string.IsNullOrWhiteSpace(over)) return over.Trim();
            return Path.Combine(Paths.ConfigPath, "PlayerRadio", "Music");
        }

        // ------------------------------------------------------------------
        // queries
        // ------------------------------------------------------------------

        public int Count => _byHex.Count;
        /// <summary>
        /// Counts only Music-folder tracks, while Count also includes hashes held only in the
        /// cache.
        /// </summary>
        public int LibraryCount => _byHex.Values.Count(t => !t.IsCache);

        public bool TryGetLocalPath(string hex, out string path)
        {
            path = null;
            if (hex == null || !_byHex.TryGetValue(hex, out var t)) return false;
            // The stale entry stays in _byHex until the next scan rebuilds the map.
            if (!File.Exists(t.Path)) return false;      // deleted since the scan
            path = t.Path;
            return true;
        }

        /// <summary>
        /// Unlike TryGetLocalPath, this does not check that the file still exists.
        /// </summary>
        public bool Has(string hex) => hex != null && _byHex.ContainsKey(hex);

        public TrackMeta Get(string hex)
        {
            if (hex == null || !_byHex.TryGetValue(hex, out var t)) return null;
            // Returns the stored object itself, so later duration updates are visible to whoever
            // holds it.
            return t.Meta;
        }

        public List<TrackMeta> OwnTracks()
        {
            // Only Music-folder tracks with a measured duration, sorted by title ignoring case,
            // with ties broken by hex so the order is stable.
            return _byHex.Values.Where(t => !t.IsCache && t.Meta.Duration > 0f)
                                .Select(t => t.Meta)
                                .OrderBy(m => m.Title, StringComparer.OrdinalIgnoreCase)
                                .ThenBy(m => m.Hex, StringComparer.Ordinal)
                                .ToList();
        }

        /// <summary>Hashes we are willing to share in the manifest, capped so the manifest stays small.</summary>
        public List<byte[]> AllHashes(int max)
        {
            // Sort key 0 puts Music-folder tracks before cache tracks (key 1), so when max
            // truncates the list, cache hashes are dropped first.
            return _byHex.Values.OrderBy(t => t.IsCache ? 1 : 0)
                                .Select(t => t.Meta.Hash)
                                .Take(max)
                                .ToList();
        }

        public string CachePathFor(string hex, string ext)
        {
            // The cache file name is the hex plus the sanitized extension; Scan checks cache files
            // against exactly this naming.
            return Path.Combine(CacheDir, hex + Util.SanitizeExt(ext));
        }

        public void SetDuration(string hex, float seconds)
        {
            // Ignores unknown hashes and non-positive values.
            if (hex == null || !_byHex.TryGetValue(hex, out var t) || seconds <= 0f) return;
            // Differences under 0.01 s are dropped so that a negligible change does not rewrite
            // the whole index file.
            if (Mathf.Abs(t.Meta.Duration - seconds) < 0.01f) return;
            t.Meta.Duration = seconds;
            // Updates the index row as well, so the duration survives a restart.
            if (_index.TryGetValue(t.Path, out var row)) row.Duration = seconds;
            SaveIndex();
        }

        /// <summary>Call after writing a downloaded track into the cache folder.</summary>
        public void RegisterCached(TrackMeta meta, string path)
        {
            // The file must already exist at path, because reading Length on a missing file
            // throws. Size is taken from the file on disk, not from meta.
            var fi = new FileInfo(path);
            var m = new TrackMeta
            {
                Hash = meta.Hash,
                Title = meta.Title,
                Duration = meta.Duration,
                Size = fi.Length,
                Ext = Util.SanitizeExt(meta.Ext)
            };
            // Replaces any entry for this hash, even a Music-folder copy, until the next scan
            // restores the Music-first preference.
            _byHex[m.Hex] = new LocalTrack { Meta = m, Path = path, IsCache = true };
            // Records the current size and write time, so the next scan reuses this row instead of
            // re-hashing the file.
            _index[path] = new IndexRow
            {
                Size = fi.Length, MTime = fi.LastWriteTimeUtc.Ticks,
                Hex = m.Hex, Duration = m.Duration, Title = m.Title
            };
            SaveIndex();
            Version++;
        }

        /// <summary>
        /// keep holds hex names to protect; they are compared against the lowercased file name, so
        /// they must be lowercase to match.
        /// </summary>
        public void EnforceCacheLimit(ICollection<string> keep)
        {
            try
            {
                // MB to bytes as long; for example, 1024 becomes 1,073,741,824.
                long limit = (long)Plugin.CacheSizeMB.Value * 1024 * 1024;
                // Oldest access time first, so the least recently used cache files are deleted
                // first.
                var files = AudioLoader.Extensions.SelectMany(e =>
                    new DirectoryInfo(CacheDir).GetFiles("*" + e))
                    .OrderBy(f => f.LastAccessTimeUtc).ToList();
                long total = files.Sum(f => f.Length);
                foreach (var f in files)
                {
                    // Example: with a 100 MB limit and 130 MB in total, deleting a 20 MB file
                    // leaves 110, then a 15 MB file leaves 95 and the loop stops.
                    if (total <= limit) break;
                    // Protected files keep counting toward total, so the cache can stay above the
                    // limit.
                    if (keep != null && keep.Contains(Path.GetFileNameWithoutExtension(f.Name).ToLowerInvariant())) continue;   // never delete what we just downloaded
                    total -= f.Length;
                    string hex = Path.GetFileNameWithoutExtension(f.Name);
                    f.Delete();
                    // Only a cache entry goes; a Music copy of that hash stays in the library.
                    if (_byHex.TryGetValue(hex, out var t) && t.IsCache) _byHex.Remove(hex);
                    _index.Remove(f.FullName);
                    Plugin.Log.LogInfo("Cache limit: deleted " + f.Name);
                    // Incremented once per deleted file.
                    Version++;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Cache cleanup failed: " + e.Message); }
        }

        // ------------------------------------------------------------------
        // scanning
        // ------------------------------------------------------------------

        /// <summary>
        /// Called every frame by the host; checks the folders every 10s and rescans when they changed.
        /// </summary>
        public void Tick(MonoBehaviour host)
        {
            // Prevents overlapping scans while a Scan coroutine is still running.
            if (Scanning) return;
            if (Time.unscaledTime < _nextCheck) return;
            // The timer is set before the signature is built, so the folders are stat'ed at most
            // once every ten seconds on the main thread.
            _nextCheck = Time.unscaledTime + 10f;

            string sig = ComputeSignature();
            if (sig != _lastSignature)
            {
                // Stored before the scan starts, so a failed scan is not retried until the folders
                // change again.
                _lastSignature = sig;
                host.StartCoroutine(Scan());
            }
        }

        /// <summary>
        /// Music files come first, then cache files, each in sorted order; Scan relies on this
        /// order when choosing between copies of the same hash.
        /// </summary>
        private List<(string Path, bool Cache)> ListFiles()
        {
            var result = new List<(string, bool)>();
            try
            {
                // Walk catches its own listing errors; this outer catch returns whatever was
                // collected before an unexpected failure.
                Walk(MusicDir, false, 0, result);
                Walk(CacheDir, true, 0, result);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Listing music folders failed: " + e.Message); }
            return result;
        }

        /// <summary>
        /// Adding, removing, renaming or rewriting any listed file changes the string. Files that
        /// vanish between listing and stat'ing are left out by the empty catch.
        /// </summary>
        private string ComputeSignature()
        {
            var sb = new StringBuilder();
            foreach (var f in ListFiles())
            {
                try
                {
                    var fi = new FileInfo(f.Path);
                    sb.Append(f.Path).Append('|').Append(fi.Length).Append('|').Append(fi.LastWriteTimeUtc.Ticks).Append('\n');
                }
                catch { }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Coroutine in three phases: hash or reuse rows off the main thread, rebuild _index and
        /// _byHex on the main thread, then decode new Music tracks one at a time to learn their
        /// lengths.
        /// </summary>
        private IEnumerator Scan()
        {
            Scanning = true;
            ScanStatus = "Scanning music...";

            var files = ListFiles();
            // A private copy for the worker thread, so it never reads _index while main-thread
            // calls such as RegisterCached change it. The IndexRow objects are shared, not copied.
            var indexSnapshot = new Dictionary<string, IndexRow>(_index, StringComparer.OrdinalIgnoreCase);

            // Hashing can take a while for many large files; do it off the main thread.
            var task = Task.Run(() =>
            {
                var found = new List<(string Path, bool Cache, IndexRow Row)>();
                using (var sha = SHA256.Create())
                {
                    foreach (var f in files)
                    {
                        try
                        {
                            var fi = new FileInfo(f.Path);
                            if (fi.Length <= 0 || fi.Length > MaxFileBytes) continue;

                            // Same path, size and write time with a known hash means the file is
                            // unchanged, so it is not hashed again. This also skips the cache name
                            // check.
                            if (indexSnapshot.TryGetValue(f.Path, out var cached)
                                && cached.Size == fi.Length
                                && cached.MTime == fi.LastWriteTimeUtc.Ticks
                                && cached.Hex != null)
                            {
                                found.Add((f.Path, f.Cache, cached));
                                continue;
                            }

                            string hex;
                            // One SHA256 instance is reused sequentially for every file in this
                            // task.
                            using (var stream = File.OpenRead(f.Path))
                                hex = Util.Hex(sha.ComputeHash(stream));

                            // Cache files are still named by their own hash. If one has been
                            // renamed by hand, treat it as gone (it will be re-downloaded).
                            if (f.Cache && !string.Equals(Path.GetFileNameWithoutExtension(f.Path), hex, StringComparison.OrdinalIgnoreCase))
                            {
                                // The file is skipped whether or not the delete succeeds.
                                try { File.Delete(f.Path); } catch { }
                                continue;
                            }

                            var row = new IndexRow
                            {
                                Size = fi.Length,
                                MTime = fi.LastWriteTimeUtc.Ticks,
                                Hex = hex,
                                Duration = cached != null && cached.Hex == hex ? cached.Duration : 0f,
                                Title = cached?.Title ?? (f.Cache ? hex.Substring(0, 8) : Path.GetFileNameWithoutExtension(f.Path))
                            };
                            found.Add((f.Path, f.Cache, row));
                        }
                        catch (Exception) { /* skip unreadable file */ }
                    }
                }
                return found;
            });

            while (!task.IsCompleted) yield return null;
            // On failure, the previous _byHex and _index stay as they were.
            if (task.IsFaulted)
            {
                Plugin.Log.LogError("Music scan failed: " + task.Exception?.GetBaseException().Message);
                Scanning = false;
                ScanStatus = "";
                yield break;
            }

            var newByHex = new Dictionary<string, LocalTrack>();
            // Rebuilt only from files found now, so rows for deleted files disappear from the
            // saved index.
            _index.Clear();
            foreach (var (path, fromCache, row) in task.Result)
            {
                // For a Music-folder track, the filename (minus ext) is the display title.
                if (!fromCache)
                    row.Title = Path.GetFileNameWithoutExtension(path);

                // Every found file gets an index row, including duplicate copies that do not win
                // in _byHex.
                _index[path] = row;

                // Prefer a Music-folder copy over a cache copy of the same hash.
                if (!newByHex.TryGetValue(row.Hex, out var existing) || existing.IsCache)
                {
                    // Music files were listed first, so a Music copy is inserted before any cache
                    // copy and is never replaced by one. Between two Music copies with the same
                    // hash, the first in walk order wins.
                    newByHex[row.Hex] = new LocalTrack
                    {
                        Path = path, IsCache = fromCache,
                        Meta = new TrackMeta
                        {
                            Hash = Util.FromHex(row.Hex),
                            Title = row.Title,
                            Duration = row.Duration,
                            Size = row.Size,
                            Ext = Util.SanitizeExt(Path.GetExtension(path))
                        }
                    };
                }
            }
            // Swapped in as a whole, so readers between yields never see a half-built map.
            _byHex = newByHex;

            // Measure durations that are still unknown (new/changed files).
            var unknown = _byHex.Values.Where(t => !t.IsCache && t.Meta.Duration <= 0f).ToList();
            int done = 0;
            foreach (var t in unknown)
            {
                done++;
                ScanStatus = $"Reading track lengths {done}/{unknown.Count}...";
                AudioClip clip = null;
                string err = null;
                // Waits for the loader's callback, yielding frames meanwhile; tracks are decoded
                // one at a time.
                yield return AudioLoader.Load(t.Path, (c, e) => { clip = c; err = e; });
                if (clip != null)
                {
                    // Only the length is needed, so the clip is destroyed right after copying it
                    // to the meta and the index row.
                    t.Meta.Duration = clip.length;
                    if (_index.TryGetValue(t.Path, out var row)) row.Duration = clip.length;
                    UnityEngine.Object.Destroy(clip);
                }
                else
                {
                    Plugin.Log.LogWarning("Can't decode '" + Path.GetFileName(t.Path) + "': " + err
                                          + ". It will be ignored.");
                    // The index row stays with duration 0, so the next scan reuses the hash but
                    // tries decoding again.
                    _byHex.Remove(t.Meta.Hex);
                }
            }

            // The index is saved once, after all durations are known.
            SaveIndex();
            Version++;
            Scanning = false;
            ScanStatus = "";
            Plugin.Log.LogInfo($"Music scan done: {LibraryCount} track(s) in Music folder, " +
                               $"{_byHex.Count - LibraryCount} in cache.");
            foreach (var t in _byHex.Values.Where(x => !x.IsCache))
                Plugin.Verbose("  " + t.Meta.Hex.Substring(0, 12) + " " + Util.Time(t.Meta.Duration) + " " + t.Meta.Title);
        }

        // ------------------------------------------------------------------
        // folder walking (Music subfolders up to 8 levels deep; cache folder is flat)
        // ------------------------------------------------------------------

        private static void Walk(string dir, bool cache, int depth, List<(string, bool)> result)
        {
            // A missing folder adds nothing.
            if (!Directory.Exists(dir)) return;

            string[] names;
            try { names = Directory.GetFiles(dir); }
            catch (Exception e) { Plugin.Verbose($"Skipping folder '{dir}': {e.Message}"); return; }

            // Sorting makes the listing order, and so the winner among duplicate Music files, the
            // same across scans.
            Array.Sort(names, StringComparer.OrdinalIgnoreCase);
            foreach (var n in names)
            {
                string ext = Path.GetExtension(n).ToLowerInvariant();
                if (AudioLoader.Extensions.Contains(ext)) result.Add((n, cache));
            }
            // The cache folder is not searched for subfolders. Recursion stops once depth reaches
            // 8, so Music subfolders up to 8 levels below the root are read.
            if (cache || depth >= 8) return;

            string[] dirs;
            try { dirs = Directory.GetDirectories(dir); }
            catch { return; }
            Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
            foreach (var d in dirs)
            {
                try
                {
                    var attr = File.GetAttributes(d);
                    // Hidden or system folders, names starting with a dot, and folders whose
                    // attributes can't be read are skipped.
                    if ((attr & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                    if (Path.GetFileName(d).StartsWith(".")) continue;
                }
                catch { continue; }
                Walk(d, false, depth + 1, result);
            }
        }

        // ------------------------------------------------------------------
        // persistent index (file → hex/duration) so restarts don't re-hash everything
        // ------------------------------------------------------------------

        private void LoadIndex()
        {
            try
            {
                if (!File.Exists(_indexPath)) return;
                foreach (var line in File.ReadAllLines(_indexPath, Encoding.UTF8))
                {
                    var p = line.Split('\t');
                    // Lines with fewer than six fields are ignored, and any extra fields are
                    // dropped.
                    if (p.Length < 6) continue;
                    _index[p[0]] = new IndexRow
                    {
                        Size = long.Parse(p[1], CultureInfo.InvariantCulture),
                        MTime = long.Parse(p[2], CultureInfo.InvariantCulture),
                        Hex = p[3],
                        Duration = float.Parse(p[4], CultureInfo.InvariantCulture),
                        Title = p[5]
                    };
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not read " + _indexPath + " (will rebuild): " + e.Message); _index.Clear(); }
        }

        private void SaveIndex()
        {
            try
            {
                var sb = new StringBuilder();
                foreach (var kv in _index)
                {
                    // Tabs and line breaks in titles become spaces, so each row stays one line of
                    // six fields that LoadIndex can split.
                    string title = (kv.Value.Title ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
                    sb.Append(kv.Key).Append('\t')
                      .Append(kv.Value.Size.ToString(CultureInfo.InvariantCulture)).Append('\t')
                      .Append(kv.Value.MTime.ToString(CultureInfo.InvariantCulture)).Append('\t')
                      .Append(kv.Value.Hex).Append('\t')
                      .Append(kv.Value.Duration.ToString("R", CultureInfo.InvariantCulture)).Append('\t')
                      .Append(title).Append('\n');
                }
                // The whole file is rewritten on every save.
                File.WriteAllText(_indexPath, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not write " + _indexPath + ": " + e.Message); }
        }

        // ------------------------------------------------------------------

        private sealed class LocalTrack
        {
            /// <summary>
            /// One per hash in _byHex; Path points at the chosen copy.
            /// </summary>
            public TrackMeta Meta;
            public string Path;
            public bool IsCache;
        }

        /// <summary>
        /// Mutable and shared between _index and Scan's snapshot, so edits to Title or Duration
        /// affect the same object.
        /// </summary>
        private sealed class IndexRow
        {
            public long Size;
            /// <summary>
            /// LastWriteTimeUtc in ticks, compared exactly against the file to decide whether it
            /// must be re-hashed.
            /// </summary>
            public long MTime;
            public string Hex;
            public float Duration;
            public string Title;
        }
    }

    public enum NetMode { Local, Offline, Online }
}

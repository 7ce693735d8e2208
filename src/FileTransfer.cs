/*
 * Moves whole track files between room members as Photon events keyed by the file's 32-byte
 * SHA-256, acting as both receiver and sender. Request registers an Incoming job and asks one
 * holder; OnEvent routes request, rate, header, chunk and error messages to the sending or
 * receiving handlers; Tick pumps uploads and polls verification and stall timeouts. Chunks are
 * written at their offsets in a .part file in the cache directory, hashed on a worker thread once
 * complete, then moved into the library cache. Failed hashes are remembered in _failedAt so they
 * are not requested again for RetryFailedAfter seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PlayerRadio
{
    // Peer-to-peer transfer of track files by content hash.
    //
    //  * Chunks are sent as Photon events on their own channel, paced by a token
    //    bucket and held back while Photon's outgoing queue is deep.
    //  * A receiver asks one holder at a time and falls over to another holder if
    //    that one leaves, stalls or refuses. Finished files are checked against
    //    their SHA-256 before they enter the cache.
    public sealed class FileTransfer
    {
        public const int ChunkSize = 8192;
        public const int MaxDownloads = 2;

        // Event layout:
        //   [0]      type
        //   [1..32]  SHA-256 of the file
        //   request:  Int32 firstMissingChunk, Int32 requested KB/s
        //   header:   Int64 size, Int32 chunkSize, Int32 chunkCount, String ext
        //   chunk:    Int32 index, bytes[] data
        //   rate:     Int32 requested KB/s
        //   error:    nothing more
        private const byte MsgReq = 1, MsgHdr = 2, MsgChunk = 3, MsgErr = 5, MsgRate = 6;

        // Photon event code used for every transfer message.
        private const byte TransferEvent = RadioSession.EvTransfer;

        // Concurrent outgoing transfers; more are refused as busy.
        private const int MaxOutgoingJobs = 6;
        // Stop sending for this tick while Photon has more than this many commands queued.
        private const int QueueBackoff = 40;
        // No data for this long? Drop the holder and pick another one, or give up.
        private const float StallTimeout = 15f;
        // A download that failed (nobody could send it / it timed out) is not retried sooner than this.
        private const float RetryFailedAfter = 30f;

        private static readonly SendOptions BulkSend = new SendOptions { DeliveryMode = DeliveryMode.Reliable, Channel = 1 };

        private readonly RadioSession _session;

        /// <summary>
        /// One upload of one hash to one receiver; a repeat request from that receiver for that
        /// hash replaces the job.
        /// </summary>
        private sealed class Outgoing
        {
            public int Actor;
            public byte[] Hash;
            public string Hex;
            public Task<byte[]> Read;     // read the file off the main thread
            public byte[] Data;
            public int Next;
            public int Count;
            public bool HeaderSent;
            public TrackMeta Meta;
            public double RateBytes;      // this receiver's rate, not more than our own stream rate
            /// <summary>
            /// Capped at 16 KB like the shared bucket; a chunk goes out only when both this bucket
            /// and the shared one hold at least ChunkSize.
            /// </summary>
            public double Tokens;         // this receiver's token bucket
        }
        private int _rr;                  // round-robin position across outgoing jobs
        /// <summary>
        /// Refilled at StreamRateKBps and reset to zero whenever nothing is queued, so idle time
        /// never builds up a burst.
        /// </summary>
        private double _tokens;           // shared token bucket for all uploads

        private sealed class Incoming
        {
            public byte[] Hash;
            public string Hex;
            public TrackMeta Meta;        // title/duration as offered by the holder
            public int OwnerHint;

            /// <summary>
            /// Zero until a holder is chosen; Rebalance skips jobs still at zero.
            /// </summary>
            public int Holder;            // currently asking this one
            public bool HeaderSeen;
            public long Size;
            public int Count;
            /// <summary>
            /// Got marks received chunk indices; GotCount counts them so completion needs no scan.
            /// </summary>
            public bool[] Got;
            public int GotCount;
            public FileStream Fs;
            public string PartPath;
            public float LastActivity;
            /// <summary>
            /// Set once every chunk has arrived; after that chunks, refusals, stalls and Cancel are
            /// ignored for the job until FinishVerify runs.
            /// </summary>
            public Task<string> Verify;

            public float StartedAt;
            public long BytesThisSession;
            public int RequestedKBps;
            public bool Prefetch;          // predictive download for the next track / a DJ's pick
            /// <summary>
            /// Holders already asked; never cleared, so each holder is asked at most once per job.
            /// </summary>
            public readonly HashSet<int> Tried = new HashSet<int>();
        }

        // Downloads run in parallel (up to MaxDownloads), so there is a table rather than one slot.
        private readonly Dictionary<string, Incoming> _in = new Dictionary<string, Incoming>();
        private readonly Dictionary<string, float> _failedAt = new Dictionary<string, float>();
        private readonly List<Outgoing> _out = new List<Outgoing>();

        public FileTransfer(RadioSession session) { _session = session; }

        public int DownloadCount => _in.Count;
        public bool CanStartDownload => _in.Count < MaxDownloads;
        public bool IsDownloading(string hex) => hex != null && _in.ContainsKey(hex);
        public int UploadCount => _out.Select(o => o.Actor).Distinct().Count();
        public IEnumerable<string> DownloadingHexes => _in.Keys;

        // True while a track could not be obtained and we have not retried it yet,
        // so the radio can pick something else instead of stalling on it forever.
        public bool RecentlyFailed(string hex) =>
            hex != null && _failedAt.TryGetValue(hex, out float t) && Time.unscaledTime - t < RetryFailedAfter;

        // Download progress for one track, for the status line, or null.
        public string StatusFor(string hex)
        {
            if (hex == null || !_in.TryGetValue(hex, out Incoming j)) return null;
            string name = Util.Trunc(j.Meta?.Title ?? j.Hex.Substring(0, 8), 32);
            if (j.Verify != null) return "Verifying '" + name + "'...";
            if (!j.HeaderSeen) return "Requesting '" + name + "' from " + _session.PlayerName(j.Holder) + "...";
            float pct = j.Count == 0 ? 0 : 100f * j.GotCount / j.Count;
            // Elapsed time is floored at half a second so the speed shown right after starting is
            // not inflated by a tiny divisor.
            float sec = Mathf.Max(0.5f, Time.unscaledTime - j.StartedAt);
            return (j.Prefetch ? "Prefetching" : "Downloading") + " '" + name + "' " + pct.ToString("0") + "% (" +
                   (j.BytesThisSession / 1024f / sec).ToString("0") + " KB/s from " + _session.PlayerName(j.Holder) + ")";
        }

        public void Reset()
        {
            _out.Clear();
            // Iterates a copy because Abort removes each job from _in.
            foreach (Incoming j in _in.Values.ToList()) Abort(j, retryLater: false);
            _in.Clear();
            _failedAt.Clear();
        }

        // Our download budget is split evenly between the running downloads; each
        // share is reported to its sender, which paces that transfer accordingly.
        private int ShareKBps()
        {
            // Example: DownloadRateKBps 100 with two downloads gives 50 each; 10 with two gives 5,
            // raised to the floor of 8. With no downloads the whole budget is returned.
            return Math.Max(8, Plugin.DownloadRateKBps.Value / Math.Max(1, _in.Count));
        }

        private void Rebalance()
        {
            int kBps = ShareKBps();
            foreach (Incoming j in _in.Values)
            {
                // Only jobs whose share changed and that already have a holder get a 37-byte
                // MsgRate message: type, hash, KB/s.
                if (j.RequestedKBps != kBps && j.Holder != 0)
                {
                    j.RequestedKBps = kBps;
                    byte[] req = new byte[37];
                    req[0] = MsgRate;
                    Buffer.BlockCopy(j.Hash, 0, req, 1, 32);
                    BitConverter.GetBytes(kBps).CopyTo(req, 33);
                    PhotonNetwork.RaiseEvent(TransferEvent, req,
                        new RaiseEventOptions { TargetActors = new[] { j.Holder } }, BulkSend);
                }
            }
        }

        // ---- receiving -----------------------------------------------------

        public bool Request(TrackMeta meta, int ownerHint, bool prefetch)
        {
            // Returns false with no side effects when streaming is off, the slot limit is reached,
            // or the hash is already downloading or recently failed.
            if (!Plugin.EnableStreaming.Value || meta == null || !CanStartDownload) return false;
            string hex = meta.Hex;
            if (_in.ContainsKey(hex) || RecentlyFailed(hex)) return false;

            // An oversize offer is recorded as failed, so Request refuses it again for
            // RetryFailedAfter seconds.
            if (meta.Size > Plugin.MaxStreamFileMB.Value * 1024L * 1024L)
            {
                _failedAt[hex] = Time.unscaledTime;
                Plugin.Log.LogWarning("Not downloading '" + meta.Title + "': " + (meta.Size / 1048576f).ToString("0.0") +
                    " MB exceeds MaxStreamFileMB.");
                return false;
            }

            // The metadata is copied so that setting Ext from the header later does not change the
            // caller's object.
            Incoming job = new Incoming
            {
                Hash = meta.Hash, Hex = hex, Meta = new TrackMeta { Hash = meta.Hash, Title = meta.Title, Duration = meta.Duration, Size = meta.Size, Ext = meta.Ext },
                OwnerHint = ownerHint, Prefetch = prefetch, StartedAt = Time.unscaledTime, LastActivity = Time.unscaledTime
            };
            // Added before the request goes out so that ShareKBps in SendRequestToNextHolder
            // already counts this job.
            _in[hex] = job;

            if (!SendRequestToNextHolder(job))
            {
                _in.Remove(hex); _failedAt[hex] = Time.unscaledTime;
                return false;
            }

            // The other running downloads now get a smaller share, and their holders are told.
            Rebalance();
            return true;
        }

        // Ask the next holder of the hash that we have not tried yet.
        private bool SendRequestToNextHolder(Incoming job)
        {
            // Holders are taken in the order HoldersOf returns them, minus any already asked.
            List<int> untried = _session.HoldersOf(job.Hex, job.OwnerHint).Where(a => !job.Tried.Contains(a)).ToList();
            if (untried.Count == 0) return false;
            job.Holder = untried[0];
            job.Tried.Add(job.Holder);
            job.LastActivity = Time.unscaledTime;
            job.RequestedKBps = ShareKBps();

            // Resumes at the first missing chunk, so switching holders after a stall keeps what
            // was already written.
            int from = FirstMissing(job);
            // 41 bytes: type, 32-byte hash, first chunk, requested KB/s.
            byte[] req = new byte[41];
            req[0] = MsgReq;
            Buffer.BlockCopy(job.Hash, 0, req, 1, 32);
            BitConverter.GetBytes(from).CopyTo(req, 33);
            BitConverter.GetBytes(job.RequestedKBps).CopyTo(req, 37);
            bool sent = PhotonNetwork.RaiseEvent(TransferEvent, req,
                new RaiseEventOptions { TargetActors = new[] { job.Holder } }, BulkSend);
            Plugin.Log.LogInfo("Requesting " + (job.Prefetch ? "(prefetch) " : "") + "'" + job.Meta?.Title + "' (" +
                job.Hex.Substring(0, 12) + ") from " + _session.PlayerName(job.Holder) + " (actor " + job.Holder +
                "), chunk " + from + ", " + job.RequestedKBps + " KB/s (sent=" + sent + ").");
            // Callers treat a false return from RaiseEvent as failure, although Holder and Tried
            // are already updated.
            return sent;
        }

        private static int FirstMissing(Incoming j)
        {
            // Before any header there is no map, so the request starts at chunk 0; with every
            // chunk present it returns the count.
            if (j.Got == null) return 0;
            for (int i = 0; i < j.Got.Length; i++) if (!j.Got[i]) return i;
            return j.Got.Length;
        }

        private void Abort(Incoming j, bool retryLater)
        {
            // The stream is released before the part file can be deleted; a failing Dispose is
            // ignored.
            try { j.Fs?.Dispose(); } catch { }
            j.Fs = null;
            // Only a retryable failure records the time and deletes the partial file; a plain
            // cancel leaves both untouched.
            if (retryLater)
            {
                _failedAt[j.Hex] = Time.unscaledTime;
                try
                {
                    if (j.PartPath != null && File.Exists(j.PartPath)) File.Delete(j.PartPath);
                }
                catch { }
            }
            _in.Remove(j.Hex);
            Rebalance();
        }

        // Called when the current holder stalls, leaves, or refuses.
        private void RetryOrAbort(Incoming j, string why)
        {
            Plugin.Log.LogInfo("Transfer of " + j.Hex.Substring(0, 12) + " from actor " + j.Holder + ": " + why + "; trying another holder.");
            // Flush keeps received chunks on disk while the stream stays open for the next
            // holder's data.
            try { j.Fs?.Flush(); } catch { }
            if (!SendRequestToNextHolder(j))
            {
                Plugin.Log.LogInfo("Nobody else can send " + j.Hex.Substring(0, 12) + " right now; will retry in " + RetryFailedAfter.ToString("0") + "s.");
                Abort(j, retryLater: true);
            }
        }

        private void OnHeader(int sender, Incoming j, BinaryReader r)
        {
            if (sender != j.Holder) return;
            long size = r.ReadInt64();
            int chunk = r.ReadInt32();
            int count = r.ReadInt32();
            string ext = Util.SanitizeExt(r.ReadString());

            // Count must be size rounded up to whole chunks: 20000 bytes gives (20000 + 8191) /
            // 8192 = 3. A bad header aborts with a retry delay instead of trying another holder.
            if (chunk != ChunkSize || size <= 0 || size > Plugin.MaxStreamFileMB.Value * 1024L * 1024L ||
                count != (int)((size + ChunkSize - 1) / ChunkSize))
            {
                Plugin.Log.LogWarning("Rejecting transfer header from " + sender + " (size " + size + ", chunk " + chunk + ", count " + count + ").");
                Abort(j, retryLater: true);
                return;
            }

            // A new holder announcing the same size keeps the existing part file and Got map, so
            // only missing chunks are fetched; a first header or a different size starts a fresh
            // file preallocated to the full size.
            if (!j.HeaderSeen || j.Size != size)
            {
                try { j.Fs?.Dispose(); } catch { }
                j.PartPath = Path.Combine(_session.Library.CacheDir, j.Hex + ".part");
                j.Fs = new FileStream(j.PartPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                j.Fs.SetLength(size);
                j.Size = size;
                j.Count = count;
                j.Got = new bool[count];
                j.GotCount = 0;
            }
            j.Meta.Ext = ext;
            j.HeaderSeen = true;
            j.LastActivity = Time.unscaledTime;
            Plugin.Verbose("Transfer header: " + j.Hex.Substring(0, 12) + " " + size + " bytes in " + count + " chunks from " + sender + ".");
        }

        private void OnChunk(int sender, Incoming j, byte[] payload, int offset)
        {
            // Chunks before the header, from another sender, or after completion are dropped.
            if (!j.HeaderSeen || sender != j.Holder || j.Verify != null) return;
            int index = BitConverter.ToInt32(payload, offset);
            int len = payload.Length - offset - 4;
            // Out-of-range indices and empty or oversize payloads are dropped, and a duplicate
            // index is ignored so GotCount stays exact.
            if (index < 0 || index >= j.Count || len <= 0 || len > ChunkSize) return;
            if (j.Got[index]) return;

            // Each chunk lands at index times ChunkSize, so order of arrival does not matter;
            // chunk 2 of a 20000-byte file writes 3616 bytes at offset 16384.
            j.Fs.Seek((long)index * ChunkSize, SeekOrigin.Begin);
            j.Fs.Write(payload, offset + 4, len);
            j.Got[index] = true;
            j.GotCount++;
            j.BytesThisSession += len;
            j.LastActivity = Time.unscaledTime;

            // The stream is closed before hashing reads the file; Tick polls Verify and calls
            // FinishVerify when it completes.
            if (j.GotCount == j.Count)
            {
                j.Fs.Flush(); j.Fs.Dispose(); j.Fs = null;
                string part = j.PartPath;
                j.Verify = Task.Run(() =>
                {
                    // Hash the finished file off the main thread; it may be large.
                    using (SHA256 sha = SHA256.Create())
                    using (FileStream fs = File.OpenRead(part)) return Util.Hex(sha.ComputeHash(fs));
                });
            }
        }

        private void FinishVerify(Incoming j)
        {
            // A faulted hash task yields null, which fails the comparison and aborts with a retry
            // delay.
            string got = j.Verify.IsFaulted ? null : j.Verify.Result;
            if (!string.Equals(got, j.Hex, StringComparison.OrdinalIgnoreCase))
            {
                Plugin.Log.LogWarning("Downloaded track " + j.Hex.Substring(0, 12) + " failed SHA-256 check (got " + got + "); discarding.");
                Abort(j, retryLater: true);
                return;
            }

            string dest = _session.Library.CachePathFor(j.Hex, j.Meta.Ext);
            try
            {
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(j.PartPath, dest);
            }
            catch (Exception ex) { Plugin.Log.LogError("Could not move download into cache: " + ex.Message); Abort(j, retryLater: true); return; }

            float sec = Time.unscaledTime - j.StartedAt;
            Plugin.Log.LogInfo("Downloaded '" + j.Meta.Title + "' (" + (j.Size / 1024) + " KB) in " + sec.ToString("0.0") +
                "s from actor " + j.Holder + ", SHA-256 verified -> " + dest);
            // The job leaves _in before the library and session are told, so IsDownloading is
            // already false for it during those calls.
            _in.Remove(j.Hex);
            Rebalance();

            _session.Library.RegisterCached(j.Meta, dest);
            _session.Library.EnforceCacheLimit(_session.HashesInUse());
            _session.OnDownloadComplete(j.Hex, j.Meta.Title);
        }

        // ---- sending -------------------------------------------------------

        private void Refuse(int sender, byte[] hash, string hex, string reason)
        {
            Plugin.Log.LogInfo("Refusing track request " + hex.Substring(0, 12) + " from actor " + sender + ": " + reason + ".");
            byte[] err = new byte[33];
            err[0] = MsgErr;
            Buffer.BlockCopy(hash, 0, err, 1, 32);
            PhotonNetwork.RaiseEvent(TransferEvent, err,
                new RaiseEventOptions { TargetActors = new[] { sender } }, BulkSend);
        }

        private void OnRequest(int sender, byte[] hash, BinaryReader r)
        {
            string path;
            int firstChunk = r.ReadInt32();
            int requestedKBps = r.ReadInt32();
            string hex = Util.Hex(hash);

            string refuse = null;
            // The first failing check names the reason; a repeat request from the same actor for
            // the same hash is not refused as busy, since it replaces that actor's job.
            if (!Plugin.EnableStreaming.Value) refuse = "streaming disabled";
            else if (!_session.IsCompatiblePeer(sender)) refuse = "sender is not running a compatible Player Radio";
            else if (!_session.Library.TryGetLocalPath(hex, out path)) refuse = "not found";
            else if (_out.Count >= MaxOutgoingJobs &&
                     !_out.Any(o => o.Actor == sender && o.Hex == hex)) refuse = "busy";

            TrackMeta meta = _session.Library.Get(hex);
            // The size limit applies only when the library has metadata for the hash.
            if (refuse == null && meta != null && meta.Size > Plugin.MaxStreamFileMB.Value * 1024L * 1024L) refuse = "file too large";

            if (refuse != null) { Refuse(sender, hash, hex, refuse); return; }

            // A repeated request replaces the old one.
            _out.RemoveAll(o => o.Actor == sender && o.Hex == hex);
            // Looked up again so path is definitely assigned whichever refusal check ran last.
            _session.Library.TryGetLocalPath(hex, out path);
            Outgoing actorJob = new Outgoing { Actor = sender, Hash = hash, Hex = hex, Meta = meta, Next = Math.Max(0, firstChunk) };
            SetRate(actorJob, requestedKBps);
            // The whole file is read on a worker thread; PumpOutgoing skips the job until this
            // task completes.
            actorJob.Read = Task.Run(() => File.ReadAllBytes(path));
            _out.Add(actorJob);
            Plugin.Log.LogInfo("Sending '" + meta?.Title + "' to " + _session.PlayerName(sender) + " (actor " + sender + ") from chunk " + actorJob.Next + " at <= " + (actorJob.RateBytes / 1024).ToString("0") + " KB/s.");
        }

        private static void SetRate(Outgoing job, int requestedKBps)
        {
            int serverKBps = Plugin.StreamRateKBps.Value;
            // A requested rate of zero or less leaves the server rate; otherwise the lower
            // applies. Example: server 64, request 200 gives 64 KB/s; any result is raised to at
            // least 8 KB/s.
            int kBps = requestedKBps <= 0 ? serverKBps : Math.Min(requestedKBps, serverKBps);
            job.RateBytes = Math.Max(8, kBps) * 1024.0;
        }

        private void PumpOutgoing(float dt)
        {
            if (_out.Count == 0) { _tokens = 0; return; }

            double rate = Plugin.StreamRateKBps.Value * 1024.0;
            // Example: StreamRateKBps 64 adds 65536 bytes per second, about 1049 in a 16 ms tick,
            // so a chunk goes out roughly every eighth tick; the 16 KB cap allows a burst of two
            // chunks.
            _tokens = Math.Min(_tokens + rate * dt, 16 * 1024);
            foreach (Outgoing j in _out) j.Tokens = Math.Min(j.Tokens + j.RateBytes * dt, 16 * 1024);

            int spins = 0, blocked = 0;
            // At most 16 iterations per tick; blocked counts jobs skipped in a row and ends the
            // loop once every job has been skipped since the last chunk sent.
            while (_out.Count > 0 && _tokens >= ChunkSize && spins++ < 16 && blocked < _out.Count)
            {
                LoadBalancingPeer peer = PhotonNetwork.NetworkingClient?.LoadBalancingPeer;
                // With Photon's outgoing queue deeper than QueueBackoff nothing more is sent this
                // tick, and the tokens wait for later.
                if (peer != null && peer.QueuedOutgoingCommands > QueueBackoff) return;

                // Each iteration moves to the next job, so receivers take turns on the shared
                // bucket.
                _rr = (_rr + 1) % _out.Count;
                Outgoing j = _out[_rr];
                if (j.Data == null)
                {
                    if (!j.Read.IsCompleted) { blocked++; continue; }
                    if (j.Read.IsFaulted) { Plugin.Log.LogWarning("Read failed for " + j.Hex + ": " + j.Read.Exception?.GetBaseException().Message); _out.RemoveAt(_rr); continue; }
                    j.Data = j.Read.Result;
                    j.Count = (j.Data.Length + ChunkSize - 1) / ChunkSize;
                }

                if (j.Tokens < ChunkSize) { blocked++; continue; }
                blocked = 0;

                RaiseEventOptions target = new RaiseEventOptions { TargetActors = new[] { j.Actor } };
                // The header goes out once per job before the first chunk and costs no tokens; its
                // size and count are what OnHeader checks.
                if (!j.HeaderSent)
                {
                    using (MemoryStream ms = new MemoryStream())
                    using (BinaryWriter w = new BinaryWriter(ms))
                    {
                        w.Write(MsgHdr); w.Write(j.Hash);
                        w.Write((long)j.Data.Length); w.Write(ChunkSize); w.Write(j.Count);
                        // The extension falls back to .mp3 when the library has no metadata.
                        w.Write(j.Meta?.Ext ?? ".mp3");
                        PhotonNetwork.RaiseEvent(TransferEvent, ms.ToArray(), target, BulkSend);
                    }
                    j.HeaderSent = true;
                }

                // A job is removed on the visit after its last chunk, or at once if the receiver
                // asked to start past the end.
                if (j.Next >= j.Count)
                {
                    Plugin.Log.LogInfo("Finished sending " + j.Hex.Substring(0, 12) + " to actor " + j.Actor + ".");
                    _out.RemoveAt(_rr);
                    continue;
                }

                int offset = j.Next * ChunkSize;
                int len = Math.Min(ChunkSize, j.Data.Length - offset);
                // Chunk message: type, hash, Int32 index, then up to ChunkSize data bytes; the
                // last chunk is shorter.
                byte[] msg = new byte[37 + len];
                msg[0] = MsgChunk;
                Buffer.BlockCopy(j.Hash, 0, msg, 1, 32);
                BitConverter.GetBytes(j.Next).CopyTo(msg, 33);
                Buffer.BlockCopy(j.Data, offset, msg, 37, len);
                bool sent = PhotonNetwork.RaiseEvent(TransferEvent, msg, target, BulkSend);
                if (!sent)
                {
                    // Photon did not take the chunk; keep it and the tokens and try again next tick.
                    return;
                }
                else
                {
                    j.Next++;
                    _tokens -= len;
                    j.Tokens -= len;
                }
            }
        }

        public void Tick(float dt)
        {
            // Leaving the room or going offline drops every transfer without recording failures.
            if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) { if (_out.Count > 0 || _in.Count > 0) Reset(); return; }

            PumpOutgoing(dt);

            foreach (Incoming j in _in.Values.ToList())
            {
                // Jobs being verified only wait for the hash task and are exempt from the stall
                // timeout.
                if (j.Verify != null)
                {
                    if (j.Verify.IsCompleted) FinishVerify(j);
                    continue;
                }
                // LastActivity is refreshed by requests, headers and chunks, so 15 seconds without
                // any of them moves the job to another holder or fails it.
                if (Time.unscaledTime - j.LastActivity > StallTimeout)
                    RetryOrAbort(j, "stalled");
            }
        }

        public void Cancel(string hex)
        {
            // A download already being verified is not cancelled.
            if (hex != null && _in.TryGetValue(hex, out Incoming j) && j.Verify == null)
            {
                Plugin.Verbose("Cancelling download " + hex.Substring(0, 12) + " (no longer needed).");
                Abort(j, retryLater: false);
            }
        }

        // A peer left: drop what we were sending it and move its downloads to another holder.
        public void OnPlayerLeft(int actor)
        {
            _out.RemoveAll(o => o.Actor == actor);
            foreach (Incoming j in _in.Values.Where(j => j.Holder == actor && j.Verify == null).ToList())
                RetryOrAbort(j, "sender left");
        }

        // ---- event dispatch ------------------------------------------------

        public void OnEvent(int sender, byte[] data)
        {
            // Every message carries at least the type byte and hash; shorter ones are ignored.
            if (data == null || data.Length < 33) return;
            byte type = data[0];
            byte[] hash = new byte[32];
            Buffer.BlockCopy(data, 1, hash, 0, 32);
            string hex = Util.Hex(hash);

            try
            {
                switch (type)
                {
                    case MsgReq:
                        // Readers start after the 33-byte prefix; a payload too short for its
                        // fields throws and is logged by the catch below.
                        using (BinaryReader r = new BinaryReader(new MemoryStream(data, 33, data.Length - 33))) OnRequest(sender, hash, r);
                        break;

                    case MsgRate:
                        if (data.Length >= 37)
                        {
                            foreach (Outgoing job in _out)
                                if (job.Actor == sender && job.Hex == hex) SetRate(job, BitConverter.ToInt32(data, 33));
                        }
                        break;

                    case MsgHdr:
                        if (_in.TryGetValue(hex, out Incoming j))
                            using (BinaryReader r = new BinaryReader(new MemoryStream(data, 33, data.Length - 33))) OnHeader(sender, j, r);
                        break;

                    case MsgChunk:
                        if (_in.TryGetValue(hex, out Incoming k))
                            OnChunk(sender, k, data, 33);
                        break;

                    case MsgErr:
                        // A refusal counts only from the current holder and before verification
                        // starts.
                        if (_in.TryGetValue(hex, out Incoming e) && e.Holder == sender && e.Verify == null)
                            RetryOrAbort(e, "sender refused");
                        break;
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Bad transfer message " + type + " from actor " + sender + ": " + ex.Message); }
        }
    }
}

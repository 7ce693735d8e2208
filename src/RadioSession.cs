/*
 * Keeps the local player's radio and one radio per compatible remote player in agreement through
 * Photon player custom properties, and hands track file transfers to a FileTransfer object over a
 * custom event. Each frame, Update runs a fixed pipeline: library tick, room-context check,
 * playlist refresh, hotkeys, end-of-track detection, advertising sendable tracks, transfer tick,
 * download decisions and playback; LateUpdate then positions every radio. Every local edit goes
 * through Commit, which raises the revision and publishes the serialized state. Remote property
 * changes arrive in ApplyPlayerProps, which version-gates the sender, records which tracks it can
 * send and creates or updates its radio. HoldersOf and EnsureDownloads read that per-actor data to
 * choose what to fetch and from whom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PlayerRadio;

/// <summary>
/// Host/state component. Holds "my radio", every remote player's radio, and the
/// network logic that makes them agree.
///
/// Networking design (condensed):
///   * My radio = ONE Custom Property 'pr.r' on my own PhotonNetwork.LocalPlayer,
///     value = a serialized RadioState with an increasing Rev. The only writer of a
///     player's radio is that player.
///   * "Who has which tracks" = a second property 'pr.have': a list of the 8-byte
///     hashes I can SEND (capped at 400 = 3.2 KB), republished when my library
///     version changes.
///   * Transfers = event 172. Events from peers without a compatible version are ignored.
/// </summary>
public sealed class RadioSession : MonoBehaviourPunCallbacks, IOnEventCallback
{
    /// <summary>
    /// Custom Photon event code for transfer traffic; OnEvent drops every other code and hands
    /// matching byte payloads to Transfer.
    /// </summary>
    public const byte EvTransfer = 172;

    /// <summary>
    /// Set in Awake and cleared in OnDestroy, but only if it still points at this instance.
    /// </summary>
    public static RadioSession Instance { get; private set; }

    // ------------------------------------------------------------------ config / network keys
    public const string PropRadio   = "pr.r";
    public const string PropHave    = "pr.have";
    public const string PropVersion = "pr.ver";
    /// <summary>Major.minor of the plugin version; only peers with the same value interoperate.</summary>
    public static string Protocol => Plugin.Version.Substring(0, Plugin.Version.LastIndexOf('.'));
    /// <summary>
    /// Only checks that the version key exists, whatever its value; compatibility needs
    /// IsCompatible.
    /// </summary>
    public static bool HasMod(Player p) => p?.CustomProperties != null && p.CustomProperties.ContainsKey(PropVersion);
    /// <summary>
    /// Accepts a published version equal to Protocol or starting with Protocol plus a dot. With
    /// Protocol "1.4", the values "1.4" and "1.4.7" pass, while "1.40.1" fails because the
    /// character after the prefix must be a dot. A null player or a missing key returns false.
    /// </summary>
    public static bool IsCompatible(Player p)
    {
        if (p?.CustomProperties == null || !p.CustomProperties.TryGetValue(PropVersion, out var v)) return false;
        return v is string s && (s == Protocol || s.StartsWith(Protocol + ".", StringComparison.Ordinal));
    }
    /// <summary>
    /// False when not online and for my own actor; an actor the room can't resolve reaches
    /// IsCompatible as null and also yields false.
    /// </summary>
    public bool IsCompatiblePeer(int actor) => IsOnline && actor != LocalActor && IsCompatible(PhotonNetwork.CurrentRoom.GetPlayer(actor));
    /// <summary>
    /// Width of each entry in 'pr.have'; 8 bytes are 16 hex characters, the prefix length HoldersOf
    /// compares against.
    /// </summary>
    private const int HavePrefixBytes = 8;

    /// <summary>
    /// Passed to Library.AllHashes as the entry limit; 400 entries times 8 bytes gives the
    /// 3200-byte payload.
    /// </summary>
    private const int MaxHaveEntries = 400; // caps 'pr.have' at 3.2 KB

    // ------------------------------------------------------------------ hotkeys
    public Hotkey KeyPlayPause;
    public Hotkey KeySkip;
    public Hotkey KeyPrevious;
    public Hotkey KeyMuteOthers;
    public Hotkey KeyVolDown;
    public Hotkey KeyVolUp;
    public Hotkey KeyOpenFolder;
    /// <summary>
    /// Collected so the diagnostics dump can list every binding; HandleHotkeys still checks each
    /// field on its own.
    /// </summary>
    public List<Hotkey> Hotkeys;

    // ------------------------------------------------------------------ state
    public Radio Mine { get; private set; }
    /// <summary>
    /// Keyed by Photon actor number. An entry exists only for a compatible peer whose radio state
    /// deserialized, and it is disposed whenever it is removed.
    /// </summary>
    private readonly Dictionary<int, Radio> _others = new();
    public TrackLibrary Library { get; private set; }
    public FileTransfer Transfer { get; private set; }
    public IEnumerable<Radio> Others => _others.Values;
    /// <summary>
    /// Mine is yielded first and then the remote radios, so any loop that keeps its first maximum
    /// favours the local radio on ties.
    /// </summary>
    public IEnumerable<Radio> AllRadios { get { yield return Mine; foreach (var b in _others.Values) yield return b; } }

    /// <summary>
    /// Local only and never published; DuckTarget treats other radios as volume 0 while it is set.
    /// </summary>
    public bool OthersMuted { get; private set; }

    /// <summary>My songs, in playlist order.</summary>
    public List<TrackMeta> MyTracks { get; private set; } = new();
    /// <summary>
    /// Library version MyTracks was last built from; -1 forces a build on the first frame.
    /// </summary>
    private int _tracksLibVersion = -1;

    // actor -> 8-byte track hashes (hex) that peer can send
    private readonly Dictionary<int, HashSet<string>> _haves = new();
    /// <summary>
    /// Actors already warned about a version mismatch, so the warning and toast appear once per
    /// actor until the context changes.
    /// </summary>
    private readonly HashSet<int> _incompatibleWarned = new();
    /// <summary>
    /// Library version last advertised in 'pr.have'; reset to -1 on a context change so the new
    /// room gets a fresh list.
    /// </summary>
    private int _publishedHaveVersion = -1;
    /// <summary>
    /// Unscaled-time throttle for 'pr.have' publishing; zeroing it lets the next change go out at
    /// once.
    /// </summary>
    private float _nextHavePublish;

    /// <summary>
    /// Unscaled-time throttle for EnsureDownloads; several handlers set it to 0 so the next frame
    /// re-evaluates.
    /// </summary>
    private float _nextDownloadCheck;
    private string _context;                       // network/room context we last joined
    /// <summary>
    /// Last mode line logged, so the log only changes when the session's shape changes.
    /// </summary>
    private string _modeLine;
    /// <summary>
    /// Makes the second bindings dump happen once, for the first local character spawn.
    /// </summary>
    private bool _bindingsDumpedInGame;

    // listener cache
    private AudioListener _listener;
    /// <summary>
    /// Earliest unscaled time for another AudioListener search.
    /// </summary>
    private float _nextListenerLookup;

    /// <summary>
    /// Message read by the overlay until ToastUntil passes; ShowToast sets both together.
    /// </summary>
    public string Toast { get; private set; }
    public float ToastUntil { get; private set; } // Time.unscaledTime deadline

    // ------------------------------------------------------------------ lifecycle
    private void Awake()
    {
        // Instance is set before anything else runs. The local radio uses actor 0, which
        // PlayerName maps to "you" and HoldersOf treats as no owner hint.
        Instance = this;
        Library = new TrackLibrary();
        Transfer = new FileTransfer(this);
        Mine = new Radio(actor: 0, isLocal: true);
        KeyPlayPause  = new Hotkey("PlayPause", Plugin.KeyPlayPause);
        KeySkip       = new Hotkey("Skip", Plugin.KeySkip);
        KeyPrevious   = new Hotkey("Previous", Plugin.KeyPrevious);
        KeyMuteOthers = new Hotkey("ToggleOtherRadios", Plugin.KeyMuteOthers);
        KeyVolDown    = new Hotkey("VolumeDown", Plugin.KeyVolumeDown);
        KeyVolUp      = new Hotkey("VolumeUp", Plugin.KeyVolumeUp);
        KeyOpenFolder = new Hotkey("OpenMusicFolder", Plugin.KeyOpenMusicFolder);
        // Same seven hotkeys as the fields above, in the same order.
        Hotkeys = new List<Hotkey> { KeyPlayPause, KeySkip, KeyPrevious, KeyMuteOthers, KeyVolDown, KeyVolUp, KeyOpenFolder };

        // Unsubscribed in OnDestroy; the handler makes every radio react to scene loads.
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void Start()
    {
        Plugin.Log.LogInfo($"Photon: PUN {PhotonNetwork.PunVersion}; per-player radios via player property " +
                           $"'{PropRadio}', transfers on event {EvTransfer} (channel 1).");
        // Dump bindings now and again once the local character spawns.
        Diagnostics.DumpInputBindings(Hotkeys, "startup");
    }

    /// <summary>
    /// Disposes every radio, remote first, so audio resources don't outlive the component.
    /// </summary>
    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        foreach (var r in _others.Values) r.Dispose();
        _others.Clear();
        Mine?.Dispose();
        // Another instance may have replaced Instance since Awake; it is only cleared if it still
        // points here.
        if (ReferenceEquals(Instance, this)) Instance = null;
    }

    /// <summary>
    /// Order matters: the playlist is refreshed before hotkeys and end-of-track checks read
    /// MyTracks, and download decisions and playback run after the transfer tick. One try covers
    /// the whole sequence, so an exception skips the rest of that frame's steps.
    /// </summary>
    private void Update()
    {
        try
        {
            Library.Tick(this);
            CheckContext();
            RefreshMyTracks();
            HandleHotkeys();
            OwnerTick();                               // detect my own track ending
            PublishHavesIfNeeded();
            Transfer.Tick(Time.unscaledDeltaTime);
            EnsureDownloads();
            foreach (var r in AllRadios) r.UpdatePlayback(this);
        }
        catch (Exception e) { Plugin.Log.LogError($"Radio update error: {e}"); }
    }

    private void LateUpdate()
    {
        try
        {
            // Runs in LateUpdate, so radios are placed after this frame's movement and playback
            // updates.
            foreach (var r in AllRadios) r.Place(this);
        }
        catch (Exception e) { Plugin.Log.LogError($"Radio placement error: {e}"); }
    }

    // ------------------------------------------------------------------ time / room / mode
    /// <summary>Shared clock. PhotonNetwork.Time is synced between clients;
    /// outside an online room fall back to a local monotonic clock so radios
    /// still work in local play / before join.</summary>
    public static double Now => (PhotonNetwork.InRoom || PhotonNetwork.OfflineMode)
        ? PhotonNetwork.Time
        : Time.realtimeSinceStartupAsDouble;

    /// <summary>
    /// -1 when Photon has no local player; PlayerName relies on that to avoid matching a real
    /// actor.
    /// </summary>
    public int LocalActor => PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;

    /// <summary>
    /// Offline mode is checked first, so an offline-mode session counts as Offline even when it
    /// reports being in a room.
    /// </summary>
    public NetMode Mode
    {
        get
        {
            if (PhotonNetwork.OfflineMode) return NetMode.Offline;
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return NetMode.Local;
            return NetMode.Online;
        }
    }

    public bool IsOnline => Mode == NetMode.Online;

    /// <summary>
    /// Outside an online room the answer is always 1. Online, it counts the local player plus every
    /// peer that passes IsCompatible.
    /// </summary>
    public int ModdedPlayerCount() // including me
    {
        if (!IsOnline) return 1;
        return PhotonNetwork.CurrentRoom.Players.Values.Count(p => p != null && (p.IsLocal || IsCompatible(p)));
    }

    public string ModeShort
    {
        get
        {
            switch (Mode)
            {
                case NetMode.Local:   return "solo (local)";
                case NetMode.Offline: return "solo (offline)";
                default:
                    // With 3 modded players this reads "online (2 other radios)"; with 2 it reads
                    // "online (1 other radio)"; with just me it reads "online (no other radios)".
                    int modded = ModdedPlayerCount();
                    return modded > 1 ? $"online ({modded - 1} other radio{(modded == 2 ? "" : "s")})" : "online (no other radios)";
            }
        }
    }

    /// <summary>
    /// Called every frame and from the join and leave callbacks. Because the room name is part of
    /// the key, moving from one room straight into another also counts as a change.
    /// </summary>
    private void CheckContext()
    {
        string ctx = PhotonNetwork.OfflineMode ? "offline"
                   : PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null ? "room:" + PhotonNetwork.CurrentRoom.Name
                   : "local";
        if (ctx != _context)
        {
            Plugin.Log.LogInfo($"Radio context {_context ?? "(start)"} -> {ctx}.");
            _context = ctx;
            OnContextChanged();
        }

        // Outside a room the count is 1, matching ModdedPlayerCount's local and offline answer.
        int players = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.PlayerCount : 1;
        string line = $"{Mode} (offlineMode={PhotonNetwork.OfflineMode}, inRoom={PhotonNetwork.InRoom}, " +
                      $"localActor={LocalActor}, players={players}, withRadio={ModdedPlayerCount()})";
        // Logged only when something in the line differs, so this runs every frame without
        // flooding the log.
        if (line != _modeLine) { _modeLine = line; Plugin.Log.LogInfo("Session mode: " + line); }
    }

    /// <summary>Leave one network world and enter another: no radios or transfers carry over.</summary>
    private void OnContextChanged()
    {
        // Remote radios, advertised track sets, warnings and transfers all belong to the old room
        // and are dropped.
        foreach (var r in _others.Values) r.Dispose();
        _others.Clear();
        _haves.Clear();
        _incompatibleWarned.Clear();
        Transfer.Reset();
        // Forces PublishHavesIfNeeded to advertise again in the new context.
        _publishedHaveVersion = -1;

        // My radio carries over as-is: if it was playing, it keeps playing in the new world.
        var s = Mine.State.Clone();
        // Takes the live AudioSource time when it is playing the current track, otherwise the
        // stored anchor clamped at 0. Re-anchoring at Now matters because Now may switch between
        // Photon time and local realtime, so an anchor from the old clock would give a wrong
        // position.
        float pos = (Mine.Source != null && Mine.Source.isPlaying && Mine.ClipHex == s.CurrentHex)
                  ? Mine.Source.time : Mathf.Max(0f, s.AnchorPos);
        s.AnchorPos = pos; s.AnchorTime = Now;
        // Assigned directly rather than through Commit, so Rev stays the same and nothing is sent
        // until the publish below.
        Mine.State = s;
        Mine.OnSceneChanged();

        if (IsOnline)
        {
            // (Re)publish my radio, then read everyone already here.
            var props = new Hashtable { { PropVersion, PluginInfo.PLUGIN_VERSION }, { PropRadio, Mine.State.Serialize() } };
            // Version and radio go out in one property set, so peers can check the version in the
            // same update that carries the radio.
            PhotonNetwork.LocalPlayer.SetCustomProperties(props);
            Plugin.Log.LogInfo($"Joined room '{PhotonNetwork.CurrentRoom.Name}' (SendRate={PhotonNetwork.SendRate}, " +
                               $"SerializationRate={PhotonNetwork.SerializationRate}); published my radio (rev {Mine.State.Rev}).");
            // Players already in the room are read explicitly; initial: true suppresses the
            // per-player version log line.
            foreach (var p in PhotonNetwork.CurrentRoom.Players.Values)
                if (p != null && !p.IsLocal) ApplyPlayerProps(p, p.CustomProperties, initial: true);
        }
    }

    // ------------------------------------------------------------------ remote radio reception
    private void ApplyPlayerProps(Player p, Hashtable props, bool initial)
    {
        // Ignores my own player and empty change sets.
        if (p == null || p.IsLocal || props == null) return;
        int actor = p.ActorNumber;

        // Version gate: peers with another protocol get no radio.
        bool compatNow = IsCompatible(p);
        // compatNow is judged from the player's full properties, while this branch only runs when
        // the change set itself carries the version key.
        if (props.TryGetValue(PropVersion, out var ver))
        {
            if (!compatNow)
            {
                if (_incompatibleWarned.Add(actor))
                {
                    Plugin.Log.LogWarning($"{p.NickName} (actor {actor}) runs Player Radio {ver}; this is {PluginInfo.PLUGIN_VERSION}. Radios only work between {Protocol}.x versions.");
                    ShowToast($"{Util.Trunc(p.NickName, 20)} has Player Radio {ver} (needs {Protocol}.x)", 6f);
                }
                // Drops any radio created before the mismatch was seen.
                RemoveRadio(actor, "incompatible version");
                return;
            }
            if (!initial) Plugin.Log.LogInfo($"{p.NickName} (actor {actor}) has Player Radio {ver}.");
        }
        // A change set without a version key from an incompatible player is ignored without a
        // warning.
        if (!compatNow) return;
        // Splits the byte array into 8-byte chunks and keeps a trailing partial chunk out. For 20
        // bytes, offsets 0 and 8 give two entries, and offset 16 stops because 16+8 > 20. The new
        // set replaces the old one.
        if (props.TryGetValue(PropHave, out var hv) && hv is byte[] hb)
        {
            var set = new HashSet<string>();
            for (int o = 0; o + HavePrefixBytes <= hb.Length; o += HavePrefixBytes) set.Add(Util.Hex(hb.Skip(o).Take(HavePrefixBytes).ToArray()));
            _haves[actor] = set;
            Plugin.Verbose($"{p.NickName} can send {set.Count} track(s).");
        }
        if (props.TryGetValue(PropRadio, out var rv) && rv is byte[] raw)
        {
            RadioState s;
            // On a parse error the existing radio, if any, keeps its previous state.
            try { s = RadioState.Deserialize(raw); }
            catch (Exception e) { Plugin.Log.LogWarning($"Could not read {p.NickName}'s radio: {e.Message}"); return; }
            if (!_others.TryGetValue(actor, out var r))
            {
                r = new Radio(actor, isLocal: false);
                _others[actor] = r;
                // Brand-new entry: seed the last-known position.
                var ch0 = FindCharacter(actor, false);
                // Only a living character seeds the position; otherwise LastKnownPos is left at
                // its default.
                if (ch0 != null && CharacterAlive(ch0)) r.LastKnownPos = TorsoPos(ch0);
            }
            else
            {
                // Only an identical Rev is skipped; any other Rev replaces the stored state.
                if (s.Rev == r.State.Rev) return;
            }
            var old = r.State;
            r.State = s;
            if (s.Current != null && old.CurrentHex != s.CurrentHex)
                Plugin.Log.LogInfo($"{p.NickName}'s radio -> '{s.Current.Title}' ({(Library.Has(s.Current.Hex) ? "have it" : "need to download")}).");
            if (old.Playing != s.Playing)
                Plugin.Log.LogInfo($"{p.NickName}'s radio {(s.Playing ? "playing" : "paused")} (rev {s.Rev}).");
            // Makes EnsureDownloads run on the next frame instead of waiting out its 0.5 s
            // interval.
            _nextDownloadCheck = 0; // react quickly
        }
    }

    /// <summary>
    /// name lets callers supply a nickname when the actor may no longer be resolvable through the
    /// room.
    /// </summary>
    private void RemoveRadio(int actor, string why, string name = null)
    {
        if (!_others.TryGetValue(actor, out var r)) return;
        r.Dispose();
        _others.Remove(actor);
        Plugin.Log.LogInfo($"Removed {name ?? PlayerName(actor)}'s radio ({why}).");
    }

    // ------------------------------------------------------------------ tracks, commands, ownership
    private void RefreshMyTracks()
    {
        // Skips while a scan is running, so a half-built library never becomes the playlist.
        if (Library.Version == _tracksLibVersion || Library.Scanning) return;
        _tracksLibVersion = Library.Version;
        MyTracks = Library.OwnTracks();
        Plugin.Log.LogInfo($"My playlist: {MyTracks.Count} track(s) from {Library.MusicDir}.");
        // If next no longer follows current in the playlist, repair it.
        var st = Mine.State;
        if (st.Current != null)
        {
            // With a single track Next stays null, as in Commit.
            var nextTrack = MyTracks.Count > 1 ? NextAfter(st.Current.Hex, +1) : null;
            // Commits only when the expected next hash differs, so an unchanged playlist produces
            // no new revision.
            if (nextTrack?.Hex != st.Next?.Hex)
            {
                var s2 = st.Clone();
                s2.Next = nextTrack;
                Commit(s2, "playlist changed");
            }
        }
    }

    /// <summary>
    /// Linear search by hash; -1 for null or a track that isn't in my playlist.
    /// </summary>
    private int IndexInMyTracks(string hex)
    {
        if (hex == null) return -1;
        for (int i = 0; i < MyTracks.Count; i++) if (MyTracks[i].Hex == hex) return i;
        return -1;
    }

    /// <summary>
    /// Wraps in both directions. With 5 tracks, index 0 and dir -1 gives ((-1 % 5) + 5) % 5 = 4. An
    /// unknown hash starts at the first track going forward or the last going back, and an empty
    /// playlist returns null.
    /// </summary>
    private TrackMeta NextAfter(string hex, int dir)
    {
        int n = MyTracks.Count; if (n == 0) return null;
        int i = IndexInMyTracks(hex);
        if (i < 0) return dir > 0 ? MyTracks[0] : MyTracks[n - 1];
        int j = ((i + dir) % n + n) % n;
        return MyTracks[j];
    }

    /// <summary>Common path for every local radio edit (commands + owner tick).</summary>
    private void Commit(RadioState s, string what)
    {
        // Rev is derived from the stored state, not from s, so every commit is exactly one above
        // what peers last received.
        s.Rev = Mine.State.Rev + 1;
        // Fills Next only when the caller left it null and there is more than one track, matching
        // the repair in RefreshMyTracks.
        if (s.Current != null && s.Next == null && MyTracks.Count > 1) s.Next = NextAfter(s.Current.Hex, +1);
        var old = Mine.State;
        Mine.State = s;
        if (s.Current != null && old.CurrentHex != s.CurrentHex)
            Plugin.Log.LogInfo($"My radio -> '{s.Current.Title}' ({what}).");
        if (old.Playing != s.Playing)
            Plugin.Log.LogInfo($"My radio {(s.Playing ? "playing" : "paused")} ({what}).");
        Plugin.Verbose($"My radio rev {s.Rev}: {what}; track={s.CurrentHex?[..12]} next={s.Next?.Hex?[..12]} playing={s.Playing} anchor={s.AnchorPos:0.00}@{s.AnchorTime:0.000}");
        // Offline or solo, the new state stays local and nothing is sent.
        if (IsOnline)
        {
            var p = PhotonNetwork.LocalPlayer;
            // Only the radio key is sent here; the version key was set when the room context was
            // entered.
            p.SetCustomProperties(new Hashtable { { PropRadio, s.Serialize() } });
        }
    }

    /// <summary>
    /// Position comes from the anchor pair: pausing freezes PositionAt(now) into AnchorPos, and
    /// resuming restarts the clock from it by setting AnchorTime.
    /// </summary>
    internal void PlayPause()
    {
        double now = Now;
        var s = Mine.State.Clone();
        if (s.Playing)
        {
            s.AnchorPos = s.PositionAt(now); s.AnchorTime = now; s.Playing = false;
            Commit(s, "pause");
            ShowToast("Your radio: paused", 3f);
            return;
        }
        // -> play
        if (MyTracks.Count == 0)
        {
            ShowToast("No songs yet - press [" + KeyOpenFolder.Display + "] to open your Music folder", 5f);
            return;
        }
        // A missing current track, or one no longer in my playlist, restarts from the first
        // playlist entry.
        if (s.Current == null || IndexInMyTracks(s.CurrentHex) < 0)
        {
            s.Current = MyTracks[0]; s.Next = null; s.AnchorPos = 0;
        }
        else if (s.Current.Duration > 0 && s.AnchorPos >= s.Current.Duration - 0.5f)
        {
            // A track within 0.5 s of its end counts as finished; with duration 180 s and anchor
            // 179.6 s it restarts at 0.
            s.AnchorPos = 0; // finished track: play again from the start
        }
        s.Playing = true; s.AnchorTime = now;
        Commit(s, "play");
        ShowToast("Your radio: playing (everyone near you hears it)", 3f);
    }

    /// <summary>
    /// Playing is never changed here, so skipping while paused moves to the new track but stays
    /// paused.
    /// </summary>
    internal void Step(int dir)
    {
        if (MyTracks.Count == 0)
        {
            ShowToast("No songs yet - press [" + KeyOpenFolder.Display + "] to open your Music folder", 5f);
            return;
        }
        double now = Now;
        var s = Mine.State.Clone();
        // Previous after a few seconds restarts the current track (standard radio behaviour).
        if (dir < 0 && s.Current != null && s.PositionAt(now) > 3.0)
        {
            // More than 3 s into a track, Previous rewinds it; otherwise it goes to the preceding
            // playlist entry.
            s.AnchorPos = 0; s.AnchorTime = now;
            Commit(s, "restart");
            return;
        }
        // Next is cleared so Commit computes it from the new current track.
        s.Current = NextAfter(s.CurrentHex, dir);
        s.Next = null;
        s.AnchorPos = 0; s.AnchorTime = now;
        Commit(s, dir > 0 ? "next" : "previous");
    }

    /// <summary>Plays the given song of my playlist from its start.</summary>
    internal void PlayTrack(TrackMeta track)
    {
        // Always starts playback from 0, whatever the previous playing state.
        var s = Mine.State.Clone();
        s.Current = track; s.Next = null; s.Playing = true;
        s.AnchorPos = 0; s.AnchorTime = Now;
        Commit(s, "picked");
    }

    /// <summary>
    /// Runs only for my own radio, since each player alone advances their own radio.
    /// </summary>
    private void OwnerTick()
    {
        // Track ended -> advance. "Ended" = past the file's duration (or an absurd
        // position), or the local file can no longer be found and isn't loaded.
        var st = Mine.State;
        if (!st.Playing || st.Current == null) return;
        string h = st.CurrentHex;
        float dur = Mine.Duration;
        float pos = st.PositionAt(Now);
        // Positions beyond 4 hours (14400 s) count as ended even when no duration is known.
        bool past = (dur > 0 && pos >= dur) || pos > 4 * 3600;
        // The track can't be produced when my library lacks it, nothing is loading and no loaded
        // clip matches it.
        bool cantProduce = !Library.Has(h) && !Mine.IsLoading && Mine.ClipHex != h;
        if (!past && !cantProduce) return;
        // With an empty playlist the radio stops at position 0 instead of advancing.
        if (MyTracks.Count == 0)
        {
            var s = st.Clone(); s.Playing = false; s.AnchorPos = 0; s.AnchorTime = Now;
            Commit(s, "end of track (no songs left)");
        }
        else
        {
            // Playing stays true, so playback continues with the following playlist entry.
            var s = st.Clone(); s.Current = NextAfter(h, +1); s.Next = null; s.AnchorPos = 0; s.AnchorTime = Now;
            Commit(s, cantProduce ? "track file removed" : "auto-advance");
        }
    }

    /// <summary>Advertise the tracks I can send ('pr.have') whenever my library changes.</summary>
    private void PublishHavesIfNeeded()
    {
        if (!IsOnline) return;
        // Publishes only online, outside scans, when the library version changed and at least 3 s
        // after the previous publish.
        if (Library.Scanning || Library.Version == _publishedHaveVersion || Time.unscaledTime < _nextHavePublish) return;
        _publishedHaveVersion = Library.Version;
        _nextHavePublish = Time.unscaledTime + 3f;
        // Entry i's first 8 bytes go to offset i*8, the layout ApplyPlayerProps splits on the
        // receiving side.
        var list = Library.AllHashes(MaxHaveEntries);
        var h = new byte[list.Count * HavePrefixBytes];
        for (int i = 0; i < list.Count; i++)
            Buffer.BlockCopy(list[i], 0, h, i * HavePrefixBytes, HavePrefixBytes);
        // Sends only 'pr.have'; the radio and version properties stay as they were.
        PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { PropHave, h } });
        Plugin.Verbose($"Published {list.Count} sendable track id(s).");
    }

    // ------------------------------------------------------------------ fetch decisions
    /// <summary>Compatible peers that can send a track: the owner hint first, then the others by actor number.</summary>
    public List<int> HoldersOf(string hex, int ownerHint)
    {
        var result = new List<int>();
        if (!IsOnline || hex == null) return result;
        // The first 16 hex characters equal the 8-byte advertised prefix. A peer also counts as a
        // holder when its radio's current or next track has the full hash, even if its advertised
        // list doesn't include it.
        string prefix = hex[..16];
        bool Has(int a) => (_haves.TryGetValue(a, out var s) && s.Contains(prefix))
                           || (_others.TryGetValue(a, out var r2) && (r2.State.CurrentHex == hex || r2.State.Next?.Hex == hex));
        // The hint is listed first only when it is a compatible peer that holds the track.
        if (ownerHint != 0 && IsCompatiblePeer(ownerHint) && Has(ownerHint)) result.Add(ownerHint);
        // Sorted by actor number for a fixed order; the hint is skipped here so it is never listed
        // twice.
        foreach (var p in PhotonNetwork.CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber))
        {
            int a = p.ActorNumber;
            if (a == ownerHint || p.IsLocal || !IsCompatible(p)) continue;
            if (Has(a)) result.Add(a);
        }
        return result;
    }

    /// <summary>
    /// Includes my own radio as well as remote ones.
    /// </summary>
    public HashSet<string> HashesInUse()
    {
        var s = new HashSet<string>();
        foreach (var r in AllRadios)
        {
            if (r.State.CurrentHex != null) s.Add(r.State.CurrentHex);
            if (r.State.Next != null) s.Add(r.State.Next.Hex);
        }
        return s;
    }

    /// <summary>Download what other radios play (current tracks before next ones; playing,
    /// then closest radios first); cancel downloads nobody needs anymore.</summary>
    private void EnsureDownloads()
    {
        // Runs online only, at most every 0.5 s unless a handler zeroes the timer.
        if (!IsOnline || Time.unscaledTime < _nextDownloadCheck) return;
        _nextDownloadCheck = Time.unscaledTime + 0.5f;
        var listener = ListenerPosition();
        // Playing radios come first, then nearer ones. Without a listener every distance is 0 and
        // LINQ's stable sort keeps dictionary order within each group.
        var others = _others.Values.OrderBy(r => r.State.Playing ? 0 : 1)
            .ThenBy(r => listener.HasValue && r.Emitter != null ? Vector3.Distance(listener.Value, r.Emitter.transform.position) : 0f)
            .ToList();
        // Needed set: everything any radio is about to play.
        var needed = new HashSet<string>();
        foreach (var r in others)
        {
            if (r.State.CurrentHex != null) needed.Add(r.State.CurrentHex);
            if (r.State.Next != null) needed.Add(r.State.Next.Hex);
        }
        // Downloads of tracks no radio needs are cancelled before the streaming switch is checked,
        // so disabling streaming still cancels them. The loop runs over a copy taken with ToList.
        foreach (var h in Transfer.DownloadingHexes.ToList())
            if (!needed.Contains(h)) Transfer.Cancel(h);

        if (!Plugin.EnableStreaming.Value) return;

        // Current tracks take priority. If any current track still needs a download, including one
        // that couldn't start, prefetching of next tracks waits for a later pass.
        bool any = false;
        foreach (var r in others)
        {
            var cur = r.State.Current;
            if (cur == null || Library.Has(cur.Hex)) continue;
            if (Transfer.IsDownloading(cur.Hex)) continue;
            any = true;
            // Returns as soon as the transfer layer can't start another download; the remaining
            // radios wait for a later pass.
            if (!Transfer.CanStartDownload) return;
            // The third argument is false for a current track and true for a next-track prefetch.
            Transfer.Request(cur, r.Actor, false);
        }
        if (any) return;
        foreach (var r in others)
        {
            var nx = r.State.Next;
            if (nx == null || Library.Has(nx.Hex) || Transfer.IsDownloading(nx.Hex)) continue;
            if (!Transfer.CanStartDownload) return;
            Transfer.Request(nx, r.Actor, true);
        }
    }

    /// <summary>
    /// The toast names only the first remote radio currently playing this track.
    /// </summary>
    public void OnDownloadComplete(string hex, string title)
    {
        foreach (var r in _others.Values)
            if (r.State.CurrentHex == hex)
            {
                ShowToast($"Got '{Util.Trunc(title, 36)}' ({PlayerName(r.Actor)}'s radio)", 3f);
                break;
            }
        _nextHavePublish = 0; // new file in my library -> advertise promptly
    }

    // ------------------------------------------------------------------ listener / loudness
    /// <summary>Position of the active AudioListener (looked up at most every 2 s), or null.</summary>
    public Vector3? ListenerPosition()
    {
        // While the cached listener is missing or disabled, a new search happens at most every 2
        // s; between searches null is returned.
        if (_listener == null || !_listener.isActiveAndEnabled)
        {
            if (Time.unscaledTime >= _nextListenerLookup)
            {
                _nextListenerLookup = Time.unscaledTime + 2f;
                // Takes the first active and enabled AudioListener found, in no particular order.
                _listener = UnityEngine.Object.FindObjectsByType<AudioListener>(FindObjectsSortMode.None)
                    .FirstOrDefault(l => l.isActiveAndEnabled);
            }
            if (_listener == null) return null;
        }
        return _listener.transform.position;
    }

    /// <summary>How strongly game sound should be ducked [0,1], and which radio causes it.</summary>
    public float DuckTarget(out string why)
    {
        // Returns the largest loudness over all sounding radios, together with a label for the
        // radio causing it.
        why = null;
        float best = 0f;
        var listener = ListenerPosition();
        foreach (var r in AllRadios)
        {
            // Skips radios without an emitter and those that aren't sounding.
            if (r?.Emitter == null || !r.Sounding(3f)) continue;
            bool isMine = r.IsLocal;
            // Muted other radios get volume 0 and so never cause ducking.
            float vol = isMine ? Plugin.MyRadioVolume.Value : (OthersMuted ? 0f : Plugin.OtherRadiosVolume.Value);
            if (vol <= 0.01f) continue;
            // With no listener, my radio counts as full loudness and remote radios as silent.
            float loud = listener.HasValue ? r.Emitter.LoudnessAt(listener.Value) : (isMine ? 1f : 0f);
            if (!isMine)
            {
                if (!r.HasPosition) continue;
                // In range-only mode, loudness is made all-or-nothing: 0.6 becomes 1 and 0.3
                // becomes 0. Otherwise values under 0.05 are zeroed.
                if (Plugin.DuckOnlyWhenInRange.Value) loud = loud >= 0.45f ? 1f : 0f;
                else if (loud < 0.05f) loud = 0f; // out of earshot: nothing to drown out
            }
            // Strict greater-than keeps the first radio on ties, which is my radio because
            // AllRadios yields it first.
            if (loud > best) { best = loud; why = isMine ? "your radio" : PlayerName(r.Actor) + "'s radio"; }
        }
        return best;
    }

    /// <summary>Nearest remote radios that are on, as (radio, meters).</summary>
    public List<(Radio r, float dist)> NearbyRadios(int max)
    {
        var listener = ListenerPosition();
        // The distance cap is never less than 5 m, whatever the configured maximum.
        float cap = Mathf.Max(5f, Plugin.MaxDistance.Value);
        // Without a listener every distance is -1, which passes the cap, so the first max radios
        // are returned in their existing order.
        var list = _others.Values.Where(r => r.On && r.HasPosition)
            .Select(r => (r, dist: listener.HasValue ? Vector3.Distance(listener.Value, r.Emitter.transform.position) : -1f))
            .Where(x => x.dist <= cap)
            .OrderBy(x => x.dist)
            .Take(max)
            .ToList();
        return list;
    }

    // ------------------------------------------------------------------ mapping: character <-> radio
    /// <summary>Photon owner actor number of a character (PhotonView owns it).</summary>
    public int OwnerActor(Character c)
    {
        // 0 means no owner is known; FindCharacter and RadioOf treat 0 as no match.
        if (c == null) return 0;
        var view = c.photonView;
        if (view != null && view.Owner != null) return view.Owner.ActorNumber;
        if (c.IsLocal) return LocalActor;
        return 0;
    }

    public Character FindCharacter(int actor, bool local)
    {
        // For local the actor number is ignored and the local character is returned.
        if (local) return Character.localCharacter;
        if (actor == 0) return null;
        foreach (var c in Character.AllCharacters)
        {
            // Bots, inactive objects and the local character are skipped, so only remote players
            // can match.
            if (c == null || c.isBot || !c.gameObject.activeInHierarchy || c.IsLocal) continue;
            if (OwnerActor(c) == actor) return c;
        }
        return null;
    }

    /// <summary>
    /// A character without data, a dead one, or a ghost counts as not alive.
    /// </summary>
    public static bool CharacterAlive(Character c) => c != null && c.data != null && !c.data.dead && !c.IsGhost;

    /// <summary>
    /// Compares squared distance, and 40000 = 200², so no square root is needed.
    /// </summary>
    public static bool InDeathVoid(Vector3 p) => (p - Character.DeathPos()).sqrMagnitude < 40000f; // < 200m of the game's death pos

    // Torso position via the game's ragdoll partDict; falls back to pos + up.
    public static Vector3 TorsoPos(Character c)
    {
        // Any exception while reading the ragdoll is swallowed, and the fallback puts the point 1
        // unit above the character root.
        try
        {
            var dict = c.refs?.ragdoll != null ? c.refs.ragdoll.partDict : null;
            if (dict != null && dict.TryGetValue(BodypartType.Torso, out var bp) && bp != null) return bp.transform.position;
        }
        catch { }
        return c.transform.position + Vector3.up;
    }

    /// <summary>
    /// Bots have no radio; the local character maps to Mine, any other character to its owner's
    /// entry.
    /// </summary>
    private Radio RadioOf(Character c)
    {
        if (c == null || c.isBot) return null;
        if (c.IsLocal) return Mine;
        return _others.TryGetValue(OwnerActor(c), out var r) ? r : null;
    }

    /// <summary>
    /// True only for a non-null radio whose On is set.
    /// </summary>
    public bool IsRadioCharacter(Character c) => RadioOf(c) is { On: true };

    /// <summary>
    /// Actor 0 is the local radio's actor, so both branches return "you"; the -1 check keeps a
    /// missing local player from matching. Unknown actor 7 gives "actor 7".
    /// </summary>
    public string PlayerName(int actor)
    {
        if (actor == LocalActor && actor != -1) return "you";
        if (actor == 0) return "you";
        var p = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
        return p != null && !string.IsNullOrEmpty(p.NickName) ? p.NickName : $"actor {actor}";
    }

    // ------------------------------------------------------------------ hooks called by patches
    public void OnCharacterAwake(Character c)
    {
        // Bots are ignored; this hook only logs and triggers the one-time in-game bindings dump.
        if (c == null || c.isBot) return;
        Plugin.Verbose($"Character spawned: {c.name} (actor {OwnerActor(c)}, local={c.IsLocal})");
        // Happens once, on the first spawn of the local character.
        if (!_bindingsDumpedInGame && c == Character.localCharacter)
        {
            _bindingsDumpedInGame = true;
            Diagnostics.DumpInputBindings(Hotkeys, "local character spawned");
        }
    }

    /// <summary>A radio's owner just died: remember where, so the radio keeps
    /// playing there until the owner is revived. Positions inside the death void
    /// are ignored.</summary>
    public void OnCharacterDying(Character c)
    {
        // Characters without a radio are ignored.
        var r = RadioOf(c);
        if (r == null) return;
        var pos = TorsoPos(c);
        // Positions within 200 m of the game's death position are not stored, so DeathPos keeps
        // its previous value.
        if (InDeathVoid(pos)) return;
        r.DeathPos = pos;
        if (r.On) Plugin.Log.LogInfo($"{(r.IsLocal ? "You" : PlayerName(r.Actor))} died; {(r.IsLocal ? "your" : "their")} radio keeps playing at {pos} until revived.");
    }

    /// <summary>
    /// Each radio is told about the scene load; the network state is left as it is.
    /// </summary>
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        Plugin.Log.LogInfo($"Scene loaded: {scene.name} ({mode}).");
        foreach (var r in AllRadios) r.OnSceneChanged();
    }

    /// <summary>On-screen toast shown for a few seconds.</summary>
    public void ShowToast(string msg, float seconds = 3f) { Toast = msg; ToastUntil = Time.unscaledTime + seconds; }

    /// <summary>Hotkeys, only while the game window has focus. Radio keys are ignored
    /// while a game window blocks input or the wheel is open; the folder key always works.</summary>
    private void HandleHotkeys()
    {
        // Nothing is read while the window lacks focus.
        if (!Application.isFocused) return;
        // Checked before the UI block, so the folder key works even while a window or the wheel
        // takes input.
        if (KeyOpenFolder.Pressed()) RadioActions.OpenMusicFolder();
        var ui = GUIManager.instance;
        if (ui != null && (ui.windowBlockingInput || ui.wheelActive)) return;
        if (KeyPlayPause.Pressed()) PlayPause();
        if (KeySkip.Pressed()) Step(+1);
        if (KeyPrevious.Pressed()) Step(-1);
        if (KeyMuteOthers.Pressed()) ToggleOthersMuted();
        // Volume keys step by the configured amount in either direction.
        if (KeyVolDown.Pressed()) ChangeVolume(-Plugin.VolumeStep.Value);
        if (KeyVolUp.Pressed()) ChangeVolume(Plugin.VolumeStep.Value);
    }

    /// <summary>
    /// Flips a local flag only; nothing is published.
    /// </summary>
    internal void ToggleOthersMuted()
    {
        OthersMuted = !OthersMuted;
        Plugin.Log.LogInfo($"Other players' radios {(OthersMuted ? "muted" : "unmuted")} (local only).");
        ShowToast(OthersMuted ? "Other radios muted (only for you)" : "Other radios unmuted", 3f);
    }

    private void ChangeVolume(float delta)
    {
        // Rounds to two decimals and then clamps to [0, 1]. 0.95 + 0.1 becomes 1.05 and clamps to
        // 1.0; 0.33 + 0.05 gives 0.38.
        Plugin.MyRadioVolume.Value = Mathf.Clamp01(Mathf.Round((Plugin.MyRadioVolume.Value + delta) * 100f) / 100f);
        ShowToast($"Your radio volume {Mathf.RoundToInt(Plugin.MyRadioVolume.Value * 100f)}% (as you hear it)", 3f);
    }

    // ------------------------------------------------------------------ IOnEventCallback
    public void OnEvent(EventData ev)
    {
        // Drops other event codes, non-byte payloads and senders that aren't compatible peers
        // before anything is parsed.
        if (ev.Code != EvTransfer) return;
        if (ev.CustomData is not byte[] data) return;
        if (!IsCompatiblePeer(ev.Sender)) return;
        // A malformed payload is logged as a warning and never reaches Update.
        try { Transfer.OnEvent(ev.Sender, data); }
        catch (Exception e) { Plugin.Log.LogWarning($"Bad radio event {ev.Code} from actor {ev.Sender}: {e.Message}"); }
    }

    // ------------------------------------------------------------------ Photon callbacks
    public override void OnJoinedRoom() => CheckContext();

    /// <summary>
    /// Leaving re-runs the context check, which drops all remote radios and transfers.
    /// </summary>
    public override void OnLeftRoom() => CheckContext();

    /// <summary>
    /// A newcomer's current properties are read immediately; later changes arrive through
    /// OnPlayerPropertiesUpdate.
    /// </summary>
    public override void OnPlayerEnteredRoom(Player newPlayer)
    {
        Plugin.Log.LogInfo($"Player joined: {newPlayer.NickName} (actor {newPlayer.ActorNumber}, has Player Radio: {HasMod(newPlayer)}).");
        ApplyPlayerProps(newPlayer, newPlayer.CustomProperties, initial: true);
    }

    /// <summary>
    /// Ignores my own updates and anything outside an online room.
    /// </summary>
    public override void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
    {
        if (targetPlayer == null || targetPlayer.IsLocal || !IsOnline) return;
        ApplyPlayerProps(targetPlayer, changedProps, initial: false);
    }

    /// <summary>
    /// Removes the radio, the advertised track set and the leaver's transfers, then forces a
    /// download re-check so needed tracks can come from other holders.
    /// </summary>
    public override void OnPlayerLeftRoom(Player otherPlayer)
    {
        int actor = otherPlayer.ActorNumber;
        Plugin.Log.LogInfo($"Player left: {otherPlayer.NickName} (actor {actor}).");
        RemoveRadio(actor, "left", otherPlayer.NickName);
        _haves.Remove(actor);
        Transfer.OnPlayerLeft(actor);
        _nextDownloadCheck = 0;
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PlayerRadio;

/// <summary>
/// One radio: a 3D emitter object, an AudioSource, and the shared playing-state for one actor.
/// Every player keeps one of these locally for every actor, including themselves; the local copy is
/// what plays (and what they control).
/// </summary>
public sealed class Radio
{
    public readonly int Actor;
    public readonly bool IsLocal;
    public readonly RadioEmitter Emitter;

    /// <summary>This actor's radio stayed behind where this actor died.</summary>
    public Vector3? DeathPos;

    /// <summary>Where this player's radio was last heard, so it can fall when their body is gone too.</summary>
    public Vector3? LastKnownPos;

    /// <summary>The radio has a place in the world, on the player's body or where it fell.</summary>
    public bool HasPosition { get; private set; }

    public RadioState State = new();

    AudioClip _clip;
    string _clipHex;
    string _loadingHex;
    readonly Dictionary<string, float> _loadFailedAt = new();
    float _nextDriftCheck;
    float _lastAudibleAt = -100f;

    public Radio(int actor, bool isLocal)
    {
        Actor = actor;
        IsLocal = isLocal;
        var go = new GameObject(isLocal ? "PlayerRadio.MyRadio" : "PlayerRadio.Radio." + actor);
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        Emitter = go.AddComponent<RadioEmitter>();
    }

    public AudioSource Source => Emitter.Source;
    public string ClipHex => _clipHex;
    public bool IsLoading => _loadingHex != null;
    public bool On => State.Playing && State.Current != null;

    /// <summary>On, and heard within the last <paramref name="holdSeconds"/>.</summary>
    public bool Sounding(float holdSeconds = 3f)
    {
        // A playing source at near-zero volume does not count as heard, so a muted or out-of-range
        // radio drops out of Sounding after the hold time.
        if (Source != null && Source.isPlaying && Source.volume > 0.001f)
            _lastAudibleAt = Time.unscaledTime;
        // _lastAudibleAt starts at -100, so a radio that has never been heard is not Sounding.
        return On && Time.unscaledTime - _lastAudibleAt < holdSeconds;
    }

    /// <summary>Song length, from the decoded clip when one is in memory, else from the indexed header.</summary>
    public float Duration
    {
        get
        {
            var meta = State.Current;
            if (meta == null) return 0f;
            // The decoded clip length wins only when that clip belongs to the current track; a
            // stale clip from the previous song is ignored.
            if (_clip != null && _clipHex == meta.Hex) return _clip.length;
            return meta.Duration;
        }
    }

    public void Dispose()
    {
        // Unity calls can throw once objects are already destroyed; the fields are still cleared
        // afterwards so LoadClip sees a dropped radio.
        try
        {
            if (Source != null)
            {
                Source.Stop();
                Source.clip = null;
            }
            if (_clip != null) UnityEngine.Object.Destroy(_clip);
            if (Emitter != null) UnityEngine.Object.Destroy(Emitter.gameObject);
        }
        catch { }
        _clip = null;
        _clipHex = null;
    }

    /// <summary>
    /// Why this radio is silent, for the HUD. Null when it is playing (or ready to). This is the
    /// visible proof that a peer's file is being negotiated and downloaded, instead of sync just failing.
    /// </summary>
    public string Blocker(RadioSession s)
    {
        string hex = State.CurrentHex;
        if (hex == null) return null;
        // The clip for this track is already in memory, so nothing blocks playback.
        if (_clipHex == hex) return null;
        if (_loadingHex == hex) return "Loading...";
        // The file is local but not in memory: a recorded load failure means decoding failed,
        // otherwise a load is pending.
        if (s.Library.Has(hex))
            return _loadFailedAt.ContainsKey(hex) ? "Can't decode this file" : "Loading...";

        string transfer = s.Transfer.StatusFor(hex);
        if (transfer != null) return transfer;
        if (!Plugin.EnableStreaming.Value) return "Missing track (streaming disabled)";
        if (s.Transfer.RecentlyFailed(hex)) return "Download failed, retrying soon";
        return "Waiting to download...";
    }

    /// <summary>Keep playback located where the shared state says it is.</summary>
    public void UpdatePlayback(RadioSession s)
    {
        var src = Source;
        var state = State;
        string hex = state.CurrentHex;
        float now = Time.unscaledTime;

        if (hex == null)
        {
            if (src.isPlaying) src.Stop();
            return;
        }

        if (_clipHex != hex)
        {
            // New track: never let the old one keep going.
            if (src.isPlaying) src.Stop();
            // Only one load runs per radio; a new track waits until the current load finishes,
            // then is picked up on a later update.
            if (_loadingHex != null) return;

            // A failed decode is retried at most every 30 seconds instead of reloading the file on
            // every update.
            if (_loadFailedAt.TryGetValue(hex, out float failedAt) && now - failedAt < 30f) return;

            if (s.Library.TryGetLocalPath(hex, out var path))
                s.StartCoroutine(LoadClip(s, hex, path));
            return;
        }

        // The clip is in memory for the right track: make sure it is playing on that track.
        float pos = state.PositionAt(RadioSession.Now);
        float length = _clip.length;

        if (state.Playing)
        {
            // The 0.05 s margin stops playback right at the end instead of leaving the source to
            // run off the clip.
            if (pos >= length - 0.05f)
            {
                // Past the end: the advance ticker has (or will) move everyone on.
                if (src.isPlaying) src.Stop();
                return;
            }
            if (!src.isPlaying)
            {
                // Too close to the end to be worth starting.
                if (pos > length - 0.5f) return;
                if (src.clip != _clip) src.clip = _clip;
                // Clamped to just under the clip length, because seeking exactly to the end is out
                // of range for an AudioSource.
                src.time = Mathf.Clamp(pos, 0f, length - 0.01f);
                src.Play();
                _nextDriftCheck = now + 1f;
                Plugin.Verbose($"[{s.PlayerName(Actor)}] play '{_clip.name}' from {pos:0.00}s");
            }
            else if (now >= _nextDriftCheck)
            {
                _nextDriftCheck = now + 1f;
                // Checked once per second; only drift beyond 0.25 s is corrected, so small jitter
                // does not cause audible seeks.
                float drift = src.time - pos;
                if (Mathf.Abs(drift) > 0.25f)
                {
                    src.time = Mathf.Clamp(pos, 0f, length - 0.01f);
                    Plugin.Verbose($"[{s.PlayerName(Actor)}] drift {drift:+0.00;-0.00}s corrected");
                }
            }
        }
        else if (src.isPlaying)
        {
            src.Pause();
        }
    }

    IEnumerator LoadClip(RadioSession s, string hex, string path)
    {
        // Marks the load in progress so IsLoading and Blocker report it and UpdatePlayback starts
        // no second load.
        _loadingHex = hex;
        AudioClip clip = null;
        string err = null;
        yield return AudioLoader.Load(path, (c, e) => { clip = c; err = e; });
        _loadingHex = null;

        // Dispose destroys the emitter object; a Unity object compares equal to null after it is
        // destroyed.
        if (Emitter == null) // this radio was dropped while we were loading
        {
            if (clip != null) UnityEngine.Object.Destroy(clip);
            yield break;
        }

        if (clip == null)
        {
            _loadFailedAt[hex] = Time.unscaledTime;
            Plugin.Log.LogError($"Could not load '{System.IO.Path.GetFileName(path)}': {err}");
            if (IsLocal) s.ShowToast("Radio: can't decode this track", 3f);
            yield break;
        }

        var src = Source;
        // The old clip is detached from the source before it is destroyed so the source never
        // holds a destroyed clip.
        if (_clip != null)
        {
            src.Stop();
            src.clip = null;
            UnityEngine.Object.Destroy(_clip);
        }
        _clip = clip;
        _clipHex = hex;
        src.clip = clip;

        // Keep the real length so timeline queries do not need the file again.
        s.Library.SetDuration(hex, clip.length);
        Plugin.Log.LogInfo(
            $"[{s.PlayerName(Actor)}'s radio] loaded '{System.IO.Path.GetFileName(path)}' " +
            $"({Util.Time(clip.length)}, {clip.channels}ch {clip.frequency}Hz).");
    }

    /// <summary>Move and set up the emitter for the current situation.</summary>
    public void Place(RadioSession s)
    {
        Vector3? pos = null;
        string placement;

        var ch = s.FindCharacter(Actor, IsLocal);
        // A body parked in the death void is treated as down, so the radio stays where the player
        // was last seen.
        if (ch != null && RadioSession.CharacterAlive(ch) && !RadioSession.InDeathVoid(RadioSession.TorsoPos(ch)))
        {
            pos = RadioSession.TorsoPos(ch);
            LastKnownPos = pos;
            if (DeathPos != null)
            {
                Plugin.Log.LogInfo(s.PlayerName(Actor) + " is back up: radio reattached.");
                DeathPos = null;
            }
            placement = IsLocal ? "on you" : "on " + s.PlayerName(Actor);
        }
        else if (DeathPos != null || (ch != null && LastKnownPos != null))
        {
            // Down: the radio stays where they were last seen.
            DeathPos ??= LastKnownPos;
            pos = DeathPos;
            placement = (IsLocal ? "where you fell" : "where " + s.PlayerName(Actor) + " fell");
        }
        else
        {
            placement = IsLocal ? "no body yet (plays for you only)" : "not nearby";
        }

        HasPosition = pos != null;

        // Other radios are silent without a world position or while muted; your own radio always
        // uses your volume.
        float v = IsLocal
            ? Plugin.MyRadioVolume.Value
            : (pos != null && !s.OthersMuted ? Plugin.OtherRadiosVolume.Value : 0f);

        Emitter.Place(pos, placement, v);
    }

    public void OnSceneChanged()
    {
        DeathPos = null;
        LastKnownPos = null;
        Emitter.ForceMixerReassign();
    }
}

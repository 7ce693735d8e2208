using UnityEngine;
using UnityEngine.Audio;
using Zorro.Core;

namespace PlayerRadio;

/// <summary>
/// The 3D source for one radio: an AudioSource on its own object, routed into the game's
/// AudioMixerGroup, and with its own near/far curve so the radio's falloff is set by the
/// mod's distance settings.
/// </summary>
public sealed class RadioEmitter : MonoBehaviour
{
    public AudioSource Source { get; private set; }
    public string Placement { get; private set; } = "";

    float _appliedMin = -1f, _appliedMax = -1f;
    float _mixerRetryAt, _blend = 1f; // 1 = fully spatial
    bool _mixerAssigned;
    AnimationCurve _curve;

    public bool Spatial => _blend > 0.5f;

    void Awake()
    {
        Source = gameObject.AddComponent<AudioSource>();
        Source.playOnAwake = false;
        Source.loop = false;
        Source.spatialBlend = 1f;
        // Doppler is off so moving players do not bend the pitch of the music.
        Source.dopplerLevel = 0f;
        Source.spread = 60f;
        Source.priority = 40;
        Source.rolloffMode = AudioRolloffMode.Custom; // curve set below
        ApplyDistances();
    }

    void ApplyDistances()
    {
        // Max is at least 5 m and min stays between 0.5 m and 90% of max, so the curve always has
        // room to fall off.
        float max = Mathf.Max(5f, Plugin.MaxDistance.Value);
        float min = Mathf.Clamp(Plugin.MinDistance.Value, 0.5f, max * 0.9f);
        // The curve is rebuilt only when the settings change, because Place calls this every
        // update.
        if (Mathf.Approximately(min, _appliedMin) && Mathf.Approximately(max, _appliedMax)) return;

        _appliedMin = min;
        _appliedMax = max;
        Source.minDistance = min;
        Source.maxDistance = max;

        // n places the hold point on the 0-1 curve axis; min 5 and max 50 give n = 0.1, with 0.45
        // at 0.415 and 0.15 at 0.73.
        float n = min / max; // normalised
        var curve = new AnimationCurve(
            new Keyframe(0f, 1f),          // at the source: full
            new Keyframe(n, 1f),           // hold until near
            new Keyframe(n + (1f - n) * 0.35f, 0.45f),
            new Keyframe(n + (1f - n) * 0.70f, 0.15f),
            new Keyframe(1f, 0f));
        Source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, curve);
        _curve = curve;
    }

    void TryAssignMixer()
    {
        if (_mixerAssigned || Time.unscaledTime < _mixerRetryAt) return;
        // Resolve is tried at most every 3 seconds until it returns a group; after that no retry
        // runs.
        _mixerRetryAt = Time.unscaledTime + 3f;

        var group = MixerRouting.Resolve();
        if (group != null)
        {
            Source.outputAudioMixerGroup = group;
            _mixerAssigned = true;
        }
    }

    /// <summary>
    /// After a scene change the game's mixer groups may be new, so the next Place resolves the
    /// group again.
    /// </summary>
    public void ForceMixerReassign()
    {
        _mixerAssigned = false;
        _mixerRetryAt = 0f;
    }

    /// <summary>How loud the 3D curve says this listener would hear the radio. 1 = at the source.</summary>
    public float LoudnessAt(Vector3 listener)
    {
        // A 2D radio is heard equally everywhere, so it reports full loudness.
        if (!Spatial || _curve == null) return 1f;
        float max = Mathf.Max(0.01f, Source.maxDistance);
        float d = Vector3.Distance(listener, transform.position);
        if (d >= max) return 0f;
        return Mathf.Clamp01(_curve.Evaluate(d / max));
    }

    /// <summary>Move, retune and switch into the right spatial mode.</summary>
    public void Place(Vector3? pos, string placement, float volume)
    {
        ApplyDistances();
        TryAssignMixer();
        Placement = placement;
        if (pos != null) transform.position = pos.Value;

        bool inCinematic = false;
        if (Plugin.DuckDuringCinematics.Value)
        {
            var peak = Singleton<PeakHandler>.Instance;
            inCinematic = peak != null && peak.isPlayingCinematic;
        }

        // World radio: go spatial so distance applies. No world position: stay 2D.
        // Easing both ways.
        float target = pos != null ? 1f : 0f;
        // The blend moves at 2 per second, so a full switch between 2D and 3D takes about half a
        // second.
        _blend = Mathf.MoveTowards(_blend, target, Time.unscaledDeltaTime * 2f);
        Source.spatialBlend = _blend;

        // A radio without a world position plays a little quieter.
        float bodyFactor = pos != null ? 1f : 0.6f;
        // In a cinematic the radio drops to 20% of its volume; a radio with no position plays at
        // 60%, so 0.5 becomes 0.3.
        Source.volume = Mathf.Clamp01(volume) * bodyFactor * (inCinematic ? 0.2f : 1f);
    }
}

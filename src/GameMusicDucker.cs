using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

namespace PlayerRadio
{
    /// <summary>
    /// Sidechain duck for game music when the radio station is audible.
    ///
    /// The game's audio never waits for radio audio to be available — radio
    /// wants to join an ambience that is already running — so this feeds every
    /// game *music* source through a MusicDuckFilter that applies one shared gain
    /// from audio thread: FadeOutSeconds out, FadeInSeconds back.
    /// </summary>
    public sealed class GameMusicDucker : MonoBehaviour
    {
        public static GameMusicDucker Instance { get; private set; }

        // Fade timing: down fairly quickly when the radio becomes audible,
        // back up more gently when it goes quiet.
        private const float FadeOutSeconds = 1.5f;
        private const float FadeInSeconds = 2f;
        /// <summary>
        /// The small threshold treats leftover float residue from the fade as not ducking.
        /// </summary>
        public bool IsDucking { get { return _progress > 0.001f; } }
        public int FilterCount { get { return _filters.Count; } }
        private void Awake()
        {
            Instance = this;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnSceneLoaded(Scene s, LoadSceneMode m)
        {
            _nextScan = 0f;
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            // Filters are destroyed on unload so no music source stays turned down after the
            // plugin goes away.
            RestoreAll("plugin unload");
            if (Instance == this) Instance = null;
        }

        private void OnApplicationQuit()
        {
            RestoreAll(null);
        }

        public void RestoreAll(string why)
        {
            // The gain is reset before the filters are destroyed, so a filter that runs once more
            // on the audio thread sees unity gain.
            SharedGain = 1f;
            _progress = 0f;
            var removed = 0;
            foreach (var f in _filters)
            {
                if (f != null) { Destroy(f); removed++; }
            }
            _filters.Clear();
            _cands.Clear();
            // A null reason suppresses the log, which is how the quit path stays silent.
            if (why != null && removed > 0)
                Plugin.Log.LogInfo(string.Format("Game music restored ({0}); removed {1} duck filter(s).", why, removed));
        }

        private void Update()
        {
            // Any exception forces the gain back to 1 so a failure leaves the music audible rather
            // than stuck ducked; the next frame tries again.
            try { Tick(); }
            catch (Exception e)
            {
                Plugin.Log.LogError(string.Format("Game music ducker error: {0}", e));
                SharedGain = 1f;
            }
        }

        private void Tick()
        {
            // Clamping the frame delta to 0.1 s keeps a long hitch or a load from jumping the
            // fade; with FadeOutSeconds 1.5 one frame moves progress by at most about 0.067.
            var real = Mathf.Min(Time.unscaledDeltaTime, 0.1f);

            string why = null;
            float target = Plugin.DuckGameMusic.Value ? RadioDuckTarget(out why) : 0f;
            bool wanted = target > 0.001f;
            if (wanted && !_wasWanted)
            {
                // Forcing an immediate scan on the rising edge means music is found as soon as
                // ducking starts instead of up to RescanInterval later.
                _nextScan = 0f;
                Plugin.Verbose(string.Format("Game music: ducking ({0}, depth {1:0.00}).", why, target));
            }
            else if (!wanted && _wasWanted)
            {
                Plugin.Verbose("Game music: restoring (no radio audible).");
            }
            _wasWanted = wanted;

            // Progress moves toward the target at a different rate each way: from 0 to 1 takes 1.5
            // s going down and 2 s coming back.
            if (_progress < target)
                _progress = Mathf.Min(target, _progress + real / FadeOutSeconds);
            else if (_progress > target)
                _progress = Mathf.Max(target, _progress - real / FadeInSeconds);

            // Duck by the configured depth, eased through a smoothstep so the
            // fade has no knee at either end.
            float depth = Mathf.Clamp01(Plugin.GameMusicDuckVolume.Value);
            // Smoothstep 3p² − 2p³ has zero slope at 0 and 1; for example p = 0.5 gives 0.5, and p
            // = 0.25 gives about 0.156.
            float eased = _progress * _progress * (3f - 2f * _progress);
            // With depth 0.3 and eased 0.5 the shared gain is 0.65; at full progress it reaches
            // the configured depth, not silence, unless depth is 0.
            SharedGain = Mathf.Lerp(1f, depth, eased);

            // Discovery: resolve music sources and attach filters, on a slow scan.
            if (wanted || _progress > 0f)
            {
                if (Time.unscaledTime >= _nextScan)
                {
                    _nextScan = Time.unscaledTime + RescanInterval;
                    Scan();
                }
            }

            // Evaluate: does each candidate clip qualify as game music? This
            // needs the CLIP, which is only known once a source has played —
            // so it runs on its own timer, independent of the scan (a fresh
            // still-empty source must be looked at again until it plays).
            if (wanted || _progress > 0f)
            {
                if (Time.unscaledTime >= _nextEval)
                {
                    _nextEval = Time.unscaledTime + EvalInterval;
                    Evaluate();
                }
            }
        }

        /// <summary>
        /// Target duck depth 0..1 from the radio, with a short grace period so a
        /// momentary gap between programme items does not bob the music.
        /// </summary>
        private float RadioDuckTarget(out string why)
        {
            why = null;
            var session = RadioSession.Instance;
            if (session == null) return 0f;
            var d = session.DuckTarget(out why);
            if (d > 0.001f)
            {
                _lastAudible = Time.unscaledTime;
                _lastTarget = d;
                _lastWhy = why;
                return d;
            }
            // A zero target inside the grace window repeats the last depth and reason, so a 2 s
            // gap between items stays fully ducked while a 4 s gap starts the fade back.
            if (Time.unscaledTime - _lastAudible < GapGraceSeconds)
            {
                why = _lastWhy;
                return _lastTarget;
            }
            return 0f;
        }

        private static bool IsRadio(AudioSource s)
        {
            // Inactive parents are included so a radio emitter that is disabled still keeps its
            // own source out of ducking.
            return s.GetComponentInParent<RadioEmitter>(true) != null;
        }

        /// <summary>
        /// Find candidate music sources and attach a known-music filter. Does
        /// NOT decide whether to duck — that needs the clip, which is still
        /// empty at boot. Evaluate() decides once there is something to judge.
        /// </summary>
        private void Scan()
        {
            // Unity-destroyed objects compare equal to null, so stale filters and candidates are
            // pruned before new ones are added.
            _filters.RemoveAll(f => f == null);
            foreach (var k in _cands.Keys.Where(k => k == null).ToList()) _cands.Remove(k);

            var musicGroups = FindMusicGroups();

            // every candidate seen on this sweep, keyed by its source
            var found = new Dictionary<AudioSource, Candidate>();
            Candidate Get(AudioSource s)
            {
                // Radio sources and null fields are filtered here, so every caller can pass raw
                // references.
                if (s == null || IsRadio(s)) return null;
                Candidate c;
                if (!found.TryGetValue(s, out c)) found[s] = c = new Candidate { Src = s };
                return c;
            }

            // sources Peak definitely uses for music
            void Known(AudioSource s, string via)
            {
                var c = Get(s);
                if (c == null) return;
                c.KnownField = true;
                // The first source of evidence wins the Via label; later matches only set their
                // flags.
                c.Via = c.Via ?? via;
            }

            foreach (var amb in FindObjectsByType<AmbienceAudio>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                var clips = AmbienceMusicClips(amb);
                Known(amb.mainMusic, "AmbienceAudio.mainMusic");
                Known(amb.stingerSource, "AmbienceAudio.stingerSource");
                foreach (var s in new[] { amb.mainMusic, amb.stingerSource })
                {
                    Candidate c;
                    // Only sources that passed Get receive the clip set, so a radio or null source
                    // never gets one.
                    if (s != null && found.TryGetValue(s, out c)) c.MusicClips = clips;
                }
            }
            foreach (var mm in FindObjectsByType<MyresAmbience>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                Known(mm.fearMusic, "MyresAmbience.fearMusic");
            foreach (var p in FindObjectsByType<Peak.ScoutmasterSoulPillar>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                Known(p.music, "ScoutmasterSoulPillar.music");

            // sweep: scene sources routed to the game's Music mixer group, and
            // sources tagged "Music"
            foreach (var src in FindObjectsByType<AudioSource>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (src == null || IsRadio(src)) continue;
                var group = src.outputAudioMixerGroup;
                bool byGroup = group != null && musicGroups.Contains(group);
                bool byTag = false;
                // CompareTag throws when the tag does not exist in the project, which is treated
                // as not tagged.
                try { byTag = src.gameObject.CompareTag("Music"); }
                catch { /* tag not defined */ }
                if (!byGroup && !byTag) continue;

                var c = Get(src);
                if (byGroup)
                {
                    c.MusicGroup = true;
                    c.Via = c.Via ?? "mixer group '" + group.name + "'";
                }
                if (byTag)
                {
                    c.Tagged = true;
                    c.Via = c.Via ?? "tag 'Music'";
                }
            }

            // attach WITHOUT judging
            int attached = 0;
            foreach (var kv in found)
            {
                // Sources already tracked keep their candidate and decision; only new ones are
                // attached here.
                if (_cands.ContainsKey(kv.Key)) continue;
                var go = kv.Key.gameObject;
                // Objects carrying the AudioListener are skipped, since a filter there would act
                // on the whole listener mix rather than one source.
                if (go == null || go.GetComponent<AudioListener>() != null) continue;

                var f = go.GetComponent<MusicDuckFilter>();
                if (f == null) f = go.AddComponent<MusicDuckFilter>();
                // Several sources on one GameObject share one filter, so the list is kept free of
                // duplicates.
                if (!_filters.Contains(f)) _filters.Add(f);

                kv.Value.Filter = f;
                _cands[kv.Key] = kv.Value;
                attached++;
            }

            // A scan that attached something logs one summary of every decision instead of one
            // line per source.
            if (attached > 0) Evaluate(summary: true);
        }

        /// <summary>
        /// Decide, per candidate, whether its clip is music — and re-decide when
        /// its clip *changes*. Placeholder ambience and SFX routed to the music
        /// group stay untouched.
        /// </summary>
        private void Evaluate(bool summary = false)
        {
            RefreshExcludes();

            var ducked = new List<string>();
            var skipped = new List<string>();
            var byFilter = new Dictionary<MusicDuckFilter, bool>();
            foreach (var c in _cands.Values)
            {
                if (c.Src == null || c.Filter == null) continue;

                var clip = c.Src.clip != null ? c.Src.clip.name : null;

                // A decision is kept until the clip name changes or the excludes reset it, so a
                // swapped clip under a steady source is judged again.
                bool fresh = c.Decision == null || c.DecidedClip != clip;
                if (fresh)
                {
                    bool decision = Decide(c, clip, out string why);
                    string desc = "'" + c.Src.gameObject.name + "' via " + c.Via
                        + (clip != null ? " (clip '" + clip + "')" : " (no clip)");

                    // First decisions and summary passes are batched; later flips are logged one
                    // by one.
                    if (summary || c.Decision == null)
                        (decision ? ducked : skipped).Add(decision ? desc : desc + ": " + why);
                    else if (c.Decision != decision)
                        Plugin.Log.LogInfo("Game music ducking: "
                            + (decision ? "now ducking " : "no longer ducking ") + desc
                            + (decision ? "" : ": " + why));

                    c.Decision = decision;
                    c.DecidedClip = clip;
                    c.Reason = why;
                }

                // OR across sources sharing a filter: if any of them is music,
                // the filter ducks.
                byFilter.TryGetValue(c.Filter, out var prev);
                byFilter[c.Filter] = prev || c.Decision == true;
            }
            // A filter whose sources are all non-music is switched off and passes audio through.
            foreach (var g in byFilter) g.Key.Active = g.Value;

            if (ducked.Count + skipped.Count > 0)
                Plugin.Log.LogInfo("Game music ducking in '"
                    + SceneManager.GetActiveScene().name + "': "
                    + string.Format("ducked {0}", ducked.Count)
                    + (ducked.Count > 0 ? " [" + string.Join("; ", ducked) + "]" : "")
                    + string.Format(", skipped {0}", skipped.Count)
                    + (skipped.Count > 0 ? " [" + string.Join("; ", skipped) + "]" : "")
                    + ".");
        }

        /// <summary>
        /// Resolve a candidate to duck / skip-with-reason. The priority of the
        /// evidence lives here.
        /// </summary>
        private bool Decide(Candidate c, string clip, out string reason)
        {
            var go = c.Src.gameObject;
            var objName = go.name ?? "";

            // Exclusions override everything else, including known music fields.
            foreach (var ex in _exclude)
            {
                if (objName.IndexOf(ex, StringComparison.OrdinalIgnoreCase) >= 0)
                { reason = "name matches ExcludeFromDucking '" + ex + "'"; return false; }
                if (clip != null && clip.IndexOf(ex, StringComparison.OrdinalIgnoreCase) >= 0)
                { reason = "clip matches ExcludeFromDucking '" + ex + "'"; return false; }
            }

            // An AmbienceAudio source counts as music only while it plays one of
            // AmbienceAudio's music clips; its other clips are left alone.
            if (c.MusicClips != null)
            {
                // A known ambience source with no clip yet is ducked in advance; its first clip is
                // judged again when it appears.
                if (clip == null)
                { reason = "known music source (no clip yet)"; return true; }
                bool music = c.MusicClips.Any(m => m != null && m.name == clip);
                reason = music ? "AmbienceAudio music stinger" : "clip is not one of AmbienceAudio's music clips (placeholder/SFX)";
                return music;
            }

            // The Au_ prefix outranks the mixer group and known-field evidence but not the
            // ambience clip list checked above.
            if (clip != null && clip.StartsWith("Au_", StringComparison.OrdinalIgnoreCase))
            { reason = "sound-effect clip (Au_ prefix)"; return false; }

            if (c.KnownField || c.MusicGroup)
            { reason = c.KnownField ? "known music source" : "routed to the music mixer group"; return true; }

            // Only tag-only candidates reach this point, and they need "music" in the object or
            // clip name.
            bool musicish =
                objName.IndexOf("music", StringComparison.OrdinalIgnoreCase) >= 0
                || (clip != null && clip.IndexOf("music", StringComparison.OrdinalIgnoreCase) >= 0);

            reason = musicish
                ? "tagged Music and named like music"
                : "tagged Music but name/clip don't look like music";
            return musicish;
        }

        // every duck filter attached so far
        private readonly List<MusicDuckFilter> _filters = new List<MusicDuckFilter>();

        /// <summary>
        /// Every clip AmbienceAudio treats as music: its stingers and its
        /// climb, sunrise and sunset music.
        /// </summary>
        private static HashSet<AudioClip> AmbienceMusicClips(AmbienceAudio a)
        {
            var set = new HashSet<AudioClip>();
            void Add(AudioClip c) { if (c != null) set.Add(c); }
            void AddArr(AudioClip[] arr) { if (arr != null) foreach (var c in arr) Add(c); }

            AddArr(a.startStinger);
            AddArr(a.sunRiseStinger);
            AddArr(a.sunSetStinger);
            AddArr(a.nightStinger);
            Add(a.climbStingerBeach);
            Add(a.climbStingerTropics);
            Add(a.climbStingerRoots);
            Add(a.climbStingerAlpine);
            Add(a.climbStingerMesa);
            Add(a.climbStingerCaldera);
            Add(a.climbStingerGloom);
            Add(a.climbStingerKiln);
            Add(a.climbStingerCitadel);
            Add(a.climbStingerNadir);
            Add(a.climbStingerPeak);
            Add(a.tombClimb);
            Add(a.tropicsSunrise);
            Add(a.tropicsSunset);
            Add(a.rootsSunrise);
            Add(a.rootsSunset);
            Add(a.alpineSunrise);
            Add(a.alpineSunset);
            Add(a.desertSunrise);
            Add(a.desertSunset);
            return set;
        }

        // ---- config / helpers ----
        private void RefreshExcludes()
        {
            var raw = Plugin.ExcludeFromDucking.Value ?? "";
            // The split is redone only when the raw text changes, so per-evaluation cost stays a
            // string compare.
            if (raw == _excludeRaw) return;
            _excludeRaw = raw;
            // Commas and semicolons both separate entries; blank entries and surrounding spaces
            // are dropped, so " a;;b " gives ["a","b"].
            _exclude = raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();

            // list changed — re-judge everything
            foreach (var c in _cands.Values) c.Decision = null;
        }

        /// <summary>
        /// Locate the game's music mixer group(s): find the mixer via the
        /// static-reference group and list its groups.
        /// </summary>
        private static HashSet<AudioMixerGroup> FindMusicGroups()
        {
            var found = new HashSet<AudioMixerGroup>();
            try
            {
                var mg = StaticReferences.Instance != null ? StaticReferences.Instance.masterMixerGroup : null;
                var mixer = mg != null ? mg.audioMixer : null;
                if (mixer == null) return found;

                // An empty search string matches every group in the mixer.
                foreach (var g in mixer.FindMatchingGroups(string.Empty) ?? new AudioMixerGroup[0])
                {
                    if (g == null) continue;
                    // Both names are accepted because either may be the group the music sources
                    // are routed to.
                    if (g.name == "Music" || g.name == "Music_Setting") found.Add(g);
                }
            }
            catch (Exception e)
            {
                Plugin.Verbose("Music group lookup failed: " + e.Message);
            }
            return found;
        }

        /// <summary>
        /// Starting far in the past means the grace period cannot apply before the radio has ever
        /// been audible.
        /// </summary>
        private float _lastAudible = -100f;

        // ---------------------------------------------------------------------
        // Candidate sources. A source is attached with a filter, then Evaluate()
        // decides per clip.
        // ---------------------------------------------------------------------
        private sealed class Candidate
        {
            public AudioSource Src;
            public string Via;
            public bool KnownField;                      // Peak typed the source as music
            public bool MusicGroup;                      // on the Music mixer group
            public bool Tagged;                          // tag == Music
            // ---- judged lazily, from the clip (see Evaluate) ----
            public HashSet<AudioClip> MusicClips;        // AmbienceAudio's music clips, if any
            public MusicDuckFilter Filter;
            public bool? Decision;                       // null = not looked at yet
            public string DecidedClip;                   // the clip name the decision was for
            public string Reason;                        // why a source was skipped
        }

        /// <summary>
        /// Scan cadence for attaching filters to new sources. Evaluation runs
        /// more often, because a clip typically appears a little after its
        /// source does and a clip can also be swapped under a steady source.
        /// All lookups include inactive objects.
        /// </summary>
        private const float RescanInterval = 3f;
        /// <summary>
        /// Grace period after the radio was last audible. Gaps between programme
        /// items are common; without it the music bobs back to full volume and
        /// then dives again on every handover, which sounds like tremolo.
        /// </summary>
        private const float GapGraceSeconds = 3f;
        /// <summary>
        /// Evaluation runs every 0.25 s against a 3 s scan, because clips appear and change much
        /// faster than sources.
        /// </summary>
        private const float EvalInterval = 0.25f;
        private float _progress;
        private float _nextScan;
        private float _nextEval;
        private bool _wasWanted;
        private float _lastTarget;
        private string _lastWhy;
        private readonly Dictionary<AudioSource, Candidate> _cands = new Dictionary<AudioSource, Candidate>();
        private string[] _exclude = new string[0];
        private string _excludeRaw;

        // Gain every active MusicDuckFilter applies; read on the audio thread.
        internal static volatile float SharedGain = 1f;
    }
}

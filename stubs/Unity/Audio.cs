// Stand-in for Unity's audio (AudioSource, AudioClip, AudioListener, UnityEngine.Audio mixer types)
// and UnityEngine.Networking's audio request. Playback advances a source's time with the clock and,
// each frame, runs a buffer of its clip through OnAudioFilterRead of the components beside it and
// keeps the level that comes out. GetAudioClip really decodes: WAV by hand, MP3 with NLayer, Ogg
// Vorbis with NVorbis.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public sealed class AudioClip : Object
    {
        [NonSerialized] internal float[] data = new float[0];
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public int samples { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] d, int offsetSamples) { Array.Copy(d, 0, data, offsetSamples * channels, Math.Min(d.Length, data.Length - offsetSamples * channels)); return true; }
    }

    public sealed class AudioListener : Behaviour { }

    public sealed class AudioSource : Behaviour
    {
        const int BufferFrames = 1024;
        public AudioClip clip;
        public bool playOnAwake = true, loop;
        public float volume = 1f, pitch = 1f, spatialBlend, dopplerLevel = 1f, spread, minDistance = 1f, maxDistance = 500f;
        public int priority = 128;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        [NonSerialized] AnimationCurve _rolloff;
        [NonSerialized] float _time;
        [NonSerialized] bool _playing;
        /// <summary>RMS level of the last buffer after the filters beside this source (stand-in only).</summary>
        [NonSerialized] public float outputLevel;

        public bool isPlaying => _playing && clip != null;
        public float time { get => _time; set => _time = clip != null ? Mathf.Clamp(value, 0f, clip.length) : value; }
        public void Play() { if (clip != null) _playing = true; }
        public void Pause() => _playing = false;
        public void Stop() { _playing = false; _time = 0f; }
        /// <summary>
        /// Only the CustomRolloff curve is kept, and GetCustomCurve returns it whatever type is
        /// asked for; Unity stores and returns a separate curve for each type.
        /// </summary>
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { if (type == AudioSourceCurveType.CustomRolloff) _rolloff = curve; }
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => _rolloff;

        void OnEnable() { if (playOnAwake && clip != null) Play(); }
        void OnDisable() { _playing = false; }

        /// <summary>The device's part, once a frame: advance, fill a buffer, run the filters, keep its level.</summary>
        internal void Mix(float dt)
        {
            if (!isPlaying) { outputLevel = 0f; return; }
            int ch = Math.Max(1, clip.channels);
            var buf = new float[BufferFrames * ch];
            long start = (long)(_time * clip.frequency);
            for (int f = 0; f < BufferFrames; f++)
            {
                long s = start + f;
                if (loop && clip.samples > 0) s %= clip.samples;
                if (s >= clip.samples) break;
                // Samples are scaled only by volume. Spatial blend, rolloff, distances and the
                // mixer group change nothing here, and pitch moves the play position below without
                // resampling, unlike Unity's mixer.
                for (int c = 0; c < ch; c++) buf[f * ch + c] = clip.data[s * ch + c] * volume;
            }
            foreach (var comp in gameObject.components.ToList())
            {
                if (!(comp is MonoBehaviour mb) || !mb.isActiveAndEnabled) continue;
                // Unity calls OnAudioFilterRead on its audio thread; here it runs on the frame's
                // thread, once per frame, with a single 1024-frame buffer.
                var m = Engine.Message(comp.GetType(), "OnAudioFilterRead", typeof(float[]), typeof(int));
                if (m != null) m.Invoke(comp, new object[] { buf, ch });
            }
            double sum = 0; foreach (var v in buf) sum += v * v;
            outputLevel = (float)Math.Sqrt(sum / buf.Length);

            _time += dt * pitch;
            if (_time >= clip.length)
            {
                if (loop) _time %= Math.Max(clip.length, 1e-6f);
                else { _playing = false; _time = 0f; }
            }
        }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; internal set; }
        public AudioMixerGroup(string name, AudioMixer mixer) { this.name = name; audioMixer = mixer; }
    }

    public sealed class AudioMixer : Object
    {
        readonly List<AudioMixerGroup> _groups = new List<AudioMixerGroup>();
        readonly Dictionary<string, float> _exposed = new Dictionary<string, float>();
        public AudioMixer(string name) { this.name = name; }
        public AudioMixerGroup AddGroup(string name) { var g = new AudioMixerGroup(name, this); _groups.Add(g); return g; }
        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            _groups.Where(g => g.name.IndexOf(subPath ?? "", StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
        /// <summary>
        /// Any name is accepted and stored. Unity's SetFloat returns false unless the mixer exposes
        /// a parameter of that name, while GetFloat here fails only until a value has been set.
        /// </summary>
        public bool SetFloat(string name, float value) { _exposed[name] = value; return true; }
        public bool GetFloat(string name, out float value) => _exposed.TryGetValue(name, out value);
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable { public void Dispose() { } }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        /// <summary>
        /// Both flags are ignored: the whole file is always decoded into memory, whereas Unity
        /// streams the clip or keeps it compressed when these are set.
        /// </summary>
        public bool streamAudio, compressed;
        internal (float[] data, int channels, int rate, int frames) decoded;
        internal string name;

        public static AudioClip GetContent(UnityWebRequest www)
        {
            var h = (DownloadHandlerAudioClip)www.downloadHandler;
            if (www.result != UnityWebRequest.Result.Success) throw new InvalidOperationException(www.error);
            var d = h.decoded;
            var clip = AudioClip.Create(h.name, d.frames, d.channels, d.rate, false);
            clip.SetData(d.data, 0);
            return clip;
        }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task task;
        public override bool isDone => task.IsCompleted;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public string url { get; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        internal AudioType audioType;
        public UnityWebRequest(string url) { this.url = url; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            return new UnityWebRequestAsyncOperation { task = Task.Run(() =>
            {
                try
                {
                    // The URL's path is read as a local file when the request is sent; Unity would
                    // fetch http(s) URLs over the network, but this stub looks up their path on
                    // disk instead.
                    var path = new Uri(url).LocalPath;
                    if (!File.Exists(path)) { error = "Cannot connect to destination host"; result = Result.ConnectionError; return; }
                    var h = (DownloadHandlerAudioClip)downloadHandler;
                    h.name = Path.GetFileNameWithoutExtension(path);
                    h.decoded = AudioDecoder.Decode(File.ReadAllBytes(path), audioType);
                    result = Result.Success;
                }
                catch (Exception e) { error = "Error: Cannot create FMOD::Sound instance for clip \"" + url + "\" (" + e.Message + ")"; result = Result.DataProcessingError; }
            }) };
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri) { audioType = audioType, downloadHandler = new DownloadHandlerAudioClip() };
    }

    /// <summary>Decodes a whole file to interleaved float samples.</summary>
    internal static class AudioDecoder
    {
        internal static (float[] data, int channels, int rate, int frames) Decode(byte[] bytes, AudioType type)
        {
            switch (type)
            {
                case AudioType.WAV: return Wav(bytes);
                case AudioType.MPEG:
                    using (var mp3 = new NLayer.MpegFile(new MemoryStream(bytes)))
                        return ReadAll(mp3.Channels, mp3.SampleRate, (b, o, n) => mp3.ReadSamples(b, o, n));
                case AudioType.OGGVORBIS:
                    using (var ogg = new NVorbis.VorbisReader(new MemoryStream(bytes), true))
                        return ReadAll(ogg.Channels, ogg.SampleRate, (b, o, n) => ogg.ReadSamples(b, o, n));
                default: throw new NotSupportedException("unsupported audio type " + type);
            }
        }

        static (float[], int, int, int) ReadAll(int channels, int rate, Func<float[], int, int, int> read)
        {
            var all = new List<float>();
            var buf = new float[4096 * Math.Max(1, channels)];
            int n;
            while ((n = read(buf, 0, buf.Length)) > 0) all.AddRange(buf.Take(n));
            if (channels <= 0 || rate <= 0 || all.Count == 0) throw new InvalidDataException("no audio frames");
            return (all.ToArray(), channels, rate, all.Count / channels);
        }

        static (float[], int, int, int) Wav(byte[] b)
        {
            if (b.Length < 12 || System.Text.Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
                throw new InvalidDataException("not a RIFF/WAVE file");
            int fmt = 0, channels = 0, rate = 0, bits = 0, pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                int body = pos + 8;
                if (id == "fmt ")
                {
                    fmt = BitConverter.ToInt16(b, body); channels = BitConverter.ToInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4); bits = BitConverter.ToInt16(b, body + 14);
                    if (fmt == -2 && size >= 26) fmt = BitConverter.ToInt16(b, body + 24); // WAVE_FORMAT_EXTENSIBLE
                }
                else if (id == "data")
                {
                    if (channels <= 0 || rate <= 0) throw new InvalidDataException("data before fmt");
                    int bytesPer = bits / 8, len = Math.Min(size, b.Length - body), count = len / bytesPer;
                    var data = new float[count];
                    for (int i = 0; i < count; i++)
                    {
                        int o = body + i * bytesPer;
                        data[i] = fmt == 3 && bits == 32 ? BitConverter.ToSingle(b, o)
                            : bits == 8 ? (b[o] - 128) / 128f
                            : bits == 16 ? BitConverter.ToInt16(b, o) / 32768f
                            : bits == 24 ? ((b[o] | b[o + 1] << 8 | (sbyte)b[o + 2] << 16)) / 8388608f
                            : bits == 32 ? BitConverter.ToInt32(b, o) / 2147483648f
                            : throw new InvalidDataException("unsupported bit depth " + bits);
                    }
                    if (fmt != 1 && fmt != 3) throw new InvalidDataException("not PCM");
                    if (count / channels == 0) throw new InvalidDataException("no audio frames");
                    return (data, channels, rate, count / channels);
                }
                pos = body + size + (size & 1);
            }
            throw new InvalidDataException("no data chunk");
        }
    }
}

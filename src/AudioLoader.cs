using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace PlayerRadio
{
    // Turns a file on disk into an AudioClip on demand.
    //
    // Everything passes through UnityWebRequestMultimedia.GetAudioClip, which hands the
    // bytes to the platform decoder. Unsupported files simply fail to load and are
    // reported through the callback.
    public static class AudioLoader
    {
        public static readonly string[] Extensions = { ".mp3", ".wav", ".ogg" };

        public static AudioType TypeFor(string ext)
        {
            switch ((ext ?? "").ToLowerInvariant())
            {
                case ".wav": return AudioType.WAV;
                case ".ogg": return AudioType.OGGVORBIS;
                case ".mp3": return AudioType.MPEG;
                default: return AudioType.UNKNOWN;
            }
        }

        // Yields until the clip is decoded into memory. On failure 'done' is called with
        // (null, reason) so callers never hang.
        public static IEnumerator Load(string path, Action<AudioClip, string> done)
        {
            string url;
            // GetAudioClip expects a URL, so the absolute path becomes a file URI.
            try { url = new Uri(Path.GetFullPath(path)).AbsoluteUri; }
            catch (Exception ex) { done(null, "bad path: " + ex.Message); yield break; }

            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(url, TypeFor(Path.GetExtension(path))))
            {
                // The clip is fully decoded to PCM up front; this avoids streaming and compressed
                // playback.
                if (req.downloadHandler is DownloadHandlerAudioClip h) { h.streamAudio = false; h.compressed = false; }
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success) { done(null, req.error); yield break; }

                AudioClip clip = null;
                string err = null;
                try { clip = DownloadHandlerAudioClip.GetContent(req); }
                catch (Exception ex) { err = ex.Message; }

                // Some formats that fail to decode still return a clip with zero length; such a
                // clip is destroyed so it does not leak.
                if (clip == null || clip.length <= 0f)
                {
                    if (clip != null) UnityEngine.Object.Destroy(clip);
                    done(null, err ?? "decoded clip is empty (unsupported format?)");
                    yield break;
                }
                // The prefix marks the clip as one of ours when it shows up in Unity's object
                // lists.
                clip.name = "PlayerRadio:" + Path.GetFileName(path);
                done(clip, null);
            }
        }
    }
}

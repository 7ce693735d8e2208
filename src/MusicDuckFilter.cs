using UnityEngine;

namespace PlayerRadio
{
    /// <summary>
    /// Applies one shared gain to its GameObject's audio, from the audio thread.
    /// This is how the game's music is ducked: music keeps playing and is only
    /// turned down while the radio station is audible, then eased back.
    ///
    /// Attached by GameMusicDucker to candidate music sources; it only ducks
    /// while <see cref="Active"/> is set, i.e. while the source is judged to
    /// be music. Otherwise the audio passes through untouched.
    ///
    /// The gain is global through <see cref="GameMusicDucker.SharedGain"/>;
    /// each filter ramps from its last gain to it across one buffer.
    /// </summary>
    public sealed class MusicDuckFilter : MonoBehaviour
    {
        internal volatile bool Active;
        private float _current = 1f;

        private void OnAudioFilterRead(float[] data, int channels)
        {
            float target = Active ? GameMusicDucker.SharedGain : 1f;
            // At unity gain the buffer is left untouched, which costs nothing while no ducking is
            // happening.
            if (_current >= 0.9999f && target >= 0.9999f)
            {
                _current = 1f;
                return;
            }

            // A zero-channel or empty buffer leaves the gain where it was, so the next buffer
            // still ramps from the old value.
            if (channels <= 0) return;
            int frames = data.Length / channels;
            if (frames == 0) return;

            float from = _current;
            // The gain ramps linearly across the buffer to avoid a click; from 1.0 to 0.5 over 512
            // frames each frame steps by about −0.00098.
            float step = (target - from) / frames;
            float g = from;
            int i = 0;
            for (int f = 0; f < frames; f++)
            {
                g += step;
                for (int c = 0; c < channels; c++) data[i++] *= g;
            }
            _current = target;
        }
    }
}

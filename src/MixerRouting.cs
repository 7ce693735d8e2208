using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;

namespace PlayerRadio
{
    /// <summary>
    /// Route the radio's audio into the game's mixer, so the player's volume
    /// settings govern the radio. The group is picked by the configured name,
    /// falling back to the game's default SFX group, then to the master group.
    /// </summary>
    public static class MixerRouting
    {
        private static bool _logged;
        public static string ChosenDescription { get; private set; } = "(not resolved yet)";

        // The game's exposed parameters, used for diagnostics only.
        private static readonly string[] KnownParams =
        {
            "MasterVolume", "MusicVolume", "SFXVolume", "VoiceVolume",
            "EffectsStrength", "LoadingFade",
        };

        /// <summary>
        /// Resolve the mixer group the radio's audio is routed to; null while
        /// nothing is available yet. Lookup goes through StaticReferences, the
        /// game's own handle on the master mixer.
        /// </summary>
        public static AudioMixerGroup Resolve()
        {
            try
            {
                var mg = StaticReferences.Instance != null ? StaticReferences.Instance.masterMixerGroup : null;
                var mixer = mg != null ? mg.audioMixer : null;
                // Without the master mixer the radio goes to the SFX group, or stays unrouted when
                // that is also missing.
                if (mixer == null)
                {
                    // Last resort: the SFX group. Better generic than silent.
                    var sfx = SFX_Player.instance != null ? SFX_Player.instance.defaultMixerGroup : null;
                    if (sfx != null) { Chosen(sfx, "SFX_Player.defaultMixerGroup (master mixer not found)"); return sfx; }
                    return null;
                }

                // Groups are re-listed on every call, so later changes to the configured name take
                // effect.
                var groups = mixer.FindMatchingGroups(string.Empty) ?? new AudioMixerGroup[0];

                // Mixer diagnostics are logged only on the first successful lookup in the process.
                if (!_logged)
                {
                    _logged = true;
                    Plugin.Log.LogInfo(string.Format(
                        "Audio mixer '{0}' (master group '{1}') has {2} group(s): ",
                        mixer.name, mg.name, groups.Length) + string.Join(", ", groups.Select(g => g.name).ToArray()));
                    foreach (var p in KnownParams)
                    {
                        float v;
                        if (mixer.GetFloat(p, out v))
                            Plugin.Log.LogInfo(string.Format("  exposed param {0} = {1:0.0} dB", p, v));
                        else
                            Plugin.Log.LogInfo("  exposed param " + p + ": not found");
                    }
                }

                // 1. Configured group name (exact, then contains).
                string want = (Plugin.MixerGroupName.Value ?? "").Trim();
                if (want.Length > 0)
                {
                    // An exact case-insensitive match wins over a substring match, so "Music"
                    // picks "Music" before "Music_Setting".
                    var g = groups.FirstOrDefault(x => string.Equals(x.name, want, StringComparison.OrdinalIgnoreCase))
                         ?? groups.FirstOrDefault(x => x.name.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (g != null) { Chosen(g, "mixer group '" + g.name + "' (matched config '" + want + "')"); return g; }
                }

                // 2. Fall back to the game's default SFX group
                //    (SFX_Player.defaultMixerGroup), 3. then to the master group.
                var def = SFX_Player.instance != null ? SFX_Player.instance.defaultMixerGroup : null;
                if (def != null) { Chosen(def, "SFX_Player.defaultMixerGroup '" + def.name + "' (fallback: no group named '" + want + "')"); return def; }
                Chosen(mg, "master group '" + mg.name + "' (fallback)");
                return mg;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Mixer lookup failed (will retry): " + e.Message);
                // Returning null makes the caller try again later rather than treat the failure as
                // final.
                return null;
            }
        }

        private static void Chosen(AudioMixerGroup g, string desc)
        {
            // A log line is printed only when the routing changes, since Resolve can run often.
            if (ChosenDescription != desc)
                Plugin.Log.LogInfo("Radio audio routed to " + desc);
            ChosenDescription = desc;
        }
    }
}

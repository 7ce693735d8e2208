using System;
using System.IO;
using UnityEngine;

namespace PlayerRadio;

/// <summary>
/// The out-of-game side of the mod: opening the folder tracks live in.
/// </summary>
public static class RadioActions
{
    public static string MusicFolder
    {
        get
        {
            // Without a running session the folder is resolved directly, so the menu can open it
            // before a session exists.
            var lib = RadioSession.Instance != null ? RadioSession.Instance.Library : null;
            // Trailing separators are trimmed so the path has one form for quoting and for the
            // file URI.
            return Path.GetFullPath(lib != null ? lib.MusicDir : TrackLibrary.ResolveMusicDir())
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }

    // The pause page's buttons run the same session logic as the hotkeys.
    public static void PlayPause() => RadioSession.Instance?.PlayPause();
    public static void Next() => RadioSession.Instance?.Step(+1);
    public static void Previous() => RadioSession.Instance?.Step(-1);
    public static void ToggleOthersMuted() => RadioSession.Instance?.ToggleOthersMuted();
    public static void PlayTrack(TrackMeta track) => RadioSession.Instance?.PlayTrack(track);

    static float _lastOpen = -10f;

    /// <summary>
    /// Ensure the shared Music folder exists, then open it in the OS file manager (Explorer on
    /// Windows). Returns false instead of throwing when the folder cannot be created or the
    /// process cannot start, so a UI/IMGUI caller can use it directly. A short cooldown makes
    /// Unity's OnGUI, which fires several times per frame, open a single window per press.
    /// </summary>
    public static bool OpenMusicFolder()
    {
        // A failed attempt also starts the one-second cooldown.
        if (Time.unscaledTime - _lastOpen < 1f) return false;
        _lastOpen = Time.unscaledTime;

        string folder = null;
        try
        {
            folder = MusicFolder;
            Directory.CreateDirectory(folder);
            MusicFolderGuide.Ensure(folder);

            if (Application.platform == RuntimePlatform.WindowsPlayer ||
                Application.platform == RuntimePlatform.WindowsEditor)
            {
                // The path is quoted so folders with spaces open as a single argument.
                var psi = new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + folder + "\"");
                psi.UseShellExecute = false;
                using (System.Diagnostics.Process.Start(psi)) { }
            }
            else
            {
                Application.OpenURL(new Uri(folder + Path.DirectorySeparatorChar).AbsoluteUri);
            }

            Plugin.Log.LogInfo("Opened Music folder: " + folder);
            RadioSession.Instance?.ShowToast("Opened Music folder", 3f);
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Could not open Music folder '" + folder + "': " + e.Message);
            RadioSession.Instance?.ShowToast("Could not open Music folder (see log)", 3f);
            return false;
        }
    }
}

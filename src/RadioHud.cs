/*
 * Draws the radio status overlay in the top-right corner on each GUI pass, using the shared
 * RadioSession. It shows the local radio's track and progress (or why it is silent), active file
 * transfers, volume levels, nearby radios, any toast and key hints. OnGUI collects every line in
 * one reused StringBuilder and counts them, because the label height is computed from that count.
 * Text size follows screen height, and the two GUIStyles are rebuilt only when that size changes.
 * The text is drawn twice, a dark copy offset by 1.5 pixels under the main one, to form a shadow.
 */
using System;
using System.Text;
using UnityEngine;

namespace PlayerRadio;

/// <summary>
/// Lightweight IMGUI overlay, shown when ShowHud is on. All text is scaled to the screen.
/// </summary>
public sealed class RadioHud : MonoBehaviour
{
    GUIStyle _style, _shadow;
    int _styleSize;
    readonly StringBuilder _sb = new();
    float _hintsUntil;

    void Start()
    {
        // Key hints stay visible for the first 20 seconds after this component starts. After that
        // they appear only when the radio has no track or a toast is up.
        _hintsUntil = Time.unscaledTime + 20f;
    }

    void OnGUI()
    {
        if (!Plugin.ShowHud.Value) return;
        var s = RadioSession.Instance;
        if (s == null) return;

        bool inGame = Character.localCharacter != null;
        Radio mine = s.Mine;
        bool iPlaying = mine != null && mine.State.Current != null;

        bool showToast = s.Toast != null && Time.unscaledTime < s.ToastUntil;
        bool transferring = s.Transfer.DownloadCount > 0 || s.Transfer.UploadCount > 0;
        var nearby = Plugin.ShowNearbyRadios.Value && inGame ? s.NearbyRadios(4) : null;
        bool someoneElse = nearby != null && nearby.Count > 0;

        // With no local character, the overlay appears only when something is going on: a track of
        // your own, a live toast, or a transfer.
        if (!inGame && !iPlaying && !showToast && !transferring) return; // main menu

        // Scale with the screen, and clamp so a 1440p/4K monitor still reads comfortably.
        int size = Mathf.Clamp(Mathf.RoundToInt(Screen.height / 1080f * 15f), 11, 28);
        // Size is 15 at a screen height of 1080. A height of 2160 gives 30, clamped to 28; 720
        // gives 10, raised to 11.
        if (_style == null || size != _styleSize)
        {
            _styleSize = size;
            _style = new GUIStyle(GUI.skin.label)
            {
                fontSize = size,
                alignment = TextAnchor.UpperRight,
                wordWrap = false,
                richText = true
            };
            _style.normal.textColor = new Color(1f, 0.95f, 0.8f, 0.95f);
            _shadow = new GUIStyle(_style);
            _shadow.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
        }

        _sb.Length = 0;
        int lines = 0;
        // Each line goes through Line so the count stays in step with the text. The key-hint block
        // appends directly, so it raises the count itself.
        void Line(string t) { _sb.Append(t).Append('\n'); lines++; }

        if (iPlaying)
        {
            var st = mine.State;
            string title = Util.Trunc(st.Current.Title, 48);
            float dur = mine.Duration;
            float pos = st.PositionAt(RadioSession.Now);
            // When the length is known, the shown position cannot pass it, so the readout never
            // reads beyond its total. With no duration yet, the raw position is shown.
            if (dur > 0f) pos = Mathf.Min(pos, dur);
            string blocker = mine.Blocker(s);

            Line("<b>Your radio</b> " + (st.Playing ? "> " : "|| ") + title);
            if (blocker != null)
                Line(blocker);
            else
                Line(Util.Time(pos) + " / " + Util.Time(dur) + "  -  " + mine.Emitter.Placement);
        }
        else if (inGame)
        {
            int n = s.MyTracks.Count;
            Line("<b>Your radio</b> off - " + n + (n == 1 ? " song" : " songs"));
            if (!string.IsNullOrEmpty(s.Library.ScanStatus)) Line(s.Library.ScanStatus);
        }

        // File activity is visible, so a slow transfer never looks like a dead mod.
        foreach (var hex in s.Transfer.DownloadingHexes)
        {
            string st = s.Transfer.StatusFor(hex);
            if (st != null) Line(st);
        }
        if (s.Transfer.UploadCount > 0)
            Line("Sending songs to " + s.Transfer.UploadCount + (s.Transfer.UploadCount == 1 ? " player" : " players"));

        Line("Vol mine " + Mathf.RoundToInt(Plugin.MyRadioVolume.Value * 100f) +
             "% / others " + (!s.OthersMuted
                 ? Mathf.RoundToInt(Plugin.OtherRadiosVolume.Value * 100f) + "%"
                 : "muted") + "  -  " + s.ModeShort);

        if (someoneElse)
        {
            // What other people are tuned to.
            foreach (var (r, dist) in nearby)
            {
                string who = Util.Trunc(s.PlayerName(r.Actor), 16);
                string what = Util.Trunc(r.State.Current?.Title ?? "?", 32);
                // A negative distance means there is none to show, so only name, title and any
                // blocker appear.
                string where = dist < 0 ? "" : " (" + Mathf.RoundToInt(dist) + " m)";
                string issue = r.Blocker(s);
                Line("<size=" + Mathf.RoundToInt(size * 0.9f) + ">" +
                     who + ": " + what + where + (issue != null ? " - " + issue : "") + "</size>");
            }
        }

        if (showToast) Line("<i>" + s.Toast + "</i>");

        if (Plugin.ShowKeyHints.Value && (Time.unscaledTime < _hintsUntil || !iPlaying || showToast))
        {
            _sb.Append("<size=").Append(Mathf.RoundToInt(size * 0.85f)).Append('>')
               .Append('[').Append(s.KeyPlayPause.Display).Append("] play/pause  [")
               .Append(s.KeyPrevious.Display).Append('/').Append(s.KeySkip.Display)
               .Append("] prev/next  [").Append(s.KeyMuteOthers.Display)
               .Append("] mute others  [").Append(s.KeyVolDown.Display).Append('/')
               .Append(s.KeyVolUp.Display).Append("] volume  [").Append(s.KeyOpenFolder.Display)
               .Append("] music folder</size>");
            lines++;
        }

        // Each Line call ends in a newline, so the last one is trimmed before drawing.
        string text = _sb.ToString().TrimEnd('\n');

        // Width scales with the font size, so a 4K client does not end up with an 80-character column.
        float maxW = Mathf.Min(Screen.width * 0.6f, size * 40f);
        // The height leaves room for two extra lines. For example, 5 lines at size 15 gives 15 ×
        // 1.6 × 7 = 168 pixels. On a 1920-wide screen the width is min(1152, 600) = 600.
        float h = size * 1.6f * (lines + 2);
        var rect = new Rect(Screen.width - maxW - 16f, 12f, maxW, h);

        GUI.Label(new Rect(rect.x + 1.5f, rect.y + 1.5f, rect.width, rect.height),
                  StripColor(text), _shadow);
        GUI.Label(rect, text, _style);
    }

    static string StripColor(string s) => s;
}

/*
 * Builds and runs a pause-menu page for the radio: a panel with the current song, transport
 * buttons, two volume rows, mute and folder buttons, a scrolling song list and a back button.
 * Create makes the inactive page object and Build lays out every widget once, cloning the game's
 * button and, when available, the game's settings-row prefab. After that, Refresh reads the radio
 * session and rewrites labels, highlights and slider values; it runs on page enter, after each
 * click, on the pause action and at most every 200 ms from Update. Update also scrolls the list so
 * the selected song row stays visible.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Zorro.ControllerSupport;
using Zorro.Settings;
using Zorro.UI;
using Object = UnityEngine.Object;

namespace PlayerRadio
{
    // --- Radio page -----------------------------------------------------

    public sealed class RadioPausePage : UIPage, IHaveParentPage, INavigationPage
    {
        /// <summary>
        /// Page handler used for transitions; Open and Back do nothing while it is null.
        /// </summary>
        private UIPageHandler _handler;
        private PauseMenuMainPage _main;
        /// <summary>
        /// Stored by HookPauseAction so OnDestroy can unsubscribe from the same GUIManager.
        /// </summary>
        private GUIManager _gui;

        /// <summary>
        /// Font and material come from the template button's label so the page's own texts match
        /// the game's buttons.
        /// </summary>
        private TMPro.TMP_FontAsset _font;
        private Material _fontMat;

        private TMPro.TextMeshProUGUI _nowTitle;
        private TMPro.TextMeshProUGUI _nowTime;
        private TMPro.TextMeshProUGUI _songsHeader;
        /// <summary>
        /// The play and mute buttons are kept so Refresh can swap their labels; the rest are kept
        /// alongside them.
        /// </summary>
        private Button _playBtn, _prevBtn, _nextBtn, _muteBtn, _folderBtn, _backBtn;

        private RectTransform _viewport;
        private RectTransform _content;
        /// <summary>
        /// The track list the rows were built from; Refresh compares it by reference to decide when
        /// to rebuild.
        /// </summary>
        private List<TrackMeta> _listSource;

        // Game settings-row widgets used for the volume rows.
        private readonly List<RadioVolumeSetting> _volumes = new List<RadioVolumeSetting>();
        /// <summary>
        /// Game settings cells, kept so OnPageEnter can run their fade-in each time the page opens.
        /// </summary>
        private readonly List<SettingsUICell> _cells = new List<SettingsUICell>();
        // Plain-slider fallback, kept so the row always appears even if the prefab route fails.
        private readonly List<(Slider slider, ConfigEntry<float> entry, TMPro.TextMeshProUGUI label, string name)> _plainSliders
            = new List<(Slider, ConfigEntry<float>, TMPro.TextMeshProUGUI, string)>();

        private static readonly Color TextColor = new Color(0.93f, 0.91f, 0.86f, 1f);
        private static readonly Color DimColor = new Color(0.75f, 0.72f, 0.66f, 1f);
        private static readonly Color AccentColor = new Color(1f, 0.82f, 0.40f, 1f);

        // Song rows: the highlight is refreshed in place; rows are rebuilt only when the library changes.
        private readonly List<(TrackMeta track, TMPro.TextMeshProUGUI label)> _rows
            = new List<(TrackMeta, TMPro.TextMeshProUGUI)>();
        /// <summary>
        /// Hex of the track whose row is highlighted. RebuildList sets it to null, and Refresh
        /// never produces null (it uses ?? ""), so the first Refresh after a rebuild always
        /// recolors the new rows.
        /// </summary>
        private string _highlightHex = "";
        /// <summary>
        /// Unscaled time after which Update may refresh again; zero forces a refresh on the next
        /// frame.
        /// </summary>
        private float _nextRefresh;
        /// <summary>
        /// Last selected object handled by FollowSelection, so one selection scrolls the list only
        /// once.
        /// </summary>
        private GameObject _lastFollowed;
        /// <summary>
        /// Set after the first Update failure so repeated per-frame errors are logged only once.
        /// </summary>
        private bool _errorLogged;

        /// <summary>
        /// True while the page object is enabled, cleared on disable and destroy.
        /// </summary>
        internal static bool Showing { get; private set; }
        /// <summary>
        /// Cap on song rows; tracks past it get one summary line instead of rows.
        /// </summary>
        private const int MaxRows = 1000;

        /// <summary>
        /// Needs a handler, the main pause page (its parent is reused as this page's parent) and a
        /// button to clone for every game-styled button.
        /// </summary>
        internal static RadioPausePage Create(UIPageHandler handler, PauseMenuMainPage main,
            Button template)
        {
            var go = new GameObject(RadioPauseMenu.PageName, typeof(RectTransform));
            // Deactivated before the component is added, so OnEnable does not run and Showing
            // stays false while the page is built and until it is transitioned to.
            go.SetActive(false);
            go.layer = main.gameObject.layer;
            go.transform.SetParent(main.transform.parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // Zero offsets with 0..1 anchors stretch the page over its whole parent.
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            var page = go.AddComponent<RadioPausePage>();
            page._handler = handler;
            page._main = main;
            page.pageHandler = handler;
            // pageHandler is set before Build so the page is fully wired when its widgets are
            // created.
            page.Build(template);
            return page;
        }

        private void Build(Button template)
        {
            // Searches inactive children too, since the template button may be hidden.
            var templateLabel = template.GetComponentInChildren<TMPro.TMP_Text>(true);
            _font = templateLabel != null ? templateLabel.font : TMPro.TMP_Settings.defaultFontAsset;
            _fontMat = templateLabel != null ? templateLabel.fontSharedMaterial : null;

            var panel = NewUI("Panel", transform);
            var prect = (RectTransform)panel.transform;
            // The panel covers the middle 60% of the width and 86% of the height.
            prect.anchorMin = new Vector2(0.20f, 0.07f);
            prect.anchorMax = new Vector2(0.80f, 0.93f);
            prect.offsetMin = Vector2.zero;
            prect.offsetMax = Vector2.zero;
            panel.AddComponent<UnityEngine.UI.Image>().color = new Color(0.06f, 0.055f, 0.05f, 0.9f);

            var layout = panel.AddComponent<UnityEngine.UI.VerticalLayoutGroup>();
            layout.padding = new RectOffset(32, 32, 24, 24);
            layout.spacing = 10f;
            // Children get full width but keep their own heights; only the song list has a
            // flexible height, so it takes the remaining space.
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            layout.childAlignment = TextAnchor.UpperCenter;

            Text(panel.transform, "Title", "PLAYER RADIO", 40f, TMPro.TextAlignmentOptions.Center, 52f, AccentColor);
            _nowTitle = Text(panel.transform, "NowPlaying", "", 28f, TMPro.TextAlignmentOptions.Center, 38f, TextColor);
            _nowTime = Text(panel.transform, "NowTime", "", 22f, TMPro.TextAlignmentOptions.Center, 30f, DimColor);

            var transport = Row(panel.transform, "Transport", 64f);
            _prevBtn = GameButton(template, transport, "Prev", "PREV", RadioActions.Previous, 64f);
            _playBtn = GameButton(template, transport, "PlayPause", "PLAY", RadioActions.PlayPause, 64f);
            _nextBtn = GameButton(template, transport, "Next", "NEXT", RadioActions.Next, 64f);

            // The game's own settings row, taken from the settings menu page.
            GameObject cellPrefab = null;
            // The settings-page lookup is guarded: on any exception cellPrefab stays null and both
            // volume rows fall back to plain sliders.
            try
            {
                // Searches inactive children because the settings page is usually hidden while
                // this page is built.
                var settingsPage = _handler.GetComponentInChildren<PauseMenuSettingsMenuPage>(true);
                if (settingsPage != null && settingsPage.sharedSettingsMenu != null)
                    cellPrefab = settingsPage.sharedSettingsMenu.m_settingsCellPrefab;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Pause menu: settings row prefab lookup failed ("
                    + ex.Message + "); using plain sliders.");
            }
            if (cellPrefab == null)
                Plugin.Log.LogWarning("Pause menu: game settings row prefab not found; using plain sliders.");

            // Each call adds either a game settings cell or a plain slider row, depending on
            // whether the prefab and game settings are usable.
            VolumeRow(panel.transform, cellPrefab, "MY RADIO VOLUME", Plugin.MyRadioVolume);
            VolumeRow(panel.transform, cellPrefab, "OTHER RADIOS VOLUME", Plugin.OtherRadiosVolume);

            var toggles = Row(panel.transform, "Toggles", 56f);
            _muteBtn = GameButton(template, toggles, "MuteOthers", "MUTE OTHER RADIOS",
                RadioActions.ToggleOthersMuted, 56f);
            _folderBtn = GameButton(template, toggles, "OpenFolder", "OPEN MUSIC FOLDER",
                () => RadioActions.OpenMusicFolder(), 56f);

            _songsHeader = Text(panel.transform, "SongsHeader", "YOUR SONGS", 24f,
                TMPro.TextAlignmentOptions.Left, 32f, AccentColor);

            // The list starts empty; the first Refresh fills it from the session's tracks.
            SongList(panel.transform);

            var backRow = Row(panel.transform, "BackRow", 60f);
            _backBtn = GameButton(template, backRow, "Back", "BACK", Back, 60f);
        }

        // --- helpers ---

        private GameObject NewUI(string name, Transform parent)
        {
            // New objects take the page's layer so they render with the rest of the menu.
            var go = new GameObject(name, typeof(RectTransform)) { layer = gameObject.layer };
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// Creates a non-interactive, single-line label (raycastTarget off, ellipsis on overflow)
        /// whose LayoutElement fixes its height for the parent layout group.
        /// </summary>
        private TMPro.TextMeshProUGUI Text(Transform parent, string name, string text, float size,
            TMPro.TextAlignmentOptions align, float height, Color color)
        {
            var go = NewUI(name, parent);
            var t = go.AddComponent<TMPro.TextMeshProUGUI>();
            if (_font != null) t.font = _font;
            if (_fontMat != null) t.fontSharedMaterial = _fontMat;
            t.fontSize = size;
            t.alignment = align;
            t.color = color;
            t.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            t.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            t.raycastTarget = false;
            t.text = text;
            var el = go.AddComponent<UnityEngine.UI.LayoutElement>();
            el.preferredHeight = height;
            el.minHeight = height;
            return t;
        }

        /// <summary>
        /// A horizontal strip whose children share its width equally and fill its fixed height.
        /// </summary>
        private Transform Row(Transform parent, string name, float height)
        {
            var go = NewUI(name, parent);
            var layout = go.AddComponent<UnityEngine.UI.HorizontalLayoutGroup>();
            layout.spacing = 14f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = true;
            layout.childAlignment = TextAnchor.MiddleCenter;
            var el = go.AddComponent<UnityEngine.UI.LayoutElement>();
            el.preferredHeight = height;
            el.minHeight = height;
            return go.transform;
        }

        private Button GameButton(Button template, Transform parent, string name, string label,
            Action onClick, float height)
        {
            // The listener runs the action and then Refresh, so button labels update at once; any
            // exception is logged with the button name and the page keeps running.
            var btn = RadioPauseMenu.CloneButton(template.gameObject, parent, "PR_" + name, label);
            btn.onClick.AddListener(() =>
            {
                try { onClick(); Refresh(); }
                catch (Exception ex) { Plugin.Log.LogWarning("Radio page '" + name + "': " + ex.Message); }
            });
            var el = btn.GetComponent<UnityEngine.UI.LayoutElement>();
            if (el == null) el = btn.gameObject.AddComponent<UnityEngine.UI.LayoutElement>();
            // The cloned button may carry a LayoutElement that ignores layout; this forces it into
            // the row with a 120 minimum and 200 preferred width.
            el.ignoreLayout = false;
            el.preferredHeight = height;
            el.minHeight = height;
            el.flexibleWidth = 1f;
            el.preferredWidth = 200f;
            el.minWidth = 120f;

            // Labels auto-shrink instead of overflowing their button.
            var lbl = btn.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (lbl != null)
            {
                // Example: a 36 pt label can shrink from 36 down to 14; a 10 pt label stays at 10,
                // because the minimum is capped at the maximum.
                float maxSize = lbl.fontSize > 1f ? lbl.fontSize : 30f;
                lbl.enableAutoSizing = true;
                lbl.fontSizeMax = maxSize;
                lbl.fontSizeMin = Mathf.Min(14f, maxSize);
                lbl.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            }
            return btn;
        }

        // --- volume sliders ---

        /// <summary>
        /// One row using the game's own settings widget (an instance of the settings row prefab).
        /// If the prefab can't be found or set up, falls back to a plain Unity slider.
        /// </summary>
        private void VolumeRow(Transform parent, GameObject cellPrefab, string label, ConfigEntry<float> entry)
        {
            // The game widget route needs the prefab and a live settings handler; otherwise the
            // plain slider is built directly.
            if (cellPrefab != null && GameHandler.Instance != null
                && GameHandler.Instance.SettingsHandler != null)
            {
                GameObject instance = null;
                try
                {
                    instance = Object.Instantiate(cellPrefab, parent, false);
                    instance.name = "PR_" + label.Replace(' ', '_');
                    var cell = instance.GetComponent<SettingsUICell>();
                    if (cell == null)
                        throw new Exception("no SettingsUICell on the row prefab");

                    // Called both before and after Setup; the custom label is assigned only after
                    // the second call, so it is the last text written to the cell.
                    RadioPauseMenu.StripLocalization(instance);
                    // Clearing the fade-in sound means the FadeIn calls on page enter play no
                    // sound for these cells.
                    cell.fadeInSFX = null;

                    var setting = new RadioVolumeSetting(entry);
                    cell.Setup<RadioVolumeSetting>(setting);
                    RadioPauseMenu.StripLocalization(instance);
                    if (cell.m_text != null)
                        cell.m_text.text = label;

                    var crect = (RectTransform)instance.transform;
                    // Height falls back from the laid-out rect to sizeDelta and then to 60, since
                    // a fresh instance may not have been laid out yet.
                    float rowHeight = crect.rect.height > 1f ? crect.rect.height
                        : (crect.sizeDelta.y > 1f ? crect.sizeDelta.y : 60f);
                    var le = instance.GetComponent<UnityEngine.UI.LayoutElement>();
                    if (le == null) le = instance.AddComponent<UnityEngine.UI.LayoutElement>();
                    le.ignoreLayout = false;
                    le.preferredHeight = rowHeight;
                    le.minHeight = rowHeight;

                    // Only a fully set-up row is recorded; Refresh syncs these settings and
                    // OnDestroy disposes them.
                    _volumes.Add(setting);
                    _cells.Add(cell);
                    return;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Pause menu: game slider row failed for " + label
                        + " (" + ex.Message + "); using a plain slider.");
                    // A half-built instance is removed at once, before the plain slider row is
                    // added in its place.
                    if (instance != null) Object.DestroyImmediate(instance);
                }
            }

            PlainSlider(parent, label, entry);
        }

        /// <summary>Fallback: Unity's default slider, tinted, with a label showing the percent.</summary>
        private void PlainSlider(Transform parent, string label, ConfigEntry<float> entry)
        {
            var row = Row(parent, "PR_" + label.Replace(' ', '_'), 44f);
            // Width is not forced, so the fixed 380-wide label and the flexible slider share the
            // row.
            row.GetComponent<UnityEngine.UI.HorizontalLayoutGroup>().childForceExpandWidth = false;

            var labelText = Text(row, "Label", label, 24f, TMPro.TextAlignmentOptions.Left, 44f, TextColor);
            var lel = labelText.GetComponent<UnityEngine.UI.LayoutElement>();
            lel.preferredWidth = 380f;
            lel.flexibleWidth = 0f;

            // Starts from Unity's default slider; only its colors are changed.
            var sliderGo = UnityEngine.UI.DefaultControls.CreateSlider(new UnityEngine.UI.DefaultControls.Resources());
            sliderGo.name = "Slider";
            // DefaultControls builds the slider outside this hierarchy, so its layer is set on
            // every child before parenting.
            SetLayerRecursive(sliderGo.transform, gameObject.layer);
            sliderGo.transform.SetParent(row, false);
            var sle = sliderGo.AddComponent<UnityEngine.UI.LayoutElement>();
            sle.flexibleWidth = 1f;
            sle.preferredHeight = 24f;
            sle.minWidth = 200f;

            // These child paths are the default slider's; Tint skips any that are missing.
            Tint(sliderGo.transform.Find("Background"), new Color(0.25f, 0.24f, 0.22f, 1f));
            Tint(sliderGo.transform.Find("Fill Area/Fill"), AccentColor);
            Tint(sliderGo.transform.Find("Handle Slide Area/Handle"), Color.white);

            var slider = sliderGo.GetComponent<UnityEngine.UI.Slider>();
            slider.minValue = 0f;
            slider.maxValue = 1f;
            // Set without notify so the initial value does not write back to the config entry.
            slider.SetValueWithoutNotify(Mathf.Clamp01(entry.Value));
            slider.onValueChanged.AddListener((float v) =>
            {
                // Stored to two decimals: dragging to 0.456 saves 0.46, which Refresh shows as
                // 46%.
                entry.Value = Mathf.Round(v * 100f) / 100f;
            });
            // The label is stored with its base name so Refresh can append the percentage every
            // tick.
            _plainSliders.Add((slider, entry, labelText, label));
        }

        private static void Tint(Transform t, Color c)
        {
            var img = t != null ? t.GetComponent<UnityEngine.UI.Image>() : null;
            if (img != null) img.color = c;
        }

        /// <summary>
        /// Depth-first: each object gets the layer before its children are visited.
        /// </summary>
        private static void SetLayerRecursive(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            foreach (Transform child in t)
                SetLayerRecursive(child, layer);
        }

        // --- song list ---

        private void SongList(Transform parent)
        {
            var go = NewUI("SongList", parent);
            // A faint background marks the list area even when it has no rows.
            go.AddComponent<UnityEngine.UI.Image>().color = new Color(1f, 1f, 1f, 0.04f);
            var el = go.AddComponent<UnityEngine.UI.LayoutElement>();
            // Flexible height makes the list take the panel's leftover space, never less than 160.
            el.flexibleHeight = 1f;
            el.minHeight = 160f;
            el.preferredHeight = 300f;

            var scroll = go.AddComponent<UnityEngine.UI.ScrollRect>();
            var viewport = NewUI("Viewport", go.transform);
            _viewport = (RectTransform)viewport.transform;
            _viewport.anchorMin = Vector2.zero;
            _viewport.anchorMax = Vector2.one;
            _viewport.offsetMin = new Vector2(6f, 6f);
            _viewport.offsetMax = new Vector2(-6f, -6f);
            // RectMask2D clips rows to the viewport, inset 6 units on each side.
            viewport.AddComponent<UnityEngine.UI.RectMask2D>();

            var content = NewUI("Content", viewport.transform);
            _content = (RectTransform)content.transform;
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            // Top pivot and anchors mean anchoredPosition.y of 0 shows the first row, and larger
            // values scroll down; FollowSelection relies on this.
            _content.pivot = new Vector2(0.5f, 1f);
            _content.sizeDelta = Vector2.zero;
            _content.anchoredPosition = Vector2.zero;

            var layout = content.AddComponent<UnityEngine.UI.VerticalLayoutGroup>();
            layout.spacing = 2f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            var fitter = content.AddComponent<UnityEngine.UI.ContentSizeFitter>();
            // The fitter sizes the content to its rows' preferred height, which FollowSelection
            // uses as the scroll limit.
            fitter.verticalFit = UnityEngine.UI.ContentSizeFitter.FitMode.PreferredSize;

            scroll.viewport = _viewport;
            scroll.content = _content;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement keeps the content from being dragged past either end.
            scroll.movementType = UnityEngine.UI.ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 35f;
        }

        /// <summary>
        /// Replaces every row with one per track, up to MaxRows, and records the list so Refresh
        /// can detect the next change.
        /// </summary>
        private void RebuildList(List<TrackMeta> tracks)
        {
            _listSource = tracks;
            _highlightHex = null;
            _rows.Clear();
            // Children are taken from the end so indices stay valid; Destroy takes effect later in
            // the frame.
            for (int i = _content.childCount - 1; i >= 0; i--)
                Destroy(_content.GetChild(i).gameObject);

            // Example: 1200 tracks give 1000 rows plus a line reading "... and 200 more (use
            // Next/Prev)".
            int show = Math.Min(tracks.Count, MaxRows);
            for (int i = 0; i < show; i++)
            {
                var track = tracks[i];
                var row = NewUI("Song" + i, _content);
                var bg = row.AddComponent<UnityEngine.UI.Image>();
                bg.color = Color.white; // multiplied by the button color tints
                var button = row.AddComponent<UnityEngine.UI.Button>();
                button.targetGraphic = bg;
                // Starts from Unity's default color block and overrides every state, so unset
                // fields keep default values.
                var cols = UnityEngine.UI.ColorBlock.defaultColorBlock;
                cols.normalColor = new Color(1f, 1f, 1f, 0.03f);
                cols.highlightedColor = new Color(1f, 1f, 1f, 0.16f);
                cols.selectedColor = new Color(1f, 0.85f, 0.45f, 0.22f);
                cols.pressedColor = new Color(1f, 0.85f, 0.45f, 0.35f);
                cols.disabledColor = new Color(1f, 1f, 1f, 0.02f);
                cols.colorMultiplier = 1f;
                cols.fadeDuration = 0.05f;
                button.colors = cols;
                // Rows navigate up and down only.
                button.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.Vertical };
                // Each row's listener captures its own track and refreshes the page after playing
                // it.
                button.onClick.AddListener(() =>
                {
                    try { RadioActions.PlayTrack(track); Refresh(); }
                    catch (Exception ex) { Plugin.Log.LogWarning("Radio page song click: " + ex.Message); }
                });
                var el = row.AddComponent<UnityEngine.UI.LayoutElement>();
                el.preferredHeight = 36f;
                el.minHeight = 36f;

                var tgo = NewUI("Text", row.transform);
                var rect = (RectTransform)tgo.transform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = new Vector2(12f, 0f);
                rect.offsetMax = new Vector2(-12f, 0f);
                var tm = tgo.AddComponent<TMPro.TextMeshProUGUI>();
                if (_font != null) tm.font = _font;
                if (_fontMat != null) tm.fontSharedMaterial = _fontMat;
                tm.fontSize = 22f;
                tm.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
                tm.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
                tm.overflowMode = TMPro.TextOverflowModes.Ellipsis;
                tm.raycastTarget = false;
                tm.color = TextColor;
                // Rows are numbered from 1; the length is added only when the duration is
                // positive.
                tm.text = (i + 1) + ".  " + track.Title
                    + (track.Duration > 0f ? "   (" + Util.Time(track.Duration) + ")" : "");
                // Rows are recorded with their track so the highlight can be changed without
                // rebuilding.
                _rows.Add((track, tm));
            }

            if (tracks.Count > MaxRows)
                Text(_content, "More", "... and " + (tracks.Count - MaxRows) + " more (use Next/Prev)",
                    20f, TMPro.TextAlignmentOptions.Left, 30f, DimColor);

            // Scrolls back to the top after a rebuild.
            _content.anchoredPosition = Vector2.zero;
        }

        // --- lifecycle ---

        internal void HookPauseAction(GUIManager gui)
        {
            _gui = gui;
            gui.PauseAction += OnPauseAction;
        }

        private void OnEnable() { Showing = true; }

        private void OnDisable() { Showing = false; }

        private void OnDestroy()
        {
            Showing = false;
            if (_gui != null) _gui.PauseAction -= OnPauseAction;
            // Disposes each game volume setting created by VolumeRow.
            foreach (var s in _volumes)
                s.Dispose();
        }

        /// <summary>
        /// Failures here go to the verbose log only.
        /// </summary>
        private void OnPauseAction()
        {
            try { Refresh(); }
            catch (Exception ex) { Plugin.Verbose("Radio page refresh on pause: " + ex.Message); }
        }

        internal void Open()
        {
            // Does nothing when there is no handler or this page is already current.
            if (_handler == null || _handler.currentPage == this) return;
            _handler.TransistionToPage(this, new SetActivePageTransistion());
        }

        private void Back()
        {
            if (_handler == null || _main == null) return;
            _handler.TransistionToPage(_main, new SetActivePageTransistion());
        }

        /// <summary>
        /// The parent is always the main pause page, reached with the same transition that Back
        /// uses.
        /// </summary>
        public (UIPage, PageTransistion) GetParentPage()
        {
            return (_main, new SetActivePageTransistion());
        }

        public GameObject GetFirstSelectedGameObject()
        {
            // Play is the first button selected with a controller; null if Build has not set it.
            return _playBtn != null ? _playBtn.gameObject : null;
        }

        public override void OnPageEnter()
        {
            base.OnPageEnter();
            foreach (var c in _cells)
                if (c != null) c.FadeIn();
            // Clearing these makes the next Update refresh at once and re-check the current
            // selection for scrolling.
            _lastFollowed = null;
            _nextRefresh = 0f;
            try { Refresh(); }
            catch (Exception ex) { Plugin.Log.LogWarning("Radio page: " + ex.Message); }
        }

        private void Update()
        {
            try
            {
                // Unscaled time keeps advancing when Time.timeScale is zero, so the 0.2 s throttle
                // still works while the game is paused.
                if (Time.unscaledTime >= _nextRefresh)
                {
                    _nextRefresh = Time.unscaledTime + 0.2f;
                    Refresh();
                }
                FollowSelection();
            }
            catch (Exception ex)
            {
                if (!_errorLogged)
                {
                    _errorLogged = true;
                    Plugin.Log.LogWarning("Radio page update: " + ex);
                }
            }
        }

        /// <summary>
        /// Rewrites every dynamic part of the page from the session. With no session or no own
        /// radio, only the two now-playing texts change and the method returns early.
        /// </summary>
        private void Refresh()
        {
            RadioSession s = RadioSession.Instance;
            if (s == null || s.Mine == null)
            {
                _nowTitle.text = "Player Radio is not running";
                _nowTime.text = "";
                return;
            }

            var own = s.Mine;
            RadioState st = own.State;
            if (st.Current != null)
            {
                _nowTitle.text = (st.Playing ? "Playing:  " : "Paused:  ") + st.Current.Title;
                string blocked = own.Blocker(s);
                float dur = own.Duration;
                // The position is capped at the duration; when the duration is zero or less the
                // cap is float.MaxValue, so no cap applies.
                float pos = Mathf.Min(st.PositionAt(RadioSession.Now), dur > 0f ? dur : float.MaxValue);
                // A non-null blocker message replaces the time text, for example "1:05 / 3:20".
                _nowTime.text = blocked ?? (Util.Time(pos) + " / " + Util.Time(dur));
            }
            else
            {
                _nowTitle.text = "Your radio is off";
                _nowTime.text = s.MyTracks.Count == 0
                    ? "No songs yet: press OPEN MUSIC FOLDER, copy mp3/wav/ogg files in, they show up below."
                    : "Press PLAY or pick a song below. Everyone near you hears it.";
            }

            SetLabel(_playBtn, st.Playing ? "PAUSE" : "PLAY");
            SetLabel(_muteBtn, s.OthersMuted ? "UNMUTE OTHER RADIOS" : "MUTE OTHER RADIOS");

            string status = s.Library != null ? s.Library.ScanStatus : null;
            // Example: 12 tracks and status "Scanning" give "YOUR SONGS (12)  -  Scanning"; an
            // empty status adds nothing.
            _songsHeader.text = "YOUR SONGS (" + s.MyTracks.Count + ")"
                + (string.IsNullOrEmpty(status) ? "" : "  -  " + status);

            // Refresh the row highlight in place. Rebuild only when the library changes
            // (tracked by reference), never every 200 ms.
            if (!ReferenceEquals(_listSource, s.MyTracks))
                RebuildList(s.MyTracks);
            string hi = st.CurrentHex ?? "";
            // Recolors all rows only when the playing track changes; a row matches when its hex
            // equals the current one.
            if (hi != _highlightHex)
            {
                _highlightHex = hi;
                foreach (var (track, label) in _rows)
                    label.color = track.Hex == hi ? AccentColor : TextColor;
            }

            foreach (var v in _volumes)
                v.SyncFromConfig();
            foreach (var (slider, entry, label, name) in _plainSliders)
            {
                float v = Mathf.Clamp01(entry.Value);
                // The slider is moved only when it differs by more than 0.001, so Refresh does not
                // fight a drag in progress.
                if (Mathf.Abs(slider.value - v) > 0.001f)
                    slider.SetValueWithoutNotify(v);
                label.text = name + "  " + Mathf.RoundToInt(v * 100f) + "%";
            }
        }

        /// <summary>
        /// Skips the assignment when the text is unchanged, so the 200 ms refresh does not rewrite
        /// identical labels.
        /// </summary>
        private static void SetLabel(Button b, string label)
        {
            if (b == null) return;
            var t = b.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (t != null && t.text != label) t.text = label;
        }

        /// <summary>Keep a game-selected row inside the scroll viewport.</summary>
        private void FollowSelection()
        {
            var es = UnityEngine.EventSystems.EventSystem.current;
            GameObject sel = es != null ? es.currentSelectedGameObject : null;
            // Each new selection is checked once; only direct children of the list content, which
            // are song rows or the summary line, are scrolled to.
            if (sel == null || sel == _lastFollowed) return;
            _lastFollowed = sel;
            if (sel.transform.parent != _content) return;

            var rect = (RectTransform)sel.transform;
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            // Corners are taken into viewport space: index 0 is bottom-left, index 1 is top-left.
            float bottom = _viewport.InverseTransformPoint(corners[0]).y;   // bottom-left corner
            float top = _viewport.InverseTransformPoint(corners[1]).y;      // top-left corner
            Rect view = _viewport.rect;

            var pos = _content.anchoredPosition;
            // A row above the view lowers y to scroll up by the overshoot; a row below raises y to
            // scroll down; a fully visible row changes nothing.
            if (top > view.yMax) pos.y -= top - view.yMax;
            else if (bottom < view.yMin) pos.y += view.yMin - bottom;
            else return;

            // Example: content 800 high in a 300 high view allows y from 0 to 500; content shorter
            // than the view allows only 0.
            float max = Mathf.Max(0f, _content.rect.height - view.height);
            pos.y = Mathf.Clamp(pos.y, 0f, max);
            _content.anchoredPosition = pos;
        }
    }
}

/*
 * BepInEx entry point that wires the mod together when the plugin loads. Awake sets the shared
 * Instance and Log, then binds every setting and upgrades an older config file. Next it applies
 * each Harmony patch class on its own and creates a hidden object that survives scene loads and
 * hosts the session, HUD and game-music ducker components. The static ConfigEntry fields are the
 * settings store that the rest of the mod reads. OnDestroy undoes the music ducking so the game's
 * own music is restored when the plugin goes away.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PlayerRadio
{
    /// <summary>
    /// Player Radio: every player carries their own radio playing their own music folder,
    /// heard by the players near them.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, and BepInEx names the plugin's config file after
        /// it.
        /// </summary>
        public const string Guid = "com.talrivio.playerradio";
        public const string Name = "Player Radio";
        /// <summary>
        /// Written into the load log together with Name.
        /// </summary>
        public const string Version = "0.2.1";

        /// <summary>
        /// Null until Awake runs; holds the one loaded plugin.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Static alias of the plugin's logger so static classes and patches can log; it is null
        /// before Awake assigns it.
        /// </summary>
        internal static ManualLogSource Log;

        // Bound in BindConfig and read by the rest of the mod.
        internal static ConfigEntry<string> KeyPlayPause, KeySkip, KeyPrevious;
        /// <summary>
        /// Every Key* entry holds an input control path string such as "&lt;Keyboard&gt;/f8", not a
        /// parsed binding.
        /// </summary>
        internal static ConfigEntry<string> KeyMuteOthers;
        internal static ConfigEntry<string> KeyVolumeDown, KeyVolumeUp, KeyOpenMusicFolder;
        /// <summary>
        /// The volume entries are limited to the ranges given in BindConfig, so the volumes stay
        /// within 0..1 and a step within 0.01..0.5.
        /// </summary>
        internal static ConfigEntry<float> MyRadioVolume, OtherRadiosVolume, VolumeStep;
        internal static ConfigEntry<float> MaxDistance, MinDistance;
        internal static ConfigEntry<string> MixerGroupName;
        internal static ConfigEntry<string> ExcludeFromDucking;
        internal static ConfigEntry<bool> DuckDuringCinematics;
        internal static ConfigEntry<bool> DuckGameMusic;
        /// <summary>When on, OTHER players' radios only duck the game music when clearly within earshot.</summary>
        internal static ConfigEntry<bool> DuckOnlyWhenInRange;
        internal static ConfigEntry<float> GameMusicDuckVolume;
        internal static ConfigEntry<bool> EnableStreaming;
        /// <summary>
        /// Rates are in KB/s and are bounded by their AcceptableValueRange: upload 8..256, download
        /// 8..512.
        /// </summary>
        internal static ConfigEntry<int> StreamRateKBps, DownloadRateKBps;
        internal static ConfigEntry<int> MaxStreamFileMB;
        internal static ConfigEntry<int> CacheSizeMB;
        /// <summary>
        /// An empty string means the default folder under BepInEx's config folder.
        /// </summary>
        internal static ConfigEntry<string> MusicFolderOverride;
        internal static ConfigEntry<bool> ShowHud, ShowKeyHints;
        internal static ConfigEntry<bool> ShowNearbyRadios;
        internal static ConfigEntry<bool> MarkRadioCarrierName;
        internal static ConfigEntry<bool> PauseMenuPage, DumpPauseMenu;
        /// <summary>
        /// Holds "x,y" text, or an empty string for the automatic position.
        /// </summary>
        internal static ConfigEntry<string> PauseMenuButtonPosition;
        internal static ConfigEntry<bool> VerboseLogging;

        /// <summary>
        /// Used only by ApplyPatch; every patch is registered under the plugin's Guid.
        /// </summary>
        private Harmony _harmony;
        private GameObject _host;

        /// <summary>
        /// Log is assigned before BindConfig because MigrateConfig logs, and config is bound before
        /// patches and components are created so they find the entries filled in.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            BindConfig();
            Log.LogInfo(Name + " " + Version + " by Talrivio loading (Unity " + Application.unityVersion + ").");

            // Patches are applied one class at a time instead of all at once, so a single failure
            // doesn't block the rest.
            _harmony = new Harmony(Guid);
            // A patch that did not apply is skipped (logged) rather than disabling the whole mod.
            ApplyPatch(typeof(Patch_CharacterAwake));
            // Death and zombifying are separate patch classes, so one can fail on its own while
            // the other still works.
            ApplyPatch(typeof(Patch_CharacterDie));
            ApplyPatch(typeof(Patch_CharacterZombify));
            ApplyPatch(typeof(Patch_CharacterInteractibleName));
            ApplyPatch(typeof(Patch_PauseMenuMainPage));

            // A hidden DontDestroyOnLoad host keeps the mod's components alive across scene loads.
            _host = new GameObject("PlayerRadio");
            // Keeps the host and its components alive across scene loads, so the radio session
            // survives level changes.
            UnityEngine.Object.DontDestroyOnLoad(_host);
            // Hides the host from the scene hierarchy and keeps it out of saved scenes.
            _host.hideFlags = HideFlags.HideAndDontSave;
            // All three components live on the same host and so share its lifetime.
            _host.AddComponent<RadioSession>();
            _host.AddComponent<RadioHud>();
            _host.AddComponent<GameMusicDucker>();

            Log.LogInfo(Name + " loaded. Music folder: " + TrackLibrary.ResolveMusicDir());
        }

        /// <summary>
        /// Sets the shared duck gain back to 1 first, then asks any live ducker to restore the game
        /// audio it had lowered.
        /// </summary>
        private void OnDestroy()
        {
            GameMusicDucker.SharedGain = 1f;
            if (GameMusicDucker.Instance != null) GameMusicDucker.Instance.RestoreAll("plugin unload");
        }

        /// <summary>
        /// CreateClassProcessor reads the [HarmonyPatch] attributes on the given class and patches
        /// the target method they name; an exception, such as a missing target method, becomes a
        /// warning and that patch is skipped.
        /// </summary>
        private void ApplyPatch(Type patchClass)
        {
            try
            {
                _harmony.CreateClassProcessor(patchClass).Patch();
                Log.LogInfo("Harmony patch applied: " + patchClass.Name);
            }
            catch (Exception e)
            {
                Log.LogWarning("Harmony patch " + patchClass.Name + " failed (game update?): " + e.Message);
            }
        }

        private void BindConfig()
        {
            // Config.Bind returns the value already stored in the file when there is one, so the
            // defaults here only fill a new or missing entry.
            KeyPlayPause = Config.Bind(
                "Hotkeys", "PlayPause", "<Keyboard>/f5",
                "Play / pause YOUR radio (plays your Music folder from your character; everyone nearby hears it). Unity Input System control path, e.g. <Keyboard>/f5, <Keyboard>/numpad5, <Mouse>/forwardButton.");
            KeySkip = Config.Bind(
                "Hotkeys", "Skip", "<Keyboard>/f7",
                "Your radio: next track. Unity Input System control path, e.g. <Keyboard>/f5, <Keyboard>/numpad5, <Mouse>/forwardButton.");
            KeyPrevious = Config.Bind(
                "Hotkeys", "Previous", "<Keyboard>/f6",
                "Your radio: previous track (restarts the current track if more than 3 s in). Unity Input System control path, e.g. <Keyboard>/f5, <Keyboard>/numpad5, <Mouse>/forwardButton.");
            KeyMuteOthers = Config.Bind(
                "Hotkeys", "ToggleOtherRadios", "<Keyboard>/f8",
                "Mute / unmute OTHER players' radios for you only (not saved; resets on restart). Unity Input System control path, e.g. <Keyboard>/f5, <Keyboard>/numpad5, <Mouse>/forwardButton.");
            KeyVolumeDown = Config.Bind(
                "Hotkeys", "VolumeDown", "<Keyboard>/f9",
                "Lower the volume of YOUR radio as you hear it (local only). Unity Input System control path, e.g. <Keyboard>/f5, <Keyboard>/numpad5, <Mouse>/forwardButton.");
            KeyVolumeUp = Config.Bind(
                "Hotkeys", "VolumeUp", "<Keyboard>/f10",
                "Raise the volume of YOUR radio as you hear it (local only). Unity Input System control path, e.g. <Keyboard>/f5, <Keyboard>/numpad5, <Mouse>/forwardButton.");
            KeyOpenMusicFolder = Config.Bind(
                "Hotkeys", "OpenMusicFolder", "<Keyboard>/f4",
                "Open your Music folder in File Explorer (works in menus too). Unity Input System control path, e.g. <Keyboard>/f5, <Keyboard>/numpad5, <Mouse>/forwardButton.");

            // The AcceptableValueRange in each ConfigDescription bounds the value BepInEx accepts
            // for that entry.
            MyRadioVolume = Config.Bind("Audio", "MyRadioVolume", 0.70f,
                new ConfigDescription("How loud YOUR radio is for you (local only; F9/F10). Also scaled by the game's Master/Music sliders.", new AcceptableValueRange<float>(0f, 1f)));
            OtherRadiosVolume = Config.Bind("Audio", "OtherRadiosVolume", 0.70f,
                new ConfigDescription("How loud OTHER players' radios are for you (local only).", new AcceptableValueRange<float>(0f, 1f)));
            VolumeStep = Config.Bind("Audio", "VolumeStep", 0.10f,
                new ConfigDescription("Volume change per key press.", new AcceptableValueRange<float>(0.01f, 0.5f)));
            MaxDistance = Config.Bind("Audio", "MaxDistance", 60f,
                new ConfigDescription("Distance (m) at which a radio becomes inaudible.", new AcceptableValueRange<float>(5f, 500f)));
            MinDistance = Config.Bind("Audio", "MinDistance", 3f,
                new ConfigDescription("Distance (m) within which a radio plays at full volume.", new AcceptableValueRange<float>(0.5f, 50f)));
            MixerGroupName = Config.Bind("Audio", "MixerGroup", "Music",
                "Name of the game's audio mixer group to route the radio through (so the game's volume sliders apply). Falls back to the SFX group, then Master.");
            DuckGameMusic = Config.Bind("Audio", "DuckGameMusic", true,
                "Fade the game's own background music out (~1.5 s) while your radio plays or another player's radio is audible near you (deeper the closer it is), and back in (~2 s) afterwards. Only affects your client.");
            // The level the game music drops to while ducked: 0 silences it and 1 leaves it
            // unchanged.
            GameMusicDuckVolume = Config.Bind("Audio", "GameMusicDuckVolume", 0f,
                new ConfigDescription("Game music level while ducked (0 = silent, 1 = no change).", new AcceptableValueRange<float>(0f, 1f)));
            DuckOnlyWhenInRange = Config.Bind("Audio", "DuckOnlyWhenInRange", false,
                "Stricter ducking for OTHER players' radios: only duck (fully) when you are clearly within earshot. Off = duck in proportion to how loud the nearest radio is. Your own radio always ducks.");
            ExcludeFromDucking = Config.Bind("Audio", "ExcludeFromDucking", "Ambience",
                "Comma-separated name parts: game audio objects or clips whose name contains one of these are never ducked (case-insensitive).");
            DuckDuringCinematics = Config.Bind("Audio", "DuckDuringCinematics", true,
                "Lower radios while the game plays a cinematic.");

            // Streaming, rate, size and cache limits are all bound here; the code that enforces
            // them uses these entries.
            EnableStreaming = Config.Bind("Network", "EnableStreaming", true,
                "Send/receive track files to/from players who are missing them (uses the game's Photon connection; kept slow on purpose).");
            StreamRateKBps = Config.Bind("Network", "StreamRateKBps", 64,
                new ConfigDescription("Upload rate limit for sending tracks to others, in KB/s (total across all recipients; each recipient also gets at most its requested rate).", new AcceptableValueRange<int>(8, 256)));
            MaxStreamFileMB = Config.Bind("Network", "MaxStreamFileMB", 25,
                new ConfigDescription("Largest track file that will be sent or accepted, in MB.", new AcceptableValueRange<int>(1, 100)));
            // Bounded to 50..10000 MB.
            CacheSizeMB = Config.Bind("Network", "CacheSizeMB", 500,
                new ConfigDescription("Maximum size of the downloaded-track cache, in MB (oldest files are deleted first).", new AcceptableValueRange<int>(50, 10000)));
            DownloadRateKBps = Config.Bind("Network", "DownloadRateKBps", 128,
                new ConfigDescription("Total download rate you ask senders for, in KB/s (shared between up to 2 simultaneous downloads).", new AcceptableValueRange<int>(8, 512)));
            MusicFolderOverride = Config.Bind("Library", "MusicFolder", "",
                "Optional absolute path to your music folder. Empty = BepInEx/config/PlayerRadio/Music.");

            ShowHud = Config.Bind("UI", "ShowHud", true, "Show the small radio overlay (your radio, transfers, nearby radios).");
            ShowKeyHints = Config.Bind("UI", "ShowKeyHints", true, "Show hotkey hints in the overlay.");
            ShowNearbyRadios = Config.Bind("UI", "ShowNearbyRadios", true,
                "List other players' radios playing near you (owner, title, distance) in the overlay.");
            MarkRadioCarrierName = Config.Bind("UI", "MarkRadioCarrierName", true,
                "Append [Radio] to the name shown when looking at a player whose radio is playing.");
            PauseMenuPage = Config.Bind("UI", "PauseMenuPage", true,
                "Add a RADIO button and page to the pause menu.");
            // An empty value means the button goes one step below the menu's last button.
            PauseMenuButtonPosition = Config.Bind("UI", "PauseMenuButtonPosition", "",
                "Position \"x,y\" of the RADIO button in the pause menu. Empty = one step below the menu's last button.");
            VerboseLogging = Config.Bind("Debug", "VerboseLogging", false,
                "Log every state change, transfer step and drift correction.");
            DumpPauseMenu = Config.Bind("Debug", "DumpPauseMenuHierarchy", false,
                "Log the pause menu's object hierarchy once when the RADIO button is added.");

            // Defaults to 1, so an old file without this entry and a brand-new config both go
            // through MigrateConfig once; a new file passes through harmlessly because its keys
            // are the new defaults.
            ConfigVersion = Config.Bind("Internal", "ConfigVersion", 1,
                "Used by Player Radio to upgrade old settings. Don't change.");
            MigrateConfig();
        }

        /// <summary>
        /// Declared after BindConfig but assigned inside it, before MigrateConfig reads it.
        /// </summary>
        internal static ConfigEntry<int> ConfigVersion;
        /// <summary>
        /// Configs at this version or above skip migration entirely.
        /// </summary>
        private const int CurrentConfigVersion = 2;

        /// <summary>Upgrades a config file that was written by an older version of this mod, without touching anything the user deliberately changed.</summary>
        private void MigrateConfig()
        {
            int v = ConfigVersion.Value;
            // Already upgraded, so nothing is changed or saved.
            if (v >= CurrentConfigVersion) return;
            try
            {
                // Each upgrade step is guarded by the version it started from, so steps for later
                // versions can sit after this block.
                if (v < 2)
                {
                    // Older versions shipped Play = F6 and Previous = F5. Only swap them if BOTH keys are still at those exact old defaults - anyone who remapped either one is left alone.
                    bool swappedDefaults = string.Equals(KeyPlayPause.Value?.Trim(), "<Keyboard>/f6", StringComparison.OrdinalIgnoreCase)
                                           && string.Equals(KeyPrevious.Value?.Trim(), "<Keyboard>/f5", StringComparison.OrdinalIgnoreCase);
                    // Example: PlayPause "<keyboard>/F6 " and Previous "<Keyboard>/f5" count as
                    // the old defaults because the compare trims and ignores case; if PlayPause
                    // were f4, neither key would be changed.
                    if (swappedDefaults)
                    {
                        KeyPlayPause.Value = "<Keyboard>/f5";
                        KeyPrevious.Value = "<Keyboard>/f6";
                        Log.LogInfo("Config upgrade: play/pause is now F5 and previous is now F6 (swapped from the old defaults).");
                    }
                    else Log.LogInfo("Config upgrade: keeping your play/pause (" + KeyPlayPause.Value + ") and previous (" + KeyPrevious.Value + ") keys.");

                    // These three settings no longer exist. ConfigFile keeps them as orphaned
                    // entries, so drop them before the file is saved below.
                    var orphans = typeof(ConfigFile).GetProperty("OrphanedEntries",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
                        ?.GetValue(Config, null) as System.Collections.Generic.Dictionary<ConfigDefinition, string>;
                    // If the OrphanedEntries property isn't found, or isn't that dictionary type,
                    // the as-cast gives null and the cleanup is skipped without error.
                    if (orphans != null)
                    {
                        int n = 0;
                        // Remove returns true only for entries actually present, so n counts the
                        // settings that were really dropped.
                        foreach (ConfigDefinition gone in new[] {
                            new ConfigDefinition("Audio", "Volume"),
                            new ConfigDefinition("Hotkeys", "TakeOver"),
                            new ConfigDefinition("Network", "SourceHandoff") })
                            if (orphans.Remove(gone)) n++;
                        if (n > 0) Log.LogInfo("Config upgrade: removed " + n + " setting(s) that no longer exist.");
                    }
                }
            }
            catch (Exception e) { Log.LogWarning("Config upgrade failed: " + e.Message); }
            // Runs after the catch, so the version is raised even when an upgrade step threw, and
            // the upgrade is not tried again.
            ConfigVersion.Value = CurrentConfigVersion;
            // Writes the new version and the pruned orphan list to the config file.
            Config.Save();
        }

        /// <summary>
        /// Checks VerboseLogging for null so calls made before BindConfig are dropped instead of
        /// throwing.
        /// </summary>
        internal static void Verbose(string msg)
        {
            if (VerboseLogging != null && VerboseLogging.Value) Log.LogInfo("[v] " + msg);
        }
    }
}

// The game's world in its plainest form (HOST.md): the audio mixer and the game's singletons, a
// level with the local character, its camera listener and the game's music, the input bindings.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

static class World
{
    /// <summary>
    /// The scene loaded at start-up. Build treats every name except "Title" as a level.
    /// </summary>
    public const string FirstLevel = "Level";
    /// <summary>
    /// Build runs on every scene load and needs the nickname after Start has returned.
    /// </summary>
    static string _nick;
    /// <summary>
    /// Set by each level's Build. A Title load does not reset it.
    /// </summary>
    public static Character Local { get; private set; }

    public static void Start(string nick)
    {
        _nick = nick;
        // The devices are added before the bindings that refer to them.
        InputSystem.AddDevice<Keyboard>();
        InputSystem.AddDevice<Mouse>();
        InputSystem.actions = Bindings();

        var mixer = new AudioMixer("GameMixer");
        var master = mixer.AddGroup("Master");
        mixer.AddGroup("Music");
        var sfx = mixer.AddGroup("SFX");
        mixer.AddGroup("Voice");
        // All four parameters start at 0, which is unattenuated on Unity's decibel scale.
        foreach (var p in new[] { "MasterVolume", "MusicVolume", "SFXVolume", "VoiceVolume" }) mixer.SetFloat(p, 0f);

        var game = new GameObject("Game");
        // Survives scene loads, so StaticReferences and SFX_Player persist. Build reads the mixer
        // back through StaticReferences.Instance.
        UnityEngine.Object.DontDestroyOnLoad(game);
        game.AddComponent<StaticReferences>().masterMixerGroup = master;
        game.AddComponent<SFX_Player>().defaultMixerGroup = sfx;
        // From here on, each LoadScene fills the new scene through Build.
        SceneManager.SceneContents = Build;
    }

    static InputActionAsset Bindings()
    {
        var asset = new InputActionAsset { name = "InputSystem_Actions" };
        var map = new InputActionMap("Player");
        // One action per call, bound to every path given, all in the Keyboard&Mouse group.
        void Bind(string action, params string[] paths)
        {
            var a = new InputAction(action);
            foreach (var p in paths) a.bindings.Add(new InputBinding { path = p, groups = "Keyboard&Mouse" });
            map.actions.Add(a);
        }
        Bind("Jump", "<Keyboard>/space");
        Bind("Interact", "<Keyboard>/e");
        Bind("Ping", "<Mouse>/middleButton");
        Bind("Emote", "<Keyboard>/f8");
        asset.actionMaps.Add(map);
        return asset;
    }

    /// <summary>The objects of a scene; "Title" is the main menu, any other name a level.</summary>
    static void Build(string scene)
    {
        // Start created the Music group, so FindMatchingGroups returns it, and [0] takes the first
        // match.
        var mixer = StaticReferences.Instance.masterMixerGroup.audioMixer;
        var music = mixer.FindMatchingGroups("Music")[0];
        // Every scene gets a fresh PeakHandler; Net's cinematic command reaches it through
        // PeakHandler.Instance.
        new GameObject("PeakHandler").AddComponent<PeakHandler>();

        var amb = new GameObject("AmbienceAudio").AddComponent<AmbienceAudio>();
        // A single clip serves as both the beach stinger and the main music.
        var theme = Tone("climb_music_beach", 220f, 0.5f, 8f);
        amb.climbStingerBeach = theme;
        amb.mainMusic = Source(amb.gameObject, "MainMusic", theme, music);
        Source(amb.gameObject, "AmbienceLoop", Tone("Au_Wind_Loop", 90f, 0.3f, 5f), music);

        Menu.Build();
        // The title scene gets the menu and music but no character and no listener.
        if (scene == "Title") return;
        Local = Spawn(_nick, true, Vector3.zero);
        var cam = new GameObject("MainCamera");
        // Parented to the character at head height, so the listener moves with it.
        cam.transform.SetParent(Local.transform, false);
        cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        cam.AddComponent<AudioListener>();
    }

    static AudioSource Source(GameObject parent, string name, AudioClip clip, AudioMixerGroup group)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        var s = go.AddComponent<AudioSource>();
        // Looped and started at once, so it already shows as playing in PrintAudio.
        s.clip = clip; s.loop = true; s.outputAudioMixerGroup = group;
        s.Play();
        return s;
    }

    /// <summary>A generated sine tone: the game's clips are not shipped here.</summary>
    static AudioClip Tone(string name, float hz, float amp, float seconds)
    {
        // 22050 samples a second, mono, not streamed. Example: 8 s gives 176400 samples.
        int rate = 22050, n = (int)(rate * seconds);
        var clip = AudioClip.Create(name, n, 1, rate, false);
        var d = new float[n];
        // Sample i is amp·sin(2π·hz·i/rate). At 220 Hz one period spans about 100.2 samples.
        for (int i = 0; i < n; i++) d[i] = amp * (float)Math.Sin(2 * Math.PI * hz * i / rate);
        clip.SetData(d, 0);
        return clip;
    }

    /// <summary>A character with its torso, its name prompt and its PhotonView.</summary>
    public static Character Spawn(string nick, bool local, Vector3 at, int actor = 0)
    {
        // The PhotonView and its owner are set up before Character is added.
        var go = new GameObject("Character_" + nick);
        go.transform.position = at;
        var torso = new GameObject("Torso");
        torso.transform.SetParent(go.transform, false);
        torso.transform.localPosition = new Vector3(0f, 1.2f, 0f);
        torso.AddComponent<Bodypart>().partType = BodypartType.Torso;
        var view = go.AddComponent<Photon.Pun.PhotonView>();
        Net.SetOwner(view, local, actor);
        var c = go.AddComponent<Character>();
        c.characterName = nick;
        go.AddComponent<CharacterInteractible>().character = c;
        return c;
    }

    /// <summary>
    /// Does nothing when there is no local character.
    /// </summary>
    public static void Move(Vector3 to) { if (Local != null) Local.transform.position = to; }

    public static void PrintAudio()
    {
        Console.WriteLine("--- audio ---");
        // Only sources that are playing are listed, formatted in invariant culture so decimals use
        // a point.
        foreach (var s in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Where(s => s.isPlaying))
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "{0}: clip '{1}' time {2:0.00} volume {3:0.00} spatialBlend {4:0.00} min {5:0.0} max {6:0.0} group {7} level {8:0.0000}",
                s.gameObject.name, s.clip.name, s.time, s.volume, s.spatialBlend, s.minDistance, s.maxDistance,
                s.outputAudioMixerGroup != null ? s.outputAudioMixerGroup.name : "(none)", s.outputLevel));
        Console.WriteLine("--- end ---");
    }
}

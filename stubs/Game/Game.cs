// Stand-in for the game's own types (its Assembly-CSharp) that Player Radio reads or patches:
// characters with their body parts, death and zombify RPCs and the name prompt, the audio
// singletons and music sources, the cinematic flag. Members written from the plug-in's callers;
// the host (example/) builds the world from them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

namespace Zorro.Core
{
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }
        protected virtual void Awake() { Instance = (T)this; }
        protected virtual void OnDestroy() { if (Instance == this) Instance = null; }
    }
}

namespace Peak
{
    public class ScoutmasterSoulPillar : MonoBehaviour { public AudioSource music; }
}

public enum BodypartType { Hip, Torso, Head }

public class Bodypart : MonoBehaviour { public BodypartType partType; }

public class CharacterRagdoll { public Dictionary<BodypartType, Bodypart> partDict = new Dictionary<BodypartType, Bodypart>(); }

public class CharacterRefs { public CharacterRagdoll ragdoll = new CharacterRagdoll(); }

public class CharacterData { public bool dead, zombified; }

public class Character : MonoBehaviourPun
{
    public static Character localCharacter;
    public static List<Character> AllCharacters = new List<Character>();

    public string characterName;
    public bool isBot;
    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    public bool IsGhost;
    /// <summary>Where a body waits while its player is dead (far below the level).</summary>
    static readonly Vector3 DeathPosition = new Vector3(0f, -10000f, 0f);

    public bool IsLocal => photonView != null && photonView.IsMine;

    public static Vector3 DeathPos() => DeathPosition;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        foreach (var part in GetComponentsInChildren<Bodypart>(true)) refs.ragdoll.partDict[part.partType] = part;
        AllCharacters.Add(this);
        if (IsLocal) localCharacter = this;
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
    }

    /// <summary>The death RPC: the player is out, and the body goes to the death void.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Die()
    {
        data.dead = true;
        transform.position = DeathPos();
    }

    /// <summary>The player turns into a zombie: out, like a death.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishZombifying()
    {
        data.zombified = true;
        data.dead = true;
        transform.position = DeathPos();
    }

    /// <summary>Back up where the player is revived.</summary>
    public void RPCA_Revive(Vector3 at)
    {
        data.dead = false;
        data.zombified = false;
        transform.position = at;
    }
}

public class CharacterInteractible : MonoBehaviour
{
    public Character character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetName() => character != null ? character.characterName : "";
}

public class PeakHandler : Zorro.Core.Singleton<PeakHandler> { public bool isPlayingCinematic; }

public class StaticReferences : Zorro.Core.Singleton<StaticReferences> { public AudioMixerGroup masterMixerGroup; }

public class SFX_Player : MonoBehaviour
{
    public static SFX_Player instance;
    public AudioMixerGroup defaultMixerGroup;
    private void Awake() { instance = this; }
}

public class AmbienceAudio : MonoBehaviour
{
    public AudioSource mainMusic, stingerSource;
    public AudioClip[] startStinger, sunRiseStinger, sunSetStinger, nightStinger;
    public AudioClip climbStingerBeach, climbStingerTropics, climbStingerRoots, climbStingerAlpine, climbStingerMesa,
        climbStingerCaldera, climbStingerGloom, climbStingerKiln, climbStingerCitadel, climbStingerNadir, climbStingerPeak;
    public AudioClip tombClimb, tropicsSunrise, tropicsSunset, rootsSunrise, rootsSunset, alpineSunrise, alpineSunset,
        desertSunrise, desertSunset;
}

public class MyresAmbience : MonoBehaviour { public AudioSource fearMusic; }

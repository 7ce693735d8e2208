// The game's network part (HOST.md): joins the Photon room through the stand-in relay, keeps a
// Character for each other player where that player reports, runs deaths, turns and revivals on
// every client's copy; `join`, `leave`, `offline`, `die`, `zombify`, `revive`, `look`, `cinematic`.
// Each client reports its character's position on event EvPos (on change, at most 10 times a
// second, and once a second anyway); the death RPCs are events to the others.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

static class Net
{
    /// <summary>
    /// Photon leaves event codes below 200 to the game; OnEvent and Raise must agree on these four
    /// values.
    /// </summary>
    const byte EvPos = 101, EvDie = 102, EvZombify = 103, EvRevive = 104;
    /// <summary>
    /// Remote players' characters, keyed by actor number. An entry can outlive its character after
    /// a scene change, which is why Add and Remove test the value against null and not only the
    /// key.
    /// </summary>
    static readonly Dictionary<int, Character> Others = new Dictionary<int, Character>();
    /// <summary>
    /// The last position each remote actor reported. It is kept across scene loads so that a
    /// character spawned later appears there. An actor never heard from has no entry, so Add spawns
    /// it at Vector3.zero.
    /// </summary>
    static readonly Dictionary<int, Vector3> Reported = new Dictionary<int, Vector3>();
    /// <summary>
    /// _sent is the last position broadcast. _beforeDeath is where the local character stood when
    /// it first went down, and revive returns it there.
    /// </summary>
    static Vector3 _sent, _beforeDeath;
    /// <summary>
    /// Both are unscaled-time deadlines in seconds. Setting _nextBeat to 0 forces a position send
    /// on the next frame.
    /// </summary>
    static float _nextSend, _nextBeat;

    public static void Start(string nick, int relay)
    {
        if (relay > 0) PhotonNetwork.RelayPort = relay;
        PhotonNetwork.NickName = nick;
        var client = PhotonNetwork.Client;
        // Clear first drops what an earlier room left behind. The local player is skipped because
        // World builds that character itself.
        client.JoinedRoom += () =>
        {
            Clear();
            foreach (var p in client.Room.Players.Values.Where(p => !p.IsLocal)) Add(p);
            _nextBeat = 0;
        };
        client.LeftRoom += Clear;
        // Resetting the heartbeat sends our position at once, so the newcomer places us without
        // waiting up to a second.
        client.PlayerEntered += p => { Add(p); _nextBeat = 0; };
        client.PlayerLeft += p => { Remove(p.ActorNumber); Reported.Remove(p.ActorNumber); };
        client.EventReceived += OnEvent;
        Engine.BeforeFrame += SendPosition;
        // A scene load runs Build again. Add leaves alone any entry whose character still exists,
        // so here it only respawns those that are missing. The title scene holds no characters.
        SceneManager.sceneLoaded += (scene, mode) =>
        {
            if (scene.name == "Title" || !PhotonNetwork.InRoom) return;
            foreach (var p in client.Room.Players.Values.Where(p => !p.IsLocal)) Add(p);
            _nextBeat = 0;
        };
    }

    /// <summary>
    /// A local view gets owner 0; a remote view gets the actor number of the player it shows.
    /// </summary>
    public static void SetOwner(PhotonView view, bool local, int actor) => view.OwnerActorNr = local ? 0 : actor;

    public static void Join(string room) => PhotonNetwork.JoinOrCreateRoom(room, null, null);

    /// <summary>Spawns the player's character (in a level) where that player last reported.</summary>
    static void Add(Player p)
    {
        // No characters in the title scene; the sceneLoaded handler adds them once a level loads.
        if (SceneManager.GetActiveScene().name == "Title") return;
        // Add is called from both JoinedRoom and sceneLoaded, so a player who already has a live
        // character is left as is.
        if (Others.TryGetValue(p.ActorNumber, out var c) && c != null) return;
        Reported.TryGetValue(p.ActorNumber, out var at);
        Others[p.ActorNumber] = World.Spawn(p.NickName, false, at, p.ActorNumber);
    }

    static void Remove(int actor)
    {
        // The key is removed even when the character is already gone.
        if (Others.TryGetValue(actor, out var c) && c != null) UnityEngine.Object.Destroy(c.gameObject);
        Others.Remove(actor);
    }

    static void Clear()
    {
        // The keys are copied first because Remove changes the dictionary during the loop.
        foreach (var a in Others.Keys.ToList()) Remove(a);
        Reported.Clear();
    }

    /// <summary>
    /// ReceiverGroup.Others never delivers to the sender, so every caller applies the change
    /// locally itself.
    /// </summary>
    static void Raise(byte code, object content = null)
        => PhotonNetwork.RaiseEvent(code, content, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, new SendOptions());

    /// <summary>
    /// Three boxed floats; OnEvent unboxes them with (float) casts, so the element type must stay
    /// float.
    /// </summary>
    static object[] Pack(Vector3 v) => new object[] { v.x, v.y, v.z };

    static void SendPosition()
    {
        var me = World.Local;
        if (!PhotonNetwork.InRoom || me == null) return;
        var pos = me.transform.position;
        float now = Time.unscaledTime;
        // A moving character sends at most every 0.1 s; a still one sends once a second. Example:
        // after a send at t=2.0, a move is sent from t=2.1 on, and at t=3.0 the position goes out
        // regardless.
        if ((pos != _sent && now >= _nextSend) || now >= _nextBeat)
        {
            Raise(EvPos, Pack(pos));
            _sent = pos; _nextSend = now + 0.1f; _nextBeat = now + 1f;
        }
    }

    static void OnEvent(EventData ev)
    {
        var a = ev.CustomData as object[];
        // The report is stored even when the sender has no character yet, as in the title scene,
        // so a later Add spawns it there.
        if (ev.Code == EvPos && a != null) Reported[ev.Sender] = new Vector3((float)a[0], (float)a[1], (float)a[2]);
        // Past this point, events from actors without a live character are dropped.
        if (!Others.TryGetValue(ev.Sender, out var c) || c == null) return;
        switch (ev.Code)
        {
            case EvPos: if (a != null) c.transform.position = Reported[ev.Sender]; break;
            case EvDie: c.RPCA_Die(); break;
            case EvZombify: c.FinishZombifying(); break;
            case EvRevive: if (a != null) c.RPCA_Revive(new Vector3((float)a[0], (float)a[1], (float)a[2])); break;
        }
    }

    public static void Run(string[] w)
    {
        var me = World.Local;
        switch (w[0])
        {
            case "join": Join(w[1]); break;
            case "leave": PhotonNetwork.LeaveRoom(); break;
            case "offline": PhotonNetwork.OfflineMode = true; break;
            case "die":
            case "zombify":
                if (me == null) { Console.WriteLine(w[0] + ": no character"); break; }
                // Only the first fall records a position, so zombifying an already dead character
                // keeps the spot from before the first death.
                if (!me.data.dead) _beforeDeath = me.transform.position;
                // The local copy changes first; the event then carries the change to the others.
                if (w[0] == "die") me.RPCA_Die(); else me.FinishZombifying();
                Raise(w[0] == "die" ? EvDie : EvZombify);
                break;
            case "revive":
                if (me == null || !me.data.dead) { Console.WriteLine("revive: not down"); break; }
                me.RPCA_Revive(_beforeDeath);
                Raise(EvRevive, Pack(_beforeDeath));
                break;
            case "look":
                // With no name given, the search looks for an empty name.
                var who = Character.AllCharacters.FirstOrDefault(c => c != null && c.characterName == (w.Length > 1 ? w[1] : ""));
                var tag = who != null ? who.GetComponent<CharacterInteractible>() : null;
                Console.WriteLine(tag != null ? "look: " + tag.GetName() : "look: nobody called " + (w.Length > 1 ? w[1] : ""));
                break;
            case "cinematic":
                // Only "on" turns the flag on; any other word, or none, turns it off.
                if (PeakHandler.Instance != null) PeakHandler.Instance.isPlayingCinematic = w.Length > 1 && w[1] == "on";
                break;
        }
    }
}

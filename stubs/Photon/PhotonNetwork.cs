// Stand-in for Photon PUN's Photon.Pun API: PhotonNetwork, PhotonView, MonoBehaviourPun and
// MonoBehaviourPunCallbacks, on top of one RelayClient (loopback relay, see Relay.cs).
// Host use: PhotonNetwork.RelayPort = port; PhotonNetwork.NickName = nick;
// PhotonNetwork.JoinOrCreateRoom(room, null, null); PhotonNetwork.LeaveRoom();
// PhotonNetwork.OfflineMode = true. Callbacks are raised on the main thread at the start of each
// frame (UnityEngine.Engine.BeforeFrame).
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public const string PunVersion = "2.45 (stand-in)";
        /// <summary>Stand-in setting: the loopback relay's port, read by JoinOrCreateRoom.</summary>
        public static int RelayPort = 5055;
        /// <summary>Stand-in: the client behind PhotonNetwork.</summary>
        public static readonly RelayClient Client = new RelayClient(RelayPort, "Player");
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static int SendRate { get; set; } = 30;
        public static int SerializationRate { get; set; } = 10;

        static readonly List<object> Targets = new List<object>();
        static bool _offline;

        static PhotonNetwork()
        {
            NetworkingClient.LoadBalancingPeer.client = Client;
            Client.JoinedRoom += () => Each<MonoBehaviourPunCallbacks>(t => t.OnJoinedRoom());
            Client.LeftRoom += () => Each<MonoBehaviourPunCallbacks>(t => t.OnLeftRoom());
            Client.PlayerEntered += p => Each<MonoBehaviourPunCallbacks>(t => t.OnPlayerEnteredRoom(p));
            Client.PlayerLeft += p => Each<MonoBehaviourPunCallbacks>(t => t.OnPlayerLeftRoom(p));
            Client.PropertiesUpdated += (p, h) => Each<MonoBehaviourPunCallbacks>(t => t.OnPlayerPropertiesUpdate(p, h));
            Client.EventReceived += ev => Each<IOnEventCallback>(t => t.OnEvent(ev));
            Engine.BeforeFrame += () => Client.Pump();
        }

        static void Each<T>(Action<T> call)
        {
            foreach (var t in Targets.ToArray())
                if (t is T x)
                    try { call(x); } catch (Exception e) { Engine.LogException(e); }
        }

        public static bool InRoom => Client.InRoom;
        public static Room CurrentRoom => Client.Room;
        /// <summary>Never null; ActorNumber -1 outside a room.</summary>
        public static Player LocalPlayer => Client.LocalPlayer;
        public static string NickName { get => LocalPlayer.NickName; set => LocalPlayer.NickName = value; }
        /// <summary>Room clock shared by every process on this machine (seconds).</summary>
        public static double Time => RelayClient.RoomTime;

        /// <summary>True leaves any room (OnLeftRoom follows); no offline room is made.</summary>
        public static bool OfflineMode
        {
            get => _offline;
            set { _offline = value; if (value) Client.Leave(); }
        }

        /// <summary>Joins ROOM on the relay at 127.0.0.1:RelayPort (started here if none listens); ends offline mode.</summary>
        public static bool JoinOrCreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby)
        {
            _offline = false;
            Client.Port = RelayPort;
            return Client.Join(roomName);
        }

        public static bool LeaveRoom(bool becomeInactive = true) => Client.Leave();

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (_offline) return false;
            raiseEventOptions = raiseEventOptions ?? RaiseEventOptions.Default;
            return Client.RaiseEvent(eventCode, eventContent, raiseEventOptions.TargetActors, raiseEventOptions.Receivers);
        }

        public static void AddCallbackTarget(object target) { if (target != null && !Targets.Contains(target)) Targets.Add(target); }
        public static void RemoveCallbackTarget(object target) => Targets.Remove(target);
    }

    /// <summary>Network identity of a GameObject. OwnerActorNr 0 (the default) means the local
    /// player, whatever its actor number; another number is that player in the current room.</summary>
    public class PhotonView : MonoBehaviour
    {
        public int OwnerActorNr;
        public bool IsMine => OwnerActorNr == 0 || OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;
        /// <summary>Null outside a room.</summary>
        public Player Owner => !PhotonNetwork.InRoom ? null
            : IsMine ? PhotonNetwork.LocalPlayer : PhotonNetwork.CurrentRoom.GetPlayer(OwnerActorNr);
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        /// <summary>The PhotonView beside this component, or null.</summary>
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);
        public virtual void OnJoinedRoom() { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
    }
}

// Stand-in for Photon PUN's data types (ExitGames.Client.Photon and Photon.Realtime): Hashtable,
// send options, event data, players, rooms and the client/peer objects the plug-in reads.
// Only what Player Radio and the example host call; written from those callers.
using System.Collections.Generic;
using System.Linq;

namespace ExitGames.Client.Photon
{
    /// <summary>Key/value table used for properties and event content; a missing key reads as null.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out var v) ? v : null;
            set => base[key] = value;
        }
        public override string ToString() => "{" + string.Join(", ", this.Select(kv => kv.Key + "=" + kv.Value)) + "}";
    }

    public enum DeliveryMode { Unreliable, Reliable, UnreliableUnsequenced, ReliableUnsequenced }

    /// <summary>How an event is sent. The loopback relay delivers everything reliably and in order.</summary>
    public struct SendOptions
    {
        public DeliveryMode DeliveryMode { get; set; }
        public byte Channel { get; set; }
    }

    /// <summary>An event as received: its code, content and the sender's actor number.</summary>
    public class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }
}

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;

    public enum ReceiverGroup { Others, All, MasterClient }

    public interface IOnEventCallback { void OnEvent(EventData photonEvent); }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();
        public int[] TargetActors { get; set; }
        public ReceiverGroup Receivers { get; set; }
    }

    public class RoomOptions { }
    public class TypedLobby { }

    /// <summary>A player in the room (or the local player outside any room, actor -1).</summary>
    public class Player
    {
        internal readonly RelayClient client;
        internal Player(RelayClient client, int actor, string nick, bool isLocal)
        {
            this.client = client; ActorNumber = actor; NickName = nick; IsLocal = isLocal;
        }
        public int ActorNumber { get; internal set; }
        /// <summary>Set it before joining: a change while in a room is not sent to the others.</summary>
        public string NickName { get; set; }
        public bool IsLocal { get; }
        public Hashtable CustomProperties { get; internal set; } = new Hashtable();

        /// <summary>Merges props (a null value removes the key) and sends them to the room.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet) => client.SetProperties(this, propertiesToSet);

        public override string ToString() => "#" + ActorNumber.ToString("00") + " '" + NickName + "'";

        internal static void Merge(Hashtable into, Hashtable changes)
        {
            foreach (var kv in changes)
                if (kv.Value == null) into.Remove(kv.Key); else into[kv.Key] = kv.Value;
        }
    }

    public class Room
    {
        internal Room(string name) { Name = name; }
        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;
        public Player GetPlayer(int id) => Players.TryGetValue(id, out var p) ? p : null;
    }

    public class LoadBalancingPeer
    {
        internal RelayClient client;
        /// <summary>Messages waiting to be written by the client's send thread.</summary>
        public int QueuedOutgoingCommands => client?.QueuedOutgoing ?? 0;
    }

    public class LoadBalancingClient
    {
        public LoadBalancingPeer LoadBalancingPeer { get; } = new LoadBalancingPeer();
    }
}

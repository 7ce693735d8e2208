// Stand-in for Photon PUN's LoadBalancingClient: one connection to the loopback relay (see Relay.cs).
//
// Use (PhotonNetwork runs one of these; a test can run its own, e.g. as a peer publishing pr.ver):
//   var c = new RelayClient(port, "Bot");          // connects on Join; starts the relay if none listens
//   c.LocalPlayer.SetCustomProperties(new Hashtable { { "pr.ver", "0.3.0" } }); // kept across rooms
//   c.PlayerEntered += p => ...;  c.EventReceived += ev => ...;   // also JoinedRoom, LeftRoom,
//                                                                 // PlayerLeft, PropertiesUpdated
//   c.Join("room");  c.PumpUntil(() => c.InRoom, 5);             // events fire only inside Pump
//   c.RaiseEvent(172, bytes, new[] { 1 });  c.Room.Players ...;  c.Leave();  c.Dispose();
// Network I/O runs on background threads; Pump() applies what arrived and raises the events on
// the calling thread (PhotonNetwork pumps its client from UnityEngine.Engine.BeforeFrame).
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public sealed class RelayClient : IDisposable
    {
        static readonly DateTime Epoch = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>The room clock: seconds since a fixed UTC epoch, the same in every process here.</summary>
        public static double RoomTime => (DateTime.UtcNow - Epoch).TotalSeconds;

        readonly ConcurrentQueue<(Link, byte[])> _inbox = new ConcurrentQueue<(Link, byte[])>();
        Link _link;
        bool _joining;
        int _leavesPending;  // "leave" sent, ack not yet back: older room messages are dropped
        bool _reportLeft;    // OnLeftRoom still to raise in the next Pump

        public RelayClient(int port, string nickName)
        {
            Port = port;
            LocalPlayer = new Player(this, -1, nickName, true);
        }

        public int Port { get; set; }
        public Player LocalPlayer { get; }
        public Room Room { get; private set; }
        public bool InRoom => Room != null;
        public int QueuedOutgoing => _link?.Queued ?? 0;

        public event Action JoinedRoom, LeftRoom;
        public event Action<Player> PlayerEntered, PlayerLeft;
        public event Action<Player, Hashtable> PropertiesUpdated;
        public event Action<EventData> EventReceived;

        bool Connect()
        {
            if (_link != null && !_link.Closed) return true;
            for (int i = 0; i < 40; i++)
            {
                var tcp = new TcpClient();
                try
                {
                    tcp.Connect(IPAddress.Loopback, Port);
                    _link = new Link(tcp, (link, frame) => _inbox.Enqueue((link, frame)));
                    _link.Start();
                    _leavesPending = 0;
                    return true;
                }
                catch (SocketException) { tcp.Dispose(); }
                if (!Relay.TryStart(Port)) Thread.Sleep(50);
            }
            Console.WriteLine("[Error  :    Photon] Cannot reach or start a relay on 127.0.0.1:" + Port);
            return false;
        }

        void Send(params object[] msg) => _link?.Send(Wire.Pack(msg));

        /// <summary>Joins (or creates) the room; leaves the current one first. JoinedRoom follows.</summary>
        public bool Join(string roomName)
        {
            Leave();
            if (!Connect()) return false;
            Send("join", roomName, LocalPlayer.NickName ?? "", LocalPlayer.CustomProperties);
            _joining = true;
            return true;
        }

        /// <summary>Leaves the room (or a join in progress); LeftRoom follows when one was joined.</summary>
        public bool Leave()
        {
            if (!InRoom && !_joining) return false;
            Send("leave");
            _leavesPending++;
            _reportLeft |= InRoom;
            Clear();
            return true;
        }

        void Clear()
        {
            Room = null; _joining = false;
            LocalPlayer.ActorNumber = -1;
        }

        internal bool SetProperties(Player p, Hashtable props)
        {
            if (props == null) return false;
            if (p.IsLocal) Player.Merge(p.CustomProperties, props);
            else if (!InRoom) return false;
            if (InRoom || _joining) Send("props", p.IsLocal ? 0 : p.ActorNumber, props);
            return true;
        }

        /// <summary>Sends an event to targetActors, or (when null) to the receivers group. False outside a room.</summary>
        public bool RaiseEvent(byte code, object content, int[] targetActors, ReceiverGroup receivers = ReceiverGroup.Others)
        {
            if (!InRoom) return false;
            Send("event", code, content, targetActors, (int)receivers);
            return true;
        }

        /// <summary>Applies what arrived and raises the events on this thread; returns the messages handled.</summary>
        public int Pump()
        {
            if (_reportLeft) { _reportLeft = false; LeftRoom?.Invoke(); }
            int n = 0;
            while (_inbox.TryDequeue(out var item))
            {
                n++;
                var (link, frame) = item;
                if (link != _link) continue;
                if (frame == null)
                {
                    _link = null; _leavesPending = 0;
                    bool was = InRoom;
                    Clear();
                    if (was) LeftRoom?.Invoke();
                    continue;
                }
                Handle(Wire.Unpack(frame));
            }
            return n;
        }

        void Handle(object[] msg)
        {
            string op = (string)msg[0];
            if (op == "left") { if (_leavesPending > 0) _leavesPending--; return; }
            if (_leavesPending > 0) return;
            if (op == "joined")
            {
                if (!_joining) return;
                _joining = false;
                var room = new Room((string)msg[1]);
                LocalPlayer.ActorNumber = (int)msg[2];
                foreach (object[] p in (object[])msg[3])
                    room.Players[(int)p[0]] = (int)p[0] == LocalPlayer.ActorNumber ? LocalPlayer : Remote(p[0], p[1], p[2]);
                Room = room;
                JoinedRoom?.Invoke();
                return;
            }
            if (!InRoom) return;
            switch (op)
            {
                case "entered":
                    var np = Remote(msg[1], msg[2], msg[3]);
                    Room.Players[np.ActorNumber] = np;
                    PlayerEntered?.Invoke(np);
                    break;
                case "gone":
                    if (Room.Players.Remove((int)msg[1], out var gone)) PlayerLeft?.Invoke(gone);
                    break;
                case "props": // target, changes, setter
                    var target = Room.GetPlayer((int)msg[1]);
                    if (target == null) break;
                    var changes = (Hashtable)msg[2];
                    // My own changes were merged when I set them.
                    if (!(target.IsLocal && (int)msg[3] == LocalPlayer.ActorNumber)) Player.Merge(target.CustomProperties, changes);
                    PropertiesUpdated?.Invoke(target, changes);
                    break;
                case "event": // code, sender, content
                    EventReceived?.Invoke(new EventData { Code = (byte)msg[1], Sender = (int)msg[2], CustomData = msg[3] });
                    break;
            }
        }

        Player Remote(object actor, object nick, object props)
            => new Player(this, (int)actor, (string)nick, false) { CustomProperties = (Hashtable)props ?? new Hashtable() };

        /// <summary>Pumps (sleeping briefly between rounds) until done() is true or the time is up.</summary>
        public bool PumpUntil(Func<bool> done, double timeoutSeconds)
        {
            var until = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (true)
            {
                Pump();
                if (done()) return true;
                if (DateTime.UtcNow > until) return false;
                Thread.Sleep(5);
            }
        }

        /// <summary>Closes the connection (the relay tells the room this player left).</summary>
        public void Dispose()
        {
            _link?.Close();
            _link = null;
            Clear();
        }
    }
}

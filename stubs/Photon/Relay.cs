// Stand-in for Photon PUN's game server (the Photon cloud): a small relay on 127.0.0.1:PORT run
// on background threads inside the first process that finds no relay there. It keeps rooms by
// name, actor numbers (from 1, in join order), nicknames and player properties, and forwards events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    internal sealed class Relay
    {
        static readonly Dictionary<int, Relay> Running = new Dictionary<int, Relay>();

        sealed class Member { public Link Link; public string Room; public int Actor; public string Nick; public Hashtable Props; }
        sealed class RoomState { public int Next; public readonly List<Member> Members = new List<Member>(); }

        readonly TcpListener _listener;
        readonly Dictionary<string, RoomState> _rooms = new Dictionary<string, RoomState>();

        Relay(TcpListener listener) { _listener = listener; }

        /// <summary>Starts a relay on the port in this process; false when the port is taken.</summary>
        public static bool TryStart(int port)
        {
            lock (Running)
            {
                if (Running.ContainsKey(port)) return true;
                var listener = new TcpListener(IPAddress.Loopback, port);
                try { listener.Start(); }
                catch (SocketException) { return false; }
                var relay = Running[port] = new Relay(listener);
                new Thread(relay.AcceptLoop) { IsBackground = true, Name = "Photon relay" }.Start();
                Console.WriteLine("[Info   :    Photon] Relay listening on 127.0.0.1:" + port);
                return true;
            }
        }

        void AcceptLoop()
        {
            while (true)
            {
                TcpClient tcp;
                try { tcp = _listener.AcceptTcpClient(); } catch (Exception) { return; }
                var m = new Member();
                m.Link = new Link(tcp, (link, frame) => OnFrame(m, frame));
                m.Link.Start();
            }
        }

        static void Send(Member m, params object[] msg) => m.Link.Send(Wire.Pack(msg));

        void OnFrame(Member m, byte[] frame)
        {
            lock (this)
            {
                if (frame == null) { Depart(m, false); return; }
                object[] msg;
                try { msg = Wire.Unpack(frame); }
                catch (Exception) { m.Link.Close(); return; }
                var room = m.Room != null ? _rooms[m.Room] : null;
                switch ((string)msg[0])
                {
                    case "join": // name, nick, props
                        Depart(m, false);
                        string name = (string)msg[1];
                        if (!_rooms.TryGetValue(name, out room)) _rooms[name] = room = new RoomState();
                        m.Room = name; m.Actor = ++room.Next; m.Nick = (string)msg[2];
                        m.Props = new Hashtable();
                        Player.Merge(m.Props, (Hashtable)msg[3] ?? new Hashtable());
                        room.Members.Add(m);
                        Send(m, "joined", name, m.Actor, room.Members.Select(x => (object)new object[] { x.Actor, x.Nick, x.Props }).ToArray());
                        foreach (var o in room.Members) if (o != m) Send(o, "entered", m.Actor, m.Nick, m.Props);
                        break;
                    case "leave":
                        Depart(m, true);
                        break;
                    case "props": // target actor (0 = sender), changes
                        if (room == null) break;
                        int actor = (int)msg[1] == 0 ? m.Actor : (int)msg[1];
                        var target = room.Members.FirstOrDefault(x => x.Actor == actor);
                        if (target == null) break;
                        Player.Merge(target.Props, (Hashtable)msg[2]);
                        foreach (var o in room.Members) Send(o, "props", actor, msg[2], m.Actor);
                        break;
                    case "event": // code, content, target actors or null, receivers
                        if (room == null) break;
                        var targets = (int[])msg[3];
                        var group = (ReceiverGroup)(int)msg[4];
                        // The stub always treats the lowest actor number as master client; Photon
                        // keeps a master that SetMasterClient can move to another player.
                        int master = room.Members.Min(x => x.Actor);
                        foreach (var o in room.Members)
                        {
                            bool to = targets != null ? targets.Contains(o.Actor)
                                : group == ReceiverGroup.All || (group == ReceiverGroup.Others ? o != m : o.Actor == master);
                            if (to) Send(o, "event", msg[1], m.Actor, msg[2]);
                        }
                        break;
                }
            }
        }

        /// <summary>Takes the member out of its room (the others are told); ack answers a "leave".</summary>
        void Depart(Member m, bool ack)
        {
            if (m.Room != null)
            {
                var room = _rooms[m.Room];
                room.Members.Remove(m);
                foreach (var o in room.Members) Send(o, "gone", m.Actor);
                if (room.Members.Count == 0) _rooms.Remove(m.Room);
                m.Room = null;
            }
            if (ack) Send(m, "left");
        }
    }
}

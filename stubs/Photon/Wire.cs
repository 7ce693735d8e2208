// Stand-in for Photon PUN's transport and serialization: a message is an object[] written with a
// small tagged binary codec and sent as a length-prefixed frame over loopback TCP.
// Values: null, string, byte[], int, long, float, double, bool, byte, Hashtable,
// object[], int[], string[].
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    internal static class Wire
    {
        public static byte[] Pack(params object[] msg)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms)) Write(w, msg);
            return ms.ToArray();
        }

        public static object[] Unpack(byte[] frame) => (object[])Read(new BinaryReader(new MemoryStream(frame)));

        static void Write(BinaryWriter w, object v)
        {
            switch (v)
            {
                case null: w.Write((byte)0); break;
                case string s: w.Write((byte)1); w.Write(s); break;
                case byte[] a: w.Write((byte)2); w.Write(a.Length); w.Write(a); break;
                case int i: w.Write((byte)3); w.Write(i); break;
                case long l: w.Write((byte)4); w.Write(l); break;
                case float f: w.Write((byte)5); w.Write(f); break;
                case double d: w.Write((byte)6); w.Write(d); break;
                case bool b: w.Write((byte)7); w.Write(b); break;
                case byte b: w.Write((byte)8); w.Write(b); break;
                case Hashtable h:
                    w.Write((byte)10); w.Write(h.Count);
                    foreach (var kv in h) { Write(w, kv.Key); Write(w, kv.Value); }
                    break;
                case int[] a: w.Write((byte)12); w.Write(a.Length); foreach (var x in a) w.Write(x); break;
                case string[] a: w.Write((byte)13); w.Write(a.Length); foreach (var x in a) Write(w, x); break;
                case object[] a: w.Write((byte)11); w.Write(a.Length); foreach (var x in a) Write(w, x); break;
                // Photon's own protocol also carries types this codec lacks, such as short,
                // Dictionary and registered custom types like Unity's Vector3; here any value
                // outside the tags above throws an ArgumentException.
                default: throw new ArgumentException("Photon stand-in cannot serialize a " + v.GetType().FullName);
            }
        }

        static object Read(BinaryReader r)
        {
            byte tag = r.ReadByte();
            switch (tag)
            {
                case 0: return null;
                case 1: return r.ReadString();
                case 2: return r.ReadBytes(r.ReadInt32());
                case 3: return r.ReadInt32();
                case 4: return r.ReadInt64();
                case 5: return r.ReadSingle();
                case 6: return r.ReadDouble();
                case 7: return r.ReadBoolean();
                case 8: return r.ReadByte();
                case 10:
                    var h = new Hashtable();
                    for (int i = r.ReadInt32(); i > 0; i--) { var k = Read(r); h[k] = Read(r); }
                    return h;
                case 11: { var a = new object[r.ReadInt32()]; for (int i = 0; i < a.Length; i++) a[i] = Read(r); return a; }
                case 12: { var a = new int[r.ReadInt32()]; for (int i = 0; i < a.Length; i++) a[i] = r.ReadInt32(); return a; }
                case 13: { var a = new string[r.ReadInt32()]; for (int i = 0; i < a.Length; i++) a[i] = (string)Read(r); return a; }
                default: throw new InvalidDataException("bad value tag " + tag);
            }
        }
    }

    /// <summary>One TCP connection: a reader thread hands each frame to onFrame (null once closed),
    /// a writer thread drains the send queue.</summary>
    internal sealed class Link
    {
        readonly TcpClient _tcp;
        readonly NetworkStream _stream;
        readonly Action<Link, byte[]> _onFrame;
        readonly BlockingCollection<byte[]> _out = new BlockingCollection<byte[]>();
        int _closed;

        public Link(TcpClient tcp, Action<Link, byte[]> onFrame)
        {
            _tcp = tcp; _onFrame = onFrame;
            tcp.NoDelay = true;
            _stream = tcp.GetStream();
        }

        public bool Closed => _closed != 0;
        public int Queued => _out.Count;

        public void Start()
        {
            new Thread(ReadLoop) { IsBackground = true, Name = "Photon read" }.Start();
            new Thread(WriteLoop) { IsBackground = true, Name = "Photon write" }.Start();
        }

        public void Send(byte[] payload)
        {
            try { _out.Add(payload); } catch (InvalidOperationException) { } // closed
        }

        public void Close()
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0) return;
            _out.CompleteAdding();
            try { _tcp.Close(); } catch { }
        }

        void ReadLoop()
        {
            try
            {
                var head = new byte[4];
                while (true)
                {
                    _stream.ReadExactly(head, 0, 4);
                    int len = BitConverter.ToInt32(head, 0);
                    if (len < 0 || len > 256 << 20) throw new InvalidDataException("bad frame length");
                    var body = new byte[len];
                    _stream.ReadExactly(body, 0, len);
                    _onFrame(this, body);
                }
            }
            catch (Exception) { }
            Close();
            _onFrame(this, null);
        }

        void WriteLoop()
        {
            try
            {
                foreach (var p in _out.GetConsumingEnumerable())
                {
                    _stream.Write(BitConverter.GetBytes(p.Length), 0, 4);
                    _stream.Write(p, 0, p.Length);
                }
            }
            catch (Exception) { Close(); }
        }
    }
}

/*
 * TrackMeta holds a track's identity and display fields, with Hex built from Hash on first read
 * and cached. RadioState is the whole station state: a revision, the current and next track, a
 * play flag, and an anchor pair from which PositionAt extrapolates the playhead. Serialize and
 * Deserialize handle the same fields in the same order behind a leading format byte, and
 * Deserialize throws when that byte differs. Clone is shallow, so the copy shares its TrackMeta
 * objects.
 */
using System.IO;
using Photon.Pun;
using Zorro.Core;

namespace PlayerRadio
{
    /// <summary>Identity + display info, no bytes.</summary>
    public sealed class TrackMeta
    {
        public byte[] Hash;
        public string Title;
        public float Duration;
        public long Size;
        public string Ext;
        private string _hex;
        public string Hex { get { return _hex ?? (_hex = Util.Hex(Hash)); } }
    }

    /// <summary>The whole synchronised state of the station.</summary>
    public sealed class RadioState
    {
        private const byte Format = 2;
        public int Rev;
        public TrackMeta Current;
        public TrackMeta Next;      // null = nothing ready yet
        public bool Playing;
        public double AnchorTime; // Unity time at which AnchorPos was taken
        public float AnchorPos;   // seconds into Current

        public string CurrentHex { get { return Current != null ? Current.Hex : null; } }

        /// <summary>Position within the current track at <paramref name="now"/>.</summary>
        public float PositionAt(double now)
        {
            // While paused, the position stays frozen at AnchorPos.
            if (!Playing) return AnchorPos;
            double dt = now - AnchorTime;
            // A negative gap or one longer than a day counts as zero. With AnchorTime 100, now
            // 102.5 gives AnchorPos + 2.5, but now 90 gives just AnchorPos.
            if (dt < 0 || dt > 86400) dt = 0;
            return AnchorPos + (float)dt;
        }

        public RadioState Clone() { return (RadioState)MemberwiseClone(); }

        public byte[] Serialize()
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                // Deserialize reads these fields in exactly this order, and each optional track is
                // preceded by a presence flag.
                w.Write(Format);
                w.Write(Rev);
                w.Write(Playing);
                w.Write(AnchorTime);
                w.Write(AnchorPos);
                w.Write(Current != null);
                if (Current != null) Util.WriteMeta(w, Current);
                w.Write(Next != null);
                if (Next != null) Util.WriteMeta(w, Next);
                return ms.ToArray();
            }
        }

        public static RadioState Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var r = new BinaryReader(ms))
            {
                if (r.ReadByte() != Format)
                    throw new InvalidDataException("Unknown radio state format (different Player Radio version?)");
                var s = new RadioState();
                s.Rev = r.ReadInt32();
                s.Playing = r.ReadBoolean();
                s.AnchorTime = r.ReadDouble();
                s.AnchorPos = r.ReadSingle();
                if (r.ReadBoolean()) s.Current = Util.ReadMeta(r);
                if (r.ReadBoolean()) s.Next = Util.ReadMeta(r);
                return s;
            }
        }
    }
}

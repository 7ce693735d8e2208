/*
 * Shared helpers used across the mod: hex conversion, byte-for-byte hash comparison, an m:ss clock
 * string, and reading and writing track metadata in the network format. WriteMeta and ReadMeta
 * must keep the same field order.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace PlayerRadio
{
    /// <summary>Small shared helpers: hex and hash comparison, time formatting, wire-format metadata.</summary>
    public static class Util
    {
        /// <summary>
        /// Lowercase two-digit hex per byte; a null array gives null.
        /// </summary>
        public static string Hex(byte[] b)
        {
            if (b == null) return null;
            var sb = new System.Text.StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        public static byte[] FromHex(string hex)
        {
            // Reads two characters per byte, so an odd trailing character is ignored: "abc" gives
            // one byte.
            byte[] b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return b;
        }

        public static bool SameHash(byte[] a, byte[] b)
        {
            // Two null arrays also count as different.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        public static void WriteMeta(BinaryWriter w, TrackMeta m)
        {
            // Written raw with no length prefix; ReadMeta reads back exactly 32 bytes, so Hash
            // must be 32 bytes long.
            w.Write(m.Hash);
            w.Write(Trunc(m.Title, 60));
            w.Write(m.Duration);
            w.Write(m.Size);
            w.Write(m.Ext ?? ".mp3");
        }

        public static TrackMeta ReadMeta(BinaryReader r)
        {
            return new TrackMeta
            {
                Hash = r.ReadBytes(32),
                Title = r.ReadString(),
                Duration = r.ReadSingle(),
                Size = r.ReadInt64(),
                Ext = SanitizeExt(r.ReadString())
            };
        }

        public static string SanitizeExt(string ext)
        {
            ext = (ext ?? "").ToLowerInvariant();
            return (ext == ".wav" || ext == ".ogg") ? ext : ".mp3";
        }

        public static string Trunc(string s, int n) { return string.IsNullOrEmpty(s) ? "" : (s.Length <= n ? s : s.Substring(0, n)); }

        /// <summary>m:ss for an HUD clock.</summary>
        public static string Time(float seconds)
        {
            if (seconds < 0 || float.IsNaN(seconds)) seconds = 0;
            int s = (int)seconds;
            // Example: 125.7 seconds truncates to 125, giving "2:05".
            return (s / 60) + ":" + (s % 60).ToString("00");
        }
    }
}

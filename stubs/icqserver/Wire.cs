// Local stand-in for the ICQ login/BOS servers, for testing callaNix on 127.0.0.1.
// Wire helpers: a byte builder (big-endian OSCAR words, little-endian ICQ meta words), a reader
// and the FLAP frame splitter.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LocalIcq
{
    /// <summary>Byte builder. W16/W32 are big-endian (OSCAR), L16/L32 little-endian (ICQ meta).</summary>
    public class Buf
    {
        readonly MemoryStream ms = new MemoryStream();
        public int Length { get { return (int)ms.Length; } }
        public Buf B(int v) { ms.WriteByte((byte)v); return this; }
        public Buf W16(int v) { return B(v >> 8).B(v); }
        public Buf W32(uint v) { return W16((int)(v >> 16)).W16((int)(v & 0xFFFF)); }
        public Buf L16(int v) { return B(v).B(v >> 8); }
        public Buf L32(uint v) { return L16((int)(v & 0xFFFF)).L16((int)(v >> 16)); }
        public Buf Raw(byte[] b) { if (b != null) ms.Write(b, 0, b.Length); return this; }
        /// <summary>Byte-length ASCII string (UINs in 03/0B, 04/07, 13/1C ...).</summary>
        public Buf Str8(string s) { var b = Encoding.ASCII.GetBytes(s); return B(b.Length).Raw(b); }
        /// <summary>BE word-length string (SSI names, 13/xx reasons, 17/07 key).</summary>
        public Buf Str16(byte[] b) { return W16(b.Length).Raw(b); }
        /// <summary>ICQ LNTS: LE word length including the NUL, text, NUL. Never length 0.</summary>
        public Buf Lnts(string s, Encoding enc)
        {
            var b = enc.GetBytes(s ?? "");
            return L16(b.Length + 1).Raw(b).B(0);
        }
        public Buf Tlv(int type, byte[] v) { return W16(type).W16(v.Length).Raw(v); }
        public Buf Tlv(int type, Buf v) { return Tlv(type, v.ToArray()); }
        public Buf TlvW(int type, int v) { return Tlv(type, new Buf().W16(v)); }
        public Buf TlvD(int type, uint v) { return Tlv(type, new Buf().W32(v)); }
        public Buf Snac(int fam, int sub, int flags, uint reqId) { return W16(fam).W16(sub).W16(flags).W32(reqId); }
        public byte[] ToArray() { return ms.ToArray(); }
    }

    /// <summary>Reader over a byte array; throws EndOfStreamException on underrun.</summary>
    public class Rd
    {
        readonly byte[] d; public int Pos; readonly int end;
        public Rd(byte[] data, int pos = 0, int len = -1) { d = data; Pos = pos; end = len < 0 ? data.Length : pos + len; }
        public int Left { get { return end - Pos; } }
        void Need(int n) { if (n < 0 || Pos + n > end) throw new EndOfStreamException("short packet"); }
        public int B() { Need(1); return d[Pos++]; }
        public int W16() { Need(2); Pos += 2; return (d[Pos - 2] << 8) | d[Pos - 1]; }
        public uint W32() { return ((uint)W16() << 16) | (uint)W16(); }
        public int L16() { Need(2); Pos += 2; return d[Pos - 2] | (d[Pos - 1] << 8); }
        public uint L32() { return (uint)L16() | ((uint)L16() << 16); }
        public byte[] Bytes(int n) { Need(n); var r = new byte[n]; Array.Copy(d, Pos, r, 0, n); Pos += n; return r; }
        public byte[] Rest() { return Bytes(Left); }
        public string Str8() { return Encoding.ASCII.GetString(Bytes(B())); }
        public byte[] Str16() { return Bytes(W16()); }

        /// <summary>Reads a TLV chain to the end (or count TLVs); later duplicates are ignored.</summary>
        public Dictionary<int, byte[]> Tlvs(int count = -1)
        {
            var r = new Dictionary<int, byte[]>();
            while (Left >= 4 && count-- != 0)
            {
                int t = W16(); var v = Bytes(W16());
                if (!r.ContainsKey(t)) r[t] = v;
            }
            return r;
        }
    }

    /// <summary>Splits a TCP byte stream into FLAPs (6-byte header + payload), across reads.</summary>
    public class FlapReader
    {
        byte[] acc = new byte[0x10000]; int n;
        public void Add(byte[] b, int len)
        {
            if (n + len > acc.Length) Array.Resize(ref acc, Math.Max(acc.Length * 2, n + len));
            Array.Copy(b, 0, acc, n, len); n += len;
        }
        /// <summary>Next complete frame (channel, payload) or false; throws on a bad start byte.</summary>
        public bool Next(out int channel, out byte[] payload)
        {
            channel = 0; payload = null;
            if (n < 6) return false;
            if (acc[0] != 0x2A) throw new InvalidDataException("FLAP without 0x2A");
            int len = (acc[4] << 8) | acc[5];
            if (n < 6 + len) return false;
            channel = acc[1];
            payload = new byte[len];
            Array.Copy(acc, 6, payload, 0, len);
            Array.Copy(acc, 6 + len, acc, 0, n - 6 - len);
            n -= 6 + len;
            return true;
        }
    }
}

// Raw-socket test client for the local ICQ test server (stubs/icqserver).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using LocalIcq;
using Xunit;

namespace IcqServer.Tests
{
    public sealed class Frame { public int Ch; public byte[] P; }

    /// <summary>One client connection: sends FLAPs, reads and filters the server's FLAPs.</summary>
    public sealed class Cl : IDisposable
    {
        readonly Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        readonly FlapReader fr = new FlapReader();
        readonly byte[] buf = new byte[65536];
        ushort seq = 7;
        public string Uin; public byte[] Roster;

        public Cl(int port)
        {
            s.Connect(IPAddress.Loopback, port);
            var hello = Read();
            Assert.Equal(1, hello.Ch);
            Assert.Equal(new byte[] { 0, 0, 0, 1 }, hello.P);
        }

        public void Flap(int ch, Buf p) { var b = p.ToArray(); s.Send(new Buf().B(0x2A).B(ch).W16(seq++).W16(b.Length).Raw(b).ToArray()); }
        public void Snac(int fam, int sub, Buf body, uint id = 0x00010002) { Flap(2, new Buf().Snac(fam, sub, 0, id).Raw(body.ToArray())); }
        public void Raw(string hex) { Flap(2, new Buf().Raw(T.Hex(hex))); }

        /// <summary>Next frame; null on timeout, channel -1 on EOF.</summary>
        public Frame Read(int ms = 3000)
        {
            int ch; byte[] p; var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (!fr.Next(out ch, out p))
            {
                int left = (int)(until - DateTime.UtcNow).TotalMilliseconds;
                if (left <= 0 || !s.Poll(left * 1000, SelectMode.SelectRead)) return null;
                int n = s.Receive(buf);
                if (n == 0) return new Frame { Ch = -1 };
                fr.Add(buf, n);
            }
            if (ch == 2) Assert.Equal(0, p[4] & 0x80); // never SNAC flag 0x8000
            return new Frame { Ch = ch, P = p };
        }

        /// <summary>Next SNAC fam/sub (other frames are skipped); null if none within ms.</summary>
        public byte[] Maybe(int fam, int sub, int ms = 400)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            for (Frame f; (f = Read(Math.Max(1, (int)(until - DateTime.UtcNow).TotalMilliseconds))) != null && f.Ch != -1;)
                if (f.Ch == 2 && f.P[0] * 256 + f.P[1] == fam && f.P[2] * 256 + f.P[3] == sub) return f.P;
            return null;
        }

        public byte[] Expect(int fam, int sub, int ms = 3000)
        {
            var p = Maybe(fam, sub, ms);
            Assert.True(p != null, string.Format("{0}: no {1:X2}/{2:X2}", Uin, fam, sub));
            return p;
        }

        /// <summary>Round trip 01/0E → 01/0F: everything sent before has been handled by the server.</summary>
        public void Ping() { Snac(1, 0x0E, new Buf()); Expect(1, 0x0F); }

        public void Dispose() { s.Close(); }
    }

    /// <summary>Starts a server with the shipped accounts on an ephemeral port; login helpers.</summary>
    public abstract class T : IDisposable
    {
        static readonly byte[] Roast = { 0xF3, 0x26, 0x81, 0xC4, 0x39, 0x86, 0xDB, 0x92, 0x71, 0xA3, 0xB9, 0xE6, 0x53, 0x7A, 0x95, 0x7C };
        protected readonly Server Srv;
        protected int Port { get { return Srv.Endpoint.Port; } }
        readonly List<Cl> open = new List<Cl>();

        protected T()
        {
            // the shipped accounts file, copied beside the test assembly (CodeBase: xunit shadow-copies the dll)
            var file = Path.Combine(Path.GetDirectoryName(new Uri(typeof(T).Assembly.CodeBase).LocalPath), "accounts.txt");
            Srv = new Server(Accounts.Load(file), 0) { Log = TextWriter.Null };
            Srv.Start();
        }

        public void Dispose() { foreach (var c in open) c.Dispose(); Srv.Stop(); }

        public static byte[] A(string s) { return Encoding.ASCII.GetBytes(s); }
        public static string S(byte[] b) { return Encoding.ASCII.GetString(b); }
        public static byte[] Hex(string h)
        {
            h = new string(h.Where(Uri.IsHexDigit).ToArray());
            return Enumerable.Range(0, h.Length / 2).Select(i => Convert.ToByte(h.Substring(i * 2, 2), 16)).ToArray();
        }

        protected Cl Open() { var c = new Cl(Port); open.Add(c); return c; }

        /// <summary>Plain login on ch1 (roasted password); returns the ch4 TLVs.</summary>
        protected Dictionary<int, byte[]> Plain(string uin, string pw)
        {
            var c = Open();
            var ro = A(pw).Select((b, i) => (byte)(b ^ Roast[i % 16])).ToArray();
            c.Flap(1, new Buf().W32(1).Tlv(1, A(uin)).Tlv(2, ro).Tlv(3, A("tests")).TlvW(0x16, 0x10A));
            var f = c.Read();
            Assert.Equal(4, f.Ch);
            return new Rd(f.P).Tlvs();
        }

        /// <summary>MD5 login (17/06 → 17/07 key → 17/02 → 17/03); prehash = the TLV 0x4C form.</summary>
        protected Dictionary<int, byte[]> Md5(string uin, string pw, bool prehash = false)
        {
            var c = Open();
            c.Flap(1, new Buf().W32(1));
            c.Snac(0x17, 6, new Buf().Tlv(1, A(uin)));
            var key = new Rd(c.Expect(0x17, 7), 10).Str16();
            using (var md5 = MD5.Create())
            {
                var p = prehash ? md5.ComputeHash(A(pw)) : A(pw);
                var b = new Buf().Tlv(1, A(uin)).Tlv(0x25, md5.ComputeHash(key.Concat(p).Concat(A("AOL Instant Messenger (SM)")).ToArray()));
                if (prehash) b.Tlv(0x4C, new byte[0]);
                c.Snac(0x17, 2, b);
            }
            return new Rd(c.Expect(0x17, 3), 10).Tlvs();
        }

        /// <summary>Login + BOS session up to 01/02; <paramref name="before"/> runs before client-ready.</summary>
        protected Cl Bos(string uin, string pw, uint status = 0, Action<Cl> before = null, bool md5 = false)
        {
            var t = md5 ? Md5(uin, pw) : Plain(uin, pw);
            Assert.False(t.ContainsKey(8), uin + " login rejected");
            Assert.Equal("127.0.0.1:" + Port, S(t[5]));
            var c = Open(); c.Uin = uin;
            c.Flap(1, new Buf().W32(1).Tlv(6, t[6]));
            c.Expect(1, 3);
            c.Snac(0x13, 4, new Buf());
            c.Roster = c.Expect(0x13, 6);
            c.Snac(1, 0x1E, new Buf().TlvD(6, status));
            if (before != null) before(c);
            c.Snac(1, 2, new Buf());
            c.Ping();
            return c;
        }

        /// <summary>UIN and TLVs of a user-info block (03/0B, 03/0C, 01/0F) starting at SNAC offset 10.</summary>
        public static string InfoUin(byte[] p, out Dictionary<int, byte[]> tlvs)
        {
            var r = new Rd(p, 10); var uin = r.Str8(); r.W16();
            tlvs = r.Tlvs(r.W16());
            return uin;
        }

        public static string InfoUin(byte[] p) { Dictionary<int, byte[]> t; return InfoUin(p, out t); }

        public static Buf Uins(params string[] u) { var b = new Buf(); foreach (var x in u) b.Str8(x); return b; }

        public static Buf Item(string name, int gid, int iid, int type, Buf tlvs = null)
        {
            return new Buf().Str16(Encoding.UTF8.GetBytes(name)).W16(gid).W16(iid).W16(type).Str16(tlvs == null ? new byte[0] : tlvs.ToArray());
        }

        /// <summary>The 13/0E result words.</summary>
        public static int[] Results(byte[] p) { var r = new Rd(p, 10); var l = new List<int>(); while (r.Left >= 2) l.Add(r.W16()); return l.ToArray(); }
    }
}

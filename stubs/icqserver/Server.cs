// Local stand-in for the ICQ login/BOS servers, for testing callaNix on 127.0.0.1.
// One TCP port serves both the login (auth) and the main (BOS) connections. Every reply is computed
// from the requests and the accounts; all state changes run under one lock.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace LocalIcq
{
    /// <summary>One client connection (login or BOS) and, once on BOS, its session state.</summary>
    public class Conn
    {
        public Socket Sock; public string Peer; public ushort Seq;
        public Account Acc; public string Uin = "";
        public bool Bos, Live, Online, Closed, Quit;
        public string Md5Uin; public byte[] Md5Key;
        public uint Status; public byte[] Caps = new byte[0], Dc; public DateTime Signon;
        public HashSet<string> ClList = new HashSet<string>(), VisList = new HashSet<string>(), Shown = new HashSet<string>();
        public string Who { get { return Uin != "" ? Uin : Peer; } }
    }

    public partial class Server
    {
        static readonly byte[] Roast = { 0xF3, 0x26, 0x81, 0xC4, 0x39, 0x86, 0xDB, 0x92, 0x71, 0xA3, 0xB9, 0xE6, 0x53, 0x7A, 0x95, 0x7C };
        static readonly byte[] Empty = new byte[0];
        const string AimSalt = "AOL Instant Messenger (SM)";

        public readonly Accounts Accounts;
        public TextWriter Log = Console.Out;
        public bool EchoKeepAlive = true;
        public IPEndPoint Endpoint { get; private set; }
        readonly int port;
        readonly object sync = new object();
        readonly List<Conn> bos = new List<Conn>();
        readonly Dictionary<string, uint> cookies = new Dictionary<string, uint>();
        readonly Random rnd = new Random();
        readonly Encoding cp;
        TcpListener listener;

        public Server(Accounts accounts, int port)
        {
            Accounts = accounts; this.port = port;
            try { cp = Encoding.GetEncoding(accounts.Codepage); } catch (Exception) { cp = Encoding.GetEncoding(28591); }
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Endpoint = (IPEndPoint)listener.LocalEndpoint;
            new Thread(AcceptLoop) { IsBackground = true, Name = "accept" }.Start();
        }

        public void Stop()
        {
            listener.Stop();
            lock (sync) foreach (var c in bos.ToList()) c.Sock.Close();
        }

        void AcceptLoop()
        {
            while (true)
            {
                Socket s;
                try { s = listener.AcceptSocket(); } catch (Exception) { return; }
                s.NoDelay = true;
                var c = new Conn { Sock = s, Peer = s.RemoteEndPoint.ToString(), Seq = (ushort)rnd.Next(0x10000) };
                new Thread(() => Run(c)) { IsBackground = true }.Start();
            }
        }

        void Run(Conn c)
        {
            Say("connect " + c.Peer);
            lock (sync) Send(c, 1, new byte[] { 0, 0, 0, 1 });
            var fr = new FlapReader(); var buf = new byte[8192];
            try
            {
                int n;
                while (!c.Quit && (n = c.Sock.Receive(buf)) > 0)
                {
                    fr.Add(buf, n);
                    int ch; byte[] p;
                    while (!c.Quit && fr.Next(out ch, out p))
                        lock (sync)
                        {
                            Trace("<-", c, ch, p);
                            if (c.Closed && ch != 4) continue;
                            try { Handle(c, ch, p); }
                            catch (Exception e) when (e is EndOfStreamException || e is FormatException) { Say(c.Who + " bad packet: " + e.Message); }
                        }
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidDataException) { Say(c.Who + " " + e.Message); }
            lock (sync) Drop(c);
            c.Sock.Close();
            Say("closed " + c.Who);
        }

        // ---- output ----

        void Say(string s) { lock (Log) Log.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + s); }

        void Trace(string dir, Conn c, int ch, byte[] p)
        {
            string snac = ch == 2 && p.Length >= 10
                ? string.Format(" {0:X2}/{1:X2} id {2:X8}", (p[0] << 8) | p[1], (p[2] << 8) | p[3], new Rd(p, 6).W32()) : "";
            Say(string.Format("{0} {1} ch{2} {3}B{4}", dir, c.Who, ch, p.Length, snac));
        }

        void Send(Conn c, int ch, byte[] p)
        {
            c.Seq++;
            var f = new Buf().B(0x2A).B(ch).W16(c.Seq).W16(p.Length).Raw(p).ToArray();
            Trace("->", c, ch, p);
            try { c.Sock.Send(f); }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { c.Sock.Close(); } // reader thread drops it
        }

        void Send(Conn c, int ch, Buf p) { Send(c, ch, p.ToArray()); }

        /// <summary>SNAC with flags 0 or 1 only (never 0x8000).</summary>
        void Snac(Conn c, int fam, int sub, uint id, Buf body, bool more = false)
        {
            Send(c, 2, new Buf().Snac(fam, sub, more ? 1 : 0, id).Raw(body.ToArray()));
        }

        /// <summary>Ends a session: sign-off fan-out follows from Sync.</summary>
        void Drop(Conn c)
        {
            if (c.Closed) return;
            c.Closed = true; c.Online = false;
            if (bos.Remove(c)) Sync(null);
        }

        /// <summary>Half-closes after a final reply, so the client reads it before EOF.</summary>
        static void Finish(Conn c) { try { c.Sock.Shutdown(SocketShutdown.Send); } catch (Exception) { } }

        // ---- dispatch ----

        void Handle(Conn c, int ch, byte[] p)
        {
            if (ch == 1) Login(c, p);
            else if (ch == 2 && p.Length >= 10) OnSnac(c, p);
            else if (ch == 4) { Drop(c); c.Quit = true; }
            else if (ch == 5 && EchoKeepAlive) Send(c, 5, Empty);
        }

        void OnSnac(Conn c, byte[] p)
        {
            var r = new Rd(p);
            int fam = r.W16(), sub = r.W16(); r.W16(); uint id = r.W32();
            if (fam == 0x17) { Md5Login(c, sub, r, id); return; }
            if (!c.Bos) return;
            switch ((fam << 8) | sub)
            {
                // This stub sends the client's own family-version list back as 01/18, whereas a
                // real server answers with the versions it supports.
                case 0x0117: Snac(c, 1, 0x18, id, new Buf().Raw(r.Rest())); break;
                case 0x0106: Snac(c, 1, 0x07, id, RateInfo()); break;
                case 0x010E: Snac(c, 1, 0x0F, id, UserInfo(c)); break;
                case 0x011E:
                    var t = r.Tlvs(); byte[] v;
                    if (t.TryGetValue(6, out v) && v.Length == 4) c.Status = new Rd(v).W32();
                    if (t.TryGetValue(0x0C, out v)) c.Dc = v;
                    if (c.Online) Sync(c.Uin);
                    break;
                case 0x0102: c.Online = c.Live = true; c.Signon = DateTime.UtcNow; Sync(null); break;
                case 0x0202: Snac(c, 2, 3, id, new Buf().TlvW(1, 0x400).TlvW(2, 0x10)); break;
                case 0x0204:
                    if (r.Tlvs().TryGetValue(5, out v)) { c.Caps = v; if (c.Online) Sync(c.Uin); }
                    break;
                case 0x0302: Snac(c, 3, 3, id, new Buf().TlvW(1, 0x258).TlvW(2, 0xBB8).TlvW(3, 0x200)); break;
                case 0x0304: case 0x0305:
                    foreach (var u in Uins(r)) if (sub == 4) c.ClList.Add(u); else c.ClList.Remove(u);
                    c.Live = true; Sync(null);
                    break;
                case 0x0404: Snac(c, 4, 5, id, new Buf().W16(2).W32(0xB).W16(0x1F40).W16(0x3E7).W16(0x3E7).W32(0)); break;
                case 0x0406: Message(c, r, id); break;
                case 0x040B: case 0x0414: Relay(c, r, sub); break;
                case 0x0902: Snac(c, 9, 3, id, new Buf().TlvW(1, 0xA0).TlvW(2, 0xA0)); break;
                case 0x0905: case 0x0906:
                    foreach (var u in Uins(r)) if (sub == 5) c.VisList.Add(u); else c.VisList.Remove(u);
                    Sync(null);
                    break;
                case 0x1302:
                    var lim = new Buf(); for (int i = 0; i < 20; i++) lim.W16(0xC8);
                    Snac(c, 0x13, 3, id, new Buf().Tlv(4, lim));
                    break;
                // This stub always answers 13/05 with the full roster, whereas a real server can
                // reply 13/0F when the client's copy is already up to date.
                case 0x1304: case 0x1305: Snac(c, 0x13, 6, id, Roster(c.Acc)); break;
                case 0x1308: case 0x1309: case 0x130A: SsiEdit(c, sub, r, id); break;
                case 0x1314: case 0x1318: case 0x131A: AuthRelay(c, sub, r); break;
                case 0x1502: Meta(c, r, id); break;
                default: break; // 01/08, 01/11, 04/02, 13/07, 13/11, 13/12 and unknown: nothing to answer
            }
        }

        static IEnumerable<string> Uins(Rd r) { var l = new List<string>(); while (r.Left > 0) l.Add(r.Str8()); return l; }

        // ---- login ----

        void Login(Conn c, byte[] p)
        {
            if (p.Length < 4) return;
            var r = new Rd(p, 4); var t = r.Tlvs();
            if (t.ContainsKey(6)) { BosLogin(c, t[6]); return; }
            if (!t.ContainsKey(1) || !t.ContainsKey(2)) return; // MD5 flow: the 17/06 follows
            var pw = t[2].Select((b, i) => (byte)(b ^ Roast[i % 16])).ToArray();
            Send(c, 4, AuthResult(Encoding.ASCII.GetString(t[1]), a => cp.GetBytes(a.Password).SequenceEqual(pw)));
            Finish(c);
        }

        void Md5Login(Conn c, int sub, Rd r, uint id)
        {
            var t = r.Tlvs(); byte[] v;
            if (sub == 6 && t.TryGetValue(1, out v))
            {
                c.Md5Uin = Encoding.ASCII.GetString(v);
                c.Md5Key = Encoding.ASCII.GetBytes(rnd.Next(100000, 999999).ToString() + rnd.Next(1000, 9999));
                Snac(c, 0x17, 7, id, new Buf().Str16(c.Md5Key));
            }
            else if (sub == 2 && c.Md5Key != null && t.TryGetValue(1, out v) && t.ContainsKey(0x25))
            {
                var uin = Encoding.ASCII.GetString(v);
                Func<Account, bool> ok = a =>
                {
                    using (var md5 = MD5.Create())
                    {
                        var pw = cp.GetBytes(a.Password);
                        if (t.ContainsKey(0x4C)) pw = md5.ComputeHash(pw);
                        var want = md5.ComputeHash(c.Md5Key.Concat(pw).Concat(Encoding.ASCII.GetBytes(AimSalt)).ToArray());
                        return uin == c.Md5Uin && want.SequenceEqual(t[0x25]);
                    }
                };
                Snac(c, 0x17, 3, id, AuthResult(uin, ok));
                Finish(c);
            }
        }

        /// <summary>TLV 1 UIN plus either TLV 5 BOS address + TLV 6 cookie, or TLV 8 error + TLV 4 URL.</summary>
        Buf AuthResult(string uin, Func<Account, bool> passwordOk)
        {
            var a = Accounts.Find(uin);
            int err = a == null ? 1 : passwordOk(a) ? 0 : 4;
            var b = new Buf().Tlv(1, Encoding.ASCII.GetBytes(uin));
            if (err != 0)
            {
                Say("login " + uin + " rejected, error " + err);
                return b.TlvW(8, err).Tlv(4, Encoding.ASCII.GetBytes("http://localhost/"));
            }
            Say("login " + uin + " accepted");
            var cookie = new byte[64]; rnd.NextBytes(cookie);
            cookies[Convert.ToBase64String(cookie)] = a.Uin;
            return b.Tlv(5, Encoding.ASCII.GetBytes(Endpoint.ToString())).Tlv(6, cookie);
        }

        void BosLogin(Conn c, byte[] cookie)
        {
            uint uin; var key = Convert.ToBase64String(cookie);
            if (!cookies.TryGetValue(key, out uin))
            {
                Send(c, 4, new Buf().TlvW(8, 5).Tlv(4, Encoding.ASCII.GetBytes("http://localhost/")));
                Finish(c);
                return;
            }
            cookies.Remove(key);
            foreach (var old in bos.Where(o => o.Acc.Uin == uin).ToList())
            {
                Say("kick " + old.Who + " (" + old.Peer + ")");
                Send(old, 4, new Buf().TlvW(9, 1));
                Drop(old);
                Finish(old);
            }
            c.Acc = Accounts.Find(uin); c.Uin = uin.ToString(); c.Bos = true; c.Signon = DateTime.UtcNow;
            bos.Add(c);
            var fams = new Buf();
            foreach (var f in new[] { 1, 2, 3, 4, 9, 0x13, 0x15 }) fams.W16(f);
            Snac(c, 1, 3, 0, fams);
        }

        /// <summary>
        /// This stub gives one rate class with fixed parameters and a group that lists no SNACs,
        /// whereas a real server lists several classes and the SNACs each one governs.
        /// </summary>
        static Buf RateInfo()
        {
            return new Buf().W16(1)
                .W16(1).W32(0x50).W32(0x9C4).W32(0x7D0).W32(0x5DC).W32(0x320).W32(0xD69).W32(0x1770).W32(0).B(0)
                .W16(1).W16(0);
        }

        // ---- presence ----

        Conn OnlineSession(string uin) { return bos.FirstOrDefault(s => s.Online && s.Uin == uin); }

        /// <summary>watch(x) = SSI buddies + the 03/04 list.</summary>
        static HashSet<string> Watch(Conn x)
        {
            var w = x.Acc.Names(0); w.UnionWith(x.ClList); w.Remove(x.Uin); return w;
        }

        /// <summary>seen(x, u): may x see u online?</summary>
        static bool Seen(Conn x, Conn u)
        {
            if (u == null || !u.Online) return false;
            var visible = u.Acc.Names(2); visible.UnionWith(u.VisList);
            if ((u.Status & 0x0100) != 0) return visible.Contains(x.Uin);
            switch (u.Acc.Pd())
            {
                case 2: return false;
                case 3: return visible.Contains(x.Uin);
                case 4: return !u.Acc.Names(3).Contains(x.Uin);
                case 5: return Watch(u).Contains(x.Uin);
                default: return true;
            }
        }

        /// <summary>
        /// Brings every live session's view of its watched users up to date: 03/0B for users that became
        /// visible (and for <paramref name="changed"/> if still visible), 03/0C for those no longer seen.
        /// </summary>
        void Sync(string changed)
        {
            foreach (var x in bos.ToList())
            {
                if (!x.Live || x.Closed) continue;
                var w = Watch(x);
                x.Shown.RemoveWhere(n => !w.Contains(n));
                foreach (var n in w.OrderBy(n => n))
                {
                    var u = OnlineSession(n);
                    bool seen = Seen(x, u);
                    if (seen && (x.Shown.Add(n) || n == changed)) Snac(x, 3, 0x0B, 0, UserInfo(u));
                    else if (!seen && x.Shown.Remove(n)) Snac(x, 3, 0x0C, 0, new Buf().Str8(n).W16(0).W16(1).TlvW(1, 0x50));
                }
            }
        }

        static uint Unix(DateTime t) { return (uint)(t - new DateTime(1970, 1, 1)).TotalSeconds; }

        /// <summary>User info block: byte-len UIN, warning, TLV count, TLVs (03/0B, 01/0F).</summary>
        static Buf UserInfo(Conn u)
        {
            // This stub gives every user the same fixed values for TLV 1 and TLV 0x0A, whereas a
            // real server sets them per user and connection.
            var t = new Buf().TlvW(1, 0x50).TlvD(6, u.Status).TlvD(0x0A, 0x7F000001);
            int n = 5;
            if (u.Dc != null) { t.Tlv(0x0C, u.Dc); n++; }
            if (u.Caps.Length > 0) { t.Tlv(0x0D, u.Caps); n++; }
            t.TlvD(3, Unix(u.Signon)).TlvD(0x0F, (uint)(DateTime.UtcNow - u.Signon).TotalSeconds);
            return new Buf().Str8(u.Uin).W16(0).W16(n).Raw(t.ToArray());
        }

        // ---- messages ----

        void Message(Conn c, Rd r, uint id)
        {
            var cookie = r.Bytes(8); int chan = r.W16(); var to = r.Str8();
            var tlvs = new List<KeyValuePair<int, byte[]>>();
            while (r.Left >= 4) tlvs.Add(new KeyValuePair<int, byte[]>(r.W16(), r.Bytes(r.W16())));
            var t = OnlineSession(to);
            if (t == null)
            {
                Snac(c, 4, 1, id, new Buf().W16(4));
                var acc = Accounts.Find(to);
                if (acc != null && tlvs.Any(x => x.Key == 6)) StoreOffline(c, acc, chan, tlvs);
                return;
            }
            var m = new Buf().Raw(cookie).W16(chan).Str8(c.Uin).W16(0)
                .W16(3).TlvW(1, 0x50).TlvD(6, c.Status).TlvD(3, Unix(c.Signon));
            foreach (var x in tlvs.GroupBy(x => x.Key).Select(g => g.First())) // each type once
                if (x.Key != 3 && x.Key != 6) m.Tlv(x.Key, x.Value);
            Snac(t, 4, 7, 0, m);
            if (tlvs.Any(x => x.Key == 3)) Snac(c, 4, 0x0C, id, new Buf().Raw(cookie).W16(chan).Str8(to));
        }

        /// <summary>Keeps a ch1 text (or a ch4 typed message) for the 0x0041 offline reply.</summary>
        void StoreOffline(Conn c, Account to, int chan, List<KeyValuePair<int, byte[]>> tlvs)
        {
            var msg = new OfflineMsg { From = c.Acc.Uin, Time = DateTime.UtcNow, Type = 1 };
            if (chan == 1)
            {
                var f = new Rd(tlvs.FirstOrDefault(x => x.Key == 2).Value ?? Empty);
                while (f.Left >= 4)
                {
                    int fid = f.B(); f.B(); var data = f.Bytes(f.W16());
                    if (fid != 1 || data.Length < 4) continue;
                    var text = data.Skip(4).ToArray();
                    msg.Text = data[1] == 2 ? cp.GetBytes(Encoding.BigEndianUnicode.GetString(text)) : text;
                }
            }
            else if (chan == 4)
            {
                var d = new Rd(tlvs.FirstOrDefault(x => x.Key == 5).Value ?? Empty);
                if (d.Left >= 8) { d.L32(); msg.Type = d.B(); msg.Flags = d.B(); msg.Text = d.Bytes(d.L16()).TakeWhile(b => b != 0).ToArray(); }
            }
            if (msg.Text == null || to.Offline.Count >= 100) return;
            to.Offline.Add(msg);
            Say("stored offline message " + c.Uin + " -> " + to.Uin);
        }

        /// <summary>04/0B and 04/14: cookie, channel, byte-len target, rest; the target gets the sender's UIN.</summary>
        void Relay(Conn c, Rd r, int sub)
        {
            var cookie = r.Bytes(8); int chan = r.W16(); var t = OnlineSession(r.Str8());
            if (t != null) Snac(t, 4, sub, 0, new Buf().Raw(cookie).W16(chan).Str8(c.Uin).Raw(r.Rest()));
        }

        // ---- server-side contact list ----

        static Buf Roster(Account a)
        {
            var b = new Buf().B(0).W16(a.Items.Count);
            foreach (var i in a.Items)
                b.Str16(Encoding.UTF8.GetBytes(i.Name)).W16(i.Gid).W16(i.Iid).W16(i.Type).Str16(i.Tlvs);
            return b.W32(a.SsiTime);
        }

        void SsiEdit(Conn c, int sub, Rd r, uint id)
        {
            var res = new Buf(); var added = new List<string>(); var items = c.Acc.Items;
            while (r.Left > 0)
            {
                var it = new SsiItem { Name = Encoding.UTF8.GetString(r.Str16()), Gid = r.W16(), Iid = r.W16(), Type = r.W16(), Tlvs = r.Str16() };
                int k = items.FindIndex(i => i.Is(it.Type, it.Gid, it.Iid));
                if (sub == 8)
                {
                    // An add is refused only as a duplicate; this stub never checks whether the
                    // added buddy's account requires authorization, whereas a real ICQ server
                    // answers such an add with an error code.
                    if (k >= 0) { res.W16(3); continue; }
                    items.Add(it);
                    if (it.Type == 0) added.Add(it.Name);
                }
                else if (k < 0) { res.W16(2); continue; }
                else if (sub == 9) items[k] = it;
                else items.RemoveAt(k);
                res.W16(0);
                c.Acc.SsiTime = Unix(DateTime.UtcNow);
            }
            Snac(c, 0x13, 0x0E, id, res);
            foreach (var n in added)
            {
                var t = OnlineSession(n);
                if (t != null && t != c) Snac(t, 0x13, 0x1C, 0, new Buf().Str8(c.Uin));
            }
            Sync(null);
        }

        /// <summary>13/14→13/15, 13/18→13/19, 13/1A→13/1B with the target's UIN replaced by the sender's.</summary>
        void AuthRelay(Conn c, int sub, Rd r)
        {
            var t = OnlineSession(r.Str8());
            var b = new Buf().Str8(c.Uin);
            if (sub == 0x1A) b.B(r.Left > 0 ? r.B() : 0);
            b.Str16(r.Left >= 2 ? r.Str16() : Empty);
            if (sub != 0x1A) b.W16(0);
            if (t != null) Snac(t, 0x13, sub + 1, 0, b);
            else Say("auth relay to offline user dropped");
        }
    }
}

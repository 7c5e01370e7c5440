// Local stand-in for the ICQ login/BOS servers, for testing callaNix on 127.0.0.1.
// Meta service (SNAC 15/02 → 15/03): user info, offline messages and the white-pages search.
using System;
using System.Collections.Generic;
using System.Linq;

namespace LocalIcq
{
    public partial class Server
    {
        const int MaxResults = 20;

        // criterion type (LE) → profile field; these carry a string (LE word length incl. NUL, bytes, NUL)
        static readonly Dictionary<int, string> SearchFields = new Dictionary<int, string>
        {
            { 0x0190, "city" }, { 0x019A, "state" }, { 0x01AE, "company" }, { 0x01B8, "department" }, { 0x01C2, "position" },
            { 0x0140, "first" }, { 0x014A, "last" }, { 0x0154, "nick" }, { 0x015E, "email" },
        };

        void Meta(Conn c, Rd r, uint id)
        {
            // TLV 1 header; its length is not trusted (SearchEm counts characters, not bytes), the SNAC end is.
            if (r.W16() != 1) return;
            r.W16(); r.L16(); r.L32();
            int type = r.L16(); r.L16(); // the request's own meta seq is not echoed
            if (type == 0x3C) OfflineMessages(c, id);
            else if (type == 0x3E) c.Acc.Offline.Clear();
            else if (type == 0x7D0)
            {
                int sub = r.L16();
                switch (sub)
                {
                    case 0x04B2: case 0x04D0: FullInfo(c, id, Accounts.Find(r.L32())); break;
                    case 0x04BA: ShortInfo(c, id, Accounts.Find(r.L32())); break;
                    case 0x051F: Results(c, id, Found(Accounts.Find(r.L32()))); break;
                    case 0x0569: r.L16(); r.L16(); Results(c, id, Found(Accounts.Find(r.L32()))); break;
                    case 0x055F: Results(c, id, Search(c, r)); break;
                    default: Say("meta subtype " + sub.ToString("X4") + " not served"); break;
                }
            }
        }

        static List<Account> Found(Account a) { return a == null ? new List<Account>() : new List<Account> { a }; }

        /// <summary>15/03 envelope: TLV 1 {LE chunk, LE own UIN, LE type, LE seq = low word of the request id, [LE subtype], body}.</summary>
        void MetaReply(Conn c, uint id, int type, int sub, Buf body, bool more = false)
        {
            var m = new Buf().L32(c.Acc.Uin).L16(type).L16((int)(id & 0xFFFF));
            if (sub >= 0) m.L16(sub);
            m.Raw(body.ToArray());
            Snac(c, 0x15, 3, id, new Buf().Tlv(1, new Buf().L16(m.Length).Raw(m.ToArray())), more);
        }

        void OfflineMessages(Conn c, uint id)
        {
            foreach (var m in c.Acc.Offline)
                MetaReply(c, id, 0x41, -1, new Buf().L32(m.From).L16(m.Time.Year)
                    .B(m.Time.Month).B(m.Time.Day).B(m.Time.Hour).B(m.Time.Minute).B(m.Type).B(m.Flags)
                    .L16(m.Text.Length + 1).Raw(m.Text).B(0), true);
            MetaReply(c, id, 0x42, -1, new Buf().B(0));
        }

        void FullInfo(Conn c, uint id, Account a)
        {
            var b = new Buf();
            if (a == null) b.B(0x32);
            else
            {
                b.B(0x0A);
                foreach (var f in Account.InfoFields) b.Lnts(a.P(f), cp);
                b.L16(0).B(0).B(a.Auth).B(a.WebAware).B(0).B(0); // country, GMT, auth, webaware, DC perms, publish email
            }
            MetaReply(c, id, 0x7DA, 0x00C8, b);
        }

        void ShortInfo(Conn c, uint id, Account a)
        {
            var b = new Buf();
            if (a == null) b.B(0x32);
            else b.B(0x0A).Lnts(a.P("nick"), cp).Lnts(a.P("first"), cp).Lnts(a.P("last"), cp).Lnts(a.P("email"), cp)
                  .B(a.Auth).B(0).B(a.Gender);
            MetaReply(c, id, 0x7DA, 0x0104, b);
        }

        /// <summary>0x055F criteria, each LE type + LE length; strings are read up to their NUL.</summary>
        List<Account> Search(Conn c, Rd r)
        {
            var text = new Dictionary<string, string>();
            int minAge = -1, maxAge = -1, gender = -1; bool onlineOnly = false;
            while (r.Left >= 4)
            {
                int t = r.L16(), len = r.L16();
                string field;
                if (SearchFields.TryGetValue(t, out field))
                {
                    r.L16();
                    var bytes = new List<byte>();
                    for (int b; r.Left > 0 && (b = r.B()) != 0;) bytes.Add((byte)b);
                    if (bytes.Count > 0) text[field] = cp.GetString(bytes.ToArray());
                    continue;
                }
                var v = new Rd(r.Bytes(Math.Min(len, r.Left)));
                if (t == 0x0168 && v.Left >= 4) { minAge = v.L16(); maxAge = v.L16(); }
                else if (t == 0x017C && v.Left >= 1) gender = v.B();
                else if (t == 0x0230 && v.Left >= 1) onlineOnly = v.B() != 0;
            }
            Say(c.Uin + " searches " + string.Join(", ", text.Select(kv => kv.Key + "=" + kv.Value))
                + (minAge >= 0 ? " age " + minAge + "-" + maxAge : "") + (gender >= 0 ? " gender " + gender : "") + (onlineOnly ? " online" : ""));
            return Accounts.ByUin.Values.OrderBy(a => a.Uin).Where(a =>
                text.All(kv => a.P(kv.Key) != "" && a.P(kv.Key).StartsWith(kv.Value, StringComparison.OrdinalIgnoreCase))
                && (minAge < 0 || (a.Age >= minAge && a.Age <= maxAge))
                && (gender < 0 || a.Gender == gender)
                && (!onlineOnly || Seen(c, OnlineSession(a.Uin.ToString())))).ToList();
        }

        /// <summary>N-1 × 0x01A4 (flags 1) and one 0x01AE with the last record; none → one 0x01AE with 0x32.</summary>
        void Results(Conn c, uint id, List<Account> found)
        {
            if (found.Count == 0) { MetaReply(c, id, 0x7DA, 0x01AE, new Buf().B(0x32)); return; }
            int n = Math.Min(found.Count, MaxResults);
            for (int i = 0; i < n; i++)
            {
                var a = found[i]; bool last = i == n - 1;
                var d = new Buf().L32(a.Uin).Lnts(a.P("nick"), cp).Lnts(a.P("first"), cp).Lnts(a.P("last"), cp).Lnts(a.P("email"), cp)
                    .B(a.Auth).L16(a.WebAware == 0 ? 2 : Seen(c, OnlineSession(a.Uin.ToString())) ? 1 : 0).B(a.Gender).L16(a.Age);
                if (last) d.L32((uint)(found.Count - n));
                MetaReply(c, id, 0x7DA, last ? 0x01AE : 0x01A4, new Buf().B(0x0A).L16(d.Length).Raw(d.ToArray()), !last);
            }
        }
    }
}

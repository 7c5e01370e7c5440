// Local stand-in for the ICQ login/BOS servers, for testing callaNix on 127.0.0.1.
// Accounts: the file format (see accounts.txt) and the per-account server state (profile,
// server-side contact list (SSI), stored offline messages).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace LocalIcq
{
    public class SsiItem
    {
        public string Name; public int Gid, Iid, Type; public byte[] Tlvs = new byte[0];
        public bool Is(int type, int gid, int iid) { return Type == type && Gid == gid && Iid == iid; }
    }

    public class OfflineMsg { public uint From; public DateTime Time; public int Type, Flags; public byte[] Text; }

    public class Account
    {
        public static readonly string[] InfoFields =
            { "nick", "first", "last", "email", "city", "state", "phone", "fax", "street", "cellular", "zip" };
        public uint Uin; public string Password = "";
        public Dictionary<string, string> Profile = new Dictionary<string, string>();
        public int Gender, Age, Auth = 1, WebAware = 1;
        public List<SsiItem> Items = new List<SsiItem>();
        public uint SsiTime;
        public List<OfflineMsg> Offline = new List<OfflineMsg>();

        public string P(string key) { string v; return Profile.TryGetValue(key, out v) ? v : ""; }

        /// <summary>Names of the SSI items of one type (0 buddy, 2 permit/visible, 3 deny).</summary>
        public HashSet<string> Names(int type)
        {
            return new HashSet<string>(Items.Where(i => i.Type == type).Select(i => i.Name));
        }

        /// <summary>Permit/deny mode from the type-4 item's TLV 0xCA (1 when absent).</summary>
        public int Pd()
        {
            var pd = Items.FirstOrDefault(i => i.Type == 4);
            if (pd == null) return 1;
            byte[] ca;
            return new Rd(pd.Tlvs).Tlvs().TryGetValue(0xCA, out ca) && ca.Length > 0 ? ca[0] : 1;
        }
    }

    public class Accounts
    {
        public Dictionary<uint, Account> ByUin = new Dictionary<uint, Account>();
        public int Codepage = 1251;

        public Account Find(uint uin) { Account a; return ByUin.TryGetValue(uin, out a) ? a : null; }
        public Account Find(string uin) { uint u; return uint.TryParse(uin, out u) ? Find(u) : null; }

        public static Accounts Load(string path) { return Parse(File.ReadAllText(path, Encoding.UTF8)); }

        /// <summary>Parses "[uin]" sections of "key = value" lines; '#' starts a comment line.</summary>
        public static Accounts Parse(string text)
        {
            var r = new Accounts(); Account a = null;
            int lineNo = 0;
            foreach (var raw in text.Split('\n'))
            {
                lineNo++;
                var line = raw.Trim();
                if (line == "" || line.StartsWith("#")) continue;
                try
                {
                    if (line.StartsWith("["))
                    {
                        a = new Account { Uin = uint.Parse(line.Trim('[', ']').Trim()) };
                        r.ByUin[a.Uin] = a;
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) throw new FormatException("expected key = value");
                    string key = line.Substring(0, eq).Trim().ToLowerInvariant(), val = line.Substring(eq + 1).Trim();
                    if (a == null)
                    {
                        if (key == "codepage") r.Codepage = int.Parse(val); else throw new FormatException("unknown option");
                        continue;
                    }
                    var f = val.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    switch (key)
                    {
                        case "password": a.Password = val; break;
                        case "gender": a.Gender = int.Parse(val); break;
                        case "age": a.Age = int.Parse(val); break;
                        case "auth": a.Auth = int.Parse(val); break;
                        case "webaware": a.WebAware = int.Parse(val); break;
                        case "privacy":
                            a.Items.Add(new SsiItem { Name = "", Type = 4, Iid = FreeIid(a), Tlvs = new Buf().Tlv(0xCA, new[] { byte.Parse(val) }).ToArray() });
                            break;
                        case "group":
                            a.Items.Add(new SsiItem { Name = val.Substring(val.IndexOf(f[0]) + f[0].Length).Trim(), Gid = int.Parse(f[0]), Type = 1 });
                            break;
                        case "buddy":
                            var b = new SsiItem { Name = f[0], Gid = int.Parse(f[1]), Iid = int.Parse(f[2]), Type = 0 };
                            if (f.Length > 3) b.Tlvs = new Buf().Tlv(0x131, Encoding.UTF8.GetBytes(string.Join(" ", f.Skip(3)))).ToArray();
                            a.Items.Add(b);
                            break;
                        case "permit": case "deny":
                            a.Items.Add(new SsiItem { Name = f[0], Iid = int.Parse(f[1]), Type = key == "permit" ? 2 : 3 });
                            break;
                        default:
                            a.Profile[key] = val; break;
                    }
                }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException)
                {
                    throw new FormatException("accounts line " + lineNo + ": " + e.Message + ": " + line);
                }
            }
            foreach (var acc in r.ByUin.Values) AddGroupLists(acc);
            return r;
        }

        static int FreeIid(Account a) { return a.Items.Count == 0 ? 1 : a.Items.Max(i => i.Iid) + 1; }

        /// <summary>Gives every group its member list (TLV 0xC8) and adds the master group 0 listing the groups.</summary>
        static void AddGroupLists(Account a)
        {
            var groups = a.Items.Where(i => i.Type == 1).ToList();
            foreach (var g in groups)
            {
                var m = new Buf();
                foreach (var b in a.Items.Where(i => i.Type == 0 && i.Gid == g.Gid)) m.W16(b.Iid);
                g.Tlvs = new Buf().Tlv(0xC8, m).ToArray();
            }
            if (groups.Count > 0 && !groups.Any(g => g.Gid == 0))
            {
                var m = new Buf();
                foreach (var g in groups) m.W16(g.Gid);
                a.Items.Insert(0, new SsiItem { Name = "", Type = 1, Tlvs = new Buf().Tlv(0xC8, m).ToArray() });
            }
            // This stub sets the list's modification time to the moment the file is loaded, so
            // every restart gives it a new time, whereas a real server keeps the time of the last
            // edit.
            a.SsiTime = (uint)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }
    }
}

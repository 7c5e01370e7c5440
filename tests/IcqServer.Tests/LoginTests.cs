using System.Linq;
using LocalIcq;
using Xunit;

namespace IcqServer.Tests
{
    public class LoginTests : T
    {
        [Fact]
        public void PlainLogin_AcceptsOrRejectsWithTheErrorCode()
        {
            var ok = Plain("100001", "pass1");
            Assert.Equal("100001", S(ok[1]));
            Assert.Equal("127.0.0.1:" + Port, S(ok[5]));
            Assert.Equal(64, ok[6].Length);
            Assert.False(ok.ContainsKey(8));

            var bad = Plain("100001", "pass2");
            Assert.Equal(4, new Rd(bad[8]).W16());
            Assert.False(bad.ContainsKey(6));
            Assert.Equal(1, new Rd(Plain("424242", "pass1")[8]).W16());
        }

        [Fact]
        public void Md5Login_AcceptsBothHashFormsAndRejectsWrongOnes()
        {
            Assert.Equal("127.0.0.1:" + Port, S(Md5("100002", "pass2")[5]));
            Assert.True(Md5("100002", "pass2", prehash: true).ContainsKey(6));
            Assert.Equal(4, new Rd(Md5("100002", "pass1")[8]).W16());
            Assert.Equal(1, new Rd(Md5("424242", "pass2")[8]).W16());
        }

        [Fact]
        public void Bos_RejectsUnknownOrReusedCookieAndAnswersTheHandshake()
        {
            var bogus = Open();
            bogus.Flap(1, new Buf().W32(1).Tlv(6, new byte[64]));
            var f = bogus.Read();
            Assert.Equal(4, f.Ch);
            Assert.True(new Rd(f.P).Tlvs().ContainsKey(8));

            var cookie = Plain("100001", "pass1")[6];
            var c = Open();
            c.Flap(1, new Buf().W32(1).Tlv(6, cookie));
            var fams = new Rd(c.Expect(1, 3), 10);
            Assert.Equal(new[] { 1, 2, 3, 4, 9, 0x13, 0x15 }, Enumerable.Range(0, 7).Select(i => fams.W16()));

            c.Snac(1, 0x17, new Buf().W16(1).W16(4).W16(0x13).W16(4), 0x55);
            var ver = c.Expect(1, 0x18);
            Assert.Equal(0x55u, new Rd(ver, 6).W32());
            Assert.Equal(T.Hex("0001 0004 0013 0004"), ver.Skip(10).ToArray());
            c.Snac(1, 6, new Buf());
            var rates = new Rd(c.Expect(1, 7), 10);
            Assert.Equal(1, rates.W16());
            Assert.Equal(1, rates.W16());
            foreach (var q in new[] { new[] { 2, 2, 3 }, new[] { 3, 2, 3 }, new[] { 4, 4, 5 }, new[] { 9, 2, 3 }, new[] { 0x13, 2, 3 } })
            {
                c.Snac(q[0], q[1], new Buf());
                c.Expect(q[0], q[2]);
            }
            c.Snac(0x13, 5, new Buf().W32(0).W16(0));
            var ssi = new Rd(c.Expect(0x13, 6), 10);
            Assert.Equal(0, ssi.B());
            var items = Enumerable.Range(0, ssi.W16())
                .Select(i => new { Name = S(ssi.Str16()), Gid = ssi.W16(), Iid = ssi.W16(), Type = ssi.W16(), Tlv = ssi.Str16() }).ToList();
            Assert.Contains(items, i => i.Type == 1 && i.Gid == 1 && i.Name == "Friends");
            Assert.Contains(items, i => i.Type == 0 && i.Gid == 1 && i.Iid == 1 && i.Name == "100002");
            Assert.Equal(4, ssi.Left);

            var again = Open();
            again.Flap(1, new Buf().W32(1).Tlv(6, cookie));
            Assert.Equal(4, again.Read().Ch);
        }

        [Fact]
        public void SecondLogin_KicksTheFirstSession()
        {
            var first = Bos("100002", "pass2");
            var second = Bos("100002", "pass2", md5: true);
            var f = first.Read();
            while (f != null && f.Ch == 2) f = first.Read();
            Assert.Equal(4, f.Ch);
            Assert.Equal(1, new Rd(new Rd(f.P).Tlvs()[9]).W16());
            Assert.Equal(-1, first.Read().Ch);
            second.Ping();
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using System.Text;
using LocalIcq;
using Xunit;

namespace IcqServer.Tests
{
    // Shipped accounts: alice (100001) has bob (100002) in her server list; carol (100003) has alice.
    public class PresenceTests : T
    {
        static uint Status(byte[] p) { Dictionary<int, byte[]> t; InfoUin(p, out t); return new Rd(t[6]).W32(); }

        [Fact]
        public void SignOnStatusCapsAndSignOff_ReachWatchers()
        {
            var alice = Bos("100001", "pass1");
            var bob = Bos("100002", "pass2");
            Assert.Equal("100002", InfoUin(alice.Expect(3, 0x0B)));
            Assert.Null(bob.Maybe(3, 0x0B)); // bob's list is empty

            bob.Snac(1, 0x1E, new Buf().TlvD(6, 0x00030001));
            Assert.Equal(0x00030001u, Status(alice.Expect(3, 0x0B)));
            var caps = T.Hex("0946134E4C7F11D18222444553540000");
            bob.Snac(2, 4, new Buf().Tlv(5, caps));
            Dictionary<int, byte[]> t;
            InfoUin(alice.Expect(3, 0x0B), out t);
            Assert.Equal(caps, t[0x0D]);

            bob.Flap(4, new Buf());
            Assert.Equal("100002", InfoUin(alice.Expect(3, 0x0C)));
        }

        [Fact]
        public void Invisible_IsSeenOnlyByTheVisibleList()
        {
            var alice = Bos("100001", "pass1");
            var bob = Bos("100002", "pass2", status: 0x0100);
            Assert.Null(alice.Maybe(3, 0x0B));

            bob.Snac(9, 5, Uins("100001"));
            Assert.Equal(0x0100u, Status(alice.Expect(3, 0x0B)));
            bob.Snac(9, 6, Uins("100001"));
            alice.Expect(3, 0x0C);

            bob.Snac(0x13, 8, Item("100001", 0, 7, 2)); // SSI permit item works the same way
            bob.Expect(0x13, 0x0E);
            alice.Expect(3, 0x0B);
            bob.Snac(0x13, 0x0A, Item("100001", 0, 7, 2));
            bob.Expect(0x13, 0x0E);
            alice.Expect(3, 0x0C);

            bob.Snac(1, 0x1E, new Buf().TlvD(6, 0));
            Assert.Equal(0u, Status(alice.Expect(3, 0x0B)));
        }

        [Fact]
        public void PrivacyModes_DecideWhoSeesTheUser()
        {
            var carol = Bos("100003", "pass3");
            var alice = Bos("100001", "pass1");
            Assert.Equal("100001", InfoUin(carol.Expect(3, 0x0B)));

            alice.Snac(0x13, 8, Item("", 0, 50, 4, new Buf().Tlv(0xCA, new byte[] { 5 }))); // buddy list only
            Assert.Equal(new[] { 0 }, Results(alice.Expect(0x13, 0x0E)));
            Assert.Equal("100001", InfoUin(carol.Expect(3, 0x0C)));

            alice.Snac(0x13, 8, Item("100003", 1, 9, 0));
            alice.Expect(0x13, 0x0E);
            carol.Expect(3, 0x0B); // now in alice's list

            alice.Snac(0x13, 9, Item("", 0, 50, 4, new Buf().Tlv(0xCA, new byte[] { 2 }))); // block all
            alice.Expect(0x13, 0x0E);
            carol.Expect(3, 0x0C);

            alice.Snac(0x13, 9, Item("", 0, 50, 4, new Buf().Tlv(0xCA, new byte[] { 3 }))); // permit list only
            alice.Snac(9, 5, Uins("100003"));
            carol.Expect(3, 0x0B);
        }
    }

    public class MessageTests : T
    {
        static Buf Ch1(string to, string text, bool store)
        {
            var frags = new Buf().B(5).B(1).W16(1).B(1)
                .B(1).B(1).W16(4 + text.Length * 2).W16(2).W16(0).Raw(Encoding.BigEndianUnicode.GetBytes(text));
            var b = new Buf().Raw(T.Hex("0102030405060708")).W16(1).Str8(to).Tlv(2, frags).Tlv(3, new byte[0]);
            if (store) b.Tlv(6, new byte[0]);
            return b;
        }

        [Fact]
        public void Message_IsRelayedAndAcked_OrRefusedWhenOffline()
        {
            var alice = Bos("100001", "pass1");
            var bob = Bos("100002", "pass2");
            var sent = Ch1("100002", "привет", false).ToArray();
            alice.Snac(4, 6, new Buf().Raw(sent), 0x77);

            var r = new Rd(bob.Expect(4, 7), 10);
            Assert.Equal(T.Hex("0102030405060708"), r.Bytes(8));
            Assert.Equal(1, r.W16());
            Assert.Equal("100001", r.Str8());
            r.W16();
            var info = r.Tlvs(r.W16());
            Assert.Equal(new[] { 1, 3, 6 }, info.Keys.OrderBy(k => k));
            var msg = r.Tlvs();
            Assert.Equal(new[] { 2 }, msg.Keys);
            Assert.Equal(new Rd(sent, 17).Tlvs()[2], msg[2]);

            var ack = alice.Expect(4, 0x0C);
            Assert.Equal(0x77u, new Rd(ack, 6).W32());
            Assert.Equal("100002", new Rd(ack, 20).Str8());

            alice.Snac(4, 6, Ch1("100003", "hi carol", true), 0x78);
            var err = alice.Expect(4, 1);
            Assert.Equal(0x78u, new Rd(err, 6).W32());
            Assert.Equal(4, new Rd(err, 10).W16());

            var carol = Bos("100003", "pass3");
            carol.Snac(0x15, 2, new Buf().Tlv(1, new Buf().L16(8).L32(100003).L16(0x3C).L16(3)), 0x00090005);
            var m = new Rd(carol.Expect(0x15, 3), 14);
            m.L16(); Assert.Equal(100003u, m.L32()); Assert.Equal(0x41, m.L16()); Assert.Equal(5, m.L16());
            Assert.Equal(100001u, m.L32());
            m.Bytes(8);
            Assert.Equal("hi carol\0", S(m.Bytes(m.L16())));
            var end = new Rd(carol.Expect(0x15, 3), 20);
            Assert.Equal(0x42, end.L16());
        }

        [Fact]
        public void Typing_IsRelayedWithTheSendersUin()
        {
            var alice = Bos("100001", "pass1");
            var bob = Bos("100002", "pass2");
            bob.Snac(4, 0x14, new Buf().Raw(new byte[8]).W16(1).Str8("100001").W16(2));
            var r = new Rd(alice.Expect(4, 0x14), 20);
            Assert.Equal("100002", r.Str8());
            Assert.Equal(2, r.W16());
        }
    }

    public class SsiTests : T
    {
        [Fact]
        public void AddUpdateDelete_GiveResultsAndNotifyTheAddedUser()
        {
            var carol = Bos("100003", "pass3");
            var alice = Bos("100001", "pass1");
            alice.Snac(0x13, 8, new Buf().Raw(Item("100003", 1, 2, 0).ToArray()).Raw(Item("Friends", 1, 0, 1).ToArray()), 0x31);
            var res = alice.Expect(0x13, 0x0E);
            Assert.Equal(0x31u, new Rd(res, 6).W32());
            Assert.Equal(new[] { 0, 3 }, Results(res));
            Assert.Equal("100001", new Rd(carol.Expect(0x13, 0x1C), 10).Str8());

            alice.Snac(0x13, 9, new Buf().Raw(Item("100003", 1, 2, 0, new Buf().Tlv(0x131, T.A("Carol"))).ToArray()).Raw(Item("x", 1, 99, 0).ToArray()));
            Assert.Equal(new[] { 0, 2 }, Results(alice.Expect(0x13, 0x0E)));
            alice.Snac(0x13, 0x0A, Item("100003", 1, 2, 0));
            Assert.Equal(new[] { 0 }, Results(alice.Expect(0x13, 0x0E)));
            alice.Snac(0x13, 0x0A, Item("100003", 1, 2, 0));
            Assert.Equal(new[] { 2 }, Results(alice.Expect(0x13, 0x0E)));

            alice.Snac(0x13, 4, new Buf());
            var roster = S(alice.Expect(0x13, 6));
            Assert.DoesNotContain("100003", roster);
            Assert.Contains("100002", roster);
        }

        [Fact]
        public void AuthRequestAndReply_AreRelayed()
        {
            var alice = Bos("100001", "pass1");
            var bob = Bos("100002", "pass2");
            bob.Snac(0x13, 0x18, new Buf().Str8("100001").Str16(T.A("let me in")).W16(0));
            var q = new Rd(alice.Expect(0x13, 0x19), 10);
            Assert.Equal("100002", q.Str8());
            Assert.Equal("let me in", S(q.Str16()));
            alice.Snac(0x13, 0x1A, new Buf().Str8("100002").B(1).Str16(T.A("ok")));
            var a = new Rd(bob.Expect(0x13, 0x1B), 10);
            Assert.Equal("100001", a.Str8());
            Assert.Equal(1, a.B());
            Assert.Equal("ok", S(a.Str16()));
        }
    }
}

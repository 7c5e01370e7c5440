using System.Linq;
using LocalIcq;
using Xunit;

namespace IcqServer.Tests
{
    /// <summary>Meta replies against the byte layouts and worked example of the protocol notes (5.10).</summary>
    public class MetaTests : T
    {
        const string BobRecord =
            "A2 86 01 00 04 00 62 6F 62 00 04 00 42 6F 62 00 06 00 53 6D 69 74 68 00 10 00 62 6F 62 40 65 78 61 6D 70 " +
            "6C 65 2E 63 6F 6D 00 01 01 00 02 1E 00";

        [Fact]
        public void Search_ByNickname_MatchesTheWorkedExample()
        {
            Bos("100002", "pass2");
            var alice = Bos("100001", "pass1");
            alice.Raw("00 15 00 02 00 00 00 12 00 02 00 01 00 16 14 00 A1 86 01 00 D0 07 00 00 5F 05 54 01 06 00 04 00 62 6F 62 00");
            Assert.Equal(Hex("00 15 00 03 00 00 00 12 00 02 00 01 00 43 41 00 A1 86 01 00 DA 07 02 00 AE 01 0A 34 00"
                             + BobRecord + "00 00 00 00"), alice.Expect(0x15, 3));
        }

        [Fact]
        public void Search_NothingFound_IsOneAe01PacketWithout0A()
        {
            var alice = Bos("100001", "pass1");
            alice.Raw("00 15 00 02 00 00 00 12 00 02 00 01 00 16 14 00 A1 86 01 00 D0 07 00 00 5F 05 54 01 06 00 04 00 7A 7A 7A 00");
            Assert.Equal(Hex("00 15 00 03 00 00 00 12 00 02 00 01 00 0D 0B 00 A1 86 01 00 DA 07 02 00 AE 01 32"), alice.Expect(0x15, 3));
        }

        [Fact]
        public void Search_SeveralResults_AreA4PacketsThenOneAe01()
        {
            Bos("100002", "pass2");
            var alice = Bos("100001", "pass1");
            // age 28..41: alice, bob, carol; bob's packet is the worked A4 01 example byte for byte
            alice.Raw("00 15 00 02 00 00 00 12 00 02 00 01 00 14 12 00 A1 86 01 00 D0 07 00 00 5F 05 68 01 04 00 1C 00 29 00");
            var first = alice.Expect(0x15, 3);
            Assert.Equal(Hex("00 01"), first.Skip(4).Take(2));
            Assert.Equal(Hex("A4 01 0A"), first.Skip(24).Take(3));
            Assert.Equal(100001u, new Rd(first, 29).L32());
            Assert.Equal(Hex("00 15 00 03 00 01 00 12 00 02 00 01 00 3F 3D 00 A1 86 01 00 DA 07 02 00 A4 01 0A 30 00" + BobRecord),
                alice.Expect(0x15, 3));
            var last = alice.Expect(0x15, 3);
            Assert.Equal(Hex("AE 01 0A"), last.Skip(24).Take(3));
            Assert.Equal(100003u, new Rd(last, 29).L32());

            // city "oslo" (any case, prefix) and online only: alice sees herself, carol is offline
            alice.Raw("00 15 00 02 00 00 00 13 00 02 00 01 00 1C 1A 00 A1 86 01 00 D0 07 00 00 5F 05 90 01 07 00 05 00 6F 73 6C 6F 00 30 02 01 00 01");
            var only = alice.Expect(0x15, 3);
            Assert.Equal(Hex("AE 01 0A"), only.Skip(24).Take(3));
            Assert.Equal(100001u, new Rd(only, 29).L32());
        }

        [Fact]
        public void FullInfo_GivesBasicInfoOrNotFound()
        {
            var alice = Bos("100001", "pass1");
            alice.Snac(0x15, 2, new Buf().Tlv(1, new Buf().L16(14).L32(100001).L16(0x7D0).L16(9).L16(0x4B2).L32(100002)), 0x00340021);
            var r = new Rd(alice.Expect(0x15, 3), 20);
            Assert.Equal(new[] { 0x7DA, 0x21, 0xC8, 0x0A }, new[] { r.L16(), r.L16(), r.L16(), r.B() });
            var fields = Enumerable.Range(0, 11).Select(i => S(r.Bytes(r.L16()))).ToArray();
            Assert.Equal(new[] { "bob\0", "Bob\0", "Smith\0", "bob@example.com\0", "Bergen\0" }, fields.Take(5));
            Assert.Equal("\0", fields[10]);

            alice.Snac(0x15, 2, new Buf().Tlv(1, new Buf().L16(14).L32(100001).L16(0x7D0).L16(9).L16(0x4D0).L32(424242)), 0x00340022);
            Assert.Equal(Hex("DA 07 22 00 C8 00 32"), alice.Expect(0x15, 3).Skip(20));
        }
    }
}

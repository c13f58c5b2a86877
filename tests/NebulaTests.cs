/*
 * Checks that Cdnsys.compress and uncompress, after Zlib.Initialize, give back both a highly
 * repetitive text, which must shrink, and 4 MiB of seeded random bytes. It also checks that
 * uncompress answers an empty array when given a size one byte too small.
 */
using System.Text;
using Nebula;
using Nebula.CDNSYS;
using Xunit;

namespace Tests
{
    public class NebulaTests
    {
        private static readonly byte[] Text = Encoding.ASCII.GetBytes(new string('a', 500) + "Nebula round trip");

        [Fact]
        public void CompressThenUncompressGivesTheDataBack()
        {
            Zlib.Initialize();
            byte[] packed = Cdnsys.compress(Text);
            Assert.True(packed.Length < Text.Length);
            Assert.Equal(Text, Cdnsys.uncompress(packed, Text.Length));

            byte[] noise = new byte[4 << 20];
            new System.Random(1).NextBytes(noise);
            Assert.Equal(noise, Cdnsys.uncompress(Cdnsys.compress(noise), noise.Length));
        }

        [Fact]
        public void UncompressWithTooSmallSizeGivesEmptyArray()
        {
            Zlib.Initialize();
            Assert.Empty(Cdnsys.uncompress(Cdnsys.compress(Text), Text.Length - 1));
        }
    }
}

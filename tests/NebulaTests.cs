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
        }

        [Fact]
        public void UncompressWithTooSmallSizeGivesEmptyArray()
        {
            Zlib.Initialize();
            Assert.Empty(Cdnsys.uncompress(Cdnsys.compress(Text), Text.Length - 1));
        }
    }
}

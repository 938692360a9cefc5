using System.Text;
using CPF;
using Xunit;

namespace CPF.Tests
{
    // Utils.getField is what the modem's SBDIX reply parsing rests on; SafeEncoding guards decoding of instrument lines.
    public class UtilsTests
    {
        static string field(string line, int n, out int found)
        {
            byte[] result = new byte[128];
            found = Utils.getField(Encoding.UTF8.GetBytes(line), (byte)',', n, ref result);
            return Encoding.UTF8.GetString(result).TrimEnd('\0');
        }

        [Fact]
        public void getFieldTakesTheFieldBetweenSeparatorsAndEndsAtCRorLF()
        {
            Assert.Equal(" 2", field("+SBDIX: 0, 2, 1,0\r\n", 1, out int found));
            Assert.Equal(1, found);
            Assert.Equal("0", field("+SBDIX: 0, 2, 1,0\r\n", 3, out found));
            Assert.Equal(1, found);
            Assert.Equal("", field("+SBDIX: 0, 2\r\n", 5, out found));
            Assert.Equal(0, found);
        }

        [Fact]
        public void safeEncodingTurnsBytesAbove7FIntoZeroBeforeDecoding()
        {
            byte[] bytes = { (byte)'p', 0xC3, (byte)'s', 0xFF };
            char[] chars = SafeEncoding.UTF8.GetChars(bytes, 0, bytes.Length);
            Assert.Equal(new[] { 'p', '\0', 's', '\0' }, chars);
            Assert.Equal(new byte[] { (byte)'p', 0, (byte)'s', 0 }, bytes);
        }
    }
}

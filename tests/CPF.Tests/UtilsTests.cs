using System.Text;
using CPF;
using Xunit;

namespace CPF.Tests
{
    // SafeEncoding guards the decoding of an MT message in Surface Ops; Utils.getField takes a field of a reply.
    public class UtilsTests
    {
        [Fact]
        public void safeEncodingTurnsBytesAbove7FIntoZeroBeforeDecoding()
        {
            byte[] bytes = { (byte)'p', 0xC3, (byte)'s', 0xFF };
            char[] chars = SafeEncoding.UTF8.GetChars(bytes, 0, bytes.Length);
            Assert.Equal(new[] { 'p', '\0', 's', '\0' }, chars);
            Assert.Equal(new byte[] { (byte)'p', 0xC3, (byte)'s', 0xFF }, bytes);     // the caller's bytes stay as they are
        }

        [Fact]
        public void getFieldLeavesNoBytesOfAnEarlierLongerField()
        {
            byte[] line = Encoding.ASCII.GetBytes("$PUBX,00,081350.00\r\n");
            byte[] field = new byte[16];
            Utils.getField(line, (byte)',', 2, ref field);
            Utils.getField(line, (byte)',', 1, ref field);
            Assert.Equal("00", Encoding.ASCII.GetString(field).TrimEnd('\0'));
        }
    }
}

using CPF;
using Xunit;

namespace CPF.Tests
{
    // SafeEncoding guards the decoding of an MT message in Surface Ops.
    public class UtilsTests
    {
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

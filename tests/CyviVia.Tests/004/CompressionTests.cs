using System.Text;
using CyviVia.ManagementSuite.Data;
using Xunit;

namespace CyviVia.Tests.Part004
{
    public class CompressionTests
    {
        [Fact]
        public void CompressedBase64TextComesBackWhole()
        {
            byte[] text = Encoding.UTF8.GetBytes(new string('x', 5000) + "end");
            string packed = DataCompression.CompressAndEncode(text);
            Assert.True(packed.Length < text.Length);
            Assert.Equal(text, DataCompression.DecodeAndDecompress(packed));
        }
    }
}

using System;
using System.IO;
using System.Text;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Data.CAB;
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

        [Fact]
        public void ZippedBytesAndCabinetHoldTheFiles()
        {
            byte[] text = Encoding.UTF8.GetBytes(new string('z', 5000) + "end");
            byte[] zipped = Zip.CompressBytes(text);
            Assert.True(zipped.Length < text.Length);
            Assert.Equal(text, Zip.DecompressBytes(zipped));

            string dir = Path.Combine(Path.GetTempPath(), "cab-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "files"));
            string a = Path.Combine(dir, "files", "a.txt"), b = Path.Combine(dir, "files", "b.bin");
            File.WriteAllText(a, "hello");
            File.WriteAllBytes(b, new byte[70000]);
            string cab = Path.Combine(dir, "out", "files.cab");
            Directory.CreateDirectory(Path.GetDirectoryName(cab));
            Assert.True(new CabifyFolderContents().CreateCAB(cab, new[] { a, b }, Path.Combine(dir, "cab.log")));
            byte[] cabinet = File.ReadAllBytes(cab);
            Assert.Equal("MSCF", Encoding.ASCII.GetString(cabinet, 0, 4));
            Assert.Equal(cabinet.Length, BitConverter.ToInt32(cabinet, 8));
            Assert.Equal(2, BitConverter.ToUInt16(cabinet, 28));
            Assert.False(new CabifyFolderContents().CreateCAB(cab, new string[0], null));
        }
    }
}

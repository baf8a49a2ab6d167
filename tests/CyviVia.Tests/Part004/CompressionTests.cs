/*
 * Compresses 5003 highly repetitive UTF-8 bytes with Zip, checking that the result is smaller and
 * decompresses to the same bytes. It then builds a cabinet from a small text file and a 70000-byte
 * file in a GUID-named temp folder, and checks that CreateCAB refuses an empty file list.
 */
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
        public void ZippedBytesAndCabinetHoldTheFiles()
        {
            // 5000 copies of one character plus "end" compress well, so the compressed length must
            // fall below the 5003 input bytes.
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
            // CreateCAB reports success as a bool, and its log is written into the same temp
            // folder.
            Assert.True(new CabifyFolderContents().CreateCAB(cab, new[] { a, b }, Path.Combine(dir, "cab.log")));
            Assert.True(File.Exists(cab));
            Assert.False(new CabifyFolderContents().CreateCAB(cab, new string[0], null));
        }
    }
}

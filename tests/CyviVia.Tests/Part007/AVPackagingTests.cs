/*
 * Checks that a folder of antivirus definition files is packed into one cabinet the agents can
 * fetch. It writes two definition files, packs them to a given path, and then reads the cabinet's
 * raw bytes. It then asks the same packer whether that cabinet still matches the folder, and calls
 * it with the folder alone to check where the default cabinet is written.
 */
using System.IO;
using System.Text;
using CyviVia.ManagementSuite.PatchBiz.Antivirus;
using Xunit;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class AVPackagingTests
    {
        [Fact]
        public void AntivirusDefinitionsArePackedIntoOneCabinetForTheAgents()
        {
            Content.StartPatchBiz();
            string bases = Content.NewFolder("avbases");
            File.WriteAllText(Path.Combine(bases, "daily.avc"), "signatures of the day");
            File.WriteAllText(Path.Combine(bases, "main.avc"), "main signatures");
            // The antivirus subfolder is not created here, so Go has to write into a folder that
            // does not exist yet.
            string cab = Path.Combine(Content.NewFolder("ldlogon"), "antivirus", "bases.cab");

            Assert.True(new AVCabifyFiles().Go(bases, false, cab));
            byte[] cabinet = File.ReadAllBytes(cab);
            // The first four bytes must be the cabinet format's signature.
            Assert.Equal("MSCF", Encoding.ASCII.GetString(cabinet, 0, 4));
            // The file name and the content are both found in the raw bytes read as ASCII, so
            // these asserts hold only while the packer stores the files uncompressed.
            string text = Encoding.ASCII.GetString(cabinet);
            Assert.Contains("daily.avc", text);
            Assert.Contains("main signatures", text);
            // Unchanged definitions leave the cabinet as it is.
            Assert.True(new AVCabifyFiles().IsCabUpToDate(cab, bases));
            // Given the folder alone, its cabinet is made beside it, named after it.
            Assert.True(new AVCabifyFiles().Go(bases));
            // With no target given, the cabinet is expected at the folder path plus ".cab", for
            // example avbases becomes avbases.cab.
            Assert.Contains("main signatures", Encoding.ASCII.GetString(File.ReadAllBytes(bases + ".cab")));
        }
    }
}

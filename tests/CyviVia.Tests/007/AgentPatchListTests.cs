using System;
using System.Collections.Generic;
using CyviVia.ManagementSuite.PatchBiz;
using Xunit;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class AgentPatchListTests
    {
        [Fact]
        public void AnAgentGetsThePatchesDetectedOnItWithTheirInstallCommands()
        {
            Content.StartPatchBiz();
            string vulId = Content.UniqueId("CVV");
            Content.ImportDefinition(vulId, vulId + ".msu");
            int computer = Content.NewComputer();
            CVResults.ProcessScanResults(computer, DateTime.Now, new[] { new VulScanResult { Computer_Idn = computer, Vul_ID = vulId, Lang = "INTL",
                Patch = vulId + ".msu", Detected = true, Reason = "file version", LastScanDate = DateTime.Now, DateDetected = DateTime.Now } });

            List<WebPatch> patches = ComputerManager.GetPatchesForVulnerability(computer, vulId);
            WebPatch patch = Assert.Single(patches);
            Assert.EndsWith("/" + vulId + ".msu", patch.UniqueFilename);
            WebPatchCommand command = Assert.Single(patch.Commands);
            Assert.Equal("Execute", command.Type);
            Assert.Contains(command.Arguments, a => a.Name == "Args" && a.Value == "/quiet /norestart");
            Assert.Empty(ComputerManager.GetPatchesForVulnerability(Content.NewComputer(), vulId));
        }
    }
}

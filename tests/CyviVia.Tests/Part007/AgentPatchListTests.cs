/*
 * Checks what ComputerManager.GetPatchesForVulnerability gives an agent. A definition with one
 * patch and an enum custom variable is imported, and a scan result marks it detected on one new
 * computer. The returned patch must carry its file name, its Execute command arguments and the
 * variable. A second new computer with no scan result gets an empty list.
 */
using System;
using System.Collections.Generic;
using CyviVia.ManagementSuite.PatchBiz;
using CyviVia.ManagementSuite.PatchBiz.XML;
using Xunit;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class AgentPatchListTests
    {
        [Fact]
        public void AnAgentGetsThePatchesDetectedOnItWithTheirInstallCommandsAndCustomVariables()
        {
            Content.StartPatchBiz();
            string vulId = Content.UniqueId("CVV");
            // The enum has two possible values. Value 1 picks the second, Always, while the
            // default, 0, would pick Never.
            Content.ImportDefinition(vulId, vulId + ".msu", patchExtra:
                "      <CustVars><CV><DisplayName>Restart the service</DisplayName><Name>RestartMode</Name><Type>enum</Type>" +
                "<PossibleValues><PossibleValue>Never</PossibleValue><PossibleValue>Always</PossibleValue></PossibleValues>" +
                "<Value>1</Value><DefaultValue>0</DefaultValue></CV></CustVars>\n");
            int computer = Content.NewComputer();
            CVResults.ProcessScanResults(computer, DateTime.Now, new[] { Content.ScanResult(computer, vulId) });

            List<WebPatch> patches = ComputerManager.GetPatchesForVulnerability(computer, vulId);
            WebPatch patch = Assert.Single(patches);
            Assert.EndsWith("/" + vulId + ".msu", patch.UniqueFilename);
            WebPatchCommand command = Assert.Single(patch.Commands);
            Assert.Equal("Execute", command.Type);
            Assert.Contains(command.Arguments, a => a.Name == "Args" && a.Value == "/quiet /norestart");
            CustomVariableXML variable = (CustomVariableXML)Assert.Single(patch.CustomVariables);
            Assert.Equal("RestartMode", variable.Name);
            // The agent gets the name and the value (an enum's index) only.
            Assert.Equal("1", variable.Value);
            Assert.Null(variable.PossibleValues);
            Assert.Empty(ComputerManager.GetPatchesForVulnerability(Content.NewComputer(), vulId));
        }
    }
}

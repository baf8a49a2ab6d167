using System;
using CyviVia.ManagementSuite.PatchBiz;
using CyviVia.ManagementSuite.PatchBiz.XML;
using Xunit;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class CustomVariableTests
    {
        [Fact]
        public void APatchsCustomVariablesReachTheAgentWithTheirValues()
        {
            Content.StartPatchBiz();
            string vulId = Content.UniqueId("CVV");
            Content.ImportDefinition(vulId, vulId + ".msu", patchExtra:
                "      <CustVars><CV><DisplayName>Restart the service</DisplayName><Name>RestartMode</Name><Type>enum</Type>" +
                "<PossibleValues><PossibleValue>Never</PossibleValue><PossibleValue>Always</PossibleValue></PossibleValues>" +
                "<Value>1</Value><DefaultValue>0</DefaultValue></CV></CustVars>\n");
            int computer = Content.NewComputer();
            CVResults.ProcessScanResults(computer, DateTime.Now, new[] { new VulScanResult { Computer_Idn = computer, Vul_ID = vulId, Lang = "INTL",
                Patch = vulId + ".msu", Detected = true, Reason = "file version", LastScanDate = DateTime.Now, DateDetected = DateTime.Now } });

            WebPatch patch = Assert.Single(ComputerManager.GetPatchesForVulnerability(computer, vulId));
            CustomVariableXML variable = (CustomVariableXML)Assert.Single(patch.CustomVariables);
            Assert.Equal("RestartMode", variable.Name);
            // The agent gets the name and the value (an enum's index) only.
            Assert.Equal("1", variable.Value);
            Assert.Null(variable.PossibleValues);
        }
    }
}

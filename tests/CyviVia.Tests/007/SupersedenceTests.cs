using System.Collections;
using System.Linq;
using CyviVia.ManagementSuite.PatchBiz;
using Xunit;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class SupersedenceTests
    {
        [Fact]
        public void APatchReplacedByAnImportedDefinitionIsListedAsSupersededAndLinkedBothWays()
        {
            Content.StartPatchBiz();
            string oldId = Content.UniqueId("CVV"), newId = Content.UniqueId("CVV");
            Content.ImportDefinition(oldId, oldId + ".msu", patchExtra: "      <SupercededBy Vul_ID=\"" + newId + "\" />\n");
            Assert.DoesNotContain(Patch.GetSupercededPatches().Cast<Patch>(), p => p.UniqueFilename == oldId + ".msu");

            Content.ImportDefinition(newId, newId + ".msu");
            Assert.Contains(Patch.GetSupercededPatches().Cast<Patch>(), p => p.UniqueFilename == oldId + ".msu");
            Assert.Contains(oldId, ReplacedCache.LookupEntry(newId).Replaces);
            Assert.Contains(newId, ReplacedCache.LookupEntry(oldId).ReplacedBy);
        }
    }
}

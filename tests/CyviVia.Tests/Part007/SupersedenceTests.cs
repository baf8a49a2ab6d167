/*
 * Tracks supersedence between imported definitions. A patch that names a replacement isn't listed
 * as superseded until the replacement is imported. After that, ReplacedCache links the two both
 * ways, and pruning drops the replaced definition while keeping one whose replacement isn't held.
 * A later revision that names no replacement must remove the link.
 */
using System.Collections;
using System.IO;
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
            // patchExtra goes into the patch XML and names the newer id as the replacement before
            // that definition exists.
            Content.ImportDefinition(oldId, oldId + ".msu", patchExtra: "      <SupercededBy Vul_ID=\"" + newId + "\" />\n");
            Assert.DoesNotContain(Patch.GetSupercededPatches().Cast<Patch>(), p => p.UniqueFilename == oldId + ".msu");

            Content.ImportDefinition(newId, newId + ".msu");
            Assert.Contains(Patch.GetSupercededPatches().Cast<Patch>(), p => p.UniqueFilename == oldId + ".msu");
            // Replaces and ReplacedBy are the two directions of one link, looked up from each end.
            Assert.Contains(oldId, ReplacedCache.LookupEntry(newId).Replaces);
            Assert.Contains(newId, ReplacedCache.LookupEntry(oldId).ReplacedBy);
            // Pruning drops the replaced definition and keeps the one replaced by a definition not held here.
            string otherId = Content.UniqueId("CVV");
            Content.ImportDefinition(otherId, otherId + ".msu", patchExtra: "      <SupercededBy Vul_ID=\"CVV-NOT-HELD\" />\n");
            // Prune gets all three definitions; the expected result keeps the input order and
            // leaves out only the one whose replacement is present.
            ArrayList kept = new Pruner().Prune(new ArrayList { Vulnerability.Find(oldId, "INTL"), Vulnerability.Find(newId, "INTL"), Vulnerability.Find(otherId, "INTL") });
            Assert.Equal(new[] { newId, otherId }, kept.Cast<Vulnerability>().Select(v => v.Vul_ID));
        }

        [Fact]
        public void AReplacementDroppedFromARevisedDefinitionIsNoLongerListed()
        {
            Content.StartPatchBiz();
            string oldId = Content.UniqueId("CVV"), newId = Content.UniqueId("CVV");
            // Here the replacement is imported first, so the link is expected as soon as the old
            // definition arrives.
            Content.ImportDefinition(newId, newId + ".msu");
            Content.ImportDefinition(oldId, oldId + ".msu", patchExtra: "      <SupercededBy Vul_ID=\"" + newId + "\" />\n");
            Assert.Contains(newId, ReplacedCache.LookupEntry(oldId).ReplacedBy);

            // Revision 2 of the old definition names no replacement.
            PatchSourceIO.ImportDefinitions(Path.Combine(Content.DefinitionsFolder(oldId, oldId + ".msu", 2), "index.xml"), "test", Vulnerability.Statuses.Enabled);
            // The entry may be gone entirely or may just lack the link; either counts as the
            // replacement being dropped.
            ReplacedCacheEntry entry = ReplacedCache.LookupEntry(oldId);
            Assert.True(entry == null || !entry.ReplacedBy.Contains(newId));
        }
    }
}

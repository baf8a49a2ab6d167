/*
 * Converts between SDDefinition (detect, enforce and revert parts) and VulnerabilityXML through a
 * VulnerabilitySerializer, and loads and saves definitions through vulnerability records. Load
 * finds a vulnerability by id and converts it. Save converts back, looks up an existing row by
 * vul_id and Lang, saves, and then replaces the row's depends-on information.
 */
using System.Xml.Serialization;
using CyviVia.ManagementSuite.PatchBiz.XML;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.SoftwareDistribution.Business;
using CyviVia.ManagementSuite.Data.StateDefinition;

namespace CyviVia.ManagementSuite.PatchBiz.StateMgmt
{
    public class SDDefinitionHelper : ISDDefinitionHelper 
    {
        private VulnerabilitySerializer vs = new VulnerabilitySerializer();

        public SDDefinition Load(int id)
        {
            var found = Vulnerability.Find(id);
            VulnerabilityXML vXML = found == null ? null : new VulnerabilityXML(found);
   
            if (vXML == null)
            {
                // No vulnerability with that id gives null.
                return null;
            }
            return this.VulnerabilityToSDDefinition(vXML);
        }
        public VulnerabilityXML SDDefinitionToVulnerability(SDDefinition definition)
        {
            // The detect part creates the object, and enforce and revert are then added onto it,
            // so this call must come first.
            VulnerabilityXML v = vs.SDDetectToVulnerability(definition.Detect);
            vs.AddSDEnforceToVulnerability(definition.Enforce, v);
            vs.AddSDRevertToVulnerability(definition.Revert, v);
            return v;
        }

        public SDDefinition VulnerabilityToSDDefinition(VulnerabilityXML v)
        {
            SDDefinition definition = new SDDefinition();
            definition.Detect = vs.VulnerabilityToSDDetect(v);
            definition.Enforce = vs.VulnerabilityToSDEnforce(v);
            definition.Revert = vs.VulnerabilityToSDRevert(v);
            return definition;
        }

        public bool Save(SDDefinition definition)
        {
            VulnerabilityXML vx = this.SDDefinitionToVulnerability(definition);
            int idn = DBCache.db.ExecuteScalarP("Select vulnerability_Idn from vulnerability where vul_id = ? AND Lang = ?", new object[] { vx.Vul_ID, vx.Lang });
     
            // A scalar of 0 means no row matched, and -1 is passed to SaveToDB in its place.
            if (idn == 0)
                idn = -1;

            if (!vx.SaveToDB(idn))
                return false;

                // Runs only after a successful save. Existing depends-on entries are removed
                // before the new ones are added, so they do not pile up.
                vx._v.RemoveDependsOnInformation(DBCache.db);
                vx._v.AddDependsOnInformation(DBCache.db, vx.DependsOn);

            return true;
        }
    }
}

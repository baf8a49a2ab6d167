/*
 * Represents one patch linked to an application at risk, taking its identifiers and titles from
 * constructor arguments and its family id from the current reader row. Its application name is
 * read from the owning ApplicationAtRisk.
 */
using System.Data;

namespace CyviVia.ManagementSuite.PatchBiz.PredictivePatching
{
    public class ApplicationPatch
    {
        public string PatchName { get; private set; }

        public string Vul_ID { get; private set; }

        public string Vul_Title { get; private set; }

        /// <summary>
        /// Settable, unlike the other fields, so the risk level can be assigned after construction.
        /// </summary>
        public ApplicationAtRisk.RiskProbabilityFactor RiskFactor { get; set; }

        public long? FamilyId { get; private set; }

        public int? VulnerabilityId { get; private set; }

        public string ApplicationName
        {
            get { return ApplicationAtRisk.ApplicationName; }
        }

        public ApplicationAtRisk ApplicationAtRisk { get; private set; }

        public ApplicationPatch(IDataReader dataReader, ApplicationAtRisk applicationAtRisk, int vulnerabilityId, string uniqueFilename, string vul_ID, 
            string vul_Title)
        {
            ApplicationAtRisk = applicationAtRisk;
            PatchName = uniqueFilename;

            // Column 4 is read as a 64-bit integer; a DBNull there leaves FamilyId null.
            if (!dataReader.IsDBNull(4))
            {
                FamilyId = dataReader.GetInt64(4);
            }

            VulnerabilityId = vulnerabilityId;
            Vul_ID = vul_ID;
            Vul_Title = vul_Title;
        }
    }
}

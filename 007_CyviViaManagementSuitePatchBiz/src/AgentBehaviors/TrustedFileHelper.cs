/*
 * Turns integer trust values into the three TrustValueEnum states and their localized labels, and
 * lists the distinct paths recorded for a FileInfo row.
 */
using System.Linq;
using System.Text;
using CyviVia.ManagementSuite.Database;
using DB = CyviVia.ManagementSuite.Database.DBCache;
using CyviVia.ManagementSuite.PatchBiz.AgentBehaviors;
using CyviVia.ManagementSuite.Data;


namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
    public class TrustedFileHelper
    {
        /// <summary>
        /// The lowest value that counts as Trusted.
        /// </summary>
        public const int MinimalTrustValue = 10;


        public static System.Data.DataTable GetTrustedFilePathTable(int? fileInfoID)
        {
            // A null id returns an empty table without a query.
            if(!fileInfoID.HasValue)
                return new System.Data.DataTable();

            CyviViaDatabase db = DB.db;

            string sql = "select distinct (Path) from FileInfoInstance where FileInfo_Idn = ?";

            return db.ExecuteDataTableP(sql, fileInfoID);
        }


        /// <summary>
        /// Example: 10 or more gives Trusted, 0 through 9 gives Undecided, and -1 gives Untrusted.
        /// Null makes both comparisons false, and the HasValue test then maps it to Undecided.
        /// </summary>
        static public TrustValueEnum IntToTrustValueEnum(int? input)
        {
            if (input >= TrustedFileHelper.MinimalTrustValue)
                return TrustValueEnum.Trusted;

            if (input >= 0 || !input.HasValue)
                return TrustValueEnum.Undecided;

            return TrustValueEnum.Untrusted;
        }

        static public string TrustValueToString(int? value)
        {
            return TrustValueToString(IntToTrustValueEnum(value));
        }

        static public string TrustValueToString(TrustValueEnum value)
        {
            switch (value)
            {
                case TrustValueEnum.Trusted:
                    return PatchResources.GetString("Trusted_Yes");
                case TrustValueEnum.Untrusted:
                    return PatchResources.GetString("Trusted_No");
            }


            // Any value other than Trusted or Untrusted gets the Undecided label.
            return PatchResources.GetString("Trusted_Undecided");
        }
    }
}

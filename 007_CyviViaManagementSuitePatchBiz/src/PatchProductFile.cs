/*
 * Describes a file condition, a filename with a minimum and optional maximum version, and renders
 * it as localized text or copies itself.
 */
namespace CyviVia.ManagementSuite.PatchBiz
{
	/// <summary>
	/// Summary description for PatchProductFile.
	/// </summary>
	public class PatchProductFile
	{
		public string filename;
		public string minVersion;
		public string maxVersion;

        public PatchProductFile()
        {
        }

		public PatchProductFile(string filenm, string minVer, string maxVer)
		{
			filename = filenm;
			minVersion = minVer;
			maxVersion = maxVer;
		}

		public override string ToString()
		{
			// A null or empty maxVersion picks the single-version message, which gets filename and
			// minVersion; otherwise maxVersion is passed as the third format argument.
			if ((maxVersion != null) && (maxVersion.Length > 0))
			{
				return string.Format(PatchResources.GetString("FileCondition.MinMaxVersionMustExist"), filename, minVersion, maxVersion);
			}
			else
			{
				return string.Format(PatchResources.GetString("FileCondition.VersionMustExist"), filename, minVersion);
			}
		}

        /// <summary>
        /// Copies all three fields into a new instance, returned as object.
        /// </summary>
        public object Clone()
        {
            PatchProductFile ppf = new PatchProductFile();
            ppf.filename = filename;
            ppf.minVersion = minVersion;
            ppf.maxVersion = maxVersion;

            return ppf;
        }
	}
}

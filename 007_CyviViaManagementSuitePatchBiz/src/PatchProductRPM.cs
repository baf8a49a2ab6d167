/*
 * Holds an RPM package condition, made of a filename, version and release ranges and an
 * architecture, with a field-by-field copy.
 */
namespace CyviVia.ManagementSuite.PatchBiz
{
	/// <summary>
	/// Summary description for PatchProductRPM.
	/// </summary>
	public class PatchProductRPM
	{
		public string filename;
		public string minVersion;
		public string maxVersion;
		public string minRelease;
		public string maxRelease;
		public string architecture;

        public PatchProductRPM()
        {
        }

		/// <summary>
		/// Arguments map in order to filename, minVersion, maxVersion, minRelease, maxRelease and
		/// architecture.
		/// </summary>
		public PatchProductRPM(string filenm, string minVer, string maxVer, string minrel, string maxrel, string arch)
		{
			filename = filenm;
			minVersion = minVer;
			maxVersion = maxVer;
			minRelease = minrel;
			maxRelease = maxrel;
			architecture = arch;
		}

		/// <summary>
		/// Copies all six fields; the result is typed object, so callers cast it back.
		/// </summary>
		public object Clone()
		{
			PatchProductRPM ppr = new PatchProductRPM();

			ppr.filename = filename;
			ppr.minVersion = minVersion;
			ppr.maxVersion = maxVersion;
			ppr.minRelease = minRelease;
			ppr.maxRelease = maxRelease;
			ppr.architecture = architecture;

			return ppr;
		}
	}
}

/*
 * Describes a registry condition, made of a key, a value name and a version range, and renders it
 * as localized text or copies itself.
 */
namespace CyviVia.ManagementSuite.PatchBiz
{
	/// <summary>
	/// Summary description for PatchProductRegkey.
	/// </summary>
	public class PatchProductRegkey
	{
		public string regkey;
		public string regname;
		public string minVersion;
		public string maxVersion;

        public PatchProductRegkey()
        {
        }

		public PatchProductRegkey(string regKey, string regName, string minVer, string maxVer)
		{
			regkey = regKey;
			regname = regName;
			minVersion = minVer;
			maxVersion = maxVer;
		}

		public override string ToString()
		{
			// A null or empty value name is shown as the localized default-value label, so the
			// message never shows a blank name.
			string regValName = (regname != null && regname.Length > 0) ? regname : PatchResources.GetString("RegistryValueName.DefaultValue");
			
			// A null or empty maxVersion selects the one-version message; otherwise key, value
			// name, min and max fill format arguments 0 to 3.
			if ((maxVersion != null) && (maxVersion.Length > 0))
			{
				return string.Format(PatchResources.GetString("Registry.KeyNameValueMustExist2"), regkey, regValName, minVersion, maxVersion);
			}
			else
			{
				return string.Format(PatchResources.GetString("Registry.KeyNameValueMustExist1"), regkey, regValName, minVersion);
			}
		}

        /// <summary>
        /// Copies all four fields into a new instance.
        /// </summary>
        public object Clone()
        {
            PatchProductRegkey ppr = new PatchProductRegkey();

            ppr.regkey = regkey;
            ppr.regname = regname;
            ppr.minVersion = minVersion;
            ppr.maxVersion = maxVersion;

            return ppr;
        }   
	}
}

namespace CyviVia.ManagementSuite.PatchBiz
{
	/// <summary>
	/// Summary description for PatchesOnlyInfo.
	/// </summary>
	public class PatchesOnlyInfo
	{
		public bool detectedPatchesOnly;
		/// <summary>
		/// Both fields are always set by the only constructor, so -1 appears only when the caller
		/// passes it.
		/// </summary>
		public int  groupIdn = -1; // -1 if bundle id was not set


		public PatchesOnlyInfo(int groupidn, bool detectedOnly)
		{
			groupIdn = groupidn;
			detectedPatchesOnly = detectedOnly;
		}
	}
}

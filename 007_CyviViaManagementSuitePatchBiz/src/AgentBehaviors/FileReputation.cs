/*
 * Every hash gets a trust value of 0, whether or not the try block throws.
 */
using CyviVia.ManagementSuite.Diagnostics;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
	public class FileReputation
	{
		public static int GetTrustValue(string hash )
		{
			try
			{
                return 0;
			}
			catch
			{
				return 0;
			}
		}
	}
}

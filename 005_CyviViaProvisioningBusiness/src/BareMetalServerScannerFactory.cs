/*
 * Hands out either the local scanner or a remote proxy configured with core credentials.
 * ScanOneMachine wraps a single server in a list, sets the core name from the database cache and
 * the current user name, then runs the local scanner's CreateScanFiles and returns its result.
 */
using System.Collections.Generic;

namespace CyviVia.Provisioning.Business
{
	public class BareMetalServerScannerFactory
	{
		public static IBareMetalServerScanner2 getInstance()
		{
			return BareMetalServerScanner.getInstance() as IBareMetalServerScanner2;
		}

		public static IBareMetalServerScanner getInstance(string core, string username, string password)
		{
			return BareMetalServerScannerRemoteProxy.getInstance(core, username, password) as IBareMetalServerScanner;
		}

		public static ScannerRet ScanOneMachine(BareMetalServer bms)
		{
			List<BareMetalServer> bmsList = new List<BareMetalServer>();
			bmsList.Add(bms);

			IBareMetalServerScanner2 bs = getInstance();
			bs.SetCoreInfo(CyviVia.ManagementSuite.Database.DBCache.db.CoreName, System.Environment.UserName);
			return bs.CreateScanFiles(bmsList);
		}
	}
}

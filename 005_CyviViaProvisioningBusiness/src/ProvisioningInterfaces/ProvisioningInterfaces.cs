using System;

namespace CyviVia.ManagementSuite.ProvisioningInterfaces
{
	/// <summary>Where the suite is installed, as the provisioning logs and plug-ins find it.</summary>
	public static class InstallInfo
	{
		/// <summary>The install folder, ending with a separator.</summary>
		public static string InstallPath
		{
			get { return CyviVia.ManagementSuite.Diagnostics.Utility.SetupPath; }
		}
	}
}

namespace ProvisioningInterfaces
{
	/// <summary>The state of a provisioning history task.</summary>
	public enum HistoryTaskStateType
	{
		Unknown = 0,
		Waiting = 1,
		Running = 2,
		Success = 3,
		Completed = Success,
		Failed = 4,
		Canceled = 5
	}
}

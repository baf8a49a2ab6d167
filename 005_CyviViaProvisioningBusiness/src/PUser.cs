using System.Web; 
using CyviVia.Provisioning.Data;
using Microsoft.Win32;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.KeyValue;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.UserManagement.Business;

namespace CyviVia.Provisioning.Business
{
	public class PUser
	{
		#region Private Data
		private static bool _isInstalled;   //  True - if provisioning is installed for the user
		private static bool initialized = false;
		private static int userId = 0;
		private static bool rba_ProvisioningIsVisibleRight = false;
		private static bool rba_ProvisioningCreateRight = false;
		#endregion
		#region Properties
		public static int UserId
		{
			get
			{
				if (!initialized)
				{
					Initialize();
				}
				return userId;
			}
		}

		public static bool IsProvisioningInstalled
		{
			get
			{
				try
				{
					_isInstalled = true;
				}
				catch
				{
				}
				return _isInstalled;
			}
		}

		/// <summary>
		/// This is for the consumer of the object to know whether the user has right security to see the provisoning feature.
		/// </summary>
		public static bool RBA_ProvisioningIsVisibleRight
		{
			get
			{
				if (!initialized)
				{
					Initialize();
				}
				return rba_ProvisioningIsVisibleRight;
			}
		}

		/// <summary>
		/// This is for the consumer of the object to know whether the user has right security to create a provisioning group, template or action.
		/// </summary>
		public static bool RBA_ProvisioningCreateRight
		{
			get
			{
				if (!initialized)
				{
					Initialize();
				}
				return rba_ProvisioningCreateRight;
			}
		}
		#endregion Proerties
		#region Methods
		private static void Initialize()
		{
			userId = DBCache.CurrentUserIdn;

			rba_ProvisioningIsVisibleRight = ResolutionFactory.CheckRights(LDMSRights.ProvisioningIsVisible);
			rba_ProvisioningCreateRight = ResolutionFactory.CheckRights(LDMSRights.ProvisioningCreate);
			initialized = true;
		}

		public static bool ValidateProvisioningIsVisibleRight(ref PError err)
		{
			if (!initialized)
			{
				Initialize();
			}
			if (rba_ProvisioningIsVisibleRight)
			{
				return true;
			}
			err = new PError("L10n.Provisioning.Error.ProvisioningIsVisibleRights", null, PBL.DEBUGLOC, err);
			return false;
		}

		public static bool ValidateProvisioningCreateRight(ref PError err)
		{
			if (!initialized)
			{
				Initialize();
			}
			if (ValidateProvisioningIsVisibleRight(ref err) && rba_ProvisioningCreateRight)
			{
				return true;
			}
			err = new PError("L10n.Provisioning.Error.ProvisioningCreateRights", null, PBL.DEBUGLOC, err);
			return false;
		}
		#endregion Methods
	}
}

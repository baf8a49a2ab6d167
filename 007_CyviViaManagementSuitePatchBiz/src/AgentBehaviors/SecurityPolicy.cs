using System;
using System.Collections.Generic;
using CyviVia.ManagementSuite.Data;
using System.Data.SqlClient;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
	/// <summary>
	/// An exportable object, represents a security policy has access to all the agent behaviors used in the Security Policy
	/// </summary>
	public class SecurityPolicy
	{
		/// <summary>
		/// Get a default security policy with all the default agent behaviors
		/// </summary>
		/// <returns></returns>
		public static SecurityPolicy GetDefaultSecurityPolicy()
		{
			// Builds a policy that references the default behavior of each kind, with the learning
			// list as its only trusted file list.
			SecurityPolicy policy = new SecurityPolicy();
			
			policy.DeviceControlGuid = DeviceControl.GetDefaultBehavior().Guid;
			policy.HIPSGuid = HipsState.GetDefaultBehavior().Guid;
			policy.CyviViaFirewallGuid = CyviViaFirewall.GetDefaultBehavior().Guid;
			policy.AppSenseGuid = AppSenseBehavior.GetDefaultBehavior().Guid;

			policy.LearningListGuid = TrustedFileList.GetDefaultBehavior().Guid;
			// The learning list is also placed in TrustedFileListGuids, so
			// SortLearningListGuidToLast can find and move it.
			policy.TrustedFileListGuids.Add(policy.LearningListGuid);
			
			return policy;
		}

		/// <summary>
		/// List of Trusted file list agent behaviors guids in this security policy
		/// </summary>
		public List<string> TrustedFileListGuids = new List<string>();


		/// <summary>
		/// List of file list behaviors
		/// </summary>
		public List<TrustedFileList> TrustedFileLists = new List<TrustedFileList>();

		/// <summary>
		/// Guid of device control agent behavior
		/// </summary>
		public string DeviceControlGuid;
		/// <summary>
		/// Guid of HIPS agent behavior
		/// </summary>
		public string HIPSGuid;
		/// <summary>
		/// Guid of the suite's firewall agent behavior
		/// </summary>
		public string CyviViaFirewallGuid;
		/// <summary>
		/// Guid of AppSense agent behavior
		/// </summary>
		public string AppSenseGuid;
		/// <summary>
		/// Guid of the Learning trusted file list
		/// </summary>
		public string LearningListGuid = "";


		/// <summary>
		/// Device control agent behavior
		/// </summary>
		public DeviceControl DeviceControlConfig;
		/// <summary>
		/// HIPS behavior
		/// </summary>
		public HipsState HIPSConfig;
		/// <summary>
		/// The suite's firewall behavior
		/// </summary>
		public CyviViaFirewall CyviViaFirewallConfig;
		/// <summary>
		/// AppSense behavior
		/// </summary>
		public AppSenseBehavior AppSenseConfig;

		/// <summary>
		/// Switches for each component; the guid fields above stay set independently of these
		/// flags.
		/// </summary>
		public bool UseDeviceControl;
		public bool UseHIPS;
		public bool UseCyviViaFirewall;
		public bool UseAppSense;
		public bool LearningMatchAnyList;
		public bool AddToTrustedFileList;
		public bool UseLocalPermissionList;


		/// <summary>
		/// Loads all the associated behaviors from db
		/// </summary>
		/// <param name="whatToLoad"></param>
		/// <param name="configsAlreadyLoaded"></param>
		public void LoadReferencedConfigsFromDB(DBLoadSaveLevel whatToLoad, Dictionary<string, AgentBehavior> configsAlreadyLoaded)
		{
            // The list is cleared first because loading appends; MakeReferencedConfigsNull leaves
            // it null, hence the fallback.
            if (this.TrustedFileLists != null) // may not be null
                this.TrustedFileLists.Clear();
            else this.TrustedFileLists = new List<TrustedFileList>();
			foreach (string filelistGuid in this.TrustedFileListGuids)
			{
				// A guid already in configsAlreadyLoaded yields null and is skipped, so only the
				// first policy that loads a shared list holds it in TrustedFileLists.
				AgentBehavior trustedFileList = AvoidDuplicates(configsAlreadyLoaded, typeof(TrustedFileList), whatToLoad, filelistGuid);
                if (trustedFileList != null)
				    this.TrustedFileLists.Add((TrustedFileList)trustedFileList);
			}
			// Each single config is loaded only when its guid is set and nothing is loaded yet, so
			// a second call keeps the existing object.
			if (!string.IsNullOrEmpty(this.DeviceControlGuid) && this.DeviceControlConfig == null)
				this.DeviceControlConfig = (DeviceControl)Exportable.LoadFromDB(typeof(DeviceControl), whatToLoad, this.DeviceControlGuid);
			if (!string.IsNullOrEmpty(this.HIPSGuid) && this.HIPSConfig == null)
				this.HIPSConfig = (HipsState)Exportable.LoadFromDB(typeof(HipsState), whatToLoad, this.HIPSGuid);
			if (!string.IsNullOrEmpty(this.CyviViaFirewallGuid) && this.CyviViaFirewallConfig == null)
				this.CyviViaFirewallConfig = (CyviViaFirewall)Exportable.LoadFromDB(typeof(CyviViaFirewall), whatToLoad, this.CyviViaFirewallGuid);
			if (!string.IsNullOrEmpty(this.AppSenseGuid) && this.AppSenseConfig == null)
				this.AppSenseConfig = (AppSenseBehavior)Exportable.LoadFromDB(typeof(AppSenseBehavior), whatToLoad, this.AppSenseGuid);
		}

		/// <summary>
		/// Avoid loading duplicate referenced agent behaviors 
		/// In SSA, when the same agent behavior is used for multiple locations, we don't want to re-load
		/// the same agent behavior (e.g. a folder list with 1000 folders), instead we'll just reference
		/// them since they're read-only to the agent, and in SSA console UI
		/// </summary>
		/// <param name="configsAlreadyLoaded"></param>
		/// <param name="type"></param>
		/// <param name="whatToLoad"></param>
		/// <param name="guid"></param>
		/// <returns></returns>
		private AgentBehavior AvoidDuplicates(Dictionary<string, AgentBehavior> configsAlreadyLoaded, Type type, DBLoadSaveLevel whatToLoad, string guid)
		{
			// Returns null rather than the cached object, which callers have to treat as "already
			// loaded elsewhere".
			if (configsAlreadyLoaded.ContainsKey(guid))
				return null;
			// The loaded behavior is cached even when LoadFromDB returns null, so that guid is not
			// tried again.
			configsAlreadyLoaded[guid] = (AgentBehavior)Exportable.LoadFromDB(type, whatToLoad, guid);
			return configsAlreadyLoaded[guid];
		}

		/// <summary>
		/// Get rid of references
		/// </summary>
		public void MakeReferencedConfigsNull()
		{
			// Drops the loaded objects while the guids stay, so LoadReferencedConfigsFromDB can
			// rebuild them.
			this.TrustedFileLists = null;
			this.DeviceControlConfig = null;
			this.HIPSConfig = null;
			this.CyviViaFirewallConfig = null;
			this.AppSenseConfig = null;
		}

		/// <summary>
		/// Put the learning list to the end of the list. Learning list typically contains
		/// all files that are scanned and determined good
		/// </summary>
		public void SortLearningListGuidToLast()
		{
			// With no learning list set, the order is left unchanged.
			if (string.IsNullOrEmpty(this.LearningListGuid))
				return;
			// Remove takes out only the first occurrence; when the guid is absent nothing is
			// added.
			if (this.TrustedFileListGuids.Remove(this.LearningListGuid))
			{
                // Add the learning List to the end because if a 
                // bad match happen in some other list, we don't 
                // want it to be added to learning list
                this.TrustedFileListGuids.Add(this.LearningListGuid); 
			}
		}
	}
}

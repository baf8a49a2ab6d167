using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// The stock action types, by the value kept in PROV_ACTION_TYPE.ENUM_VALUE and in each action
	/// definition (the numbers the action editors and PTemplate's checks compare with). Plug-in
	/// actions get values from EndOfStockActionTypes up.
	/// </summary>
	public enum Action_Types
	{
		Unknown = 0,
		Download_file = 1,
		Execute_file = 2,
		Reboot_shutdown = 3,
		Scripted_install = 4,
		Capture_image = 5,
		Deploy_image = 6,
		Inject_driver = 7,
		Configure_agent = 8,
		Patch_system = 9,
		Distribute_software = 10,
		Update_registry = 11,
		Inject_script = 12,
		Replace_text = 13,
		Install_service = 14,
		Uninstall_service = 15,
		Control_service = 16,
		Copy_file = 17,
		Delete_file = 18,
		Unzip_file = 19,
		Map_drive = 20,
		Partition = 21,
		Download_fromPreferred = 22,
		Map_toPreferred = 23,
		DeviceNamePrompt = 24,
		Capture_profile = 25,
		Deploy_profile = 26,
		MappedSoftwareInstaller = 27,
		WindowsRefresh = 28,
		HII = 29,
		Configure_target_os = 30,
		Join_domain = 31,
		StartTemplate = 32,
		Mount_Iso = 33,
		Change_Action_Settings = 34,
		Customize_Mapped_Software = 35,
		Compare_Variable = 36,
		Windows10_Update = 37,
		Capture_Image_Mac = 38,
		Deploy_Image_Mac = 39,
		Install_OS_Mac = 40,
		Enroll_In_MDM = 41,
		bootix_Deploy_Image = 42,
		Bootix_Execute_Script = 43,
		EndOfStockActionTypes = 100,
		Pluggable_action = EndOfStockActionTypes
	}

	/// <summary>The action types the bootix and Mac editors check for.</summary>
	public enum ProvisioningActionType
	{
		CaptureImageMac = Action_Types.Capture_Image_Mac,
		bootixGenericImaging = Action_Types.bootix_Deploy_Image,
		BootixExecuteScript = Action_Types.Bootix_Execute_Script
	}

	/// <summary>An action's parameters as its typed editor (PAction_*) reads and writes them.</summary>
	public interface IParameters
	{
		HybridDictionary HDParameters { get; }
		bool NeedsToCommit { get; set; }
		int ActionType { get; }
		int TemplateId { get; }
	}

	public interface IPObject
	{
		PError Error { get; set; }
		bool NeedsToCommit { get; set; }
		bool Commit();
		bool Delete();
	}

	[Flags]
	public enum POSFamily
	{
		Unknown = 0,
		Windows = 1,
		Linux = 2,
		UNIX = 4,
		Mac = 8,
		All = Windows | Linux | UNIX | Mac
	}

	[Flags]
	public enum POSVendor
	{
		Unknown = 0,
		Microsoft = 1,
		RedHat = 2,
		Novell = 4,
		VMware = 8,
		Apple = 16,
		Other = 32,
		All = Microsoft | RedHat | Novell | VMware | Apple | Other
	}

	[Flags]
	public enum POSType
	{
		Unknown = 0,
		Workstation = 1,
		Pro = 2,
		Standard = 4,
		Advanced = 8,
		Enterprise = 16,
		SBS = 32,
		All = Workstation | Pro | Standard | Advanced | Enterprise | SBS
	}

	/// <summary>The outcome of an import.</summary>
	public enum ImportRet
	{
		Succeeded = 0,
		SucceededButInputRequired = 1,
		Failed = 2,
		ERROR = Failed
	}

	public enum ScannerRet
	{
		Success = 0,
		NameRequired = 1,
		InsufficientArguments = 2,
		WebServiceCallFailed = 3,
		ScanFailed = 4
	}

	/// <summary>Error numbers of the business layer (PError.ErrorNumber).</summary>
	public enum PBLError
	{
		BL_NO_ERROR = 0,
		BL_INTERNAL_ERROR = 1,
		BL_EXCEPTION = 2,
		BL_COULD_NOT_PARSE_WEB_MESSAGE = 3
	}

	/// <summary>What a map-drive action does.</summary>
	public enum MapDriveType
	{
		unknown = 0,
		connect = 1,
		disconnect = 2,
		connectresource = 3,
		disconnectresource = 4
	}

	/// <summary>A step of an action's XML from one version to the next.</summary>
	public interface IXML_ActionConverter
	{
		bool ConvertActionParametersXml(ref string parameters, ref PError err);
		bool ConvertActionXml(ref string actionXml, ref PError err);
	}

	/// <summary>The converters of one action type: its current XML version and a converter from an older one.</summary>
	public interface IXMLFactory2_ActionConverter
	{
		int getCurrentXMLVersion();
		IXML_ActionConverter getInstance(int version, ref PError err);
	}

	/// <summary>A plug-in action's logic (PLuggableActionBase is the base plug-ins derive from).</summary>
	public interface IPLuggableAction : IXMLFactory2_ActionConverter
	{
		bool Valid { get; }
		bool ConvertVersion();
		bool ValidForFinalOS();
		bool ValidForPrebootOS();
	}

	public interface IBareMetalServerScanner
	{
		ScannerRet CreateScanFiles(List<BareMetalServer> serverList);
	}

	public interface IBareMetalServerScanner2 : IBareMetalServerScanner
	{
		void SetCoreInfo(string corename, string username);
		ScannerRet BuildBarescanArgs(BareMetalServer server, out string barescanArgs);
	}

	/// <summary>What a delivery-method lookup lists.</summary>
	public enum DeliveryMethodInfoTypes
	{
		All = 0,
		Push = 1,
		Policy = 2
	}

	/// <summary>The software-delivery methods of the core (prov_delivery.dll's DeliveryMethodLocator).</summary>
	public interface IDeliveryMethodLookup
	{
		ArrayList GetDeliveryMethods(DeliveryMethodInfoTypes types);
	}

	/// <summary>Adds the provisioning hand-off to an OS install script (MungeScript picks one by OS).</summary>
	public interface MungerBase
	{
		bool Parse(string source);
		bool AppendProvisioning(int actionIdn, int nextActionIdn, int taskIdn, ref string output);
	}
}

namespace CyviVia.Provisioning.Business.HII
{
	/// <summary>Where the HII driver files are kept and when their list was last updated.</summary>
	public interface IHiiLocStorage
	{
		string GetHIIDriverFilesRootPath();
		string GetHIIDriverFilesRootUrl();
		string GetDriverListUpdateDate();
		void SetHIIDriverFilesRootPath(string path);
		void SetHIIDriverFilesRootUrl(string url);
		void SetDriverListUpdateDate(string date);
	}
}

namespace CyviVia.Provisioning.Data
{
	using CyviVia.Provisioning.Business;

	/// <summary>A node of a template's flow: an action, condition or included template.</summary>
	public interface IPAction
	{
		int TemplateId { get; }
		int SectionId { get; }
		int SectionOrder { get; }
	}

	public interface IPVariable
	{
		string Name { get; }
		string Value { get; }
	}

	public interface IPHistoryTask
	{
		int Id { get; }
	}

	/// <summary>A plug-in action's web page.</summary>
	public interface IPLuggableActionView_WebUI
	{
		string PluginPageName { get; }
	}

	[Flags]
	public enum POSArchitecture
	{
		Unknown = 0,
		x86 = 1,
		x64 = 2,
		All = x86 | x64
	}

	/// <summary>The action types the older action editors check for.</summary>
	public enum ProvisioningAction
	{
		PATCH_SYSTEM = Action_Types.Patch_system,
		REBOOT_SHUTDOWN = Action_Types.Reboot_shutdown,
		REPLACE_TEXT = Action_Types.Replace_text,
		SCRIPTED_INSTALL = Action_Types.Scripted_install,
		UNINSTALL_SERVICE = Action_Types.Uninstall_service,
		UNZIP_FILE = Action_Types.Unzip_file
	}
}

namespace CyviVia.ManagementSuite.Diagnostics
{
	/// <summary>A plug-in action's editor window.</summary>
	public interface IPLuggableActionView_WinUI
	{
	}
}

namespace CyviVia.ManagementSuite.Database
{
	using CyviVia.Provisioning.Business;

	/// <summary>The action types the newer action editors check for.</summary>
	public enum ActionTypes
	{
		HII = Action_Types.HII,
		JoinDomain = Action_Types.Join_domain,
		StartTemplate = Action_Types.StartTemplate,
		MountIso = Action_Types.Mount_Iso,
		ChangeAgentSettings = Action_Types.Change_Action_Settings,
		CustomizeMappedSoftware = Action_Types.Customize_Mapped_Software,
		CompareVariable = Action_Types.Compare_Variable,
		Install_Windows_10_Update = Action_Types.Windows10_Update,
		DeployImageMac = Action_Types.Deploy_Image_Mac,
		InstallOSMac = Action_Types.Install_OS_Mac,
		EnrollInMDM = Action_Types.Enroll_In_MDM,
		MappedSoftwareInstaller = Action_Types.MappedSoftwareInstaller,
		ChangeComputerObjects = Action_Types.Configure_target_os
	}
}

namespace CyviVia.ManagementSuite.Package
{
	using CyviVia.Provisioning.Business;

	/// <summary>The registry action's type as its editor checks for it.</summary>
	public enum ActionType
	{
		registry = Action_Types.Update_registry
	}
}

/*
 * Presents an action record as a deploy-image step that is accepted only in the WindowsPE preboot
 * environment. Its text, flag and number settings are kept as keyed entries in the action's
 * parameters through the base class helpers. The template's Preboot_OS code drives three read-only
 * views: a localized environment name, a cached list of imaging tool choices paired with
 * ImageTools.ImagingToolType values, and an array of localized tool labels. Command lines are
 * built by ImageTools.BuildImageDeployCmdLine.
 */
using System.Collections;

namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// Summary description for PAction_Deploy_image.
	/// </summary>
	public class PAction_Deploy_image : PAction_Base
	{
		/// <summary>
		/// Cache for pImagingToolType; it stays null until the first read and is not rebuilt
		/// afterwards.
		/// </summary>
		protected ArrayList imagingToolType = null;
		protected const string pTool_HashtableKey					= "application";
		protected const string pArguments_HashtableKey				= "arguments";
		protected const string pFilePath_HashtableKey				= "filepath";
		/// <summary>
		/// Cache for pimagingToolStrings; it is set only for preboot codes that produce labels, so
		/// a null here means the labels are worked out again on the next read.
		/// </summary>
		protected string[] imagingToolStrings = null;
		protected const string pImageType_HashtableKey				= "imagetype";		
		protected const string pImagePath_HashtableKey				= "imagepath";
		protected const string pOSType_HashtableKey					= "OSType";
		protected const string pUseMulticast_HashtableKey			= "use_multicast";
		protected const string pMulticastTimeout_HashtableKey		= "multicast_timeout";
		protected const string pMulticastcachedisk_HashtableKey		= "multicast_cachedisk";
		protected const string pScriptId_HashtableKey				= "scriptid";
		public PAction_Deploy_image(IParameters action)
		{
			_action=action;
		}
		/// <summary>
		/// Only the application and argument entries are reset; image, multicast and script entries
		/// keep whatever the action already holds.
		/// </summary>
		public void InitializeDefaults()
		{
			pApplication = "";
			pArguments = "";
		}

		public override bool Valid
		{
			get
			{
				if ((_action!=null) && ((int)_action.ActionType == 6) )
					return true;
				else
					return false;
			}
		}
		#region OSBoundTasks

		/// <summary>
		/// Never valid for a final OS; the step is accepted only inside WindowsPE.
		/// </summary>
		public override bool ValidForFinalOS(POSDef os)
		{
			return false;
		}
		public override bool ValidForPrebootOS(PreBoot_Environments pe)
		{
			if(pe == PreBoot_Environments.WindowsPE)
				return true;
			else
				return false;
		}

		#endregion OSBoundTasks

		public string pPreBootOS 
		{ 
			get
			{
				// With no template the name is empty, not the lookup for code 0.
				if(this.Template == null)
					return string.Empty;

				// Preboot_OS codes 1, 2 and 0 map to the WindowsPE, Netboot and NotSpecified
				// resource strings; any other code falls through to the empty string at the end.
				if(this.Template.Preboot_OS == 1)
				{
					return L10n.GetString("Provisioning.PreBoot_Environments.WindowsPE");
				}
				else if(this.Template.Preboot_OS ==2)
				{
					return L10n.GetString("Provisioning.PreBoot_Environments.Netboot");
				}
				else if(this.Template.Preboot_OS == 0)
				{
					return L10n.GetString("Provisioning.PreBoot_Environments.NotSpecified");
				}
	

				return string.Empty;
	
			}
		}

		public ArrayList pImagingToolType
		{
			get
			{
				// Built once: if Template is null, or its Preboot_OS is Netboot or unmatched on
				// first read, an empty list is cached and later template changes do not refill it.
				if(imagingToolType == null)
				{
					imagingToolType = new ArrayList();
					if(this.Template != null)
					{
						switch(this.Template.Preboot_OS)
						{
							case (int)PreBoot_Environments.Netboot:
								break;
							case (int)PreBoot_Environments.WindowsPE:
								// Each element pairs a resource key with the int value of the tool
								// type, in the same order as the WindowsPE labels in
								// pimagingToolStrings.
								imagingToolType.Add(new PListElement("Provisioning.ImagingTool.Win_CyviVia", (int)ImageTools.ImagingToolType.CyviViaWin));
								imagingToolType.Add(new PListElement("Provisioning.ImagingTool.Win_Symantec", (int)ImageTools.ImagingToolType.SymantecWin));
								imagingToolType.Add(new PListElement("Provisioning.ImagingTool.Win_XImage", (int)ImageTools.ImagingToolType.XImageWin));
								imagingToolType.Add(new PListElement("Provisioning.ImagingTool.Win_Dism", (int)ImageTools.ImagingToolType.Dism));
								imagingToolType.Add(new PListElement("Provisioning.ImagingTool.Win_Other", (int)ImageTools.ImagingToolType.OtherWin));
								break;
						}
					}
				}
				return imagingToolType;
			}
		}

		public string BuildCommandLine(int toolType, string image)
		{
			// Casts the raw int, as held by a list element, back to the enum; an int outside the
			// enum still casts and is passed on unchanged.
			return BuildCommandLine((ImageTools.ImagingToolType)toolType, image);
		}

		public string BuildCommandLine(ImageTools.ImagingToolType toolType, string image)
		{
			return ImageTools.BuildImageDeployCmdLine(toolType,image);
		}


		#region application
		public string pApplication 
		{ 
			get
			{
				return GetStringValueByKey(pTool_HashtableKey);
			}
			set 
			{
				SetStringValueByKey(pTool_HashtableKey, value);
			}
		}
		#endregion application

		public string pArguments 
		{ 
			get
			{
				return GetStringValueByKey(pArguments_HashtableKey);
			}
			set 
			{
				SetStringValueByKey(pArguments_HashtableKey, value);
			}
		}
		public string pFilePath 
		{ 
			get
			{
				return GetStringValueByKey(pFilePath_HashtableKey);
			}
			set 
			{
				SetStringValueByKey(pFilePath_HashtableKey, value);
			}
		}

		public string[] pimagingToolStrings
		{
			get
			{
				// Unlike pImagingToolType, a null template or a Netboot code leaves the cache
				// null, so the property returns null and is worked out again on every read.
				if(imagingToolStrings == null)
				{
					if(this.Template != null)
					{
						switch(this.Template.Preboot_OS)
						{
							case (int)PreBoot_Environments.Netboot:
								break;
							case (int)PreBoot_Environments.WindowsPE:
								imagingToolStrings = new string[]{L10n.GetString("comboImageType.CyviViaWinV2"), L10n.GetString("comboImageType.Symantec"),L10n.GetString("comboImageType.XImage"), L10n.GetString("comboImageType.Dism"), L10n.GetString("comboImageType.Other")};
								break;
							// Every Preboot_OS code other than Netboot and WindowsPE, including 0,
							// gets the four-label set.
							default:
								imagingToolStrings = new string[]{L10n.GetString("comboImageType.CyviVia"),L10n.GetString("comboImageType.Symantec"), L10n.GetString("comboImageType.Powerquest"),L10n.GetString("comboImageType.Other")};						
								break;
						}
					}
				}
				return imagingToolStrings;
			}
		}

	
		#region imageType
		public string pImageType 
		{ 
			get
			{
				return GetStringValueByKey(pImageType_HashtableKey);
			}
			set 
			{
				SetStringValueByKey(pImageType_HashtableKey, value);
			}
		}
		#endregion imageType

		#region imagePath
		public string pImagePath 
		{ 
			get
			{
				return GetStringValueByKey(pImagePath_HashtableKey);
			}
			set 
			{
				SetStringValueByKey(pImagePath_HashtableKey, value);
			}
		}
		#endregion imagePath

		#region OSType
		public int OSType
		{
			get
			{
				// A missing entry yields null and reads as 0, so an absent OS type looks the same
				// as a stored 0.
				int? retVal = GetIntValueByKey(pOSType_HashtableKey);
				if(retVal != null)
					return (int)retVal;

				//Default value
				return 0;
			}
			set 
			{
				SetIntValueByKey(pOSType_HashtableKey, value);
			}
		}
		#endregion OSType

		#region pUseMulticast
		/// <summary>
		/// flag that indicates we should use multicast.
		/// </summary>
		public bool pUseMulticast
		{ 
			get
			{
				return GetBoolValueByKey(pUseMulticast_HashtableKey).GetValueOrDefault();
			}
			set 
			{
				SetBoolValueByKey(pUseMulticast_HashtableKey, value);
			}
		}
		#endregion pUseMulticast

		#region MulticastTimeout
		/// <summary>
		/// MulticastTimeout
		/// </summary>
		public string MulticastTimeout
		{ 
			get
			{
				// The timeout is kept as raw text; no number parsing happens here.
				return GetStringValueByKey(pMulticastTimeout_HashtableKey);
			}
			set 
			{
				SetStringValueByKey(pMulticastTimeout_HashtableKey,value);
			}
		}
		#endregion MulticastTimeout

		#region MulticastCacheDisk
		/// <summary>
		/// MulticastCacheDisk
		/// </summary>
		public string MulticastCacheDisk
		{ 
			get
			{
				return GetStringValueByKey(pMulticastcachedisk_HashtableKey);
			}
			set 
			{
				SetStringValueByKey(pMulticastcachedisk_HashtableKey,value);
			}
		}
		#endregion MulticastCacheDisk
		#region pScriptId
		/// <summary>
		/// pScriptId
		/// </summary>
		public string pScriptId
		{ 
			get
			{
				return GetStringValueByKey(pScriptId_HashtableKey);
			}
			set 
			{
				SetStringValueByKey(pScriptId_HashtableKey, value);
			}
		}
		#endregion pScriptId

	}
}

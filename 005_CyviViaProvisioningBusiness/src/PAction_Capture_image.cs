/*
 * Wraps an image-capture action's parameters, exposing application, arguments, paths, image type
 * and OS type as typed properties stored under fixed keys through the base class helpers. It is
 * valid only for action type code 5, only under WindowsPE, and never for a final OS. The tool list
 * and tool label properties derive their contents from the template's preboot OS and cache them,
 * and BuildCommandLine passes the chosen tool and image to ImageTools.
 */
using System.Collections;

using CyviVia.ManagementSuite.KeyValue;

namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// Summary description for Capture_image.
	/// </summary>
	public class PAction_Capture_image : PAction_Base
	{
		/// <summary>
		/// Filled on the first read of pImagingToolType. Later reads return the same list even if
		/// the template changes.
		/// </summary>
		protected ArrayList imagingToolType;	// add image capture tool types to the list
		protected string[] imagingToolStrings = null;

		protected const string pTool_HashtableKey = "application";
		protected const string pArguments_HashtableKey = "arguments";
		protected const string pFilePath_HashtableKey = "filepath";
		protected const string pImageType_HashtableKey = "imagetype";
		protected const string pImagePath_HashtableKey = "imagepath";
		protected const string pOSType_HashtableKey = "OSType";

		public PAction_Capture_image (IParameters action)
		{
			_action = action;
		}

		/// <summary>
		/// Clears only application and arguments, and the other keys keep their values.
		/// </summary>
		public void InitializeDefaults()
		{
			// default blank application name and arguments, note: file that would be captured is not select until actual running 
			pApplication = "";
			pArguments = "";
		}
		public override bool Valid
		{
			get
			{
				if (_action != null && _action.ActionType == 5)
					return true;
				else 
					return false;
			}
		}
		public override bool ValidForFinalOS(POSDef os)
		{
           
			return false;
		}

		public override bool ValidForPrebootOS(PreBoot_Environments pe)
		{
			if (pe==PreBoot_Environments.WindowsPE)
				return true;
			else 
				return false;
		}

		/// <summary>
		/// Localized name of the template's preboot environment. It is an empty string when there
		/// is no template or the value matches none of the three known environments.
		/// </summary>
		public string pPreBootOS
		{
			get
			{
				if (Template == null)	// Can't get the information without a valid template
					return string.Empty;
				else
				{
					switch (Template.Preboot_OS)
					{
						case (int)PreBoot_Environments.WindowsPE:
							return L10n.GetString("Provisioning.PreBoot_Environments.WindowsPE");
						case (int)PreBoot_Environments.Netboot:
							return L10n.GetString("Provisioning.PreBoot_Environments.Netboot");
						case (int)PreBoot_Environments.NotSpecified:
							return L10n.GetString("Provisioning.PreBoot_Environments.NotSpecified");
						default:
							return string.Empty;
					}
				}
			}
		}

		/// <summary>
		/// For WindowsPE this holds five entries, in the same order as the labels in
		/// pImagingToolStringsWindows. For Netboot, any other value or a missing template it stays
		/// empty, and that empty list is cached too.
		/// </summary>
		public ArrayList pImagingToolType
		{
			get
			{
				if (imagingToolType == null)
				{
					imagingToolType = new ArrayList(); 
					if (Template != null)	// has to have a template to decide the list
					{
						switch	(Template.Preboot_OS)
						{
							// listed in the named constants.
							case (int) PreBoot_Environments.WindowsPE:
								imagingToolType.Add(new PListElement("Provisioning.ImagingTool.Win_CyviVia", (int) ImageTools.ImagingToolType.LDWINV2));
								imagingToolType.Add(new PListElement("Provisioning.ImagingTool.Win_Symantec", (int) ImageTools.ImagingToolType.GHOSTWIN));
								imagingToolType.Add(new PListElement("Provisioning.ImagingTool.Win_XImage", (int) ImageTools.ImagingToolType.XIMAGEWIN));
								imagingToolType.Add(new PListElement("Provisioning.ImagingTool.Win_Dism", (int)ImageTools.ImagingToolType.DISMWIN));
								imagingToolType.Add(new PListElement("Provisioning.ImagingTool.Win_Other", (int) ImageTools.ImagingToolType.OTHER));
								break;
							case (int) PreBoot_Environments.Netboot:
							default:
								break;
						}
					}
					
				}
				return imagingToolType;
			}
		}


		/// <summary>
		/// Builds a new array on every read, so callers may change it without affecting others.
		/// </summary>
		public static  string[] pImagingToolStringsWindows {
			get {
				return new string[] {
										L10n.GetString("comboImageType.CyviViaWinV2"),
										L10n.GetString("comboImageType.Symantec"),
										L10n.GetString("comboImageType.XImage"),
										L10n.GetString("comboImageType.Dism"),
										L10n.GetString("comboImageType.Other")
									 };
			}
		}
		/// <summary>
		/// Only a non-null result is cached. With no template, or for Netboot, this returns null
		/// and is worked out again on the next read. Preboot values other than Netboot and
		/// WindowsPE get a four-entry list.
		/// </summary>
		public string[] pimagingToolStrings
		{
			get
			{
				if(imagingToolStrings == null && Template != null)
				{
					switch(Template.Preboot_OS)
					{
						// listed in the named constants.
						case (int) PreBoot_Environments.Netboot:
							break;
						case (int) PreBoot_Environments.WindowsPE:
							this.imagingToolStrings = pImagingToolStringsWindows;
							break;
                        default:
							this.imagingToolStrings = new string[] {
													L10n.GetString("comboImageType.CyviVia"),
													L10n.GetString("comboImageType.Symantec"),
													L10n.GetString("comboImageType.Powerquest"),
													L10n.GetString("comboImageType.Other")
													};
							break;
					}
				}
				return imagingToolStrings;
			}
		}

		/// <summary>
		/// Casts the int to ImagingToolType without checking that it is a defined member.
		/// </summary>
		public string BuildCommandLine(int toolType, string image)
		{
			return this.BuildCommandLine((ImageTools.ImagingToolType)toolType, image);
		}
		
		public string BuildCommandLine(ImageTools.ImagingToolType toolType, string image)
		{
			return ImageTools.BuildImageCaptureCmdLine(toolType, image);
		}


		public string pApplication
		{
			get
			{
				return GetStringValueByKey(pTool_HashtableKey);
			}
			set
			{
				SetStringValueByKey(pTool_HashtableKey,value);
			}
		}

		public string pArguments
		{
			get
			{
				return GetStringValueByKey(pArguments_HashtableKey);
			}
			set
			{
				SetStringValueByKey(pArguments_HashtableKey,value);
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
				SetStringValueByKey(pFilePath_HashtableKey,value);
			}
		}

		public string pImageType
		{
			get
			{
				return GetStringValueByKey(pImageType_HashtableKey);
			}
			set
			{
				SetStringValueByKey(pImageType_HashtableKey,value);
			}
		}
		

		public string pImagePath
		{
			get
			{
				return GetStringValueByKey(pImagePath_HashtableKey);
			}
			set
			{
				SetStringValueByKey(pImagePath_HashtableKey,value);
			}
		}

		/// <summary>
		/// Returns 0 when the key is absent or holds no value.
		/// </summary>
		public int OSType
		{
			get
			{
				int? val = GetIntValueByKey(pOSType_HashtableKey);
				if (val.HasValue) {
					return val.Value;
				}
				return 0;
			}
			set
			{
				SetIntValueByKey(pOSType_HashtableKey, value);
			}
		}
	}
}

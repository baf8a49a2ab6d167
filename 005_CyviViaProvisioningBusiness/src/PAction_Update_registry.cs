/*
 * Presents one stored registry provisioning action as typed properties over the string entries of
 * its parameter hashtable. Each setter writes only when the action is a registry action, adds or
 * replaces the entry under a fixed key, and flags the parameters as needing a commit. Getters
 * return empty, false or unknown when the entry is missing. Static helpers build localized choice
 * lists of data types and operations, and check that a key path begins with a root hive name.
 */
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Xml;
using System.Text;
using System.Windows.Forms;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Package;
using Microsoft.Win32;

namespace CyviVia.Provisioning.Business
{
	public class PAction_Update_registry : PAction_Base
	{
		#region Global variables or enums
		/// <summary>
		/// The values 1 to 5 match the ids that GetRegistryOperations puts in its list. The action
		/// is stored by name, not by number, and unknown is what CurrentAction reports when no
		/// action is stored.
		/// </summary>
		public enum RegistryAction
		{
			unknown=0,
			createkey=1,
			deletekey=2,
			deletevalue=3,
			setvalue=4,
			import=5
		}
		/// <summary>
		/// Every property reads and writes this parameter set; it is assigned only by the
		/// constructor, and when it is null the getters return defaults and the setters do nothing.
		/// </summary>
		protected IParameters action;

		//
		// These const strings define the hashtable keys
		//
		protected const string pRegistryAction_HashtableKey = "action";
		protected const string pRegistry64View_HashtableKey = "use64View";
		protected const string pRegistryKey_HashtableKey = "key";
		protected const string pRegistryData_HashtableKey = "data";
		protected const string pRegistryValue_HashtableKey = "value";
		protected const string pRegistryType_HashtableKey = "type";
		/// <summary>
		/// Unlike the other entries, the value under this key is a CDataWrapper object rather than
		/// a string.
		/// </summary>
		protected const string pRegistryImport_HashtableKey = "importdata";
		#endregion

		#region Public methods and properties
		public RegistryAction CurrentAction
		{
			get {
				if(action != null && Valid && action.HDParameters.Contains(pRegistryAction_HashtableKey)) {
					// The parse ignores case, so a stored "SetValue" yields setvalue; a stored
					// string that names no member makes Enum.Parse throw.
					return ((RegistryAction)Enum.Parse(typeof(RegistryAction), action.HDParameters[pRegistryAction_HashtableKey].ToString(), true));
				}
				else {
					return RegistryAction.unknown;
				}
			}
			
			set {
				// Assigning unknown is ignored, so an action cannot be cleared back to unknown
				// once it is stored.
				if(action != null && Valid && value != RegistryAction.unknown) {
					if(action.HDParameters.Contains(pRegistryAction_HashtableKey)) {
						action.HDParameters[pRegistryAction_HashtableKey] = value.ToString();
					}
					else {
						action.HDParameters.Add(pRegistryAction_HashtableKey, value.ToString());
					}
					action.NeedsToCommit = true;
				}
			}
		}

		
		public bool Use64View
		{
			get {
				bool val = false;
				if(action != null && Valid && action.HDParameters.Contains(pRegistry64View_HashtableKey)) {
					// The setter stores bool.ToString output ("True" or "False"), which
					// Boolean.Parse reads back.
					val = Boolean.Parse(action.HDParameters[pRegistry64View_HashtableKey].ToString());
				}
				
				return val;
			}
			
			set {
				if(action != null && Valid) {
					if(action.HDParameters.Contains(pRegistry64View_HashtableKey)) {
						action.HDParameters[pRegistry64View_HashtableKey] = value.ToString();
					}
					else {
						action.HDParameters.Add(pRegistry64View_HashtableKey, value.ToString());
					}
					action.NeedsToCommit = true;
				}
			}
		}

		
		public string Key
		{
			get {
				string val = String.Empty;
				if(action != null && Valid && action.HDParameters.Contains(pRegistryKey_HashtableKey)) {
				    val = action.HDParameters[pRegistryKey_HashtableKey].ToString();
				}
				return val;
			}
			
			set {
				if(action != null && Valid) {
					//Capitalize the root key
					int index = value.IndexOf(@"\");
					// For example, "hkey_local_machine\Software\App" is stored as
					// "HKEY_LOCAL_MACHINE\Software\App". Text with no backslash, or with one at
					// position 0, is stored unchanged.
					if(index > 0) {value = value.Substring(0,index).ToUpper() + value.Substring(index);}
					if(action.HDParameters.Contains(pRegistryKey_HashtableKey)) {
						action.HDParameters[pRegistryKey_HashtableKey] = value;
					}
					else {
						action.HDParameters.Add(pRegistryKey_HashtableKey, value);
					}
					action.NeedsToCommit = true;
				}
			}
		}

		public string Data
		{
			get {
				string val = String.Empty;
				if(action != null && Valid && action.HDParameters.Contains(pRegistryData_HashtableKey)) {
					val = action.HDParameters[pRegistryData_HashtableKey].ToString();
				}
				return val;
			}
			
			set {
				if(action != null && Valid) {
					if(action.HDParameters.Contains(pRegistryData_HashtableKey)) {
						action.HDParameters[pRegistryData_HashtableKey] = value;
					}
					else {
						action.HDParameters.Add(pRegistryData_HashtableKey, value);
					}
					action.NeedsToCommit = true;
				}
			}
		}

		public string Value
		{
			get {
				string val = String.Empty;
				if(action != null && Valid && action.HDParameters.Contains(pRegistryValue_HashtableKey)) {
					val = action.HDParameters[pRegistryValue_HashtableKey].ToString();
				}
				return val;
			}
			
			set {
				if(action != null && Valid) {
					if(action.HDParameters.Contains(pRegistryValue_HashtableKey)) {
						action.HDParameters[pRegistryValue_HashtableKey] = value;
					}
					else {
						action.HDParameters.Add(pRegistryValue_HashtableKey, value);
					}
					action.NeedsToCommit = true;
				}
			}
		}

		public string Type
		{
			get {
				string val = String.Empty;
				if(action != null && Valid && action.HDParameters.Contains(pRegistryType_HashtableKey)) {
				    val = action.HDParameters[pRegistryType_HashtableKey].ToString();
				}
				return val;
			}
			
			set {
				if(action != null && Valid) {
					if(action.HDParameters.Contains(pRegistryType_HashtableKey)) {
						action.HDParameters[pRegistryType_HashtableKey] = value;
					}
					else {
						action.HDParameters.Add(pRegistryType_HashtableKey, value);
					}
					action.NeedsToCommit = true;
				}
			}
		}

		public string ImportData
		{
			get {
				// Valid already requires action to be non-null, so this check covers a missing
				// parameter set.
				if(Valid && action.HDParameters.Contains(pRegistryImport_HashtableKey))
				{
					XmlHelper.CDataWrapper data = action.HDParameters[pRegistryImport_HashtableKey] as XmlHelper.CDataWrapper;
					// An entry of any other type reads as empty.
					if (data != null)
						return XmlHelper.InnerXmlToText(data.cdata);
					else
						return string.Empty;
				}
				else
					return string.Empty;		
			}
			
			set {
				if(Valid)
				{
					// The text is converted with TextToInnerXml and wrapped, and the getter
					// reverses this with InnerXmlToText.
					XmlHelper.CDataWrapper data = new XmlHelper.CDataWrapper(XmlHelper.TextToInnerXml(value));
					
					if(action.HDParameters.Contains(pRegistryImport_HashtableKey)) {
						action.HDParameters[pRegistryImport_HashtableKey] = data;
					}
					else {
						action.HDParameters.Add(pRegistryImport_HashtableKey, data);
					}
					action.NeedsToCommit = true;
				}
			}
		}

		/// <summary>
		/// When the action is valid, this creates or overwrites the string entries and the 64-bit
		/// flag, and marks the parameters for commit. ImportData is left as it is. The
		/// CurrentAction line has no effect, because its setter skips unknown.
		/// </summary>
		public void InitializeDefaults()
		{
			Key = String.Empty;
			Value = String.Empty;
			Data = String.Empty;
			Type = String.Empty;
			CurrentAction = RegistryAction.unknown;
			Use64View = false;
		}

		public override bool Valid
		{
			get {
				// Every accessor checks this, so the parameters of another action type are never
				// read or changed through this class.
				if(action != null && action.ActionType == (int)ActionType.registry) {
					return true;
				}
				else {
					return false;
				}
			}
		}

		public override bool ValidForFinalOS(POSDef os)
		{
			// Only operating systems in the Windows family can receive a registry action.
			if(os.Family == POSFamily.Windows) {
				return true; 
			}
			else {
				return false;
			}
		}

		public override bool ValidForPrebootOS(PreBoot_Environments pe)
		{
            // Registry actions are never offered in any preboot environment.
            return false;
		}
		#endregion

		#region Static methods and properties

		public static bool GetRegDataTypeList(out ArrayList list, ref PError err)
		{
			// Data Type must be set as follows:
			//
			// 0 = "REG_SZ" - String Value
			// 1 = "REG_DWORD" - DWord Value
			// 2 = "REG_MULTI_SZ" - Multiple String Value
			// 3 = "REG_BINARY" - Binary Value
			// 4 = "REG_EXPAND_SZ" - Expandable String Value
			//

			list = new ArrayList();
			ArrayList tmpList = new ArrayList();

			bool result = true;

			// Each item carries a numeric id, a localized label and the raw type name that is
			// stored in the Type entry.
			PAction.DataTypeListItem item = new PAction.DataTypeListItem(0, L10n.GetString("ui.label.REG_SZ"), "REG_SZ");
			list.Add(item);
			item = new PAction.DataTypeListItem(1, L10n.GetString("ui.label.REG_DWORD"), "REG_DWORD");
			list.Add(item);
			item = new PAction.DataTypeListItem(2, L10n.GetString("ui.label.REG_MULTI_SZ"), "REG_MULTI_SZ");
			list.Add(item);
			item = new PAction.DataTypeListItem(3, L10n.GetString("ui.label.REG_BINARY"), "REG_BINARY");
			list.Add(item);
			item = new PAction.DataTypeListItem(4, L10n.GetString("ui.label.REG_EXPAND_SZ"), "REG_EXPAND_SZ");
			list.Add(item);
	
			return result;
		}

		/// <summary>
		/// The ids 1 to 5 match the RegistryAction values, so a selected id maps directly to the
		/// enum. These items carry no raw name.
		/// </summary>
		public static bool GetRegistryOperations(out ArrayList list, ref PError err)
		{
			bool result = true;
			list = new ArrayList();
			try
			{
				PAction.DataTypeListItem item = new PAction.DataTypeListItem(1, L10n.GetString("PAction_Update_registry.createKey"));
				list.Add(item);

				item = new PAction.DataTypeListItem(2, L10n.GetString("PAction_Update_registry.deleteKey"));
				list.Add(item);

				item = new PAction.DataTypeListItem(3, L10n.GetString("PAction_Update_registry.deleteValue"));
				list.Add(item);

				item = new PAction.DataTypeListItem(4, L10n.GetString("PAction_Update_registry.setValue"));
				list.Add(item);

				item = new PAction.DataTypeListItem(5, L10n.GetString("PAction_Update_registry.importFile"));
				list.Add(item);
			}
			catch(Exception e)
			{
				// The exception is chained onto any earlier error. The method still returns true,
				// with whatever items were added before the failure.
				err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC + e.Message, err);			
			}
			return result;
		}

		/// <summary>
		/// The path is split on backslashes, and the first segment passes if, ignoring case, it
		/// contains the full name of ClassesRoot, CurrentUser, LocalMachine or Users. For example,
		/// "HKEY_LOCAL_MACHINE\Software" passes, while "HKLM\Software" fails because abbreviations
		/// are not matched. Other hives, such as HKEY_CURRENT_CONFIG, also fail. Any exception
		/// yields false and an error in err.
		/// </summary>
		public static bool CheckValidRegistryKey(string regKey, ref PError err)
		{
			bool valid = false;
			try
			{
				if (regKey != String.Empty || regKey != null)
				{   
					string[] sKeys = regKey.Split('\\');
					//check for localmachine, current user, class root, users rootkeys
					if(sKeys != null && sKeys[0] != String.Empty)
					{
						if(sKeys[0].ToUpper().IndexOf(Registry.ClassesRoot.Name.ToUpper()) >=0 ||
							sKeys[0].ToUpper().IndexOf(Registry.CurrentUser.Name.ToUpper()) >=0 ||
							sKeys[0].ToUpper().IndexOf(Registry.LocalMachine.Name.ToUpper()) >= 0 ||
							sKeys[0].ToUpper().IndexOf(Registry.Users.Name.ToUpper()) >= 0)
							valid = true;
					}
				}
			}
			catch(Exception e)
			{
				err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC + e.Message, err);			
			}
			return valid;
		}
		#endregion
		private string _path = string.Empty;
		/// <summary>
		/// No check is made here; Valid tests the action type each time a property is used.
		/// </summary>
		public PAction_Update_registry(IParameters action)
		{
			this.action = action;
		}
	}
}

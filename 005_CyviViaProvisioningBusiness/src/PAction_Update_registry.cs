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
		public enum RegistryAction
		{
			unknown=0,
			createkey=1,
			deletekey=2,
			deletevalue=3,
			setvalue=4,
			import=5
		}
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
		protected const string pRegistryImport_HashtableKey = "importdata";
		#endregion

		#region Public methods and properties
		public RegistryAction CurrentAction
		{
			get {
				if(action != null && Valid && action.HDParameters.Contains(pRegistryAction_HashtableKey)) {
					// Parsing ignores case, so "SetValue" and "setvalue" both work, but a stored
					// string that names no member makes Enum.Parse throw.
					return ((RegistryAction)Enum.Parse(typeof(RegistryAction), action.HDParameters[pRegistryAction_HashtableKey].ToString(), true));
				}
				else {
					return RegistryAction.unknown;
				}
			}
			
			set {
				// Assigning unknown never writes the parameter, so InitializeDefaults cannot clear
				// an action that is already stored; the getter only reports unknown when the key
				// is absent.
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
					// Boolean.Parse accepts only "True" or "False" in any case, which is what the
					// setter writes through bool.ToString; any other stored text throws.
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
					// Only the text before the first backslash is upper-cased, so
					// "hkey_local_machine\Software" is stored as "HKEY_LOCAL_MACHINE\Software". A
					// key with no backslash, or one starting with a backslash (index 0), is stored
					// unchanged.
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
				// Unlike the other properties, this getter and the setter below check only Valid;
				// Valid itself is false when action is null, so the later dereference is reached
				// only with a parameter set present.
				if(Valid && action.HDParameters.Contains(pRegistryImport_HashtableKey))
				{
					// The import data is held as a CDATA wrapper rather than a plain string, and
					// the text is converted by XmlHelper on the way in and out. A stored value of
					// another type reads as empty.
					XmlHelper.CDataWrapper data = action.HDParameters[pRegistryImport_HashtableKey] as XmlHelper.CDataWrapper;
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
					// The import text is converted with XmlHelper.TextToInnerXml before wrapping
					// so it can be stored as CDATA in the action's parameters.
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
		/// ImportData is not reset here, so import text set earlier survives a reset of the other
		/// fields.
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
				// An action counts as valid only while its ActionType is the registry type; every
				// property getter returns its empty default and every setter does nothing when
				// this is false.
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
			if(os.Family == POSFamily.Windows) {
				return true; 
			}
			else {
				return false;
			}
		}

		public override bool ValidForPrebootOS(PreBoot_Environments pe)
		{
            return false;
		}
		#endregion

		#region Static methods and properties

		/// <summary>
		/// The list order and the numbers 0 to 4 follow the data-type table above, and the third
		/// argument holds the raw REG_ type name alongside the localised label. This method never
		/// sets err and always returns true.
		/// </summary>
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
		/// The numbers 1 to 5 match the RegistryAction values, so a selected item's number can
		/// stand in for the enum. The method returns true even when building the list fails and err
		/// is set.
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
				err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC + e.Message, err);			
			}
			return result;
		}

		public static bool CheckValidRegistryKey(string regKey, ref PError err)
		{
			bool valid = false;
			try
			{
				// The returned flag starts false and only a recognised root hive sets it true; any
				// exception during the check leaves it false and chains an internal error onto
				// err.
				if (regKey != String.Empty || regKey != null)
				{   
					string[] sKeys = regKey.Split('\\');
					//check for localmachine, current user, class root, users rootkeys
					if(sKeys != null && sKeys[0] != String.Empty)
					{
						// Each root segment is matched by substring against the .NET names of the
						// four hives, such as HKEY_LOCAL_MACHINE, so other hives like
						// HKEY_CURRENT_CONFIG are not accepted. The comparison upper-cases both
						// sides, so "hkey_current_user" passes too.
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
		public PAction_Update_registry(IParameters action)
		{
			this.action = action;
		}
	}

	#region Other Classes
	//** PBL - This class is used to get logging information
	public class PBL
	{
		protected static int CallStackDepth = 1;

		protected static string dateTimeFormat = null;
		protected internal PBL()
		{ }

		/// <summary>
		/// Returns the date/time format, read from the registry or else
		/// based on the SHORTDATE format in the Windows Regional Settings.
		/// </summary>
		/// <returns>Returns the date/time format string.</returns>
		public static	string GetDateTimeFormatString()
		{
			// The format is worked out once and cached in a static field; changing the registry
			// value or the thread culture later has no effect until the process restarts.
			if(dateTimeFormat == null)
			{
				try
				{
					// check to see if admin has a different date/time format that they want to use
					RegistryKey Key = Registry.LocalMachine.OpenSubKey( @"SOFTWARE\CyviVia\Provisioning");
					if (Key != null)
					{
						// A missing value makes GetValue return null and ToString throw, which the
						// catch below turns into the culture-based default.
						dateTimeFormat = Key.GetValue("DateTimeFormatForUIAppend").ToString();

						if ((dateTimeFormat != null) && (dateTimeFormat.Length > 0))
						{
							// The registry format gets a leading space here, and
							// GetDateTimeStringForUIAppend adds one more, so registry formats
							// render with two leading spaces.
							dateTimeFormat = " " + dateTimeFormat;
						}
						else
						{
							dateTimeFormat = null;
						}

						Key.Close();
					}
				}
				catch
				{
					// if there is an exception, then we will just use the default format
					dateTimeFormat = null;
				}

				if (dateTimeFormat == null)
				{
					// this isn't pretty but it works!
					System.Globalization.CultureInfo cultInfo = new System.Globalization.CultureInfo(System.Threading.Thread.CurrentThread.CurrentCulture.Name, true);
					System.Globalization.DateTimeFormatInfo dtInfo = cultInfo.DateTimeFormat;

					// synthetic format is ugly, but gets format in the same manner as DF monitor.
					dateTimeFormat = @"'['" + dtInfo.ShortDatePattern + @"' '" + dtInfo.LongTimePattern + @"']'";
				}

				// fail to default format if something goes wrong
				if (dateTimeFormat == null)
				{
					// The culture branch above always assigns a value, so this last default is
					// only reached if that branch changes.
					dateTimeFormat = "dd MMM yyyy hh:mm:ss tt"; // old prov way
				}
			}

			return dateTimeFormat;
		}

		/// <summary>
		/// returns a date/time string that is nicely formatted for appending to a 
		/// UI text field (log display, etc.).
		/// </summary>
		public static	string GetDateTimeStringForUIAppend()
		{
			return GetDateTimeStringForUIAppend( System.DateTime.Now );
		}

		/// <summary>
		/// returns a date/time string that is nicely formatted for appending to a 
		/// UI text field (log display, etc.).
		/// </summary>
		public static	string GetDateTimeStringForUIAppend( System.DateTime dt )
		{
			// MinValue is treated as "no date" and renders as an empty string rather than
			// 01/01/0001.
			if( dt == System.DateTime.MinValue )
				return String.Empty;
			
			string format = string.Format(" {0}", GetDateTimeFormatString());
			
			return ( dt.ToString( format ) );
		}

		public static string GetDateTimeStringForUI(System.DateTime dt)
		{
			if (dt == System.DateTime.MinValue)
				return String.Empty;
			
			return (dt.ToString());
		}

		protected internal static string DEBUGLOC
		{
			get
			{
				// Get call stack
				StackFrame  stackFrame = new StackFrame( CallStackDepth, true );

				if (stackFrame == null)
					return String.Empty;

				String nameFile		= stackFrame.GetFileName();
				int	lineNumber		= stackFrame.GetFileLineNumber();

				// Without debug symbols there is no file name or line, and the location is left
				// out entirely.
				if ( String.IsNullOrEmpty( nameFile )
					|| lineNumber == 0 )
					return String.Empty;

				nameFile = nameFile.Substring( nameFile.LastIndexOf( '\\' ) + 1 );
				// This strips the extension: the length taken is LastIndexOf('.'), so
				// "PAction_Update_registry.cs" becomes "PAction_Update_registry". A name with no
				// dot gives a length of -1 and throws.
				nameFile = nameFile.Substring( 0, nameFile.Length - ( nameFile.Length - nameFile.LastIndexOf( '.' ) ) );

				// The leading newline puts the location on its own line after the message it is
				// appended to.
				return (String.Format("\n({0}:{1})", nameFile, lineNumber ));
			}
		}
	}

	/// <summary>
	/// PListElement is a class used internally by the business layer for displaying
	/// items in list or combo box controls where the name of an item is 
	/// language dependent.  It possesses a sort property and simple constructor.
	/// </summary>
	public class PListElement : IComparable
	{
		public string parent;
		public string Name;
		public string L10nName;
		public string s1;
		public int n1;
		public string s2;

		public PListElement()
		{
			Name = String.Empty;
			L10nName = String.Empty;
			s1 = String.Empty;
			n1 = 0;
			parent = String.Empty;
			s2 = String.Empty;
		}

		public PListElement(string L10nName, int n1)
		{
			// Name holds the translated text and L10nName keeps the lookup key. The parent field
			// is left null by this constructor, while the default constructor sets it to empty.
			Name = L10n.GetString(L10nName);
			this.L10nName = L10nName;
			s1 = String.Empty;
			this.n1 = n1;
			s2 = String.Empty;
		}

		public int CompareTo(object obj)
		{
			if(obj is PListElement) {
				// Sorting compares the localised display name with the current culture, so the
				// list order follows the UI language. An object of any other type compares as
				// equal.
				return String.Compare(Name, ((PListElement)obj).Name, false, System.Globalization.CultureInfo.CurrentCulture);
			}
			else if(obj is string) {
				return String.Compare(Name, obj.ToString(), false, System.Globalization.CultureInfo.CurrentCulture);
			}
			else {
				return 0;
			}
		}

		public override string ToString() { return Name; }
	}

	public class PDownloadContent
		{
			/// <summary>
			/// DisplayClass represent each template internal name and the display name
			/// </summary>
			public class DisplayClass
			{
				/// <summary>
				/// internalName is a name that used to create the prov.conf in the ldmain/cache/wti/ directory
				/// </summary>				
				public string internalName = String.Empty;
				/// <summary>
				/// displayName is a name that shows up in the download provisioning content dialog
				/// </summary>
				public string displayName = String.Empty;

				/// <summary>
				/// DisplayClass constructor
				/// </summary>
				/// <param name="displayString">string show up in the dialog</param>
				/// <param name="internalString">attach to internalName in prov.conf file</param>
				public DisplayClass(string displayString, string internalString)
				{
					internalName = internalString;
					displayName = displayString;
				}

				public string Name
				{ get { return displayName; } }
			}

			public static void SetupProxy(
				CyviVia.ManagementSuite.PatchBiz.PatchSources sources, 
				string			LDMain,
				bool			proxyChecked,
				string			IPAddress,
				string			Port,
				bool			httpProxyChecked,
				bool requireLogin,
				string userName,
				string password,
				ref PError		err)
			{
				// Set Proxy server values in ldpmgr.xml.
				
				sources.UseProxyServer = proxyChecked;
				// When the proxy is disabled, every proxy field is blanked as well, so stale host
				// and login details are not kept in the serialized sources.
				if(proxyChecked)
				{
                    //Sets ProxyServerAddress to the value of IPAddress
                    sources.ProxyServerAddress = IPAddress;

                    //If the port is blank, sets ProxyServerPort to 8080
                    if (Port == String.Empty)
                    {
                        sources.ProxyServerPort = "8080";
                    }

                    //Otherwise sets ProxyServerPort to the value of port
                    else
                    {
                        sources.ProxyServerPort = Port;
                    }
                    //sets HttpSquidProxy to the value of httpProxyChecked
                    sources.HttpSquidProxy = httpProxyChecked;

                    //set RequiresLogin to the value of requireLogin
                    sources.RequiresLogin = requireLogin;

                    //set ProxyServerUsername to the value of userName
                    sources.ProxyServerUserName = userName;

                    //set ProxyServerPassword to the value of password
                    sources.ProxyServerPassword = password;
				}
				else
				{
					//set AddressOfIPField to empty string
                    sources.ProxyServerAddress = String.Empty;

					//set PortField to empty string
                    sources.ProxyServerPort = String.Empty;

					//set httpProxy to false
                    sources.HttpSquidProxy = false;

					//set requireLogin to false
                    sources.RequiresLogin = false;

					//set userName to empty string
                    sources.ProxyServerUserName = String.Empty;

					//set password to empty string
                    sources.ProxyServerPassword = String.Empty;
				}
				sources.Serialize();

				// Set Proxy server values in ldpclient.conf if it exists.
				if(System.IO.File.Exists(LDMain + "ldpclient.conf"))
				{
					using(System.IO.StreamReader streamReader = System.IO.File.OpenText(LDMain+"ldpclient.conf"))
					{
						string line = string.Empty;
						StringBuilder converted = new StringBuilder();
						if(proxyChecked)
						{
							//read lines until EOF.
							while( (line = streamReader.ReadLine() ) != null )
							{
								// Both the commented and uncommented forms are matched, so
								// switching the proxy on and off toggles the same lines in place
								// instead of appending duplicates.
								if(line.StartsWith("#PROXY_HOST=") || line.StartsWith("PROXY_HOST="))
								{
                                    converted.Append("PROXY_HOST=" + IPAddress);

									if(Port == String.Empty)
									{
                                        converted.Append(":8080");
									}
									else
									{
                                        converted.Append(":" + Port);
									}
                                    converted.Append("\n");
								}
								else if(line.StartsWith("#PROXY_USER=") || line.StartsWith("PROXY_USER="))
								{
									if(requireLogin)
									{
                                        converted.Append("PROXY_USER=" + userName + "\n");
									}
									else
									{
                                        // With login off, the user and password lines are written
                                        // back commented out with placeholder values, so the real
                                        // credentials are not left in the file.
                                        converted.Append("#PROXY_USER=proxyuser\n");
									}
								}
								else if(line.StartsWith("#PROXY_PASSWD=") || line.StartsWith("PROXY_PASSWD="))
								{
									if(requireLogin)
									{
                                        converted.Append("PROXY_PASSWD=" + password + "\n");
									}
									else
									{
                                        converted.Append("#PROXY_PASSWD=proxypassword\n");
									}
								}
								else
								{
                                    converted.Append(line + "\n");
								}
							
                            }
                        }
						else
						{
							//read lines until EOF.
							while( (line = streamReader.ReadLine()) != null )
                            {
								if(line.StartsWith("#PROXY_HOST=") || line.StartsWith("PROXY_HOST="))
								{
                                    converted.Append("#PROXY_HOST=proxyhost.mydomain.com\n");
								}
								else if(line.StartsWith("#PROXY_USER=") || line.StartsWith("PROXY_USER="))
								{
                                    converted.Append("#PROXY_USER=proxyuser\n");
								}
								else if(line.StartsWith("#PROXY_PASSWD=") || line.StartsWith("PROXY_PASSWD="))
								{
                                    converted.Append("#PROXY_PASSWD=proxypassword\n");
								}
								else
								{
                                    converted.Append(line + "\n");
								}
							
                            }
                        }

						// The new content is written to a side file first and then moved over the
						// original, so ldpclient.conf is replaced only after the whole file has
						// been produced.
						string confFile = System.IO.Path.Combine(LDMain, "ldpclientNew.conf");

						// Write location data to the conf file
						System.IO.StreamWriter outfile = new System.IO.StreamWriter(confFile, false);
						// WriteLine adds a line ending after the final "\n" already in the text,
						// so each rewrite leaves an extra empty line at the end of the file.
						outfile.WriteLine(converted.ToString());
						outfile.Flush();
						outfile.Close();
						streamReader.Close();
                    }
					// Delete the existing ldpclient.conf
                    if (System.IO.File.Exists(LDMain + "ldpclient.conf"))
                    {
                        System.IO.File.Delete(LDMain + "ldpclient.conf");
                    }

					//Name the new file ldpclient.conf
                    System.IO.File.Move(LDMain + "ldpclientNew.conf", LDMain + "ldpclient.conf");
				}
				else
				{
                    // Setting Message expands an "L10n." prefix; this text starts with a space, so
                    // it is stored as written.
                    err.Message = String.Format(" {0} Setting proxy server failed: no ldpclient.conf file", PRollingLog.logLevel.ERROR);
				}
			}

		/// <summary>
		/// The createprovconf file method will create the prov.conf file usng the templates provided
		/// the languages provided and the site provided. This file will be written to the LDMAIN\cache\wti folder (contentServerAndCacheDirectory)
		/// </summary>
		/// <param name="templates">an array of Display classes</param>
		/// <param name="languages">Array of DisplayClasses</param>
		/// <param name="item1">a Display object</param>
		/// <param name="ldmainpath">LD Main path</param>
		public static void createProvConfFile(PDownloadContent.DisplayClass[] templates, PDownloadContent.DisplayClass[] languages, PDownloadContent.DisplayClass item1, string ldmainpath)
		{
			//create xmldocument
			XmlDocument xDoc = new XmlDocument();

			// The document built is <provisioning> holding, in order, <platforms>, <languages> and
			// <sites>, each child carrying an internalName as its text. Empty template or language
			// arrays still produce empty container elements.
			XmlElement provisioning = xDoc.CreateElement("provisioning");
			XmlElement platforms = xDoc.CreateElement("platforms");
			xDoc.AppendChild(provisioning);

			//loop over all the templates and just go and create the xml nodes for them
			foreach(PDownloadContent.DisplayClass template1 in templates)
			{
				//now create the element for each
				XmlElement platform = xDoc.CreateElement("platform");
				platform.InnerText = template1.internalName;
				platforms.AppendChild(platform);
			}
			//now we have added all the templates
			//add the platform subelements to the item
			provisioning.AppendChild(platforms);

			//add subelements for the languages
			XmlElement newLanguage = xDoc.CreateElement("languages");
			//loop over i18n
			foreach(DisplayClass language1 in languages)
			{
				//add a subelement here
				XmlElement language = xDoc.CreateElement("language");
				language.InnerText = language1.internalName;
				newLanguage.AppendChild(language);
			}
			provisioning.AppendChild(newLanguage);


			//add subelements for the site
			XmlElement sites = xDoc.CreateElement("sites");
			//create stites subelement
			XmlElement site = xDoc.CreateElement("site");
			site.InnerText = item1.internalName;
			sites.AppendChild(site);
			provisioning.AppendChild(sites);

            // ldmainpath is joined by concatenation and must end with a backslash for the path to
            // land under its cache folder.
            string strProvConfFullPath = ldmainpath + @"cache\" + InstallInfo.ProvisioningContentServerAndCoreDownloadDirectory + @"\prov.conf";

			xDoc.Save(strProvConfFullPath);
        }
    }

	/// <summary>
	/// PError is the error object returned by the PBL methods when an error occurs.
	/// The object can store and message regarding the error, along with the location
	/// where it occurred in the source code, and maintains a stack of PErrors 
	/// generated inside the child methods.  The properties are cascaded so the errors
	/// in methods called by the method that fails are compiled into one error message.
	/// </summary>
	public class PError
	{
		#region Variables and Properties

		/// <summary>
		/// errorNumber is an int for storing an application defined value that can
		/// be set and retrieved in the calling code.
		/// </summary>
		protected int errorNumber;

		/// <summary>
		/// Gets or sets the value of the ErrorNumber property, which can be 
		/// used to store an application defined value in the error message.
		/// </summary>
		public int ErrorNumber
		{
			get 
            { 
                // An error number of 0 counts as unset, so the first non-zero number down the
                // chain is reported.
                if(internalPError != null && errorNumber == 0) 
                {
						return internalPError.ErrorNumber;
				}
				else return errorNumber; 
			}
			set { errorNumber = value; }
		}

		/// <summary>
		/// internalPError is used to store the chained PErrors generated in the
		/// methods called from the method the PError class was instantiated.
		/// </summary>
		protected PError internalPError;

		/// <summary>
		/// Gets or sets the value of the InternalPError property to a PError object
		/// which represents the chained pErrors from child methods.
		/// </summary>
		public PError InternalPError
		{
			get { return internalPError; }
			set { internalPError = value; }
		}

		/// <summary>
		/// message is a string guaranteed to return the message stored within the
		/// object, without concern for the messages stored within the chained errors.
		/// </summary>
		protected string message;

		/// <summary>
		/// Gets or sets the Message property of the PError object to store the 
		/// error message regarding the actual error.
		/// </summary>
		public string Message
		{
			get 
            { 
                if(message == null) return String.Empty;
				else return message;
			}
			// Messages that start with "L10n." are treated as localisation keys and replaced by
			// their translated text when assigned.
			set { message = ExpandString(value); }
		}

		public string PrependMessage
		{
			get { return Message; }
			set 
			{
				// New text goes in front of the current message, and only the new part is
				// expanded.
				message = ExpandString(value) + Message;
			}
		}
		
		/// <summary>
		/// fullMessage is a message that will be prepended to any errors stored
		/// in the error stack, and is returned by the FullMessage property.
		/// </summary>
		protected string fullMessage;

		/// <summary>
		/// returns a string containing the full error message for the object and
		/// all errors stored in its internal PError stack.
		/// </summary>
		public string FullMessage
		{
			get 
            {
                string sInner = String.Empty;
                if(internalPError != null) sInner = internalPError.FullMessage;
                string sThis = Message;
                // A non-empty full message replaces this error's own message in the output, and
                // chained messages follow it after a single space.
                if(fullMessage != null && fullMessage.Length > 0) sThis = fullMessage;
                string result = null;
                if(sInner == String.Empty) result = sThis;
                else result = String.Format("{0} {1}", sThis, sInner);
                return result;
			}
			set { fullMessage = ExpandString(value); }
		}

		/// <summary>
		/// debugMessage is a string container for additional
		/// error messages that the l10n file lookup does not facilitate.
		/// </summary>
		protected string debugMessage;

		/// <summary>
		/// Gets or sets the debug message of the object, which is for internal usage.
		/// </summary>
		public string DebugMessage
		{
			get 
            { 
                if(debugMessage == null) return String.Empty;
				else return debugMessage;
			}
			set { debugMessage = value; }
		}

		/// <summary>
		/// Returns the full debug message for the object and any objects stored
		/// within its internal PError stack.
		/// </summary>
		public string FullDebugMessage
		{
			get 
            {
                if(internalPError == null) return DebugMessage;
				string sInner = internalPError.FullDebugMessage;
                if(sInner == String.Empty) return DebugMessage;
                // Debug messages along the chain are joined with "++", and empty inner results are
                // dropped.
                return DebugMessage + "++" + sInner;
			}
		}
		#endregion
		#region Public methods
		public string ExpandString(string msg)
		{
			if(msg == null) return String.Empty;
			if(msg.StartsWith("L10n.")) {
				// The five-character "L10n." prefix is removed before lookup, so
				// "L10n.Provisioning.Error.InternalError" looks up
				// "Provisioning.Error.InternalError".
				return L10n.GetString(msg.Substring(5));
			}
			else {
				return msg;
			}
		}
		#endregion
		#region Public Constructors
		public PError()
		{
			ConstructorHelper ( null, null, null, null);
		}

		public PError(PError err)
		{
			ConstructorHelper(null, null, null, err);
		}

		public PError(string message)
		{
			ConstructorHelper(message, null, null, null);
		}

		public PError(string message, PError err)
		{
			ConstructorHelper(message, null, null, err);
		}

		public PError(string message, string fullMessage)
		{
			ConstructorHelper(message, fullMessage, null, null);
		}

		public PError(string message, string fullMessage, PError err)
		{
			ConstructorHelper(message, fullMessage, null, err);
		}

		public PError(string message, string fullMessage, string debugMessage)
		{
			ConstructorHelper(message, fullMessage, debugMessage, null);
		}

		public PError(string message, string fullMessage, string debugMessage, PError err)
		{
			ConstructorHelper(message, fullMessage, debugMessage, err);
		}

		protected void ConstructorHelper(string message, string fullMessage, string debugMessage, PError err)
		{
			// Clear runs first because every constructor goes through this helper and all fields
			// are then set from its arguments.
			Clear();
			if(err != null) {
				// A chained error that has neither a message nor a debug message is dropped
				// instead of linked, so empty errors passed by ref do not add blank links to the
				// chain.
				if(err.FullMessage != String.Empty || err.FullDebugMessage != String.Empty) {
					internalPError = err;
				}
			}
			Message = message;
			FullMessage = fullMessage;
			DebugMessage = debugMessage;
		}
		#endregion
		#region Public Methods
		public void Clear()
		{
			internalPError = null;
			message = null;
			fullMessage = null;
			debugMessage = null;
			errorNumber = 0;
		}
		#endregion Public Methods
	}
	#endregion Other Classes
}

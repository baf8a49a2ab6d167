/*
 * Maps platform and patch data to XML with XmlSerializer, where each XML class forwards its
 * properties to a wrapped domain object (Platform or Patch) that holds the data. PlatformListXML
 * reads or writes a list of platforms and saves each through its wrapper. PatchXML saves a patch
 * with its product and platform links, edits EXECUTEFILE commands through helper properties, and
 * ranks how a new patch differs from an old one. LeanMode makes several getters return null, so
 * serialization leaves those values out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz.XML
{
	
	[XmlRoot("PlatformList")]
	public class PlatformListXML
	{
		[XmlArray("Platforms")]
		[XmlArrayItemAttribute("P", typeof(PlatformXML))]
		public ArrayList Platforms = new ArrayList();

		/// <summary>
		/// Returns false only when the list is null. Otherwise it saves each platform in order and
		/// returns true without checking the individual results.
		/// </summary>
		public bool SaveToDB()
		{
			if(Platforms==null)
				return false;
			
			foreach(PlatformXML xml in Platforms)
				xml.SaveToDB();

			return true;
		}

		/// <summary>
		/// Returns null when no stream is obtained for the path, when the content is not a
		/// PlatformListXML, or when any step throws. In the last case an error progress event names
		/// the file and the exception message.
		/// </summary>
		public static PlatformListXML Deserialize(string path)
		{
			try
			{
				XmlSerializer ser = new XmlSerializer(typeof(PlatformListXML));
			
				using(Stream s = StreamHelper.GetStreamForPath(path))
				{
					if(s != null)
					{
						using(MemoryStream ms = StreamHelper.SuckIntoSeekableMemoryStream(s))
						{
							StreamHelper.CopyFile(path, ms);
							// Rewinds the memory stream so the deserializer reads from the start,
							// whatever position the preceding helper calls left it at.
							ms.Seek(0,System.IO.SeekOrigin.Begin);
							return (ser.Deserialize(ms) as PlatformListXML);
						}
					}
				}
			}
			catch(Exception ex)
			{
				ProgressEvent.TriggerEvent(ProgressEventTypes.CORE_PROGRESS_EVENT_TYPES_ERROR, 
					string.Format(PatchResources.GetString("Patch.InvalidXML"), StreamHelper.GetFilename(path), ex.Message));
			}
			return null;
		}

		/// <summary>
		/// Any exception, for example from opening the path or serializing, is swallowed and
		/// reported only as false.
		/// </summary>
		public bool Serialize(string path)
		{
			try
			{
				XmlSerializer ser = new XmlSerializer(typeof(PlatformListXML));
				using(StreamWriter writer = new StreamWriter(path))
				{
					ser.Serialize(writer,this);
					writer.Close();
				}
				return true;
			}
			catch(Exception)
			{
				return false;
			}			
		}
	}

	/// <summary>
	/// Wraps a Platform so its FilePrefix and Name are written as the P element's Prefix and Name
	/// attributes, while the Platform object itself is excluded from XML.
	/// </summary>
	public  class PlatformXML
	{
		[XmlAttribute]
		public string Prefix
		{
			get
			{
				return _p.FilePrefix;
			}
			set
			{
				_p.FilePrefix = value;
			}
		}


		[XmlAttribute]
		public string Name
		{
			get
			{
				return _p.Name;
			}
			set
			{
				_p.Name = value;
			}
		}
		
		[XmlIgnore]
		public Platform _p;


		public bool SaveToDB()
		{
			// Sets the wrapped platform's ID to -1 before Save runs, so Save never sees any ID the
			// platform held earlier.
			_p.ID = -1;
			return _p.Save();
		}

		public PlatformXML()
		{
			_p = new Platform();
		}
		public PlatformXML(Platform p)
		{
			_p = p;
		}
			
		/// <summary>
		/// Only Name and Prefix are copied. The new wrapper gets a fresh Platform, so other
		/// Platform fields such as ID keep that object's defaults.
		/// </summary>
		public object Clone()
		{
			PlatformXML newOne = new PlatformXML();
			newOne.Name = this.Name;
			newOne.Prefix = this.Prefix;

			return newOne;
		}
	}

	public class PatchXML : IComparable
	{
		/// <summary>
		/// If set to lean mode, then the class will not load or save data that it doesn't need for the operation being performed.
		/// This is used for XML Serialization.		
		/// </summary>
		[XmlIgnore]
		public bool LeanMode;

		//this class no longer has any actual data in it
		//the data is move to an internal Patch class that is
		//shared with other code bases.
		[XmlIgnore]
		public Patch _patch;

		#region PassThroughtProperties
		public string Name
		{
			get
			{
				return _patch.Name;
			}
			set
			{
				_patch.Name = value;
			}			
		}


		[XmlIgnore]
		public int ID
		{
			get
			{
				return _patch.ID;				
			}
			set
			{
				_patch.ID = value;
			}
		}

		[XmlIgnore]
		public VulnerabilityXML AssociatedVulnerabilityXML
		{
			get
			{
				return 	_patch.AssociatedVulnerabilityXML;
			}
			set
			{
				_patch.AssociatedVulnerabilityXML = value;
			}
		}

		[XmlIgnore]
		public bool IsDownloadedContent;

		public ScriptXML Advanced
		{
			get
			{
				return _patch.Advanced;
			}
			set
			{
				_patch.Advanced = value;
			}
		}

		public string Comments
		{
			get
			{
				if (LeanMode) return null;
				return _patch.Comments;
			}
			set
			{
				_patch.Comments = value;
			}
		}

		public string URL
		{
			get
			{
				if (LeanMode) return null;
				return _patch.URL;
			}
			set
			{
				_patch.URL = value;
			}
		}

		[XmlAttribute]
		public string Download
		{
			get
			{
				if (LeanMode) return null;
				// In lean mode this returns null, so the attribute is omitted from the XML.
				return _patch.Download.ToString();
			}
			set
			{
				try
				{
					// A null or unrecognised name makes Enum.Parse throw, and the setter falls
					// back to DAuto. Silent and Reboot below fall back to CRSUnknown and RUnknown
					// in the same way.
					_patch.Download = (DownloadEnum)Enum.Parse(typeof(DownloadEnum), value);
				}
				catch
				{
					_patch.Download = DownloadEnum.DAuto;
				}
			}
		}

		[XmlAttribute]
		public string Silent
		{
			get
			{
				if (LeanMode) return null;
				return _patch.CanRunSilent.ToString();
			}
			set
			{
				try
				{
					_patch.CanRunSilent = (CanRunSilentEnum)Enum.Parse(typeof(CanRunSilentEnum), value);
				}
				catch
				{
					_patch.CanRunSilent = CanRunSilentEnum.CRSUnknown;
				}
			}
		}

		[XmlAttribute]
		public string Reboot
		{
			get
			{
				return _patch.Reboot.ToString();
			}
			set
			{
				try
				{
					_patch.Reboot = (RebootEnum)Enum.Parse(typeof(RebootEnum), value);
				}
				catch
				{
					_patch.Reboot = RebootEnum.RUnknown;
				}
			}
		}



		[XmlIgnore]
		internal int Vulnerability_Idn
		{
			get
			{
				return _patch.Vulnerability_Idn;
			}
			set
			{
				_patch.Vulnerability_Idn = value;
			}
		}

		public string State
		{
			get
			{
				if (LeanMode) return null;
				return _patch.State.ToString();
			}
			set
			{
				// Unlike the other enum setters, this has no fallback, so an unknown state name
				// throws out of the setter.
				_patch.State = (Patch.States)Enum.Parse(typeof(Patch.States), value);
			}
		}
		[XmlAttribute]
		public string UniqueFilename
		{
			get
			{
				return _patch.UniqueFilename;
			}
			set
			{
				_patch.UniqueFilename = value;
			}
		}
		[XmlAttribute]
		public string Hash
		{
			get
			{
				return _patch.Hash;
			}
			set
			{
				_patch.Hash = value;
			}
		}
		[XmlAttribute]
		public string Sha1
		{
			get
			{
				return _patch.Sha1;
			}
			set
			{
				_patch.Sha1 = value;
			}
		}
		[XmlAttribute]
		public string Sha256
		{
			get
			{
				return _patch.Sha256;
			}
			set
			{
				_patch.Sha256 = value;
			}
		}
		[XmlAttribute]
		public long Size
		{
			get
			{
				return _patch._size;
			}
			set
			{
				_patch.Size = value;
			}
		}
		[XmlAttribute]
		public int DiscardPeriodHours
		{
			get
			{
				return _patch.DiscardPeriodHours;
			}
			set
			{
				_patch.DiscardPeriodHours = value;
			}
		}

		[XmlIgnore]
		public AdditionalFile PrimaryFile
		{
			// Reading this property can add a placeholder entry with an empty name. That entry
			// then becomes part of AdditionalFiles and will be saved and compared like any other.
			// In lean mode AdditionalFiles is null, so the getter works on the patch's list
			// directly.
			get
			{
				if (_patch.AdditionalFiles == null)
					_patch.AdditionalFiles = new List<AdditionalFile>();

				if (_patch.AdditionalFiles.Count == 0)
					_patch.AdditionalFiles.Add(new AdditionalFile("", null));
				return _patch.AdditionalFiles[0];
			}
		}

		public List<AdditionalFile> AdditionalFiles
		{
			get
			{
				if (LeanMode) return null;
				return _patch.AdditionalFiles;
			}
			set
			{
				_patch.AdditionalFiles = value;
			}
		}

		public string QueryFilter
		{
			get
			{
				return _patch.QueryFilter;
			}
			set
			{
				_patch.QueryFilter = value;
			}
		}

		public List<string> Processes
		{
			get
			{
				return _patch.Processes;
			}
			set
			{
				_patch.Processes = value;
			}
		}

		/// <summary>
		/// Determines if runas user property should be set to pm.exe for the patch.
		/// </summary>
		public bool RunAsUser
		{
			get
			{
				return _patch.RunAsUser;
			}
			set
			{
				_patch.RunAsUser = value;
			}
		}
	
		/// <summary>
		/// A string describing how to handle return strings returned during
		/// package execution.
		/// </summary>
		public string ReturnCodeTemplate
		{
			get
			{
				return _patch.ReturnCodeTemplate;
			}
			set
			{
				_patch.ReturnCodeTemplate = value;
			}
		}

		/// <summary>
		/// Indicates the processes that need to be running in order to peform an install of a patch.
		/// Each process has a leading e: or nothing.  "e:Process.exe" means that the process must exist before attempting
		/// the install, and "Process.exe" means the process must not be running before attempting the install
		/// </summary>
		public List<string> PreInstall
		{
			get
			{
				return _patch.PreInstall;
			}
			set
			{
				_patch.PreInstall = value;
			}
		}

		public bool DisableWow64Redirect
		{
			get
			{
				return _patch.DisableWow64Redirect;
			}
			set
			{
				_patch.DisableWow64Redirect = value;
			}
		}


		/// <summary>
		/// Enables UAC elevation for the patch installation process.
		/// </summary>
		public bool UACElevation
		{
			get
			{
				return _patch.UACElevation;
			}
			set
			{
				_patch.UACElevation = value;
			}
		}

		public void SetAdditionalConfig(string name, string value)
		{
			_patch.SetAdditionalConfig(name, value);
		}

		public bool GetAdditionalConfigBool(string name)
		{
			return GetAdditionalConfigBool(name, false);
		}

		public bool GetAdditionalConfigBool(string name, bool defaultValue)
		{
			return _patch.GetAdditionalConfigBool(name, defaultValue);
		}

		public string GetAdditionalConfig(string name)
		{
			return _patch.GetAdditionalConfig(name);
		}

		public void DeleteAdditionalConfig(string name)
		{
			_patch.DeleteAdditionalConfig(name);
		}

		public List<NameValuePair> AdditionalConfig
		{
			get
			{
				return _patch.AdditionalConfig;
			}
			set
			{
				_patch.AdditionalConfig = value;
			}
		}

		[XmlArray("Files")]
		[XmlArrayItemAttribute("File", typeof(VA_FileXML))]
		 
		public ArrayList AssociatedFiles
		{
			get
			{
				return _patch.AssociatedFileXMLs;
			}
			set
			{
				_patch.AssociatedFileXMLs = value;
			}
		}


		[XmlArray("RegKeys")]
		[XmlArrayItemAttribute("Key", typeof(VA_RegistryXML))]
		public ArrayList AssociatedRegistryKeys
		{
			get
			{
				return _patch.AssociatedRegistryKeyXMLs;
			}
			set
			{
				_patch.AssociatedRegistryKeyXMLs = value;
			}
		}

		[XmlArray("Products")]
		[XmlArrayItemAttribute("ID", typeof(string))]
		public ArrayList AssociatedProducts
		{
			get
			{
				return _patch.AssociatedProductIDs;
			}
			set
			{
				_patch.AssociatedProductIDs = value;
			}
		}
				
		public string getVendor()
		{
			return _patch.Vendor;
		}

		[XmlArray("Platforms")]
		[XmlArrayItemAttribute("ID", typeof(string))]
		public ArrayList AssociatedPlatforms
		{
			get
			{
				return _patch.AssociatedPlatformPrefixes;
			}
			set
			{
				_patch.AssociatedPlatformPrefixes = value;
			}
		}
		
		public PatchUninstallXML UninstallInfo
		{
			get
			{
				return _patch.UninstallInfo;
			}
			set
			{
				_patch.UninstallInfo = value;
			}
		}
		
		[XmlArray("CustVars")]
		[XmlArrayItemAttribute("CV", typeof(CustomVariableXML))]
		public ArrayList CustomVariables
		{
			get
			{
				// Reading this in lean mode calls MakeLean on each variable in place. This changes
				// the shared objects held by the patch, not just the value returned.
				if (LeanMode && _patch.CustomVariables!=null)
				{
					foreach (CustomVariableXML cVar in _patch.CustomVariables)
					{
						cVar.MakeLean();
					}
				}
				return _patch.CustomVariables; 
			}
			set
			{				
				_patch.CustomVariables = value;
			}
		}

		[XmlIgnore]
		public bool CanRepair
		{
			get
			{
				return _patch.CanRepair;
			}
			set
			{
				_patch.CanRepair = value;
			}
		}


		[XmlArray("Cmds")]
		[XmlArrayItemAttribute("Cmd", typeof(PatchCommand))]
		public ArrayList Commands
		{
			get
			{
				// Because this returns null in lean mode, the command-line setters below see no
				// list there and assign a fresh one to the patch.
				if (LeanMode) return null;
				return _patch.Commands;
			}
			set
			{	
				_patch.Commands = value;				
			}
		}

		/// <summary>
		/// Treats the first EXECUTEFILE command as a prerequisite step only when its PATH is not
		/// %AdditionalFile0%. For example, with [EXECUTEFILE PATH=setup.exe ARGS=/q, EXECUTEFILE
		/// PATH=%AdditionalFile0%] the getter returns "/q". With the two commands swapped it
		/// returns null.
		/// </summary>
		[XmlIgnore]
		public string PrereqCommandLine
		{
			get
			{
				if (Commands != null)
				{
					foreach (PatchCommand command in Commands)
					{
						// Type and PATH are compared ignoring case.
						if (String.Compare(command.Type, "EXECUTEFILE", true) == 0)
						{
							string path = command.GetArgValue("PATH");
							if (String.Compare(path, "%AdditionalFile0%", true) == 0)
								return null;
							return command.GetArgValue("ARGS");
						}
					}
				}
				return null;
			}
			set
			{
				if (Commands == null)
				{
					Commands = new System.Collections.ArrayList();
				}

				foreach (PatchCommand command in Commands)
				{
					if (String.Compare(command.Type, "EXECUTEFILE", true) == 0)
					{
						string path = command.GetArgValue("PATH");
						// When the first EXECUTEFILE command runs the primary file, there is no
						// prerequisite command to edit, so the loop stops and a new one is created
						// below.
						if (String.Compare(path, "%AdditionalFile0%", true) == 0)
							break;//we need to insert a new command
						
						command.SetArgumentValue("ARGS", value);
						return;
					}
				}

				//insert a new command at the beginning
				PatchCommand pc = new PatchCommand();
				pc.Type = "EXECUTEFILE";
				pc.Arguments = new System.Collections.ArrayList();
				pc.Arguments.Add(new PatchCommandArg("PATH", ""));
				pc.Arguments.Add(new PatchCommandArg("ARGS", value));
				pc.Arguments.Add(new PatchCommandArg("WAIT", "true"));
				Commands.Insert(0, pc);
			}
		}

		/// <summary>
		/// Reads or sets the PATH of the same prerequisite command that PrereqCommandLine uses,
		/// under the same rule about the first EXECUTEFILE command.
		/// </summary>
		[XmlIgnore]
		public string PrereqPackageFileString
		{
			get
			{
				if (Commands != null)
				{
					foreach (PatchCommand command in Commands)
					{
						if (String.Compare(command.Type, "EXECUTEFILE", true) == 0)
						{
							string path = command.GetArgValue("PATH");
							if (String.Compare(path, "%AdditionalFile0%", true) == 0)
								return null;
							return path;
						}
					}
				}
				return null;
			}
			set
			{
				if (Commands == null)
				{
					Commands = new System.Collections.ArrayList();
				}

				foreach (PatchCommand command in Commands)
				{
					if (String.Compare(command.Type, "EXECUTEFILE", true) == 0)
					{
						string path = command.GetArgValue("PATH");
						if (String.Compare(path, "%AdditionalFile0%", true) == 0)
							break;//we need to insert a new command
						// A null or empty value removes the prerequisite command. Returning at
						// once keeps the foreach from advancing over the ArrayList it just
						// changed, which would throw InvalidOperationException.
						if (String.IsNullOrEmpty(value))
						{
							Commands.Remove(command);
							return;
						}
						
						command.SetArgumentValue("PATH", value);
						return;
					}
				}
				// With no prerequisite command and an empty value, nothing is inserted. The getter
				// then keeps returning null.
				if (String.IsNullOrEmpty(value))
					return;
				//insert a new command at the beginning
				PatchCommand pc = new PatchCommand();
				pc.Type = "EXECUTEFILE";
				pc.Arguments = new System.Collections.ArrayList();
				pc.Arguments.Add(new PatchCommandArg("PATH", value));
				pc.Arguments.Add(new PatchCommandArg("ARGS", ""));
				pc.Arguments.Add(new PatchCommandArg("WAIT", "true"));
				Commands.Insert(0, pc);
			}
		}

		/// <summary>
		/// Unlike the prerequisite properties, this searches all commands for an EXECUTEFILE whose
		/// PATH is %AdditionalFile0%, not just the first EXECUTEFILE.
		/// </summary>
		[XmlIgnore]
		public string CommandLine
		{
			get
			{
				if (Commands != null)
				{
					foreach (PatchCommand command in Commands)
					{
						if (String.Compare(command.Type, "EXECUTEFILE", true) == 0 && String.Compare(command.GetArgValue("PATH"), "%AdditionalFile0%", true) == 0)
						{
							return command.GetArgValue("ARGS");
						}
					}
				}
				return null;
			}
			set
			{
				if (Commands == null)
				{
					Commands = new System.Collections.ArrayList();
				}

				foreach (PatchCommand command in Commands)
				{
					if (String.Compare(command.Type, "EXECUTEFILE", true) == 0 && String.Compare(command.GetArgValue("PATH"), "%AdditionalFile0%", true) == 0)
					{
						command.SetArgumentValue("ARGS", value);
						return;
					}
				}
				
				//insert a new command at the end
				PatchCommand pc = new PatchCommand();
				pc.Type = "EXECUTEFILE";
				pc.Arguments = new System.Collections.ArrayList();
				pc.Arguments.Add(new PatchCommandArg("PATH", "%AdditionalFile0%"));
				pc.Arguments.Add(new PatchCommandArg("ARGS", value));
				pc.Arguments.Add(new PatchCommandArg("WAIT", "true"));
				// Appended after any prerequisite command so the primary file runs last.
				Commands.Add(pc);
			}
		}

		#endregion

		public bool TouchAssociatedProducts()
		{
			try
			{
				Database.CyviViaDatabase db = Database.DBCache.db;
				// The current-time function is chosen for the database in use: SYSDATE on Oracle,
				// GETDATE() otherwise. The patch ID is formatted directly into the statement, so
				// _patch.ID must already be set.
				db.ExecuteNonQuery(string.Format(
					@"UPDATE PatchProduct 
										set LastSerialized = {0}
										WHERE PatchProduct_Idn in 
											(Select p.PatchProduct_Idn from 
											PatchToPatchProduct p, PatchProduct pp 
											WHERE p.Patch_idn = {1} AND p.PatchProduct_Idn = pp.PatchProduct_Idn)",
					db.IsOracle ? "SYSDATE" : "GETDATE()",
					_patch.ID));
				return true;
			}
			catch (Exception ex)
			{
				// On failure an error progress event names the patch, and false is returned. The
				// exception is not rethrown.
				ProgressEvent.TriggerEvent(ProgressEventTypes.CORE_PROGRESS_EVENT_TYPES_ERROR,
					String.Format(PatchResources.GetString("EventText.FailedToUpdateSerializedDateOnProduct"), Name, ex.Message));
				return false;
			}

		}



		public bool SaveToDB(int vulnerability_Idn)
		{
			// Set first so the value is on the wrapped patch before SaveNew runs. The product
			// links below need the ID that SaveNew leaves on _patch.
			Vulnerability_Idn = vulnerability_Idn;

			if (!_patch.SaveNew())
				return false;

			
			
			//after we put in the Patch's data, then associate it with the internal product
			//also insert the internal platforms and associate them
			foreach (string productID in this.AssociatedProducts)
			{
				//All associated products MUST exist in the PatchProduct table
				PatchProduct product = PatchProduct.Find(productID);

				// Stops at the first product ID not found in PatchProduct. Whatever SaveNew and
				// earlier AssociateWithPatch calls did is left in place, and no platforms are
				// associated.
				if (product == null)
				{
					ProgressEvent.TriggerEvent(ProgressEventTypes.CORE_PROGRESS_EVENT_TYPES_ERROR,
						String.Format(PatchResources.GetString("EventText.PatchHasNoProduct"), this.Name, productID));
					RollingLog.Log("Patch.SaveToDB failed to associate with product " + productID);
					return false;
				}

				product.AssociateWithPatch(_patch.ID);
			}

			foreach (string p in this.AssociatedPlatforms)
			{
				_patch.AssociateWithPlatform(p);
			}

			return true;
		}

		/// <summary>
		/// Returns the most serious category found, testing in order of severity: ScanDifference,
		/// then RepairDifference, then MinorDifference, and NoDifference only when every check
		/// passes. It mutates both patches: it may set this.Advanced, sorts both AdditionalFiles
		/// lists in place, and may call FixEnums on the custom variables.
		/// </summary>
		public Difference Compare(PatchXML oldPatch)
		{
			// Files are matched by position, so a reordered list counts as a ScanDifference.
			if (this.AssociatedFiles.Count != oldPatch.AssociatedFiles.Count)
				return Difference.ScanDifference;
			for (int i = 0; i < this.AssociatedFiles.Count; i++)
			{
				if (((VA_FileXML)this.AssociatedFiles[i]).Compare((VA_FileXML)oldPatch.AssociatedFiles[i]) != 0)
				{
					return Difference.ScanDifference;
				}
			}
						
			// When the counts differ, a platform list that keeps every old entry is treated as an
			// addition. For example, old [A,B] and new [A,B,C] give MinorDifference at once,
			// skipping all later checks, while old [A,B,D] and new [A,B] give ScanDifference.
			if (this.AssociatedPlatforms.Count != oldPatch.AssociatedPlatforms.Count)
			{
				bool foundMismatch = false;
				foreach(string s in oldPatch.AssociatedPlatforms)
				{
					if(!this.AssociatedPlatforms.Contains(s))
					{
						foundMismatch = true;
						break;
					}
				}
				if(foundMismatch)
					return Difference.ScanDifference;
				else
					return Difference.MinorDifference;//we found that the caller added a new platform
			}
			// With equal counts, every new platform must already be in the old list. Order does
			// not matter.
			foreach (string s in this.AssociatedPlatforms)
			{
				if (!oldPatch.AssociatedPlatforms.Contains(s))
				{
					return Difference.ScanDifference;
				}
			}


			if (this.AssociatedProducts.Count != oldPatch.AssociatedProducts.Count)
				return Difference.ScanDifference;
			
			// Products are compared by membership, not position.
			for (int i = 0; i < this.AssociatedProducts.Count; i++)
			{
				if (!oldPatch.AssociatedProducts.Contains((string)this.AssociatedProducts[i]))
				{
					return Difference.ScanDifference;
				}
			}

			if (this.AssociatedRegistryKeys.Count != oldPatch.AssociatedRegistryKeys.Count)
				return Difference.ScanDifference;
			
			for (int i = 0; i < this.AssociatedRegistryKeys.Count; i++)
			{
				if (((VA_RegistryXML)this.AssociatedRegistryKeys[i]).Compare((VA_RegistryXML)oldPatch.AssociatedRegistryKeys[i]) != 0)
				{
					return Difference.ScanDifference;
				}
			}

			if (this.UniqueFilename != oldPatch.UniqueFilename)
			{
				return Difference.ScanDifference;
			}

			// Replacing a null Advanced with an empty ScriptXML lets both Advanced.Compare calls
			// run. The replacement stays on this patch.
			if (this.Advanced == null)
				this.Advanced = new ScriptXML();

			// The same comparison runs again near the end; only a ScanDifference result matters
			// here, and a MinorDifference result is acted on there.
			if (Difference.ScanDifference == this.Advanced.Compare(oldPatch.Advanced))
			{
				return Difference.ScanDifference;
			}


			Difference cvCompareResult;
			// Downloaded content and user-edited content use different custom-variable
			// comparisons. The result is kept so that a MinorDifference from it can be returned
			// after the repair checks.
			if (this.IsDownloadedContent)
				cvCompareResult = CustomVariableXML.CompareToDownloadedContent(oldPatch.CustomVariables, CustomVariables);
			else
				cvCompareResult = CustomVariableXML.CompareToUserEdited(oldPatch.CustomVariables, CustomVariables);

			if (cvCompareResult == Difference.ScanDifference)
			{
				// Called on both lists before the ScanDifference return.
				CustomVariableXML.FixEnums(oldPatch.CustomVariables, CustomVariables);
				return Difference.ScanDifference;
			}

			if (StringCompareHelper.CompareNullEqualsEmpty(this.QueryFilter , oldPatch.QueryFilter) != 0)
			{
				return Difference.ScanDifference;
			}

			//so far, everything above was definate scan material.
			//now we do stuff that could result in repair and minor differences

			//WE NEED TO GET THE BLOB DATA NOW FOR THE QUERIES BELOW
			_patch.GetBlobData();
			// Blob data is fetched for both patches only after the scan-level checks pass, so a
			// scan difference never triggers the fetch.
			oldPatch._patch.GetBlobData();
			

			if (SomeRepairStuffIsDifferent(oldPatch))
			{
				return Difference.RepairDifference;
			}

			List<AdditionalFile> oldFiles;
			// AdditionalFiles reads as null in lean mode or when unset, and an empty list takes
			// its place so the count test still works.
			if (oldPatch.AdditionalFiles != null)
				oldFiles = oldPatch.AdditionalFiles;
			else
				oldFiles = new List<AdditionalFile>();
			
			List<AdditionalFile> newFiles;
			if (this.AdditionalFiles != null)
				newFiles = this.AdditionalFiles;
			else
				newFiles = new List<AdditionalFile>();
			
			if (oldFiles.Count != newFiles.Count)
				return Difference.RepairDifference;

			// Sorting both lists makes the comparison independent of order. Because these are the
			// patches' own lists, their stored order changes too.
			oldFiles.Sort();
			newFiles.Sort();

			for (int i = 0; i < oldFiles.Count; i++)
			{				
				if (newFiles[i].CompareTo(oldFiles[i]) != 0)
					return Difference.RepairDifference;
			}




			if (cvCompareResult == Difference.MinorDifference)
				return cvCompareResult;

			if (this.Size != oldPatch.Size)
				return Difference.MinorDifference;
			if (this.Name != oldPatch.Name)
				return Difference.MinorDifference;
			if (this.Silent != oldPatch.Silent)
				return Difference.MinorDifference;
			if (this.Reboot != oldPatch.Reboot)
				return Difference.MinorDifference;
			if (this.URL != oldPatch.URL)
				return Difference.MinorDifference;
			// Download is compared only when this patch has a non-empty URL.
			if (this.URL != null && this.URL.Length > 0 && this.Download != oldPatch.Download)
				return Difference.MinorDifference;

			if (this.UninstallInfo.Compare(oldPatch.UninstallInfo) != 0)
				return Difference.MinorDifference;

			if (this.Comments != oldPatch.Comments)
				return Difference.MinorDifference;

			if (Difference.MinorDifference == this.Advanced.Compare(oldPatch.Advanced))
			{
				return Difference.MinorDifference;
			}

			if (this.SupercededByIsDifferent(oldPatch))
				return Difference.MinorDifference;


			return Difference.NoDifference;
		}

		/// <summary>
		/// Gathers the repair-relevant settings that SomeRepairStuffIsDifferent compares through
		/// their serialized text. The constructor turns empty lists into null, so a missing list
		/// and an empty one compare the same. Processes is copied without that step.
		/// </summary>
		public class CompareContainer
		{
			public List<AdditionalFile> AdditionalFiles;
			public List<NameValuePair> AdditionalConfig;
			public bool DisableWow64Redirect;
			public List<string> PreInstall;
			public string ReturnCodeTemplate;
			public bool RunAsUser;
			public bool UACElevation;
			public List<string> Processes;
			public CompareContainer(PatchXML source)
			{
				this.AdditionalFiles = source.AdditionalFiles;
				if (this.AdditionalFiles != null && this.AdditionalFiles.Count == 0)
				{
					this.AdditionalFiles = null;
				}
				this.AdditionalConfig = source.AdditionalConfig;
				if (this.AdditionalConfig != null && this.AdditionalConfig.Count == 0)
				{
					this.AdditionalConfig = null;
				}
				this.DisableWow64Redirect = source.DisableWow64Redirect;
				this.PreInstall = source.PreInstall;
				if (this.PreInstall != null && this.PreInstall.Count == 0)
				{
					this.PreInstall = null;
				}
				this.ReturnCodeTemplate = source.ReturnCodeTemplate;
				this.RunAsUser = source.RunAsUser;
				this.UACElevation = source.UACElevation;
				this.Processes = source.Processes;
			}
			/// <summary>
			/// Leaves every field at its default: null lists, false flags and a null template.
			/// </summary>
			public CompareContainer()
			{

			}
		}


		/// <summary>
		/// Checks the commands, the three hashes and the CompareContainer settings, returning true
		/// at the first difference. It reads _patch.Commands directly, so lean mode does not hide
		/// commands from this check.
		/// </summary>
		private bool SomeRepairStuffIsDifferent(PatchXML oldPatch)
		{
			byte[] oldBytes = Patch.GetCommandsAsBytes(_patch.Commands);
			byte[] newBytes = Patch.GetCommandsAsBytes(oldPatch._patch.Commands);
			// The lengths are compared first so the byte loop below can index both arrays up to
			// oldBytes.Length.
			if (oldBytes.Length != newBytes.Length)
				return true;
			for (int i=0; i < oldBytes.Length; i++)
			{
				if (oldBytes[i] != newBytes[i])
					return true;
			}
			if (this.Hash != oldPatch.Hash)
				return true;
			if (this.Sha1 != oldPatch.Sha1)
				return true;
			if (this.Sha256 != oldPatch.Sha256)
				return true;
			
			CompareContainer newInfo = new CompareContainer(this);
			CompareContainer oldInfo = new CompareContainer(oldPatch);

			string ser1 = CyviVia.ManagementSuite.PatchBiz.GlobalBiz.SerializeObjectToString(CyviVia.ManagementSuite.PatchBiz.GlobalBiz.NullOutIfEmpty(newInfo));
			string ser2 = CyviVia.ManagementSuite.PatchBiz.GlobalBiz.SerializeObjectToString(CyviVia.ManagementSuite.PatchBiz.GlobalBiz.NullOutIfEmpty(oldInfo));
			if (String.Compare(ser1, ser2) != 0)
				return true;

			return false;
		}

		/// <summary>
		/// Returns true when exactly one side has no SupercededBy, or when both have one and their
		/// VulId values differ. Both null gives false, which is always the case in lean mode
		/// because the getter returns null.
		/// </summary>
		internal bool SupercededByIsDifferent(PatchXML oldPatch)
		{
			if (this.SupercededBy != null && oldPatch.SupercededBy != null)
			{
				if (this.SupercededBy.VulId != oldPatch.SupercededBy.VulId)
					return true;
			}
			else if (this.SupercededBy == null && oldPatch.SupercededBy != null)
			{//null and non-null
				return true;
			}
			else if (this.SupercededBy != null && oldPatch.SupercededBy == null)
			{
				return true;
			}

			return false;
		}



		public SupercededByXML SupercededBy
		{
			get
			{
				if (LeanMode) return null;
				return _patch.SupercededBy;
			}
			set
			{
				_patch.SupercededBy = value;
			}
		}


		public PatchXML()
		{
			this._patch = new Patch();
		}
		public PatchXML(Patch p)
		{
			this._patch = p;
		}




		#region IComparable Members

		/// <summary>
		/// Orders by the wrapped Patch objects. An argument that is not a PatchXML throws
		/// InvalidCastException, and a null argument throws NullReferenceException.
		/// </summary>
		public int CompareTo(object obj)
		{
			return _patch.CompareTo(((PatchXML)obj)._patch);
		}

		#endregion
	}
}

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Database;
using CyviVia.DataServices;
using CyviVia.Crypto;
namespace CyviVia.ManagementSuite.Data
{
    public class EAgentBehavior : Exportable
	{
		public EAgentBehavior()
		{
			MustSaveAtCore = true;
		}

		/// <summary>
		/// this method is required to make the object valid before it is saved so do not remove it.  This is
		/// the default configuration for the behavior.  This sets the BehaviorType and adds name/value pairs
		/// as well as anything else needed to make the default behavior function on the agent machine.
		/// </summary>
		public virtual void LoadBehaviorDefaults()
		{
			// Derived classes must override this. New with loadDefaults calls it, and the base
			// version always throws.
			throw new System.Exception("Derived AgentBehavior class did not implement LoadBehaviorDefaults");
		}

        /// <summary>
        /// Before the behavior is saved, always serialize the name value pair collection to BehaviorXML column.  
        /// </summary>
        /// <param name="whatToSave"></param>
        protected override void BeforeSave(DBLoadSaveLevel whatToSave)
        {
            // Pushes and resets the shared save state so the SavingToDB flag only affects this
            // serialization. The old state is restored before base.BeforeSave runs.
            ExportableSaveState oldSaveState = ExportableSaveState.PushAndResetSaveState();			
            
            ExportableSaveState.SavingToDB = true;

            // Sorts the pairs so the stored XML does not depend on the order the pairs were added.
            // Two behaviors with the same pairs then serialize the same way.
            values.Sort();
            OnSerializeBehaviorXML();
            
            ExportableSaveState.PopSaveState(oldSaveState);
            base.BeforeSave(whatToSave);
        }

		/// <summary>
		/// Before the ExportableData does an insert or update to the database, this method is called.  You can use it to do
		/// any specialized logic that needs rows updated or otherwise changed in the database.
		/// 
		/// called from SaveToDB
		/// </summary>
		/// <param name="failIfCoresDontMatch">The value of this parameter is acquired from SaveToDB</param>
		protected override void OnSaveToDB(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
		{			
			// The name is made unique before the base save writes the row, so the row is never
			// stored under a clashing name.
			MakeNameUnique();

			// now we know that the whole structure is prepared for saving.
			// let's save it to the db.
			base.OnSaveToDB(failIfCoresDontMatch, whatToSave);

			// Audits after the database save and before the file write, so a failed file write
			// still leaves an audit entry. The "as" cast gives null when the previous snapshot is
			// not an EAgentBehavior.
			ExportableChange.AuditSave(AuditFeatureName, AuditSaveEventName, (Exportable)this._previousExportable as EAgentBehavior, (Exportable)this, RemoteConsole);

			try
			{
				// Only UnauthorizedAccessException falls back to saving through the web service on
				// the core. Any other exception from the file write propagates to the caller after
				// the database row is already saved.
				SaveToFile();
			}
			catch (System.UnauthorizedAccessException aex)
			{
				RollingLog.Log("Exception saving file locally, so sending save through WebService: {0}", aex.Message);
				// Send it up to the core if the console does not have write privilages to the file.
				SaveToDB(DBCache.db.CoreName, failIfCoresDontMatch, whatToSave, SaveMethod.WebService);
			}

		}
			
		/// <summary>
		/// Saves this settings object (the AgentBehavior but not the GroupMemberAssociations) to an XML file.
		/// </summary>
		/// <param name="path"></param>
		public virtual void SaveToFile(string path)
		{
			// the IsRollup check is replicating functionality in the agent.
			if (DBCache.db.IsRollup)
				return;

			// Creates the AgentBehaviors folder on first use so the StreamWriter does not fail on
			// a missing directory.
			if(false == Directory.Exists(Path.GetDirectoryName(path)))
			{
				Directory.CreateDirectory(Path.GetDirectoryName(path));
			}			
			
			String xml = this.BehaviorXML;
            //SWIPER-3654 Should not believe that the serailized xmlns attributes are legal PasteIn the xml declaration of the document
            xml = xml.Replace("xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" ", "");
            xml = xml.Replace("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" ", "");
			
            // Rewrites the root element so the file has the shape of a GetAgentBehaviorResponse
            // SOAP reply, with the behavior as GetAgentBehaviorResult inside
            // soap:Envelope/soap:Body. The closing tag is rewritten to match on the next step.
            xml = xml.Replace("<AgentBehavior", "<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n<soap:Body>\r\n" +
												 "<GetAgentBehaviorResponse xmlns=\"http://tempuri.org/\">\r\n<GetAgentBehaviorResult");
			xml = xml.Replace("</AgentBehavior>", "</GetAgentBehaviorResult>\r\n</GetAgentBehaviorResponse>\r\n</soap:Body>\r\n</soap:Envelope>");			

			// Makes up to 10 write attempts, sleeping 50 ms after each IOException, which is at
			// most 450 ms of waiting. The tenth failure is rethrown. Other exception types are not
			// retried.
			for(int i = 0; i < 10; i++)
			{
				try
				{
					using (StreamWriter sw = new StreamWriter(path, false, System.Text.Encoding.UTF8))
					{
						sw.Write(xml);
						// Break inside the using still disposes the writer before leaving the
						// loop, so the file is flushed and closed on success.
						break; // if errors occurred, we will have thrown an exception and will try again
					}
				}
				catch(IOException ioex)
				{
					if(i >= 9)
						throw ioex;

					RollingLog.Log("Warning: IO exception '{0}' writing to file '{1}' on pass {2} in EAgentBehavior.SaveToFile", ioex.Message, path, i);
					Thread.Sleep(50);
				}
			}
		}
		/// <summary>
		/// uses the Path property as the file name to save as
		/// </summary>
		protected void SaveToFile()
		{
			SaveToFile(this.FilePath);
		}

		/// <summary>
		/// old full path to behavior file, used to delete the behavior file while we transition as
		/// old file name is 'prefix.<id>' whereas new one is 'prefix.<guid>'
		/// </summary>
		public string FilePathOld {
			get {				
				// Old-style path keyed by the numeric ID, kept only so OnDeleteFromDB can remove
				// files written under that scheme.
				string settingsPath = Path.Combine(DB.LDLogonPath, @"AgentBehaviors");				
				return string.Format("{0}\\{1}_{2}.xml", settingsPath, this.Prefix, ID);				
			}
		}

		public string LastErrorMessage {
			get { return _lastErrorMessage;	}
		}

		/// <summary>
		/// called from BeforeSave.  Use this method to serialize your object (or group of objects) to a string 
		/// and set that string to something.Value 
		/// </summary>
		protected virtual void OnSerializeBehaviorXML()
		{
			BehaviorXML = ExportToString(false);  // this strips out tags not for export
		}

		// when the behavior is loaded from the database, we call this method because the behaviorXML has
		// already been set for us automatically by Exportable.
		protected virtual void OnDeserializeBehaviorXML()
		{
			try
			{
				// Imports the XML into a fresh object of the same runtime type, then copies its
				// values across. This keeps the column values that were already loaded from the
				// row. On failure only a log line is written, and the pairs keep whatever they
				// held before.
				EAgentBehavior imported = (EAgentBehavior)Exportable.ImportFromString(BehaviorXML, GetType());
				CopyValues(imported);
				imported.DataHasChanged = false;
			}
			catch (Exception e)
			{
				// Logs at most the first 100 characters of the XML, so short or empty XML does not
				// throw in Substring.
				RollingLog.Log("EAgentBehavior.OnDeserializeBehaviorXML Failed: XML ('{1}...') for behavior guid '{2}' isn't of expected type {0}.  Error: {3}",
					GetType(), BehaviorXML.Substring(0, Math.Min(100, BehaviorXML.Length)), Guid, e.Message);
			}
		}

		/// <summary>
		/// copies the public fields and writable properties that are neither ignored by the serializer
		/// nor database columns from the source behavior into this one
		/// </summary>
		protected virtual void CopyValues(EAgentBehavior source)
		{
			// Fields are read from the source's type, while properties below come from this
			// object's type. This assumes both objects are of the same type, which
			// OnDeserializeBehaviorXML ensures.
			FieldInfo[] fields = source.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);
			foreach (FieldInfo field in fields)
			{
				// Skips members whose names start with "__", such as __BehaviorTypeWhenExporting,
				// which only has meaning during export.
				if (ShouldSkip(field.Name))
					continue;
				try
				{
					// EColumn members are skipped so values loaded from database columns, such as
					// BehaviorType and Default, are not overwritten by the XML copy. Failures on
					// single members are swallowed so the remaining members are still copied.
					if (field.GetCustomAttributes(typeof(XmlIgnoreAttribute), true).Length == 0 &&
						field.GetCustomAttributes(typeof(EColumn), true).Length == 0)
					{
						field.SetValue(this, field.GetValue(source));
					}
				}
				catch
				{
				}
			}

			PropertyInfo[] properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty);
			foreach (PropertyInfo property in properties)
			{
				if (ShouldSkip(property.Name))
					continue;
				try
				{
					if (property.GetCustomAttributes(typeof(XmlIgnoreAttribute), true).Length == 0 &&
						property.GetCustomAttributes(typeof(EColumn), true).Length == 0 &&
						property.CanWrite)
					{
						property.SetValue(this, property.GetValue(source, null), null);
					}
				}
				catch
				{
				}
			}
		}

		private bool ShouldSkip(string propertyOrFieldName)
		{
			return propertyOrFieldName.StartsWith("__");
		}

		public override Exportable FindDuplicate()
		{
			try
			{
				base.GetOwnerID();

				// A duplicate is a different row with the same name, the same owner and the same
				// behavior type.
				string sql = SelectPrefix + "WHERE e.Name = ? AND e.ConsoleUser_Idn = ? AND e.AgentBehavior_Idn != ? AND e.BehaviorType = ?";
				DataTable dt = DBCache.db.ExecuteDataTableP(sql, Name, OwnerID, ID, BehaviorType);
				if (dt == null || dt.Rows.Count < 1)
					return null;

				return Exportable.GetFromRow(base.GetType(), dt.Rows[0], DBLoadSaveLevel.ExportableOnly);
			}
			catch (Exception e)
			{
				CyviVia.ManagementSuite.Diagnostics.RollingLog.Log(e.ToString());
				return null;
			}
		}

		/// <summary>
		/// method is called after the exportable deletes itself from the database
		/// </summary>
		public override void OnDeleteFromDB()
		{
			base.OnDeleteFromDB ();
			ExportableChange.AuditDelete(AuditFeatureName, AuditDeleteEventName, this, this.RemoteConsole);

            string[] filesToCheck = { FilePath, FilePathOld };
			
			foreach (string filePath in filesToCheck)
			{
				if (File.Exists(filePath))
				{
					try
					{
						File.Delete(filePath);
					}
					catch
					{
					}
				}
			}
		}

		/// <summary>
		/// Instances of the EAgentBehavior derived class get used a lot and this behavior's data doesn't change,    
		/// so please don't modify the ODDBObject in ways outside the means of loading it :)
		/// </summary>
		public override void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
		{			
			base.OnLoadFromDB(rh, whatToLoad);

			OnDeserializeBehaviorXML();
		}

		/// <summary>
		/// Workaround for the fact that an inheriting class cannot simply overload the binary
		/// equality operator
		/// </summary>
		/// <param name="other"></param>
		/// <returns></returns>
		public int CompareNameValuePairs(EAgentBehavior other)
		{
			return BehaviorListsAreDifferent(this.values, other.values) ? 1 : 0;
		}

		public static bool BehaviorListsAreDifferent(List<NameValuePair> list1, List<NameValuePair> list2)
		{
			// The count is checked first. Sort then reorders both caller lists in place. Names and
			// values are compared case-sensitively, unlike AddPair and GetValue.
			if (list1.Count != list2.Count)
				return true;
			// make sure names and values are the same. Sorting the lists will
			list1.Sort();
			list2.Sort();

			for(int i=0;i<list1.Count;++i)
			{
				NameValuePair leftNvp = ((NameValuePair)list1[i]);
				NameValuePair rightNvp = ((NameValuePair)list2[i]);
				if (leftNvp.Name != rightNvp.Name || leftNvp.Val != rightNvp.Val)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Create a behavior object for the given behavior type
		/// </summary>
		/// <param name="behaviorType"></param>
		/// <returns></returns>
		public static EAgentBehavior New(int behaviorType)
		{
			return New(behaviorType, false);
		}

		public static EAgentBehavior New(int behaviorType, bool loadDefaults)
		{
            DBBehaviorType dbBehaviorType;
            // Returns null for a behavior type that has no entry in the registered type table.
            if (!DBBehaviorType.BehaviorTypes.TryGetValue(behaviorType, out dbBehaviorType))
                return null;

            // Builds the concrete class registered for the type. A null result means the class
            // name could not be loaded.
            EAgentBehavior behavior = (EAgentBehavior)EAgentBehavior.New(ExportableContainer.GetType(dbBehaviorType.ExportableClass));
			if (behavior != null)
			{
				behavior.BehaviorType = behaviorType;
				if (loadDefaults)
				{
					// The name must be set before LoadBehaviorDefaults, because it is built from
					// the type's format string and the next ID.
					behavior.Name = GetBehaviorDefaultName(behaviorType);
					behavior.LoadBehaviorDefaults();
				}
			}
            else
            {
				RollingLog.Log("Could not load type '{0}'", dbBehaviorType.ExportableClass);
            }
			return behavior;
		}

		/// <summary>
		/// Get the default name format string.  Does not localize.
		/// </summary>
		public virtual string NameFormatString
		{
			get
			{
				string formatString = DataStrings.DefaultABName_GenericName;
				switch ((BehaviorTypeEnum)BehaviorType)
				{
					case BehaviorTypeEnum.Agent:
						formatString = DataStrings.DefaultABName_AgentBehavior; break;
					case BehaviorTypeEnum.Compliance:
						formatString = DataStrings.DefaultABName_ComplianceBehavior; break;
					case BehaviorTypeEnum.AV:
						formatString = DataStrings.DefaultABName_AVBehavior; break;
					case BehaviorTypeEnum.CV:
						formatString = DataStrings.DefaultABName_CV; break;
					case BehaviorTypeEnum.WindowsFirewall:
						formatString = DataStrings.DefaultABName_WindowsFirewall; break;
					case BehaviorTypeEnum.EndpointSecurity:
						formatString = DataStrings.DefaultABName_EndpointSecurity; break;
					case BehaviorTypeEnum.Hips:
						formatString = DataStrings.DefaultABName_Hips; break;
					case BehaviorTypeEnum.DeviceControl:
						formatString = DataStrings.DefaultABName_DeviceControl; break;
					case BehaviorTypeEnum.CyviViaFirewall:
						formatString = DataStrings.DefaultABName_CyviviaFirewall; break;
					case BehaviorTypeEnum.TrustedFileList:
						formatString = DataStrings.DefaultABName_TrustedFileList; break;
				}
				return formatString;
            }
        }

		/// <summary>
		/// Get the default name for a new behavior of the given type, built from its name format string and the next ID.
		/// Does not localize.
		/// </summary>
		private static string GetBehaviorDefaultName(int behaviorType)
		{
			string defaultFormatString;

			try
			{
				EAgentBehavior tmpBehavior = EAgentBehavior.New(behaviorType);
				defaultFormatString = tmpBehavior.NameFormatString;
			}
			catch (Exception e)
			{
				RollingLog.Log("Unable get name format string for behavior type: {0}, using generic name format. Error message: {1}",
					behaviorType, e.Message);
				defaultFormatString = DataStrings.DefaultABName_GenericName;
			}

			// Fills the format string with max ID + 1. For example, a highest AgentBehavior_Idn of
			// 41 gives 42. GetNextID returns 0 when the query throws.
			return String.Format(defaultFormatString, GetNextID());
		}

		/// <summary>
		/// get the next highest available ID for AgentBehavior
		/// </summary>
		/// <returns></returns>
		public static int GetNextID()
		{
			try
			{
				int highestID = DBCache.db.ExecuteScalar("select max(AgentBehavior_Idn) from AgentBehavior");
				return 1 + highestID;
			}
			catch (Exception e)
			{
				RollingLog.Log(e.ToString());
			}
			return 0;
		}

		[EColumn]
		[XmlIgnore]
		public virtual int BehaviorType { get; set; } = -1;

		[EColumn]
		[XmlIgnore]
		protected string BehaviorXML;

		protected bool DataHasChanged;

		[XmlArray("pairs")]
		[XmlArrayItem("p", typeof(NameValuePair))]
		public List<NameValuePair> values = new List<NameValuePair>();

		[EColumn("IsDefault")]
		public bool Default;

		[XmlElement("BehaviorType")]
		public string __BehaviorTypeWhenExporting {
			get {
				if (!Exporting)
				{
					return null;
				}
				// Built-in types up to TrustedFileList export their enum name, and higher, custom
				// types export ClassNameShort. Outside an export this returns null, so nothing is
				// serialized.
				return ( BehaviorType <= (int)(BehaviorTypeEnum.TrustedFileList) 
					? ((BehaviorTypeEnum)BehaviorType).ToString()
					: (ClassNameShort)
				);
						       
			}
			set {
				// An empty value marks the type as 0. A name that does not parse as a
				// BehaviorTypeEnum leaves BehaviorType unchanged.
				if (string.IsNullOrEmpty(value))
				{
					BehaviorType = 0;   // unknown
				} else {
					BehaviorTypeEnum theType;
					if (Enum.TryParse<BehaviorTypeEnum>(value, out theType))
					{
						BehaviorType = (int)theType;
					}
				}
			}
		}

		public virtual string Prefix
		{
			get {
				// Indexes the registered type table directly, so an unregistered BehaviorType
				// throws KeyNotFoundException. GetDefaultBehaviorIDFromDefaultsTxt relies on that
				// throw to fall back to its hard-coded prefixes.
				return DBBehaviorType.BehaviorTypes[BehaviorType].Prefix;
			}
		}

        public bool RequiredByClient
        {
            get
            {
                return IsRequiredByClient(BehaviorType);
            }
        }
        
        public static bool IsRequiredByClient(int BehaviorType)
        {
            return DBBehaviorType.BehaviorTypes[BehaviorType].RequiredByClient;
        }

        public int? ParentCustomGroupTypeEnumType
        {
            get
            {
                if (!DBBehaviorType.BehaviorTypes.ContainsKey(BehaviorType))
                    return null;
                return DBBehaviorType.BehaviorTypes[BehaviorType].ParentCustomGroupTypeEnumType;
            }
        }
        
        public static int? GetParentCustomGroupTypeEnumType(int behaviorType)
        {
            if (!DBBehaviorType.BehaviorTypes.ContainsKey(behaviorType))
                return null;
            return DBBehaviorType.BehaviorTypes[behaviorType].ParentCustomGroupTypeEnumType;
        }

        public int? ParentBehaviorType
        {
            get
            {
                if (!DBBehaviorType.BehaviorTypes.ContainsKey(BehaviorType))
                    return null;
                return DBBehaviorType.BehaviorTypes[BehaviorType].ParentBehaviorType;
            }
        }

		public static int? GetParentBehaviorType(int behaviorType)
		{
            if (!DBBehaviorType.BehaviorTypes.ContainsKey(behaviorType))
                return null;
            return DBBehaviorType.BehaviorTypes[behaviorType].ParentBehaviorType;
        }

		public override string TableName {
			get {
				return "AgentBehavior";									
			}
		}

		public string FilePath
		{
			get {
				string settingsPath = Path.Combine(DB.LDLogonPath, @"AgentBehaviors");				
				// Current path keyed by the Guid, as
				// <LDLogonPath>\AgentBehaviors\<Prefix>_<Guid>.xml.
				return string.Format("{0}\\{1}_{2}.xml", settingsPath, this.Prefix, this.Guid);
				                                                           
			}
		}

		protected string _lastErrorMessage = "";

        private int _upgradeAllowed = -1; //Invalid result code for allowed

		public override GroupMemberType GroupMemberType {			
			get {
				// Offsets the behavior type by 1000 to get the group member type. For example,
				// BehaviorType 3 maps to 1003.
				return (GroupMemberType) (BehaviorType + 1000);								
			}
		}

		public override string EnumerateFilter {
			get {
				// Type 0 also matches rows with a NULL type. The initial value -1 matches types 0,
				// 2 and 3, and NULL.
				if (this.BehaviorType == 0)
					return "(e.BehaviorType = 0 OR e.BehaviorType is NULL)";
				if (this.BehaviorType == -1)
					return "(e.BehaviorType in (0,2,3) OR e.BehaviorType is NULL)";
				return string.Format("e.BehaviorType = {0}", this.BehaviorType);
			}
		}

        public virtual string AuditFeatureName
        {
            get
            {
                return "Agent settings";
            }
        }

        public virtual string AuditSaveEventName
        {
            get
            {
                return "Save settings";
            }
        }
        public virtual string AuditDeleteEventName
        {
            get
            {
                return "Delete settings";
            }
        }

        /// <summary>
        /// Use this method to make quick changes to the name value pairs
        /// EG: AgentBehavior settings
        /// </summary>
        /// <param name="name">the name of the name value pair</param>
        /// <param name="val">the value of the name value pair</param>
		public void AddPair(string name, string val)
		{
			foreach (NameValuePair pair in values)
			{
				// Names match case-insensitively, so an existing pair keeps its position and
				// original name spelling. DataHasChanged is set only when the value differs
				// ignoring case. Appending a new pair does not set it.
				if (String.Compare(pair.Name, name, true) == 0)
				{
					if (String.Compare(pair.Val, val, true) != 0)
						this.DataHasChanged = true;
					pair.Val = val;
					return; // value already exists
				}
			}
			NameValuePair nvp = new NameValuePair(name, val);
			this.values.Add(nvp);
		}

		/// <summary>
		/// Add a named value pair to the collection, where the value is a boolean type
		/// </summary>
		public void AddPair(string name, bool val)
		{
			// Stored as "true" or "false", because bool.ToString gives "True" or "False".
			this.AddPair(name, val.ToString().ToLower());
		}

		/// <summary>
		/// Add a named value pair to the collection, where the value is an integer type
		/// </summary>
		public void AddPair(string name, int val)
		{
			this.AddPair(name, val.ToString());
		}

		public void SetPair(string name, bool val) { AddPair(name, val); }
		public void SetPair(string name, int val) { AddPair(name, val); }
		public void SetPair(string name, string val) { AddPair(name, val); }

		/// <summary>
		/// Use the RemovePair method to allow only one literal value for a given Agent 'feature', e.g. scan method
		/// </summary>
		/// <param name="name"></param>
		public void RemovePair(string name)
		{
			RemovePair(name, false);
		}

		/// <summary>
		/// remove a name/value pair in the collection
		/// </summary>
		/// <param name="name"></param>
		public void RemovePair(string name, bool bLog)
		{
			foreach (NameValuePair pair in this.values)
			{
				if (String.Compare(pair.Name, name, true) == 0)
				{
					// Only the first matching pair is removed. The immediate return is what makes
					// removing from the list inside the foreach possible.
					this.values.Remove(pair);
					if (bLog)
						RollingLog.Log("Removed name/value pair: [{0}]: {1}", pair.Name, pair.Val);
					return;
				}
			}
		}

		/// <summary>
		/// Removes repeat values from the behavior (and any duplicate, same-name parameters), save the first one
		/// </summary>
		public void RemoveRepeatValues()
		{
			// Rebuilds the list through SetPair. Each name keeps the position of its first
			// occurrence and the value of its last occurrence.
			EAgentBehavior uniqueValBehavior = new EAgentBehavior();

			foreach (NameValuePair nvp in this.values)
			{
				uniqueValBehavior.SetPair(nvp.Name, nvp.Val);
			}

			this.values = uniqueValBehavior.values;
		}
	
		/// <summary>
		/// Convenience method for getting boolean values from the list of name/values
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public bool GetBool(string name)
		{
			try
			{
				string val = GetValue(name);
                // A missing pair reads as false.
                if (val == null) //Pairs do not exist if not set.
                    return false;

				return Convert.ToBoolean(val);
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// Convenience method for getting boolean values from the list of name/values, specify a default
		/// value to return in case the pair doesn't exist in the list.
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public bool GetBool(string name, bool defaultValue)
		{
			try
			{
				string val = GetValue(name);
				// A missing pair returns defaultValue.
				if (val == null)
					return defaultValue;
                return Convert.ToBoolean(val);
			}
			catch
			{
			}
			return false;
		}


		public int GetIntValue(string name)
		{
			return GetIntValue(name, 0);
		}

		public int GetIntValue(string name, int defaultValue)
		{
			// A missing pair or an unparsable value both return defaultValue.
			string val = GetValue(name);
			if (val == null)
				return defaultValue;

			try
			{
				return int.Parse(val);
			}
			catch
			{
			}
			return defaultValue;
		}


		/// <summary>
		/// a convenient way to get the value of a name value pair stored in the behavior.  The
		/// name in the search is a case insensitive search
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public string GetValue(string name)
		{
			if(values == null)
				return null;
			foreach(NameValuePair nvp in values)
			{
				// Assumes every stored pair has a non-null Name.
				if(nvp.Name.ToLower() == name.ToLower())
					return nvp.Val;
			}
			return null;
		}

		/// <summary>
		/// convert an id or guid string into another id or guid string that has been found.
		/// </summary>
		public static string GetNameFromIDOrGuid(string behaviorValue)
		{
			// "-1" and "-2" are reserved values meaning "use defaults" and "remove settings", not
			// behavior IDs.
			if (behaviorValue == "-1")
			{
				return DataStrings.BehaviorName_UseDefaults;
			}
			if (behaviorValue == "-2")
				return DataStrings.BehaviorName_RemoveSettings;

			DataTable dt2;
			string sql;
			// determine if we got an ID or a GUID
			int test;
			// Any string that parses as an Int32 is looked up as an ID, and everything else as a
			// Guid.
			if(Int32.TryParse(behaviorValue, out test))
			{
				// we got an ID
				sql = "Select ab.Name, cu.ConsoleUser_Idn, cu.UserName from AgentBehavior ab LEFT OUTER JOIN ConsoleUser cu on ab.ConsoleUser_Idn = cu.ConsoleUser_Idn WHERE AgentBehavior_Idn = ?";
			}
			else
			{
				// assume it is a guid
				sql = "Select ab.Name, cu.ConsoleUser_Idn, cu.UserName from AgentBehavior ab LEFT OUTER JOIN ConsoleUser cu on ab.ConsoleUser_Idn = cu.ConsoleUser_Idn WHERE Guid = ?";
			}
			dt2 = DBCache.db.ExecuteDataTableP(sql, false, behaviorValue);
			if(dt2.Rows.Count > 0)
			{
				string behaviorName = RowHelper.GetString(dt2.Rows[0], "Name");
				int consoleUserID = RowHelper.GetInt(dt2.Rows[0], "ConsoleUser_Idn", 0);
				string userName = RowHelper.GetString(dt2.Rows[0], "UserName");
				// Appends the owner as "Name [ UserName ]" only when the behavior belongs to a
				// user other than the current one and that user name is known.
				if (consoleUserID > 0 && consoleUserID != DBConsoleUser.CurrentUser.ID && !string.IsNullOrEmpty(userName))
				{
					return string.Format("{0} [ {1} ]", behaviorName, userName);
				}
				else
				{ 
					return behaviorName;
				}
			}
			
			// if we got here, we don't know what the value is, so lets just pass it through unchanged			
			return behaviorValue;
		}
        /// <summary>
        /// Load a behavior from the database, based on its guid
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        internal static EAgentBehavior Load(string guid)
        {
            BehaviorTypeEnum behaviorType = GetBehaviorType(guid);
            if (behaviorType == BehaviorTypeEnum.Unknown)
                return null;

            EAgentBehavior behavior = EAgentBehavior.New((int)behaviorType);
            return (EAgentBehavior)EAgentBehavior.LoadFromDB(behavior.GetType(), guid);
        }

		/// <summary>
		/// figure out what type of behavior is in use based on the guid.
		/// </summary>
		/// <returns></returns>
		public static BehaviorTypeEnum GetBehaviorType(string guid)
		{
			DataTable dt = DBCache.db.ExecuteDataTableP("Select BehaviorType from AgentBehavior where Guid = ?", false, guid);
			if(null == dt || dt.Rows.Count < 1)
				return BehaviorTypeEnum.Unknown;
			// Returns Unknown when no row has this Guid, and Load then returns null.
			return (BehaviorTypeEnum) (dt.Rows[0].GetInt("BehaviorType"));
		}

		/// <summary>
		/// get the guid column of the available behaviors for the given behavior type on the DB.
		/// </summary>
		/// <returns></returns>
		public static string GetDefaultBehaviorID(int behaviorType)
		{
			DataTable dt = DBCache.db.ExecuteDataTableP("Select Guid from AgentBehavior Where IsDefault = 1 AND BehaviorType = ?", false, behaviorType);
            if (null == dt || dt.Rows.Count < 1)
				return "";
			else
			return dt.Rows[0].GetString("Guid");
		}

		/// <summary>
		/// This is just the fallback when the RC and settings.db does not have the default behaviors set properly.
		/// </summary>
		/// <returns></returns>
		public static string GetDefaultBehaviorIDFromDefaultsTxt(int behaviorType)
		{
			string behaviorID = "";
			
            string behaviorTypePrefix = "undefined";
			try
			{
				behaviorTypePrefix = New(behaviorType).Prefix;
                if (string.IsNullOrEmpty(behaviorTypePrefix))
                    return string.Empty;
			}
			catch
			{
				// Hard-coded prefixes, used only when building the behavior or reading its Prefix
				// throws.
				switch ((BehaviorTypeEnum)behaviorType)
				{
					case BehaviorTypeEnum.Agent:
						behaviorTypePrefix = "AgentBehavior";
						break;              
					case BehaviorTypeEnum.AV:
						behaviorTypePrefix = "AVBehavior";
						break;

					case BehaviorTypeEnum.CV:
						behaviorTypePrefix = "CVBehavior";
						break;

					case BehaviorTypeEnum.Compliance:
						behaviorTypePrefix = "ComplianceBehavior";
						break;

					case BehaviorTypeEnum.Hips:
						behaviorTypePrefix = "HipsBehavior";
						break;

					case BehaviorTypeEnum.WindowsFirewall:
						behaviorTypePrefix = "FirewallBehavior";
						break;

					case BehaviorTypeEnum.EndpointSecurity:
						behaviorTypePrefix = "EPSBehavior";
						break;

					case BehaviorTypeEnum.DeviceControl:
						behaviorTypePrefix = "DCMBehavior";
						break;

					case BehaviorTypeEnum.CyviViaFirewall:
						behaviorTypePrefix = "LDFBehavior";
						break;

					case BehaviorTypeEnum.TrustedFileList:
						behaviorTypePrefix = "TrustedFileList";
						break;
				}
			}
			behaviorID = GetDefaultBehaviorIDFromDefaultsTxt(behaviorTypePrefix);

            // backward-compatibility with SPE Hips policy.
            if (behaviorType == (int)BehaviorTypeEnum.Hips)
            {
                // For Hips, falls back to the "hostintrusion" entry when no ID was found or the ID
                // found is not a Hips behavior.
                if (String.IsNullOrEmpty(behaviorID) ||
                   (!String.IsNullOrEmpty(behaviorID) &&
                    GetBehaviorType(behaviorID) != BehaviorTypeEnum.Hips))
                {
                    behaviorID = GetDefaultBehaviorIDFromDefaultsTxt("hostintrusion");
                }

            }

            // backward-compatibility with HIPS in EPS
            if (behaviorType == (int)BehaviorTypeEnum.EndpointSecurity && String.IsNullOrEmpty(behaviorID))
            {
                // For EndpointSecurity, falls back to the "hipsbehavior" entry, but only accepts
                // it if the Guid really is an EndpointSecurity behavior.
                behaviorID = GetDefaultBehaviorIDFromDefaultsTxt("hipsbehavior");
                if (!String.IsNullOrEmpty(behaviorID) &&
                    GetBehaviorType(behaviorID) != BehaviorTypeEnum.EndpointSecurity)
                {
                    return string.Empty;
                }

            }

            return behaviorID;
		}

		public static string GetDefaultBehaviorIDFromDefaultsTxt(string behaviorPrefix)
		{
		
			string behaviorID = "";
			string defaultsFilePath = Path.Combine(DB.LDLogonPath, "AgentBehaviors\\defaults.txt");
			if (File.Exists(defaultsFilePath))
			{
				try
				{
					using (StreamReader reader = new StreamReader(defaultsFilePath))
					{
						string line;
						while ((line = reader.ReadLine()) != null)
						{
							line.Trim();
							// The first line whose start matches the prefix, ignoring case, wins.
							// The value is whatever follows the last '=' on that line. A value of
							// -1 is returned as an empty string. Read errors are swallowed and
							// also give an empty string.
							if (line.ToLower().StartsWith(behaviorPrefix.ToLower()))
							{
								behaviorID = line.Substring(line.LastIndexOf("=") + 1).Trim();
								// -1 means no default has been set					
								if (behaviorID == "-1")
								{
									behaviorID = "";
								}
								break;
							}
						}
					}
				}
				catch (Exception)
				{
				}
			}
			return behaviorID;
				
		}
		/// <summary>
		/// sets the 'default' behavior for the specified behavior type
		/// </summary>
		/// <param name="behaviorType"></param>
		/// <param name="defID"></param>
		public static bool SetDefaultBehaviorID(int behaviorType, string defID)
		{
			bool worked = false;

			EAgentBehavior behavior = EAgentBehavior.New(behaviorType);
			if (behavior == null)
				return false;

            // first set it on the DB
			DBCache.db.ExecuteNonQueryP("update AgentBehavior Set IsDefault = 1 Where BehaviorType = ? AND Guid = ?", -1, behaviorType, defID);
			DBCache.db.ExecuteNonQueryP("Update AgentBehavior Set IsDefault = 0 Where BehaviorType = ? AND Guid <> ?", -1, behaviorType, defID);

            // Types above TrustedFileList exist only in the database and get no defaults.txt line.
            if (behaviorType > (int)BehaviorTypeEnum.TrustedFileList)
                return true;    // custom behavior type.

			string prefix = behavior.Prefix.ToLower();
           
            // then on the filesystem
			StringBuilder sb = new StringBuilder();
			string defaultsFilePath = Path.Combine(DB.LDLogonPath, "AgentBehaviors\\defaults.txt");
			try
			{
				// be sure the directory is there
				if(false == Directory.Exists(Path.GetDirectoryName(defaultsFilePath)))
					Directory.CreateDirectory(Path.GetDirectoryName(defaultsFilePath));

				if (File.Exists(defaultsFilePath))
				{
					// delete all lines beginning with 'prefix'
					using (StreamReader sr = File.OpenText(defaultsFilePath))
					{
						string line;
						while ((line = sr.ReadLine()) != null)
						{
							// Drops every line starting with the lowercase prefix, then appends
							// one fresh "prefix = guid" line. This keeps exactly one entry for the
							// type.
							if (false == line.ToLower().StartsWith(prefix))
								sb.Append(line.Trim() + "\r\n");
						}
					}
				}
				// recreate the file from scratch
				using (StreamWriter sw = System.IO.File.CreateText(defaultsFilePath))
                {
                    sw.Write(sb);
                    sw.Write(string.Format("{0} = {1}\r\n", prefix, defID));
                }
				worked = true;
			}
			catch (Exception)
			{
			}
			return worked;
		}
		

		public virtual ECustomGroup NewGroup()
		{
			switch ((BehaviorTypeEnum) this.BehaviorType)
			{
				case BehaviorTypeEnum.Agent:
					return new EScanAndRepairSettingsGroup();
				case BehaviorTypeEnum.Compliance:
					return new EComplianceSettingsGroup();
				case BehaviorTypeEnum.CV:
					return new ECustomVariablesGroup();
				case BehaviorTypeEnum.AV:
					return new ECyviViaAntivirusGroup();
				case BehaviorTypeEnum.EndpointSecurity:
					return new EEndpointSecurityGroup();
				case BehaviorTypeEnum.Hips:
					return new EHIPSGroup();
				case BehaviorTypeEnum.WindowsFirewall:
					return new EWindowsFirewallGroup();
				case BehaviorTypeEnum.CyviViaFirewall:
					return new ECyviViaFirewallGroup();
				case BehaviorTypeEnum.DeviceControl:
					return new EDeviceControlGroup();
				case BehaviorTypeEnum.DeliveryMethod_PushAndPull:
					return new EPushPullDeliveryMethodGroup();
				case BehaviorTypeEnum.DeliveryMethod_Push:
					return new EPushDeliveryMethodGroup();
				case BehaviorTypeEnum.DeliveryMethod_Pull:
					return new EPullDeliveryMethodGroup();
				case BehaviorTypeEnum.DeliveryMethod_Multicast:
					return new EMulticastDeliveryMethodGroup();
				case BehaviorTypeEnum.Replication:
					return new EReplicationGroup();
				case BehaviorTypeEnum.TrustedFileList:
					return new ETrustedFileListGroup();
				default:
					// Reached for any type not listed above, so a new behavior type must add its
					// group here or override this method.
					throw new System.Exception(string.Format("You forgot to implement NewGroup() in derived class {0}", this.GetType().Name));
			}
		}

		/// <summary>
		/// Ensure that a default behavior of each type is present on the database. Normal workflow is that
		/// the user chooses to create a default behavior type, which adds it to the Default group which
		/// assigns a 'default' GUID in the file system.  This routine will check the system for any privileged
		/// types which have missing default entries, but does NOT assign them in the file system.
		/// </summary>
		/// <returns></returns>
		public static bool EnsureDefaultBehaviorsExist()
		{
			try
			{
				PatchHelper.EnsureDefaultAgentBehaviorsExist();
			}
			catch (Exception ex)
			{
				RollingLog.Log("Error trying ensure default agent behaviors exist, message: {0}", ex.Message);
				return false;
			}
			return true;
		}

		public static Dictionary<string, string> GetBehaviorXMLForGuids(List<string> behaviorGuids)
		{
			if (behaviorGuids == null || behaviorGuids.Count <= 0)
			{
				return new Dictionary<string, string>();
			}

			// Each Guid is quoted with single quotes doubled, and null becomes an empty string,
			// before being inlined into the IN list. For example, a,b gives 'a','b'.
			string formattedGuids = String.Join(",", behaviorGuids.Select(x => String.Format("'{0}'", (x ?? string.Empty).Replace("'", "''")))).Trim(',');
			DataTable behaviorXMLData = null;

			try {
				behaviorXMLData = DBCache.db.ExecuteDataTable(String.Format("select Guid, BehaviorXML from AgentBehavior where Guid in ({0})", formattedGuids));
			}
			catch(Exception e)
			{
				RollingLog.Log("Error trying to load behavior xml for guids: {0}, {1}", formattedGuids, e.ToString());
				behaviorXMLData = null;
			}
			

			if (behaviorXMLData == null || behaviorXMLData.Rows == null || behaviorXMLData.Rows.Count <= 0)
			{
				return new Dictionary<string, string>();
			}

			Dictionary<string, string> output = new Dictionary<string, string>();

			foreach (DataRow row in behaviorXMLData.Rows)
			{
				var data = row.ItemArray;
                // Dictionary.Add throws if the same Guid is returned twice.
                output.Add((string)data[0], (string)data[1]);
			}

            return output;
		}

        public bool UpgradeAllowed
        {
            get
            {
                // Computed once and cached. The first read also removes the __Importing__ marker
                // pair, so later reads rely on the cached value.
                if (_upgradeAllowed == -1)
                {
                    _upgradeAllowed = 0;
                    if (GetValue("__Importing__") != null)
                    {
                        this.RemovePair("__Importing__");
                        _upgradeAllowed = 1;
                    }
                    else if (this.ID > 0)   // odd DBObject
                    {
                        _upgradeAllowed = 1;
                    }
                }
                return (_upgradeAllowed == 1);
            }
        }

        public virtual void UpgradeValue(string pairName)
        {
        }

		/// <summary>The behavior types by the names the console's groups use (BehaviorType numbers).</summary>
		public enum BehaviorTypes
		{
			CYVIVIA_ANTIVIRUS = 1,
			SCANREPAIR = 2,
			COMPLIANCE_SETTINGS = 3,
			HIPS = 4,
			WINDOWS_FIREWALL = 5,
			ENDPOINT_SECURITY = 7,
			DEVICE_CONTROL_SETTINGS = 8,
			MULTICAST_DELIVERY_METHOD_OPTIONS = 9,
			PUSH_PULL_DELIVERY_METHOD_OPTIONS = 10,
			PUSH_DELIVERY_METHOD_OPTIONS = 11,
			PULL_DELIVERY_METHOD_OPTIONS = 12,
			LDMS_FIREWALL_ADAPTER = 13,
			REPLICATION = 14,
			TRUSTED_FILE_LIST = 15,
			CUSTOM_VARIABLES = 46,
			// Other names the callers use for these types (PatchBiz).
			Firewall = WINDOWS_FIREWALL, CyviViaFirewall = LDMS_FIREWALL_ADAPTER,
		}
	}
}

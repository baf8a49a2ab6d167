using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using CyviVia.ManagementSuite.Database;
using Microsoft.Win32;
using System.IO;
using System.Text;
using System.Web.UI;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Data;

namespace CyviVia.ManagementSuite.PatchBiz.XML
{
	#region PatchContentChanges
	public class VulnerabilityContentChanges
	{
		public int PatchCount
		{
			get{return patchCount;}
			set{patchCount = value;}
		}
		int patchCount = 0;
		public List<PatchContentChanges> Patches
		{
			get{return patches;}
			set{patches = value;}
		}
		List<PatchContentChanges> patches;
	}

	public class PatchContentChanges
	{
		public string UniqueFileName
		{
			get{ return uniqueFileName;	}
			set{ uniqueFileName = value;}
		}
		string uniqueFileName;

		public List<PatchFile> PatchFiles
		{
			get{ return patchFiles;	}
			set{ patchFiles = value;}
		}
		List<PatchFile> patchFiles;

		public List<string> PatchProducts
		{
			get{ return patchProducts;	}
			set{ patchProducts = value;}
		}
		List<string> patchProducts;

		public List<string> PatchPlatforms
		{
			get{ return patchPlatforms;	}
			set{ patchPlatforms = value;}
		}
		List<string> patchPlatforms;

		public string DetectScript
		{
			get{ return detectScript;	}
			set{ detectScript = value;}
		}
		string detectScript;

		public List<PatchRegKey> PatchRegKeys
		{
			get{ return patchRegKeys;	}
			set{ patchRegKeys = value;}
		}
		List<PatchRegKey> patchRegKeys;

		public List<CustomVar> CustomVariables
		{
			get{ return customVariables;	}
			set{ customVariables = value;}
		}
		List<CustomVar> customVariables;

		public string QueryFilter
		{
			get{return queryFilter;}
			set{queryFilter = value;}
		}
		string queryFilter;
	}

	public class PatchFile
	{
		public string Path
		{
			get{ return path;	}
			set{ path = value;}
		}
		string path;

		public DateTime FileDate
		{
			get{ return fileDate;	}
			set{ fileDate = value;}
		}
		DateTime fileDate;

		public int FileSize
		{
			get{ return fileSize;	}
			set{ fileSize = value;}
		}
		int fileSize;

		public string Version
		{
			get{ return version;	}
			set{ version = value;}
		}
		string version;

		public string CommandID
		{
			get{ return commandID;	}
			set{ commandID = value;}
		}
		string commandID;
	}

	public class CustomVar
	{
		public string Name
		{
			get{ return name;	}
			set{ name = value;}
		}
		string name;

		public string Type
		{
			get{ return type;	}
			set{ type = value;}
		}
		string type;

		public List<string> PossibleValues
		{
			get{ return possibleValues;	}
			set{ possibleValues = value;}
		}
		List<string> possibleValues;

	}

	public class PatchRegKey
	{
		public string Key
		{
			get{ return key;	}
			set{ key = value;}
		}
		string key;

		public string Name
		{
			get{ return name;	}
			set{ name = value;}
		}
		string name;

		public string Value
		{
			get{ return val_;	}
			set{ val_ = value;}
		}
		string val_;

		public string CommandID
		{
			get{ return commandID;	}
			set{ commandID = value;}
		}
		string commandID;
	}

	/// <summary>
	/// Orders PatchXML objects by Name; anything else passed in throws an InvalidCastException from
	/// the cast.
	/// </summary>
	internal class PatchComparer : IComparer
	{
		public int Compare(object x, object y)
		{
			return ((PatchXML)x).Name.CompareTo( ((PatchXML)y).Name);
		}
	}
	#endregion

	#region EVulnerability
	/// <summary>
	/// Exportable wrapper over VulnerabilityXML; most columns read and write the wrapped
	/// Vulnerability, so replacing v swaps all of them at once.
	/// </summary>
	public class EVulnerability : Exportable
	{
		public List<EVulnerability> Prerequisites;

		internal class ScopeEntry
		{
			internal string Name;
			internal int ID;
			internal bool Scan;
			internal bool Autofix;
		}

		private List<String> _autofixScopes;
		private bool _loadedScopes = false;
		private List<String> _scanScopes;

		private List<String> _tags;
		private bool _loadedTags = false;

		/// <summary>
		/// Setting a non-null wrapper also copies its ID, keeping the exportable and the database
		/// row in step.
		/// </summary>
		[XmlIgnore]
		public VulnerabilityXML v
		{
			get
			{ 
				return _v;
			}

			set
			{
				_v = value;
				if (_v != null)
				{
					ID = _v.ID;
				}
			}
		}
		/// <summary>
		/// Starts with an empty vulnerability so property setters work during deserialization
		/// before v is assigned.
		/// </summary>
		private VulnerabilityXML _v = new VulnerabilityXML(new Vulnerability());

		public EVulnerability()
		{}

		[EColumn]
		public override SyncEnabledEnum SyncEnabled
		{
			get{ return v.SyncEnabled;}
			set{ v.SyncEnabled = value;}
		}

		[EColumn]
		public string CVE_ID
		{
			get{return v._v.CVE_ID;}
			set{v._v.CVE_ID = value;}
		}

		[EColumn]
		public string CVSS
		{
			get{return v._v.CVSS;}
			set{v._v.CVSS = value;}
		}

		public List<IAVA> IAVAs
		{
			get{return v._v.IAVAs;}
			set{v._v.IAVAs = value;}
		}


		[EColumn]
		public DateTime PublishDate
		{
			get { return v._v.PublishDate; }
			set { v._v.PublishDate = value; }
		}

		[EColumn("Vul_ID")]
		public override string Name
		{
			get{ return v.Vul_ID;}
			set{ v.Vul_ID = value;}
		}

		[EColumn]
		public string Title
		{
			get{ return v._v.Title; }
			set{ v._v.Title = value; }
		}
	
		/// <summary>
		/// Reads the raw description but writes through DescriptionForSerializing, so the value
		/// read back may differ from the one set.
		/// </summary>
		[EColumn]
		public string Description
		{
			get{ return v._v.Description; }
			set{ v.DescriptionForSerializing = value; }
		}
	
		[EColumn]
		public string Summary
		{
			get{ return v._v.Summary; }
			set{ v.SummaryForSerializing = value; }
		}

		[EColumn]
		public string Lang
		{
			get{ return v._v.Lang; }
			set{ v._v.Lang = value; }
		}

		[EColumn]
		public string MoreInfoURL
		{
			get{ return v._v.MoreInfoURL; }
			set{ v._v.MoreInfoURL = value; }
		}

		[EColumn]
		public string FAQURL
		{
			get{ return v._v.FAQURL; }
			set{ v._v.FAQURL = value; }
		}

		[EColumn]
		public int MaxAutoFixTries
		{
			get{ return v._v.MaxAutoFixTries; }
			set{ v._v.MaxAutoFixTries = value; }
		}
	
		[EColumn]
		public int Severity
		{
			get{ return v._v.SeverityCode; }
			set{ v._v.SeverityCode = value; }
		}

		[EColumn]
		public int? OrigSeverity
		{
			get{ return v._v.OrigSeverityCode; }
			set{ v._v.OrigSeverityCode = value; }
		}

		[XmlIgnore]
		public bool OverrideSeverity
		{
			get { return v._v.OverrideSeverityCode;	}
			set	{v._v.OverrideSeverityCode = value;	}
		}

		[EColumn]
		public string Vendor
		{
			get{ return v._v.Vendor; }
			set{ v._v.Vendor = value; }
		}

		[EColumn]
		public Vulnerability.Statuses Status
		{
			get{ return v._v.Status; }
			set{ v._v.Status = value; }
		}

      [EColumn]
      public VulnerabilityType Type
      {
         get { return v._v.Type; }
         set { v._v.Type = value; }
      }

      [EColumn]
      public bool AutoFix
      {
         get { return v._v.AutoFix; }
         set { v._v.AutoFix = value; }
      }

		/// <summary>
		/// Setting either scope list marks both as loaded, so the other list is not fetched from
		/// the database and may stay null.
		/// </summary>
		public List<String> AutofixScopes
		{
			get 
			{
				LoadScopes();
				return _autofixScopes;
			}

			set
			{
				_autofixScopes = value;
				_loadedScopes = true;
			}
		}

		public List<String> ScanScopes
		{
			get
			{
				LoadScopes();
				return _scanScopes;
			}

			set
			{
				_scanScopes = value;
				_loadedScopes = true;
			}
		}

		public List<String> Tags
		{
			get
			{
				LoadTags();
				return _tags;
			}

			set
			{
				_tags = value;
				_loadedTags = true;
			}
		}

		[EColumn]
		public Vulnerability.FixableStatus Fixable
		{
			get{ return v._v.Fixable; }
			set{ v._v.Fixable = value; }
		}

      [EColumn]
      public Vulnerability.CanRunSilentEnum CanRunSilent
      {
         get { return v._v.CanRunSilent; }
         set { v._v.CanRunSilent = value; }
      }

		[EColumn]
		public bool Compliance
		{
			get{ return v._v.Compliance; }
			set{ v._v.Compliance = value; }
		}

		[EColumn]
		public string Category
		{
			get{ return v._v.Category; }
			set{ v._v.Category = value; }
		}

		[EColumn]
		public Vulnerability.SupercededState SupercededState
		{
			get { return v._v._supercededState; }
			set { v._v._supercededState = value; }
		}

		[XmlIgnore]
		[EColumn("LastSerialized")]
		public override DateTime LastSavedDate
		{
			get{ return v._v.LastSerialized; }
			set{ v._v.LastSerialized = value; }
		}

		[EColumn]
		public bool Alert
		{
			get{ return v._v.Alert; }
			set{ v._v.Alert = value; }
		}
	
		[EColumn]
		public bool HasCustomVars
		{
			get{ return v._v.HasCustomVars; }
			set{ v._v.HasCustomVars = value; }
		}
	
		[XmlArray("Patches"),
		XmlArrayItem("Patch", typeof(PatchXML))]
		public ArrayList AssociatedPatches
		{
			get{ return v.AssociatedEnabledPatches; }
			set{ v.AssociatedEnabledPatches = value; }
		}
	
		[XmlArray("AssociatedProducts"),
		XmlArrayItem("prod", typeof(PatchProductXML))]
		public ArrayList AssociatedProducts
		{
			get{ return v.AssociatedProductsForSerializing; }
			set{ v.AssociatedProductsForSerializing = value; }
		}
	
		/// <summary>
		/// groups this vulnerability is added to (readonly)
		/// </summary>
		[XmlArray("ReadonlyGroups"),
		XmlArrayItem("Group", typeof(string))]
		public virtual ArrayList ReadonlyGroups
		{
			get{ return v.Groups; }
			set{ v.Groups = value; }
		}

		[EColumn]
		[XmlIgnore]
		public override string Notes
		{
			get { return v._v.Notes; }
			set { v._v.Notes = value; }
		}

		#region Scope and Tags Load/Save Methods
		/// <summary>
		/// Loaded at most once per instance; the flag is set first, so a lookup returning null
		/// leaves an empty list rather than trying again.
		/// </summary>
		private void LoadTags()
		{
			if (_loadedTags) return;
			_loadedTags = true;

			_tags = new List<string>();

			var tags = VulTag.GetLinked(this.ID);
			if (tags == null) return;

			foreach (var tag in tags)
			{
				_tags.Add(tag.Name);
			}
		}

		/// <summary>
		/// Splits the per-scope rows into scan and autofix name lists, once per instance.
		/// </summary>
		private void LoadScopes()
		{
			if (_loadedScopes) return;
			_loadedScopes = true;

			_scanScopes = new List<string>();
			_autofixScopes = new List<string>();

			var theScopes = GetScopesList();
			foreach (var scope in theScopes)
			{
				if (scope.Scan)
				{
					_scanScopes.Add(scope.Name);
				}

				if (scope.Autofix)
				{
					_autofixScopes.Add(scope.Name);
				}
			}
		}

		/// <summary>
		/// Left join keeps every scope with ScopeType above 1 even when this vulnerability has no
		/// scoped row, and its Autofix and Scan then come from null columns.
		/// </summary>
		private List<ScopeEntry> GetScopesList()
		{
			var list = new List<ScopeEntry>();

			var sql = @"Select s.Name, s.Scope_Idn, vcs.Autofix, vcs.Scan from scope s (nolock)
left outer join VulCountsScoped vcs (nolock) on s.Scope_Idn = vcs.Scope_Idn and vcs.Vulnerability_Idn = @1 
where s.ScopeType > 1
ORDER BY s.Name";

			// Oracle does not accept the nolock hint, so it is removed.
			if (DBCache.db.IsOracle)
				sql = sql.Replace("(nolock)", "");

			var dt = DBCache.db.ExecuteDataTableP(sql, false, this.ID);
			foreach (DataRow dr in dt.Rows)
			{
				var entry = new ScopeEntry
				{
					ID = dr.GetInt("Scope_Idn"),
					Name = dr.GetString("Name"),
					Autofix = dr.GetBool("Autofix"),
					Scan = dr.GetBool("Scan")
				};
				list.Add(entry);
			}

			return list;
		}
		#endregion Scope and Tags Load/Save Methods

		/// <summary>
		/// Prerequisites are only gathered for file export; when saving to the database they are
		/// already set.
		/// </summary>
		public override void BeforeExport()
		{
			if (!ExportableSaveState.SavingToDB)
				LoadPrerequisites();

			base.BeforeExport ();

         // Dedupe the list of products (in case one vulnerability cross-references another with duplicates)
         if ( AssociatedProducts != null && AssociatedProducts.Count > 0 )
         {
            if ( productsAlreadySerialized == null )
            {
               productsAlreadySerialized = new Dictionary<string, bool>();
            }
            ArrayList newProds = new ArrayList();
            foreach ( PatchProductXML p in AssociatedProducts )
            {
               bool alreadySerialized = false;
               if ( !productsAlreadySerialized.TryGetValue( p.Prod_ID, out alreadySerialized ) )
               {
                  productsAlreadySerialized[p.Prod_ID] = true;
                  newProds.Add( p );
               }
            }
            AssociatedProducts = newProds;
         }

         // Need to ensure works with directory specification ie. DETECT_DIRECTORYSEPChild_Vuls.ldvm
         if ( AssociatedPatches != null )
            foreach ( PatchXML p in AssociatedPatches )
            {
               if ( p.AdditionalFiles != null )
                  foreach ( AdditionalFile f in p.AdditionalFiles )
                     f.Filename = GlobalBiz.InsertCoreNameMacroIntoPath( f.Filename );
            }
		}

		/// <summary>
		/// Cleared first so a vulnerability with no DependsOn exports no prerequisites left from an
		/// earlier call.
		/// </summary>
		internal void LoadPrerequisites()
		{
		   Prerequisites = null;
         if (v.DependsOn != null)
         {
            Prerequisites = new List<EVulnerability>();
            ArrayList vuls = new ArrayList();
            vuls.Add(_v._v);
            ArrayList prereqs = Vulnerability.GetPrerequisiteVulnerabilities(vuls);
            foreach (Vulnerability prereq in prereqs)
            {
               Prerequisites.Add(new EVulnerability(prereq));
            }
         }
		}

     /// <summary>
     /// Resets the per-thread product set so the next export starts empty.
     /// </summary>
     public override void AfterExport()
      {
         base.AfterExport();
         productsAlreadySerialized = null;
      }

		private static VulnerabilityXML.PromptCallback callback = new VulnerabilityXML.PromptCallback(PromptToOverwriteCallback);

      [ThreadStatic]
      static Dictionary<string,bool> productsAlreadySerialized;
		
      public EVulnerability(VulnerabilityXML vxml) : this()
		{
			v = vxml;
		}

		public EVulnerability(Vulnerability vulnerability) : this()
		{
			v = new VulnerabilityXML(vulnerability);
		}

		/// <summary>
		/// Use this delegate to handle prompting for overwriting.
		/// </summary>
		private static VulnerabilityXML.PromptCallbackResult PromptToOverwriteCallback(string name)
		{
			return VulnerabilityXML.PromptCallbackResult.Yes;
		}

		public override void OnDeleteFromDB()
		{
			v._v.RemoveFromDB();
		}

		/// <summary>
		/// Saved content always has no owner and owner ID 1.
		/// </summary>
		protected override void OnSaveToDB(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
		{
			this.Owner = null;
			this.OwnerID = 1;

			// Reusing the existing row's ID makes the save update that row instead of inserting a
			// new one.
			if (this._previousExportable != null)
				v.ID = _previousExportable.ID;

			// Only save vulnerability content when needed. Otherwise we could stomp on subsequent core publishes
			if ((this.SaveType != SaveTypeEnum.CreateOrUpdate) || (_previousExportable == null) || v.CompareQuick(((EVulnerability)_previousExportable).v) != 0)
			{
				v._v.SourceCore = SourceCore;

				// A basic save stores only the base columns and returns before prerequisites,
				// groups, scopes and tags.
				if (whatToSave == DBLoadSaveLevel.Basic)
				{
					base.OnSaveToDB(failIfCoresDontMatch, whatToSave);
					v.ID = this.ID;
					return;
				}

				// save the prerequisites....
				if (Prerequisites != null)
				{
					v.DependsOn = new ArrayList();
					foreach (EVulnerability prereq in Prerequisites)
					{
						prereq.SaveToDB(failIfCoresDontMatch, whatToSave);
						v.DependsOn.Add(prereq.v.Vul_ID);
					}
				}

				bool Ok = v.SaveToDB(_previousExportable == null ? -1 : _previousExportable.ID, true, callback);
				// On failure the dependency links, groups, scopes, tags and ID are left as they
				// were.
				if (!Ok)
				{
					RollingLog.Log("Failed to save vulnerability {0}", v.Vul_ID);
					return;
				}
				// Old links are removed even when Prerequisites is null, so that vulnerability is
				// left with no dependencies.
				v._v.RemoveDependsOnInformation(DBCache.db);
				if (Prerequisites != null)
				{
					v._v.AddDependsOnInformation(DBCache.db, v.DependsOn);
				}
			}

			this.ID = v.ID;

			// Always save group membership if needed
			this.SaveGroupMembership(false);

         // Save scope settings
			if (whatToSave >= DBLoadSaveLevel.Normal)
			{
				SaveScopeSettings();
				SaveTags();
			}

			this.ID = v.ID;
		}

		/// <summary>
		/// Tags that were never loaded or set are left as stored; an empty set list removes all
		/// links.
		/// </summary>
		private void SaveTags()
		{
			if (!_loadedTags || _tags == null)
				return;

			VulTag.Link(this.ID, this._tags, true);
		}

		/// <summary>
		/// Writes only the scopes whose setting changed; if neither list was loaded nothing is
		/// touched, and a null list turns that setting off in every scope.
		/// </summary>
		private void SaveScopeSettings()
		{
			if (!_loadedScopes)
				return;

			var allScopes = GetScopesList();
			foreach (var scope in allScopes)
			{
				bool? newValue;

				// Check for changes for Autofix
				newValue = null;
				if (_autofixScopes != null && _autofixScopes.Contains(scope.Name))
				{
					if (!scope.Autofix)
						newValue = true;
				}
				else if (scope.Autofix)
				{
					newValue = false;
				}

				if (newValue != null && !VulCountsScoped.SetAutofix(this.Guid, this.ID, scope.Name, (bool)newValue))
					ProgressEvent.TriggerEvent(ProgressEventTypes.Info, string.Format("@@Failed to update scoped-autofix for vulnerability '{0}' scope '{1}'.  Does the scope exist?", this.Guid, scope.Name));

				// Check for changes for scan
				newValue = null;
				if (_scanScopes != null && _scanScopes.Contains(scope.Name))
				{
					if (!scope.Scan)
						newValue = true;
				}
				else if (scope.Scan)
				{
					newValue = false;
				}

				if (newValue != null && !VulCountsScoped.SetScan(this.Guid, this.ID, scope.Name, (bool)newValue))
					ProgressEvent.TriggerEvent(ProgressEventTypes.Info, string.Format("@@Failed to update scoped-scan for vulnerability '{0}' scope '{1}'.  Does the scope exist?", this.Guid, scope.Name));
			}
		}

		#region Exportable Member Implementations
		/// <summary>
		/// Built as Lang, underscore, Vul_ID; the setter splits at the first underscore, so Lang
		/// may not contain one and a value with no underscore or starting with one is ignored.
		/// </summary>
		[XmlIgnore]
		[EColumn]
		public override string Guid
		{
			get 
			{
				if (_v == null)
					return "fake";

				return _v.Lang + "_" + _v.Vul_ID; 
			}

			set
			{
				if (_v != null)
				{
					// An empty Guid clears only Vul_ID and leaves Lang as it was.
					if (string.IsNullOrEmpty(value))
					{
						_v.Vul_ID = null;
						return;
					}

					int index = value.IndexOf("_");
					if (index > 0)
					{
						_v.Lang = value.Substring(0, index);
						_v.Vul_ID = value.Substring(index + 1);
					}
				}
			}
		}

      [XmlAttribute]
      [EColumn]
      public override int Revision
      {
         get { return v.ExportableRevision; }
         set { v.ExportableRevision = value; }
      }

      [EColumn]
      public int CyviViaRevision
      {
         get { return _v.CyviviaRevision; }
         set { _v.CyviviaRevision = value; }
      }

      [EColumn]
      public bool CacheRetainPatch
      {
        get { return _v.CacheRetainPatch; }
        set { _v.CacheRetainPatch = value; }
      }

		public override string TableName
		{
			get {return "Vulnerability";}
		}

      public override GroupMemberType GroupMemberType
      {
         get { return GroupMemberType.Vulnerability; }
      }
      #endregion

      public override void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
      {
         base.OnLoadFromDB(rh, whatToLoad);
         // Builds a new wrapper from the row, which through the v setter also resets ID from the
         // loaded vulnerability.
         v = new VulnerabilityXML(new Vulnerability(rh.Row));
      }

		public override void AfterImport()
		{
			// We already have the scope info, we don't have clean ways to inflate the current settings at the exportable level
			this._loadedScopes = true;
			this._loadedTags = true;

		   base.AfterImport ();

         if (this.AssociatedPatches != null)
         {
            // Patches take the language and vendor of their vulnerability and get the core name
            // macro put back into their file paths.
            foreach (PatchXML patch in this.AssociatedPatches)
            {
               patch._patch.Lang = Lang;
               patch._patch.Vendor = Vendor;
               if (patch.AdditionalFiles != null)
                  foreach (AdditionalFile f in patch.AdditionalFiles)
                     f.Filename = GlobalBiz.ReplaceCoreNameMacro(f.Filename);
            }
         }
      }
	}
	#endregion
}

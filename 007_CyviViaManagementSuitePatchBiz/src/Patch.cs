/*
 * Models one patch rule attached to a vulnerability: its database row, the per-rule settings
 * stored as an XML blob in the Commands column, the local copy of its downloadable file, and the
 * status reports that clients send back for it. Scalar fields come from Fill, which every
 * constructor and query helper here goes through. The blob-backed properties first call
 * GetBlobData, which reads and deserializes the blob once per object. GetBlobDataAsBytes turns
 * those fields back into the blob for SaveNew and SaveBlobData. File state flows from
 * BuildFullPath through the hash checks in FileUpToDate to the InPatchDir flag kept by
 * SetInPatchDir. The static half records client action history into install status, reboot and
 * telemetry records and builds the SQL for patch lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Diagnostics.CodeAnalysis;

using CyviVia.ManagementSuite.PatchBiz.XML;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.SoftwareDistribution.Business;
using CyviVia.ManagementSuite.SoftwareDistribution.Apm;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.KeyValue;
using Quamenia.ManagementSuite.Telemetry;

namespace CyviVia.ManagementSuite.PatchBiz
{
	/// <summary>
	/// Sorting uses Name, compared case-insensitively, and falls back to UniqueFilename when Name
	/// is empty. Equal names compare as 0, so list order among same-named rules is left to the sort
	/// routine.
	/// </summary>
	public class Patch : IComparable
	{
		/// <summary>
		/// -1 marks a rule that has no database row yet. Most database writes here run only when ID
		/// is greater than 0, so an unsaved rule can be edited in memory without touching the Patch
		/// table.
		/// </summary>
		public int ID = -1;
		/// <summary>
		/// Kept equal to Name by the Name setter; no other code here writes it.
		/// </summary>
		public string Text;

		/// <summary>
		/// The getter loads the blob before it returns the field. Reading this property on a saved
		/// rule therefore replaces anything assigned earlier through the setter, unless the blob
		/// had already been loaded.
		/// </summary>
		public PatchUninstallXML UninstallInfo
		{
			get
			{
				GetBlobData();
				return _uninstallInfo;
			}
			set { _uninstallInfo = value; }
		}

		/// <summary>
		/// Starts as an empty object. GetBlobDataFromRow puts an empty one back when the stored
		/// blob has none, so the dereferences in SaveNew, PopulateDataTable and Clone find an
		/// object unless a caller assigns null.
		/// </summary>
		private PatchUninstallXML _uninstallInfo = new PatchUninstallXML();

		/// <summary>
		/// Set to true before any load attempt, by GetBlobData, GetBlobDataFromRow and Clone.
		/// Because of that, a missing row or a failed deserialize is never retried for the same
		/// object.
		/// </summary>
		bool _gotBlobData;

		ArrayList _associatedFileXMLs;
		/// <summary>
		/// After the blob load this getter never returns null: a rule with no stored file list gets
		/// a new empty list, which becomes the list the blob saves next.
		/// </summary>
		public ArrayList AssociatedFileXMLs
		{
			get
			{
				GetBlobData();
				if (_associatedFileXMLs == null)
				{
					_associatedFileXMLs = new ArrayList();
				}
				return _associatedFileXMLs;
			}
			set
			{
				_associatedFileXMLs = value;
			}
		}
		ArrayList _associatedRegistryKeyXMLs;
		public ArrayList AssociatedRegistryKeyXMLs
		{
			get
			{
				GetBlobData();
				if (_associatedRegistryKeyXMLs == null)
				{
					_associatedRegistryKeyXMLs = new ArrayList();
				}
				return _associatedRegistryKeyXMLs;
			}
			set
			{
				_associatedRegistryKeyXMLs = value;
			}
		}

		ArrayList _associatedProductIDs;
		/// <summary>
		/// Filled on first read from GetAssociatedProducts and kept after that, so later changes to
		/// PatchToPatchProduct are not seen until the setter assigns null. An unsaved rule or a
		/// failed query gives an empty list, not null.
		/// </summary>
		public ArrayList AssociatedProductIDs
		{
			get
			{
				if (_associatedProductIDs == null)
				{
					ArrayList productList = GetAssociatedProducts();
					_associatedProductIDs = new ArrayList();
					if (productList != null)
					{
						foreach (PatchProduct product in productList)
						{
							_associatedProductIDs.Add(product.Prod_ID);
						}
					}
				}
				return _associatedProductIDs;
			}
			set
			{
				_associatedProductIDs = value;
			}
		}

		ArrayList _associatedPlatformPrefixes;
		/// <summary>
		/// Works like AssociatedProductIDs but collects each associated Platform's FilePrefix from
		/// GetAssociatedPlatforms. It is cached the same way and is empty rather than null when
		/// nothing can be read.
		/// </summary>
		public ArrayList AssociatedPlatformPrefixes
		{
			get
			{
				if (_associatedPlatformPrefixes == null)
				{
					ArrayList associatedPlatforms = GetAssociatedPlatforms();
					_associatedPlatformPrefixes = new ArrayList();
					if (associatedPlatforms != null)
					{
						foreach (Platform platform in associatedPlatforms)
						{
							_associatedPlatformPrefixes.Add(platform.FilePrefix);
						}
					}
				}
				return _associatedPlatformPrefixes;
			}
			set
			{
				_associatedPlatformPrefixes = value;
			}
		}

		protected string _comments;
		/// <summary>
		/// Read lazily with its own query, separately from the blob. _comments is set to "" before
		/// the query, so an unsaved rule, a missing row or a failed query all end up cached as ""
		/// and are not read again.
		/// </summary>
		public virtual string Comments
		{
			get
			{
				if (_comments == null)
				{
					_comments = "";
					if (this.ID > 0)
					{
						try
						{
							var db = DBCache.db;
							DataRow row = db.ExecuteRow("SELECT Comments from Patch where Patch_Idn = " + this.ID);
							if (row != null)
							{
								_comments = row["Comments"].ToString();
							}
						}
						catch
						{
							return "";
						}
					}
				}
				return _comments;
			}
			set
			{
				_comments = value;
			}
		}
		private string _name;
		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				// Assigning Name also assigns Text, so both always hold the same string after this
				// setter.
				this.Text = _name = value;
			}
		}
		private string _uniqueFilename;
		/// <summary>
		/// A non-empty value sets CanRepair to true. Nothing here sets it back to false, so
		/// changing the name later never clears CanRepair.
		/// </summary>
		public string UniqueFilename
		{
			get { return _uniqueFilename; }
			set
			{
				_uniqueFilename = value;
				if (_uniqueFilename != null && _uniqueFilename.Length > 0)
				{
					CanRepair = true;
				}
			}
		}

		/// <summary>
		/// A leading * strips off, so "*X" gives "X". Null gives "", and any other name is returned
		/// as it is.
		/// </summary>
		public string UniqueFilenameBlankForNoDownload
		{
			get
			{
				if (_uniqueFilename == null)
					return "";

				//	If the unique filename begins with *, it means
				//	the rule doesn't have a downloadable patch.
				if (_uniqueFilename.StartsWith("*"))
					return _uniqueFilename.Substring(1);

				return _uniqueFilename;
			}
		}

		List<AdditionalFile> _additionalFiles;
		/// <summary>
		/// AdditionalFiles, QueryFilter, Processes, RunAsUser, ReturnCodeTemplate, PreInstall,
		/// DisableWow64Redirect and UACElevation all live in the blob. Each getter loads it first,
		/// so on a saved rule a value assigned before the first read is overwritten by the stored
		/// one. Read any one of them first, then assign.
		/// </summary>
		public List<AdditionalFile> AdditionalFiles
		{
			get
			{
				GetBlobData();
				return _additionalFiles;
			}
			set
			{
				_additionalFiles = value;
			}
		}

		string _queryFilter;
		public string QueryFilter
		{
			get
			{
				GetBlobData();
				return _queryFilter;
			}
			set
			{
				_queryFilter = value;
			}
		}

		List<string> _processes;
		public List<string> Processes
		{
			get
			{
				GetBlobData();
				return _processes;
			}
			set
			{
				_processes = value;
			}
		}

		bool _RunAsUser;
		public bool RunAsUser
		{
			get
			{
				GetBlobData();
				return _RunAsUser;
			}
			set
			{
				_RunAsUser = value;
			}
		}

		string _ReturnCodeTemplate;
		public string ReturnCodeTemplate
		{
			get
			{
				GetBlobData();
				return _ReturnCodeTemplate;
			}
			set
			{
				_ReturnCodeTemplate = value;
			}
		}

		List<string> _PreInstall;
		public List<string> PreInstall
		{
			get
			{
				GetBlobData();
				return _PreInstall;
			}
			set
			{
				_PreInstall = value;
			}
		}

		bool _DisableWow64Redirect;
		public bool DisableWow64Redirect
		{
			get
			{
				GetBlobData();
				return _DisableWow64Redirect;
			}
			set
			{
				_DisableWow64Redirect = value;
			}
		}

		bool _UACElevation;
		public bool UACElevation
		{
			get
			{
				GetBlobData();
				return _UACElevation;
			}
			set
			{
				_UACElevation = value;
			}
		}

		/// <summary>
		/// Name matching ignores case. The first matching pair gets the new value; otherwise a pair
		/// is appended. Reading AdditionalConfig first loads the blob, so a list created here is
		/// not replaced by the stored one afterward.
		/// </summary>
		public void SetAdditionalConfig(string name, string value)
		{
			if (this.AdditionalConfig == null)
			{
				this.AdditionalConfig = new List<NameValuePair>();
			}

			foreach (NameValuePair nvp in this.AdditionalConfig)
			{
				if (string.Compare(nvp.Name, name, true) == 0)
				{
					nvp.Val = value;
					return;
				}
			}

			this.AdditionalConfig.Add(new NameValuePair(name, value));
		}

		public bool GetAdditionalConfigBool(string name)
		{
			return this.GetAdditionalConfigBool(name, false);
		}

		/// <summary>
		/// bool.TryParse accepts "true" or "false" in any case and with surrounding spaces. "yes",
		/// "1" or a missing entry keep defaultValue, so GetAdditionalConfigBool("X", true) returns
		/// true for "1".
		/// </summary>
		public bool GetAdditionalConfigBool(string name, bool defaultValue)
		{
			bool val = defaultValue;
			// The default is kept when the text is null or not "true"/"false".
			bool parsed;
			if (bool.TryParse(GetAdditionalConfig(name), out parsed))
			{
				val = parsed;
			}
			return val;
		}

		/// <summary>
		/// Returns the value of the first case-insensitive match. It returns null both when the
		/// setting is absent and when the list itself is null, so callers cannot tell the two cases
		/// apart.
		/// </summary>
		public string GetAdditionalConfig(string name)
		{
			if (AdditionalConfig == null)
			{
				return null;
			}

			foreach (NameValuePair nvp in AdditionalConfig)
			{
				if (string.Compare(nvp.Name, name, true) == 0)
				{
					return nvp.Val;
				}
			}

			return null;
		}

		/// <summary>
		/// Removes only the first case-insensitive match. Returning right after Remove keeps the
		/// foreach from going on over a list that has just changed.
		/// </summary>
		public void DeleteAdditionalConfig(string name)
		{
			if (AdditionalConfig == null)
			{
				return;
			}

			foreach (NameValuePair nvp in AdditionalConfig)
			{
				if (string.Compare(nvp.Name, name, true) == 0)
				{
					AdditionalConfig.Remove(nvp);
					return;
				}
			}
		}

		private List<NameValuePair> _AdditionalConfig;
		/// <summary>
		/// The name/value list serialized inside the blob. It stays null until SetAdditionalConfig
		/// creates it or a stored blob supplies it.
		/// </summary>
		public List<NameValuePair> AdditionalConfig
		{
			get
			{
				GetBlobData();
				return _AdditionalConfig;
			}
			set
			{
				_AdditionalConfig = value;
			}
		}

		/// <summary>
		/// MD5 text compared with LocalHash. It starts as "", and SaveNew clears values longer than
		/// 32 characters, the length of an MD5 hex digest.
		/// </summary>
		private string _hash = "";
		public string Hash
		{
			get
			{
				return _hash;
			}
			set
			{
				_hash = value;
			}
		}

		public string Sha1 { get; set; }
		public string Sha256 { get; set; }
		
		/// <summary>
		/// File size from the FileSize column. FileUpToDate does not use it; LocalSize reads the
		/// actual size on disk.
		/// </summary>
		internal long _size;
		public long Size
		{
			get
			{
				return _size;
			}
			set
			{
				_size = value;
			}
		}

		public DownloadEnum Download = DownloadEnum.DAuto;
		public RebootEnum Reboot = RebootEnum.RUnknown;
		public string URL;
		public string Vul_ID;
		public string Lang;
		public int Vulnerability_Idn;
		public int DetectedCount;
		public bool CanRepair;
		public DownloadedStateEnum VulDownloadedState;
		public Vulnerability.Statuses VulnerabilityStatus = Vulnerability.Statuses.Unknown;
		public Vulnerability.Statuses SupercedingVulStatus = Vulnerability.Statuses.Unknown;

		/// <summary>
		/// Defaults to Enabled. Fill only ever sets Disabled or Enabled, depending on the Ignore
		/// column.
		/// </summary>
		Patch.States _state = States.Enabled;
		public Patch.States State
		{
			get
			{
				return _state;
			}
			set
			{
				_state = value;
			}
		}
		/// <summary>
		/// Disabled and Enabled match the Ignore flag on a row. All and the negative members only
		/// select which rows GetPatches queries; no loaded rule carries them.
		/// </summary>
		public enum States
		{
			Disabled = 0,
			Enabled = 1,
			All = 2,
			EnabledAndSuperceded = -1,
			EnabledAndReplacementNotFound = -2,
			Superceded = -3,
			Enabled_VulStatusAny = -4,	// Like Enabled but do not factor in the vulnerability state
		}

		/// <summary>
		/// Every state except Disabled, including the query-only ones, is shown with the Enabled
		/// text.
		/// </summary>
		public string StateAsString
		{
			get
			{
				if (this.State == States.Disabled)
				{
					return PatchResources.GetString("Patch.Disabled");
				}
				else
				{
					return PatchResources.GetString("Patch.Enabled");
				}
			}
		}

		//	For backwards compatibility with script files.
		private string OverrideLocalPath;

		/// <summary>
		/// Null means never checked, 1 means the file was found up to date in the patch directory,
		/// and 0 means it was not. IsLocal treats both null and 0 as not local.
		/// </summary>
		public int? InPatchDir;
		public string Vendor;
		public VulnerabilityType Type;
		public string Severity;
		public DateTime PublishDate;
		public Vulnerability.FixableStatus fixable;
		public string AutoFix;
		public string SupercedingVulAutoFix;

		public CanRunSilentEnum CanRunSilent = CanRunSilentEnum.CRSUnknown;
		/// <summary>
		/// The checks run in order. No file or a * name gives NotApplicable. Then a missing URL
		/// gives NotDownloadable. Then the Download mode chooses the text, and any other Download
		/// value gives "".
		/// </summary>
		public string DownloadableAsString
		{
			get
			{
				if (this.UniqueFilename == null ||
					this.UniqueFilename.Length == 0 ||
					this.UniqueFilename.StartsWith("*"))
				{
					return PatchResources.GetString("ColumnValue.NotApplicable");
				}

				// A rule can have a real file name and still no URL. This branch reports that case
				// before the Download mode is looked at.
				if (this.URL == null || this.URL.Length == 0)
				{
					return PatchResources.GetString("ColumnValue.NotDownloadable");
				}
				switch (this.Download)
				{
					case DownloadEnum.DManually:
						return PatchResources.GetString("ColumnValue.ManuallyDownloadable");
					case DownloadEnum.DAuto:
						return PatchResources.GetString("ColumnValue.AutoDownloadable");
				}
				return "";
			}
		}

		/// <summary>
		/// The resource key comes from the enum member's name, so RUnknown looks up
		/// "RequiresReboot.RUnknown". Renaming a RebootEnum member means renaming its resource too.
		/// </summary>
		public string RequiresRebootAsString
		{
			get
			{
				return PatchResources.GetString("RequiresReboot." + this.Reboot);
			}
		}
		/// <summary>
		/// Informational rules never have a file. For other types, a non-empty name that does not
		/// start with * counts as downloadable. This is the gate for every local path and hash
		/// check below.
		/// </summary>
		public bool HasDownloadableFile
		{
			get
			{
				if (this.Type == VulnerabilityType.Informational)
					return false;

				return !string.IsNullOrEmpty(this.UniqueFilename) && !this.UniqueFilename.StartsWith("*");
			}
		}

		/// <summary>
		/// True only for a downloadable file that is also set to DAuto; DManually and any other
		/// mode give false.
		/// </summary>
		public bool HasAutoDownloadableFile
		{
			get
			{
				return HasDownloadableFile && this.Download == DownloadEnum.DAuto;
			}
		}

		/// <summary>
		/// True as soon as one custom variable is not read-only. Reading CustomVariables loads the
		/// blob first.
		/// </summary>
		public bool HasEditableCustomVariables
		{
			get
			{
				if (this.CustomVariables != null && this.CustomVariables.Count > 0)
				{
					foreach (CustomVariableXML customVar in this.CustomVariables)
					{
						if (!customVar.ReadOnly)
						{
							return true;
						}
					}
				}

				return false;
			}
		}

		/// <summary>
		/// OverrideLocalPath is set only while FileUpToDate runs. Otherwise the path follows the
		/// current GroupPatchesByLangVendor setting, so changing that setting moves where every
		/// rule is looked for.
		/// </summary>
		public string LocalPath
		{
			get
			{
				//  For backwards compatibility with script files,
				//  where we move the file to a new location after it
				//  has been downloaded.
				if (this.OverrideLocalPath != null)
				{
					return OverrideLocalPath;
				}

				// With grouping on, Lang "ENU" and Vendor "V" put the file in ENU and then V below
				// PatchDir. With grouping off, it sits directly in PatchDir.
				if (HasDownloadableFile)
				{
					return BuildFullPath(this.Lang, this.Vendor, this.UniqueFilename, PatchSources.Sources.GroupPatchesByLangVendor);
				}
				else
				{
					return "";
				}
			}
		}

		/// <summary>
		/// Builds the same layout on top of WebPatch.PatchesURL instead of the local PatchDir, so
		/// the remote and local trees mirror each other under the same grouping setting.
		/// </summary>
		public string RemotePath
		{
			get
			{
				if (HasDownloadableFile)
				{
					return BuildFullPath(WebPatch.PatchesURL, this.Lang, this.Vendor, this.UniqueFilename, PatchSources.Sources.GroupPatchesByLangVendor);
				}
				else
				{
					return "";
				}
			}
		}

		/// <summary>
		/// Always uses the grouped layout, whatever the current setting.
		/// EnsurePatchIsInCorrectFolder compares it with the ungrouped layout to move files when
		/// the setting changes.
		/// </summary>
		public string LocalPathGroupedByLangVendor
		{
			get
			{
				if (HasDownloadableFile)
				{
					return BuildFullPath(this.Lang, this.Vendor, this.UniqueFilename, true);
				}
				else
				{
					return "";
				}
			}
		}

		/// <summary>
		/// Always uses the flat layout, built with Path.Combine instead of BuildFullPath.
		/// </summary>
		public string LocalPathNotGroupedByLangVendor
		{
			get
			{
				if (HasDownloadableFile)
				{
					return Path.Combine(PatchSources.Sources.PatchDir, this.UniqueFilename);
				}
				else
				{
					return "";
				}
			}
		}

		/// <summary>
		/// Changes every Patch row of the vulnerability that has a URL, not a single rule. An
		/// exception is logged and turns into false.
		/// </summary>
		public static bool UpdateDiscardPeriodHours(int vulnerabilityIdn, int hours)
		{
			string sql = @"update Patch set DiscardPeriodHours=? where Vulnerability_Idn=? and URL is not null";
			try
			{
				var database = DBCache.db;
				database.ExecuteNonQueryP(sql, new object[] { hours, vulnerabilityIdn });
				return true;
			}
			catch (Exception ex)
			{
				RollingLog.Log("UpdatePatchDiscardPeriodHours: exception - {0}", ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Each non-empty part has its trailing dots trimmed and is followed by
		/// StreamHelper.AddSlash. Root R, lang "ENU.", vendor "V." and file "a.exe" become R, then
		/// ENU, then V, then a.exe. An empty lang or vendor is skipped, so no empty folder level
		/// appears.
		/// </summary>
		public static string BuildFullPath(string root, string lang, string vendor, string filename, bool groupPatchesByLangVendor)
		{
			String s = StreamHelper.AddSlash(root);
			if (groupPatchesByLangVendor)
			{
				if (!string.IsNullOrEmpty(lang))
				{
					s += lang.TrimEnd('.');
					s = StreamHelper.AddSlash(s);
				}

				if (!string.IsNullOrEmpty(vendor))
				{
					s += vendor.TrimEnd('.');
					s = StreamHelper.AddSlash(s);
				}
			}
			s += filename;
			return s;
		}

		/// <summary>
		/// Same as the five-argument overload, with PatchSources.Sources.PatchDir as the root.
		/// </summary>
		public static string BuildFullPath(string lang, string vendor, string filename, bool groupPatchesByLangVendor)
		{
			string root = PatchSources.Sources.PatchDir;
			return BuildFullPath(root, lang, vendor, filename, groupPatchesByLangVendor);
		}

		/// <summary>
		/// The override path lasts only for this one check. The result is always written through
		/// SetInPatchDir, so a check against an override path also updates the stored InPatchDir
		/// for the rule.
		/// </summary>
		public bool FileUpToDate(string overridePath = null, bool existenceIsGoodEnoughIfNoHashSpecified = false)
		{
			if (!String.IsNullOrEmpty(overridePath))
				OverrideLocalPath = overridePath;

			bool result = FileUpToDateInternal(existenceIsGoodEnoughIfNoHashSpecified);
			SetInPatchDir(result);

			// Cleared even when no override was given, so LocalPath goes back to the computed
			// location after every call.
			OverrideLocalPath = null;
			return result;
		}

		/// <summary>
		/// Order of checks: no file fails; a SHA-256 mismatch fails; then SHA-1 is compared if
		/// present, otherwise MD5, otherwise existence. With SHA-256 matching but no SHA-1, no MD5
		/// and the existence flag false, the result is false.
		/// </summary>
		private bool FileUpToDateInternal(bool ExistenceIsGoodEnoughIfNoHashSpecified)
		{
			//  If the patch doesn't have a downloadable file,
			//  then it can't be up to date.
			if (!this.HasDownloadableFile)
			{
				return false;
			}

			//	Check the SHA-256 hash first if we have it.
			if (!String.IsNullOrEmpty(this.Sha256) && this.LocalSha256 != this.Sha256)
			{
				// Each of these hash properties reads and hashes the whole local file on every
				// access, so one call can read a large file up to three times.
				return false;
			}

			// When SHA-1 is present and matches, control falls through to the MD5 backfill below.
			// The SHA-256 result has already been applied above.
			if (!string.IsNullOrEmpty(this.Sha1))
			{
				if (this.LocalSha1 != this.Sha1)
					return false;
			}
			else
			{
				//	Use MD5 if SHA-1 is not available.
				if (!string.IsNullOrEmpty(this.Hash))
				{
					// With no SHA-1, an MD5 match alone decides the result.
					return this.LocalHash == this.Hash;
				}

				//  If there is no stored hash, use existence as the determination of correctness.
				//  This should remove false negatives for users with a lot of patches.
				return ExistenceIsGoodEnoughIfNoHashSpecified && File.Exists(this.LocalPath);
			}

			// Reached only after a SHA-1 match. A missing MD5 is taken from the local file and
			// saved, which is only done for a file that has already been verified.
			if (string.IsNullOrEmpty(this.Hash))
			{
				// Assigned to the field directly. The Hash setter would do the same; the database
				// copy is written separately just below.
				_hash = this.LocalHash;
				//  Note that we're calculating the hash here.
				CyviVia.ManagementSuite.Data.ProgressEvent.TriggerEvent(ProgressEventTypes.LogOnly,
					string.Format(PatchResources.GetString("ProgressMessage.CalculatingLocalHash"), UniqueFilename, _hash));

				// Unsaved rules keep the computed hash only in memory until SaveNew writes the
				// Hash column.
				if (ID > 0)
				{
                    var db = DBCache.db;
                    db.ExecuteUpdateP("Patch", "Hash", _hash, this.ID);
				}

			}

			return true;
		}

		/// <summary>
		/// Runs the slow hash check, which also updates InPatchDir in the database, so reading this
		/// property has side effects.
		/// </summary>
		public bool FileOutOfDate
		{
			get
			{
				return HasDownloadableFile && !this.IsLocalSlowCheck;
			}
		}

		/// <summary>
		/// Not cached: each read hashes the file at LocalPath again. Any failure behavior comes
		/// from HashCalculator.
		/// </summary>
		public string LocalHash
		{
			get
			{
				string computedHash = HashCalculator.GetHashForSingleFile(this.LocalPath, HashType.MD5);
				return computedHash;
			}
		}

		public string LocalSha1
		{
			get
			{
				string computedHash = HashCalculator.GetSha1ForSingleFile(this.LocalPath);
				return computedHash;
			}
		}

		public string LocalSha256
		{
			get
			{
				string computedHash = HashCalculator.GetSha256ForSingleFile(this.LocalPath);
				return computedHash;
			}
		}

		/// <summary>
		/// Returns 0 for a missing file and for any exception, such as an empty or malformed path.
		/// A missing file and an empty file therefore look the same.
		/// </summary>
		public long LocalSize
		{
			get
			{
				try
				{
					System.IO.FileInfo info = new System.IO.FileInfo(this.LocalPath);
					if (info.Exists)
						return info.Length;
				}
				catch
				{
				}
				return 0;
			}
		}

		/// <summary>
		/// A rule with no file is always recorded as in the patch directory, so it never shows up
		/// as missing.
		/// </summary>
		internal void SetInPatchDir(bool newInPatchDirValue)
		{
			//	If there is no downloadable file, we have to assume it is
			//	in the patch directory.
			if (!HasDownloadableFile)
				newInPatchDirValue = true;

			//	We are using a 1/0 intead of a boolean
			//	in order to remain consistent with calling the
			//	DBCache.db.ExecuteUpdateP method.
			int inPatchDirInt = newInPatchDirValue ? 1 : 0;
			// Comparing the nullable field with an int treats null as different, so the first
			// check after loading a NULL InPatchDir always writes. Unchanged values cause no
			// database write.
			if (this.InPatchDir != inPatchDirInt)
			{
				if (this.ID > 0)
				{
                    var db = DBCache.db;
                    db.ExecuteNonQueryP("Update Patch set InPatchDir = ? Where Patch_Idn = ?", -1, inPatchDirInt, this.ID);
				}
				this.InPatchDir = inPatchDirInt;
			}
		}


		/// <summary>
		/// Before calling this function, you need to turn on PatchSources.Sources.GroupPatchesByLangVendor if you need it
		/// You can indicate the proper patch directory before calling using PatchSources.Sources.UpdatePatchDirForThisComputer()
		/// </summary>
		public bool IsLocal
		{
			get
			{
				if (PatchSources.Sources == null || !HasDownloadableFile)
				{
					return false;
				}

				// Reads only the stored flag, with no disk access. Both null and 0 give false. It
				// also gives false whenever PatchSources.Sources is null, for example after
				// ClearStaticValues.
				return this.InPatchDir > 0;
			}
		}

		/// <summary>
		/// Similar to IsLocal but this one may take a while because it will checksum local files
		/// and compare them against locally-stored hashes.
		/// </summary>
		public bool IsLocalSlowCheck
		{
			// A rule with no file returns false, but the call still records InPatchDir as 1
			// through SetInPatchDir. Otherwise the result is a hash check in which existence is
			// enough when no hash is stored.
			get
			{
				if (!HasDownloadableFile)
				{
					//	There is no downloadable file, assume it is in the patch directory
					SetInPatchDir(true);
					return false;
				}
				else
				{
					// Passing null means the computed LocalPath is checked; true allows the
					// existence fallback in FileUpToDateInternal.
					return FileUpToDate(null, true);

				}
			}
		}

		/// <summary>
		/// Tries the cheap stored flag first and only hashes the file when that flag says no, so a
		/// Yes answer from IsLocal never touches the disk.
		/// </summary>
		public string IsLocalAsString
		{
			get
			{
				if (!HasDownloadableFile)
				{
					return PatchResources.GetString("ColumnValue.NotApplicable");
				}

				if (this.IsLocal)
				{
					return PatchResources.GetString("ColumnValue.Yes");
				}
				else
				{
					//  It may still be local if we haven't checked recently.
					if (this.IsLocalSlowCheck)
						return PatchResources.GetString("ColumnValue.Yes");
					else
						return PatchResources.GetString("ColumnValue.No");
				}
			}
		}

		/// <summary>
		/// CRSNo and any value outside the enum both show as No.
		/// </summary>
		public string RequiresUserInterventionAsString
		{
			get
			{
				switch (this.CanRunSilent)
				{
					case CanRunSilentEnum.CRSYes:
						return PatchResources.GetString("ColumnValue.Yes");
					case CanRunSilentEnum.CRSUnknown:
						return PatchResources.GetString("ColumnValue.Unknown");
					case CanRunSilentEnum.CRSNo:
					default:
						return PatchResources.GetString("ColumnValue.No");
				}
			}
		}

		/// <summary>
		/// The getter loads the blob first. GetBlobDataFromRow replaces a null ScriptXML with an
		/// empty one, so the SetPatchFamilyData and Clone paths find an object.
		/// </summary>
		private ScriptXML _advanced = new ScriptXML();
		public ScriptXML Advanced
		{
			get
			{
				GetBlobData();
				return _advanced;
			}
			set
			{
				_advanced = value;
			}
		}

		public string TypeAsString
		{
			get
			{
				return PatchResources.GetString("VulnerabilityType." + this.Type.ToString());
			}
		}

		/// <summary>
		/// Fill stores DateTime.MinValue for a missing or NULL PublishDate, and this getter turns
		/// that into "" so no placeholder date is shown.
		/// </summary>
		public string PublishDateNoTime
		{
			get
			{
				if (this.PublishDate.Date != DateTime.MinValue.Date)
				{
					return this.PublishDate.ToShortDateString();
				}
				return "";
			}
		}

		public string FixableAsString
		{
			get
			{
				return Vulnerability.FixableStatusAsString(this.fixable);
			}
		}

		/// <summary>
		/// True only for a * name with CanRepair set. A * name assigned through the UniqueFilename
		/// setter also sets CanRepair, so this stays true unless CanRepair is cleared later.
		/// </summary>
		public bool CanRepairWithoutPatch
		{
			get
			{
				return this.UniqueFilename != null && this.UniqueFilename.StartsWith("*") && this.CanRepair;
			}
		}

		public int? FamilyId { get; set; }
		public string FamilyName { get; set; }

		private Guid? guid;
		public Guid? Guid
		{
			get
			{
				return guid;
			}
			set
			{
				guid = value;
			}
		}

		public int DiscardPeriodHours;
		public int repairModeIndex;

		public Patch()
		{
		}

		/// <summary>
		/// Builds an unsaved rule, with ID still -1. CalculateUniqueFilename derives the file name
		/// from url and name, and its setter then sets CanRepair.
		/// </summary>
		public Patch(string name, string url, int vulnerability_idn)
		{
			this.Name = name;
			this.URL = url;
			this.Vul_ID = "";
			this.Vulnerability_Idn = vulnerability_idn;
			this.State = States.Enabled;
			CalculateUniqueFilename();
		}

		/// <summary>
		/// Loads the row by its key. If the row is missing or Fill fails, this throws instead of
		/// returning a half-built object.
		/// </summary>
		public Patch(int id)
		{
			var db = DBCache.db;
			DataRow row = db.ExecuteRow("Patch", id);
			if (!Fill(row))
			{
				throw new Exception("Patch constructor cannot find record for id " + id);
			}
		}

		/// <summary>
		/// Same rule as the id constructor. A null row makes Fill fail through its own catch, and
		/// this constructor then throws.
		/// </summary>
		public Patch(DataRow row)
		{
			if (!Fill(row))
			{
				throw new Exception("Patch constructor cannot find record for row " + (row == null ? null : row.ToString()));
			}
		}

		/// <summary>
		/// The queries here select different column sets. Optional columns are therefore read only
		/// after Columns.Contains, and missing ones leave their defaults. Any exception is logged
		/// and gives false, with the fields read so far kept.
		/// </summary>
		public virtual bool Fill(DataRow row)
		{
			try
			{
				// Read straight through the DataRow indexer, so a row without a UniqueFilename
				// column throws and Fill returns false.
				if (row["UniqueFilename"] != null)
				{
					this.UniqueFilename = row["UniqueFilename"].ToString().Trim();
				}

				this.Name = DataRowExtension.GetString(row, "Name");
				this.URL = DataRowExtension.GetString(row, "URL");
				this.InPatchDir = DataRowExtension.GetIntNullable(row, "InPatchDir", null);
				this.DetectedCount = DataRowExtension.GetInt(row, "DetectedCount");
				this.VulDownloadedState = (DownloadedStateEnum)DataRowExtension.GetEnum(row, "VulDownloadedState", 0);
				// A true Ignore gives Disabled and anything else gives Enabled; the query-only
				// states are never produced here.
				this.State = DataRowExtension.GetBool(row, "Ignore", false) ? States.Disabled : States.Enabled;

				// A missing or NULL Lang becomes "", which BuildFullPath then skips as a folder
				// level.
				if (row.Table.Columns.Contains("Lang") && row["Lang"] != DBNull.Value)
				{
					this.Lang = row["Lang"].ToString().Trim();
				}
				else
				{
					this.Lang = "";
				}

				this.Vendor = GlobalBiz.GetOptionalRowStringValue(row, "Vendor");

				// When the Type column is absent, Type keeps its previous value, which is the enum
				// default on a new object.
				if (row.Table.Columns.Contains("Type"))
				{
					if (row["Type"] == DBNull.Value)
					{
						// A NULL Type is guessed from the vendor: "custom", matched exactly, gives
						// Custom and any other vendor gives Patch.
						this.Type = this.Vendor == "custom" ? VulnerabilityType.Custom : VulnerabilityType.Patch;
					}
					else
					{
						this.Type = (VulnerabilityType)Convert.ToInt32(row["Type"]);
					}
				}

				if (row.Table.Columns.Contains("Severity"))
				{
					// The numeric severity is stored as its display text, not as a number.
					this.Severity = Vulnerability.SeverityAsString(Convert.ToInt32(row["Severity"]));
				}

				this.PublishDate = DateTime.MinValue;
				if (row.Table.Columns.Contains("PublishDate") && row["PublishDate"] != DBNull.Value)
				{
					this.PublishDate = Convert.ToDateTime(row["PublishDate"]);
				}

				if (row.Table.Columns.Contains("Fixable") && row["Fixable"] != DBNull.Value)
				{
					this.fixable = (Vulnerability.FixableStatus)Convert.ToInt32(row["Fixable"]);
				}

				if (row.Table.Columns.Contains("AutoFix") && row["AutoFix"] != DBNull.Value)
				{
					this.AutoFix = Vulnerability.AutoFixAsString(Convert.ToBoolean(row["AutoFix"]), false, 0);
				}

				if (row.Table.Columns.Contains("SupercedingVulAutoFix") && row["SupercedingVulAutoFix"] != DBNull.Value)
				{
					this.SupercedingVulAutoFix = Vulnerability.AutoFixAsString(Convert.ToBoolean(row["SupercedingVulAutoFix"]), false, 0);
				}

				// 99 is used when the column is absent; no Statuses member is set up for that case
				// here.
				this.VulnerabilityStatus = (Vulnerability.Statuses)RowHelper.GetInt(row, "VulnerabilityStatus", 99);
				this.SupercedingVulStatus = (Vulnerability.Statuses)RowHelper.GetInt(row, "SupercedingVulStatus", 99);

				// Reset first, so a row with no superseding vulnerability clears a value left from
				// an earlier Fill on the same object.
				this.SupercededBy = null;
				try
				{
					if (row.Table.Columns.Contains("SupercededByVulID") && row["SupercededByVulID"] != DBNull.Value)
					{
						this.SupercededBy = new SupercededByXML();
						this.SupercededBy.VulId = row["SupercededByVulID"].ToString().Trim();
					}
				}
				catch (ArgumentException)
				{
				}

				this.ID = DataRowExtension.GetInt(row, "Patch_Idn");
				this.Vulnerability_Idn = DataRowExtension.GetInt(row, "Vulnerability_Idn");
				this.Vul_ID = DataRowExtension.GetString(row, "Vul_ID");

				// A failure to read Download falls back to DAuto, and a failure to read Reboot
				// below falls back to RUnknown, instead of failing the whole Fill.
				try
				{
					this.Download = (DownloadEnum)DataRowExtension.GetInt(row, "Download", 0);
				}
				catch
				{
					this.Download = DownloadEnum.DAuto;
				}

				try
				{
					this.Reboot = (RebootEnum)DataRowExtension.GetInt(row, "Reboot", 0);
				}
				catch
				{
					this.Reboot = RebootEnum.RUnknown;
				}

				this.Hash = DataRowExtension.GetString(row, "Hash");
				this.Sha1 = DataRowExtension.GetString(row, "Sha1");
				this.Sha256 = DataRowExtension.GetString(row, "Sha256");

				if (row.Table.Columns.Contains("FileSize") && row["FileSize"] != DBNull.Value)
				{
					this.Size = Convert.ToInt64(row["FileSize"]);
				}

				this.CanRunSilent = (CanRunSilentEnum)DataRowExtension.GetInt(row, "CanRunSilent", 0);
				this.FamilyId = DataRowExtension.GetIntNullable(row, "FamilyId");
				this.FamilyName = DataRowExtension.GetString(row, "FamilyName");
				this.DiscardPeriodHours = DataRowExtension.GetInt(row, "DiscardPeriodHours", 0);

				// Set only when the text parses. A blank or unparseable Guid column keeps whatever
				// value the field already had.
				string guidText = DataRowExtension.GetString(row, "Guid");
				System.Guid parsedGuid;
				if (!string.IsNullOrWhiteSpace(guidText) && System.Guid.TryParse(guidText, out parsedGuid))
				{
					guid = parsedGuid;
				}

				return true;
			}
			catch (Exception e)
			{
				RollingLog.Log("Patch.Fill failed: " + e.Message);
				return false;
			}
		}

		public override string ToString()
		{
			return Name;
		}

		private SupercededByXML _supercededBy;

		public string SupercededByAsString
		{
			get
			{
				if (this.SupercededBy != null)
				{
					return this.SupercededBy.VulId;
				}
				else
				{
					return "";
				}
			}
		}

		public SupercededByXML SupercededBy
		{
			get { return _supercededBy; }
			set { _supercededBy = value; }
		}

		/// <summary>
		/// True for Patch, both service pack types and All; every other type gives false.
		/// </summary>
		static bool ShowSupercededColumn(VulnerabilityType type)
		{
			switch (type)
			{
				case VulnerabilityType.Patch:
				case VulnerabilityType.ServicePack:
				case VulnerabilityType.ServicePackEssential:
				case VulnerabilityType.All:
					return true;
				default:
					return false;
			}
		}

		public ArrayList CustomVariables
		{
			get
			{
				GetBlobData();
				return _customVariables;
			}
			set
			{
				_customVariables = value;
			}
		}
		private ArrayList _customVariables;

		/// <summary>
		/// Attempts to remove the patch from the database.
		/// this.ID will be set to -1 if successful
		/// </summary>
		public bool RemoveFromDB()
		{
			// Deletes the link rows in PatchToPatchProduct and PatchToPlatform before the Patch
			// row itself. On an exception, ID keeps its value and false is returned, whatever
			// deletes already ran.
			try
			{
				var database = DBCache.db;
				ArrayList ids = new ArrayList();

				ids.Add(this.ID);

				// Delete associated products.
				database.ExecuteNonQueryP("DELETE from PatchToPatchProduct where Patch_Idn = ?", ids.ToArray());

				// Delete associated platforms.
				database.ExecuteNonQueryP("DELETE from PatchToPlatform WHERE Patch_Idn = ?", ids.ToArray());

				// Delete the patch.
				database.ExecuteNonQueryP("DELETE from Patch where Patch_Idn = ?", ids.ToArray());

				// -1 marks the object as unsaved again, so later calls skip the database writes
				// that need a key.
				this.ID = -1;
				return true;
			}
			catch (Exception e)
			{
				RollingLog.Log("Patch.Remove FAILED with exception: " + e.Message);
				return false;
			}
		}
		/// <summary>
		/// Has the same root and Commands element as BlobDataContainer. XML written here can
		/// therefore be read by the blob deserializer, with every other blob field left at its
		/// default.
		/// </summary>
		[XmlRoot("CommandsContainer")]
		public struct CommandsContainer
		{
			[XmlArray("Commands")]
			[XmlArrayItem("Command", typeof(PatchCommand))]
			public ArrayList Commands;
		}

		/// <summary>
		/// Turns an empty command list into null before serializing, so the Commands element is
		/// left out, as with no commands at all.
		/// </summary>
		public static byte[] GetCommandsAsBytes(ArrayList commands)
		{
			using (MemoryStream stu = new MemoryStream())
			{
				// fill container with our data.
				CommandsContainer cc = new CommandsContainer();
				cc.Commands = commands;

				if (cc.Commands != null && cc.Commands.Count == 0)
				{
					cc.Commands = null;
				}

				XmlSerializer xs = new XmlSerializer(typeof(CommandsContainer));
				xs.Serialize(stu, cc);

				// ToArray returns only the bytes written, so no trailing padding is stored.
				return stu.ToArray();
			}
		}

		/// <summary>
		/// The element names here are the stored blob format. Renaming a member or one of its
		/// XmlArray names would leave rows already in the database unreadable through
		/// GetBlobDataFromRow.
		/// </summary>
		[XmlRoot("CommandsContainer")]
		public struct BlobDataContainer
		{
			[XmlArray("Commands")]
			[XmlArrayItem("Command", typeof(PatchCommand))]
			public ArrayList Commands;

			[XmlArray("Files")]
			[XmlArrayItem("File", typeof(VA_FileXML))]
			public ArrayList AssociatedFileXMLs;

			[XmlArray("RegKeys")]
			[XmlArrayItem("Key", typeof(VA_RegistryXML))]
			public ArrayList AssociatedRegistryKeys;

			public ScriptXML Advanced;

			public PatchUninstallXML UninstallInfo;

			[XmlArray("CustVars")]
			[XmlArrayItem("CV", typeof(CustomVariableXML))]
			public ArrayList CustomVariables;

			public List<AdditionalFile> AdditionalFiles;

			public string QueryFilter;

			public List<string> Processes;

			public long Size;

			public bool RunAsUser;

			public string ReturnCodeTemplate;

			public List<string> PreInstall;

			public bool DisableWow64Redirect;

			public bool UACElevation;
			
			public List<NameValuePair> AdditionalConfig;
		}

		/// <summary>
		/// Builds the blob that SaveNew and SaveBlobData store in the Commands column. The
		/// container passes through GlobalBiz.NullOutIfEmpty before XmlSerializer writes it.
		/// </summary>
		public byte[] GetBlobDataAsBytes()
		{
			using (MemoryStream stu = new MemoryStream())
			{
				// fill container with our data.
				BlobDataContainer cc = new BlobDataContainer();
				// Commands, file XMLs and registry XMLs are read from their fields, while the
				// remaining members are read through getters that load the blob.
				cc.Commands = _commands;
				cc.AssociatedFileXMLs = _associatedFileXMLs;
				cc.AssociatedRegistryKeys = _associatedRegistryKeyXMLs;
				cc.UninstallInfo = this.UninstallInfo;
				cc.Advanced = this.Advanced;
				cc.CustomVariables = this.CustomVariables;
				cc.AdditionalFiles = this.AdditionalFiles;
				cc.QueryFilter = this.QueryFilter;
				cc.Processes = this.Processes;
				cc.AdditionalConfig = this.AdditionalConfig;
				cc.DisableWow64Redirect = this.DisableWow64Redirect;
				cc.PreInstall = this.PreInstall;
				cc.ReturnCodeTemplate = this.ReturnCodeTemplate;
				cc.RunAsUser = this.RunAsUser;
				cc.UACElevation = this.UACElevation;

				// The same pass runs after deserializing in GetBlobDataFromRow, so the object is
				// handled the same way on writing and on reading.
				cc = (BlobDataContainer)GlobalBiz.NullOutIfEmpty(cc);

				XmlSerializer xs = new XmlSerializer(typeof(BlobDataContainer));
				xs.Serialize(stu, cc);

				// ToArray returns only the bytes written, so no trailing padding is stored.
				return stu.ToArray();
			}
		}

		/// <summary>
		/// Fills every blob-backed field from a row's Commands value. Both GetBlobData and
		/// LoadAdditionalFileCache pass rows into it.
		/// </summary>
		public void GetBlobDataFromRow(DataRow row)
		{
			try
			{
				if (!row.Table.Columns.Contains("Commands")
					|| row["Commands"] == System.DBNull.Value
					|| row["Commands"] == null)
				{
					return;
				}
				// A row without a Commands value returns before this point, leaving the flag as it
				// was. An existing blob marks the object loaded even if it then fails to
				// deserialize.
				_gotBlobData = true;
				// A value that is not a byte array gives null here. The MemoryStream constructor
				// then throws, and the outer catch logs it.
				byte[] buffer = row["Commands"] as byte[];
				using (MemoryStream stw = new MemoryStream(buffer))
				{
					XmlSerializer xs = new XmlSerializer(typeof(BlobDataContainer));
					try
					{
						BlobDataContainer cc = (BlobDataContainer)xs.Deserialize(stw);
						cc = (BlobDataContainer)GlobalBiz.NullOutIfEmpty(cc);

						this.Commands = cc.Commands;
						// Both the install commands and the uninstall commands go through
						// AddNewArgsToCommands after loading.
						PatchCommand.AddNewArgsToCommands(this.Commands);

						this._associatedRegistryKeyXMLs = cc.AssociatedRegistryKeys;
						this._associatedFileXMLs = cc.AssociatedFileXMLs;
						this.UninstallInfo = cc.UninstallInfo;

						if (this.UninstallInfo != null)
						{
							PatchCommand.AddNewArgsToCommands(this.UninstallInfo.Commands);
						}

						this.Advanced = cc.Advanced;

						this.CustomVariables = cc.CustomVariables;

						this.AdditionalFiles = cc.AdditionalFiles;

						this.QueryFilter = cc.QueryFilter;

						this.Processes = cc.Processes;

						this.AdditionalConfig = cc.AdditionalConfig;

						this.DisableWow64Redirect = cc.DisableWow64Redirect;

						this.PreInstall = cc.PreInstall;

						this.ReturnCodeTemplate = cc.ReturnCodeTemplate;

						this.RunAsUser = cc.RunAsUser;

						this.UACElevation = cc.UACElevation;

						// Empty objects replace missing ones so SaveNew, PopulateDataTable and
						// Clone can dereference UninstallInfo and Advanced.
						if (this.UninstallInfo == null)
						{
							this.UninstallInfo = new PatchUninstallXML();
						}

						if (this.Advanced == null)
						{
							this.Advanced = new ScriptXML();
						}
					}
					catch (Exception e)
					{
						// Logs the exception and then the whole blob read as UTF-8 text, so the
						// stored XML that failed can be looked at. The fields are left unchanged.
						RollingLog.Log(e.ToString());
						string tempstr = System.Text.Encoding.UTF8.GetString(buffer);
						RollingLog.Log("{0}", tempstr);
						return;
					}
				}
			}
			catch (Exception ex)
			{
				RollingLog.Log("GetCommandsFromRow failed: " + ex.ToString());
			}
		}

		/// <summary>
		/// Moves a saved rule's VA_Registry and VA_File rows into the blob. Each step must succeed
		/// before the next runs, and the old rows are deleted only after the blob has been saved.
		/// </summary>
		public bool UpgradeFrom81Schema()
		{
			ProgressEvent.TriggerEvent(ProgressEventTypes.LogOnly, string.Format(PatchResources.GetString("ProgressEvent.UpgradingRule"), this.Name));
			if (this.ID <= 0)
			{
				return false;
			}

			this.GetBlobData();

			// Any file or registry entry already in the blob means the move has been done, so
			// running this again does nothing and returns true.
			if ((this._associatedFileXMLs != null && this._associatedFileXMLs.Count > 0) ||
				(this._associatedRegistryKeyXMLs != null && this._associatedRegistryKeyXMLs.Count > 0))
			{
				ProgressEvent.TriggerEvent(ProgressEventTypes.LogOnly, PatchResources.GetString("ProgressEvent.RuleAlreadyUpgraded"));
				return true;
			}

			if (!UpdateAssociatedRegKeysFromOldDatabaseSchema())
			{
				return false;
			}

			if (!UpdateAssociatedFilesFromOldDatabaseSchema())
			{
				return false;
			}

			// If saving fails, the old rows stay in place, so a later call can repeat the move.
			if (!SaveBlobData())
			{
				return false;
			}

			// The result of the delete is ignored; the move counts as done once the blob is saved.
			RemoveAssociatedRegKeysAndFilesFromDatabase();
			return true;
		}

		/// <summary>
		/// Deletes this rule's rows from VA_FILE and VA_Registry. The log text it writes on failure
		/// is the same as RemoveFromDB's.
		/// </summary>
		public bool RemoveAssociatedRegKeysAndFilesFromDatabase()
		{
			try
			{
                var database = DBCache.db;
				ArrayList ids = new ArrayList();

				ids.Add(this.ID);

				// Delete associated files.
				database.ExecuteNonQueryP("DELETE from VA_FILE where Patch_Idn = ?", ids.ToArray());

				// Delete associated registry keys
				database.ExecuteNonQueryP("DELETE from VA_Registry where Patch_Idn = ?", ids.ToArray());

				return true;
			}
			catch (Exception e)
			{
				RollingLog.Log("Patch.Remove FAILED with exception: " + e.Message);
				return false;
			}
		}

		/// <summary>
		/// Rewrites only the Commands column of the row whose key is ID. A failure is reported as a
		/// progress event and returns false.
		/// </summary>
		public bool SaveBlobData()
		{
			try
			{
				var database = DBCache.db;
				byte[] commandBytes = GetBlobDataAsBytes();

				// Update the commands blob
				database.ExecuteUpdateP("Patch", new string[] { "commands" },
							new object[] { commandBytes },
							this.ID);

				return true;
			}
			catch (Exception e)
			{
				ProgressEvent.TriggerEvent(ProgressEventTypes.FailedButContinuing,
					string.Format(PatchResources.GetString("ProgressEvent.FailedToSaveBlobData"), e.Message));
				return false;
			}
		}
		

		/// <summary>
		/// Inserts a new Patch row and stores the new key in ID. Any failure is reported, logged
		/// and returned as false.
		/// </summary>
		public bool SaveNew()
		{
			try
			{
                var database = DBCache.db;

				// Every state other than Enabled, including the query-only ones, is stored with
				// Ignore set.
				bool ignore = !(this.State == States.Enabled);
				byte[] commandBytes = GetBlobDataAsBytes();

				// A hash longer than 32 characters cannot be an MD5 hex digest. It is reported and
				// cleared so the row is still saved.
				if (this.Hash == null)
				{
					this.Hash = "";
				}
				else if (this.Hash.Length > 32)
				{
					ProgressEvent.TriggerEvent(ProgressEventTypes.FailedButContinuing, string.Format(PatchResources.GetString("EventText.InvalidHash"), this.Name));
					this.Hash = "";
				}

				string supercededVulId = null;
				if (this.SupercededBy != null)
				{
					supercededVulId = this.SupercededBy.VulId;
				}

				//  Check locally stored hashes to verify if the file seems up to date.
				bool logIsLocal = this.IsLocalSlowCheck;

				// The size test adds the blob length to the UTF-8 byte count of the comments. For
				// example, 3500 blob bytes plus 600 comment bytes come to 4100, which on Oracle
				// takes the two-step path.
				if ((commandBytes.Length + Encoding.UTF8.GetByteCount(this.Comments) >= 4000 /* Oracle limit */)
					&& database.IsOracle)
				{
					//  The 'Insert' method throws an exception on Oracle if a large amount
					//  of data is queried as an integer.  To get around this, insert the patch
					//  first, then call update to save the blob to the 'Commands' column.

					this.ID = database.ExecuteInsertP("Patch", new string[] { "UniqueFilename", "Vulnerability_Idn", "Name", "URL", "Ignore", "Hash", "Sha1", "Sha256", "FileSize", "comments", "CanRunSilent", "Uninstallable", "Download", "Reboot", "SupercededByVulID", "InPatchDir", "DiscardPeriodHours", "Guid", "FamilyId", "FamilyName" },
						new object[] {
							this.UniqueFilename, 
							this.Vulnerability_Idn,
							this.Name,
							this.URL,
							ignore,
							this.Hash,
							this.Sha1,
							this.Sha256,
							this.Size,
							this.Comments,
							this.CanRunSilent,
							this.UninstallInfo.canBeUninstalled,
							(int)this.Download,
							(int)this.Reboot,
							supercededVulId,
							this.InPatchDir,
							this.DiscardPeriodHours,
							this.Guid,
							this.FamilyId,
							this.FamilyName
						});

					// Update the commands blob
					database.ExecuteUpdateP("Patch", new string[] {"commands"},
						new object[] {
							commandBytes},
						this.ID,
						"PATCH_IDN");
				}
				else
				{
					// Other databases get the blob in the same insert, with "commands" placed
					// right after "comments" in both lists.
					this.ID = database.ExecuteInsertP("Patch", new string[] { "UniqueFilename", "Vulnerability_Idn", "Name", "URL", "Ignore", "Hash", "Sha1", "Sha256", "FileSize", "comments", "commands", "CanRunSilent", "Uninstallable", "Download", "Reboot", "SupercededByVulID", "InPatchDir", "DiscardPeriodHours", "Guid", "FamilyId", "FamilyName" },
						new object[] {
							this.UniqueFilename, 
							this.Vulnerability_Idn,
							this.Name,
							this.URL,
							ignore,
							this.Hash,
							this.Sha1,
							this.Sha256,
							this.Size,
							this.Comments,
							commandBytes,
							this.CanRunSilent,
							this.UninstallInfo.canBeUninstalled,
							(int)this.Download,
							(int)this.Reboot,
							supercededVulId,
							this.InPatchDir,
							this.DiscardPeriodHours,
							this.Guid,
							this.FamilyId,
							this.FamilyName
						});
				}
				return true;
			}
			catch (Exception e)
			{
				ProgressEvent.TriggerEvent(ProgressEventTypes.FailedButContinuing,
					string.Format(PatchResources.GetString("EventText.FailedToSavePatch"), this.Name, e.Message));
				RollingLog.Log("Patch.Save: " + e.ToString());
				return false;
			}
		}

		/// <summary>
		/// Writes the Patch row columns for every rule in one call. BuildDataTable does not include
		/// the Commands blob, FileSize or Guid, so those are not written.
		/// </summary>
		public static bool BulkInsert(List<Patch> patchList)
		{
			return BulkSave(patchList, true);
		}

		public static bool BulkUpdate(List<Patch> patchList)
		{
			return BulkSave(patchList, false);
		}

		/// <summary>
		/// An empty list returns true before any table is built. The column list, the SQL text and
		/// the row values all come from one DataTable, so all three share the same column order.
		/// </summary>
		private static bool BulkSave(List<Patch> patchList, bool isInsert)
		{
			if (!patchList.Any())
			{
				return true;
			}

			// The SQL is built from the table's columns before any rows are added, so
			// PopulateDataTable must fill exactly those columns.
			DataTable table = BuildDataTable(isInsert);
			string sqlCommand = BuildBulkSqlCommand(table, isInsert);

			PopulateDataTable(patchList, table, isInsert);

            var database = DBCache.db;

			try
			{
				if (isInsert)
				{
					database.ExecuteBulkInsert(table, sqlCommand);
				}
				else
				{
					database.ExecuteBulkUpdate(table, sqlCommand);
				}
			}
			catch (Exception exception)
			{
				RollingLog.Log("Exception on Patch bulk save: " + exception.Message);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Each row reads Comments, which may query the database, and UninstallInfo, which may load
		/// the blob, so a large list can cost two extra queries per saved rule.
		/// </summary>
		private static void PopulateDataTable(List<Patch> patchList, DataTable table, bool isInsert)
		{
			foreach (var patch in patchList)
			{
				var row = table.NewRow();

				// Patch_Idn is only a column in the update table; writing it for inserts would
				// fail against that table.
				if (!isInsert)
				{
					row["Patch_Idn"] = patch.ID;
				}

				row["UniqueFilename"] = patch.UniqueFilename;
				row["Vulnerability_Idn"] = patch.Vulnerability_Idn;
				row["Name"] = patch.Name;
				row["URL"] = patch.URL;
				row["Ignore"] = !(patch.State == Patch.States.Enabled);
				row["Hash"] = patch.Hash;
				row["Sha1"] = patch.Sha1;
				row["Sha256"] = patch.Sha256;
				row["Comments"] = patch.Comments;
				row["CanRunSilent"] = Convert.ToInt32(patch.CanRunSilent);
				row["Uninstallable"] = Convert.ToInt32(patch.UninstallInfo.canBeUninstalled);
				row["Download"] = Convert.ToInt32(patch.Download);
				row["Reboot"] = Convert.ToInt32(patch.Reboot);

				string supercededVulId = null;
				if (patch.SupercededBy != null)
				{
					supercededVulId = patch.SupercededBy.VulId;
				}

				row["SupercededByVulID"] = supercededVulId;

				// Null values are turned into DBNull explicitly, since the int columns in the
				// DataTable cannot hold a null reference.
				if (patch.InPatchDir.HasValue)
				{
					row["InPatchDir"] = patch.InPatchDir;
				}
				else
				{
					row["InPatchDir"] = DBNull.Value;
				}
				row["DiscardPeriodHours"] = patch.DiscardPeriodHours;
				if (patch.FamilyId.HasValue)
				{
					row["FamilyId"] = patch.FamilyId;
				}
				else
				{
					row["FamilyId"] = DBNull.Value;
				}
				row["FamilyName"] = patch.FamilyName;
				row["Vul_ID"] = patch.Vul_ID;

				table.Rows.Add(row);
			}
		}

		/// <summary>
		/// Column order here sets the placeholder order in both SQL builders.
		/// </summary>
		private static DataTable BuildDataTable(bool isInsert)
		{
			DataTable table = new DataTable();

			table.Columns.Add("UniqueFilename", typeof(string));
			table.Columns.Add("Vulnerability_Idn", typeof(int));
			table.Columns.Add("Name", typeof(string));
			table.Columns.Add("URL", typeof(string));
			table.Columns.Add("Ignore", typeof(int));
			table.Columns.Add("Hash", typeof(string));
			table.Columns.Add("Sha1", typeof(string));
			table.Columns.Add("Sha256", typeof(string));
			table.Columns.Add("Comments", typeof(string));
			table.Columns.Add("CanRunSilent", typeof(int));
			table.Columns.Add("Uninstallable", typeof(int));
			table.Columns.Add("Download", typeof(int));
			table.Columns.Add("Reboot", typeof(int));
			table.Columns.Add("SupercededByVulID", typeof(string));
			table.Columns.Add("InPatchDir", typeof(int));
			table.Columns.Add("DiscardPeriodHours", typeof(int));
			table.Columns.Add("FamilyId", typeof (int));
			table.Columns.Add("FamilyName", typeof (string));
			table.Columns.Add("Vul_ID", typeof (string));

			// The key goes last, as the update binds it to the WHERE clause's placeholder.
			if (!isInsert)
			{
				table.Columns.Add("Patch_Idn", typeof(int));
			}
			
			return table;
		}

		private static string BuildBulkSqlCommand(DataTable table, bool isInsert)
		{
			if (!isInsert)
			{
				return BuildBulkUpdateSqlCommand(table);
			}

			return BuildBuikInsertSqlCommand(table);
		}

		/// <summary>
		/// Produces "UPDATE Patch SET UniqueFilename = ?, Vulnerability_Idn = ?, ... Vul_ID = ?
		/// WHERE Patch_Idn = ?", with one SET item for every other column in table order.
		/// </summary>
		private static string BuildBulkUpdateSqlCommand(DataTable table)
		{
			var columnNames = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).Where(n => n != "Patch_Idn").ToList();
			var setColumnsString = string.Join(", ", columnNames.Select(n => n + " = ?"));

			// The update matches rows by Patch_Idn, which is the last placeholder; the other
			// columns fill the SET values in their order.
			return "UPDATE Patch SET " + setColumnsString + " WHERE Patch_Idn = ?";
		}

		/// <summary>
		/// For the 19 insert columns this produces 19 question marks, one for each column, in the
		/// same order.
		/// </summary>
		private static string BuildBuikInsertSqlCommand(DataTable table)
		{
			var columnNames = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
			var columnsString = string.Join(", ", columnNames);

			var questionMarks = new List<string>();
			foreach (var c in table.Columns)
			{
				questionMarks.Add("?");
			}
			var columnPlaceHoldersString = string.Join(", ", questionMarks);

			return "INSERT INTO Patch (" + columnsString + ") VALUES(" + columnPlaceHoldersString + ")";
		}

		/// <summary>
		/// Looks for a GUID in the detect script and, for ordinary patches, looks up the family
		/// through contentHelper. Service packs get only the GUID, and nothing changes when no GUID
		/// is found.
		/// </summary>
		public void SetPatchFamilyData(PatchContentHelper contentHelper)
		{
			//Determine the ContentFamily by matching Advanced.DetectScript to Patch.GUID in Metalib
			uint? contentFamily;
			string contentFamilyName;
			Guid? patchGuid;
			bool isServicePack;
			//if the DetectScript is found to be valid parse the patch guid and 
			//get the patch content information from ST.Engines.Metadata.
			if (TryGetPatchGuidFromDetectScript(Advanced, out patchGuid, out isServicePack))
			{
				Guid = patchGuid;
				// FamilyId and FamilyName are assigned even when a lookup fails, so a failed
				// lookup clears any value already set.
				if (!isServicePack)
				{
					//Get the family information for the patch.
					TryGetPatchFamilyId(contentHelper, patchGuid.Value, out contentFamily);
					FamilyId = contentFamily.HasValue ? (int?)contentFamily.Value : null;
					TryGetPatchFamilyName(contentHelper, patchGuid.Value, out contentFamilyName);
					FamilyName = contentFamilyName;
				}
			}
		}

		/// <summary>
		/// obj is cast to Patch without a check. Only this object's Name decides which key is used:
		/// a named rule compares by Name even against an unnamed one.
		/// </summary>
		public int CompareTo(object obj)
		{
			if( !string.IsNullOrEmpty( this.Name ) )
				return string.Compare(Name, ((Patch)obj).Name, true );

			//	For backwards compatibility.
			//  if Name is not set, use UniqueFilename.
			return string.Compare( UniqueFilename, ((Patch)obj).UniqueFilename, true );
		}
		
		/// <summary>
		/// Matches detect-script text of the form hlpr.Detect("{guid}", and captures the text
		/// between the braces. "Detect(" cannot match "DetectSP(", so the two patterns never match
		/// the same call.
		/// </summary>
		private const string PatchGuidPartialRegEx = @"hlpr\.Detect\(\""\{(?'GUID'.+)\}\""\,";
		private const string PatchGuidSpPartialRegEx = @"hlpr\.DetectSP\(\""\{(?'GUID'.+)\}\""\,";
		private static Regex _patchGuidRegex;
		/// <summary>
		/// Both patterns are compiled on first use and then reused.
		/// </summary>
		private static Regex PatchGuidRegex
		{
			get
			{
				return _patchGuidRegex ?? (_patchGuidRegex = new Regex(PatchGuidPartialRegEx));
			}
		}
		private static Regex _patchGuidSPRegex;
		private static Regex PatchGuidSPRegex
		{
			get
			{
				return _patchGuidSPRegex ?? (_patchGuidSPRegex = new Regex(PatchGuidSpPartialRegEx));
			}
		}

		/// <summary>
		/// familyId stays null when the helper throws; the exception is logged instead of being
		/// passed on.
		/// </summary>
		[SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "guid")]
		internal static bool TryGetPatchFamilyId(PatchContentHelper contentHelper, Guid patchGuid, out uint? familyId)
		{
			familyId = null;
			try
			{
				return contentHelper.TryGetFamilyIdForPatchId(patchGuid, out familyId);
			}
			catch (Exception ex)
			{
				RollingLog.Log("Patch.TryGetPatchFamilyId: " + ex.ToString());
				return false;
			}
		}

		[SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "guid")]
		internal static bool TryGetPatchFamilyName(PatchContentHelper contentHelper, Guid patchGuid, out string familyName)
		{
			familyName = null;
			try
			{
				return contentHelper.TryGetFamilyNameFoPatchId(patchGuid, out familyName);
			}
			catch (Exception ex)
			{
				RollingLog.Log("Patch.TryGetPatchFamilyName: " + ex.ToString());
				return false;
			}
		}

		/// <summary>
		/// Returns false for a missing ScriptXML or a blank detect script, when no pattern matches,
		/// when the captured text is not a GUID, or when anything throws.
		/// </summary>
		public static bool TryGetPatchGuidFromDetectScript(ScriptXML advanced, out Guid? patchGuid, out bool isServicePack)
		{
			patchGuid = null;
			isServicePack = false;
			try
			{
				if (advanced == null || string.IsNullOrWhiteSpace(advanced.DetectScript))
				{
					return false;
				}

				//if there is a Patch GUID within the DetectScript it can be parsed
				var matchPatch = PatchGuidRegex.Match(advanced.DetectScript);
				var matchServicePack = PatchGuidSPRegex.Match(advanced.DetectScript);
				Guid parsedGuid;

				// The plain Detect pattern is tried first. A script that contains both calls
				// returns the patch GUID with isServicePack false.
				if (matchPatch.Success && System.Guid.TryParse(matchPatch.Groups["GUID"].Value, out parsedGuid))
				{
					patchGuid = parsedGuid;
					return true;
				}


				// Also reached when a Detect match was found but its text did not parse as a GUID.
				if (matchServicePack.Success && System.Guid.TryParse(matchServicePack.Groups["GUID"].Value, out parsedGuid))
				{
					patchGuid = parsedGuid;
					isServicePack = true;
					return true;
				}

				return false;
			}
			catch (Exception ex)
			{
				RollingLog.Log("Patch.TryGetPatchGuidFromDetectScript: " + ex.ToString());
				return false;
			}
		}

		/// <summary>
		/// All enabled rules whose superseding vulnerability exists, of every type and with no
		/// extra filter.
		/// </summary>
		public static ArrayList GetSupercededPatches()
		{
			return GetPatches(States.Superceded, VulnerabilityType.All, "");
		}

		/// <summary>
		/// Returns at once when the state is unchanged. Otherwise the new state is stored in memory
		/// before any database write, so an unsaved rule or a failed write still keeps the new
		/// value.
		/// </summary>
		public void UpdateState(States newState, bool disableVulnerabilityIfNoEnabledPatchesLeft = false)
		{
			// Just return if the old state and new state are the same
			if (this.State == newState)
			{
				return;
			}

			try
			{
                var database = DBCache.db;

				// Only Disabled sets Ignore. States such as Superceded store Ignore as false, the
				// same as Enabled.
				bool ignore = (newState == Patch.States.Disabled);

				this.State = newState;
				if (this.ID > 0)
				{
					database.ExecuteUpdateP("Patch", new string[] { "Ignore" }, new object[] { ignore }, this.ID);

					// The audit and vulnerability updates run only for saved rules, after the
					// Ignore column has been written.
					AuditPatch.ChangePatchScanStatus(this);

					//	Update the vulnerability.
					Vulnerability vul = Vulnerability.Find(Vulnerability_Idn);
					if (vul != null)
					{
						// Disabling removes this rule's stored scan status from the vulnerability;
						// enabling leaves the scan status alone.
						if (ignore)
						{
							vul.RemoveScanStatusFromDB(false, UniqueFilename, Name);
						}

						VulnerabilityLeanXML vxml = new VulnerabilityLeanXML(vul);
						vxml.SerializeToDB();

						// Runs after the vulnerability has been serialized back, so the check
						// counts this rule's new state.
						if (disableVulnerabilityIfNoEnabledPatchesLeft)
						{
							vxml.DisableIfNoEnabledPatches();
						}
					}
				}
			}
			catch (Exception e)
			{
				RollingLog.Log("Patch.UpdateIgnore failed: " + e.Message);
			}
		}

		/// <summary>
		/// Loads the blob at most once per object. The first getter of any blob-backed property
		/// calls it.
		/// </summary>
		public void GetBlobData()
		{
			if (_gotBlobData)
				return;

			// The flag is set before the ID check. A rule read while unsaved never loads later,
			// even after SaveNew gives it an ID, so its in-memory blob fields stay the ones used.
			_gotBlobData = true;

			if (this.ID <= 0)
				return;

			try
			{
                var database = DBCache.db;
                DataRow row = database.ExecuteRow(string.Format("SELECT p.Commands FROM Patch p WHERE p.Patch_Idn = ({0})", this.ID));
				if (row != null)
				{
					GetBlobDataFromRow(row);
				}
			}
			catch (Exception e)
			{
				RollingLog.Log("GetCommands failed " + e.ToString());
			}
		}
		
		/// <summary>
		/// Clears the cached settings and PatchSources.Sources. Afterward IsLocal returns false,
		/// and members that use Sources directly need it set again before they run.
		/// </summary>
		public static void ClearStaticValues()
		{
			_alreadyReadInPatchSettings = false;
			_avMask = PatchSources.AVAlertMask.AvQuarantineFailed;
			PatchSources.Sources = null;
		}
		
		static bool _alreadyReadInPatchSettings = false;
		static PatchSources.AVAlertMask _avMask = PatchSources.AVAlertMask.AvQuarantineFailed;
		/// <summary>
		/// Reads AvAlertMask once and passes it to OutbreakChecker. The flag is set before the
		/// read, so a failing read is not retried until ClearStaticValues.
		/// </summary>
		static void ReadPatchSettingsValues()
		{
			if (!_alreadyReadInPatchSettings)
			{
				_alreadyReadInPatchSettings = true;

				_avMask = (PatchSources.AVAlertMask)PatchSettings.GetIntValue("AvAlertMask");
				OutbreakChecker.SetAVAlertMask(_avMask);
			}
		}

		public static bool ImportActionHistory(int computerIdn, string path)
		{
			try
			{
				List<CyviVia.ManagementSuite.PatchBiz.XML.Action> actionList = new List<CyviVia.ManagementSuite.PatchBiz.XML.Action>();
				using (StreamReader sr = new StreamReader(path))
				{
					XmlReaderSettings settings = new XmlReaderSettings();
					// Fragment conformance lets the file hold several top-level Action elements
					// without one enclosing root.
					settings.ConformanceLevel = ConformanceLevel.Fragment;
					using (XmlReader xmlr = XmlReader.Create(sr, settings))
					{
						//	Read through the whole XML structure.
						while (xmlr.Read())
						{
							if (xmlr.Name == "Action")
							{
								//	Deserialize an action and add it to the list of actions
								//	for this computer.
								XmlSerializer xs = new XmlSerializer(typeof(CyviVia.ManagementSuite.PatchBiz.XML.Action));
								// A new serializer is built for every Action element found, and
								// each element is read in full into one object.
								CyviVia.ManagementSuite.PatchBiz.XML.Action cs = (CyviVia.ManagementSuite.PatchBiz.XML.Action)xs.Deserialize(xmlr);
								actionList.Add(cs);
							}
						}
					}
				}

				//	Call UpdateActionHistory to add the actions to the database
				//	and trigger any alerts that are needed.
				int numAVEvents = 0;
				// The AV event count is not used here. The return value only tells whether the
				// whole file could be read and passed on.
				UpdateActionHistory(computerIdn, out numAVEvents, actionList.ToArray());
				return true;
			}
			catch (Exception ex)
			{
				RollingLog.Log(ex.ToString());
				return false;
			}
		}

		/// <summary>
		/// Sends each action to one of several stores. Security actions are collected and written
		/// together after the loop. The others go to their recorders or to install status, where
		/// one CVResults object is shared across actions and saved once at the end.
		/// </summary>
		static public void UpdateActionHistory(int computer_idn, out int numAVEvents, CyviVia.ManagementSuite.PatchBiz.XML.Action[] actions)
		{
			numAVEvents = 0;

			// Security actions are saved to the Security Activity History. We use a list to hold
			// information on the actions since we bulk insert these in the RecordActions method.
			List<CyviVia.ManagementSuite.PatchBiz.XML.Action> securityActions = new List<CyviVia.ManagementSuite.PatchBiz.XML.Action>();

			try
			{
				CyviViaDatabase database = DBCache.db;
				bool doSave = false;
				CVResults results = null;

				//	Read through the list of actions.
				foreach (CyviVia.ManagementSuite.PatchBiz.XML.Action action in actions)
				{
					//  Security Activity gets recorded differently than all of the rest.
					if (SecurityActivity.IsSecurityActionType(action.type))
					{
						// Security actions go in a special history.
						securityActions.Add(action);
					}
					// This type is for the App Monitor reporting "Install problems" when unable to install
					else if (action.type == 96)
					{
						AppMonitorAction.RecordPatchIssue(database, computer_idn, action);
					}
					// This type is for the App Monitor reporting "Install successfull" when successful
					else if (action.type == 97)
					{
						AppMonitorAction.RecordPatchInstall(database, computer_idn, action);
					}
					else if (SecurityActivity.IsApplicationManagerAction(action.code))
					{
						ApplicationManagerAction.RecordAction(database, computer_idn, action);
					}
					else
					{
						if (action.type == 80) // AV alert
						{
							// keep a count of AV events so we can trigger an alert based on them
							numAVEvents++;
						}

						// The |= keeps doSave true once any action has matched an entry in
						// results.
						doSave |= SetPatchInstallStatus_DontSaveResults(computer_idn, action.name, action.status, action.code, action.date, action.user, action.type, ref results);
					}
				}

				// An exception earlier in the loop skips this save and the security write, and the
				// actions already handled stay written.
				if (doSave && results != null)
				{
					results.Save();
				}
				// Saves security information to the database. The method is able to determine what type of information
				// is being sent and to store it in the appropriate history.
				SecurityActivity.RecordActions(database, computer_idn, securityActions);
			}
			catch (Exception e)
			{
				RollingLog.Log(e.ToString());
			}
		}

		/// <summary>
		/// Wraps the seven-argument overload with a null user and logs any exception instead of
		/// passing it on.
		/// </summary>
		public static void SetPatchInstallStatus(int Computer_Idn, string patch, string status, int iStatus, int time, int type)
		{
			try
			{
				SetPatchInstallStatus(Computer_Idn, patch, status, iStatus, time, null, type);
			}
			catch (Exception e)
			{
				RollingLog.Log("SetPatchInstallStatus failed: " + e.Message);
			}
		}

		/// <summary>
		/// Records whether a computer needs a reboot. RebootNeededOn keeps the time of the first
		/// report and is cleared when the reboot is no longer needed.
		/// </summary>
		public static void UpdateRebootNeeded(int computerIdn, bool needed)
		{
			try
			{
				// Stored true with a date and a report of true: return, keeping the first time.
				// Stored true with no date and a report of true: write with the current time.
				// Stored false and a report of false: return.
				CyviviaRebootNeeded rebootInfo = CyviviaRebootNeeded.LoadByComputerIdn(computerIdn);
				if (rebootInfo == null)
				{
					rebootInfo = new CyviviaRebootNeeded();
					rebootInfo.Computer_Idn = computerIdn;
				}
				else
				{
					//  If the values are the same as what is in the database,
					//  don't update the database.  We want to leave rebootInfo.RebootNeededOn alone.
					if (rebootInfo.RebootNeeded == needed && (!needed || rebootInfo.RebootNeededOn != null))
					{
						return;
					}
				}

				rebootInfo.RebootNeeded = needed;
				// Uses the database's clock, not the local one.
				rebootInfo.RebootNeededOn = needed ? (DateTime?)DBCache.db.GetDate() : null;
				rebootInfo.Save();
			}
			catch (Exception ex)
			{
				RollingLog.Log("ERROR: UpdateRebootNeeded failed for computer: {0}.  {1}", computerIdn, ex.Message);
			}
		}

		/// <summary>
		/// Results are saved only when at least one CVResult matched the patch; other cases write
		/// only their history record.
		/// </summary>
		public static void SetPatchInstallStatus(int Computer_Idn, string patch, string status, int iStatus, int time, string currentUser, int type)
		{
			CVResults results = null;
			if (SetPatchInstallStatus_DontSaveResults(Computer_Idn, patch, status, iStatus, time, currentUser, type, ref results))
			{
				if (results != null)
				{
					results.Save();
				}
			}
		}

		/// <summary>
		/// Convenience method to check if a property exists in the Overrides dictionary and is 'true'
		/// </summary>
		/// <param name="settings"></param>
		/// <param name="name"></param>
		/// <returns></returns>
		private static bool IsPropertyTrue(Dictionary<string, string> settings, string name)
		{
			// A missing key gives false. The value must be "true" ignoring case; any other text
			// gives false.
			string val;

			return settings.TryGetValue(name, out val) && string.Compare(val, "true", true) == 0;
		}

		/// <summary>
		/// Check if this computer is individually targeted for the task.
		/// </summary>
		/// <param name="taskId"></param>
		/// <param name="computerId"></param>
		/// <returns>true if the deployment is computer-targeted</returns>
		private static bool IsTaskTargetedDevice(int taskId, int computerId)
		{
			// True when an LD_TASK_MACHINE row pairs this task with this computer.
			Database.Database database = DBCache.db;
			var count = database.ExecuteScalarP("select COUNT(computer_idn) from LD_TASK_MACHINE where LD_TASK_IDN=? and COMPUTER_IDN=?", new object[] { taskId, computerId });

			return count > 0;
		}

		/// <summary>
		/// Collects the Name and Val pairs under RunInfo/Settings/p. A later node with the same
		/// name overwrites an earlier one. Any exception is logged, and the pairs read so far are
		/// returned.
		/// </summary>
		private static Dictionary<string, string> GetTaskSettings(int taskId)
		{
			var settings = new Dictionary<string, string>();

			try
			{
				Database.Database database = DBCache.db;
				var data = database.ExecuteScalarPObj("SELECT Overrides FROM LD_TASK WHERE LD_TASK_IDN = ?", string.Empty, taskId).ToString();

				if (!string.IsNullOrEmpty(data))
				{
					XmlDocument doc = new XmlDocument();
					doc.LoadXml(data);

					// just grab all values from the first deployed policy as best effort
					var nodeList = doc.SelectNodes("/OverridesContainer/ClientPolicy/RunInfo/Settings/p");
					foreach (XmlNode node in nodeList)
					{
						// Indexing the dictionary, rather than calling Add, lets a repeated name
						// overwrite the earlier value instead of throwing.
						settings[node["Name"].InnerText] = node["Val"].InnerText;
					}
				}
			}
			catch (Exception ex)
			{
				RollingLog.Log("ERROR: GetSettingsFromTask failed: {0}", ex.Message);
			}

			return settings;
		}

		/// <summary>
		/// Checks to see of the task was for installing or removing AV
		/// </summary>
		private static void OnTaskCompleted(PolicyStatus status)
		{
			// Finds the computer by the device id in the policy status. A non-positive result
			// stops the method, so telemetry is sent only for a known, directly targeted computer.
			Database.Database db = DBCache.db;
			var computerId = db.ExecuteScalarP("select Computer_Idn from Computer where DeviceId = ?", new object[] { status._devideId });

			if (computerId <= 0 || !IsTaskTargetedDevice(status._taskId, computerId))
			{
				// Telemetry should be sent only for tasks directly targeted to a device.
				return;
			}

			// This first read only checks that the task has overrides; GetTaskSettings reads and
			// parses the same column again.
			var data = db.ExecuteScalarPObj("SELECT Overrides FROM LD_TASK WHERE LD_TASK_IDN = ?", string.Empty, status._taskId).ToString();
			if (string.IsNullOrEmpty(data))
			{
				return;
			}

			var settings = GetTaskSettings(status._taskId);

			// look for install/remove policies and if found, write out a telemetry event
			bool sendTelemetryEvent = false;

			// The check for the Change Behavior property is not the way the UI determines whether or not to show the AV task behavior progress dialog.
			// however we will rely on this check for now, as edge cases where the user overrides a setting and does not specify change behaviors
			// becomes significantly more complicated to try to determine the exact type of task type detailed by the UI. This should be very rare.
			if (IsPropertyTrue(settings, "changebehaviors"))
			{
				// Any of these keys is enough, whatever its value, as long as changebehaviors is
				// true.
				if (settings.ContainsKey("EPSBehavior")
					 || settings.ContainsKey("KLBehavior")
					 || settings.ContainsKey("ob:AVNewBehavior")
					 || settings.ContainsKey("AgentBehavior"))
				{
					sendTelemetryEvent = true;
				}
			}

			//	Check if this is an install or uninstall AV task if the Change Behavior check failed to tell us otherwise.
			if ((IsPropertyTrue(settings, "installeps") || IsPropertyTrue(settings, "installav")
			    || IsPropertyTrue(settings, "installavnew") || IsPropertyTrue(settings, "removeeps")
			    || IsPropertyTrue(settings, "removeav") || IsPropertyTrue(settings, "removeoldavnew")
			    || IsPropertyTrue(settings, "removeavnew")))
			{
				// An install or remove flag set to true sends the event even when changebehaviors
				// was false.
				sendTelemetryEvent = true;
			}

			if (sendTelemetryEvent)
			{
				Telemetry.TrackEvent(Telemetry.Component.Administration, Telemetry.Functionality.AVPreferenceChanged, Telemetry.FunctionalityAction.None, settings);
			}
		}

		[SuppressMessage("Microsoft.Globalization", "CA1304:SpecifyCultureInfo", MessageId = "System.DateTime.Parse(System.String)")]
		public static bool SetPatchInstallStatus_DontSaveResults(int Computer_Idn, string patch, string status, int iStatus, int time, string currentUser, int type, ref CVResults results)
		{
			bool returnResult = false;
			try
			{
				DateTime dateTime;
				// A positive time is a time_t from the client; 0 or less uses the database's
				// current time.
				if (time > 0)
				{
					dateTime = Database.Database.TimeTToDateTime(time);
				}
				else
				{
					dateTime = DBCache.db.GetDate();
				}

				ArrayList cvd_params = new ArrayList();
				cvd_params.Add(iStatus);
				cvd_params.Add(Computer_Idn);
				cvd_params.Add(patch);

				// AV alerts load the AV settings and then fall through to the history record
				// below, without touching CVDetected.
				if (80 == type) // AV alert
				{
					ReadPatchSettingsValues();
				}
				else
				{
					// Policy status updates the server-targeted task tracking. A completed status
					// can send telemetry, and this type returns without a history record.
					if (type == 13) // policy status
					{
						var manager = new ServerTargetedApmTasks();
						manager.UpdateStatus(status);
						try
						{
							var statusItem = new PolicyStatus();
							if (statusItem.ParseStatusString(status) && statusItem._bCompleted)
							{
								OnTaskCompleted(statusItem);
							}
						}
						catch (Exception ex)
						{
							RollingLog.Log("ERROR: ParseStatusString failed: {0}", ex.Message);
						}

						return false;
					}
					// Status 30 marks a reboot as needed and 31 clears it; other statuses only get
					// the history record.
					if (type == 10) // reboot needed, policy complete
					{
						if (iStatus == 30)
							UpdateRebootNeeded(Computer_Idn, true);
						else if (iStatus == 31)
							UpdateRebootNeeded(Computer_Idn, false);
					}
					else
					{
						// The parameters go in as iStatus, Computer_Idn, patch, which is the order
						// of the three placeholders.
						DBCache.db.ExecuteNonQueryP("Update CVDetected SET PatchInstallSucceeded = ?, NumInstallTries = NumInstallTries + 1 WHERE Computer_Idn = ? AND Patch = ?", cvd_params.ToArray());

						// Update the static results but don't write it to the database
						try
						{
							// The first call loads results, and the ref parameter hands the same
							// object to later calls from UpdateActionHistory.
							if (results == null)
							{
								results = CVResults.Find(Computer_Idn);
							}
							if (results == null)
							{
								// Thrown and caught within this inner block. Only the in-memory
								// update is skipped; the CVDetected update has already run and the
								// history record is still written.
								throw new Exception(string.Format("ERROR: Couldn't find any CVResults for computer idn: {0}", Computer_Idn));
							}

							foreach (CVResult result in results.EntriesTable.Values)
							{
								// A case-sensitive ordinal match. Every matching entry is changed
								// and the install try count goes up by one for each.
								if (string.Compare(result.Patch, patch) == 0)
								{
									result.PatchInstallSucceeded = iStatus;
									result.PatchInstallStatus = status;
									result.PatchInstallDate = dateTime;
									++result.NumInstallTries;

									returnResult = true;
								}
							}
						}
						catch (Exception e)
						{
							RollingLog.Log(e.ToString());
						}
					}
				}
				// Negative types have already taken the CVDetected path above. Here the list is
				// reduced to the patch alone, and the smallest vulnerability type owning that
				// UniqueFilename becomes the type recorded.
				if (type < 0)
				{
					// We don't have a type, so look it up
					// We can't look it up in the CVDetected - ScanTask doesn't always write out PatchName
					// We can however look it up in the database from the patch name
					cvd_params.Clear();
					cvd_params.Add(patch);
					string typeQueryString = string.Format("SELECT min(type) FROM vulnerability WHERE vulnerability_idn in (SELECT vulnerability_idn FROM Patch where UniqueFileName = ?)", Computer_Idn);
					type = DBCache.db.ExecuteScalarStringParameters(typeQueryString, 0, cvd_params);
				}

				RollingLog.Log("Adding patch history record for idn: {3}. patch: '{0}', status: '{1}', currentUser: '{2}'", patch, status, currentUser, Computer_Idn);

				// Every path except policy status reaches here, so the install history gets a
				// record even when no CVResult matched.
				PatchInstallRecord pir = new PatchInstallRecord(Computer_Idn, patch, iStatus, dateTime, status, currentUser, type);
				pir.Save(DBCache.db);

			}
			catch (Exception e)
			{
				RollingLog.Log("SetPatchInstallStatus failed for computer idn: {0}.  {1}", Computer_Idn, e.Message);
			}
			return returnResult;
		}

		/// <summary>
		/// Builds one SQL query from the state, the type and a caller filter. Returns null if the
		/// query fails, and also if any row fails to load, because the Patch row constructor
		/// throws.
		/// </summary>
		public static ArrayList GetPatches(States state, VulnerabilityType type, string currentFilterSQL)
		{
			//Filter on patch state
			string WHERE_stmt = "";
			// The default left outer join keeps rules with no superseding vulnerability, whose v2
			// columns come back NULL.
			string FROM_stmt = "left outer join Vulnerability v2 on v2.Vul_ID = p.SupercededByVulID ";

			switch (state)
			{
				case States.Enabled:
					// Enabled means the rule is not ignored and its vulnerability has status 1 or
					// -2.
					WHERE_stmt = "AND p.Ignore = 0 AND v.Status in (1,-2) ";
					break;
				case States.Enabled_VulStatusAny:
					WHERE_stmt = "AND p.Ignore = 0 ";
					break;
				case States.Disabled:
					WHERE_stmt = "AND (p.Ignore = 1 OR v.Status not in (1,-2)) ";
					break;
				case States.EnabledAndSuperceded:
					// The superseded states replace the outer join with an inner join, so only
					// rules whose superseding vulnerability exists in a matching language (or
					// INTL) remain.
					FROM_stmt = ", Vulnerability v2 ";
					WHERE_stmt = "AND p.Ignore = 0 AND v.Status in (1,-2) ";
					WHERE_stmt += "AND p.SupercededByVulID = v2.Vul_ID and (v2.Status in (1,-2) OR v2.SupercededState > 0) AND (v2.Lang in (v.Lang, 'INTL') OR v.Lang = 'INTL') ";
					break;
				case States.Superceded:
					FROM_stmt = ", Vulnerability v2 ";
					WHERE_stmt = "AND p.Ignore = 0 ";
					WHERE_stmt += "AND p.SupercededByVulID = v2.Vul_ID and (v2.Status in (1,-2) OR v2.SupercededState > 0) AND (v2.Lang in (v.Lang, 'INTL') OR v.Lang = 'INTL') ";
					break;
				case States.EnabledAndReplacementNotFound:
					WHERE_stmt = "AND p.Ignore = 0 AND v.Status = 1 ";	// don't worry about vulnstatus = -2
					WHERE_stmt += "AND v.SupercededState > 0 AND p.SupercededByVulID is not NULL ";	// v.SupercededState only bitvector operations supported for Oracle
					// Oracle stores '' as NULL, so the is not NULL test above already covers it
					// there.
					if (!DBCache.db.IsOracle)
					{
						WHERE_stmt += "and p.SupercededByVulID != '' ";
					}
					WHERE_stmt += "and p.SupercededByVulID NOT in (select Vul_ID from Vulnerability v2 where (v2.Status = 1 OR v2.SupercededState > 0) and (v2.Lang in (v.Lang, 'INTL') OR v.Lang = 'INTL')) ";
					break;
				case States.All:
					break;
			}
			// The type filter is the last WHERE text added, and it is added with no trailing
			// space.
			if (type != VulnerabilityType.All)
			{
				WHERE_stmt += string.Format("AND v.Type = {0}", Convert.ToInt32(type));
			}
			try
			{
				ArrayList patchArray = new ArrayList();

                // currentFilterSQL is placed right after the built WHERE text, so it must start
                // with AND. A filter naming platform. also gets the platform and PatchToPlatform
                // tables in FROM.
                var database = DBCache.db;
				// if the curent filter uses platform's fields there is a need to reference these tables
				// otherwise the query fails because it finds no field (well, finds a patchtoplatform.prefix)
				if (!string.IsNullOrEmpty(currentFilterSQL) && currentFilterSQL.ToLower().Contains(" platform."))
					FROM_stmt += ", platform, PatchToPlatform p2p ";

				// IMPORTANT!!!!, if anyone change the order or add to the query, they need to modify PatchManagerStepThree\ManagementRule\ColumnSettings.
				string sqlCommand = string.Format(
						"SELECT DISTINCT v.Type, v.Status as VulnerabilityStatus, v.Severity, v.Lang, v.PublishDate, v.Fixable, v.Vendor, v.AutoFix, v.vulnerability_idn, v.Vul_ID, "
						+ "p.Patch_Idn, p.Vulnerability_Idn, p.UniqueFilename, p.InPatchDir, p.URL, p.Name, p.Ignore, p.Hash, p.Sha1, p.Sha256, p.FileSize, p.CanRunSilent, p.Download, "
						+ "p.Reboot, p.SupercededByVulID , v2.Autofix as SupercedingVulAutoFix, v2.Status as SupercedingVulStatus, p.DiscardPeriodHours"
						+ " From Vulnerability v, Patch p " + FROM_stmt +" WHERE v.vulnerability_idn = p.vulnerability_idn {0} {1} ORDER by p.Name"
					, WHERE_stmt, currentFilterSQL);

				DataTable dt = database.ExecuteDataTable(sqlCommand);
				if (dt == null)
					return null;
				foreach (DataRow row in dt.Rows)
				{
					// The column order of this SELECT does not matter to Fill, which reads by
					// name.
					Patch patch = new Patch(row);
					patchArray.Add(patch);
				}

				return patchArray;
			}
			catch
			{
				return null;
			}
		}

		public static ArrayList GetIncludedPatches()
		{
			return GetIncludedPatches(false);
		}

		public static ArrayList GetIncludedPatches(bool bDetectedOnly)
		{
			return GetIncludedPatches(bDetectedOnly, "");
		}

		/// <summary>
		/// Turns a list of Vulnerability objects or boxed ints into IN-list filters, querying in
		/// batches and joining the results. Any other element type fails the unboxing cast.
		/// </summary>
		public static ArrayList GetIncludedPatches(bool bDetectedOnly, ArrayList vulnerabilityIdnsFilter)
		{
			ArrayList includedPatches = new ArrayList();

			if (vulnerabilityIdnsFilter == null || vulnerabilityIdnsFilter.Count == 0)
				return GetIncludedPatches(bDetectedOnly, "");	//No filtering being requested.

			string combinedIndnList = "";
			int counter = 0;
			for(int index = 0; index < vulnerabilityIdnsFilter.Count; index++)
			{
				int idn;
				// Vulnerability objects give their ID, and every other element is unboxed as an
				// int.
				if( vulnerabilityIdnsFilter[index] is Vulnerability )
					idn = ((Vulnerability)vulnerabilityIdnsFilter[index]).ID;
				else	//	Assume its an integer
					idn = (int)vulnerabilityIdnsFilter[index];

				if (combinedIndnList.Length > 0)
					combinedIndnList += "," ;

				combinedIndnList += idn.ToString();

				counter++;
				// counter goes past 100 at the 101st id. For 250 ids the batches are 101, 101 and
				// 48, flushed at the last index.
				if( counter > 100 || index == vulnerabilityIdnsFilter.Count - 1 )	//	Query in batches in case the query engine
																					//  limits how big the in clause can be.
				{
					string filter = String.Format( "p.Vulnerability_Idn in ({0})", combinedIndnList );
					ArrayList patchResults = GetIncludedPatches( bDetectedOnly, filter );
					includedPatches.AddRange( patchResults );

					counter = 0;
					combinedIndnList = "";
				}
			}
			return includedPatches;
		}

		/// <summary>
		/// Returns the rules that are not ignored and whose vulnerability status is not 0, each
		/// with a count of computers where the patch was detected. Returns null on any failure.
		/// </summary>
		public static ArrayList GetIncludedPatches(bool bDetectedOnly, string additionalFilter)
		{
			//	Returns only the patches that are included for the currently selected vulnerabilities.
			try
			{
				ArrayList patchArray = new ArrayList();

                var database = DBCache.db;
				// Without bDetectedOnly one pass runs with no detection filter. With it, pass 0
				// takes detected types other than 5 and 8 and pass 1 takes all of type 8, so no
				// rule is returned twice.
				for (int i = 0; i < 2; i++)
				{
					string detectedSQL = "";
					if (bDetectedOnly)
					{
						if (i == 0)
						{
							// Keeps a vulnerability only if some CVDetected row names this rule's
							// UniqueFilename for it.
							detectedSQL = "AND (v.vulnerability_idn in (select v.vulnerability_idn from vulnerability v (nolock), CVDetected cv (nolock)\r\n" +
								"\t\t\t\t\t\t\t\t\t\t\tWHERE cv.Vulnerability_Idn = v.Vulnerability_Idn AND v.Type not in (5,8) AND cv.Patch = p.UniqueFilename))";
						}
						else
						{
							detectedSQL = "AND v.Type = 8";
						}
					}

					if (additionalFilter != null && additionalFilter.Length != 0)
						detectedSQL += " AND " + additionalFilter;

					string sqlCommand = string.Format("SELECT DISTINCT\r\n" +
						"\tp.Patch_Idn, p.Vulnerability_Idn, p.UniqueFilename, p.URL, p.Name, p.Ignore, p.Hash, p.Sha1, p.Sha256, p.FileSize, p.CanRunSilent, p.Download, p.Reboot,p.InPatchDir,\r\n" +
						"\tv.Vul_ID, v.Vendor, v.Lang, v.Type, p.DiscardPeriodHours,\r\n" +
						"\t(select count(cvdetected.computer_idn) from cvdetected where cvdetected.Vulnerability_Idn = v.Vulnerability_Idn AND v.Type <> 8 and cvdetected.Patch = p.UniqueFilename) as detectedCount\r\n" +
						"\tFROM Patch p (nolock), Vulnerability v (nolock)\r\n" +
						"\tWHERE v.vulnerability_idn = p.vulnerability_idn {0} AND v.Status <> 0\r\n" +
						"\tAND p.Ignore = 0"
						, detectedSQL);

					// The (nolock) hints are SQL Server syntax and are removed for Oracle.
					if (database.IsOracle)
						sqlCommand = sqlCommand.Replace("(nolock)", "");

					DataTable dt = database.ExecuteDataTable(sqlCommand);
					if (dt == null)
					{
						return null;
					}
					foreach (DataRow row in dt.Rows)
					{
						Patch patch = new Patch(row);
						patchArray.Add(patch);
					}
					// Ends after the first pass unless detected-only results were asked for.
					if (!bDetectedOnly)
						break;
				}
				return patchArray;
			}
			catch (Exception e)
			{
				RollingLog.Log("Patch.GetIncludedPatches failed: " + e.Message);
				return null;
			}
		}

		/// <summary>
		/// Replaces the in-memory registry list with the rule's VA_Registry rows, in key order.
		/// Fails for unsaved rules and for failed queries, reporting a progress event in the second
		/// case.
		/// </summary>
		public bool UpdateAssociatedRegKeysFromOldDatabaseSchema()
		{
			if (this.ID <= 0)
			{
				return false;
			}
			try
			{
                var database = DBCache.db;
				DataTable dt = database.ExecuteDataTable(string.Format("Select * from VA_Registry r WHERE r.Patch_idn = {0} ORDER BY r.VA_Registry_Idn", this.ID));

				if (dt == null)
				{
					ProgressEvent.TriggerEvent(ProgressEventTypes.FailedButContinuing,
						PatchResources.GetString("ProgressEvent.FailedToUpdateRegistry1"));
					return false;
				}

				// Assigned to the field, so the blob loaded earlier in UpgradeFrom81Schema is not
				// read again here.
				_associatedRegistryKeyXMLs = new ArrayList();
				foreach (DataRow row in dt.Rows)
				{
					VA_RegistryXML rkeyxml = new VA_RegistryXML(new VA_Registry(row));
					_associatedRegistryKeyXMLs.Add(rkeyxml);
				}

				return true;
			}
			catch (Exception e)
			{
				ProgressEvent.TriggerEvent(ProgressEventTypes.FailedButContinuing,
					string.Format(PatchResources.GetString("ProgressEvent.FailedToUpdateRegistry2"), e.Message));
				return false;
			}
		}

		/// <summary>
		/// The VA_File version of the registry reader above; it replaces the in-memory file list
		/// the same way.
		/// </summary>
		public bool UpdateAssociatedFilesFromOldDatabaseSchema()
		{
			if (this.ID <= 0)
			{
				return false;
			}
			try
			{
                var database = DBCache.db;
				DataTable dt = database.ExecuteDataTable(string.Format("Select * from VA_File f WHERE f.Patch_idn = {0} ORDER BY f.VA_File_Idn", this.ID));

				if (dt == null)
				{
					ProgressEvent.TriggerEvent(ProgressEventTypes.FailedButContinuing,
						PatchResources.GetString("ProgressEvent.FailedToUpdateFile1"));
					return false;
				}

				this._associatedFileXMLs = new ArrayList();
				foreach (DataRow row in dt.Rows)
				{
					VA_FileXML fileXML = new VA_FileXML(new VA_File(row));
					_associatedFileXMLs.Add(fileXML);
				}

				return true;
			}
			catch (Exception e)
			{
				ProgressEvent.TriggerEvent(ProgressEventTypes.FailedButContinuing,
					string.Format(PatchResources.GetString("ProgressEvent.FailedToUpdateFile2"), e.Message));
				return false;
			}
		}

		/// <summary>
		/// Unwraps each VA_FileXML into the VA_File it holds. The getter used loads the blob first.
		/// </summary>
		public virtual ArrayList GetAssociatedFiles()
		{
			if (this.AssociatedFileXMLs == null)
				return null;

			ArrayList files = new ArrayList();
			foreach (VA_FileXML fXML in this.AssociatedFileXMLs)
			{
				files.Add(fXML._f);
			}
			return files;
		}

		/// <summary>
		/// Unwraps each VA_RegistryXML into the VA_Registry it holds, in stored order.
		/// </summary>
		public virtual ArrayList GetAssociatedRegKeys()
		{
			if (this.AssociatedRegistryKeyXMLs == null)
				return null;
			
			ArrayList regKeys = new ArrayList();
			foreach (VA_RegistryXML rkXML in this.AssociatedRegistryKeyXMLs)
			{
				regKeys.Add(rkXML._r);
			}
			return regKeys;
		}

		/// <summary>
		/// Returns one PatchProduct per link row. Returns null for an unsaved rule and for any
		/// query failure, which AssociatedProductIDs turns into an empty list.
		/// </summary>
		public virtual ArrayList GetAssociatedProducts()
		{
			if (this.ID <= 0)
			{
				return null;
			}
			try
			{
				ArrayList productArray = new ArrayList();

                var database = DBCache.db;
				DataTable products = database.ExecuteDataTable(string.Format("Select p.*, " + PatchProduct.ColumnsToGet 
					+ " from PatchToPatchProduct p, PatchProduct pp WHERE p.Patch_idn = {0} AND p.PatchProduct_Idn = pp.PatchProduct_Idn", this.ID));

				if (products == null)
					return null;

				foreach (DataRow row in products.Rows)
				{
					PatchProduct associatedProduct = new PatchProduct(row);
					productArray.Add(associatedProduct);
				}

				return productArray;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Runs the same query as GetAssociatedProducts but returns the trimmed Prod_ID text
		/// straight from each row, without the cache that AssociatedProductIDs keeps.
		/// </summary>
		public virtual ArrayList GetAssociatedProductIDs()
		{
			if (this.ID <= 0)
			{
				return null;
			}
			try
			{
				ArrayList productIDArray = new ArrayList();

                var database = DBCache.db;
				DataTable productIDs = database.ExecuteDataTable(string.Format("Select p.*, " + PatchProduct.ColumnsToGet 
					+ " from PatchToPatchProduct p, PatchProduct pp WHERE p.Patch_idn = {0} AND p.PatchProduct_Idn = pp.PatchProduct_Idn", this.ID));
				
				if (productIDs == null)
					return null;

				foreach (DataRow row in productIDs.Rows)
				{
					// Trimmed, as text comparisons on product ids would otherwise be affected by
					// padding in the column.
					productIDArray.Add(row["Prod_ID"].ToString().Trim());
				}

				return productIDArray;
			}
			catch
			{
				return null;
			}
		}

		public bool AssociateWithPlatform(string prefixName)
		{
			// An unknown prefix gets a new Platform, named by GetSupportedLinuxPlatformName, and
			// saved before the link is made. A failed save returns false without linking.
			Platform p = Platform.Find(prefixName);
			if (p == null)
			{
				// First look for valid OS prefix
				p = new Platform(Platform.GetSupportedLinuxPlatformName(prefixName), prefixName);
				if (!p.Save())
				{
					RollingLog.Log("Patch.AssociateWithPlatform failed to find platform " + prefixName);
					return false;
				}
			}
			return AssociateWithPlatform(p.ID);
		}

		/// <summary>
		/// Adds the PatchToPlatform link only when it is missing, so calling this again is harmless
		/// and still returns true.
		/// </summary>
		public bool AssociateWithPlatform(int platformID)
		{
			try
			{
                var database = DBCache.db;

				DataRow row = database.ExecuteRow(string.Format("SELECT Patch_Idn from PatchToPlatform WHERE Patch_Idn = {0} AND Platform_Idn = {1}", this.ID, platformID));
				// The existence check and the insert are two separate statements.
				if (row == null)
				{
					database.ExecuteInsertP("PatchToPlatform", new string[] { "Patch_Idn", "Platform_Idn" },
								new object[] { this.ID, platformID });
				}
				return true;
			}
			catch (Exception e)
			{
				RollingLog.Log(string.Format("Patch.AssociateWithPlatform failed for produc t {0}: {1}", this.Name, e.Message));
				return false;
			}
		}

		/// <summary>
		/// Returns the linked Platform rows, null for an unsaved rule, a null table or an
		/// exception, the last being logged.
		/// </summary>
		public virtual ArrayList GetAssociatedPlatforms()
		{
			if (this.ID <= 0)
			{
				return null;
			}
			try
			{
				ArrayList prefixArray = new ArrayList();

                var database = DBCache.db;
				DataTable prefixes = database.ExecuteDataTable(string.Format("Select * from PatchToPlatform p, Platform f WHERE p.Patch_idn = {0} AND p.Platform_Idn = f.Platform_Idn", this.ID));
				
				if (prefixes == null)
					return null;

				foreach (DataRow row in prefixes.Rows)
				{
					Platform associatedPlatform = new Platform(row);
					prefixArray.Add(associatedPlatform);
				}

				return prefixArray;
			}
			catch (Exception e)
			{
				RollingLog.Log("Patch.GetAssociatedPlatforms failed: " + e.Message);
				return null;
			}
		}

		private VulnerabilityXML _associatedVulnerabilityXML;
		/// <summary>
		/// Built on first read from the vulnerability row and cached. It stays null while
		/// Vulnerability_Idn is 0 or less.
		/// </summary>
		public VulnerabilityXML AssociatedVulnerabilityXML
		{
			get
			{
				if (_associatedVulnerabilityXML == null
					&& this.Vulnerability_Idn > 0)
				{
					_associatedVulnerabilityXML = new VulnerabilityXML(GetAssociatedVulnerability());
				}
				return _associatedVulnerabilityXML;
			}
			set
			{
				_associatedVulnerabilityXML = value;
			}
		}

		public Vulnerability GetAssociatedVulnerability()
		{
			return Vulnerability.Find(Vulnerability_Idn);
		}

		/// <summary>
		/// Keeps rules with a non-empty name that are not Informational and not repairable without
		/// a file. A * name with CanRepair false still passes, unlike with HasDownloadableFile.
		/// </summary>
		public static ArrayList GetDownloadablePatches(ArrayList patchList)
		{
			ArrayList downloadablePatches = new ArrayList();
			foreach (Patch p in patchList)
			{
				if (p.UniqueFilename != null
					&& p.UniqueFilename.Length != 0
					&& !p.CanRepairWithoutPatch
					&& p.Type != VulnerabilityType.Informational)
				{
					downloadablePatches.Add(p);
				}
			}
			return downloadablePatches;
		}

		/// <summary>
		/// Loads the computer's CVResults on every call. It looks for an entry marked PDYes whose
		/// Patch equals this UniqueFilename under the culture-sensitive string.CompareTo.
		/// </summary>
		public bool DoesComputerHavePatchInstalled(int idn)
		{
			CVResults results = CVResults.Find(idn);
			if (results == null)
				return false;

			foreach (CVResult result in results.EntriesTable.Values)
			{
				if (result.PatchDetected == Vulnerability.PatchDetectedEnum.PDYes && result.Patch.CompareTo(this.UniqueFilename) == 0)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Empty or null sets throw instead of searching all computers. Each id loads its own
		/// CVResults, so the cost grows with the set.
		/// </summary>
		public List<int> GetComputerIDsWithPatchInstalled(List<int> fromSet)
		{
			List<int> results = new List<int>();
			if (fromSet == null || fromSet.Count == 0)
				throw new Exception("GetComputerIDsWithPatchInstalled does not support searching the entire computer list");

			foreach (int idn in fromSet)
			{
				if (DoesComputerHavePatchInstalled(idn))
					results.Add(idn);
			}
			return results;
		}

		/// <summary>
		/// Matches uniqueName against either UniqueFilename or Name, within one Vul_ID and
		/// language. Only the first returned row is used, and no match or an error gives null.
		/// </summary>
		public static Patch Find(string Vul_ID, string uniqueName, string lang)
		{
			try
			{
                var database = DBCache.db;

				string sqlCommand = "SELECT distinct p.Patch_Idn, p.Vulnerability_Idn, p.UniqueFilename, "
					+ "p.InPatchDir, p.URL, p.Name, p.Ignore, p.Hash, p.Sha1, p.Sha256, p.FileSize, p.CanRunSilent, "
					+ "p.Download, p.Reboot, v.Vendor, v.Lang "
					+ "FROM Patch p, Vulnerability v WHERE p.Vulnerability_Idn = v.Vulnerability_Idn AND v.VUL_ID = ? AND "
					+ "(p.UniqueFilename = ? OR p.Name = ?) AND v.Lang = ?";

				DataTable dt = database.ExecuteDataTableP(sqlCommand, Vul_ID, uniqueName, uniqueName, lang);
				
				if (dt == null || dt.Rows.Count < 1)
					return null;

				Patch patch = new Patch(dt.Rows[0]);

				return patch;
			}
			catch (Exception e)
			{
				RollingLog.Log("Patch.Find failed: " + e.ToString());
				return null;
			}
		}

		/// <summary>
		/// The same lookup without a name, so a vulnerability with several rules returns whichever
		/// row comes first.
		/// </summary>
		public static Patch Find(string Vul_ID, string lang)
		{
			try
			{
                var database = DBCache.db;

				string sqlCommand = "SELECT distinct p.Patch_Idn, p.Vulnerability_Idn, p.UniqueFilename, "
					+ "p.InPatchDir, p.URL, p.Name, p.Ignore, p.Hash, p.Sha1, p.Sha256, p.FileSize, p.CanRunSilent, "
					+ "p.Download, p.Reboot, v.Vendor, v.Lang "
					+ "FROM Patch p, Vulnerability v WHERE p.Vulnerability_Idn = v.Vulnerability_Idn AND v.VUL_ID = ? AND v.Lang = ?";

				DataTable dt = database.ExecuteDataTableP(sqlCommand, Vul_ID, lang);
				
				if (dt == null || dt.Rows.Count < 1)
					return null;

				Patch patch = new Patch(dt.Rows[0]);

				return patch;
			}
			catch (Exception e)
			{
				RollingLog.Log("Patch.Find failed: " + e.ToString());
				return null;
			}
		}

		/// <summary>
		/// Copies a rule into a new unsaved-looking object that keeps the same ID. List items are
		/// cloned one by one, while SupercededBy and the vulnerability XML are shared references.
		/// Any exception returns null.
		/// </summary>
		public object Clone()
		{
			Patch newPatch = new Patch();
			newPatch.ID = this.ID;

			// Set first so the new object's getters, used below to add items, never load its blob
			// from the database over the copied values.
			newPatch._gotBlobData = true;

			try
			{
				if (this.AssociatedFileXMLs != null)
				{
					newPatch.AssociatedFileXMLs = new ArrayList();
					foreach (VA_FileXML fileXml in AssociatedFileXMLs)
					{
						newPatch.AssociatedFileXMLs.Add(fileXml.Clone());
					}
				}
				if (this.AssociatedRegistryKeyXMLs != null)
				{
					newPatch.AssociatedRegistryKeyXMLs = new ArrayList();
					foreach (VA_RegistryXML regKeyXML in AssociatedRegistryKeyXMLs)
					{
						newPatch.AssociatedRegistryKeyXMLs.Add(regKeyXML.Clone());
					}
				}
				// Reading these two properties on the source may run database queries for the
				// products and platforms.
				if (this.AssociatedProductIDs != null)
				{
					newPatch.AssociatedProductIDs = new ArrayList();
					foreach (string idm in AssociatedProductIDs)
					{
						newPatch.AssociatedProductIDs.Add(idm.Clone());
					}
				}
				if (this.AssociatedPlatformPrefixes != null)
				{
					newPatch.AssociatedPlatformPrefixes = new ArrayList();
					foreach (string prefix in AssociatedPlatformPrefixes)
					{
						newPatch.AssociatedPlatformPrefixes.Add(prefix.Clone());
					}
				}
				if (this.Commands != null)
				{
					newPatch.Commands = new ArrayList();
					foreach (PatchCommand cmd in Commands)
					{
						newPatch.Commands.Add(cmd.Clone());
					}
				}

				if (this.CustomVariables != null)
				{
					newPatch.CustomVariables = new ArrayList();
					foreach (CustomVariableXML cv in CustomVariables)
					{
						newPatch.CustomVariables.Add(cv.Clone());
					}
				}

				if (this.AdditionalFiles != null)
				{
					newPatch.AdditionalFiles = new List<AdditionalFile>();
					foreach (AdditionalFile af in AdditionalFiles)
					{
						newPatch.AdditionalFiles.Add(af.Clone());
					}
				}

				if (this.QueryFilter != null)
				{
					newPatch.QueryFilter = String.Copy(this.QueryFilter);
				}

				if (this.Processes != null)
				{
					newPatch.Processes = new List<string>();
					foreach (string process in this.Processes)
					{
						newPatch.Processes.Add(String.Copy(process));
					}
				}

				if (this.AdditionalConfig != null)
				{
					newPatch.AdditionalConfig = new List<NameValuePair>();
					foreach (NameValuePair nvp in this.AdditionalConfig)
					{
						newPatch.AdditionalConfig.Add(nvp.Clone());
					}
				}

				newPatch.DisableWow64Redirect = this.DisableWow64Redirect;

				if (this.PreInstall != null)
				{
					newPatch.PreInstall = new List<string>();
					foreach (string preInstall in this.PreInstall)
					{
						newPatch.PreInstall.Add(String.Copy(preInstall));
					}
				}

				if (this.ReturnCodeTemplate != null)
				{
					newPatch.ReturnCodeTemplate = this.ReturnCodeTemplate;
				}

				newPatch.RunAsUser = this.RunAsUser;

				newPatch.UACElevation = this.UACElevation;

				// Assumes the source's UninstallInfo and Advanced are not null, which loading the
				// blob ensures.
				newPatch.UninstallInfo = (PatchUninstallXML)UninstallInfo.Clone();

				newPatch.Advanced = (ScriptXML)Advanced.Clone();

				newPatch.Comments = Comments;
				newPatch.Name = Name;
				newPatch.UniqueFilename = UniqueFilename;
				newPatch.Hash = Hash;
				newPatch.Sha1 = Sha1;
				newPatch.Sha256 = Sha256;
				newPatch.Size = Size;
				newPatch.Name = Name;
				newPatch.URL = URL;
				newPatch.Vul_ID = Vul_ID;
				newPatch.Lang = Lang;
				newPatch.Vendor = Vendor;
				newPatch.Vulnerability_Idn = Vulnerability_Idn;
				newPatch.State = State;

				newPatch.CanRunSilent = CanRunSilent;
				newPatch.Download = Download;
				newPatch.Reboot = Reboot;
				newPatch._associatedVulnerabilityXML = _associatedVulnerabilityXML;
				newPatch.CanRepair = CanRepair;
				newPatch.SupercededBy = SupercededBy;
				newPatch.VulnerabilityStatus = VulnerabilityStatus;
				newPatch.SupercedingVulStatus = SupercedingVulStatus;

				newPatch.AutoFix = AutoFix;
				newPatch.SupercedingVulAutoFix = SupercedingVulAutoFix;
				newPatch.InPatchDir = InPatchDir;

				newPatch.DiscardPeriodHours = DiscardPeriodHours;
			}
			catch (Exception)
			{
				return null;
			}

			return newPatch;
		}

		/// <summary>
		/// Builds a file name that is unique for each URL and name pair. "setup.exe" gives
		/// "setup.", then the base64 checksum of url plus filename with / changed to _, + changed
		/// to - and = padding trimmed, then ".exe".
		/// </summary>
		public static string MakeUniqueFilename(string url, string filename)
		{
			string result = url + filename;

			// The checksum covers the ASCII bytes of url and filename together, so the same file
			// name under a different URL gets a different result.
			CRC32 calculator = new CRC32();
			byte[] buffer = calculator.ComputeHash(Encoding.ASCII.GetBytes(result));

			result = Convert.ToBase64String(buffer);

			// Changing / and + keeps the base64 text usable in file paths and URLs.
			result = result.Replace("/", "_");
			result = result.Replace("+", "-");
			result = result.TrimEnd('=');

			// Only the last dot splits off the extension, so "a.b.msi" keeps "a.b" as its stem.
			int index = filename.LastIndexOf(".");

			string ext = "";
			// A name with no dot, or whose only dot is first, gets an empty extension, so ".cfg"
			// becomes ".cfg.", then the checksum, then a trailing dot.
			if (index > 0)
			{
				ext = filename.Substring(index + 1);
				filename = filename.Substring(0, index);
			}

			return filename + "." + result + "." + ext;
		}

		/// <summary>
		/// Uses the rule's Name as the file name part, and through the setter also sets CanRepair.
		/// </summary>
		public void CalculateUniqueFilename()
		{
			this.UniqueFilename = Patch.MakeUniqueFilename(this.URL, this.Name);
		}

		/// <summary>
		/// Install commands, held in the blob and loaded through the Commands getter.
		/// </summary>
		protected ArrayList _commands;	//	PatchCommand objects
		public ArrayList Commands
		{
			get
			{
				GetBlobData();
				return _commands;
			}
			set
			{
				_commands = value;
			}
		}
		/// <summary>
		/// NO_OP commands are dropped. The command is added to the field without loading the blob,
		/// so on a saved rule not yet loaded, the next Commands read replaces the list with the
		/// stored one.
		/// </summary>
		public void AddCommand(PatchCommand command)
		{
			// If we don't want a state, skip it
			if (command.Type == "NO_OP")
			{
				return;
			}
			if (this._commands == null)
			{
				this._commands = new ArrayList();
			}
			this._commands.Add(command);
		}
		/// <summary>
		/// Uses the UninstallInfo getter, which loads the blob first, so the command joins the
		/// stored uninstall list.
		/// </summary>
		public void AddUninstallCommand(PatchCommand command)
		{
			// If we don't want a state, skip it
			if (command.Type == "NO_OP")
			{
				return;
			}
			if (this.UninstallInfo == null)
			{
				this.UninstallInfo = new PatchUninstallXML();
			}
			if (this.UninstallInfo.Commands == null)
			{
				this.UninstallInfo.Commands = new ArrayList();
			}
			this.UninstallInfo.Commands.Add(command);
		}
		/// <summary>
		/// Moves a downloaded file between the grouped and flat layouts when the grouping setting
		/// has changed. It moves only when the old copy exists and the new path is free.
		/// </summary>
		internal void EnsurePatchIsInCorrectFolder()
		{
			string oldLocationPath;
			string newLocationPath;

			// The current setting chooses the target; the other layout is where an older download
			// would be.
			if (PatchSources.Sources.GroupPatchesByLangVendor)
			{
				oldLocationPath = this.LocalPathNotGroupedByLangVendor;
				newLocationPath = this.LocalPathGroupedByLangVendor;
			}
			else
			{
				oldLocationPath = this.LocalPathGroupedByLangVendor;
				newLocationPath = this.LocalPathNotGroupedByLangVendor;
			}

			if (File.Exists(oldLocationPath) && !File.Exists(newLocationPath))
			{
				try
				{
					//  Move the file to its new location.
					CyviVia.ManagementSuite.Data.ProgressEvent.TriggerEvent(ProgressEventTypes.LogOnly,
						string.Format(PatchResources.GetString("Event.MovingFile"), oldLocationPath, newLocationPath));

					// File.Move throws if the target folder does not exist; the catch below
					// reports that as a progress event, and InPatchDir is not changed.
					File.Move(oldLocationPath, newLocationPath);

					//  Update the InPatchDir flag in the database.
					this.SetInPatchDir(true);
				}
				catch (Exception ex)
				{
					CyviVia.ManagementSuite.Data.ProgressEvent.TriggerEvent(ProgressEventTypes.FailedButContinuing,
						string.Format(PatchResources.GetString("Event.CantMoveFile"), oldLocationPath, newLocationPath, ex.Message));
				}
			}
		}

		//	Additional file cache is filled the first time someone needs to use it,
		//	so we don't request all commands out of the database
		//	every time a patch object is filled.
		//	The cached is cleared when ScanTask's CheckDownloads
		//	function is called.  The cache should be reloaded after CheckDownloads
		//	has completed its Find and Clean up process.
		static Dictionary<string, bool> _additionalFileCache = null;
		/// <summary>
		/// The next IsAdditionalFile call rebuilds the cache from the database.
		/// </summary>
		public static void ClearAdditionalFileCache()
		{
			_additionalFileCache = null;
		}

		/// <summary>
		/// Reads every rule's blob into a temporary Patch and records each additional file's bare
		/// name in lower case, so lookups ignore both case and folder.
		/// </summary>
		public static void LoadAdditionalFileCache()
		{
			_additionalFileCache = new Dictionary<string, bool>();
			RollingLog.Log("Loading 'additional file' cache");

			//  We don't want the 'Orphan file cleanup'
			//  feature to clean things like SPRollup2k3sp1.cab because
			//  we need it for the Advanced/detect script on another
			//  patch.  We need to consider this unique filename to
			//  be "Not downloadable".
			string sql = string.Format("Select Commands from Patch p");
			// No filter is used: the blob of every row, enabled or not, is read and deserialized.
			DataTable dt = DBCache.db.ExecuteDataTable(sql);
			foreach (DataRow row in dt.Rows)
			{
				Patch pTemp = new Patch();
				// pTemp has ID -1, so its getters never query the database and only see what this
				// row holds.
				pTemp.GetBlobDataFromRow(row);

				if (pTemp.AdditionalFiles != null && pTemp.AdditionalFiles.Count > 0)
				{
					foreach (AdditionalFile af in pTemp.AdditionalFiles)
					{
						// Setting the key by index lets the same name from several rules count
						// once.
						_additionalFileCache[StreamHelper.GetFilename(af.Filename).ToLower()] = true;
					}
				}
			}
		}

		//	Tells us whether the given filename matches
		//	the filename of additional file used by other
		//	patches.
		public static bool IsAdditionalFile(string filename)
		{
			//	Load the additional files cache if it hasn't
			//	been loaded already.
			if (_additionalFileCache == null)
			{
				LoadAdditionalFileCache();
			}

			// The given name is only lowercased, not stripped of folders, so callers must pass a
			// bare file name to match the stored keys.
			return _additionalFileCache.ContainsKey(filename.ToLower());
		}

		// Rule 4 (downloads) 
		// Checks if a downloadable patch is still active
		// Please align these rules with the same in CheckDownloads.cs
		internal static bool ShouldBeCleanedUp(string filename)
		{
			// Decides whether a downloaded file no longer belongs to any active rule. Any check
			// that finds a use returns false early, so the file is kept.
			if (!PatchSources.Sources.DeleteOrphanPatches)
			{
				return false;
			}

			// Files needed by other rules' additional files are always kept.
			if (IsAdditionalFile(filename))
			{
				RollingLog.Log("'{0}' matches the filename of an 'additional file'.  Will not consider for deletion.", filename);
				return false;
			}

            // Counts rules that are not ignored, whose vulnerability status is not 0 and whose
            // UniqueFilename equals the file name, ignoring case.
            string sql = "Select count (p.patch_idn) from Patch p, vulnerability v where p.Vulnerability_Idn = v.Vulnerability_Idn AND LOWER(?) = LOWER(p.UniqueFilename) AND p.Ignore = 0 AND v.Status <> 0";

            // With MaxPatchAgeToKeep at 30, only vulnerabilities published in the last 30 days
            // count as keeping the file.
            if (PatchSources.Sources.MaxPatchAgeToKeep > 0)
            {
                sql += string.Format(" AND v.PublishDate >= {0}", DBCache.db.PrepToString(DateTime.Now - new TimeSpan(PatchSources.Sources.MaxPatchAgeToKeep, 0, 0, 0)));
            }

            // -1 is passed as the default result, which is not above 0, so a failed count does not
            // keep the file.
            if (0 < DBCache.db.ExecuteScalarP(sql, -1, filename))
            {
				return false;
            }

			// Under an age limit, a file that some computer still reports in CVDetected is kept
			// even if its rule is old.
			if (PatchSources.Sources.MaxPatchAgeToKeep > 0 && DBCache.db.ExecuteScalarP("Select count(CVDetected_Idn) from CVDetected where LOWER(Patch) = LOWER(?)", -1, filename) > 0)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Gives a rule with no real file a * name built as "*" plus vul_id, an underscore and
		/// Name, such as "*V1_Rule". It goes through the setter, so CanRepair becomes true. Real
		/// file names are left alone.
		/// </summary>
		public void RegenerateFakeUniqueNameFromRuleName(string vul_id)
		{
			if (String.IsNullOrEmpty(UniqueFilename) || UniqueFilename.StartsWith("*"))
				UniqueFilename = "*" + vul_id + "_" + Name;
		}
	}
}

using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using System.Data;

namespace CyviVia.ManagementSuite.PatchBiz
{
	/// <summary>
	/// This class represents an IAVA record.  The IAVM is the unique key for IAVA records.
	/// The VUL_Id is a separate key for these records.  An IAVA record may refer to several
	/// Vulnerabilities, and a Vulnerability may be referenced by many IAVA records.
	/// </summary>
	public class IAVA : DBSaveable, IComparable
	{
		[EColumn, XmlIgnoreAttribute]
		public int IAVA_Idn = -1;
		[EColumn]
		public string IAVM;
		[EColumn]
		public string Title;
		[EColumn]
		public DateTime ReleaseDate;
		[EColumn]
		public int IAVASeverity_ID;
		[EColumn(true), XmlIgnoreAttribute]
		public string Vul_ID;

		private static Dictionary<int, string> SeverityMap = new Dictionary<int,string>();
		/// <summary>
		/// Returns the computed severity value based on the IAVASeverity_ID and the IAVASeverity table.
		/// </summary>
		public string Severity
		{
			get
			{
				// The fallback names are seeded only while the map is empty; once
				// BuildIAVADictionary has copied the IAVASeverity table in, those display names
				// are kept.
				if (SeverityMap.Keys.Count == 0)
				{
					SeverityMap = new Dictionary<int, string>();
					SeverityMap[1] = "Category I";
					SeverityMap[2] = "Category II";
					SeverityMap[3] = "Category III";
					SeverityMap[99] = "Unknown";
				}

				string value;
				// Any ID missing from the map, including 0 on a record never loaded, reads as the
				// entry under key 99, or "Unknown" when that key is absent.
				if (!SeverityMap.TryGetValue(IAVASeverity_ID, out value) && !SeverityMap.TryGetValue(99, out value))
				{
					value = "Unknown";
				}
				return value;
			}
		}

		/// <summary>
		/// Removes the existing IAVA Dictionary, causing it to be recreated on the next request.
		/// </summary>
		public static void RemoveIAVADictionary()
		{
			// The next read of IAVADictionary rebuilds it from the database, so edits made outside
			// SaveIAVAForVul_ID become visible.
			DBCache.CoreData.Remove("IAVADictionary");
		}

		/// <summary>
		/// Construct the Dictionary linking Vul_ID values to IAVA records.  We do this by
		/// loading all IAVA records from the DB and associating each with its (possibly) 
		/// many Vul_IDs.  This object is lazy initialized and cached.
		/// </summary>
		static private IAVADictionary BuildIAVADictionary()
		{
			// Update the list of (at the time of writing) three severity values.
            DataTable dt = DBCache.db.ExecuteDataTable("Select * from IAVASeverity");
			// Rows here overwrite the fallback names, and any extra severity IDs in the table are
			// added to the map.
			foreach (DataRow row in dt.Rows)
			{
				int ID = row.GetInt("IAVASeverity_ID");
				string name = row.GetString("DisplayName");
				SeverityMap[ID] = name;
			}

			// This is the dictionary of IAVM > list of IDs
			IAVADictionary dictionary = new IAVADictionary();

			// For all records, create a lookup from Vul_ID to IAVA Record.
            List<IAVA> allIAVA = DB.Load<IAVA>("select distinct i.IAVA_Idn, i.IAVM, i.Title, i.ReleaseDate, i.IAVASeverity_ID, tuple.Vul_ID From IAVA i, IAVAtoVulID tuple where i.IAVA_Idn = tuple.IAVA_Idn order by i.IAVA_Idn", DBLoadSaveLevel.Core);
            // The query yields one row per IAVA and Vul_ID pair, so an IAVA linked to three
            // vulnerabilities appears in three lists, each time as a separate object.
            foreach (IAVA record in allIAVA)
            {
                List<IAVA> patchList = null;
				if (! dictionary.TryGetValue(record.Vul_ID, out patchList))
				{   // Allocate a list if needed.
					patchList = new List<IAVA>();
					dictionary[record.Vul_ID] = patchList;
				}
				patchList.Add(record);
			}
			return dictionary;
		}

		public static IAVADictionary IAVADictionary
		{
			get
			{
				// Built lazily on first use and cached under "IAVADictionary" by DBCache; the 60
				// is passed as that cache's lifetime setting.
				return DBCache.GetCoreDataItem<IAVADictionary>("IAVADictionary", delegate() { return BuildIAVADictionary(); }, 60);
			}
		}

		[XmlIgnore]
		public int ID
		{
			get
			{
				return IAVA_Idn;
			}
			set
			{
				IAVA_Idn = value;
			}
		}

		public string IDColumnName
		{
			get
			{
				return "IAVA_Idn";
			}
		}

		public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
		{
		}

		public string TableName
		{
			get
			{
				return "IAVA";
			}
		}

		/// <summary>
		/// Finds all IAVA records associated with a given Vulnerability ID.
		/// </summary>
		public static List<IAVA> LoadIAVAForVul_ID(string vulid)
		{
			List<IAVA> list;
			IAVADictionary dictionary = IAVADictionary;
			// Callers lock the dictionary itself while reading or replacing lists, since the
			// cached instance is shared.
			lock (dictionary)
			{
				if (!dictionary.TryGetValue(vulid, out list))
				{
					list = new List<IAVA>();
				}
			}
			// The returned list is the cached one when found, so changing it changes the cache.
			return list;
		}

		/// <summary>
		/// Saves a single IAVA record, and associates it with the VulnerabilityID if it
		/// is not already.
		/// </summary>
		internal int Save(string vulid)
		{
			// The ID is reset so the record is always matched by IAVM, never by an ID it came
			// with.
			this.ID = -1;
			bool save = true;
			IAVA current = DB.LoadWithColumnValue<IAVA>(DBLoadSaveLevel.Core, "IAVM", IAVM);
			if (current != null)
			{
				// Because ID was just set to -1, this merge branch only runs if ID is changed
				// before this check.
				if (ID > 0 && ID != current.ID)
				{
					RollingLog.Log("WARNING: Duplicate IAVA records found matching IAVM '{0}'.  Existing idn: {1}.  Deleting idn {2}.",
						this.IAVM, current.ID, this.ID);
                    // Links are moved to the surviving record before the duplicate row is deleted,
                    // so no IAVAtoVulID row points at a missing IAVA.
                    DBCache.db.ExecuteNonQueryP("Update IAVAToVulID set IAVA_Idn = ? WHERE IAVA_Idn = ?", current.ID, ID);
                    DBCache.db.ExecuteDelete("IAVA", ID);
				}
				ID = current.ID;
				// Equality goes by ToString, so IAVM, Title, severity name and short date decide
				// it; Vul_ID and ID do not.
				if (this.CompareTo(current) == 0) // It's the same.  No need to save.
				{
					save = false;
				} else
				{
					RollingLog.Log("Changing an existing IAVA record.\r\n   Old: {0},\r\n   New: {1}", current, this);
				}
			}
			if (save)
			{
				this.ID = DB.Save(this);
			}

			if (this.ID > 0 && !string.IsNullOrEmpty(vulid))
			{
				// The link is added only when none exists, so calling Save twice with the same
				// vulid leaves one row.
				if (0 >= DBCache.db.ExecuteScalarP("Select count(*) from IAVAtoVulID where IAVA_Idn = ? AND Vul_ID = ?", 0, ID, vulid))
				{
					DBCache.db.ExecuteNonQueryP("Insert into IAVAtoVulID (IAVA_Idn, Vul_ID) values (?, ?)", -1, ID, vulid);
				}
			}
			return this.ID;
		}

		/// <summary>
		/// It removes entries from the IAVA table that aren't attached to
		/// active Vulnerability records.
		/// </summary>
		public static void RemoveUnreferencedIAVA()
		{
			// Remove cross-table entries for vulnerabilities that don't exist.
            DBCache.db.ExecuteNonQuery("Delete from IAVAtoVulID where VUL_ID not in (Select Vul_ID from Vulnerability)");
			// Remove IAVA table entries for IAVAs that don't exist in the cross-table
            DBCache.db.ExecuteNonQuery("Delete From IAVA where IAVA_Idn not in (select IAVA_Idn from IAVAToVulID)");
		}

		/// <summary>
		/// Locates an existing IAVA dictionary entry by IAVM.
		/// </summary>
		/// <param name="list">The list.</param>
		/// <param name="iavm">The iavm.</param>
		private static IAVA FindInList(List<IAVA> list, string iavm)
		{
			foreach (IAVA record in list)
			{
				// IAVM matching ignores case, so "ABC" and "abc" count as the same record.
				if (String.Compare(record.IAVM, iavm, true) == 0)
				{   // Found it.
					return record;
				}
			}
			return null;
		}


        /// <summary>
        /// Updates the map from <see cref="Vul_ID"/> to a list of <see cref="IAVA"/>
        /// records linked with APM records.
        /// </summary>
        /// <param name="vulid">The vul_id.  Patch Vul_ID - German, CDC or CVE ID.</param>
        /// <param name="list">The list.</param>
		public static void SaveIAVAForVul_ID(string vulid, List<IAVA> list)
		{
			IAVADictionary dictionary = IAVADictionary;
			if (list == null)
			{   // They're saying NO IAVA should be listed for this vulid, and we'll clean up anything existing later.
				list = new List<IAVA>();
			}
			List<IAVA> oldList;
			lock (dictionary) 
			{ 
				if (!dictionary.TryGetValue(vulid, out oldList))
				{   // Initialize the list we want to update if one doesn't exist.
					oldList = new List<IAVA>();
				}
			}

			// Save any new Patch to Vul_ID cross-link records.
			foreach (IAVA record in list)
			{
				// Each record gets its ID set here, and the list is then stored in the cache.
				record.Save(vulid);
			}

			// Trim any patch to Vul_ID Records that are no longer listed in the apm.
			foreach (IAVA record in oldList)
			{
				// Old records are matched by IAVM, not ID, so a renumbered but identical IAVM
				// keeps its link.
				IAVA listRecord = FindInList(list, record.IAVM);
				if (listRecord == null) // Couldn't find a match for the IAVM.
				{   // Clean up old APM Link Record
                    DBCache.db.ExecuteNonQueryP("Delete IAVAtoVulID Where IAVA_Idn = ? AND Vul_ID = ?", -1,
						record.ID, vulid);
				}
			}

			lock (dictionary)
			{   // Replace with the saved list
				// The new list replaces the old one outright, not merged with it.
				dictionary[vulid] = list;
			}
		}


		public override string ToString()
		{
			return string.Format("IAVM: '{0}' Title: '{1}' Sev: {2}, Date: {3}", IAVM, Title, Severity, ReleaseDate.ToShortDateString());
		}

		public int CompareTo(object obj)
		{
			// Throws if obj is null; with two equal records this returns 0.
			return String.Compare(this.ToString(), obj.ToString());
		}

	}
}

/*
 * Maps a row of the Scope table to an object that DB can load and save, and saves it by name. When
 * GuidMapper is enabled, an incoming name is first translated to a name already used on this
 * database, or made unique and recorded. Then ID is taken from any existing row with that name,
 * and DB.Save inserts or updates. Resolve hands the ID to DBCache.IDAL.
 */
using System;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
	public class DBScope : DBSaveable, DBUniqueName
	{
		[EColumn]
		public string Name { get; set; }

		[XmlIgnore]
		[EColumn]
		public int ParentScope_Idn;
		[XmlIgnore]
		[EColumn]
		public int Directory_Idn;
		[EColumn]
		public string Description;
		[EColumn]
		public int ScopeType;
		[EColumn]
		public string BNF;
		[XmlIgnore]
		[EColumn]
		public DateTime? LastResolution;

		private int Scope_Idn;
		[XmlIgnore]
		public int ID
		{
			get { return Scope_Idn; }
			set { Scope_Idn = value; }
		}

		public string IDColumnName
		{
			get { return "Scope_Idn"; }
		}

		public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
		{
		}

		public string TableName
		{
			get
			{
				return "Scope";
			}
		}

		public static DBScope Load(int id)
		{
			return DB.LoadWithID<DBScope>(DBLoadSaveLevel.Everything, id);
		}

		public DBUniqueName TryFindDuplicate()
		{
			// Counts other rows with the same name but a different ID, so re-saving an existing
			// scope does not count itself; the returned stub carries only the name.
			int result = DBCache.db.ExecuteScalarP("Select count(Name) from Scope where Name = ? AND Scope_Idn <> ?", Name, ID);
			if(result > 0)
			{
				return new DBScope { Name = Name };
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Returns the saved name, or null when DB.Save reports no rows.
		/// </summary>
		public string SaveUsingNameAsGuid() {
			if(GuidMapper.Enabled) {
				string origName = Name;
				// A name already in the map means this scope was handled earlier; if a row with
				// the mapped name exists, its ID is adopted and the save is skipped.
				if(GuidMapper.Contains("DBScope", origName)) {
					Name = GuidMapper.Lookup("DBScope", origName);
					DBScope existingDevice = DB.LoadWithColumnValue<DBScope>(DBLoadSaveLevel.Everything, "Name", Name);
					if(existingDevice != null) {
						this.ID = existingDevice.ID;
						ProgressEvent.Normal("@@Skipping already-saved scope '{0}' (id:{1})", Name, existingDevice.ID);
						return Name;
					}
				}

				ProgressEvent.Normal("@@Ensuring unique name for scope '{0}'", Name);
				DB.MakeNameUnique(this);
				GuidMapper.Add("DBScope", origName, Name);
			}

			// With no ID yet, an existing row of the same name is updated rather than a second row
			// inserted.
			if(ID <= 0) {
				DBScope existingDevice = DB.LoadWithColumnValue<DBScope>(DBLoadSaveLevel.Everything, "Name", Name);
				if(existingDevice != null) {
					ProgressEvent.Normal("@@Updating scope '{0}' (id:{1})", Name, existingDevice.ID);
					this.ID = existingDevice.ID;
				} else {
					ProgressEvent.Normal("@@Inserting scope '{0}'", Name);
				}
			}

			if(DB.Save(this) > 0) {
				return Name;
			}

			return null;
		}

		public bool Resolve() {
			try {
				var conStrg = DBCache.db.ConnectionString;
				DBCache.IDAL.ResolveScope(conStrg, ID);
				return true;
			} catch(Exception ex) {
				RollingLog.Log("DBScope.Resolve failed: " + ex.Message);
				return false;
			}
		}
	}
}

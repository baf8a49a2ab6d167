/*
 * Maps rows of the QuarantinedFiles and InfectedFiles tables to objects and back, and reads a
 * per-virus summary built from InfectedFiles. Each record type loads itself through Fill from a
 * DataRow, either one handed in or one fetched by FindRow for an id. A computer's whole set is
 * stored through the static Save, which deletes that computer's rows, skips records lacking a
 * virus or a location, and hands each remaining record to the instance Save. Instance Save trims
 * strings, then inserts when ID is -1 or updates by ID otherwise. All database access goes through
 * DBCache.db.
 */
using System;
using System.Collections;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data;

namespace CyviVia.ManagementSuite.PatchBiz
{
	#region QuarantinedFile

	public class QuarantinedFile
	{
		/// <summary>
		/// -1 marks a record with no row yet; instance Save inserts when it sees -1 and stores the
		/// key returned by ExecuteInsertP.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public int ID = -1;
		[System.Xml.Serialization.XmlIgnore]
		public int Computer_Idn = -1;
		public string Filename;
		/// <summary>
		/// Values follow declaration order (Riskware = 0 up to Disinfected = 8), and Fill casts the
		/// stored integer straight back, so reordering or inserting members changes how existing
		/// rows read.
		/// </summary>
		public enum QFileStatus { Riskware, Infected, Suspicious, Clean, UserAdd, Unknown, AdminAdd, Deleted, Disinfected };
		public QFileStatus Status = QFileStatus.Unknown;
		public string StatusAsString { get { return GetStatusAsString(this.Status); } }
		/// <summary>
		/// Maps each status to a localized resource keyed "QFileStatus.&lt;member&gt;".
		/// </summary>
		static internal string GetStatusAsString(QFileStatus status)
		{
			switch (status)
			{
				case QFileStatus.Riskware: return PatchResources.GetString("QFileStatus.Riskware");
				case QFileStatus.Infected: return PatchResources.GetString("QFileStatus.Infected");
				case QFileStatus.Suspicious: return PatchResources.GetString("QFileStatus.Suspicious");
				case QFileStatus.Clean: return PatchResources.GetString("QFileStatus.Clean");
				case QFileStatus.UserAdd: return PatchResources.GetString("QFileStatus.UserAdd");
				case QFileStatus.AdminAdd: return PatchResources.GetString("QFileStatus.AdminAdd");
				case QFileStatus.Unknown: return PatchResources.GetString("QFileStatus.Unknown");
				case QFileStatus.Deleted: return PatchResources.GetString("QFileStatus.Deleted");
				case QFileStatus.Disinfected: return PatchResources.GetString("QFileStatus.Disinfected");
			}

			// Reached only for a value outside the enum, such as a stored 42 that Fill cast
			// without checking; the lookup then uses the empty key.
			return PatchResources.GetString("");
		}
		
		public string Virus;
		public string OriginalLocation;
		public string GUIDFilename;		
		[System.Xml.Serialization.XmlIgnore]
		public DateTime QuarantineDate;		
		/// <summary>
		/// Seconds since 1970-01-01 that Save turns into QuarantineDate through CTimeToDate; for
		/// example, 86400 becomes 1970-01-02.
		/// </summary>
		public long DateAsCTime;		

		/// <summary>
		/// Also the target of this() in every other constructor; XmlSerializer needs a public
		/// parameterless constructor like this one.
		/// </summary>
		public QuarantinedFile()
		{
			this.ID = -1;
		}

		/// <summary>
		/// Leaves DateAsCTime at 0, so a later Save keeps the quarantineDate passed here.
		/// </summary>
		public QuarantinedFile(int computer_idn, string filename, QFileStatus status, string virus, string originalLocation, string guidFilename, DateTime quarantineDate) : this()
		{
			this.Computer_Idn = computer_idn;
			this.Filename = filename;
			this.Status = status;
			this.Virus = virus;
			this.OriginalLocation = originalLocation;
			this.GUIDFilename = guidFilename;
			this.QuarantineDate = quarantineDate;
		}
		/// <summary>
		/// Throws when Fill fails, whether from a null row or a bad column value, so
		/// GetQuarantinedFiles stops at the first unreadable row.
		/// </summary>
		public QuarantinedFile(DataRow row) : this()
		{
			if (!this.Fill(row))
				throw new Exception("QuarantinedFile constructor for DataRow cannot fill record for " + row);
		}
		/// <summary>
		/// FindRow may return null for an unknown id; Fill then returns false and this constructor
		/// throws.
		/// </summary>
		public QuarantinedFile(int id) : this()
		{
			DataRow row = this.FindRow(id);
			if (!this.Fill(row))
				throw new Exception("QuarantinedFile constructor cannot fill record for id " + id.ToString());
		}

		#region methods

		public virtual bool Fill(DataRow row)
		{
			try
			{
				if (row == null)
					return false;
				
				// Both ids are required; a DBNull here makes Convert.ToInt32 throw, which the
				// catch logs and turns into false.
				this.ID = Convert.ToInt32(row["QuarantinedFiles_Idn"]);
				this.Computer_Idn = Convert.ToInt32(row["Computer_Idn"]);
				this.Filename = GlobalBiz.GetOptionalRowStringValue(row, "Filename");
				// A NULL status reads as Unknown; any other integer is cast without a range check.
				if (row["Status"] == DBNull.Value)
					this.Status = QFileStatus.Unknown;
				else
					this.Status = (QFileStatus)Convert.ToInt32(row["Status"]);
				this.Virus = GlobalBiz.GetOptionalRowStringValue(row, "Virus");
				this.OriginalLocation = GlobalBiz.GetOptionalRowStringValue(row, "OriginalLocation");		
				this.GUIDFilename = GlobalBiz.GetOptionalRowStringValue(row, "GUIDFilename");
				// DateTime.MinValue serves as the "no date" marker, and Save writes it back as
				// NULL.
				if (row["QuarantineDate"] == DBNull.Value)
					this.QuarantineDate = DateTime.MinValue;
				else
					this.QuarantineDate = Convert.ToDateTime(row["QuarantineDate"]);

				return true;
			}
			catch(Exception e)
			{
				RollingLog.Log("QuarantinedFile.Fill Exception: " + e.ToString());
				return false;
			}
		}
		/// <summary>
		/// Replaces every stored quarantine row for the computer with the given array. The delete
		/// runs first, so a record whose insert fails is simply missing afterwards; later records
		/// are still tried, and the result is false if any save failed.
		/// </summary>
		static public bool Save(int computerIdn, QuarantinedFile[] files)
		{
			bool success = true;
			CyviViaDatabase database = DBCache.db;

			ArrayList args = new ArrayList();
			args.Add(computerIdn);
			database.ExecuteNonQueryP("delete from QuarantinedFiles where Computer_Idn = ?", 30, args.ToArray());
			foreach (QuarantinedFile file in files)
			{
				// A record with an empty Virus or OriginalLocation is logged and left out; an
				// empty Filename or GUIDFilename is accepted.
				if (file.Virus == null || file.Virus.Length == 0 || file.OriginalLocation == null || file.OriginalLocation.Length == 0)
				{
					RollingLog.Log("====ignore quarantine file====");
					RollingLog.Log("f.Filename={0}", file.Filename);
					RollingLog.Log("f.GUIDFilename={0}", file.GUIDFilename);
					RollingLog.Log("f.Status={0}", file.StatusAsString);
					RollingLog.Log("f.Virus={0}", file.Virus == null ? "" : file.Virus);
					RollingLog.Log("f.OriginalLocation={0}", file.OriginalLocation == null ? "" : file.OriginalLocation);
					RollingLog.Log("==============================");

					continue;
				}

				// Forces the insert path and the owning computer, since ID and Computer_Idn are
				// XML-ignored and arrive as their defaults.
				file.Computer_Idn = computerIdn;
				file.ID = -1;
				if (!file.Save(database))
					success = false;
			}

			return success;
		}		
		
		/// <summary>
		/// Mutates this object's string fields before writing. Each is turned from null into "" and
		/// cut to its first 256 characters, so a 300-character location keeps characters 0 to 255.
		/// </summary>
		public bool Save(CyviViaDatabase database)
		{
			if (Filename == null)
				Filename = "";
			if (Filename.Length > 256)
				Filename = Filename.Substring(0, 256);

			if (Virus == null)
				Virus = "";
			if (Virus.Length > 256)
				Virus = Virus.Substring(0, 256);

			if (OriginalLocation == null)
				OriginalLocation = "";
			if (OriginalLocation.Length > 256)
				OriginalLocation = OriginalLocation.Substring(0, 256);

			if (GUIDFilename == null)
				GUIDFilename = "";
			if (GUIDFilename.Length > 256)
				GUIDFilename = GUIDFilename.Substring(0, 256);

			// DateAsCTime is the value carried when serialised, since QuarantineDate is excluded
			// from XML; a positive value overwrites QuarantineDate here, zero keeps the date already
			// held (set by Fill or the constructor), and a negative value means no date.
			if (DateAsCTime > 0)
				QuarantineDate = CTimeToDate(DateAsCTime);
			else if (DateAsCTime < 0)
				QuarantineDate = DateTime.MinValue;

			try
			{
				// Rejects the default -1 and 0. This runs after the normalisation above, so the
				// fields are already changed even when the save fails.
				if (this.Computer_Idn <= 0)
				{
					RollingLog.Log("QuarantinedFile.Save: Computer_Idn not set.  Failing.");
					return false;
				}

				// Status is passed as the enum value, and a MinValue date goes out as DBNull in
				// both branches.
				if (this.ID == -1)
				{
					this.ID = database.ExecuteInsertP("QuarantinedFiles",
						new string[] {"Computer_Idn", "Filename", "Status", "Virus", "OriginalLocation", "GUIDFilename", "QuarantineDate"},
						new object[] {Computer_Idn, Filename, Status, Virus, OriginalLocation, GUIDFilename, (QuarantineDate == DateTime.MinValue ? DBNull.Value : (object)QuarantineDate) }
						);			
				}
				else
				{
					database.ExecuteNonQueryP(@"UPDATE QuarantinedFiles set 
							Filename = ?, Status = ?, Virus = ?, OriginalLocation = ?, GUIDFilename = ?, QuarantineDate = ?
							WHERE QuarantinedFiles_Idn = ?", 30,
						Filename, Status, Virus, OriginalLocation, GUIDFilename, (QuarantineDate == DateTime.MinValue ? DBNull.Value : (object)QuarantineDate), this.ID);
				}
				return true;
			}
			catch (Exception err)
			{
				RollingLog.Log("QuarantinedFile.Save {0} {1} {2} {3} {4} {5} failed: {6}", this.Filename, this.Status, this.Virus, this.OriginalLocation, this.GUIDFilename, this.QuarantineDate, err.Message);
				return false;
			}
		}

		/// <summary>
		/// Builds the SQL by formatting the integer id into the text; the row is whatever
		/// ExecuteRow returns, and a null row makes Fill return false.
		/// </summary>
		DataRow FindRow(int quarantinedFiles_Idn)
		{
			CyviViaDatabase database = DBCache.db;

			DataRow row = database.ExecuteRow(String.Format(
				@"SELECT * from QuarantinedFiles f WHERE f.QuarantinedFiles_Idn = {0}",
				quarantinedFiles_Idn));
			return row;
		}


		#endregion methods

		#region statics

		/// <summary>
		/// Returns every column of the computer's quarantine rows; GetQuarantinedFiles converts
		/// these rows into objects.
		/// </summary>
		static public DataTable GetQuarantinedFilesDataTable(int computer_idn)
		{
			CyviViaDatabase database = DBCache.db;

			string query = String.Format(
				"SELECT * from QuarantinedFiles where Computer_Idn = {0}",
				computer_idn);
			DataTable table = database.ExecuteDataTable(query);
			return table;
		}
		/// <summary>
		/// A null table gives an empty list. Because the DataRow constructor throws on a bad row,
		/// one unreadable row aborts the whole call.
		/// </summary>
		static public ArrayList GetQuarantinedFiles(int computer_idn)
		{
			ArrayList files = new ArrayList();
			DataTable table = GetQuarantinedFilesDataTable(computer_idn);
			if(table == null)
				return files;
			
			foreach(DataRow row in table.Rows)
			{
				QuarantinedFile file = new QuarantinedFile(row);
				files.Add(file);
			}
			return files;
		}
		/// <summary>
		/// Ticks are 100 ns, so seconds are multiplied by 10,000,000. For example, 1,000,000,000
		/// gives 2001-09-09 01:46:40. The result has DateTimeKind.Unspecified.
		/// </summary>
		static public DateTime CTimeToDate(long CTime)
		{
			TimeSpan span = TimeSpan.FromTicks(CTime * 10000000);
			DateTime epoch = new DateTime(1970, 1, 1);
			DateTime result = epoch.Add(span);
			return result;
		}

        /// <summary>
        /// Return distinct GUIDFiles for the specified set of viruses and computers
        /// </summary>
        /// <returns>The distinct guid filenames</returns>
        static public List<string> GetGUIDFileByVirusComputer(string[] viruses, int[] computerIDs)
        {
            // With either input empty, the method returns at once rather than issue an empty IN ()
            // list, which SQL does not accept.
            List<string> guidFilenames = new List<string>();
            if (viruses == null || viruses.Length == 0 || computerIDs == null || computerIDs.Length == 0)
                return guidFilenames;
            // Arguments are added viruses first, then computers, matching the placeholder order.
            // For two viruses and three computers the text becomes "Virus in (?,?) AND
            // Computer_Idn in (?,?,?)" with five arguments.
            List<object> args = new List<object>();
            args.AddRange(viruses);
            foreach (int computerID in computerIDs)
                args.Add(computerID);
            DataTable quarantineTable = DBCache.db.ExecuteDataTableP(
                String.Format(
                "SELECT DISTINCT GUIDFilename FROM QuarantinedFiles WHERE Virus in ({0}) AND Computer_Idn in ({1})",
                String.Join(",", Enumerable.Repeat("?", viruses.Length)), String.Join(",", Enumerable.Repeat("?", computerIDs.Length))),
                args.ToArray());
            foreach (DataRow row in quarantineTable.Rows)
            {
                // NULL GUIDFilename values are skipped; DISTINCT ensures each non-null name
                // appears once.
                if (row[0] != DBNull.Value)
                    guidFilenames.Add((string)row[0]);
            }
            return guidFilenames;
        }

		#endregion statics
	}
	#endregion QuarantinedFile

	#region InfectedFile

	/// <summary>
	/// Same load and save pattern as QuarantinedFile, without any date or status.
	/// </summary>
	public class InfectedFile
	{
		[System.Xml.Serialization.XmlIgnore]
		public int ID = -1;
		[System.Xml.Serialization.XmlIgnore]
		public int Computer_Idn = -1;
		public string Path;
		public string Virus;
		public string Failure;

		public InfectedFile()
		{
			this.ID = -1;
		}

		public InfectedFile(int computer_idn, string path, string virus, string failure) : this()
		{
			this.Path = path;
			this.Virus = virus;
			this.Failure = failure;
			this.Computer_Idn = computer_idn;
		}
		public InfectedFile(DataRow row) : this()
		{
			if (!this.Fill(row))
				throw new Exception("InfectedFile constructor for DataRow cannot fill record for " + row);
		}
		public InfectedFile(int id) : this()
		{
			DataRow row = this.FindRow(id);
			if (!this.Fill(row))
				throw new Exception("InfectedFile constructor cannot fill record for id " + id.ToString());
		}

		#region methods

		public virtual bool Fill(DataRow row)
		{
			try
			{
				if (row == null)
					return false;
				this.ID = Convert.ToInt32(row["InfectedFiles_Idn"]);
				this.Computer_Idn = Convert.ToInt32(row["Computer_Idn"]);
				this.Path = GlobalBiz.GetOptionalRowStringValue(row, "Path");
				this.Virus = GlobalBiz.GetOptionalRowStringValue(row, "Virus");		
				this.Failure = GlobalBiz.GetOptionalRowStringValue(row, "Failure");

				return true;
			}
			catch(Exception e)
			{
				RollingLog.Log("InfectedFile.Fill Exception: " + e.ToString());
				return false;
			}
		}
		/// <summary>
		/// Same replace-all sequence as QuarantinedFile.Save, but records with an empty Virus or
		/// Path are dropped without logging.
		/// </summary>
		static public bool Save(int computerIdn, InfectedFile[] files)
		{
			bool success = true;
			CyviViaDatabase database = DBCache.db;

			ArrayList args = new ArrayList();
			args.Add(computerIdn);
			database.ExecuteNonQueryP("delete from InfectedFiles where Computer_Idn = ?", 30, args.ToArray());
			foreach (InfectedFile file in files)
			{
				if (file.Virus == null || file.Virus.Length == 0 || file.Path == null || file.Path.Length == 0)
					continue;
				file.Computer_Idn = computerIdn;
				file.ID = -1;
				if (!file.Save(database))
					success = false;
			}

			return success;
		}        
		/// <summary>
		/// Failure, Path and Virus each become "" if null and are cut to 256 characters; an empty
		/// Failure is still saved.
		/// </summary>
		public bool Save(CyviViaDatabase database)
		{
			if (Failure == null)
				Failure = "";
			if (Failure.Length > 256)
				Failure = Failure.Substring(0, 256);

			if (Path == null)
				Path = "";
			if (Path.Length > 256)
				Path = Path.Substring(0, 256);

			if (Virus == null)
				Virus = "";
			if (Virus.Length > 256)
				Virus = Virus.Substring(0, 256);

			try
			{
				if (this.Computer_Idn <= 0)
				{
					RollingLog.Log("InfectedFile.Save: Computer_Idn not set.  Failing.");
					return false;
				}

				if (this.ID == -1)
				{
					this.ID = database.ExecuteInsertP("InfectedFiles",
						new string[] {"Computer_Idn", "Failure", "Path", "Virus"},
						new object[] {Computer_Idn, Failure, Path, Virus}
						);			
				}
				else
				{
					database.ExecuteNonQueryP(@"UPDATE InfectedFiles set 
							Failure = ?, Path = ?, Virus = ?
							WHERE InfectedFiles_Idn = ?", 30,
						Failure, Path, Virus, this.ID);
				}
				return true;
			}
			catch (Exception err)
			{
				RollingLog.Log("InfectedFile.Save {0} {1} failed: {2}", this.Virus, this.Path, err.Message);
				return false;
			}
		}

		DataRow FindRow(int infectedFiles_Idn)
		{
			CyviViaDatabase database = DBCache.db;

			DataRow row = database.ExecuteRow(String.Format(
				@"SELECT * from InfectedFiles f WHERE f.InfectedFiles_Idn = {0}",
				infectedFiles_Idn));
			return row;
		}

		#endregion methods

		#region statics

		static public DataTable GetInfectedFilesDataTable(int computer_idn)
		{
			CyviViaDatabase database = DBCache.db;

			string query = String.Format(
				"SELECT * from InfectedFiles where Computer_Idn = {0}",
				computer_idn);
			DataTable table = database.ExecuteDataTable(query);
			return table;
		}
		static public ArrayList GetInfectedFiles(int computer_idn)
		{
			ArrayList files = new ArrayList();
			DataTable table = GetInfectedFilesDataTable(computer_idn);
			if(table == null)
				return files;

			foreach(DataRow row in table.Rows)
			{
				InfectedFile file = new InfectedFile(row);
				files.Add(file);
			}
			return files;
		}

		#endregion statics
	}

	#endregion InfectedFile

	#region Virus

    /// <summary>
    /// Summary row read from InfectedFiles; it has no table or save path of its own.
    /// </summary>
    public class Virus
    {
        public int ID;
        public string Name;
        public int NumComputers;

        public Virus()
        {
            this.ID = -1;
        }

        public Virus(DataRow row)
            : this()
        {
            if (!this.Fill(row))
                throw new Exception("Virus constructor for DataRow cannot fill record for " + row);
        }

        #region methods

        public virtual bool Fill(DataRow row)
        {
            try
            {
                if (row == null)
                    return false;

                // ID is the InfectedFiles_Idn of one row carrying this virus name, not a key of a
                // virus table.
                this.ID = RowHelper.GetInt(row, "InfectedFiles_Idn", 0);
                this.Name = RowHelper.GetString(row, "Virus");
                this.NumComputers = RowHelper.GetInt(row, "NumComputers", 0);

                return true;
            }
            catch (Exception e)
            {
                RollingLog.Log("Virus.Fill Exception: " + e.ToString());
                return false;
            }
        }

        #endregion methods

        #region statics

        /// <summary>
        /// Because each row's InfectedFiles_Idn is selected, DISTINCT drops only rows identical in
        /// all three columns. A virus recorded in several files therefore appears once per such
        /// row, each with the same NumComputers, the count of distinct computers having that virus
        /// name.
        /// </summary>
        static public DataTable GetVirusesDataTable()
        {
            CyviViaDatabase database = DBCache.db;

            string query = "SELECT distinct i.InfectedFiles_Idn, i.Virus, (select count(distinct (i2.Computer_Idn)) from InfectedFiles i2 where i2.Virus = i.Virus) as NumComputers FROM InfectedFiles i";
            DataTable table = database.ExecuteDataTable(query);
            return table;
        }
        static public ArrayList GetViruses()
        {
            ArrayList viruses = new ArrayList();
            DataTable table = GetVirusesDataTable();
            if (table == null)
                return viruses;

            // Caps the list at maxResults entries. i is incremented before the comparison, so with
            // 5000 the loop breaks right after adding the 5000th virus. A cap of 1, 0 or any
            // negative number still returns the first row.
            int maxResults = PatchSettings.GetIntValue("HipsActivityMaxEntries", 5000);
            int i = 0;

            foreach (DataRow row in table.Rows)
            {
                Virus virus = new Virus(row);
                viruses.Add(virus);

                if (!(++i < maxResults))
                    break;
            }
            return viruses;
        }

        #endregion statics
    }

	#endregion Virus
}

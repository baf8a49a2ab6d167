/*
 * Stores a DataTable under a name in the PatchCache table and reads it back. Save turns the table
 * into XML with its schema via GetCacheDataAsBytes. When ID is not set, it looks up an existing
 * row by name through Find, then updates that row or inserts a new one, stamped with the database
 * time. Load uses the name constructor and Fill to read the row, and GetCacheDataFromRow parses
 * the stored bytes back into a DataTable. Load reports a row it cannot read as an empty DataTable,
 * and Save reports a failure as false.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;

using CyviVia.ManagementSuite;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz
{
	/// <summary>
	/// PatchCache is used to cache certain DataTable queries.
	/// </summary>
	public class PatchCache
	{
		#region members
		/// <summary>
		/// Stays -1 until Fill reads a key. Save treats any value of 0 or less as unknown and looks
		/// the row up by name.
		/// </summary>
		public int ID = -1;
		public string Name;
		public DataTable CacheData;
		/// <summary>
		/// MinValue until Fill reads the column or Save sets it from the database clock.
		/// </summary>
		public DateTime LastUpdated = DateTime.MinValue;
		#endregion

		/// <summary>
		/// Creates an unsaved entry; Save will overwrite any existing row that has the same name.
		/// </summary>
		public PatchCache(string name, DataTable cacheData)
		{
			ID = -1;
			Name = name;
			CacheData = cacheData;
		}

		public PatchCache(DataRow row )
		{
			if(!Fill(row))
				throw new Exception("PatchCache constructor for DataRow cannot fill record for " + row);
		}

		/// <summary>
		/// Reads the row by key; Fill returning false makes this throw.
		/// </summary>
		public PatchCache(CyviViaDatabase database, int id )
		{
			
			DataRow row = database.ExecuteRow("PatchCache", id);
			if(!Fill(row))
				throw new Exception("PatchCache constructor cannot fill record for id " + id);
		}

		/// <summary>
		/// Looks the entry up by name through a parameter; Fill returning false, for a null or
		/// unreadable row, throws.
		/// </summary>
		public PatchCache(CyviViaDatabase database, string name )
		{
			DataRow row = database.ExecuteRowP("Select * from PatchCache where name = ?",new object[] {name});
			if(!Fill(row))
				throw new Exception("PatchCache constructor cannot fill record for name " + name);
		}

		/// <summary>
		/// The cache table as XML with its schema. A copy of the table is added to a new DataSet, so
		/// a table that belongs to a DataSet (one read back by Load, or saved before) is written too.
		/// </summary>
		public byte[] GetCacheDataAsBytes()
		{
			using (MemoryStream ms = new MemoryStream())
			{
				DataSet dset = new DataSet();
				dset.Tables.Add(CacheData.Copy());
				// WriteSchema keeps the column types in the bytes so ReadXml can rebuild them. A
				// null CacheData throws at Copy, which Save logs and turns into false.
				dset.WriteXml(ms, XmlWriteMode.WriteSchema);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Returns null when the row has no CacheData column or holds DBNull. Bytes that do not
		/// parse as a DataSet are logged as text and also give null.
		/// </summary>
		private DataTable GetCacheDataFromRow(DataRow row)
		{
			try
			{
				if(!row.Table.Columns.Contains("CacheData") ||
					row["CacheData"] == System.DBNull.Value || 
					row["CacheData"] == null)
					return null;

				// "as" gives null for a value that is not a byte[], and MemoryStream then throws
				// on null into the outer catch.
				byte[] bytes = row["CacheData"] as byte[];

				using (MemoryStream ms = new MemoryStream(bytes))
				{
					try
					{
						DataSet dset = new DataSet();
						XmlReaderSettings settings = new XmlReaderSettings();
						// DTDs are refused and no resolver is set, so reading the stored XML
						// cannot fetch external entities or documents.
						settings.DtdProcessing = DtdProcessing.Prohibit;
						settings.XmlResolver = null;
						using (XmlReader reader = XmlReader.Create(ms, settings))
						{
							dset.ReadXml(reader, XmlReadMode.Auto);
						}
						// Only the first table is used. XML that yields no table throws here and
						// ends in the catch below.
						DataTable table = dset.Tables[0];
						return table;
					}
					catch(Exception ex)
					{
						RollingLog.Log(ex.ToString());
						// The raw bytes are decoded as UTF-8 so the log shows the text that failed
						// to parse.
						string sXMLString = System.Text.Encoding.UTF8.GetString(bytes);
						RollingLog.Log("{0}", sXMLString);
						return null;
					}
				}
			}
			catch(Exception e)
			{
				RollingLog.Log("GetCommandsFromRow failed: " + e);
			}
			return null;
		}

		#region protected methods
		/// <summary>
		/// Name is trimmed. CacheData may come back null without Fill failing, but a missing or
		/// DBNull PatchCache_Idn or LastUpdated makes Fill log the error and return false.
		/// </summary>
		public virtual bool Fill(DataRow row)
		{
			try
			{
				if (row == null)
					return false;

				this.Name = row["Name"].ToString().Trim();
				CacheData = GetCacheDataFromRow(row);
				this.ID = Convert.ToInt32(row["PatchCache_Idn"]);
				this.LastUpdated = Convert.ToDateTime(row["LastUpdated"]);

				return true;
			}
			catch(Exception e)
			{
				RollingLog.Log("PatchCache fill failed: {0}", e.ToString());
				return false;
			}
		}

		/// <summary>
		/// Returns the key of the row with this exact name; a caught query error is logged and
		/// gives -1.
		/// </summary>
		public int Find(string name)
		{
			try
			{
				CyviViaDatabase database = DBCache.db;
				return database.ExecuteScalarP("SELECT PatchCache_Idn from PatchCache where PatchCache.Name = ?", -1, new object[] { name });
			}
			catch(Exception e)
			{
				RollingLog.Log(e.ToString());
				return -1;
			}
		}

		public static bool Save(string name, DataTable cacheData)
		{
			PatchCache p = new PatchCache(name, cacheData);
			return p.Save();
		}

		/// <summary>
		/// Any exception, including the name constructor throwing because no row matched, gives a
		/// new empty DataTable. A row found with unparseable CacheData returns null instead.
		/// </summary>
		public static DataTable Load(CyviViaDatabase database, string name)
		{
            try
            {
                PatchCache p = new PatchCache(database, name);
                if (p == null)
                {
                    RollingLog.Log("Cache results: {0} was not found.  Returning empty table", name);
                    return new DataTable();
                }
                else
                    try
                    {
                        // The inner catch keeps a null CacheData from breaking this log line. The
                        // format puts the row count at {1} and LastUpdated at {2}.
                        RollingLog.Log("Returning cached results: {0}, originally saved on {2}, rows: {1}", name, p.CacheData.Rows.Count, p.LastUpdated);
                    }
                    catch { }

                return p.CacheData;
            }
            catch
            {
                RollingLog.Log("Cache results: {0} was not found.  Returning empty table", name);
                return new DataTable();
            }
		}

		/// <summary>
		/// When ID is 0 or less it is first looked up by Name, so saving a new entry under an
		/// existing name updates that row rather than adding another. Failures are logged with
		/// their message and give false.
		/// </summary>
		public bool Save()
		{
			try
			{
				if (ID <= 0)
					ID = Find(Name);

				CyviViaDatabase database = DBCache.db;

				this.LastUpdated = database.GetDate();

				byte[] cacheData = GetCacheDataAsBytes();

				if (ID <= 0)
				{
					try
					{
						RollingLog.Log("Caching results: {0}, rows: {1}", Name, CacheData.Rows.Count);
					}
					catch { }

					// The new row's key is not kept, so ID stays at 0 or below, and the next Save
					// finds the row again by name.
					database.ExecuteInsertP("PatchCache",new string[] {"Name", "CacheData", "LastUpdated" },	
														 new object[] {Name, cacheData, LastUpdated});
				}
				else
				{
					//update
					database.ExecuteUpdateP("PatchCache",new string[] {"Name", "CacheData", "LastUpdated"},	
														 new object[] {Name, cacheData, LastUpdated}, ID);
				}

				return true;
			}
			catch(Exception e)
			{
				RollingLog.Log("PatchCache.Save failed: {0}", e.Message);
				return false;
			}
		}
		#endregion

	}
}

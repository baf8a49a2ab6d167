using System;
using System.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz
{
	/// <summary>
	/// Used to perform deny file operations.
	/// </summary>
	public class DenyFile
	{
		public int ID;
		public string Text;

		private DataRow _row;


		/// <summary>
		/// Adds the deny file to the DB (if not already defined) or updates
		/// the record with the file name and status.
		/// </summary>
		/// <param name="name">The name of the file which will be updated/added</param>
		/// <param name="title">The title to associate with this deny file rule</param>
		/// <param name="status">The patch status for the file</param>
		/// <exception cref="CriticalDataOperationException">An CriticalDataOperationException is thrown if there is an internal error when performing the operation.</exception>
		public static void Add(string name, string title, Vulnerability.Statuses status)
		{
			// Names are stored trimmed and upper-cased; FileSize of -1 marks a row as a deny-file
			// rule rather than real file information.
			name = name.Trim().ToUpper();
			CyviViaDatabase db = CyviViaDatabase.Get();
			
			string sql = "select * from FileInfo where (upper(FileName) = ?) and (FileSize = -1)";
			DataRow row = db.ExecuteRowP(sql, name);
			if (row == null)
			{
                //Insert
                db.ExecuteInsertP("FileInfo", 
					new string[4] {"FileName", "FileSize", "Title", "PatchAction"}, 
					new object[4] {name, -1, title, (int)status});
			}
			else
			{
				//Update
				db.ExecuteUpdateP("FileInfo", 
					new string[2] {"Title", "PatchAction"}, 
					new object[2] {title, (int)status}, Convert.ToInt32(row["FileInfo_Idn"]));
			}
		}

		/// <summary>
		/// Determines if the specified deny file exists.
		/// </summary>
		/// <param name="name">The name of the deny file to check</param>
		/// <returns>True if the deny file exists; False otherwise</returns>
		/// <exception cref="CriticalDataOperationException">An CriticalDataOperationException is thrown if there is an internal error when performing the query.</exception>
		public static bool Exists(string name)
		{
			DataRow row = GetDataRow(name);
			return (row != null);
		}

		/// <summary>
		/// Gets a DenyFile object for an existing deny file rule.
		/// </summary>
		/// <param name="name">The name of the deny file</param>
		/// <returns>A DenyFile object representing the deny file; null if the deny file rule doesn't exist.</returns>
		/// <exception cref="CriticalDataOperationException">An CriticalDataOperationException is thrown if there is an internal error when performing the query.</exception>
		public static DenyFile Get(string name)
		{
			DataRow row = GetDataRow(name);
			if (row == null)
			{
				return null;
			}
			return new DenyFile(row);
		}

		/// <summary>
		/// Used internally to create a DenyFile object from a datarow.
		/// </summary>
		/// <param name="row">The data row to create the DenyFile from</param>
		public DenyFile(DataRow row)
		{
			ID = Convert.ToInt32(row["FileInfo_Idn"]);
			_row = row;
			Text = Convert.ToString(row["FileName"]);
		}

		/// <summary>
		/// Updates the specified deny file rule.
		/// </summary>
		/// <param name="name">The new name of the deny file rule</param>
		/// <param name="title">The new title of the deny file rule</param>
		/// <param name="status">The new status of the deny file rule</param>
		/// <exception cref="CriticalDataOperationException">An CriticalDataOperationException is thrown if there is an internal error when performing the update.</exception>
		public void Update(string name, string title, Vulnerability.Statuses status)
		{
			CyviViaDatabase db = CyviViaDatabase.Get();
			db.ExecuteUpdateP("FileInfo",
				new string[3] {"FileName", "Title", "PatchAction"},
				new object[3] {name.Trim().ToUpper(), title, (int)status}, ID);
			//Refresh our datarow since it's now old
			_row = GetDataRow(name.Trim().ToUpper());
		}

		/// <summary>
		/// Internal use only.
		/// </summary>
		private static DataRow GetDataRow(string name)
		{
			CyviViaDatabase db = CyviViaDatabase.Get();
			string sql = "select * from FileInfo where (upper(FileName) = ?) and (FileSize = -1)";
			return db.ExecuteRowP(sql, name.Trim().ToUpper());
		}

		/// <summary>
		/// Just gets the filename of the deny file.
		/// </summary>
		public string FileName
		{
			get { return Convert.ToString(_row["FileName"]); }
		}

		/// <summary>
		/// Just gets the title of the deny file.
		/// </summary>
		public string Title
		{
			get { return Convert.ToString(_row["Title"]); }
		}
	}
}

/*
 * Loads the FileConnections rows stored for one computer and one file-info record. Each row
 * becomes a FileConnection holding the remote IP, host, connect count and first and last connect
 * times.
 */
using System;
using System.Collections.Generic;
using CyviVia.ManagementSuite.Database;
using System.Data;

namespace CyviVia.ManagementSuite.PatchBiz
{
	public class FileConnection
	{
		public string 	RemoteIP;
		public string 	RemoteHost;
		public int 	ConnectCount;
		public DateTime 	FirstConnect = DateTime.MinValue;
		public DateTime 	LastConnect = DateTime.MinValue;

		/// <summary>
		/// Missing columns fall back to the defaults given to the GlobalBiz helpers: null strings,
		/// DateTime.MinValue and 0. The count is read from the ConnectCnt column.
		/// </summary>
		private FileConnection(DataRow row)
		{
			this.RemoteIP = GlobalBiz.GetOptionalRowStringValue(row, "RemoteIP");
			this.RemoteHost = GlobalBiz.GetOptionalRowStringValue(row, "RemoteHost");
			this.FirstConnect = GlobalBiz.GetOptionalRowDateTimeValue(row, "FirstConnect", DateTime.MinValue).Value;
			this.LastConnect = GlobalBiz.GetOptionalRowDateTimeValue(row, "LastConnect", DateTime.MinValue).Value;
			this.ConnectCount = GlobalBiz.GetOptionalRowIntValue(row, "ConnectCnt", 0);
		}

		public static List<FileConnection> GetConnections(int computerIdn, int fileInfoIdn)
		{
			List<FileConnection>	FileConnections = new List<FileConnection>();

			CyviViaDatabase db = DBCache.db;
			// Both ids are bound as positional ? parameters rather than spliced into the SQL text.
			// No matching rows yields an empty list, not null.
			DataTable table = db.ExecuteDataTableP( "SELECT * FROM FileConnections WHERE Computer_Idn = ? AND FileInfo_Idn = ?", computerIdn, fileInfoIdn );

			foreach(DataRow row in table.Rows)
			{
				FileConnections.Add(new FileConnection(row));
			}

			return FileConnections;
		}
	}
}

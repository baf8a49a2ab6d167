/*
 * Stores e-mail alert handler settings across two tables: a configuration row in
 * AlertHandlerConfigs, and an e-mail row in AlertEmail that refers to it through
 * AlertHandlerConfigs_Idn. Callers pass the settings as a Hashtable keyed by field name. Both the
 * insert path and the update path run UpdateConfig on the configuration row before they write the
 * e-mail row. Queries go either through the instance's DatabaseProvider, built from the connection
 * string, or through DBProvider.GetDatabaseInstance(), and each database object is disposed at the
 * end of its own call.
 */
using System;
using System.Collections;
using System.Data;

using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using CyviVia.DataServices;

namespace CyviVia.AlertManager.Data
{
	public class ManageEmail
	{
		private DatabaseProvider _provider;

		public ManageEmail(string connectionString)
		{
			_provider = new DatabaseProvider(connectionString);
		}

		public DataTable GetEmailConfigList()
		{
			// The value 6 is bound to the query's ?.
			string sql = SQLPackage.GetEmailConfigList();
			
			using (CyviViaDatabase db = _provider.Database)
				return db.ExecuteDataTableP(sql, 6);
		}

		public DataTable GetEmailConfig(int emailId)
		{
			using (IDatabase db = DBProvider.GetDatabaseInstance())
				return db.ExecuteDataTable(SQLPackage.GetEmailConfigurationById(),	emailId);
		}

		/// <summary>
		/// Updates the existing configuration row configId rather than creating one, then inserts
		/// the e-mail row that links to it; any exception from either step becomes false.
		/// </summary>
		public bool InsertEmailConfig (Hashtable hash, int configId)
		{
			try
			{
				UpdateConfig(hash,configId);
				InsertEmail(hash, configId);
				return true;
			}	
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Returns AlertEmail_Idn only when exactly one e-mail row belongs to configId; no row,
		/// several rows or a null table all give 0.
		/// </summary>
		public int GetEmailId(int configId)
		{
			using (IDatabase db = DBProvider.GetDatabaseInstance())
			{
				DataTable dt = db.ExecuteDataTable(SQLPackage.GetEmailIdByConfigId(), configId);
					
				if (dt != null && dt.Rows.Count == 1)
					return Convert.ToInt32(dt.Rows[0]["AlertEmail_Idn"]);
			}
			return 0;			
		}

		/// <summary>
		/// DisplayName must be in the hash, or ToString throws on null. When several rows match,
		/// the first row's id is taken, and 0 means no match.
		/// </summary>
		public int GetConfigId(Hashtable hash)
		{
			int alertHandlerId = Convert.ToInt32(hash["HandlerId"]);
			string displayName = hash["DisplayName"].ToString();

			using (IDatabase db = DBProvider.GetDatabaseInstance())
			{
				DataTable dt =  db.ExecuteDataTable(SQLPackage.GetEmailConfigId(), 
					alertHandlerId, displayName);

				if (dt != null && dt.Rows.Count > 0)
					return Convert.ToInt32(dt.Rows[0]["AlertHandlerConfigs_Idn"]);
			}
			return 0;
		}

		private void InsertEmail (Hashtable hash, Int32 newConfigId)
		{			
			// Columns and values pair by position, so both arrays must keep the same order and
			// length; a key missing from the hash is written as null.
			string[] columns = {"AlertHandlerConfigs_Idn", "Subject", "Distribution", "Sender", "SMTPServer", "SMTPPort",
								   "SMTPUser", "SMTPPassword", "Body", "SetCredentials"};
			object[] values = {newConfigId, hash["Subject"], hash["Distribution"], hash["Sender"], 
								   hash["SMTPServer"], hash ["SMTPPort"], hash ["SMTPUser"], hash["SMTPPassword"],
								   hash["Body"], hash["SetCredentials"]};
			using (CyviViaDatabase db = _provider.Database)
				db.ExecuteInsert("AlertEmail",columns,values);
		}

		/// <summary>
		/// The e-mail row is deleted before the configuration row it refers to. configId is bound
		/// as a parameter in the first statement but formatted into the SQL text of the second.
		/// </summary>
		public void DeleteEmailConfig (Int32 configId)
		{
			try
			{
				// Delete alert email
				using (IDatabase db = DBProvider.GetDatabaseInstance())
				{
					db.ExecuteNonQuery(SQLPackage.DeleteEmailConfiguration(), configId);
				}

				// Delete handler configuration
				string sql = String.Format(SQLPackage.DeleteEmailHandlerConfiguration(), configId);
				using (CyviViaDatabase db = _provider.Database)
					db.ExecuteNonQuery(sql);
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// emailId picks the AlertEmail row and configId the configuration row; the e-mail row's
		/// AlertHandlerConfigs_Idn is also rewritten to configId.
		/// </summary>
		public void UpdateEmailConfig(Hashtable hash, Int32 emailId, int configId)
		{
			try
			{
				UpdateConfig(hash,configId);
				UpdateEmail(hash, emailId, configId);
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		protected void UpdateConfig(Hashtable hash, int configId)
		{
			string startTime = DBNull.Value.ToString();
			string endTime = DBNull.Value.ToString();

			// Times are stored only when both are given, each cut to zero-padded hours and
			// minutes, so 9:05:30 becomes "09:05". A missing key is not DBNull and makes the
			// DateTime cast throw.
			if (hash["StartTime"] != DBNull.Value && hash["EndTime"] != DBNull.Value)
			{
				startTime = ((DateTime) hash["StartTime"]).Hour.ToString().PadLeft(2, '0') + ":" + 
					((DateTime) hash["StartTime"]).Minute.ToString().PadLeft(2, '0');
				endTime = ((DateTime) hash["EndTime"]).Hour.ToString().PadLeft(2, '0') + ":" + 
					((DateTime) hash["EndTime"]).Minute.ToString().PadLeft(2, '0');	
			}

			//make sure alert 'DisplayName' matches email distribution for matching alertActions
			if (hash["DisplayName"] == null || hash["DisplayName"].ToString() == String.Empty)
			{
				// The stored name is written into the caller's hash so that the update below keeps
				// it; if the configuration row is not found exactly once, the blank value is
				// written.
				string sql = String.Format(SQLPackage.GetHandlerConfigRowById(), configId);
				using (CyviViaDatabase db = _provider.Database)
				{
					DataTable dt = db.ExecuteDataTable(sql);
					if (dt != null && dt.Rows.Count == 1)
						hash["DisplayName"] = dt.Rows[0]["DisplayName"];
				}
			}

			string[] columns = {"AlertHandlers_Idn", "DisplayName", "WeekDays", "StartTime", "EndTime"};
			object[] values = {hash["HandlerId"], hash["DisplayName"], hash["WeekDays"], 
								  startTime, endTime};

			using (CyviViaDatabase db = _provider.Database)
				db.ExecuteUpdate("AlertHandlerConfigs", columns , values , configId);
		}

		protected  void UpdateEmail(Hashtable hash, Int32 emailId, int configId)
		{
			string[] columns = {"AlertHandlerConfigs_Idn", "Subject", "Distribution", "Sender", "SMTPServer", "SMTPPort",
								   "SMTPUser", "SMTPPassword", "Body", "SetCredentials"};
			object[] values = {configId, hash["Subject"], hash["Distribution"], hash["Sender"], 
								   hash["SMTPServer"],hash ["SMTPPort"],hash ["SMTPUser"],hash["SMTPPassword"], 
								   hash["Body"], hash["SetCredentials"]};
			using (CyviViaDatabase db = _provider.Database)
				db.ExecuteUpdate("AlertEmail", columns , values , emailId);
		}
	}
}

/*
 * Holds the connection settings of remediation servers and stores the list in the
 * RemediationServer database table. Load reads every row into a RemediationServer and decrypts its
 * password. Save empties the table and then inserts one row per server, with the password
 * encrypted. Remove deletes rows by server name. Both directions of password encryption go by
 * reflection to a helper type in another assembly, which is looked up again on every call.
 */
using System;
using System.Data;
using System.Security.Cryptography;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data;


namespace CyviVia.ManagementSuite.ScanAndBlock.Winconsole
{
	public class RemediationServer
	{
		protected string _serverName;
		protected string _stagingFolderPath;
		protected string _userName;
		protected string _password;
		protected bool _bGenerateMSI;
		protected string _backupServer;

		public string ServerName
		{
			get
			{
				return _serverName;
			}
			set
			{
				_serverName = value;
			}
		}

		public string StagingFolderPath
		{
			get
			{
				return _stagingFolderPath;
			}
			set
			{
				_stagingFolderPath = value;
			}
		}

		public string UserName
		{
			get
			{
				return _userName;
			}
			set
			{
				_userName = value;
			}
		}

		public string Password
		{
			get
			{
				return _password;
			}
			set
			{
				_password = value;
			}
		}


		public bool GenerateMSI
		{
			get
			{
				return _bGenerateMSI;
			}
			set
			{
				_bGenerateMSI = value;
			}
		}

		public string BackupServer
		{
			get
			{
				return _backupServer;
			}
			set
			{
				_backupServer = value;
			}
		}

		/// <summary>
		/// Starts every string at empty rather than null. The other constructor stores whatever it
		/// is given, including null.
		/// </summary>
		public RemediationServer()
		{
			_serverName = "";
			_stagingFolderPath = "";
			_userName = "";
			_password = "";
			_bGenerateMSI = false;
			_backupServer = "";
		}

		public RemediationServer(string server, string stagingFolder, string user, string password, bool bGenerateMSI, string backupServer)
		{
			_serverName = server;
			_stagingFolderPath = stagingFolder;
			_userName = user;
			_password = password;
			_bGenerateMSI = bGenerateMSI;
			_backupServer = backupServer;
		}
	}

    public class RemediationServersIO
    {
        public RemediationServersIO()
        {
        }

        /// <summary>
        /// Failures are logged, not thrown, so the caller may get an empty list or a partial one.
        /// If a row fails halfway through, the servers added before it are still returned.
        /// </summary>
        public static System.Collections.ArrayList Load()
        {
            System.Collections.ArrayList serversList = new System.Collections.ArrayList();
            // This query sits outside the try, so its failure reaches the caller instead of being
            // logged here.
            System.Data.DataTable dt = CyviViaDatabase.Get().ExecuteDataTable("select * from RemediationServer");
            try
            {
                foreach (DataRow dr in dt.Rows)
                {
                    // A null GenerateMSI reads as false. The text columns go through ToString, so
                    // a DBNull there becomes an empty string.
                    bool bGenerateMSI = (dr["GenerateMSI"] is System.DBNull) ? false : System.Convert.ToBoolean(dr["GenerateMSI"]);
                    RemediationServer server = new RemediationServer(dr["ServerName"].ToString(),
                        dr["StagingFolderPath"].ToString(), dr["UserName"].ToString(),
                        RemediationServersIO.Security.Decrypt(dr["Password"].ToString()), bGenerateMSI, dr["BackupServer"].ToString());
                    serversList.Add(server);
                }
            }
            catch (Exception e)
            {
                RollingLog.Log("RemediationServersIO.Load - " + e.Message);
            }
            return serversList;
        }

        /// <summary>
        /// Replaces the whole table, so it should be given the full list. Given two servers, it
        /// leaves exactly two rows when nothing fails. It returns false after logging the full
        /// exception, including one rethrown by Encrypt.
        /// </summary>
        public static bool Save(System.Collections.ArrayList servers)
        {
            bool result = true;
            try
            {
                CyviViaDatabase db = CyviViaDatabase.Get();
                // The existing rows are deleted before any insert. If an insert then fails, the
                // table is left holding only the rows written so far.
                db.ExecuteNonQuery("delete from remediationserver");

                foreach (RemediationServer server in servers)
                {
                    db.ExecuteInsert("RemediationServer", 
                        new string[] { "ServerName", "StagingFolderPath", "UserName", "Password", "GenerateMSI", "BackupServer" },
                        new object[] { server.ServerName, server.StagingFolderPath, server.UserName, 
                            RemediationServersIO.Security.Encrypt(server.Password), server.GenerateMSI, server.BackupServer});
                }
            }
            catch (Exception e)
            {
                RollingLog.Log("RemediationServersIO.Save - " + e.ToString());
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Matches on ServerName, so every row with that name is deleted. It returns true only if
        /// the loop finishes. The first failure is logged and returns false, and the servers after
        /// it are not processed. The using block disposes the database object on every path.
        /// </summary>
        public static bool Remove(System.Collections.ArrayList servers)
        {
            using (CyviViaDatabase db = CyviViaDatabase.Get())
            {
                try
                {
                    foreach (RemediationServer server in servers)
                        db.ExecuteNonQueryP("delete from RemediationServer where ServerName = ?", server.ServerName);
                    return true;
                }
                catch (Exception e)
                {
                    RollingLog.Log("RemediationServersIO.Remove: {0}", e.Message);
                }
                return false;
            }
        }

        public class Security
        {
            public Security()
            {

            }

            /// <summary>
            /// A missing assembly, type or method fails before the try, since GetMethod then yields
            /// null.
            /// </summary>
            public static string Encrypt(string original)
            {
                System.Reflection.Assembly assembly = AssemblyHelper.Load("CyviVia.ManagementSuite.WinConsole");
                Type encryptionHelperType = assembly.GetType("CyviVia.ManagementSuite.WinConsole.EncryptionHelper");
                System.Reflection.MethodInfo methodInfo = encryptionHelperType.GetMethod("Encrypt");
                string result = string.Empty;
                // A failure inside Encrypt is logged and thrown to the caller, as is a missing
                // assembly, type or method.
                try
                {
                    // A null target calls the static Encrypt. Anything it throws arrives wrapped
                    // in a TargetInvocationException. The result becomes null if the call returns
                    // something other than a string.
                    result = methodInfo.Invoke(null, new object[] { original }) as string;
                }
                catch (Exception e)
                {
                    RollingLog.Log("RemediationServersIO.Security.Encrypt - " + e.ToString());
                    throw;
                }
                return result;
            }

            /// <summary>
            /// Works like Encrypt, but failures inside the call are swallowed. A missing assembly
            /// or type still throws, and in Load that stops the reading of further rows.
            /// </summary>
            public static string Decrypt(string encryptedString)
            {
                System.Reflection.Assembly assembly = AssemblyHelper.Load("CyviVia.ManagementSuite.WinConsole");
                Type encryptionHelperType = assembly.GetType("CyviVia.ManagementSuite.WinConsole.EncryptionHelper");
                System.Reflection.MethodInfo methodInfo = encryptionHelperType.GetMethod("Decrypt");
                string result = string.Empty;
                // A failure inside Decrypt is logged and gives back an empty password.
                try
                {
                    result = methodInfo.Invoke(null, new object[] { encryptedString }) as string;
                }
                catch (Exception e)
                {
                    RollingLog.Log("RemediationServersIO.Security.Decrypt - " + e.ToString());
                }
                return result;
            }
        }
    }
}

using System;
using System.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.UserManagement
{
	/// <summary>A console user (a row of ConsoleUser).</summary>
	public class ConsoleUser
	{
		public int ConsoleUserIdn { get; private set; }
		public string UserName { get; private set; }

		/// <summary>The console user with the Idn, or null.</summary>
		public static ConsoleUser Get(int consoleUserIdn)
		{
			DataRow row = DBCache.db.ExecuteRowP("SELECT ConsoleUser_Idn, UserName FROM ConsoleUser WHERE ConsoleUser_Idn = ?", consoleUserIdn);
			if (row == null)
				return null;
			return new ConsoleUser { ConsoleUserIdn = consoleUserIdn, UserName = Convert.ToString(row["UserName"]) };
		}
	}
}

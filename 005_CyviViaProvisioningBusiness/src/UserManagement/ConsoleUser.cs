using CyviVia.ManagementSuite.Data;

namespace CyviVia.ManagementSuite.UserManagement
{
	/// <summary>A console user (a row of ConsoleUser, read through 004's DBConsoleUser).</summary>
	public class ConsoleUser
	{
		public string UserName { get; private set; }

		/// <summary>The console user with the Idn, or null.</summary>
		public static ConsoleUser Get(int consoleUserIdn)
		{
			DBConsoleUser user = DBConsoleUser.Load(consoleUserIdn);
			return user == null ? null : new ConsoleUser { UserName = user.UserName };
		}
	}
}

using System;

namespace CyviVia.ManagementSuite.Database
{
	/// <summary>The credentials the core uses on a virtual host (one row per device in VHostCredentials).</summary>
	public class VHostCredentials
	{
		private readonly string m_coreName;

		VHostCredentials(string coreName)
		{
			m_coreName = coreName ?? string.Empty;
		}

		public static VHostCredentials getInstance(string coreName)
		{
			return new VHostCredentials(coreName);
		}

		public int ComputerIdn { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }

		/// <summary>Stores the device's credentials for the core; false when they could not be stored.</summary>
		public bool Save(string coreName)
		{
			using (CyviViaDatabase db = CyviViaDatabase.GetFresh())
			{
				db.ExecuteNonQueryExact("DELETE FROM VHostCredentials WHERE Computer_Idn = ?", ComputerIdn);
				db.ExecuteInsert("VHostCredentials", new[] { "Computer_Idn", "UserName", "Password", "CoreName" },
					ComputerIdn, Username ?? string.Empty, Password ?? string.Empty, coreName ?? m_coreName);
				return db.ExecuteScalarP("SELECT count(*) FROM VHostCredentials WHERE Computer_Idn = ?", ComputerIdn) == 1;
			}
		}
	}
}

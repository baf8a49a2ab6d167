/*
 * Reads the installed product version from the registry and uses it to report agents that run some
 * other version. The current Windows and Mac agent version strings are the product version
 * prefixed with "EPM " or "Quamenia ". Both queries leave out those two strings, the value
 * 'unknown' and agentless computers. A device's version is its AgentVersion, falling back to the
 * scanner version.
 */
using System;
using System.Data;
using Microsoft.Win32;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
	public class ClientVersions
	{        
		/// <summary>
		/// Returns "" when the key is absent. Otherwise it returns ProductVersionUI followed, when
		/// ServiceUpdate is non-empty, by " Service Update " and that value. Registry errors are
		/// swallowed and whatever was built so far is returned.
		/// </summary>
		public static string GetCurrentProductVersion()
		{
			string current = "";

			try
			{
				RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Cyvivia\ManagementSuite\Setup\Version");
				if (key != null) 
				{
					// Prefer "marketing" UI friendly version string (i.e. 9.61(647).4089)
					current = key.GetValue("ProductVersionUI") as string;
					string su = key.GetValue("ServiceUpdate") as string;
					if (!string.IsNullOrEmpty(su)) 
					{
						current+= " Service Update " + su;
					}
					key.Close();
				}
			}
			catch(Exception) 
			{
				// no one cares.
			}
			return current;
		}

		public static string GetCurrentAgentVersion()
		{
			string prefix = "";
			prefix += "EPM ";

			return prefix + GetCurrentProductVersion();
		}

		public static string GetCurrentMACAgentVersion()
		{
			string prefix = "";
			prefix += "Quamenia ";

			return prefix + GetCurrentProductVersion();
		}

		/// <summary>
		/// One row per version other than the two current ones, with the number of matching devices
		/// in cnt.
		/// </summary>
		public static DataTable GetPreviousAgentVersions()
		{
			string curr = GetCurrentAgentVersion();
			string currMAC = GetCurrentMACAgentVersion();

			string query = @"select coalesce(a.AgentVersion, b.version) as version, count(coalesce(a.AgentVersion, b.version)) cnt
				from cyvivia a, scanner b, computer c
				where a.computer_idn = b.computer_idn
				and b.computer_idn = c.computer_idn
				and (c.Agentless is null or c.Agentless != 1)
				and coalesce(a.AgentVersion, b.version) != 'unknown'
				and coalesce(a.AgentVersion, b.version) != ?
				and coalesce(a.AgentVersion, b.version) != ?
				group by coalesce(a.AgentVersion, b.version)";

			return DBCache.db.ExecuteDataTableP(query, curr, currMAC);
		}

		/// <summary>
		/// One row: cnt is the number of distinct devices on other versions. total counts every
		/// computer whose type is outside the listed types, whatever its agent or version.
		/// percentage is cnt over total times 100, rounded up; for example 3 of 40 gives 7.5, then
		/// 8.
		/// </summary>
		public static DataTable GetNumPreviousAgentVersionDevices()
		{
			string curr = GetCurrentAgentVersion();
			string currMAC = GetCurrentMACAgentVersion();

			string query = @"select count(distinct c.computer_idn) cnt,
				(select count(*) from computer where type NOT IN ('unassigned', 'VHOST', 'Tablet', 'MobileDevice', 'Bare Metal Provision')) total,
				ceiling(count(distinct c.computer_idn) / convert(float, (select count(*) from computer where type NOT IN ('unassigned', 'VHOST', 'Tablet', 'MobileDevice', 'Bare Metal Provision')))*100) percentage
				from cyvivia a, scanner b, computer c
				where a.computer_idn = b.computer_idn
				and b.computer_idn = c.computer_idn
				and (c.Agentless is null or c.Agentless != 1)
				and coalesce(a.AgentVersion, b.version) != 'unknown'
				and coalesce(a.AgentVersion, b.version) != ?
				and coalesce(a.AgentVersion, b.version) != ? ";

			return DBCache.db.ExecuteDataTableP(query, curr, currMAC);
		}
	}
}

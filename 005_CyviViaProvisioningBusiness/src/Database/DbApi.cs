using System;
using System.Data;

namespace CyviVia.ManagementSuite.Database
{
	/// <summary>A PXE representative: a device running the PXE service.</summary>
	public struct PxeHoldingQueueServer
	{
		public int objId;
		public string serverName;
	}

	/// <summary>The core database's walk over the PXE representatives.</summary>
	public class DbApi
	{
		DataTable _reps;
		int _next;

		public CyviViaDatabase Database
		{
			get { return DBCache.db; }
		}

		public bool FindFirstAvailablePxeRep(ref PxeHoldingQueueServer server)
		{
			_reps = Database.ExecuteDataTable("SELECT s.Computer_Idn, c.DeviceName FROM Services s JOIN Computer c ON c.Computer_Idn = s.Computer_Idn " +
				"WHERE s.Name = 'CyviVia(R) PXE Service' ORDER BY s.Computer_Idn");
			_next = 0;
			return FindNextAvailablePxeRep(ref server);
		}

		public bool FindNextAvailablePxeRep(ref PxeHoldingQueueServer server)
		{
			if (_reps == null || _next >= _reps.Rows.Count)
				return false;
			DataRow r = _reps.Rows[_next++];
			server.objId = Convert.ToInt32(r["Computer_Idn"]);
			server.serverName = Convert.ToString(r["DeviceName"]);
			return true;
		}
	}

	public static class ClientDirectoryMacros
	{
		/// <summary>The agent's folder on the device (where its PXE service runs from), ending with a backslash.</summary>
		public static string GetClientPath(CyviViaDatabase db, int computerIdn)
		{
			object path = db.ExecuteScalarPObj("SELECT PathName FROM Services WHERE Computer_Idn = ? AND Name = 'CyviVia(R) PXE Service'", null, computerIdn);
			string p = path == null ? string.Empty : path.ToString().Trim('"');
			int slash = p.LastIndexOf('\\');
			return slash < 0 ? string.Empty : p.Substring(0, slash + 1);
		}
	}
}

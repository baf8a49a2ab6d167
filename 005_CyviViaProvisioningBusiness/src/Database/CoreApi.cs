using System;
using CyviVia.DataServices;

namespace CyviVia.ManagementSuite.Database
{
	/// <summary>The core as its agents see it.</summary>
	public static class CoreApi
	{
		/// <summary>
		/// The core address of the default client-connectivity setting (KeyValue
		/// ClientConnectivity/CoreAddress), else the core's full name.
		/// </summary>
		public static string CoreAddressFromDefaultClientConnectivity
		{
			get
			{
				try
				{
					string address = DBProvider.GetKeyValueInstance().GetStringValue("ClientConnectivity", "CoreAddress");
					if (!string.IsNullOrEmpty(address))
						return address;
				}
				catch (System.Collections.Generic.KeyNotFoundException)
				{
				}
				return DBCache.db.CoreFQDN;
			}
		}
	}
}

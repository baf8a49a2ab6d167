using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
	/// <summary>
	/// Represents a location
	/// </summary>
	[Obsolete("Location Awarness has been replaced by Adaptive Settings")]
	public class Location
	{
		/// <summary>
		/// name of the location
		/// </summary>
		public string Name = PatchResources.GetString("EndpointSecurity.DefaultLocationName");
		/// <summary>
		/// Logical hostname of the associated core server, this location is considered to be locally connected
		/// when the core server has any of the logical names or IPs
		/// </summary>
		public List<string> CoreHostNames = new List<string>();
		/// <summary>
		/// Location conditions, condition combines together via OR
		/// in this location, which is used to determine if an agent
		/// is considered to be at this location
		/// </summary>
		public List<LocationCondition> LocationConditions = new List<LocationCondition>();
		/// <summary>
		/// primary key integer of this locaion in the database
		/// </summary>
		public int ID;

		/// <summary>
		/// Primary key string of this location in the database
		/// </summary>
		public string UniqueID => "Location_" + this.ID.ToString();

        /// <summary>
        /// Do network communication and encrypt the traffic using the security
        /// certificate from the server (trust)
        /// </summary>
        public bool VerifyCoreServer;

	}
}

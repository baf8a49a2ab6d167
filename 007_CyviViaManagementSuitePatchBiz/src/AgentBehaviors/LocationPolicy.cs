using System;
using System.Data.SqlClient;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
	/// <summary>
	/// Represents a Security policy associated with a location
	/// </summary>
	[Obsolete("Location Awarness has been replaced by Adaptive Settings")]
	public class LocationPolicy
	{
		/// <summary>
		/// associated location
		/// </summary>
		public Location AssociatedLocation;
		/// <summary>
		/// associated security policy
		/// </summary>
		public SecurityPolicy AssociatedPolicy;

		/// <summary>
		/// constructor creates a location and a policy
		/// </summary>
		public LocationPolicy()
		{
			// Both members start non-null, holding a new Location and an empty SecurityPolicy.
			this.AssociatedLocation = new Location();
			this.AssociatedPolicy = new SecurityPolicy();
		}
	}
}

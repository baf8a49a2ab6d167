/*
 * Exposes fixed reputation-update settings as static properties: port 80, a required trust of 10,
 * and a trust mask taken from the internal default constant. Enabled is true whenever Port is
 * non-null, which with this constant port is always.
 */
using System;
using System.Data.SqlClient;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
    /// <summary>
    /// Reputation update properties
    /// </summary>
    public class ReputationServer
	{
		#region Internal Fields
        internal const UInt64 elmMask_Reputation_Default = 0x46D0L;
        #endregion

        #region Properties

        public static bool Enabled
        {
            get { return Port != null; }
        }

        public static Int32? Port
        {
            get { return 80; }
        }

        public static Int32 RequiredTrust
        {
            get { return 10; }
        }

        public static UInt64 TrustPass
        {
            get
            {
                return elmMask_Reputation_Default;
            }
        }
        #endregion
    }
}

using System.Net;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Information
{
    /// <summary>
    /// What the console keeps for the signed-in user's session: the credentials its web requests
    /// to the core go out with, and the SAML token the core's REST API takes.
    /// </summary>
    public static class UserSessionCache
    {
        /// <summary>The credentials of the user the console runs as.</summary>
        public static ICredentials GetNetworkCredentials()
        {
            return CredentialCache.DefaultNetworkCredentials;
        }

        /// <summary>The session's SAML token as the sign-in gave it; null when there is none.</summary>
        public static string SamlToken
        {
            get { return DBCache.GetUserDataItem<string>("SamlToken"); }
            set { DBCache.SetUserDataItem("SamlToken", value); }
        }

        /// <summary>Drops the token, so the next sign-in gets a new one.</summary>
        public static void ForceResetSamlToken()
        {
            DBCache.UserData.Remove("SamlToken");
        }
    }
}

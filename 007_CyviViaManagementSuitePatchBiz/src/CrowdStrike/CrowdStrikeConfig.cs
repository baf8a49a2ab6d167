/*
 * Loads, saves and updates the CrowdStrike client credentials, the endpoint id and the last
 * connection-test result, all kept in the dbo.CrowdStrikeConfig table and reached through
 * DBCache.db. GetCrowdStrikeConfig reads the stored row, and every write method calls it first or
 * is called after it to choose between an UPDATE and an INSERT. Text values pass through EscapeSql
 * before they are placed in the SQL text. Failures are logged to RollingLog and reported as null
 * or false, never thrown.
 */
using CyviVia.ManagementSuite.Database;
using System;
using System.Linq;

namespace CyviVia.ManagementSuite.PatchBiz.CrowdStrike
{
    public class CrowdStrikeConfig
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        
        public DateTime? LastTestedDate { get; set; }
        public string LastConnectionStatus { get; set; }
        public int CrowdStrikeEndpoint_Idn { get; set; }

        public CrowdStrikeConfig(string clientId, string clientSecret, int endpointId)
        {
            ClientId = clientId;
            ClientSecret = clientSecret;
            CrowdStrikeEndpoint_Idn = endpointId;
        }

        /// <summary>
        /// Any exception while reading or converting the row is logged and turned into null, so
        /// callers treat a null result as "no stored configuration" whatever the cause.
        /// </summary>
        public static CrowdStrikeConfig GetCrowdStrikeConfig()
        {
            RollingLog.Log("Get CrowdStrike configuration");
            string query = "SELECT * from dbo.CrowdStrikeConfig";

            try
            {
                var res = DBCache.db.ExecuteRow(query);

                string clientId = res["ClientId"].ToString();
                string clientSecret = res["ClientSecret"].ToString();
                // The column is turned into text and parsed back into a DateTime, so a DB null
                // becomes a null DateTime? instead of throwing.
                DateTime? lastTested = res.IsNull("LastTimeTested") ? (DateTime?)null : DateTime.Parse(res["LastTimeTested"].ToString());
                string connectionStatus = res.IsNull("LastConnectionStatus") ? null : res["LastConnectionStatus"].ToString();
                int crowdStrikeEndpointIdn = Convert.ToInt32(res["CrowdStrikeEndpoint_Idn"]);
                 
                var clientCredentials = new CrowdStrikeConfig(clientId, clientSecret, crowdStrikeEndpointIdn)
                {
                    LastTestedDate = lastTested,
                    LastConnectionStatus = connectionStatus
                };
                return clientCredentials;

            } catch(Exception ex)
            {
                RollingLog.Log("Failed to GetCrowdStrikeConfig: " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// With a stored row this updates only the test columns. Without one it inserts a row that
        /// has only the test columns set.
        /// </summary>
        public static bool UpdateTestConnection(DateTime? dateTime, string connectionStatus)
        {
            string query;
            var credentials = GetCrowdStrikeConfig();
            if (credentials != null)
            {
                // A null dateTime is not equal to default(DateTime), so only DateTime.MinValue
                // keeps the stored date. Null falls through and is written as an empty string
                // inside the quotes.
                if (dateTime == default(DateTime))
                    dateTime = credentials.LastTestedDate;

                query = $"UPDATE dbo.CrowdStrikeConfig SET LastTimeTested = '{dateTime}' , LastConnectionStatus = '{EscapeSql(connectionStatus)}'";
            }
            else
            {
                query = $"INSERT INTO dbo.CrowdStrikeConfig (LastTimeTested, LastConnectionStatus) VALUES ('{dateTime}' , '{EscapeSql(connectionStatus)}')";
            }

            try
            {
                DBCache.db.ExecuteNonQuery(query);
                return true;
            }
            catch (Exception ex)
            {
                RollingLog.Log("Failed to UpdateTestConnection: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// The SET clause touches every row in the table. The endpoint id is written as a quoted
        /// literal.
        /// </summary>
        public static bool UpdateCrowdstrikeCredentials(CrowdStrikeConfig credentials)
        {
            string query = $"UPDATE dbo.CrowdStrikeConfig SET ClientId = '{EscapeSql(credentials.ClientId)}' , ClientSecret = '{EscapeSql(credentials.ClientSecret)}', CrowdStrikeEndpoint_Idn = '{credentials.CrowdStrikeEndpoint_Idn}'";

            try
            {
                DBCache.db.ExecuteNonQuery(query);
                return true;
            }
            catch (Exception ex)
            {
                RollingLog.Log("Failed to UpdateCrowdStrikeCredentials: " + ex.Message);
                return false;
            }
        }
        public static bool CreateCrowdstrikeCredentials(CrowdStrikeConfig credentials)
        {
            // Unlike the update, the endpoint id is written here as an unquoted number.
            string query = $"INSERT INTO dbo.CrowdStrikeConfig (ClientId, ClientSecret, CrowdStrikeEndpoint_Idn) VALUES ('{EscapeSql(credentials.ClientId)}', '{EscapeSql(credentials.ClientSecret)}', {credentials.CrowdStrikeEndpoint_Idn} )";

            try
            {
                DBCache.db.ExecuteNonQuery(query);
                return true;
            }
            catch (Exception ex)
            {
                RollingLog.Log("Failed to CreateCrowdStrikeCredentials: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Returns true when nothing needs to change or the write succeeds. Returns false on empty
        /// input or a failed write.
        /// </summary>
        public static bool SaveCredentials(string clientId, string clientSecret, int endpointId)
        {
            var db = DBCache.db;

            try
            {
                CrowdStrikeConfig credentials;
                // An empty id or secret is rejected before any database access. A null one throws
                // here and is caught below, giving false.
                if (clientId.Length > 0 && clientSecret.Length > 0)
                {
                    credentials = new CrowdStrikeConfig(clientId, clientSecret, endpointId);
                }
                else { 
                    return false;
                } 

                var dbCredentials = GetCrowdStrikeConfig();
                if (dbCredentials != null)
                {
                    // Example: the stored row has ("a", "b", 3) and the new values are ("a", "b",
                    // 3), so no write happens and true is returned. If the new values are ("a",
                    // "c", 3), the UPDATE path runs instead.
                    if (credentials.ClientId == dbCredentials.ClientId && credentials.ClientSecret == dbCredentials.ClientSecret && credentials.CrowdStrikeEndpoint_Idn == dbCredentials.CrowdStrikeEndpoint_Idn)
                    {
                        return true;
                    }
                    else
                    {
                        return UpdateCrowdstrikeCredentials(credentials);
                    }
                }
                else
                {
                    return CreateCrowdstrikeCredentials(credentials);
                }
            }
            catch (Exception e)
            {
                RollingLog.Log("Failed to SaveCredentials: " + e.Message);
                return false;
            }

        }

        /// <summary>
        /// Doubles each single quote so a value stays inside its SQL string literal, for example
        /// a'b becomes a''b. A null value gives null, which interpolates as an empty string.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value?.Replace("'", "''");
        }
    }
}

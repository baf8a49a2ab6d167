/*
 * Asks the core server to sign a string on behalf of the current Windows identity and returns the
 * signatures it sends back. AuthenticatedSignData posts the data as a URL-encoded form body to a
 * signature API on the core named by the cached database. It authenticates with the process's
 * default credentials over Negotiate or NTLM. The JSON array in the response is then parsed into
 * SignatureDataObject items. Empty input, an unauthorized response and any other exception are
 * each logged and produce null rather than an exception.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using CyviVia.ManagementSuite.Diagnostics;
using System.IO;

namespace CyviVia.ManagementSuite.Data.Security
{
    public class DataSignatures
    {
        /// <summary>
        /// Authenticated sign data function
        /// </summary>
        /// <param name="data">Data to sign</param>
        /// <returns>list of signatures retrieved from the core</returns>
        public static List<SignatureDataObject> AuthenticatedSignData(string data)
        {
            try
            {
                if (String.IsNullOrEmpty(data))
                {
                    RollingLog.Log("AuthenticatedSignData: No data to sign exiting...");
                    return null;
                }

                RollingLog.Log("AuthenticatedSignData: Authenticating with core to see if the request to sign data is authorized...");

                // The form body is "=" followed by the URL-encoded data. For example, "a+b" is sent as "=a%2Bb".
                byte[] byteContent = Encoding.UTF8.GetBytes("=" + WebUtility.UrlEncode(data));

                // The host comes from the cached database's CoreName, and the scheme is fixed to
                // https.
                Uri endpoint = new Uri("https://" + ((CyviVia.ManagementSuite.Database.Database)CyviVia.ManagementSuite.Database.DBCache.db).CoreName + "/remotecontrolauth/api/signature");                
                CredentialCache creds = new CredentialCache();
                NetworkCredential networkCredentials = CredentialCache.DefaultNetworkCredentials;
                // Both schemes are registered for the host's root URI, so the credentials apply to
                // any path on that host.
                creds.Add(new Uri(endpoint.Scheme + "://" + endpoint.Host), "Negotiate", networkCredentials);
                creds.Add(new Uri(endpoint.Scheme + "://" + endpoint.Host), "NTLM", networkCredentials);

                var request = WebRequest.Create(endpoint) as HttpWebRequest;
				request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                // ContentLength must equal the number of bytes written to the request stream
                // below, or the request fails.
                request.ContentLength = byteContent.Length;
                request.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
                request.Method = "POST";
                request.Accept = "application/json";
                request.Credentials = creds;

                using (var stream = request.GetRequestStream())
                {
                    stream.Write(byteContent, 0, byteContent.Length);
                }

                List<SignatureDataObject> sigs = null;

                using(HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    using(Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            string str = reader.ReadToEnd();
                            sigs = new List<SignatureDataObject>();
                            string key;
                            string value;

                            // Expects an array of objects with string values; any other JSON shape
                            // makes DeserializeObject throw, and the general catch logs it.
                            var json = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(str);
                            json.ForEach(sig =>
                            {
                                // Keys are matched by substring ignoring case, so both "KeyHash"
                                // and "certKeyHash" count, and the first match is taken. When no
                                // key matches, FirstOrDefault returns a default pair whose Value
                                // is null.
                                key = sig.Where(x => x.Key.IndexOf("keyhash", StringComparison.OrdinalIgnoreCase) >= 0).FirstOrDefault().Value;
                                value = sig.Where(x => x.Key.IndexOf("signaturedata", StringComparison.OrdinalIgnoreCase) >= 0).FirstOrDefault().Value;

                                // Each array element adds one entry, even when both fields came
                                // back null.
                                sigs.Add(new SignatureDataObject { KeyHash = key, SignatureData = value}) ;
                            });
                        }
                    }
                }
                return sigs;
            }
            catch (WebException we) when (((HttpWebResponse)we.Response).StatusCode == HttpStatusCode.Unauthorized)
            {
                RollingLog.Log("AuthenticatedSignData: Not authorized to get signature, error was: [" + we.Message + "]");
                return null;
            }
            catch (Exception ex)
            {
                RollingLog.Log("AuthenticatedSignData: Failed to get signature, error was: [" + ex.Message + "]");
                return null;
            }
        }
    }
}

using System;
using System.IO;
using System.Text;
using System.Net;
using System.Xml;
using System.Windows.Forms;
using System.Security.Cryptography.Xml;
using System.Web.Mail;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Net.Security;
using System.IdentityModel.Selectors;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.SoftwareDistribution.Business;
using CyviVia.ManagementSuite.KeyValue;
using Microsoft.Win32;

namespace CyviVia.ManagementSuite.PatchBiz.XML
{
    public class StreamHelper
    {
        const string AppName = "VAMiner";
        const string AppUserAgent = "PatchDownloadUserAgent";
        static bool setDllPath = false;
        static bool _shouldCopy = false;
        static string _sCredentials = "";
        static string _sLastErrorString = "";

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SetDllDirectory(string lpPathName);

        [DllImport("LDHashUtil_x64.dll", CallingConvention = CallingConvention.Cdecl, CharSet= CharSet.Unicode)]
        static extern bool GetMD5HashForFile(string filePath, byte[] hash);

        [DllImport("LDHashUtil_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern bool GetMD5Hash(byte[] data, int numBytes, byte[] hash);

        public static bool ShouldCopy
        {
            get { return _shouldCopy; }
            set { _shouldCopy = value; }
        }

        public static String Credentials
        {
            get
            {
                return _sCredentials;
            }
        }
        public static String LastError
        {
            get
            {
                return _sLastErrorString;
            }
        }

        public StreamHelper()
        {
        }

        /// <summary>
        /// Determines if the given path exists
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool PathExists(string path)
        {
            bool retVal = false;

            try
            {
                using (Stream stream = GetStreamForPath(path))
                {
                    // If we got a stream...
                    if (stream != null)
                    {
                        retVal = true;
                    }
                }
            }
            catch
            {
            }

            return retVal;
        }


        public static byte[] GetMD5Hash_native(byte[] buffer)
        {
            if (!setDllPath)
            {
                SetDllDirectory(DB.SetupPath);
                setDllPath = true;
            }

            byte[] hash = new byte[16];
            if (GetMD5Hash(buffer, buffer.Length, hash))
            {
                return hash;
            }
            RollingLog.Log("Failed to calculate hash for buffer.");
            return new byte[] { };
        }

        public static byte[] GetMD5HashForFile_native(string filename)
        {
            if (!setDllPath)
            {
                SetDllDirectory(DB.SetupPath);
                setDllPath = true;
            }

            byte[] hash = new byte[16];
            {
                if (GetMD5HashForFile(filename, hash))
                {
                    return hash;
                }
                RollingLog.Log("Failed to calculate hash for file '{0}'", filename);
            }
            return new byte[] { };
        }

        public static string CalculateHash(byte[] buffer)
        {
            byte[] hash = GetMD5Hash_native(buffer);
            return Convert.ToBase64String(hash);
        }

        public static byte[] CalculateHashBytes(byte[] buffer)
        {
            byte[] hash = GetMD5Hash_native(buffer);
            return hash;
        }

        public static string CalculateSHA256Hash(Stream stream)
        {
            string hashValue;

            // Create a SHA256 
            SHA256 sha256 = new SHA256CryptoServiceProvider();

            // Compute signature.
            byte[] result = sha256.ComputeHash(stream);

            // Convert byte array to a string
            hashValue = Convert.ToBase64String(result);

            return hashValue;
        }
        
        public static string CalculateSHA1Hash(Stream stream)
        {
            string hashValue;

            // Create a SHA1 and compute signature.
            SHA1 sha1 = new SHA1CryptoServiceProvider();
            byte[] result = sha1.ComputeHash(stream);
            hashValue = Convert.ToBase64String(result);

            return hashValue;
        }

        public static string CalculateHash(string filename)
        {
            try
            {
                using (Hasherizer hasherizer = new Hasherizer())
                {
                    return hasherizer.Hasherize(filename, false);
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("CalculateHash failed on {0} with exception {1}", filename, ex.Message);
                return "";
            }
        }

        public static string CalculateSHA256Hash(string filename)
        {
            try
            {
                using (Stream stream = GetStreamForPath(filename))
                {
                    return CalculateSHA256Hash(stream);
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("CalculateSHA256Hash failed on {0} with exception {1}", filename, ex.Message);
                return "";
            }
        }

        public static string CalculateSHA1Hash(string filename)
        {
            try
            {
                using (Stream stream = GetStreamForPath(filename))
                {
                    return CalculateSHA1Hash(stream);
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("CalculateSHA1Hash failed on {0} with exception {1}", filename, ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Returns the parent directory or URL location given a path/URL
        /// </summary>
        /// <param name="path">Filesystem path or URL of a file</param>
        /// <returns>Filesystem path or URL of the parent directory</returns>
        public static string GetParent(string path)
        {
            char[] trimChars = { '\\', '/' };

            path = path.TrimEnd(trimChars);
            try
            {
                int i = path.LastIndexOfAny(trimChars);
                if (i > 0)
                {
                    path = path.Substring(0, i);
                }
            }
            catch
            {
            }
            return path;
        }

        public static string GetFilename(string path)
        {
            char[] trimChars = { '\\', '/' };

            path = path.TrimEnd(trimChars);
            try
            {
                int i = path.LastIndexOfAny(trimChars);
                if (i > 0)
                {
                    path = path.Substring(i + 1);
                }
            }
            catch
            {
            }

            return path;
        }

        /// <summary>
        /// Adds a slash (for either a file path or a URL) to the end of a given path/URL
        /// </summary>
        /// <param name="path">Filesystem path or URL of a file</param>
        /// <returns>Same path, but with a slash (either forward or backward) appended.</returns>
        public static string AddSlash(string path)
        {
            if (IsURL(path))
            {
                return path.TrimEnd(new char[] { '/' }) + "/";
            }
            return path.TrimEnd(new char[] { '\\' }) + "\\";
        }

        /// <summary>
        /// Determines whether the given path is a web URL or an OS file system path
        /// </summary>
        /// <param name="path">Filesystem path or URL</param>
        /// <returns>False if path is a file system path, True if path is a URL</returns>
        public static bool IsURL(string path)
        {
            return path.ToLower().StartsWith("http:") || path.ToLower().StartsWith("https:") || path.ToLower().StartsWith("ftp:");
        }

        /// <summary>
        /// Returns a stream given an OS file system path OR a web URL
        /// </summary>
        /// <param name="path">Filesystem path OR web URL of a file</param>
        /// <returns></returns>
        public static Stream GetStreamForPath(string path)
        {
            long length;
            DateTime lastModifiedDate;

            return GetStreamForPath(path, out length, out lastModifiedDate);
        }

        public static Stream GetStreamForPath(string path, out long length, out DateTime lastModifiedDate)
        {
            return GetStreamForPath(path, out length, "GET", null, out lastModifiedDate);
        }

        public static Stream GetStreamForPath(string inpath, out long length, string method, byte[] requestBody)
        {
            DateTime pDateTime;
            return GetStreamForPath(inpath, out length, method, requestBody, out pDateTime);
        }

        public static Stream GetStreamForPath(string inpath, out long length, string method, byte[] requestBody, out DateTime lastModifiedDate)
        {
            // Defaults: length stays -1 and the date stays MinValue when the server or file gives
            // none. Callers check those values.
            lastModifiedDate = DateTime.MinValue;

            _sLastErrorString = "";
            string sProxyInfo = "";
            length = -1;
            // URLs go through the HTTP path. Anything else is opened as a local or UNC file, and a
            // missing file gives null rather than an exception.
            if (IsURL(inpath))
            {
                HttpWebResponse response = null;

                // This loop will submit license information if it detects a 403 error,
                //    then will try once more.
                for (int iRetries = 0; iRetries < 2; iRetries++)
                {
                    string sPath = inpath;

                    // If we haven't yet submitted license info for this subscription...
                    //    (that's what the token is for)
                    if (sPath.IndexOf("%Credentials%") >= 0)
                    {
                        // Submit license info if we don't yet have credentials
                        if (Credentials.Length == 0)
                        {
                            // Spending a retry here means a later 403 or 401 goes to the give-up
                            // branch instead of submitting license info a second time.
                            iRetries++;		// Count that as a retry attempt

                            // If this fails, just log it.  Worst case, we get a 403 and
                            //    then submit license info and try again.
                            if (!SubmitLicenseInformation(sPath))
                            {
                                return null;
                            }
                        }

                        // Now add the license info to our outgoing packet (since this request
                        //    is a "GET"...)
                        if (string.Compare("GET", method, true) == 0)
                        {
                            method = "POST";
                            // REV:  The server doesn't seem to like the final '&' char.
                            requestBody = Encoding.UTF8.GetBytes(Credentials.Substring(0, Credentials.Length - 1));
                            sPath = sPath.Replace("%Credentials%", "");
                        }
                        else
                        {
                            RollingLog.Log("WARNING: Can't convert existing POST request to a POST to embed credentials.  URL: '{0}'", inpath);
                            sPath = sPath.Replace("%Credentials%", Credentials);
                        }
                    }
                    else
                    {
                        // Only iterate once if we're not using the always increasing
                        //    number in the header (better performance...).
                        iRetries++;
                    }
                    // The handler is added on every pass and removed in the finally below, so the
                    // add and remove stay paired even when a pass returns early or throws.
                    ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(ServerCertificateValidationCallback);

                    HttpWebRequest request = null;
                    try
                    {
                        request = (HttpWebRequest)HttpWebRequest.Create(sPath);
                        request.Method = method;
                        request.UnsafeAuthenticatedConnectionSharing = true;

                        string sUserAgent = GetUserAgentValue();
                        request.UserAgent = sUserAgent;
                        if (string.IsNullOrEmpty(request.UserAgent))
                        {
                            RollingLog.Log(("Did not find PatchDownloadUserAgent setting in  KeyValue table. Using the default value set in code."));
                            // Changing the User agent to have the latest IE version information so that the Quamenia cloud
                            // license server can provide proper response to the patch content requests by client machines.
                            // Bug 52985: unable to Download Patch Content from new Quamenia license server 
                            request.UserAgent ="Mozilla/5.0 (Windows NT 6.3; WOW64; Trident/7.0; ASU2JS; rv:11.0) like Gecko";
                        }

                        // Redirects are followed by hand below, up to one hop, so that
                        // ContentLength is read from the final response.
                        request.AllowAutoRedirect = false;

                        // Do we use a proxy?
                        if (PatchSources.Sources.UseProxyServer)
                        {
                            try
                            {
                                string sProxyServer = "http://" + PatchSources.Sources.ProxyServerAddress + ":" + PatchSources.Sources.ProxyServerPort;
                                WebProxy webProxy = new WebProxy(sProxyServer, true);
                                webProxy.BypassProxyOnLocal = true;

                                string sUser;
                                if (PatchSources.Sources.RequiresLogin)
                                {
                                    sUser = PatchSources.Sources.ProxyServerUserName;
                                    webProxy.Credentials = new NetworkCredential(sUser, PatchSources.Sources.ProxyServerPassword);
                                }
                                else
                                {
                                    sUser = PatchResources.GetString("DefaultCredentials");
                                    webProxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                                }
                                request.Proxy = webProxy;

                                // This is in case of failure.  I want to log this so that it can be added to the 
                                //    ProgressEvent
                                sProxyInfo =
                                    "\r\n" + String.Format(PatchResources.GetString("ProxyInfo"), sProxyServer, sUser);
                            }
                            catch (Exception)
                            {
                            }
                        }
                        else
                        {
                            request.Proxy = null;
                            sProxyInfo = "\r\n" + PatchResources.GetString("NoProxy");
                        }

                        try
                        {
                            if (requestBody != null)
                            {
                                request.ContentLength = requestBody.Length;
                                request.ContentType = "application/x-www-form-urlencoded";
                                Stream stream = request.GetRequestStream();
                                stream.Write(requestBody, 0, requestBody.Length);
                                stream.Close();
                            }

                            // See Bug 7571-- I need to raise the connection limit since the 24738
                            //    change to increase number of download threads per work item.
                            ServicePointManager.DefaultConnectionLimit = 20;

                            // 30 second timeout period
                            request.Timeout = 30000;

                            // REV:  (NOTE)  Returned 'redirected' responses will never have content length.
                            //    Therefore, we have to follow up to one redirection....
                            for (int iRedirects = 0; iRedirects < 2; iRedirects++)
                            {
                                response = (HttpWebResponse)request.GetResponse();

                                // If we got a 3xx response code, we have a redirect
                                if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400)
                                {
                                    // A 3xx with no Location header throws here on ToString, and
                                    // the exception goes to the outer catch as a failure.
                                    string sRedirectTo = response.Headers["Location"].ToString();
                                    if (!string.IsNullOrEmpty(sRedirectTo))
                                    {
                                        // The new request keeps the default method, user agent,
                                        // proxy and timeout, so the POST body, proxy and user
                                        // agent set above are not carried to the redirect target.
                                        request = (HttpWebRequest)HttpWebRequest.Create(sRedirectTo);
                                        continue;
                                    }
                                }
                                break;
                            }
                        }
                        catch (System.Net.WebException webExc)
                        {
                            if (PatchSources.Sources.UseProxyServer && webExc.Status == WebExceptionStatus.TrustFailure)
                            {
                                webExc = new System.Net.WebException(PBResources.NotTrustedCertificate);
                            }
                            RollingLog.Log(webExc.Message);
                            throw webExc;
                        }

                        length = response.ContentLength;
                        DateTime.TryParse(response.Headers[HttpResponseHeader.LastModified], out lastModifiedDate);
                        // A length of -1 means the server sent no Content-Length. Only a response
                        // with a known length is returned directly. Anything else goes to the
                        // meta-refresh lookup below.
                        if (length >= 0)
                        {
                            Stream responseStream = response.GetResponseStream();
                            return responseStream;
                        }

                        // REV:  I spent a huge amount of time trying to figure out why this was happening.
                        //    This command normally returns -1 in content length response.  but if it's
                        //    a 302 response then we would normally be following the re-direct.  in this
                        //    one case of aggregate content, though, we're getting an initial 200 response,
                        //    and that 200 response contains a redirect in the body of its message.
                        //    Sweet mother of pearl.
                        try
                        {
                            WebClient wc = new WebClient();
                            wc.Headers.Add("user-agent", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)");
                            // This fetches the page again with a separate WebClient, which uses
                            // the default proxy and sends no request body, and reads it line by
                            // line for an HTML meta refresh.
                            Stream strm = wc.OpenRead(sPath);
                            string pattern = @"(ht|f)tp(s?)\:\/\/[0-9a-zA-Z]([-.\w]*[0-9a-zA-Z])*(:(0-9)*)*(\/?)([a-zA-Z0-9\-\.\?\,\'\/\\\+&%\$#_]*)?";
                            using (StreamReader sr = new StreamReader(strm))
                            {
                                while (sr.Peek() > -1)
                                {
                                    string str = sr.ReadLine();
                                    if (str.Contains("<meta http-equiv=\"refresh\""))
                                    {
                                        // The first URL-shaped substring on the refresh line is
                                        // taken as the target. A trailing quote from
                                        // content='...url' is stripped just below.
                                        string redirectURL = System.Text.RegularExpressions.Regex.Match(str, pattern).Value;
                                        if (redirectURL.EndsWith("'"))
                                        {
                                            redirectURL = redirectURL.Remove(redirectURL.Length - 1, 1);
                                        }
                                        request = (HttpWebRequest)HttpWebRequest.Create(redirectURL);
                                        request.Method = "GET";
                                        request.UnsafeAuthenticatedConnectionSharing = true;
                                        request.UserAgent = GetUserAgentValue();
                                        if (string.IsNullOrEmpty(request.UserAgent))
                                        {
                                            RollingLog.Log(("Did not find PatchDownloadUserAgent setting in  KeyValue table. Using the default value set in code."));
                                            request.UserAgent = "Mozilla/5.0 (Windows NT 6.3; WOW64; Trident/7.0; ASU2JS; rv:11.0) like Gecko";
                                        }
                                        request.AllowAutoRedirect = false;

                                        if (requestBody != null)
                                        {
                                            request.ContentLength = requestBody.Length;
                                            request.ContentType = "application/x-www-form-urlencoded";
                                            Stream stream = request.GetRequestStream();
                                            stream.Write(requestBody, 0, requestBody.Length);
                                            stream.Close();
                                        }

                                        // See Bug 7571-- I need to raise the connection limit since the 24738
                                        //    change to increase number of download threads per work item.
                                        ServicePointManager.DefaultConnectionLimit = 20;

                                        // 30 second timeout period
                                        request.Timeout = 30000;

                                        for (int iRedirects = 0; iRedirects < 2; iRedirects++)
                                        {
                                            response = (HttpWebResponse)request.GetResponse();

                                            // If we got a 3xx response code, we have a redirect
                                            if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400)
                                            {
                                                string sRedirectTo = response.Headers["Location"].ToString();
                                                if (!string.IsNullOrEmpty(sRedirectTo))
                                                {
                                                    request = (HttpWebRequest)HttpWebRequest.Create(sRedirectTo);
                                                    continue;
                                                }
                                            }
                                            length = response.ContentLength;
                                            DateTime.TryParse(response.Headers[HttpResponseHeader.LastModified], out lastModifiedDate);
                                            // A target that still has no length ends the search
                                            // and falls through to return null.
                                            if (length < 0)
                                                break;
                                            Stream responseStream = response.GetResponseStream();
                                            return responseStream;
                                        }
                                    }
                                }
                            }
                        }
                        catch (System.Net.WebException webEx)
                        {
                            RollingLog.Log(webEx.Message);
                        }
                        // This runs only when no stream was returned. response is the last
                        // response received, and the server-specific status header turns the error
                        // into the "no content" message.
                        string[] statusHeader = response.Headers.GetValues("LD-HOST-Status");
                        if (statusHeader != null)
                        {
                            _sLastErrorString = PatchResources.GetString("LastError.ServerReturnedNoContent") + sProxyInfo;
                        }
                        response.Close();
                        return null;
                    }
                    catch (Exception exc)
                    {
                        WebException webExc = exc as WebException;

                        // REV:  If we get a 403 response, then attempt to submit license information
                        //    to the distmgr and then try again.
                        if (webExc != null && webExc.Response != null)
                        {
                            // REV:  If we get a 403 (unauthorized) response (and we're not currently
                            //    trying to submit license info), then try to submit license info....
                            HttpWebResponse webResponse = (HttpWebResponse)webExc.Response;
                            if (webResponse.StatusCode == HttpStatusCode.Forbidden || webResponse.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                // REV:  If we didn't already attempt to submit license info,
                                //    do it now.
                                if (iRetries == 0)
                                {
                                    // REV:  Submit the request.  Return null if that fails.
                                    if (!SubmitLicenseInformation(inpath))
                                        return null;

                                    // REV:  Try again....
                                    continue;
                                }
                                else
                                {
                                    // REV here we've already submitted license info this round, and we still
                                    //    didn't get data.  kick out now.

                                    // We'll want to be able to better report what hostname was failing
                                    //    (Bug 21424).
                                    string sFailingHost = PatchResources.GetString("hostname.unknown");

                                    // Get an accurate hostname value-- because we might have modified it with
                                    //    a ?FEEDBACKTOKEN here...ugly, but we needed to do it.
                                    try
                                    {
                                        if (request != null && request.RequestUri.Host != null)
                                            sFailingHost = request.RequestUri.Host;
                                    }
                                    catch
                                    {
                                    }
                                    // This message is built only after the credential exchange has
                                    // run and the server still refuses. The host comes from the
                                    // request that actually failed, which may be a redirect
                                    // target.
                                    _sLastErrorString = String.Format(PatchResources.GetString("Subscription.Expired"), sFailingHost, webExc.Message) + sProxyInfo;
                                    return null;
                                }
                            }
                            else if (webResponse.StatusCode == HttpStatusCode.NotFound)
                            {
                                _sLastErrorString = string.Format(PatchResources.GetStringNoMessage("Patch.Error404"), sPath);
                                RollingLog.Log(_sLastErrorString);
                                // For bug 24012, I've limited these retries to only the above
                                //    scenarios, any other errors will _force_ the PatchWiz to
                                //    try the full download again. We were seeing many machines
                                //    getting stuck due to seemingly unique errors here.
                                return null;
                            }
                        }

                        RollingLog.Log("GetStreamForPath {0} failed {1}", sPath, exc.Message);
                        int iIndex = sPath.IndexOf("?");
                        string s = sPath;
                        if (iIndex > 0) s = sPath.Substring(0, iIndex);
                        if (exc.InnerException != null)
                        {
                            exc = exc.InnerException;
                        }
                        _sLastErrorString = string.Format(PatchResources.GetStringNoMessage("Patch.WebConnectionFailed"), s, exc.Message) + sProxyInfo;
                        // For bug 24012, I've limited these retries to only the above
                        //    scenarios, any other errors will _force_ the PatchWiz to
                        //    try the full download again. We were seeing many machines
                        //    getting stuck due to seemingly unique errors here.
                        return null;
                    }
                    finally
                    {
                        // Removal matches by method and target, so this detaches one of the
                        // handlers added above and the handler list does not grow across calls.
                        ServicePointManager.ServerCertificateValidationCallback -= new RemoteCertificateValidationCallback(ServerCertificateValidationCallback);
                    }
                }
                return null;
            }

            // Not a URL...
            if (!File.Exists(inpath))
            {
                return null;
            }
            lastModifiedDate = File.GetLastWriteTime(inpath);
            // The caller owns this stream and must close it. length is the real file size.
            Stream s2 = new FileStream(inpath, FileMode.Open, FileAccess.Read);
            length = s2.Length;
            return s2;
        }
        private static string GetUserAgentValue()
        {
            KeyValue.KeyValue keyval = new KeyValue.KeyValue();
            string userAgent = "";
            try
            {
                userAgent = keyval.GetStringValueFromCache2(DBCache.idb, AppName, AppUserAgent).ToString();
                RollingLog.Log("User agent value from database " + userAgent);
            }
            catch (Exception ex)
            {
                RollingLog.Log("Exception in GetUserAgentValue method: " + ex.Message);
            }
            return userAgent;
        }
      
        private static bool ServerCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // A certificate that passes the default checks is accepted. Otherwise peer trust or
            // chain trust is tried. Any validation exception rejects the connection.
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }
            try
            {
                X509Certificate2 cert2 = certificate as X509Certificate2 ?? new X509Certificate2(certificate);
                X509CertificateValidator.PeerOrChainTrust.Validate(cert2);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        public static bool SubmitLicenseInformation(string url)
        {
            // The placeholder is set first so that Credentials is never empty after this call,
            // even on failure. A URL with no query string counts as success without contacting
            // anything.
            _sCredentials = "VERIFYME=NoLicenseInformation&";

            try
            {
                int iIndex = url.IndexOf("?");
                if (iIndex < 0)
                {
                    return true;
                }

                string serviceUrl = url.Substring(0, iIndex);

                byte[] cred = Encoding.ASCII.GetBytes("VERIFYME=");

                byte[] content = GlobalBiz.GetAuthorizationDocument();
                if (content == null)
                {
                    ProgressEvent.TriggerEvent(ProgressEventTypes.LogError, PatchResources.GetString("ProgressEvent.NoPatchSubscriptionLicenseFound"));
                    RollingLog.Log("SubmitLicenseInformation couldn't get authorization document");
                    return false;
                }

                string urlEncodedContent = System.Web.HttpUtility.UrlEncode(content);
                content = Encoding.UTF8.GetBytes(urlEncodedContent);

                byte[] buffer = null;

                // Body layout: the ASCII "VERIFYME=" prefix followed by the URL-encoded
                // authorization document, sent as a form POST to the URL with its query removed.
                buffer = new Byte[cred.Length + content.Length];
                cred.CopyTo(buffer, 0);
                content.CopyTo(buffer, cred.Length);

                long length = 0;
                // serviceUrl has no "%Credentials%" token, so this nested call does not come back
                // into the license submission.
                Stream stream = GetStreamForPath(serviceUrl, out length, "POST", buffer);
                if (stream == null)
                {
                    RollingLog.Log("SubmitLicenseInformation couldn't get response from {0}.  {1}", serviceUrl, LastError);
                    return false;
                }

                // length comes from the response's Content-Length, which GetStreamForPath only
                // returns when it is 0 or more. An early end of stream keeps only the bytes read.
                byte[] bytes = new byte[length];
                int totalRead = 0;
                while (totalRead < length)
                {
                    int numRead = stream.Read(bytes, totalRead, (int)length - totalRead);
                    if (numRead <= 0)
                        break;
                    totalRead += numRead;
                }
                _sCredentials = Encoding.UTF8.GetString(bytes, 0, totalRead);
                if (_sCredentials.Length == 0)
                {
                    _sCredentials = "VERIFYME=NoLicenseInformation&";
                }

                // All license info needs to end with a '&'...
                if (!_sCredentials.EndsWith("&"))
                {
                    _sCredentials += "&";
                }
            }
            catch (Exception exc)
            {
                RollingLog.Log("SubmitLicenseInformation exception: " + exc.ToString());
                return false;
            }

            return true;
        }

        public static bool CopyFile(string src)
        {
            return CopyFile(src, null);
        }
        public static string GetFileCopyLocation(string src)
        {
            string patchDir = PatchSources.Sources.PatchDir;
            string dest = "";
            string filename = GetFilename(src);
            // This assumes the filename is preceded by one separator. For "\\srv\a\b\f.cab" the
            // parent is "\\srv\a\b", and the last segment "b" becomes the subfolder under
            // PatchDir.
            string parentPath = src.Substring(0, src.Length - filename.Length - 1);
            // '=' also counts as a separator, so a query like "?dir=b/f.cab" still gives the "b"
            // segment.
            int index = parentPath.LastIndexOfAny(new char[] { '\\', '/', '=' });
            if (index >= 0)
            {
                parentPath = parentPath.Substring(index + 1);
            }
            dest = AddSlash(patchDir) + parentPath;
            try
            {
                if (!Directory.Exists(dest))
                {
                    Directory.CreateDirectory(dest);
                }
            }
            catch
            {
            }
            // A failure to create the directory is ignored here. It shows up later when
            // File.Create in CopyFile throws.
            dest = dest + "\\" + filename;
            return dest;
        }

        /// <summary>
        /// Copy the file to the agentdistrib/PatchDownloader location
        /// NOTE: This no longer works for FTP files because our ftp reader
        ///  doesn't support it's GetLastModifiedTime()
        /// </summary>
        /// <param name="src">The source file to copy.  Must be local or on the network,
        /// not an ftp URL</param>
        /// <returns></returns>
        public static bool CopyFile(string src, Stream alreadyOpen)
        {
            if (!_shouldCopy)
            {
                return false;
            }

            Stream szSrc = alreadyOpen;
            string patchDir = PatchSources.Sources.PatchDir;
            string dest = GetFileCopyLocation(src);
            // A source that already is its copy location is not copied onto itself.
            if (string.Compare(src, dest, true) == 0)
            {
                return false;
            }

            try
            {
                long length;
                DateTime lastDate = DateTime.MinValue;
                if (szSrc == null)
                {
                    // When no stream was passed, a missing local file gives a null stream and the
                    // Read below throws, which is logged and returns false.
                    szSrc = GetStreamForPath(src, out length, out lastDate);
                }
                using (BinaryWriter writer = new BinaryWriter(File.Create(dest)))
                {
                    byte[] buffer = new byte[1024 * 16];
                    while (true)
                    {
                        int numRead = szSrc.Read(buffer, 0, buffer.Length);
                        if (numRead <= 0)
                            break;
                        writer.Write(buffer, 0, numRead);
                    }
                }
                // Only a stream opened here sets lastDate. A caller-supplied stream leaves the
                // copy with the current time as its write time.
                if (lastDate != DateTime.MinValue)
                {
                    File.SetLastWriteTime(dest, lastDate);
                }
                return true;
            }
            catch (Exception exc)
            {
                RollingLog.Log("Error copying {0} to {1}: {2}", src, dest, exc.ToString());
                return false;
            }
            finally
            {
                // A stream the caller passed in is never closed here. It is rewound so the caller
                // can read it again, which requires it to be seekable.
                if (szSrc != null && szSrc != alreadyOpen)
                {
                    szSrc.Close();
                }
                if (alreadyOpen != null)
                {
                    alreadyOpen.Seek(0, SeekOrigin.Begin);
                }
            }
        }

        /// <summary>
        /// Moves a file, deleting any existing destination file first.
        /// </summary>
        /// <param name="src">Source filename</param>
        /// <param name="dest">Destination filename</param>
        /// <returns>True if move succeeds</returns>
        public static bool MoveFile(string src, string dest)
        {
            bool bRetVal = false;

            // Just in case...
            DeleteFile(dest);

            try
            {
                if (!File.Exists(src))
                {
                    RollingLog.Log("MoveFile error:  Source file {0} does not exist", src);
                }
                else
                {
                    File.Move(src, dest);
                    bRetVal = true;
                }
            }
            catch (Exception exc)
            {
                RollingLog.Log(exc.ToString());
            }
            return bRetVal;
        }

        /// <summary>
        /// Deletes a file.  If the file cannot be deleted (e.g. it is in use), it is
        /// renamed to a unique .deleteme file that gets cleaned up later.
        /// </summary>
        /// <param name="dest">File to delete</param>
        /// <returns></returns>
        public static bool DeleteFile(string dest)
        {
            // We want to try to clean up .deleteme files that we leave around if
            //    the .deleteme trick doesn't actually work...
            DeleteOldFiles(Path.GetDirectoryName(dest), "*.deleteme", 1);

            string sNewFilename = "";

            // File doesn't exist already?  We're done.
            if (!File.Exists(dest))
            {
                return true;
            }

            try
            {
                File.Delete(dest);
            }
            catch
            {
                Random r = new Random();

                // Try up to ten names...
                int iTries;
                // Ten random suffixes are tried. If all ten names exist, iTries ends at 10 and the
                // call fails.
                for (iTries = 0; iTries < 10; iTries++)
                {
                    // This should be a little more random...
                    sNewFilename = dest + r.Next().ToString() + ".deleteme";

                    if (!File.Exists(sNewFilename))
                    {
                        break;
                    }
                }

                if (iTries == 10)
                {
                    RollingLog.Log("DeleteFile ERROR: Unable to delete or rename in-use file {0}.  No unique filename could be found.", dest);
                    return false;
                }

                // REV:  I don't have to be as stringent here if we have to rename the file,
                //   we're planning on cleaning them up later.
                try
                {
                    File.Move(dest, sNewFilename);
                }
                catch (Exception exc)
                {
                    RollingLog.Log("StreamHelper.DeleteFile failure: Failed to move {0} to {1}.  {2}", dest, sNewFilename, exc.Message);
                    return false;
                }
            }
            return true;
        }

        public static void DeleteOldFiles(string p, string wildcard, int ageInMinutes)
        {
            DeleteOldFilesExcept(p, wildcard, ageInMinutes, null);
        }

        /// <summary>
        /// Deletes any files older than a certain age in a directory or wildcard-specified directory
        /// </summary>
        /// <param name="p">Directory path</param>
        /// <param name="wildcard">Wildcard search specification for files to be deleted</param>
        /// <param name="ageInMinutes">Any files less than this number of minutes old will not be deleted</param>
        public static void DeleteOldFilesExcept(string p, string wildcard, int ageInMinutes, params String[] filesToIgnore)
        {
            string[] files = Directory.GetFiles(p, wildcard);
            TimeSpan cutoff = new TimeSpan(0, ageInMinutes, 0);

            foreach (string fileToDelete in files)
            {
                if (File.Exists(fileToDelete))
                {
                    try
                    {
                        DateTime write = File.GetLastWriteTime(fileToDelete);
                        DateTime access = File.GetLastAccessTime(fileToDelete);
                        // A file is deleted only if both its write time and its access time are
                        // older than the cutoff. With ageInMinutes 1, a file touched in the last
                        // minute is kept.
                        if ((DateTime.Now - write > cutoff) && (DateTime.Now - access > cutoff))
                        {
                            if (filesToIgnore != null)
                            {
                                bool bKeepFile = false;
                                foreach (String s in filesToIgnore)
                                {
                                    // Ignore names are matched against the bare file name without
                                    // case, not the full path.
                                    if (String.Compare(s, Path.GetFileName(fileToDelete), true) == 0)
                                    {
                                        bKeepFile = true;
                                        break;
                                    }
                                }
                                if (bKeepFile)
                                {
                                    continue;
                                }
                            }

                            RollingLog.Log("Deleting old file: '{0}', Threshold: {1}.  Wildcard: '{2}'", fileToDelete, ageInMinutes, wildcard);
                            File.Delete(fileToDelete);
                        }
                    }
                    catch (Exception exc)
                    {
                        RollingLog.Log("DeleteOldFiles Warning: failed to delete file {0}.  Error {1}", fileToDelete, exc.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Reads in a given stream to a non-expandable memory stream.  This is primarily
        /// useful for parsing XML from a non-seekable stream.
        /// </summary>
        /// <param name="reader">The stream to convert</param>
        /// <returns>In-memory stream</returns>
        internal static MemoryStream SuckIntoSeekableMemoryStream(Stream reader)
        {
            if (reader == null)
                return null;

            MemoryStream rt = new MemoryStream();
            byte[] buffer = new byte[4096];
            while (true)
            {
                int len = reader.Read(buffer, 0, buffer.Length);
                if (len <= 0)
                {
                    break;
                }
                rt.Write(buffer, 0, len);
            }
            rt.Seek(0, SeekOrigin.Begin);
            return rt;
        }

        // Returns fallback directory and whether fallback would actually result in a new directory path
        public static string FallBackDirectory(string defPath, ref bool reallyFellBack)
        {
            // This expects at least one slash. Trailing digits are trimmed from the directory name
            // only. For example "C:\Patch12\f.xml" becomes "C:\Patch\f.xml" with reallyFellBack
            // true.
            int iLastSlashIndex = defPath.LastIndexOfAny(new char[] { '\\', '/' });
            char cUsedSlash = defPath[iLastSlashIndex];
            string sDirname = defPath.Substring(0, iLastSlashIndex);
            string sFileName = defPath.Substring(iLastSlashIndex + 1);
            string newDirname = sDirname.TrimEnd(new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' });
            reallyFellBack = (newDirname != sDirname);

            defPath = newDirname + cUsedSlash + sFileName;
            return defPath;
        }

        internal static void LogDotNetFrameworkVersion()
        {
            const string subkey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
            using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(subkey, false))
            {
                if (ndpKey == null)
                {
                    return;
                }
                // Only the listed Release values are named. Any other value is logged as unknown
                // with its raw number.
                String strVer = ndpKey.GetValue("Release").ToString();
                switch (strVer)
                {
                    case "378389":
                        RollingLog.Log(".NET Framework 4.5 ({0})", strVer);
                        break;
                    case "378675":
                        RollingLog.Log(".NET Framework 4.5.1 installed with Windows 8.1 or Windows Server 2012 R2 ({0})", strVer);
                        break;
                    case "378758":
                        RollingLog.Log(".NET Framework 4.5.1 installed on Windows 8, Windows 7 SP1, or Windows Vista SP2 ({0})", strVer);
                        break;
                    case "379893":
                        RollingLog.Log(".NET Framework 4.5.2 ({0})", strVer);
                        break;
                    case "393295":
                    case "393297":
                        RollingLog.Log(".NET Framework 4.6 ({0})", strVer);
                        break;
                    case "394254":
                    case "394271":
                        RollingLog.Log(".NET Framework 4.6.1 ({0})", strVer);
                        break;
                    case "394802":
                    case "394806":
                        RollingLog.Log(".NET Framework 4.6.2 ({0})", strVer);
                        break;
                    case "460805":
                    case "460798":
                        RollingLog.Log(".NET Framework 4.7 ({0})", strVer);
                        break;
                    case "461308":
                    case "461310":
                        RollingLog.Log(".NET Framework 4.7.1 ({0})", strVer);
                        break;
                    default:
                        RollingLog.Log("Unknown .NET Framework version ({0})", strVer);
                        break;
                }
            }
        }

        internal static void LogChainStatusInfo(X509Certificate2 cert)
        {
            X509Chain x509ch = new X509Chain();
            // The chain is built with default policy before the revocation mode is changed, so the
            // mode logged below does not affect the build.
            x509ch.Build(cert);

            RollingLog.Log("*******************************");
            RollingLog.Log("Certificate Chain Information");
            RollingLog.Log("*******************************");
            x509ch.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            RollingLog.Log("Revocation flag: {0}", x509ch.ChainPolicy.RevocationFlag);
            RollingLog.Log("Revocation mode: {0}", x509ch.ChainPolicy.RevocationMode);
            RollingLog.Log("Verification flag: {0}", x509ch.ChainPolicy.VerificationFlags);
            RollingLog.Log("Verification time: {0}", x509ch.ChainPolicy.VerificationTime);
            RollingLog.Log("Status length: {0}", x509ch.ChainStatus.Length);
            RollingLog.Log("Application policy count: {0}", x509ch.ChainPolicy.ApplicationPolicy.Count);
            RollingLog.Log("Certificate policy count: {0}", x509ch.ChainPolicy.CertificatePolicy.Count);

            int i = 1;
            foreach (X509ChainElement element in x509ch.ChainElements)
            {
                RollingLog.Log("Chain Element {0} ---------------", i++);
                RollingLog.Log("Element issuer name: {0}", element.Certificate.Issuer);
                RollingLog.Log("Element certificate valid until: {0}", element.Certificate.NotAfter);
                RollingLog.Log("Element certificate is valid: {0}", element.Certificate.Verify());
                RollingLog.Log("Element information: {0}", element.Information);
                RollingLog.Log("Number of element extensions: {0}", element.Certificate.Extensions.Count);
                RollingLog.Log("Element error status length: {0}", element.ChainElementStatus.Length);
                // Per-element errors are listed only when the whole chain has more than one status
                // entry.
                if (x509ch.ChainStatus.Length > 1)
                {
                    for (int index = 0; index < element.ChainElementStatus.Length; index++)
                    {
                        RollingLog.Log("Error {0}", index);
                        RollingLog.Log("\tStatus: {0}", element.ChainElementStatus[index].Status);
                        RollingLog.Log("\tStatus Info: {0}", element.ChainElementStatus[index].StatusInformation);
                    }
                }
            }

            RollingLog.Log("");
        }

        internal static void LogCertInfo(X509Certificate2 cert)
        {
            RollingLog.Log("Name: {0}", cert.GetNameInfo(X509NameType.SimpleName, true));
            RollingLog.Log("Issuer: {0}", cert.Issuer);
            RollingLog.Log("Subject: {0}", cert.Subject);
            RollingLog.Log("Content Type: {0}", X509Certificate2.GetCertContentType(cert.RawData));
            RollingLog.Log("Signature Algorithm: {0}", cert.SignatureAlgorithm.FriendlyName);
            RollingLog.Log("Public Key Signature Algorithm: {0}", cert.PublicKey.Key.SignatureAlgorithm);
            RollingLog.Log("Certificate Verified?: {0}", cert.Verify());
            RollingLog.Log("Not After: {0}", cert.NotAfter);
            RollingLog.Log("Not Before: {0}", cert.NotBefore);
            RollingLog.Log("Version: {0}", cert.Version);
            RollingLog.Log("Length of Raw Data: {0}", cert.RawData.Length);
        }

        internal static void LogCertFailureDetails(X509Certificate2 cert)
        {
            RollingLog.Log("+++++++++++++++++++++++++++++++++++++++++");
            LogCertInfo(cert);
            RollingLog.Log("+++++++++++++++++++++++++++++++++++++++++");
            LogChainStatusInfo(cert);
        }

        // Verifies the signature in the memory stream
        //  returns true if and only if the signature is valid
        internal static bool VerifySignature(MemoryStream memoryStream)
        {
            RollingLog.Log(("Verifying signature..."));
            LogDotNetFrameworkVersion();
            bool result = false;

            // REV:  Some of the below functions appear to need this....
            memoryStream.Seek(0, SeekOrigin.Begin);

            // Hey, XmlDocument is stupid.  When I pass a stream into it that's already
            //    consumed...it doesn't tell me squat.  It just returns without a valid
            //    XML document in it.  And no exceptions.  So, keep in mind that after
            //    you do things with this XML document...pass in a fresh stream, please.
            XmlDocument xmlFileDocument = new XmlDocument();
            // With no resolver, external references in the document are not fetched while loading.
            xmlFileDocument.XmlResolver = null;
            // IT WAS FOR THIS.  That this thing defaults PreserveWhitespace to false.  The signature
            //   verification fails because the SignedXml.CheckSignature method is comparing the
            //   SHA1 hashes of the XmlDocument.InnerXml properties...which is different when
            //   whitespace gets colapsed.
            try
            {
                // Whitespace has to be kept as loaded. Collapsing it changes the bytes that are
                // hashed, and a valid signature then fails the check.
                xmlFileDocument.PreserveWhitespace = true;
                xmlFileDocument.Load(memoryStream);

                SignedXml signedXml;
                signedXml = new SignedXml(xmlFileDocument);

                XmlNodeList nodeList;
                nodeList = xmlFileDocument.GetElementsByTagName("Signature");
                RollingLog.Log("Signature count: {0}", nodeList.Count);
                if (nodeList.Count > 0)
                {
                    // Only the first Signature element is checked, and only the first
                    // X509Certificate in its KeyInfo is used.
                    signedXml.LoadXml((XmlElement)nodeList[0]);

                    XmlElement xmlDigitalSignature = signedXml.KeyInfo.GetXml();
                    XmlNodeList certList = xmlDigitalSignature.GetElementsByTagName("X509Certificate");

                    RollingLog.Log("X509Certificate certificate count: {0}", certList.Count);
                    if (certList.Count > 0)
                    {
                        byte[] bcert = Convert.FromBase64String(certList[0].FirstChild.Value);
                        X509Certificate2 cert = new X509Certificate2(bcert);

                        //if a certificate is issued via a code signing reseller like geotrust the chain of trust will be verified here
                        //For example if our certificate was EV certificate then GeoTrust certificate should be in the trusted root certification authority 
                        //in the cert store
                        if (!X509Certificate2Validator.VerifyCertificate(cert))
                        {
                            ProgressEvent.TriggerEvent(ProgressEventTypes.LogError, String.Format(PatchResources.GetString("Event.SignatureNotValid")));
                            RollingLog.Log(("Certificate fail chain of trust validation."));
                            result = false;
                            LogCertFailureDetails(cert);
                        }
                        else if (signedXml.CheckSignature(cert, true))
                        {
                            ProgressEvent.TriggerEvent(ProgressEventTypes.LogSuccess, String.Format(PatchResources.GetString("Event.SignatureValid")));
                            RollingLog.Log(("Signature valid."));
                            result = true;
                        }
                        else
                        {
                            ProgressEvent.TriggerEvent(ProgressEventTypes.LogError, String.Format(PatchResources.GetString("Event.SignatureNotValid")));
                            RollingLog.Log(("Signature is invalid."));
                            result = false;
                        }
                    }
                    else
                    {
                        RollingLog.Log(("No X509Certificates listed"));
                        ProgressEvent.TriggerEvent(ProgressEventTypes.LogError, String.Format(PatchResources.GetString("Event.SignatureNotValid")));
                    }
                }
                else
                {
                    RollingLog.Log(("No signatures listed"));
                    ProgressEvent.TriggerEvent(ProgressEventTypes.LogError, String.Format(PatchResources.GetString("Event.SignatureNotValid")));
                }
            }
            catch (Exception e)
            {
                // Any parse or decode error leaves result false and falls through to the failure
                // logging.
                RollingLog.Log("XML signature verification failure: {0}", e.Message);
            }

            if (!result)
            {
                LogCommunityArticleInfo("See the following Quamenia Community Article");
            }

            memoryStream.Seek(0, SeekOrigin.Begin);

            return result;
        }

        public static void LogCommunityArticleInfo(string title)
        {
            const string communityLinkMsg = "https://support.example/docs/DOC-23625";

            RollingLog.Log("*************************************************************");
            RollingLog.Log("{0}:", title);
            RollingLog.Log("How to troubleshoot Core Server patch content download issues");
            RollingLog.Log(communityLinkMsg);
            RollingLog.Log("*************************************************************");
        }
    }
}

/*
 * Calls the management core's REST API and returns the reply either as a JObject or deserialized
 * into a type the caller chooses. Every public Get, Post and Put overload narrows to GetResponse
 * or GetTypedResponse, filling in the stored Uri and QueryString when those arguments are left
 * out. These build the full address with GetFullUri and fetch the body through GetResponseStr,
 * which retries on 401 after resetting the SAML token. They then strip any OData envelope with
 * UnwrapOData. Errors are logged and turned into null or default(T), except when no uri is given
 * or stored, which throws to the caller.
 */
using CyviVia.ManagementSuite.Diagnostics;
using CyviVia.ManagementSuite.Information;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Timers;
using Microsoft.Win32;
using System.Net;

namespace CyviVia.ManagementSuite.Data
{
    public class RESTfulApi
    {

        string _hostName = string.Empty;
        string _uri = string.Empty;
        string _queryString = string.Empty;
        /// <summary>
        /// Inserted as a path segment after ldapi/api/ in every address that GetFullUri builds.
        /// </summary>
        string _apiVersion = "v1";

        #region Properties

        public string HostName
        {
            get { return _hostName; }
            set { _hostName = value; }
        }

        public string Uri
        {
            get { return _uri; }
            set { _uri = value; }
        }

        public string QueryString
        {
            get { return _queryString; }
            set { _queryString = value; }
        }

        /// <summary>
        /// Currently v1.
        /// </summary>
        public string ApiVersion
        {
            get { return _apiVersion; }
            set { _apiVersion = value; }
        }

        #endregion

        #region public methods

        public RESTfulApi()
        {
            // Targets the core that the shared database connection is using. The cast requires
            // DBCache.db to be a Database.Database.
            HostName = ((Database.Database)Database.DBCache.db).CoreName;
        }

        public RESTfulApi(string hostName)
        {
            HostName = hostName;
        }

        public RESTfulApi(string hostName, string uri) : this(hostName)
        {
            Uri = uri;
        }

        public RESTfulApi(string hostName, string uri, string apiVersion) : this(hostName, uri)
        {
            ApiVersion = apiVersion;
        }

        #endregion public methods

        #region Refactored methods

        private string GetResponseStrUnwrapped(string uri, HttpMethod httpMethod)
        {

            // GetResponseStr may return null. UnwrapOData's parse then fails inside its catch, and
            // the null is returned unchanged.
            var jsonRaw = GetResponseStr(uri, httpMethod);

            jsonRaw = UnwrapOData(jsonRaw);

            return jsonRaw;
        }

        private HttpWebRequest BuildWebRequest(string uri, HttpMethod httpMethod)
        {
            // A new request is built for each attempt, since an HttpWebRequest cannot be sent
            // twice.
            HttpWebRequest request = WebRequest.Create(uri) as HttpWebRequest;

            request.Method = httpMethod.ToString();
            request.Accept = "application/json";
            // Every method, POST and PUT included, sends an empty body, so data travels only in
            // the uri and the query string.
            request.ContentLength = 0;
            request.Credentials = UserSessionCache.GetNetworkCredentials();
            // The token is read from the session cache on each build, so a retry after
            // ForceResetSamlToken sends whatever token the cache then holds.
            request.Headers[HttpRequestHeader.Authorization] = $"SAML {UserSessionCache.SamlToken}";

            return request;
        }

        internal virtual string GetResponseStr(string uri, HttpMethod httpMethod)
        {
            // This exception is thrown before the try, so it escapes GetResponseStr instead of
            // being logged here.
            if (string.IsNullOrEmpty(uri))
            {
                throw new Exception("GetRespone: Invalid uri.");
            }

            try
            {
                HttpWebResponse response = null;
                // GetResponse usually throws a WebException for a 401; its response is taken here
                // so that the token is reset and the request retried.
                for (int i = 0; i < 3; ++i)
                {
                    // At most three attempts are made. Each 401 resets the token and loops again,
                    // and a third 401 ends the loop so that null is returned below.
                    HttpWebRequest request = BuildWebRequest(uri, httpMethod);
                    try
                    {
                        response = request.GetResponse() as HttpWebResponse;
                    }
                    catch (WebException wex) when ((wex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // Only 401 is caught here. Any other WebException goes to the outer catch,
                        // is logged and gives null.
                        response = (HttpWebResponse)wex.Response;
                    }
                    using (response)
                    {
                        // Any status other than 401 that reaches this point has its body returned
                        // as the result.
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            UserSessionCache.ForceResetSamlToken();
                        }
                        else
                        {
                            Stream dataStream0 = response.GetResponseStream();
                            StreamReader reader0 = new StreamReader(dataStream0);
                            return reader0.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("RESTfulApi.GetResponseStr: Got an exception trying to get response, exception was: [{0}], uri was: [{1}]", ex.Message, uri);
            }
            return null;
        }

        internal string GetFullUri(string uri, string queryString)
        {
            // Checked on every call, since HostName can be changed through its setter after
            // construction.
            if (string.IsNullOrEmpty(HostName))
            {
                throw new Exception("GetFullUri: hostname cannot be null or empty.");
            }

            if (string.IsNullOrEmpty(uri))
            {
                throw new Exception("GetFullUri: Uri cannot be null or empty.");
            }

            // Example: uri /machines becomes machines and query ?top=5 becomes top=5. The result
            // is the path ldapi/api/v1/machines?top=5 on HostName over https.
            uri = uri.TrimStart(new char[] { '/' });

            string fullUri = $"https://{HostName}/ldapi/api/{ApiVersion}/{uri}";

            if (!string.IsNullOrEmpty(queryString))
            {
                // Leading ? characters are dropped, so a query given with or without one gets
                // exactly one separator.
                queryString = queryString.TrimStart(new char[] { '?' });

                fullUri = $"{fullUri}?{queryString}";
            }

            return fullUri;
        }

        public JObject Get(string uri, string queryString)
        {
            return GetResponse(uri, queryString, HttpMethod.GET);
        }

        public JObject Post(string uri, string queryString)
        {
            return GetResponse(uri, queryString, HttpMethod.POST);
        }

        public JObject Put(string uri, string queryString)
        {
            return GetResponse(uri, queryString, HttpMethod.PUT);
        }
        
        internal JObject GetResponse(string uri, string queryString, HttpMethod httpMethod)
        {
            // An empty argument falls back to the stored Uri. The queryString argument is still
            // used as given in that case.
            if (string.IsNullOrEmpty(uri))
            {
                uri = Uri;
                if (string.IsNullOrEmpty(uri))
                {
                    throw new Exception("GetResponse: Uri is not set.");
                }
            }

            try
            {
                string jsonRaw = GetResponseStrUnwrapped(GetFullUri(uri, queryString), httpMethod);
                if (jsonRaw == null)
                {
                    return null;
                }

                // A plain value such as a number or a string fails the cast to JObject below, is
                // logged, and gives null.
                JToken response = JToken.Parse(jsonRaw);

                // A collection (an array as the envelope's value) comes back as the "value" of the object.
                return response is JArray ? new JObject(new JProperty("value", response)) : (JObject)response;
            }
            catch (Exception ex)
            {
                RollingLog.Log("RESTfulApi.GetResponse: Got an exception trying to get response, exception was: [{0}], uri was: [{1}]", ex.Message, uri);
            }
            return null;
        }

        public JObject Get(string uri)
        {
            return GetResponse(uri, HttpMethod.GET);
        }

        public JObject Post(string uri)
        {
            return GetResponse(uri, HttpMethod.POST);
        }

        public JObject Put(string uri)
        {
            return GetResponse(uri, HttpMethod.PUT);
        }

        private JObject GetResponse(string uri, HttpMethod httpMethod)
        {
            return GetResponse(uri, string.Empty, httpMethod);
        }

        public JObject Get()
        {
            return GetResponse(HttpMethod.GET);
        }

        public JObject Post()
        {
            return GetResponse(HttpMethod.POST);
        }

        public JObject Put()
        {
            return GetResponse(HttpMethod.PUT);
        }

        private JObject GetResponse(HttpMethod httpMethod)
        {
            return GetResponse(Uri, QueryString, httpMethod);
        }
        
        public T GetType<T>(string uri, string queryString)
        {
            return GetTypedResponse<T>(uri, queryString, HttpMethod.GET);
        }

        public T PutType<T>(string uri, string queryString)
        {
            return GetTypedResponse<T>(uri, queryString, HttpMethod.PUT);
        }

        public T PostType<T>(string uri, string queryString)
        {
            return GetTypedResponse<T>(uri, queryString, HttpMethod.POST);
        }

        private T GetTypedResponse<T>(string uri, string queryString, HttpMethod httpMethod)
        {
            if (string.IsNullOrEmpty(uri))
            {
                uri = Uri;
                if (string.IsNullOrEmpty(uri))
                {
                    throw new Exception("GetTypedResponse: Uri is not set.");
                }
            }

            var json = "";
            try

            {
                json = GetResponseStrUnwrapped(GetFullUri(uri, queryString), httpMethod);
                // A null body means a failed request, three 401 replies in a row, or an OData
                // null. All of these give default(T).
                if (json == null)
                {
                    return default(T);
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("RESTfulApi.GetTypedResponse: Got an exception trying to get typed response, exception was: [{0}], uri was: [{1}]", ex.Message, uri);
                return default(T);
            }
            try
            {
                // First attempt: the body is read as JSON for T directly.
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch
            {
            }

            // perhaps the response can be converted to a json string
            try
            {
                // Encodes the raw text as a JSON string literal, so a body that is not JSON can
                // still be read as a string. Example: the body ok becomes "ok", which deserializes
                // to ok when T is string.
                json = JsonConvert.SerializeObject(json);  // convert to a json string
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch
            {
                RollingLog.Log("RESTfulApi.GetTypedResponse: unable to convert response to type: [{0}], uri was: [{1}]", typeof(T).ToString(), uri);
            }

            return default(T);
        }

        internal string UnwrapOData(string s)
        {
            try
            {
                // If it has a metadata property, it is wrapped in odata.
                var o = JObject.Parse(s);
                JToken isODataProperty;
                // Only a top-level odata.metadata property marks an envelope, and other objects
                // pass through unchanged.
                if (o.TryGetValue("odata.metadata", out isODataProperty))
                {
                    // the main part of the json is returned in the value property.
                    JToken nullProperty;
                    // odata.null marks an empty result. It is reported as null, the same value
                    // callers get for a failed request.
                    if (o.TryGetValue("odata.null", out nullProperty))
                    {
                        return null;
                    }

                    // The envelope's value is returned as JSON text. If value is missing, the
                    // exception is caught and the original text is kept.
                    s = o["value"].ToString();
                }
            }
            catch
            {
                // failure here indicates that the response cannot be unwrapped.
            }
            return s;

        }

        #endregion refactored methods


        #region Typed overloads using the stored uri and query string

        public T GetType<T>(string uri)
        {
            return GetTypedResponse<T>(uri, HttpMethod.GET);
        }

        public T PutType<T>(string uri)
        {
            return GetTypedResponse<T>(uri, HttpMethod.PUT);
        }

        public T PostType<T>(string uri)
        {
            return GetTypedResponse<T>(uri, HttpMethod.POST);
        }

        private T GetTypedResponse<T>(string uri, HttpMethod httpMethod)
        {
            return GetTypedResponse<T>(uri, string.Empty, httpMethod);
        }

        public T GetType<T>()
        {
            return GetTypedResponse<T>(HttpMethod.GET);
        }

        public T PutType<T>()
        {
            return GetTypedResponse<T>(HttpMethod.PUT);
        }

        public T PostType<T>()
        {
            return GetTypedResponse<T>(HttpMethod.POST);
        }

        private T GetTypedResponse<T>(HttpMethod httpMethod)
        {
            // Uses both stored properties. An empty stored Uri makes GetTypedResponse throw to the
            // caller.
            return GetTypedResponse<T>(Uri, QueryString, httpMethod);
        }

        #endregion

    }
}

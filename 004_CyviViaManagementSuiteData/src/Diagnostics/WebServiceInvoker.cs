using System;
using System.IO;
using System.Net;
using System.Text;
using System.Linq;
using System.Xml.Linq;

namespace CyviVia.ManagementSuite.Diagnostics
{
    /// <summary>
    /// Calls a method of an ASMX web service by name, with no generated proxy: posts a SOAP 1.1
    /// request to the service's URL and reads the method's result from the answer.
    /// </summary>
    public class WebServiceInvoker
    {
        const string Namespace = "http://tempuri.org/";
        readonly Uri _uri;

        public WebServiceInvoker(Uri uri)
        {
            _uri = uri;
        }

        public ICredentials Credentials { get; set; } = CredentialCache.DefaultCredentials;

        /// <summary>The method's result converted to T; the arguments go as arg0, arg1, ... unless named by pairs.</summary>
        public T InvokeMethod<T>(string serviceName, string methodName, object[] args)
        {
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            XNamespace ns = Namespace;
            var call = new XElement(ns + methodName);
            for (int i = 0; args != null && i < args.Length; i++)
                call.Add(new XElement(ns + ("arg" + i), args[i]));
            var envelope = new XDocument(new XElement(soap + "Envelope", new XElement(soap + "Body", call)));

            var request = (HttpWebRequest)WebRequest.Create(_uri);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers.Add("SOAPAction", "\"" + Namespace + methodName + "\"");
            request.Credentials = Credentials;
            byte[] body = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
            using (Stream s = request.GetRequestStream())
                s.Write(body, 0, body.Length);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                XDocument answer = XDocument.Parse(reader.ReadToEnd());
                XElement result = answer.Descendants(ns + (methodName + "Result")).FirstOrDefault();
                if (result == null)
                    throw new WebException(string.Format("{0}.{1}: no result in the answer", serviceName, methodName));
                return (T)Convert.ChangeType(result.Value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }
}

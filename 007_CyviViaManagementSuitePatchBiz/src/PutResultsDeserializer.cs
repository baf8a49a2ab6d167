/*
 * Turns a saved SOAP response file, which may be compressed with a ".vrz" extension, into a
 * PutResultsDeserializer object, and can also write such an object out as plain XML.
 * DeserializeFromFile reads the file into a string, decompressing ".vrz" contents and, if asked,
 * replacing the compressed file with a decompressed copy. DeserializeFromString then cuts away the
 * SOAP envelope, wraps the remaining body content in a "<PutResults>" root that matches the
 * XmlRoot attribute, and hands it to XmlSerializer. Failures are logged and reported as null or
 * false; exceptions thrown inside DeserializeFromString are caught by DeserializeFromFile.
 */
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz.XML;
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.PatchBiz
{
    [XmlRoot("PutResults")]
    public class PutResultsDeserializer
    {
        /// <summary>
        /// Both type and types exist because the incoming body may carry either element, and
        /// parsing accepts whichever one it finds.
        /// </summary>
        public int type;
        public string types;
        public string DeviceID;
        public string Lang;
        public string Platform;
        public DateTime? LastScanDate;

        // must be an ArrayList or else serializing throws exceptions
        [XmlArray("results")]
        [XmlArrayItem("VulScanResult", typeof(VulScanResult))]
        public ArrayList results;

        public PutResultsDeserializer()
        {
        }

        #region Serialization methods

        /// <summary>
        /// Creates the file at path or overwrites it, and returns false after logging any
        /// exception.
        /// </summary>
        public bool SerializeToFile(string path)
        {
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Create))
                {
                    XmlSerializer serializer = new XmlSerializer(GetType());
                    serializer.Serialize(fs, this);
                    return true;
                }
            }
            catch (Exception e)
            {
                RollingLog.Log(e.ToString());
                return false;
            }
        }

        #endregion Serialization methods

        #region De-serialization methods

        protected static PutResultsDeserializer DeserializeFromString(string data, string pathForInformationOnly)
        {
            // Parsing starts at the first "<types>" element and falls back to "<type>"; everything
            // before that point, including the envelope, is replaced by a "<PutResults>" opening
            // tag.
            int index = data.IndexOf("<types>");
            if (index < 0)
                index = data.IndexOf("<type>");

            if (index < 0)
            {
                RollingLog.Log("PutResultsDeserializer error: Unable to find '<types>' or '<type>' element in {0}.", pathForInformationOnly);
                System.Diagnostics.Debug.Assert(false, "PutResultsDeserializer error: Unable to find '<types>' or '<type>' element in " + pathForInformationOnly + ".");
                return null;
            }
            data = "<PutResults>" + data.Substring(index);

            // Everything from the SOAP 1.1 or SOAP 1.2 closing body tag onward is cut off.
            index = data.IndexOf("</soap:Body>");
            if (index < 0)
                index = data.IndexOf("</soap12:Body>");

            if (index < 0)
            {
                RollingLog.Log("PutResultsDeserializer error: Unable to find '</soap:Body>' element in {0}", pathForInformationOnly);
                System.Diagnostics.Debug.Assert(false, "PutResultsDeserializer error: Unable to find '</soap:Body>' element in " + pathForInformationOnly);
                return null;
            }
            data = data.Substring(0, index);

            // e.g. <results xsi:type="q4:ArrayOf_tns1_VulScanResult"
            data = Regex.Replace(data, "<results .*?>", "<results>");
            // The non-greedy regex stops at the first ">", so only the attributes of the results
            // opening tag are removed; xsi:nil loses its prefix, whose namespace declaration may
            // have been in the removed envelope.
            data = data.Replace(" xsi:nil=", " nil=");

            // Using XmlSerializer.FromTypes(type).Deserialize(...) just causes a different exception to manifest, so just use regular XmlSerializer.Deserialize(...).
            using (StringReader sr = new StringReader(data))
            {
                XmlSerializer deSerializer = new XmlSerializer(typeof(PutResultsDeserializer));
                return deSerializer.Deserialize(sr) as PutResultsDeserializer;
            }
        }

        /// <summary>
        /// path is passed by ref because, when the decompressed copy is saved, the caller's path is
        /// changed to the new file name, with every trailing 'z' or 'Z' trimmed: "scan.vrz" becomes
        /// "scan.vr".
        /// </summary>
        public static PutResultsDeserializer DeserializeFromFile(ref string path, bool saveDecompressedVersionOfFile)
        {
            try
            {
                RollingLog.Log("De-serializing from file: {0}", path);

                string data;
                if (path.ToLower().EndsWith(".vrz"))
                {
                    byte[] buf = GlobalBiz.GetFileContents(path);
                    if (buf == null)
                    {
                        RollingLog.Log("ERROR: file contents is null.");
                        System.Diagnostics.Debug.Assert(false, "ERROR: file contents is null.");
                        return null;
                    }

                    buf = GlobalBiz.DecompressBytes(buf);
                    if (buf == null)
                    {
                        return null;
                    }

                    // The original file is deleted and path changed only if writing the
                    // decompressed bytes succeeds; otherwise path still names the ".vrz" file.
                    if (saveDecompressedVersionOfFile)
                    {
                        // write out the decompress file buffer
                        if (GlobalBiz.PutFileContents(path.TrimEnd(new char[] {'z', 'Z'} ), buf))
                        {
                            //... so that we can delete the original .vrz file...
                            StreamHelper.DeleteFile(path);
                            //...and change the final extension.
                            path = path.TrimEnd(new char[] { 'z', 'Z' });
                        }
                    }
                    // Decompressed bytes are decoded as UTF-8, while uncompressed files go through
                    // StreamReader, which honours a byte-order mark and otherwise reads UTF-8.
                    data = Encoding.UTF8.GetString(buf);
                }
                else
                {
                    using (TextReader sr = new StreamReader(path))
                    {
                        data = sr.ReadToEnd();
                    }
                }

                return DeserializeFromString(data, path);
            }
            catch (Exception e)
            {
                RollingLog.Log("{0}", e.ToString());
                return null;
            }
        }

        #endregion De-serialization methods
    }
}

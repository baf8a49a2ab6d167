/*
 * Maps a Counts XML root to integer counts per signature kind, which Deserialize loads through
 * XmlSerializer and SignaturesCount adds up.
 */
using System.Xml.Serialization;
using System.Xml;

namespace CyviVia.ManagementSuite.PatchBiz.XML
{
    [XmlRoot("Counts")]
    public class SignatureXML
    {
        #region Properties
        /// <summary>
        /// Each field maps to a child element of the same name, and a missing element leaves its
        /// count at zero.
        /// </summary>
        public int registry;
        public int filehash;
        public int filename;
        public int deepregistry;
        public int folder;
        public int host;
        public int process;
        public int family;
        #endregion // Properties

        #region Constructors
        public SignatureXML()
        {
        }
        #endregion // Constructors

        #region Public Methods

        public int SignaturesCount
        {
            get
            {
                return registry + filehash + filename + deepregistry + folder + host + process;
            }
        }
        public static SignatureXML Deserialize(string xml)
        {
            XmlSerializer ser = new XmlSerializer(typeof(SignatureXML));
            XmlTextReader tr = new XmlTextReader(xml);
            // Ignoring DTDs lets a document with a DOCTYPE load without processing its
            // declarations, whereas Prohibit would throw.
            tr.DtdProcessing = DtdProcessing.Ignore;
            SignatureXML diffXML = (SignatureXML)(ser.Deserialize(tr));
            tr.Close();
            return diffXML;
        }
        #endregion // Public methods
    }
}

/*
 * Adapts a PatchProductBundle for XML serialization by exposing its fields as public properties
 * that read and write straight through to the wrapped bundle. HasChanged compares the serialized
 * values of two wrappers, and Clone wraps a clone of the underlying bundle.
 */
namespace CyviVia.ManagementSuite.PatchBiz {
    using System;
    using System.Xml.Serialization;
    using CyviVia.ManagementSuite.Data;

    public class PatchProductBundleXML {
        private PatchProductBundle _b;

        /// <summary>
        /// The id is left out of the XML, and HasChanged does not compare it either.
        /// </summary>
        [XmlIgnore]
        public int PatchProduct_Idn {
            get { return _b.PatchProduct_Idn; }
            set { _b.PatchProduct_Idn = value; }
        }

        public String name {
            get { return _b._name; }
            set { _b._name = value; }
        }

        public String minVersion {
            get { return _b._minVersion; }
            set { _b._minVersion = value; }
        }

        public String maxVersion {
            get { return _b._maxVersion; }
            set { _b._maxVersion = value; }
        }

        public int fileSize {
            get { return _b._fileSize; }
            set { _b._fileSize = value; }
        }

        //========================================
        // Clone/HasChanged
        //========================================
        public bool HasChanged (PatchProductBundleXML b) {
            // A missing argument always counts as changed.
            if (b == null) {
                return true;
            }
            // String != compares by value, so "1.0" against "1.00" reports a change, while two
            // nulls do not.
            if (this.name != b.name) {
                return true;
            }
            if (this.minVersion != b.minVersion) {
                return true;
            }
            if (this.maxVersion != b.maxVersion) {
                return true;
            }
            if (this.fileSize != b.fileSize) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// XmlSerializer needs this parameterless form; the fresh bundle receives the deserialized
        /// values.
        /// </summary>
        public PatchProductBundleXML () {
            _b = new PatchProductBundle();
        }

        public PatchProductBundleXML (PatchProductBundle b) {
            // No copy is made, so setters modify the caller's bundle.
            _b = b;
        }

        public PatchProductBundleXML Clone () {
            PatchProductBundle b = (PatchProductBundle)_b.Clone();
            PatchProductBundleXML c = new PatchProductBundleXML(b);
            return c;
        }
    } // class PatchProductBundleXML
}

/*
 * Describes a product for XML serialization, with Prod_ID and Revision as attributes and file,
 * registry and script checks as child elements. Filename joins the fixed prefix and the id, so
 * Prod_ID "P7" gives "Product.P7.xml", and RelativePath returns the same string. These get-only
 * properties are not serialized.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.Data.StateDefinition
{
    public class SDProduct 
    {
        [XmlAttribute]
        public String Prod_ID { get; set; }
        [XmlAttribute]
        public int Revision { get; set; }
        public List<SDFile> Files { get; set; }
        public List<SDRegistry> RegKeys { get; set; }
        public SDScript DetectScript { get; set; }

        public SDProduct()
        {            
        }
        public SDProduct(string product_id)
        {
            this.Prod_ID = product_id;
        }

        public string FilenamePrefix
        {
            get { return "Product"; }
        }
        public string RelativePath
        {
            get
            {
                return string.Format("{0}", this.Filename);
            }
        }
        public string Filename
        {
            get
            {
                return string.Format("{0}.{1}.xml", this.FilenamePrefix, this.Prod_ID);
            }
        }

    }
}

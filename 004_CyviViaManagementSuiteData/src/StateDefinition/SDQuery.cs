/*
 * Maps a query element to XML and to rows of the Query table keyed by Query_Idn. guid is both an
 * XML attribute and a database column, and hashAssociatedContent is XML only. LastSavedDate is a
 * database column kept out of XML. OnLoadFromDB is empty, so loading adds no derived values.
 */
using System;
using CyviVia.ManagementSuite.Database;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.Data.StateDefinition
{
    /// <summary>
    /// Class doesn't really hold anything.  Just maps to the sml elements.
    /// </summary>    
    public class SDQuery : DBSaveable
    {
        [XmlAttribute]
        [EColumn]
        public String guid;
        [XmlAttribute]
        public string hashAssociatedContent;
        /// <summary>
        /// Don't save/serialize these
        /// </summary>
        [XmlIgnore]
        [EColumn]
        public DateTime LastSavedDate;
        
        public SDQuery()
        {
        }
        public SDQuery(String guid)
        {            
            this.guid =  guid;
        }

        #region DBSaveable implementation       
        private Int32 _id;
        [XmlIgnore]        
        public Int32 ID { get { return _id; } set { _id = value; } }       
        public String TableName
        {
            get { return "Query"; }
        }
        public String IDColumnName
        {
            get { return "Query_Idn"; }
        }
        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {                     
        }
        #endregion        
    }    
}

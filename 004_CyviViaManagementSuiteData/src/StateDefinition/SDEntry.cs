/*
 * Maps a state-definition entry both to XML and to a database table whose name is supplied at
 * construction, so one class serves several tables. Fields marked XmlIgnore are database-only and
 * stay out of XML. After a load, OnLoadFromDB derives a missing Guid from the vulnerability or
 * product id. AssociateWithTarget links the entry's ID to a target through StateDefAssoc, choosing
 * Package or Vulnerability content by Type.
 */
using System;
using CyviVia.ManagementSuite.Database;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.Data.StateDefinition
{
    /// <summary>
    /// Class doesn't really hold anything.  Just maps to the sml elements.
    /// </summary>    
    public class SDEntry : DBSaveable
    {
        [XmlAttribute]
        [EColumn]
        public String Guid;
        /// <summary>
        /// don't save/serialize out these
        /// </summary>
        [XmlIgnore]
        [EColumn]
        public DateTime Date;
        [XmlIgnore]
        [EColumn]
        public Int32 Revision;

        [XmlAttribute]
        [EColumn]
        public Int32 Type;

        [XmlIgnore]
        [EColumn]
        public String Vul_ID;
        [XmlIgnore]
        [EColumn]
        public String Prod_ID;
        [XmlIgnore]
        [EColumn]
        public String Lang;
        public List<String> Hashes;

        public SDEntry()
        {
        }

        public SDEntry(String guid, DateTime date, Int32 revision, Int32 definitionType)
        {
            this.Guid = guid;
            this.Date = date;
            this.Revision = revision;
            this.Type = definitionType;
        }

        #region DBSaveable implementation

        /// <summary>
        /// Use this constructor for database work: the other constructors leave __TableName null,
        /// and TableName then throws.
        /// </summary>
        public SDEntry(String tableName, String idColumnName)
        {
            this.__TableName = tableName;
            this.__IDColumnName =  idColumnName;
        }
        [XmlIgnore]        
        public String __TableName;
        /// <summary>
        /// Stays "ID" unless the table constructor supplies another column name.
        /// </summary>
        [XmlIgnore]
        public String __IDColumnName = "ID";
        private Int32 _id;
        [XmlIgnore]        
        public Int32 ID { get { return _id; } set { _id = value; } }       
        public String TableName
        {
            get
            {
                if (String.IsNullOrEmpty(__TableName))
                {
                    throw new ApplicationException("no table name was specified.  Remember to set __TableName");                    
                }
                return __TableName;
            }            
        }
        public String IDColumnName
        {
            get
            {
                return __IDColumnName;
            }            
        }        

        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {            
            // Fills in a Guid only when none was loaded, and Vul_ID takes precedence over Prod_ID.
            // For example, Lang "en" with Vul_ID "V1" gives "en_V1" and leaves Type as loaded. A
            // Prod_ID alone becomes the Guid and sets Type to 11.
            if (String.IsNullOrEmpty(this.Guid))
            {
                if (!String.IsNullOrEmpty(this.Vul_ID))
                {
                    this.Guid = String.Format("{0}_{1}", this.Lang, this.Vul_ID);
                    return;
                }
                if (!String.IsNullOrEmpty(this.Prod_ID))
                {
                    this.Guid = this.Prod_ID;
                    this.Type = 11;
                }
            }
        }        
       
        #endregion

        public StateDefAssoc AssociateWithTarget(Int32 targetIdn, SDTargetType targetType, SDActionType actionType)
        {

            SDContentType contentType;             
            // Every Type other than SWPackage, including unknown values, is treated as
            // Vulnerability content.
            if (this.Type == (Int32) VulnerabilityType.SWPackage) {contentType = SDContentType.Package; }
            else { contentType = SDContentType.Vulnerability; }
                     
            // Passes the database ID, which on a new unsaved entry is 0, so the entry should
            // already be saved or loaded.
            return StateDefAssoc.AssociateContentWithTarget(ID, contentType, targetIdn, targetType, actionType);                        
        }        
    }    
}

/*
 * Models one sort expression in BNF, stored both as a serialized "DEF" form and as a
 * current-language form. Setting either form translates it through DBCache.IDAL.TranslateBNF, the
 * same call QueryField uses for its BNF fields.
 */
using System;
using System.Data;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
    public class QuerySort
    {
        [XmlIgnore] public int querySort_Idn = -1;
        private string _BNFSortDef;
        private string _BNFSort;

        public QuerySort(DataRow row)
        {
            // Uses the static RowHelper.GetString, and the value goes through the DEF setter so
            // the language copy is filled too.
            this.BNFSortDef = RowHelper.GetString(row, "BNFSort");
        }

        public QuerySort() { }

        public QuerySort(string bnfsort)
        {
            this.BNFSortDef = bnfsort;
        }

        [XmlElement("BNF")]
        public string BNFSortDef
        {
            get
            {
                return _BNFSortDef;
            }
            set
            {
                _BNFSortDef = value;
                _BNFSort = TranslateBNFSort(_BNFSortDef, "DEF", DBCache.IDAL.language);
            }
        }

        [XmlIgnore]
        public string BNFSort
        {
            get
            {
                return _BNFSort;
            }
            set
            {
                _BNFSort = value;
                _BNFSortDef = TranslateBNFSort(_BNFSort, DBCache.IDAL.language, "DEF");
            }
        }

        /// <summary>
        /// Returns source unchanged when it is empty or when translation throws, so a failed lookup
        /// leaves both forms holding the same text.
        /// </summary>
        internal string TranslateBNFSort(string source, string srcLang, string destLang)
        {
            try
            {
                if (!String.IsNullOrEmpty(source))
                {
                    return DBCache.IDAL.TranslateBNF((DBCache.db as Database.Database).ConnectionString, source, srcLang, destLang);
                }

            }
            catch { }
            return source;
        }
    }
}

/*
 * Models one query field made of three strings: a display name, BNF fields and a qualifier. Each
 * string is stored twice, as a "DEF" form that is XML-serialized and as a form in the current
 * language given by DBCache.IDAL.language. Setting either form translates it through DBCache.IDAL
 * and overwrites the other, so the two stay paired. Constructors assign through the Def setters,
 * so translation runs while the object is built. Translation errors are swallowed and the
 * untranslated text is kept, but reading DBCache.IDAL.language in the setters happens outside any
 * try.
 */
using System;
using System.Data;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
    public class QueryField
    {
        /// <summary>
        /// Kept out of XML; -1 is its value until something assigns it.
        /// </summary>
        [XmlIgnore] public int QueryFields_Idn = -1;
        private string _DispNameDef;
        private string _DispName;
        private string _BNFFieldsDef;
        private string _BNFFields;
        private string _QualifierDef;
        private string _Qualifier;

        /// <summary>
        /// Database columns hold the DEF forms, so each one is translated to the current language
        /// as it is assigned.
        /// </summary>
        public QueryField(DataRow row)
        {
            RowHelper helper = new RowHelper(row);
            this.DispNameDef = helper.GetString("DispName");
            this.BNFFieldsDef = helper.GetString("BNFFields");
            this.QualifierDef = helper.GetString("Qualifier");
        }

        public QueryField() { }

        public QueryField(string dispname, string bnffields, string qualifier)
        {
            this.DispNameDef = dispname;
            this.BNFFieldsDef = bnffields;
            this.QualifierDef = qualifier;
        }

        public bool Save(CyviViaDatabase db)
        {
            return true;
        }

        /// <summary>
        /// XML element names differ from the property names: Alias, BNF and Qualifier.
        /// </summary>
        [XmlElement("Alias")]
        public string DispNameDef
        {
            get
            {
                return _DispNameDef;
            }
            set
            {
                _DispNameDef = value;
                // Keeps the current-language copy in step with the DEF form that was just set.
                _DispName = TranslateDispName(_DispNameDef, "DEF", DBCache.IDAL.language);
            }
        }
        [XmlIgnore]
        public string DispName
        {
            get
            {
                return _DispName;
            }
            set
            {
                _DispName = value;
                // Reverse direction: the current-language text is translated back into DEF.
                _DispNameDef = TranslateDispName(_DispName, DBCache.IDAL.language, "DEF");
            }
        }

        [XmlElement("BNF")]
        public string BNFFieldsDef
        {
            get
            {
                return _BNFFieldsDef;
            }
            set
            {
                _BNFFieldsDef = value;
                _BNFFields = TranslateBNFFields(_BNFFieldsDef, "DEF", DBCache.IDAL.language);
            }
        }

        [XmlIgnore]
        public string BNFFields
        {
            get
            {
                return _BNFFields;
            }
            set
            {
                _BNFFields = value;
                _BNFFieldsDef = TranslateBNFFields(_BNFFields, DBCache.IDAL.language, "DEF");
            }
        }

        [XmlElement("Qualifier")]
        public string QualifierDef
        {
            get
            {
                return _QualifierDef;
            }
            set
            {
                _QualifierDef = value;
                _Qualifier = TranslateQualifier(_QualifierDef, "DEF", DBCache.IDAL.language);
            }
        }

        [XmlIgnore]
        public string Qualifier
        {
            get
            {
                return _Qualifier;
            }
            set
            {
                _Qualifier = value;
                _QualifierDef = TranslateQualifier(_Qualifier, DBCache.IDAL.language, "DEF");
            }
        }

        /// <summary>
        /// Returns the translated text, or source unchanged when it is null or empty or when any
        /// exception occurs. This includes the case where DBCache.db is not a Database.Database:
        /// the as-cast then yields null, and the resulting exception is caught.
        /// </summary>
        internal string TranslateDispName(string source, string srcLang, string destLang)
        {
            try
            {
                if (!String.IsNullOrEmpty(source))
                {
                    return DBCache.IDAL.TranslateDisplayName((DBCache.db as Database.Database).ConnectionString, source, srcLang, destLang);
                }
            }
            catch
            {

            }
            return source;
        }

        /// <summary>
        /// Same fallback rule as TranslateDispName, but uses the BNF translation.
        /// </summary>
        internal string TranslateBNFFields(string source, string srcLang, string destLang)
        {
            try
            {
                if (!String.IsNullOrEmpty(source))
                {
                    return DBCache.IDAL.TranslateBNF((DBCache.db as Database.Database).ConnectionString, source, srcLang, destLang);
                }
            }
            catch
            {

            }
            return source;
        }

        /// <summary>
        /// Same fallback rule, but uses the query-filter translation for qualifiers.
        /// </summary>
        internal string TranslateQualifier(string source, string srcLang, string destLang)
        {
            try
            {
                if (!String.IsNullOrEmpty(source))
                {
                    return DBCache.IDAL.TranslateQueryFilter((DBCache.db as Database.Database).ConnectionString, source, srcLang, destLang);
                }
            }
            catch
            {

            }
            return source;
        }
    }
}

/*
 * Loads and stores one swd snippet per action definition in the PROV_SWD_SNIPPET table, keyed by
 * PROV_ACTION_DEF_IDN. The snippet is held as a string and stored as UTF-16 bytes. Load queries
 * with the id given to the constructor unchanged. Save first treats that id as a
 * PROV_ACTION_ORDER_IDN and replaces it with the ENTRY_IDN looked up from PROV_ACTION_ORDER, so
 * after Save the object holds a definition id. Save then updates the existing row or inserts a new
 * one.
 */
using System;
using System.Data;
using System.Text;
using System.Xml;
using System.Data.OleDb;
using CyviVia.ManagementSuite.Database;
using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// An class for accessing swd snippets.
    /// </summary>
    public class PSwdSnippet
    {
        #region data
        protected int _actionIdn;
        protected string _xmlSnippet="";
        /// <summary>
        /// Set once Save has translated _actionIdn, so later saves reuse the definition id instead
        /// of looking it up again.
        /// </summary>
        private bool _idTranslated;
        #endregion data
        #region Public Interface

        /// <summary>
        /// A constructor for a snippet record.
        /// </summary>
        /// <param name="actionIdn">the idn for the corresponding action</param>
        public PSwdSnippet(int actionIdn)
        {
            _actionIdn = actionIdn;
        }

        //=============
        //-- Public Members
        //=============

        /// <summary>
        /// The readonly action index for this snippet.
        /// </summary>
        public int ActionIdn
        {
            get
            {
                return _actionIdn;
            }
        }

        /// <summary>
        /// The snippet Xml
        /// </summary>
        public string XmlSnippet
        {
            get { return _xmlSnippet; }
            set { _xmlSnippet = value; }
        }

        //----------------
        // void Load()
        //
        // Fills out the contents of this action snippet.

        public void Load()
        {
            CyviViaDatabase db = CyviViaDatabase.Get();

            string sql = "select * from PROV_SWD_SNIPPET ";
            sql += "where PROV_ACTION_DEF_IDN = ?";
            object[] parms = { _actionIdn };

            IDataReader dataReader = OleDbHelper.ExecuteReader(sql, parms);
            if (dataReader == null)
            {
                throw new ApplicationException("record not found in PROV_SWD_SNIPPET.");
            }

            dataReader.Read();
            // Reads column index 2 as the byte blob and decodes it as UTF-16, matching the bytes
            // that InsertRow and UpdateRow write; only the first row is used.
            _xmlSnippet = Encoding.Unicode.GetString(dataReader[2] as byte[]);
        }

        //----------------
        // void Save()
        //
        // Saves the state of this PSwdSnippet to the database.

        public void Save()
        {
            if (!_idTranslated)
            {
                TranslateActionOrderIDToActionDefID();
                _idTranslated = true;
            }

            CyviViaDatabase db = CyviViaDatabase.Get();
            string sql = "select count(*) from PROV_SWD_SNIPPET";
            sql += " where PROV_ACTION_DEF_IDN = ?";
            object[] parms = { _actionIdn };

            // A count of zero selects an insert; any other count updates every row with this
            // definition id.
            int rows = db.ExecuteScalarP(sql, parms);

            if (0 == rows)
            {
                InsertRow();
            }
            else
            {
                UpdateRow();
            }
        }

        protected void TranslateActionOrderIDToActionDefID()
        {
            CyviViaDatabase db = CyviViaDatabase.Get();

            string sql = "select ENTRY_IDN from PROV_ACTION_ORDER";
            sql += " where PROV_ACTION_ORDER_IDN = ?";
            object[] parms = { _actionIdn };

            // Overwrites the stored id; Save calls this only once per object.
            _actionIdn = db.ExecuteScalarP(sql, parms);
        }

        protected void InsertRow()
        {
            CyviViaDatabase db = CyviViaDatabase.Get();

            string sql = "insert into PROV_SWD_SNIPPET";

            // Values go in table column order: definition id, current time, then the snippet as
            // UTF-16 bytes.
            sql += " values (?, ?, ?)";

            object[] parms = { _actionIdn, DateTime.Now, Encoding.Unicode.GetBytes(_xmlSnippet) };

            db.ExecuteNonQueryP(sql, parms);
        }

        protected void UpdateRow()
        {
            CyviViaDatabase db = CyviViaDatabase.Get();

            string sql = "update PROV_SWD_SNIPPET ";
            sql += "set UPDATE_TIME = ?, SWD_SNIPPET = ? ";
            sql += "where PROV_ACTION_DEF_IDN = ?";

            // Parameter order follows the placeholders: time, snippet, then the id in the where
            // clause.
            object[] parms = { DateTime.Now, Encoding.Unicode.GetBytes(_xmlSnippet), _actionIdn };

            db.ExecuteNonQueryP(sql, parms);
        }
        #endregion "Public Interface"
    }
}

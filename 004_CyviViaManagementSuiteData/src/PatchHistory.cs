/*
 * Maps one row of the PatchHistory table: each EColumn field is a column, and ID holds the key
 * from the column named by IDColumnName. Save hands the object to DB.Save and reports success when
 * that returns a positive number, while GetLatestForComputer loads rows for one computer with the
 * newest first.
 */
using System;
using System.Collections.Generic;

using CyviVia.ManagementSuite.Database;
using ActionCode = CyviVia.ManagementSuite.Data.ActionCodeEnum;

namespace CyviVia.ManagementSuite.Data
{
    public class PatchHistory : DBSaveable
    {
        private int _id;

        [EColumn]
        public int Computer_Idn;
        [EColumn]
        public string Patch;
        [EColumn]
        public ActionCode ActionCode;
        [EColumn]
        public DateTime ActionDate;
        [EColumn]
        public string Message;
        [EColumn]
        public string CurrentUser;
        [EColumn]
        public VulnerabilityType Type;
        [EColumn]
        public int WorkflowStatusId;

        #region DBSaveable
        public int ID
        {
            get { return _id; }
            set { _id = value; }
        }

        public string TableName
        {
            get { return "PatchHistory"; }
        }

        public string IDColumnName
        {
            get { return "PatchHistory_Idn"; }
        }

        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
            // All fields are inflated automatically; nothing special to load.
        }

        public bool Save()
        {
            return DB.Save(this) > 0;
        }
        #endregion

        /// This method returns a list of the last <paramref name="count"/> rows in the PatchHistory table
        /// for the <paramref name="computerIdn"/> in the ORDER of descending ActionDate.
        public static List<PatchHistory> GetLatestForComputer(int computerIdn, int count)
        {
            // The placeholders are filled in argument order, so count must come before computerIdn
            // to match TOP(?) and then Computer_Idn = ?; a count of 5 for computer 12 returns at
            // most five rows for computer 12.
            return DB.Load<PatchHistory>("Select TOP(?) * from PatchHistory where Computer_Idn = ? Order by ActionDate Desc", DBLoadSaveLevel.Everything, count, computerIdn);
        }

        public override string ToString()
        {
            // Each enum is written as its number followed by its name in parentheses, so both the
            // stored value and its name appear in the text.
            return string.Format(@"PatchHistory: Computer_Idn: {0}, Patch: {1}, ActionCode: {2}({3}), ActionDate: {4}, Message: {5}, CurrentUser: {6}, Type: {7}({8})", Computer_Idn, Patch, (int)ActionCode, ActionCode.ToString(), ActionDate, Message, CurrentUser, (int)Type, Type.ToString());
        }

    }
}

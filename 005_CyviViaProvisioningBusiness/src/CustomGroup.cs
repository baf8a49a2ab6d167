using System;
using System.Collections;
using System.Data;

using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// CustomGroup type Groups in the Provisioning Tree, don't point
    /// to a specific scriptId, but simply point to a parent customgroup_idn
    /// Only of type = 4, in the database.
    /// </summary>
    public class CustomGroup : ProvisioningTable
    {
        /// <summary>
        /// Database col 2
        /// </summary>
        private string m_Name;

        /// <summary>
        /// Database col 3
        /// </summary>
        private int m_ConsoleUser_Idn;

        /// <summary>
        /// Database col 4
        /// </summary>
        private int m_parentCustomGroup_Idn;

        /// <summary>
        /// Database col 5
        /// Guid
        /// </summary>
        private string m_customGroupGuid;
		
        public static string GetTableName()
        {
            return "CustomGroup";
        }

		
        public static string GetIdnName()
        {
            return "CustomGroup_Idn";
        }

        public override string TableName
        {
            get
            {
                return GetTableName();
            }
        }

        public override string IdnName
        {
            get
            {
                return GetIdnName();
            }
        }

        /// <summary>
        /// Fills the fields from a row in the column order of the SELECT in Get. The order is Idn,
        /// parent, name, console user and guid, which differs from the numbering in the field
        /// comments. A valid validationIdn must match the row's Idn or the constructor throws.
        /// </summary>
        protected CustomGroup(IDataRecord record, int validationIdn)
            : base(false, OleDbHelper.IntHelper(record, 0))
        {
            if (OleDbHelper.IsValidIdnRange(validationIdn))
            {
                if (Idn != validationIdn)
                {
                    throw new System.ApplicationException("Failed to retrieve correct CustomGroup");
                }
            }
            m_parentCustomGroup_Idn = OleDbHelper.IntHelper(record, 1);
            m_Name = OleDbHelper.StringHelper(record, 2);
            m_ConsoleUser_Idn = OleDbHelper.IntHelper(record, 3);
            m_customGroupGuid = OleDbHelper.StringHelper(record, 4);
        }

        public int CustomGroup_Idn
        {
            get
            {
                return base.Idn;
            }
        }

        public string Name
        {
            get
            {
                return m_Name;
            }
        }

        /// <summary>
        /// ConsoleUser_Idn ( only key on who may see this @user level )
        /// if user has user.CustomGroup level p right ( which supercedes
        /// all entries in here, else we use this value to find groups they
        /// have access to ).
        /// </summary>
        public int ConsoleUser_Idn
        {
            get
            {
                return m_ConsoleUser_Idn;
            }
        }

        public int ParentCustomGroup_Idn
        {
            get
            {
                return m_parentCustomGroup_Idn;
            }
        }

        
        public string CustomGroupGuid
        {
            get
            {
                return m_customGroupGuid;
            }
        }

        /// <summary>
        /// Read-only row: nothing is packaged, Delete refuses, and Insert and Update return -1.
        /// </summary>
        protected override object[] PackageParameters()
        {
            return null;
        }
        public override bool Delete()
        {
            return false;
        }

        protected override int Insert(object[] parameters)
        {
            // We should never reach here.
            return -1;
        }

        protected override int Update(object[] parameters)
        {
            // We should never reach here.
            return -1;
        }

        /// <summary>
        /// Get all CustomGroups that the specified consoleuser may retrieve/view/see
        /// </summary>
        /// <param name="consoleUserId">
        /// Userid to retrieve CustomGroups for
        /// </param>
        /// <returns>
        /// All the readable CustomGroups associated with the specified userId.
        /// </returns>
        public static ArrayList Get(int consoleUserId)
        {
            IDataReader reader = null;
            ArrayList childGroupList = new ArrayList();
            
            try
            {
                
                string query = String.Format(
                    "SELECT CustomGroup_Idn, " 
                    + "ParentCustomGroup_Idn, "
                    + "Name, "
                    + "ConsoleUser_Idn, "
                    +  "Guid FROM CustomGroup "
                    + "WHERE Type = {0} AND ConsoleUser_Idn = {1} "
                    + "ORDER BY Name",
                    (int)GroupType.CustomGroup, consoleUserId);

                reader = _ProvisioningBaseTable.GetReader(query);
                if (reader != null)
                {
                    while (reader.Read())
                    {
                        childGroupList.Add(new CustomGroup(reader, DEFAULT_VALIDATION_IDN));
                    }
                }
                return childGroupList;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }
    }
}

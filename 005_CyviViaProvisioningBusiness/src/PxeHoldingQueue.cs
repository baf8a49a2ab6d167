/*
 * Lists the computers that host one particular service. It reads the matching rows of the Services
 * table into read-only objects that hold the row id and the computer id. Get runs a fixed query,
 * builds one object per row and closes the reader on every path. The persistence overrides do
 * nothing, so these objects are never written back.
 */
using System;
using System.Collections;
using System.Data;

using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
    public class PxeHoldingQueue : ProvisioningTable
    {
        /// <summary>
        /// Database col 1: computer_idn
        /// </summary>
        private int m_Computer_Idn;

        public static string GetTableName()
        {
            return "Services";
        }

        public static string GetIdnName()
        {
            return "Services_Idn";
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
        /// Reads columns by position, so the SELECT in Get must list Services_Idn first and
        /// Computer_Idn second. When validationIdn passes IsValidIdnRange, the row id must equal it
        /// or the constructor throws.
        /// </summary>
        protected PxeHoldingQueue(IDataRecord record, int validationIdn)
            : base(false, OleDbHelper.IntHelper(record, 0))
        {
            if (OleDbHelper.IsValidIdnRange(validationIdn))
            {
                if (Idn != validationIdn)
                {
                    throw new System.ApplicationException("Failed to retrieve correct Pxe Representitive");
                }
            }
            m_Computer_Idn = OleDbHelper.IntHelper(record, 1);
        }

        public int PxeHoldingQueue_Idn
        {
            get
            {
                return base.Idn;
            }
        }

        public int Computer_Idn
        {
            get
            {
                return m_Computer_Idn;
            }
        }

        /// <summary>
        /// The persistence overrides are inert: PackageParameters gives no parameters, Delete
        /// returns false, and Insert and Update return -1.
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

        public static ArrayList Get()
        {
            IDataReader reader = null;
            ArrayList holdingQueueList = new ArrayList();

            try
            {

                // Matches the service by its exact name; rows with any other name are left out.
                string query = @"SELECT Services_Idn, Computer_Idn FROM Services WHERE Name='CyviVia(R) PXE Service'";

                reader = _ProvisioningBaseTable.GetReader(query);
                // A null reader yields an empty list rather than an exception.
                if (reader != null)
                {
                    while (reader.Read())
                    {
                        holdingQueueList.Add(new PxeHoldingQueue(reader, DEFAULT_VALIDATION_IDN));
                    }
                }
                return holdingQueueList;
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

using System;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// Provides access to database services.
    /// </summary>
    public class DatabaseProvider
    {
        // Connection string for database access.
        private string _connectionString;

        /// <summary>
        /// Extracts columns of interest from a DataRow to a HybridDictionary.
        /// </summary>
        /// <param name="columns">Column names to extract.</param>
        /// <param name="columnData">
        /// HybridDictionary containing the specified column names, with <strong>null</strong> values for column names not found.
        /// </param>
        public static HybridDictionary HybridDictionaryFromDataRow(string primaryKey, string[] columnlist, DataRow row)
        {
            // A null primaryKey is skipped; a primaryKey the row does not have throws here.
            HybridDictionary columnData = new HybridDictionary();
            if (primaryKey != null) {
                columnData.Add(primaryKey, row[primaryKey]);
            }
            // Columns the row lacks are left out entirely, not stored as null. A name listed twice
            // makes Add throw.
            foreach (string column in columnlist) {
                if (row.Table.Columns.Contains(column)) {
                    columnData.Add(column, row[column]);
                }
            }
            return columnData;
        }

        /// <summary>
        /// Extract an array of objects from the passed HybridDictionary.
        /// </summary>
        /// <param name="columns">Column names to extract.</param>
        /// <param name="columnData">HybridDictionary containing the specified columns.</param>
        /// <returns>Object array of the requested values, with <strong>null</strong> inserted for the missing values.</returns>
        public static object[] ObjectsFromHybridDictionary(string[] columns, HybridDictionary columnData)
        {
            object[] objects = new object[columns.Length];
            for (int ii = 0; ii < columns.Length; ii++)
            {
                try
                {
                    // A HybridDictionary indexer returns null for a missing key.
                    objects[ii] = columnData[columns[ii]];
                }
                catch (Exception)
                {
                    objects[ii] = null;
                }
            }

            return objects;
        }

        /// <summary>
        /// Get an opened CyviViaDatabase object based on the current connection string.
        /// </summary>
        public CyviViaDatabase Database
        {
            get
            {
                // Each read opens a new database object; the caller owns it and must close it.
                return CyviViaDatabase.NewOpen(ConnectionString);
            }
        }

        /// <summary>
        /// Validate the passed database connection string.
        /// </summary>
        /// <param name="connectionString">Database connection string to check.</param>
        /// <exception cref="ConnectionStringNotProvidedException">
        /// Thrown when a null or empty string is passed.
        /// </exception>
        private void CheckConnectionString(string connectionString)
        {
            // A string of only spaces passes this check.
            if (null == connectionString || "" == connectionString)
            {
                throw new ConnectionStringNotProvidedException();
            }
        }

        /// <summary>
        /// Gets or sets the connection string.
        /// </summary>
        /// <exception cref="ConnectionStringNotProvidedException">
        /// Thrown when the passed value is a null or empty string.
        /// </exception>
        public string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                CheckConnectionString(value);
                // The old value is kept if the check throws.
                _connectionString = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of DatabaseProvider with a specified database connection string.
        /// </summary>
        /// <param name="connectionString">Database connection string to use.</param>
        public DatabaseProvider(string connectionString)
        {
            CheckConnectionString(connectionString);
            _connectionString = connectionString;
        }
    }
}

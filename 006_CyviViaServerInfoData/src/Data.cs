/*
 * Runs SQL against the management database and hands back DataTables or DataRow arrays. The
 * constructor takes the connection string and Oracle flag from the HybridDictionary kept in the
 * ASP.NET session. Most query methods then wrap CyviViaDatabase.GetFresh in Open and Close when
 * that string is non-empty. getTable is the common path: getTableRows, getTableRowsLong and the
 * paging helpers build on it, while the xd variants and the write methods repeat the same
 * open-run-close sequence inline. Most query methods catch failures and turn them into null, empty
 * arrays, zero or false rather than throwing.
 */
using System;
using System.Data;
using System.Collections.Specialized;
using CyviVia.ManagementSuite.Database;
using System.Web;
using System.Web.SessionState;


namespace CyviVia.ServerInfo.Data
{
	public class Data
	{
		/// <summary>
		/// Taken from the session dictionary's IsOracle entry; it decides which SQL dialect
		/// createSqlStr emits. Stays false when there is no session or dictionary.
		/// </summary>
		private bool m_isOracle = false;

		public string ConnectionString 
		{
			get
			{
				return m_connectionString;
			}
		}
		/// <summary>
		/// Empty unless the session dictionary supplied one; while empty, the methods that wrap
		/// GetFresh skip Open and Close and use GetFresh as it stands.
		/// </summary>
		private string m_connectionString = string.Empty;

		System.Collections.Specialized.HybridDictionary dictionary = null;

		public Data()
		{
			// HttpContext.Current is null outside an HTTP request, so constructing Data there
			// throws a NullReferenceException; a request without session state leaves both fields
			// at their defaults.
			HttpSessionState session = HttpContext.Current.Session;

			if(session != null)
			{
				dictionary = (HybridDictionary)session["Dictionary"];
				if(dictionary != null)
				{
					// Convert.ToBoolean gives false when IsOracle is absent, but a missing
					// ConnectionString entry makes ToString throw instead.
					m_connectionString = dictionary["ConnectionString"].ToString();
					m_isOracle = Convert.ToBoolean(dictionary["IsOracle"]);
				}
			}
		}
		/// <summary>
		/// Copies the rows of getTable's result into an array; a failed query (null table) and an
		/// empty result both give a zero-length array, never null. Parameters, when given, go to
		/// ExecuteDataTableP.
		/// </summary>
		public System.Data.DataRow[] getTableRows( string queryString , object[] parameters = null )
		{
			System.Data.DataTable table = getTable(queryString, parameters);
			System.Data.DataRow[] rows = null;

			if(table != null && table.Rows != null && table.Rows.Count > 0)
			{
				int i = 0;
				rows = new System.Data.DataRow[table.Rows.Count];
				foreach(DataRow row in table.Rows)
				{
					rows[i] = row;
					i++;
				}
			}
			else
			{
				rows = new System.Data.DataRow[0];
			}

			return rows;
		}

        /// <summary>
        /// Paged fetch that runs the page query and then the full sqlCmd on the same GetFresh
        /// database, setting total to the full row count. Returns null when the page has no rows;
        /// any exception gives a zero-length array and leaves total unchanged if it had not been
        /// set yet.
        /// </summary>
        public System.Data.DataRow[] getTableRowsxdLong(string sqlCmd, string sortCol, string sortOrd, int itemPerPage, int endIndex, ref int total, string lang)
        {
            string strSql = createSqlStr(sqlCmd, sortCol, sortOrd, itemPerPage, endIndex, ref total, lang);

            System.Data.DataRow[] rows = null;
            int i = 0;
            string queryString = strSql;

            try
            {
                if (m_connectionString != string.Empty)
                {
                    CyviViaDatabase.Open(m_connectionString);
					
                }

                using (CyviViaDatabase DB = CyviViaDatabase.GetFresh())
                {
                    // Ensure we pass the proper datetime value based on database type
                    Database.PrepDateTime(System.DateTime.Now, DB.IsOracle, DB.IsUnicode);

                    System.Data.DataTable table = DB.ExecuteDataTable(queryString);
                    if (table.Rows.Count > 0)
                    {
                        rows = new System.Data.DataRow[table.Rows.Count];
                        foreach (DataRow row in table.Rows)
                        {
                            rows[i] = row;
                            i++;
                        }
                    }

                    // Get total
                    total = DB.ExecuteDataTable(sqlCmd).Rows.Count;
                }

                if (m_connectionString != string.Empty)
                {
                    CyviViaDatabase.Close();
                }
            }
            catch (System.Exception)
            {
                rows = new System.Data.DataRow[0];
            }

            return rows;
        }

        /// <summary>
        /// Paged fetch through getTable. total is refreshed by getTableRowsCount only when the page
        /// has rows; an empty or failed page returns a zero-length array and leaves total as the
        /// caller passed it.
        /// </summary>
        public System.Data.DataRow[] getTableRowsLong(string sqlCmd, string sortCol, string sortOrd, int itemPerPage, int endIndex, ref int total, string lang)
        {
            string strSql = createSqlStr(sqlCmd, sortCol, sortOrd, itemPerPage, endIndex, ref total, lang);

            System.Data.DataTable table = getTable(strSql);
            System.Data.DataRow[] rows = null;

            if (table != null && table.Rows != null && table.Rows.Count > 0)
            {
                int i = 0;
                rows = new System.Data.DataRow[table.Rows.Count];
                foreach (DataRow row in table.Rows)
                {
                    rows[i] = row;
                    i++;
                }
                total = getTableRowsCount(sqlCmd);
            }
            else
            {
                rows = new System.Data.DataRow[0];
            }

            return rows;
        }

        /// <summary>
        /// Wraps sqlCmd so the database returns one page. It takes the first endIndex rows in the
        /// requested order, keeps the last itemPerPage of them by reversing the order, then
        /// restores the requested order. Example, endIndex 30, itemPerPage 10, ASC: rows 1 to 30
        /// ascending, then the top 10 of those descending (30 down to 21), then 21 to 30 ascending.
        /// If fewer than endIndex rows exist, the page is the last itemPerPage rows that do exist.
        /// </summary>
        private string createSqlStr(string sqlCmd, string sortCol, string sortOrd, int itemPerPage, int endIndex, ref int total, string lang)
        {
            // Only a sort direction may be placed into the statement
            if (!sortOrd.Equals("ASC", StringComparison.OrdinalIgnoreCase) && !sortOrd.Equals("DESC", StringComparison.OrdinalIgnoreCase))
                sortOrd = "ASC";

            // sortOrder is the opposite direction, used by the middle query to pick rows from the
            // end of the first cut.
            string sortOrder = string.Empty;
            if (sortOrd.Equals("DESC", StringComparison.OrdinalIgnoreCase))
                sortOrder = "ASC";
            else
                sortOrder = "DESC";

            // The sort column has to be one of the columns returned by the query
            sortCol = getResultSortColumn(sqlCmd, sortCol);


            string strSql = string.Empty;
            // Oracle has no TOP, so ROWNUM limits each level; ROWNUM < endIndex + 1 keeps endIndex
            // rows, matching TOP endIndex in the other branch, and each filter applies to a
            // subquery that is already ordered.
            if (isOracle())
            {
                strSql = string.Format(@"
							SELECT * FROM (
								SELECT * FROM (
									{2}
									ORDER BY {3} {4}
								) WHERE ROWNUM < {0} ORDER BY {3} {5}
							) WHERE ROWNUM < {1} ORDER BY {3} {4}
						", endIndex + 1, itemPerPage + 1, sqlCmd, sortCol, sortOrd, sortOrder);
            }
            else
            {
                // TOP form with each derived table aliased, since SQL Server requires a name for
                // every subquery in FROM.
                strSql = string.Format(@"
						SELECT * FROM (
							SELECT top {1} * FROM (
								SELECT top {0} * FROM 
								(
									{2}
								) 
								AS newtbl0 ORDER BY {3} {4}
							) AS newtbl ORDER BY {3} {5}
						) AS newtbl2 ORDER BY {3} {4}
						", endIndex, itemPerPage, sqlCmd, sortCol, sortOrd, sortOrder);
            }

            return strSql;
        }

        /// <summary>
        /// Runs sqlCmd in full only to read its result columns. A sortCol among them comes back in
        /// the column's own spelling; an empty or unknown sortCol gives the first column. A failed
        /// or columnless query gives "1", which ORDER BY reads as the first select-list position.
        /// </summary>
        private string getResultSortColumn(string sqlCmd, string sortCol)
        {
            System.Data.DataTable result = getTable(sqlCmd);
            if (result == null || result.Columns.Count == 0)
                return "1";
            if (!string.IsNullOrEmpty(sortCol) && result.Columns.Contains(sortCol))
                return result.Columns[sortCol].ColumnName;
            return result.Columns[0].ColumnName;
        }

        /// <summary>
        /// Counts rows by fetching the whole sqlCmd result; returns 0 when the query fails.
        /// </summary>
        private int getTableRowsCount(string sqlCmd)
        {
            int i = 0;
            try
            {
                if (m_connectionString != string.Empty)
                {
                    CyviViaDatabase.Open(m_connectionString);
					
                }

                using (CyviViaDatabase DB = CyviViaDatabase.GetFresh())
                {
                    System.Data.DataTable table = DB.ExecuteDataTable(sqlCmd);
                    i = table.Rows.Count;
                }

                if (m_connectionString != string.Empty)
                {
                    CyviViaDatabase.Close();
                }
            }
            catch (System.Exception)
            {
            }
            return i;
        }

        /// <summary>
        /// Returns the result table, or null if opening, running or closing throws. With parameters
        /// it calls ExecuteDataTableP, otherwise ExecuteDataTable.
        /// </summary>
        public System.Data.DataTable getTable(string queryString, object[] parameters= null)
		{
			string strSql = queryString;

			System.Data.DataTable table = null;
			try
			{
				if(m_connectionString != string.Empty)
				{
					CyviViaDatabase.Open(m_connectionString);
					
				}

				using (CyviViaDatabase DB = CyviViaDatabase.GetFresh()) 
                {
                    if (parameters != null)
                        table = DB.ExecuteDataTableP(strSql, parameters);
                    else 
					    table = DB.ExecuteDataTable(strSql);
                }

				if(m_connectionString != string.Empty)
				{
					CyviViaDatabase.Close();
				}
			}
			catch (System.Exception) {}

			return table;
		}

		/// <summary>
		/// Unlike getTableRows, returns null rather than an empty array when the query succeeds
		/// with no rows; only an exception gives a zero-length array.
		/// </summary>
		public System.Data.DataRow[] getTableRowsxd( string queryString )
		{
			System.Data.DataRow[] rows = null;
			int i = 0;
			string strSql = queryString;

			try
			{
				if(m_connectionString != string.Empty)
				{
					CyviViaDatabase.Open(m_connectionString);
					
				}

				using (CyviViaDatabase DB = CyviViaDatabase.GetFresh()) 
                {
					// Ensure we pass the proper datetime value based on database type
					Database.PrepDateTime(System.DateTime.Now, DB.IsOracle, DB.IsUnicode);

					System.Data.DataTable table = DB.ExecuteDataTable(strSql);
					if(table.Rows.Count > 0)
					{
						rows = new System.Data.DataRow[table.Rows.Count];
						foreach(DataRow row in table.Rows)
						{
							rows[i] = row;
							i++;
						}
					}
				}

				if(m_connectionString != string.Empty)
				{
					CyviViaDatabase.Close();
				}
			}
			catch (System.Exception) {
				rows = new System.Data.DataRow[0];
			}

			return rows;
		}

		/// <summary>
		/// Database nulls in text columns become empty strings; other columns, which cannot hold
		/// one, keep their nulls.
		/// </summary>
		public void makeSafeDataRows(ref System.Data.DataRow[] rows)
		{
			if(rows == null) return;

			foreach(DataRow row in rows) 
			{
				for(int i =0; i < row.ItemArray.Length; i++) 
				{
					if(row.ItemArray[i] == System.DBNull.Value && row.Table.Columns[i].DataType == typeof(string)) 
					{
						// Writing through the row indexer changes the row inside its DataTable, so
						// the caller's table sees the empty strings too.
						row[i] = "";
					}
				}
			}
		}

		/// <summary>
		/// Behaves like getTable without parameters: the table, or null on any exception.
		/// </summary>
		public DataTable ExecDataTable(string sqlStr)
		{
			DataTable tbl = null;
			try
			{
				if(m_connectionString != string.Empty)
				{
					CyviViaDatabase.Open(m_connectionString);
					
				}

				using (CyviViaDatabase DB = CyviViaDatabase.GetFresh()) 
                {
					tbl = DB.ExecuteDataTable(sqlStr);  
				}

				if(m_connectionString != string.Empty)
				{
					CyviViaDatabase.Close();
				}
				
			}
			catch (System.Exception) {}

			return tbl;
		}

		//Update the asset information table
		public bool updateAssetInfo(string name, string position ,string phone , string location, string department, string cidn, string tag) {
			// Stays false unless the lookup, the insert or update, and the verify query all run
			// without throwing; a cidn that does not parse as an Int32 makes Convert.ToInt32
			// throw, so the method returns false.
			bool retVal = false;

			//check if record exists (if not, it must be inserted instead of updated)
			DataRow[] rows = getTableRows("select SMAssetInfo_idn from SMAssetInfo where Computer_idn = ?", new object[] { cidn });

			// The existence check above has already opened and closed through getTableRows, so
			// this block opens again for the write.
			try
			{
				if(m_connectionString != string.Empty)
				{
					CyviViaDatabase.Open(m_connectionString);
					
				}

				using (CyviViaDatabase DB = CyviViaDatabase.GetFresh()) 
                {
					// Determine whether to use insert or update
					if (rows == null || rows.Length == 0)
					{
						// Insert the new record
						DB.ExecuteInsert("SMAssetInfo", new string[] { "Department", "Location", "Designation", "PhoneNumber", "Position", "AssetTag", "Computer_idn" }, new object[] { department, location, name, phone, position, tag, Convert.ToInt32(cidn) });
					}
					else
					{
						// Updates the row whose Computer_idn equals the parsed cidn; the key
						// column is not in the updated list.
						DB.ExecuteUpdate("SMAssetInfo", new string[] { "Department", "Location", "Designation", "PhoneNumber", "Position", "AssetTag" }, new object[] { department, location, name, phone, position, tag }, Convert.ToInt32(cidn), "Computer_idn");
					}
					//okay, make sure it succeeded
					string sVerify = "select a.* from SMAssetInfo a where a.Computer_idn = ?";
					DataTable tbl = DB.ExecuteDataTableP(sVerify, new object[] { cidn });
					// Any table coming back, even one with no rows, counts as success.
					if (tbl != null) 
						retVal = true;
				}

				if(m_connectionString != string.Empty)
				{
					CyviViaDatabase.Close();
				}
			}
			catch (System.Exception) 
			{
			}

			return retVal;	
		}

		//is the database an oracle?
		public bool isOracle() 
		{
			return m_isOracle;
		}

		//get the current DB language code.
		public string getLangCode() 
		{
			// Calls GetFresh without the Open/Close wrapper the other members use, and catches no
			// exceptions.
			using(CyviViaDatabase db = CyviViaDatabase.GetFresh())
			{
				return db.CurrentLanguage;
			}
			
		}

		public bool ExecuteNonQuery(string Sql, int secsTimeout) 
		{
			return ExecuteNonQuery(Sql, string.Empty, secsTimeout);
		}

		/// <summary>
		/// Without a verify query the result is always false.
		/// </summary>
		public bool ExecuteNonQuery(string Sql, string SqlVerify, int secsTimeout)
		{
			// A failure in the statement or the verify query lands in the catch and leaves false;
			// success only means SqlVerify returned a table.
			bool retVal = false;

			try
			{
				if(m_connectionString != string.Empty)
				{
					CyviViaDatabase.Open(m_connectionString);
					
				}

				using (CyviViaDatabase DB = CyviViaDatabase.GetFresh()) 
                {
					// Execute the insert query without recordsAffected check
					DB.ExecuteNonQuery(Sql, secsTimeout);

					// Make sure it succeeded
					if (SqlVerify != string.Empty)
					{
						DataTable tbl = DB.ExecuteDataTable(SqlVerify);
						if (tbl != null) 
							retVal = true;
					}
				}

				if(m_connectionString != string.Empty)
				{
					CyviViaDatabase.Close();
				}
			}
			catch (System.Exception) 
			{
			}
			
			return retVal;

		}
	}
}

/*
 * Counts vulnerabilities published per month, day or week, split by severity 0–6, for a
 * publish-rate chart. GetDataTable runs one grouped query from a start date, adds the counts into
 * a dictionary keyed by period start and severity, and writes one row per period from the start to
 * the current period. Periods with no data get zeros, and severity columns the filter excludes are
 * removed. GetDataTableLocalized renames columns and formats dates for display. DrillDown turns a
 * chosen period and severity back into SQL terms and lists the matching vulnerabilities.
 */
using System;
using System.Collections.Generic;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data;
using System.Data;

namespace CyviVia.ManagementSuite.PatchBiz.Charts
{
    public class PublishRateChartData
    {
        #region static private helper methods


        /// <summary>
        /// getPublishKey helper methods, dates could be represented as a string
        /// </summary>
        static private string GetPublishKey(DateTime date, int severity)
        {
            // The key drops the time part and adds the severity, without zero padding. The
            // grouping loop and the row-building loop only meet if both pass the same period-start
            // date.
            return String.Format("{0}-{1}-{2} {3}", date.Year, date.Month, date.Day, severity);
        }

        #endregion

        /// <summary>
        /// The ints are cast to the enums without a check. An unknown UnitType reaches
        /// GetDataTable's default branch and throws ApplicationException. unitsBack defaults to 10.
        /// </summary>
        public static DataTable GetDataTableForPublishRate(NameValueList parameters)
        {
            PublishRateUnitEnum unitType = (PublishRateUnitEnum)parameters.GetSettingInt("UnitType", 0);

            int unitsBack = parameters.GetSettingInt("unitsBack", 10);

            ViewFilter filter = ChartData.CreateViewFilterFromParameters(parameters);

            VulnerabilityType vulType = (VulnerabilityType)parameters.GetSettingInt("vulType", 0);

            return GetDataTable(vulType, filter, unitType, unitsBack);
        }

        /// <summary>
        /// Uses months as the unit.
        /// </summary>
        public static DataTable GetDataTable(VulnerabilityType vulType, ViewFilter filter, int unitsBack)
        {
            return GetDataTable(vulType, filter, PublishRateUnitEnum.Month, unitsBack);
        }

        public static DataTable GetDataTable(VulnerabilityType vulType, ViewFilter filter, PublishRateUnitEnum unitType, int unitsBack)
        {
            // Makes a negative count reach back the same distance; Math.Abs throws
            // OverflowException for int.MinValue.
            unitsBack = Math.Abs(unitsBack);
            string fs = (filter != null) ? filter.GetSQL() : "";

            string vulnFilter = "";
            if (vulType != VulnerabilityType.BestPracticeVulnerability)
            {
                vulnFilter = string.Format(" AND v.Type = {0}", (int)vulType);
            }      

            // Midnight today, so every period start below is a whole date.
            DateTime now = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day); // lose the time part since we are not interested in this at this point

            DateTime beginingDate;            
            string queryUnits; //'year', 'day;, 'week'
            switch (unitType)
            {
                // Starts on the first day of the month unitsBack months back. unitsBack 10 gives
                // 11 monthly rows, ending with the current month.
                case PublishRateUnitEnum.Month:
                    queryUnits = "month";
                    beginingDate = now.AddMonths(-unitsBack);
                    beginingDate = new DateTime(beginingDate.Year, beginingDate.Month, 1);
                    break;
                case PublishRateUnitEnum.Day:
                    queryUnits = "dayOfYear";
                    beginingDate = now.AddDays(-unitsBack);
                    break;
                // Weeks are grouped by dayOfYear in SQL and folded into weeks below.
                case PublishRateUnitEnum.Week:
                    queryUnits = "dayOfYear";

                    // Goes back unitsBack weeks and then to the Sunday before, since DayOfWeek
                    // counts from Sunday as 0. On a Wednesday with unitsBack 2, that is 14 + 3 =
                    // 17 days back.
                    beginingDate = now.AddDays(-unitsBack * 7 - (int)now.DayOfWeek);
                    break;
                default:
                    throw new ApplicationException(String.Format("Unexpected PublishRateUnitEnum {0}", unitType));                    
            }

            DateTime filterStartDate = beginingDate;
            // get the data from the database
            
            string sql = String.Format(
@"select v.severity, count(v.vulnerability_idn) as total, datepart({0}, v.publishdate) as unit, datepart(year, v.publishdate) as y
from vulnerability v{1}
WHERE PublishDate >= @1 {2}{3}
group by v.severity, datepart({0}, v.publishdate), datepart(year, v.publishdate) order by y desc, unit desc, v.severity",
                queryUnits,
                Vulnerability.GetAdditionalTables(fs),
                 vulnFilter,
                fs);
            DataTable data = ((Database.Database)DBCache.db).ExecuteDataTableP(sql, filterStartDate);

            
            // Several dayOfYear groups can map to one week key, so counts are added, not assigned.
            Dictionary<string, int> publishHash = new Dictionary<string, int>();
            // loop the results fill the temp dict
            foreach (DataRow row in data.Rows)
            {
                int monthOrDay = row.GetInt("unit");
                DateTime date;
                switch(unitType)
                {
                    case PublishRateUnitEnum.Month:
                        // A month group maps to the first day of that month, matching the monthly
                        // start dates.
                        date = new DateTime(row.GetInt("y"), monthOrDay, 1);
                        break;
                    case PublishRateUnitEnum.Day:
                        // January 1 plus (dayOfYear − 1) rebuilds the exact day.
                        date = new DateTime(row.GetInt("y"), 1, 1);
                        date = date.AddDays(monthOrDay - 1);
                        break;
                    case PublishRateUnitEnum.Week:
                        date = new DateTime(row.GetInt("y"), 1, 1);
                        date = date.AddDays(monthOrDay - 1);
                        // Moves the day back to its Sunday, which matches the Sunday-aligned start
                        // dates. A day early in January can map to a Sunday in the previous year,
                        // which joins the same key.
                        date = date.AddDays(-(int)date.DayOfWeek);
                        break;
                    default:
                        throw new ApplicationException(String.Format("Unhandled date unit type: '{0}'", unitType));
                }
                string key = GetPublishKey(date, row.GetInt("Severity"));
                if (!publishHash.ContainsKey(key)) publishHash[key] = 0;
                publishHash[key] += row.GetInt("Total");
            }
           
            // The column order _date, XAxis, Total is relied on by GetDataTableLocalized, which
            // renames columns 0 and 2 by position.
            DataTable returnVal = new DataTable();
            returnVal.Columns.Add("_date", typeof(DateTime));
            returnVal.Columns.Add("XAxis");
            returnVal.Columns.Add("Total", typeof(int));
            for (int k=0; k <= 6; k++) 
                returnVal.Columns.Add("Sev" + k.ToString(), typeof(int) );



            // The loop is inclusive, so it writes unitsBack + 1 rows, the last being the current
            // period.
            for (int i=0; i <= unitsBack; i++)
            {
                DataRow row = returnVal.NewRow();
                // XAxis has no type set, so it is a string column and stores the date as text;
                // _date keeps the DateTime.
                row["XAxis"] = row["_date"] = beginingDate;

                int total = 0;
                // Any severity with no dictionary entry gets 0, and Total adds up all seven
                // severities.
                for (int k=0; k <= 6; k++)
                {
                    string key = GetPublishKey(beginingDate, k);
                    int val = 0;
                    publishHash.TryGetValue(key, out val);
                    row["Sev" + k.ToString()] = val;
                    total += val;
                }
                row["Total"] = total;
                returnVal.Rows.Add(row);

                // increment
                switch(unitType)
                {
                    case PublishRateUnitEnum.Month:
                        beginingDate = beginingDate.AddMonths(1);
                        break;
                    case PublishRateUnitEnum.Day:
                        beginingDate = beginingDate.AddDays(1);
                        break;
                    case PublishRateUnitEnum.Week:
                        beginingDate = beginingDate.AddDays(7);
                        break;
                }
            }

            // Severity columns are removed only when the filter lists included severities; a null
            // or empty list keeps all seven.
            if (filter != null && filter.IncludedSeverities != null && filter.IncludedSeverities.Count > 0)
            {
                for (int k = 0; k <= 6; k++)
                {
                    if (!filter.ContainsSeverity(k))
                    {
                        returnVal.Columns.Remove("Sev" + k.ToString());
                    }
                }
            }
            return returnVal;
        }

        public static DataTable GetDataTableLocalized(VulnerabilityType vulType, ViewFilter filter, PublishRateUnitEnum unitType, int unitsBack)
        {
            DataTable data = GetDataTable(vulType, filter, unitType, unitsBack);

            // Index 2 is Total, which is never removed, so this position is stable.
            data.Columns[2].ColumnName = PBResources.NumberPublished;
            for (int i = 0; i <= 6; i++)
            {
                string severityName = Vulnerability.SeverityAsString(i);
                string columnName = "Sev" + i.ToString();

                // The name indexer returns null for a severity column already removed by the
                // filter, so those are skipped.
                DataColumn column = data.Columns[columnName];
                if (column != null)
                    column.ColumnName = severityName;
            }

            foreach (DataRow row in data.Rows)
            {
                // Months show in the culture's year-month pattern ("y"); days and weeks show as
                // short dates ("d").
                DateTime date = row.GetDateTime("_date");
                string displayDate;
                if (unitType == PublishRateUnitEnum.Month)
                {
                    displayDate = date.ToString("y");
                }
                else
                {
                    displayDate = date.ToString("d");
                }
                // DataTable column lookup ignores case, so "xAxis" finds the XAxis column.
                row["xAxis"] = displayDate;
            }

            data.Columns[0].ColumnName = PBResources.DateColumn;

            return data;
        }



        /// <summary>
        /// Works from the same period start dates and severity names that GetDataTableLocalized
        /// produces.
        /// </summary>
        public static System.Data.DataTable DrillDown(DateTime date, PublishRateUnitEnum unitType, string severityName, VulnerabilityType vulType, ViewFilter _filter, string sortBy = null, int skip = 0, int top = 0)
        {
            // Determine severity
            int severity = 0;
            // Matches either the localized name or the raw "Sev" name; "Sev3" gives 3. When
            // nothing matches, severity ends at 7 and no severity term is added.
            for (; severity <= 6; severity++)
            {
                if (severityName == Vulnerability.SeverityAsString(severity) || severityName == "Sev" + severity.ToString())
                    break;
            }

            string dateRange = null;
            string queryUnit = null;
            int unitValue = 0;
            switch(unitType) 
            {
                case PublishRateUnitEnum.Month:
                queryUnit = "month";
                unitValue = date.Month;
                break;
                case PublishRateUnitEnum.Day:
                queryUnit = "dayOfYear";
                unitValue = date.DayOfYear;
                break;
                case PublishRateUnitEnum.Week:
                // A week is the 7-day range starting at the given date, using the database's date
                // formatting.
                dateRange = String.Format(" AND v.PublishDate >= {0} AND v.PublishDate < {0} + 7", Database.Database.PrepDateTime(date, false));
                break;
                default:
                throw new ApplicationException(String.Format("Unexpected PublishRateUnitEnum {0}", unitType));
            }
            // Months and days are matched by year plus the month or day-of-year number.
            if (dateRange == null)
                dateRange = String.Format(" AND DatePart(Year, v.PublishDate) = {0} AND DatePart({2}, v.PublishDate) = {1}",
                    date.Year, unitValue, queryUnit);
            if (severity <= 6)
                dateRange += String.Format(" AND v.Severity = {0}", severity);
            

            // The filter's SQL is appended after the date and severity terms.
            if (_filter != null)
                dateRange += _filter.GetSQL();

            return Vulnerability.GetVulnerabilitiesDataTable(Vulnerability.Statuses.All, vulType, dateRange, 0, sortBy, skip, top);
        }
    }
}

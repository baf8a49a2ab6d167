/*
 * Persists a dashboard in the Dashboard table and stores its chart list and referenced filters
 * together as one XML column through ChartDataContainer. On load, OnLoadFromDB turns that XML back
 * into Charts and ReferencedFilters. On save, OnSaveToDB gives every chart an ID, serializes,
 * writes, then clears the same default tool on the owner's other dashboards. Static helpers find a
 * user's default dashboard for a tool, create and group it from the default chart definitions when
 * missing, and load every dashboard the current user may see. Index helpers locate charts by ID
 * for inserting and moving them within the list.
 */
using CyviVia.ManagementSuite.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.Data.ChartData
{
    public class EDashboard : Exportable
    {
        public List<DBChart> Charts = new List<DBChart>();

        /// <summary>
        /// We use this while loading/valuing Charts/ChartDataXML.  The contents are similar, but ChartDataXML is live and dynamic, where
        /// ReferenceFilters is just a "before" execution report.
        /// </summary>
        public List<string> ReferencedFilters = new List<string>();

		/// <summary>
		/// Holds the serialized ChartDataContainer. It is kept out of XML export, where Charts and
		/// ReferencedFilters travel as separate members.
		/// </summary>
		[XmlIgnore]
        [EColumn()]
        public string ChartDataXML;
        /// <summary>
        /// When nonzero, marks this dashboard as the owner's default for that tool. OnSaveToDB
        /// resets the same value on the owner's other dashboards.
        /// </summary>
        [EColumn()]
        public ChartCategoryEnum DefaultTool;
        [EColumn]
        public int ViewFilter_Idn;
        [EColumn]
        public int Scope_Idn;
        [EColumn]
        public VulnerabilityType VulType;

        /// <summary>
        /// Malformed XML is logged and treated like empty XML. In both cases the new container
        /// leaves Charts and ReferencedFilters null, because ChartDataContainer does not initialize
        /// them.
        /// </summary>
        private void XmlToChartData()
        {
            ChartDataContainer dataContainer = null;
            if(!String.IsNullOrEmpty(ChartDataXML))
            {
                try
                {
                    dataContainer = ObjectCopier.DeserializeObjectFromString<ChartDataContainer>(ChartDataXML);
                }
                catch (Exception ex)
                {
                    RollingLog.Log("ERROR: Failed to extract ChartDataContainer from XML , id: {1}. {0}", ex.Message, this.ID);
                    dataContainer = new ChartDataContainer();
                }
            }
            else
            {
                dataContainer = new ChartDataContainer();
            }

            this.Charts = dataContainer.Charts;
            this.ReferencedFilters = dataContainer.ReferencedFilters;
        }

        /// <summary>
        /// The container holds the live lists by reference, and its serialized form replaces
        /// ChartDataXML entirely.
        /// </summary>
        void ChartDataToXml()
        {
            ChartDataContainer cdc = new ChartDataContainer();
            cdc.ReferencedFilters = ReferencedFilters;
            cdc.Charts = Charts;

            ChartDataXML = ObjectCopier.SerializeObjectToString(cdc);
        }

        public override void BeforeExport()
        {
            // Chart callbacks are skipped while saving to the database and run for other exports.
            if (!ExportableSaveState.SavingToDB && this.Charts != null)
            {
                foreach (DBChart chart in this.Charts)
                    chart.BeforeExport();
            }
            base.BeforeExport();
        }

        public override void AfterImport()
        {
            if (Charts != null)
            {
                foreach (DBChart chart in this.Charts)
                    chart.AfterImport();
            }
        }

        public override string TableName
        {
            get { return "Dashboard"; }
        }

        /// <summary>
        /// Null when there are no charts. Throws if Charts itself is null.
        /// </summary>
        public string LastChartID
        {
            get
            {
                string LastID = null;
                if (this.Charts.Count > 0)
                {
                    LastID = Charts.Last().ID;
                }
                return LastID;
            }
        }

        public override void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
            // Chart data is rebuilt from ChartDataXML before the base loader runs.
            XmlToChartData();
            base.OnLoadFromDB(rh, whatToLoad);
        }

        public override void OnDeleteFromDB()
        {
            // Removes the group membership rows that point at this dashboard before the base
            // delete.
            DBCache.db.ExecuteNonQueryP("delete from CustomGroupDashboard where Member_Idn = ?", -1, this.ID);
            base.OnDeleteFromDB();
        }

		protected override string OrderBy
		{
			get
			{
				return "ORDER BY e.Name";
			}
		}

        void EnsureChartsHaveUniqueIDs()
        {
            foreach (DBChart chart in Charts)
            {
                if (string.IsNullOrEmpty(chart.ID))
                    chart.CalculateUniqueID(this);
            }
        }

		protected override void OnSaveToDB(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
		{
            // IDs must exist before ChartDataToXml so the serialized charts carry them. Only
            // charts with an empty ID get a new one.
            EnsureChartsHaveUniqueIDs();
            ChartDataToXml();
            base.OnSaveToDB(failIfCoresDontMatch, whatToSave);

            // After the write, other dashboards of the same owner with this DefaultTool are reset
            // to 0, leaving this one as the owner's only default for that tool.
            if (DefaultTool != 0)
            {
				string sql = "Update Dashboard set DefaultTool = 0 where ConsoleUser_Idn = @1 AND Dashboard_Idn <> @2 AND DefaultTool = @3";
				DBCache.db.ExecuteNonQueryP(sql, new object[] { OwnerIDAsInt, ID, (int)DefaultTool });
            }
        }
		
        public static EDashboard Find(ChartCategoryEnum toolType)
        {
            // Returns the first match for the current user, or null when there is none.
            List<Exportable> dashboards = LoadFromDBByFilter(typeof(EDashboard), DBLoadSaveLevel.Everything, "e.ConsoleUser_Idn = @1 AND e.DefaultTool = @2", DBConsoleUser.CurrentUser.ID, (int)toolType);
            if (dashboards.Count > 0)
                return dashboards[0] as EDashboard;

            return null;
        }

        public static EDashboard Find(int id)
        {
            return DB.LoadWithID<EDashboard>(DBLoadSaveLevel.Everything, id);
        }

        public int GetChartIndex(string chartID)
        {
            for (int i = 0; i < Charts.Count; ++i)
            {
                if (Charts[i].ID == chartID)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Example with charts [A, B, C]: reference B with After gives 2, and with Before gives 1.
        /// An empty or unknown reference gives Count (3) for After and 0 for Before.
        /// </summary>
        public int GetInsertIndex(string referenceChartID, InsertBeforeOrAfter insertBeforeOrAfter = InsertBeforeOrAfter.After)
        {
            int defaultInsertIndex = 0;
            switch (insertBeforeOrAfter)
            {
                case InsertBeforeOrAfter.Before:
                    defaultInsertIndex = 0;
                    break;
                case InsertBeforeOrAfter.After:
                    defaultInsertIndex = Charts.Count;
                    break;
            }

            if (!string.IsNullOrEmpty(referenceChartID))
            {
                int insertPoint = GetChartIndex(referenceChartID);
                if (insertPoint < 0)
                    return defaultInsertIndex;

                if(insertBeforeOrAfter == InsertBeforeOrAfter.After)
                    insertPoint++;
                return insertPoint;
            }

            return defaultInsertIndex;
        }

        /// <summary>
        /// Walks from chartID toward the end for After or toward the start for Before, and returns
        /// the first ID not in cuttingIDs, which may be chartID itself. Example: [A, B, C, D] with
        /// B and C cut, starting at B, gives D for After and A for Before. Returns null if chartID
        /// is absent or every chart in that direction is cut.
        /// </summary>
        public string FindChartIDNotBeingCut(string chartID, List<string> cuttingIDs, InsertBeforeOrAfter insertMode)
        {
            int incr = insertMode == InsertBeforeOrAfter.After ? 1 : -1;

            int findPoint = GetChartIndex(chartID);
            while (findPoint >= 0 && findPoint < Charts.Count)
            {
                if (!cuttingIDs.Contains(Charts[findPoint].ID))
                    return Charts[findPoint].ID;
                findPoint += incr;
            }
            return null;
        }

        /// <summary>
        /// Only a call that finds no stored dashboard for the current user and tool creates one;
        /// otherwise the stored dashboard is returned unchanged.
        /// </summary>
        public static EDashboard FindOrCreateDefaultDashboard(string name, ChartCategoryEnum toolType)
        {
            EDashboard dashboard = EDashboard.Find(toolType);
            if (dashboard == null)
            {
                dashboard = new EDashboard();
                dashboard.Name = name;
				dashboard.DefaultTool = toolType;
                dashboard.OwnerID = DBConsoleUser.CurrentUser.ID;

                ChartCategory cat = ChartCategory.LoadPossibleCharts(toolType);
                List<DBChart> charts = cat.GetDefaultCharts();
                dashboard.Charts.AddRange(charts);
                // Saved before grouping so the membership row can refer to dashboard.ID.
                dashboard.SaveToDB();

                //ensure user has appropriate group for this dashboard
                ECustomGroup root = ECustomGroup.GetRoot(GroupMemberType.Dashboard, DBConsoleUser.CurrentUser.ID);
                // A missing root or default group skips grouping only; the dashboard stays saved.
                if (root != null)
                {
                    ECustomGroup defaultDashboards = root.NewGroup(ManagementSuite.Data.DataStrings.DefaultDashboardsGroupName);
                    if (defaultDashboards != null)
                    {
                        defaultDashboards.NewMember(dashboard.ID);
                    }
                }
            }
            return dashboard;
        }

        public static List<EDashboard> LoadAll()
        {
            // Loads only rows with a Guid. Users without the admin right then see only their own
            // and public dashboards.
            List<Exportable> exports = Exportable.LoadFromDBByFilter(typeof(EDashboard), DBLoadSaveLevel.Everything, "e.Guid is not null");

            if(!PatchHelper.UserHasAdminRight())
            {
                exports = DBConsoleUser.GetMineAndPublic(exports);
            }

            List<EDashboard> dashboards = new List<EDashboard>(exports.Cast<EDashboard>());
            return dashboards;
        }
    }
}

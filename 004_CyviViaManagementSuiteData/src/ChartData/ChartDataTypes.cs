/*
 * Declares the types a dashboard chart is built from: a category enum, a provider interface that
 * returns a chart's rows as a DataTable and handles a double-click on a row and column, and a
 * helper interface, assignable to a provider, holding the current vulnerability type, filter and
 * scope.
 */
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Drawing.Design;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data;

namespace CyviVia.ManagementSuite.Data.ChartData
{
	/// <summary>
	/// All is 0, so default(ChartCategoryEnum) is All.
	/// </summary>
	public enum ChartCategoryEnum
	{
		All = 0,

		Patch = 1,

		SecurityActivity = 2,
		
		Scheduler = 3,

		Workflow = 4,

		SWD = 5,

		Provisioning = 6,

		DeviceDiscovery = 7,

		Inventory = 8,

		AgentHealth = 9,

		EngineFailure = 10,

		InstallerFailure = 11
	}

	public interface IChartDataProvider
	{
		string Title { get; }

		string SubTitle { get; }

		string ChartID { get; set; }

		IDashboardHelper DashboardHelper { get; set; }

		DataTable GetChartData();

		bool DoubleClick(RowHelper rh, string columnName);

		NameValueList Settings { get; set; }
	}

	public interface IDashboardHelper
	{
		VulnerabilityType CurrentVulType { get; set; }

		int CurrentFilterIdn { get; set; }

		int CurrentScopeIdn { get; set; }
	}

	public enum InsertBeforeOrAfter
	{
		Before = 0,
		After = 1
	}
}

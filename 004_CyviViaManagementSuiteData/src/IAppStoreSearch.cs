/*
 * Contract for running an app search and exposing the last HTTP status.
 */
using System.Net;
using CyviVia.AppSearch;

namespace CyviVia.ManagementSuite.Data
{
	public interface IAppStoreSearch
	{
		AppSearchResult Search(AppSearchQuery qry);

		HttpStatusCode StatusCode { get; set; }
	}
}

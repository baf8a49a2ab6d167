/*
 * Sends app search queries as JSON POST requests to a search endpoint and turns the JSON reply
 * into an AppSearchResult. Callers get an instance from GetInstance and call Search. Search either
 * sends the query as is, or splits its track ids into chunks of at most three, sends each chunk
 * through DoSearch and merges the results. DoSearch gets the endpoint from the URL property, which
 * reads the registry on first use and caches the address in _searchURL. Failures are logged and
 * returned as null rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using CyviVia.AppSearch;
using System.Runtime.Serialization.Json;
using CyviVia.ManagementSuite.Diagnostics;

namespace CyviVia.ManagementSuite.Data
{
	public class AppStoreSearcher : IAppStoreSearch
	{

		/// <summary>
		/// The constructor is private, so this is the only way to get an instance; each call gives
		/// a new searcher with its own cached URL and status.
		/// </summary>
		public static IAppStoreSearch GetInstance()
		{
			return new AppStoreSearcher();
		}

		public HttpStatusCode StatusCode { get; set; }

		/// <summary>
		/// Empty means the address is not resolved yet; the URL getter fills it on first read.
		/// </summary>
		private string _searchURL = string.Empty;

		private AppStoreSearcher()
		{
		}

		private string URL
		{
			get
			{
				if (string.IsNullOrEmpty(_searchURL))
				{
					// look for the app search url in the registry
					RegistryKey rkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\CyviVia\ManagementSuite", false);
					if (rkey != null)
					{
						// The AppSearchTestURL value overrides the default address; a missing key
						// or value falls back to the default.
						object regValue = rkey.GetValue("AppSearchTestURL");
						if (regValue != null)
						{
							_searchURL = regValue.ToString();
						}
						else
						{
							_searchURL = "https://appsearch.example/appsearch";
						}

						// A registry value that exists but is empty selects the QA address
						// instead.
						if (_searchURL.Length <= 0)
						{
							 _searchURL = "https://appsearch-qa.example/appsearch";
						}
					}
					else
					{
						_searchURL = "https://appsearch.example/appsearch";
					}
				}

				return _searchURL;
			}
		}

		private AppSearchResult DoSearch(AppSearchQuery qry)
		{
            try
			{
				string URL = this.URL;

				HttpWebRequest request = WebRequest.Create(URL) as HttpWebRequest;
				request.Method = "POST";
				request.ContentType = request.Accept = "application/json";
				request.UserAgent = "User-Agent: Mozilla/5.0 (Windows NT 6.3; WOW64; Trident/7.0; rv:11.0) like Gecko";
				request.Headers.Add("Token", "<API_TOKEN>");
				request.Headers.Add("Accept-Language", "en-US,en;q=0.8,zh-Hans-CN;q=0.5,zh-Hans;q=0.3");
				request.Headers.Add("Accept-Encoding", "gzip, deflate");
                request.AutomaticDecompression = DecompressionMethods.GZip;

				RollingLog.LogDebug("### DoSearch: search for AppId in {{{0}}}", string.Join(", ", qry.query.query_params.trackId ));
				using (Stream stream = request.GetRequestStream())
				{
					using (var writer = new StreamWriter(stream))
					{
                       // Disposing the writer flushes the query JSON into the request stream
                       // before GetResponse is called.
                       writer.Write(qry.QueryJsonString);
					}
				}

				HttpWebResponse response = request.GetResponse() as HttpWebResponse;
				if (response == null)
				{
					RollingLog.Log("AppStoreSearcher.Search: failed get response");
					return null;
				}

                // StatusCode is stored before the OK check, so callers can read a non-OK status
                // after getting a null result.
                StatusCode = response.StatusCode;
                if (response.StatusCode != HttpStatusCode.OK)
				{
                    RollingLog.Log("AppStoreSearcher: Request failed - error={0}", response.StatusCode.ToString());
                    return null;
				}

				// Obtain a 'Stream' object associated with the response object.
				string appMetadataJsonString = string.Empty;
				using (Stream ReceiveStream = response.GetResponseStream())
				{
					StreamReader readStream = new StreamReader(ReceiveStream);
					appMetadataJsonString = readStream.ReadToEnd();
				}

				if (appMetadataJsonString == null || appMetadataJsonString.Length == 0)
				{
					RollingLog.Log("DoSearch: appMetadataJsonString is null or empty");
					return null;
				}

				RollingLog.LogDebug("*** DoSearch: call ToAppSearchResult");
				AppSearchResult rst = ToAppSearchResult(appMetadataJsonString);
				RollingLog.LogDebug("### DoSearch: NumberResult={0}", rst?.NumberResults);

				return rst;
			}
			catch (Exception ex)
			{
				// Any exception becomes null, which Search treats as a failed round and retries.
				RollingLog.Log("AppStoreSearcher.Search: exception - {0}", ex.Message);
				return null;
			}
		}

		/// <summary>
		/// This is the most track ids sent in one request; larger queries are split into rounds.
		/// </summary>
		const int MaxAppIdCountPerRound = 3;

		public AppSearchResult Search(AppSearchQuery qry)
		{
			// for debugging
			RollingLog.Log("Search: total AppIds={0}", qry.query.query_params.trackId.Count());
			// jira CLOUDE-11554 check and split appId array

			if (qry.query.query_params.trackId.Count() <= MaxAppIdCountPerRound)
			{
				// Small queries go out in one request, with no retry.
				return DoSearch(qry);
			}

			// else split to multiple rounds of request
			int offset = 0;
			int count = MaxAppIdCountPerRound;
			int retry = 0;

			List<string> oneRoundTrackIdList;

			List<string> trackIdList = new List<string>();
			List<AppMetadataSet> fullResults = new List<AppMetadataSet>();
			// This counts the ids not yet sent. For example, 7 ids give rounds of 3, 3 and 1:
			// after round two, 1 remains, so count becomes 1; after round three the value is -2
			// and the loop ends.
			int remainingAppIdCount = qry.query.query_params.trackId.Count();
			AppSearchResult rst = null;

			// The merged result always reports one page and no next page, whatever each round
			// returned.
			AppSearchResult fullRst = new AppSearchResult();
			fullRst.NumPages = 1;
			fullRst.HasNext = false;
			fullRst.NumberResults = 0;

			// The ids are copied because each round overwrites the query's trackId, which is left
			// holding the last chunk sent.
			trackIdList.AddRange(qry.query.query_params.trackId);
			do
			{
				// Three failed rounds in a row stop the loop, and the merged result then holds
				// only the rounds that succeeded.
				if (retry > 2)
				{
					RollingLog.Log($"Search: retry is {retry}, break");
					break;
				}
				oneRoundTrackIdList = trackIdList.GetRange(offset, count);
				// call
				qry.query.query_params.trackId = oneRoundTrackIdList.ToArray();
				rst = DoSearch(qry);
				// On failure, offset and count stay the same, so continue resends the same chunk
				// after 200 ms.
				if ( rst == null )
				{
					++retry;
					RollingLog.Log("Search: retry request");
					Thread.Sleep(200);
					continue;
				}
				else
				{
					retry = 0;
				}

				// add to fullRst
				fullRst.NumberResults += rst.NumberResults;
				fullResults.AddRange(rst.Results);

				offset += count;
				remainingAppIdCount -= MaxAppIdCountPerRound;
				count = remainingAppIdCount >= MaxAppIdCountPerRound ? MaxAppIdCountPerRound : remainingAppIdCount;

			} while (remainingAppIdCount > 0);

			fullRst.Results = fullResults.ToArray();

			return fullRst;
		}

		/// <summary>
		/// Convert the JSON string into a AppSearchResult.
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		private AppSearchResult ToAppSearchResult(string context)
		{
			if (string.IsNullOrEmpty(context))
			{
				return null;
			}

			try
			{
				MemoryStream ms = new MemoryStream();
				StreamWriter writer = new StreamWriter(ms as Stream);
				writer.Write(context);
				writer.Flush();
				// Writing leaves the stream position at the end; it is rewound so ReadObject
				// parses from the start.
				ms.Position = 0;
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(AppSearchResult));
				AppSearchResult result = (AppSearchResult)ser.ReadObject(ms);

				return result;
			}
			catch (Exception ex)
			{
				RollingLog.Log("ToAppSearchResult: exception - {0}", ex.Message);
				RollingLog.Log("   Jason={0}", context);
				return null;
			}
		}
    }
}

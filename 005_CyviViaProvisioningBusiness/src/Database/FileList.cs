using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using DistributionApiClient = CyviVia.ManagementSuite.SoftwareDistribution.Business.DistApi.DistApi.DistributionApiClient;

namespace CyviVia.ManagementSuite.Database
{
	/// <summary>
	/// The entries of a folder on a share or web server that match a pattern, as the console
	/// browses package and image locations: a web location is read through the distribution API.
	/// </summary>
	public class FileList
	{
		public List<string> Directories { get; private set; }
		public List<string> Files { get; private set; }

		public FileList(string location, string pattern, string coreName, ICredentials credentials, bool hasViewRights, DistributionApiClient client)
		{
			Directories = new List<string>();
			Files = new List<string>();
			if (string.IsNullOrEmpty(location) || !hasViewRights)
				return;
			if (location.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || location.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
			{
				foreach (string entry in client.ListFolder(location, credentials))
				{
					if (entry.EndsWith("/"))
						Directories.Add(entry.TrimEnd('/'));
					else
						Files.Add(entry);
				}
			}
			else
			{
				string path = Path.DirectorySeparatorChar == '/' ? location.Replace('\\', '/') : location;
				if (!Directory.Exists(path))
					return;
				// The pattern picks files; every folder is listed, as a web folder's listing gives them.
				Directories.AddRange(Directory.GetDirectories(path).Select(Path.GetFileName));
				Files.AddRange(Directory.GetFiles(path, pattern).Select(Path.GetFileName));
			}
		}
	}
}

namespace CyviVia.ManagementSuite.SoftwareDistribution.Business.DistApi
{
	/// <summary>The core's distribution API.</summary>
	public class DistApi
	{
		/// <summary>Its client: lists the folders of a web package location.</summary>
		public class DistributionApiClient
		{
			/// <summary>The names in a web folder's listing (folders end with '/').</summary>
			public IEnumerable<string> ListFolder(string url, ICredentials credentials)
			{
				var request = (HttpWebRequest)WebRequest.Create(url.EndsWith("/") ? url : url + "/");
				request.Credentials = credentials;
				string html;
				using (var response = request.GetResponse())
				using (var reader = new StreamReader(response.GetResponseStream()))
					html = reader.ReadToEnd();
				foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(html, "href=\"([^\"?#]+)\"", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
				{
					string name = Uri.UnescapeDataString(m.Groups[1].Value);
					if (name.StartsWith("/") || name.StartsWith("..") || name.Contains("://"))
						continue;
					yield return name;
				}
			}
		}
	}
}

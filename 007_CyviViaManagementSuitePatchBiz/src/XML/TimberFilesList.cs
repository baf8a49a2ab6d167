using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Text;
using CyviVia.ManagementSuite.PatchBiz.Antivirus;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.PatchBiz.Business;
using System.Collections.Generic;
using CyviVia.ManagementSuite.Diagnostics;
using CyviVia.ManagementSuite.PatchBiz.XML;

namespace CyviVia.ManagementSuite.PatchBiz.XML
{
	/// <summary>
	/// Used to list a set of files that have been added/updated by a core XML definition file.
	/// </summary>
	[XmlRoot("UpdateList")]
	public class TimberFilesList
	{
		/// <summary>
		/// Both values are read from the registry once per process. A core upgrade is only seen
		/// after a restart.
		/// </summary>
		private static string CoreVersion { get; } = Business.Util.GetCoreVersionFromRegistry();
		private static string BaseCoreVersion { get; } = Business.Util.GetCoreVersionFromRegistry(true);

		[XmlArray("Files"), XmlArrayItem("F", typeof(FileUpdate))]
		public ArrayList Files = new ArrayList();
		
		[XmlIgnore]
		public string updateDescription = "Unknown";
		[XmlIgnore]
		public string RelativePath;

		/// <summary>
		/// Downloads TimberFilesList object for core update.
		/// First tries to load the most specific version of the core updates e.g. 3201_updates.xml as an example for version 8.8.6,
		/// then tries to load the previous update e.g. 8.8.5 if necessary.
		/// </summary>
		public static List<FileUpdate> GetTimberFilesList(string contentServerUrl)
		{
			List<FileUpdate> timberFileList = new List<FileUpdate>();

			try
			{
				AVUrlManager urlManager = new AVUrlManager(contentServerUrl); 
				
				// The version-specific file is tried first, and the base-version file is tried
				// only when that one cannot be loaded.
				TimberFilesList timberList = Deserialize(urlManager.URL + GetUpdatesFileName()) ??
					Deserialize(urlManager.URL + GetUpdatesFileName(true));

				// Returns null when neither file loads, and an empty list when the load threw an
				// exception. Callers see these as two different results.
				if (timberList != null)
				{
					foreach (FileUpdate fileUpdate in timberList.Files)
					{
						if (fileUpdate.IsTimberFile)
							timberFileList.Add(fileUpdate);
					}
					return timberFileList;
				}
				else
					return null;
			}
			catch (Exception)
			{
			}
			return timberFileList;
		}

		/// <summary>
		/// Serialize a timber files list to the specified path.
		/// </summary>
		public bool Serialize(string path)
		{
			try
			{
				XmlSerializer ser = new XmlSerializer(typeof(TimberFilesList));
				using(StreamWriter sw = new StreamWriter(path))
				{
					ser.Serialize(sw, this);
					sw.Close();
				}
				return true;
			}
			catch (Exception)
			{
			}
			return false;
		}

		/// <summary>
		/// Deserialize a timber files list from the specified path.
		/// </summary>
		public static TimberFilesList Deserialize(string path)
		{
			try
			{
				XmlSerializer ser = new XmlSerializer(typeof(TimberFilesList));
				using(Stream stream = StreamHelper.GetStreamForPath(path))
				{
					if(stream != null)
					{
						using (MemoryStream memStream = StreamHelper.SuckIntoSeekableMemoryStream(stream))
						{
							// This copies the downloaded data to path. The stream is then rewound
							// so it can be deserialized from the start.
							StreamHelper.CopyFile(path, memStream);
							memStream.Seek(0, SeekOrigin.Begin);
							return ser.Deserialize(memStream) as TimberFilesList;
						}
					}
				}
			}
			catch (Exception)
			{
			}
			return null;
		}

		/// <summary>
		/// Returns -1 if the file is missing, 1 if its hash differs, and 0 if it matches. An empty
		/// hash counts as a match without reading the file.
		/// </summary>
		private static int CompareFileToHash(string path, string hash)
		{
			if(!File.Exists(path))
				return -1; // file doesn't exist
			if (hash.Length == 0)
				return 0;
			string h = StreamHelper.CalculateHash(path);
			if(h != hash)
				return 1;
			return 0;
		}
		
		/// <summary>
		/// Unlike CompareFileToHash, an empty value here does not count as a match.
		/// </summary>
		private static int CompareFileToSha256(string path, string sha256)
		{
			if(!File.Exists(path))
				return -1; // file doesn't exist
			string h = StreamHelper.CalculateSHA256Hash(path);
			if(h != sha256)
				return 1;
			return 0;
		}

		/// <summary>
		/// Returns false if any file is missing or has a wrong hash, and each such file is queued
		/// as a failed timber file. SHA256 takes priority; Hash is used only when SHA256 is empty.
		/// </summary>
		public static bool AllHashesCorrespond(List<FileUpdate> files)
		{
			bool rc = true;
			if (files.Count > 0)
			{
				foreach (FileUpdate file in files)
				{
					// This overwrites TargetName on the caller's objects, so the expanded path
					// stays after this call.
					file.TargetName = GlobalBiz.ReplaceCoreNameMacro(file.TargetName);
					RollingLog.Log("TargetName: {0}", file.TargetName);
					if (file.SHA256.Length > 0)
					{
						if (CompareFileToSha256(file.TargetName, file.SHA256) == 0)
						{
							RollingLog.Log("{0} is up-to-date, it matches the specified Sha256", file.TargetName);
							continue;
						}
					}
					else if (CompareFileToHash(file.TargetName, file.Hash) == 0)
					{
							RollingLog.Log("{0} is up-to-date, it matches the specified hash", file.TargetName);
							continue;
					}

					FailedPatchAlert.GetInstance().AddFailedTimberFile(file, string.Format(PatchResources.GetString("FailedPatchAlert.FailedTimberUpdates"), file.Name));
					rc = false;
				}
			}
			// Raised on every call, including when all files match or the list is empty.
			FailedPatchAlert.GetInstance().RaiseAlert("internal.dalsalor.SPM.TimberFilesCorrupted", 1);
			return rc;
		}

		/// <summary>
		/// Dynamically get the filename of the target updates file.
		/// </summary>
		/// <param name="baseVersionFallback">Only fallback to the BaseCoreVersion if the initial update cannot be resolved.</param>
		private static string GetUpdatesFileName(bool baseVersionFallback = false)
		{
			var updatesVersion = baseVersionFallback ? BaseCoreVersion : CoreVersion;
			return $"{updatesVersion}_updates.xml";
		}
	}
}

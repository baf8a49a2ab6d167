using System;
using System.IO;

using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz.XML;

namespace CyviVia.ManagementSuite.PatchBiz
{
	/// <summary>
	/// Fetches one file from a content source (an HTTP address or a local or UNC path, through
	/// StreamHelper) into a folder, under the name the caller gives for it: tempFileName, a
	/// temporary name (fileName + ".tmp") when the caller checks the file (its hash) before it
	/// renames it to fileName, or fileName itself when no check comes first. It is written under a
	/// partial name first and renamed when complete, so that a failed download leaves no partial
	/// file behind.
	/// </summary>
	public class Downloader
	{
		public string LastError { get; private set; }

		public bool DownloadFile(string url, string destinationDirectory, string fileName, string tempFileName)
		{
			string target = Path.Combine(destinationDirectory, string.IsNullOrEmpty(tempFileName) ? fileName : tempFileName);
			string temp = target + ".part";
			try
			{
				Directory.CreateDirectory(destinationDirectory);
				long length;
				DateTime lastModified;
				using (Stream source = StreamHelper.GetStreamForPath(url, out length, out lastModified))
				{
					if (source == null)
					{
						LastError = StreamHelper.LastError;
						RollingLog.Log("Downloader: could not open {0}: {1}", url, LastError);
						return false;
					}
					using (FileStream dest = File.Create(temp))
						source.CopyTo(dest);
					if (lastModified != DateTime.MinValue)
						File.SetLastWriteTime(temp, lastModified);
				}
				return StreamHelper.MoveFile(temp, target);
			}
			catch (Exception e)
			{
				LastError = e.Message;
				RollingLog.Log("Downloader: {0} to {1} failed: {2}", url, target, e.Message);
				StreamHelper.DeleteFile(temp);
				return false;
			}
		}
	}
}

using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
	/// <summary>
	/// Contains information about Monitored folders in the Buffer wall manual feature 
	/// </summary>
	public class MonitoredFolder
	{
		
		#region Public Methods
		
		/// <summary>
		/// Joins the monitored activities by enum name, e.g. Add and Modify give "Add,Modify"; no
		/// activities give an empty string.
		/// </summary>
		public string GetActivityString()
		{
			List<string> activityTemp = new List<string>();
			foreach (MonitoredFolder.Activity monitoredActivity in this.Activities)
			{
				activityTemp.Add(monitoredActivity.ToString());
			}
				return GetStringFromArray(activityTemp.ToArray());
		}
	   
		public string GetFilePatternString()
		{
			return GetStringFromArray(this.FilePatterns);
		}

		public string GetExclusionString()
		{
			return GetStringFromArray(this.Exclusions);
		}

		/// <summary>
		/// Comma-joins the entries; an empty array gives an empty string. TrimEnd strips every
		/// trailing comma, so a last entry that itself ends in commas loses them too.
		/// </summary>
		public string GetStringFromArray(string[] array)
		{
		   System.Text.StringBuilder buff = new StringBuilder();
		   foreach (string pattern in array)
		   {
			buff.Append(pattern);
			buff.Append(",");
		   }
		   return buff.ToString().TrimEnd(',');
		}

		/// <summary>
		/// Writes one MonitoredFolder element; each list becomes a single comma-joined text node,
		/// so an entry containing a comma cannot be told apart from two entries.
		/// </summary>
		public void AddToXmlElement(XmlFile file, XmlElement parent)
		{
		   XmlElement folder = file.AddElement(parent, "MonitoredFolder");
		   file.AddElement(folder, "Path", Path);
		   file.AddElement(folder, "Activities", GetActivityString() );
		   // Written as the literal "True" or "False" rather than bool.ToString, so the text stays
		   // fixed.
		   file.AddElement(folder, "IncludeSubFolders", (IncludeSubFolders ? "True" : "False") );
		   file.AddElement(folder, "FilePatterns", GetFilePatternString());
		   file.AddElement(folder, "Exclusions", GetExclusionString());
		}
		#endregion
		
		#region Public Enum
		public enum Activity
		{
			Add,
			Delete,
			Modify
		}

		#endregion

		#region Properties
		/// <summary>
		/// locale invariant string of the folder path
		/// </summary>
		public string Path = "";
		/// <summary>
		/// Activities to monitor
		/// </summary>
		public Activity[] Activities = new Activity[] {};
		/// <summary>
		/// Include sub folder when monitoring this folder
		/// </summary>
		public bool IncludeSubFolders = true;
		/// <summary>
		/// file types to monitor
		/// </summary>
		public string[] FilePatterns = new string[] {};
		/// <summary>
		/// file type to exclude from monitoring
		/// </summary>
		public string[] Exclusions = new string[] {};		
		#endregion
	}
}

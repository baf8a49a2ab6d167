using System;
using System.Collections.Specialized;
using System.IO;
using CyviVia.ManagementSuite.Data;

namespace CyviVia.DataServices
{
	/// <summary>
	/// Tells a core service that its settings changed, by writing a signal file into the folder
	/// that holds its rule files (&lt;setup&gt;LDLOGON/&lt;folder&gt;/, where Ruleset.GenerateXML
	/// puts the rulesets): &lt;name&gt;.sig when rulesets, rules or handlers changed,
	/// &lt;name&gt;.del when alert log entries were deleted, &lt;name&gt;.clr when they were
	/// cleared. The file holds the time it was written; the service takes it away when read.
	/// </summary>
	public class SignalProcess
	{
		protected HybridDictionary _dictionary;
		private string _folderName;
		private string _name;

		protected SignalProcess(HybridDictionary dictionary, string folderName, string name)
		{
			_dictionary = dictionary;
			_folderName = folderName;
			_name = name;
		}

		/// <summary>The folder the service watches.</summary>
		public string SignalFolder
		{
			get { return Path.Combine(Path.Combine(DB.SetupPath, "LDLOGON"), _folderName); }
		}

		public void CreateSigFile()
		{
			Write(".sig");
		}

		public void CreateSigFileDelete()
		{
			Write(".del");
		}

		public void CreateSigFileClear()
		{
			Write(".clr");
		}

		private void Write(string extension)
		{
			Directory.CreateDirectory(SignalFolder);
			File.WriteAllText(Path.Combine(SignalFolder, _name + extension), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
		}
	}

	/// <summary>Signals the monitoring service (monitor rulesets).</summary>
	public class MonitorSignalProcess : SignalProcess
	{
		public MonitorSignalProcess(HybridDictionary dictionary) : base(dictionary, "monitorrules", "monitor")
		{
		}
	}
}

/*
 * Handles client policy files: XML serialization of ClientPolicy and its CPolicyInfo and CRunInfo
 * parts, plus per-task PolicyStatusInfo status files. PolicySerialization converts to and from
 * XML, reusing one cached deserializer per type. Its path-only FromFile first re-encodes a
 * non-UTF-8 file to UTF-8 in place. ClientPolicy names its file from the task ID and mode, writes
 * it to the ClientPolicies directory, hashes its serialized text, and records the file name and
 * hashes in the task's LD_Task row. PolicyStatusInfo maps a policy path to a companion .stat file
 * and loads or saves itself there.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;
using CyviVia.ManagementSuite;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Diagnostics;
using RollingLog = CyviVia.ManagementSuite.Diagnostics.RollingLog;

namespace CyviVia.ManagementSuite.Data
{
	/// <summary>
	/// StringWriter reports UTF-16 by default, so XmlSerializer would declare encoding="utf-16";
	/// this override makes the XML declaration say utf-8.
	/// </summary>
	internal class UTF8StringWriter : StringWriter
	{
		public override System.Text.Encoding Encoding
		{
			get { return System.Text.Encoding.UTF8; }
		}
	}

    public class PolicyFileHelper
    {

        /// <summary>
        /// Reads the whole file and decodes it with throwOnInvalid set; any invalid byte sequence
        /// throws and gives false. Plain ASCII passes as UTF-8.
        /// </summary>
        private static bool LooksLikeUtf8(string fileName)
        {
            bool utf8 = true;

            FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            BinaryReader br = new BinaryReader(fs);

            byte[] block = new byte[fs.Length];

            // Read may return fewer bytes than asked for, so the loop keeps filling from the
            // current offset.
            int length = (int) fs.Length;
            int offset = 0;
            while (length > 0)
            {
                int read = br.Read(block, offset, length);
                length -= read;
                offset += read;
            }
            br.Close();
            fs.Close();

            try
            {
                System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding(false, true);

                char[] test = encoding.GetChars(block);
            }
            catch (Exception)
            {
                utf8 = false;
            }
            return utf8;
        }

        private static byte[] Utf8Bom = {0xEF, 0xBB, 0xBF};

        /// <summary>
        /// The cheap BOM check runs first; only files without a BOM are fully decoded.
        /// </summary>
        private static bool IsUtf8(string fileName)
        {
            if (HasUtf8Bom(fileName)) return true;
            if (LooksLikeUtf8(fileName)) return true;
            return false;
        }

        private static bool HasUtf8Bom(string fileName)
        {
            return HasBom(fileName, Utf8Bom);
        }

        /// <summary>
        /// A file shorter than the BOM returns false.
        /// </summary>
        private static bool HasBom(string fileName, byte[] bom)
        {
            BinaryReader br = new BinaryReader(File.Open(fileName, FileMode.Open, FileAccess.Read));
            byte[] block = new byte[bom.Length];

            int read = br.Read(block, 0, bom.Length);
            br.Close();

            if (read != bom.Length)
            {
                return false;
            }

            for (int i = 0; i < bom.Length; i++)
            {
                if (bom[i] != block[i])
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Text that is not UTF-8 is read with the system default code page and rewritten as UTF-8;
        /// WriteAllText with Encoding.UTF8 adds a BOM, so later checks stop at HasUtf8Bom. When the
        /// input is already UTF-8, outfile is not written at all. Any error leaves the files
        /// unchanged.
        /// </summary>
        public static void ConvertToUTF8IfNecessary(string infile, string outfile)
        {
            try 
            {
                if (IsUtf8(infile))
                    return;

                string input = File.ReadAllText(infile, System.Text.Encoding.Default);
                File.WriteAllText(outfile, input, System.Text.Encoding.UTF8);
            }
            catch (Exception)
            {
                // Should be silent about this
            }
        }
    }

    public class PolicySerialization
    {
		/// <summary>
		/// Holds one XmlSerializer per type for reading; it is used only through GetSerializer,
		/// which locks it.
		/// </summary>
		internal static Dictionary<Type, XmlSerializer> deserializers = new Dictionary<Type, XmlSerializer>();

        /// <summary>
        /// Writes UTF-8 through DoToFile; ToFileAnsi writes the same XML in the system default code
        /// page.
        /// </summary>
        public static bool ToFile<T>(string path, T data)
		{
            return DoToFile(path, data, System.Text.Encoding.UTF8);
		}

        public static bool ToFileAnsi<T>(string path, T data)
        {
            return DoToFile(path, data, System.Text.Encoding.Default);
        }

        /// <summary>
        /// Returns false only when the file write throws. A serialization failure is caught inside
        /// ToString, which returns an empty string, so an empty file is written and true returned.
        /// </summary>
        private static bool DoToFile<T>(string path, T data, System.Text.Encoding endoding)
        {
            try
            {
                string s = ToString(data);
                StreamWriter sw = new StreamWriter(path, false, endoding);
                sw.Write(s);
                sw.Flush();
                sw.Close();
                return true;
            }
            catch (Exception e)
            {
                string message = e.Message;
                return false;
            }
        }

		/// <summary>
		/// A missing file returns default(T), which is null for classes. Read errors are logged and
		/// rethrown, while parse errors are logged inside FromString and give default(T).
		/// </summary>
		public static T FromFile<T>(string file, System.Text.Encoding enc)
		{
			T ret = default(T);
			TextReader _textReader = null;
			try
			{
				if (System.IO.File.Exists(file) == false)
					return ret;

                _textReader = new StreamReader(file, enc);
				ret = FromString<T>(_textReader.ReadToEnd());
				_textReader.Close();
				return ret;
			}
			catch (Exception e)
			{
				RollingLog.Log("PolicySerialization.FromFile: Got an exception de-serializing data object, exception was '{0}'", e.Message);
				throw e;
			}
		}

		/// <summary>
		/// Builds each type's serializer once, under the lock, and reuses it on later calls.
		/// </summary>
		internal static XmlSerializer GetSerializer(Type type)
		{
			// lock this since this could be called in a job
			lock (deserializers)
			{
				XmlSerializer serializer;
				if (deserializers.TryGetValue(type, out serializer) == false)
				{
					serializer = new XmlSerializer(type);
					deserializers[type] = serializer;
				}

				return serializer;
			}
		}


        /// <summary>
        /// Converting first means the file is never read as UTF-8 while it holds text in another
        /// encoding; this may rewrite the file on disk.
        /// </summary>
        public static T FromFile<T>(string file)
		{
            PolicyFileHelper.ConvertToUTF8IfNecessary(file, file);
            return FromFile<T>(file, System.Text.Encoding.UTF8);
            
		}

		/// <summary>
		/// CanDeserialize checks that the root element matches T; a mismatch gives default(T).
		/// Exceptions are logged and not thrown.
		/// </summary>
		public static T FromString<T>(string data)
		{
			T ret = default(T);
			try
			{
				using (System.IO.StringReader reader = new System.IO.StringReader(data))
				using (System.Xml.XmlReader xrdr = System.Xml.XmlReader.Create(reader))
				{
					XmlSerializer deserializer = GetSerializer(typeof (T));
					if (deserializer.CanDeserialize(xrdr))
					{
						ret = (T) deserializer.Deserialize(xrdr);
					}
					else
					{
						ret = default(T);
					}
				}
			}
			catch (Exception e)
			{
				RollingLog.Log("PolicySerialization.FromString: Got an exception de-serializing data object, exception was '{0}'", e.Message);
			}
			return ret;
		}


        /// <summary>
        /// Builds a new serializer on each call; returns an empty string on failure.
        /// </summary>
        public static string ToString<T>(T data)
		{
			string ret = String.Empty;
			try
			{
				XmlSerializer serializer = new XmlSerializer(typeof(T));
				using( StringWriter sw = new UTF8StringWriter())
				{
                    serializer.Serialize(sw, data);
					ret = sw.GetStringBuilder().ToString();
				}
			}
			catch (Exception e)
			{
				RollingLog.Log("PolicySerialization.ToString: Got an exception serializing data object, exception was '{0}'", e.Message);
			}
			return ret;
		}

    }


    /// <summary>
    /// Holds the run status saved in a task's .stat file; two instances are equal when all nine
    /// properties match.
    /// </summary>
    public class PolicyStatusInfo : IEquatable<PolicyStatusInfo>
    {
        public enum InstStatus
        {
            UNKNOWN,
            WORKING,
            DOWNLOADING,
            INSTALLING,
            SUCCESS,
            FAILED,
            CANCELED,
            DEFERED,
            FAILED_EXCEPTION,
            IN_REBOOT
        }
        
        public int TaskIdn {get; set;}
        public int DownloadPercentage { get; set; }
        public long TotalDownloadSize { get; set; }
        public int Status { get; set; }
        public string Result { get; set; }
        public int ReturnCode { get; set; }
        public int CurrentInstallingPackage { get; set; }
        public long LastRunTime { get; set; }
        public int Deferrals { get; set; }

        public static PolicyStatusInfo GetInstance()
        {
            return new PolicyStatusInfo();
        }
        /// <summary>
        /// These defaults define an empty status; IsEmpty compares against a fresh instance.
        /// </summary>
        private PolicyStatusInfo()
        {
            TaskIdn = -1;
            DownloadPercentage = 0;
            TotalDownloadSize = 0;
            Status = 0;
            ReturnCode = -1;
            CurrentInstallingPackage = -1;
            Result = string.Empty;
            Deferrals = 0;
        }

        /// <summary>
        /// Example: "CP.42.RunNow.xml" splits on '.' and gives "42"; a non-numeric second token, or
        /// a path without "CP.", gives an empty string.
        /// </summary>
        private static string TaskId(string policy)
        {
            if (!policy.Contains("CP."))
                return string.Empty;
            string[] tokens = policy.Split('.');
            int id = -1;
            if (int.TryParse(tokens[1], out id)) 
            {
                return tokens[1];
            }
            return string.Empty;
        }

        /// <summary>
        /// Example: "CP.42.xml._7" cuts at the last "._" and gives "CP.42.xml.stat"; "CP.42.xml"
        /// without the marker becomes "CP.42.xml.stat"; a path already ending in ".stat" is
        /// returned unchanged.
        /// </summary>
        public static string StatusPath(string path)
        {
            string directory = System.IO.Path.GetDirectoryName(path);
            string fileName = System.IO.Path.GetFileName(path);
            int whence = fileName.LastIndexOf("._");
            if (whence < 0)
            {
                if (path.EndsWith(".stat"))
                {
                    return path;
                }
                return path + ".stat";
            }
            string preFix = fileName.Substring(0, whence);
            preFix += ".stat";
            return System.IO.Path.Combine(directory, preFix);
        }

        /// <summary>
        /// Looks in the policy's directory for "CP.{id}.*.stat". If the first match contains "._"
        /// and the target .stat file does not exist, it is renamed to that target, so a lookup can
        /// move files on disk.
        /// </summary>
        public static string GetStatusPath(string path)
        {
            string statFile = StatusPath(path);
            string taskId = TaskId(path);
            string formatPath = string.Format("CP.{0}.*.stat", taskId);

            var foundFiles = System.IO.Directory.EnumerateFiles(Path.GetDirectoryName(path), formatPath, SearchOption.TopDirectoryOnly).ToList();
            if (foundFiles.Count > 0)
            {
                string aFile = foundFiles[0];
                if (aFile.Contains("._"))
                {
                    if (!File.Exists(statFile))
                        File.Move(aFile, statFile);

                    return statFile;
                }
            }


            return statFile;
        }

        /// <summary>
        /// This private method hides the inherited ToString; calls from outside the class still
        /// reach object.ToString.
        /// </summary>
        private string ToString()
        {
            return PolicySerialization.ToString<PolicyStatusInfo>(this);
        }

        /// <summary>
        /// Any failure, including the rename inside GetStatusPath, gives null; a missing file also
        /// gives null through FromFile's default.
        /// </summary>
        public static PolicyStatusInfo LoadFromFile(string path)
        {
            try
            {
                return PolicySerialization.FromFile<PolicyStatusInfo>(PolicyStatusInfo.GetStatusPath(path));
            }
            catch
            {
                return null;
            }
            
        }

        /// <summary>
        /// StreamWriter without an encoding writes UTF-8 with no BOM; any failure returns false.
        /// </summary>
        public bool ToStatusFile(string path)
        {
            try
            {
                string statusPath = GetStatusPath(path);

                string serial = this.ToString();
                StreamWriter sw = new StreamWriter(statusPath, false);
                sw.Write(serial);
                sw.Flush();
                sw.Close();
                return true;
            }
            catch (Exception e)
            {
                string message = e.Message;
                return false;
            }

        }
        public bool Equals(PolicyStatusInfo other)
      {
        if (other == null)
        {
            return false;
        }
        return
            this.TaskIdn == other.TaskIdn &&
            this.DownloadPercentage == other.DownloadPercentage &&
            this.TotalDownloadSize == other.TotalDownloadSize &&
            this.Status == other.Status &&
            this.Result == other.Result &&
            this.ReturnCode == other.ReturnCode &&
            this.CurrentInstallingPackage == other.CurrentInstallingPackage &&
            this.LastRunTime == other.LastRunTime &&
            this.Deferrals == other.Deferrals;
      }

        public override bool Equals(object obj)
        {
          if (obj == null)
          {
              return false;
          }
          if (Object.ReferenceEquals(this, obj))
          {
              return true;
          }
          if (this.GetType() != obj.GetType())
          {
              return false;
          }
          return Equals(obj as PolicyStatusInfo);
        }

        public override int GetHashCode()
        {
             return base.GetHashCode();
        }

        /// <summary>
        /// True when every property still holds its constructor default, with LastRunTime at 0.
        /// </summary>
        public bool IsEmpty()
        {
            return this.Equals(PolicyStatusInfo.GetInstance());
        }
    }

	/// <summary>
	/// Client Policy item.
	/// </summary>
	public class CPolicyInfo
	{
		public PolicyOperationMode Mode { get; set; }
		public PolicyItemType ItemType { get; set; }
		public int? TaskIdn { get; set; }
		public bool LeaveInPortal { get; set; }
		public PolicyPeriodicInterval Interval { get; set; }
        [System.Xml.Serialization.XmlArrayItem("p", typeof(NameValuePair))]
        public NameValueList PortalInfo = new NameValueList(); //This is displayed in the portal.
		public string PolicyHash { get; set; }
		public string TaskName { get; set; }
        private bool _multiTaskProtection = true;
		/// <summary>
		/// Monthly uses 730 hours, which is 8760 hours a year divided by 12; Hourly and any other
		/// value give 1.
		/// </summary>
		public int IntervalHours {
			get {
				switch (Interval) {
					case PolicyPeriodicInterval.Daily:
						return 24;
					case PolicyPeriodicInterval.Weekly:
						return 168;
					case PolicyPeriodicInterval.Monthly:
						return 730;
					case PolicyPeriodicInterval.Hourly:
					default:
						return 1;
				}
			}
		}

	    public bool IsLinkPolicy
	    {
	        get
	        {
	            try
	            {
	                // Matches only the exact "Type" value "LINK"; a failed lookup counts as not a
	                // link.
	                return ("LINK" == this.PortalInfo.GetSetting("Type"));
	            }
	            catch (Exception)
	            {
	                return false;
	            }
	        }
	    }
        public bool MultiTaskProtection
        {
            get
            {
                return _multiTaskProtection;
                }
            set
            {
                _multiTaskProtection = value;
            }
        }

        public string TaskLastSavedDate { get; set; }

        private bool _bPushTask;

        /// <summary>
        /// PushTask property. 
        /// True when filling out task data maunally from a 0 TaskIDN. False when filling out from the DB
        /// </summary>
        public bool PushTask
        {
            get 
            {
                return _bPushTask;
            }
            set
            {
                _bPushTask = value;
            }
        }
	}

	public class CRunInfo
	{
        /// <summary>
        /// Stored as the string "True" or "False" under this name and read back through
        /// GetSettingBool.
        /// </summary>
        public bool IgnoreSubsequentAttempts {
            get {
                return GetSettingBool("IgnoreSubsequentAttempts");
            }
            set {
                AddSetting("IgnoreSubsequentAttempts", value);
            }
        }
		[System.Xml.Serialization.XmlArrayItem("p", typeof(NameValuePair))]
		public NameValueList Settings = new NameValueList();

		public void AddSetting(string name, string value)
		{
			Settings.AddSetting(name, value);
		}

        public void AddSetting(string name, bool value)
        {
            AddSetting(name, value.ToString());
        }

        public void AddSettingIfDoesntExist(string name, string value)
		{
			Settings.AddSettingIfDoesntExist(name, value);
		}

		public void RemoveSetting(string name)
		{
			Settings.RemoveSetting(name);
		}

		public string GetSetting(string name)
		{
			return Settings.GetSetting(name);
		}

        public bool GetSettingBool(string name)
        {
            return Settings.GetSettingBool(name);
        }

        public int GetSettingInt(string name)
        {
            return Settings.GetSettingInt(name);
        }

        public bool ContainsSetting(string name)
        {
            return Settings.ContainsSetting(name);
        }

        /// <summary>
        /// Excluded from XML so the settings are written only once, through Settings.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public List<NameValuePair> SettingsAsList
        {
            get { return Settings.SettingsAsList; }
        }

        /// <summary>
        /// Splits on spaces and rejoins quoted parts. Example: /a -b=2 "c d" adds a=true, b=2 and
        /// "c d"=true. Each call only adds settings and never clears earlier ones.
        /// </summary>
        public void FromCommandline(string commandline)
        {
            if (string.IsNullOrEmpty(commandline))
                return;
            string[] tokens = commandline.Split(' ');
            for (int i = 0; i < tokens.Length; i++)
            {
                string s = tokens[i];
                if (s.StartsWith("\""))
                {
                    // Joins following tokens until one ends with a quote or the tokens run out.
                    while (i < tokens.Length - 1)
                    {
                        if (s.EndsWith("\""))
                            break;
                        i++;
                        s = s + " " + tokens[i];
                    }
                }
                // Quotes and line breaks are trimmed before leading '/' and '-', so "/x" and -x
                // give the same name.
                string cleaned = s.Trim('"', '\r', '\n');
                cleaned = cleaned.TrimStart('/', '-');
                if (cleaned.Length == 0)
                    continue;
                string val = "true";
                int whence = cleaned.IndexOf('=');
                // Requiring a position above 0 means a token starting with '=' keeps its whole
                // text as the name and gets the value "true".
                if (whence > 0)
                {
                    val = cleaned.Substring(whence + 1);
                    cleaned = cleaned.Substring(0, whence);
                }
                AddSetting(cleaned, val);
            }
        }
	}

	public class ClientPolicy
	{
        private CPolicyInfo _policyInfo;
        private CRunInfo _runInfo;

        /// <summary>
        /// Created on first read so callers never see null; assigning null makes the next read
        /// create a fresh instance.
        /// </summary>
        public CPolicyInfo PolicyInfo
        {
            get
            {
                if (_policyInfo == null)
                    _policyInfo = new CPolicyInfo();
                return _policyInfo;
            }
            set
            {
                _policyInfo = value;
            }
        }

        public CRunInfo RunInfo
        {
            get
            {
                if (_runInfo == null)
                    _runInfo = new CRunInfo();
                return _runInfo;
            }
            set
            {
                _runInfo = value;
            }
        }

        public string AssociatedPolicyFile { get; set; }
		/// <summary>
		/// The XML text produced here is also the input for every hash this class computes; on
		/// failure it returns an empty string.
		/// </summary>
		public override string ToString()
		{
			try
			{
				System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(ClientPolicy));
				using (StringWriter sw = new UTF8StringWriter())
				{
					serializer.Serialize(sw, this);
					return sw.GetStringBuilder().ToString();
				}
			}
			catch (Exception e)
			{
				RollingLog.Log("ClientPolicy.ToString: Got an exception serializing policy data, exception was '{0}'", e.Message);
				return String.Empty;
			}
		}
		public static ClientPolicy FromString(string policy)
		{
			return PolicySerialization.FromString<ClientPolicy>(policy);
		}

		public static ClientPolicy FromFile(string file)
		{
            

			return PolicySerialization.FromFile<ClientPolicy>(file);
		}

		/// <summary>
		/// Example: TaskIdn 42 with Required mode, a link policy or AlwaysRun gives
		/// "CP.42.RunNow.xml", otherwise "CP.42.xml"; a null TaskIdn becomes 0.
		/// </summary>
		public string Filename
		{  
			get 
			{
				string format = "";
				if (PolicyInfo.Mode == PolicyOperationMode.Required || PolicyInfo.IsLinkPolicy || this.RunInfo.GetSettingBool("AlwaysRun"))
					format = "RunNow.";

				string filename = String.Format("CP.{0}.{1}xml", PolicyInfo.TaskIdn.GetValueOrDefault() , format);
				return filename;
			}
		}

		public static string FileDirectory 	   
		{
			get
			{
				string path = System.IO.Path.Combine(DB.LDMainPath, @"cyvivia\files\ClientPolicies");
				return path;
			}
		}

		public string FilePath
		{
			get
			{
				return System.IO.Path.Combine(FileDirectory, this.Filename);
			}
		}

		/// <summary>
		/// Removes every existing file for the task first, so a switch between the RunNow and plain
		/// names leaves only one file. The hash is SHA-1 of the UTF-8 XML, base64-encoded. A write
		/// failure is logged, yet the LD_Task row still gets the file name, and it returns null.
		/// </summary>
		public string WriteToFile(bool bDoHash)
		{
            DeleteFile(this.PolicyInfo.TaskIdn.GetValueOrDefault());
			string path = this.FilePath;
			string hash = null;
			try
			{
				System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
				using (System.IO.StreamWriter writer = System.IO.File.CreateText(path))
				{
					string policyData = ToString();
					writer.Write(policyData);
					if (bDoHash)
					{
						using (SHA1 sha1 = new SHA1CryptoServiceProvider())
						{
							byte[] bytes = sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(policyData));
							hash = System.Convert.ToBase64String(bytes);
						}
					}
				}
			}
			catch (Exception ex)
			{
				RollingLog.Log("Error:  Failed to write client action to file: '{0}'.  {1}", path, ex.Message);
			}
			// The hash is non-null only when hashing was asked for and the write reached it.
			if (bDoHash && hash != null)
			{
				DBCache.db.ExecuteUpdateP("LD_Task", new string[] { "ClientPolicyFile", "ClientPolicyHash" }, new object[] { this.Filename, hash }, PolicyInfo.TaskIdn.GetValueOrDefault());
			}
			else
			{
				DBCache.db.ExecuteUpdateP("LD_Task", new string[] { "ClientPolicyFile" }, new object[] { this.Filename }, PolicyInfo.TaskIdn.GetValueOrDefault());
			}
			return hash;
		}

		/// <summary>
		/// PolicyHash is cleared before serializing so the hash never covers its own earlier value.
		/// A SHA-256 digest of 32 bytes always gives 44 base64 characters, so when hashing
		/// completes the value is stored both on the object and in the task row.
		/// </summary>
		public bool SetInteralHash()
		{
            string policyData;
            string result = null;
            PolicyInfo.PolicyHash = string.Empty;
            policyData = ToString();
			using (SHA256 sha1 = new SHA256CryptoServiceProvider())
			{
				byte[] bytes = sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(policyData));
				result = System.Convert.ToBase64String(bytes);
			}
            if (result != null && result.Length > 0)
            {
                this.PolicyInfo.PolicyHash = result;
                UpdatePolicyHash(result);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Database failures are logged rather than thrown.
        /// </summary>
        private void UpdatePolicyHash(string hash)
        {
            if (string.IsNullOrEmpty(hash))
                return;
            try
            {
                DBCache.db.ExecuteUpdate("LD_TASK", new string[] { "PolicyHash" }, new object[] { hash }, PolicyInfo.TaskIdn.GetValueOrDefault() );
            }
            catch (Exception e)
            {
                RollingLog.Log("UpdatePolicyHash: exception - {0}", e.ToString());
            }
        }

		/// <summary>
		/// Hashes the current object's XML, not the file's bytes, using the same SHA-1 steps as
		/// WriteToFile, so both give the same value while the object is unchanged. A missing file
		/// clears ClientPolicyHash and returns false.
		/// </summary>
		public bool GenerateHash()
		{
			try
			{
				String filePath = FilePath;
				string hash = string.Empty;
				if (!System.IO.File.Exists(filePath))
				{
					RollingLog.Log("GenerateHash: {0} does not exists, clear hash", filePath);
					DBCache.db.ExecuteUpdateP("LD_Task", new string[] { "ClientPolicyHash" }, new object[] { string.Empty }, PolicyInfo.TaskIdn.GetValueOrDefault());
					return false;
				}

				string policyData = ToString();

				using (SHA1 sha1 = new SHA1CryptoServiceProvider())
				{
					byte[] bytes = sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(policyData));
					hash = System.Convert.ToBase64String(bytes);
				}
				DBCache.db.ExecuteUpdateP("LD_Task", new string[] { "ClientPolicyHash" }, new object[] { hash }, PolicyInfo.TaskIdn.GetValueOrDefault());
				return true;
			}
			catch (Exception ex)
			{
				RollingLog.Log("GenerateHash: exception - {0}", ex.Message);
			}
			return false;
		}

		/// <summary>
		/// The pattern "CP.{id}.*xml" matches both "CP.42.xml" and "CP.42.RunNow.xml" but not
		/// "CP.420.xml"; each failed delete is logged and the loop goes on.
		/// </summary>
		internal static void DeleteFile(int id)
		{
			if (!System.IO.Directory.Exists(FileDirectory))
				return;
			
			string oldfiles = FileDirectory;
			try
			{
				String[] filenames = System.IO.Directory.GetFiles(oldfiles, String.Format("CP.{0}.*xml", id));
				foreach (string fileName in filenames)
				{
					if (System.IO.File.Exists(fileName))
					{ 
						try
						{
							System.IO.File.Delete(fileName);
						}
						catch (Exception ex)
						{
							RollingLog.Log("Failed to delete file: '{0}'. {1}", fileName, ex.Message);
						}
					}
				}
			}
			catch (Exception ex)
			{
				RollingLog.Log("Error:  Failed to delete ClientPolicy file: '{0}'. '{1}'", oldfiles, ex.Message);
			}
		}
	}
}

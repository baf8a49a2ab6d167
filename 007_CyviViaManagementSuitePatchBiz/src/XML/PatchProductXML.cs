/*
 * Converts patch product detection metadata between PatchProduct objects, XML files, streams and
 * database blobs. The wrapper classes hold only a reference to the business object, and their
 * properties read and write its fields, so XmlSerializer can walk public properties while the
 * wrapped object stays the single store. PatchProductXML compares two versions of a product.
 * SaveToDB uses that comparison to clear stored scan status for affected patches when detection
 * rules change, then saves the product and its serialized XML. Static loaders query the database
 * by platform, group or vulnerability and turn each stored XML blob back into a PatchProductXML.
 */
using System;
using System.Collections;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Text;
using System.Data;
using System.Security.Cryptography.X509Certificates;

using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz.XML
{
	/// <summary>
	/// Serializable view of one file detection rule; every property writes straight through to the
	/// wrapped PatchProductFile.
	/// </summary>
	public class PatchProductFileXML
	{
		/// <summary>
		/// Ignored by the serializer so that only the filename and version properties appear in the
		/// XML.
		/// </summary>
		[XmlIgnore]
		public PatchProductFile _f;
		public string filename
		{
			get { return _f.filename; }
			set { _f.filename = value; }
		}
		public string minVersion
		{
			get { return _f.minVersion; }
			set { _f.minVersion = value; }
		}
		public string maxVersion
		{
			get { return _f.maxVersion; }
			set { _f.maxVersion = value; }
		}
		/// <summary>
		/// A null argument counts as a change; otherwise any difference in name or version bounds
		/// does.
		/// </summary>
		public bool HasChanged(PatchProductFileXML f)
		{
			if(f == null)
				return true;
			if(filename != f.filename)
				return true;
			if(minVersion != f.minVersion)
				return true;
			if(maxVersion != f.maxVersion)
				return true;
			return false;
		}
		/// <summary>
		/// XmlSerializer needs this public parameterless constructor, and the fresh
		/// PatchProductFile gives the property setters an object to fill during deserialization.
		/// </summary>
		public PatchProductFileXML()
		{
			_f = new PatchProductFile();
		}
		/// <summary>
		/// Keeps the given reference rather than a copy, so edits through this wrapper change the
		/// caller's PatchProductFile.
		/// </summary>
		public PatchProductFileXML(PatchProductFile f)
		{
			_f = f;
		}
		/// <summary>
		/// Wraps whatever _f.Clone() returns in a new wrapper.
		/// </summary>
		public  PatchProductFileXML Clone()
		{
			PatchProductFile f = (PatchProductFile) _f.Clone();
			PatchProductFileXML newFile = new PatchProductFileXML(f);
			return newFile;
		}
	}
	/// <summary>
	/// Serializable view of one registry detection rule, backed by a PatchProductRegkey in the same
	/// way as the file wrapper.
	/// </summary>
	public class PatchProductRegXML
	{
		[XmlIgnore]
		public PatchProductRegkey _r;
		public string regkey
		{
			get { return _r.regkey; }
			set { _r.regkey = value; }
		}
		public string regname
		{
			get { return _r.regname; }
			set { _r.regname = value; }
		}
		public string minVersion
		{
			get { return _r.minVersion; }
			set { _r.minVersion = value; }
		}
		public string maxVersion
		{
			get { return _r.maxVersion; }
			set { _r.maxVersion = value; }
		}
		/// <summary>
		/// Any difference in key path, name or version range counts as a change.
		/// </summary>
		public bool HasChanged(PatchProductRegXML r)
		{
			// A missing counterpart counts as changed.
			if(r == null)
				return true;
			if(regkey != r.regkey)
				return true;
			if(regname != r.regname)
				return true;
			if(minVersion != r.minVersion)
				return true;
			if(maxVersion != r.maxVersion)
				return true;
			return false;
		}
		/// <summary>
		/// Parameterless constructor for XmlSerializer; the setters fill the new
		/// PatchProductRegkey.
		/// </summary>
		public PatchProductRegXML()
		{
			_r = new PatchProductRegkey();
		}
		public PatchProductRegXML(PatchProductRegkey r)
		{
			_r = r;
		}
		public PatchProductRegXML Clone()
		{
			PatchProductRegkey r = (PatchProductRegkey) _r.Clone();
			PatchProductRegXML newREG = new PatchProductRegXML(r);
			return newREG;
		}
	}
	/// <summary>
	/// Serializable view of one RPM detection rule, adding release bounds and architecture to the
	/// file-style version range.
	/// </summary>
	public class PatchProductRPMXML
	{
		/// <summary>
		/// Private fields are not serialized by XmlSerializer, so no XmlIgnore is needed here.
		/// </summary>
		PatchProductRPM _f;
		public string filename
		{
			get { return _f.filename; }
			set { _f.filename = value; }
		}
		public string minVersion
		{
			get { return _f.minVersion; }
			set { _f.minVersion = value; }
		}
		public string maxVersion
		{
			get { return _f.maxVersion; }
			set { _f.maxVersion = value; }
		}
		public string minRelease
		{
			get { return _f.minRelease; }
			set { _f.minRelease = value; }
		}
		public string maxRelease
		{
			get { return _f.maxRelease; }
			set { _f.maxRelease = value; }
		}
		/// <summary>
		/// Serialized as Arch but stored in the wrapped object's architecture field.
		/// </summary>
		public string Arch
		{
			get { return _f.architecture; }
			set { _f.architecture = value; }
		}
		/// <summary>
		/// All six properties must match; a null argument returns true.
		/// </summary>
		public bool HasChanged(PatchProductRPMXML f)
		{
			if(f == null)
				return true;
			if(filename != f.filename)
				return true;
			if(minVersion != f.minVersion)
				return true;
			if(maxVersion != f.maxVersion)
				return true;
			if(minRelease != f.minRelease)
				return true;
			if(maxRelease != f.maxRelease)
				return true;
			if(Arch != f.Arch)
				return true;

			return false;
		}
		public PatchProductRPMXML()
		{
			_f = new PatchProductRPM();
		}
		public PatchProductRPMXML(PatchProductRPM f)
		{
			_f = f;
		}
		public PatchProductRPMXML Clone()
		{
			PatchProductRPM f = (PatchProductRPM) _f.Clone();
			PatchProductRPMXML newRPM = new PatchProductRPMXML(f);
			return newRPM;
		}
	}

	/// <summary>
	/// Serializable wrapper for a PatchProduct, used for XML files, streams and the PatchProductXML
	/// database column.
	/// </summary>
	public class PatchProductXML
	{
		[XmlIgnore]
		public PatchProduct _pp;	// This seems to break xml serialization
							// So we build a new class so we can
							// serialize this thing
						
		[XmlAttribute]
		public string Prod_ID
		{
			get {return _pp.Prod_ID;}
			set {_pp.Prod_ID = value;}
		}
		public string Name
		{
			get {return _pp.Name;}
			set {_pp.Name = value;}
		}
		public string Vendor
		{
			get {return _pp.Vendor;}
			set {_pp.Vendor = value;}
		}
		public string Version
		{
			get {return _pp.Version;}
			set {_pp.Version = value;}
		}
		/// <summary>
		/// Example: prod_id "X1" gives "P_X1.xml"; the file loaders below build the same name by
		/// hand.
		/// </summary>
		public static string GetFilename(string prod_id)
		{
			return "P_" + prod_id + ".xml";
		}
		/// <summary>
		/// Derived from Prod_ID, so not written to XML.
		/// </summary>
		[XmlIgnore]
		public string Filename
		{
			get {return GetFilename(Prod_ID);}
		}
		[XmlIgnore]
		public string Hash
		{
			get{ return _pp.Hash;}
			set{ _pp.Hash = value;}
		}
		/// <summary>
		/// The database key is kept out of the XML; Deserialize(int) sets it again after loading.
		/// </summary>
		[XmlIgnore]
		public int ID
		{
			get { return _pp.ID; }
			set { _pp.ID = value; }
		}
		[XmlAttribute]
		public int Revision
		{
			get {return _pp.Revision;}
			set {_pp.Revision = value;}
		}
		// Date exposed as seconds since 1/1/1970
		[XmlAttribute]
		public int Date
		{
			// Any negative conversion result is reported as 0.
			get {return Math.Max(0,CyviVia.ManagementSuite.Database.Database.DateTimeToTimeT(_pp.LastSerialized));}
			set 
			{
				try
				{
					_pp.LastSerialized = CyviVia.ManagementSuite.Database.Database.TimeTToDateTime(value);
				}
				catch
				{
					// An unconvertible value leaves LastSerialized at DateTime.MinValue instead of
					// failing deserialization.
					_pp.LastSerialized = DateTime.MinValue;
				}
			}
		}
		public bool Custom
		{
			get { return _pp.Custom;}
			set { _pp.Custom = value;}
		}
		/// <summary>
		/// Items must be PatchProductFileXML; XmlArrayItem gives the serializer the element name
		/// and type, since ArrayList carries no element type.
		/// </summary>
		[XmlArray("DetectedByFiles"),XmlArrayItem("File",typeof(PatchProductFileXML))]
		public ArrayList DetectedByFiles
		{
			get { return _pp.DetectedByFileXMLs; }
			set { _pp.DetectedByFileXMLs = value; }
		}

		[XmlArray("DetectedByRegs"),XmlArrayItem("Reg",typeof(PatchProductRegXML))]
		public ArrayList DetectedByRegkeys
		{
			get { return _pp.DetectedByRegKeyXMLs; }
			set { _pp.DetectedByRegKeyXMLs = value; }
		}

		public ScriptXML Advanced
		{
			get { return _pp.Advanced; }
			set { _pp.Advanced = value; }
		}
		[XmlArray("DetectedByRPMs"),XmlArrayItem("RPM",typeof(PatchProductRPMXML))]
		public ArrayList DetectedByRpms
		{
			get { return _pp.DetectedByRpmXMLs;}
			set {_pp.DetectedByRpmXMLs = value;}
		}
		[XmlArray("DetectedByBundles"),XmlArrayItem("Bundle",typeof(PatchProductBundleXML))]
		public ArrayList DetectedByBundles
		{
			get { return _pp.DetectedByBundleXMLs;}
			set {_pp.DetectedByBundleXMLs = value;}
		}
		/// <summary>
		/// Checks identity fields, list sizes, then each list item by position; Vendor, Custom and
		/// Advanced are not compared here.
		/// </summary>
		public bool HasChanged(PatchProductXML pp)
		{
			if(pp == null)
				return true;
			// Sets this object's Revision to one past the other's before any comparison, so it is
			// updated whether or not a change is found.
			Revision = pp.Revision+1;
			if(Name != pp.Name)
				return true;
			if(Version != pp.Version)
				return true;
			if(Prod_ID != pp.Prod_ID)
				return true;
			// Equal counts let the loops below index both lists with the same i.
			if(DetectedByFiles.Count != pp.DetectedByFiles.Count)
				return true;
			if(DetectedByRpms.Count != pp.DetectedByRpms.Count)
				return true;
			if(DetectedByBundles.Count != pp.DetectedByBundles.Count)
				return true;
			if(DetectedByRegkeys.Count != pp.DetectedByRegkeys.Count)
				return true;
			// Comparison is positional, so files [A, B] against [B, A] report a change even with
			// the same members.
			for(int i = 0; i < DetectedByFiles.Count; i++)
			{
				if(((PatchProductFileXML)DetectedByFiles[i]).HasChanged((PatchProductFileXML) pp.DetectedByFiles[i]))
					return true;
			}
			for(int i=0;i<DetectedByRegkeys.Count;i++)
			{
				if(((PatchProductRegXML)DetectedByRegkeys[i]).HasChanged((PatchProductRegXML) pp.DetectedByRegkeys[i]))
					return true;
			}
			for(int i=0;i<DetectedByRpms.Count;i++)
			{
				if(((PatchProductRPMXML)DetectedByRpms[i]).HasChanged((PatchProductRPMXML) pp.DetectedByRpms[i]))
					return true;
			}
			for(int i=0;i<DetectedByBundles.Count;i++)
			{
				if(((PatchProductBundleXML)DetectedByBundles[i]).HasChanged((PatchProductBundleXML) pp.DetectedByBundles[i]))
					return true;
			}
			return false;
		}
        // Whether or not the new metadata would make the Product rescan the device.
		public Difference Compare(PatchProductXML pp)
		{
			// Check everything that would change the rescan of the device
			if(DetectedByFiles.Count != pp.DetectedByFiles.Count)
				return Difference.ScanDifference;
			if(DetectedByRpms.Count != pp.DetectedByRpms.Count)
				return Difference.ScanDifference;
			if(DetectedByBundles.Count != pp.DetectedByBundles.Count)
				return Difference.ScanDifference;
			if(DetectedByRegkeys.Count != pp.DetectedByRegkeys.Count)
				return Difference.ScanDifference;
			// Unlike HasChanged, Compare treats a different detect script as a scan difference;
			// every scan check runs before any minor check, so a product differing in both reports
			// ScanDifference.
			if(Advanced.DetectScript != pp.Advanced.DetectScript)
				return Difference.ScanDifference;
			for(int i = 0; i < DetectedByFiles.Count; i++)
			{
				if(((PatchProductFileXML)DetectedByFiles[i]).HasChanged((PatchProductFileXML) pp.DetectedByFiles[i]))
					return Difference.ScanDifference;
			}
			for(int i=0;i<DetectedByRegkeys.Count;i++)
			{
				if(((PatchProductRegXML)DetectedByRegkeys[i]).HasChanged((PatchProductRegXML) pp.DetectedByRegkeys[i]))
					return Difference.ScanDifference;
			}
			for(int i=0;i<DetectedByRpms.Count;i++)
			{
				if(((PatchProductRPMXML)DetectedByRpms[i]).HasChanged((PatchProductRPMXML) pp.DetectedByRpms[i]))
					return Difference.ScanDifference;
			}
			for(int i=0;i<DetectedByBundles.Count;i++)
			{
				if(((PatchProductBundleXML)DetectedByBundles[i]).HasChanged((PatchProductBundleXML) pp.DetectedByBundles[i]))
					return Difference.ScanDifference;
			}
			// Check non-rescaning stuff.
            // A changed description is reported as minor, after all scan checks have run.
            if (Advanced.DetectScriptDescription != pp.Advanced.DetectScriptDescription)
                return Difference.MinorDifference;
			if(Name != pp.Name)
				return Difference.MinorDifference;
			// Vendor is only compared here: same detection lists and script but a new vendor gives
			// MinorDifference, while HasChanged would return false.
			if(Vendor != pp.Vendor)
				return Difference.MinorDifference;
			if(Version != pp.Version)
				return Difference.MinorDifference;
			if(Prod_ID != pp.Prod_ID)
				return Difference.MinorDifference;
			return Difference.NoDifference;
		}
		
		/// <summary>
		/// Writes the XML blob and a fresh LastSerialized time to the PatchProduct row for _pp.ID.
		/// </summary>
		public bool SerializeToDB()
		{
			// IDs below 1 have no row to update, so nothing is written.
			if(_pp.ID < 1)
			{
				RollingLog.Log("PatchProductXML.SerializeToDB:  ID is invalid.");
				return false;
			}
			try
			{
				// Serialize ourselves to an in memory stream
				byte[] bytes = SerializeToMemory();

				// and put that in the database
			    CyviViaDatabase db = DBCache.db;
                    {
                        // Uses the database's clock, and keeps the value in _pp so the object
                        // matches the row.
                        _pp.LastSerialized = db.GetDate();
                        // Both columns go in a single update keyed by _pp.ID.
                        db.ExecuteUpdateP("PatchProduct", new string[]{"LastSerialized","PatchProductXML"}, new Object[]{_pp.LastSerialized,bytes}, _pp.ID);
                        return true;
                    }
			}
			catch(Exception e)
			{
				RollingLog.Log("PatchProductXML.SerializeToDB failed: " + e.Message);
				return false;		
			}
		}

		/// <summary>
		/// Serializes using the runtime type; the stream is not closed here, so the caller owns it.
		/// Errors are logged and return false.
		/// </summary>
		public bool Serialize(Stream writer)
		{
			try
			{
				XmlSerializer s = new XmlSerializer(GetType());
				s.Serialize(writer, this);

				return true;
			}
			catch( Exception e)
			{
				RollingLog.Log("PatchProductXML.Serialize failed: " + e.ToString());
				return false;
			}		    			
        }

		/// <summary>
		/// Returns exactly the serialized bytes, or null if an exception is raised; the using block
		/// disposes the stream after ToArray.
		/// </summary>
		public byte[] SerializeToMemory()
		{
			MemoryStream mem = null;
			// Serialize to a MemoryStream
		    try
		    {
		        using ( mem = new MemoryStream() )
                {
                    Serialize(mem);
                    // ToArray returns only the bytes written, so no trailing padding is stored.
                    return mem.ToArray();
                }
			    
			}
			catch( Exception e )
			{
				RollingLog.Log("PatchProductXML.SerializeToMemory failed: " + e.ToString());
				return null;
			}
		}
		/// <summary>
		/// Persists the product under the given ID, first clearing stale scan results if detection
		/// rules changed.
		/// </summary>
		public bool SaveToDB(int patchProduct_Idn)
		{
			_pp.ID = patchProduct_Idn;

			// The invalidation only applies to an existing row that patches refer to; a new
			// product skips straight to saving.
			if(_pp.ID > 0 && _pp.HasAssociatedPatches())
			{
				PatchProductXML p = new PatchProductXML(PatchProduct.GetInstance(_pp.ID));
				// Only ScanDifference triggers invalidation; MinorDifference and NoDifference
				// leave scan status untouched. The comparison runs before _pp.Save().
				if(Difference.ScanDifference == Compare(p))
				{
					// Find patches that detect that product
					// if detection rules change, invalidate all the status rows
					// that correspond to that product.
                    ArrayList vulns = _pp.GetAssociatedVulnerabilities(VulnerabilityType.ALL, "");
					// Each vulnerability is saved at most once, after all its matching patches
					// have been handled.
					foreach(Vulnerability v in vulns)
					{
						bool bDirty = false;
						foreach(Patch p2 in v.GetAssociatedPatches())
						{
							// Only patches that list this Prod_ID among their products lose their
							// scan status.
							if(p2.GetAssociatedProductIDs().Contains(Prod_ID))
							{
								if(v.RemoveScanStatusFromDB(true, p2.UniqueFilename, p2.Name))
								{
									bDirty = true;
								}
							}
						}
						// Saved only when at least one status removal reported success.
						if(bDirty)
						{
							v.Save(true);
						}
					}
				}
			}

			// Serialize what we have now and put it in the database.
			if(!_pp.Save())
				return false;
		    // The row is saved first, then SerializeToDB writes the XML and timestamp for _pp.ID.
		    return SerializeToDB();
		}
		public bool Serialize(string directory)
		{
			// Trailing backslashes are trimmed so one separator is added, e.g. "C:\out\" and prod
			// "X1" give "C:\out\P_X1.xml".
			string path = directory.TrimEnd('\\') + @"\" + Filename;
			try
			{
				using(FileStream writer = new FileStream(path, FileMode.Create))
				{
					return Serialize(writer);
				}
			}
			catch(Exception)
			{
				// Errors opening or creating the file return false without logging.
				return false;
			}
		}

		public static PatchProductXML Deserialize(Stream reader)
		{
		    // Passing a null hash asks GlobalBiz to deserialize without a SHA-256 value.
		    return DeserializeWithHash(reader, null);
		}

	    public static PatchProductXML DeserializeWithHash(Stream reader, string sha256)
	    {
	        try
	        {
	            // Any exception is logged and turned into a null result.
	            return (PatchProductXML)PatchBiz.GlobalBiz.DeserializeObjectFromStream(reader, typeof(PatchProductXML), sha256);
	        }
	        catch (Exception e)
	        {
	            CyviVia.ManagementSuite.Database.RollingLog.Log(e.ToString());
	            return null;
	        }
	    }

		public static PatchProductXML Deserialize(string path)
        {
            return DeserializeWithHash(path, null);
        }

	    public static PatchProductXML DeserializeWithHash(string path, string sha256)
	    {
	        try
	        {
	            // Loops over candidate locations: when a path yields no stream, FallBackDirectory
	            // supplies the next one, and the method returns null once it reports no fallback.
	            bool bFallback = false;
                while (true)
                {
                    using (Stream reader = StreamHelper.GetStreamForPath(path))
                    {
                        if (reader == null)
                        {
                            path = StreamHelper.FallBackDirectory(path, ref bFallback);
                            if (bFallback == false)
                                return null;
                            continue;
                        }

                        // Copy the data to seekable stream
                        using (MemoryStream mem = StreamHelper.SuckIntoSeekableMemoryStream(reader))
                        {
                            // Copy the file if we need to for participants
                            StreamHelper.CopyFile(path, mem);
                            // Deserialize from there
                            mem.Seek(0, SeekOrigin.Begin);
                            // Deserializes from the in-memory copy, which is rewound to the start
                            // after CopyFile; the inner overload catches its own errors and
                            // returns null.
                            return DeserializeWithHash(mem, sha256);
                        }
                    }
                }
            }
	        catch (Exception)
	        {
	            // Failures on this path return null without logging.
	            return null;
	        }
	    }

        /// <summary>
        /// Resolves the product's file name under the directory to the location GetFileCopyLocation
        /// returns, then loads it like any other path.
        /// </summary>
        public static PatchProductXML DeserializeLocalCopyWithHash(string directory, string prod_id, string sha256)
        {
            // Same name as GetFilename, e.g. "P_X1.xml" after the directory and slash.
            string path = StreamHelper.AddSlash(directory) + "P_" + prod_id + ".xml";
            path = StreamHelper.GetFileCopyLocation(path);
            return DeserializeWithHash(path, sha256);
        }

        /// <summary>
        /// Loads P_&lt;prod_id&gt;.xml directly from the given directory.
        /// </summary>
        public static PatchProductXML DeserializeWithHash(string directory, string prod_id, string sha256)
        {
            string basePath = "P_" + prod_id + ".xml";
            string path = StreamHelper.AddSlash(directory)+basePath;
            return DeserializeWithHash(path, sha256);
        }

		public static PatchProductXML Deserialize(int patchProduct_Idn)
		{
			// Get it from the database
			try
			{
			    CyviViaDatabase db = DBCache.db;
				DataRow r = db.ExecuteRow("SELECT PatchProductXML from PatchProduct WHERE PatchProduct_Idn = " + patchProduct_Idn);
				// No matching row gives null rather than an exception.
				if(r == null)
					return null;
				Byte[] bytes = r["PatchProductXML"] as Byte[];
				PatchProductXML pp = Deserialize(bytes);
				if(pp != null)
				{
					// ID is XmlIgnore, so the loaded object would otherwise lack its database key.
					pp._pp.ID = patchProduct_Idn;
				}
				return pp;
			}
			catch(Exception e)
			{
				RollingLog.Log("PatchProductXML.Deserialize with id failed: " + e.Message);
				return null;
			}
		}
		/// <summary>
		/// Wraps the stored blob in a stream and uses the stream overload, which logs errors and
		/// returns null.
		/// </summary>
		public static PatchProductXML Deserialize(byte[] bytes)
		{
			MemoryStream mem = new MemoryStream(bytes);
			return Deserialize(mem);
		}

        public static ArrayList GetComplianceProductsForPlatform(VulnerabilityType[] types, string platformPrefix)
        {
            // Passing time_t 0 makes the strict lastSerialized filter accept every product
            // serialized after the epoch, and compliance mode adds the Compliance > 0 condition.
            return GetProductsForPlatformInternal(types, platformPrefix, CyviVia.ManagementSuite.Database.Database.TimeTToDateTime(0), true);
        }
		public static ArrayList GetProductsForPlatform(VulnerabilityType[] types, string platformPrefix, DateTime lastUpdated)
		{
            return GetProductsForPlatformInternal(types, platformPrefix, lastUpdated, false);
		}

        /// <summary>
        /// Turns each row's XML blob into a PatchProductXML; a null table gives null and an empty
        /// table an empty list.
        /// </summary>
        private static ArrayList GetProductsFromDataTable(DataTable table)
        {
            ArrayList r = new ArrayList();
            if (table == null)
            {
                return null;
            }

            foreach (DataRow row in table.Rows)
            {
                string Prod_ID = row.GetString("Prod_ID");
                byte[] b = row["PatchProductXML"] as byte[];
                PatchProductXML pp = Deserialize(b);
                if (pp == null)
                {
                    // One unreadable row aborts the whole list; each caller catches this, logs it
                    // and returns null.
                    throw new Exception(string.Format("Failed to deserialize PatchProduct for product ID: {0}.  Bytes length: {1}", Prod_ID, b == null ? "(null)" : b.Length.ToString()));
                }
                // The row's LastSerialized value replaces the one read from the XML when the
                // column is present and not null.
                if (table.Columns.Contains("LastSerialized") && row["LastSerialized"] != DBNull.Value)
                {
                    pp._pp.LastSerialized = Convert.ToDateTime(row["LastSerialized"]);
                }

                // We remove the scripts from the description since they can get really big.
                // Those scripts are only used at detection time.  They have descriptions,
                // but we have the exact script in the pp.  So this is redundant information.
                if (pp.Advanced != null)
                    pp.Advanced.DetectScriptDescription = null;

                r.Add(pp);
            }
            return r;
        }

        /// <summary>
        /// Loads products linked through patches to the given vulnerability types on the platform
        /// whose file prefix matches case-insensitively, serialized strictly after lastUpdated.
        /// </summary>
        private static ArrayList GetProductsForPlatformInternal(VulnerabilityType[] types, string platformPrefix, DateTime lastUpdated, bool bCompliance)
        {
            try
            {
                CyviViaDatabase db = DBCache.db;
                // {0} is the comma-joined type list and {1} the optional compliance filter; the
                // two ? placeholders take platformPrefix then lastUpdated.
                string sql = string.Format(
                    @"Select pp.Prod_ID, pp.patchproductXML, pp.LastSerialized from PatchProduct pp  
									WHERE pp.patchProduct_Idn in (
									select distinct pp.patchProduct_Idn from platform, PatchToPlatform ptop, PatchToPatchProduct ptopp, PatchProduct pp, Vulnerability v, Patch p
									WHERE ptop.Platform_idn = platform.platform_idn AND ptop.Patch_Idn = ptopp.Patch_Idn
									AND ptop.Patch_Idn = p.Patch_Idn AND p.Vulnerability_Idn = v.Vulnerability_Idn AND v.Type in ({0})
									AND v.Status in (1, -2)
									AND LOWER(platform.filePrefix) = LOWER(?)
									AND pp.lastSerialized > ?
									{1}
									AND ptopp.PatchProduct_Idn = pp.PatchProduct_Idn) ORDER BY pp.Prod_ID",
                        Vulnerability.CommaDelimitTypes(types),
                        bCompliance? "AND v.Compliance > 0" : "");

                DataTable table = db.ExecuteDataTableP(sql, new object[] { platformPrefix, lastUpdated });
                return GetProductsFromDataTable(table);

            }
            catch (Exception e)
            {
                RollingLog.Log("Platform.GetAssociatedProducts failed: " + e.Message);
                return null;
            }
        }
		public PatchProductXML()
		{
			_pp = new PatchProduct();
		}
        public PatchProductXML(PatchProduct pp)
        {
            _pp = pp;
        }

		/// <summary>
		/// Copies only the scalar fields; detection lists, Advanced, Hash, ID and Date come from
		/// the new PatchProduct's defaults.
		/// </summary>
		public Object Clone()
		{
			PatchProductXML p = new PatchProductXML();
			p.Name = Name;
			p.Prod_ID = Prod_ID;
			p.Revision = Revision;
			p.Vendor = Vendor;
			p.Version = Version;
			p.Custom = Custom;

			return p;
		}
        /// <summary>
        /// Loads products for the vulnerabilities in the given custom groups, or in the alert or
        /// compliance bucket, on one platform and language.
        /// </summary>
        public static ArrayList GetProductsByGroup(string groupInClause, string language, string platform)
        {
            try
            {
                CyviViaDatabase db = DBCache.db;

                // Get all the products for content in these groups
                string sql;
				// A leading dash selects a bucket instead of group IDs: "-1" filters on Alert, any
				// other dash value on Compliance.
				if( groupInClause.StartsWith("-") )
				{
					// Get alert or compliance for all content
					string whereClause = "v.Compliance > 0";
					// -1 is the name of the alert bucket
					if(groupInClause == "-1")
						whereClause = "v.Alert > 0";

					sql = String.Format(
						@"Select pp.Prod_ID, pp.patchproductXML, pp.LastSerialized from PatchProduct pp  where pp.PatchProduct_Idn in 
						(SELECT distinct pp.PatchProduct_Idn 
						FROM Vulnerability v, Patch p, Platform plat, PatchToPlatform p2p, PatchToPatchProduct p2pp, PatchProduct pp
						WHERE p.Vulnerability_Idn = v.Vulnerability_Idn
						AND p2pp.Patch_Idn = p.Patch_Idn AND p2pp.PatchProduct_Idn = pp.PatchProduct_Idn
						AND {0}
						AND p.Patch_Idn = p2p.Patch_Idn AND p2p.Platform_Idn = plat.Platform_Idn AND LOWER(plat.FilePrefix) = LOWER(?)
						AND v.Status in (1,-2) AND v.Type not in (1,5)
						AND (v.Lang = ? OR v.Lang = ?)) ORDER BY UPPER(pp.Prod_ID)", whereClause );
				}
				else
				{
					sql = String.Format(
						@"Select pp.Prod_ID, pp.patchproductXML, pp.LastSerialized from PatchProduct pp  where pp.PatchProduct_Idn in 
						(SELECT distinct pp.PatchProduct_Idn 
						FROM Vulnerability v, Patch p, Platform plat, PatchToPlatform p2p, CustomGroupVuln cgv, PatchToPatchProduct p2pp, PatchProduct pp
						WHERE p.Vulnerability_Idn = v.Vulnerability_Idn
						AND p2pp.Patch_Idn = p.Patch_Idn AND p2pp.PatchProduct_Idn = pp.PatchProduct_Idn
						AND cgv.Member_Idn = v.Vulnerability_Idn
						AND cgv.CustomGroup_Idn in ({0})
						AND p.Patch_Idn = p2p.Patch_Idn AND p2p.Platform_Idn = plat.Platform_Idn AND LOWER(plat.FilePrefix) = LOWER(?)
						AND v.Status in (1,-2) AND v.Type not in (1,5)
						AND (v.Lang = ? OR v.Lang = ?)) ORDER BY UPPER(pp.Prod_ID)", groupInClause );
				}

                // Argument order follows the ? placeholders: platform prefix, then the two
                // language values.
                ArrayList args = new ArrayList();
                args.Add(platform);
                args.Add(language);
                // On "mac" platforms both language parameters are the given language; elsewhere
                // products for either the language or "INTL" are returned.
                if (platform.ToLower().StartsWith("mac"))
                {
                    args.Add(language);     // yes the same as above.  For reasons.
                }
                else
                {
                    args.Add("INTL");
                }
                DataTable table = db.ExecuteDataTableP(sql, args.ToArray());
                return GetProductsFromDataTable(table);
            }
            catch (Exception e)
            {
                RollingLog.Log("GetProductsByGroup failed: " + e.ToString());
                return null;
            }
        }

		/// <summary>
		/// Loads every product linked through patches to one vulnerability, with no platform,
		/// status or language filter.
		/// </summary>
		public static ArrayList GetProductsForVulnerability(int vulid)
		{
			try
			{
			    CyviViaDatabase db = DBCache.db;

				// Get all the products for content in these groups
				string sql = String.Format(
					@"Select pp.Prod_ID, pp.patchproductXML, pp.LastSerialized from PatchProduct pp  where pp.PatchProduct_Idn in 
					(SELECT distinct pp.PatchProduct_Idn 
					FROM Vulnerability v, Patch p, PatchToPatchProduct p2pp, PatchProduct pp
					WHERE p.Vulnerability_Idn = v.Vulnerability_Idn
					AND p2pp.Patch_Idn = p.Patch_Idn AND p2pp.PatchProduct_Idn = pp.PatchProduct_Idn
					AND v.Vulnerability_Idn = {0})
					ORDER BY UPPER(pp.Prod_ID)", vulid);

                DataTable table = db.ExecuteDataTable(sql);
                return GetProductsFromDataTable(table);
			}
			catch(Exception e)
			{
				// Logs the ID with the error and returns null.
				RollingLog.Log("GetProductsForVulnerability (idn: {0}) failed: {1}", vulid, e.ToString());
				return null;
			}
		}
        // Callback called if a product with the same Prod_ID exists already
        // If caller doesn't specify, we always replace
        internal bool SaveToDBWithPrompt(VulnerabilityXML.PromptCallback callback)
        {
            // An empty or null Prod_ID raises an error event and saves nothing.
            if (String.IsNullOrEmpty(Prod_ID))
            {
                ProgressEvent.TriggerEvent(ProgressEventTypes.Error, "@@Product ID cannot be empty");
                return false;
            }


            // A product with the same Prod_ID makes this an update of that row; otherwise
            // databaseId stays -1.
            PatchProduct existingProduct = PatchProduct.Find(Prod_ID);
            int databaseId = -1;
            string importText = string.Format(PatchResources.GetString("EventText.AddingProduct"), Name, Prod_ID);
            if (existingProduct != null)
            {
                importText = string.Format(PatchResources.GetString("EventText.UpdatingProduct"), Name, Prod_ID);
                databaseId = existingProduct.ID;
                // Without a callback the existing product is replaced; any result other than
                // Cancel or Skip also proceeds with the save.
                if (callback != null)
                {
                    VulnerabilityXML.PromptCallbackResult r = callback(Prod_ID);
                    if (r == VulnerabilityXML.PromptCallbackResult.Cancel)
                    {
                        return false;
                    }
                    else if (r == VulnerabilityXML.PromptCallbackResult.Skip)
                    {
                        importText = string.Format(PatchResources.GetString("EventText.SkippingProduct"), Name, Prod_ID);
                        ProgressEvent.TriggerEvent(ProgressEventTypes.Info, importText);
                        // Skip counts as success, so the caller continues with the next item
                        // without saving this product.
                        return true;
                    }
                }
            }

            ProgressEvent.TriggerEvent(ProgressEventTypes.Info, importText);


            // With -1 the ID check in SaveToDB fails, so no scan status is cleared before the row
            // is saved.
            return SaveToDB(databaseId);
        }
        /// <summary>
        /// Formats the localized product description with Prod_ID.
        /// </summary>
        public override string ToString()
        {
            return string.Format(PatchResources.GetString("Product.Description"), Prod_ID);
        }
    }
}

/*
 * Reads PatchContent.xml into a dictionary keyed by patch GUID and answers per-patch questions
 * from it. The constructor only stores the path. The first lookup loads the file, and later
 * lookups reuse the cached dictionary. Each TryGet method finds the GUID and returns whether it
 * found a usable value; otherwise the out value is null, 0 or an empty list. Dispose drops the
 * cache, so a later lookup reads the file again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

using CyviVia.ManagementSuite.PatchBiz.PatchContentReferences;

namespace CyviVia.ManagementSuite.PatchBiz.PatchContentReferences
{
	/// <summary>The patch content data file is not in the patch folder (it comes with the definitions).</summary>
	public class PatchContentFileDoesntExist : Exception
	{
		public PatchContentFileDoesntExist(string path)
			: base("The patch content data file does not exist: " + path)
		{
			Path = path;
		}

		public string Path { get; private set; }
	}
}

namespace CyviVia.ManagementSuite.PatchBiz
{
	/// <summary>
	/// The patch content data that comes with the definitions (PatchContent.xml in the patch
	/// folder): for each patch, by the GUID its detect script names, its family, vendor and the
	/// product versions it applies to. Read on first use; a missing file throws
	/// PatchContentFileDoesntExist, which the definition import catches.
	/// </summary>
	public class PatchContentHelper : IDisposable
	{
		public const string FileName = "PatchContent.xml";

		class Entry
		{
			public uint? FamilyId;
			public string FamilyName;
			public uint VendorId;
			public List<uint> Versions = new List<uint>();
			public List<uint> ServicePackVersions = new List<uint>();
		}

		readonly string _path;
		Dictionary<Guid, Entry> _entries;

		/// <summary>
		/// With no patch folder set, the path is just the file name, which is relative to the
		/// current directory.
		/// </summary>
		public PatchContentHelper()
			: this(Path.Combine(PatchSources.Sources.PatchDir ?? "", FileName))
		{
		}

		public PatchContentHelper(string path)
		{
			_path = path;
		}

		static List<uint> Ids(XmlElement e, string attribute)
		{
			// Splits on commas or spaces and skips empty pieces, so "1, 2,3" gives [1, 2, 3]. A
			// missing attribute gives an empty list, and a non-numeric piece makes uint.Parse
			// throw.
			return e.GetAttribute(attribute).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(uint.Parse).ToList();
		}

		Dictionary<Guid, Entry> Entries
		{
			get
			{
				if (_entries == null)
				{
					if (!File.Exists(_path))
						throw new PatchContentFileDoesntExist(_path);
					Dictionary<Guid, Entry> entries = new Dictionary<Guid, Entry>();
					// With no resolver, external entities or DTDs that the file names are not
					// fetched.
					XmlDocument doc = new XmlDocument { XmlResolver = null };
					doc.Load(_path);
					foreach (XmlElement e in doc.GetElementsByTagName("Patch"))
					{
						Entry entry = new Entry
						{
							FamilyName = e.GetAttribute("FamilyName"),
							Versions = Ids(e, "Versions"),
							ServicePackVersions = Ids(e, "ServicePackVersions")
						};
						uint n;
						if (uint.TryParse(e.GetAttribute("FamilyId"), out n))
							entry.FamilyId = n;
						if (uint.TryParse(e.GetAttribute("VendorId"), out n))
							entry.VendorId = n;
						// A later element with the same GUID replaces an earlier one. A missing or
						// malformed Guid attribute throws.
						entries[new Guid(e.GetAttribute("Guid"))] = entry;
					}
					// The cache is set only once the whole file has been parsed. If parsing fails,
					// it stays null and the next lookup tries again.
					_entries = entries;
				}
				return _entries;
			}
		}

		Entry Find(Guid patchGuid)
		{
			Entry e;
			return Entries.TryGetValue(patchGuid, out e) ? e : null;
		}

		public bool TryGetFamilyIdForPatchId(Guid patchGuid, out uint? familyId)
		{
			Entry e = Find(patchGuid);
			familyId = e == null ? null : e.FamilyId;
			return familyId.HasValue;
		}

		public bool TryGetFamilyNameFoPatchId(Guid patchGuid, out string familyName)
		{
			Entry e = Find(patchGuid);
			familyName = e == null || string.IsNullOrEmpty(e.FamilyName) ? null : e.FamilyName;
			return familyName != null;
		}

		public bool TryGetVendorIdForPatchId(Guid patchGuid, out uint vendorId)
		{
			Entry e = Find(patchGuid);
			vendorId = e == null ? 0 : e.VendorId;
			// A VendorId of 0 counts as not found, whether the attribute is absent or written as
			// 0.
			return vendorId != 0;
		}

		public bool TryGetVersionsIdsForPatchId(Guid patchGuid, out List<uint> versionIds)
		{
			Entry e = Find(patchGuid);
			versionIds = e == null ? new List<uint>() : e.Versions;
			return versionIds.Count > 0;
		}

		public bool TryGetVersionsIdsForServicePackPatchId(Guid patchGuid, out List<uint> versionIds)
		{
			Entry e = Find(patchGuid);
			versionIds = e == null ? new List<uint>() : e.ServicePackVersions;
			return versionIds.Count > 0;
		}

		public void Dispose()
		{
			_entries = null;
		}
	}
}

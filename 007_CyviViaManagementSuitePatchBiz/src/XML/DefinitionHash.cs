/*
 * Moves approved hashes of vulnerability definitions between the database and an XML file. Export
 * wraps each Vulnerability's ID, language, hash and approved hash in a HashList and serializes it.
 * Import deserializes a HashList and writes each entry's approved hash back to its vulnerability
 * row.
 */
using System;
using System.Collections.Generic;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz.XML
{
	public class DefinitionHash
	{
		public string ID;
		public HashType Type;
		public string Lang;
		public string Hash;
		public string ApprovedHash = null;

		public DefinitionHash(HashType type, string id, string lang)
		{
			Type = type;
			ID = id;
			Lang = lang;
		}

		public DefinitionHash(Vulnerability v)
		{
			Type = HashType.Vulnerability;
			ID = v.Vul_ID;
			Lang = v.Lang;
			Hash = v.Hash;
			ApprovedHash = v.ApprovedHash;
		}

		public DefinitionHash()
		{}

		public static int ImportHashes(string filePath)
		{
			// Returns 0 if deserialization yields null; otherwise it returns the number of entries
			// read from the file.
			HashList list = (HashList) GlobalBiz.DeserializeObjectFromFile(filePath, typeof(HashList));
			if (list == null) return 0;
			if (ImportHashes(list.Hashes) == false) return 0;
			return list.Hashes.Count;
		}

		public static bool ImportHashes(List<DefinitionHash> list)
		{
			// Perform the db updates
			foreach (DefinitionHash h in list)
			{
				// Only the ApprovedHash column is written, matched on ID plus Lang, so Type and
				// Hash from the file are ignored.
				DBCache.db.ExecuteNonQueryP("update vulnerability set ApprovedHash = ? Where Vul_ID = ? AND Lang = ?",
				                            h.ApprovedHash, h.ID, h.Lang);
			}

			return true;
		}

		public static bool ExportHashes(string filePath, List<Vulnerability> vulnerabilities)
		{
			HashList list = new HashList();
			foreach (Vulnerability v in vulnerabilities)
			{
				DefinitionHash h = new DefinitionHash(v);
				list.Hashes.Add(h);
			}
			
			return GlobalBiz.SerializeObjectToFile(list, filePath);
		}
	}
}

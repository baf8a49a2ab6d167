/*
 * Holds the identity facts gathered about one file: Authenticode signing details, name, size, MD5,
 * SHA1 and SHA256 digests, and version-resource strings. ToCloudFormat copies them field by field
 * into the CloudReputationService.FileIdentifier shape. UpdateDBFileInfoBlankEntries fills only
 * the empty fields of a DBFileInfo record from them and returns whether anything was changed.
 */
using System;
using CyviVia.ManagementSuite.PatchBiz.AgentBehaviors;

namespace CyviVia.ManagementSuite.PatchBiz
{
	public class FileIdent
	{
		public string Authenticode_CounterSignerName;
		public string Authenticode_CounterSignerRDN;
		public DateTime? Authenticode_CounterSignerTimestamp;
		public bool? Authenticode_Signed;
		public string Authenticode_SignerName;
		public string Authenticode_SignerRDN;
		public DateTime? Authenticode_Timestamp;
		public string FileName;
		public long? FilePass;
		public long? FileSize;
		public byte[] MD5;
		public byte[] SHA1;
		public byte[] SHA256;
		public string Version_CompanyName;
		public string Version_FileDescription;
		public int? Version_FileType;
		public string Version_FileVersion;
		public string Version_ProductName;
		public string Version_ProductVersion;

        /// <summary>
        /// Reads from the fileIdentifier argument, not from this instance. The digest byte arrays
        /// are assigned by reference, so the result shares them with the source object.
        /// </summary>
        internal CloudReputationService.FileIdentifier ToCloudFormat(FileIdent fileIdentifier)
        {
            CloudReputationService.FileIdentifier fileIdentity = 
                new CloudReputationService.FileIdentifier()
            {
                Authenticode_CounterSignerName = fileIdentifier.Authenticode_CounterSignerName,
                Authenticode_CounterSignerRDN = fileIdentifier.Authenticode_CounterSignerRDN,
                Authenticode_CounterSignerTimestamp = fileIdentifier.Authenticode_CounterSignerTimestamp,
                Authenticode_Signed = fileIdentifier.Authenticode_Signed,
                Authenticode_SignerName = fileIdentifier.Authenticode_SignerName,
                Authenticode_SignerRDN = fileIdentifier.Authenticode_SignerRDN,
                Authenticode_Timestamp = fileIdentifier.Authenticode_Timestamp,
                FileName = fileIdentifier.FileName,
                FilePass = fileIdentifier.FilePass,
                FileSize = fileIdentifier.FileSize,
                MD5 = fileIdentifier.MD5,
                SHA1 = fileIdentifier.SHA1,
                SHA256 = fileIdentifier.SHA256,
                Version_CompanyName = fileIdentifier.Version_CompanyName,
                Version_FileDescription = fileIdentifier.Version_FileDescription,
                Version_FileType = fileIdentifier.Version_FileType,
                Version_FileVersion = fileIdentifier.Version_FileVersion,
                Version_ProductName = fileIdentifier.Version_ProductName,
                Version_ProductVersion = fileIdentifier.Version_ProductVersion
            };
            return fileIdentity;
        }

        /// <summary>
        /// Never overwrites a value already in the record. A field is written only when the
        /// record's copy is null or empty (0 for size) and this object has a usable value. Returns
        /// true if at least one field was set. For example, an empty record FileName and a FileName
        /// of C:\dir\app.exe store app.exe and return true.
        /// </summary>
        internal bool UpdateDBFileInfoBlankEntries(DBFileInfo record)
        {
            bool hasBeenModified = false;
            if (string.IsNullOrEmpty(record.FileName))
            {
                if (!string.IsNullOrEmpty(this.FileName))
                {
                    hasBeenModified = true;
                    // Path.GetFileName drops any directory part, so only the bare file name is
                    // stored.
                    record.FileName = System.IO.Path.GetFileName(this.FileName);
                }
            }
            // A record size of 0 counts as blank. When FileSize is null the 0 != comparison is
            // still true, so the inner null check is what stops the cast of a null value.
            if (record.FileSize == 0)
            {
                if (0 != this.FileSize)
                {
                    if (this.FileSize != null)
                    {
                        hasBeenModified = true;
                        record.FileSize = (long)this.FileSize;
                    }
                }
            }
            // Digests are stored as text converted by SecurityConfiguration.BinToHex. Any non-null
            // array, even an empty one, counts as present.
            if (string.IsNullOrEmpty(record.MD5Hash))
            {
                if (null != this.MD5)
                {
                    hasBeenModified = true;
                    record.MD5Hash = SecurityConfiguration.BinToHex(MD5);
                }
            }
            if (string.IsNullOrEmpty(record.SHA1Hash))
            {
                if (null != this.SHA1)
                {
                    hasBeenModified = true;
                    record.SHA1Hash = SecurityConfiguration.BinToHex(SHA1);
                }
            }
            if (string.IsNullOrEmpty(record.ShA256Hash))
            {
                if (null != this.SHA256)
                {
                    hasBeenModified = true;
                    record.ShA256Hash = SecurityConfiguration.BinToHex(this.SHA256);
                }
            }
            // Title, Vendor and Version come from the version resource's file description, company
            // name and file version, in that order.
            if (string.IsNullOrEmpty(record.Title))
            {
                if (!string.IsNullOrEmpty(this.Version_FileDescription))
                {
                    hasBeenModified = true;
                    record.Title = Version_FileDescription;
                }
            }
            if (string.IsNullOrEmpty(record.Vendor))
            {
                if (!string.IsNullOrEmpty(this.Version_CompanyName))
                {
                    hasBeenModified = true;
                    record.Vendor = Version_CompanyName;
                }
            }
            if (string.IsNullOrEmpty(record.Version))
            {
                if (!string.IsNullOrEmpty(this.Version_FileVersion))
                {
                    hasBeenModified = true;
                    record.Version = Version_FileVersion;
                }
            }
            return hasBeenModified;
        }
	}
}

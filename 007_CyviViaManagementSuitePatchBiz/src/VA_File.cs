/*
 * Models one file condition attached to a patch: a path plus an optional version, date, size,
 * checksum, command id and flags. Fill copies these from a DataRow, and the DataRow constructor
 * turns a failed fill into an exception. ToString turns the condition into a localized sentence by
 * choosing one PatchResources template. The choice depends first on which test data is present
 * (version, then date, then size or checksum, then plain existence). It then depends on CommandID,
 * where c selects the must-exist wording, d the must-not-exist wording and any other value the
 * may-exist wording.
 */
using System;
using System.Data;

namespace CyviVia.ManagementSuite.PatchBiz
{
    public class VA_File
    {
        public string Path;
        // To avoid confusion with the string PatchResources.GetString("PatchCondition.Date"), we'll use the term "FileDate" for
        // condition files and leave the term "Date" for the patch table.
        public DateTime FileDate;
        /// <summary>
        /// Zero means no size test; ToString mentions the size only when it is non-zero.
        /// </summary>
        public int FileSize;
        /// <summary>
        /// Null or empty means no checksum test.
        /// </summary>
        public string Checksum;
        /// <summary>
        /// A non-empty Version outranks every other field in ToString; for MSI paths it is reported
        /// as a GUID.
        /// </summary>
        public string Version;
        /// <summary>
        /// Formats FileDate with the current culture's short date pattern and drops the time.
        /// </summary>
        public string DateNoTime
        {
            get
            {
                return FileDate.ToShortDateString();
            }
        }
        /// <summary>
        /// Stays -1 after the parameterless constructor, whereas Fill passes 0 as the fallback when
        /// the column is missing.
        /// </summary>
        public int Patch_Idn = -1;
        /// <summary>
        /// Defaults to c. Fill overwrites it from the row and, unlike VA_Registry, does not restore
        /// c when the value is empty, so an empty value selects the may-exist wording.
        /// </summary>
        public string CommandID = "c";
        /// <summary>
        /// The special Test properties allow us to do tests that are not
        /// file existance tests.
        /// 
        ///   r – Make file test recursive (e.g.: c:\*.dll,r) 
        /// </summary>
        public string Flags = "";


        public VA_File()
        {
        }

        /// <summary>
        /// Sets only the path and patch. With no version, date, size or checksum, ToString produces
        /// the plain existence sentence, and CommandID stays c.
        /// </summary>
        public VA_File(string path, int patch_Idn)
        {
            Path = path;
            Patch_Idn = patch_Idn;
        }

        public VA_File(DataRow row)
        {
            // Fill reports failure by returning false, which this constructor turns into an
            // exception.
            if (!Fill(row))
            {
                throw new Exception("VA_File constructor failed");
            }
        }

        public virtual bool Fill(DataRow row)
        {
            try
            {
                // Path is a required column: if it is missing, the lookup throws and the outer
                // catch returns false.
                Path = row["Path"].ToString().Trim();

                // MinValue marks "no date"; it fails the after-1900 test in ToString, so the date
                // wording is skipped.
                FileDate = DateTime.MinValue;
                // Conversion errors are swallowed and leave FileDate at MinValue, rather than
                // failing the whole fill.
                try
                {
                    if (row["FileDate"] != System.DBNull.Value)
                        // In SQL Server 2000, a date column is actually a smalldatetime, which has a max value of
                        // 06/06/2079 23:59:00.  So we have to be sure not to blindly add minutes to this value.
                        FileDate = Convert.ToDateTime(row["FileDate"]);
                }
                catch
                {
                }
                FileSize = GlobalBiz.GetOptionalRowIntValue(row, "FileSize", 0);
                Checksum = GlobalBiz.GetOptionalRowStringValue(row, "Checksum");
                Patch_Idn = GlobalBiz.GetOptionalRowIntValue(row, "Patch_Idn", 0);
                Version = GlobalBiz.GetOptionalRowStringValue(row, "Version");
                CommandID = GlobalBiz.GetOptionalRowStringValue(row, "CommandID");

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override string ToString()
        {
            string res = "";

            if (Version != null && Version.Length > 0)
            {
                // SPECIAL: Coded to support MSI
                if (Path == "MSI" || Path.ToLower().EndsWith("*.msp"))
                {
                    return string.Format(PatchResources.GetString("FileCondition.GuidMustExist"), Version);
                }
                else if (Path == "NOTMSI")
                {
                    // NOTMSI must match exactly, and like the MSI case it ignores CommandID.
                    return string.Format(PatchResources.GetString("FileCondition.GuidMustNotExist"), Version);
                }
                else
                {
                    if (CommandID == "c")
                    {
                        res = String.Format(PatchResources.GetString("FileCondition.VersionMustExist"), Path, Version);
                    }
                    else if (CommandID == "d")
                    {
                        res = String.Format(PatchResources.GetString("FileCondition.VersionMustNotExist"), Path, Version);
                    }
                    else
                    {
                        res = String.Format(PatchResources.GetString("FileCondition.VersionMayExist"), Path, Version);
                    }
                }
            }
            else if (FileDate > new DateTime(1900, 1, 1))
            {
                // Reached only when FileDate is after 1 January 1900. Earlier dates, including the
                // MinValue default, fall through to the size and checksum tests.
                if (CommandID == "c")
                {
                    res = String.Format(PatchResources.GetString("FileCondition.DateMustExist"), Path, DateNoTime);
                }
                else if (CommandID == "d")
                {
                    res = String.Format(PatchResources.GetString("FileCondition.DateMustNotExist"), Path, DateNoTime);
                }
                else
                {
                    res = String.Format(PatchResources.GetString("FileCondition.DateMayExist"), Path, DateNoTime);
                }
            }
            else if (FileSize != 0 || (Checksum != null && Checksum.Length > 0))
            {
                // Reached when a size, a checksum or both are set. For example, FileSize 1024 with
                // no checksum and CommandID d picks SizeMustNotExist with Path and 1024; adding a
                // checksum makes it CRCAndSizeMustNotExist.
                if (CommandID == "c")
                {
                    if (FileSize != 0)
                    {
                        if (Checksum == null || Checksum.Length == 0)
                        {
                            res = String.Format(PatchResources.GetString("FileCondition.SizeMustExist"), Path, FileSize);
                        }
                        else
                        {
                            res = String.Format(PatchResources.GetString("FileCondition.CRCAndSizeMustExist"), Path, FileSize, Checksum);
                        }
                    }
                    else
                    {
                        res = String.Format(PatchResources.GetString("FileCondition.CRCMustExist"), Path, Checksum);
                    }
                }
                else if (CommandID == "d")
                {
                    if (FileSize != 0)
                    {
                        if (Checksum == null || Checksum.Length == 0)
                        {
                            res = String.Format(PatchResources.GetString("FileCondition.SizeMustNotExist"), Path, FileSize);
                        }
                        else
                        {
                            res = String.Format(PatchResources.GetString("FileCondition.CRCAndSizeMustNotExist"), Path, FileSize, Checksum);
                        }
                    }
                    else
                    {
                        res = String.Format(PatchResources.GetString("FileCondition.CRCMustNotExist"), Path, Checksum);
                    }
                }
                else
                {
                    if (FileSize != 0)
                    {
                        if (Checksum == null || Checksum.Length == 0)
                        {
                            res = String.Format(PatchResources.GetString("FileCondition.SizeMayExist"), Path, FileSize);
                        }
                        else
                        {
                            res = String.Format(PatchResources.GetString("FileCondition.CRCAndSizeMayExist"), Path, FileSize, Checksum);
                        }

                    }
                    else
                    {
                        res = String.Format(PatchResources.GetString("FileCondition.CRCMayExist"), Path, Checksum);
                    }
                }
            }
            else
            {
                // No version, usable date, size or checksum is set, so only the file's presence is
                // tested.
                if (CommandID == "c")
                {
                    res = String.Format(PatchResources.GetString("FileCondition.MustExist"), Path);
                }
                else if (CommandID == "d")
                {
                    res = String.Format(PatchResources.GetString("FileCondition.MustNotExist1"), Path);
                }
                else
                {
                    res = String.Format(PatchResources.GetString("FileCondition.MayExist"), Path);
                }
            }

            // A lowercase r anywhere in Flags appends the recursive-search note to whichever
            // sentence was built. The MSI and NOTMSI sentences return earlier and never get the
            // note.
            if ((!string.IsNullOrEmpty(Flags) && Flags.IndexOf("r") >= 0))
            {
                res += PatchResources.GetString("Note.WillDoRecursiveSearch");
            }
            return res;
        }

        public object Clone()
        {
            // The copy is a new VA_File. Patch_Idn is not assigned here, so the copy keeps the
            // default of -1.
            VA_File newFile = new VA_File();
            newFile.Checksum = this.Checksum;
            newFile.CommandID = this.CommandID;
            newFile.Flags = this.Flags;
            newFile.FileDate = this.FileDate;
            newFile.FileSize = this.FileSize;
            newFile.Path = this.Path;
            newFile.Version = this.Version;
            return newFile;
        }

    }
}

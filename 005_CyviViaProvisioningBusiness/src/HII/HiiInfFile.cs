/*
 * Reads one driver INF file on demand and exposes what the driver store needs from it: the
 * DriverVer date and version, the source disk entries, the files to copy with the INF, and the
 * operating systems whose models sections list its device IDs. Each property parses on first read,
 * caches the result in a field, and opens the INF again through InfFile whenever it has to parse.
 * Date and Version fill each other from the same DriverVer line, and cleanupString resolves
 * %token% values from [Strings]. AdditionalFiles relies on SourceDisks filling its field first,
 * and OperatingSystems fills per-OS device lists through processManufacturerSection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CyviVia.ManagementSuite.Diagnostics;
using CyviVia.Provisioning.Data;
namespace CyviVia.Provisioning.Business.HII
{
    internal class HiiInfFile
    {
        /// <summary>
        /// Shared by every instance and created on first use by the log property below, which
        /// writes to log\Provisioning\HII.log under the install path.
        /// </summary>
        private static PRollingLog _log;
        /// <summary>
        /// Root folder of the driver store. FilePath and FullFileName are built relative to it, and
        /// every file existence check puts it in front of a relative path.
        /// </summary>
        private string rootPath;
        /// <summary>
        /// Folder of the INF as passed in. The FilePath getter rewrites it in place to a
        /// root-relative form that ends in a separator.
        /// </summary>
        private string filePath;
        /// <summary>
        /// Name as passed in. The FileName getter trims any leading folders from it in place.
        /// </summary>
        private string fileName;
        /// <summary>
        /// Cached DriverVer version. Null means it has not been parsed yet, and "0" marks a failed
        /// parse so the file is not read again.
        /// </summary>
        private string version;
        /// <summary>
        /// Cached DriverVer date in year/month/day form. Null means it has not been parsed yet, and
        /// 0000/00/00 marks a failed parse, which makes IsValidInf false.
        /// </summary>
        private string date;
        /// <summary>
        /// Maps each disk ID from SourceDisksNames to every entry read for it across the
        /// architecture sections. The SourceDisks getter fills it, and getOtherAdditionalFiles then
        /// reads the field directly.
        /// </summary>
        private Dictionary<string, List<SourceDiskInfo>> sourceDisks;
        /// <summary>
        /// One SourceDisksNames entry as decoded by GetSourceDiskInfo. CabFile stays empty unless
        /// the tag field names a .cab file, and Path has a leading ./ and a trailing /. removed.
        /// </summary>
        public struct SourceDiskInfo
        {
            public string CabFile;
            public string Path;
            public string TagFile;
        }
        /// <summary>
        /// Holds the INF name, its catalogs and the source files that exist beside it, all relative
        /// to the INF folder and with backslashes. The AdditionalFiles getter builds it once.
        /// </summary>
        private List<string> additionalFiles;
        /// <summary>
        /// Operating systems that passed both getIsValid and IsSupportedOs. The OperatingSystems
        /// getter builds it once, or the private constructor supplies it.
        /// </summary>
        private List<HiiOperatingSystem> operatingSystems;
        /// <summary>
        /// Set to true whenever getOperatingSystems catches an exception, and never cleared here.
        /// It lets callers tell that the OS list may be partial even though it came back normally.
        /// </summary>
        public bool _bExceptionDuringOperatingSystemProcessing = false;
        /// <summary>
        /// Reading this forces Date, AdditionalFiles, OperatingSystems and SourceDisks to parse the
        /// INF and probe the disk, so the first read is costly. Later reads only return cached
        /// values.
        /// </summary>
        public bool IsValidInf
        {
            get
            {
                if (this.Date.Equals("0000/00/00")) return false;
                if (this.AdditionalFiles == null) return false;
                if (this.OperatingSystems == null) return false;
                if (this.SourceDisks == null) return false;
                return true;
            }
        }
        /// <summary>
        /// Creates the shared log lazily, so the install path is looked up only when something is
        /// first logged.
        /// </summary>
        private static PRollingLog log
        {
            get
            {
                if (_log == null)
                {
                    _log = new PRollingLog("Hii");
                    _log.LogPath = InstallInfo.InstallPath + @"\log\Provisioning\HII.log";
                }
                return _log;
            }
        }
        /// <summary>
        /// Normalizes filePath in place. When it contains rootPath, the first rootPath.Length
        /// characters are dropped, and then a trailing separator is added. Example: rootPath
        /// C:\drv\ and filePath C:\drv\net give net\, so FullFileName becomes C:\drv\net\e1.inf; in
        /// that example later reads leave net\ unchanged.
        /// </summary>
        public string FilePath
        {
            get
            {
                if (filePath.Contains(rootPath))
                    filePath = filePath.Substring(rootPath.Length);
                if (!filePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                    filePath += System.IO.Path.DirectorySeparatorChar;
                return filePath;
            }
        }
        /// <summary>
        /// Keeps only the text after the last separator and overwrites the field with it. For
        /// example, a name passed as net\e1.inf becomes e1.inf.
        /// </summary>
        public string FileName
        {
            get
            {
                if (fileName.Contains(System.IO.Path.DirectorySeparatorChar))
                    fileName = fileName.Substring(fileName.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1);

                return fileName;
            }
        }
        /// <summary>
        /// This is the path given to every InfFile this class opens. It depends on FilePath ending
        /// in a separator to join the folder and the name.
        /// </summary>
        public string FullFileName
        {
            get
            {
                return rootPath + FilePath + FileName;
            }
        }
        /// <summary>
        /// Each failing step caches "0": the open fails, the [Version] section has no DriverVer
        /// key, the line text cannot be read, or the parse fails. Caching it means later reads do
        /// not reopen the file. A successful parse also fills date as a side effect, which spares
        /// the Date getter another open.
        /// </summary>
        public string Version
        {
            get
            {
                if (version != null)
                    return version;
                using (InfFile infFile = new InfFile(FullFileName))
                {
                    if (infFile.Open() != 0)
                    {
                        version = "0";
                        return version;
                    }
                    InfLine dateVersionLine = infFile.FindFirstKey("version", "driverver");
                    if (dateVersionLine == null)
                    {
                        version = "0";
                        return version;
                    }
                    string _line;
                    if (dateVersionLine.GetLineText(out _line) != 0)
                    {
                        version = "0";
                        return version;
                    }
                    // Passing out version writes straight into the cached field, so the field
                    // already holds the parsed value when this call returns true.
                    if (!getVersionFromString(_line, out version))
                    {
                        version = "0";
                        return version;
                    }
                }

                return version;
            }
        }
        /// <summary>
        /// Splits the DriverVer text at its comma into date and version, resolves %token% values
        /// through cleanupString, and stores both fields. Example: 11/03/2000,5.1.2600.0 gives
        /// version 5.1.2600.0 and date 2000/11/03. Text without exactly one comma fails and stores
        /// nothing.
        /// </summary>
        private bool getVersionFromString(string _input, out string _version)
        {
            // A version that is already cached wins over the input, so a second call does not
            // parse again.
            if (version != null)
            {
                _version = version;
                return true;
            }
            string[] _dateVersion = _input.Split(',');
            if (2 != _dateVersion.Length)
            {
                _version = null;
                return false;
            }

            string _versionString = _dateVersion[1];

            if (!cleanupString(ref _versionString))
            {
                _version = null;
                return false;
            }

            version = _versionString;
            _version = version;

            // The date part of the DriverVer line is normalized here as well.
            string _dateString = _dateVersion[0];
            if (cleanupString(ref _dateString))
            {
                // Dashes become slashes so that 11-03-2000 is accepted too. The three parts are
                // then reordered from month/day/year to year/month/day as text.
                _dateString = _dateString.Replace("-", "/");
                string[] _dateParts = _dateString.Split('/');
                if (_dateParts.Length != 3)
                    return false;
                _dateString = string.Format("{0}/{1}/{2}", _dateParts[2], _dateParts[0], _dateParts[1]);//2000/11/03
                date = _dateString;
            }

            return true;
        }
        /// <summary>
        /// Works like Version. Every failure caches 0000/00/00, the value IsValidInf rejects, and a
        /// successful parse fills version as well.
        /// </summary>
        public string Date
        {
            get
            {
                if (date != null)
                    return date;
                using (InfFile infFile = new InfFile(FullFileName))
                {
                    if (infFile.Open() != 0)
                    {
                        date = "0000/00/00";
                        return date;
                    }
                    InfLine dateVersionLine = infFile.FindFirstKey("version", "driverver");
                    if (dateVersionLine == null)
                    {
                        date = "0000/00/00";
                        return date;
                    }
                    string _line;
                    if (dateVersionLine.GetLineText(out _line) != 0)
                    {
                        date = "0000/00/00";
                        return date;
                    }
                    if (!getDateFromString(_line, out date))
                    {
                        date = "0000/00/00";
                        return date;
                    }
                }
                return date;
            }
        }
        /// <summary>
        /// Uses the same split as getVersionFromString, but here the date is required and the
        /// version is optional. A date that does not have exactly three parts after the dash
        /// replacement fails and writes 0000/00/00 to the output. A version that cannot be resolved
        /// is simply left uncached.
        /// </summary>
        private bool getDateFromString(string _input, out string _date)
        {
            if (date != null)
            {
                _date = date;
                return true;
            }
            string[] _dateVersion = _input.Split(',');
            if (2 != _dateVersion.Length)
            {
                _date = "0000/00/00";
                return false;
            }

            string _dateString = _dateVersion[0];

            if (!cleanupString(ref _dateString))
            {
                _date = "0000/00/00";
                return false;
            }
            _dateString = _dateString.Replace("-", "/");//This is a bug in some of the INFs.
            string[] _dateParts = _dateString.Split('/');
            if (_dateParts.Length != 3)
            {
                _date = "0000/00/00";
                return false;
            }
            // Example: 11/03/2000 splits into 11, 03 and 2000 and is rebuilt as 2000/11/03. No
            // numeric conversion takes place, so leading zeros are kept as written.
            _dateString = string.Format("{0}/{1}/{2}", _dateParts[2], _dateParts[0], _dateParts[1]);
            date = _dateString;
            _date = _dateString;

            // The version part is filled in only if it resolves. A failure here does not change
            // the date result, which is already true.
            string _versionString = _dateVersion[1];
            if (cleanupString(ref _versionString))
                version = _versionString;

            return true;
        }
        /// <summary>
        /// The source disks declared in the INF file, keyed by disk name.
        /// </summary>
        public Dictionary<string, List<SourceDiskInfo>> SourceDisks
        {
            // The dictionary is assigned before the INF is opened, so a failed open caches an
            // empty dictionary and later reads do not retry. The sections SourceDisksNames.x86,
            // SourceDisksNames.amd64 and plain SourceDisksNames are read in that order. A disk ID
            // that appears in several of them collects all its entries in one list, x86 entries
            // first.
            get
            {
                if (sourceDisks != null)
                    return sourceDisks;

                List<string> _architectureSections = new List<string>() { ".x86", ".amd64", "" };

                sourceDisks = new Dictionary<string, List<SourceDiskInfo>>();
                using (InfFile infFile = new InfFile(FullFileName))
                {
                    if (infFile.Open() != 0)
                        return sourceDisks;
                    foreach (string _archSection in _architectureSections)
                    {
                        InfLine sourceDiskLine = infFile.FindFirstLine("SourceDisksNames" + _archSection);
                        if (sourceDiskLine != null)
                        {
                            List<SourceDiskInfo> newSourceDiskList = new List<SourceDiskInfo>();
                            string diskName = null;
                            // Each line is added under its own disk name as it is read. Every
                            // disk name has its own list.
                            do
                            {
                                SourceDiskInfo element = new SourceDiskInfo();
                                GetSourceDiskInfo(sourceDiskLine, ref element);
                                // Field 0 is the disk ID to the left of the equals sign.
                                // SourceDisksFiles lines refer to that same string in their field
                                // 1, which is how getOtherAdditionalFiles finds the disk's path.
                                diskName = sourceDiskLine.GetString(0);
                                List<SourceDiskInfo> sourceDiskList;
                                if (sourceDisks.TryGetValue(diskName, out sourceDiskList))
                                    sourceDiskList.Add(element);
                                else
                                    sourceDisks.Add(diskName, new List<SourceDiskInfo>() { element });
                            }
                            while (sourceDiskLine.FindNextLine() == 0);

                            // Adds newSourceDiskList under the last disk name read. The loop
                            // stores each line itself and leaves this list empty.
                            List<SourceDiskInfo> _existingSourceDiskList;
                            if (sourceDisks.TryGetValue(diskName, out _existingSourceDiskList))
                                _existingSourceDiskList.AddRange(newSourceDiskList);
                            else
                                sourceDisks.Add(diskName, newSourceDiskList);
                        }
                    }
                }

                return sourceDisks;
            }
        }

        /// <summary>
        /// Decodes a SourceDisksNames line laid out as fields 1 to 6: description, tag or cabinet
        /// file, unused, path, flags and tag file. Example: 1 = "Disk",drv.cab,,.\x86\. has four
        /// fields, giving CabFile and TagFile drv.cab and, after both trims, Path x86.
        /// </summary>
        private static void GetSourceDiskInfo(InfLine line, ref SourceDiskInfo diskInfo)
        {
            // All three fields start empty. Short lines therefore still give values that
            // getOtherAdditionalFiles can test with IsNullOrEmpty.
            diskInfo.CabFile = "";
            diskInfo.TagFile = "";
            diskInfo.Path = "";
            if (line.GetFieldCount() >= 2)
            {
                string _tagFile = line.GetString(2);// this is either a tag file or a CAB name
                // A name counts as a cabinet only when it is longer than four characters and ends
                // in .cab in any case, so a bare .cab does not. TagFile is set to the same name
                // either way, so both names get probed later.
                if (_tagFile.Length > 4 && _tagFile.Substring(_tagFile.Length - 4, 4).ToUpper().Equals(".CAB"))
                {
                    diskInfo.CabFile = _tagFile;
                }
                diskInfo.TagFile = _tagFile;
                if (line.GetFieldCount() >= 4)// optional `Path' field
                {
                    diskInfo.Path = line.GetString(4);
                    // Cutting a leading ./ or .\ and a trailing /. or \. lets the path join
                    // cleanly to the INF folder. A lone . is shorter than two characters and is
                    // kept as written.
                    if (diskInfo.Path.Length >= 2)
                    {
                        //This is a HACK to get around an MS INF defect
                        if ((diskInfo.Path.Substring(0, 2) == "./") || (diskInfo.Path.Substring(0, 2) == ".\\"))
                            diskInfo.Path = diskInfo.Path.Substring(2);
                        if (diskInfo.Path.Length >= 2 && ((diskInfo.Path.Substring(diskInfo.Path.Length - 2) == "/.") || (diskInfo.Path.Substring(diskInfo.Path.Length - 2) == "\\.")))
                            diskInfo.Path = diskInfo.Path.Substring(0, diskInfo.Path.Length - 2);
                    }

                    // optional `Flags' field
                    if (line.GetFieldCount() >= 6 && line.GetString(5).ToUpper().Equals("0X10"))
                    {
                        diskInfo.TagFile = line.GetString(6);
                    }
                }
            }
        }

        /// <summary>
        /// The INF file itself plus its catalog files and the source disk files found beside it.
        /// </summary>
        public List<string> AdditionalFiles
        {
            // Built once in a fixed order: first the INF name, then the catalog names from
            // [Version], then the source files found on disk. The helpers' return values are
            // ignored, so a failed open just leaves the list shorter.
            get
            {
                if (additionalFiles != null)
                    return additionalFiles;
                additionalFiles = new List<string>();
                additionalFiles.Add(FileName);
                getCatalogFiles(ref additionalFiles);
                getOtherAdditionalFiles(ref additionalFiles);
                return additionalFiles;
            }
        }
        /// <summary>
        /// Adds files that exist on disk, as paths relative to the INF folder with / turned into \,
        /// and skips any path already in the list. It first probes every cabinet and tag file named
        /// in SourceDisks, then every SourceDisksFiles entry under its disk's path. Reading
        /// SourceDisks here fills the sourceDisks field that the later lookup reads directly, so
        /// this order must stay. It returns false only when the INF cannot be opened.
        /// </summary>
        private bool getOtherAdditionalFiles(ref List<string> _files)
        {
            List<string> _architectureSections = new List<string>() { ".x86", ".amd64", "" };
            using (InfFile infFile = new InfFile(FullFileName))
            {
                if (infFile.Open() != 0)
                    return false;
                // The SourceDisksFiles scan below sits inside this loop, so it runs once for each
                // disk ID. The Contains checks keep repeats out of the list, and an INF with no
                // source disks adds nothing from that section.
                foreach (KeyValuePair<string, List<SourceDiskInfo>> _kvp in SourceDisks)
                {
                    foreach (SourceDiskInfo _sdi in _kvp.Value)
                    {
                        string _sdiPath = _sdi.Path;
                        // A non-empty path gets a trailing backslash so it joins with a file name.
                        // An empty path leaves the name relative to the INF folder.
                        if (!string.IsNullOrEmpty(_sdiPath) && !_sdiPath.EndsWith("\\") && !_sdiPath.EndsWith("/"))
                            _sdiPath += "\\";
                        if (!string.IsNullOrEmpty(_sdi.CabFile))
                        {
                            // Each file is looked for first under the disk's path and then
                            // directly beside the INF. The first hit decides which relative path
                            // is recorded.
                            if (System.IO.File.Exists(rootPath + FilePath + _sdiPath + _sdi.CabFile))
                            {
                                if (!_files.Contains(_sdiPath.Replace("/", "\\") + _sdi.CabFile.Replace("/", "\\")))
                                    _files.Add(_sdiPath.Replace("/", "\\") + _sdi.CabFile.Replace("/", "\\"));
                            }
                            else if (System.IO.File.Exists(rootPath + FilePath + _sdi.CabFile))
                            {
                                if (!_files.Contains(_sdi.CabFile.Replace("/", "\\")))
                                    _files.Add(_sdi.CabFile.Replace("/", "\\"));
                            }
                        }
                        if (!string.IsNullOrEmpty(_sdi.TagFile))
                        {
                            if (System.IO.File.Exists(rootPath + FilePath + _sdiPath + _sdi.TagFile))
                            {
                                if (!_files.Contains(_sdiPath.Replace("/", "\\") + _sdi.TagFile.Replace("/", "\\")))
                                    _files.Add(_sdiPath.Replace("/", "\\") + _sdi.TagFile.Replace("/", "\\"));
                            }
                            else if (System.IO.File.Exists(rootPath + FilePath + _sdi.TagFile))
                            {
                                if (!_files.Contains(_sdi.TagFile.Replace("/", "\\")))
                                    _files.Add(_sdi.TagFile.Replace("/", "\\"));
                            }
                        }
                    }
                    foreach (string _archSection in _architectureSections)
                    {
                        InfLine _sourceDisksFiles = infFile.FindFirstLine("sourcedisksfiles" + _archSection);
                        if (_sourceDisksFiles != null)
                        {
                            do
                            {
                                // Field 0 is the file name, which may include a folder; field 1 is
                                // the disk ID and field 2 an optional subfolder.
                                string _relativeFilePath = _sourceDisksFiles.GetString(0);
                                if (_relativeFilePath.Length >= 2)
                                {
                                    //This is a HACK to get around an MS INF defect
                                    if ((_relativeFilePath.Substring(0, 2) == "./") || (_relativeFilePath.Substring(0, 2) == ".\\"))
                                        _relativeFilePath = _relativeFilePath.Substring(2);
                                }
                                // Three spellings are probed in order: the plain name, the name
                                // with its last character replaced by an underscore, and the name
                                // with an underscore appended. Example: e1.sys gives e1.sys,
                                // e1.sy_ and e1.sys_. An empty name makes this Substring throw,
                                // and the exception reaches the caller of AdditionalFiles.
                                string _CompressedFilePath = _relativeFilePath.Substring(0, _relativeFilePath.Length - 1);
                                _CompressedFilePath += "_";
                                string _shortCompressedFilePath = _relativeFilePath + "_";
                                string[] _relativeFilePathArray = new string[3] { _relativeFilePath, _CompressedFilePath, _shortCompressedFilePath };

                                string diskName = _sourceDisksFiles.GetString(1);
                                List<SourceDiskInfo> sourceDiskList;
                                // A disk ID that is not in sourceDisks skips the line without
                                // probing anything.
                                if (sourceDisks.TryGetValue(diskName, out sourceDiskList))
                                {
                                    foreach (SourceDiskInfo _sdi in sourceDiskList)
                                    {
                                        // _tempPath is relative to the root and is used for the
                                        // existence check, while _tempPath2 is relative to the INF
                                        // folder and is what gets recorded. Example: FilePath
                                        // net\, disk path x86 and subfolder sys give net\x86\sys\
                                        // and x86\sys\, so a found e1.sys is listed as
                                        // x86\sys\e1.sys.
                                        string _tempPath = FilePath;
                                        string _tempPath2 = "";
                                        if (!string.IsNullOrEmpty(_sdi.Path))
                                        {
                                            _tempPath += _sdi.Path;
                                            _tempPath2 = _sdi.Path;
                                            // Only a backslash counts as a trailing separator
                                            // here, so a path that ends in / gets a backslash
                                            // added after it.
                                            if (!_tempPath[_tempPath.Length - 1].Equals('\\'))
                                            {
                                                _tempPath += "\\";
                                                if (!_tempPath2.Equals(""))
                                                    _tempPath2 += "\\";
                                            }
                                        }
                                        if (_sourceDisksFiles.GetFieldCount() >= 2)
                                        {
                                            _tempPath += _sourceDisksFiles.GetString(2);
                                            _tempPath2 += _sourceDisksFiles.GetString(2);
                                            if (!_tempPath[_tempPath.Length - 1].Equals('\\'))
                                            {
                                                _tempPath += "\\";
                                                if (!_tempPath2.Equals(""))
                                                    _tempPath2 += "\\";
                                            }
                                        }
                                        // The first spelling that exists ends the search for this
                                        // disk entry, whether or not it was already listed.
                                        foreach (string _relFile in _relativeFilePathArray)
                                        {
                                            if (System.IO.File.Exists(rootPath + _tempPath + _relFile))
                                            {
                                                if (_files.Contains(_tempPath2.Replace("/", "\\") + _relFile.Replace("/", "\\")))
                                                    break;
                                                _files.Add(_tempPath2.Replace("/", "\\") + _relFile.Replace("/", "\\"));
                                                break;
                                            }
                                        }
                                    }
                                }
                            } while (_sourceDisksFiles.FindNextLine() == 0);
                        }
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// This function retrieves the list of all catalog files for the Windows software specified by
        /// the INF handle.
        /// </summary>
        /// <param name="_catalogFiles"></param>
        /// <returns></returns>
        private bool getCatalogFiles(ref List<string> _catalogFiles)
        {
            // Reads the keys CatalogFile.nt, CatalogFile.ntx86, CatalogFile.ntamd64 and plain
            // CatalogFile in [Version], in that order. Field 1 is added as written, with no
            // existence check, no %token% resolution and no check for duplicates.
            List<string> _architectureSections = new List<string>() { ".nt", ".ntx86", ".ntamd64", "" };
            using (InfFile infFile = new InfFile(FullFileName))
            {
                if (infFile.Open() != 0)
                    return false;
                foreach (string _archSection in _architectureSections)
                {
                    InfLine catalogFileLine = infFile.FindFirstKey("version", "catalogfile" + _archSection);
                    if (catalogFileLine != null)
                    {
                        do
                        {
                            _catalogFiles.Add(catalogFileLine.GetString(1));
                        }
                        while (catalogFileLine.FindNextMatchLine("catalogfile" + _archSection) == 0);
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Computed once. Because getOperatingSystems catches its own exceptions, a failure leaves
        /// a partial or empty list cached and sets _bExceptionDuringOperatingSystemProcessing.
        /// </summary>
        public List<HiiOperatingSystem> OperatingSystems
        {
            get
            {
                if (operatingSystems == null)
                    operatingSystems = getOperatingSystems();
                return operatingSystems;
            }
        }
        /// <summary>
        /// Starts from the full array returned by CreateOsArray, which is indexed by HiiOsName
        /// value, and walks each [Manufacturer] line. Field 0 is the manufacturer, field 1 the
        /// models section, and fields 2 onward its target decorations. The undecorated section and
        /// a bare NT decoration map to Win2000 and Win2000Server; any other decoration is parsed
        /// and matched against the array. The result keeps the entries that pass getIsValid and
        /// IsSupportedOs.
        /// </summary>
        private List<HiiOperatingSystem> getOperatingSystems()
        {
            List<HiiOperatingSystem> validOsList = new List<HiiOperatingSystem>();
            HiiOperatingSystem[] osList = HiiOperatingSystem.CreateOsArray();
            try
            {
                using (InfFile infFile = new InfFile(FullFileName))
                {
                    if (infFile.Open() != 0)
                    {
                        log.Log(PRollingLog.logLevel.WARNING, "Could not find INF File: {0}", FullFileName);
                        // A missing or unreadable INF returns an empty list and leaves the
                        // exception flag as it was.
                        return validOsList;
                    }
                    InfLine manufacturerSection = infFile.FindFirstLine("Manufacturer");
                    // There is not much we can do, if we can not find a [Manufacturer] section, but we can't just return either
                    //  because we still want to create an empty structure::
                    if (manufacturerSection != null)
                    {
                        do
                        {
                            // Each [Manufacturer] line has its own try. An exception sets the flag
                            // and moves on to the next line instead of ending the scan.
                            try
                            {
                                int fieldCount = manufacturerSection.GetFieldCount();
                                string OsIdSection = manufacturerSection.GetString(1);
                                string manufacturer = manufacturerSection.GetString(0);
                                // The return value is ignored, so an unresolved %token% leaves the
                                // manufacturer text trimmed but otherwise as written.
                                cleanupString(ref manufacturer);
                                InfLine section = infFile.FindFirstLine(OsIdSection);
                                // When the undecorated models section is missing, array entries 10
                                // and 11 are marked invalid. Otherwise Win2000 and Win2000Server
                                // are marked valid and receive that section's devices.
                                if (section == null)
                                {
                                    osList[10].setIsValid(false);
                                    osList[11].setIsValid(false);
                                }
                                else
                                {
                                    List<HiiOperatingSystem.HiiOsName> _allPossbileOs = new List<HiiOperatingSystem.HiiOsName>();
                                    _allPossbileOs.Add(HiiOperatingSystem.HiiOsName.Win2000);
                                    _allPossbileOs.Add(HiiOperatingSystem.HiiOsName.Win2000Server);
                                    foreach (HiiOperatingSystem.HiiOsName _os in _allPossbileOs)
                                    {
                                        osList[(int)_os].setIsValid(true);
                                        log.Log(PRollingLog.logLevel.VERBOSE, "DEBUGGING - getOperatingSystems setting IsValid to TRUE for OS: '{0}'", osList[(int)_os].FriendlyName);
                                    }
                                    log.Log(PRollingLog.logLevel.VERBOSE, "getOperatingSystems Processing manufacturerSection in INF File: {0}", FullFileName);
                                    processManufacturerSection(infFile, OsIdSection, ref osList, _allPossbileOs, manufacturer);
                                }
                                // Reads fields 2 through fieldCount. Decorations that do not start
                                // with NT, in any case, are ignored.
                                for (int i = 2; i < fieldCount + 1; i++)
                                {
                                    int minorVer = 0;
                                    string arch = manufacturerSection.GetString(i);
                                    if (2 <= arch.Length)
                                    {
                                        if (arch.Substring(0, 2).ToUpper().Equals("NT"))
                                        {
                                            // [Architecture][.OSVersion][.ProductType][.SuiteMask][.MinorVersion]

                                            string osSection = OsIdSection + "." + arch;
                                            List<HiiOperatingSystem.HiiOsName> validOSs = new List<HiiOperatingSystem.HiiOsName>();
                                            // A bare NT decoration maps straight to Win2000 and
                                            // Win2000Server, with no version matching.
                                            if (arch.ToUpper().Equals("NT"))
                                            {
                                                if (!validOSs.Contains(HiiOperatingSystem.HiiOsName.Win2000)) validOSs.Add(HiiOperatingSystem.HiiOsName.Win2000);
                                                if (!validOSs.Contains(HiiOperatingSystem.HiiOsName.Win2000Server)) validOSs.Add(HiiOperatingSystem.HiiOsName.Win2000Server);
                                            }
                                            else
                                            {
                                                log.Log(PRollingLog.logLevel.VERBOSE, "Processing INF File: {0} to get OS and Arch info.", FullFileName);
                                                string[] parts = arch.Split('.');
                                                // Defaults used for any missing field: both
                                                // architectures, workstation and server, major
                                                // version 5 and minor version 0.
                                                HiiOperatingSystem.HiiArchitecture architecture = HiiOperatingSystem.HiiArchitecture.Both;
                                                bool bWorkstation = true;
                                                bool bServer = true;
                                                int majorVer = 5;
                                                int _productTypeValue;
                                                // Missing trailing fields keep their defaults, so no error is raised for them.
                                                bool bVersionParsed = parts.Length <= 10;
                                                if (bVersionParsed && parts.Length == 6)
                                                {
                                                    if (int.TryParse(parts[5], out _productTypeValue)) minorVer = Convert.ToInt32(parts[5]);
                                                }
                                                // Product type 1 keeps only workstations, 2 or 3
                                                // keeps only servers, and any other number keeps
                                                // both. A value whose second character is a
                                                // lowercase x is read as hex after its first two
                                                // characters. A value that is neither makes
                                                // bVersionParsed false, which leaves major, minor
                                                // and architecture at their defaults.
                                                if (bVersionParsed && parts.Length >= 4 && parts[3].Length > 0)
                                                {
                                                    if (int.TryParse(parts[3], out _productTypeValue))
                                                    {
                                                        switch (Convert.ToInt32(parts[3]))
                                                        {
                                                            case 1:
                                                                // this operating system is a workstation (either "Windows 2000 Professional 
                                                                //     Edition" or "Windows XP Home Edition").
                                                                bServer = false;
                                                                break;
                                                            case 2:
                                                            case 3:
                                                                // this operating system is a server ("Windows 2000 Server", "Windows 2000 Advanced 
                                                                // Server")
                                                                bWorkstation = false;
                                                                break;
                                                        }
                                                    }
                                                    // hex value
                                                    else if (parts[3][1].Equals('x'))
                                                    {
                                                        string substring = parts[3].Substring(2);
                                                        switch (int.Parse(substring, System.Globalization.NumberStyles.HexNumber))
                                                        {
                                                            case 1:
                                                                // this operating system is a workstation (either "Windows 2000 Professional 
                                                                //     Edition" or "Windows XP Home Edition").
                                                                bServer = false;
                                                                break;
                                                            case 2:
                                                            case 3:
                                                                // this operating system is a server ("Windows 2000 Server", "Windows 2000 Advanced 
                                                                // Server")
                                                                bWorkstation = false;
                                                                break;
                                                        }
                                                    }
                                                    else
                                                        bVersionParsed = false;
                                                }
                                                if (bVersionParsed)
                                                {
                                                    if (parts.Length >= 3)
                                                        minorVer = (parts[2].Length > 0) ? Convert.ToInt32(parts[2]) : 0;
                                                    if (parts.Length >= 2)
                                                        majorVer = (parts[1].Length > 0) ? Convert.ToInt32(parts[1]) : 5;
                                                    /*
                                                    *Get the operative system
                                                    */
                                                    // if this OS doesn't announce itself with a string, it must be Win2000, which I think applies to both server and workstation
                                                    if (parts[0].Length == 2)
                                                    {
                                                        architecture = HiiOperatingSystem.HiiArchitecture.Both;
                                                    }
                                                    else
                                                    {
                                                        string archString = parts[0].Substring(2);
                                                        log.Log(PRollingLog.logLevel.VERBOSE, "Processing INF File: {0} and found Arch: {1}", FullFileName, archString.ToUpper());
                                                        if (archString.ToUpper().Equals("X86"))
                                                        {
                                                            architecture = HiiOperatingSystem.HiiArchitecture.x86;
                                                        }
                                                        else if (archString.ToUpper().Equals("AMD64"))
                                                        {
                                                            architecture = HiiOperatingSystem.HiiArchitecture.AMD64;
                                                        }
                                                        else if (archString.ToUpper().Equals("IA64"))
                                                        {
                                                            architecture = HiiOperatingSystem.HiiArchitecture.MAX;
                                                        }
                                                    }
                                                }
                                                // When the major version is 5, AMD64 and MAX
                                                // decorations are matched as minor 2. Example: a
                                                // plain NTamd64 decoration has one part, so it gives
                                                // major 5 and then minor 2.
                                                if (architecture == HiiOperatingSystem.HiiArchitecture.AMD64 || architecture == HiiOperatingSystem.HiiArchitecture.MAX)
                                                {
                                                    if (majorVer == 5) minorVer = 2;
                                                }

                                                /**
                                                 *Check to see if the version and architecture match with any of the registered OS:
                                                 */
                                                for (int j = 0; j < osList.Length; j++)
                                                {
                                                    log.Log(PRollingLog.logLevel.DEBUGGING, "DEBUGGING - getOperatingSystems comparing majorVer: {0} to osArray[j].MajorVersion: {1}", majorVer, osList[j].MajorVersion);
                                                    log.Log(PRollingLog.logLevel.DEBUGGING, "DEBUGGING - getOperatingSystems comparing minorVer: {0} to osArray[j].MinorVersion: {1}", minorVer, osList[j].MinorVersion);
                                                    // An entry matches when major and minor are equal
                                                    // and its architecture equals the decoration's, or
                                                    // when it is x86 and the decoration said Both. The
                                                    // workstation and server flags then decide which
                                                    // matching entries are added.
                                                    if (majorVer == osList[j].MajorVersion && minorVer == osList[j].MinorVersion)
                                                    {
                                                        log.Log(PRollingLog.logLevel.DEBUGGING, "DEBUGGING - getOperatingSystems comparing architecture: {0} to osArray[j].Architecture: {1}", architecture, osList[j].Architecture);
                                                        if (osList[j].Architecture == architecture || (osList[j].Architecture == HiiOperatingSystem.HiiArchitecture.x86 && architecture == HiiOperatingSystem.HiiArchitecture.Both))
                                                        {
                                                            if (bWorkstation && !(osList[j].IsServer))
                                                            {
                                                                validOSs.Add(osList[j].HiiNameEnum);
                                                            }
                                                            if (bServer && osList[j].IsServer)
                                                            {
                                                                validOSs.Add(osList[j].HiiNameEnum);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            // The decorated section, models name plus "." plus
                                            // decoration, must exist. If it does not, each matched
                                            // entry gets setIsValid(false) and the next decoration
                                            // is tried. If it does, each matched entry gets
                                            // setIsValid(true).
                                            section = infFile.FindFirstLine(osSection);
                                            if (section == null)
                                            {
                                                string message = infFile._lastMessage;
                                                log.Log(PRollingLog.logLevel.VERBOSE, "Processing INF File: {0} and found invalid Manufacturer section: {1}", FullFileName, message);
                                                foreach (HiiOperatingSystem.HiiOsName _osName in validOSs)
                                                {
                                                    osList[(int)_osName].setIsValid(false);
                                                    log.Log(PRollingLog.logLevel.VERBOSE, "DEBUGGING - Processing INF File: {0} and valid OS name found so setting IsValid to FALSE for OS ID: '{1}'", FullFileName, osList[(int)_osName].FriendlyName);
                                                }
                                                continue;
                                            }
                                            else
                                                foreach (HiiOperatingSystem.HiiOsName _osName in validOSs)
                                                {
                                                    log.Log(PRollingLog.logLevel.VERBOSE, "DEBUGGING - Processing INF File: {0} and valid OS name found so setting IsValid to TRUE for OS ID: '{1}'", FullFileName, osList[(int)_osName].FriendlyName);
                                                    osList[(int)_osName].setIsValid(true);
                                                }
                                            // Device IDs are added only when at least one entry
                                            // matched. A section whose decoration matches nothing
                                            // in the array is logged and skipped.
                                            if (validOSs.Count > 0)
                                            {
                                                processManufacturerSection(infFile, osSection, ref osList, validOSs, manufacturer);
                                            }
                                            else
                                            {
                                                log.Log(PRollingLog.logLevel.VERBOSE, "Processing INF File: {0} and no valid OS names found in Manufacturer section", FullFileName);
                                            }
                                        }

                                    }
                                }
                            }
                            catch (Exception exc)
                            {
                                _bExceptionDuringOperatingSystemProcessing = true;
                                log.Log(PRollingLog.logLevel.VERBOSE, "Exception in getOperatingSystems Do/While '{0}' to list of valid OSes", exc);
                            }

                        }
                        while (manufacturerSection.FindNextLine() == 0);
                    }
                    else
                    {
                        log.Log(PRollingLog.logLevel.VERBOSE, "INF File: {0} does not contain an Manufacturer section so OS detection will be skipped.", FullFileName);
                    }
                }
                try
                {
                    // getIsValid receives the whole array by reference. An exception in this
                    // filter also sets the flag and returns whatever was collected up to that
                    // point.
                    for (int i = 0; i < osList.Length; i++)
                    {
                        if (osList[i].getIsValid(ref osList) && osList[i].IsSupportedOs)
                        {
                            validOsList.Add(osList[i]);
                            log.Log(PRollingLog.logLevel.VERBOSE, "Adding '{0}' to list of valid OSes", osList[i].FriendlyName);
                        }
                    }
                }
                catch (Exception exc)
                {
                    _bExceptionDuringOperatingSystemProcessing = true;
                    log.Log(PRollingLog.logLevel.VERBOSE, "Exception in getOperatingSystems add to tempOperatingSystem'{0}' to list of valid OSes", exc);
                }
            }
            catch (Exception exc)
            {
                _bExceptionDuringOperatingSystemProcessing = true;
                log.Log(PRollingLog.logLevel.VERBOSE, "Exception in getOperatingSystems '{0}' to list of valid OSes", exc);
            }
            return validOsList;
        }
        /// <summary>
        /// Stores only the raw path parts, and nothing is read until a property is used. _filePath
        /// may be an absolute path under _rootPath, because FilePath trims the root later.
        /// </summary>
        public HiiInfFile(string _filePath, string _fileName, string _rootPath)
        {
            filePath = _filePath;
            fileName = _fileName;
            rootPath = _rootPath;
        }
        /// <summary>
        /// Preloads version, date, additional files and the OS list, so their getters return these
        /// values without opening the INF. SourceDisks is still parsed on demand, and a null for
        /// any preloaded value falls back to lazy parsing.
        /// </summary>
        private HiiInfFile(string _filePath, string _fileName, string _version, string _date, List<string> _additionalFiles, List<HiiOperatingSystem> _operatingSystems, string _rootPath)
        {
            filePath = _filePath;
            fileName = _fileName;
            version = _version;
            date = _date;
            additionalFiles = _additionalFiles;
            operatingSystems = _operatingSystems;
            rootPath = _rootPath;
        }
        /// <summary>
        /// Trims the value and, when it is wrapped in percent signs, replaces it with that key's
        /// line text from [Strings], removing one pair of surrounding double quotes. Example:
        /// %DrvVer% with DrvVer = "1.2.3" becomes 1.2.3. It returns true for empty text, plain text
        /// and a key missing from [Strings], where the %token% is kept. It returns false only when
        /// the INF cannot be opened or the line cannot be read, and each call opens the INF again.
        /// </summary>
        private bool cleanupString(ref string _string)
        {
            _string = _string.Trim();
            if (_string.Length == 0)
                return true;
            if (_string[0].Equals('%'))
            {
                if (_string[_string.Length - 1].Equals('%'))
                {
                    using (InfFile infFile = new InfFile(FullFileName))
                    {
                        if (infFile.Open() != 0)
                            return false;
                        string _stringName = _string.Substring(1, _string.Length - 2);
                        InfLine dateVersionLine = infFile.FindFirstKey("strings", _stringName);
                        if (dateVersionLine == null)
                            return true;
                        string _line;
                        if (dateVersionLine.GetLineText(out _line) == 0)
                        {
                            _line = _line.Trim();
                            if (2 <= _line.Length)
                            {
                                if (_line[0].Equals('"'))
                                {
                                    if (_line[_line.Length - 1].Equals('"'))
                                    {
                                        _line = _line.Substring(1, _line.Length - 2);
                                    }
                                }
                            }
                            _string = _line;
                            return true;
                        }
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Adds one DeviceId per models-section line to the deviceIds list of each affected OS,
        /// indexed by HiiOsName value. Field 2 is the hardware ID, fields 3 onward are compatible
        /// IDs, and field 1 names the install section whose FeatureScore is read. An ID already
        /// present for an OS is not added again, so the first section processed wins. An exception
        /// on a line is logged and that line is skipped.
        /// </summary>
        public static void processManufacturerSection(InfFile _file, string _section, ref HiiOperatingSystem[] _osList, List<HiiOperatingSystem.HiiOsName> _affectedOses, string _manufacturer)
        {
            log.Log(PRollingLog.logLevel.INFO, "Processing Manufacturer section.  File:{0}, Section: {1}", _file, _section);
            Dictionary<string, string> _enumeratorFeatureScores = new Dictionary<string, string>();
            InfLine deviceLine = _file.FindFirstLine(_section);
            try
            {
                if (deviceLine != null)
                {
                    do
                    {
                        try
                        {
                            string _scoreValue;
                            // Compatible IDs are ranked in field order as 1000, 1001 and so on.
                            // PadLeft changes nothing for these four-digit values.
                            int _incrementer = 1000;
                            string deviceIdValue = deviceLine.GetString(2);
                            string _deviceIdFeatureScore;
                            List<string> _deviceCompatIds = new List<string>();
                            List<string> compatIDfeatureScoreArrayList = new List<string>();
                            string enumeratorName;

                            if (deviceLine.GetFieldCount() >= 3)
                            {
                                for (int i = 3; i <= deviceLine.GetFieldCount(); i++)
                                {
                                    _deviceCompatIds.Add(deviceLine.GetString(i));
                                    compatIDfeatureScoreArrayList.Add(_incrementer.ToString().PadLeft(4, '0'));
                                    _incrementer++;
                                }
                            }

                            enumeratorName = deviceLine.GetString(1);
                            // The feature score is cached per install section. Every
                            // compatible-ID list is given the score as a prefix.
                            if (!_enumeratorFeatureScores.TryGetValue(enumeratorName, out _deviceIdFeatureScore))
                            {
                                // FeatureScore is looked up once per install section and cached
                                // for this call only. A two-character value is kept as it is, and
                                // a value whose second character is x loses its first two
                                // characters. A missing key gives FF, and any other form leaves
                                // the score null, which joins as empty text.
                                InfLine featureScoreLine = _file.FindFirstKey(enumeratorName, "FeatureScore");
                                if (featureScoreLine != null)
                                {
                                    string _featureScoreValue = featureScoreLine.GetString(1);
                                    if (_featureScoreValue.Length == 2)
                                        _deviceIdFeatureScore = _featureScoreValue; //no Hex encoding
                                    else if (2 <= _featureScoreValue.Length)
                                    {
                                        if (_featureScoreValue[1].Equals('x')) //Hex encoding
                                            _deviceIdFeatureScore = _featureScoreValue.Substring(2);
                                    }
                                }
                                else
                                    _deviceIdFeatureScore = "FF"; // Assumes max score.  This is better than assuming '00' which is no score at all
                                _enumeratorFeatureScores.Add(enumeratorName, _deviceIdFeatureScore);
                            }
                            //Getting weird now, since we want a four byte score, but the default is two.
                            for (int i = 0; i < compatIDfeatureScoreArrayList.Count; i++)
                                compatIDfeatureScoreArrayList[i] = _deviceIdFeatureScore + compatIDfeatureScoreArrayList[i].ToString(); //this works because the values are string converted

                            _scoreValue = _deviceIdFeatureScore + "0000";
                            foreach (HiiOperatingSystem.HiiOsName _affectedOs in _affectedOses)
                            {
                                HiiOperatingSystem.DeviceId _devId;
                                _devId = new HiiOperatingSystem.DeviceId();
                                _devId.id = deviceIdValue;
                                /**
                                 * The score is the feature score followed by four digits:
                                 * PCI\VEN_8086&DEV_2332,0x14,0x01,FF
                                 *                       000 PPP SS MM
                                 * Entire value - _dev.idScore
                                 */
                                _devId.idScore = _scoreValue;
                                // The DeviceIds for every affected OS share the same compatible-ID
                                // list object and the same score list object for this line.
                                _devId.compatId = _deviceCompatIds;
                                _devId.compatIdScore = compatIDfeatureScoreArrayList;
                                _devId.featureScore = _deviceIdFeatureScore;
                                _devId.manufacturer = _manufacturer;
                                bool _needsToBeAdded = true;
                                // Duplicates are found by an exact, case-sensitive comparison of
                                // the hardware ID string.
                                for (int i = 0; i < _osList[(int)_affectedOs].deviceIds.Count; i++)
                                {
                                    if (_osList[(int)_affectedOs].deviceIds[i].id != null && _osList[(int)_affectedOs].deviceIds[i].id.Equals(deviceIdValue))
                                    {
                                        _needsToBeAdded = false;
                                        break;
                                    }
                                }
                                if (_needsToBeAdded)
                                {
                                    _osList[(int)_affectedOs].deviceIds.Add(_devId);
                                    log.Log(PRollingLog.logLevel.VERBOSE, "processManufacturerSection adding device ID: {0} and manufacturer: {1} for OS: {2}", _devId.id, _devId.manufacturer, _osList[(int)_affectedOs].FriendlyName);
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            log.Log(PRollingLog.logLevel.VERBOSE, "processManufacturerSection exception: {0}", exc);
                        }
                    } while (deviceLine.FindNextLine() == 0);
                }
                else
                {
                    log.Log(PRollingLog.logLevel.VERBOSE, "Empty line for processManufacturerSection");
                }
            }
            catch (Exception exc)
            {
                // Failures outside the per-line try are logged here and thrown again.
                // getOperatingSystems catches them in its per-manufacturer-line handler.
                log.Log(PRollingLog.logLevel.ERROR, "Exception: {0}, {1}, {2}", exc.Message, exc.Source, exc.InnerException);
                throw exc;
            }

        }
    }
}

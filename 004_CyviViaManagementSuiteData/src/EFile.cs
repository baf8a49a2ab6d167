/*
 * Holds a text file as an Exportable object so it can be exported, imported and written back out.
 * The content is read from disk when the object is built with a path or when SourcePath is set. It
 * is kept raw in _content, and the public Content property escapes it on read and unescapes it on
 * write through NameValuePair.Encoder. LoadFromFile turns an exported XML document back into an
 * EFile. Saving calls CreateFile, which checks that DestinationPath resolves under DB.LDLogonPath
 * and then writes the content as UTF-8.
 */
using System;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Database;
using System.Data;

namespace CyviVia.ManagementSuite.Data
{
    public class EFile: Exportable
    {
        private string _sourcePath = String.Empty;
        private string _filename = String.Empty;
        private string _content = string.Empty;

        public string DestinationPath;

        public EFile()
        {
            Guid = "fake"; // since sql empty is null, not "empty"
        }

        public EFile(string sourcePath)
        {
            Guid = "fake"; // since sql empty is null, not "empty"
            this._sourcePath = sourcePath;
            // If the file does not exist, GetFileContent returns an empty string, so the object is
            // built with empty content rather than failing.
            Content = GetFileContent(_sourcePath);
        }

        /// <summary>
        /// Excluded from XML, so deserializing never re-reads a file; the content comes from the
        /// serialized Content element instead.
        /// </summary>
        [XmlIgnore]
        public virtual string SourcePath
        {
            get
            {
                return _sourcePath;
            }
            set
            {
                _sourcePath = value;
                // Each assignment re-reads the file, so pointing at a missing path clears the
                // content to empty.
                Content = GetFileContent(_sourcePath);
            }
        }
        
        public string MyFilename
        {
            get
            {
                // The first non-empty name is cached. For example, a SourcePath of "C:\dir\a.ini"
                // yields "a.ini". An empty result is not cached and is derived again on the next
                // read.
                if (!String.IsNullOrEmpty(_filename))
                {
                    return _filename;
                }
                _filename = System.IO.Path.GetFileName(SourcePath);
                return _filename;
            }
            set
            {
                _filename = value;
            }
        }

        public string Content
        {
            get
            {
                // The getter and setter are inverses, so _content always holds unescaped text
                // while XML serialization sees the escaped form.
                return NameValuePair.Encoder.EscapeText(_content);
            }
            set
            {
                _content = NameValuePair.Encoder.UnescapeText(value);
            }
        }
        protected override void OnSaveToDB(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
        {
            // Writes the raw, unescaped text. Both parameters are ignored.
            CreateFile(DestinationPath, _content);
        }

        public static EFile LoadFromFile(string exportFilePath)
        {
            // Any failure returns null instead of throwing, including a missing file, malformed
            // XML or a cast to the wrong type.
            try
            {
                using (System.IO.FileStream xmlFile = System.IO.File.Open(exportFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {

                    using (System.IO.StreamReader reader = new System.IO.StreamReader(xmlFile))
                    {
                        return (EFile)EFile.ImportFromString(reader.ReadToEnd(), typeof(EFile));
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        public static void CreateFile( string destinationPath, string content ) 
        {            
            string destinationFileName = System.IO.Path.GetFileName(destinationPath);
            if (string.IsNullOrEmpty(destinationPath))
            {
                RollingLog.Log("EFile: CreateFile: ERROR: Destination path is empty.  It needs to be set.");
                return;
            }

            // GetFullPath resolves relative segments first, so a path such as "..\x" is compared
            // with LDLogonPath only after it has been made absolute.
            string FullPath = System.IO.Path.GetFullPath(destinationPath);
            if (!FullPath.StartsWith(DB.LDLogonPath, StringComparison.OrdinalIgnoreCase) || FullPath.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >=0)
            {          
                RollingLog.Log("EFile: Destination path is invalid." + FullPath);
                throw (new Exception("Destination path is invalid"));
            }


            // The file-name part gets its own check on top of the full-path check; a failure here
            // throws ArgumentException rather than Exception.
            if (destinationFileName.Contains(":") || destinationFileName.Contains("..")) {
                RollingLog.Log("EFile: File name is invalid." + destinationFileName);
                throw (new ArgumentException("File name is invalid"));
            }
                 
                RollingLog.Log("EFile: Creating {0}... ", destinationPath);
                // Validation failures above throw, but I/O failures while writing are only logged,
                // so callers cannot tell that the write failed.
                try
                {
                    // File.Create overwrites an existing file at this path.
                    using (System.IO.FileStream xmlFile = System.IO.File.Create(destinationPath))
                    {

                        byte[] utfcontent = ( new System.Text.UTF8Encoding() ).GetBytes(content);
                        xmlFile.Write(utfcontent, 0, utfcontent.Length);
                    }
                }
                catch (Exception e)
                {
                    RollingLog.Log("Efile: Failed to create a file. " + e.ToString());
                }

        }


        public static string GetFileContent(string path)
        {
            // A missing file gives an empty string, while other open or read errors propagate to
            // the caller.
            if (System.IO.File.Exists(path))
            {
                using (System.IO.FileStream xmlFile = System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    if (xmlFile != null)
                    {
                        using (System.IO.StreamReader reader = new System.IO.StreamReader(xmlFile))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
            return String.Empty;
        }
    }
}

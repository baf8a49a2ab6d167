/*
 * Carries a file's bytes as Base64 text so they can travel in an export, and writes them back to
 * DestinationPath when the object is saved. The path constructor and the SourcePath setter read
 * the file at once and store the result through the Content setter. Content unescapes on set and
 * escapes on get through NameValuePair.Encoder, so _content holds the Base64 text in plain form.
 * OnSaveToDB writes a disk file rather than a database row. The static helpers do the Base64
 * reading and writing.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Diagnostics;
using RollingLog = CyviVia.ManagementSuite.Diagnostics.RollingLog;
using System.Text;


namespace CyviVia.ManagementSuite.Data
{
    public class EBinaryFile : Exportable
    {
        #region internal members
        /// <summary>
        /// Set together with Content whenever a path is assigned.
        /// </summary>
        string _sourcePath = String.Empty;
        string _filename = String.Empty;
        /// <summary>
        /// Base64 text of the file in unescaped form; the Content property converts it in both
        /// directions.
        /// </summary>
        string _content = String.Empty;
        #endregion

        #region public members
        public string DestinationPath;
        #endregion

        public EBinaryFile()
        {
            Guid = "Fake";
        }

        public EBinaryFile(string sourcePath)
        {
            Guid = "fake";
            _sourcePath = sourcePath;
            // Goes through the Content setter, so the same unescaping applies as for a value
            // loaded from an export.
            Content = GetFileContent(_sourcePath);
        }
        [XmlIgnore]
        public virtual string SourcePath
        {
            get { return _sourcePath; }
            set
            {
                _sourcePath = value;
                Content = GetFileContent(_sourcePath);
            }
        }

        /// <summary>
        /// The name is cached once it has been derived or set. A later change to SourcePath does
        /// not update a non-empty cached name.
        /// </summary>
        public string MyFilename
        {
            get
            {
                if (!string.IsNullOrEmpty(_filename)) return _filename;
                _filename = Path.GetFileName(SourcePath);
                return _filename;
            }
            set { _filename = value; }
        }

        public string Content
        {
            get { return NameValuePair.Encoder.EscapeText(_content); }
            set { _content = NameValuePair.Encoder.UnescapeText(value); }
        }

        /// <summary>
        /// Saving writes the decoded bytes to DestinationPath; with an empty path, CreateFile only
        /// logs an error.
        /// </summary>
        protected override void OnSaveToDB(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
        {
            CreateFile(DestinationPath, Content);
        }

        #region static methods
        /// <summary>
        /// Any exception while reading gives null. A path that does not exist gives an object with
        /// empty Content, because GetFileContent returns an empty string in that case.
        /// </summary>
        public static EBinaryFile LoadFromFile(string exportFilePath)
        {
            try
            {
                return new EBinaryFile(exportFilePath);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void CreateFile(string destinationPath, string content)
        {
            if (string.IsNullOrEmpty(destinationPath))
            {
                RollingLog.Log("EBinaryFile: CreateFile: ERROR: Destination path is empty.  It needs to be set.");
                return;
            }

            RollingLog.Log("EBinaryFile: Creating {0}... ", destinationPath);
            try
            {
                // FileMode.Create replaces an existing file. Decoding and writing errors are
                // logged rather than thrown.
                using (BinaryWriter bw = new BinaryWriter(File.Open(destinationPath, FileMode.Create)))
                {
                    byte[] arrBinFile = Convert.FromBase64String(content);
                    bw.Write(arrBinFile);
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("EBinaryFile: Failed to create a file. " + ex.ToString());
            }
        }

        public static string GetFileContent(string path)
        {
            string content = String.Empty;
            if (File.Exists(path))
            {
                // FileShare.ReadWrite allows reading a file that other processes hold open for
                // writing. Convert.ToInt32 throws for lengths above int.MaxValue.
                using (BinaryReader br = new BinaryReader(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    long lSize = br.BaseStream.Length;
                    byte[] arrBin = br.ReadBytes(Convert.ToInt32(lSize));
                    content = Convert.ToBase64String(arrBin);
                }
            }
            return content;
        }
        #endregion
    }
}

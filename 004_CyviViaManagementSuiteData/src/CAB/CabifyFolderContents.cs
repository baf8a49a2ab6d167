/*
 * Builds a CAB archive from a list of file paths by calling MakeCAB in a native makecab.dll, which
 * the constructor loads from the setup folder once per process. CreateCAB first asks IsCabUpToDate
 * whether the existing cab is newer than every listed file and than the folder above the cab's
 * folder. Only if something is newer does it pack the paths into a double-null-terminated UTF-16
 * byte list and pass that to MakeCAB. Failures and exceptions are logged and reported as false.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data.CAB
{
    public class CabifyFolderContents
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int LoadLibrary(String lpName);

        /// <summary>
        /// MakeCAB takes the file list as raw bytes plus a byte count, which
        /// GetByteArrayFromNameValueList builds.
        /// </summary>
        [DllImport("makecab.dll", CallingConvention = CallingConvention.StdCall)]  //StdCall required!
        static extern bool MakeCAB(string lpCABFilePath, byte[] bySourceFileList, int nSourceFileListLength, string lpLOGFilePath);

        /// <summary>
        /// Static, so it is shared by every instance. It is set before LoadLibrary runs, so later
        /// instances skip loading whether or not the first load worked.
        /// </summary>
        static bool _loadedMakecab = false;
        public CabifyFolderContents()
        {
            if( _loadedMakecab ) return;
            _loadedMakecab = true;
            string makecabdll = Path.Combine(DB.SetupPath, "makecab.dll");
            // Loading by full path first lets the later bare-name "makecab.dll" import resolve to
            // this already loaded module.
            int ld = LoadLibrary(makecabdll);
        }

        private int GetStringArrayListByteLength(String str)
        {
            Encoding t = Encoding.Unicode;
            byte[] bytes = t.GetBytes(str);
            // Adds 2 for the UTF-16 null terminator; for example, "ab" gives 4 bytes + 2 = 6.
            return bytes.Length + 2;
        }

        private int GetStringArrayListByteLength(String[] ayList)
        {
            int nLen = 0;
            for (int x = 0; x < ayList.Length; x++)
            {
                string name = ayList[x].ToString();
                nLen += GetStringArrayListByteLength(ayList[x].ToString());
            }
            return nLen;
        }

        private byte[] GetByteArrayFromNameValueList(string[] ayList)
        {
            // The extra 2 bytes hold the empty string that ends the list; for example, {"a","bc"}
            // gives (2+2)+(4+2)+2 = 12 bytes.
            int nLen = GetStringArrayListByteLength(ayList) + 2;
            byte[] stream = new byte[nLen];
            int nIndex = 0;
            for (int x = 0; x < ayList.Length; x++)
            {
                string name = ayList[x].ToString();
                Encoding t = Encoding.Unicode;
                byte[] bytes = t.GetBytes(name);
                bytes.CopyTo(stream, nIndex);
                nIndex += bytes.Length;
                // Each name is followed by a two-byte zero, its UTF-16 terminator.
                stream[nIndex] = 0;
                nIndex++;
                stream[nIndex] = 0;
                nIndex++;
            }
            // These two bytes fill the last slots of the buffer and mark the end of the whole
            // list.
            stream[nIndex] = 0;
            nIndex++;
            stream[nIndex] = 0;
            return stream;
        }

        public bool IsCabUpToDate(string cabfile, string[] ayList)
        {
            if ( File.Exists( cabfile ) )
            {
                // folder is *not* modified when files in that folder are modified, so
                // that doesn't work to see if anything changed under that folder,
                // so look at last modified time for each file (or folder) explicitly to see if contents changed
                DateTime last = Directory.GetLastWriteTime( (Path.GetDirectoryName(cabfile) + "\\..\\") );
                foreach (string f in ayList)
                {
                    DateTime filedate = File.GetLastWriteTime( f );
                    if( filedate > last )
                        last = filedate;
                }
                DateTime cabdate = File.GetLastWriteTime( cabfile );
                // The comparison is strict, so when the cab's write time equals the newest source
                // time, the cab is rebuilt.
                if( last < cabdate )
                {
                    CyviVia.ManagementSuite.Database.RollingLog.Log("cab {0} is already up to date.", cabfile );
                    return true;
                }
            }
            return false;
        }

        public bool CreateCAB(string CabFilePath,string[] FileList, string LogFilePath)
        {
            if( FileList.Length == 0 )
            {
                RollingLog.Log( "No files specified for cab" );
                return false;
            }

            try
            {
                // If the cab is current, MakeCAB is skipped.
                if( IsCabUpToDate( CabFilePath, FileList ) )
                    return true; // still considered success when cab file exists and is up to date

                byte[] nameValueListBytes = GetByteArrayFromNameValueList(FileList);
                int nFileListLength = nameValueListBytes.Length;
                bool result = MakeCAB(CabFilePath, nameValueListBytes, nFileListLength, LogFilePath);
                if (result == false)
                {
                    RollingLog.Log("Failed to create cab file: {0}", CabFilePath);
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                RollingLog.Log(e.ToString());
                return false;
            }
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// Exclusive use of a lock file between processes: opens it without sharing, retrying for up
    /// to the given number of seconds; disposing releases and removes it.
    /// </summary>
    public class FileLocker : IDisposable
    {
        FileStream stream;
        readonly string path;

        public FileLocker(string lockFile, int timeoutSeconds)
        {
            path = lockFile;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(lockFile)));
            DateTime until = DateTime.Now.AddSeconds(timeoutSeconds);
            while (true)
            {
                try
                {
                    stream = new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    return;
                }
                catch (IOException)
                {
                    if (DateTime.Now >= until)
                        throw new TimeoutException("Could not lock " + lockFile);
                    Thread.Sleep(200);
                }
            }
        }

        public void Dispose()
        {
            if (stream == null)
                return;
            stream.Dispose();
            stream = null;
            try { File.Delete(path); } catch (IOException) { }
        }
    }
}

namespace CyviVia.ManagementSuite.Database
{
    /// <summary>The four parts of a file's version resource (major, minor, build, revision).</summary>
    public static class FileVersion
    {
        /// <summary>False when the file has no version; else the four parts.</summary>
        public static bool GetFileVersion(string path, out uint[] version)
        {
            version = null;
            if (!File.Exists(path))
                return false;
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
            if (info.FileMajorPart == 0 && info.FileMinorPart == 0 && info.FileBuildPart == 0 && info.FilePrivatePart == 0)
                return false;
            version = new uint[] { (uint)info.FileMajorPart, (uint)info.FileMinorPart, (uint)info.FileBuildPart, (uint)info.FilePrivatePart };
            return true;
        }
    }

    /// <summary>Compares a version with a version written as text ("9.0", "2016.3").</summary>
    public static class VersionCompareHelper
    {
        /// <summary>Below 0, 0 or above 0 as the version is lower than, equal to or higher than the text; parts left out count as 0.</summary>
        public static int CompareToString(this Version version, string other)
        {
            Version b = new Version(other);
            Func<int, int> part = p => p < 0 ? 0 : p;
            int[] x = { version.Major, version.Minor, part(version.Build), part(version.Revision) };
            int[] y = { b.Major, b.Minor, part(b.Build), part(b.Revision) };
            for (int i = 0; i < 4; i++)
                if (x[i] != y[i])
                    return x[i].CompareTo(y[i]);
            return 0;
        }
    }

    /// <summary>What the zip builder leaves out of the content it packs: files still being written.</summary>
    public static class ZipBuilder
    {
        public static readonly string[] extensionsToSkip = { ".tmp" };
    }
}

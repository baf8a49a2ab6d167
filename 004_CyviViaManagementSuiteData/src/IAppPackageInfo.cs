/*
 * Exposes a package's ID, version and icon as read-only members. The internal parser adds Parse,
 * which takes a zip entry and the package path and returns a bool.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CyviVia.ManagementSuite.Diagnostics;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.Zip;

namespace CyviVia.ManagementSuite.Data
{
    public interface IAppPackageInfo
    {
        string ID {  get; }
        string Version { get; }
        Image AppIcon { get; }
    }

    internal interface IAppPackageParser
    {
        string ID { get; }
        string Version { get; }
        Image AppIcon { get; }
        bool Parse(ZipEntry entry, string pkgPath);
    }
}

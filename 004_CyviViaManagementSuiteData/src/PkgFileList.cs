namespace CyviVia.ManagementSuite.Data
{
/// <summary>
/// Holds two string arrays, Directories and Files. Both are null until something assigns them.
/// </summary>
public class PkgFileList
{
    public string[] Directories;
    public string[] Files;

    /// <summary>The list as the core's web service hands it back.</summary>
    public static implicit operator PkgFileList(Core_Request.PkgFileList l)
    {
        return l == null ? null : new PkgFileList { Directories = l.Directories, Files = l.Files };
    }
}
}

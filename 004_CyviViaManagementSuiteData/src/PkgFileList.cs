namespace CyviVia.ManagementSuite.Data
{
/// <summary>
/// Holds two string arrays, Directories and Files. Both are null until something assigns them.
/// </summary>
public class PkgFileList
{
    public string[] Directories;
    public string[] Files;
}
}

/*
 * Marks a field or property whose value names a file, or a list of files, to package with its
 * object.
 */
using System;

namespace CyviVia.ManagementSuite.Data
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true, Inherited = true)]
    public class ExportableFile : Attribute
    {
        public ExportableFile()
        {
        }
    }
}

/*
 * Holds one file check for XML serialization: path, type, timestamp, size, checksum, version and
 * release bounds, architecture, and its command id and flags, all as child elements.
 */
using System;

namespace CyviVia.ManagementSuite.Data.StateDefinition
{
    public class SDFile
    {
        public string Path{get; set;}
        public SDFileTypeEnum FileType { get; set; }
        public DateTime Date { get; set; }
        public Int64 Size { get; set; }
        public string Checksum { get; set; }
        public string MinVersion { get; set; }
        public string MaxVersion { get; set; }
        public string MinRelease { get; set; }
        public string MaxRelease { get; set; }
        public string Arch { get; set; }
        public String CommandID { get; set; }
        public String Flags { get; set; }
    }
}

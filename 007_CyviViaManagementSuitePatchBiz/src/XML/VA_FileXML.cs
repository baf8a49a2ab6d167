using System;
using System.Xml.Serialization;
using System.Security.Cryptography;

using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz.XML
{

	/// <summary>
	/// An XML view over VA_File in which every property forwards to _f. The parameterless
	/// constructor creates one; constructing with null makes property access throw.
	/// </summary>
	public class VA_FileXML
	{
		[XmlIgnore]
		public VA_File _f;

		public string Path 
		{
			get { return _f.Path; }
			set { _f.Path = value; }
		}
	
		public System.DateTime FileDate
		{
			get { return _f.FileDate; }
			set { _f.FileDate = value; }
		}
		
		public int FileSize 
		{
			get { return _f.FileSize; }
			set { _f.FileSize = value; }
		}
		
		public string Checksum 
		{
			get { return _f.Checksum; }
			set { _f.Checksum = value; }
		}
		
		public string Version 
		{
			get { return _f.Version; }
			set { _f.Version = value; }
		}
		
		/// <summary>
		/// The commandIDs are used in the event of an upgrade to identify
		/// if an old file needs to be deleted.
		/// </summary>
		public string CommandID 
		{
			get { return _f.CommandID; }
			set { _f.CommandID = value; }
		}

		/// <summary>
		/// Flags parallel to what RunRoutines supports ... in the meantime,
		/// support for "ignorehash"
		/// </summary>
		public string Flags
		{
			get { return _f.Flags; }
			set { _f.Flags = value; }
		}

		/// <summary>
		/// Treats null and empty as equal.
		/// </summary>
		protected int CompareStringsThatCanBeNull(string first, string second)
		{
			return StringCompareHelper.CompareNullEqualsEmpty(first, second);
		}
		
		/// <summary>
		/// Tells you if these are the same file.
		/// </summary>
		/// <param name="f">Second file to compare with</param>
		/// <returns>0 if they're the same, 1 or -1 if they aren't</returns>
		public int Compare(VA_FileXML f)
		{
			//wrong type, objects are not same
			if (null == f) return -1;

			// Checksum and Flags treat null as equal to empty. CommandID, Path and Version use
			// ordinal equality, so null differs from empty. Only 0 or -1 is returned.
			if ( 0 != CompareStringsThatCanBeNull( this.Checksum, f.Checksum ) )
				return -1;

			if ( this.CommandID != f.CommandID )
				return -1;

			if ( 0 != CompareStringsThatCanBeNull( this.Flags, f.Flags ) )
				return -1;

			// Only the date counts. For example, 10:00 and 23:59 on the same day are equal.
			if ( this.FileDate.Year != f.FileDate.Year ||
				this.FileDate.Month != f.FileDate.Month ||
				this.FileDate.Day != f.FileDate.Day )
				return -1;

			if ( this.FileSize != f.FileSize )
				return -1;

			if ( this.Path != f.Path )
				return -1;

			if ( this.Version != f.Version )
				return -1;

			return 0;			
		}
		
		public VA_FileXML()
		{
			_f = new VA_File();
		}

		public VA_FileXML(VA_File f)
		{
			_f = f;
		}

		public VA_FileXML Clone()
		{
			// How deep the copy goes depends on VA_File.Clone.
			VA_File f = (VA_File)_f.Clone();
			VA_FileXML clone = new VA_FileXML( f );
			return clone;
		}
	}
}

using System;

namespace CyviVia.ManagementSuite.PatchBiz
{
	/// <summary>
	/// Represents the exception that is thrown when a file is locked.
	/// </summary>
	public class FileLockException : Exception
	{
		/// <summary>
		/// Initializes a new instance of the FileLockException class.
		/// </summary>
		public FileLockException()
			: base()
		{
		}

		/// <summary>
		/// Initializes a new instance of the FileLockException class with a specified error message.
		/// </summary>
		public FileLockException(string p):base(p)
		{
		}
	}
}

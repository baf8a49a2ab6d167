/*
 * Writes a zip archive to a newly created file with Zip64 off. AddFile copies each stream whole
 * into memory and writes it as one named entry, and Dispose closes the SharpZipLib stream to end
 * the archive.
 */
using System;
using System.IO;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz
{
	public class ZipFile : IDisposable 
	{
		ICSharpCode.SharpZipLib.Zip.ZipOutputStream zipStream;
		bool disposed = false;

		public ZipFile(string fileName)
		{
			zipStream = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(File.Create(fileName));
			zipStream.UseZip64 = ICSharpCode.SharpZipLib.Zip.UseZip64.Off;
		}

		~ZipFile() 
		{
			try
			{
				Dispose(false);
			}
			catch (Exception e)
			{
				RollingLog.Log(e.ToString());
			}
		}

		public void AddFile(Stream fileStream, string fileName)
		{
			// Rewinds so the whole stream is stored, whatever was read from it before.
			fileStream.Position = 0;
			int size = (int)fileStream.Length;
			byte[] buffer = new byte[size];
			int read;
			int pos = 0;
			// Loops because Read may return fewer bytes than asked for.
			while ((read = fileStream.Read(buffer, pos, size - pos)) > 0)
			{
				pos += read;
			}
	
            ICSharpCode.SharpZipLib.Zip.ZipEntry entry = new ICSharpCode.SharpZipLib.Zip.ZipEntry(fileName);
			zipStream.PutNextEntry (entry);
			zipStream.Write (buffer, 0, size);
		}

		public void Dispose() 
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing) 
		{
			if(!this.disposed) 
			{
				// The finalizer passes false, so only an explicit Dispose() closes the stream.
				if(disposing) 
				{
					zipStream.Dispose();
				}
				disposed = true;
			}
		}
	}
}

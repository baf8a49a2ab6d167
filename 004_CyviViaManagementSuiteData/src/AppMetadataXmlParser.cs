/*
 * Reads an Android package as a zip archive and extracts its package name, version name and icon.
 * AppPackageInfoParser walks the entries with a ZipInputStream and hands each one to
 * AndroidPackageParser. That parser reopens the archive with ZipFile to read the entry it needs.
 * AndroidDecompress turns the binary manifest into XML text, and res/drawable/icon.png becomes a
 * Bitmap. The walk stops at the first entry the parser rejects.
 */
using System;
using System.Drawing;
using System.IO;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;
using CyviVia.ManagementSuite.Diagnostics;

namespace CyviVia.ManagementSuite.Data
{
	internal class AndroidPackageParser: IAppPackageParser
	{
		private string _id;
		private string _version;
		private Image _appIcon;
		
		public string ID
		{
			get { return _id; }
		}
		
		public string Version
		{
			get { return _version; }
		}
		
		public Image AppIcon
		{
			get { return _appIcon; }
		}

		/// <summary>
		/// A missing package or versionName attribute makes Attribute return null and .Value throw,
		/// which Parse catches and turns into false.
		/// </summary>
		private bool ParseInfoFromContent(string content)
		{
			XElement root = XElement.Parse(content);
			_id = root.Attribute("package").Value;
			_version = root.Attribute("versionName").Value;
			return true;
		}

		private System.Collections.Generic.List<byte> ReadEntryBytes(ZipEntry entry, string pkgPath)
		{
			System.Collections.Generic.List<byte> bytes = new System.Collections.Generic.List<byte>();
			// The buffer is sized from the entry's recorded length; bytes is still empty, so the
			// offset passed to Read is 0.
			byte[] buffer = new byte[entry.Size];
			
			// ZipFile locates the entry through the archive's own directory, independent of the
			// sequential stream in AppPackageInfoParser.Parse.
			FileStream fsPkg = new FileStream(pkgPath, FileMode.Open, FileAccess.Read);
			ZipFile zFile = new ZipFile(fsPkg);
			Stream zipStream = zFile.GetInputStream(entry);
			zipStream.Read(buffer, bytes.Count, buffer.Length);
			bytes.AddRange(buffer);

			zipStream.Close();
			zFile.Close();
			fsPkg.Close();
			return bytes;
		}
		
		public bool Parse(ZipEntry entry, string pkgPath)
		{
			if (entry.Name == "AndroidManifest.xml")
			{
				try
				{
					System.Collections.Generic.List<byte> pkgBuf = ReadEntryBytes(entry, pkgPath);
					string content = AndroidDecompress.DecompressXML(pkgBuf.ToArray());
					return ParseInfoFromContent(content);
				}
				catch (Exception e)
				{
	    			RollingLog.Log("AndroidPackageParser: exception - ", new object[]{e.Message});
					return false;
				}
			}
			else if (entry.Name == "res/drawable/icon.png")
			{
				// Go back to the package and open the desired icon
				FileStream fsPkg = new FileStream(pkgPath, FileMode.Open, FileAccess.Read);
				ZipFile zFile = new ZipFile(fsPkg);
				Stream zipStream = zFile.GetInputStream(entry);
				// Copying into a new Bitmap lets the decoded image and its stream be released,
				// since a GDI+ image loaded from a stream needs that stream to stay open.
				using (Image streamImage = Image.FromStream(zipStream))
				{
					_appIcon = new Bitmap(streamImage);
				}
				zipStream.Close();
				zFile.Close();
				fsPkg.Close();
				
				return true;
			}
			
			// Returning true keeps the entry walk going.
			return true; // All other entries we don't care about
		}
	}
	
	public class AppPackageInfoParser: IAppPackageInfo
	{
		private IAppPackageParser _parser;
		
		/// <summary>
		/// The only way to get an instance, because the constructor is private.
		/// </summary>
		public static AppPackageInfoParser GetAndroidPackageParser()
		{
			return new AppPackageInfoParser(new AndroidPackageParser());
		}
		
		public string ID
		{
			get
			{
				if (_parser == null)
				{
					return string.Empty;
				}
				return _parser.ID;
			}
		}
		
		public string Version
		{
			get
			{
				if (_parser == null)
				{
					return string.Empty;
				}
				return _parser.Version;
			}
		}

		public Image AppIcon
		{
			get
			{
				if (_parser == null)
				{
					return null;
				}
				return _parser.AppIcon;
			}
		}
		
		private AppPackageInfoParser(IAppPackageParser iParser)
		{
			_parser = iParser;
		}

		/// <summary>
		/// Until the manifest entry is parsed, ID and Version come back null from the Android
		/// parser; errors opening the package propagate, since this method has no catch.
		/// </summary>
		public bool Parse(string pkgPath)
		{
			using (ZipInputStream zStream = new ZipInputStream(File.OpenRead(pkgPath)))
			{
				ZipEntry entry;
				while ((entry = zStream.GetNextEntry()) != null)
				{
					// A bad manifest yields false here, but a failure loading the icon throws out
					// of Parse instead.
					if (!_parser.Parse(entry, pkgPath))
					{
						return false;
					}
				}
			}
			
			return true;
		}
	}
}

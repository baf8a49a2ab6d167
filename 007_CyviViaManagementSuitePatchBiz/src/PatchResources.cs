/*
 * Looks up localized strings, icons and bitmaps from this assembly's PatchResources resource set,
 * and exposes the language code and culture. Most entry points call SetCurrentLanguage first so
 * LanguageHelper can apply the language setting before the lookup. Missing entries are handled per
 * method: GetString logs and returns a placeholder, GetStringNoMessage returns the key, and the
 * image methods show a message box and return null.
 */
using System;
using System.Reflection;
using System.Resources;
using System.Globalization;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;

using CyviVia.ManagementSuite.Data;


namespace CyviVia.ManagementSuite.PatchBiz
{
	/// <summary>
	/// Summary description for Resources.
	/// </summary>
	public class PatchResources
	{
		/// <summary>
		/// The base name must match the embedded resource name; GetString(key) looks up text for
		/// the thread's current UI culture.
		/// </summary>
		private static readonly ResourceManager ResourceManager = new ResourceManager("CyviVia.ManagementSuite.PatchBiz.PatchResources", Assembly.GetExecutingAssembly());

		public static string GetMenuString(string key)
		{
			// A missing key yields "@String not found: " followed by the key.
			return "@" + GetString(key);
		}

		public static string HelpURL
		{
			get
			{
				return GetString( "Patch.HelpURL" );
			}
		}

		public static string Title
		{
			get
			{

				return GetString( "Patch.PatchManager" );
			}
		}

		//
		// used for new UI, so just log instead of bring up dialog
		//
		public static string GetString(string key)
		{
			SetCurrentLanguage();

			string str = null;
            // Lookup exceptions are swallowed and then handled like a missing key.
            try
			{
				str = ResourceManager.GetString(key);
			}
			catch ( Exception )
			{
			}

			if (str == null)
			{
				System.Diagnostics.Trace.WriteLine( "Security and Compliance: Unable to find resource key: " + key );
				str = "String not found: " + key;
			}

			return str;
		}
		//
		// get strings without the "string not found" message
		//
		public static string GetStringNoMessage(string key)
		{
			SetCurrentLanguage();

			// There is no try/catch here, so lookup exceptions reach the caller; a missing key
			// comes back as the key itself.
			string str = (string)ResourceManager.GetString(key);
			if (str == null)
				str = key;

			return str;
		}

		public static Icon GetIcon(string key)
		{
			SetCurrentLanguage();

			// A resource of another type throws InvalidCastException; a missing one returns null
			// after the modal box is closed.
			Icon icon = (Icon)ResourceManager.GetObject(key);
		
			if (icon == null)
				MessageBox.Show("Unable to find resource key: " + key, GetString("Security.ToolGroup"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Stop);

			return icon;
		}

		public static Bitmap GetBitmap(string key)
		{
			SetCurrentLanguage();

			Bitmap bitmap = (Bitmap)ResourceManager.GetObject(key);

			if (bitmap == null)
				MessageBox.Show("Unable to find resource key: " + key, GetString("Security.ToolGroup"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Stop);

			return bitmap;
		}

		//
		// return the file name prefixed with the current language setting
		//
		public static string GetLocalizedFileName(string fileName)
		{
			SetCurrentLanguage();

			// With no language setting the null prefix concatenates as empty, so the file name
			// comes back unchanged.
			return GetCurrentLanguageSetting() + fileName;
		}

		//
		// return the current language setting, or null if none
		//
		public static string GetCurrentLanguageSetting()
		{
			// Unlike its neighbours, this does not call SetCurrentLanguage first.
			return LanguageHelper.GetCurrentLanguageSetting();
		}

		public static string GetThreeLetterLanguage()
		{
			SetCurrentLanguage();
			
			string language = CyviVia.ManagementSuite.PatchBiz.PatchResources.GetCurrentLanguageSetting();
			
			// default is current culture
			if (language == null)
				language = CultureInfo.CurrentCulture.ThreeLetterWindowsLanguageName;
			
			// special case for spanish
			if (language.ToUpper() == "ESN")
				language = "ESP";

			return language.ToUpper();
		}

		//
		// set the current language
		//
		public static void SetCurrentLanguage()
		{
			LanguageHelper.SetCurrentLanguage();
		}

		//
		// get the current culture
		//
		public static CultureInfo GetCurrentCulture()
		{
			SetCurrentLanguage();

			// Returns the formatting culture, not the UI culture that the resource lookups use.
			return Thread.CurrentThread.CurrentCulture;
		}
	}
}

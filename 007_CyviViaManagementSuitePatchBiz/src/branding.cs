/*
 * Locates custom branding images (icon, banner and notifier pictures) in an images folder under
 * the logon share and reports which of them exist. CustomFolderPath picks that folder, and the
 * other methods combine it with fixed file names or name prefixes.
 */
using System;
using System.Windows;

using System.Xml.XPath;
using System.Linq;
using CyviVia.ManagementSuite.Database;
using System.IO;
using System.Reflection;

namespace CyviVia.ManagementSuite.PatchBiz
{
    public class Branding
    {
        public const string CUSTOM_ICON_FILENAME_PREFIX = "ldcustomicon";
        public const string CUSTOM_BANNER_FILENAME_PREFIX = "ldcustombanner";
        public const string CUSTOM_ICON_FILENAME = CUSTOM_ICON_FILENAME_PREFIX + ".ico";
        public const string CUSTOM_BANNER_PNG_FILENAME = CUSTOM_BANNER_FILENAME_PREFIX + ".png";
        public const string CUSTOM_BANNER_JPG_FILENAME = CUSTOM_BANNER_FILENAME_PREFIX + ".jpg";
        public const string CUSTOM_NOTIFIER_PREFIX = "LDNotify";

        public static string CustomNotifierHeroFileName
        {
            get { return CUSTOM_NOTIFIER_PREFIX + "Hero"; }
        }

        public static string CustomNotifierIconFileName
        {
            get { return CUSTOM_NOTIFIER_PREFIX + "Icon"; }
        }

        /// <summary>
        /// On the core, the folder sits next to the executing assembly under ldlogon\images;
        /// elsewhere it sits under the database's logon path.
        /// </summary>
        public static string CustomFolderPath()
        {
            string path = Path.Combine(DBCache.db.LDLogonPath, "images");
            if (DBCache.db.IsCore)
            {
                path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"ldlogon\images");
            }
            return path;
        }
        /// <summary>
        /// Notifier images may have any extension, so files are matched by name; for example,
        /// "LDNotifyHero.png" matches "LDNotifyHero".
        /// </summary>
        private static bool NotifierImageFileExists(string file)
        {
             var info = new DirectoryInfo(CustomFolderPath());
             // EnumerateFiles throws DirectoryNotFoundException when the images folder does not
             // exist.
             var files = info.EnumerateFiles(CUSTOM_NOTIFIER_PREFIX + "*", SearchOption.TopDirectoryOnly);
             return files.Any(nf => nf.Name.Contains(file));
        }

        public static bool CustomNotifierHeroImageExists()
        {
            return NotifierImageFileExists(CustomNotifierHeroFileName);
        }

        public static bool CustomNotifierIconExists()
        {
            return NotifierImageFileExists(CustomNotifierIconFileName);
        }

        public static string CustomIconPath()
        {
            return Path.Combine(CustomFolderPath(), CUSTOM_ICON_FILENAME);
        }

        public static bool CustomIconExists()
        {
            return File.Exists(CustomIconPath());
        }              

        public static string CustomBannerPngPath()
        {
            return Path.Combine(CustomFolderPath(), CUSTOM_BANNER_PNG_FILENAME);
        }

        public static string CustomBannerJpgPath()
        {
            return Path.Combine(CustomFolderPath(), CUSTOM_BANNER_JPG_FILENAME);
        }

        /// <summary>
        /// A banner in either PNG or JPG form counts.
        /// </summary>
        public static bool CustomBannerExists()
        {
            return File.Exists(CustomBannerPngPath()) || File.Exists(CustomBannerJpgPath());
        }

    }
}

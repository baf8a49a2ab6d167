/*
 * Holds four public static string fields naming HII driver settings; the empty constructor does
 * nothing, so the class only supplies these values.
 */
namespace CyviVia.Provisioning.Business
{
    //HIILocationConfig
    public class HIILocationConfig
    {
        public static string HII_DRIVER_UPDATE_DATE = "HIIDriverUpdateDate";
        public static string HII_UNC_ROOT_KEY = "HIIDriverFilesRootPath";
        public static string HII_URL_ROOT_KEY = "HIIDriverFilesRootUrl";
        public static string HII_APP = "HII";

        public HIILocationConfig()
        {
        }
    }
}

using System.Collections.Specialized;
using System.Web;

namespace CyviVia.WebConsole.Utils
{
	public static class SIUtils
	{
		/// <summary>A query string ("a=1&amp;b=2", with or without a leading ?) as a name/value collection.</summary>
		public static NameValueCollection QStoNVC(string queryString)
		{
			if (queryString == null)
				return null;
			return HttpUtility.ParseQueryString(queryString.TrimStart('?'));
		}
	}
}

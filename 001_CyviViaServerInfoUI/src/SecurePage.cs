/*
 * Base page that guards POST requests with a one-time token. OnPreRender stores a new GUID in the
 * session under RequestValidation and copies it into the page's RequestValidation control. On the
 * next POST, OnRequest checks the posted form field against the session value. If the field is
 * missing or different, it throws ApplicationException with the localized error.unauthorized text.
 */
using System;
using System.Data;
using CyviVia.WebConsole.ClientComm;
using CyviVia.WebConsole.Common;
using CyviVia.WebConsole.Controls;
using CyviVia.ManagementSuite.Database;
using CyviVia.DataServices;
using CyviVia.ServerInfo.Business;
using System.Web;
using CyviVia.WebConsole.Utils;

namespace CyviVia.ServerInfo.UI
{
	public class SecurePage : CyviVia.WebConsole.Common.WebConsolePage
	{
		protected override void OnRequest()
		{
			base.OnRequest();
			if (this.Request.RequestType == "POST")
			{
				ValidateRequestToken();
			}
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			string token = CreateRequestToken();

			try
			{
				RollingLog.Log("Creating Token");
				// If the control is missing or of another type, the exception is only logged and
				// the page renders without the token, while the session still holds the new one.
				RequestValidationControl c = (RequestValidationControl)Page.FindControl("RequestValidation");

				RollingLog.Log(c.ID);
				c.Value = token;
			}
			catch (Exception ex)
			{
				RollingLog.Log("Couldn't find RequestValidation Control");
				RollingLog.Log(ex.Message);
			}

		}

		private string CreateRequestToken()
		{
			// Format N gives 32 hex digits without hyphens; each call replaces the previous
			// session token.
			Guid token = Guid.NewGuid();
			string stoken = token.ToString("N");
			System.Web.HttpContext.Current.Session["RequestValidation"] = stoken;
			return stoken;
		}

		public static string GetString(string sKey)
		{
			return L10n.GetString(sKey);
		}

		public void ValidateRequestToken()
		{
			object oToken = System.Web.HttpContext.Current.Session["RequestValidation"];
			string formToken = this.Request.Form["RequestValidation"];

			if ((!System.Object.ReferenceEquals(oToken, null)) && (!String.IsNullOrEmpty(formToken)))
			{
				Guid token;
				Guid.TryParse(oToken.ToString(), out token);

				// Unless we reset the value here, somebody could play back a browser back button and
				// plug in a request that has a valid token value. It just makes sense.
				System.Web.HttpContext.Current.Session["RequestValidation"] = null;

				Guid requestToken;
				Guid.TryParse(formToken, out requestToken);

				// Comparing parsed GUIDs rather than strings ignores differences in letter case
				// and in hyphen or brace formatting.
				if (token != requestToken)
				{
					RollingLog.Log("Security Token Did not match");
					throw new ApplicationException(GetString("error.unauthorized"));

				}

				RollingLog.Log("Request Validated");
				return;
			}
			else
			{
				RollingLog.Log("Empty Security Token Passed in");
				throw new ApplicationException(GetString("error.unauthorized"));
			}

		}

	}
}

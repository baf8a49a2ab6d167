using System;
using System.Collections.Generic;
using System.Web;
using System.Xml;
using CyviVia.ManagementSuite.Database;
using CyviVia.ServerInfo.Business;

namespace CyviVia.WebConsole.Common
{
	/// <summary>
	/// Page with one-time request tokens: each render hands out NumberOfCSRFTokensNeeded() new
	/// tokens, kept in the session and written into the page's form as the CSRFToken field; a
	/// POST must send one of them back, and each is taken only once.
	/// </summary>
	public class SecurePage : WebConsolePage
	{
		const string TokenField = "CSRFToken";
		const string TokensKey = "CSRFTokens";
		const int TokensKept = 64;

		private string m_rbaRole = string.Empty;

		public SecurePage()
		{
		}

		/// <summary>The console right the page is meant for.</summary>
		public string RBARole
		{
			get { return m_rbaRole; }
			set { m_rbaRole = value; }
		}

		/// <summary>The console language (three letters, ENU by default).</summary>
		public string Language
		{
			get { return Convert.ToString(Dictionary["Language"]); }
		}

		public static string GetString(string key)
		{
			return L10n.GetString(key);
		}

		/// <summary>An attribute's value, or an empty string when the node or attribute is missing.</summary>
		public string GetAttribute(XmlNode node, string name)
		{
			return XmlUtil.GetAttribute(node, name);
		}

		/// <summary>Writes a line to the Audit table for the current user and this console.</summary>
		public void AuditAdd(string feature, string eventName, string itemName)
		{
			string user = User != null && User.Identity != null && User.Identity.Name != "" ? User.Identity.Name : Environment.UserName;
			CyviVia.ManagementSuite.Diagnostics.Audit.Add(user, Request.UserHostAddress, feature, eventName, itemName,
				null, null, null, Environment.MachineName);
		}

		List<string> Tokens
		{
			get
			{
				List<string> tokens = Session[TokensKey] as List<string>;
				if (tokens == null)
					Session[TokensKey] = tokens = new List<string>();
				return tokens;
			}
		}

		/// <summary>A page that hands out tokens takes a POST only with one of them.</summary>
		protected override void OnRequest()
		{
			if (Request.HttpMethod == "POST" && NumberOfCSRFTokensNeeded() > 0)
				ValidateToken();
			base.OnRequest();
		}

		protected override void OnPostBack()
		{
			if (NumberOfCSRFTokensNeeded() > 0)
				ValidateToken();
			base.OnPostBack();
		}

		void ValidateToken()
		{
			string token = Request.Form[TokenField];
			List<string> tokens = Tokens;
			lock (tokens)
			{
				if (string.IsNullOrEmpty(token) || !tokens.Remove(token))
				{
					RollingLog.Log("{0}: request token missing or not issued", Request.Path);
					throw new ApplicationException(GetString("error.unauthorized"));
				}
			}
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			int n = NumberOfCSRFTokensNeeded();
			List<string> tokens = Tokens;
			for (int i = 0; i < n; i++)
			{
				string token = Guid.NewGuid().ToString("N");
				lock (tokens)
				{
					tokens.Add(token);
					if (tokens.Count > TokensKept)
						tokens.RemoveAt(0);
				}
				if (i == 0 && Form != null)
					ClientScript.RegisterHiddenField(TokenField, token);
			}
		}
	}
}

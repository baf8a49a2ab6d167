/*
 * Looks up localized strings in the .NET resources tied to the runtime type of the instance, so
 * each subclass reads its own resource set. Callers pass either a CultureInfo or a three-letter
 * language code, which GetCultureInfo maps to a culture with US English as the fallback. For a
 * missing key, GetString returns the fixed text "String not found", while GetStringNoMessage
 * returns the key itself. The type name and description are read through two overridable resource
 * keys.
 */
using System;
using System.Resources;
using System.Globalization;

namespace CyviVia.Provisioning.Business
{
	/// <include file="Business.xml" path='Headers/Member[@name="T:PLuggableActionResource"]/*'/>
	public class PLuggableActionResource
	{
		protected ResourceManager resourceManager;

		// Resource keys
		protected string Key_Typename					= "Type_name";
		protected string Key_Typedescription			= "Type_desc";
		
		// Default Constructor
		public PLuggableActionResource()
		{
			// GetType() gives the derived type, so the resource set is found from the subclass's
			// name and assembly.
			resourceManager = new ResourceManager( this.GetType() );
		}

		/// <include file="Business.xml" path='Headers/Member[@name="M:PLuggableActionResource.GetString(System.String, CultureInfo)"]/*'/>
		public virtual string GetString(string key, CultureInfo ci) 
		{
			// Set on every call, so lookups on the shared manager ignore key case.
			resourceManager.IgnoreCase = true;
			string retVal = resourceManager.GetString(key, ci);
			if (retVal == null)
				retVal = "String not found";
			return retVal;
		}
		
		/// <include file="Business.xml" path='Headers/Member[@name="M:PLuggableActionResource.GetString(System.String, System.String)"]/*'/>
		public virtual string GetString(string key, string langID) 
		{
			CultureInfo ci = GetCultureInfo(langID);

			resourceManager.IgnoreCase = true;
			string retVal = resourceManager.GetString(key, ci);
			if (retVal == null)
				retVal = "String not found";
			return retVal;
		}
	
		/// <include file="Business.xml" path='Headers/Member[@name="M:PLuggableActionResource.GetStringNoMessage(System.String, CultureInfo)"]/*'/>
		public virtual string GetStringNoMessage(string key, CultureInfo ci) 
		{
			resourceManager.IgnoreCase = true;
			string retVal = resourceManager.GetString(key, ci);
			if (retVal == null)
				retVal = key;
			return retVal;
		}

		/// <include file="Business.xml" path='Headers/Member[@name="M:PLuggableActionResource.GetStringNoMessage(System.String, System.String)"]/*'/>
		public virtual string GetStringNoMessage(string key, string langID) 
		{
			CultureInfo ci = GetCultureInfo(langID);

			resourceManager.IgnoreCase = true;
			string retVal = resourceManager.GetString(key, ci);
			if (retVal == null)
				retVal = key;
			return retVal;
		}

		/// <include file="Business.xml" path='Headers/Member[@name="M:PLuggableActionResource.GetCultureInfo(System.String)"]/*'/>
		protected static CultureInfo GetCultureInfo(string langID)
		{
			// ToUpper makes the code case-insensitive, and a null langID throws. Example: "chs"
			// becomes "CHS" and maps to zh-CN, while an unlisted code such as "XYZ" gets en-us.
			switch (langID.ToUpper())
			{
				case "ENU" :
					return new CultureInfo("en-us");

				case "CHS" :
					return new CultureInfo("zh-CN");

				case "CHT" :
					return new CultureInfo("zh-TW");

				case "FRA" :
					return new CultureInfo("fr-FR");

				case "DEU" :
					return new CultureInfo("de-DE");

				case "ITA" :
					return new CultureInfo("it-IT");

				case "JPN" :
					return new CultureInfo("ja-JP");

				case "PTB" :
					return new CultureInfo("pt-BR");

				case "ESP" :
					return new CultureInfo("es-ES");

				case "RUS" :
					return new CultureInfo("ru-RU");

				case "KOR" :
					return new CultureInfo("ko-KR");

				default :
					// use english as default.
					return new CultureInfo("en-us");
			}
		}

		/// <include file="Business.xml" path='Headers/Member[@name="M:PLuggableActionResource.GetTypeName(System.String)"]/*'/>
		public virtual string GetTypeName(string langID) 
		{
			// Uses GetString, so a missing resource shows "String not found" rather than the key.
			return GetString ( Key_Typename, langID );
		}
		
		/// <include file="Business.xml" path='Headers/Member[@name="M:PLuggableActionResource.GetTypeDescription(System.String)"]/*'/>
		public virtual string GetTypeDescription(string langID) 
		{
			return GetString( Key_Typedescription, langID );
		}
	}
}

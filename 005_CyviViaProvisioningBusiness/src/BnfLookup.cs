using System;
using CyviVia.ManagementSuite.Database;
using CyviVia.Provisioning.Data;
using System.Collections;
using System.Data;

namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// This carries the text that failed to translate and the source language of that attempt.
	/// </summary>
	public class BnfLookupException : System.Exception
	{
		string m_untranslatableString;
		string m_failingLanguage;

		public BnfLookupException(string untranslatableString, string failingLanguage)
		{
			m_untranslatableString = untranslatableString;
			m_failingLanguage = failingLanguage;
		}

		public string UntranslatableString
		{
			get { return m_untranslatableString; }
		}

		public string FailingLanguage
		{
			get { return m_failingLanguage; }
		}
	}

	/// <summary>
	/// This class translates BNF between the base language ENU and a user language through the idal
	/// component. Instances are cached per language in m_localCache.
	/// </summary>
	public class BnfLookup
	{
		const string _dot = ".";
		const string _quote = "\"";
		const string _Computer = @"""Computer""";
		const string _Id = @"""ID""";
		const string _DeviceId = @"""Device ID""";
		const string _DeviceName = @"""Device Name""";
		public const string _bnfComputerIdn = @"""Computer"".""ID""";
		public const string _bnfDeviceId = @"""Computer"".""Device ID""";
		public const string _bnfDeviceName = @"""Computer"".""Device Name""";

		public enum Translate
		{
			Unknown,
			ToCoreLanguage,
			FromCoreLanguage
		}

		//the language of BNF that is stored in the DeviceApp idal.dll
		const string m_baseLanguage = "ENU";

		string m_userLanguage;
		Hashtable m_hash;
		IDALLib.IDALRecordsetClass m_idal;

		public string baseLanguage { get { return m_baseLanguage; } }
		//the language of BNF that is stored in the database
		string m_databaseLanguage = OleDbHelper.CurrentLanguage;
		public string defaultLanguage { get { return m_databaseLanguage; } }
		public string currentLanguage
		{
			get
			{
				// An instance created with no language lazily switches to the database language on
				// first read.
				if (NotSet(m_userLanguage))
					ChangeLanguage(defaultLanguage);
				return m_userLanguage;
			}
		}
		/// <summary>
		/// When the current language is ENU, TranslateBNF returns its input unchanged in both
		/// directions and never touches the cache.
		/// </summary>
		bool canShortCircuit { get { return currentLanguage == baseLanguage; } }

		void InitializeBaseIdal()
		{
			m_idal = new IDALLib.IDALRecordsetClass();
			m_userLanguage = null;
			m_hash = null;
		}

		static bool IsSet(string lang)
		{
			if (lang == null)
				return false;

			if (lang.Length <= 0)
				return false;

			return true;
		}

		static bool NotSet(string lang)
		{
			return !IsSet(lang);
		}

		/// <summary>
		/// Null or empty input is ignored, and the same language is not reloaded. A real switch
		/// reloads idal and discards every cached translation.
		/// </summary>
		void ChangeLanguage(string otherLang)
		{
			if (IsSet(otherLang))
			{
				if (NotSet(m_userLanguage) || m_userLanguage != otherLang)
				{
					if (m_idal == null)
						InitializeBaseIdal();

					m_userLanguage = otherLang;
					m_idal.LoadLanguage(DBCache.db.ConnectionString, otherLang);

					//clear the hashtable because it holds translations for the previous language
					m_hash = new Hashtable();
				}
			}
		}

		/// <summary>
		/// THIS WILL THROW A SQL EXCEPTION IF THE LANGUAGE STRING IS "UNKNOWN"
		/// (we can't catch it because this class has to be agnostic of database or oledb connections)
		/// </summary>
		/// <param name="otherLanguage"></param>
		BnfLookup(string otherLanguage)
		{
			InitializeBaseIdal();
			ChangeLanguage(otherLanguage);
		}
		static ArrayList m_localCache = new ArrayList();
		/// <summary>
		/// Null or empty asks for an instance whose current language is the database default.
		/// Otherwise the language must match exactly, or a new instance is created and cached.
		/// </summary>
		public static BnfLookup getInstance(string otherLanguage)
		{
			//handle a null input
			if (otherLanguage == null)
				otherLanguage = string.Empty;

			//if we've got the right object, return it
			foreach (BnfLookup bl in m_localCache)
			{

				//if they're asking for the default language and the the current language is the default
				if (NotSet(otherLanguage))
				{
					// Reading currentLanguage can itself load the default language into an
					// instance whose language was unset.
					if (bl.currentLanguage == bl.defaultLanguage)
						return bl;
					else
						continue;
				}

				//if the language selected is the language requested, return
				if (bl.currentLanguage == otherLanguage)
					return bl;
			}

			//otherwise create instance
			BnfLookup ret = new BnfLookup(otherLanguage);
			m_localCache.Add(ret);
			return ret;
		}

		string GetFromCache(string stringToTranslate)
		{
			//if we've translated before, quickly return the text
			if (m_hash != null && m_hash.ContainsKey(stringToTranslate))
			{
				return (string)m_hash[stringToTranslate];
			}

			return null;
		}

		void AddToCache(string orig, string trans)
		{
			// Hashtable.Add throws on a duplicate key. TranslateBNF only calls this after a cache
			// miss.
			m_hash.Add(orig, trans);
		}

		/// <summary>
		/// ToCoreLanguage translates ENU to the user language, and FromCoreLanguage the reverse.
		/// Unknown throws InvalidOperationException.
		/// </summary>
		void DirectionalInitialization(Translate direction, out string srcLang, out string dstLang)
		{
			switch (direction)
			{
				case Translate.ToCoreLanguage:
					srcLang = baseLanguage;
					dstLang = currentLanguage;
					break;

				case Translate.FromCoreLanguage:
					srcLang = currentLanguage;
					dstLang = baseLanguage;
					break;

				default:
					throw new InvalidOperationException();
			}
		}

		//this is the work horse that uses the idal file
		string NoCacheTranslateBNF(string stringToTranslate, Translate direction)
		{
			// Empty input returns empty without calling idal. A null or empty result from idal
			// throws BnfLookupException.
			if (IsSet(stringToTranslate))
			{
				string srcLang, dstLang;
				DirectionalInitialization(direction, out srcLang, out dstLang);

				string ret = m_idal.TranslateBNF(DBCache.db.ConnectionString, stringToTranslate, srcLang, dstLang);
				if (IsSet(ret))
					return ret;
				else
					throw new BnfLookupException(stringToTranslate, srcLang);
			}
			else
				return string.Empty;
		}

		/// <summary>
		/// Translates BNF in the direction specified.  Uses a cache to speed things up.
		/// </summary>
		/// <param name="stringToTranslate">
		/// A simple string to translate using BNF.Translate.  If the string contains actual
		/// count numbers or alphanumeric IDs, the behavior of this method is undefined.
		/// </param>
		/// <param name="direction"></param>
		/// <returns></returns>
		public string TranslateBNF(string stringToTranslate, Translate direction)
		{
			//if the current language is the default language, just return string (or translate between same language?)
			if (canShortCircuit)
			{
				return stringToTranslate;
			}
			string ret = GetFromCache(stringToTranslate);
			if (ret == null)
			{
				ret = NoCacheTranslateBNF(stringToTranslate, direction);
				AddToCache(stringToTranslate, ret);
			}
			return ret;
		}

		string GetBnfFilter_ComputerIdn(int computerIdn)
		{
			// For example, 42 gives "Computer"."ID" = 42.
			return string.Format(@"""Computer"".""ID"" = {0}", computerIdn);
		}

		/// <summary>
		/// Resolves a database output from BNF format into human readable form.
		/// </summary>
		/// <param name="stringToResolve">
		/// The string that the database returned that has been written in BNF.  This 
		/// string should be the outcome of some query made on a computer table row.  
		/// Like the outcome of a complicated BNF query.
		/// </param>
		/// <returns></returns>
		public string ResolveBNF(int computerIdn, string stringToResolve)
		{
			// translate the desired names to untranslated technical tokens
			string untranslatedToken = TranslateBNF(stringToResolve, Translate.FromCoreLanguage);

			// get the sql that generated this beast
			object baseTable = null;
			object joins = null;
			object columns = new string[] { untranslatedToken };
			string bnfComputerFilter = GetBnfFilter_ComputerIdn(computerIdn);
			// This asks for the SQL of one column, filtered to one computer. baseTable and joins
			// are filled in through ref.
			string sql = m_idal.GetSQL(
				DBCache.db.ConnectionString,
				bnfComputerFilter,
				ref baseTable,
				ref joins,
				ref columns,
				0
				);
			if (sql != null && sql.Length > 0)
			{
				CyviViaDatabase db = CyviViaDatabase.Get();
				DataRow resolvedBNF = db.ExecuteRow(sql);
				// Only the first column of the returned row is used.
				if (resolvedBNF[0] != null)
				{
					// trim the string returned by the database
					string returnValue = resolvedBNF[0].ToString().TrimEnd(new char[] { });

					// handle data types
					if (resolvedBNF[0].GetType() == typeof(int))
					{
						// data queried was not a string type, it's an integer.
						// most likely the column requests/requested a count.
						// let's get the format mask for the column and apply it
						Array formatMasks = m_idal.GetMasks(DBCache.db.ConnectionString, ref columns);
						string mask = formatMasks.GetValue(0, 0).ToString();

						return Bnf.ApplyMask(returnValue.ToString(), mask);
					}
					else
						return returnValue;
				}
			}
			// if the query didn't work, return empty string
			return string.Empty;
		}
	}
}

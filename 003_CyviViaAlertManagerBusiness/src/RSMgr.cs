/*
 * Keeps the settings dictionary, connection string and ruleset type in static fields, and lazily
 * builds one ruleset, rules, data-access and signal-process object from them. Each lazy property
 * builds the monitor variant when the type is exactly "monitor" and the alert variant otherwise.
 * Init should run before any property is read; until then the type is empty, so alert variants are
 * built with a null dictionary. Calling Init with a different type or connection string drops
 * every cached object, and the next access rebuilds it.
 */
using System;
using System.Xml.Schema;
using System.Data.OleDb;
using System.DirectoryServices;
using System.Security.Cryptography;
using System.Collections.Specialized;
using System.Net.Mail;

using CyviVia.AlertManager.Data;
using CyviVia.DataServices;

namespace CyviVia.AlertManager.Business{
public class RSMgr
{
	protected static HybridDictionary		m_dictionary		=null;
	protected static string					m_connectionString	=String.Empty;
	protected static string					m_rsType			=String.Empty;
	protected static Ruleset				m_ruleset			=null;
	protected static RSRules				m_rsRules			=null;
	protected static bool					m_Initialized		=false;
	protected static ManageRulesets			m_ManageData		=null;
	protected static SignalProcess			m_signalProcess		=null;


	public static bool IsInitialized
	{
		get
		{
			return m_Initialized;
		}
	}

	public static HybridDictionary Dictionary
	{
		get
		{
			return m_dictionary;
		}
	}

	public static string RSType
	{
		get
		{
			return m_rsType;
		}
	}

	public static void Init( HybridDictionary dictionary, string rsType )
	{
		// The dictionary must contain "ConnectionString"; if it is missing, the indexer returns
		// null and ToString throws. If the type and connection string are unchanged, the cached
		// objects are kept even when a different dictionary instance is passed.
		if( (m_rsType != rsType) || (m_connectionString != dictionary["ConnectionString"].ToString()) )
			ClearMembers();

		m_dictionary		= dictionary;
		m_connectionString	= dictionary["ConnectionString"].ToString();
		m_rsType			= rsType;
		m_Initialized		= true;
	}

	public static Ruleset RS
	{
		get
		{
			if ( m_ruleset == null )
			{
				// The comparison is case-sensitive, so "Monitor" yields an AlertRuleset.
				if( RSType == "monitor" )
					m_ruleset = new MonitorRuleset( Dictionary );
				else
					m_ruleset = new AlertRuleset( Dictionary ); ;
			}

			return m_ruleset;
		}
	}

	public static RSRules RSRULES
	{
		get
		{
			if ( m_rsRules == null )
			{
				if( RSType == "monitor" )
					m_rsRules = new MonitorRules( Dictionary ); 
				else
					m_rsRules = new AlertRules( Dictionary ); 
			}

			return m_rsRules;
		}
	}

	public static ManageRulesets ManageRulesetsData
	{
		get
		{
			if ( m_ManageData == null )
			{
				if( RSType == "monitor" )
					m_ManageData = new ManageMonitoring( m_connectionString );
				else
					m_ManageData = new ManageAlerts( m_connectionString );
			}
			
			return m_ManageData;
		}
	}

	public static SignalProcess SP
	{
		get
		{
			if ( m_signalProcess == null )
			{
				if ( RSType == "monitor" )
					m_signalProcess = new MonitorSignalProcess( Dictionary );
				else
					m_signalProcess = new AlertSignalProcess( Dictionary );
			}

			return m_signalProcess;
		}
	}

	protected static void ClearMembers()
	{
		// Every field, including the initialized flag, is reset so that objects built for the
		// previous type or database are not reused. Init then stores the new values.
		m_dictionary=null;//The dictionary can change...
		m_connectionString=String.Empty;
		m_rsType = String.Empty;
		m_ruleset = null;
		m_rsRules = null;
		m_Initialized = false;
		m_ManageData = null;
		m_signalProcess = null;
	}
} //class RSMgr
} //namespace CyviVia.AlertManager.Business

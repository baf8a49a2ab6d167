/*
 * Represents a log-monitoring rule, a name plus a regular expression, along with the per-log
 * settings it has when it is mapped to a monitored log. Only the constructor that takes a mapped
 * log ID loads and saves those settings. The other constructors give the rule definition alone,
 * with settings left at their field defaults. The settings travel between screens and
 * LogMonitor.setRule as a '^'-joined string from getConfigString. The static helpers list rules
 * and delete rules together with their mappings.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using AlertBiz;
using Alert.Common;
using CyviVia.AlertManager.Constants;
using CyviVia.Database;
using CyviVia.AlertManager.Data;
using CyviVia.ManagementSuite.Data;
using CBA8Interface;

namespace CyviVia.AlertManager.Business
{
	public class LogMonitorRule
	{
		protected HybridDictionary _dictionary = null;
		protected string _connectionString = null;

		protected ManageLogMonitor _mlm = null;

		private int m_IDn = -1;
		/// <summary>
		/// -1 means the rule is not tied to a log. In that case Init skips the per-log settings and
		/// update writes only the rule definition.
		/// </summary>
		private int m_MappedLog_IDn = -1;
		private string m_RuleName = "";
		private string m_RuleExpression = "";
		
		private bool m_Delete = false;
		/// <summary>
		/// Flags are kept as ints, as stored. The bool properties treat only 1 as true, so a stored
		/// 2 reads false but is written back unchanged.
		/// </summary>
		private int m_Run_scan = 0;
		private int m_Send_alert = 0;
		private int m_Alert_severity = 1;
		private int m_Run_script = 0;
		private string m_Alert_instance = "";
		private string m_Script_path = "";

		public bool Run_scan
		{
			get
			{
				return (m_Run_scan == 1);
			}
			set
			{
				m_Run_scan = value ? 1 : 0;
			}
		}
		public bool Send_alert
		{
			get
			{
				return (m_Send_alert == 1);
			}
			set
			{
				m_Send_alert = value ? 1 : 0;
			}
		}
		public int Alert_severity
		{
			get
			{
				return m_Alert_severity;
			}
			set
			{
				m_Alert_severity = value;
			}
		}
		public bool Run_script
		{
			get
			{
				return (m_Run_script == 1);
			}
			set
			{
				m_Run_script = value ? 1 : 0;
			}
		}
		public string Alert_instance
		{
			get
			{
				return m_Alert_instance;
			}
			set
			{
				m_Alert_instance = value;
			}
		}
		public string Script_path
		{
			get
			{
				return m_Script_path;
			}
			set
			{
				m_Script_path = value;
			}
		}
		public bool DeleteThis
		{
			get
			{
				return m_Delete;
			}
			set
			{
				m_Delete = value;
			}
		}

		public int IDn
		{
			get
			{
				return m_IDn;
			}
		}
		public string RuleName
		{
			get
			{
				return m_RuleName;
			}
			set
			{
				m_RuleName = value;
			}
		}
		public string RuleExpression
		{
			get
			{
				return m_RuleExpression;
			}
			set
			{
				m_RuleExpression = value;
			}
		}

		public LogMonitorRule(HybridDictionary dictionary)
		{
			_mlm = new ManageLogMonitor(dictionary);
			_dictionary = dictionary;
			_connectionString = dictionary["ConnectionString"].ToString();
		}

		public LogMonitorRule(HybridDictionary dictionary, int IDn)
		{
			_dictionary = dictionary;
			_connectionString = dictionary["ConnectionString"].ToString();
			_mlm = new ManageLogMonitor(dictionary);
			DataTable dt = _mlm.getLogMonitorRuleByID(IDn);
			Init(dt);
		}
		public LogMonitorRule(HybridDictionary dictionary, string name)
		{
			_dictionary = dictionary;
			_connectionString = dictionary["ConnectionString"].ToString();
			_mlm = new ManageLogMonitor(dictionary);
			DataTable dt = _mlm.getLogMonitorRuleByName(name);
			Init(dt);
		}
		/// <summary>
		/// The only constructor that sets m_MappedLog_IDn. The ID must be set before Init runs,
		/// because Init checks it.
		/// </summary>
		public LogMonitorRule(HybridDictionary dictionary, int IDn, int mappedLogID)
		{
			m_MappedLog_IDn = mappedLogID;
			_dictionary = dictionary;
			_connectionString = dictionary["ConnectionString"].ToString();
			_mlm = new ManageLogMonitor(dictionary);
			DataTable dt = _mlm.getLogMonitorRuleByID(IDn);
			Init(dt);
		}
		~LogMonitorRule()
		{
		}
		/// <summary>
		/// The last row wins. The settings query uses m_IDn as read from the rule row.
		/// </summary>
		protected void Init(DataTable dt)
		{
			foreach (DataRow r in dt.Rows)
			{
				m_IDn = Convert.ToInt32(r["MonitorLogFileRules_Idn"]);
				m_RuleName = Convert.ToString(r["RuleName"]);
				m_RuleExpression = Convert.ToString(r["RegularExpression"]);
			}

			if (m_MappedLog_IDn != -1)
			{
				DataTable dtRuleInfo = _mlm.getMonitoredLogRuleInfoByMapID(m_IDn, m_MappedLog_IDn);
				foreach (DataRow r in dtRuleInfo.Rows)
				{
					m_Run_scan = Convert.ToInt32(r["Run_scan"]);
					m_Send_alert = Convert.ToInt32(r["Send_alert"]);
					m_Alert_severity = Convert.ToInt32(r["Alert_severity"]);
					m_Run_script = Convert.ToInt32(r["Run_script"]);
					m_Alert_instance = Convert.ToString(r["Alert_instance"]);
					m_Script_path = Convert.ToString(r["Script_path"]);
				}
			}
		}
		/// <summary>
		/// Values are taken as given, with no range check. The parameter order matches
		/// getConfigString, not the order the fields are declared in.
		/// </summary>
		public void setConfig(int Run_scan, int Send_alert, int Alert_severity, string Alert_instance, int Run_script, string Script_path)
		{
			m_Run_scan = Run_scan;
			m_Send_alert = Send_alert;
			m_Alert_severity = Alert_severity;
			m_Run_script = Run_script;
			m_Alert_instance = Alert_instance;
			m_Script_path = Script_path;
		}
		/// <summary>
		/// The rule definition is written on every call, even for a mapped rule that is being
		/// removed.
		/// </summary>
		public void update()
		{
			_mlm.addLogMonitorRule(m_RuleName, m_RuleExpression);
			if (m_MappedLog_IDn != -1)
			{
				if (DeleteThis)
				{
					_mlm.removeMonitoredLogRule(m_MappedLog_IDn, m_IDn);
				}
				else
				{
					_mlm.updateMonitoredLogConfig(m_Run_scan, m_Send_alert, m_Alert_severity, m_Alert_instance, 
						m_Run_script, m_Script_path, m_MappedLog_IDn, m_IDn);
				}
			}
		}
		/// <summary>
		/// Alert_instance and Script_path are joined without escaping, so setRule reads them back
		/// correctly only while they contain no '^'.
		/// </summary>
		public string getConfigString()
		{
			return m_IDn.ToString() + "^" + m_Run_scan + "^" + m_Send_alert + "^" + m_Alert_severity + "^" + m_Alert_instance + "^"
					+ m_Run_script + "^" + m_Script_path;

		}

		public static ArrayList getRuleList(HybridDictionary dictionary)
		{
			ManageLogMonitor _mlm = new ManageLogMonitor(dictionary);
			DataTable dt = _mlm.getLogMonitorRuleIDs();
			
			ArrayList list = new ArrayList();

			foreach (DataRow r in dt.Rows)
			{
				list.Add(new LogMonitorRule(dictionary, Convert.ToInt32(r["MonitorLogFileRules_Idn"])));
			}

			return list;
		}
		/// <summary>
		/// Runs one mapping query per rule and keeps the rules that have no mapping row for logID.
		/// </summary>
		public static ArrayList getAvailableRuleList(HybridDictionary dictionary, int logID)
		{
			ManageLogMonitor _mlm = new ManageLogMonitor(dictionary);
			DataTable dt = _mlm.getLogMonitorRuleIDs();
			
			ArrayList list = new ArrayList();

			foreach (DataRow r in dt.Rows)
			{
				if (_mlm.getMonitoredLogRuleInfoByMapID(Convert.ToInt32(r["MonitorLogFileRules_Idn"]), logID).Rows.Count == 0)
				{
					list.Add(new LogMonitorRule(dictionary, Convert.ToInt32(r["MonitorLogFileRules_Idn"])));
				}
			}

			return list;
		}
		/// <summary>
		/// Uses the two-argument constructor, so the rules are returned with default settings, not
		/// this log's stored settings.
		/// </summary>
		public static ArrayList getLogRuleList(HybridDictionary dictionary, int id)
		{
			ManageLogMonitor _mlm = new ManageLogMonitor(dictionary);
			DataTable dt = _mlm.getMonitoredLogRulesByLogID(id);
			
			ArrayList list = new ArrayList();

			foreach (DataRow r in dt.Rows)
			{
				list.Add(new LogMonitorRule(dictionary, Convert.ToInt32(r["MonitorLogFileRules_Idn"])));
			}

			return list;
		}

		public static void addLogMonitorRule(HybridDictionary dictionary, string rulename, string ruleexpression)
		{
			ManageLogMonitor _mlm = new ManageLogMonitor(dictionary);
			_mlm.addLogMonitorRule(rulename, ruleexpression);
		}
		/// <summary>
		/// Deletes every mapping of the rule to any log before deleting the rule itself.
		/// </summary>
		public static void removeLogMonitorRule(HybridDictionary dictionary, int IDn)
		{
			ManageLogMonitor _mlm = new ManageLogMonitor(dictionary);
			_mlm.removeMonitoredLogRuleByRuleID(IDn);
			_mlm.removeLogMonitorRule(IDn);
		}
		public static void removeLogMonitorRule(HybridDictionary dictionary, string rulename)
		{
			ManageLogMonitor _mlm = new ManageLogMonitor(dictionary);
			removeMonitoredLogRuleByRuleID(dictionary, rulename);
			_mlm.removeLogMonitorRuleByName(rulename);
		}
		public static void removeMonitoredLogRuleByRuleID(HybridDictionary dictionary, int ruleIDn)
		{
			ManageLogMonitor _mlm = new ManageLogMonitor(dictionary);
			_mlm.removeMonitoredLogRuleByRuleID(ruleIDn);
		}
		/// <summary>
		/// Handles every rule row that matches the name, each by its ID.
		/// </summary>
		public static void removeMonitoredLogRuleByRuleID(HybridDictionary dictionary, string rulename)
		{
			ManageLogMonitor _mlm = new ManageLogMonitor(dictionary);
			DataTable dtRules = _mlm.getLogMonitorRuleByName(rulename);
			foreach (DataRow r in dtRules.Rows)
			{
				_mlm.removeMonitoredLogRuleByRuleID(Convert.ToInt32(r["MonitorLogFileRules_Idn"]));
			}
		}
	}

}

/*
 * Loads one monitored log file from the store through ManageLogMonitor, holds the rules mapped to
 * it, and writes changes back. The ID and path constructors read the log row, then build one
 * LogMonitorRule per mapped rule, each of which loads its own per-log settings. Callers edit the
 * in-memory state with setRule and the properties, then call update to save the log and every
 * rule. removeAndCleanup deletes each rule mapping before the log row. The static helpers run
 * single store operations without keeping an instance.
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
	/// <summary>
	/// Business rule for monitoring a log file.
	/// </summary>
	public class LogMonitor
	{
		protected HybridDictionary _dictionary = null;
		protected string _connectionString = null;

		protected ManageLogMonitor _mlm = null;

		/// <summary>
		/// Stays -1 when Init finds no row, and is set back to -1 by removeAndCleanup.
		/// </summary>
		private int m_IDn = -1;
		/// <summary>
		/// Set only by the ID and path constructors. The path lookup, getMonitoredLogList and
		/// update all pass it to the store as the ID the log is listed under.
		/// </summary>
		private int m_RuleIDn = -1;
		private string m_LogPathName = "";
		private string m_LogBackupPathName = "";
		private bool m_MonitorWholeFile = false;
		private ArrayList m_LogRules = new ArrayList();

		public int IDn
		{
			get
			{
				return m_IDn;
			}
		}
		public int RuleIDn
		{
			get
			{
				return m_RuleIDn;
			}
		}
		public bool MonitorWholeFile
		{
			get
			{
				return m_MonitorWholeFile;
			}
			set
			{
				m_MonitorWholeFile = value;
			}
		}
		public string PathName
		{
			get
			{
				return m_LogPathName;
			}
			set
			{
				m_LogPathName = value;
			}
		}
		public string BackupPathName
		{
			get
			{
				return m_LogBackupPathName;
			}
			set
			{
				m_LogBackupPathName = value;
			}
		}
		public ArrayList Rules
		{
			get
			{
				return m_LogRules;
			}
			set
			{
				m_LogRules = value;
			}
		}

		/// <summary>
		/// Every constructor requires a "ConnectionString" entry in the dictionary.
		/// HybridDictionary returns null for a missing key, so ToString would then throw.
		/// </summary>
		public LogMonitor(HybridDictionary dictionary)
		{
			_mlm = new ManageLogMonitor(dictionary);
			_dictionary = dictionary;
			_connectionString = dictionary["ConnectionString"].ToString();
		}
		public LogMonitor(HybridDictionary dictionary, int IDn, int ruleID)
		{
			_dictionary = dictionary;
			_connectionString = dictionary["ConnectionString"].ToString();
			m_RuleIDn = ruleID;
			_mlm = new ManageLogMonitor(dictionary);
			DataTable dt = _mlm.getMonitoredLogByID(IDn);
			Init(dt);
		}
		public LogMonitor(HybridDictionary dictionary, string pathname, int ruleID)
		{
			_dictionary = dictionary;
			_connectionString = dictionary["ConnectionString"].ToString();
			m_RuleIDn = ruleID;
			_mlm = new ManageLogMonitor(dictionary);
			DataTable dt = _mlm.getMonitoredLogByPath(pathname, m_RuleIDn);
			Init(dt);
		}
		~LogMonitor()
		{
		}
		/// <summary>
		/// If several rows come back, the last one wins. If none come back, m_IDn stays -1 and the
		/// rule query below runs with -1.
		/// </summary>
		protected void Init(DataTable dt)
		{
			foreach (DataRow r in dt.Rows)
			{
				m_IDn = Convert.ToInt32(r["MonitorLogFile_Idn"]);
				m_LogPathName = Convert.ToString(r["FileName"]);
				m_LogBackupPathName = Convert.ToString(r["RolledFileName"]);
				m_MonitorWholeFile = Convert.ToInt32(r["MonitorWholeFile"]) == 1;
			}

			DataTable dtRules = _mlm.getMonitoredLogRulesByLogID(m_IDn);
			foreach (DataRow r in dtRules.Rows)
			{
				// The three-argument LogMonitorRule constructor also loads this log's per-mapping
				// settings for the rule.
				m_LogRules.Add(new LogMonitorRule(_dictionary, Convert.ToInt32(r["MonitorLogFileRules_Idn"]), m_IDn));
			}
		}
		public void removeAndCleanup()
		{
			// cleanRemoveRule only touches the store and leaves m_LogRules alone. Changing an
			// ArrayList inside its own foreach would throw InvalidOperationException.
			foreach (LogMonitorRule r in m_LogRules)
			{
				cleanRemoveRule(r.IDn);
			}
			_mlm.removeMonitoredLog(m_IDn);
			m_IDn = -1;
			m_LogPathName = "";
			m_LogBackupPathName = "";
			m_LogRules = null;
		}
		private void cleanRemoveRule(int ruleIDn)
		{
			_mlm.removeMonitoredLogRule(m_IDn, ruleIDn);
		}
		/// <summary>
		/// After the delete, the list is rebuilt from the store, so rules removed elsewhere also
		/// drop out.
		/// </summary>
		public void removeRule(int ruleIDn)
		{
			_mlm.removeMonitoredLogRule(m_IDn, ruleIDn);
			updateRuleList();
		}
		protected void updateRuleList()
		{
			resetRules();
			foreach (DataRow r in _mlm.getMonitoredLogRulesByLogID(m_IDn).Rows)
			{
				m_LogRules.Add(new LogMonitorRule(_dictionary, Convert.ToInt32(r["MonitorLogFileRules_Idn"]), m_IDn));
			}
		}
		public void resetRules()
		{
			m_LogRules.Clear();
		}
		/// <summary>
		/// Stores the mapping with the same defaults as LogMonitorRule's fields: scan off, alert
		/// off, severity 1, empty instance, script off, empty path.
		/// </summary>
		public void setRule(int ruleIDn)
		{
			_mlm.addMonitoredLogConfig(m_IDn, ruleIDn, 0, 0, 1, "", 0, "");
			m_LogRules.Add(new LogMonitorRule(_dictionary, ruleIDn, m_IDn));
		}
		/// <summary>
		/// Takes the getConfigString format; fewer than seven fields or non-numeric flags throw.
		/// Only the matching rule is changed (and no longer flagged for deletion), so the settings
		/// of several rules can be applied one call each. IDs are compared as text, so "07" never
		/// matches 7.
		/// </summary>
		public void setRule(string ruleinfo)
		{
			string[] r = ruleinfo.Split('^');
			foreach (LogMonitorRule l in m_LogRules)
			{
				if (l.IDn.ToString() == r[0])
				{
					l.DeleteThis = false;
					// The fields are in getConfigString order. For example,
					// "12^1^0^2^web^1^run.bat" gives rule 12 scan on, alert off, severity 2,
					// instance "web", script on and path "run.bat".
					l.setConfig(Convert.ToInt32(r[1]), Convert.ToInt32(r[2]), Convert.ToInt32(r[3]), r[4], Convert.ToInt32(r[5]), r[6]);
					break;
				}
			}
		}	
		/// <summary>
		/// Saves the log row first, then each rule. Any rule whose DeleteThis is still true at this
		/// point loses its mapping to this log instead of being saved.
		/// </summary>
		public void update()
		{
			_mlm.addMonitoredLog(m_LogPathName, m_LogBackupPathName, m_RuleIDn, m_MonitorWholeFile ? 1 : 0);
			foreach (LogMonitorRule l in m_LogRules)
			{
				l.update();
			}
		}

		/// <summary>
		/// Builds a full LogMonitor for each ID. Each one runs its own log, rule and per-rule
		/// queries.
		/// </summary>
		public static ArrayList getMonitoredLogList(HybridDictionary dictionary, int ruleID)
		{
			ManageLogMonitor _mlm = new ManageLogMonitor(dictionary);
			DataTable dt = _mlm.getMonitoredLogIDs(ruleID);
			
			ArrayList list = new ArrayList();

			foreach (DataRow r in dt.Rows)
			{
				list.Add(new LogMonitor(dictionary, Convert.ToInt32(r["MonitorLogFile_Idn"]), ruleID));
			}
			
			return list;
		}

		public static void addMonitoredLog(HybridDictionary dictionary, string pathname, string backuppath, int ruleID, int monitorwholefile)
		{
			ManageLogMonitor _mlm = new ManageLogMonitor(dictionary);
			_mlm.addMonitoredLog(pathname, backuppath, ruleID, monitorwholefile);
		}
		public static void addMonitoredLogRule(HybridDictionary dictionary, int ruleID, int logId)
		{
			ManageLogMonitor _mlm = new ManageLogMonitor(dictionary);
			_mlm.addMonitoredLogConfig(logId, ruleID, 0, 0, 1, "", 0, "");
		}
		public static void removeMonitoredLogRule(HybridDictionary dictionary, int ruleID, int logId)
		{
			ManageLogMonitor _mlm = new ManageLogMonitor(dictionary);
			_mlm.removeMonitoredLogRule(logId, ruleID);
		}
		/// <summary>
		/// Loads the log first so removeAndCleanup knows which rule mappings to delete before the
		/// log row goes.
		/// </summary>
		public static void removeMonitoredLog(HybridDictionary dictionary, int ruleID, int IDn)
		{
			LogMonitor lm = new LogMonitor(dictionary, IDn, ruleID);
			lm.removeAndCleanup();
		}
		public static void removeMonitoredLog(HybridDictionary dictionary, int ruleID, string pathname)
		{
			LogMonitor lm = new LogMonitor(dictionary, pathname, ruleID);
			lm.removeAndCleanup();
		}
	}
}

/*
 * Reads the alert tables of the core database into small objects for the console. These cover the
 * rulesets a device has installed, a ruleset's id by name, and that ruleset's rules with their
 * handler configuration, state, health contribution and English alert name. They also cover a
 * handler configuration's display name. Every query goes through AlertTables.Rows, which passes
 * the SQL and its values to a new Data object, and AlertTables.Text, which turns database NULLs
 * into empty strings. ReferencedAlertRules reads by the id that Find stores, so on an instance not
 * returned by Find it queries ruleset 0.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace CyviVia.ManagementSuite.AlertBiz
{
	/// <summary>Reads of the alert tables (AlertRulesets, AlertRules, AlertHealthContrib, AlertHandlerConfigs, AlertStrings).</summary>
	static class AlertTables
	{
		/// <summary>
		/// Each call makes a new Data object; the values in args fill the query's ? markers in the
		/// order given.
		/// </summary>
		public static DataRow[] Rows(string sql, params object[] args)
		{
			return new CyviVia.ServerInfo.Data.Data().getTableRows(sql, args);
		}

		/// <summary>
		/// A NULL column reads as an empty string, so callers compare with string.Empty rather than
		/// null.
		/// </summary>
		public static string Text(DataRow r, string column)
		{
			return r[column] == DBNull.Value ? string.Empty : Convert.ToString(r[column]);
		}
	}

	/// <summary>An alert ruleset installed on a device (AlertRulesetInstalled).</summary>
	public class AlertRulesetInstalled
	{
		public string InstalledRulesetName { get; private set; }
		public string InstalledRulesetDisplayName { get; private set; }

		/// <summary>
		/// Returns a new list of new objects on each call and leaves the instance it is called on
		/// unchanged. Rows come ordered by the stored display name, so an entry whose name is
		/// filled in from RulesetName may sit out of order with the rest.
		/// </summary>
		public List<AlertRulesetInstalled> FindAlertRulesetInstalled(int computerIdn)
		{
			List<AlertRulesetInstalled> list = new List<AlertRulesetInstalled>();
			foreach (DataRow r in AlertTables.Rows("SELECT RulesetName, DisplayName FROM AlertRulesetInstalled WHERE Computer_Idn = ? ORDER BY DisplayName", computerIdn))
			{
				AlertRulesetInstalled ars = new AlertRulesetInstalled();
				ars.InstalledRulesetName = AlertTables.Text(r, "RulesetName");
				ars.InstalledRulesetDisplayName = AlertTables.Text(r, "DisplayName");
				// An empty or NULL display name falls back to the internal ruleset name, so an
				// entry is blank only when both are empty.
				if (ars.InstalledRulesetDisplayName == string.Empty)
					ars.InstalledRulesetDisplayName = ars.InstalledRulesetName;
				list.Add(ars);
			}
			return list;
		}
	}

	/// <summary>An alert ruleset and the rules it holds.</summary>
	public class AlertRuleset
	{
		private int m_idn;

		/// <summary>The ruleset of that (internal) name, or null.</summary>
		public AlertRuleset Find(string name)
		{
			// The same value is matched against both the internal and the display name; when
			// several rows match, the first row returned is used.
			DataRow[] rows = AlertTables.Rows("SELECT AlertRulesets_Idn FROM AlertRulesets WHERE RulesetInternalName = ? OR RulesetName = ?", name, name);
			if (rows.Length == 0)
				return null;
			AlertRuleset rs = new AlertRuleset();
			rs.m_idn = Convert.ToInt32(rows[0]["AlertRulesets_Idn"]);
			return rs;
		}

		public List<AlertRule> ReferencedAlertRules
		{
			get
			{
				List<AlertRule> rules = new List<AlertRule>();
				// Queried again on every get. Both joins are outer, so a rule with no English
				// string or no health row still appears once per AlertRules row.
				foreach (DataRow r in AlertTables.Rows(
					"SELECT ar.AlertRules_Idn, ar.AlertHandlerConfigs_Idn, ar.State, ar.AlertId, ax.StringValue, hc.ContributeToHealth " +
					"FROM AlertRules ar LEFT OUTER JOIN AlertStrings ax ON ax.StringId = ar.AlertId AND ax.Lang = 'ENU' " +
					"LEFT OUTER JOIN AlertHealthContrib hc ON hc.AlertRulesets_Idn = ar.AlertRulesets_Idn AND hc.AlertId = ar.AlertId " +
					"WHERE ar.AlertRulesets_Idn = ? ORDER BY ar.AlertRules_Idn", m_idn))
				{
					AlertRule rule = new AlertRule();
					rule.ID = Convert.ToInt32(r["AlertRules_Idn"]);
					// A rule with no handler configuration gets 0.
					rule.AlertHandlerConfigs_Idn = r["AlertHandlerConfigs_Idn"] == DBNull.Value ? 0 : Convert.ToInt32(r["AlertHandlerConfigs_Idn"]);
					rule.State = AlertTables.Text(r, "State").Trim();
					// A missing health row gives false; any nonzero value gives true, e.g. 1 or
					// -1.
					rule.ContributeToHealth = r["ContributeToHealth"] != DBNull.Value && Convert.ToInt32(r["ContributeToHealth"]) != 0;
					string text = AlertTables.Text(r, "StringValue");
					// The raw AlertId is used as the name when the ENU string is missing or empty.
					rule.AssociatedAlertName = new AlertName(text != string.Empty ? text : AlertTables.Text(r, "AlertId"));
					rules.Add(rule);
				}
				return rules;
			}
		}
	}

	/// <summary>The name of an alert in the console language.</summary>
	public class AlertName
	{
		public AlertName(string localizedName)
		{
			LocalizedName = localizedName;
		}

		public string LocalizedName { get; private set; }
	}

	/// <summary>A rule of a ruleset: the alert it watches, the states it acts on and the handler configuration it runs.</summary>
	public class AlertRule
	{
		public int ID { get; internal set; }
		public int AlertHandlerConfigs_Idn { get; internal set; }
		public string State { get; internal set; }
		public bool ContributeToHealth { get; internal set; }
		public AlertName AssociatedAlertName { get; internal set; }
	}

	/// <summary>An alert handler configuration (AlertHandlerConfigs).</summary>
	public class AlertHandlerConfig
	{
		public AlertHandlerConfig(object dictionary)
		{
			DisplayName = string.Empty;
		}

		public string DisplayName { get; private set; }

		/// <summary>The configuration of that id; one with no name when there is none.</summary>
		public AlertHandlerConfig Find(int idn)
		{
			// Returns a new object and leaves this one unchanged; when no row matches, DisplayName
			// stays empty.
			AlertHandlerConfig c = new AlertHandlerConfig(null);
			DataRow[] rows = AlertTables.Rows("SELECT DisplayName FROM AlertHandlerConfigs WHERE AlertHandlerConfigs_Idn = ?", idn);
			if (rows.Length > 0)
				c.DisplayName = AlertTables.Text(rows[0], "DisplayName");
			return c;
		}
	}
}

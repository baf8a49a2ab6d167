/*
 * Maps rows of the BehaviorInfo2 table, joined with agent behavior and behavior type details, and
 * keeps them in step with the behaviors a computer reports. UpdateBehaviorInfo2 loads the
 * computer's current rows, matches each reported instance by guid or id, and removes each match
 * from the loaded list. It then saves the matched or new row with the reported revision and
 * deletes whatever is left unmatched. UpgradeBehaviorInfo reads the older BehaviorInfo table,
 * turns each row's id/revision pairs into instances through a guid-to-id lookup, and sends them
 * through the same update path while raising progress events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
	public class DBBehaviorInfo2 : DBSaveable
	{
		[EColumn]
		public int Computer_Idn;
		[EColumn]
		public int AgentBehavior_Idn;
		[EColumn]
		public int Revision;
		/// <summary>
		/// The bt and ab prefixes in these column names are the table aliases used by the joins in
		/// LoadForComputer, so the query and these attributes must keep the same aliases.
		/// </summary>
		[EColumn("bt.Prefix", true)]
		public string Prefix;
		[EColumn("ab.Name", true)]
		public string Name;
		[EColumn("ab.Revision as dbRevision", true)]
		public int dbRevision;
		[EColumn("bt.Name as BehaviorTypeName", true)]
		public string BehaviorTypeName;
		[EColumn("ab.Guid", true)]
		public string Guid;
        [EColumn("ab.BehaviorType", true)]
        public int BehaviorType;

		/// <summary>
		/// Starts at -1 and changes only through the ID setter.
		/// </summary>
		int BehaviorInfo2_Idn = -1;

		public int ID
		{
			get
			{
				return BehaviorInfo2_Idn;
			}
			set
			{
				BehaviorInfo2_Idn = value;
			}
		}

		public string TableName
		{
			get
			{
				return "BehaviorInfo2";
			}
		}

		public string IDColumnName
		{
			get
			{
				return "BehaviorInfo2_Idn";
			}
		}

		/// <summary>
		/// Empty, so no extra fields are filled after a row is loaded.
		/// </summary>
		public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
		{

		}

		/// <summary>
		/// The left outer joins keep a BehaviorInfo2 row even when its AgentBehavior or
		/// BehaviorType row is absent; the joined columns then come back null.
		/// </summary>
		public static List<DBBehaviorInfo2> LoadForComputer(int idn)
		{
			string sql = @"Select bi.*, ab.Name, ab.Revision as dbRevision, bt.Name as BehaviorTypeName, bt.Prefix, ab.BehaviorType, ab.Guid
				FROM BehaviorInfo2 bi LEFT OUTER JOIN AgentBehavior ab on bi.AgentBehavior_Idn = ab.AgentBehavior_Idn
				LEFT OUTER JOIN BehaviorType bt ON ab.BehaviorType = bt.BehaviorType Where bi.Computer_Idn = ?";
			List<DBBehaviorInfo2> infos = DB.Load<DBBehaviorInfo2>(sql, DBLoadSaveLevel.SrcTableOnly, idn);
			return infos;

		}
		
		/// <summary>
		/// Returns the guid from the first returned row, or an empty string when nothing matches;
		/// the query sets no order if several rows match.
		/// </summary>
		public static string GetBehaviorID(int computer_idn, int behaviorType)
		{
			string sql = @"SELECT ab.Guid
                FROM BehaviorInfo2 bi LEFT OUTER JOIN AgentBehavior ab on bi.AgentBehavior_Idn = ab.AgentBehavior_Idn
                WHERE bi.Computer_Idn = ? AND ab.BehaviorType = ?";
			DataTable dt = DBCache.db.ExecuteDataTableP(sql, false, computer_idn, behaviorType);
			if (dt == null || dt.Rows.Count < 1)
			{
				return "";
			}
			return dt.Rows[0].GetString("Guid");
		}
		

		/// <summary>
		/// A row matches on a case-insensitive guid only when guid is non-empty, or on an equal
		/// AgentBehavior_Idn. For example, an empty guid with id 5 matches the row whose
		/// AgentBehavior_Idn is 5. Removing the match stops one old row from pairing with two
		/// instances, and it leaves only unreported rows in the list.
		/// </summary>
		private static DBBehaviorInfo2 FindAndRemoveFromListByGuidOrId(string guid, int id, List<DBBehaviorInfo2> oldInfo)
		{
			for (int i = 0; i < oldInfo.Count; i++)
			{
				if ((!string.IsNullOrEmpty(guid) && string.Compare(oldInfo[i].Guid, guid, true) == 0) || id == oldInfo[i].AgentBehavior_Idn)
				{
					DBBehaviorInfo2 retval = oldInfo[i];
					oldInfo.RemoveAt(i);
					return retval;
				}
			}
			return null;
		}


		public static void UpdateBehaviorInfo2(DateTime dbDate, int idn, System.Collections.ArrayList behaviorInstances)
		{
			if (idn <= 0 || behaviorInstances == null)
			{
				return;
			}
			List<BehaviorInstance> converted = new List<BehaviorInstance>();
			// The foreach casts each element, so a non-BehaviorInstance element throws before any
			// database work.
			foreach (BehaviorInstance instance in behaviorInstances)
			{
				converted.Add((BehaviorInstance)instance);
			}
			UpdateBehaviorInfo2(dbDate, idn, converted);
		}

		public static void UpdateBehaviorInfo2(DateTime dbDate, int idn, IEnumerable<BehaviorInstance> behaviorInstances)
		{
			if (idn <= 0 || behaviorInstances == null)
			{
				return;
			}
			List<DBBehaviorInfo2> oldInfo = LoadForComputer(idn);
			foreach (BehaviorInstance instance in behaviorInstances)
			{
				if (string.IsNullOrEmpty(instance.Guid) && instance.ID <= 0)
				{
					//This behavior wasn't in the DB when the agent gathered it's data. Just ignore it for now.
					//The next inventory will update with the correct value.
					continue;
				}
				DBBehaviorInfo2 bi = FindAndRemoveFromListByGuidOrId(instance.Guid, instance.ID, oldInfo);
				if (bi == null)
				{
					// An instance that has only a guid gives AgentBehavior_Idn 0 here, which the
					// guid lookup below resolves.
					bi = new DBBehaviorInfo2();
					bi.Computer_Idn = idn;
					bi.AgentBehavior_Idn = instance.ID;
				}
				bi.Revision = instance.Revision;
				if (bi.AgentBehavior_Idn <= 0)
				{
					// If the guid resolves to no id, the instance is skipped and no row is saved
					// for it.
					bi.AgentBehavior_Idn = Exportable.GetIDFromGuid(typeof(AgentBehavior), instance.Guid);
					if (bi.AgentBehavior_Idn <= 0)
					{
						RollingLog.Log("WARNING: Ignoring agent behavior from client {0} because guid {1} not found", idn, instance.Guid);
						continue; //something really wrong with this agent behavior, just ignore it
					}
				}
				// A failed save is logged and the loop goes on. The row was already removed from
				// oldInfo, so it is not deleted afterward either.
				try
				{
					DB.Save(bi);
				}
				catch (Exception ex)
				{
					RollingLog.Log("ERROR: Failed to record behavior from client {0}, guid {1}, id {2}", idn, instance.Guid, instance.ID);
					RollingLog.Log(ex.ToString());
				}
			}
			//Now delete everything that is left in the old list, since it was not presented in the latest data
			foreach (DBBehaviorInfo2 oi in oldInfo)
			{
				DB.Delete(oi);
			}
		}

		private static void AddBehaviorInstance(Dictionary<string, int> behaviors, List<BehaviorInstance> results, string guid, int revision)
		{
			if (string.IsNullOrEmpty(guid))
			{
				return;
			}
			int agentid;
			// A numeric string such as "12" becomes ID 12 directly. Any other string is looked up
			// as a guid. Unknown guids and ids of zero or less are dropped without a log entry.
			if (int.TryParse(guid, out agentid))
			{
				//there is no guid, just an id & revision
				if (agentid > 0)
				{
					results.Add(new BehaviorInstance() { ID = agentid, Revision = revision });
				}
			}
			else if (
				behaviors.TryGetValue(guid, out agentid))
			{
				if (agentid > 0)
				{
					results.Add(new BehaviorInstance() { ID = agentid, Revision = revision });
				}
			}
		}

		public static void UpgradeBehaviorInfo()
		{
			try
			{
				ProgressEvent.TriggerEvent(ProgressEventTypes.TASK, PatchResources.GetString("Progress.UpgradingBehaviorInfo"));
				Dictionary<string, int> behaviors = LoadAgentBehaviors();

				List<DBBehaviorInfo> infos = DB.Load<DBBehaviorInfo>("select * from BehaviorInfo", DBLoadSaveLevel.SrcTableOnly);
				int count = 0;
				foreach (DBBehaviorInfo info in infos)
				{
					//each info may have up to 7 agent behaviors
					List<BehaviorInstance> results = new List<BehaviorInstance>();
					AddBehaviorInstance(behaviors, results, info.AgentBehaviorID, info.AgentBehaviorRevision);
					AddBehaviorInstance(behaviors, results, info.AVSettingsID, info.AVSettingsRevision);
					AddBehaviorInstance(behaviors, results, info.ComplianceSettingsID, info.ComplianceSettingsRevision);
					AddBehaviorInstance(behaviors, results, info.CustVarSettingsID, info.CustVarSettingsRevision);
					AddBehaviorInstance(behaviors, results, info.FirewallSettingsID, info.FirewallSettingsRevision);
					AddBehaviorInstance(behaviors, results, info.HipsSettingsID, info.HipsSettingsRevision);
					AddBehaviorInstance(behaviors, results, info.ReplicationBehaviorID, info.ReplicationBehaviorRevision);
					// A computer with no resolved instances is skipped, so its existing
					// BehaviorInfo2 rows are left untouched.
					if (results.Count > 0)
					{
						UpdateBehaviorInfo2(info.LastContactDate, info.Computer_Idn, results);
					}
					// Integer division: the 3rd of 8 rows reports 300 / 8 = 37.
					int percentDone = (++count * 100) / infos.Count;
					ProgressEvent.TriggerEvent(ProgressEventTypes.UPDATEPROGRESS, percentDone.ToString());
				}
			}
			catch (Exception ex)
			{
				ProgressEvent.TriggerEvent(ProgressEventTypes.ERROR, ex.Message);
				RollingLog.Log(ex.ToString());
			}
		}


		private static Dictionary<string, int> LoadAgentBehaviors()
		{
			Dictionary<string, int> retval = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			DataTable dt = DBCache.db.ExecuteDataTable("Select AgentBehavior_Idn, Guid from AgentBehavior");
			foreach (DataRow dr in dt.Rows)
			{
				//guids are in upper case in the db, but the agent uses lower case, so we use insensitive comparison
				retval[dr.GetString("Guid")] = dr.GetInt("AgentBehavior_Idn");
			}
			return retval;
		}

	}
}

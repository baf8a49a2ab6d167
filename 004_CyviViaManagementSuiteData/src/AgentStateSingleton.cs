/*
 * Caches per-computer agent availability and legacy remote-control flags read from a database
 * view, and answers lookups by computer ID or by machine record. A registry switch controls
 * whether the view is queried at all. The single, lazily created instance loads the cache when it
 * is constructed. Every lookup then goes through GetAgentState, which reloads the cache under a
 * lock once it is a minute or more old. While the switch is off, lookups yield null, so the
 * boolean checks return false and IsUnknown returns true.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Win32;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Diagnostics;
using RollingLog = CyviVia.ManagementSuite.Diagnostics.RollingLog;

namespace CyviVia.ManagementSuite.Data
{
	/// <summary>
	/// Holds one row of the agent state view; ID is the computer identifier used as the cache key.
	/// </summary>
	public class AgentStateObject
	{
		public Int32 ID { get; set; }
		public bool Available { get; set; }
		public bool LegacyHTML5RCEnabled { get; set; }
		public bool LegacyRCEnabled { get; set; }
	}

	public sealed class AgentStateSingleton
	{
		/// <summary>
		/// Selects which check GetAgentStateOption runs; RemoteControlWS has no case there, so it
		/// yields false.
		/// </summary>
		public enum AgentStateOption
		{
			Unknown,
			Available,
			LegacyRC,
			LegacyHTML5RC,
			RemoteControlWS
		};
		
		/// <summary>
		/// Lazy&lt;T&gt; in its default mode is thread-safe, so the constructor and its first query
		/// run once even when several threads touch Instance first.
		/// </summary>
		private static readonly Lazy<AgentStateSingleton> _instance = new Lazy<AgentStateSingleton>(() => new AgentStateSingleton());
		public static AgentStateSingleton Instance
		{
			get { return _instance.Value; }
		}
		
		/// <summary>
		/// Rewritten by LoadRegistryInfo on every refresh, so a registry change takes effect at the
		/// next refresh.
		/// </summary>
		private bool _bEnabled = false;
		/// <summary>
		/// A query that throws leaves this unchanged, so the next lookup retries; before any query
		/// completes it holds DateTime.MinValue, which always counts as expired.
		/// </summary>
		private DateTime _lastQueryTime;
		/// <summary>
		/// Concurrent because the Parallel.ForEach in QueryAgentState writes from several threads
		/// while lookups may read.
		/// </summary>
		private ConcurrentDictionary<Int32, AgentStateObject> _agentState = new ConcurrentDictionary<Int32, AgentStateObject>();
		/// <summary>
		/// Serialises the expiry-driven refreshes in GetAgentState; a direct call to Refresh does
		/// not take it.
		/// </summary>
		private object _refreshLock = new object();

		private AgentStateSingleton()
		{
			// Query for AgentState on construction
			QueryAgentState();
		}

		/// <summary>
		/// Reloads immediately, without the one-minute age check.
		/// </summary>
		public void Refresh()
		{
			QueryAgentState();
		}

		/// <summary>
		/// A missing key disables; a present key without AgentStateEnabled defaults to 1 (enabled);
		/// any other value disables, and a value Convert.ToInt32 cannot parse lands in the catch
		/// and disables.
		/// </summary>
		private void LoadRegistryInfo()
		{
			RegistryKey key = null;
			try
			{
				key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\CyviVia\\ManagementSuite\\Setup");
				if (key != null)
				{
					_bEnabled = Convert.ToInt32(key.GetValue("AgentStateEnabled", 1)) == 1;
				}
				else
				{
					_bEnabled = false;
				}
			}
			catch (Exception e)
			{
				RollingLog.Log("AgentStateSingleton.LoadRegistryInfo: Got an exception load registry information, exception was: [" + e.Message + "]");
				_bEnabled = false;
			}
			finally
			{
				if (key != null)
				{
					key.Close();
					key.Dispose();
				}
			}
		}

		private void QueryAgentState()
		{
			try
			{
				LoadRegistryInfo();
				if (!_bEnabled) // Don't do anything
				{
					// Stamping the time even when disabled makes lookups wait a minute before
					// reading the registry again.
					_lastQueryTime = DateTime.Now;
					return;
				}
				
				string sQuery = "select Computer_Idn as ID, Available, RC_Enabled as LegacyRC, HTML5_Enabled as LegacyHTML5RC from AgentState_V (nolock)";
				
				var results = ((Database.Database)DBCache.db).ExecuteDataTable(sQuery);
				Parallel.ForEach(results.AsEnumerable(), row =>
			    {
				    // Convert.ToBoolean maps the view's integer columns as 0 to false and any
				    // other value to true.
				    AgentStateObject agentState = new AgentStateObject()
					{
						ID = row.GetInt("ID"),
						Available = Convert.ToBoolean(row.GetInt("Available")),
						LegacyRCEnabled = Convert.ToBoolean(row.GetInt("LegacyRC")),
						LegacyHTML5RCEnabled = Convert.ToBoolean(row.GetInt("LegacyHTML5RC"))
				    };
				    		
					// The indexer adds or replaces, so a duplicated ID keeps whichever row's
					// thread writes last.
					_agentState[agentState.ID] = agentState;
			    });

				_lastQueryTime = DateTime.Now;
			}
			catch (Exception e)
			{
				RollingLog.Log("AgentStateSingleton.QueryAgentState: Got an exception trying to determine agent state, exception was: [" + e.Message + "]");
			}
		}

		private AgentStateObject GetAgentState(Int32 iComputerID)
		{
			try
			{
				// Example: with the last query at 10:00:00, a lookup at 10:00:59 uses the cache;
				// at 10:01:00 the difference equals one minute and a refresh runs.
				Func<bool> mustRefreshData = delegate
				{
					return (DateTime.Now - _lastQueryTime) >= new TimeSpan(0, 1, 0); // 1 minute timeout for cache
				};
				
				if (mustRefreshData())
				{
					lock(_refreshLock)
					{
						// Threads that queued on the lock see the new query time and skip a second
						// database round trip.
						if (mustRefreshData())
						{
							RollingLog.Log("AgentStateSingleton.GetAgentState: Agent State data cache timeout, refreshing...");
							Refresh();
						}
					}
				}
				
				// Checked after any refresh so the current registry setting applies.
				if (!_bEnabled) // Don't do anything
				{
					return null;
				}

				AgentStateObject foundENode;
				if (!_agentState.TryGetValue(iComputerID, out foundENode))
				{
					RollingLog.Log(String.Format("AgentStateSingleton.GetAgentState: Computer with id: [{0}] was not found in the Agent State data", iComputerID));
					return null;
				}
				
				return foundENode;
			}
			catch (Exception e)
			{
				RollingLog.Log(String.Format("AgentStateSingleton.GetAgentState: Got an exception trying to determine agent state for computer id: [{0}], exception was: [{1}]", iComputerID, e.Message));
				return null;
			}
		}

	    #region Agent State Per Computer
	    //Checks to see whether the agent is available
	    public bool IsOnline(Int32 iComputerID)
	    {
		    // Null covers disabled, not-found and failed lookups, and all of them count as
		    // offline.
		    AgentStateObject agentState = GetAgentState(iComputerID);
			if (agentState == null)
		    {
			    return false;
		    }

		    return agentState.Available;
	    }
	    
	    /// <summary>
	    /// Also true for agents whose state is unknown, since IsOnline returns false for them.
	    /// </summary>
	    public bool IsOffline(Int32 iComputerID)
	    {
		    return !IsOnline(iComputerID);
	    }

	    /// <summary>
	    /// True when disabled, when the ID is not cached or when the lookup threw; a cached agent
	    /// marked unavailable is not unknown.
	    /// </summary>
	    public bool IsUnknown(Int32 iComputerID)
	    {
		    AgentStateObject agentState = GetAgentState(iComputerID);
			return (agentState == null);
	    }
	    
	    // Checks to see whether the Legacy RC Agent is available
	    public bool IsLegacyRCEnabled(Int32 iComputerID)
	    {
			AgentStateObject agentState = GetAgentState(iComputerID);
				if (agentState == null)
		    {
			    return false;
		    }

		    return agentState.LegacyRCEnabled;	
	    }
	    
	    // Checks to see whether the HTML5 Legacy RC Agent is available
	    public bool IsLegacyHTML5RCEnabled(Int32 iComputerID)
	    {
			AgentStateObject agentState = GetAgentState(iComputerID);
			if (agentState == null)
		    {
			    return false;
		    }

		    return agentState.LegacyHTML5RCEnabled;	
	    }
		#endregion

		#region Agent State Per Machine
		//Checks to see whether the agent is available
	    public bool IsOnline(MACHINE_DATA machine)
	    {
		    // The machine's objid is used as the computer ID.
		    return IsOnline(machine.objid);
	    }
	    
	    public bool IsOffline(MACHINE_DATA machine)
	    {
		    return IsOffline(machine.objid);
	    }

	    public bool IsUnknown(MACHINE_DATA machine)
	    {
		    return IsUnknown(machine.objid);
	    }
	    
	    // Checks to see whether the Legacy RC Agent is available
	    public bool IsLegacyRCEnabled(MACHINE_DATA machine)
	    {
		    return IsLegacyRCEnabled(machine.objid);
	    }
	    
	    // Checks to see whether the HTML5 Legacy RC Agent is available
	    public bool IsLegacyHTML5RCEnabled(MACHINE_DATA machine)
	    {
		    return IsLegacyHTML5RCEnabled(machine.objid);	
	    }
		#endregion

	    /// <summary>
	    /// Each call may trigger a cache refresh; RemoteControlWS and any unlisted value fall
	    /// through to false.
	    /// </summary>
	    public bool GetAgentStateOption(Int32 iComputerID, AgentStateOption option)
	    {
		    switch (option)
		    {
			    case AgentStateOption.Available:
					return IsOnline(iComputerID);
				case AgentStateOption.LegacyHTML5RC:
					return IsLegacyHTML5RCEnabled(iComputerID);
				case AgentStateOption.LegacyRC:
					return IsLegacyRCEnabled(iComputerID);
				case AgentStateOption.Unknown:
					return IsUnknown(iComputerID);
		    }
		    
		    return false;
	    }
	}
}

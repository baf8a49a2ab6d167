/*
 * Manages named configurations that belong to an alert handler, each with an optional display
 * name, weekday list and time window. Instances built from the settings dictionary talk to
 * ManageHandlers. The list and row loaders fill plain instances, the Bind methods turn properties
 * into column-keyed Hashtables, and AddConfiguration and UpdateConfiguration look for a clashing
 * configuration text or display name before writing. Add, update and delete each request a signal
 * file from AlertSignalProcess through CreateFile before the database write.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using CyviVia.AlertManager.Data;

namespace CyviVia.AlertManager.Business{
	public class HandlerConfiguration {

		#region Properties Declarations
		private int _handlerId;
		private string _configuration;
		private string _displayName;
		private int _configId;
		private string _weekDays;
		private DateTime _startTime;
		private DateTime _endTime;
		private HybridDictionary _dictionary;
		private string _connectionString;
		/// <summary>
		/// Handler id for which an empty Configuration falls back to DisplayName on insert.
		/// </summary>
		private const int EmailHandlerID =6;
		#endregion

		#region Properties
		public int HandlerId{
			get{return _handlerId;}
			set{_handlerId =value;}
		}
		
		public string Configuration{
			get{return _configuration;}
			set{_configuration =value;}
		}

		public string DisplayName{
			get{return _displayName;}
			set{_displayName =value;}
		}
		
		public int ConfigId{
			get{return _configId;}
			set{_configId =value;}
		}

		public string WeekDays{
			get{return _weekDays;}
			set{_weekDays =value;}
		}

		public DateTime StartTime{
			get{return _startTime;}
			set{_startTime =value;}
		}

		public DateTime EndTime{
			get{return _endTime;}
			set{_endTime =value;}
		}
		#endregion

		public HandlerConfiguration() {
		}

		public HandlerConfiguration(HybridDictionary dictionary) {
			_dictionary =dictionary;
			_connectionString =dictionary["ConnectionString"].ToString();
		}

		/// <summary>
		/// Constructs a Hashtable complete information of the current object for insert
		/// </summary>
		/// <returns></returns>
		public Hashtable Bind_Properties_Fields() {
			Hashtable props =new Hashtable();
			// A zero HandlerId is stored as DBNull.
			if(HandlerId !=0)
				props["HandlerId"] =HandlerId;
			else
				props["HandlerId"] =System.DBNull.Value;
			
			// Example: HandlerId 6 with an empty Configuration and DisplayName "Ops" stores "Ops"
			// as the configuration text; for any other handler it stores DBNull.
			if(Configuration !=null && Configuration !="")
				props["Configuration"] =Configuration;
			else if(HandlerId == EmailHandlerID)
				props["Configuration"] =DisplayName;
			else
				props["Configuration"] =System.DBNull.Value;

			if(DisplayName !=null && DisplayName!="")
				props["DisplayName"] =DisplayName;
			else
				props["DisplayName"] =System.DBNull.Value;

			if(WeekDays !=null && WeekDays !="")
				props["WeekDays"] =WeekDays;
			else
				props["WeekDays"] =System.DBNull.Value;

			if(StartTime !=DateTime.MinValue)
				props["StartTime"] =StartTime;
			else
				props["StartTime"] =System.DBNull.Value;

			if(EndTime !=DateTime.MinValue)
				props["EndTime"] =EndTime;
			else
				props["EndTime"] =System.DBNull.Value;
				
			return props;
		}

		/// <summary>
		/// Constructs a Hashtable complete information of the current object for Update
		/// </summary>
		/// <returns></returns>
		public Hashtable Bind_UpdateProperties_Fields(int configId, string displayName) {
			Hashtable props =new Hashtable();
			// HandlerId comes from the stored row, and WeekDays, StartTime and EndTime are copied
			// unchanged, so an update can only change the configuration text and the display name
			// passed in. If exactly one row is not found, the table stays empty.
			DataTable dt =new ManageHandlers(_connectionString).GetConfigRowById(configId);
			
			if(dt !=null && dt.Rows.Count ==1) {
				props["HandlerId"] =dt.Rows[0]["AlertHandlers_Idn"];
				
				if(Configuration !=null && Configuration !="")
					props["Configuration"] =Configuration;
				else
					props["Configuration"] =dt.Rows[0]["Configuration"];

				if(displayName !=null && displayName!="")
					props["DisplayName"] =displayName;
				else
					props["DisplayName"] =dt.Rows[0]["DisplayName"];

				props["WeekDays"] =dt.Rows[0]["WeekDays"];
				props["StartTime"] =dt.Rows[0]["StartTime"];
				props["EndTime"] =dt.Rows[0]["EndTime"];
			}
			return props;
		}

		/// <summary>
		/// List the configurations for the current handler
		/// </summary>
		/// <returns></returns>
		public ArrayList GetConfigsList(int handlerId) {
			ArrayList configs =new ArrayList();
			// Rows become plain instances without a connection string. HandlerId is not filled,
			// and DBNull times become DateTime.MinValue.
			DataTable dt =new ManageHandlers(_connectionString).GetConfigurationList(handlerId);
			
			foreach(DataRow dr in dt.Rows) {
				HandlerConfiguration config =new HandlerConfiguration();
				config.ConfigId =Convert.ToInt32(dr["AlertHandlerConfigs_Idn"]);
				config.Configuration =dr["Configuration"].ToString();
				config.DisplayName =dr["DisplayName"].ToString();
				config.WeekDays =dr["WeekDays"].ToString();

				if(dr["StartTime"]==DBNull.Value)
					config.StartTime =System.DateTime.MinValue;
				else
					config.StartTime =Convert.ToDateTime(dr["StartTime"]);

				if(dr["EndTime"]==DBNull.Value)
					config.EndTime =System.DateTime.MinValue;
				else
					config.EndTime =Convert.ToDateTime(dr["EndTime"]);

				configs.Add(config);
			}
			return configs;
		}

		/// <summary>
		/// A check for whether a duplicate configuration exist
		/// </summary>
		/// <returns></returns>
		public bool DuplicateConfigurationExist(int handlerId) {
			// A clash is either the same configuration text under the same handler, compared
			// without case, or the same non-empty display name on any listed row. Example: a
			// stored "alerts" clashes with a new Configuration "ALERTS".
			DataTable dt =new ManageHandlers(_connectionString).GetConfigurationList(handlerId);
			if(dt.Rows.Count >0) {
				for(int i=0; i<dt.Rows.Count; i++) {
					if(dt.Rows[i]["Configuration"] !=DBNull.Value && Configuration !=null && Convert.ToInt32(dt.Rows[i]["AlertHandlers_idn"]) ==HandlerId && dt.Rows[i]["Configuration"].ToString().ToUpper() == Configuration.ToUpper())
						return true;
					else if(DisplayName != null && DisplayName != String.Empty && dt.Rows[i]["DisplayName"].ToString().ToUpper() == DisplayName.ToUpper())
						return true;
 				}
				return false;
			}
			else
				return false;
		}

		/// <summary>
		/// Add the configuration object to the datbase and generates a file for the service
		/// </summary>
		/// <returns></returns>
		public bool AddConfiguration() {
			Hashtable properties =Bind_Properties_Fields();
			
			// Nothing is written when a clash is found. Otherwise the signal file is requested
			// first and the insert's result is returned.
			if(!DuplicateConfigurationExist(HandlerId)) {
				ManageHandlers manageHandlers =new ManageHandlers(_connectionString);
								
				CreateFile();

				return manageHandlers.InsertConfiguration(properties);
			}
			else
				return false;
		}

		public void CreateFile() {
			AlertSignalProcess signalProcess =new AlertSignalProcess(_dictionary);
			signalProcess.CreateSigFile();
		}

		/// <summary>
		/// Create the sig file for notifing service for deletion
		/// </summary>
		public void CreateFileDelete() {
			AlertSignalProcess signalProcess =new AlertSignalProcess(_dictionary);
			signalProcess.CreateSigFileDelete();
		}

		/// <summary>
		/// Update the configuration object to the datbase and generates a file for the service
		/// </summary>
		/// <returns></returns>
		public bool UpdateConfiguration(int configId, string displayName) {
			// The duplicate check runs on the merged values, so a blank argument is compared as
			// the stored value it falls back to.
			Hashtable properties =Bind_UpdateProperties_Fields(configId, displayName);
			// The row being updated is skipped, so keeping its own name or text is not a duplicate.
			if(!DuplicateConfigurationExistForUpdate(Convert.ToInt32(properties["HandlerId"]), configId, properties["Configuration"], properties["DisplayName"])) {
				
				CreateFile();

				new ManageHandlers(_connectionString).UpdateConfiguration(properties, configId);
				// True is returned whenever the duplicate check passes.
				return true;
			}
			else
				return false;
		}

		private bool DuplicateConfigurationExistForUpdate(int handlerId, int configId, object configuration, object displayName) {
			DataTable dt =new ManageHandlers(_connectionString).GetConfigurationList(handlerId);
			// DBNull and null both become null, so an empty stored value never counts as a match.
			string config =(configuration ==null || configuration ==DBNull.Value) ? null : configuration.ToString();
			string name =(displayName ==null || displayName ==DBNull.Value) ? null : displayName.ToString();
			foreach(DataRow dr in dt.Rows) {
				if(Convert.ToInt32(dr["AlertHandlerConfigs_Idn"]) ==configId)
					continue;
				if(dr["Configuration"] !=DBNull.Value && config !=null && Convert.ToInt32(dr["AlertHandlers_idn"]) ==handlerId && dr["Configuration"].ToString().ToUpper() ==config.ToUpper())
					return true;
				else if(name !=null && name !=String.Empty && dr["DisplayName"].ToString().ToUpper() ==name.ToUpper())
					return true;
			}
			return false;
		}

		/// <summary>
		/// Delete the configuration having a particular config object
		/// </summary>
		/// <param name="configId"></param>
		public void DeleteConfiguration(int configId) {
			// The signal file is requested before the row is removed.
			CreateFile();
			
			new ManageHandlers(_connectionString).DeleteConfiguration(configId);
		}

		public string GetConfiguration(int configId) {
			return new ManageHandlers(_connectionString).GetConfigurationById(configId);
		}

		public HandlerConfiguration GetHandlerConfigRow(int configId) {
			DataTable dt =new ManageHandlers(_connectionString).GetConfigRowById(configId);
			HandlerConfiguration ConfigRow =new HandlerConfiguration();
			// Any non-empty result is accepted and only its first row is read. ConfigId is left at
			// 0.
			if(dt !=null && dt.Rows.Count >0) {
				ConfigRow.Configuration =dt.Rows[0]["Configuration"].ToString();
				ConfigRow.HandlerId =Convert.ToInt32(dt.Rows[0]["AlertHandlers_Idn"]);
				ConfigRow.DisplayName =dt.Rows[0]["DisplayName"].ToString();
				ConfigRow.WeekDays =dt.Rows[0]["WeekDays"].ToString();
			
				if(dt.Rows[0]["StartTime"]==DBNull.Value)
					ConfigRow.StartTime =System.DateTime.MinValue;
				else
					ConfigRow.StartTime =Convert.ToDateTime(dt.Rows[0]["StartTime"]);

				if(dt.Rows[0]["EndTime"]==DBNull.Value)
					ConfigRow.EndTime =System.DateTime.MinValue;
				else
					ConfigRow.EndTime =Convert.ToDateTime(dt.Rows[0]["EndTime"]);
			}
			return ConfigRow;
		}

		#region Enumerations
		/// <summary>
		/// Nested enum with values 0, 1 and 2; AlertHandler exposes UIControlType as a plain int.
		/// </summary>
		public enum UIControlType{Single=0, Multi=1, Boolean=2};
		#endregion
	}
}

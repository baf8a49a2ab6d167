/*
 * Wraps alert handler records read through ManageHandlers into AlertHandler objects. An instance
 * built with the settings dictionary keeps the connection string and acts as a loader. The loaders
 * fill new instances made with the parameterless constructor, which hold only column values and no
 * connection string, so those results cannot load further data themselves. Both list methods copy
 * the same eight columns per row into an ArrayList and differ only in which ManageHandlers query
 * feeds them.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Specialized;
using CyviVia.AlertManager.Data;

namespace CyviVia.AlertManager.Business{
    public class AlertHandler {
		#region Declarations
		private int _id;
		private string _handler;
		private string _handlerName;
		private string _executablePath;
		private int _coreHandler;
		private int _uIControlType;
		private string _configURL;
		private string _uIControlFile;
		/// <summary>
		/// Keeps the settings passed to the loading constructor; only the connection string taken
		/// from it is used here.
		/// </summary>
		private HybridDictionary _dictionary;
		private string _connectionString;
		#endregion

		#region Properties
		public int Id{
			get{return _id;}
			set{_id =value;}
		}
		
		public string Handler{
			get{return _handler;}
			set{_handler =value;}
		}

		public string HandlerName{
			get{return _handlerName;}
			set{_handlerName =value;}
		}

		public string ExecutablePath{
			get{return _executablePath;}
			set{_executablePath =value;}
		}
		public int CoreHandler{
			get{return _coreHandler;}
			set{_coreHandler =value;}
		}

		public int UIControlType{
			get{return _uIControlType;}
			set{_uIControlType =value;}
		}

		public string ConfigURL{
			get{return _configURL;}
			set{_configURL =value;}
		}

		public string UIControlFile{
			get{return _uIControlFile;}
			set{_uIControlFile =value;}
		}
		#endregion

		public AlertHandler() {
		}

		/// <summary>
		/// Requires a "ConnectionString" entry, because a missing key gives null and ToString then
		/// throws.
		/// </summary>
		public AlertHandler(HybridDictionary dictionary){
			_dictionary =dictionary;
			_connectionString =dictionary["ConnectionString"].ToString();
		}

		/// <summary>
		/// This method returns a list of the alert handlers that can be 
		/// used in rules.
		/// </summary>
		/// <returns></returns>
		public ArrayList GetAlertHandlersToRules() {
			DataTable dt =new ManageHandlers(_connectionString).GetHandlerListToRules();
			ArrayList aryList =new ArrayList();
			// A null table yields an empty list rather than null, so callers can always iterate
			// the result.
			if(dt !=null) {
				for(int i=0; i<dt.Rows.Count; i++) {
					AlertHandler handler =new AlertHandler();
					// Convert.ToInt32 throws on DBNull, so the id, CoreHandler and UIControlType
					// columns must be non-null. DBNull in a text column becomes an empty string
					// through ToString.
					handler.Id =Convert.ToInt32(dt.Rows[i]["AlertHandlers_Idn"]);
					handler.Handler =dt.Rows[i]["Handler"].ToString();
					handler.HandlerName =dt.Rows[i]["HandlerName"].ToString();
					handler.ExecutablePath =dt.Rows[i]["ExecutablePath"].ToString();
					handler.CoreHandler =Convert.ToInt32(dt.Rows[i]["CoreHandler"]);
					handler.UIControlType =Convert.ToInt32(dt.Rows[i]["UIControlType"]);
					handler.ConfigURL =dt.Rows[i]["ConfigURL"].ToString();
					handler.UIControlFile =dt.Rows[i]["UIControlFile"].ToString();
					aryList.Add(handler);
				}
			}
			return aryList;
		}

		public ArrayList GetAlertHandlerInformation() {
			DataTable dt =new ManageHandlers(_connectionString).GetAlertHandlerList();
			ArrayList aryList =new ArrayList();
			if(dt !=null) {
				for(int i=0; i<dt.Rows.Count; i++) {
					AlertHandler handler =new AlertHandler();
					handler.Id =Convert.ToInt32(dt.Rows[i]["AlertHandlers_Idn"]);
					handler.Handler =dt.Rows[i]["Handler"].ToString();
					handler.HandlerName =dt.Rows[i]["HandlerName"].ToString();
					handler.ExecutablePath =dt.Rows[i]["ExecutablePath"].ToString();
					handler.CoreHandler =Convert.ToInt32(dt.Rows[i]["CoreHandler"]);
					handler.UIControlType =Convert.ToInt32(dt.Rows[i]["UIControlType"]);
					handler.ConfigURL =dt.Rows[i]["ConfigURL"].ToString();
					handler.UIControlFile =dt.Rows[i]["UIControlFile"].ToString();
					aryList.Add(handler);
				}
			}
			return aryList;
		}

		/// <summary>
		/// Summary of the handler
		/// </summary>
		/// <param name="handlerId"></param>
		/// <returns></returns>
		public AlertHandler GetHandlerDetails(int handlerId) {
			DataTable dt =new ManageHandlers(_connectionString).GetHandlerData(handlerId);
			
			AlertHandler handler =new AlertHandler();
			// Only a result of exactly one row is copied; zero or several rows leave every
			// property at its default. Id is not filled in here, so the returned object carries 0
			// rather than handlerId.
			if(dt !=null && dt.Rows.Count ==1) {
				handler.Handler =dt.Rows[0]["Handler"].ToString();
				handler.HandlerName =dt.Rows[0]["HandlerName"].ToString();
				handler.ExecutablePath =dt.Rows[0]["ExecutablePath"].ToString();
				handler.CoreHandler =Convert.ToInt32(dt.Rows[0]["CoreHandler"]);
				handler.UIControlType =Convert.ToInt32(dt.Rows[0]["UIControlType"]);
				handler.ConfigURL =dt.Rows[0]["ConfigURL"].ToString();
				handler.UIControlFile =dt.Rows[0]["UIControlFile"].ToString();
			}
			return handler;
		}

	}
}

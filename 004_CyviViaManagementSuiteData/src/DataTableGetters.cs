/*
 * Loads, once per process, every DataTableGetter described by the XML files in a DataTableGetters
 * folder, and resolves an endpoint string to a delegate bound to the static method those files
 * name. Instance loads lazily on first use. Load merges the Items of each file, logging and
 * skipping any file that fails to read or deserialize, then indexes them by lowercased endpoint.
 * Each DataTableGetter binds its delegate by reflection on the first read of Getter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Database;


namespace CyviVia.ManagementSuite.Data
{
	public class DataTableGetters
	{
		public List<DataTableGetter> Items = new List<DataTableGetter>();

		//cache these by endpoint
		Dictionary<string, DataTableGetter> _getterDictionary = new Dictionary<string, DataTableGetter>();

		internal static DataTableGetters Instance {
			get {
				if(_instance == null) {
					_instance = Load();
				}
				return _instance;
			}
		}
		
		private static DataTableGetters _instance;
		private static DataTableGetters Load()
		{
			string dataGetterPath = DB.LDMainPath;
			// A path that starts with a UNC prefix is used as is; any other path gets the LDMain
			// folder appended before DataTableGetters.
			if(!dataGetterPath.StartsWith("\\\\")) {
				dataGetterPath = Path.Combine(dataGetterPath, "LDMain");
			}
			dataGetterPath = Path.Combine(dataGetterPath, "DataTableGetters");
			string filespec = "*.xml";
			DataTableGetters allGetters = new DataTableGetters();

			string[] filePaths = Directory.GetFiles(dataGetterPath, filespec);
			foreach(string filePath in filePaths) {
				try {
					using(StreamReader reader = File.OpenText(filePath)) {
						DataTableGetters fileGetters = ObjectCopier.DeserializeObjectFromStream<DataTableGetters>(reader);
						if(fileGetters != null) {
							allGetters.Items.AddRange(fileGetters.Items);
						}
					}
				} catch(Exception ex) {
					RollingLog.Log(ex.ToString());
				}
			}

			//for efficient lookups by endpoint
			allGetters.InitializeGetterDictionary();

			return allGetters;
		}

		void InitializeGetterDictionary() {
			_getterDictionary = new Dictionary<string, DataTableGetter>();
			foreach(DataTableGetter getter in Items) {
				// Keys are lowercased so lookups ignore case; where two getters share an endpoint,
				// the one read last wins.
				_getterDictionary[getter.Endpoint.ToLower()] = getter;
			}
		}

		internal DataTableGetterDelegate FindGetterForEndpoint(string uri) {
			DataTableGetter getter;
			// An unknown endpoint gives null.
			if(!_getterDictionary.TryGetValue(uri.ToLower(), out getter)) {
				return null;
			}
			return getter.Getter;
		}
	}

	public class DataTableGetter
	{
		[XmlAttribute]
		public string Endpoint;
		public string AssemblyName;
		public string ClassName;
		public string MethodName;
		private DataTableGetterDelegate _getter;
		private bool _initializedGetter;

		public DataTableGetterDelegate Getter {
			get {
				// The flag is set before reflection runs, so after a failed attempt later reads
				// return null instead of retrying.
				if(_getter == null && !_initializedGetter) {
					_initializedGetter = true;
					System.Type getterType = Utils.AssemblyCache.Inst.GetType(AssemblyName, ClassName);
					//verify ref type is a valid [class type].[method name]
					System.Reflection.MethodInfo getterMethod = getterType.GetMethod(MethodName);
					if(getterMethod == null) {
						throw new ApplicationException(String.Format("Unable to get method info for static method name: <{0}> in assembly <{1}>, class <{2}>", MethodName, AssemblyName, ClassName));
					}
					// CreateDelegate with a MethodInfo and no target binds a static method; its
					// signature must match DataTableGetterDelegate.
					_getter = (DataTableGetterDelegate)Delegate.CreateDelegate(typeof(DataTableGetterDelegate), getterMethod);
				}
				return _getter;
			}
		}
	}
}

/*
 * Keeps one name/value pair recorded against a history task and entry, and stores it in the data
 * layer at most once. A new object (id 0) takes the task, entry and name through setters. Commit
 * inserts it in a transaction unless a row with the same task, entry and name already exists, and
 * refuses any object that already has an id. Refresh reloads every field from the data row for a
 * positive id, or blanks them for id 0. The static readers wrap data rows into instances, Add and
 * Remove drive a temporary instance, and Sensitive values are masked in log and error text.
 */
using System;
using System.Collections;

using CyviVia.Provisioning.Data;
using CyviVia.ManagementSuite.Diagnostics;

namespace CyviVia.Provisioning.Business
{
	public class PHistoryVariable : PObject
	{
		/// <summary>
		/// The numeric values matter: GetPVariableTransform and the data-layer overload of
		/// GetHistoricalTransform convert by casting the integer, so 0, 1 and 3 are carried
		/// unchanged into the other enums.
		/// </summary>
		public enum HistoricalTransform : int
		{
			Unknown = 0,
			None = 1,
			Sensitive = 3,
		}

		/// <summary>
		/// Created on first use by the log property and then shared by every instance and static
		/// reader.
		/// </summary>
		private static PRollingLog _log = null;

		/// <summary>
		/// 0 means not yet stored. Commit sets it from the insert result, and the task, entry and
		/// name setters only take effect while it is 0.
		/// </summary>
		protected int id = 0;
		protected int historyTaskId;
		protected int historyEntryId;
		protected string name;
		protected string _value;
		protected HistoricalTransform _transform;

		private static PRollingLog log
		{
			get
			{
				if(_log == null)
					_log = new PRollingLog("HistoryVariable");
				return _log;
			}
		}

		public PHistoryVariable()
		{
			id = 0;
			Refresh();
		}

		public PHistoryVariable(int historyVariableId)
		{
			id = historyVariableId;
			Refresh();
		}

		public int Id
		{
			get{return id;}
		}

		public int HistoryTaskId
		{
			get{return historyTaskId;}
			set
			{
				// Once the variable has an id, an assignment is dropped without any error,
				// matching Commit's refusal to change stored rows.
				if(Id == 0)
				{
					historyTaskId = value;
					needsToCommit = true;
				}
			}
		}

		public int HistoryEntryId
		{
			get{return historyEntryId;}
			set
			{
				if(Id == 0)
				{
					historyEntryId = value;
					needsToCommit = true;
				}
			}
		}

		public string Name
		{
			get
			{
				// A null name reads as empty, so Commit compares and inserts an empty key rather
				// than null.
				if(name == null)
					return String.Empty;
				return name;
			}
			set
			{
				if(Id == 0)
				{
					name = value;
					needsToCommit = true;
				}
			}
		}

		public string Value
		{
			get
			{
				if(_value == null)
					return String.Empty;
				return _value;
			}
			// Unlike Name, this setter works whatever the id is and does not set needsToCommit.
			set
			{
				_value = value;
			}
		}

		public HistoricalTransform Transform
		{
			get{return _transform;}
			set{_transform = value;}
		}

		public string TransformName
		{
			get
			{
				// Maps to PVariable's enum by numeric value so that PVariable supplies the display
				// name.
				PVariable.Transform xform = GetPVariableTransform(Transform);
				return PVariable.GetTransformTypeName(xform);
			}
		}

		/// <summary>
		/// Returns false with err set when a duplicate exists, the insert fails, the object is
		/// already stored or an exception is thrown. Example: for task 5, entry 9 and name "A", if
		/// GetAllIncludingEntry returns a row with task 5, entry 9 and key "A", no insert runs and
		/// err is UnableToModifyVariable.
		/// </summary>
		public override bool Commit()
		{
			err = null;
			// Cleared up front, so the flag is also off after a failed commit.
			needsToCommit = false;
			bool retVal = true;

			try
			{
				CyviVia.Provisioning.Data.OleDbHelper.BeginTransaction();

				if(Id == 0)
				{
					// A variable with the same name may exist only once per entry
					CyviVia.Provisioning.Data.HistoryVariable[] existing = CyviVia.Provisioning.Data.HistoryVariable.GetAllIncludingEntry(HistoryTaskId, HistoryEntryId);
					if(existing != null)
					{
						foreach(CyviVia.Provisioning.Data.HistoryVariable dataVar in existing)
						{
							// Task and entry are compared as well as the key, so only a row
							// matching all three blocks the insert.
							if(dataVar.HistoryTaskIdn == HistoryTaskId && dataVar.HistoryEntryIdn == HistoryEntryId && dataVar.Key == Name)
							{
								err = new PError("L10n.Provisioning.Error.UnableToModifyVariable", null, PBL.DEBUGLOC, err);
								retVal = false;
								break;
							}
						}
					}

					if(retVal)
					{
						int newId = CyviVia.Provisioning.Data.HistoryVariable.InsertRow(HistoryTaskId, HistoryEntryId, Name, _value, GetDataLayerTransform());
						// IsGoodInsertReturnValue decides whether the returned number is a real
						// id; only then is it adopted as this object's id.
						retVal = CyviVia.Provisioning.Data.OleDbHelper.IsGoodInsertReturnValue(newId);
						if(!retVal)
							err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
						else
							id = newId;
					}
				}
				else if(Id > 0)
				{
					// History variables cannot be modified once stored
					err = new PError("L10n.Provisioning.Error.UnableToModifyVariable", null, PBL.DEBUGLOC, err);
					retVal = false;
				}
				else
				{
					// A negative id fails without creating an error object.
					retVal = false;
				}
			}
			catch(Exception exc)
			{
				err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + exc.Message, err);
				retVal = false;
			}
			finally
			{
				// Runs in finally, so the transaction begun above is closed on every path,
				// including the duplicate, refusal and exception paths.
				CyviVia.Provisioning.Data.OleDbHelper.CommitTransaction();
			}

			// After a failure, or when no id was assigned, Refresh resets the object to a blank
			// new variable, so the task, entry, name and value set before Commit are lost. A
			// successful insert keeps them.
			if(Id == 0 || !retVal)
			{
				id = 0;
				Refresh();
			}

			return retVal;
		}

		/// <summary>
		/// Clears the value and then returns Commit's result, so the outcome follows Commit's rules
		/// for the current id. For a stored variable, Commit fails and itself resets the object to
		/// blank.
		/// </summary>
		public override bool Delete()
		{
			bool success = true;

			if(success)
			{
				_value = null;
				success = Commit();
			}

			if(success)
			{
				id = 0;
				Refresh();
			}

			return success;
		}

		/// <summary>
		/// For a positive id, copies every field from the fetched row, and sets err to a database
		/// error if no row comes back; the old field values and id are then kept. Id 0 blanks the
		/// fields. A negative id changes nothing and sets no error.
		/// </summary>
		public override void Refresh()
		{
			err = null;
			bool retVal = true;

			if(Id > 0)
			{
				CyviVia.Provisioning.Data.HistoryVariable dataVar = CyviVia.Provisioning.Data.HistoryVariableFactory.fetchInstance(Id);
				if(dataVar == null)
					retVal = false;
				else
				{
					historyEntryId = dataVar.HistoryEntryIdn;
					historyTaskId = dataVar.HistoryTaskIdn;
					name = dataVar.Key;
					_value = dataVar.Value;
					// Converted by numeric cast from the data-layer transform.
					_transform = GetHistoricalTransform(dataVar.TransformType);
				}
			}

			if(Id == 0)
			{
				historyEntryId = 0;
				historyTaskId = 0;
				name = null;
				_value = null;
				_transform = HistoricalTransform.Unknown;
			}

			if(!retVal)
				err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
		}

		/// <summary>
		/// Masks Sensitive values so their text never reaches the rolling log.
		/// </summary>
		private static string LoggableValue(CyviVia.Provisioning.Data.HistoryVariable dataVar)
		{
			if(GetHistoricalTransform(dataVar.TransformType) == HistoricalTransform.Sensitive)
				return "********";
			return dataVar.Value;
		}

		/// <summary>
		/// Always returns true and never assigns err. Each row from GetAllBeforeEntry is fetched
		/// again through the id constructor, and any instance whose Id is 0 is left out.
		/// </summary>
		public static bool ReadPrevious(int historyTaskId, int historyEntryId, out ArrayList phistoryvariableList, ref PError err)
		{
			log.Log(PRollingLog.logLevel.ERROR, "Read Previous\n");
			phistoryvariableList = new ArrayList();

			log.Log(PRollingLog.logLevel.VERBOSE, "Before HistoryEntryId: " + historyEntryId.ToString() + " for HistoryTaskId: " + historyTaskId.ToString() + "\n");
			CyviVia.Provisioning.Data.HistoryVariable[] dataVars = CyviVia.Provisioning.Data.HistoryVariable.GetAllBeforeEntry(historyTaskId, historyEntryId);
			if(dataVars != null)
			{
				log.Log(PRollingLog.logLevel.VERBOSE, "historyVariableArray Count: " + dataVars.GetLength(0).ToString() + "\n");
				foreach(CyviVia.Provisioning.Data.HistoryVariable dataVar in dataVars)
				{
					log.Log(PRollingLog.logLevel.VERBOSE, "historyVariable: " + LoggableValue(dataVar) + "\n");
					PHistoryVariable variable = new PHistoryVariable(dataVar.HistoryVariableIdn);
					if(variable.Id != 0)
						phistoryvariableList.Add(variable);
				}
			}

			return true;
		}

		/// <summary>
		/// Same as ReadPrevious, but the rows come from GetAllIncludingEntry, the same query Commit
		/// uses for its duplicate check.
		/// </summary>
		public static bool ReadCurrent(int historyTaskId, int historyEntryId, out ArrayList phistoryvariableList, ref PError err)
		{
			phistoryvariableList = new ArrayList();
			log.Log(PRollingLog.logLevel.VERBOSE, "Read Next\n");

			log.Log(PRollingLog.logLevel.VERBOSE, "Including HistoryEntryId: " + historyEntryId.ToString() + " for HistoryTaskId: " + historyTaskId.ToString() + "\n");
			CyviVia.Provisioning.Data.HistoryVariable[] dataVars = CyviVia.Provisioning.Data.HistoryVariable.GetAllIncludingEntry(historyTaskId, historyEntryId);
			if(dataVars != null)
			{
				log.Log(PRollingLog.logLevel.VERBOSE, "historyVariableArray Count: " + dataVars.GetLength(0).ToString() + "\n");
				foreach(CyviVia.Provisioning.Data.HistoryVariable dataVar in dataVars)
				{
					log.Log(PRollingLog.logLevel.VERBOSE, "historyVariable: " + LoggableValue(dataVar) + "\n");
					PHistoryVariable variable = new PHistoryVariable(dataVar.HistoryVariableIdn);
					if(variable.Id != 0)
						phistoryvariableList.Add(variable);
				}
			}

			return true;
		}

		/// <summary>
		/// Only historyEntryId reaches the query; historyTaskId is accepted but not passed to
		/// GetAllForEntry.
		/// </summary>
		public static bool ReadOnly(int historyTaskId, int historyEntryId, out ArrayList phistoryvariableList, ref PError err)
		{
			phistoryvariableList = new ArrayList();

			CyviVia.Provisioning.Data.HistoryVariable[] dataVars = CyviVia.Provisioning.Data.HistoryVariable.GetAllForEntry(historyEntryId);
			if(dataVars != null)
			{
				foreach(CyviVia.Provisioning.Data.HistoryVariable dataVar in dataVars)
				{
					PHistoryVariable variable = new PHistoryVariable(dataVar.HistoryVariableIdn);
					if(variable.Id != 0)
						phistoryvariableList.Add(variable);
				}
			}

			return true;
		}

		/// <summary>
		/// Commits a fresh instance, so a variable with the same name already on the entry makes
		/// this fail. On failure, err carries the name and value, with the value masked when xform
		/// is Sensitive, and is chained to the instance's Error.
		/// </summary>
		public static bool Add(int historyTaskId, int historyEntryId, string name, string Value, PVariable.Transform xform, ref PError err)
		{
			PHistoryVariable variable = new PHistoryVariable();
			variable.HistoryTaskId = historyTaskId;
			variable.HistoryEntryId = historyEntryId;
			variable.Name = name;
			variable.Value = Value;
			variable.Transform = GetHistoricalTransform(xform);

			bool success = variable.Commit();
			if(!success)
			{
				string shownValue = xform == PVariable.Transform.Sensitive ? "********" : Value;
				string message = String.Format("{0} Name={1}, Value={2}", PBL.DEBUGLOC, name, shownValue);
				err = new PError(null, null, message, variable.Error);
			}

			return success;
		}

		/// <summary>
		/// Fills a new, unstored instance and runs Delete on it, so the result and err both come
		/// from that call.
		/// </summary>
		public static bool Remove(int historyTaskId, int historyEntryId, string name, ref PError err)
		{
			PHistoryVariable variable = new PHistoryVariable();
			variable.HistoryTaskId = historyTaskId;
			variable.historyEntryId = historyEntryId;
			variable.Name = name;

			bool success = variable.Delete();
			if(!success)
				err = variable.Error;

			return success;
		}

		/// <summary>
		/// Unknown, and any value not listed, maps to the data layer's Unknown.
		/// </summary>
		private CyviVia.Provisioning.Data.HistoryVariableTransform GetDataLayerTransform()
		{
			switch(Transform)
			{
				case HistoricalTransform.None:
					return CyviVia.Provisioning.Data.HistoryVariableTransform.None;
				case HistoricalTransform.Sensitive:
					return CyviVia.Provisioning.Data.HistoryVariableTransform.Sensitive;
				default:
					return CyviVia.Provisioning.Data.HistoryVariableTransform.Unknown;
			}
		}

		/// <summary>
		/// retVal starts at None, so DbLookup, Unknown and any unlisted value all become None.
		/// Example: Sensitive maps to Sensitive and DbLookup maps to None.
		/// </summary>
		public static HistoricalTransform GetHistoricalTransform(PVariable.Transform xform)
		{
			HistoricalTransform retVal = HistoricalTransform.None;
			switch(xform)
			{
				case PVariable.Transform.None:
					retVal = HistoricalTransform.None;
					break;
				case PVariable.Transform.Sensitive:
					retVal = HistoricalTransform.Sensitive;
					break;
				case PVariable.Transform.DbLookup:
					retVal = HistoricalTransform.None;
					break;
			}
			return retVal;
		}

		public static PVariable.Transform GetPVariableTransform(HistoricalTransform xform)
		{
			// Casts through int; for example, Sensitive (3) becomes the PVariable.Transform member
			// whose value is 3.
			return (PVariable.Transform)(int)xform;
		}

		public static HistoricalTransform GetHistoricalTransform(CyviVia.Provisioning.Data.HistoryVariableTransform xform)
		{
			// Also a numeric cast, used by Refresh and LoggableValue on stored rows.
			return (HistoricalTransform)(int)xform;
		}
	}
}

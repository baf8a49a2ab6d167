/*
 * Represents one provisioning action type as a business object holding its names, enum value,
 * description, reboot flag and plugin path. Instances are either built from values and saved with
 * Insert, or loaded by IDN and saved back with Commit or Update, both of which locate the row
 * through that IDN. The static GetIdn overloads map an enum value, or failing that an internal
 * name, to a row IDN.
 */
using System;
using System.Collections;
using CyviVia.ManagementSuite.KeyValue;
using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// Summary description for PActionType.
	/// </summary>
	public class PActionType
	{
		// The action types the offline media copies files for.
		public const int ApplyScript = (int)Action_Types.Inject_script;
		public const int DeployImage = (int)Action_Types.Deploy_image;
		public const int DeployAgent = (int)Action_Types.Configure_agent;

		private PRollingLog _log= null;
		private string strName;
		private Action_Types at;
		private string strDesc;
		private string strInternalName;
		private string strPluginPath;
		private bool bMightReboot;
		/// <summary>
		/// Row IDN of this type. It stays 0 after the value constructors until Insert assigns it,
		/// and Commit and GetValidSections depend on it.
		/// </summary>
		private int iIDN;

		//////////////////////////////////////////////////////////////////////
		// properties
		public int EnumVal{get{return (int)at;}set{at=(Action_Types)value;}}
		public bool MightReboot{get{return bMightReboot;}set{bMightReboot=value;}}
		public string Name
		{
			get{return strName;}
			set{strName = value;}
		}
		public string Description
		{
			get{return strDesc;}
			set{strDesc = value;}
		}
		public string InternalName
		{
			get{return strInternalName;}
			set{strInternalName = value;}
		}
		public string PluginPath
		{
			get{return strPluginPath;}
			set{strPluginPath = value;}
		}
		//////////////////////////////////////////////////////////////////////

		public PActionType(string strName, string strInternalName, int iEnumVal, string strDesc, bool bMightReboot)
		{
			this.strName = strName;
			this.strInternalName = strInternalName;
			this.at = (Action_Types)iEnumVal;
			this.strDesc = strDesc;
			this.strPluginPath = string.Empty;
			this.bMightReboot = bMightReboot;
			_log = new PRollingLog("PActionType");
		}

		public PActionType(string strName, string strInternalName, int iEnumVal, string strDesc, bool bMightReboot, string strPluginPath)
		{
			this.strName = strName;
			this.strInternalName = strInternalName;
			this.at = (Action_Types)iEnumVal;
			this.strDesc = strDesc;
			this.strPluginPath = strPluginPath;
			this.bMightReboot = bMightReboot;
			_log = new PRollingLog("PActionType");
		}

		/// <summary>
		/// Loads every field, including plugin path and IDN, from the stored row. An unknown IDN
		/// throws instead of leaving a half-filled object.
		/// </summary>
		public PActionType(int iIDN)
		{
			ActionType at = Data.ActionType.GetByIdn(iIDN);

			if (at != null)
			{
				this.strName = at.Name;
				this.strInternalName = at.InternalName;
				this.at = (Action_Types)at.EnumValue;
				this.strDesc = at.Description;
				this.bMightReboot = at.MightReboot;
				this.strPluginPath = at.PluginPath;
				this.iIDN = iIDN;

				_log = new PRollingLog("PActionType");
			}
			else
			{
				throw new ArgumentOutOfRangeException("Action type IDN not found");
			}

		}

		/// <summary>
		/// Returns true only when the new IDN passes IsValidIdnRange. The finally block commits on
		/// success and on exception alike, and any exception still reaches the caller after the
		/// commit.
		/// </summary>
		public bool Insert(out int iNewIDN)
		{
			bool bGood = false;

			try
			{
				OleDbHelper.BeginTransaction();

				_log.Log(PRollingLog.logLevel.VERBOSE, "Action type name = " + strName);
				iNewIDN = ActionType.InsertRow(strName, this.strDesc, strInternalName, (Int32)this.at, bMightReboot, strPluginPath);
				_log.Log(PRollingLog.logLevel.VERBOSE, "Return iNewIDN = " + iNewIDN.ToString());
				bGood = OleDbHelper.IsValidIdnRange(iNewIDN);
				iIDN = iNewIDN;//Set this instance's IDN to the new record idn.
			}

			finally
			{
				OleDbHelper.CommitTransaction();
			}

			return bGood;
		}

		public bool Update()
		{
			return this.Commit();
		}

		/// <summary>
		/// Re-fetches the row for this IDN and overwrites all its stored fields with the current
		/// values.
		/// </summary>
		public bool Commit()
		{
			bool bGood = false;

			try
			{
				OleDbHelper.BeginTransaction();
				ActionType c = (ActionType)Data.ActionTypeFactory.getInstance().fetch(this.iIDN);

				bGood = c.Update(strName, this.strDesc, strInternalName, (Int32)this.at, bMightReboot, strPluginPath);
			}

			finally
			{
				OleDbHelper.CommitTransaction();
			}

			return bGood;
		}

		//Convert from element enum value TO the IDN of that type.
		static public int GetIdn(int iBusinessEnumVal)
		{
			string strInternalName = null;
			return GetIdn(iBusinessEnumVal, strInternalName);
		}

		/// <summary>
		/// Tries the enum first and the internal name only if that finds nothing. Returns 0 when
		/// neither matches. The one-argument overload passes a null name to the fallback.
		/// </summary>
		static public int GetIdn(int iBusinessEnumVal, string strInternalName)
		{
			int iID = 0;

			ActionType c = Data.ActionType.GetByEnum((Int32)iBusinessEnumVal);

			if (c == null)//backup plan to make sure one is found.  Will be true for custom installs
				c = Data.ActionType.GetByInternalName(strInternalName);

			if (c != null)
				iID = c.ActionTypeIdn;

			return iID;
		}

		/// <summary>
		/// Returns null before the type has an IDN. Otherwise it returns the section ids fetched
		/// for it, or an empty list when the factory returns null.
		/// </summary>
		public ArrayList GetValidSections()
		{
			if (iIDN == 0)
				return null;

			ArrayList aRet = new ArrayList();

			int[] aData = ActionTypeSectionFactory.getInstance().fetchByActionType(this.iIDN);
			if (aData != null)
			{
				aRet.AddRange(aData);
			}
			return aRet;
		}
	}
}

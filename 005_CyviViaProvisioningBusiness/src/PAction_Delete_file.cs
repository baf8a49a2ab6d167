/*
 * Presents an action record as a delete-file step. The target file name and a delete-sub-item flag
 * are kept as keyed entries in the action's parameters through the base class string and bool
 * helpers. The step counts as valid only when the action's type code is 18.
 */
using System;

namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// Summary description for PAction_Delete_file.
	/// </summary>
	[Serializable]
	public class PAction_Delete_file : PAction_Base
	{
		protected const string pFileName_HashtableKey = "filename";
		protected const string pDeleteSubItem_HashtableKey = "deleteSubItem";
		public PAction_Delete_file(IParameters action)
		{
			_action = action;
		}

		public void InitializeDefaults()
		{
			pFileName = string.Empty;
			pDeleteSubItemIfExist = false;
		}

		public override bool Valid
		{
			get
			{
				if ((_action!=null) && ((int)_action.ActionType == 18) )
					return true;
				else
					return false;
			}
		}

		public string pFileName {
			get {
				return GetStringValueByKey(pFileName_HashtableKey);
			}
			set {
				SetStringValueByKey(pFileName_HashtableKey,value);
			}
		}
		public bool pDeleteSubItemIfExist {
			get {
				// A missing entry comes back as null and reads as false.
				return GetBoolValueByKey(pDeleteSubItem_HashtableKey).GetValueOrDefault();
			}
			set {
				this.SetBoolValueByKey(pDeleteSubItem_HashtableKey,value);
			}
		}
		#region OSBoundTasks

		/// <summary>
		/// Allowed on every final OS family except Linux.
		/// </summary>
		public override bool ValidForFinalOS(POSDef os)
		{
			if(os.Family == POSFamily.Linux)
				return false;
			else
				return true;
		}
		/// <summary>
		/// Allowed in every preboot environment except bootixLinuxPE.
		/// </summary>
		public override bool ValidForPrebootOS(PreBoot_Environments pe)
		{
			if(pe == PreBoot_Environments.bootixLinuxPE)
				return false;
			else
				return true;
		}

		#endregion OSBoundTasks
	}
}

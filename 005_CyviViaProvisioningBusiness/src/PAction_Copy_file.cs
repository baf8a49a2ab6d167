/*
 * Wraps a file-copy action's parameters, exposing source, destination and a subitem flag through
 * the base helpers under fixed keys. It is valid only for action type code 17. It applies to every
 * final OS family except Linux and every preboot environment except bootixLinuxPE.
 */
using CyviVia.ManagementSuite.KeyValue;

namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// Summary description for PAction_Copy file.
	/// </summary>
	public class PAction_Copy_file  : PAction_Base
	{
		protected IParameters action;
		protected const string pSource_HashtableKey = "source";
		protected const string pDestination_HashtableKey = "destination";
        protected const string pCopySubItem_HashtalbeKey = "copySubItem";
		/// <summary>
		/// Leaves the subitem flag unset, which reads as false.
		/// </summary>
		public void InitializeDefaults()
		{
			this.pSource = "";
			this.pDestination = "";
		}
			
		public override bool Valid
		{
			get
			{
				if (action != null && action.ActionType == 17)
					return true;
				else 
					return false;
			}
		}
		public string pSource
		{
			get
			{
				return GetStringValueByKey(pSource_HashtableKey);
			}
			set
			{
				SetStringValueByKey(pSource_HashtableKey,value);
			}
		}

		public string pDestination
		{
			get
			{
				return GetStringValueByKey(pDestination_HashtableKey);
			}
			set
			{
				SetStringValueByKey(pDestination_HashtableKey,value);
			}
		}
		 /// <summary>
		 /// Reads false when the key is absent or holds no value.
		 /// </summary>
		 public bool pCopySubItemIfExist
        {
            get
            {
                bool? value = GetBoolValueByKey(pCopySubItem_HashtalbeKey);
                return value.GetValueOrDefault();
            }
            set
            {
                SetBoolValueByKey(pCopySubItem_HashtalbeKey, value);
            }
        }

		public override bool ValidForFinalOS(POSDef os)
		{
			if (os.Family == POSFamily.Linux)
				return false;
			else 
				return true;
		}

		public override bool ValidForPrebootOS(PreBoot_Environments pe)
		{
			if (pe == PreBoot_Environments.bootixLinuxPE)
				return false;
			else 
				return true;
		}

		public PAction_Copy_file(IParameters action)
		{
			this.action = action;
			this._action = action;
		}
	}
}

/*
 * Presents an action record as an execute-file step. It is valid for type code 2, on Windows, Mac
 * and Linux final systems and in any preboot environment. Application and arguments are read and
 * written directly in the action's HDParameters, other settings go through the base class helpers,
 * and environment variables are kept as a nested dictionary. A return-value rule pairs an
 * operation with up to two argument strings, and setting the operation removes the argument
 * entries it does not use.
 */
using System;
using System.Collections.Specialized;

namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// Summary description for PAction_Execute_file.
	/// </summary>
	[Serializable]
	public class PAction_Execute_file : PAction_Base
	{
		#region Retval

		/// <summary>
		/// Stored by name in the parameters. DontCare uses no argument, EqualTo, LessThan and
		/// GreaterThan use the first, and Between uses both.
		/// </summary>
		public enum RetvalOperations : int
		{
			DontCare = 0,
			EqualTo,
			LessThan,
			GreaterThan,
			Between,
		}

		#endregion

		protected IParameters action;
		/// <summary>
		/// Created in the constructor and written to only when SaveValueToHashtable catches an
		/// exception.
		/// </summary>
		protected PRollingLog _log;
		protected const string ppApplication_HashtableKey			= "application";
		protected const string pArguments_HashtableKey				= "arguments";
		protected const string pEnvironmentVariables_HashtableKey	= "environmentvariables";
		protected const string pCaptureOutput_HashtableKey			= "capture_output";
		protected const string pWorkingDirectory_HashtableKey		= "workingdirectory";
		protected const string pRetvalOperation_HashtableKey		= "retvalop";
		protected const string pRetValArg1_HashtableKey				= "retvalarg1";
		protected const string pRetValArg2_HashtableKey				= "retvalarg2";

		/// <summary>
		/// Nothing is reset; every setting keeps its stored value or its getter's default.
		/// </summary>
		public void InitializeDefaults()
		{
		}

		public override bool Valid
		{
			get
			{
				if((action != null) && ((int)action.ActionType == 2) )
					return true;
				else
					return false;
			}
		}
		#region OSBoundTasks

		public override bool ValidForFinalOS(POSDef os)
		{
			switch (os.Family)
			{
				case POSFamily.Windows:
					return true;
				case POSFamily.Mac:
					return true;
				case POSFamily.Linux:
					return true;				
				default:
					return false;
			}
		}
		public override bool ValidForPrebootOS(PreBoot_Environments pe)
		{
			return true;
		}

		#endregion OSBoundTasks

		#region application
		public string pApplication 
		{ 
			get
			{
				string retVal = string.Empty;
				// An invalid step or a missing key yields an empty string.
				if(action != null && Valid)
				{
					if(action.HDParameters.Contains(ppApplication_HashtableKey))
					{
						return action.HDParameters[ppApplication_HashtableKey].ToString();
					}
				}
				return retVal;
			}
			set 
			{
				if(action != null && Valid)
				{
					if(action.HDParameters.Contains(ppApplication_HashtableKey))
					{
						action.HDParameters[ppApplication_HashtableKey] = value;
					}
					else
					{
						action.HDParameters.Add(ppApplication_HashtableKey, value);
					}
					action.NeedsToCommit = true;
				}
			}
		}
		#endregion application

		#region arguments
		public string pArguments 
		{ 
			get
			{
				string retVal = string.Empty;
				if(action != null && Valid)
				{
					if(action.HDParameters.Contains(pArguments_HashtableKey))
					{
						return action.HDParameters[pArguments_HashtableKey].ToString();
					}
				}
				return retVal;
			}
			set 
			{
				if(action != null && Valid)
				{
					if(action.HDParameters.Contains(pArguments_HashtableKey))
					{
						action.HDParameters[pArguments_HashtableKey] = value;
					}
					else
					{
						action.HDParameters.Add(pArguments_HashtableKey, value);
					}
					action.NeedsToCommit = true;
				}
			}
		}
		#endregion arguments

		#region EnvironmentVariables

		/// <summary>
		/// Kept as a nested dictionary under one key rather than as text.
		/// </summary>
		public HybridDictionary pEnvironmentVariables
		{
			get
			{
				return GetSubHDByKey(pEnvironmentVariables_HashtableKey);
			}
			set
			{
				SetSubHDByKey(pEnvironmentVariables_HashtableKey, value);
			}
		}

		#region CaptureOutput
		public bool pCaptureOutput 
		{ 
			get
			{
				string val = GetStringValueByKey(pCaptureOutput_HashtableKey);
				// Output capture defaults to on: a missing or empty entry, or "True", reads as
				// true. Anything else reads as false, for example "False" or a lower-case "true".
				if((val == null) || (val.Length == 0) || (val == true.ToString()) )
					return true;
				else
					return false;
			}
			set 
			{
				SetStringValueByKey(pCaptureOutput_HashtableKey,value.ToString());
			}
		}
		#endregion CaptureOutput

		#region WorkingDirectory
		public string pWorkingDirectory 
		{ 
			get
			{
				return GetStringValueByKey(pWorkingDirectory_HashtableKey);
			}
			set 
			{
				SetStringValueByKey(pWorkingDirectory_HashtableKey,value);
			}
		}
		#endregion WorkingDirectory

		#endregion

		/// <summary>
		/// Same read rule as pApplication for any key: an empty string when the step is invalid or
		/// the key is absent.
		/// </summary>
		protected string GetValueFromHashtable(string strKey)
		{
			string retVal = string.Empty;
			if(action != null && Valid)
			{
				if(action.HDParameters.Contains(strKey))
				{
					retVal = action.HDParameters[strKey].ToString();
				}
			}
			return retVal;
		}

		/// <summary>
		/// Returns true only when a value was stored. An invalid step returns false without
		/// logging, and an exception from the parameter store is logged and also returns false.
		/// </summary>
		protected bool SaveValueToHashtable(string strKey, string strVal)
		{
			bool retVal=false;
			try
			{
				if(action != null && Valid)
				{
					if(action.HDParameters.Contains(strKey))
					{
						action.HDParameters[strKey] = strVal;
					}
					else
					{
						action.HDParameters.Add(strKey, strVal);
					}
					action.NeedsToCommit = true;
					retVal = true;
				}
			}
			catch(Exception e)
			{
				_log.Log(PRollingLog.logLevel.ERROR, "Unable to save action value {0} to hashtable key {1}: [{2}]", strVal, strKey, e.Message);
			}
			return retVal;
		}

		#region RetvalOp
		public RetvalOperations pRetvalOperation
		{
			get
			{
				// Stored as the enum name. A missing or empty entry means DontCare, and text that
				// is neither a member name nor a number makes Enum.Parse throw.
				string val = GetStringValueByKey(pRetvalOperation_HashtableKey);
				if ((val == null) || (val == String.Empty))
					return RetvalOperations.DontCare;
				else
					return (RetvalOperations) Enum.Parse(typeof(RetvalOperations), val);
			}
			set
			{
				// The operation is written first, and the switch then drops the argument entries
				// the new operation does not use; for example, moving from Between to EqualTo
				// leaves only retvalarg1.
				SetStringValueByKey(pRetvalOperation_HashtableKey, value.ToString());

				//check for just don't care, equal to, less than or greater than select
				switch (value)
				{
					case RetvalOperations.DontCare:
						RemoveKey(pRetValArg1_HashtableKey);
						RemoveKey(pRetValArg2_HashtableKey);
						break;
					case RetvalOperations.EqualTo:
					case RetvalOperations.LessThan:
					case RetvalOperations.GreaterThan:
						RemoveKey(pRetValArg2_HashtableKey);
						break;
					case RetvalOperations.Between:
						break;

					// A value outside the declared members is stored as its number and clears both
					// arguments, as DontCare does.
					default:
						RemoveKey(pRetValArg1_HashtableKey);
						RemoveKey(pRetValArg2_HashtableKey);
						break;
				}
			}
		}
		#endregion RetvalOp

		#region RetvalArg1
		public string pRetValArg1
		{ 
			get
			{
				return GetStringValueByKey(pRetValArg1_HashtableKey);
			}
			set 
			{
				SetStringValueByKey(pRetValArg1_HashtableKey,value);
			}
		}
		#endregion RetvalArg1

		#region RetvalArg2
		public string pRetValArg2
		{ 
			get
			{
				return GetStringValueByKey(pRetValArg2_HashtableKey);
			}
			set 
			{
				SetStringValueByKey(pRetValArg2_HashtableKey,value);
			}
		}
		#endregion RetvalArg2

		
		public PAction_Execute_file(IParameters action)
		{
			this.action=action;
			// Both fields point at the same action: Valid and the hand-written accessors use
			// action, and _action is the base class field.
			_action = action;
			_log = new PRollingLog("PAction_Execute_file");
		}
	}
}

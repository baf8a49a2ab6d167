/*
 * Base for pluggable actions that keep their settings in the HDParameters dictionary of a wrapped
 * IParameters, which is a history entry, a PAction or an object passed in. Both constructors set
 * the wrapped object and then call InitializeDefault, so subclasses can seed defaults there. Typed
 * helpers read and write values by key, and a setter marks the action for commit only when
 * something changes. Template, section and section type are loaded on first access. Commit copies
 * fields onto the PAction, rebuilds its variables from a delimited string and commits it.
 */
using System;
using System.Collections;
using System.Collections.Specialized;

namespace CyviVia.Provisioning.Business
{
	public class PLuggableActionBase : IPLuggableAction, IXMLFactory2_ActionConverter
	{
		private IParameters _action;
		/// <summary>
		/// Set only by the id constructor when it is not a history entry; Commit returns false
		/// while this is null.
		/// </summary>
		private PAction pa;
		private PTemplate template;
		private PSection section;
		private PSectionType sectionType;
		private const string varTransformSep = ":";

		/// <summary>
		/// '~' separates variables. Within one variable, the first ':' splits the name from the
		/// value, and a further ':' may split a transform name from the value.
		/// </summary>
		private static char[] variablesSepChars = "~".ToCharArray();
		private static char[] varPartsSepChars = ":".ToCharArray();
		private static char[] varTransformSepChars = ":".ToCharArray();

		public PLuggableActionBase(IParameters action)
		{
			_action = action;
			InitializeDefault();
		}

		public PLuggableActionBase(int actionIDN, bool bHistryEntry, string internalName)
		{
			if(bHistryEntry)
			{
				_action = new PHistoryEntry(actionIDN);
			}
			else
			{
				pa = new PAction(actionIDN);
				// GetActionType falls back to Pluggable_action when the internal name is not
				// registered.
				pa.ActionType = (int)PluginHelper.GetActionType(internalName);
				_action = pa;
			}
			InitializeDefault();
		}

		protected IParameters Action
		{
			get{return _action;}
		}

		public virtual bool ConvertVersion()
		{
			return true;
		}

		public virtual bool ValidForFinalOS()
		{
			return true;
		}

		public virtual bool ValidForPrebootOS()
		{
			return true;
		}

		public PTemplate Template
		{
			get
			{
				if(template == null)
					template = new PTemplate(_action.TemplateId);
				return template;
			}
		}

		/// <summary>
		/// Stays null when the wrapped object is not a PAction, and the lookup is retried on each
		/// access.
		/// </summary>
		public PSection Section
		{
			get
			{
				if(section == null)
				{
					PAction action = _action as PAction;
					if(action != null)
						section = new PSection(action.SectionId);
				}
				return section;
			}
		}

		public PSectionType SectionType
		{
			get
			{
				if(sectionType == null)
				{
					PAction action = _action as PAction;
					// Built from the action's SectionId, the same id that Section uses.
					if(action != null)
						sectionType = new PSectionType(action.SectionId);
				}
				return sectionType;
			}
		}

		public bool NeedFreeze
		{
			get
			{
				// A history entry always needs freezing; otherwise the template's frozen state
				// decides.
				return _action is PHistoryEntry || (Template != null && Template.IsFrozen());
			}
		}

		public bool Valid
		{
			get{return _action != null;}
		}

		protected virtual void InitializeDefault()
		{
		}

		/// <summary>
		/// Adds only missing keys, so stored values win over defaults, and it does not set
		/// NeedsToCommit.
		/// </summary>
		protected void InitializeItem(string key, string value)
		{
			if(Valid && !_action.HDParameters.Contains(key))
				_action.HDParameters.Add(key, value);
		}

		protected void InitializeItem(string key, int value)
		{
			InitializeItem(key, value.ToString());
		}

		protected void InitializeItem(string key, bool value)
		{
			InitializeItem(key, value.ToString());
		}

		protected void RemoveKey(string key)
		{
			if(Valid && _action.HDParameters.Contains(key))
				_action.HDParameters.Remove(key);
		}

		protected bool ContainKey(string key)
		{
			return Valid && _action.HDParameters.Contains(key);
		}

		protected string GetStringValueByKey(string key)
		{
			if(Valid && _action.HDParameters.Contains(key))
				return _action.HDParameters[key].ToString();
			return String.Empty;
		}

		protected void SetStringValueByKey(string key, string value)
		{
			if(!Valid)
				return;

			if(_action.HDParameters.Contains(key))
			{
				// An unchanged value returns early, so NeedsToCommit is raised only by a real
				// change or a new key.
				if(_action.HDParameters[key].ToString() == value)
					return;
				_action.HDParameters[key] = value;
			}
			else
			{
				_action.HDParameters.Add(key, value);
			}
			_action.NeedsToCommit = true;
		}

		/// <summary>
		/// Always marks the action for commit, because the dictionaries are not compared.
		/// </summary>
		protected void SetSubHDByKey(string key, HybridDictionary subHD)
		{
			if(!Valid)
				return;

			if(_action.HDParameters.Contains(key))
				_action.HDParameters[key] = subHD;
			else
				_action.HDParameters.Add(key, subHD);
			_action.NeedsToCommit = true;
		}

		protected HybridDictionary GetSubHDByKey(string key)
		{
			if(Valid && _action.HDParameters.Contains(key))
				return _action.HDParameters[key] as HybridDictionary;
			return null;
		}

		/// <summary>
		/// A missing or empty value gives null. Other text is parsed by Convert.ToInt32, which
		/// throws on non-numeric input; for example, "42" gives 42.
		/// </summary>
		protected int? GetIntValueByKey(string key)
		{
			string value = GetStringValueByKey(key);
			if(value != null && String.Empty != value)
				return Convert.ToInt32(value);
			return null;
		}

		protected void SetIntValueByKey(string key, int value)
		{
			SetStringValueByKey(key, value.ToString());
		}

		/// <summary>
		/// Convert.ToBoolean accepts "True"/"False" in any case, which is what SetBoolValueByKey
		/// writes through bool.ToString.
		/// </summary>
		protected bool? GetBoolValueByKey(string key)
		{
			string value = GetStringValueByKey(key);
			if(value != null && String.Empty != value)
				return Convert.ToBoolean(value);
			return null;
		}

		protected void SetBoolValueByKey(string key, bool value)
		{
			SetStringValueByKey(key, value.ToString());
		}

		public bool Commit(string strName, string strDesc, bool bMustSucceed, int templateId, int sectionId, string strVariableSets)
		{
			if(pa == null)
				return false;

			pa.Name = strName;
			pa.Description = strDesc;
			pa.MustSucceed = bMustSucceed;
			pa.TemplateId = templateId;
			pa.SectionId = sectionId;
			UpdateVariablesSet(strVariableSets, pa);
			return pa.Commit();
		}

		/// <summary>
		/// Items without a ':' are dropped. The surviving variables are handed to
		/// UpdateVariableList as one list.
		/// </summary>
		private void UpdateVariablesSet(string wholeVariableSets, PAction pa)
		{
			ArrayList variables = new ArrayList();
			string[] sets = GetVariableSets(wholeVariableSets);
			foreach(string item in sets)
			{
				string name, value;
				PVariable.Transform transformType;
				if(GetVariableBits(item, out name, out value, out transformType))
				{
					PVariable variable = PVariable.getInstance(PVariable.Source_Type.Flow, pa.Id, name, value, transformType);
					variables.Add(variable);
				}
			}
			pa.UpdateVariableList(variables);
		}

		protected static string[] GetVariableSets(string whole)
		{
			return whole.Split(variablesSepChars);
		}

		/// <summary>
		/// Example: "user:Sensitive:abc" gives name "user", value "abc" and Sensitive. "path:c:\x"
		/// gives name "path" and the combined value "c:\x"; because "c" is not a transform name,
		/// the value stays "c:\x" with Unknown.
		/// </summary>
		protected static bool GetVariableBits(string item, out string name, out string value, out PVariable.Transform transformType)
		{
			name = value = null;
			transformType = PVariable.Transform.Unknown;

			string[] parts = item.Split(varPartsSepChars, 2);
			if(parts.Length == 2)
			{
				name = parts[0];
				GetValueParts(parts[1], out value, out transformType);
				return true;
			}
			return false;
		}

		protected static void GetValueParts(string combinedValue, out string value, out PVariable.Transform transformType)
		{
			value = combinedValue;
			transformType = PVariable.Transform.Unknown;

			string[] parts = combinedValue.Split(varTransformSepChars, 2);
			if(parts.Length == 2)
			{
				string transformName = parts[0];
				if(transformName == PVariable.Transform.DbLookup.ToString())
					transformType = PVariable.Transform.DbLookup;
				else if(transformName == PVariable.Transform.Sensitive.ToString())
					transformType = PVariable.Transform.Sensitive;
				// Only a recognised transform prefix is stripped, so other values that contain ':'
				// survive intact.
				if(transformType != PVariable.Transform.Unknown)
					value = parts[1];
			}
		}

		public virtual int getCurrentXMLVersion()
		{
			return 0;
		}

		/// <summary>
		/// The base implementation always fails, naming the requested version and the current
		/// version, which is 0 here.
		/// </summary>
		public virtual IXML_ActionConverter getInstance(int version, ref PError err)
		{
			string message = String.Format(L10n.GetString("Provisioning.Error.XmlActionVersion"), version, getCurrentXMLVersion());
			err = new PError("L10n.Provisioning.Error.XmlGeneral", message, PBL.DEBUGLOC, err);
			return null;
		}
	}
}

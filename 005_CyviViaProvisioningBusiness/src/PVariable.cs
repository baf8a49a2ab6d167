/*
 * Represents one named provisioning variable that belongs to an owning entry (a template, flow,
 * device and so on) and moves it between memory, the variable table, and XML. Public factories
 * either load a matching stored row by owner type, owner id and name, or build an unsaved blank.
 * Changes set needsToCommit until Commit inserts or updates the row inside a transaction. Values
 * marked Sensitive are held encrypted in _value and decrypted only by the Value getter. DbLookup
 * values are translated through BnfLookup on import and export, and resolved per device by
 * GetFinalizedValue.
 */
using System;
using System.Xml;
using System.Collections;
using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// Provisioning variables...
	/// </summary>
	///
	public class PVariable : PObject, IPVariable, IComparable
	{
		/// <summary>
		/// Numeric values are cast straight to VariableType for database calls, so they must stay
		/// aligned with that enum.
		/// </summary>
		public enum Source_Type
		{
			//  programmatically required for database entries
			Unknown		= 0,
			Template	= 1,
			ActionOrder	= 2,
			/// <summary>
			/// Flow shares the value 2 with ActionOrder, so both names parse to the same member and
			/// either name may come back from ToString for that value.
			/// </summary>
			Flow		= 2,
			Device		= 3,
			LdTask		= 4,
			ConsoleUser = 5
		}
        
		/// <summary>
		/// Numeric values are cast to and from VariableTransform when rows are read and written.
		/// </summary>
		public enum Transform
		{
			Unknown		= 0,
			None		= 1,
			DbLookup	= 2,
			Sensitive	= 3
		}
        
		/// <summary>
		/// Zero means the variable has no stored row; a non-zero id freezes the name, owner id and
		/// owner type through the guarded setters.
		/// </summary>
		protected int _id;//stored in database
		protected int _entryIdn;//owning object
		protected Source_Type _enumEntryType;
		protected string _name;
		/// <summary>
		/// Holds the stored form of the value: ciphertext when the transform is Sensitive, plain
		/// text otherwise.
		/// </summary>
		protected string _value;
		protected Transform _transformType;
        
		public const string DisallowedCharactersInName = @"% ""~:";//this must match LDVarNameValidator.cpp in VisualClass
        
		private const string transform_attrstr		= "transform";
		private const string language_attrstr		= "lang";

		private const string transformType_Unknown		= "unknown";
		private const string transformType_None			= "none";
		private const string transformType_DbLookup		= "ldbnf";
		private const string transformType_Sensitive	= "sensitive";
        
		public const string variable_tagstr			= "variable";
		public const string name_attrstr			= "name";

		private const string stars					= "********";

		/// <summary>
		/// Applies a change only while the variable is unsaved (Id 0); on a stored variable the
		/// assignment is silently ignored.
		/// </summary>
		private void SetHelperWithCheck(ref int item, int newVal)
		{
			if (Id == 0)
			{
				//only allow changes when database linkage not in place
				if (item != newVal)
				{
					item = newVal;
					needsToCommit = true;
				}
			}
		}
        
		/// <summary>
		/// Same unsaved-only rule as the int overload, with null normalised to an empty string
		/// first so it compares equal to an empty value.
		/// </summary>
		private void SetHelperWithCheck(ref string item, string newVal)
		{
			if (newVal == null)
				newVal = string.Empty;
            
			if (Id == 0)
			{
				//only allow changes when database linkage not in place
				if (item != newVal)
				{
					item = newVal;
					needsToCommit = true;
				}
			}
		}
        
		private void SetHelper(ref string item, string newVal)
		{
			if (newVal == null)
				newVal = string.Empty;
            
			if (item != newVal)
			{
				item = newVal;
				needsToCommit = true;
			}
		}
        
		private static string NoNull(string item)
		{
			if (item == null)
				return string.Empty;
            
			return item;
		}
        
		/// <summary>
		/// Converts the stored form to the caller-facing form; only Sensitive values are decrypted.
		/// </summary>
		private static string GetWithTransform(string value, Transform transform)
		{
			string ret = value;
            
			if (transform == Transform.Sensitive)
				ret = PPassword.Decrypt(ret);
            
			return ret;
		}
        
		private string GetWithTransform(string value)
		{
			return GetWithTransform(value, this.TransformType);
		}
        
		/// <summary>
		/// Empty and null values are never encrypted, so an empty Sensitive value stays empty in
		/// storage.
		/// </summary>
		private static string SetWithTransform(string value, Transform transform)
		{
			string ret = value;
            
			if (transform == Transform.Sensitive && !string.IsNullOrEmpty(ret))
				ret = PPassword.Encrypt(ret);
            
			return ret;
		}
        
		private string SetWithTransform(string value)
		{
			return SetWithTransform(value, this._transformType);
		}
        
		public int EntryIdn
		{
			get { return this._entryIdn; }
			set { SetHelperWithCheck(ref this._entryIdn, value); }
		}
        
		/// <summary>
		/// Assignment accepts only an exact, case-sensitive Source_Type name; any other string is
		/// ignored without error, as is any change once Id is non-zero.
		/// </summary>
		public string EntryType
		{
			get { return this._enumEntryType.ToString(); }
			set
			{
				if (this.Id == 0)
				{
					//only allow the entry to change when the database row is not locked in place
					string[] vals = Enum.GetNames(typeof(Source_Type));
					foreach (string s in vals)
					{
						if (s == value)
						{
							//NOTE Provisioning might decide not to read this object off the database, there for there might be no enum type obj assigned
							this.EnumEntryType = (Source_Type) Enum.Parse(typeof(Source_Type), value);
							break;
						}
					}
				}
			}
		}

		public Source_Type EnumEntryType
		{
			get { return this._enumEntryType; }
			set
			{
				if (this.Id == 0)
				{
					//only allow the entry to change when the database row is not locked in place
					if (this._enumEntryType != value)
					{
						this._enumEntryType = value;
						this.needsToCommit = true;
					}
				}
			}
		}

		public int Id
		{
			get { return this._id; }
		}

		/// <summary>
		/// Setting null or empty throws, while a valid name on a stored variable is silently
		/// ignored.
		/// </summary>
		public string Name
		{
			get	{ return NoNull(this._name); }
			set
			{
				if ((value != null) && (value.Length > 0))
				{
					SetHelperWithCheck(ref this._name, value);
				}
				else
					throw new InvalidOperationException(@"Cannot assign name to nothing");
			}
		}

		/// <summary>
		/// Not guarded by Id, so the value can be changed on stored variables. The setter encrypts
		/// under the current TransformType, which therefore must already be set before the value is
		/// assigned.
		/// </summary>
		public string Value
		{
			get
			{
				return GetWithTransform(NoNull(this._value));
			}
			set
			{
				string t2 = this.SetWithTransform(NoNull(value));
				if (this._value != t2)
				{
					this._value = t2;
					this.needsToCommit = true;
				}
			}
		}

		/// <summary>
		/// Returns the raw stored form, ciphertext for Sensitive variables, and may be null.
		/// </summary>
		public string ValueNoTransform
		{
			get { return this._value; }
		}

		public PVariable.Transform TransformType
		{
			get { return this._transformType; }
			// Switching to Sensitive encrypts the current plain value in place, and switching away
			// from Sensitive discards the value, because the ciphertext would be meaningless as
			// plain text.
			set
			{
				if (this._transformType != value)
				{
					//account for state transition
					if (value == Transform.Sensitive)
						this._value = SetWithTransform(this._value, Transform.Sensitive);
					else if (this._transformType == Transform.Sensitive)
						this._value = string.Empty;
                    
					this._transformType = value;
					this.needsToCommit = true;
				}
			}
		}
        
		/// <summary>
		/// Refresh with Id 0 resets every field to a blank Unknown variable that is marked as
		/// needing a commit.
		/// </summary>
		public PVariable()
		{
			this._id = 0;
			Refresh();
		}

		/// <summary>
		/// Loads the row with this id; if it cannot be read, Refresh leaves a blank variable with
		/// Id 0, which callers use as the failure signal.
		/// </summary>
		public PVariable(int variableId)
		{
			this._id = variableId;
			Refresh();
		}

		/// <summary>
		/// Matches on the exact, case-sensitive key among all variables of one owner. Returns null
		/// for an owner id outside the valid range, for no match, and for any exception, which is
		/// swallowed.
		/// </summary>
		private static VariableDef FindExisting(Source_Type entryType, int entryIdn, string key)
		{
			if (OleDbHelper.IsValidIdnRange(entryIdn))
			{
				try
				{
					VariableFactory fact = new VariableFactory();
					IVariable[] variables = fact.fetch((VariableType) entryType, entryIdn);
					if (variables != null)
					{
						foreach (IVariable dataVar in variables)
						{
							if (dataVar.Key == key)
								return (dataVar as VariableDef);
						}
					}
				}
				catch
				{
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the stored variable when one matches, otherwise an unsaved blank with that owner
		/// and name and an empty value.
		/// </summary>
		public static PVariable getInstance(Source_Type sourceType, int sourceId, string varName)
		{
			VariableDef currVar = FindExisting(sourceType, sourceId, varName);
			if (currVar != null)
				return new PVariable(currVar);
			else
			{
				PVariable ret = new PVariable();
				ret.InitBarebones(sourceType, sourceId, varName);
				return ret;
			}
		}
        
		public static PVariable getInstance(Source_Type sourceType, int sourceId, string varName, string varValue, Transform transformType)
		{
			return getInstance(sourceType, sourceId, varName, varValue, transformType, false);
		}
        
		/// <summary>
		/// Never consults the database, so the result is always unsaved (Id 0) even when a matching
		/// row exists; Commit later finds and updates that row by key.
		/// </summary>
		public static PVariable getInstance(Source_Type sourceType, int sourceId, string varName, string varValue, Transform transformType, bool clearPasswords)
		{
			PVariable ret = new PVariable();
			ret.InitBarebones(sourceType, sourceId, varName);
			ret.InitOther(varValue, transformType, clearPasswords);
			return ret;
		}
        
		public PVariable Clone()
		{
			return Clone(false);
		}
        
		/// <summary>
		/// Copies through the decrypted Value, which InitOther re-encrypts, so the clone gets
		/// equivalent stored text and is unsaved.
		/// </summary>
		public PVariable Clone(bool clearPasswords)
		{
			return getInstance(this.EnumEntryType, this.EntryIdn, this.Name, this.Value, this.TransformType, clearPasswords);
		}

		private void InitBarebones(Source_Type sourceType, int sourceId, string varName)
		{
			this._id = 0;
			this._entryIdn = sourceId;
			this._enumEntryType = sourceType;
			this._name = varName;
			this._value = string.Empty;
			this._transformType = Transform.Unknown;
			needsToCommit = true;
		}

		/// <summary>
		/// Value is assigned while the transform is still Unknown, so it is stored plain; the
		/// TransformType setter then encrypts it. For example, "pw" with Sensitive becomes
		/// Encrypt("pw"), while clearPasswords stores an empty string and encryption is skipped.
		/// </summary>
		private void InitOther(string varValue, Transform transformType, bool clearPasswords)
		{
			if ((transformType == Transform.Sensitive) & clearPasswords)
				Value = string.Empty;
			else
				Value = varValue;
            
			TransformType = transformType;
            
			needsToCommit = true;
		}
        
		/// <summary>
		/// Copies the row verbatim, including any ciphertext, and marks the object as in sync with
		/// the database.
		/// </summary>
		private void InitFromVariableDef(VariableDef other)
		{
			this._id = other.VariableDefIdn;
			this._entryIdn = other.EntryIdn;
			this._enumEntryType = (Source_Type) other.EntryType;
			this._name = other.Key;
			this._value = other.Value;
			this._transformType = (Transform) other.TransformType;
			needsToCommit = false;
		}

		private PVariable(VariableDef other)
		{
			InitFromVariableDef(other);
		}

		private PVariable(Source_Type sourceType, int sourceId, string name)
		{
			VariableDef currVar = FindExisting(sourceType, sourceId, name);
			if (currVar != null)
				InitFromVariableDef(currVar);
			else
				InitBarebones(sourceType, sourceId, name);
		}
        
		/// <summary>
		/// Compares the stored forms, so two Sensitive variables are equal only when their
		/// ciphertexts match. Owner type and owner id take part, not only the name.
		/// </summary>
		public override bool Equals(object obj)
		{
			PVariable v = obj as PVariable;
			if (v == null)
				return base.Equals (obj);
            
			if (this._enumEntryType != v._enumEntryType)
				return false;
            
			if (this._entryIdn != v._entryIdn)
				return false;
            
			if (this._name != v._name)
				return false;
            
			if (this._value != v._value)
				return false;
            
			if (this._transformType != v._transformType)
				return false;
            
			return true;
		}
        
		public override int GetHashCode()
		{
			return
				this._enumEntryType.GetHashCode() ^
				this._entryIdn.GetHashCode() ^
				this._name.GetHashCode() ^
				this._value.GetHashCode() ^
				this._transformType.GetHashCode();
		}

		#region Support for part of the local database functionality
        
		//database access
		internal static VariableDef VariableDef_Get(int idn)
		{
			VariableFactory fact = new VariableFactory();
			return fact.fetch(idn) as VariableDef;
		}

		internal static VariableDef[] VariableDef_Get(VariableType sourceType, int sourceId)
		{
			VariableFactory fact = new VariableFactory();
			return fact.fetch(sourceType, sourceId) as VariableDef[];
		}

		internal static int VariableDef_InsertRow(VariableType containerType, int containerIdn, string key, string value, VariableTransform transformType)
		{
			VariableFactory fact = new VariableFactory();
			IVariable idat = fact.create(containerType, containerIdn, key, value, transformType);
			return ((IProvTable) idat).Write();
		}

		#endregion

		/// <summary>
		/// An object with nothing pending reports success without touching the database. The row is
		/// located by owner type, owner id and name rather than by Id, so an unsaved object whose
		/// key already exists updates that row and adopts its id.
		/// </summary>
		public override bool Commit()
		{
			err = null;
			if (!NeedsToCommit)
				return true;
            
			if (!ReadyToCommit)
			{
				err = new PError("L10n.Provisioning.Error.NotReadyToCommit", null, PBL.DEBUGLOC, err);
				return false;
			}
            
			bool bWorked = true;

			try
			{
				OleDbHelper.BeginTransaction();
                
				if (bWorked)
				{
					// see if the record exists already
					VariableDef mydef = FindExisting(this._enumEntryType, this._entryIdn, this._name);
					if (mydef != null)
					{
						this._id = mydef.VariableDefIdn;
						mydef.Value = this._value;
						mydef.TransformType = (VariableTransform) this.TransformType;
						// update the record
						int idn = mydef.Write();
						if (!OleDbHelper.IsValidIdnRange(idn))
						{
							err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
							bWorked = false;
						}
					}
					else
					{
						// insert the new record
						int entryType = (int) EnumEntryType;
						int idn = VariableDef_InsertRow((VariableType) entryType, EntryIdn, Name, this._value, (VariableTransform) TransformType);
						if (OleDbHelper.IsValidIdnRange(idn))
						{
							this._id = idn;
						}
						else
						{
							string partial = string.Format(" Unable to create new record in PROV_VARIABLE_DEF where ENTRY_TYPE='{0}', ENTRY_IDN='{1}', VAR_KEY='{2}', and VAR_VALUE='{3}'.", entryType, EntryIdn, Name, this._value);
							err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + partial, err);
							bWorked = false;
						}
					}
				}
			}
			catch (Exception e)
			{
				err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC + e.Message, err);
				bWorked = false;
			}
			finally
			{
				// The transaction is ended in the finally block on every path, including after an
				// exception.
				OleDbHelper.CommitTransaction();
			}

			// On failure the object is reset to a blank unsaved variable, so in-memory edits are
			// lost, and the error is wrapped with the name and stored value.
			if (!bWorked)
			{
				// something went wrong above, so we caused a bad ID
				string partial = string.Format(" Name='{0}', Value='{1}'.", this.Name, this._value);
				this._id = 0;
				this.Refresh();
				err = new PError("L10n.Provisioning.Error.UnableToModifyVariable", null, PBL.DEBUGLOC + partial, err);
			}
            
			needsToCommit = false;

			return bWorked;
		}

		/// <summary>
		/// A variable that was never stored skips the database entirely. On success the object is
		/// reset to a blank Unknown variable with Id 0.
		/// </summary>
		public override bool Delete()
		{
			bool bWorked = true;

			if (bWorked && this.Id > 0)
			{
				bWorked = Delete(this.EnumEntryType, this.EntryIdn, this.Name, ref err);
			}

			if (bWorked)
			{
				this._id = 0;
				Refresh();
			}

			return bWorked;
		}

		/// <summary>
		/// Load problems are recorded in err rather than thrown, and end with the blank state that
		/// Id 0 also produces.
		/// </summary>
		public override void Refresh()
		{
			bool bWorked = true;

			try
			{
				if (Id > 0)
				{
					VariableDef mydef = VariableDef_Get(Id);
					if (mydef != null)
						InitFromVariableDef(mydef);
					else
					{
						err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
						bWorked = false;
					}
				}
			}
			catch (Exception e)
			{
				err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + e.Message, err);
				bWorked = false;
			}

			if (Id == 0 || !bWorked)
				InitBarebones(Source_Type.Unknown, 0, null);
		}
        
		public bool Modify(PVariable other)
		{
			return Modify(other, true);
		}

		/// <summary>
		/// TransformType is copied before Value so that the incoming plain value is encrypted or
		/// left plain under the new transform; in the reverse order it would be stored under the
		/// old transform.
		/// </summary>
		public bool Modify(PVariable other, bool commit)
		{
			bool bWorked = true;
            
			TransformType = other.TransformType;
			Value = other.Value;

			if (commit)
				bWorked = Commit();

			return bWorked;
		}

		/// <summary>
		/// Writes directly without loading an object, encrypting a Sensitive value first and
		/// requiring the provisioning create right before any lookup or write.
		/// </summary>
		public static bool Add(Source_Type sourceType, int sourceId, string name, string Value, Transform transformType, ref PError err)
		{
			bool bWorked = true;
            
			if (!bWorked)
			{
				return false;
			}

			// Encrypt the value if it is sensitive
			string encryptedValue = SetWithTransform(Value, transformType);

			try
			{	
				OleDbHelper.BeginTransaction();
				
				if (!bWorked)
					err = new PError(null, null, PBL.DEBUGLOC, err);

				// Check for create right in the database to add variables
				if (bWorked)
					bWorked = PUser.ValidateProvisioningCreateRight(ref err);

				if (bWorked)
				{
					// determine if record exists already
					VariableDef mydef = FindExisting(sourceType, sourceId, name);
					if (mydef != null)
					{
						// update the record
						mydef.Value = encryptedValue;
						mydef.TransformType = (VariableTransform) transformType;
						// write to the record
						int idn = mydef.Write();
						if (!OleDbHelper.IsValidIdnRange(idn))
						{
							// failed
							err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
							bWorked = false;
						}
					}
					else
					{
						int idn = VariableDef_InsertRow((VariableType) sourceType, sourceId, name, encryptedValue, (VariableTransform) transformType);
						bWorked = OleDbHelper.IsValidIdnRange(idn);
					}
				}
			}
			catch (Exception e)
			{
				err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + e.Message, err);
				bWorked = false;
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}

			return bWorked;
		}

		/// <summary>
		/// A missing row counts as success, so deleting an absent variable returns true with no
		/// error.
		/// </summary>
		public static bool Delete(Source_Type sourceType, int sourceId, string name, ref PError err)
		{
			bool bWorked = true;

			try
			{	
				OleDbHelper.BeginTransaction();
				
				if (bWorked)
				{
					VariableDef mydef = FindExisting(sourceType, sourceId, name);
					if (mydef != null)
						bWorked = mydef.Delete();

					if (!bWorked)
						err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
				}
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}

			return bWorked;
		}
                        
		public static bool Read(int variableId, out PVariable variable, ref PError err)
		{
			variable = null;
			bool bWorked = true;
            
			if (!bWorked)
			{
				return false;
			}
            
			try
			{
				variable = new PVariable(variableId);
				if (variable.Id == 0)
				{
					err = variable.Error;
					bWorked = false;
				}
			}
			catch (Exception ex)
			{
				err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err);
				bWorked = false;
			}
            
			return bWorked;
		}

		/// <summary>
		/// Id 0 from getInstance means no stored row matched. The returned value is decrypted when
		/// the variable is Sensitive.
		/// </summary>
		public static bool Read(Source_Type sourceType, int sourceId, string name, out string Value, out int variableId, ref PError err)
		{
			Value = string.Empty;
			variableId = 0;
			bool bWorked = true;

			if (!bWorked)
				return false;

			try
			{
				PVariable myvar = getInstance(sourceType, sourceId, name);
				if (myvar.Id == 0)
				{
					err = myvar.Error;
					bWorked = false;
				}
				else
				{
					Value = GetWithTransform(myvar.ValueNoTransform, myvar.TransformType);
					variableId = myvar.Id;
				}
			}
			catch (Exception e)
			{
				err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + e.Message, err);
				bWorked = false;
			}

			return bWorked;
		}

		/// <summary>
		/// Returns an empty list, not null, when the owner has no variables or the lookup fails.
		/// </summary>
		public static bool ReadAll(Source_Type sourceType, int sourceId, out  ArrayList variableList, ref PError err)
		{
			variableList = new ArrayList();
			bool bWorked = true;
            
			if (!bWorked)
			{
				return false;
			}

			try
			{
				VariableDef[] cols = VariableDef_Get((VariableType) sourceType, sourceId);
				if (cols != null)
				{
					foreach (VariableDef fdat in cols)
					{
						PVariable item = new PVariable(fdat);
						variableList.Add(item);
					}
				}
			}
			catch (Exception e)
			{
				err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + e.Message, err);
				bWorked = false;
			}

			return bWorked;
		}

		public static string GetTransformTypeName(Transform type)
		{
			switch(type)
			{
				case Transform.Unknown:     return transformType_Unknown;
				case Transform.None:        return transformType_None;
				case Transform.DbLookup:    return transformType_DbLookup;
				case Transform.Sensitive:    return transformType_Sensitive;
				default:					return string.Empty;
			}
		}
        
		/// <summary>
		/// Any unrecognised string, including null, maps to Unknown, so "unknown" round-trips
		/// through GetTransformTypeName.
		/// </summary>
		public static Transform GetTransformType(string type)
		{
			switch(type)
			{
				case transformType_None:        return Transform.None;
				case transformType_DbLookup:    return Transform.DbLookup;
				case transformType_Sensitive:    return Transform.Sensitive;
				case transformType_Unknown:
				default:						return Transform.Unknown;
			}
		}

		private static PListElement BuildTransformTypeListElement(string enumName, string resourceName)
		{
			PListElement pList = new PListElement();
			pList.L10nName = enumName;
			pList.Name = L10n.GetString(resourceName);
			return pList;
		}

		/// <summary>
		/// Builds the choices offered to users: None, DbLookup and Sensitive, each with the enum
		/// name as L10nName and localized text as Name. Unknown is left out.
		/// </summary>
		public static ArrayList BuildTransformTypeListElement()
		{
			ArrayList items = new ArrayList();

			PListElement pList = BuildTransformTypeListElement(Transform.None.ToString(), "PVariable.Transform.None");
			items.Add(pList);
			pList = BuildTransformTypeListElement(Transform.DbLookup.ToString(), "PVariable.Transform.DbLookup");
			items.Add(pList);

			pList = BuildTransformTypeListElement(Transform.Sensitive.ToString(), "PVariable.Transform.Sensitive");
			items.Add(pList);

			return items;
		}
        
		public static PVariable ImportXml(XmlElement node, Source_Type parentType, int parentId)
		{
			return getInstance(node, parentType, parentId);
		}

		/// <summary>
		/// Returns null unless the element is a variable tag with a non-empty name. The existing
		/// stored variable is reused when one matches, so importing updates rather than duplicates.
		/// </summary>
		public static PVariable getInstance(XmlElement node, Source_Type parentType, int parentId)
		{
			if (node.Name == variable_tagstr)
			{
				string name = XmlHelper.GetAttributeValue(node, PVariable.name_attrstr);
				string transformStr = XmlHelper.GetAttributeValue(node, transform_attrstr);
				Transform transform = GetTransformType(transformStr);
				string orig_language =  XmlHelper.GetAttributeValue(node, language_attrstr);
				if (name.Length > 0)
				{
					string theValue = node.InnerText;
					PVariable theObj = getInstance(parentType, parentId, name);

					theObj.TransformType = transform;
					// Writes _value directly without encryption. Export emits the stored form, so
					// a Sensitive value exported as ciphertext is stored back as that same
					// ciphertext.
					theObj.GetImportableValue(theValue);

					return theObj;
				}
			}

			return null;
		}
        
		public XmlElement ExportXml(XmlDocument xmldoc)
		{
			return this.getInstance(xmldoc);
		}

		public XmlElement getInstance(XmlDocument xmldoc)
		{
			return getInstance(xmldoc, this);
		}

		public XmlElement ExportXml(XmlDocument xmldoc, PVariable theItem)
		{
			return getInstance(xmldoc, theItem);
		}

		/// <summary>
		/// When translation fails, the untranslated text and the failing language are written
		/// instead. The transform attribute is omitted for Unknown, the lang attribute is written
		/// only for DbLookup, and an item with an empty name yields null.
		/// </summary>
		public static XmlElement getInstance(XmlDocument xmldoc, PVariable theItem)
		{

			string theValue;
			string valueLanguage = "ENU";//the most import thing is this shouldn't be null!
			try
			{
				theValue = theItem.GetExportableValue();
			}
			catch (BnfLookupException exc)
			{
				theValue = exc.UntranslatableString;
				valueLanguage = exc.FailingLanguage;
			}
			
			if (theItem.Name.Length > 0)
			{
				XmlElement varnode = XmlHelper.CreateXmlElement(xmldoc, PVariable.variable_tagstr, theValue);
				if (varnode != null)
				{
					XmlHelper.AddXmlAttribute(varnode, PVariable.name_attrstr, theItem.Name);
					if (theItem.TransformType != Transform.Unknown)
					{
						XmlHelper.AddXmlAttribute(varnode, transform_attrstr, PVariable.GetTransformTypeName(theItem.TransformType));
						if (theItem.TransformType == Transform.DbLookup)
							XmlHelper.AddXmlAttribute(varnode, language_attrstr, valueLanguage);
					}

					return varnode;
				}
			}

			return null;
		}

		/// <summary>
		/// A set Sensitive value is always shown as eight stars whatever its length, while an empty
		/// one stays empty so users can tell it is unset.
		/// </summary>
		public string GetUserDisplayValue()
		{
			if (TransformType == Transform.Sensitive)
			{
				if (string.IsNullOrEmpty(this.Value))
					return string.Empty;
				else
					return stars;
			}
			else
				return this.Value;
		}

		public string GetExportableValue()
		{
			return GetExportableValue(this.TransformType, this._value);
		}

		/// <summary>
		/// Only DbLookup values are translated, out of the core language; every other transform
		/// exports the stored text, ciphertext included.
		/// </summary>
		private static string GetExportableValue(Transform transform, string theValue)
		{
			switch(transform)
			{
				case Transform.DbLookup:
					BnfLookup mybnf = BnfLookup.getInstance(null);
					string theLookedupString = mybnf.TranslateBNF(theValue, BnfLookup.Translate.FromCoreLanguage);
					return theLookedupString;
                
				case Transform.None:
				case Transform.Sensitive:
				default:
					return theValue;
			}
		}

		/// <summary>
		/// If translation throws BnfLookupException, the untranslatable text is stored as is rather
		/// than failing the import.
		/// </summary>
		public void GetImportableValue(string theValue)
		{
			string newValue;
			try
			{
				newValue = GetImportableValue(this.TransformType, theValue);
			}
			catch (BnfLookupException exc)
			{
				newValue = exc.UntranslatableString;
			}
			if (this._value != newValue)
			{
				this._value = newValue;
				this.needsToCommit = true;
			}
		}

		/// <summary>
		/// A null or empty language never counts as a mismatch, so no extra translation step is
		/// taken.
		/// </summary>
		private static bool CoreLanguageMismatch(BnfLookup regularBnf, string language)
		{
			if (language == null)
				return false;

			if (language.Length <= 0)
				return false;

			return (language != regularBnf.baseLanguage);
		}

		/// <summary>
		/// When the source language differs from the base language, the value is first passed
		/// through that language's lookup and then converted to the core language. With a null
		/// language only the conversion to core runs.
		/// </summary>
		private static string BnfTranslate(string origLanguage, string theValue)
		{
			BnfLookup regularBnf = BnfLookup.getInstance(null);
			
			// this was added so that the thread would give time to the DALLib
			// before the other operations below spin up.  
			// This is to fix an unresolved deadlock
			System.Threading.Thread.Sleep(500);

			if (CoreLanguageMismatch(regularBnf, origLanguage))
			{
				BnfLookup origBnf = BnfLookup.getInstance(origLanguage);
				theValue = origBnf.TranslateBNF(theValue, BnfLookup.Translate.FromCoreLanguage);
			}
            
			string theLookedupString = regularBnf.TranslateBNF(theValue, BnfLookup.Translate.ToCoreLanguage);
			return theLookedupString;
		}

		/// <summary>
		/// Called with a null source language, so DbLookup imports always take the single-step
		/// conversion.
		/// </summary>
		private static string GetImportableValue(Transform tranform, string theValue)
		{
			switch (tranform)
			{
				case Transform.DbLookup:
					return BnfTranslate(null, theValue);
            
				case Transform.None:
				case Transform.Sensitive:
				default:
					return theValue;
			}
		}

		public string GetFinalizedValue(int deviceIdn)
		{
			return GetFinalizedValue(this, deviceIdn);
		}

		/// <summary>
		/// DbLookup values are resolved against the given device; every other transform returns the
		/// stored form, which for Sensitive is the encrypted text.
		/// </summary>
		private static string GetFinalizedValue(PVariable theItem, int deviceIdn)
		{
			Transform transform = theItem.TransformType;
			switch (transform)
			{
				case Transform.DbLookup:
					BnfLookup mybnf = BnfLookup.getInstance(null);
					string theLookedupString = mybnf.ResolveBNF(deviceIdn, theItem.Value);
					return theLookedupString;
                
				case Transform.None:
				case Transform.Sensitive:
				default:
					return theItem._value;
			}
		}

		/// <summary>
		/// Matches by exact name. Example: original {A=1, B=2, D=5} and new {A=1, B=3, C=4} give
		/// added {C}, modified {B=3} (the new object) and orphaned {D}. A same-named entry whose
		/// owner or transform differs also counts as modified.
		/// </summary>
		public static void ReconcileVariableLists(ArrayList originalVariables, ArrayList newVariables, 
			out ArrayList addedVariables, out ArrayList modifiedVariables, out ArrayList orphanedVariables)
		{
			addedVariables = new ArrayList();
			modifiedVariables = new ArrayList();

			orphanedVariables = (ArrayList) originalVariables.Clone();
			foreach (PVariable newVar in newVariables)
			{
				bool needsToAdd = true;
				foreach (PVariable oldVar in originalVariables)
				{
					if (oldVar.Name == newVar.Name)
					{
						orphanedVariables.Remove(oldVar);
						
						if (!oldVar.Equals(newVar))
							modifiedVariables.Add(newVar);

						needsToAdd = false;
						break;
					}
				}

				if (needsToAdd)
					addedVariables.Add(newVar);
			}
		}

		/// <summary>
		/// Orders by name using culture-sensitive string comparison. Null or any non-PVariable
		/// argument throws ArgumentException.
		/// </summary>
		public int CompareTo(object obj)
		{
			PVariable myComparer = obj as PVariable;
			if (myComparer != null)
			{
				//return how the two variables string compare
				return this.Name.CompareTo(myComparer.Name);
			}
			else
				throw new ArgumentException(@"object is not a PVariable");
		}
	}
}

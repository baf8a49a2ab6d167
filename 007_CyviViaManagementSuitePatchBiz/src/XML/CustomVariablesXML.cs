/*
 * Models configurable variables for XML serialization. Each variable has a string Value with typed
 * views, display formatting, encryption hooks, and comparisons that grade two variable lists as
 * having no difference, a minor difference or a scan difference. The same namespace holds a
 * file-update record and a driver sync pipeline. A factory picks a subclass from a URL. The base
 * class then downloads an XML driver list, checks each entry against a JSON metadata cache keyed
 * by download URL, downloads and extracts changed packages into a resolved driver folder, saves
 * the cache, and sets a key-value flag when any driver was extracted. Per-driver state passes from
 * NeedToDownload to ProcessDriver through a shared field, so that call order must hold.
 */
using System;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz.XML
{
	#region CustomVariableXML

	/// <summary>
	/// Values are kept as strings whatever Type says. Enum and bool variables store an index into
	/// PossibleValues in Value, and also in DefaultValue after ConvertDefaultValueToIndexIfEnum.
	/// The Is* properties match Type case-insensitively through ToLower, so they throw if Type is
	/// null.
	/// </summary>
	public class CustomVariableXML
	{
		/// <summary>
		/// Set only by MakeLean and never reset. Once true, the ReadOnly and Hidden elements
		/// serialize as null, which XmlSerializer leaves out of the output.
		/// </summary>
		private bool _leanMode = false;

		#region Properties

		/// <summary>
		/// Read by GetDisplayName to mark the display name. It is set only through ReadOnlyAsString
		/// when XML is loaded.
		/// </summary>
		protected bool readOnly = false;

		[XmlIgnore]
		public bool ReadOnly { get { return readOnly; } }

		protected bool hidden = false;

		[XmlIgnore]
		public bool Hidden { get { return hidden; } }

		/// <summary>
		/// String form used in XML. The setter uses bool.Parse, so only "true" or "false" text
		/// loads, in any case and with surrounding whitespace allowed; other text, or null, throws
		/// during deserialization.
		/// </summary>
		[XmlElement("ReadOnly")]
		public string ReadOnlyAsString
		{
			get
			{
				if (_leanMode)
					return null;
				else
					return readOnly.ToString();
			}
			set
			{
				readOnly = bool.Parse(value);
			}
		}

		/// <summary>
		/// Same pattern as ReadOnlyAsString, applied to the hidden flag.
		/// </summary>
		[XmlElement("Hidden")]
		public string HiddenAsString
		{
			get
			{
				if (_leanMode)
					return null;
				else
					return hidden.ToString();
			}
			set
			{
				hidden = bool.Parse(value);
			}
		}


		public string DisplayName;
		public string Name;
		public string Type;

		/// <summary>
		/// Holds the possible values as strings. Enum indexes stored in Value and DefaultValue
		/// point into this list, and Clone shares the same instance.
		/// </summary>
		protected ArrayList _possibleValues;

		[XmlArray("PossibleValues")]
		[XmlArrayItem("PossibleValue", typeof(System.String))]
		public ArrayList PossibleValues
		{
			get { return _possibleValues; }
			set { _possibleValues = value; }
		}

		/// <summary>
		/// Kept out of XML; its escaped form travels as the Value element instead. It starts as an
		/// empty string rather than null, so a new variable still writes a Value element.
		/// </summary>
		[XmlIgnore]
		public string Value = "";

		[XmlIgnore]
		public string DefaultValue;

		/// <summary>
		/// Passes through XmlHelper.EscapeText when writing and XmlHelper.UnescapeText when
		/// reading. Null passes through unchanged in both directions.
		/// </summary>
		[XmlElement("Value")]
		public string ValueEncoded
		{
			get
			{
				if (Value == null)
					return null;

				return RemoveWhitespace(Value);
			}
			set
			{
				if (value == null)
					Value = null;
				else
					Value = RestoreWhitespace(value);
			}
		}

        /// <summary>
        /// Same escape round trip as ValueEncoded, applied to DefaultValue.
        /// </summary>
        [XmlElement("DefaultValue")]
        public string DefaultValueEncoded
        {
            get
            {
                if (DefaultValue == null) return null;
                return RemoveWhitespace(DefaultValue);
            }
            set
            {
                if (value == null)
                    DefaultValue = null;
                else
                    DefaultValue = RestoreWhitespace(value);
            }
        }



        [XmlIgnore]
		public string Description;

		[XmlElement("Description")]
		public string DescriptionEncoded
		{
			get
			{
				if (Description == null)
					return null;

				return RemoveWhitespace(Description);
			}
			set
			{
				if (value == null)
					Description = null;
				else
					Description = RestoreWhitespace(value);
			}
		}

		/// <summary>
		/// Encrypted strings count as strings, so callers that check IsString also accept
		/// encryptedstring variables.
		/// </summary>
		[XmlIgnore]
		public bool IsString
		{
			get
			{
				if (Type.ToLower() == "string" || IsEncryptedString)
				{
					return true;
				}
				return false;
			}
		}

		[XmlIgnore]
		public bool IsEncryptedString
		{
			get
			{
				if (Type.ToLower() == "encryptedstring")
				{
					return true;
				}
				return false;
			}
		}

		[XmlIgnore]
		public bool IsInt
		{
			get
			{
				if (Type.ToLower() == "int")
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Parses Value as an int. Null or non-numeric text yields 0 because TryParse sets its
		/// output to 0 on failure: "abc" gives 0 and "3" gives 3.
		/// </summary>
		[XmlIgnore]
		public int ValueAsInt
		{
			get
			{
				int val = 0;
				Int32.TryParse(this.Value, out val);
				return val;
			}
		}

		/// <summary>
		/// Bool variables are treated as enums, so their Value is also an index into
		/// PossibleValues.
		/// </summary>
		[XmlIgnore]
		public bool IsEnum
		{
			get
			{
				if (Type.ToLower() == "enum" || Type.ToLower() == "bool")
				{
					return true;
				}
				return false;
			}
		}

		[XmlIgnore]
		public bool IsBool
		{
			get { return Type.ToLower() == "bool"; }
		}

		[XmlIgnore]
		public bool IsMultiString
		{
			get
			{
				if (Type.ToLower() == "multistring")
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Either firewall type makes DisplayValue show a click-to-edit prompt instead of the
		/// stored value.
		/// </summary>
		[XmlIgnore]
		public bool IsFirewallConfiguration
		{
			get { return Type.ToLower() == "firewall_sp2" || Type.ToLower() == "firewall_presp2"; }
		}

		/// <summary>
		/// A null Value falls back to DefaultValue, formatted without decryption. A non-null Value,
		/// including the initial empty string, is formatted with decryption for encrypted strings.
		/// </summary>
		[XmlIgnore]
		public string DisplayValue
		{
			get
			{
				string displayVal;
				if (this.Value == null)
					displayVal = GetDisplayValue(this.DefaultValue, false);
				else
					displayVal = GetDisplayValue(this.Value);

                // Checked last so that it overrides whatever text the type-specific formatting
                // produced.
                if (IsFirewallConfiguration)
                    displayVal = PatchResources.GetString("Message.ClickToEdit");

				return displayVal;
			}
		}
		#endregion

		/// <summary>
		/// Turns CRLF-separated lines into one comma-separated line, and null into an empty string.
		/// For example, "a\r\nb\r\n" is trimmed to "a\r\nb" and becomes "a, b".
		/// </summary>
		public static string ConvertToOneLineDisplayFormat(string multistr)
		{
			string oneLine = multistr == null ? "" : multistr;

			if (oneLine.Length > 0)
			{
				// Trimming the trailing line break first keeps it from turning into a dangling
				// comma. TrimEnd removes every trailing \n and then every trailing \r.
				if (oneLine.EndsWith("\r\n", StringComparison.Ordinal))
					oneLine = oneLine.TrimEnd(new char[] { '\n' }).TrimEnd(new char[] { '\r' });

				oneLine = oneLine.Replace("\r\n", ", ");
			}

			return oneLine;
		}

		/// <summary>
		/// Reverses the one-line form. First ", " and then any remaining "," become CRLF, and a
		/// CRLF is appended unless the input already ends with one. For example, "a, b,c" gives
		/// "a\r\nb\r\nc\r\n"; null or empty input gives an empty string.
		/// </summary>
		public static string ConvertToMultiLineDisplayFormat(string str)
		{
			string multiLine = "";

			if (str != null && str.Length > 0)
			{
				multiLine = str.Replace(", ", "\r\n").Replace(",", "\r\n");

				if (!str.EndsWith("\r\n", StringComparison.Ordinal))
					multiLine += "\r\n";
			}

			return multiLine;
		}

		/// <summary>
		/// Formats a stored string for display according to Type. Enum and bool values are read as
		/// an index: a non-numeric value throws FormatException, an index outside PossibleValues
		/// throws, and Convert.ToInt32 turns null into 0. Int values that fail to parse display as
		/// "0". Multistrings become one line, and other types pass through unchanged.
		/// </summary>
		public string GetDisplayValue(string val, bool decryptIfNecessary = true)
		{
			string DisplayVal = val;

			if (IsEnum)
			{
				DisplayVal = this.PossibleValues[Convert.ToInt32(val)].ToString();
			}
			else if (IsMultiString)
			{
				DisplayVal = ConvertToOneLineDisplayFormat(val);
			}
			else if (IsInt)
			{
				int intVal = 0;

				if (!int.TryParse(val, out intVal))
					DisplayVal = intVal.ToString();
			}
			else if (IsEncryptedString && decryptIfNecessary)
			{
				// Only a core database can decrypt. In that case the decryption of the variable's
				// own Value is returned; otherwise the placeholder DataStrings.DecryptNotAvailable
				// is shown.
				if (((CyviVia.ManagementSuite.Database.Database)CyviVia.ManagementSuite.Database.DBCache.db).IsCore)
					return CyviVia.ManagementSuite.Data.AgentBehavior.DecryptString(this.Value);
				else
					return CyviVia.ManagementSuite.Data.DataStrings.DecryptNotAvailable;
			}
			
			return DisplayVal;
		}

		/// <summary>
		/// Both helpers use no instance state and only forward to XmlHelper. The encoded properties
		/// rely on this pair for their escape round trip.
		/// </summary>
		public string RemoveWhitespace(string originalString)
		{
			return XmlHelper.EscapeText(originalString);
		}

		public string RestoreWhitespace(string originalString)
		{
			return XmlHelper.UnescapeText(originalString);
		}

		/// <summary>
		/// Rewrites an enum DefaultValue from its text to its index, matching case-insensitively.
		/// With PossibleValues ["Off","On"], DefaultValue "on" becomes "1"; an empty default first
		/// becomes "Off" and then "0". Non-enum types return true and are left as they are. A false
		/// result means no possible value matched, and DefaultValue stays as text. A second call on
		/// a converted default returns false unless some possible value is that digit string
		/// itself. Enum types need a non-null PossibleValues, because the loop reads its Count.
		/// </summary>
		public bool ConvertDefaultValueToIndexIfEnum()
		{
			if (!IsEnum)
				return true;

			if (string.IsNullOrEmpty(this.DefaultValue) && this.PossibleValues != null && this.PossibleValues.Count > 0)
				this.DefaultValue = this.PossibleValues[0] as string;

			for (int n = 0; n < this.PossibleValues.Count; n++)
			{
				if (string.Compare((string)this.PossibleValues[n], this.DefaultValue, true) == 0)
				{
					this.DefaultValue = n.ToString();
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// For encrypted strings the input is encrypted before it is stored. The exception is input
		/// equal to the DecryptNotAvailable placeholder shown by GetDisplayValue: then the stored
		/// ciphertext is kept, so echoing the placeholder back does not overwrite it. Returns the
		/// Value now stored.
		/// </summary>
		public string SetValueAndEncryptIfNecessary(string input)
		{
			if (IsEncryptedString)
			{
				if (input != CyviVia.ManagementSuite.Data.DataStrings.DecryptNotAvailable)
					this.Value = CyviVia.ManagementSuite.Data.AgentBehavior.EncryptString(input);
			}
			else
			{
				this.Value = input;
			}

			return this.Value;
		}

		/// <summary>
		/// Exact, case-sensitive match; a null list gives false. Compare uses it to see whether the
		/// old enum text still exists in the new list.
		/// </summary>
		public bool ContainsPossibleValue(string possibleValue)
		{
			if (this.PossibleValues == null)
				return false;

			foreach (string val in this.PossibleValues)
			{
				if (possibleValue == val)
					return true;
			}

			return false;
		}

        /// <summary>
        /// Case-insensitive lookup that returns the first matching index, or -1 if none matches.
        /// PossibleValues and oldvalue must be non-null, and every entry must be a string.
        /// </summary>
        public int GetPossibleValueIndex(string oldvalue)
        {
            int i = -1;

            for (int n = 0; n < this.PossibleValues.Count; n++)
            {
                string currval = this.PossibleValues[n] as string;

                if (oldvalue.ToLower() == currval.ToLower())
                {
                    i = n;
                    break;
                }
            }

            return i;
        }

		
		/// <summary>
		/// Shallow copy: PossibleValues is the same ArrayList instance, so editing the copy's list
		/// also changes the original. The readOnly and hidden flags and lean mode are not copied
		/// and stay false in the copy.
		/// </summary>
		public CustomVariableXML Clone()
		{
			CustomVariableXML var = new CustomVariableXML();

			var.DisplayName = this.DisplayName;
			var.Name = this.Name;
			var.Type = this.Type;
			var.Value = this.Value;
			var.Description = this.Description;
			var.DefaultValue = this.DefaultValue;
			var.PossibleValues = this.PossibleValues;

			return var;
		}

		// Strips the variable down to its name and value
		public void MakeLean()
		{
			// After this call Type is null, so any Is* property, DisplayValue or GetDisplayValue
			// throws NullReferenceException on this instance.
			_leanMode = true;
			this.DefaultValue = null;
			this.Description = null;
			this.Type = null;
			this.DisplayName = null;
			this.PossibleValues = null;
		}

		/// <summary>
		/// Falls back to Name when DisplayName is null or empty. If ReadOnly is set, the result is
		/// then wrapped in the read-only format resource.
		/// </summary>
		public string GetDisplayName()
		{
			string displayName = this.DisplayName;

			if (displayName == null || displayName == "")
				displayName = this.Name;

			if (this.ReadOnly)
				displayName = String.Format(PatchResources.GetString("Format.CustomVariableReadOnly"), displayName);

			return displayName;
		}

        #region Comparison: Downloaded Content <-> PatchVar.cfg
        /// <summary>
        /// Compares one custom variable of the user's list with the matching one of the other list.
        /// 1. Against downloaded content:
        ///    a) The user's value is the old default value and the default value changed: scan difference.
        ///    b) Otherwise, the default value changed: minor difference.
        ///    c) Otherwise the current difference is kept.
        /// 2. Against a user-edited list:
        ///    a) The values differ: scan difference.
        ///    b) The values are the same but the default values differ: minor difference.
        ///    c) Otherwise the current difference is kept.
        /// </summary>
        /// <param name="currentDiff">the difference found so far</param>
        /// <param name="oldVarVal">the user's variable's current value</param>
        /// <param name="oldVarDefaultVal">the user's variable's default value</param>
        /// <param name="newVarVal">the content's variable's value</param>
        /// <param name="newVarDefaultVal">the content's variable's default value</param>
        /// <param name="isDownloadedContent">this function can be used for both comparison to downloaded content and user edited, this flag indicate the content type</param>
        /// <returns></returns>
        private static Difference CompareCustomVariables(Difference currentDiff, string oldVarVal, string oldVarDefaultVal,
            string newVarVal, string newVarDefaultVal, bool isDownloadedContent)
        {
            // Trace for downloaded content: old value "5", old default "5" and new default "10"
            // give ScanDifference, because the user kept a default that has changed. Old value "7"
            // with the same defaults gives MinorDifference. Values are compared as plain strings,
            // so "5" and "05" differ.
            if (isDownloadedContent)
            {
                if (oldVarVal == oldVarDefaultVal && oldVarDefaultVal != newVarDefaultVal)
                {
                    return Difference.ScanDifference;
                }
                else if (oldVarDefaultVal != newVarDefaultVal)
                {
                    return Difference.MinorDifference;
                }
                return currentDiff;
            }
            else
            {
                // For user-edited lists a value change outranks everything else. Values "a" and
                // "b" give ScanDifference whatever the defaults are.
                if (oldVarVal == newVarVal)
                {
                    if (oldVarDefaultVal != newVarDefaultVal)
                    {
                        return Difference.MinorDifference;
                    }
                    return currentDiff;
                }
                return Difference.ScanDifference;
            }
        }

        /// <summary>
        /// Grades the user's list against downloaded content, using the positional matching that
        /// Compare applies.
        /// </summary>
        public static Difference CompareToDownloadedContent(ArrayList oldList, ArrayList downloadedVariables)
        {
            return Compare(oldList, downloadedVariables, true);
        }

        /// <summary>
        /// There are 2 variations of user edited PatchVar.cfg - one that has all of the possible values.
        /// The other has partial list of variables.
        /// If the user's value of an enum variable is not within the possible values of the new content,
        /// the new variable falls back to its default value.
        /// </summary>
        public static void FixEnums(ArrayList oldVars, ArrayList newVars)
        {
            // Either list being null makes this a no-op. Old variables are indexed by Name, so
            // when two share a name the last one wins.
            if (oldVars == null || newVars == null)
                return;

            Hashtable oldvarsOfTypeEnum = new Hashtable();

            // collect the old variables of type enum.
            foreach (CustomVariableXML oldvar in oldVars)
            {
                // Per-item exceptions, such as a null Type or a null Name used as a Hashtable key,
                // are swallowed so that one bad entry does not stop the rest.
                try
                {
                    if (oldvar.IsEnum)
                        oldvarsOfTypeEnum[oldvar.Name] = oldvar;
                }
                catch { }
            }

            foreach (CustomVariableXML newvar in newVars)
            {
                try
                {
                    if (oldvarsOfTypeEnum.ContainsKey(newvar.Name))
                    {
                        // Applies only when both the old and new variables are enums. An old index
                        // "3" against a new list of three values is out of range (3 >= 3), so the
                        // new Value becomes the new DefaultValue. An old index of "2" leaves the
                        // new Value as it is.
                        if (newvar.IsEnum)
                        {
                            CustomVariableXML oldvar = oldvarsOfTypeEnum[newvar.Name] as CustomVariableXML;

                            // use the default value if the user's value is outside the new possible values
                            if (oldvar.ValueAsInt >= newvar.PossibleValues.Count)
                                newvar.Value = newvar.DefaultValue;
                        }
                    }
                }
                catch { }
            }
        }
        #endregion

        /// <summary>
        /// Ordinal, order-sensitive comparison, and both lists must be non-null. ["a","b"] and
        /// ["b","a"] do not match.
        /// </summary>
        internal bool PossibleValuesMatch(CustomVariableXML otherGuy)
        {
            if (otherGuy.PossibleValues.Count != this.PossibleValues.Count)
                return false;
            for (int i = 0; i < otherGuy.PossibleValues.Count; i++)
            {
                if ((string)otherGuy.PossibleValues[i] != (string)this.PossibleValues[i])
                    return false;
            }
            return true;
        }

        #region Difference compare code
        /// <summary>
        /// This function perform comparison on two user-edited PatchVar.cfg or compare one against the content variables.
        /// </summary>
        /// <param name="oldList"></param>
        /// <param name="newList"></param>
        /// <param name="isDownloadedContent"></param>
        /// <returns></returns>
		private static Difference Compare(ArrayList oldList, ArrayList newList, bool isDownloadedContent)
		{
            // Null lists count as empty. Two nulls give NoDifference, and null against a non-empty
            // list gives ScanDifference through the count check.
            if (oldList == null)
                oldList = new ArrayList();
            if (newList == null)
                newList = new ArrayList();

            Difference result = Difference.NoDifference;

			// Variables are matched by position, not by name. The same set in a different order is
			// a scan difference at the first Name mismatch.
			if (oldList.Count != newList.Count)
				return Difference.ScanDifference;

			for (int i = 0; i < oldList.Count; i++)
			{
				CustomVariableXML cvOld = oldList[i] as CustomVariableXML;
				CustomVariableXML cvNew = newList[i] as CustomVariableXML;

                if (cvOld.Name != cvNew.Name)
                    return Difference.ScanDifference;

                if (cvOld.Type != cvNew.Type)
                    return Difference.ScanDifference;

                // Text-only changes raise the result to MinorDifference but never lower it. A
                // later variable can still raise it to ScanDifference.
                if (cvOld.Description != cvNew.Description)
                    result = Difference.MinorDifference;

                if (cvOld.DisplayName != cvNew.DisplayName)
                    result = Difference.MinorDifference;

                // Enum values are compared by their text in PossibleValues rather than by index,
                // so reordering the possible values alone is not a value change. Each index comes
                // from the variable's string, and Convert.ToInt32 reads null as 0.
                if (cvNew.IsEnum)
                {
                    if (!cvNew.PossibleValuesMatch(cvOld))
                        result = Difference.MinorDifference;

                    int currentOldIndex = Convert.ToInt32(cvOld.Value);
                    int currentNewIndex = Convert.ToInt32(cvNew.Value);

                    int oldDefaultIndex = Convert.ToInt32(cvOld.DefaultValue);
                    int newDefaultIndex = Convert.ToInt32(cvNew.DefaultValue);

                    string currentOldValue = (string)cvOld.PossibleValues[currentOldIndex];
                    // The user's chosen text no longer exists among the new possible values, so
                    // the choice cannot carry over and the result is a scan difference.
                    if (!cvNew.ContainsPossibleValue(currentOldValue))
                    {
                        return Difference.ScanDifference;
                    }

                    // The new Value and both DefaultValues must also be valid numeric indexes.
                    // Out-of-range or non-numeric strings throw out of Compare.
                    result = CompareCustomVariables(result, (string)cvOld.PossibleValues[currentOldIndex], (string)cvOld.PossibleValues[oldDefaultIndex],
                        (string)cvNew.PossibleValues[currentNewIndex], (string)cvNew.PossibleValues[newDefaultIndex],
                        isDownloadedContent);
                }
                else
                {
                    result = CompareCustomVariables(result, cvOld.Value, cvOld.DefaultValue, cvNew.Value, cvNew.DefaultValue, isDownloadedContent);
                }

				// ScanDifference is the highest grade, so the loop stops as soon as it is reached.
				if (Difference.ScanDifference == result)
					return result;
			}

			return result;
		}


        /// <summary>
        /// This function is used by Scan Profile Manager to tell user why they have minor or scan difference.
        /// 
        /// The algorithm goes:
        /// 1. If a custom variable does not exist in both of the custom variable list, return Difference.ScanDifference
        /// 2. If at least one of the custom variables has a non-empty value and the value is different, return Difference.ScanDifference
        /// 3. If at least one of the custom variables has a non-empty default value and the default value is different, return Difference.MinorDifference
        /// 4. Otherwise return Difference.NoDifference
        /// 
        /// </summary>
        /// <param name="oldList"></param>
        /// <param name="newList"></param>
        /// <returns></returns>
        public static Difference CompareToUserEdited(ArrayList oldList, ArrayList newList)
        {
            // Uses the same positional comparison as CompareToDownloadedContent, but compares
            // values directly instead of against the old default.
            return Compare(oldList, newList, false);
        }
		#endregion
	}

	#endregion

    #region FileUpdateXML

        /// <summary>
        /// XML record for one file to place. The name, both hashes, the version and the target path
        /// are written as attributes.
        /// </summary>
        public class FileUpdate
	{
		[XmlAttribute]
		public string Name = "";

		[XmlAttribute]
		public string Hash = "";

		[XmlAttribute]
		public string SHA256 = "";

		[XmlAttribute]
		public string Version = "";

		/// <summary>
		/// An empty or missing target falls back to the LDLogon folder under the %corename% share
		/// token, followed by Name. The fallback is stored on first read, so later changes to Name
		/// do not change it.
		/// </summary>
		[XmlAttribute]
		public string TargetName
		{
			get 
			{
				if (_targetName == null || _targetName.Length == 0)
				{
					_targetName = @"\\%corename%\LDLogon\" + this.Name;
				}

				return _targetName;
			}
			set { _targetName = value; }
		}

		private string _targetName;

		[XmlAttribute]
		public bool IsTimberFile;

        /// <summary>
        /// Custom Constructor
        /// </summary>
		public FileUpdate()
		{
		}
	}

	#endregion

    #region HIIDrivers

    #region HIIDriverInfo

    /// <summary>
    /// One entry of the downloaded driver list. Every property is copied as text from an attribute
    /// of a Driver element, and the processing code reads only DownloadUrl and FileName.
    /// </summary>
    class HIIDriverInfo
    {
        public string DownloadUrl
        {
            get;
            set;
        }

        public string FileSize
        {
            get;
            set;
        }

        public string FileName
        {
            get;
            set;
        }

        public string ReleaseDate
        {
            get;
            set;
        }

        public string ReleaseNumber
        {
            get;
            set;
        }

        public string CurrentVersion
        {
            get;
            set;
        }
    }

    #endregion

    #region DriverMetaData

    /// <summary>
    /// Cached state of one downloaded driver, stored as a JSON list and loaded into a map keyed by
    /// DownloadUrl. FileSize and LastModified hold what the server reported at the last check.
    /// ExtractedTo holds the unpack folder, or an empty string after a failed extraction.
    /// </summary>
    [Serializable]
    class DriverMetaData
    {
        public string DownloadUrl { get; set; }
        public DateTime LastModified { get; set; }
        public long FileSize { get; set; }
        public string ExtractedTo { get; set; }

        /// <summary>
        /// Any failure yields null, including a missing file, unreadable JSON, or a duplicate or
        /// null DownloadUrl that makes Dictionary.Add throw; a JSON null also yields null. The
        /// HIIDriver constructor then uses an empty map, so every driver is treated as new.
        /// </summary>
        public static Dictionary<string, DriverMetaData> GetMetaData(string metaDataPath)
        {
            try
            {
                using (FileStream fs = new FileStream(metaDataPath, FileMode.Open))
                using (StreamReader reader = new StreamReader(fs))
                {
                    List<DriverMetaData> list = Newtonsoft.Json.JsonConvert.DeserializeObject<List<DriverMetaData>>(reader.ReadToEnd());
                    if (list != null)
                    {
                        Dictionary<string, DriverMetaData> dict = new Dictionary<string, DriverMetaData>();
                        foreach (DriverMetaData data in list)
                        {
                            dict.Add(data.DownloadUrl, data);
                        }
                        return dict;
                    }
                    return null;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// FileMode.Create truncates any existing file, so the whole map is rewritten each time.
        /// Write errors are swallowed.
        /// </summary>
        public static void SaveMetaData(string metaDataPath, List<DriverMetaData> metaDataList)
        {
            try
            {
                using (FileStream fs = new FileStream(metaDataPath, FileMode.Create))
                using (StreamWriter writer = new StreamWriter(fs))
                {
                    writer.Write(Newtonsoft.Json.JsonConvert.SerializeObject(metaDataList));
                }
            }
            catch { }
        }
    }

    #endregion

    #region HIIDriver

    /// <summary>
    /// Base class of the driver syncs. Subclasses supply the extraction subfolder and the metadata
    /// file name, and may override how the list file name is read from the URL and how extraction
    /// runs. The four strings are key-value application and key names.
    /// </summary>
    abstract class HIIDriver
    {
        protected static readonly string HIIAppName = "HII";
        protected static readonly string HIIDriverFilesRootPath = "HIIDriverFilesRootPath";
        protected static readonly string ProvisioningAppName = "Provisioning";
        protected static readonly string ProvisioningHIIDriveKey = "NewHIIDriversAvailable";

        #region Class Factory

        /// <summary>
        /// Picks a subclass by a case-insensitive "filename=" marker anywhere in the URL. The first
        /// match wins, and an unmatched URL returns null; a null url throws.
        /// </summary>
        public static HIIDriver GetHIIDriver(string url)
        {
            if (url.IndexOf("filename=hii_dell", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return new HIIDriverDell(url);
            }
            else if (url.IndexOf("filename=hii_hp", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return new HIIDriverHP(url);
            }
            else if (url.IndexOf("filename=hii_lenovo", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return new HIIDriverLenovo(url);
            }
            return null;
        }

        #endregion

        protected abstract string DriverSubFolder { get; }
        protected abstract string DriverListMetaFile { get; }

        #region Constructor

        /// <summary>
        /// DriverListMetaFullFileName calls the abstract DriverListMetaFile while the base
        /// constructor runs, before any subclass constructor body. The shown overrides return
        /// constants, so an override here must not depend on subclass fields. Trailing slashes are
        /// stripped, so the list-file name is read from the last real path segment.
        /// </summary>
        public HIIDriver(string url)
        {
            Url = url.TrimEnd(new char[] { '/' });
            ProcessedDriverCount = 0;

            DriverMetaDataMap = DriverMetaData.GetMetaData(DriverListMetaFullFileName);
            if (DriverMetaDataMap == null)
                DriverMetaDataMap = new Dictionary<string, DriverMetaData>();
        }

        /// <summary>
        /// Shared by NeedToDownload, which adds and updates entries, and ProcessDriver, which saves
        /// the whole map.
        /// </summary>
        protected Dictionary<string, DriverMetaData> DriverMetaDataMap;
        #endregion

        /// <summary>
        /// Metadata of the driver being processed. NeedToDownload sets it, and ProcessDriver then
        /// reads and changes it, so NeedToDownload must run first for each driver.
        /// </summary>
        private DriverMetaData _currentMetaData;

        #region Process
        protected string Url
        {
            get;
            private set;
        }

        protected int ProcessedDriverCount
        {
            get;
            set;
        }

        /// <summary>
        /// Drivers are processed one after another. Each ProcessDriver catches its own errors, so
        /// one failing driver does not stop the rest. The provisioning flag is set to 1 only when
        /// at least one driver was downloaded and extracted in this run, and it is not cleared
        /// here.
        /// </summary>
        public void Process()
        {
            List<HIIDriverInfo> hdiList = GetDriverInfoList();
            foreach (HIIDriverInfo hdi in hdiList)
            {
                ProcessDriver(hdi);
            }

            // set the dword for provisioning
            if (ProcessedDriverCount > 0)
            {
                KeyValue.KeyValue kv = new KeyValue.KeyValue();
                kv.SetIntValue2(DBCache.idb, ProvisioningAppName, ProvisioningHIIDriveKey, 1);
            }
        }

        /// <summary>
        /// Takes the text after the first case-sensitive match of a fixed nine-character folder
        /// marker in Url. If the marker is missing, IndexOf gives -1 and the name starts at index 8
        /// of Url.
        /// </summary>
        protected virtual string DriverListFile
        {
            get
            {
                int index = this.Url.IndexOf("HII_DELL/");
                return this.Url.Substring(index + 9);
            }
        }

        /// <summary>
        /// The metadata file lives in LocalWriteablePath, so it persists between runs for the same
        /// user profile.
        /// </summary>
        protected string DriverListMetaFullFileName
        {
            get
            {
                return Path.Combine(LocalWriteablePath, DriverListMetaFile);
            }
        }

        private string _localWriteablePath;
        /// <summary>
        /// Resolved once and cached. It is an application-data subfolder, created if needed, or the
        /// application startup folder if creating it fails. Downloads, the list file and the
        /// metadata file all go here.
        /// </summary>
        protected string LocalWriteablePath
        {
            get
            {
                if (_localWriteablePath == null)
                {
                    _localWriteablePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyviVia");
                    if (!Directory.Exists(_localWriteablePath))
                    {
                        try
                        {
                            Directory.CreateDirectory(_localWriteablePath);
                        }
                        catch
                        {
                            _localWriteablePath = System.Windows.Forms.Application.StartupPath;
                        }
                    }
                }
                return _localWriteablePath;
            }
        }

        private string _driverFolder;
        /// <summary>
        /// Resolved once and cached. It tries, in order, the folder stored in the key-value table,
        /// a drivers folder under the main install path, and a folder under the logon path. The
        /// first two are used only if a test file can be created in them; the last is taken without
        /// a check.
        /// </summary>
        protected virtual string DriverFolder
        {
            get
            {
                if (_driverFolder == null)
                {
                    CyviVia.ManagementSuite.KeyValue.KeyValue kv = new CyviVia.ManagementSuite.KeyValue.KeyValue();
                    try
                    {
                        _driverFolder = kv.GetStringValue2(DBCache.idb, HIIAppName, HIIDriverFilesRootPath);
                    }
                    catch
                    {
                        RollingLog.Log("Did not find [HII driver file setting] in KeyValue table");
                    }


                    // An empty setting, a missing key (which is logged) and an unwritable folder
                    // all fall through to the defaults.
                    if (string.IsNullOrEmpty(_driverFolder) || !TryFolderAccessible(_driverFolder))
                    {
                        _driverFolder = CyviVia.ManagementSuite.Data.DB.LDMainPath.TrimEnd(new char[] { '\\' }) + @"\ldmain\cyvivia\files\drivers";

                        if (!TryFolderAccessible(_driverFolder))
                        {
                            _driverFolder = CyviVia.ManagementSuite.Data.DB.LDLogonPath.TrimEnd(new char[] { '\\' }) + @"\LDHIIDrivers";
                        }
                    }
                }

                return _driverFolder;
            }
        }

        /// <summary>
        /// The order matters. NeedToDownload sets _currentMetaData, the package downloads into
        /// LocalWriteablePath, the earlier extraction folder is removed, and the new folder is
        /// recorded and extracted into. The metadata file is saved only after a successful
        /// extraction. Errors are logged and reported as progress events rather than thrown. The
        /// finally block deletes the downloaded file in every case, including when nothing was
        /// downloaded.
        /// </summary>
        protected virtual void ProcessDriver(HIIDriverInfo hdi)
        {
            try
            {
                //skip download
                if (!NeedToDownload(hdi))
                {
                    RollingLog.Log("{0} was downloaded before and no change is made on it", hdi.FileName);
                    return;
                }

                Downloader dl = new Downloader();

                // download
                if (!dl.DownloadFile(hdi.DownloadUrl, LocalWriteablePath, hdi.FileName, hdi.FileName))
                {
                    ProgressEvent.TriggerEvent(ProgressEventTypes.PET_ERROR,
                        string.Format(PatchResources.GetString("MessageText.DownloadFailed"),
                        hdi.FileName));
                    return;
                }
                ProgressEvent.TriggerEvent(ProgressEventTypes.PET_INFORMATION,
                    string.Format(PatchResources.GetString("MessageText.FinishedDownload"),
                                  hdi.FileName));

                // Tries to remove the folder of the earlier extraction, so a changed package does
                // not land beside old content. Any failure is ignored.
                if (!string.IsNullOrEmpty(_currentMetaData.ExtractedTo) && Directory.Exists(_currentMetaData.ExtractedTo))
                {
                    try
                    {
                        Directory.Delete(_currentMetaData.ExtractedTo);
                    }
                    catch { }
                }


                // extract to driver drivers/HIIDell
                string destFolder = Path.Combine(this.DriverFolder, DriverSubFolder, Path.GetFileNameWithoutExtension(hdi.FileName));
                // The new folder is recorded in the metadata before extraction runs. If extraction
                // fails, the path is cleared again so the driver is downloaded on a later run.
                _currentMetaData.ExtractedTo = destFolder;
                // destFolder is the driver folder, then the subclass subfolder, then the file name
                // without its extension: sp1.exe extracts into a folder named sp1. It is created
                // if missing before extraction.
                if (!Directory.Exists(destFolder))
                {
                    Directory.CreateDirectory(destFolder);
                }

                ProgressEvent.TriggerEvent(ProgressEventTypes.PET_INFORMATION,
                    string.Format(PatchResources.GetString("MessageText.ExtractHIIDriverCAB"), hdi.FileName));
                if (!ExtractDriverCAB(hdi, destFolder))
                {
                    ProgressEvent.TriggerEvent(ProgressEventTypes.PET_ERROR,
                        string.Format(PatchResources.GetString("MessageText.ExtractHIIDriverCABError"),
                                      hdi.FileName));
                    _currentMetaData.ExtractedTo = string.Empty;
                    return;
                }

                // Counted only after extraction reports success, which is what makes Process set
                // the provisioning flag. Saving here also persists entries that other drivers
                // changed in memory earlier in the run.
                this.ProcessedDriverCount++;
                DriverMetaData.SaveMetaData(this.DriverListMetaFullFileName, this.DriverMetaDataMap.Values.ToList());
            }
            catch (Exception ex)
            {
                RollingLog.Log("HII Driver: {0}", ex.ToString());
                ProgressEvent.TriggerEvent(ProgressEventTypes.PET_ERROR, PatchResources.GetString("EventText.Error"));
            }
            finally
            {
                // remove the downloaded cab file
                try
                {
                    // Runs even when NeedToDownload returned false. File.Delete does not throw for
                    // a file that does not exist.
                    System.IO.File.Delete(System.IO.Path.Combine(this.LocalWriteablePath, hdi.FileName));
                }
                catch { }
            }
        }

        /// <summary>
        /// Rejects entries with no file name or URL, and any extension other than .exe or .cab
        /// (checked case-insensitively). For .exe files whose URL contains the vendor text tested
        /// below, the signature must verify before the file is run. Those files run as
        /// self-extractors into dest; everything else is unpacked by the tool in GlobalBiz.LDLogon
        /// with /unzip and /dest.
        /// </summary>
        protected virtual bool ExtractDriverCAB(HIIDriverInfo hdi, string dest)
        {
            string path = System.IO.Path.Combine(this.LocalWriteablePath, hdi.FileName);
            
            if (string.IsNullOrEmpty(hdi.FileName) || string.IsNullOrEmpty(hdi.DownloadUrl))
            {
                RollingLog.Log("Invalid driver info provided.");
                return false;
            }

            string extension = System.IO.Path.GetExtension(hdi.FileName)?.ToLower();
            if (extension != ".exe" && extension != ".cab")
            {
                RollingLog.Log("Invalid file extension for driver.");
                return false;
            }

            // The URL is lower-cased before the test, so the vendor text matches in any case.
            if (extension == ".exe" && hdi.DownloadUrl.ToLower().Contains("dell") && !VerifyAuthenticDellSignature(path))
            {
                RollingLog.Log("Failed to verify the signature of the .exe file: {0}.", path);
                return false;
            }

            try
            {
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                process.StartInfo = new System.Diagnostics.ProcessStartInfo();

                // Self-extractor arguments: /s and /e with the quoted destination folder.
                if (hdi.FileName.Length > 4 && hdi.FileName.Substring(hdi.FileName.Length - 4) == ".exe" && hdi.DownloadUrl.ToLower().Contains("dell"))
                {
                    string fullPath = System.IO.Path.Combine(this.LocalWriteablePath, hdi.FileName);
                    string parameters = string.Format("/s /e=\"{0}\"", dest);
                    process.StartInfo.FileName = fullPath;
                    process.StartInfo.Arguments = parameters;
                }
                else
                {
                    string progName = System.IO.Path.Combine(GlobalBiz.LDLogon, "VulScan.exe");
                    string parameters = string.Format("/unzip=\"{0}\" /dest=\"{1}\"",
                        path,
                        dest);

                    process.StartInfo.FileName = progName;
                    process.StartInfo.Arguments = parameters;
                }

                // UseShellExecute false starts the executable directly. The method returns true
                // once the process has exited; only an exception while setting up or starting it
                // yields false.
                process.StartInfo.UseShellExecute = false;
                process.Start();
                process.WaitForExit();
                return true;
            }
            catch (System.Exception ex)
            {
                RollingLog.Log("Error extracting {0}\r\n: {1}", path, ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// The certificate is read from the file's embedded signer certificate. This checks that
        /// the file matches its Authenticode signature, who signed the file and that the chain
        /// is trusted.
        /// </summary>
        private bool VerifyAuthenticDellSignature(string filePath)
        {
            // Any exception returns false, for example when the file has no signer certificate to
            // load. The signature check runs first, so the certificate is read only from a file
            // whose content matches its signature.
            try
            {
                if (!HasValidFileSignature(filePath))
                {
                    RollingLog.Log("Authenticode signature check failed for {0}.", filePath);
                    return false;
                }

                // Load the signer certificate from the file
                var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(filePath);

                // Build a certificate chain
                var chain = new System.Security.Cryptography.X509Certificates.X509Chain();
                // Revocation is checked online for every certificate in the chain, waiting up to
                // one minute to fetch lists. IgnoreNotTimeValid lets an expired certificate still
                // build a chain, in line with HasValidFileSignature accepting CERT_E_EXPIRED.
                chain.ChainPolicy.RevocationFlag = System.Security.Cryptography.X509Certificates.X509RevocationFlag.EntireChain;
                chain.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.Online;
                chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 1, 0);
                chain.ChainPolicy.VerificationFlags = System.Security.Cryptography.X509Certificates.X509VerificationFlags.IgnoreNotTimeValid;

                bool chainIsValid = chain.Build(cert);

                if (!chainIsValid)
                {
                    RollingLog.Log("Certificate fail chain of trust validation for {0}.", filePath);
                    return false;
                }

                // Check if the subject is Dell
                string subject = cert.Subject;
                // Plain, case-sensitive substring test on the full subject distinguished name.
                if (!subject.Contains("Dell Inc") && !subject.Contains("Dell Inc.") &&
                    !subject.Contains("Dell Technologies Inc") && !subject.Contains("Dell Technologies Inc."))
                {
                    RollingLog.Log("Invalid certificate issuer for {0}: {1}.", filePath, subject);
                    return false;
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("Failed to verify the Authenticode signature: {0}", ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Mirrors the native WINTRUST_FILE_INFO layout. The path is marshaled as a pointer to a
        /// Unicode string, and the fields must keep this order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Mirrors the native WINTRUST_DATA layout. pFile stands for the union member chosen by
        /// dwUnionChoice.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// Returns 0 when the subject is trusted, and an HRESULT error code otherwise.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);

        /// <summary>
        /// Verifies that the file content matches its embedded Authenticode signature. An expired
        /// signer certificate is accepted, matching the chain policy used by the caller.
        /// </summary>
        protected static bool HasValidFileSignature(string filePath)
        {
            // WINTRUST_ACTION_GENERIC_VERIFY_V2
            Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            // fileInfo is copied into unmanaged memory because WinTrustData refers to it by
            // pointer. Each cbStruct tells the API which structure size is in use.
            WinTrustFileInfo fileInfo = new WinTrustFileInfo();
            fileInfo.cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
            fileInfo.pcwszFilePath = filePath;
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try
            {
                Marshal.StructureToPtr(fileInfo, pFile, false);
                WinTrustData data = new WinTrustData();
                data.cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData));
                data.dwUIChoice = 2;          // WTD_UI_NONE
                data.fdwRevocationChecks = 0; // WTD_REVOKE_NONE
                data.dwUnionChoice = 1;       // WTD_CHOICE_FILE
                data.pFile = pFile;
                // A window handle of -1 tells WinVerifyTrust that no interactive user is present.
                // dwStateAction stays 0, so no state handle is left open to close.
                int result = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
                // 0 = trusted; 0x800B0101 = CERT_E_EXPIRED
                return result == 0 || result == unchecked((int)0x800B0101);
            }
            finally
            {
                // DestroyStructure frees the native string copy made by StructureToPtr before the
                // block itself is freed.
                Marshal.DestroyStructure(pFile, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(pFile);
            }
        }

        /// <summary>
        /// Returns true for a URL not seen before, which adds a fresh entry to the map. It also
        /// returns true when the entry's ExtractedTo folder is gone, including one cleared to empty
        /// after a failed extraction, or when the server's size or last-modified time differs from
        /// the cache. For example, a cached size of 1000 against a server size of 1200 gives true
        /// and stores 1200. The stream is opened only to read those two values and is disposed at
        /// once.
        /// </summary>
        protected virtual bool NeedToDownload(HIIDriverInfo hdi)
        {
            bool needToDownload = false;
            if (!DriverMetaDataMap.ContainsKey(hdi.DownloadUrl))
            {
                needToDownload = true;
                _currentMetaData = new DriverMetaData()
                {
                    FileSize = 0,
                    ExtractedTo = string.Empty,
                    DownloadUrl = hdi.DownloadUrl,
                    LastModified = DateTime.MinValue
                };
                DriverMetaDataMap.Add(hdi.DownloadUrl, _currentMetaData);
            }
            else
            {
                _currentMetaData = DriverMetaDataMap[hdi.DownloadUrl];

                // the extracted folder does not exist. redo download and extraction.
                if (!Directory.Exists(_currentMetaData.ExtractedTo))
                {
                    needToDownload = true;
                }
            }

            long fileSize = 0;
            DateTime lastModified = DateTime.MinValue;
            using (StreamHelper.GetStreamForPath(hdi.DownloadUrl, out fileSize, out lastModified)) {}
            if (_currentMetaData.FileSize != fileSize || lastModified != _currentMetaData.LastModified)
            {
                needToDownload = true;
                _currentMetaData.FileSize = fileSize;
                _currentMetaData.LastModified = lastModified;
            }
            return needToDownload;
        }

        /// <summary>
        /// Downloads the list file named by DriverListFile into LocalWriteablePath, reads every
        /// Driver element under a Drivers element, and deletes the file afterwards. A failed
        /// download gives an empty list. A parse error, or a Driver missing any of the six
        /// attributes, stops reading but keeps the entries collected so far.
        /// </summary>
        private List<HIIDriverInfo> GetDriverInfoList()
        {
            List<HIIDriverInfo> list = new List<HIIDriverInfo>();
            Downloader dl = new Downloader();
            if (dl.DownloadFile(Url, LocalWriteablePath, DriverListFile, DriverListFile))
            {
                string fileName = System.IO.Path.Combine(LocalWriteablePath, DriverListFile);
                System.Xml.XmlDocument d = new System.Xml.XmlDocument();

                try
                {
                    d.Load(fileName);
                    System.Xml.XmlNodeList l = d.DocumentElement.SelectNodes("//Drivers/Driver");
                    foreach (System.Xml.XmlNode node in l)
                    {
                        HIIDriverInfo hdi = new HIIDriverInfo()
                        {
                            DownloadUrl = node.Attributes["DownloadUrl"].Value,
                            FileSize = node.Attributes["FileSize"].Value,
                            ReleaseDate = node.Attributes["ReleaseDate"].Value,
                            ReleaseNumber = node.Attributes["ReleaseNumber"].Value,
                            CurrentVersion = node.Attributes["CurrentVersion"].Value,
                            FileName = node.Attributes["FileName"].Value
                        };

                        // FileName is combined into local paths, so names like ".." or names
                        // containing path separators are skipped.
                        if (!IsPlainFileName(hdi.FileName))
                        {
                            RollingLog.Log("HII driver list entry skipped, invalid file name: {0}", hdi.FileName);
                            continue;
                        }

                        list.Add(hdi);
                    }
                }
                catch (Exception ex)
                {
                    RollingLog.Log("HII driver list error: {0}", ex.ToString());
                }
                finally
                {
                    try
                    {
                        System.IO.File.Delete(fileName);
                    }
                    catch { }
                }
            }

            return list;
        }

        /// <summary>
        /// Empty names pass here and are rejected later by ExtractDriverCAB. Otherwise "." and ".."
        /// fail, as does any name with a character invalid in a file name.
        /// </summary>
        private static bool IsPlainFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return true;
            if (fileName == "." || fileName == "..")
                return false;
            return fileName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Logs each attempt, then creates and removes try.tmp in the folder. Only the create
        /// decides the result; cleanup errors are ignored.
        /// </summary>
        private bool TryFolderAccessible(string folder)
        {
            RollingLog.Log("HIIDriver is trying to access: {0}", folder);

            string testFile = System.IO.Path.Combine(folder, "try.tmp");
            try
            {
                using (System.IO.File.Create(testFile)) { }
                return true;
            }
            catch { return false; }
            finally
            {
                try
                {
                    System.IO.File.Delete(testFile);
                }
                catch { }
            }
        }
        #endregion
    }
    #endregion

    #region Dell HIIDriver

    /// <summary>
    /// Uses the base list-file parsing and extraction, with its own subfolder and metadata file
    /// name.
    /// </summary>
    class HIIDriverDell : HIIDriver
    {
        public HIIDriverDell(string url) : base(url) { }

        protected override string DriverSubFolder
        {
            get { return "HIIDell"; }
        }

        protected override string DriverListMetaFile
        {
            get { return "HIIDellDriverList.meta"; }
        }
    }
    #endregion

    #region HP HIIDriver

    /// <summary>
    /// Overrides how the list file name is read and adds cleanup after extraction, on top of its
    /// own subfolder and metadata file name.
    /// </summary>
    class HIIDriverHP : HIIDriver
    {
        public HIIDriverHP(string url) : base(url) { }

        protected override string DriverSubFolder
        {
            get { return "HIIHP"; }
        }

        protected override string DriverListMetaFile
        {
            get { return "HIIHPDriverList.meta"; }
        }

        protected override string DriverListFile
        {
            get
            {
                return this.Url.Substring(this.Url.LastIndexOf("/") + 1);
            }
        }

        /// <summary>
        /// The base result is returned unchanged. tempCab.cab is removed from dest whether
        /// extraction succeeded or not, and a missing file is not an error.
        /// </summary>
        protected override bool ExtractDriverCAB(HIIDriverInfo hdi, string dest)
        {
            bool result = base.ExtractDriverCAB(hdi, dest);
            try
            {
                System.IO.File.Delete(System.IO.Path.Combine(dest, "tempCab.cab"));
            }
            catch { }
            return result;
        }
    }
    #endregion

    #endregion
}

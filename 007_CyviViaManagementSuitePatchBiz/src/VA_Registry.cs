/*
 * Models a registry condition of a patch: a key, an optional value name and value, and a command
 * id. Fill reads these from a DataRow, and the DataRow constructor throws when Fill fails.
 * ToString chooses a PatchResources template by how much of key, name and value is set. CommandID
 * d selects the must-not-exist wording and any other value the must-exist wording.
 */
using System;
using System.Data;

namespace CyviVia.ManagementSuite.PatchBiz
{
    public class VA_Registry
    {
        public string Key;
        private string _name;
        public string Value;
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }
        /// <summary>
        /// Fill never reads a patch column, so conditions built from a DataRow keep -1 unless it is
        /// set afterwards.
        /// </summary>
        public int Patch_Idn = -1;
        public string CommandID = "c";

        public VA_Registry()
        {
        }

        public VA_Registry(string key, string name, int patch_Idn)
        {
            Key = key;
            Name = name;
            Patch_Idn = patch_Idn;
        }

        public VA_Registry(DataRow row)
        {
            // Fill returns false on any exception, and that false is turned into a thrown
            // exception here.
            if (!Fill(row))
                throw new Exception("VA_Registry constructor cannot find record for row " + row);
        }

        public virtual bool Fill(DataRow row)
        {
            try
            {
                // RegKey and Name are required columns: a missing one throws and the catch returns
                // false, while a DBNull value just becomes an empty string.
                Key = row["RegKey"].ToString().Trim();
                Name = row["Name"].ToString().Trim();
                Value = GlobalBiz.GetOptionalRowStringValue(row, "Value");
                CommandID = GlobalBiz.GetOptionalRowStringValue(row, "CommandID");
                // An empty or missing command id falls back to c, so ToString sees c rather than
                // an empty id.
                if(CommandID == null || CommandID.Length == 0)
                    CommandID = "c";
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override string ToString()
        {
            string res;
            // With no value set, the sentence covers only the key, or the key and the name.
            if (Value == null || Value.Length == 0)
            {
                if(Name == null || Name.Length == 0)
                {
                    if (CommandID == "d")
                    {
                        res = String.Format(PatchResources.GetString("Registry.KeyMustNotExist"), Key);
                    }
                    else
                    {
                        res = String.Format(PatchResources.GetString("Registry.KeyMustExist"), Key);
                    }
                }
                else if (CommandID == "d")
                {
                    res = String.Format(PatchResources.GetString("Registry.KeyAndNameMustNotExist"), Key, Name);
                }
                else
                {
                    res = String.Format(PatchResources.GetString("Registry.KeyAndNameMustExist"), Key, Name);
                }
            }
            else
            {
                // An empty Name is shown with the localized default-value label.
                string valueName = (Name != null && Name.Length > 0) ? Name : PatchResources.GetString("RegistryValueName.DefaultValue");
                if (CommandID == "d")
                {
                    res = String.Format(PatchResources.GetString("Registry.KeyNameValueMustNotExist"), Key, valueName, Value);
                }
                else
                {
                    res = String.Format(PatchResources.GetString("Registry.KeyNameValueMustExist1"), Key, valueName, Value);
                }
            }
            return res;
        }

        public object Clone()
        {
            // Unlike VA_File.Clone, this copy also copies Patch_Idn.
            VA_Registry newReg = new VA_Registry();
            newReg.Patch_Idn = this.Patch_Idn;
            newReg.Key = this.Key;
            newReg.Name = this.Name;
            newReg.Value = this.Value;
            newReg.CommandID = this.CommandID;
            return newReg;
        }

    }
}

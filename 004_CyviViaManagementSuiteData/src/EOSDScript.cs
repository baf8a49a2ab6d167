/*
 * Represents an OSD script as an EScript that also carries a byte array of settings, stored in a
 * separate OSDSettings table keyed by Script_Idn. Instances are built in memory by
 * CreateNewEOSDScript or loaded by name or id through the base loaders. BeforeExport reads the
 * settings bytes from the table when exporting outside a database save. OnSaveToDB writes them
 * after the base row is saved, and OnDeleteFromDB removes the settings row before the base delete
 * runs.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Xml;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
    public class EOSDScript : EScript
    {
        /// <summary>
        /// ddl in xml bytes; OSD could be created for NT6.1 (ddl) & NT6.2 (ddlx) so store is also
        /// </summary>
        [System.Xml.Serialization.XmlElement("OSDSettings")]
        public Byte[] __OSDSettings;

        public EOSDScript()
        {
        }

        
        /// <summary>
        /// Passes -1 as the script id, so BeforeExport's ID &gt; 0 check fails until the script has
        /// been saved, and fixes the script type to OSD.
        /// </summary>
        public EOSDScript(int ownerId, string description, string filename)
            :base(-1, ownerId, ScriptType.OSD, description, filename)
        {
        }
        
        /// <summary>
        /// With a null parentGroup, the script is owned by the current console user and gets no
        /// Groups list, which places it at the root level. Otherwise it takes the group's owner id
        /// and a one-entry Groups list holding the group's full name. Nothing is written to the
        /// database here.
        /// </summary>
        public static EOSDScript CreateNewEOSDScript(ECustomGroup parentGroup, String description, String filename)
        {
            // fix for 50514; handle creating new OSD at the root level
            int parentOwnerIdn = parentGroup == null ? DBConsoleUser.CurrentUser.ID : parentGroup.OwnerIDAsInt;
            
            // scriptIdn=-1, scriptType=ScriptType.OSD
            EOSDScript eOSDScript = new EOSDScript(parentOwnerIdn, description, filename);
            
            // fix for 50514; make an OSD at the root level
            if (parentGroup != null)
            {
                // set it's group information
                eOSDScript.Groups = new List<string>();
                eOSDScript.Groups.Add(parentGroup.GetFullName());
            }

            return eOSDScript;
        }

        /// <summary>
        /// Returns only the first match of the name lookup; further matches are ignored, and a null
        /// or empty result gives null.
        /// </summary>
        public static EOSDScript LoadEScriptFromDB(string scriptName)
        {
            List<Exportable> scripts = EScript.LoadEScriptFromDB(typeof(EOSDScript), scriptName);
            if (scripts == null || scripts.Count < 1)
            {
                return null;
            }
            return (EOSDScript)scripts[0];
        }

        public static EOSDScript LoadEScriptFromDB(int scriptIdn)
        {
            // A null load result passes through the cast as null; an object of another type makes
            // the cast throw.
            return (EOSDScript)LoadFromDB(typeof(EOSDScript), scriptIdn);
        }

        #region Data Properties
        [System.Xml.Serialization.XmlIgnore]
        public override GroupMemberType GroupMemberType
        {
            get
            {
                return GroupMemberType.OSDGroup;
            }
        }
        #endregion

        #region Function Members

        public override void BeforeExport()
        {
            base.BeforeExport();

            // Settings are fetched only outside a database save and only for a stored script (ID
            // above zero). Reading them during a save would replace the in-memory bytes that are
            // about to be written with the stored ones.
            if (!ExportableSaveState.SavingToDB && ID > 0)
            {
                DataTable dt = DBCache.db.ExecuteDataTableP("Select Settings from OSDSettings Where Script_Idn = ?", false, this.ID);
                if (dt != null && dt.Rows.Count > 0)
                {
                    // If no row is found, the field keeps whatever it already held.
                    this.__OSDSettings = dt.Rows[0].GetByteArray("Settings");
                }
            }
        }


        protected override void OnSaveToDB(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
        {
            // The base row is saved before the settings row, which is keyed by this.ID.
            base.OnSaveToDB(failIfCoresDontMatch, whatToSave);

            if (whatToSave >= DBLoadSaveLevel.DerivedClass && this.__OSDSettings != null)
            {
                // rows receives the OSDSettings_Idn of the existing settings row, or the default 0
                // when there is none. A positive value updates that row by its key; otherwise a
                // new row linking the bytes to this script is inserted.
                int rows = DBCache.db.ExecuteScalarP("Select OSDSettings_Idn from OSDSettings WHERE Script_Idn = ?", 0, this.ID);
                if (rows > 0)
                {
                    DBCache.db.ExecuteUpdate("OSDSettings", "Settings", this.__OSDSettings, rows);
                }
                else
                {
                    //insert
                    rows = DBCache.db.ExecuteInsert("OSDSettings", new string[] { "Settings", "Script_Idn" }, new object[] { this.__OSDSettings, this.ID });
                }
            }
        }

        /// <summary>
        /// When deleting an OSD, we need to remove the associated settings.
        /// </summary>
        public override void OnDeleteFromDB()
        {
            // The settings row is deleted before the base class removes the script itself.
            DBCache.db.ExecuteNonQueryP("Delete OSDSettings where Script_Idn = ?", -1, this.ID);
            base.OnDeleteFromDB();
        }

        #endregion
    }
}

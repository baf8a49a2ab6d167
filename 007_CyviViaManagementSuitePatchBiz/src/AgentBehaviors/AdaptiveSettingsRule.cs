/*
 * Stores an adaptive settings rule: scalar options mapped to columns of the AdaptiveSettingsRule
 * table, a trigger referenced by id, extra options kept as a serialized string, and a lazily
 * loaded list of behavior links held by ASRuleSettings. SaveToDB first makes sure the trigger
 * exists in the database. It then serializes OtherSettings into __otherSettings, saves the row to
 * obtain the rule id, and only after that rewrites the behavior links under that id. On load,
 * OnLoadFromDB rebuilds OtherSettings from the stored string. Deletion is refused while any
 * behavior refers to the rule, either through the index table or as its default rule.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Diagnostics;
using RollingLog = CyviVia.ManagementSuite.Diagnostics.RollingLog;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.UserManagement.Business;
using System.Security;


namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
    /// <summary>
    /// Equals compares the database id alone, while IsChanged does the field-by-field comparison.
    /// </summary>
    public class AdaptiveSettingsRule : DBSaveable, IEquatable<AdaptiveSettingsRule>
    {
        [EColumn]
        [XmlAttribute]
        public string Name;

        [XmlIgnore]
        public string DisplayName
        {
            get
            {
                return Name;
            }
            set
            {
                Name = value;
            }
        }

        [EColumn]
        [XmlAttribute("LockSessionOnActivation")]
        public bool LockDeviceOnActivation;

        [EColumn]
        [XmlAttribute("RunScan")]
        public bool ScanOnActivation;

        [EColumn]
        [XmlAttribute("VulscanBehaviorUID")]
        public string ScanOnActivationBehaviorUID;

        [EColumn]
        [XmlAttribute("DisableUSBOnReboot")]
        public bool DisableUSBOnReboot;

        
        [EColumn]
        [XmlAttribute("DisableUSBOnRebootPW")]
        public string BIOSPassword;

        /// <summary>
        /// Serialized form of OtherSettings. SaveToDB writes it from OtherSettings and OnLoadFromDB
        /// reads it back, so it lags behind any edit of OtherSettings until the next save.
        /// </summary>
        [EColumn("OtherSettings")]
	    [XmlIgnore]
        public string __otherSettings;


        [EColumn]
        [XmlIgnore]
        public int AdaptiveSettingsTrigger_Idn
        {
            // Prefers the id of a held trigger whose id is positive and caches that id in
            // _selectedTriggerIdn. Otherwise it returns the cached id, which is -1 until an id is
            // set.
            get
            {
                if (_selectedTrigger != null && _selectedTrigger.ID > 0)
                {
                    _selectedTriggerIdn = _selectedTrigger.ID;
                    return _selectedTrigger.ID;
                }
                else
                {
                    return _selectedTriggerIdn;
                }
            }
            set
            {
                _selectedTriggerIdn = value;
            }
        }

        private int _selectedTriggerIdn = -1;

        private AdaptiveSettingsTrigger _selectedTrigger;

        [XmlElement("Trigger")]
        public AdaptiveSettingsTrigger SelectedTrigger
        {
            get
            {
                // The trigger is fetched by id on first read, and only when no object is held and
                // the id is positive. With an id of -1 this returns null.
                if(_selectedTrigger == null && AdaptiveSettingsTrigger_Idn > 0)
                {
                    _selectedTrigger = AdaptiveSettingsTrigger.Get(AdaptiveSettingsTrigger_Idn);
                }
                return _selectedTrigger;
            }
            set
            {
                _selectedTrigger = value;
                // Copying the id keeps AdaptiveSettingsTrigger_Idn in step with the trigger just
                // assigned.
                _selectedTriggerIdn = _selectedTrigger.ID;
            }
        }

        public ASRuleOtherSettings OtherSettings = new ASRuleOtherSettings();

        private List<ASRuleSettings> _settings;

        [XmlArray("Settings")]
        [XmlArrayItem("Setting")]
        public List<ASRuleSettings> Settings
        {
            get
            {
                // The links are fetched on first read using the current ID. On a rule that is not
                // yet saved, this queries the links for id -1.
                if (_settings == null)
                {
                    _settings = LoadSettings();
                }
                return _settings;
            }
            set
            {
                _settings = value;
            }
        }

        private List<ASRuleSettings> LoadSettings()
        {
            return ASRuleSettings.GetALL(ID);
        }

        /// <summary>
        /// -1 marks a rule that is not yet saved. SaveToDB replaces it with the id returned by
        /// DB.Save.
        /// </summary>
        private int _id = -1;
        [XmlIgnore]
        public int ID
        {
            get { return _id; }
            set { _id = value; }
        }

        public string IDColumnName
        {
            get { return "AdaptiveSettingsRule_Idn"; }
        }

        public AdaptiveSettingsRule()
        {}

        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
            // Rebuilds OtherSettings from the string column, so __otherSettings must already hold
            // the stored value when this runs.
            this.OtherSettings = ASRuleOtherSettings.DeserializeFromString(this.__otherSettings);
        }

        public string TableName
        {
            get
            {
                return "AdaptiveSettingsRule";
            }
        }

        public virtual bool SaveToDB()
        {
            try
            {
                // The trigger is checked only when an object is held. A rule that has only a
                // trigger id keeps that id untouched.
                if (_selectedTrigger != null)
                {
                    AdaptiveSettingsTrigger TriggerInDB = null;
                    // The stored trigger is looked up by id when it has one, otherwise by name. A
                    // trigger built without an id but with the name of an existing one therefore
                    // adopts that row's id.
                    if (this.SelectedTrigger.ID > 0)
                    {
                        TriggerInDB = DB.LoadWithID<AdaptiveSettingsTrigger>(DBLoadSaveLevel.Basic, this.SelectedTrigger.ID);
                    }
                    if (TriggerInDB == null)
                    {
                        TriggerInDB = DB.LoadWithColumnValue<AdaptiveSettingsTrigger>(DBLoadSaveLevel.Basic, "Name", this.SelectedTrigger.Name);
                    }
                    if (TriggerInDB != null)
                    {
                        this.SelectedTrigger.ID = TriggerInDB.ID;
                    }
                    // The trigger is saved when it still has no id, meaning nothing matched by id
                    // or name, or when it differs from the stored copy.
                    if (this.SelectedTrigger.ID <= 0 || this.SelectedTrigger.IsChanged(TriggerInDB))
                    {
                        this.SelectedTrigger.SaveToDB();
                    }
                }

                // This must come before DB.Save so that the serialized column carries the current
                // OtherSettings.
                this.__otherSettings = this.OtherSettings.SerializeToString();

                this.ID = DB.Save(this);

                // A negative id from DB.Save counts as failure. The links are then left unwritten
                // and false is returned.
                if (0 > this.ID)
                {
                    RollingLog.Log("Error saving adaptive setting rule to DB return id was: {0}", this.ID);
                    return false;
                }

                // Links are written after the row so they can use its id. If Settings was never
                // set or read, reading it here loads the stored links first, so an untouched rule
                // rewrites the same links.
                ASRuleSettings.SaveSettings(this.Settings, this.ID);

            }
            catch (Exception ex)
            {
                // Any exception in the steps above is logged and turned into false. Earlier
                // writes, such as the trigger or the rule row, stay in place.
                RollingLog.Log("Error saving adaptive setting rule to DB: {0}", ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true at the first difference found, and a null other counts as changed. The
        /// trigger comparison is delegated to the trigger itself, and the scan behavior UID counts
        /// only when ScanOnActivation is on. Links are compared pairwise by position, so the same
        /// links in another order count as changed. OtherSettings is not compared.
        /// </summary>
        public bool IsChanged(AdaptiveSettingsRule other)
        {
            if (other == null)
            {
                return true;
            }
            if (this.DisableUSBOnReboot != other.DisableUSBOnReboot)
            {
                return true;
            }
            if (this.LockDeviceOnActivation != other.LockDeviceOnActivation)
            {
                return true;
            }
            if (this.Name != other.Name)
            {
                return true;
            }
            if (this.SelectedTrigger.IsChanged(other.SelectedTrigger))
            {
                return true;
            }
            if (this.BIOSPassword != other.BIOSPassword)
            {
                return true;
            }
            if (this.ScanOnActivation != other.ScanOnActivation)
            {
                return true;
            }
            if (this.ScanOnActivation && this.ScanOnActivationBehaviorUID != other.ScanOnActivationBehaviorUID)
            {
                return true;
            }
            if (this.Settings.Count != other.Settings.Count)
            {
                return true;
            }
            for (int i = 0; i < this.Settings.Count; i++)
            {
                if (this.Settings[i].BehaviorPrefix != other.Settings[i].BehaviorPrefix)
                {
                    return true;
                }
                if (this.Settings[i].BehaviorType != other.Settings[i].BehaviorType)
                {
                    return true;
                }
                if (this.Settings[i].BehaviorUID != other.Settings[i].BehaviorUID)
                {
                    return true;
                }
            }
            return false;
        }

        public bool Delete()
        {
            try
            {
                DB.Delete(this);
            }
            catch (Exception ex)
            {
                RollingLog.Log("Error trying to delete adaptive setting rule from DB: {0}", ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Loads every rule at the Complete level, sorted by name.
        /// </summary>
        public static List<AdaptiveSettingsRule> GetALL()
        {
            return DB.Load<AdaptiveSettingsRule>("Select * from AdaptiveSettingsRule ORDER BY Name",
                DBLoadSaveLevel.Complete);
        }

        public static AdaptiveSettingsRule Load(int id)
        {
            return DB.LoadWithID<AdaptiveSettingsRule>(DBLoadSaveLevel.Complete, id);
        }

        public static AdaptiveSettingsRule Load(string name)
        {
            return DB.LoadWithColumnValue<AdaptiveSettingsRule>(DBLoadSaveLevel.Complete, "Name", name);
        }

        /// <summary>
        /// Two unsaved rules both have ID -1, so they compare equal.
        /// </summary>
        public bool Equals(AdaptiveSettingsRule other)
        {
            return this.ID == other.ID;
        }

        /// <summary>
        /// Removes the rule only when no behavior uses it. Otherwise InUseBy lists the blocking
        /// behaviors and false is returned.
        /// </summary>
        public static bool Delete(AdaptiveSettingsRule r, out List<AgentBehavior> InUseBy)
        {
            InUseBy = new List<AgentBehavior>();
            if (false == AdaptiveSettingsRule.CanDeleteRule(r, out InUseBy))
            {
                return false;
            }

            return r.Delete();
        }

        private static bool CanDeleteRule(AdaptiveSettingsRule r, out List<AgentBehavior> InUseBy)
        {
            InUseBy = new List<AgentBehavior>();
            bool found = false;
            ArrayList behaviors = AgentBehavior.GetBehaviors(26);
            // A null result from GetBehaviors counts as no users, so deletion is allowed.
            if (behaviors == null)
            {
                return true;
            }
            // Every behavior is checked rather than stopping at the first hit, so InUseBy ends up
            // complete.
            foreach (AgentBehavior ab in behaviors)
            {
                if (AdaptiveSettingsRule.IsRuleUsedByBehavior(ab, r))
                {
                    found = true;
                    InUseBy.Add(ab);
                }
            }

            return (false == found);
        }

        private static bool IsRuleUsedByBehavior(AgentBehavior ab, AdaptiveSettingsRule r)
        {
            // A behavior uses the rule if the index table links the two, or if its DefaultRule
            // property has the same id.
            if (0 < DBCache.db.ExecuteScalarP("select count(*) from ASRuleBehaviorIndex where AgentBehavior_idn = ? and AdaptiveSettingsRule_Idn = ?", ab.ID, r.ID))
            {
                return true;
            }

            try
            {
                // Reflection lets this run on any AgentBehavior type. A missing DefaultRule
                // property or a value that is not a rule throws; the error is logged and the rule
                // is treated as unused by that behavior.
                AdaptiveSettingsRule DefaultRule = (AdaptiveSettingsRule)ab.GetType().GetProperty("DefaultRule").GetValue(ab, null);
                if (DefaultRule == null)
                {
                    return false;
                }
                if (DefaultRule.ID == r.ID)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("Unable to get default rule for adaptive setting: {0}, assuming rule {1} is not in use by this behavior. Error: {2}", ab.Name, r.DisplayName, ex.Message);
            }
            return false;
        }

        public static List<AdaptiveSettingsRule> GetRulesThatUseTrigger(int triggerID)
        {
            return DB.LoadMultipleWithColumnValue<AdaptiveSettingsRule>(DBLoadSaveLevel.Complete,
                "AdaptiveSettingsTrigger_Idn", triggerID);
        }

        public static bool UserHasEditRights()
        {
            // Either AWDefaultRights or SuperAdmin grants edit rights.
            if (ResolutionFactory.CheckRights(LDMSRights.AWDefaultRights))
            {
                return true;
            }
            else
            {
                return ResolutionFactory.CheckRights(LDMSRights.SuperAdmin);
            }
        }
    }
}

/*
 * Defines a trigger that is either a GPS circle (latitude, longitude, radius, accuracy) or an IP
 * address range. It is stored as a row of the AdaptiveSettingsTrigger table through the DB helpers
 * and serialized to XML as attributes. Static loaders read all triggers ordered by name, or one
 * trigger by ID. The static Delete first asks AdaptiveSettingsRule which rules reference the
 * trigger and refuses while any do. Two adapter classes wrap a shared trigger so that only the
 * range fields or only the location fields are exposed, and the location adapter clamps
 * coordinates.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Data;
using EColumn = CyviVia.ManagementSuite.Database.EColumn;
using CyviVia.ManagementSuite.Diagnostics;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
   public class AdaptiveSettingsTrigger : DBSaveable
   {
      [EColumn]
      [XmlAttribute]
      public string Name;


      /// <summary>
      /// An alias of Name. XmlIgnore stops the value from being written to XML a second time.
      /// </summary>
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
      [XmlAttribute]
      public AdaptiveSetting_TriggerTypes Type;

      [EColumn]
      [XmlAttribute]
      public double Latitude;

      [EColumn]
      [XmlAttribute]
      public double Longitude;

      [EColumn]
      [XmlAttribute]
      public double Radius;

      [EColumn]
      [XmlAttribute]
      public double Accuracy;


      [EColumn]
      [XmlAttribute]
      public string StartIP;

      [EColumn]
      [XmlAttribute]
      public string EndIP;

      [EColumn]
      [XmlAttribute]
      public bool VerifyCore;



      public AdaptiveSettingsTrigger() { }

      /// <summary>
      /// Stays -1 until SaveToDB stores the ID returned by DB.Save. XmlIgnore keeps it out of
      /// exported XML.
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
         get { return "AdaptiveSettingsTrigger_Idn"; }
      }

      public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad) { }


      public string TableName
      {
         get { return "AdaptiveSettingsTrigger"; }
      }

      public virtual bool SaveToDB()
      {
         try
         {
            // DB.Save's result becomes ID. A negative result is reported as failure, but ID keeps
            // that value afterwards.
            ID = CyviVia.ManagementSuite.Data.DB.Save(this);

            if (0 > ID)
            {
               RollingLog.Log("Error saving adaptive setting trigger to DB return id was: {0}", ID);
               return false;
            }
         }
         catch (Exception e)
         {
            RollingLog.Log("Error saving adaptive setting trigger to DB: {0}", e.Message);
            return false;
         }

         return true;
      }

      /// <summary>
      /// Logs errors and returns false instead of letting them propagate. This overload does not
      /// check for referencing rules; the static overload does.
      /// </summary>
      public bool Delete()
      {
         try
         {
            CyviVia.ManagementSuite.Data.DB.Delete(this);
         }
         catch (System.Exception e)
         {
            RollingLog.Log("Error trying to delete adaptive setting trigger from DB: {0}", e.Message);
            return false;
         }

         return true;
      }

      public static List<AdaptiveSettingsTrigger> GetALL()
      {
         return CyviVia.ManagementSuite.Data.DB.Load<AdaptiveSettingsTrigger>("Select * from AdaptiveSettingsTrigger ORDER BY Name", DBLoadSaveLevel.Full);
      }

      public static AdaptiveSettingsTrigger Get(int triggerIdn)
      {
         return CyviVia.ManagementSuite.Data.DB.LoadWithID<AdaptiveSettingsTrigger>(DBLoadSaveLevel.Full, triggerIdn);
      }


      /// <summary>
      /// When any rule still uses the trigger, returns false without deleting, and InUseBy then
      /// lists those rules.
      /// </summary>
      public static bool Delete(AdaptiveSettingsTrigger t, out List<AdaptiveSettingsRule> InUseBy)
      {
         if (!CanDeleteAdaptiveSettingsTrigger(t, out InUseBy))
            return false;

         return t.Delete();
      }

      private static bool CanDeleteAdaptiveSettingsTrigger(AdaptiveSettingsTrigger t, out List<AdaptiveSettingsRule> InUseBy)
      {
         InUseBy = AdaptiveSettingsRule.GetRulesThatUseTrigger(t.ID);
         // A null list from the rule lookup counts as not in use.
         bool inUse = (null != InUseBy && InUseBy.Count > 0);

         return (!inUse);
      }

     

      private static bool IsTriggerUsedByBehavior(AgentBehavior ab, AdaptiveSettingsTrigger t)
      {
         // Counts rules that reference the trigger and are linked to the behavior through
         // ASRuleBehaviorIndex. The two ? placeholders take the trigger ID and then the behavior
         // ID, in that order.
         string sqlTriggerInUse = string.Format("select count(r.AdaptiveSettingsRule_Idn) from AdaptiveSettingsRule r, ASRuleBehaviorIndex i where r.AdaptiveSettingsRule_Idn = i.AdaptiveSettingsRule_Idn and r.AdaptiveSettingsTrigger_Idn = ? and i.AgentBehavior_Idn = ?");

         int count = CyviVia.ManagementSuite.Data.DB.db.ExecuteScalarP(sqlTriggerInUse, t.ID, ab.ID);
         return (count > 0);
      }

      /// <summary>
      /// Returns true when there is no existing trigger, when type or name differ, or when any
      /// field used by this type differs. For example, two IP-range triggers that differ only in
      /// Latitude count as unchanged. Types other than the two handled here throw, but only after
      /// type and name have matched.
      /// </summary>
      internal bool IsChanged(AdaptiveSettingsTrigger existingTrigger)
      {
         if (null == existingTrigger)
            return true;

         if (Type != existingTrigger.Type) 
            return true;

         if (Name != existingTrigger.Name)
            return true;

         switch (Type)
         {
            case AdaptiveSetting_TriggerTypes.GPSLocation:
               // This is an exact floating-point comparison, so any difference, however small,
               // counts as a change.
               if (Latitude != existingTrigger.Latitude)
                  return true;
               if (Longitude != existingTrigger.Longitude)
                  return true;
               if (Radius != existingTrigger.Radius)
                  return true;
               if (Accuracy != existingTrigger.Accuracy)
                  return true;
               break;

            case AdaptiveSetting_TriggerTypes.IPAddressRange:
               if (this.StartIP != existingTrigger.StartIP)
                  return true;
               if (this.EndIP != existingTrigger.EndIP)
                  return true;
               if (this.VerifyCore != existingTrigger.VerifyCore)
                  return true;
               break;

            default:
               throw new System.ApplicationException(string.Format("Unexpected type: {0}", Type));
         }

         return false;
      }
   }
   /// <summary>
   /// Edits only the IP-range fields of its trigger. The parameterless constructor leaves data
   /// null, so the properties need the other constructor to have been used.
   /// </summary>
   public class AdaptiveSettingsTrigger_IPAddrRangeAdapter
   {
      private AdaptiveSettingsTrigger data;
      public AdaptiveSettingsTrigger_IPAddrRangeAdapter() { }

      /// <summary>
      /// Keeps a reference to the caller's trigger, so the setters change that same object.
      /// </summary>
      public AdaptiveSettingsTrigger_IPAddrRangeAdapter(ref AdaptiveSettingsTrigger t)
      {
         data = t;
      }

      public string StartIPAddr
      {
         get { return data.StartIP; }
         set { data.StartIP = value; }
      }
      public string EndIPAddr
      {
         get { return data.EndIP; }
         set { data.EndIP = value; }
      }

      public bool VerifyCore
      {
         get { return data.VerifyCore; }
         set { data.VerifyCore = value; }
      }
   }

   public class AdaptiveSettingsTrigger_LocationAdapter
   {
      private AdaptiveSettingsTrigger data;
      public AdaptiveSettingsTrigger_LocationAdapter() { }

      public AdaptiveSettingsTrigger_LocationAdapter(ref AdaptiveSettingsTrigger t)
      {
         data = t;
      }

      public double Latitude
      {
         get { return data.Latitude; }

         set
         {
            // Clamps to [-90, 90]. For example, 95 is stored as 90 and -100 as -90.
            if (90 < value)
               data.Latitude = 90;
            else if (-90 > value)
               data.Latitude = -90;
            else
               data.Latitude = value;
         }
      }

      public double Longitude
      {
         get { return data.Longitude; }
         set
         {
            // Clamps to [-180, 180]. For example, 190 becomes 180 and -200 becomes -180.
            if (180 < value)
               data.Longitude = 180;
            else if (-180 > value)
               data.Longitude = -180;
            else
               data.Longitude = value;
         }
      }

      public double Radius
      {
         get { return data.Radius; }
         // Radius is passed through without any range check.
         set{ data.Radius = value; }
      }
   }
}

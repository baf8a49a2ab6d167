/*
 * Declares the reboot agent behavior and its group, both tied to BEHAVIOR_TYPE, with a typed
 * RebootAction setting and a default name taken from resources. LoadBehaviorDefaults resets the
 * stored values, then sets the defaults for the reboot, prompt, deferral, tray and auto-reboot
 * settings.
 */
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
   public class RebootBehaviorGroup : EAgentBehaviorBaseGroup
   {
      protected override int BehaviorType
      {
         get { return RebootBehavior.BEHAVIOR_TYPE; }
      }
   }

   public class RebootBehavior : CommonAgentSettingsProvider.BehaviorBase<RebootBehavior, RebootBehaviorGroup>
   {
      public const int BEHAVIOR_TYPE = 29;
      protected override int __BehaviorType
      {
         get { return RebootBehavior.BEHAVIOR_TYPE; }
      }
      public override string NameFormatString
      {
         get { return PBResources.RebootBehavior_DefaultName; }
      }

      [BehaviorPair]
      [XmlIgnore]
      public RebootActionType RebootAction
      {
         get { return _rebootAciton; }
         set { _rebootAciton = value; }
      }
      /// <summary>
      /// Starts as RebootIfNeeded, the same value that LoadBehaviorDefaults restores.
      /// </summary>
      RebootActionType _rebootAciton = RebootActionType.RebootIfNeeded;

      public override void LoadBehaviorDefaults()
      {
         // Clearing first means only the pairs added below remain after defaults load.
         this.values.Clear();

         RebootAction = RebootActionType.RebootIfNeeded;
         base.AddPair("SuppressWURebootMsg", false);
         base.AddPair("EnablePrompt", true);
         base.AddPair("RebootMessage", PatchResources.GetString("RebootBehavior.DefaultRebootMsg"));
         base.AddPair("AllowUserDeferReboot", true);
         base.AddPair("AllowUserDeferRebootTimeout", 604800);
         base.AddPair("ShowSystemTray", true);
         base.AddPair("EnableAutoReboot", false);
      }
   }
}

/*
 * Holds the settings for patch agent tasks (scan, repair, uninstall, reboot) and turns them into
 * agent command lines and into stored XML. TaskSettingsBase keeps the options every type shares
 * and builds the common part of the command line. Each subclass sets its TaskType and adds its own
 * switches. TaskSettings.EncodeTaskSettings writes a VulscanSettings element with the shared
 * values as attributes and the type-specific values as child elements. InterpretTaskSettings reads
 * that XML back. It starts from a behavior-only object and swaps to the concrete subclass when it
 * reaches the TaskType attribute, so the attribute has to come before any child element for the
 * type-specific values to be applied.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Xml;

using CyviVia.ManagementSuite.Data;

namespace CyviVia.ManagementSuite.PatchBiz.Tasks
{
   /// <summary>
   /// Base class of all task settings.
   /// </summary>
   public abstract class TaskSettingsBase
   {
      /// <summary>
      /// Set by each subclass constructor. EncodeTaskSettings switches on it to choose which child
      /// elements to write.
      /// </summary>
      public PatchTaskType TaskType;

      // AgentBehavior can be obtained from 'LDGetAgentSettings -p' or '-id logn'
      public string AgentBehavior = "-1";
      public bool ShowUi = true;
      public int AutoRebootTimeout = 30;
      public int AutoCloseTimeout = - 1;
      public bool IsWindows = true;

      /// <summary>
      /// Produces the strings that CreateFromString accepts. Any other type, including UNKNOWN,
      /// gives "UNKNOWN", which CreateFromString doesn't recognize.
      /// </summary>
      public string GetTaskTypeString()
      {
         switch (TaskType)
         {
            case PatchTaskType.SCAN:
               return "SCAN";
            case PatchTaskType.REPAIR:
               return "REPAIR";
            case PatchTaskType.UNINSTALL:
               return "UNINSTALL";
            case PatchTaskType.REBOOT:
               return "REBOOT";
            default:
               return "UNKNOWN";
         }
      }

      /// <summary>
      /// Returns null for an unrecognized string, and extraSettings is then not touched. Otherwise
      /// it copies AgentBehavior, both timeouts and ShowUi from extraSettings, which must be
      /// non-null. IsWindows is not copied, so the new object keeps the default true.
      /// </summary>
      public static TaskSettingsBase CreateFromString(string str, TaskSettingsBase extraSettings)
      {
         TaskSettingsBase settings = null;
         switch(str)
         {
            case "SCAN":
               settings = new ScanSettings();
               break;
            case "REPAIR":
               settings = new RepairSettings();
               break;
            case "UNINSTALL":
               settings = new UninstallSettings();
               break;
            case "REBOOT":
               settings = new RebootSettings();
               break;
         }

         if(settings != null)
         {
            settings.AgentBehavior = extraSettings.AgentBehavior;
            settings.AutoCloseTimeout = extraSettings.AutoCloseTimeout;
            settings.AutoRebootTimeout = extraSettings.AutoRebootTimeout;
            settings.ShowUi = extraSettings.ShowUi;
         }
         return settings;
      }

      public abstract string GetCommandLine();

      /// <summary>
      /// Returns an empty string when IsWindows is false. With the defaults and no agent behavior
      /// the result is " /showui=true /AutoRebootTimeout=30 /AutoCloseTimeout=-1". Each fragment
      /// starts with a space so subclasses can append directly.
      /// </summary>
      public string GetBaseCommandLine()
      {
         StringBuilder sb = new StringBuilder();
         if(IsWindows == true)
         {
            // if this task has an agent behavior defined AND the behavior is not the same as the current one,
            // we want to setup the agent behavior and put it in the command line
            if (string.IsNullOrEmpty(AgentBehavior) == false && AgentBehavior != "-1")
            {
               CyviVia.ManagementSuite.Data.AgentBehavior agentBehavior = CyviVia.ManagementSuite.Data.AgentBehavior.FindWithGuid(- 1, AgentBehavior);  // we never use the svcIacconnection...
               sb.Append(agentBehavior.FormatAgentBehaviorForCommandline());
            }

            sb.AppendFormat(" /showui={0}", (this.ShowUi) ? "true" : "false");

            if(this.ShowUi == true)  // only add this if we are going to be showing a ui
            {
               sb.AppendFormat(" /AutoRebootTimeout={0}", this.AutoRebootTimeout);
               sb.AppendFormat(" /AutoCloseTimeout={0}", this.AutoCloseTimeout);
            }
         }

         return sb.ToString();
      }

      /// <summary>
      /// Compares the type and the shared options. IsWindows is not compared. other must be
      /// non-null.
      /// </summary>
      public bool DoesBaseObjectMatch(TaskSettingsBase other)
      {
         if (this.TaskType == other.TaskType &&
            this.AgentBehavior == other.AgentBehavior &&
            this.ShowUi == other.ShowUi &&
            this.AutoRebootTimeout == other.AutoRebootTimeout &&
            this.AutoCloseTimeout == other.AutoCloseTimeout)
            return true;

         return false;
      }
   }

   /// <summary>
   /// Holds all the settings for a scan task.
   /// </summary>
   public class ScanSettings : TaskSettingsBase
   {
      // flags that we may send to the agent
      public bool ScanVulnerabilities = false;
      public bool ScanSpyware = false;
      public bool ScanSecurityThreats = false;
      public bool ScanCyviviaUpdates = false;
      public bool ScanCustom = false;
      public bool ScanBlocker = false;
      public bool ScanOtherSoftware = false;
      public bool ScanDrivers = false;
      public bool ScanAV = false;

      public bool AutoFix = true;

      // flags that the agent uses
      public bool AllowUserCancelScan = true;

      public ScanSettings()
      {
         this.TaskType = PatchTaskType.SCAN;
      }

      /// <summary>
      /// The cast is reached only after DoesBaseObjectMatch has confirmed that both TaskType values
      /// are equal. AutoFix and AllowUserCancelScan are not compared.
      /// </summary>
      public bool Matches(TaskSettingsBase test)
      {
         if (DoesBaseObjectMatch(test))
         {
            ScanSettings scanSettings = (ScanSettings) test;

            if (this.AgentBehavior == scanSettings.AgentBehavior &&
               this.ScanBlocker == scanSettings.ScanBlocker &&
               this.ScanCustom == scanSettings.ScanCustom &&
               this.ScanCyviviaUpdates == scanSettings.ScanCyviviaUpdates &&
               this.ScanSecurityThreats == scanSettings.ScanSecurityThreats &&
               this.ScanSpyware == scanSettings.ScanSpyware &&
               this.ScanVulnerabilities == scanSettings.ScanVulnerabilities &&
               this.ScanOtherSoftware == scanSettings.ScanOtherSoftware &&
               this.ScanDrivers == scanSettings.ScanDrivers &&
               this.ScanAV == scanSettings.ScanAV)
               return true;
         }
         return false;
      }

      /// <summary>
      /// Adds the autofix and cancel switches, then one digit per enabled scan category, in a fixed
      /// order. When IsWindows is false the base line is empty and nothing is added, so the result
      /// is "".
      /// </summary>
      public override string GetCommandLine()
      {
         string baseLine = GetBaseCommandLine();
         string sTr="";
         StringBuilder sb = new StringBuilder(baseLine);
         if(IsWindows == true)
         {
            sb.AppendFormat(" /autofix={0}", (this.AutoFix) ? "true" : "false");
            if(this.ShowUi == true) // only do this if the UI is going to be shown
            {
               sb.AppendFormat(" /AllowUserCancelScan={0}", (this.AllowUserCancelScan) ? "true" : "false");
            }

            // The digits follow the order of the checks below, from 0 to 8. For example,
            // ScanVulnerabilities and ScanDrivers alone give "/scan=07".
            if(this.ScanVulnerabilities == true)
               sTr+="0";
            if(this.ScanSpyware == true)
               sTr+="1";
            if(this.ScanSecurityThreats == true)
               sTr+="2";
            if(this.ScanCyviviaUpdates == true)
               sTr+="3";
            if(this.ScanCustom == true)
               sTr+="4";
            if(this.ScanBlocker == true)
               sTr+="5";
            if(this.ScanOtherSoftware == true)
               sTr+="6";
            if(this.ScanDrivers == true)
               sTr+="7"; 
            if (this.ScanAV == true)
               sTr += "8"; 

            // The /scan switch is left out completely when no category is enabled.
            if (sTr.Length > 0)
               sb.AppendFormat(" /scan={0}", sTr); 
         }
         return sb.ToString();
      }
   }

   /// <summary>
   /// Holds all the settings for a repair task.
   /// </summary>
   public class RepairSettings : TaskSettingsBase
   {
      public enum RebootActions
      {
         RebootNever,
         RebootAlways,
         RebootIfNeeded
      }

      /// <summary>
      /// Chooses between "/repair group=" and "/repair vulnerability=" for Id.
      /// InterpretTaskSettings sets it only when it reads a GroupId element.
      /// </summary>
      public bool IsGroup;
      public string Id;
      public bool PeerDownload = true;
      public RebootActions RebootAction;
      public bool AllowUserCancelReboot = true;

      public RepairSettings()
      {
         this.TaskType = PatchTaskType.REPAIR;
         this.Id = "";
         this.RebootAction = RebootActions.RebootIfNeeded;
      }

      /// <summary>
      /// Only the shared options and Id are compared. IsGroup, PeerDownload, RebootAction and
      /// AllowUserCancelReboot are not.
      /// </summary>
      public bool Matches(TaskSettingsBase test)
      {
         if (DoesBaseObjectMatch(test))
         {
            RepairSettings repairSettings = (RepairSettings) test;

            if (this.AgentBehavior == repairSettings.AgentBehavior &&
               this.Id == repairSettings.Id)
               return true;
         }
         return false;
      }

      /// <summary>
      /// On Windows with the defaults this gives, for example, " /showui=true /AutoRebootTimeout=30
      /// /AutoCloseTimeout=-1 /PeerDownload=true /AllowUserCancelReboot=true
      /// /RebootAction=rebootIfNeeded /repair vulnerability=ID". When IsWindows is false the base
      /// line is empty, so the result is only " -x ID".
      /// </summary>
      public override string GetCommandLine()
      {
         StringBuilder sb = new StringBuilder(GetBaseCommandLine());
         if(IsWindows == true)
         {
            sb.AppendFormat(" /PeerDownload={0}", (this.PeerDownload) ? "true" : "false");

            sb.AppendFormat(" /AllowUserCancelReboot={0}", (this.AllowUserCancelReboot) ? "true" : "false");

            sb.AppendFormat(" /RebootAction={0}", this.GetRebootActionString());

            if (this.IsGroup)
               sb.AppendFormat(" /repair group={0}", this.Id);
            else
               sb.AppendFormat(" /repair vulnerability={0}", this.Id);
         }
         else
         {
            // really, the unix agent should be fixed to use /repair vulnerability={0}
            sb.AppendFormat(" -x {0}", this.Id);
         }

         return sb.ToString();
      }

      /// <summary>
      /// These strings are what EncodeTaskSettings writes and what RebootActionFromString reads
      /// back.
      /// </summary>
      public string GetRebootActionString()
      {
         switch (this.RebootAction)
         {
            case RepairSettings.RebootActions.RebootAlways:
               return "always";
            case RepairSettings.RebootActions.RebootNever:
               return "never";
            case RepairSettings.RebootActions.RebootIfNeeded:
               return "rebootIfNeeded";
            default:
               return "unknown";
         }
      }

      /// <summary>
      /// Accepts the strings GetRebootActionString writes and the enum member names.
      /// </summary>
      public static RepairSettings.RebootActions RebootActionFromString(string str)
      {
         switch(str)
         {
            case "always":
            case "RebootAlways":
               return RebootActions.RebootAlways;
            case "never":
            case "RebootNever":
               return RebootActions.RebootNever;
            case "rebootIfNeeded":
            case "RebootIfNeeded":
               return RebootActions.RebootIfNeeded;
            default:  // something is not setup right... we will return a value of RebootIfNeeded as default
               return RebootActions.RebootIfNeeded;
         }
      }
   }

   /// <summary>
   /// Holds all the settings for an uninstall task.
   /// </summary>
   public class UninstallSettings : TaskSettingsBase
   { 
      public string ShortName = "";

      public UninstallSettings()
      {
         this.TaskType = PatchTaskType.UNINSTALL;
      }

      public bool Matches(TaskSettingsBase test)
      {
         if (DoesBaseObjectMatch(test))
         {
            UninstallSettings uninstallSettings = (UninstallSettings) test;

            if (this.AgentBehavior == uninstallSettings.AgentBehavior &&
               this.ShortName == uninstallSettings.ShortName)
               return true;
         }
         return false;
      }

      public override string GetCommandLine()
      {
         // The /uninstall switch is appended whether or not IsWindows is set. For a non-Windows
         // task the result is just " /uninstall=" plus ShortName.
         return this.GetBaseCommandLine() + " /uninstall=" + this.ShortName;
      }
   }
   
   /// <summary>
   /// Holds all the settings for a reboot task.
   /// </summary>
   public class RebootSettings : TaskSettingsBase
   {
      public RebootSettings()
      {
         this.TaskType = PatchTaskType.REBOOT;
      }

      public bool Matches(TaskSettingsBase test)
      {
         if (DoesBaseObjectMatch(test))
         {
            RebootSettings rebootSettings = (RebootSettings) test;

            if (this.AgentBehavior == rebootSettings.AgentBehavior)
               return true;
         }
         return false;
      }

      public override string GetCommandLine()
      {
         // The /reboot switch is likewise appended whatever the value of IsWindows.
         return this.GetBaseCommandLine() + " /reboot";
      }
   }
   
   /// <summary>
   /// Holds all the settings for an unknown task. This is usually due to a bad,
   /// blank, or corrupt upgrade scenario.
   /// </summary>
   public class TaskSettingsBehaviorOnly : TaskSettingsBase
   {
      /// <summary>
      /// InterpretTaskSettings begins with this type and keeps it when the XML has no TaskType it
      /// recognizes. That includes the "UNKNOWN" written for this type itself.
      /// </summary>
      public TaskSettingsBehaviorOnly()
      {
         TaskType = PatchTaskType.UNKNOWN;
      }

      public bool Matches(TaskSettingsBase test)
      {
         return DoesBaseObjectMatch(test);
      }

      public override string GetCommandLine()
      {
         return this.GetBaseCommandLine();
      }
   }
   
   /// <summary>
   /// This class is here because I didn't want to have all the xml encode/decode
   /// static bits in the others - it messed it up in the wrappers.
   /// </summary>
   public class TaskSettings
   {
      /// <summary>
      /// Given a task settings XML [] string, determines the type of task it is
      /// and returns the settings in the proper class.
      /// </summary>
      /// <param name="settings">Given xml string from SDTASK table.</param>
      /// <returns>Should return an instance of an actual TaskSetting... unless the xml is bad.</returns>
      public static TaskSettingsBase InterpretTaskSettings(string settings)
      {
         // The string is encoded to UTF-8 in a memory stream so XmlTextReader can read it from the
         // start.
         Stream s = new MemoryStream();
         byte[] cBytes = UTF8Encoding.UTF8.GetBytes(settings);
         s.Write(cBytes, 0, cBytes.Length);
         s.Seek(0, SeekOrigin.Begin);

         XmlTextReader rdr = new XmlTextReader(s);
         // With no resolver, external resources such as DTDs and entities are not fetched.
         rdr.XmlResolver = null;
         TaskSettingsBase newTask = new TaskSettingsBehaviorOnly();

         // The whole document is scanned, and elements are matched by name wherever they appear.
         // Element names that aren't listed are ignored.
         while(rdr.Read())
         {
            if(rdr.NodeType==XmlNodeType.Element)
            {
               switch (rdr.Name)
               {
                  case "VulscanSettings":
                     while(rdr.MoveToNextAttribute())
                     {
                        switch(rdr.Name)
                        {
                           case "TaskType":
                              // CreateFromString copies the shared values read so far into the new
                              // object. Attributes that come after TaskType are then set on the
                              // new object directly.
                              TaskSettingsBase temp = TaskSettingsBase.CreateFromString(rdr.Value, newTask);
                              if (temp != null)
                                 newTask = temp;  // copies all the settings over... sort of
                              break;
                           case "AgentBehavior":
                              newTask.AgentBehavior = rdr.Value;
                              break;
                           case "ShowUI":
                              // Convert.ToBoolean accepts "True" or "False" in any case. Other
                              // text throws, and that exception is not caught here.
                              newTask.ShowUi = Convert.ToBoolean(rdr.Value);
                              break;

                           case "AutoRebootTimeout":
                              newTask.AutoRebootTimeout = Convert.ToInt32(rdr.Value);
                              break;

                           case "AutoCloseTimeout":
                              newTask.AutoCloseTimeout = Convert.ToInt32(rdr.Value);
                              break;

                           case "IsWindows":
                              newTask.IsWindows = Convert.ToBoolean(rdr.Value);
                              break;
                        }
                     }
                     break;
                  case "AutoFix":
                     // The field is passed as an out parameter, so it is written even when
                     // AssignValue fails. A failed read leaves false or "" in the field rather
                     // than its default.
                     AssignValue(ref rdr, newTask, PatchTaskType.SCAN, out ((ScanSettings)newTask).AutoFix);
                     break;
                  case "AllowUserCancelScan":
                     AssignValue(ref rdr, newTask, PatchTaskType.SCAN, out ((ScanSettings)newTask).AllowUserCancelScan);
                     break;
                  case "ScanVulnerabilities":
                     AssignValue(ref rdr, newTask, PatchTaskType.SCAN, out ((ScanSettings)newTask).ScanVulnerabilities);
                     break;
                  case "ScanSpyware":
                     AssignValue(ref rdr, newTask, PatchTaskType.SCAN, out ((ScanSettings)newTask).ScanSpyware);
                     break;
                  case "ScanSecurityThreats":
                     AssignValue(ref rdr, newTask, PatchTaskType.SCAN, out ((ScanSettings)newTask).ScanSecurityThreats);
                     break;
                  case "ScanCyviviaUpdates":
                     AssignValue(ref rdr, newTask, PatchTaskType.SCAN, out ((ScanSettings)newTask).ScanCyviviaUpdates);
                     break;
                  case "ScanBlocker":
                     AssignValue(ref rdr, newTask, PatchTaskType.SCAN, out ((ScanSettings)newTask).ScanBlocker);
                     break;
                  case "ScanCustom":
                     AssignValue(ref rdr, newTask, PatchTaskType.SCAN, out ((ScanSettings)newTask).ScanCustom);
                     break;
                  case "ScanOtherSoftware":
                     AssignValue(ref rdr, newTask, PatchTaskType.SCAN, out ((ScanSettings)newTask).ScanOtherSoftware);
                     break;
                  case "ScanDrivers":
                     AssignValue(ref rdr, newTask, PatchTaskType.SCAN, out ((ScanSettings)newTask).ScanDrivers);
                     break;
                  case "ScanAV":
                     AssignValue(ref rdr, newTask, PatchTaskType.SCAN, out ((ScanSettings)newTask).ScanAV);
                     break;
                  case "VulId":
                     AssignValue(ref rdr, newTask, PatchTaskType.REPAIR, out ((RepairSettings)newTask).Id);
                     break;
                  case "GroupId":
                     // VulId and GroupId both fill Id; only GroupId also marks the repair as a
                     // group repair.
                     AssignValue(ref rdr, newTask, PatchTaskType.REPAIR, out ((RepairSettings)newTask).Id);
                     ((RepairSettings)newTask).IsGroup = true;  // this is important. group and vulnerability repairs are handled differently
                     
                     break;
                  case "PeerDownload":
                     AssignValue(ref rdr, newTask, PatchTaskType.REPAIR, out ((RepairSettings)newTask).PeerDownload);
                     break;
                  case "RebootAction":
                     // The reader is moved to the text even when the task is not a repair, but the
                     // value is applied only to RepairSettings.
                     if(GoToNextTextNode(ref rdr, 4))
                        if(newTask.TaskType==PatchTaskType.REPAIR)
                           ((RepairSettings)newTask).RebootAction = RepairSettings.RebootActionFromString(rdr.Value);
                     break;
                  case "AllowUserCancelReboot":
                     AssignValue(ref rdr, newTask, PatchTaskType.REPAIR, out ((RepairSettings)newTask).AllowUserCancelReboot);
                     break;
                  case "ShortName":
                     AssignValue(ref rdr, newTask, PatchTaskType.UNINSTALL, out ((UninstallSettings)newTask).ShortName);
                     break;
               }
            }
         }
         return newTask;
      }

      /// <summary>
      /// Returns false, with bVal false, in three cases: the task type differs from verify, no text
      /// node is found within four reads, or the text isn't a boolean. Conversion failures are
      /// traced and swallowed.
      /// </summary>
      private static bool AssignValue(ref XmlTextReader rdr, TaskSettingsBase settings, PatchTaskType verify, out bool bVal)
      {
         bVal = false;

         // The type check comes before any read, so for the wrong task type the reader is left
         // where it is.
         if(settings.TaskType == verify)
         {
            if(GoToNextTextNode(ref rdr, 4))
            {
               try
               {
                  bVal = Convert.ToBoolean(rdr.Value);
               }
               catch(Exception)
               {
                  Trace.WriteLine("Exception assigning value");
                  return false;
               }
               return true;
            }
         }
         return false;
      }

      /// <summary>
      /// Same as the boolean overload, but the text is taken as is, so it never fails on content.
      /// </summary>
      private static bool AssignValue(ref XmlTextReader rdr, TaskSettingsBase settings, PatchTaskType verify, out string str)
      {
         str = "";

         if(settings.TaskType == verify)
         {
            if(GoToNextTextNode(ref rdr, 4))
            {
               str = rdr.Value;
   
               return true;
            }
         }
         return false;
      }

      /// <summary>
      /// Reads up to iNumTries nodes and stops at the first Text node. Whitespace and element nodes
      /// along the way are consumed. For &lt;AutoFix&gt;True&lt;/AutoFix&gt; the first Read reaches
      /// the text.
      /// </summary>
      private static bool GoToNextTextNode(ref XmlTextReader rdr, int iNumTries)
      {
         for(int z = 0; z < iNumTries; z++)
         {
            rdr.Read();
            if(rdr.NodeType == XmlNodeType.Text)
               return true;
         }
         return false;
      }
      
      /// <summary>
      /// Writes the shared settings as attributes of VulscanSettings, with TaskType first so
      /// InterpretTaskSettings switches type before it reads the rest. Type-specific values follow
      /// as child elements. Booleans are written with ToString() as "True" or "False", which
      /// Convert.ToBoolean reads back.
      /// </summary>
      public static string EncodeTaskSettings(TaskSettingsBase settings)
      {
         Stream s = new MemoryStream();
         XmlTextWriter wtr = new XmlTextWriter(s, System.Text.Encoding.UTF8);
         
         // Passing true writes standalone="yes" in the XML declaration.
         wtr.WriteStartDocument(true);

         // write the things we need for all tasks
         wtr.WriteStartElement("VulscanSettings");
         wtr.WriteAttributeString("TaskType", settings.GetTaskTypeString());
         // No agent behavior ("-1" or empty) is shown by leaving the attribute out; on reading,
         // the default "-1" then stays.
         if (!string.IsNullOrEmpty(settings.AgentBehavior) && settings.AgentBehavior != "-1")
            wtr.WriteAttributeString("AgentBehavior", settings.AgentBehavior);
            
         
         wtr.WriteAttributeString("ShowUI", settings.ShowUi.ToString());
         wtr.WriteAttributeString("AutoRebootTimeout", settings.AutoRebootTimeout.ToString());
         wtr.WriteAttributeString("AutoCloseTimeout", settings.AutoCloseTimeout.ToString());
         wtr.WriteAttributeString("IsWindows", settings.IsWindows.ToString());

         switch(settings.TaskType)
         {
            case PatchTaskType.SCAN:
               ScanSettings s2 = (ScanSettings) settings;
               wtr.WriteElementString("AutoFix", s2.AutoFix.ToString());
               wtr.WriteElementString("AllowUserCancelScan", s2.AllowUserCancelScan.ToString());
               wtr.WriteElementString("ScanVulnerabilities", s2.ScanVulnerabilities.ToString());
               wtr.WriteElementString("ScanSpyware", s2.ScanSpyware.ToString());
               wtr.WriteElementString("ScanSecurityThreats", s2.ScanSecurityThreats.ToString());
               wtr.WriteElementString("ScanCyviviaUpdates", s2.ScanCyviviaUpdates.ToString());
               wtr.WriteElementString("ScanCustom", s2.ScanCustom.ToString());
               wtr.WriteElementString("ScanBlocker", s2.ScanBlocker.ToString());
               wtr.WriteElementString("ScanOtherSoftware", s2.ScanOtherSoftware.ToString());
               wtr.WriteElementString("ScanDrivers", s2.ScanDrivers.ToString());
               wtr.WriteElementString("ScanAV", s2.ScanAV.ToString());
               
               break;
            case PatchTaskType.REPAIR:
               RepairSettings r2 = (RepairSettings) settings;
               wtr.WriteElementString("PeerDownload", r2.PeerDownload.ToString());
               wtr.WriteElementString("AllowUserCancelReboot", r2.AllowUserCancelReboot.ToString());
               if(r2.IsGroup)
                  wtr.WriteElementString("GroupId", r2.Id);
               else
                  wtr.WriteElementString("VulId", r2.Id);
               wtr.WriteElementString("RebootAction", r2.GetRebootActionString());

               break;
            case PatchTaskType.UNINSTALL:
               UninstallSettings u2  = (UninstallSettings) settings;
               wtr.WriteElementString("ShortName", u2.ShortName);
               break;
            // Reboot tasks have no settings beyond the shared attributes.
            case PatchTaskType.REBOOT:
               
               break;
         }
         
         // end doc
         wtr.WriteEndElement(); 
         wtr.WriteEndDocument();
         wtr.Flush();
         
         // convert the doc into a string...
         s.Seek(0, SeekOrigin.Begin);
         // Decodes the whole buffer, so a UTF-8 byte order mark written by the writer ends up at
         // the start of the string; the string holds only the characters decoded.
         byte[] cBuff = new byte[s.Length]; 
         s.Read(cBuff, 0, (int)s.Length);
         char[] cBuff2 = new char[cBuff.Length];
         System.Text.Decoder d = System.Text.UTF8Encoding.UTF8.GetDecoder();
         // GetChars returns how many characters were decoded, and only that many are copied into
         // the result.
         int iChars = d.GetChars(cBuff, 0, cBuff.Length, cBuff2, 0);
         string str = new string(cBuff2, 0, iChars);
         
         return str;
      }
   }
}

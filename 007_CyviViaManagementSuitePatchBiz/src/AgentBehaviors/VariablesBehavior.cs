using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Diagnostics;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Data.Variables;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
   public class VariablesBehaviorGroup : EAgentBehaviorBaseGroup
   {
      protected override int BehaviorType
      {
         get { return VariablesBehavior.BEHAVIOR_TYPE; }
      }     
   }

   /// <summary>
   /// Carries the global variables along with this behavior when exporting, and writes them back
   /// when the behavior is saved to the database.
   /// </summary>
   public class VariablesBehavior : CommonAgentSettingsProvider.BehaviorBase<VariablesBehavior, VariablesBehaviorGroup>
   {
      public const int BEHAVIOR_TYPE = 46;
      [XmlArray]
      public List<Variable> ExportVariables { get; set; }

      protected override int __BehaviorType
      {
         get { return VariablesBehavior.BEHAVIOR_TYPE; }
      }
      public override string NameFormatString
      {
         get { return PBResources.VariablesBehavior_DefaultName; }
      }
      /// <summary>
      /// ExportVariables is filled only while an export is in progress.
      /// </summary>
      public override void BeforeExport()
      {
         LoadReferencedVariables();
         base.BeforeExport();
      }

      /// <summary>
      /// Variables are written before the behavior itself.
      /// </summary>
      protected override void OnSaveToDB(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
      {
         SaveReferencedVariables();
         base.OnSaveToDB(failIfCoresDontMatch, whatToSave);
      }


      public override void LoadBehaviorDefaults()
      {
         this.values.Clear();
      }

      void LoadReferencedVariables()
      {
         if (Exportable.Exporting)
         {
            ExportVariables = new CyviVia.ManagementSuite.Data.Variables.Variables().GetAllVariables();
         }
      }
      /// <summary>
      /// Runs only when saving to the database with a non-empty list. Names are matched
      /// case-insensitively: a match is updated by its ID, and anything else is inserted. Errors
      /// are logged and swallowed, so the behavior save still continues.
      /// </summary>
      void SaveReferencedVariables()
      {
         if (!ExportableSaveState.SavingToDB || ExportVariables == null || 0 >= ExportVariables.Count)
            return;

         try
         {
            string sqlGetVars = string.Format("select v.Variables_Idn as ID, v.Name from Variables v");
            System.Data.DataTable dtVars = CyviVia.ManagementSuite.Data.DB.db.ExecuteDataTable(sqlGetVars);

            List<Tuple<int, string>> existingVars = dtVars.AsEnumerable().Select(row => { return new Tuple<int, string>(row.GetInt("ID"), row.GetString("Name")); }).ToList();

            // The order of these columns must match the order of the values array built below.
            string[] columns = new string[] { nameof(Variable.Name), nameof(Variable.Description), nameof(Variable.Type), nameof(Variable.DefaultValue), nameof(Variable.IsReadOnly) };
            ExportVariables.ForEach((Variable gv) =>
            {
               var existingVar = existingVars.FirstOrDefault(ev => { return ev.Item2.Equals(gv.Name, StringComparison.OrdinalIgnoreCase); });

               object[] values = new object[]
               {
                  gv.Name,
                  gv.Description,
                  (int) gv.Type,
                  gv.DefaultValue,
                  (gv.IsReadOnly ? 1 : 0)
               };

               if (existingVar != null)
               {
                  int id = existingVar.Item1;
                  CyviVia.ManagementSuite.Data.DB.db.ExecuteUpdateP("Variables", columns, values, id);
               }
               else
               {
                  CyviVia.ManagementSuite.Data.DB.db.ExecuteInsertP("Variables", columns, values);
               }
            });
            // Cleared so that a later save does not apply the same variables again.
            ExportVariables = null;
            Exportable.ClearImportedItemCache();
         }
         catch (Exception e)
         {
            RollingLog.Log("SaveReferencedVariables: Failed to save referenced variables, error was: [" + e.ToString() + "]");
         }
      }
   }
}

using System;

using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Diagnostics;

namespace CyviVia.ManagementSuite.PatchBiz.Filters
{
   /// <summary>
   /// Helper class to help populate the types filter box.
   /// </summary>
   public class VulTypeToDisplay
   {
      /// <summary>
      /// Pairs a vulnerability type with the display text used by ToString, so a list control shows
      /// the name.
      /// </summary>
      public VulnerabilityType Type;
      public VulTypeToDisplay(string name, VulnerabilityType type)
      {
         _name = name;
         Type = type;
      }
      public override string ToString()
      {
         return _name;
      }
      private string _name="";
   }
}

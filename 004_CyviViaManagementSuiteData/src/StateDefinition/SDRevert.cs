/*
 * A revert definition built on SDBase: it sets the filename prefix to "Revert" and adds a list of
 * revert rules.
 */
using System;
using System.Collections.Generic;

namespace CyviVia.ManagementSuite.Data.StateDefinition
{ 
    public class SDRevert : SDBase
    {
        public override string FilenamePrefix
        {
            get
            {
                return "Revert";
            }
        }
        public List<SDRevertRule> Rules;
       
        public SDRevert()
        { }
        public SDRevert(String guid, Int32 definitionType)
            : base(guid, definitionType)
        {
        }      
    }
}
